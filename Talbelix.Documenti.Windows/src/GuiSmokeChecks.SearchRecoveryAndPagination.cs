using System.IO;
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Talbelix.Documenti.Core;
using Paragraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;

// Check groups that GuiSmokeChecks.Run registers and that no other file holds: whole-document
// search, session recovery and section pagination.
internal static partial class GuiSmokeChecks
{
    /// <summary>One body paragraph referring to note "n1", the note and a table cell all hold "beta".</summary>
    private static DocumentContent RichSearchSource() => new DocumentContent("Ricerca", "", [
        new Paragraph("alfa beta [1]", ParagraphStyle.Normal) { Runs = [new InlineSpan("alfa beta "), new InlineSpan("[1]", null, "n1")] }])
    {
        Notes = [new DocumentNote("n1", [new Paragraph("beta nota", ParagraphStyle.Normal)])],
        Tables = [new DocumentTable("t", 1, [new DocumentTableRow([new DocumentTableCell([new Paragraph("beta cella", ParagraphStyle.Normal)], 1)])])],
    };

    private static void RunRichSearchChecks(Action<string, Action> test)
    {
        test("Ricerca nel documento WPF: corpo, note e tabelle elencati senza modificare il documento", () =>
        {
            DocumentContent source = RichSearchSource();
            // The serialized form is a snapshot, so any change Find makes anywhere in the
            // document, including notes and tables, shows up as a different string.
            string before = JsonSerializer.Serialize(source);
            DocumentSearchPreview preview = DocumentSearch.Find(source, "beta");
            var dialog = new DocumentSearchReviewDialog(preview, false);
            try
            {
                // The dialog is shown and events are pumped so its controls exist before
                // Descendants walks them.
                PlaceOffscreen(dialog); dialog.Show(); PumpEvents();
                // Single fails the check if no text box, or more than one, carries this automation
                // name.
                TextBox summary = Descendants(dialog).OfType<TextBox>().Single(t => AutomationProperties.GetName(t) == "Riepilogo della ricerca e criteri delle sostituzioni");
                // The three scopes each hold one match; the review lists them and changes nothing.
                Require(preview.Occurrences.Count == 3 && summary.IsReadOnly && summary.Text.StartsWith("Corrispondenze elencate: 3.", StringComparison.Ordinal),
                    "Corrispondenze di corpo, nota e tabella non elencate.");
                Require(JsonSerializer.Serialize(source) == before, "La ricerca ha modificato il documento.");
            }
            finally { dialog.Close(); PumpEvents(); }
        });
        test("Sostituzione nel documento: copia applicata solo al documento dell'anteprima", () =>
        {
            DocumentContent source = RichSearchSource();
            DocumentSearchPreview preview = DocumentSearch.ReplacePreview(source, new ReplacementRule("beta", "gamma", false, false));
            DocumentContent replaced = DocumentSearch.Apply(source, preview);
            Require(replaced.Paragraphs[0].Text == "alfa gamma [1]" && replaced.Notes![0].Paragraphs[0].Text == "gamma nota"
                && replaced.Tables![0].Rows[0].Cells[0].Paragraphs[0].Text == "gamma cella" && source.Paragraphs[0].Text == "alfa beta [1]",
                "Sostituzione incompleta o applicata all'originale.");
            // A document changed after the preview must be refused, not rewritten from the old copy.
            bool refused = false;
            // The copy differs only in its title, outside every searched text, so any change to
            // the document is enough to refuse the preview.
            try { DocumentSearch.Apply(source with { Title = "Cambiato" }, preview); }
            catch (InvalidDataException) { refused = true; }
            Require(refused, "Anteprima applicata a un documento cambiato.");
        });
    }

    private static void RunSessionRecoveryChecks(Action<string, Action> test)
    {
        test("Recupero sessione: generazioni alternate, catalogo e ripristino della più recente", () =>
        {
            // A fresh folder per run keeps runs apart; the finally block removes it even when a
            // check fails.
            string folder = Path.Combine(Path.GetTempPath(), "talbelix-session-check-" + Guid.NewGuid().ToString("N"));
            Guid id = Guid.NewGuid();
            // Every session built here shares one id, so successive saves compete for the same
            // recovery slot and differ only in generation and text.
            EditorSession Session(long generation, string text) => new(id, generation, DateTimeOffset.UtcNow, 0,
                [new SessionDocument(DocumentContent.FromText(text, "Titolo", ""), null, "Scheda", 0, 100, true)]);
            try
            {
                DocumentSessionRecovery.Save(folder, Session(1, "Prima versione"));
                DocumentSessionRecovery.Save(folder, Session(2, "Seconda versione"));
                RecoverySessionCatalog catalog = DocumentSessionRecovery.Catalog(folder);
                EditorSession loaded = DocumentSessionRecovery.Load(folder, id).Session;
                Require(catalog.Sessions.Count == 1 && catalog.Sessions[0].Generation == 2 && loaded.Generation == 2
                    && loaded.Documents.Single().Document.Paragraphs[0].Text == "Seconda versione", "Il ripristino non propone la generazione più recente.");
                // An equal generation must be refused and leave the saved copy as it was.
                bool refused = false;
                try { DocumentSessionRecovery.Save(folder, Session(2, "Sostituzione")); }
                catch (InvalidDataException) { refused = true; }
                Require(refused && DocumentSessionRecovery.Load(folder, id).Session.Documents.Single().Document.Paragraphs[0].Text == "Seconda versione",
                    "Una generazione uguale ha sostituito la copia salvata.");
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        });
        test("Recupero sessione: dopo la chiusura nessun nuovo salvataggio parte", () =>
        {
            var writes = new RecoveryWriteCoordinator();
            int started = 0;
            Require(writes.WriteAsync(false, () => { started++; return Task.CompletedTask; }).GetAwaiter().GetResult() && started == 1, "Il primo salvataggio non è partito.");
            // Closing is awaited before the next write so the refusal below cannot race the close.
            writes.BeginClose().GetAwaiter().GetResult();
            // The write must return false without invoking its delegate, so started stays at 1.
            Require(!writes.WriteAsync(true, () => { started++; return Task.CompletedTask; }).GetAwaiter().GetResult() && started == 1, "Un salvataggio è partito dopo la chiusura.");
        });
    }

    private static void RunSectionPaginationChecks(Action<string, Action> test)
    {
        test("Impaginazione sezioni WPF: ogni sezione inizia su una propria pagina fisica", () =>
        {
            DocumentPageLayout layout = new(210, 297, false, 20, 20, 20, 20, 10, 10, false, false);
            DocumentContent source = new("Sezioni", "", [new Paragraph("Prima sezione", ParagraphStyle.Normal),
                new Paragraph("Seconda sezione", ParagraphStyle.Normal) { SectionPageLayout = layout with { MarginLeft = 30 } }]);
            DocumentPaginator pages = MainWindow.CreatePagePaginator(source);
            // Both paragraphs are short, so a second page can only come from the section start.
            Require(pages.IsPageCountValid && pages.PageCount == 2, "Le due sezioni non occupano ciascuna la propria pagina.");
        });
    }
}
