/*
 * Builds a modal form that collects the settings of a Braille embosser and turns them into an
 * EmbosserDeviceProfile. The form is prefilled from an earlier profile, or from fixed defaults and
 * the job's page grid. Changing the model can rewrite the paper size, encoding, dots and duplex
 * fields. Any edit to a field clears the confirmation box, so the user has to confirm again after
 * each change. On save, Capture builds and validates the profile, and it is checked against a
 * print or calibration plan before it is stored in Profile and the dialog closes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Talbelix.Documenti.Core.Braille;
using static Talbelix.Documenti.Windows.BrailleToolControls;

namespace Talbelix.Documenti.Windows;

internal sealed class EmbosserProfileDialog : Window
{
    private readonly System.Windows.Controls.ComboBox _model = new()
    {
        Margin = new Thickness(0, 0, 0, 8),
    };

    private readonly System.Windows.Controls.ComboBox _encoding = new()
    {
        Margin = new Thickness(0, 0, 0, 8),
    };

    private readonly System.Windows.Controls.ComboBox _dots = new()
    {
        Margin = new Thickness(0, 0, 0, 8),
    };

    private readonly System.Windows.Controls.TextBox _width = new();
    private readonly System.Windows.Controls.TextBox _height = new();
    private readonly System.Windows.Controls.TextBox _cols = new();
    private readonly System.Windows.Controls.TextBox _rows = new();
    private readonly System.Windows.Controls.CheckBox _duplex = new();
    private readonly System.Windows.Controls.CheckBox _margins = new();
    private readonly System.Windows.Controls.CheckBox _numbers = new();
    private readonly System.Windows.Controls.CheckBox _translate = new();
    /// <summary>
    /// Capture copies this box's state into the profile. Every other field resets it to unchecked
    /// when it changes.
    /// </summary>
    private readonly System.Windows.Controls.CheckBox _confirmed = new();
    /// <summary>
    /// Set only after a save that passes capture, validation and the plan check, so it is left
    /// unset when the dialog is cancelled.
    /// </summary>
    public EmbosserDeviceProfile Profile { get; private set; }

    /// <summary>Form used by the Braille dialogs: every documented model, with the page grid of the
    /// job in place of the defaults when no profile was chosen before.</summary>
    public EmbosserProfileDialog(EmbosserDeviceProfile? previous, int cellsPerLine, int linesPerPage, bool duplex,
        string? suggestedModelId = null, PaginatedBraille? printPlan = null, bool calibration = false)
        : this(EmbosserProfiles.Models, suggestedModelId, previous, printPlan, calibration)
    {
        // The chained constructor has already filled the form, including its 30 by 25 defaults.
        // Without an earlier profile, the job's own grid and duplex setting replace those
        // defaults. With one, its values stay as they are.
        if (previous is not null) return;
        _cols.Text = cellsPerLine.ToString(CultureInfo.CurrentCulture);
        _rows.Text = linesPerPage.ToString(CultureInfo.CurrentCulture);
        _duplex.IsChecked = duplex;
    }

    public EmbosserProfileDialog(IReadOnlyList<EmbosserModel> models, string? suggestedModelId,
        EmbosserDeviceProfile? previous, PaginatedBraille? printPlan, bool calibration)
    {
        Title = calibration ? "Verifica dispositivo Braille - Syvolor" : "Dispositivo Braille - Syvolor";
        Width = 600;
        Height = 670;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        foreach (var m in models)
            _model.Items.Add(m);
        // The model is chosen in this order: the suggested id, then the earlier profile's model,
        // then the first entry. An empty list throws here. The model's SelectionChanged handler is
        // not attached yet, so this first selection does not run the Juliet or label adjustments.
        _model.SelectedItem = models.FirstOrDefault(m => m.Id == (suggestedModelId ?? previous?.ModelId)) ?? models[0];
        _encoding.Items.Add("Anteprima italiana UTF-8");
        // The encoding combo indexes are cast straight to EmbosserFileEncoding in Capture, so item
        // order must match the enum values: index 1 is NorthAmericanBrfSixDot and index 2 is PumaNativeSixDot.
        _encoding.Items.Add(new ComboBoxItem
        {
            Content = "Tabella braille MIT a sei punti",
            ToolTip = "Percorso predefinito per tastiere con interruttori 1-6. Per le prove invia testo piano locale U+2800-U+283F.",
        });
        _encoding.Items.Add("Anteprima italiana Latin-1");
        _dots.Items.Add("Sei punti");
        _dots.Items.Add("Otto punti");
        // Without an earlier profile, each field falls back to the literal shown.
        _cols.Text = previous?.CellsPerLine.ToString(CultureInfo.CurrentCulture) ?? "30";
        _rows.Text = previous?.LinesPerPage.ToString(CultureInfo.CurrentCulture) ?? "25";
        _width.Text = previous?.PaperWidthMm.ToString(CultureInfo.CurrentCulture) ?? "215.9";
        _height.Text = previous?.PaperHeightMm.ToString(CultureInfo.CurrentCulture) ?? "279.4";
        // A profile with 8 device dots selects "Otto punti". Any other value, or no profile,
        // selects six dots.
        _dots.SelectedIndex = previous is { DeviceDots: 8 } ? 1 : 0;
        _encoding.SelectedIndex = previous?.Encoding switch
        {
            EmbosserFileEncoding.NorthAmericanBrfSixDot => 1,
            EmbosserFileEncoding.PumaNativeSixDot => 2,
            _ => 0,
        };
        _duplex.IsChecked = previous?.Duplex == true;
        // These three null-aware comparisons default to checked when there is no earlier profile.
        // Only an explicit false leaves them unchecked.
        _margins.IsChecked = previous?.DeviceAddsMargins != false;
        _numbers.IsChecked = previous?.DeviceAddsPageNumbers != false;
        _translate.IsChecked = previous?.DeviceTranslatesText != false;
        // Editing any numeric field withdraws the confirmation, so an edited value cannot be saved
        // as already verified.
        foreach (TextBox box in new[] { _width, _height, _cols, _rows })
        {
            box.TextChanged += (_, _) => _confirmed.IsChecked = false;
        }

        // Preserve a mechanical configuration that is already safe for
        // this device. Only newly selecting Juliet replaces manual or
        // unknown paper with the documented automatic standard layout.
        void ApplyJulietLayout()
        {
            // The rest of the method only acts when the Juliet 120 is selected.
            if (_model.SelectedItem is EmbosserModel { Id: "enabling-juliet-120" })
            {
                // If the Juliet was also the saved model, its stored paper size is restored rather
                // than derived from the grid.
                if (previous?.ModelId == "enabling-juliet-120")
                {
                    _width.Text = previous.PaperWidthMm.ToString(CultureInfo.CurrentCulture);
                    _height.Text = previous.PaperHeightMm.ToString(CultureInfo.CurrentCulture);
                }
                else
                {
                    // A failed parse leaves 0, which matches neither grid below, so both paper
                    // fields end up blank.
                    int.TryParse(_cols.Text, out var columns);
                    int.TryParse(_rows.Text, out var rows);
                    // The paper width comes from the grid, and the height is always 279.4. For
                    // example, 40 cells by 25 rows gives 292.1, 30 by 25 gives 215.9, and 32 by 25
                    // gives blank fields, which Capture then rejects for this model.
                    double? selected = columns == 40 && rows == 25
                        ? 292.1
                        : columns == 30 && rows == 25 ? 215.9 : null;
                    _width.Text = selected?.ToString(CultureInfo.CurrentCulture) ?? "";
                    _height.Text = selected is null ? "" : 279.4.ToString(CultureInfo.CurrentCulture);
                }
            }
        }
        _encoding.SelectionChanged += (_, _) => _confirmed.IsChecked = false;
        _dots.SelectionChanged += (_, _) => _confirmed.IsChecked = false;
        foreach (CheckBox box in new[] { _duplex, _margins, _numbers, _translate })
        {
            box.Click += (_, _) => _confirmed.IsChecked = false;
        }

        var panel = new StackPanel { Margin = new Thickness(16) };
        var modelHelp = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        // Pairs each control with a Label whose Target links the two. The same text is set as the
        // control's automation name for screen readers.
        void Add(string name, System.Windows.Controls.Control control)
        {
            panel.Children.Add(new Label { Content = name, Target = control });
            panel.Children.Add(control);
            AutomationProperties.SetName(control, name);
        }
        void RefreshModelHelp()
        {
            modelHelp.Text = (_model.SelectedItem as EmbosserModel)?.Id switch
            {
                "index-basic-d-v5" => "Usa carta a modulo continuo. Nel layout attivo della Basic-D V5 controlla carta, celle e righe, solo fronte o fronte-retro, tabella legacy MIT a sei punti, margini e numerazione aggiunti dalla stampante disattivati. Scegli una modalità in ordine normale e una sola copia sulla stampante.",
                "enabling-juliet-120" => "Sulla Juliet 120 premi HELP e poi MENU per ascoltare il layout attivo. Verifica la carta a modulo continuo. I layout standard 1 e 2 usano 40 celle per 25 righe su carta 292,1 × 279,4 mm, i layout 3 e 4 usano 30 per 25 su 215,9 × 279,4 mm. I layout 2 e 4 stampano solo fronte. Riporta griglia e carta effettive. Per celle già tradotte verifica sei punti e tabella legacy nordamericana. Controlla anche i margini aggiuntivi e la numerazione sul dispositivo prima di confermare.",
                _ => string.Empty,
            };
            // Both models with help text get the MIT six-dot table at index 1 when the encoding is
            // still on the UTF-8 preview. That change also clears the confirmation through the
            // encoding handler.
            if (modelHelp.Text.Length > 0 && _encoding.SelectedIndex == 0)
                _encoding.SelectedIndex = 1;
        }
        // The steps run in a set order. The confirmation is cleared first, then the Juliet paper
        // is applied, then the help text is refreshed. Label devices are handled last, so their
        // settings win over both earlier steps.
        _model.SelectionChanged += (_, _) =>
        {
            _confirmed.IsChecked = false;
            ApplyJulietLayout();
            RefreshModelHelp();
            // For label devices, the paper is set to the model's minimum size, with six dots,
            // encoding index 1 and single-sided output.
            if (_model.SelectedItem is EmbosserModel selected && BrailleDeviceFraming.UsesKgsLabels(selected.Id))
            {
                _width.Text = selected.MinimumWidthMm.ToString(CultureInfo.CurrentCulture);
                _height.Text = selected.MinimumHeightMm.ToString(CultureInfo.CurrentCulture);
                _dots.SelectedIndex = 0;
                _encoding.SelectedIndex = 1;
                _duplex.IsChecked = false;
                status.Text = "Ogni riga con punti diventa un’etichetta. Nastro da 13 mm e coda seriale già configurata.";
            }
            else
                status.Text = "";
        };
        // Called once by hand, because the initial model selection happened before the handler
        // above existed.
        RefreshModelHelp();
        Add("Modello", _model);
        panel.Children.Add(modelHelp);
        Add("Codifica file inviato", _encoding);
        Add("Celle per riga", _cols);
        Add("Righe per pagina", _rows);
        Add("Punti per cella", _dots);
        Add("Larghezza carta in millimetri", _width);
        Add("Altezza carta in millimetri", _height);
        _duplex.Content = "Carta fronte-retro configurata, gli spazi sono stati inseriti";
        panel.Children.Add(_duplex);
        _margins.Content = "Lasciare disattivati i margini aggiunti dalla stampante";
        panel.Children.Add(_margins);
        _numbers.Content = "Lasciare disattivata la numerazione sul dispositivo";
        panel.Children.Add(_numbers);
        _translate.Content = "Il testo deve essere una prova locale, non normale testo stampato";
        panel.Children.Add(_translate);
        _confirmed.Content = "Confermo impostazioni effettive e valori verificati con la stampante";
        panel.Children.Add(_confirmed);
        panel.Children.Add(status);
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        var save = new Button { Content = "Salva e prova", IsDefault = true };
        save.Click += (_, _) =>
        {
            try
            {
                var profile = Capture();
                // An explicit print plan takes priority. In calibration mode a plan is built from
                // the captured profile. Otherwise no compatibility check is made.
                var plan = printPlan ?? (calibration ? EmbosserProfiles.Calibration(profile) : null);
                if (plan is not null)
                    EmbosserProfiles.Check(plan, profile).RequireCompatible();
                // Profile and DialogResult are only reached when every step above succeeded.
                // Setting DialogResult to true closes the dialog.
                Profile = profile;
                DialogResult = true;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Every failure except running out of memory stays in the dialog, and its message
                // is shown in the status line.
                status.Text = error.Message;
                // An element may not have an automation peer yet, so one is created when needed.
                // The live-region event makes assistive technology read out the new message.
                var peer = UIElementAutomationPeer.FromElement(status)
                    ?? UIElementAutomationPeer.CreatePeerForElement(status);
                peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
        };
        actions.Children.Add(save);
        var cancel = new Button { Content = "Indietro", IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        // Closing without setting DialogResult leaves Profile unassigned for the caller.
        cancel.Click += (_, _) => Close();
        actions.Children.Add(cancel);
        panel.Children.Add(actions);
        Content = panel;
    }

    /// <summary>
    /// Builds a profile from the current control values without any plan check, then runs
    /// EmbosserProfiles.Validate on it. Missing selections, blank Juliet paper fields and whatever
    /// Number, Integer or Validate reject all surface as exceptions. The save handler turns these
    /// into status messages.
    /// </summary>
    internal EmbosserDeviceProfile Capture()
    {
        var model = _model.SelectedItem as EmbosserModel;
        if (model is null || _encoding.SelectedIndex < 0 || _dots.SelectedIndex < 0)
            throw new ArgumentException("Scegliere modello, codifica e numero di punti.");

        // Juliet 120 requires an explicit mechanical layout instead of a
        // guessed device default.
        if (model.Id == "enabling-juliet-120" &&
            (string.IsNullOrWhiteSpace(_width.Text) || string.IsNullOrWhiteSpace(_height.Text)))
            throw new ArgumentException("Indica larghezza e altezza in millimetri del modulo caricato sulla Juliet 120. Puoi ascoltare il layout attivo premendo HELP e poi MENU.");

        var profile = new EmbosserDeviceProfile(
            model.Id,
            Number(_width),
            Number(_height),
            Integer(_cols),
            Integer(_rows),
            _dots.SelectedIndex == 0 ? 6 : 8,
            _duplex.IsChecked == true,
            (EmbosserFileEncoding)_encoding.SelectedIndex,
            _margins.IsChecked == true,
            _numbers.IsChecked == true,
            _translate.IsChecked == true,
            _confirmed.IsChecked == true);
        EmbosserProfiles.Validate(profile);
        return profile;
    }
}
