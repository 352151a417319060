/*
 * Smoke checks for the WPF editor, grouped into runner methods that each pass named test bodies to
 * a `test` callback; a body fails by throwing an Exception. They cover chapter numbering, composed
 * body, note and table-cell edits on Ebiblos copies, bibliographic form fields combined with
 * paragraph splits and merges, consecutive table cells, and replacement of a static table of
 * contents. Most bodies build a DocumentContent, round-trip it through WpfRichAdapter.Create and
 * Read, prepare a result, and compare counts, texts and hashes. The window tests show a
 * MainWindow, pump events between steps, and close without saving in a finally block. The
 * staleness tests prepare a result for one edit, then expect rejection for a later, different
 * edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;
using FlowDocument = System.Windows.Documents.FlowDocument;
using Run = System.Windows.Documents.Run;
using TextPointer = System.Windows.Documents.TextPointer;
using TextRange = System.Windows.Documents.TextRange;
using WpfParagraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Hands four chapter-numbering checks to test: dialog round-trip, numbered copy in a new
    /// editor, read-back that removes only the managed number, and the joint refresh of both
    /// indexes.
    /// </summary>
    private static void RunChapterNumberingChecks(Action<string, Action> test)
    {
        test("Capitoli WPF: opzioni e nomi accessibili conservati nel dialogo", () =>
        {
            ChapterNumberingOptions options = new(2, 7, 4, true, true, true, false);
            ChapterNumberingDialog dialog = new(options, true, false);
            // The dialog must return options equal to those it was given and report RefreshIndexes
            // from its constructor flag. Exactly three text boxes must carry an automation name
            // containing "capitoli", so adding or dropping a labelled box fails the check.
            if (dialog.CaptureOptions() != options
                || !dialog.RefreshIndexes
                || StructuredControls(dialog).OfType<TextBox>().Count(box => AutomationProperties.GetName(box).Contains("capitoli")) != 3)
            {
                throw new Exception("Opzioni o etichette del dialogo capitoli errate.");
            }
            dialog.Close();
        });
        test("Capitoli WPF: copia completa da salvare e sorgente con focus conservata", () =>
        {
            MainWindow window = new();
            try
            {
                window.Show();
                // A Heading1 followed by a Normal paragraph. PumpEvents lets the window process
                // the new document before SubdocumentContentForSmokeTest reads it back.
                window.EditorForSmokeTest.Document = WpfRichAdapter.Create(new DocumentContent("Libro", "", new[]
                {
                    new Paragraph("Primo", ParagraphStyle.Heading1),
                    new Paragraph("Corpo", ParagraphStyle.Normal),
                }));
                PumpEvents();
                // Keeps the current editor instance so the check below can prove that the numbered
                // copy opened in a different editor.
                RichTextBox sourceEditor = window.EditorForSmokeTest;
                DocumentContent content = window.SubdocumentContentForSmokeTest;
                // Prepare with null options. The expected "1 Primo" shows that the first heading
                // gets the prefix "1 ".
                window.OpenChapterNumberingCopy(content, DocumentChapterNumbering.Prepare(content, null));
                PumpEvents();
                // A pass needs all four conditions: a new editor, a recovery copy under the
                // numbered file name, the prefixed heading, and keyboard focus inside the new
                // editor.
                if (ReferenceEquals(sourceEditor, window.EditorForSmokeTest)
                    || !window.RecoveryCopyStateForSmokeTest("documento-capitoli-numerati.tadoc")
                    || window.SubdocumentContentForSmokeTest.Paragraphs[0].Text != "1 Primo"
                    || !window.EditorForSmokeTest.IsKeyboardFocusWithin)
                {
                    throw new Exception("Copia numerata o focus errati.");
                }
            }
            finally
            {
                // Runs whether or not the check threw. The extra pump lets the close finish before
                // the next test starts.
                window.CloseWithoutSavingForSmokeTest();
                PumpEvents();
            }
        });
        test("Capitoli WPF: lettura editor mantiene prefisso e rimuove soltanto numero gestito", () =>
        {
            // The heading is split into a bold run and an italic run, because the final check
            // looks for both kinds of formatting after the round trip.
            DocumentContent source = new("Libro", "", new[]
            {
                new Paragraph("Primo titolo", ParagraphStyle.Heading1)
                {
                    Runs = new[]
                    {
                        new InlineSpan("Primo", new InlineFormatting(true, false, false, null, null, null, null), null, null, null),
                        new InlineSpan(" titolo", new InlineFormatting(false, true, false, null, null, null, null), null, null, null),
                    },
                },
            });
            // Full round trip: apply numbering, render to a FlowDocument, and read it back.
            DocumentContent numbered = DocumentChapterNumbering.Apply(source, DocumentChapterNumbering.Prepare(source, null));
            DocumentContent read = WpfRichAdapter.Read(WpfRichAdapter.Create(numbered), numbered, numbered.Title, numbered.Author, null);
            // Remove must strip only the number that Apply added. The restored text must therefore
            // be exactly "Primo titolo", and at least one bold run and one italic run must
            // survive.
            DocumentContent restored = DocumentChapterNumbering.Apply(read, DocumentChapterNumbering.Remove(read));
            if (restored.Paragraphs[0].Text != "Primo titolo"
                || !restored.Paragraphs[0].EffectiveRuns.Any(run => run.Formatting?.Bold ?? false)
                || !restored.Paragraphs[0].EffectiveRuns.Any(run => run.Formatting?.Italic ?? false))
            {
                throw new Exception("Prefisso o formato ricco non mantenuto.");
            }
        });
        test("Capitoli WPF: aggiornamento contestuale di entrambi gli indici", () =>
        {
            DocumentContent source = JointIndexFixture();
            ChapterNumberingPreview preview = DocumentChapterNumbering.Prepare(source, new ChapterNumberingOptions(1, 9, 1, true, false, false, true));
            // Both pagination delegates wrap the synchronous MainWindow capture in completed
            // tasks. That lets RefreshIndexesAsync be awaited synchronously with GetResult and a
            // default cancellation token.
            Func<DocumentContent, Task<DocumentPaginationSnapshot>> paginateContents =
                content => Task.FromResult(MainWindow.CaptureContentsPagination(content));
            Func<DocumentContent, DocumentAnalyticalIndexPlan, Task<DocumentAnalyticalPagination>> paginateAnalytical =
                (content, plan) => Task.FromResult(MainWindow.CaptureAnalyticalIndexPagination(content, plan));
            ChapterNumberingPreview refreshed = DocumentChapterNumbering.RefreshIndexesAsync(preview, paginateContents, paginateAnalytical, default).GetAwaiter().GetResult();
            // Apply runs against the unnumbered source with the refreshed preview, so the preview
            // carries the index changes as well as the numbering.
            DocumentContent applied = DocumentChapterNumbering.Apply(source, refreshed);
            // Besides the IndexesUpdated flag and the "1 alpha" prefix, the embedded index entry
            // resolved one paragraph after its start must point at UTF-16 offset 2.
            if (!refreshed.IndexesUpdated
                || !applied.Paragraphs[1].Text.StartsWith("1 alpha")
                || DocumentEmbeddedIndex.Resolve(applied, DocumentEmbeddedIndex.Read(applied).StartParagraphIndex + 1).Single().Utf16Index != 2)
            {
                throw new Exception("Numerazione e indici non integrati correttamente.");
            }
        });
    }

    /// <summary>
    /// Composes a body text edit with an edit inside a note, a table cell, or both, on one Ebiblos
    /// copy prepared from the fixture bytes.
    /// </summary>
    private static void RunComposedNestedRangeChecks(Action<string, Action> test)
    {
        test("Composizione: testo del corpo ampliato e parola nella nota conservano entrambe le modifiche", () =>
        {
            byte[] bytes = NoteAndTableFixture();
            DocumentContent original = EbiblosTextRecovery.FromBytes(bytes, true).Document;
            // The helpers chain, so the note edit applies on top of the body edit and both must
            // appear in a single prepared result.
            DocumentContent edited = EditFirstNote(ReplaceFirstRunText(original));
            EbiblosComposedNestedRangeFormattingRewriteResult result = MainWindow.PrepareComposedRangeEbiblosCopyForSmokeTest(bytes, edited);
            // RequireCurrent must accept the exact content the result was prepared from. The third
            // test shows that it rejects later content.
            EbiblosComposedNestedRangeFormattingSourceWriter.RequireCurrent(edited, result);
            // One changed fragment and one nested formatting range are expected. The canonical
            // note text must equal the original, so the note change must not alter the note's
            // text.
            if (result.BodyRewrite is null
                || result.ChangedFragments != 1
                || result.ChangedNestedFormattingRanges != 1
                || result.CanonicalDocument.Paragraphs[0].Text != "Corpo ampliato Ω con città 😀 e parole nostre"
                || result.CanonicalDocument.Notes[0].Paragraphs[0].Text != original.Notes[0].Paragraphs[0].Text
                || !MainWindow.HasEbiblosCopyChanges(result))
            {
                throw new Exception("Composizione del corpo e della nota non conservata.");
            }
        });
        test("Composizione: testo del corpo ampliato e parola nella cella ereditata mantengono lo stile padre", () =>
        {
            byte[] bytes = NoteAndTableFixture();
            DocumentContent original = EbiblosTextRecovery.FromBytes(bytes, true).Document;
            DocumentContent edited = EditFirstTableCell(ReplaceFirstRunText(original));
            EbiblosComposedNestedRangeFormattingRewriteResult result = MainWindow.PrepareComposedRangeEbiblosCopyForSmokeTest(bytes, edited);
            EbiblosComposedNestedRangeFormattingSourceWriter.RequireCurrent(edited, result);
            // The inherited-style edit must keep the cell's column span, row span and first
            // paragraph text identical to the original cell.
            DocumentTableCell preparedCell = result.CanonicalDocument.Tables[0].Rows[0].Cells[0];
            DocumentTableCell originalCell = original.Tables[0].Rows[0].Cells[0];
            // The hash conditions check provenance across two phases: the first phase changes the
            // bytes, and the nested phase must start from exactly the first phase's output.
            if (result.ChangedFragments != 1
                || result.ChangedInheritedFormattingRanges != 1
                || result.AddedParentFontStyles != 1
                || preparedCell.ColumnSpan != originalCell.ColumnSpan
                || preparedCell.RowSpan != originalCell.RowSpan
                || preparedCell.Paragraphs[0].Text != originalCell.Paragraphs[0].Text
                || result.OriginalSha256 == result.PreparedBaseSha256
                || result.NestedRewrite.OriginalSha256 != result.PreparedBaseSha256)
            {
                throw new Exception("Cella ereditata o provenienza delle due fasi incoerenti.");
            }
        });
        test("Composizione: corpo nota e cella restano legati alla richiesta corrente prima della copia", () =>
        {
            byte[] bytes = NoteAndTableFixture();
            DocumentContent original = EbiblosTextRecovery.FromBytes(bytes, true).Document;
            // All three edits together. The nested and inherited counters must each be 1, showing
            // that the note and cell edits stay independent.
            DocumentContent edited = EditFirstTableCell(EditFirstNote(ReplaceFirstRunText(original)));
            EbiblosComposedNestedRangeFormattingRewriteResult result = MainWindow.PrepareComposedRangeEbiblosCopyForSmokeTest(bytes, edited);
            EbiblosComposedNestedRangeFormattingSourceWriter.RequireCurrent(edited, result);
            if (result.ChangedNestedFormattingRanges != 1 || result.ChangedInheritedFormattingRanges != 1)
            {
                throw new Exception("Le due selezioni indipendenti non sono entrambe presenti.");
            }
            // Clearing the first run produces content that differs from what the result was
            // prepared for, so the prepared result has to be rejected as stale.
            DocumentContent later = ReplaceFirstRunText(edited, "");
            ExpectStaleCompositeRejected(() => EbiblosComposedNestedRangeFormattingSourceWriter.RequireCurrent(later, result));
            // The single-purpose inherited-range path must refuse content that also carries the
            // other composed edits.
            ExpectStaleCompositeRejected(() => MainWindow.PrepareInheritedRangeEbiblosCopyForSmokeTest(bytes, edited));
        });
    }

    /// <summary>
    /// Combines bibliographic form edits with paragraph splits or merges made through WPF in one
    /// native copy, and checks that stale or older paths reject the combination.
    /// </summary>
    private static void RunComposedParagraphTopologyChecks(Action<string, Action> test)
    {
        test("Bibliografia e paragrafi: il modulo e Invio WPF si salvano nella stessa copia nativa", () =>
        {
            byte[] bytes = SplitRunsFixture();
            DocumentContent original = EbiblosTextRecovery.FromBytes(bytes, true).Document;
            // The form is filled by visible label ("Titolo", "Argomento") and read back by key
            // ("title", "subject").
            EditorForm form = CreateBibliographicForm(original);
            SetFormField(form, "Titolo", "Titolo composto Ω");
            SetFormField(form, "Argomento", "Argomento composto");
            FlowDocument flow = WpfRichAdapter.Create(original);
            // Splits the first paragraph in the FlowDocument at offset 2. ReadWithForm then merges
            // the flow text and the form fields into one DocumentContent.
            SplitFirstParagraph(flow, 2);
            DocumentContent edited = ReadWithForm(flow, original, form);
            EbiblosBibliographicParagraphTopologyRewriteResult result = MainWindow.PrepareComposedParagraphTopologyEbiblosCopyForSmokeTest(bytes, edited);
            EbiblosBibliographicParagraphTopologySourceWriter.RequireCurrent(edited, result);
            // Two changed fields, one inserted paragraph and none removed. The concatenated
            // paragraph texts must equal the original, so the split only moves a boundary and
            // loses or adds no characters.
            if (result.ChangedBibliographicFields != 2
                || result.InsertedParagraphs != 1
                || result.RemovedParagraphs != 0
                || result.CanonicalDocument.Title != form["title"]
                || result.CanonicalDocument.Metadata.Subject != form["subject"]
                || result.CanonicalDocument.Paragraphs.Count != 4
                || string.Concat(result.CanonicalDocument.Paragraphs.Select(paragraph => paragraph.Text)) != string.Concat(original.Paragraphs.Select(paragraph => paragraph.Text))
                || result.PreparedBaseSha256 == result.OriginalSha256
                || !MainWindow.HasEbiblosCopyChanges(result))
            {
                throw new Exception("La copia non compone i campi del modulo con la divisione del paragrafo.");
            }
        });
        test("Bibliografia e paragrafi: campi cancellati e unione WPF preservano il testo originale", () =>
        {
            byte[] bytes = BibliographicFixture();
            DocumentContent original = EbiblosTextRecovery.FromBytes(bytes, true).Document;
            EditorForm form = CreateBibliographicForm(original);
            // All three fields are cleared explicitly, which must count as three changes rather
            // than as untouched fields.
            SetFormField(form, "Titolo", "");
            SetFormField(form, "Autore", "");
            SetFormField(form, "Argomento", "");
            FlowDocument flow = WpfRichAdapter.Create(original);
            MergeFirstParagraphs(flow);
            DocumentContent edited = ReadWithForm(flow, original, form);
            EbiblosBibliographicParagraphTopologyRewriteResult result = MainWindow.PrepareComposedParagraphTopologyEbiblosCopyForSmokeTest(bytes, edited);
            EbiblosBibliographicParagraphTopologySourceWriter.RequireCurrent(edited, result);
            // The edited content keeps "" for all three fields. The canonical document keeps ""
            // for title and author but null for the subject. The merged first paragraph must be
            // the two original texts joined with no separator.
            if (edited.Title != ""
                || edited.Author != ""
                || edited.Metadata.Subject != ""
                || result.ChangedBibliographicFields != 3
                || result.RemovedParagraphs != 1
                || result.InsertedParagraphs != 0
                || result.CanonicalDocument.Title != ""
                || result.CanonicalDocument.Author != ""
                || result.CanonicalDocument.Metadata.Subject != null
                || result.CanonicalDocument.Paragraphs[0].Text != original.Paragraphs[0].Text + original.Paragraphs[1].Text)
            {
                throw new Exception("Il modulo perde la cancellazione esplicita o l'unione dei paragrafi.");
            }
        });
        test("Bibliografia e paragrafi: vuoto e spazio successivi restano richieste distinte e il vecchio percorso rifiuta la composizione", () =>
        {
            byte[] bytes = BibliographicFixture();
            DocumentContent original = EbiblosTextRecovery.FromBytes(bytes, true).Document;
            EditorForm form = CreateBibliographicForm(original);
            // The subject is first cleared to "", then set to a single space. Both are raw inputs
            // the form must not trim or fold together.
            SetFormField(form, "Argomento", "");
            FlowDocument flow = WpfRichAdapter.Create(original);
            SplitFirstParagraph(flow, 1);
            DocumentContent edited = ReadWithForm(flow, original, form);
            EbiblosBibliographicParagraphTopologyRewriteResult prepared = MainWindow.PrepareComposedParagraphTopologyEbiblosCopyForSmokeTest(bytes, edited);
            EbiblosBibliographicParagraphTopologySourceWriter.RequireCurrent(edited, prepared);
            SetFormField(form, "Argomento", " ");
            DocumentContent later = ReadWithForm(flow, original, form);
            if (edited.Metadata.Subject != "" || later.Metadata.Subject != " ")
            {
                throw new Exception("Il modulo non conserva l'input bibliografico grezzo.");
            }
            // A result prepared for the empty subject must be rejected for the space-only subject.
            ExpectStaleBibliographicRejected(() => EbiblosBibliographicParagraphTopologySourceWriter.RequireCurrent(later, prepared));
            // The older paragraph-only path must refuse content that also carries a bibliographic
            // edit.
            ExpectStaleBibliographicRejected(() => MainWindow.PrepareParagraphTopologyEbiblosCopyForSmokeTest(bytes, edited));
        });
    }

    private static void RunConsecutiveTableCellChecks(Action<string, Action> test)
    {
        // The four tests are bound methods of one scope object, so all of them read the same
        // source assigned below.
        CellEditorScope checks = new CellEditorScope();
        // The cell paragraph carries a bold run, a link on its second run, a bookmark and
        // non-default paragraph formatting, so staged edits can be checked for keeping rich
        // features.
        Paragraph firstCell = new("Prima cella", ParagraphStyle.Normal)
        {
            Runs = new[]
            {
                new InlineSpan("Prima ", new InlineFormatting(true, false, false, null, 3d, null, null), null, null, null),
                new InlineSpan("cella", null, null, null, "https://example.org/cella"),
            },
            Bookmarks = new[] { "cella-originale" },
            Formatting = new ParagraphFormatting(ParagraphAlignment.Left, -12d, 0d, 0d, 0d, 0d, 1d, false, ListKind.None, 0, null),
        };
        // The table's first row holds a two-paragraph cell with RowSpan 2 followed by an empty
        // cell. The second row holds one cell, so navigation must cross a merged anchor and an
        // empty cell.
        checks.source = DocumentContent.FromText("Corpo invariato", "", "") with
        {
            Tables = new[]
            {
                new DocumentTable("consecutive", 1, new[]
                {
                    new DocumentTableRow(new[]
                    {
                        new DocumentTableCell(new[] { firstCell, new Paragraph("Intatto", ParagraphStyle.Normal) }, 2) { RowSpan = 2 },
                        new DocumentTableCell(Array.Empty<Paragraph>(), 1),
                    }),
                    new DocumentTableRow(new[]
                    {
                        new DocumentTableCell(new[] { new Paragraph("Terza", ParagraphStyle.Normal) }, 1),
                    }),
                }, null, false),
            },
        };
        test("Celle consecutive: ancoraggi uniti coordinate accessibili e bordi", checks.VerifyNavigation);
        test("Celle consecutive: copia staged ricca e annullamento completo", checks.VerifyStagedEdits);
        test("Celle consecutive UIA: testo corrente e undo isolato attraversando celle vuote", checks.VerifyAutomationText);
        test("Celle consecutive: fonte cambiata rifiutata prima dell’applicazione", checks.VerifyChangedSourceRejected);
    }

    /// <summary>
    /// Two Normal paragraphs play the old static contents, followed by a Heading1 and its body
    /// paragraph.
    /// </summary>
    private static DocumentContent StaticContentsFixture()
    {
        return new DocumentContent("Libro", "", new[]
        {
            new Paragraph("Vecchio sommario", ParagraphStyle.Normal),
            new Paragraph("Vecchia voce", ParagraphStyle.Normal),
            new Paragraph("Capitolo", ParagraphStyle.Heading1),
            new Paragraph("Corpo", ParagraphStyle.Normal),
        });
    }

    private static void RunContentsReplacementChecks(Action<string, Action> test)
    {
        // Selection is mapped to a paragraph range [start, end) over the indexed body paragraphs.
        // It must cover whole paragraphs only.
        test("Sommario statico: selezione intera e limite del paragrafo successivo", () =>
        {
            DocumentContent content = StaticContentsFixture();
            RichTextBox editor = new() { Document = WpfRichAdapter.Create(content) };
            // Maps each body paragraph of the WPF document to its position in content, so
            // paragraphs[i] lines up with content paragraph i.
            WpfParagraph[] paragraphs = MainWindow.IndexBodyParagraphs(editor.Document, content);
            // Selecting paragraphs 0 through 1 completely yields (0, 2): the start index and an
            // exclusive end.
            editor.Selection.Select(paragraphs[0].ContentStart, paragraphs[1].ContentEnd);
            var range = MainWindow.StaticContentsSelection(editor, content);
            if (range.Item1 != 0 || range.Item2 != 2)
            {
                throw new Exception("Intervallo intero errato.");
            }
            // Ending the selection at the start of paragraph 2 must still yield (0, 2). A caret at
            // the next paragraph's start does not pull that paragraph in.
            editor.Selection.Select(paragraphs[0].ContentStart, paragraphs[2].ContentStart);
            range = MainWindow.StaticContentsSelection(editor, content);
            if (range.Item1 != 0 || range.Item2 != 2)
            {
                throw new Exception("Il paragrafo successivo entra nella sostituzione.");
            }
            // Starting one character inside the first run makes the selection partial. Catching
            // InvalidDataException and returning counts as a pass.
            TextPointer inside = paragraphs[0].Inlines.OfType<Run>().Single().ContentStart.GetPositionAtOffset(1);
            editor.Selection.Select(inside, paragraphs[1].ContentEnd);
            try
            {
                MainWindow.StaticContentsSelection(editor, content);
            }
            catch (InvalidDataException)
            {
                return;
            }
            throw new Exception("Selezione parziale accettata.");
        });
        test("Sommario statico: copia da salvare, sorgente e focus", () =>
        {
            MainWindow window = new();
            try
            {
                window.Show();
                window.EditorForSmokeTest.Document = WpfRichAdapter.Create(StaticContentsFixture());
                PumpEvents();
                RichTextBox sourceEditor = window.EditorForSmokeTest;
                DocumentContent content = window.SubdocumentContentForSmokeTest;
                // Replaces paragraphs 0 up to 2 with a rebuilt contents. The pagination delegates
                // are null and the cancellation token is default.
                DocumentContentsReplacementPreview preview = DocumentContentsReplacement.PrepareAsync(
                    content,
                    0,
                    2,
                    new DocumentContentsOptions("Sommario", 1, 9, false),
                    (Func<DocumentContent, Task<DocumentTextFieldPagination>>?)null,
                    (Func<DocumentContent, Task<DocumentPaginationSnapshot>>?)null,
                    (Func<DocumentContent, DocumentAnalyticalIndexPlan, Task<DocumentAnalyticalPagination>>?)null,
                    default).GetAwaiter().GetResult();
                window.OpenRebuiltContentsCopy(content, preview);
                PumpEvents();
                // The source editor must still contain "Vecchia voce", which shows the rebuild
                // went only into the copy.
                if (ReferenceEquals(sourceEditor, window.EditorForSmokeTest)
                    || !window.RecoveryCopyStateForSmokeTest("documento-sommario-ricostruito.tadoc")
                    || !window.EditorForSmokeTest.IsKeyboardFocusWithin
                    || !new TextRange(sourceEditor.Document.ContentStart, sourceEditor.Document.ContentEnd).Text.Contains("Vecchia voce"))
                {
                    throw new Exception("Copia, sorgente o focus mancanti.");
                }
            }
            finally
            {
                window.CloseWithoutSavingForSmokeTest();
                PumpEvents();
            }
        });
        test("Sommario statico: comando raggiungibile nel menu", () =>
        {
            // The window is never shown here; the menu item must be found in the structured
            // controls of an unshown window.
            MainWindow window = new();
            try
            {
                // Header is converted to text null-safely, so an item without a header counts as
                // no match instead of throwing.
                if (!StructuredControls(window).OfType<MenuItem>().Any(item => item.Header?.ToString()?.Contains("Ricostruisci il sommario statico selezionato") ?? false))
                {
                    throw new Exception("Comando non raggiungibile.");
                }
            }
            finally
            {
                window.CloseWithoutSavingForSmokeTest();
            }
        });
    }
}
