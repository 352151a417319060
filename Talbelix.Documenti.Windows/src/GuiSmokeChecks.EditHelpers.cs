/*
 * Helpers for GUI smoke checks that supply fixture bytes, drive WPF rich-text editors and dialogs,
 * and throw when an expectation fails. Fixtures are decoded from embedded Base64 text. The editing
 * helpers turn a DocumentContent into a FlowDocument with WpfRichAdapter.Create, change it, and
 * read it back with WpfRichAdapter.Read. Others open the note or cell editor dialog, format a
 * sample range, and splice the dialog's paragraphs into a copy of the document built with
 * with-expressions. The Expect helpers pass only when the action throws InvalidDataException,
 * while Require and the checks throw on mismatch. Most helpers expect a first paragraph, run, note
 * or table to exist and let First, Single or indexing throw otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;
using Paragraph = System.Windows.Documents.Paragraph;
using CoreParagraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Returns fixed fixture bytes decoded from the embedded Base64 text; each call decodes a new
    /// array, so a caller may change it without affecting later calls.
    /// </summary>
    internal static byte[] NoteAndTableFixture()
    {
        return Convert.FromBase64String("RUJJQkxPUzMNCogAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPkZvcm1hdGkgYW5uaWRhdGkgbm9zdHJpPC90aXRsZT48Y3JlYXRvcj5BdXRyaWNlPC9jcmVhdG9yPjxsYW5ndWFnZT5pdC1JVDwvbGFuZ3VhZ2U+PC9CaWJsaW9ncmFwaHk+PC9CaWJsb3M+LTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCogAAAAOAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAgAAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAkAAC05IDIgMCAwIDIgMCAyDQpCb2R5U3R5bGUNCiYAAAAOAQlBbGlnbm1lbnQHCXJ2YUNlbnRlcgpMZWZ0SW5kZW50AmAAADAgMSAwIDggMCAwDQpDAG8AcgBwAG8AIABwAHIAaQBtAGEAIACpAykgLTIwMyA4IC0xIDEgMiAwDQowDQowDQowDQpubyBwcm90ZWN0DQowDQoxDQpAZm9vdG5vdGVADQptAQAALTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCogAAAAOAQhGb250TmFtZQcMT3duTG9jYWxGb250BFNpemUCCwhMYW5ndWFnZQMJBAVTdHlsZQsIZnNJdGFsaWMABEp1bXAIAAEIRm9udE5hbWUHDE93bkxvY2FsRm9udARTaXplAgsITGFuZ3VhZ2UDCQQFU3R5bGULCGZzSXRhbGljAARKdW1wCQAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KJAAAAA4BCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50AiAAADAgMSAwIDggMCAwDQpwAHIAaQBtAGEAIABwAGEAcgBvAGwAYQAgAGQAbwBwAG8AKSAxIDEgLTEgOSAwICJodHRwczovL2V4YW1wbGUub3JnL0NpdHQlQzMlQTA/eD0lMjAlMjIjY2VsbGEiDQogAGwAaQBuAGsAKSAwIDEgMCA4IDAgMA0KRABvAHAAbwAgAGwAYQAgAG4AbwB0AGEAKSAtNjAgMyAwIDAgMiAwDQoNCjENCugDAABUUEYwClRSVlRhYmxlU1cAAUMCAwIDAQICAgICVEQABmMuRGF0YQqHAAAAgwAAAC04IDEgMyAyDQowIDEgMCA4IDAgMA0KcAByAGkAbQBhACAAcABhAHIAbwBsAGEAIABkAG8AcABvACkgMSAxIC0xIDkgMCAiaHR0cHM6Ly9leGFtcGxlLm9yZy9DaXR0JUMzJUEwP3g9JTIwJTIyI2NlbGxhIg0KIABsAGkAbgBrACkgAAACAQIBAlREAAZjLkRhdGEKcQEAAG0BAAAtOCAxIDMgMg0KLTkgMiAwIDAgMiAwIDENCkJvZHlTdHlsZQ0KiAAAAA4BCEZvbnROYW1lBwxPd25Mb2NhbEZvbnQEU2l6ZQILCExhbmd1YWdlAwkEBVN0eWxlCwhmc0l0YWxpYwAESnVtcAgAAQhGb250TmFtZQcMT3duTG9jYWxGb250BFNpemUCCwhMYW5ndWFnZQMJBAVTdHlsZQsIZnNJdGFsaWMABEp1bXAJAAAtOSAyIDAgMCAyIDAgMg0KQm9keVN0eWxlDQokAAAADgEJQWxpZ25tZW50BwdydmFMZWZ0CkxlZnRJbmRlbnQCIAAAMCAxIDAgOCAwIDANCnAAcgBpAG0AYQAgAHAAYQByAG8AbABhACAAZABvAHAAbwApIDEgMSAtMSA5IDAgImh0dHBzOi8vZXhhbXBsZS5vcmcvQ2l0dCVDMyVBMD94PSUyMCUyMiNjZWxsYSINCiAAbABpAG4AawApIAAAAgECAgJURAAGYy5EYXRhCicBAAAjAQAALTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCogAAAAOAQhGb250TmFtZQcMT3duTG9jYWxGb250BFNpemUCCwhMYW5ndWFnZQMJBAVTdHlsZQsIZnNJdGFsaWMABEp1bXAIAAEIRm9udE5hbWUHDE93bkxvY2FsRm9udARTaXplAgsITGFuZ3VhZ2UDCQQFU3R5bGULCGZzSXRhbGljAARKdW1wCQAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KJAAAAA4BCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50AiAAADAgMSAwIDggMCAwDQpTAG8AcgBlAGwAbABhACAAbABvAGMAYQBsAGUAIACpAykgAAACAgIBAlREAAZjLkRhdGEKQwAAAD8AAAAtOCAxIDMgMg0KMCAxIDAgOCAwIDANClMAbwByAGUAbABsAGEAIABlAHIAZQBkAGkAdABhAHQAYQAgAKkDKSAAAAARVC5IZWFkaW5nUm93Q291bnQCAQAAMCAxIDAgOCAwIDANCkMAaABpAHUAcwB1AHIAYQApIC0yMDQgOCAtMSAxIDIgMA0KMA0KMA0KMA0Kbm8gcHJvdGVjdA0KMA0KMQ0KQGVuZG5vdGVADQptAQAALTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCogAAAAOAQhGb250TmFtZQcMT3duTG9jYWxGb250BFNpemUCCwhMYW5ndWFnZQMJBAVTdHlsZQsIZnNJdGFsaWMABEp1bXAIAAEIRm9udE5hbWUHDE93bkxvY2FsRm9udARTaXplAgsITGFuZ3VhZ2UDCQQFU3R5bGULCGZzSXRhbGljAARKdW1wCQAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KJAAAAA4BCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50AiAAADAgMSAwIDggMCAwDQpwAHIAaQBtAGEAIABwAGEAcgBvAGwAYQAgAGQAbwBwAG8AKSAxIDEgLTEgOSAwICJodHRwczovL2V4YW1wbGUub3JnL0NpdHQlQzMlQTA/eD0lMjAlMjIjY2VsbGEiDQogAGwAaQBuAGsAKSA=");
    }

    internal static DocumentContent ReplaceFirstRunText(DocumentContent original, string text = "Corpo ampliato Ω con città 😀 e parole nostre")
    {
        // Only the first Run of the first Paragraph block is replaced; First throws
        // InvalidOperationException if there is no such paragraph or that paragraph has no direct
        // Run.
        FlowDocument flow = WpfRichAdapter.Create(original);
        flow.Blocks.OfType<Paragraph>().First().Inlines.OfType<Run>().First().Text = text;
        // Title and author are passed on unchanged from the original, so the text replacement is
        // the only edit made here.
        return WpfRichAdapter.Read(flow, original, original.Title, original.Author, null);
    }

    /// <summary>
    /// Applies italic or bold to symbol offsets 6 to 12 of the first Run in the editor's first
    /// block, which must be a Paragraph or the cast throws.
    /// </summary>
    internal static void FormatSampleRange(RichTextBox editor, bool italic)
    {
        Run run = ((Paragraph)editor.Document.Blocks.FirstBlock).Inlines.OfType<Run>().First();
        // Offsets count from the run's content start; with the default text of
        // ReplaceFirstRunText, "Corpo ampliato …", positions 6 to 12 enclose "amplia". A run
        // shorter than 12 symbols gives a null position, and the TextRange constructor then
        // throws.
        TextPointer start = run.ContentStart.GetPositionAtOffset(6, LogicalDirection.Forward);
        TextPointer end = run.ContentStart.GetPositionAtOffset(12, LogicalDirection.Forward);
        TextRange range = new TextRange(start, end);
        // Italic returns early, so one call never applies both formats.
        if (italic)
        {
            range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Italic);
            return;
        }
        range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
    }

    /// <summary>
    /// Opens the note editor on the first note, bolds the sample range in its only RichTextBox, and
    /// returns a copy of the document whose first note holds the dialog's paragraphs, with every
    /// other note kept as it was.
    /// </summary>
    internal static DocumentContent EditFirstNote(DocumentContent document)
    {
        DocumentNote note = document.Notes[0];
        RichNoteEditorDialog dialog = new RichNoteEditorDialog(document, note.Id);
        try
        {
            FormatSampleRange(Descendants(dialog).OfType<RichTextBox>().Single(), false);
            IReadOnlyList<CoreParagraph> paragraphs = dialog.ReadParagraphs();
            // The with-expression leaves the passed document unchanged; only the returned copy
            // gets the new Notes array.
            return document with
            {
                Notes = document.Notes.Select((n, i) => i == 0 ? n with { Paragraphs = paragraphs } : n).ToArray()
            };
        }
        finally
        {
            // Closed in finally so the window is released even when formatting or reading throws.
            dialog.Close();
        }
    }

    /// <summary>
    /// Follows the same pattern as EditFirstNote, but for cell 0,0 of the first table, and it
    /// applies italic instead of bold.
    /// </summary>
    internal static DocumentContent EditFirstTableCell(DocumentContent document)
    {
        DocumentTable table = document.Tables[0];
        RichTableCellEditorDialog dialog = new RichTableCellEditorDialog(document, DocumentTableCellEditing.Select(document, table.Id, 0, 0), false);
        try
        {
            FormatSampleRange(Descendants(dialog).OfType<RichTextBox>().Single(), true);
            // Rows and cells are copied to arrays so that one element can be replaced, and the
            // nested records are then rebuilt inside out: cell, row, table, document.
            DocumentTableRow[] rows = table.Rows.ToArray();
            DocumentTableCell[] cells = rows[0].Cells.ToArray();
            cells[0] = cells[0] with { Paragraphs = dialog.ReadParagraphs() };
            rows[0] = rows[0] with { Cells = cells };
            return document with
            {
                Tables = document.Tables.Select((t, i) => i == 0 ? t with { Rows = rows } : t).ToArray()
            };
        }
        finally
        {
            dialog.Close();
        }
    }

    /// <summary>
    /// Passes only when the action throws InvalidDataException; a normal return throws a plain
    /// Exception, and any other exception type propagates unchanged.
    /// </summary>
    internal static void ExpectStaleCompositeRejected(Action action)
    {
        try
        {
            action();
        }
        catch (System.IO.InvalidDataException)
        {
            return;
        }
        throw new Exception("Preparazione composta non corrente accettata.");
    }

    /// <summary>
    /// Fixed fixture bytes decoded from embedded Base64, with a new array on every call.
    /// </summary>
    internal static byte[] SplitRunsFixture()
    {
        return Convert.FromBase64String("RUJJQkxPUzMNCogAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPkZvcm1hdGkgYW5uaWRhdGkgbm9zdHJpPC90aXRsZT48Y3JlYXRvcj5BdXRyaWNlPC9jcmVhdG9yPjxsYW5ndWFnZT5pdC1JVDwvbGFuZ3VhZ2U+PC9CaWJsaW9ncmFwaHk+PC9CaWJsb3M+LTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCugAAAAOAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAgJU3R5bGVOYW1lEhEAAABGAG8AbgB0AGUAIABvAHIAaQBnAGkAbgBhAGwAZQAgADAAAAEIRm9udE5hbWUHDU93blBhcmVudEZvbnQEU2l6ZQIOCExhbmd1YWdlAxAEBVN0eWxlCwZmc0JvbGQABEp1bXAICVN0eWxlTmFtZRIRAAAARgBvAG4AdABlACAAbwByAGkAZwBpAG4AYQBsAGUAIAAxAAAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KSAAAAA4BCUFsaWdubWVudAcJcnZhQ2VudGVyCkxlZnRJbmRlbnQCYAABCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50AiAAADAgMSAwIDggMCAwDQpBAGwAZgBhACAAKSAxIDEgLTEgOSAwIDANCnAAYQByAG8AbABhACkgMCAxIDEgOCAwIDANCkIAZQB0AGEAIABhAAEDIAA92ADeKSAxIDEgMCA4IDAgMA0KRwBhAG0AbQBhACAAZgBpAG4AZQApIA==");
    }

    /// <summary>
    /// Fixed fixture bytes decoded from embedded Base64, with a new array on every call.
    /// </summary>
    internal static byte[] BibliographicFixture()
    {
        return Convert.FromBase64String("RUJJQkxPUzMNChEBAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPlRpdG9sbyDOqSAmYW1wOyBtYXJlPC90aXRsZT48Y3JlYXRvcj5BdXRyaWNlIGNpdHTDoCDmvKLlrZc8L2NyZWF0b3I+PGxhbmd1YWdlPmZyLUZSPC9sYW5ndWFnZT48c3ViamVjdD5BcmdvbWVudG88L3N1YmplY3Q+PGRlc2NyaXB0aW9uPkRlc2NyaXppb25lPC9kZXNjcmlwdGlvbj48cHVibGlzaGVyPkVkaXRvcmU8L3B1Ymxpc2hlcj48Y29weXJpZ2h0PkRpcml0dGk8L2NvcHlyaWdodD48L0JpYmxpb2dyYXBoeT48L0JpYmxvcz4tOCAxIDMgMg0KLTkgMiAwIDAgMiAwIDENCkJvZHlTdHlsZQ0K6AAAAA4BCEZvbnROYW1lBw1Pd25QYXJlbnRGb250BFNpemUCDghMYW5ndWFnZQMQBAVTdHlsZQsGZnNCb2xkAARKdW1wCAlTdHlsZU5hbWUSEQAAAEYAbwBuAHQAZQAgAG8AcgBpAGcAaQBuAGEAbABlACAAMAAAAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAgJU3R5bGVOYW1lEhEAAABGAG8AbgB0AGUAIABvAHIAaQBnAGkAbgBhAGwAZQAgADEAAAAtOSAyIDAgMCAyIDAgMg0KQm9keVN0eWxlDQpIAAAADgEJQWxpZ25tZW50BwlydmFDZW50ZXIKTGVmdEluZGVudAJgAAEJQWxpZ25tZW50BwdydmFMZWZ0CkxlZnRJbmRlbnQCIAAAMCAxIDAgOCAwIDANCkEAbAApIDAgMSAwIDggMCAwDQpmAGEAIAApIDEgMSAtMSA5IDAgMA0KcABhAHIAbwBsAGEAKSAwIDEgMSA4IDAgMA0KQgBlAHQAYQAgAGEAAQMgAD3YAN4pIDEgMSAwIDggMCAwDQpHAGEAbQBtAGEAIABmAGkAbgBlACkg");
    }

    /// <summary>
    /// Builds a form with three fields keyed title, author and subject; a null subject becomes an
    /// empty string, while title and author are passed as they are.
    /// </summary>
    internal static EditorForm CreateBibliographicForm(DocumentContent document)
    {
        return new EditorForm("Proprietà bibliografiche", new (string, string, string)[]
        {
            ("title", "Titolo", document.Title),
            ("author", "Autore", document.Author),
            ("subject", "Argomento", document.Metadata.Subject ?? "")
        });
    }

    /// <summary>
    /// Walks the logical tree depth-first in pre-order, without yielding parent itself; logical
    /// children that are not DependencyObject, such as plain strings, are skipped by OfType.
    /// </summary>
    internal static IEnumerable<DependencyObject> LogicalDescendants(DependencyObject parent)
    {
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            yield return child;
            foreach (DependencyObject descendant in LogicalDescendants(child))
            {
                yield return descendant;
            }
        }
    }

    internal static void SetFormField(EditorForm form, string label, string value)
    {
        // Single throws unless exactly one TextBox in the form's logical tree has an automation
        // name equal to label.
        LogicalDescendants(form).OfType<TextBox>().Single(box => AutomationProperties.GetName(box) == label).Text = value;
    }

    internal static DocumentContent ReadWithForm(FlowDocument flow, DocumentContent original, EditorForm form)
    {
        // Subject comes from the form through a nested with-expression on Metadata, while the
        // form's title and author go to Read as separate arguments.
        return WpfRichAdapter.Read(flow, original with { Metadata = original.Metadata with { Subject = form["subject"] } }, form["title"], form["author"], null);
    }

    internal static void SplitFirstParagraph(FlowDocument flow, int offset)
    {
        // The offset counts from the first Run's content start; an out-of-range offset gives a
        // null position, and calling InsertParagraphBreak on it then throws.
        flow.Blocks.OfType<Paragraph>().First().Inlines.OfType<Run>().First()
            .ContentStart.GetPositionAtOffset(offset, LogicalDirection.Forward).InsertParagraphBreak();
    }

    internal static void MergeFirstParagraphs(FlowDocument flow)
    {
        // Takes the first two Paragraph blocks, which need not be adjacent if other block types
        // sit between them; with fewer than two, pair[1] throws.
        Paragraph[] pair = flow.Blocks.OfType<Paragraph>().Take(2).ToArray();
        Paragraph first = pair[0];
        Paragraph second = pair[1];
        // Each inline is removed from the second paragraph before being added to the first,
        // because a WPF inline can belong to only one collection at a time; the loop ends once the
        // second paragraph is empty.
        while (second.Inlines.FirstInline is Inline inline)
        {
            second.Inlines.Remove(inline);
            first.Inlines.Add(inline);
        }
        // Removing the emptied second paragraph completes the merge.
        flow.Blocks.Remove(second);
    }

    /// <summary>
    /// Same contract as ExpectStaleCompositeRejected, with its own failure message.
    /// </summary>
    internal static void ExpectStaleBibliographicRejected(Action action)
    {
        try
        {
            action();
        }
        catch (System.IO.InvalidDataException)
        {
            return;
        }
        throw new Exception("Richiesta bibliografica o topologia non corrente accettata.");
    }

    internal static string ToJson(object value)
    {
        // Serializing as object makes System.Text.Json use the runtime type, so the public
        // properties of the actual object are written rather than none.
        return JsonSerializer.Serialize<object>(value);
    }

    internal static RichTextBox CellEditor(RichTableCellEditorDialog dialog)
    {
        // Single requires exactly one RichTextBox among Descendants(dialog).
        return Descendants(dialog).OfType<RichTextBox>().Single();
    }

    internal static Button CellEditorButton(RichTableCellEditorDialog dialog, string id)
    {
        // Returns the only Button whose AutomationId equals id; no match, or more than one,
        // throws.
        return Descendants(dialog).OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == id);
    }

    internal static void Require(bool value, string message)
    {
        // Throws InvalidOperationException carrying message whenever value is false.
        if (!value)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Builds a one-paragraph document from two runs with different formatting, the second carrying
    /// a link target, then selects everything so copy checks see both spans.
    /// </summary>
    internal static RichTextBox CreateLinkedSelectionEditor()
    {
        DocumentContent content = new DocumentContent("", "", new[]
        {
            new CoreParagraph("Testo collegato", ParagraphStyle.Normal)
            {
                Runs = new[]
                {
                    new InlineSpan("Testo ", new InlineFormatting(true, false, false, null, null, null, null), null, null, null),
                    new InlineSpan("collegato", new InlineFormatting(false, true, false, null, null, null, null), null, null, "https://example.org/documento")
                }
            }
        });
        // With IsDocumentEnabled set to false, the hyperlink and other elements inside the
        // document do not react to user input in the editor.
        RichTextBox editor = new RichTextBox { Document = WpfRichAdapter.Create(content), IsDocumentEnabled = false };
        editor.SelectAll();
        return editor;
    }

    internal static DataObject CopyPlainSelection(RichTextBox editor)
    {
        DataObject data = new DataObject();
        // Only the selection's plain Unicode text is stored, and autoConvert false stops it from
        // also being offered under converted formats.
        data.SetData(DataFormats.UnicodeText, editor.Selection.Text, false);
        // RegisterCopy must return true, or Require throws with the given message.
        Require(WpfClipboardPolicy.RegisterCopy(editor, data), "Copia interna semplice non registrata.");
        return data;
    }

    /// <summary>
    /// Like LogicalDescendants, but yields root first and then each child subtree in pre-order.
    /// </summary>
    internal static IEnumerable<DependencyObject> SelfAndLogicalDescendants(DependencyObject root)
    {
        yield return root;
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            foreach (DependencyObject descendant in SelfAndLogicalDescendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Creates a Normal-style, left-aligned paragraph marked as a numbered list item at the given
    /// level.
    /// </summary>
    internal static CoreParagraph ListParagraph(string text, int level = 0)
    {
        return new CoreParagraph(text, ParagraphStyle.Normal)
        {
            Formatting = new ParagraphFormatting(ParagraphAlignment.Left, 0d, 0d, 0d, 0d, 0d, 1d, false, ListKind.Numbered, level, null)
        };
    }

    /// <summary>
    /// Recovers a fixture carrying an explicit style-units value, edits its text and title,
    /// prepares a copy, then checks that the units record survives byte for byte at a new offset
    /// and that omissions and a warning are reported.
    /// </summary>
    internal static void CheckExplicitStyleUnitsPreserved(int value, string name)
    {
        // A units record has record type -9 and subtype 9; a missing value reads as 0 and so never
        // matches.
        static bool IsUnitsRecord(EbiblosRecoveryEntry item) =>
            item.RecordType.GetValueOrDefault() == -9 && item.Subtype.GetValueOrDefault() == 9;

        byte[] source = ExplicitStyleUnitsFixture(value);
        EbiblosRecoveryResult recovered = EbiblosTextRecovery.FromBytes(source, true);
        DocumentContent edited = PreservedStyleTextEdit(recovered.Document) with { Title = "Titolo della copia con unità native" };
        EbiblosBibliographicRewriteResult result = MainWindow.PrepareEbiblosCopyForSmokeTest(source, edited);
        EbiblosPreservedSourceStyleUnits units = result.PreservedSourceStyleUnits;
        // Single demands exactly one units record in each ledger, so a dropped or duplicated
        // record fails here.
        EbiblosRecoveryEntry original = recovered.Ledger.Entries.Single(IsUnitsRecord);
        EbiblosRecoveryEntry copied = result.Recovery.Ledger.Entries.Single(IsUnitsRecord);
        // The reported units must carry the expected value and name and point at the copied
        // record's number and byte span, and that span must start at an offset different from the
        // source record's.
        if (units is null
            || units.Value != value
            || units.UnitName != name
            || units.RecordNumber != copied.RecordNumber
            || units.SourceByteOffset != copied.SourceByteOffset
            || units.SourceByteLength != copied.SourceByteLength
            || units.SourceByteOffset == original.SourceByteOffset)
        {
            throw new Exception("Unità o provenienza finale dopo bibliografia non coerenti.");
        }

        EbiblosFormattingReport formatting = result.Recovery.Formatting;
        // Expects one changed fragment and one changed field, three preserved style properties (a
        // null list counts as a mismatch), the layout mode string, the same omitted properties as
        // the first recovery, and a warning containing the phrase, matched ordinally.
        if (result.ChangedFragments != 1
            || result.ChangedBibliographicFields != 1
            || result.PreservedSourceStyleProperties?.Count != 3
            || formatting is null
            || formatting.LayoutLengthMode != "explicit-units-not-decoded"
            || !recovered.Formatting.OmittedProperties.SequenceEqual(formatting.OmittedProperties)
            || !result.Warnings.Any(w => w.Contains("non vengono convertite", StringComparison.Ordinal)))
        {
            throw new Exception("Le unità native o le omissioni sono state applicate o nascoste.");
        }

        // Compares the source record's bytes with the copied record's bytes in the output; AsSpan
        // throws if either span runs past the end of its array.
        if (!source.AsSpan(original.SourceByteOffset, original.SourceByteLength)
            .SequenceEqual(result.Bytes.AsSpan(copied.SourceByteOffset, copied.SourceByteLength)))
        {
            throw new Exception("Il record delle unità originali è stato modificato.");
        }
    }
}
