/*
 * Shows a read-only window with the preview's review report and its Unicode Braille text. The user
 * can describe the cell at the caret, export the Unicode text, or save the report as JSON. Both
 * export buttons go through Export. Export writes to a uniquely named temporary file in the target
 * folder, moves it over the chosen file, and deletes the temporary file if it is left behind.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

/// <summary>Anteprima Braille di sola lettura, esplicitamente sperimentale.</summary>
[SupportedOSPlatform("windows")]
internal sealed class BraillePreviewDialog : Window {
    private readonly BraillePreview _preview;

    public BraillePreviewDialog(BraillePreview preview) {
        _preview = preview;
        Title = "Anteprima Braille sperimentale, non impaginata";
        Width = 900;
        Height = 720;
        MinWidth = 600;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel {
            Margin = new Thickness(16),
        };

        var header = new StackPanel {
        };
        DockPanel.SetDock(header, Dock.Top);
        header.Children.Add(new TextBlock {
            Text = "Questa anteprima non è validata per la distribuzione o la stampa. Richiede la revisione di lettori e trascrittori Braille italiani. Il testo Unicode non è un file BRF e non è impaginato.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        });
        // The report box receives focus when the window loads, so it is the first thing a screen
        // reader meets.
        var report = new TextBox {
            Text = preview.DescribeForReview(),
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 180,
        };
        AutomationProperties.SetName(report, "Rapporto di preparazione e limiti dell’anteprima");
        var reportLabel = new Label { Content = "_Rapporto e limiti:", Target = report };
        header.Children.Add(reportLabel);
        header.Children.Add(report);
        root.Children.Add(header);

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Bottom);
        var exportButton = new Button { Content = "_Esporta anteprima Unicode…" };
        exportButton.Click += (_, _) => Export(report: false);
        actions.Children.Add(exportButton);
        var reportButton = new Button { Content = "Salva rapporto _JSON…" };
        reportButton.Click += (_, _) => Export(report: true);
        actions.Children.Add(reportButton);
        // This button has no click handler. Closing relies on IsCancel, which, in a window shown
        // with ShowDialog, lets Escape or a click set DialogResult to false.
        var close = new Button { Content = "_Chiudi", IsCancel = true };
        actions.Children.Add(close);
        root.Children.Add(actions);

        var previewPanel = new DockPanel();
        var textLabel = new Label { Content = "_Anteprima Unicode:" };
        DockPanel.SetDock(textLabel, Dock.Top);
        previewPanel.Children.Add(textLabel);
        var braille = new TextBox {
            Text = preview.UnicodeText,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontSize = 24,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol"),
        };
        AutomationProperties.SetName(braille, "Testo dell’anteprima Braille Unicode, sperimentale e non impaginato");
        textLabel.Target = braille;
        previewPanel.Children.Add(braille);

        // Inserted at index 0, so it comes before the export buttons, which were added earlier.
        var inspect = new Button { Content = "Descrivi cella al cursore in punti" };
        actions.Children.Insert(0, inspect);
        inspect.Click += (_, _) => {
            if (braille.Text.Length == 0) {
                System.Windows.MessageBox.Show(this, "L'anteprima è vuota.", "Descrizione cella");
                return;
            }
            // A caret at the very end has SelectionStart equal to Length, so it is clamped to the
            // last character. For example, with a length of 5 and the caret at 5, index 4 is read.
            var index = Math.Min(braille.SelectionStart, braille.Text.Length - 1);
            var ch = braille.Text[index];
            // Line breaks are not cells and get their own message. Any other character is
            // described by its dot pattern and code point, printed as four hex digits, so code
            // 0x2801 shows as U+2801.
            var description = ch is '\n' or '\r'
                ? "Separatore di riga, nessuna cella Braille."
                : BrailleInspector.DescribePattern(ch) + $". Unicode U+{(int)ch:X4}. La descrizione dei punti non stabilisce il significato linguistico della cella.";
            System.Windows.MessageBox.Show(this, description, "Cella al cursore dell'anteprima", MessageBoxButton.OK, MessageBoxImage.Information);
        };

        root.Children.Add(previewPanel);
        Content = root;
        Loaded += (_, _) => report.Focus();
    }

    private void Export(bool report) {
        var dialog = new Microsoft.Win32.SaveFileDialog {
            Title = report ? "Salva il rapporto dell’anteprima" : "Esporta anteprima sperimentale non impaginata",
            FileName = report ? "Anteprima.rapporto.json" : "Anteprima.braille.txt",
            Filter = report ? "Rapporto JSON (*.json)|*.json" : "Testo Braille Unicode (*.braille.txt)|*.braille.txt",
            DefaultExt = report ? ".json" : ".braille.txt",
            AddExtension = true,
            OverwritePrompt = true,
        };
        // A null result from ShowDialog counts as false and cancels the export.
        if (!dialog.ShowDialog(this).GetValueOrDefault()) {
            return;
        }
        // This is declared outside the try so the finally block can see whether a temporary file
        // was created.
        string? temporary = null;
        try {
            // The report is serialized indented. The text export is the preview's Unicode text
            // unchanged.
            var text = report
                ? JsonSerializer.Serialize(_preview.Report, new JsonSerializerOptions { WriteIndented = true })
                : _preview.UnicodeText;
            // The temporary file sits in the destination folder, so the move is a rename there.
            // The GUID in "N" form (32 hex digits) keeps the name unique.
            temporary = Path.Combine(Path.GetDirectoryName(dialog.FileName)!, ".talbelix-" + Guid.NewGuid().ToString("N") + ".tmp");
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            // Overwriting is allowed because OverwritePrompt has already asked the user to confirm
            // replacing an existing file.
            File.Move(temporary, dialog.FileName, overwrite: true);
            System.Windows.MessageBox.Show(this, (report ? "Rapporto salvato: " : "Anteprima Unicode esportata: ") + dialog.FileName + (report ? "" : "\n\nIl file resta sperimentale, non validato e non impaginato. Non è BRF."), "Esportazione completata", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) {
            System.Windows.MessageBox.Show(this, "Esportazione non riuscita.\n\n" + ex.Message, "Esportazione", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally {
            // After a successful move the temporary file no longer exists, so only a file left by
            // a failure is deleted. Delete errors are swallowed so they do not replace the message
            // already shown.
            if (temporary is not null && File.Exists(temporary)) {
                try {
                    File.Delete(temporary);
                }
                catch (IOException){
                }
                catch (UnauthorizedAccessException){
                }
            }
        }
    }
}
