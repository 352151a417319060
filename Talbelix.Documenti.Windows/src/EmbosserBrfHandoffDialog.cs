/*
 * Builds a Braille file package for a device or program that receives files, from a fixed export
 * and paginated plan. The user chooses only the target model and the paper size. The constructor
 * copies the export bytes, shows the plan's grid read-only, and wires every model or paper edit to
 * Invalidate, which clears the confirmation, drops the package and disables saving. Check calls
 * PrepareHandoff, which requires the confirmation box and stores the result of
 * EmbosserBrfHandoff.Prepare. Save uses only that stored package, verifies it against a newly
 * captured profile and writes it to a file the user picks.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Handoff of the Braille plan to a device or software that receives files (ViewPlus and the other
/// catalog models): the grid is the plan's, model and paper are chosen here and must be
/// confirmed; every change cancels confirmation and package. No byte is sent to printers.
/// </summary>
internal sealed class EmbosserBrfHandoffDialog : Window
{
    private readonly BrfExport _export;
    private readonly PaginatedBraille _document;
    /// <summary>
    /// The names follow the order of EmbosserBrfHandoff.Models, so Capture can use SelectedIndex
    /// directly as an index into that collection; a missing selection (-1) is clamped to the first
    /// model there.
    /// </summary>
    private readonly ComboBox _model = new() { ItemsSource = EmbosserBrfHandoff.Models.Select(model => model.Name).ToArray(), SelectedIndex = 0, MinWidth = 320, Margin = new Thickness(4) };
    private readonly TextBox _columns, _rows, _width, _height;
    private readonly CheckBox _confirmed = new() { Content = "Confermo modello, carta e griglia impostati sul dispositivo o nel software", Margin = new Thickness(4) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    private readonly Button _save;
    /// <summary>
    /// The last verified package. It is null whenever the form changed after Check, which keeps
    /// Save from writing a package that no longer matches the form.
    /// </summary>
    private EmbosserBrfHandoff? _handoff;

    public EmbosserBrfHandoffDialog(BrfExport export, PaginatedBraille document)
    {
        // The bytes are copied, so a later change to the caller's buffer cannot reach the package.
        _export = export with { Bytes = (byte[])export.Bytes.Clone() };
        _document = document;
        Title = "Consegna del file Braille al dispositivo";
        Width = 680; Height = 560; MinWidth = 480; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("it-IT");
        StackPanel panel = new() { Margin = new Thickness(12) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new Label { Content = "_Modello o software di destinazione", Target = _model });
        AutomationProperties.SetName(_model, "Modello o software di destinazione");
        panel.Children.Add(_model);
        WrapPanel grid = new();
        panel.Children.Add(grid);
        // The grid boxes are only for display. Capture takes cells per line and lines per page
        // from the plan, not from these boxes.
        _columns = grid.Field("Celle per riga del piano:", document.Options.CellsPerLine.ToString(CultureInfo.CurrentCulture));
        _rows = grid.Field("Righe per pagina del piano:", document.Options.LinesPerPage.ToString(CultureInfo.CurrentCulture));
        _columns.IsReadOnly = _rows.IsReadOnly = true;
        AutomationProperties.SetAutomationId(_columns, "BrfHandoffColumns");
        AutomationProperties.SetAutomationId(_rows, "BrfHandoffRows");
        // Paper starts at 210 × 297 mm (A4), written in the current culture like the other fields.
        _width = grid.Field("Larghezza carta, mm:", 210.ToString(CultureInfo.CurrentCulture));
        _height = grid.Field("Altezza carta, mm:", 297.ToString(CultureInfo.CurrentCulture));
        AutomationProperties.SetAutomationId(_width, "BrfHandoffPaperWidth");
        AutomationProperties.SetAutomationId(_height, "BrfHandoffPaperHeight");
        AutomationProperties.SetName(_confirmed, _confirmed.Content.ToString()!);
        AutomationProperties.SetAutomationId(_confirmed, "BrfHandoffConfirmed");
        panel.Children.Add(_confirmed);
        AutomationProperties.SetAutomationId(_status, "BrfHandoffStatus");
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        BrailleToolControls.AnnounceTextChanges(_status);
        panel.Children.Add(_status);
        WrapPanel actions = new();
        panel.Children.Add(actions);
        // Enter runs verification, not saving. The save button is enabled only inside
        // PrepareHandoff, so a package is verified before it can be saved.
        actions.Button("_Verifica consegna", (_, _) => Check()).IsDefault = true;
        _save = actions.Button("_Salva file per la consegna…", (_, _) => Save());
        AutomationProperties.SetAutomationId(_save, "BrfHandoffSave");
        actions.Button("_Chiudi", (_, _) => Close()).IsCancel = true;
        // A new model or paper makes the earlier confirmation and package stale.
        _model.SelectionChanged += (_, _) => Invalidate(true);
        _width.TextChanged += (_, _) => Invalidate(true);
        _height.TextChanged += (_, _) => Invalidate(true);
        // Unchecking keeps model and paper but still discards the package. When Invalidate(true)
        // clears a checked box, this handler fires as well and repeats the same reset with false.
        _confirmed.Unchecked += (_, _) => Invalidate(false);
        // Starts in the invalidated state, so saving is disabled and the instructions are shown
        // before the first check.
        Invalidate(true);
    }

    private void Invalidate(bool clearConfirmation)
    {
        if (clearConfirmation) _confirmed.IsChecked = false;
        _handoff = null;
        _save.IsEnabled = false;
        _status.Text = "Scegli modello e carta, imposta la stessa configurazione sul dispositivo, conferma e verifica la consegna.";
    }

    /// <summary>The grid and sides always come from the plan; model, paper and confirmation from the form.</summary>
    internal EmbosserDeviceProfile Capture() => new(
        EmbosserBrfHandoff.Models[Math.Max(0, _model.SelectedIndex)].Id,
        BrailleToolControls.Number(_width), BrailleToolControls.Number(_height),
        _document.Options.CellsPerLine, _document.Options.LinesPerPage, 6, _document.Options.Duplex,
        EmbosserFileEncoding.NorthAmericanBrfSixDot, false, false, false, _confirmed.IsChecked == true);

    /// <summary>
    /// The old package is cleared before anything can throw. A failed preparation therefore leaves
    /// saving disabled instead of pointing at an earlier package.
    /// </summary>
    internal EmbosserBrfHandoff PrepareHandoff()
    {
        _handoff = null;
        _save.IsEnabled = false;
        EmbosserDeviceProfile target = Capture();
        // Tested before Prepare is called, so an unconfirmed setup never reaches the package
        // builder. The message is what Check then shows in the status line.
        if (!target.ConfigurationConfirmed)
            throw new BraillePreparationException("Conferma prima che modello, carta e griglia sono impostati sul dispositivo o nel software.");
        EmbosserBrfHandoff handoff = EmbosserBrfHandoff.Prepare(_export, target, _document);
        _handoff = handoff;
        _save.IsEnabled = true;
        _status.Text = handoff.Instructions;
        return handoff;
    }

    /// <summary>
    /// Only preparation and argument errors are turned into status text. Any other exception
    /// propagates out of the click handler.
    /// </summary>
    private void Check()
    {
        try { PrepareHandoff(); }
        catch (Exception ex) when (ex is BraillePreparationException or ArgumentException) { _status.Text = "Consegna non preparata: " + ex.Message; }
    }

    private void Save()
    {
        // Without a verified package the click does nothing.
        if (_handoff is not { } handoff) return;
        try
        {
            // The package is rebuilt from the current form and plan and must match the verified one.
            EmbosserBrfHandoff.RequireCurrent(handoff, _export, Capture(), _document);
            // A PEF form, when present, is saved instead of the BRF bytes, and the name, filter
            // and default extension follow that choice. For a PEF package the suggested name is
            // "Consegna Braille.pef" with a *.pef filter.
            bool pef = handoff.OncePefBytes is not null;
            string extension = pef ? "pef" : "brf";
            var dialog = new SaveFileDialog { Title = "Salva il file per " + handoff.Model.Name, FileName = "Consegna Braille." + extension, Filter = $"File {extension.ToUpperInvariant()}|*.{extension}", DefaultExt = "." + extension, AddExtension = true, OverwritePrompt = true };
            // Cancelling the file dialog returns and leaves the status text as it was.
            if (dialog.ShowDialog(this) != true) return;
            BrailleToolControls.Save(dialog.FileName, handoff.OncePefBytes ?? handoff.Bytes);
            _status.Text = "File salvato. Aprilo con il software del dispositivo seguendo le istruzioni; nessun lavoro è stato inviato.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = "File non salvato: " + ex.Message; }
    }
}
