/*
 * Smoke checks that drive real WPF windows and real files: the rich table cell editor, PNG and
 * JPEG reading into dot drawings, legacy user-data import, the first-run welcome, and the braille
 * editorial review dialog. SmokeRun.Run wraps each check. It skips checks that do not match the
 * filter, records a CheckResult, and appends START, PASS or FAIL lines to a progress log beside
 * outputPath. A check fails by throwing, directly or through Require, and Run catches the
 * exception. Within EditorialReviewChecks, ReviewDialogChoices must run before
 * ReviewedBrailleOutput, because it stores the editorialChoices that the second check requires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Collections.Immutable;
using System.Windows.Threading;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Tactile;
using Talbelix.Documenti.Core.Braille;
using ListBox = System.Windows.Controls.ListBox;
using WindowsMenuItem = System.Windows.Controls.MenuItem;
using WindowsApplication = System.Windows.Application;
using WindowsButton = System.Windows.Controls.Button;
using WindowsCheckBox = System.Windows.Controls.CheckBox;
using WindowsComboBox = System.Windows.Controls.ComboBox;
using WindowsTextBox = System.Windows.Controls.TextBox;
using DocumentsParagraph = System.Windows.Documents.Paragraph;
using DocumentsRun = System.Windows.Documents.Run;
using DocumentsTable = System.Windows.Documents.Table;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    private sealed partial class RichCellChecks
    {
        /// <summary>
        /// Document whose table "t" both checks open at row 0, column 0; EditKeepsOriginalData also
        /// compares its second cell paragraph by reference.
        /// </summary>
        public DocumentContent source;

        /// <summary>
        /// Replaces only the first run's text. The paragraph read back must still end in "ricca",
        /// so the other inlines must survive, along with the first run's font size 3, an image id
        /// and a link. The untouched second paragraph must be the very object held in source, not a
        /// rebuilt copy.
        /// </summary>
        internal void EditKeepsOriginalData()
        {
            var dialog = new RichTableCellEditorDialog(source, DocumentTableCellEditing.Select(source, "t", 0, 0), false);
            try
            {
                ((DocumentsParagraph)CellEditor(dialog).Document.Blocks.FirstBlock).Inlines.OfType<DocumentsRun>().First().Text = "Nuova cella ";
                var paragraphs = dialog.ReadParagraphs();
                if (paragraphs[0].Text != "Nuova cella ricca" || paragraphs[0].EffectiveRuns[0].Formatting?.FontSize != 3 ||
                    !paragraphs[0].EffectiveRuns.Any(r => r.ImageId == "missing-preserved") ||
                    !paragraphs[0].EffectiveRuns.Any(r => r.Link == "https://example.invalid/") ||
                    !ReferenceEquals(paragraphs[1], source.Tables[0].Rows[0].Cells[0].Paragraphs[1]))
                    throw new Exception("Modifica perde dati originali.");
            }
            finally { dialog.Close(); }
        }

        /// <summary>
        /// Checks the editor's automation id and non-blank name. Tab must not be accepted as text,
        /// drop must be off and undo on; a cancel button must exist and there must be no check box.
        /// A foreign Table block added to the document must then make ReadParagraphs throw
        /// InvalidDataException rather than be dropped silently.
        /// </summary>
        internal void AccessibleEditorContract()
        {
            var dialog = new RichTableCellEditorDialog(source, DocumentTableCellEditing.Select(source, "t", 0, 0), false);
            try
            {
                var editor = CellEditor(dialog);
                if (AutomationProperties.GetAutomationId(editor) != "RichCellContent" || string.IsNullOrWhiteSpace(AutomationProperties.GetName(editor)) || editor.AcceptsTab || editor.AllowDrop || !editor.IsUndoEnabled ||
                    !Descendants(dialog).OfType<WindowsButton>().Any(b => b.IsCancel) ||
                    Descendants(dialog).OfType<WindowsCheckBox>().Any())
                    throw new Exception("Contratti accessibili errati.");
                editor.Document.Blocks.Add(new DocumentsTable());
                // Returning from the catch is the pass path; reaching the next throw means the
                // table was ignored.
                try { dialog.ReadParagraphs(); }
                catch (InvalidDataException) { return; }
                throw new Exception("Blocco estraneo scartato.");
            }
            finally { dialog.Close(); }
        }
    }

    private sealed class SmokeRun
    {
        /// <summary>
        /// Null runs every check; otherwise a check runs only if its name contains this text,
        /// compared ordinally.
        /// </summary>
        public string? filter;
        public string outputPath;
        public List<CheckResult> checks;

        internal void Run(string name, Action action)
        {
            // The "Windows e thread STA" check runs whatever the filter says.
            if (filter != null && name != "Windows e thread STA" && !name.Contains(filter, StringComparison.Ordinal)) return;
            Progress("START", ref name);
            // A passing result is recorded only when the action returns without throwing.
            try { action(); checks.Add(new(name, true, "Eseguito con WPF reale.", null)); Progress("PASS", ref name); }
            catch (Exception ex) { checks.Add(new(name, false, ex.Message, ex.ToString())); Progress("FAIL " + ex.ToString(), ref name); }
        }

        /// <summary>
        /// Each line starts with a UTC timestamp in round-trip ("O") format; AppendAllText creates
        /// the log on first use, so the log records how far a run got even if the process dies.
        /// </summary>
        internal void Progress(string phase, ref string name) => File.AppendAllText(outputPath + ".progress.log", DateTimeOffset.UtcNow.ToString("O") + " " + phase + " " + name + Environment.NewLine);

        /// <summary>
        /// Hashes the encoded bytes before reading. SourceSha256 must equal their uppercase hex
        /// (Convert.ToHexString), and the buffer must hash the same afterwards, so the reader must
        /// not write to it. The first two option values give the columns and rows, as the
        /// orientation check confirms: here 2 by 3, expected rows "10","10","01".
        /// </summary>
        internal void PngRaster()
        {
            byte[] png = RasterEncodedFixture(false);
            var original = System.Security.Cryptography.SHA256.HashData(png);
            {
                using var stream = new MemoryStream(png);
                var image = TactileImageReader.Read(stream);
                var drawing = TactileRaster.Convert(image, new(2, 3, 2.5, 1, 128, TactileRasterMode.Threshold, false), "Immagine a punti", "Disegno a punti derivato da un'immagine, da rivedere prima dell'uso tattile.");
                Require(drawing.DotRows.SequenceEqual(["10","10","01"]), "PNG BGRA o trasparenza alterati durante la lettura dei pixel.");
                Require(image.SourceSha256 == Convert.ToHexString(original) && original.SequenceEqual(System.Security.Cryptography.SHA256.HashData(png)), "L'impronta non corrisponde ai byte PNG originali.");
                // Three sample inputs from the samples folder must threshold to the same 2 by 3
                // pattern as the generated fixture.
                foreach (var fixture in new[] { "Grigio.png", "Tavolozza.png", "Grigio16.png" })
                {
                    using var fixtureStream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "samples", "raster-punti", "ingressi", fixture));
                    Require(TactileRaster.Convert(TactileImageReader.Read(fixtureStream), new(2, 3, 2.5, 1, 128, TactileRasterMode.Threshold, false), "Immagine a punti", "Disegno a punti derivato da un'immagine, da rivedere prima dell'uso tattile.").DotRows.SequenceEqual(["10","10","01"]), "Lettura PNG alterata: " + fixture);
                }
                // Sample outputs go into a folder beside the output file; CreateDirectory does
                // nothing if it already exists.
                var rasterSamples = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!, "alpha43-native-raster-samples");
                Directory.CreateDirectory(rasterSamples);
                File.WriteAllBytes(Path.Combine(rasterSamples, "Immagine-Windows.png"), png);
                File.WriteAllText(Path.Combine(rasterSamples, "Immagine-Windows.raster.json"), TactileRaster.ToJson(drawing));
                File.WriteAllText(Path.Combine(rasterSamples, "Immagine-Windows.svg"), TactileRaster.ToSvg(drawing));
                // Forces a collection and waits for finalizers right after decoding. The log line
                // just before it shows whether a failure came from finalization rather than from
                // decoding.
                File.AppendAllText(outputPath + ".progress.log", "PNG decoded; checking finalizers." + Environment.NewLine);
                GC.Collect(); GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// The encoded fixture from RasterEncodedFixture(true) must give "10","10","11", which
        /// differs from the PNG fixture in the last row. Of the sample files, Grigio.jpg expects
        /// "01" and Progressivo.jpg expects "11".
        /// </summary>
        internal void JpegRaster()
        {
            var jpeg = RasterEncodedFixture(true);
            {
                using var stream = new MemoryStream(jpeg);
                Require(TactileRaster.Convert(TactileImageReader.Read(stream), new(2, 3, 2.5, 1, 128, TactileRasterMode.Threshold, false), "Immagine a punti", "Disegno a punti derivato da un'immagine, da rivedere prima dell'uso tattile.").DotRows.SequenceEqual(["10","10","11"]), "Pixel JPEG baseline alterati.");
            }
            foreach (var fixture in new[] { "Progressivo.jpg", "Grigio.jpg" })
            {
                using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "samples", "raster-punti", "ingressi", fixture));
                var expected = fixture == "Grigio.jpg" ? new[] { "10", "10", "01" } : new[] { "10", "10", "11" };
                Require(TactileRaster.Convert(TactileImageReader.Read(stream), new(2, 3, 2.5, 1, 128, TactileRasterMode.Threshold, false), "Immagine a punti", "Disegno a punti derivato da un'immagine, da rivedere prima dell'uso tattile.").DotRows.SequenceEqual(expected), "Pixel JPEG alterati: " + fixture);
            }
            // Writes each EXIF orientation value 1 to 8 into the same JPEG. The reader must keep
            // the stored size 2 by 3 and report the orientation unchanged. For 5 to 8, the EXIF
            // values that swap axes, a 3 by 2 grid is requested and must come back as Columns 3
            // and Rows 2; orientation 6, for example, yields 3 columns and 2 rows.
            for (var orientation = 1; orientation <= 8; orientation++)
            {
                using var stream = new MemoryStream(RasterJpegOrientation(jpeg, orientation));
                var image = TactileImageReader.Read(stream);
                Require(image is { Width: 2, Height: 3 } && image.Orientation == orientation, "Orientamento EXIF perso: " + orientation);
                var drawing = TactileRaster.Convert(image, orientation >= 5 ? new(3, 2, 2.5, 1, 128, TactileRasterMode.Threshold, false) : new(2, 3, 2.5, 1, 128, TactileRasterMode.Threshold, false), "Immagine a punti", "Disegno a punti derivato da un'immagine, da rivedere prima dell'uso tattile.");
                Require(drawing.Columns == (orientation >= 5 ? 3 : 2) && drawing.Rows == (orientation >= 5 ? 2 : 3), "Dimensioni orientate diverse dal JPEG originale.");
            }
            var rasterSamples = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!, "alpha43-native-raster-samples");
            Directory.CreateDirectory(rasterSamples);
            // Keeps an orientation-6 copy as a sample beside the output.
            File.WriteAllBytes(Path.Combine(rasterSamples, "Foto-orientamento-6.jpg"), RasterJpegOrientation(jpeg, 6));
            File.AppendAllText(outputPath + ".progress.log", "JPEG decoded; checking finalizers." + Environment.NewLine);
            GC.Collect(); GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Builds a legacy TalbelixDocumenti folder with a top-level file and one nested in
        /// Recupero-sessioni. After ImportLegacy(root), both must appear under root/Syvolor with
        /// identical content. The legacy file must still be present and unchanged, so the import
        /// copies rather than moves.
        /// </summary>
        internal void LegacyImport()
        {
            var root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!, "syvolor-legacy-import");
            var legacy = Path.Combine(root, "TalbelixDocumenti");
            Directory.CreateDirectory(Path.Combine(legacy, "Recupero-sessioni"));
            File.WriteAllText(Path.Combine(legacy, "appearance.json"), "aspetto precedente");
            File.WriteAllText(Path.Combine(legacy, "Recupero-sessioni", "documento.tadoc"), "recupero precedente");
            UserDataDirectory.ImportLegacy(root);
            Require(File.ReadAllText(Path.Combine(root, "Syvolor", "appearance.json")) == "aspetto precedente", "Preferenze non importate.");
            Require(File.ReadAllText(Path.Combine(root, "Syvolor", "Recupero-sessioni", "documento.tadoc")) == "recupero precedente", "Recupero non importato.");
            Require(File.ReadAllText(Path.Combine(legacy, "appearance.json")) == "aspetto precedente", "Originale alterato.");
        }

        /// <summary>
        /// Uses an existing Syvolor folder that already holds preferences.json. Import must keep
        /// the newer "nuove" content. A file added to the legacy folder afterwards must not be
        /// copied by a second ImportLegacy call, so a later call does not import again.
        /// </summary>
        internal void LegacyImportOnce()
        {
            var root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!, "syvolor-legacy-existing");
            var legacy = Path.Combine(root, "TalbelixDocumenti");
            var target = Path.Combine(root, "Syvolor");
            Directory.CreateDirectory(legacy);
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(legacy, "preferences.json"), "vecchie");
            File.WriteAllText(Path.Combine(target, "preferences.json"), "nuove");
            UserDataDirectory.ImportLegacy(root);
            Require(File.ReadAllText(Path.Combine(target, "preferences.json")) == "nuove", "Preferenze Syvolor sovrascritte.");
            File.WriteAllText(Path.Combine(legacy, "commands.json"), "aggiunto dopo");
            UserDataDirectory.ImportLegacy(root);
            Require(!File.Exists(Path.Combine(target, "commands.json")), "Importazione ripetuta dopo il completamento.");
        }

        internal void WelcomeOnFirstRun()
        {
            // A fresh GUID folder ("N" gives 32 hex digits without hyphens) guarantees no earlier
            // acknowledgement exists. Acknowledge must cope with the folder not existing yet,
            // since otherwise the rewrite below would throw.
            var file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!, "welcome-check-" + Guid.NewGuid().ToString("N"), "welcome.txt");
            Require(!FirstRunWelcome.IsAcknowledged(file), "Il nuovo profilo risulta già confermato.");
            FirstRunWelcome.Acknowledge(file);
            Require(FirstRunWelcome.IsAcknowledged(file), "Conferma non riletta dal disco.");
            // Overwriting with other content must turn the acknowledgement off, so only the
            // content Acknowledge writes counts, not the mere existence of the file.
            File.WriteAllText(file, "altro");
            Require(!FirstRunWelcome.IsAcknowledged(file), "Un file diverso disattiva il benvenuto.");
            var dialog = new WelcomeDialog();
            PlaceOffscreen(dialog);
            // Queued at ApplicationIdle before ShowDialog, so it runs inside the modal loop once
            // the dialog is idle. It checks the read-only text box's accessible name and clicks
            // the accept button by raising ClickEvent, which must close the dialog with a true
            // result.
            dialog.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                var text = Descendants(dialog).OfType<WindowsTextBox>().Single();
                Require(text.IsReadOnly && AutomationProperties.GetName(text).Contains("Giulia Ferretti"), "Benvenuto privo del nome accessibile.");
                Descendants(dialog).OfType<WindowsButton>().Single(b => AutomationProperties.GetAutomationId(b) == "AcceptFirstWelcome")
                    .RaiseEvent(new(ButtonBase.ClickEvent));
            }));
            Require(dialog.ShowDialog() == true, "Inizia non conferma la finestra di benvenuto.");
        }
    }

    private sealed partial class EditorialReviewChecks
    {
        public DocumentContent editorialSource;
        public BrailleEditorialReview? editorialChoices;
        public DocumentContent printPageSource;
        public BrailleEditorialReview? printPageReview;
        public DocumentContent source;
        public DocumentContent read;

        /// <summary>
        /// Opens the dialog with no earlier review and expects 4 points, with the automatic check
        /// box unchecked. The check box is ticked on the first point and must reset after moving to
        /// the next one. The second point is ticked, and a filter with no match must empty the list
        /// and disable the check box. Clearing the filter must restore the tick. Applying must then
        /// yield exactly 2 abbreviation points and leave the source text untouched.
        /// </summary>
        internal void ReviewDialogChoices()
        {
            var dialog = new BrailleEditorialReviewDialog(editorialSource, null);
            try
            {
                PlaceOffscreen(dialog); dialog.Show(); PumpEvents();
                var controls = Descendants(dialog).ToArray();
                var points = controls.OfType<ListBox>().Single();
                var automatic = controls.OfType<WindowsCheckBox>().Single();
                var filter = controls.OfType<WindowsTextBox>().Single(b => AutomationProperties.GetName(b).StartsWith("Filtra i punti", StringComparison.Ordinal));
                Require(points.Items.Count == 4 && automatic.IsChecked == false, "Punti mancanti o decisioni automatiche inattese.");
                // Setting IsChecked does not raise Click, so the event is raised by hand to run
                // the dialog's handler.
                automatic.IsChecked = true; automatic.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                controls.OfType<WindowsButton>().Single(b => b.Content?.ToString() == "Punto successivo").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Require(automatic.IsChecked == false, "La scelta del primo punto è stata trasferita al secondo.");
                automatic.IsChecked = true; automatic.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                filter.Text = "NessunaCorrispondenzaNelTesto";
                Require(points.Items.Count == 0 && !automatic.IsEnabled, "Il filtro non vuoto lascia una marcatura fuori contesto.");
                filter.Clear();
                Require(automatic.IsChecked == true, "Il filtro ha cancellato le scelte precedenti.");
                controls.OfType<WindowsButton>().Single(b => b.Content?.ToString() == "_Applica revisione").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                editorialChoices = dialog.Review;
                Require(dialog.Accepted && editorialChoices?.AbbreviationPoints.Count == 2, "Le decisioni applicate non corrispondono ai due punti selezionati.");
                Require(editorialSource.Paragraphs[0].Text == "a.C. Il prof. Rossi.", "Il dialogo ha modificato il testo originale.");
            }
            finally { dialog.Close(); PumpEvents(); }
        }

        /// <summary>
        /// Relies on editorialChoices from ReviewDialogChoices. The braille configuration comes
        /// from tables beside the app, and a null result fails the check at once.
        /// </summary>
        internal void ReviewedBrailleOutput()
        {
            Require(editorialChoices != null, "Revisione precedente assente.");
            var liblouis = BundledBraille.CreateConfiguration(AppContext.BaseDirectory) ?? throw new InvalidOperationException("Liblouis assente.");
            var plan = new BrailleStructuredDocumentService().PreparePaginated(editorialSource, liblouis, new(40, 12, 1, 1, 0, 0, "", false, false, 1),
                new(0, 2, true, true, true), editorialChoices, null);
            // SourceContentColumn is 1-based, hence the minus one for Substring. Only the cells
            // mapped to source paragraph 1 are joined across all pages.
            var text = string.Concat(plan.Pages.SelectMany(p => p.Rows).Where(r => r.SourceParagraph == 1)
                .Select(r => r.Cells.Substring(r.SourceContentColumn!.Value - 1, r.SourceCellCount)));
            Require(text.StartsWith("⠁⠄⠨⠉⠄", StringComparison.Ordinal) && text.EndsWith("⠲", StringComparison.Ordinal),
                "Punti di abbreviazione o punto fermo finale diversi dall'atteso indipendente.");
            // The BRF result is discarded; the check only needs export of the reviewed plan to
            // complete without throwing.
            new BrailleExportService().ToBrf(plan, liblouis, BraillePrinterProfile.GenericBrf(plan.Options));
            // Reopening with the applied review must show the marked point as checked. After
            // unticking and pressing Cancel, the dialog must not be accepted, and the review
            // passed in must still hold 2 points, so Cancel must not write back into it.
            var reopened = new BrailleEditorialReviewDialog(editorialSource, editorialChoices);
            try
            {
                PlaceOffscreen(reopened); reopened.Show(); PumpEvents();
                var controls = Descendants(reopened).ToArray();
                var automatic = controls.OfType<WindowsCheckBox>().Single();
                Require(automatic.IsChecked == true, "La revisione applicata non si riapre sul punto marcato.");
                automatic.IsChecked = false; automatic.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                controls.OfType<WindowsButton>().Single(b => b.Content?.ToString() == "_Annulla").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Require(!reopened.Accepted && editorialChoices.AbbreviationPoints.Count == 2, "Annulla ha alterato la revisione applicata.");
            }
            finally { reopened.Close(); PumpEvents(); }
        }
    }
}
