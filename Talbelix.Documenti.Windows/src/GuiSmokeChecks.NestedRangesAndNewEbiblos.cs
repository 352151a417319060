/*
 * Smoke checks for the Windows editor that register named cases through the supplied test
 * delegate. Each case throws an Exception with an Italian message when its expectations fail. The
 * nested-range cases decode fixture bytes, edit a note or table cell through the rich dialogs, and
 * run the edit through MainWindow's nested-range preparation. The layout and linked cases
 * round-trip one shared in-memory document through WpfRichAdapter.Create and Read before
 * preparation. Dialogs are always closed in finally blocks, so a failed check does not leave a
 * window open.
 */
namespace Talbelix.Documenti.Windows;

using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using CoreDoc = Talbelix.Documenti.Core;

internal static partial class GuiSmokeChecks
{
    private static void RunNestedRangeFormattingChecks(Action<string, Action> test)
    {
        test("Intervalli note: selezione del dialogo ricco conserva testo link e stile locale", () =>
        {
            // The same source bytes feed both the recovery import and the preparation below, so
            // the result can be compared with the original file.
            var source = NestedNotesFixtureBytes();
            var document = CoreDoc.Import.EbiblosTextRecovery.FromBytes(source, true).Document;
            var note = document.Notes[0];
            var dialog = new RichNoteEditorDialog(document, note.Id);
            try
            {
                // Bolding is applied through the WPF RichTextBox found in the dialog, with
                // argument 11, so the change follows the same path as a user edit.
                BoldSixCharacters(FindRichTextBox(dialog), 11);
                var paragraphs = dialog.ReadParagraphs();
                // Only note 0 receives the dialog's paragraphs; every other note is carried over
                // unchanged by the indexed Select.
                var edited = document with
                {
                    Notes = document.Notes.Select((n, i) => i == 0 ? n with { Paragraphs = paragraphs } : n).ToArray()
                };
                var result = MainWindow.PrepareNestedRangeEbiblosCopyForSmokeTest(source, edited);
                // RequireCurrent ties the prepared result to this exact edited document; the cell
                // case shows it rejecting a document that differs only in Title.
                CoreDoc.Export.EbiblosNestedRangeFormattingSourceWriter.RequireCurrent(edited, result);
                var output = result.CanonicalDocument.Notes[0].Paragraphs[0].EffectiveRuns;
                // Links are compared per UTF-16 character, not per run. Each run's Link is
                // repeated Text.Length times, so runs "ab"(L) and "c"(none) give [L, L, none].
                // Splitting them into "a", "b", "c" for the bold range still gives the same
                // sequence, while a lost or moved link changes it.
                if (result.ChangedNestedFormattingRanges != 1
                    || result.NestedScopes.Single().Kind != "note"
                    || !MainWindow.HasEbiblosCopyChanges(result)
                    || output.All(s => s.Formatting?.Bold != true)
                    || !note.Paragraphs[0].EffectiveRuns.SelectMany(s => Enumerable.Repeat(s.Link, s.Text.Length)).SequenceEqual(output.SelectMany(s => Enumerable.Repeat(s.Link, s.Text.Length)))
                    || result.CanonicalDocument.Notes[0].Paragraphs[0].Text != note.Paragraphs[0].Text)
                    throw new Exception("La selezione nota non conserva i contratti nativi. " + JsonSerializer.Serialize(new { result.ChangedNestedFormattingRanges, Kinds = result.NestedScopes.Select(x => x.Kind).ToArray(), WindowsSaveable = MainWindow.HasEbiblosCopyChanges(result), OutputBold = output.Any(s => s.Formatting?.Bold == true), SourceRuns = note.Paragraphs[0].EffectiveRuns, OutputRuns = output, ExpectedText = note.Paragraphs[0].Text, ResultText = result.CanonicalDocument.Notes[0].Paragraphs[0].Text }));
            }
            finally
            {
                // The dialog is closed even when a check throws.
                dialog.Close();
            }
        });

        test("Intervalli celle: selezione del dialogo ricco conserva gli ancoraggi uniti", () =>
        {
            var source = NestedTableFixtureBytes();
            var document = CoreDoc.Import.EbiblosTextRecovery.FromBytes(source, true).Document;
            var table = document.Tables[0];
            // Selects cell (0, 0) of the first table; that cell's paragraphs are replaced below.
            var context = CoreDoc.DocumentTableCellEditing.Select(document, table.Id, 0, 0);
            var dialog = new RichTableCellEditorDialog(document, context, false);
            try
            {
                BoldSixCharacters(FindRichTextBox(dialog), 6);
                var paragraphs = dialog.ReadParagraphs();
                // ToArray copies the row and cell lists, so assigning into these arrays leaves the
                // decoded table untouched. The table is still needed later as the expected value.
                var rows = table.Rows.ToArray();
                var cells = rows[0].Cells.ToArray();
                cells[0] = cells[0] with { Paragraphs = paragraphs };
                rows[0] = rows[0] with { Cells = cells };
                var edited = document with
                {
                    Tables = document.Tables.Select((t, i) => i == 0 ? t with { Rows = rows } : t).ToArray()
                };
                var result = MainWindow.PrepareNestedRangeEbiblosCopyForSmokeTest(source, edited);
                CoreDoc.Export.EbiblosNestedRangeFormattingSourceWriter.RequireCurrent(edited, result);
                // ColumnSpan must match the source cell, so the merge geometry survives the
                // formatting change. The cell text must stay identical because only bold was
                // added.
                if (result.ChangedNestedFormattingRanges != 1 || result.NestedScopes.Single().Kind != "cell"
                    || result.CanonicalDocument.Tables[0].Rows[0].Cells[0].ColumnSpan != table.Rows[0].Cells[0].ColumnSpan
                    || result.CanonicalDocument.Tables[0].Rows[0].Cells[0].Paragraphs[0].Text != table.Rows[0].Cells[0].Paragraphs[0].Text)
                    throw new Exception("Selezione o geometria cella non conservate.");
                // A copy of edited with a different Title is paired with the same result and
                // handed to ExpectInconsistentNestedPreparation.
                ExpectInconsistentNestedPreparation(() => CoreDoc.Export.EbiblosNestedRangeFormattingSourceWriter.RequireCurrent(edited with { Title = "Altro" }, result));
            }
            finally
            {
                dialog.Close();
            }
        });
        test("Intervalli annidati: comando senza modifiche conserva la delega103 e tutti i byte", () =>
        {
            var source = NestedNotesFixtureBytes();
            var document = CoreDoc.Import.EbiblosTextRecovery.FromBytes(source, true).Document;
            var result = MainWindow.PrepareNestedRangeEbiblosCopyForSmokeTest(source, document);
            // With no edits, preparation must report no changes and no nested scopes, and it must
            // return bytes identical to the source file.
            if (MainWindow.HasEbiblosCopyChanges(result) || result.NestedScopes.Count != 0 || !result.Bytes.AsSpan().SequenceEqual(source))
                throw new Exception("L’apertura senza modifiche altera il file.");
            CoreDoc.Export.EbiblosNestedRangeFormattingSourceWriter.RequireCurrent(document, result);
        });

        test("Note rigorose: split WPF recupera misura e lingua originali mantenendo il grassetto", () =>
        {
            // The source formatting deliberately carries font size 3 and language "IT-it". The
            // check below catches any split run that picks up WPF's own values instead.
            var format = new CoreDoc.InlineFormatting(false, false, false, "Arial", 3, null, "IT-it");
            var paragraph = new CoreDoc.Paragraph("prima parola dopo", CoreDoc.ParagraphStyle.Body)
            {
                Runs = [new CoreDoc.InlineSpan("prima parola dopo", format)]
            };
            var document = CoreDoc.DocumentContent.FromText("Corpo") with
            {
                Notes = [new CoreDoc.DocumentNote("nota-propria104", [paragraph])]
            };
            var dialog = new RichNoteEditorDialog(document, "nota-propria104");
            try
            {
                // The six-character bold edit starts inside the single run, so the run is split
                // into pieces.
                BoldSixCharacters(FindRichTextBox(dialog), 6);
                var updated = dialog.ReadParagraphs()[0];
                // The property pattern also fails when a run's Formatting is null. Every piece
                // must therefore carry Arial, size 3 and "IT-it", and at least one piece must be
                // bold.
                if (updated.Text != paragraph.Text
                    || updated.EffectiveRuns.All(s => s.Formatting?.Bold != true)
                    || updated.EffectiveRuns.Any(s => s.Formatting is not { FontName: "Arial", FontSize: 3, Language: "IT-it" }))
                    throw new Exception("Lo split rigoroso perde attributi sorgente o enfasi.");
            }
            finally { dialog.Close(); }
        });
    }

