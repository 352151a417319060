using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

internal sealed class PreparedBrailleJobDialog : Window
{
    internal PreparedBrailleJobDialog(PreparedBraillePrintJob job, BrfExport export)
    {
        Title = "Verifica del lavoro Braille, senza invio";
        Width = 760;
        Height = 560;
        MinWidth = 500;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(12) };
        Content = root;
        var actions = new WrapPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        BrailleToolControls.Button(actions, "_Salva rapporto…", (_, _) => Save(
            "Rapporto di stampa Braille", "Verifica-stampa-Braille", "json", Encoding.UTF8.GetBytes(job.JsonReport())));
        BrailleToolControls.Button(actions, "Salva file per il _dispositivo…", (_, _) => Save(
            "File pronto per il dispositivo Braille selezionato",
            "Lavoro-Braille-" + job.DeviceProfile.ModelId,
            "prn",
            job.Bytes));
        // The BRF button appears only for this model id; other profiles offer just the report and
        // the device file.
        if (job.DeviceProfile.ModelId == "index-basic-d-v5")
            BrailleToolControls.Button(actions, "Salva _BRF per Index…", (_, _) => Save(
                "BRF per interfaccia Index o USB", "Lavoro-Index-Basic-D-V5", "brf", export.Bytes));
        // IsCancel lets Escape close the dialog as well as this button.
        BrailleToolControls.Button(actions, "_Chiudi", (_, _) => Close()).IsCancel = true;
        var output = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = job.Describe() + "\n\nIl file PRN contiene le celle e i caratteri di fine lavoro del modello scelto. Usalo con il percorso di consegna che accetta dati pronti per quel dispositivo."
        };
        AutomationProperties.SetName(output, "Rapporto del lavoro e istruzioni per il file del dispositivo");
        root.Children.Add(output);
        Loaded += (_, _) => output.Focus();
    }

    /// <summary>
    /// Shared by every save button: label is the file-type text for the title and filter, name plus
    /// extension is the suggested file name.
    /// </summary>
    private void Save(string label, string name, string extension, byte[] bytes)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Salva " + label.ToLowerInvariant(),
            FileName = name + "." + extension,
            Filter = label + "|*." + extension,
            DefaultExt = "." + extension,
            AddExtension = true,
            OverwritePrompt = true
        };
        // A cancelled or closed save dialog returns false or null, and nothing is written.
        if (dialog.ShowDialog(this) != true) return;
        // Write failures are shown to the user instead of ending the program; OutOfMemoryException
        // is still rethrown.
        try { BrailleToolControls.Save(dialog.FileName, bytes); }
        catch (Exception exc) when (exc is not OutOfMemoryException)
        { MessageBox.Show(this, exc.Message, "Salvataggio interrotto", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
