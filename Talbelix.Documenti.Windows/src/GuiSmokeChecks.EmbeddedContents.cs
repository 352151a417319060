/*
 * Smoke checks for a table of contents inserted into the document body. They cover page numbers
 * computed until stable, the options dialog, opening the result as a separate copy with heading
 * navigation, and refreshing after editor changes. Plans come from
 * DocumentEmbeddedContents.Prepare and are applied with Apply. Paragraph positions are mapped to
 * WPF blocks with MainWindow.IndexBodyParagraphs.
 */
using Talbelix.Documenti.Core;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Paragraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;
internal static partial class GuiSmokeChecks { static void RunEmbeddedContentsChecks(Action<string, Action> test) {
    test("Sommario inserito WPF: pagine del documento completo fino a stabilità", () => {
        // The second heading carries its own SectionPageLayout, so the two headings are expected
        // on pages 1 and 2.
        DocumentContent document = new("Libro", "", [new Paragraph("Primo", ParagraphStyle.Heading1), new Paragraph("Nono", ParagraphStyle.Heading9){SectionPageLayout = new DocumentPageLayout(210, 297, false, 30, 20, 20, 20, 10, 10, false, false)}]);
        // CompleteEmbeddedContentsPages must report Ready after at least two iterations. The
        // entries then sit at indexes 1 and 2 with their page numbers, for example "Primo — pagina
        // 1".
        EmbeddedContentsPlan plan = MainWindow.CompleteEmbeddedContentsPages(DocumentEmbeddedContents.Prepare(document, 0));
        DocumentContent updated = DocumentEmbeddedContents.Apply(document, plan);
        if (!plan.Ready || plan.Iteration < 2 || updated.Paragraphs[1].Text != "Primo — pagina 1" || updated.Paragraphs[2].Text != "Nono — pagina 2") throw new Exception("Pagine globali del documento con sommario non stabilizzate.");
    });
    test("Sommario inserito WPF: dialogo conserva opzioni e descrive inserimento", () => {
        var dialog = new DocumentContentsDialog(new DocumentContentsOptions("Indice capitoli", 2, 8, false), true);
        // The options must come back unchanged from Capture, with record equality. The dialog must
        // explain insertion "nel corpo" and name the title field for accessibility.
        if (dialog.Capture() != new DocumentContentsOptions("Indice capitoli", 2, 8, false)
            || !StructuredControls(dialog).OfType<TextBlock>().Any(c => c.Text.Contains("nel corpo"))
            || !StructuredControls(dialog).OfType<TextBox>().Any(c => AutomationProperties.GetName(c) == "Titolo del sommario")) throw new Exception("Opzioni o spiegazione accessibile dell’inserimento assenti.");
        dialog.Close();
    });
    test("Sommario inserito WPF: copia completa focus e navigazione titolo", () => {
        var window = new MainWindow();
        try {
            window.Show();
            window.EditorForSmokeTest.Document = WpfRichAdapter.Create(new DocumentContent("Libro", "", [new Paragraph("Primo", ParagraphStyle.Heading1), new Paragraph("Corpo da conservare", ParagraphStyle.Body)]));
            PumpEvents();
            var editor = window.EditorForSmokeTest;
            DocumentContent current = window.SubdocumentContentForSmokeTest;
            EmbeddedContentsPlan plan = DocumentEmbeddedContents.Prepare(current, 0, new DocumentContentsOptions("Sommario"));
            // The copy must open in a new editor marked as a recovery copy. The old editor keeps
            // its body text, focus moves into the new editor, and the copy has four paragraphs.
            window.OpenEmbeddedContentsCopy(current, plan); PumpEvents();
            DocumentContent copy = window.SubdocumentContentForSmokeTest;
            if (ReferenceEquals(editor, window.EditorForSmokeTest) || !window.RecoveryCopyStateForSmokeTest("documento-con-sommario.tadoc") || !new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text.Contains("Corpo da conservare") || !window.EditorForSmokeTest.IsKeyboardFocusWithin || copy.Paragraphs.Count != 4) throw new Exception("Copia completa, sorgente o focus non conservati.");
            var blocks = MainWindow.IndexBodyParagraphs(window.EditorForSmokeTest.Document, copy);
            // The caret is placed on block 1, and the heading command must move it to block 2
            // within the same copy.
            window.EditorForSmokeTest.CaretPosition = blocks[1].ContentStart;
            window.GoEmbeddedContentsHeadingForSmokeTest();
            if (!ReferenceEquals(window.EditorForSmokeTest.CaretPosition.Paragraph, blocks[2])) throw new Exception("Voce non raggiunge titolo nella stessa copia.");
        } finally { window.CloseWithoutSavingForSmokeTest(); PumpEvents(); }
    });
    test("Sommario inserito WPF: aggiornamento da editor conserva marcatori e formati", () => {
        DocumentContent current = new("Libro", "", [new Paragraph("Primo", ParagraphStyle.Heading1), new Paragraph("Corpo", ParagraphStyle.Body)]);
        DocumentContent prepared = DocumentEmbeddedContents.Apply(current, DocumentEmbeddedContents.Prepare(current, 0, new DocumentContentsOptions("Sommario")));
        var document = WpfRichAdapter.Create(prepared);
        DocumentContent read = WpfRichAdapter.Read(document, prepared, prepared.Title, prepared.Author, null);
        var blocks = MainWindow.IndexBodyParagraphs(document, read);
        // The last paragraph is rewritten directly in the WPF document, so the second Read picks
        // up edited text along with the existing markers.
        blocks[^1].Inlines.Clear(); blocks[^1].Inlines.Add(new Run("Corpo aggiornato"));
        DocumentContent stale = WpfRichAdapter.Read(document, prepared, prepared.Title, prepared.Author, null);
        // Prepare is called here with only the document. The refresh must keep four paragraphs and
        // the edited body, and Read must still count two.
        DocumentContent refreshed = DocumentEmbeddedContents.Apply(stale, DocumentEmbeddedContents.Prepare(stale));
        if (refreshed.Paragraphs.Count != 4 || refreshed.Paragraphs[^1].Text != "Corpo aggiornato" || DocumentEmbeddedContents.Read(refreshed).ParagraphCount != 2) throw new Exception("Marcatori persi o corpo sostituito dopo lettura WPF.");
    });
}
/// <summary>
/// Builds structured index settings with two entry definitions, with ids "a" and "b".
/// </summary>
private static DocumentStructuredIndexSettings EmbeddedIndexSettings() => new(1,
    new DocumentAnalyticalIndexOptions("Argomenti", true, true),
    [new DocumentIndexEntryDefinition("a", "Alfa", "alpha"), new DocumentIndexEntryDefinition("b", "Beta", "beta")]); }