    private static void RunNewLayoutEbiblosChecks(Action<string, Action> test)
    {
        // The formatting is shared by the layout cases and checked after preparation. It includes
        // left indent 24.375, first-line indent -6, space after 6 and one decimal tab stop at 48
        // with dot leaders.
        var geometry = new CoreDoc.ParagraphFormatting(
            CoreDoc.ParagraphAlignment.Left,
            24.375,
            12,
            -6,
            .375,
            6,
            1,
            false,
            CoreDoc.ListKind.None,
            0,
            null)
        {
            DetailedTabStops = [new CoreDoc.ParagraphTabStop(48, CoreDoc.TabStopAlignment.Decimal, CoreDoc.TabStopLeader.Dots)]
        };
        // The records are immutable, so the with-expressions in the cases below build copies and
        // this source stays the same across cases.
        var source = new CoreDoc.DocumentContent("Nuovo layout", "", [
            new CoreDoc.Paragraph("Voce\t12,50", CoreDoc.ParagraphStyle.Body)
            {
                Runs = [new CoreDoc.InlineSpan("Voce\t12,50", new CoreDoc.InlineFormatting(true, false, false, null, 13.5, null, "it-IT"))],
                Formatting = geometry
            }
        ]);

        test("Nuovo eBiblos layout: percorso editor conserva font e geometria", () =>
        {
            // Create builds the WPF document and Read rebuilds a DocumentContent from it, so the
            // checks see what survives the editor round trip.
            var richText = WpfRichAdapter.Create(source);
            var reopened = WpfRichAdapter.Read(richText, source, source.Title, source.Author);
            var edited = MainWindow.PrepareLayoutEbiblosForSmokeTest(reopened);
            var formatting = edited.Recovery.Document.Paragraphs[0].Formatting;
            // Tab stops are compared with record value equality, and Single also requires exactly
            // one stop on each side.
            if (formatting is null || formatting.IndentLeft != 24.375
                || formatting.FirstLineIndent != -6
                || formatting.SpaceAfter != 6
                || edited.Recovery.Document.Paragraphs[0].Formatting.DetailedTabStops!.Single() != geometry.DetailedTabStops!.Single())
                throw new Exception("Il nuovo profilo perde geometria.");
            // The prepared layout must stay consistent with the round-tripped document it came
            // from.
            CoreDoc.Export.EbiblosLayoutDocumentWriter.RequireCurrent(reopened, edited);
        });
        test("Nuovo eBiblos layout: modifica del testo mantiene formato", () =>
        {
            var richText = WpfRichAdapter.Create(source);
            // The cast and Single throw if the first block is not a paragraph or if it does not
            // hold exactly one Run.
            var run = ((System.Windows.Documents.Paragraph)richText.Blocks.FirstBlock).Inlines.OfType<System.Windows.Documents.Run>().Single();
            // The new text mixes accented letters, a surrogate-pair emoji and the tab, so text
            // length and position handling are exercised.
            run.Text = "Nuova voce città🙂\t12,50";
            var reopened = WpfRichAdapter.Read(richText, source, source.Title, source.Author);
            var edited = MainWindow.PrepareLayoutEbiblosForSmokeTest(reopened);
            // The prepared text is compared with what Read produced, not with the literal, and the
            // left indent must be unchanged.
            if (edited.Recovery.Document.Paragraphs[0].Text != reopened.Paragraphs[0].Text ||
                edited.Recovery.Document.Paragraphs[0].Formatting.IndentLeft != 24.375)
                throw new Exception("Testo o geometria alterati.");
        });
        test("Nuovo eBiblos layout: interlinea non rappresentabile resta rifiutata", () =>
        {
            // Only LineHeight differs from the valid geometry, so a rejection here comes from the
            // line height alone.
            var document = source with
            {
                Paragraphs = [source.Paragraphs[0] with { Formatting = geometry with { LineHeight = 2 } }]
            };
            // Only InvalidDataException counts as a pass. Any other exception propagates as a
            // failure, and a successful preparation falls through to the throw.
            try { MainWindow.PrepareLayoutEbiblosForSmokeTest(document); }
            catch (InvalidDataException) { return; }
            throw new Exception("Interlinea non supportata eliminata.");
        });
    }
    private static void RunNewLinkedEbiblosChecks(Action<string, Action> test)
    {
        // The geometry keeps the 24.375 left indent and zero spacing, without the tab-stop list
        // used in the layout cases.
        var format = new CoreDoc.ParagraphFormatting(
            CoreDoc.ParagraphAlignment.Left,
            24.375,
            0,
            0,
            0,
            0,
            1,
            false,
            CoreDoc.ListKind.None,
            0);
        var source = new CoreDoc.DocumentContent("Collegamenti", "", [
            new CoreDoc.Paragraph("Città🙂", CoreDoc.ParagraphStyle.Body)
            {
                // The bookmark, the bold 13.5 formatting and the external link sit on the same
                // text, so all three are checked after the round trip.
                Bookmarks = ["Capitolo"],
                Formatting = format,
                Runs = [new CoreDoc.InlineSpan("Città🙂", new CoreDoc.InlineFormatting(true, false, false, null, 13.5), null, null, "https://example.org/prima")]
            }
        ]);

        test("Nuovo eBiblos collegato: editor conserva destinazione segnalibro font e rientro", () =>
        {
            var richText = WpfRichAdapter.Create(source);
            var reopened = WpfRichAdapter.Read(richText, source, source.Title, source.Author);
            var edited = MainWindow.PrepareLinkedEbiblosForSmokeTest(reopened);
            var paragraph = edited.Recovery.Document.Paragraphs[0];
            if (paragraph.Runs[0].Link != "https://example.org/prima"
                || paragraph.Bookmarks.Single() != "Capitolo"
                || paragraph.Runs[0].Formatting is not { Bold: true, FontSize: 13.5 }
                || paragraph.Formatting.IndentLeft != 24.375)
                throw new Exception("Collegamento, segnalibro o stile perso.");
            CoreDoc.Export.EbiblosLinkedDocumentWriter.RequireCurrent(reopened, edited);
        });
        test("Nuovo eBiblos collegato: modifica esplicita della destinazione", () =>
        {
            var richText = WpfRichAdapter.Create(source);
            // The destination is changed on the WPF Hyperlink itself, so Read must pick up the new
            // NavigateUri and not keep the source run's link.
            var link = ((System.Windows.Documents.Paragraph)richText.Blocks.FirstBlock).Inlines.OfType<System.Windows.Documents.Hyperlink>().Single();
            link.NavigateUri = new Uri("https://example.org/dopo");
            var edited = MainWindow.PrepareLinkedEbiblosForSmokeTest(WpfRichAdapter.Read(richText, source, source.Title, source.Author));
            if (edited.Recovery.Document.Paragraphs[0].Runs[0].Link != "https://example.org/dopo")
                throw new Exception("Destinazione modificata persa.");
        });
        test("Nuovo eBiblos collegato: collegamento interno non rappresentabile rifiutato", () =>
        {
            // A link of the form "#Capitolo" points at the paragraph's own bookmark. Preparation
            // must raise ArgumentException for it; other outcomes reach the throw below.
            var document = source with
            {
                Paragraphs = [source.Paragraphs[0] with { Runs = [new CoreDoc.InlineSpan("Città🙂", null, null, null, "#Capitolo")] }]
            };
            try { MainWindow.PrepareLinkedEbiblosForSmokeTest(document); }
            catch (ArgumentException) { return; }
            throw new Exception("Collegamento interno eliminato.");
        });
    }
}
