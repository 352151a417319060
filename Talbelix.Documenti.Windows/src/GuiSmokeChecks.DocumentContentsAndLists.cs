/*
 * Smoke checks for the contents (table of contents) dialog and preview, and for how list
 * paragraphs become WPF List blocks. Each check is handed to the `test` callback as a name and an
 * action, and signals failure by throwing. Most checks build a DocumentContent, convert it with
 * WpfRichAdapter.Create or capture its pagination, then inspect the resulting blocks or preview
 * entries. Some also read the document back with WpfRichAdapter.Read to confirm the text survives
 * the round trip. The copy check needs a shown MainWindow, with PumpEvents called after each
 * change to it.
 */
using System;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;
using WpfTextRange = System.Windows.Documents.TextRange;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    private static void RunDocumentContentsChecks(Action<string, Action> test)
    {
        // Dialog defaults are compared as a whole against the expected options: title, levels 1 to
        // 9 and page numbers on.
        test("Sommario WPF: opzioni con selettori di livello e casella pagine accessibili", () =>
        {
            var dialog = new DocumentContentsDialog(null, false);
            var initial = dialog.Capture();
            if (initial != new DocumentContentsOptions("Sommario", 1, 9, true))
            { throw new Exception("Opzioni predefinite del sommario incoerenti."); }
            var controls = Descendants(dialog).ToArray();
            // Both combo boxes are found by their automation name, and Single throws on zero or
            // several matches, so changing either accessible name breaks this check.
            var minimum = controls.OfType<ComboBox>().Single(c => AutomationProperties.GetName(c) == "Primo livello di titolo del sommario");
            var maximum = controls.OfType<ComboBox>().Single(c => AutomationProperties.GetName(c) == "Ultimo livello di titolo del sommario");
            // The dialog must contain exactly one CheckBox, the page-number option.
            var pages = controls.OfType<CheckBox>().Single();
            minimum.SelectedIndex = 2; maximum.SelectedIndex = 4; pages.IsChecked = false;
            var captured = dialog.Capture();
            // SelectedIndex is zero-based while levels start at 1, so index 2 gives level 3 and
            // index 4 gives level 5.
            if (captured.MinimumLevel != 3 || captured.MaximumLevel != 5 || captured.IncludePageNumbers)
            { throw new Exception("Selettori e scelta delle pagine non conservati."); }
            dialog.Close();
        });

        test("Sommario WPF: nove livelli e pagine fisiche dalla stessa impaginazione di stampa", () =>
        {
            // Styles are cast from 1 to 9, and every heading after the first forces a page break,
            // so heading i is expected on page i of nine.
            var headings = Enumerable.Range(1, 9).Select(i => new Paragraph("Titolo " + i, (ParagraphStyle)i) { PageBreakBefore = i > 1 }).ToArray();
            var content = new DocumentContent("Opera", "Autore", headings) { PageLayout = new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10, false, false, new DocumentPageText("Pagina {pagina}", ParagraphAlignment.Left, null, false), null, null, null, null, null) { MirrorMargins = true } };
            // The content is serialized before pagination and compared afterwards, proving that
            // pagination and preview leave the source unchanged.
            var source = System.Text.Json.JsonSerializer.Serialize(content);
            var snapshot = MainWindow.CaptureContentsPagination(content);
            var preview = DocumentContents.Preview(content, null, snapshot);
            // Preview page numbers are nullable, so the expected sequence is built as int? values
            // 1 to 9.
            if (snapshot.PageCount != 9 || !preview.Entries.Select(e => e.PageNumber).SequenceEqual(Enumerable.Range(1, 9).Select(i => (int?)i)) || System.Text.Json.JsonSerializer.Serialize(content) != source) { throw new Exception("Mappa dei titoli non corrispondente alle pagine fisiche."); }
        });

        test("Sommario WPF: liste e tabelle non confondono i riferimenti ai paragrafi del corpo", () =>
        {
            // The body heading also carries numbered-list formatting, and the table cell holds
            // another Heading1. Only the body heading may become an entry, on page 1, with one
            // page reference per body paragraph.
            var body = new Paragraph[] { new("Titolo", ParagraphStyle.Heading1) { Formatting = new ParagraphFormatting(ParagraphAlignment.Left, 0, 0, 0, 0, 0, 1, false, ListKind.Numbered, 0, null) }, new("Testo", ParagraphStyle.Body) };
            var table = new DocumentTable("t", 0, new[] { new DocumentTableRow(new[] { new DocumentTableCell(new[] { new Paragraph("Cella", ParagraphStyle.Heading1) }, 1) }) }, null, false);
            var content = new DocumentContent("Opera", "", body) { Tables = new[] { table } };
            var snapshot = MainWindow.CaptureContentsPagination(content);
            var preview = DocumentContents.Preview(content, null, snapshot);
            if (snapshot.ParagraphPages.Count != 2 || preview.Entries.Count != 1 || preview.Entries[0].Text != "Titolo" || preview.Entries[0].PageNumber != 1) { throw new Exception("Titoli di celle o liste scambiati per riferimenti del corpo."); }
        });

        test("Sommario WPF: nuova copia con salvataggio separato, sorgente e focus conservati", () =>
        {
            // The window is actually shown because the final check depends on keyboard focus.
            var window = new MainWindow();
            try
            {
                window.Show();
                var source = new DocumentContent("Opera", "Autore", new[] { new Paragraph("Titolo", ParagraphStyle.Heading1), new Paragraph("Corpo originale", ParagraphStyle.Body) });
                window.EditorForSmokeTest.Document = WpfRichAdapter.Create(source);
                PumpEvents();
                // The original editor is kept so the check can confirm the copy opens in a
                // different editor and the source text stays intact.
                var originalEditor = window.EditorForSmokeTest;
                var options = new DocumentContentsOptions("Sommario", 1, 9, false);
                var preview = DocumentContents.Preview(source, options, null);
                window.OpenContentsCopy(source, preview);
                PumpEvents();
                // The recovery-copy state is queried under the name sommario-titoli.tadoc, and the
                // new editor must hold keyboard focus.
                if (ReferenceEquals(originalEditor, window.EditorForSmokeTest) || !new WpfTextRange(originalEditor.Document.ContentStart, originalEditor.Document.ContentEnd).Text.Contains("Corpo originale")
                    || !window.RecoveryCopyStateForSmokeTest("sommario-titoli.tadoc") || !window.EditorForSmokeTest.IsKeyboardFocusWithin)
                { throw new Exception("Sorgente, salvataggio separato o focus non conservati."); }
            }
            finally { window.CloseWithoutSavingForSmokeTest(); PumpEvents(); }
        });
    }

    private static void RunDocumentListChecks(Action<string, Action> test)
    {
        test("Elenchi WPF: voci contigue e liste separate conservano conteggi indipendenti", () =>
        {
            // The body paragraph "Fine" splits the level-0 items: A and B form one list of two,
            // and C starts a second list whose StartIndex is 1.
            var content = new DocumentContent("", "", new[] { ListParagraph("A", 0), ListParagraph("B", 0), new Paragraph("Fine", ParagraphStyle.Body), ListParagraph("C", 0) });
            var document = WpfRichAdapter.Create(content);
            var lists = document.Blocks.OfType<System.Windows.Documents.List>().ToArray();
            if (lists.Length != 2 || lists[0].ListItems.Count != 2 || lists[1].StartIndex != 1) { throw new Exception("Separazione o raggruppamento liste incoerente."); }
            // Reading back must return the same paragraph texts in the same order, so list markers
            // must not leak into the text.
            var read = WpfRichAdapter.Read(document, content, "", "", null);
            if(!read.Paragraphs.Select(p => p.Text).SequenceEqual(content.Paragraphs.Select(p => p.Text))) { throw new Exception("Testo elenco alterato."); }
        });

        test("Elenchi WPF: ritorno dal livello interno riprende il contatore del padre", () =>
        {
            // Sotto at level 1 sits between A and B, giving three List blocks with start indexes
            // 1, 1, 2. B resumes the parent count at 2 instead of restarting.
            var lists = WpfRichAdapter.Create(new DocumentContent("", "", new[] { ListParagraph("A", 0), ListParagraph("Sotto", 1), ListParagraph("B", 0) })).Blocks.OfType<System.Windows.Documents.List>().ToArray();
            if (lists.Length != 3 || !lists.Select(l => l.StartIndex).SequenceEqual(new[] { 1, 1, 2 })) { throw new Exception("Ripresa del padre errata."); }
        });

        test("Elenchi WPF: tabella interrompe la lista nel corpo e ogni cella ha una propria lista", () =>
        {
            var table = new DocumentTable("t", 1, new[]
            {
                new DocumentTableRow(new[]
                {
                    new DocumentTableCell(new[] { ListParagraph("C", 0), ListParagraph("D", 0) }, 1),
                    new DocumentTableCell(new[] { ListParagraph("E", 0) }, 1)
                })
            }, null, false);
            // Both body lists must start at 1, so this check requires the table to fall between A
            // and B and split them.
            var content = new DocumentContent("", "", new[] { ListParagraph("A", 0), ListParagraph("B", 0) }) { Tables = new[] { table } };
            var document = WpfRichAdapter.Create(content);
            var bodyLists = document.Blocks.OfType<System.Windows.Documents.List>().ToArray();
            if (bodyLists.Length != 2 || bodyLists.Any(l => l.StartIndex != 1)) { throw new Exception("Tabella non interrompe elenco corpo."); }
            // Each cell gets its own list: the first holds C and D as two items, and the second
            // starts again at 1 instead of continuing from the first cell.
            var cells = document.Blocks.OfType<System.Windows.Documents.Table>().Single().RowGroups.Single().Rows.Single().Cells.ToArray();
            if (cells[0].Blocks.OfType<System.Windows.Documents.List>().Single().ListItems.Count != 2 || cells[1].Blocks.OfType<System.Windows.Documents.List>().Single().StartIndex != 1) { throw new Exception("Contatori celle condivisi."); }
            var read = WpfRichAdapter.Read(document, content, "", "", null);
            // After reading back, every paragraph in the first cell must still be a numbered-list
            // paragraph.
            if (read.Tables.Single().Rows[0].Cells[0].Paragraphs.Any(IsNotNumberedList)) { throw new Exception("Lista cella persa alla lettura."); }
        });

        test("Elenchi WPF: testo fisso recuperato non diventa numerazione automatica", () =>
        {
            // Text with literal "1." and "2." markers must stay two plain paragraphs, with no List
            // block created.
            var document = WpfRichAdapter.Create(DocumentContent.FromText("1. Prima\n2. Seconda", "", ""));
            if (document.Blocks.OfType<System.Windows.Documents.List>().Any() || document.Blocks.OfType<System.Windows.Documents.Paragraph>().Count() != 2) { throw new Exception("Marcatori testuali convertiti senza richiesta."); }
        });
    }
}
