/*
 * Shows a window where one formula, in a chosen input format, is transcribed into Italian math
 * Braille by ItalianMathBraille, with the produced cells, a spoken reading and, for matrices, a
 * cell explorer. Every edit to the source text or format goes through Invalidate, which drops the
 * result and disables the export, check and print buttons until Translate succeeds again. Save,
 * CheckDevice and Print paginate the current result on demand, using the cells-per-line,
 * lines-per-page and duplex controls as they are at that moment. The embosser profile chosen in
 * Configure or during printing is kept in _device for the life of the window and is reused by
 * device checks, JSON reports and later print runs.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

internal sealed class MathBrailleDialog : Window
{
    readonly LibLouisConfiguration _configuration;
    readonly TextBox _source, _cells, _spoken;
    readonly ComboBox _format;
    readonly TextBox _cols, _rows;
    readonly CheckBox _duplex;
    readonly TextBlock _status;
    /// <summary>
    /// Pairs each export or print button with a kind key; Translate enables each one by its kind
    /// and Invalidate disables them all.
    /// </summary>
    readonly List<(Button Button, string Kind)> _exports = [];
    readonly Button _checkDevice;
    readonly ComboBox _matrixRow, _matrixColumn;
    readonly TextBox _matrixCell;
    readonly GroupBox _matrix;
    /// <summary>
    /// Null means there is no current transcription; only Translate sets it, and Invalidate clears
    /// it on every edit.
    /// </summary>
    MathBrailleResult? _result;
    EmbosserDeviceProfile? _device;
    /// <summary>
    /// True while a RAW print run is in progress, across its await, so Print cannot start twice and
    /// Translate keeps the print button disabled.
    /// </summary>
    bool _printing;
    internal MathBrailleResult? ResultForChecks => _result;

    public MathBrailleDialog(LibLouisConfiguration? configuration, string initial = "")
    {
        // The null-forgiving operator only silences the warning; a null configuration is still
        // possible, and Brf checks for it so that only BRF export and RAW printing report an
        // error.
        _configuration = configuration!;
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("it-IT");
        Title = "Formule in Braille italiano — profilo sperimentale";
        Width = 1050; Height = 850; MinWidth = 650; MinHeight = 500;
        var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        var actions = new StackPanel(); DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);
        _source = Box("Formula originale", false);
        _cells = Box("Celle Braille della formula", true);
        _spoken = Box("Lettura italiana della formula", true);
        _format = new ComboBox { ItemsSource = new[] { "Espressione lineare", "MathML, sottoinsieme supportato", "LaTeX, formula singola", "Chimica, testo o comando LaTeX ce" }, SelectedIndex = 0 };
        actions.Children.Add(new TextBlock { Text = "Inserisci una formula per volta. In chimica: H₂O, SO₄²⁻. In matematica: 10⁻³. Esempi lineari: frac(a+b;a-b), sqrt(2). In LaTeX: \\frac{1}{2}, \\sqrt[3]{8}. Per le formule avanzate supportate sono disponibili la lettura della struttura e il MathML. Il profilo Braille italiano richiede revisione.", TextWrapping = TextWrapping.Wrap });
        actions.Children.Add(new Label { Content = "_Formato in ingresso", Target = _format });
        actions.Children.Add(_format);
        AutomationProperties.SetName(_format, "Formato della formula in ingresso");
        var geometry = new WrapPanel(); actions.Children.Add(geometry);
        _cols = BrailleToolControls.Field(geometry, "Celle per riga", "40");
        _rows = BrailleToolControls.Field(geometry, "Righe per pagina", "25");
        _duplex = new CheckBox { Content = "Fronte e retro nel file PEF" }; geometry.Children.Add(_duplex);
        var buttons = new WrapPanel(); DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap }; DockPanel.SetDock(_status, Dock.Bottom); root.Children.Add(_status);
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        BrailleToolControls.AnnounceTextChanges(_status);
        BrailleToolControls.Button(buttons, "_Trascrivi formula", (_, _) => Translate());
        // Each kind serves as the file extension in Save and as the key Translate uses to decide
        // whether the button is enabled.
        foreach (var (name, kind) in new[] { ("Salva celle Unicode…", "txt"), ("Salva MathML…", "mml"), ("Esporta PEF…", "pef"), ("Esporta BRF…", "brf"), ("Salva rapporto…", "json") })
            _exports.Add((BrailleToolControls.Button(buttons, name, (_,_) => Save(kind)), kind));
        BrailleToolControls.Button(buttons, "Profilo dispositivo…", (_,_) => Configure());
        _checkDevice = BrailleToolControls.Button(buttons, "Verifica dispositivo", (_, _) => CheckDevice());
        // Registered with kind "print" so Translate enables it only when Braille cells exist and
        // no print run is active.
        _exports.Add((BrailleToolControls.Button(buttons, "Invia a stampante RAW…", Print), "print"));
        BrailleToolControls.Button(buttons, "_Chiudi", (_,_) => Close());
        var middle = new Grid();
        // Three equal rows for source, cells and spoken reading; an Auto-height fourth row is
        // added below for the matrix group.
        for (int i = 0; i < 3; i++) middle.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(middle);
        void Add(int row, string title, TextBox box)
        {
            var p = new DockPanel(); Grid.SetRow(p, row);
            p.Children.Add(new Label { Content = title, Target = box });
            DockPanel.SetDock(p.Children[0], Dock.Top);
            p.Children.Add(box);
            middle.Children.Add(p);
        }
        Add(0, "Formula originale", _source); Add(1, "Celle prodotte", _cells); Add(2, "Lettura della struttura, disponibile al lettore di schermo", _spoken);
        _matrixRow=new ComboBox{MinWidth=64}; _matrixColumn=new ComboBox{MinWidth=64}; _matrixCell=Box("Valore della cella della matrice",true);
        _matrix=new GroupBox{Header="Esplora matrice",Visibility=Visibility.Collapsed};
        middle.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        Grid.SetRow(_matrix,3); middle.Children.Add(_matrix);
        var matrixPanel=new WrapPanel(){Margin=new Thickness(4)}; _matrix.Content=matrixPanel;
        matrixPanel.Children.Add(new Label{Content="_Riga",Target=_matrixRow}); matrixPanel.Children.Add(_matrixRow);
        matrixPanel.Children.Add(new Label{Content="_Colonna",Target=_matrixColumn}); matrixPanel.Children.Add(_matrixColumn); matrixPanel.Children.Add(_matrixCell);
        _matrixCell.AcceptsReturn=false;
        AutomationProperties.SetName(_matrixRow,"Riga della matrice"); AutomationProperties.SetName(_matrixColumn,"Colonna della matrice"); AutomationProperties.SetLiveSetting(_matrixCell,AutomationLiveSetting.Polite);
        // Changing either the row or the column selection rereads and announces the selected
        // matrix cell.
        _matrixRow.SelectionChanged+=(_,_)=>ReadMatrixCell(); _matrixColumn.SelectionChanged+=(_,_)=>ReadMatrixCell();
        _source.MaxLength = 16000;
        // Initial text over the limit is dropped entirely rather than truncated, so 16001
        // characters leave the box empty.
        _source.Text = initial.Length <= _source.MaxLength ? initial : "";
        _source.TextChanged += (_, _) => Invalidate();
        _format.SelectionChanged += (_, _) => Invalidate();
        // Runs once so the window opens with its prompt status and with every dependent button
        // disabled.
        Invalidate();
    }
    static TextBox Box(string name, bool readOnly) { var b=new TextBox{IsReadOnly=readOnly,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(4)}; AutomationProperties.SetName(b,name); return b; }
    void Invalidate()
    {
        // Also hides the matrix group, so stale row and column choices from an earlier formula are
        // not reachable.
        _result = null; _cells.Clear(); _spoken.Clear(); _matrixCell.Clear(); _matrix.Visibility=Visibility.Collapsed;
        foreach (var item in _exports) item.Button.IsEnabled = false;
        _checkDevice.IsEnabled = false;
        _status.Text = "Inserire o incollare una formula e scegliere Trascrivi formula.";
    }
    void ReadMatrixCell()
    {
        int i=_matrixRow.SelectedIndex,j=_matrixColumn.SelectedIndex; var rows=_result?.MatrixRows;
        // Rows are checked one by one because they can differ in length; an out-of-range pick
        // leaves the box unchanged.
        if(rows is null || i<0 || j<0 || i>=rows.Count || j>=rows[i].Count)return;
        // Indices are shown 1-based, so row index 0 and column index 2 produce "Riga 1, colonna
        // 3." followed by the cell value.
        _matrixCell.Text = $"Riga {i+1}, colonna {j+1}. {rows[i][j]}";
        // Raising LiveRegionChanged lets screen readers announce the new value even though focus
        // stays on the combo box.
        UIElementAutomationPeer.CreatePeerForElement(_matrixCell)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
    void Translate()
    {
        // Clearing first means that if the translation throws, no earlier result or enabled button
        // survives.
        Invalidate();
        try
        {
            // The selected index is cast directly, so the order of the four combo items must match
            // the numeric values of MathInputFormat.
            _result = ItalianMathBraille.Translate(_source.Text, (MathInputFormat)_format.SelectedIndex);
            _cells.Text = _result.UnicodeCells; _spoken.Text = _result.SpokenItalian;
            foreach (var item in _exports)
                item.Button.IsEnabled = item.Kind switch { "print" => _result.BrailleAvailable && !_printing, "json" => true, "mml" => _result.MathMl.Length > 0, _ => _result.BrailleAvailable };
            _checkDevice.IsEnabled = _result.BrailleAvailable;
            // For a 12-cell result the status begins "12 celle. ", followed by all warnings joined
            // by spaces.
            _status.Text = (_result.BrailleAvailable ? $"{_result.UnicodeCells.Length} celle. " : "Lettura disponibile. ") + string.Join(" ", _result.Warnings);
            // The column count comes from the first row only; ReadMatrixCell guards against
            // shorter rows.
            if (_result.MatrixRows is { Count: > 0 } rows)
            {
                _matrixRow.ItemsSource=Enumerable.Range(1,rows.Count); _matrixColumn.ItemsSource=Enumerable.Range(1,rows[0].Count);
                // ReadMatrixCell is called directly as well, so the first cell is shown even if
                // setting the selections raises no change event.
                _matrix.Visibility=Visibility.Visible; _matrixRow.SelectedIndex=_matrixColumn.SelectedIndex=0; ReadMatrixCell();
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { _status.Text = exception.Message; }
    }
    /// <summary>
    /// Setting the text raises TextChanged and runs Invalidate before Translate reads the new
    /// source and format.
    /// </summary>
    internal void PrepareFormula(string source, MathInputFormat format = MathInputFormat.Linear) { _source.Text = source; _format.SelectedIndex = (int)format; Translate(); }
    internal PaginatedBraille PagesForChecks() => Pages();
    PaginatedBraille Pages()
    {
        // Callers catch this exception and show its message in the status line.
        var r = _result ?? throw new BraillePreparationException("Trascrivere prima una formula valida.");
        // Only the cell count, line count and duplex flag come from the dialog; the remaining
        // layout values are fixed as zero, empty and false.
        return ItalianMathBraille.Paginate(r, new(BrailleToolControls.Integer(_cols), BrailleToolControls.Integer(_rows), 0, 0, 0, 0, "", false, _duplex.IsChecked == true));
    }
    void Configure()
    {
        // The profile is replaced only when the dialog is confirmed; cancelling keeps the previous
        // _device, and nothing is sent to the printer.
        try { var d=new EmbosserProfileDialog(_device,BrailleToolControls.Integer(_cols),BrailleToolControls.Integer(_rows),_duplex.IsChecked==true){Owner=this}; if(d.ShowDialog()==true){_device=d.Profile;_status.Text="Profilo conservato per questa finestra. Verificare prima dell'invio; nessuna impostazione è stata trasmessa alla stampante.";} }
        catch (Exception exception) { _status.Text = exception.Message; }
    }

    void CheckDevice()
    {
        try
        {
            // _device may still be null here, in which case the check runs without a chosen
            // profile.
            _status.Text = EmbosserProfiles.Check(Pages(), _device).Describe();
        }
        catch (Exception exception) { _status.Text = exception.Message; }
    }

    /// <summary>
    /// BRF encoding needs the Liblouis configuration; the generic BRF printer profile is derived
    /// from the pagination options.
    /// </summary>
    BrfExport Brf(PaginatedBraille pages)
        => _configuration is null
            ? throw new BraillePreparationException("Ripristinare il componente Liblouis incluso per codificare le celle in BRF; la trascrizione matematica e il file Unicode restano disponibili.")
            : new BrailleExportService().ToBrf(pages, _configuration, BraillePrinterProfile.GenericBrf(pages.Options));
    void Save(string format)
    {
        try
        {
            var r = _result ?? throw new BraillePreparationException("Trascrivere prima la formula.");
            // The guarded "txt" and "mml" arms come first, so when their condition fails the later
            // unguarded arms throw explanatory messages; the bytes are built before the file
            // dialog opens, so errors appear before a path is chosen.
            var bytes = format switch
            {
                "txt" when r.BrailleAvailable => System.Text.Encoding.UTF8.GetBytes(r.UnicodeCells),
                "mml" when r.MathMl.Length > 0 => System.Text.Encoding.UTF8.GetBytes(r.MathMl),
                "pef" => System.Text.Encoding.UTF8.GetBytes(new BrailleExportService().ToPef(Pages(), "Formula")),
                "brf" => Brf(Pages()).Bytes,
                "json" => System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { Transcription = r, Profile = r.ProfileId, Device = _device }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })),
                "txt" => throw new BraillePreparationException("Braille non disponibile per questa formula."),
                "mml" => throw new BraillePreparationException("La conversione MathML non è disponibile per questa formula."),
                _ => throw new ArgumentException("Formato non riconosciuto.")
            };
            // The format key fills the title, file name, filter and extension, so "pef" gives
            // Formula.pef with the filter "File pef|*.pef".
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Salva formula " + format, FileName = "Formula." + format, Filter = "File " + format + "|*." + format, DefaultExt = "." + format, AddExtension = true, OverwritePrompt = true };
            if (dialog.ShowDialog(this) == true) { BrailleToolControls.Save(dialog.FileName, bytes); _status.Text = "File salvato. Nessun lavoro inviato alla stampante. La formula resta da verificare linguisticamente."; }
        }
        catch (Exception exception) { _status.Text = exception.Message; }
    }
    /// <summary>
    /// The finally block clears _printing and re-enables the button only if a current result still
    /// has Braille, so an edit made during the print leaves it disabled.
    /// </summary>
    async void Print(object sender, RoutedEventArgs e)
    {
        // The flag is set and the sender disabled before any await; the cast assumes the handler
        // is attached only to a Button.
        if (_printing) return; _printing = true; var button = (Button)sender; button.IsEnabled = false;
        // Filled in by the printer-selection callback and later passed to the problem report.
        BrailleQueueDiagnostic? diagnostic = null;
        try
        {
            var pages = Pages();
            // Prepare receives three callbacks: a printer picker that returns null on cancel, a
            // profile editor given the previous and suggested profiles, and a driver-name lookup
            // that reads the captured diagnostic.
            var selection = BrailleRawWorkflow.Prepare(pages, _device, () =>
            {
                var dialog = new RawBraillePrinterDialog { Owner = this };
                if (dialog.ShowDialog() != true) return null;
                diagnostic = dialog.SelectedDiagnostic;
                return dialog.SelectedPrinter;
            }, (previous, suggested) =>
            {
                var layout = pages.Options;
                var dialog = new EmbosserProfileDialog(previous, layout.CellsPerLine, layout.LinesPerPage, layout.Duplex, suggested, pages) { Owner = this };
                return dialog.ShowDialog() == true ? dialog.Profile : null;
            }, _ => diagnostic?.DriverName);
            // A null selection means the user cancelled a step; the finally block still resets the
            // state.
            if (selection is null) return;
            // The chosen profile is stored before submission, so it is kept even if submission
            // fails.
            _device = selection.Profile;
            // Brf throws when the Liblouis configuration is missing, and the catch below reports
            // that exception.
            var job = PreparedBraillePrintJob.Prepare(Brf(pages), selection.Profile, pages);
            _status.Text = await BrailleRawWorkflow.Submit(this, job, selection.PrinterName, [.. pages.Pages.Select(page => page.Number)], "Controlla i segni della formula con il profilo Braille italiano selezionato.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // If the window was closed during the await, no status update or dialog is attempted.
            if(!IsLoaded)return;
            var issue=AdvancedBrailleDialog.DescribeRawPrintFailure(exception);
            _status.Text=$"{issue.Summary}{Environment.NewLine}{issue.EvidenceNeeded}";
            // The captured diagnostic, possibly null, and the device profile are passed on for the
            // problem report.
            new ProblemReportDialog(issue.Summary,exception,_device,null,true,diagnostic){Owner=this}.ShowDialog();
        }
        finally { _printing = false; button.IsEnabled = _result?.BrailleAvailable == true; }
    }
}
