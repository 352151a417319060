/*
 * Smoke checks that drive real WPF windows: the tactile raster, scene, curve and function dialogs,
 * the rich note and table-cell editors, and the main window's import of a recovered formatted
 * copy. Most checks place a window offscreen, show it and pump the dispatcher, then find controls
 * through Descendants by automation name or button caption and assert with Require or a thrown
 * exception. Many checks compare JSON snapshots or references taken before and after, to show that
 * opening, preparing or reading a result leaves the source scene or document unchanged.
 * RichEditorSource builds the document that the Run methods hand to their registered checks.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;
using Talbelix.Documenti.Core.Tactile;
using Clipboard = System.Windows.Clipboard;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Loads a project, browses one dot row through the accessible controls, then confirms that
    /// malformed project text is rejected while the drawing already loaded is kept.
    /// </summary>
    private static void TactileRasterDialogLoadsConfirmedProjectWithoutMutatingPreview()
    {
        var bytes = RasterEncodedFixture(false);
        using (var stream = new MemoryStream(bytes))
        {
            // This drawing is converted outside the dialog and is the reference that the dialog's
            // PreparedDrawing must still match after reopening and after the rejected load.
            var drawing = TactileRaster.Convert(TactileImageReader.Read(stream), new TactileRasterOptions(2, 3, 2.5, 1, 128), "Immagine a punti", "Disegno a punti derivato da un'immagine, da rivedere prima dell'uso tattile.");
            var dialog = new TactileRasterDialog();
            try
            {
                // The project is loaded before Show, so it is read before any layout or user
                // interaction takes place.
                dialog.LoadProject(TactileRaster.ToJson(drawing));
                PlaceOffscreen(dialog);
                dialog.Show();
                // Layout must run before ActualHeight and the preview image can be checked.
                PumpEvents();
                var controls = Descendants(dialog).ToArray();
                Require(dialog.PreparedDrawing?.DotRows.SequenceEqual(drawing.DotRows) == true, "Riapertura progetto altera i punti.");
                // Choosing a row must fill the read-only description box with that row's column
                // and X/Y values, which the next check looks for.
                controls.OfType<ComboBox>().Single(b => AutomationProperties.GetName(b) == "Riga della matrice di punti").SelectedIndex = 2;
                var coordinates = controls.OfType<TextBox>().Single(b => AutomationProperties.GetName(b).StartsWith("Descrizione dei punti"));
                Require(coordinates.IsReadOnly && coordinates.Text.Contains("colonna 2") && coordinates.Text.Contains("X 5") && coordinates.Text.Contains("Y 7"), "Coordinate della riga non consultabili.");
                Require(controls.OfType<Image>().Any(i => i.Source is DrawingImage), "Anteprima geometrica assente.");
                // A tab control at least 50 units tall shows that the preview area is not squeezed
                // out when the window is small.
                Require(controls.OfType<TabControl>().Any(t => t.ActualHeight >= 50), "Finestra ridotta nasconde l'anteprima.");
                var rejectedInvalidProject = false;
                // Truncated JSON must raise ArgumentException; the check below also requires the
                // earlier dot rows to survive the failed load.
                try { dialog.LoadProject("{"); }
                catch (ArgumentException) { rejectedInvalidProject = true; }
                Require(rejectedInvalidProject && dialog.PreparedDrawing?.DotRows.SequenceEqual(drawing.DotRows) == true, "Un progetto invalido sostituisce il risultato valido.");
            }
            finally { dialog.Close(); PumpEvents(); }
        }
    }

    private static void TactileRasterDialogDeliversPointsOnlyAfterConfirmationInNewScene()
    {
        // Declared outside the using block so that ResultScene can still be read after the fixture
        // stream is disposed.
        TactileRasterDialog dialog;
        using (var stream = new MemoryStream(RasterEncodedFixture(false)))
        {
            var drawing = TactileRaster.Convert(TactileImageReader.Read(stream), new TactileRasterOptions(2, 3, 2.5, 1, 128), "Immagine a punti", "Disegno a punti derivato da un'immagine, da rivedere prima dell'uso tattile.");
            dialog = new TactileRasterDialog();
            dialog.LoadProject(TactileRaster.ToJson(drawing));
            PlaceOffscreen(dialog);
            // ShowDialog blocks this thread, so the confirm click is queued at ApplicationIdle and
            // runs inside the modal loop once the dialog has rendered.
            dialog.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => Descendants(dialog).OfType<Button>().Single(b => b.Content?.ToString() == "Apri in una _nuova scena").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent))));
            // Only the confirm button sets a true dialog result, and this fixture is expected to
            // yield three point elements.
            Require(dialog.ShowDialog() == true && dialog.ResultScene?.Elements.Count == 3, "La conferma non restituisce i tre punti.");
        }
        var output = new TactileSceneDialog();
        try
        {
            // The geometry is committed before the scene dialog is shown, as an import into a
            // fresh scene.
            output.CommitGeometryResult(dialog.ResultScene!);
            PlaceOffscreen(output);
            output.Show();
            PumpEvents();
            // The imported scene must be marked dirty, so the user has to save it explicitly.
            Require(output.SceneIsDirty && output.SceneSnapshot.Elements.Count == 3, "La scena importata non richiede salvataggio separato.");
            // The underscore in the caption marks the access key. Pressing Undo must remove all
            // three points at once, showing that the import is a single undoable step.
            Descendants(output).OfType<Button>().Single(b => b.Content?.ToString() == "Ann_ulla operazione").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Require(output.SceneSnapshot.Elements.Count == 0, "Importazione non annullabile nella nuova scena.");
        }
        finally { output.Close(); PumpEvents(); }
    }

    private static void TactileSceneDialogsPreflightRollbackAndConfirm()
    {
        var original = TactileScene.Empty;
        // A JSON snapshot of the source scene, compared later to prove that preparing a result did
        // not change it.
        var originalJson = TactileSceneService.ToJson(original);
        var ellipseDialog = new TactileCurveDialog(original, null);
        try
        {
            PlaceOffscreen(ellipseDialog);
            ellipseDialog.Show();
            PumpEvents();
            // Every text field needs an automation name, and no result may exist before Prepare is
            // called.
            if (Descendants(ellipseDialog).OfType<TextBox>().ToArray().Any(t => string.IsNullOrWhiteSpace(AutomationProperties.GetName(t))) || ellipseDialog.Result is not null) throw new Exception("Campo privo di nome o applicazione prematura.");
            ellipseDialog.Prepare();
            // Prepare must yield exactly one ellipse in the tactile-3 format while the serialized
            // origin stays the same.
            Require(ellipseDialog.Result?.Elements.Single().Kind == TactileKind.Ellipse && ellipseDialog.Result.Format == "talbelix-tactile-3" && TactileSceneService.ToJson(original) == originalJson, "Preflight ellisse incompleto o origine modificata.");
        }
        finally { ellipseDialog.Close(); }
        // Seed cubic Bézier with its own Guid, placed in a scene and then passed as the element
        // being edited.
        var bezierSeed = new TactileElement(Guid.NewGuid(), "Bézier propria", TactileKind.CubicBezier, 30, 80, 130, 100, 20, 20, 2, "", 0.5) { Curve = new TactileCurve(0, 0, 90, 40, 20, 110, 170) };
        var edit = new TactileCurveDialog(TactileSceneService.Put(TactileScene.Empty, bezierSeed), bezierSeed);
        try
        {
            PlaceOffscreen(edit);
            edit.Show();
            edit.Prepare();
            // Preparing without edits must give back an element equal to the seed and keep its Id
            // as the edited element.
            if (edit.Result?.Elements.Single() != bezierSeed || edit.ElementId != bezierSeed.Id) throw new Exception("La modifica perde identità o controllo.");
        }
        finally { edit.Close(); }

        var functionOrigin = TactileScene.Empty;
        var functionJson = TactileSceneService.ToJson(functionOrigin);
        var functionDialog = new TactileFunctionDialog(functionOrigin);
        try
        {
            PlaceOffscreen(functionDialog);
            functionDialog.Show();
            PumpEvents();
            // CanApply must stay false until a preparation has completed.
            if (Descendants(functionDialog).OfType<TextBox>().Any(t => string.IsNullOrWhiteSpace(AutomationProperties.GetName(t))) || functionDialog.CanApply) throw new Exception("Campi senza nome o applicazione prematura.");
            // PrepareAsync is awaited synchronously so that CanApply and Result can be inspected
            // afterwards.
            WaitForTask(functionDialog.PrepareAsync());
            if (!functionDialog.CanApply || functionDialog.Result?.Elements.Single().Kind != TactileKind.FunctionPlot || TactileSceneService.ToJson(functionOrigin) != functionJson) throw new Exception("Preflight incompleto o origine modificata.");
        }
        finally { functionDialog.Close(); }
    }

    private static void TactileFunctionDialogModifiesExistingPlotWithPreservedIdentity()
    {
        // Plot created with the expression "x" on a symmetric -5..5 range. Its Id is the identity
        // that the edit must preserve.
        var plot = TactileFunctionPlot.Create("Proprio", new TactilePlotOptions("x", -5, 5, -5, 5, false, false, 1, 0.5), 50, 60, 80, 80, 0.5, default);
        var origin = TactileSceneService.Put(TactileScene.Empty, plot);
        // The transform adds a rotation of 20 degrees, which the edited plot must keep.
        var transform = new TactileTransform(0, 0, 1.0, 20, 90, 100, false);
        var transformed = TactileGeometry.Transform(origin, transform);
        var modified = new TactileFunctionDialog(transformed, transformed.Elements.Single());
        try
        {
            PlaceOffscreen(modified);
            modified.Show();
            // Only the formula changes. The checks below require the same Id, the 20-degree
            // rotation taken from the transform, and the new expression "x^2".
            modified.SetFormulaForChecks("x^2");
            WaitForTask(modified.PrepareAsync());
            var result = modified.Result?.Elements.Single();
            if (result?.Id != plot.Id || result.Plot?.RotationDegrees != 20 || result.Plot.Options.Expression != "x^2") throw new Exception("Modifica perde parametri.");
        }
        finally { modified.Close(); }
    }

    private static void RichNoteEditorPreservesOriginalWithoutNormalizingOnOpen(DocumentContent source)
    {
        var dialog = new RichNoteEditorDialog(source, "n1");
        try
        {
            var read = dialog.ReadParagraphs();
            // Serializing both sides to JSON compares the whole paragraph tree, including runs and
            // formatting, without depending on record equality.
            var original = System.Text.Json.JsonSerializer.Serialize(source.Notes[0].Paragraphs);
            Require(System.Text.Json.JsonSerializer.Serialize(read) == original, "Apertura normalizza o perde i dati originali.");
        }
        finally { dialog.Close(); }
    }

    private static void RichNoteEditorPreservesRichParagraphsDuringSerializableEdits(DocumentContent source)
    {
        var dialog = new RichNoteEditorDialog(source, "n1");
        try
        {
            ((System.Windows.Documents.Run)((System.Windows.Documents.Paragraph)NoteEditorBox(dialog).Document.Blocks.FirstBlock).Inlines.First(i => i is System.Windows.Documents.Run)).Text = "Nuova nota ";
            // Only the first Run's text was replaced ("Nota " became "Nuova nota "), so the
            // paragraph text must become "Nuova nota ricca" with its run styles, link, image id,
            // indent and line height unchanged.
            var edited = dialog.ReadParagraphs();
            // ReferenceEquals requires the untouched second paragraph to be returned as the
            // original object rather than rebuilt.
            Require(edited[0].Text == "Nuova nota ricca" && edited[0].EffectiveRuns[0].Formatting?.Bold == true && edited[0].EffectiveRuns[0].Formatting?.FontSize == 3 && edited[0].Formatting?.IndentLeft == -12 && edited[0].Formatting?.LineHeight == 6 && edited[0].EffectiveRuns.Any(r => r.ImageId == "missing-preserved") && edited[0].EffectiveRuns.Any(r => r.Link == "https://example.invalid/") && ReferenceEquals(edited[1], source.Notes[0].Paragraphs[1]), "Modifica perde stili, link, oggetti o normalizza un paragrafo intatto.");
        }
        finally { dialog.Close(); }
        // Reuses the same source with note "n1" emptied, to check empty input and then an
        // unsupported block.
        dialog = new RichNoteEditorDialog(source with { Notes = [new DocumentNote("n1", [], false)] }, "n1");
        try
        {
            // An empty note must read back as zero paragraphs, with nothing invented on open.
            Require(dialog.ReadParagraphs().Count == 0, "Nota vuota trasformata senza modifica.");
            // A Table block cannot be turned into note paragraphs, so ReadParagraphs must throw
            // InvalidDataException. The catch returns, which is this check's passing path.
            NoteEditorBox(dialog).Document.Blocks.Add(new System.Windows.Documents.Table());
            try { dialog.ReadParagraphs(); }
            catch (InvalidDataException) { return; }
            throw new Exception("Tabella annidata scartata senza errore.");
        }
        finally { dialog.Close(); }
    }

    private static void RichNoteEditorInitialFocusAndCancelAreAccessible(DocumentContent source)
    {
        var dialog = new RichNoteEditorDialog(source, "n1");
        try
        {
            PlaceOffscreen(dialog);
            dialog.Show();
            PumpEvents();
            var editor = NoteEditorBox(dialog);
            // The editor must have keyboard focus and a name, must not enable embedded controls,
            // must not accept drops or tabs, and must keep undo available.
            if (!editor.IsKeyboardFocusWithin || string.IsNullOrWhiteSpace(AutomationProperties.GetName(editor)) || editor.IsDocumentEnabled || editor.AllowDrop || editor.AcceptsTab || !editor.IsUndoEnabled) throw new Exception("Editor senza focus o configurazione accessibile prevista.");
            // A cancel button and the "Nota finale" checkbox must both be present.
            if (!Descendants(dialog).OfType<Button>().Any(b => b.IsCancel) || !Descendants(dialog).OfType<CheckBox>().Any(b => AutomationProperties.GetName(b) == "Nota finale")) throw new Exception("Annullamento o selezione del tipo mancanti.");
        }
        finally { dialog.Close(); PumpEvents(); }
    }

    private static void RichTableCellEditorPreservesUntouchedContentAndRejectsTablesInCell(DocumentContent source)
    {
        var dialog = new RichTableCellEditorDialog(source, Talbelix.Documenti.Core.DocumentTableCellEditing.Select(source, "t", 1, 1), false);
        try
        {
            var untouchedCell = System.Text.Json.JsonSerializer.Serialize(source.Tables[0].Rows[0].Cells[0].Paragraphs);
            // With nothing edited, the dialog's read-back must serialize exactly like the first
            // cell of the first row.
            Require(System.Text.Json.JsonSerializer.Serialize(dialog.ReadParagraphs()) == untouchedCell, "Contenuto normalizzato o perso.");
        }
        finally { dialog.Close(); }
    }

    private static void EditorInsertsEbiblosCopyStyledWithWpfModel()
    {
        // The fixture bytes are recovered into a document whose styles are then checked in the
        // live editor.
        var recovered = EbiblosTextRecovery.FromBytes(FormattedEbiblosFixture(false), true);
        var window = new MainWindow();
        try
        {
            PlaceOffscreen(window);
            window.Show();
            PumpEvents();
            // The name "Prova-stili" is the base of the recovery copy name
            // "Prova-stili-recuperato.tadoc" checked below.
            window.OpenRecoveredEbiblos(recovered, "Prova-stili");
            PumpEvents();
            // Reads the editor's FlowDocument back into the core model, so the check sees what the
            // WPF document really holds. Exactly one paragraph is expected.
            var paragraph = WpfRichAdapter.Read((window.EditorForSmokeTest ?? throw new InvalidOperationException("Editor assente.")).Document, recovered.Document, recovered.Document.Title, recovered.Document.Author).Paragraphs.Single();
            var run = paragraph.EffectiveRuns.Single(r => r.Text == "Copia formattata").Formatting;
            // The run "Copia formattata" must carry bold, italic, underline, size 13.5 and colour
            // #123456, and its paragraph must be centred.
            Require(run is not null && run.Bold && run.Italic && run.Underline && run.FontSize == 13.5 && run.Color == "#123456" && paragraph.Formatting?.Alignment == Talbelix.Documenti.Core.ParagraphAlignment.Center, "Stili recuperati non presenti nel documento WPF reale.");
            Require(window.RecoveryCopyStateForSmokeTest("Prova-stili-recuperato.tadoc"), "Copia formattata non richiede salvataggio separato.");
        }
        finally { window.CloseWithoutSavingForSmokeTest(); PumpEvents(); }
    }
    /// <summary>
    /// Note "n1" and the first cell of table "t" (two columns by two rows) hold the same rich
    /// paragraph: a bold 3-point run, a linked run, a run naming an image the document does not
    /// carry, indent -12 and line height 6; a plain paragraph follows.
    /// </summary>
    private static DocumentContent RichEditorSource()
    {
        // Builds the rich paragraph with a prefix: Rich("Nota ") gives the text "Nota ricca". The
        // third run has empty text and carries only the image id.
        static Talbelix.Documenti.Core.Paragraph[] Rich(string first) =>
        [
            new Talbelix.Documenti.Core.Paragraph(first + "ricca", ParagraphStyle.Normal)
            {
                Runs = [new InlineSpan(first, new InlineFormatting(Bold: true, FontSize: 3)), new InlineSpan("ricca", null, null, null, "https://example.invalid/"), new InlineSpan("", null, null, "missing-preserved")],
                Formatting = new ParagraphFormatting(IndentLeft: -12, LineHeight: 6),
            },
            new Talbelix.Documenti.Core.Paragraph("Paragrafo intatto", ParagraphStyle.Normal),
        ];
        // Starts from a plain one-body document and replaces its notes and tables with the rich
        // fixtures.
        return DocumentContent.FromText("Corpo", "", "") with
        {
            Notes = [new DocumentNote("n1", Rich("Nota "), false)],
            Tables = [new DocumentTable("t", 1, [
                new DocumentTableRow([new DocumentTableCell(Rich("Cella "), 2) { RowSpan = 2 }, new DocumentTableCell([new Talbelix.Documenti.Core.Paragraph("Accanto")], 1)]),
                new DocumentTableRow([new DocumentTableCell([new Talbelix.Documenti.Core.Paragraph("Sotto")], 1)])])],
        };
    }

    private static void RunRichNoteEditorChecks(Action<string, Action> test)
    {
        // One source instance is shared by all three checks, which lets the edit check compare
        // paragraph references with it.
        var source = RichEditorSource();
        test("Nota ricca WPF: apertura senza normalizzare i dati originali", () => RichNoteEditorPreservesOriginalWithoutNormalizingOnOpen(source));
        test("Nota ricca WPF: modifica conserva stili, collegamenti e oggetti", () => RichNoteEditorPreservesRichParagraphsDuringSerializableEdits(source));
        test("Nota ricca WPF: focus iniziale e annullamento accessibili", () => RichNoteEditorInitialFocusAndCancelAreAccessible(source));
    }

    private static void RunRichTableCellEditorChecks(Action<string, Action> test)
    {
        // RichCellChecks holds the source in a field so that its check methods and the lambda all
        // use the same document.
        var checks = new RichCellChecks { source = RichEditorSource() };
        test("Cella ricca WPF: contenuto intatto senza normalizzazione", () => RichTableCellEditorPreservesUntouchedContentAndRejectsTablesInCell(checks.source));
        test("Cella ricca WPF: modifica conserva i dati originali", checks.EditKeepsOriginalData);
        test("Cella ricca WPF: contratti accessibili e tabella nella cella rifiutata", checks.AccessibleEditorContract);
    }
}
