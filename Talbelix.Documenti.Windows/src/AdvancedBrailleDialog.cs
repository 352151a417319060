/*
 * A WPF window that turns a document, or a saved project, into paginated Braille and then exports,
 * hands off or prints the result. Control values are merged over the loaded layout, structure and
 * selection records. PrepareAsync runs the translation off the UI thread and fills _prepared and
 * _plan. Invalidate clears both and disables every result button, and every edit calls it, so an
 * export can only use settings still on screen. _dirty tracks unsaved project changes for
 * OnClosing, and _loading keeps control setup in the constructor from setting it.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Structured Braille preparation of a document or of a saved Braille project: page layout,
/// structure and table options, print plan, exports and RAW sending. The project keeps
/// source, settings, reviews, contexts and device profile; the results are not
/// saved and must be recomputed after every change.
/// </summary>
internal sealed class AdvancedBrailleDialog : Window
{
    /// <summary>
    /// The source document is fixed for the window's lifetime; all preparation, validation and
    /// saving refer to it.
    /// </summary>
    readonly DocumentContent _source;
    readonly LibLouisConfiguration _configuration;
    /// <summary>
    /// These three basis records are the starting point for ReadLayout, ReadStructure and
    /// ReadSelection. Properties without a control keep their loaded value through the with copies.
    /// </summary>
    readonly BrailleLayoutOptions _layoutBasis;
    readonly BrailleStructureOptions _structureBasis;
    readonly BraillePrintSelection _selectionBasis;
    /// <summary>
    /// Contexts, review and device profile are edited by sub-dialogs, saved in the project and may
    /// be null when none was set.
    /// </summary>
    BrailleContextPlan? _contexts;
    BrailleEditorialReview? _review;
    EmbosserDeviceProfile? _device;
    /// <summary>
    /// Column-width choices go into ReadStructure as TableColumnWidths; ApplyTableWidths replaces
    /// them with a validated canonical copy.
    /// </summary>
    IReadOnlyDictionary<string, IReadOnlyList<int>>? _widths;
    readonly TextBox _cells, _lines, _left, _right, _top, _bottom, _header, _firstPage, _firstIndent, _listIndent, _range, _copies, _exceptions;
    readonly CheckBox _pageNumbers, _duplex, _center, _keep, _breaks, _reverse, _collate, _hyphenation;
    readonly CheckBox _parallel, _repeatHeaders, _horizontal, _vertical, _mathematics, _mixed, _continuation, _cellHyphenation;
    /// <summary>
    /// The item order must follow the BraillePageParity values, because the index and the enum are
    /// cast into each other in the constructor and in ReadSelection.
    /// </summary>
    readonly ComboBox _parity = new() { ItemsSource = new[] { "Tutte le pagine", "Solo pagine dispari", "Solo pagine pari" } };
    readonly TextBox _preview = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, FontFamily = new System.Windows.Media.FontFamily("Consolas"), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 160 };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    readonly Button _prepare;
    /// <summary>
    /// The prepared-result buttons are enabled only while _plan holds a prepared plan.
    /// </summary>
    readonly List<Button> _results = [];
    /// <summary>
    /// PrepareAsync sets _prepared and _plan together and Invalidate clears them together; actions
    /// test _plan, and Export tests both.
    /// </summary>
    PaginatedBraille? _prepared;
    BraillePrintPlan? _plan;
    /// <summary>
    /// _loading starts true so control initialisation does not mark the project changed. _busy
    /// stops a second preparation or print from starting while one runs.
    /// </summary>
    bool _dirty, _loading = true, _busy;

    /// <summary>Set by the smoke checks so that closing never waits on the unsaved-project prompt.</summary>
    internal bool SkipClosePromptForChecks { get; set; }
    internal bool ProjectIsDirty => _dirty;

    /// <summary>
    /// A new document starts from default layout and selection, the table options chosen by
    /// InitialStructure, and no review, device profile or contexts.
    /// </summary>
    public AdvancedBrailleDialog(DocumentContent source, LibLouisConfiguration configuration)
        : this(source, configuration, new BrailleLayoutOptions(), InitialStructure(source), new BraillePrintSelection(), null, null, null) { }

    /// <summary>A saved project opens only with the tables that produced it; otherwise
    /// RequireMatchingProfile throws before any control is built.</summary>
    public AdvancedBrailleDialog(BrailleWorkProject project, LibLouisConfiguration configuration)
        : this(Checked(project, configuration).Data.Source, configuration, project.Data.Layout, project.Data.Structure,
            project.Data.Selection, project.Data.Review, project.Data.DeviceProfile, project.Data.Contexts) { }

    /// <summary>
    /// Both public constructors end here. Saved project values and fresh defaults take the same
    /// path into the controls.
    /// </summary>
    AdvancedBrailleDialog(DocumentContent source, LibLouisConfiguration configuration, BrailleLayoutOptions layout,
        BrailleStructureOptions structure, BraillePrintSelection selection, BrailleEditorialReview? review,
        EmbosserDeviceProfile? device, BrailleContextPlan? contexts)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        // A missing Liblouis configuration is reported as a Braille preparation error rather than
        // a null argument.
        _configuration = configuration ?? throw new BraillePreparationException("Il componente Braille incluso non è presente.");
        _layoutBasis = layout; _structureBasis = structure; _selectionBasis = selection;
        // The widths come from the loaded structure, so a project reopened and saved unchanged
        // keeps its column choices.
        _review = review; _device = device; _contexts = contexts; _widths = structure.TableColumnWidths;
        Title = "Preparazione Braille avanzata";
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("it-IT");
        Width = 1050; Height = 760; MinWidth = 600; MinHeight = 420;
        // Size limits follow the screen work area, so the preferred 1050 × 760 shrinks on a
        // smaller screen and the window never opens larger than the screen.
        MaxWidth = SystemParameters.WorkArea.Width; MaxHeight = SystemParameters.WorkArea.Height;
        Width = Math.Min(Width, MaxWidth); Height = Math.Min(Height, MaxHeight);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(8) }; Content = root;
        var options = new StackPanel();
        var scroll = new ScrollViewer { Content = options, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 330 };
        DockPanel.SetDock(scroll, Dock.Top); root.Children.Add(scroll);
        // Without tables the table options are shown but disabled.
        bool tables = source.Tables is { Count: > 0 };

        var page = Group(options, "Pagina Braille");
        _cells = BrailleToolControls.Field(page, "_Celle per riga:", N(layout.CellsPerLine));
        _lines = BrailleToolControls.Field(page, "_Righe per pagina:", N(layout.LinesPerPage));
        _left = BrailleToolControls.Field(page, "Margine _sinistro, celle:", N(layout.LeftMargin));
        _right = BrailleToolControls.Field(page, "Margine _destro, celle:", N(layout.RightMargin));
        _top = BrailleToolControls.Field(page, "Margine superiore, righe:", N(layout.TopMargin));
        _bottom = BrailleToolControls.Field(page, "Margine inferiore, righe:", N(layout.BottomMargin));
        _header = BrailleToolControls.Field(page, "_Intestazione:", layout.Header);
        _firstPage = BrailleToolControls.Field(page, "_Numero della prima pagina:", N(layout.FirstPageNumber));
        _pageNumbers = Check(page, "Numeri di _pagina", layout.PageNumbers, null);
        _duplex = Check(page, "_Fronte e retro", layout.Duplex, null);

        var plan = Group(options, "Piano di stampa");
        _range = BrailleToolControls.Field(plan, "Pagine da _stampare, vuoto per tutte:", selection.PageRange);
        _copies = BrailleToolControls.Field(plan, "_Copie:", N(selection.Copies));
        plan.Children.Add(new Label { Content = "Pa_rità:", Target = _parity });
        // The parity combo starts at the saved parity. The cast works only because the item order
        // matches the enum.
        _parity.SelectedIndex = (int)selection.Parity; AutomationProperties.SetName(_parity, "Parità delle pagine"); plan.Children.Add(_parity);
        _reverse = Check(plan, "Ordine _inverso", selection.ReverseOrder, null);
        _collate = Check(plan, "_Fascicola le copie", selection.Collate, null);

        var structurePanel = new WrapPanel();
        options.Children.Add(new Expander { Header = "Opzioni della struttura Braille", IsExpanded = false, Content = structurePanel });
        _firstIndent = BrailleToolControls.Field(structurePanel, "Rientro prima riga, celle:", N(structure.FirstLineIndent));
        _listIndent = BrailleToolControls.Field(structurePanel, "Rientro per livello di elenco, celle:", N(structure.ListIndentPerLevel));
        _center = Check(structurePanel, "Centra i titoli", structure.CenterHeadings, null);
        _keep = Check(structurePanel, "Titoli uniti al testo seguente", structure.KeepHeadingsWithNext, null);
        _breaks = Check(structurePanel, "Rispetta le interruzioni di pagina", structure.HonorPageBreaks, null);
        _hyphenation = Check(structurePanel, "Sillabazione italiana prudente del testo", structure.ItalianHyphenation == true, "ItalianConservativeHyphenation");
        _exceptions = BrailleToolControls.Field(structurePanel, "Eccezioni di sillabazione, una parola per riga con trattini:", structure.ItalianHyphenationExceptions ?? "");
        _exceptions.AcceptsReturn = true; AutomationProperties.SetAutomationId(_exceptions, "ItalianHyphenationExceptions");

        var tablePanel = new WrapPanel();
        options.Children.Add(new Expander { Header = "Tabelle in colonne", IsExpanded = false, Content = tablePanel });
        _parallel = Check(tablePanel, "Tabelle in colonne parallele", structure.ParallelTables == true, "BrailleParallelTables");
        _repeatHeaders = Check(tablePanel, "Ripeti le intestazioni della tabella su ogni pagina", structure.RepeatTableHeaders == true, "RepeatBrailleTableHeaders");
        _horizontal = Check(tablePanel, "Celle unite orizzontalmente", structure.HorizontalTableMerges == true, "BrailleHorizontalMerges");
        _vertical = Check(tablePanel, "Celle unite verticalmente", structure.VerticalTableMerges == true, "BrailleVerticalMerges");
        _mathematics = Check(tablePanel, "Formule nelle celle", structure.TableMathematics == true, "BrailleTableMathematics");
        _mixed = Check(tablePanel, "Testo e formule nella stessa cella", structure.TableMixedMathematics == true, "BrailleTableMixedMathematics");
        _continuation = Check(tablePanel, "Continuazione delle righe lunghe", structure.TableRowContinuation == true, "BrailleTableRowContinuation");
        _cellHyphenation = Check(tablePanel, "Sillabazione nelle celle", structure.TableCellHyphenation == true, "BrailleTableCellHyphenation");
        // Disabled checks are still read by ReadStructure. For a document without tables they
        // carry the loaded values, which InitialStructure leaves unset.
        foreach (var check in new[] { _parallel, _repeatHeaders, _horizontal, _vertical, _mathematics, _mixed, _continuation, _cellHyphenation }) check.IsEnabled = tables;
        BrailleToolControls.Button(tablePanel, "_Larghezze delle colonne…", (_, _) => EditTableWidths()).IsEnabled = tables;

        var actions = new WrapPanel(); DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        DockPanel.SetDock(_status, Dock.Bottom); root.Children.Add(_status);
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        BrailleToolControls.AnnounceTextChanges(_status);
        _prepare = BrailleToolControls.Button(actions, "_Prepara anteprima", async (_, _) => await PrepareAsync());
        // Enter in the window triggers preparation.
        _prepare.IsDefault = true;
        Result(actions, "Brf", "Esporta BRF…", (_, _) => Export("brf"));
        Result(actions, "Pef", "Esporta PEF…", (_, _) => Export("pef"));
        Result(actions, "Proof", "Esporta bozza HTML da rivedere…", (_, _) => Export("html"));
        Result(actions, "ViewPlusHandoff", "Esporta per ViewPlus e altri dispositivi a file…", (_, _) => Handoff());
        Result(actions, "DeviceJob", "Esporta lavoro per il dispositivo…", (_, _) => PrepareDeviceJob());
        // Print is the only result handler that receives the button, because it disables that
        // button while the job is sent.
        Result(actions, "Print", "Invia a stampante RAW…", Print);
        Result(actions, "Inspect", "Esamina _celle…", (_, _) => Inspect(null));
        Result(actions, "OriginalIndex", "Indice delle pagine _originali…", (_, _) => OriginalPagesIndex());
        BrailleToolControls.Button(actions, "Pagine del libro _originale…", (_, _) => EditOriginalPages());
        BrailleToolControls.Button(actions, "Punti di _abbreviazione…", (_, _) => EditAbbreviations());
        BrailleToolControls.Button(actions, "Con_testi Braille…", (_, _) => EditContexts());
        BrailleToolControls.Button(actions, "Profilo _dispositivo…", (_, _) => ConfigureDevice());
        BrailleToolControls.Button(actions, "_Salva progetto…", (_, _) => SaveProject());
        BrailleToolControls.Button(actions, "_Chiudi", (_, _) => Close()).IsCancel = true;
        // The preview fills the remaining space of the root DockPanel because it is added last.
        root.Children.Add(new DockPanel { Children = { new Label { Content = "Anteprima", Target = _preview }, _preview } });
        // The label is the first child of that last DockPanel and is docked above the preview.
        DockPanel.SetDock(((DockPanel)root.Children[^1]).Children[0], Dock.Top);
        AutomationProperties.SetName(_preview, "Anteprima con pagina, riga e coordinate delle celle");

        // Every edit marks the project changed and drops the prepared result, so nothing exported
        // or printed can differ from the settings on screen.
        foreach (var box in new[] { _cells, _lines, _left, _right, _top, _bottom, _header, _firstPage, _firstIndent, _listIndent, _range, _copies, _exceptions })
            box.TextChanged += (_, _) => Changed();
        _parity.SelectionChanged += (_, _) => Changed();
        // _loading is still true, so this first Invalidate sets the status without marking the
        // project changed.
        Invalidate("Imposta le opzioni e scegli Prepara anteprima. Le esportazioni si abilitano dopo la preparazione.");
        _loading = false;
    }

    /// <summary>
    /// Checked runs inside the constructor chain. A project made with other tables is refused
    /// before any field or control is set.
    /// </summary>
    static BrailleWorkProject Checked(BrailleWorkProject project, LibLouisConfiguration configuration)
    {
        BrailleWorkProjects.RequireMatchingProfile(project, configuration);
        return project;
    }

    /// <summary>A new document with tables starts with the fewest table options that let its
    /// tables be laid out in columns; a document without tables sets none of them.</summary>
    static BrailleStructureOptions InitialStructure(DocumentContent source)
    {
        var structure = new BrailleStructureOptions();
        if (source.Tables is not { Count: > 0 }) return structure;
        // All 16 combinations of four flags are tried in order of how many bits are set. The
        // stable sort puts 1 (horizontal) before 2 (vertical) and before 3 (both). The first
        // combination the tables accept therefore enables the fewest options.
        foreach (int flags in Enumerable.Range(0, 16).OrderBy(flags => BitOperations.PopCount((uint)flags)))
        {
            bool h = (flags & 1) != 0, v = (flags & 2) != 0, m = (flags & 4) != 0, x = (flags & 8) != 0;
            if (!BrailleColumnTables.CanPrepareSource(source, h, v, m, x)) continue;
            // Unused options are stored as null rather than false, the same way Flag reads an
            // unticked box.
            return structure with { ParallelTables = true, HorizontalTableMerges = h ? true : null, VerticalTableMerges = v ? true : null, TableMathematics = m ? true : null, TableMixedMathematics = x ? true : null };
        }
        return structure;
    }

    static string N(int value) => value.ToString(CultureInfo.CurrentCulture);
    /// <summary>
    /// An unticked box maps to null, not false, so the saved structure matches what
    /// InitialStructure produces.
    /// </summary>
    static bool? Flag(CheckBox check) => check.IsChecked == true ? true : null;

    static WrapPanel Group(Panel parent, string header)
    {
        var panel = new WrapPanel();
        parent.Children.Add(new GroupBox { Header = header, Content = panel, Margin = new Thickness(0, 0, 0, 6) });
        return panel;
    }

    /// <summary>
    /// Each check marks the project changed through its Click handler. When id is given it becomes
    /// the automation id used to find the control.
    /// </summary>
    CheckBox Check(Panel parent, string label, bool value, string? id)
    {
        var check = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(6), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(check, label);
        if (id is not null) AutomationProperties.SetAutomationId(check, id);
        check.Click += (_, _) => Changed();
        parent.Children.Add(check);
        return check;
    }

    /// <summary>
    /// Result buttons carry a "PreparedBrailleAction-" automation id and join _results, so
    /// Invalidate and PrepareAsync enable and disable them as a group.
    /// </summary>
    void Result(Panel parent, string id, string label, RoutedEventHandler click)
    {
        Button button = BrailleToolControls.Button(parent, label, click);
        AutomationProperties.SetAutomationId(button, "PreparedBrailleAction-" + id);
        _results.Add(button);
    }

    void Changed()
    {
        // Events raised while controls are filled in the constructor are ignored.
        if (_loading) return;
        _dirty = true;
        Invalidate("Impostazioni modificate: prepara di nuovo l'anteprima prima di esportare.");
    }

    void Invalidate(string message)
    {
        // The preview is cleared too, so no text from an older preparation remains on screen.
        _prepared = null; _plan = null; _preview.Clear();
        foreach (Button button in _results) button.IsEnabled = false;
        _status.Text = message;
    }

    BrailleLayoutOptions ReadLayout() => _layoutBasis with
    {
        CellsPerLine = BrailleToolControls.Integer(_cells), LinesPerPage = BrailleToolControls.Integer(_lines),
        LeftMargin = BrailleToolControls.Integer(_left), RightMargin = BrailleToolControls.Integer(_right),
        TopMargin = BrailleToolControls.Integer(_top), BottomMargin = BrailleToolControls.Integer(_bottom),
        Header = _header.Text, PageNumbers = _pageNumbers.IsChecked == true, Duplex = _duplex.IsChecked == true,
        FirstPageNumber = BrailleToolControls.Integer(_firstPage)
    };

    BrailleStructureOptions ReadStructure()
    {
        // A blank or whitespace-only exception list is stored as null rather than as empty text.
        string? exceptions = string.IsNullOrWhiteSpace(_exceptions.Text) ? null : _exceptions.Text;
        // Parse throws on a malformed exception list, before anything is prepared or saved.
        ItalianHyphenationExceptions.Parse(exceptions);
        return _structureBasis with
        {
            FirstLineIndent = BrailleToolControls.Integer(_firstIndent), ListIndentPerLevel = BrailleToolControls.Integer(_listIndent),
            CenterHeadings = _center.IsChecked == true, KeepHeadingsWithNext = _keep.IsChecked == true, HonorPageBreaks = _breaks.IsChecked == true,
            ItalianHyphenation = Flag(_hyphenation), ItalianHyphenationExceptions = exceptions,
            ParallelTables = Flag(_parallel), RepeatTableHeaders = Flag(_repeatHeaders), HorizontalTableMerges = Flag(_horizontal),
            VerticalTableMerges = Flag(_vertical), TableMathematics = Flag(_mathematics), TableMixedMathematics = Flag(_mixed),
            TableRowContinuation = Flag(_continuation), TableCellHyphenation = Flag(_cellHyphenation), TableColumnWidths = _widths
        };
    }

    BraillePrintSelection ReadSelection() => _selectionBasis with
    {
        PageRange = _range.Text.Trim(), Parity = (BraillePageParity)Math.Max(0, _parity.SelectedIndex),
        ReverseOrder = _reverse.IsChecked == true, Copies = BrailleToolControls.Integer(_copies), Collate = _collate.IsChecked == true
    };

    /// <summary>
    /// Exposes ReadStructure to the smoke checks without going through preparation.
    /// </summary>
    internal BrailleStructureOptions ReadStructureOptionsForChecks() => ReadStructure();

    /// <summary>
    /// Sets the device profile directly for the smoke checks and marks the project changed.
    /// </summary>
    internal void UseDeviceProfileForChecks(EmbosserDeviceProfile profile) { _device = profile; _dirty = true; }

    /// <summary>Tables stay in the project only when the chosen options can lay every one of them
    /// out in columns; otherwise the user must turn the options back on or make a reading copy.</summary>
    internal BrailleWorkProject CaptureProject()
    {
        BrailleLayoutOptions layout = ReadLayout();
        BrailleStructureOptions structure = ReadStructure();
        BraillePrintSelection selection = ReadSelection();
        // A document with tables can be saved only with parallel tables on and a merge and formula
        // combination that lays out every table. For example, tables needing vertical merges fail
        // while that box is unticked.
        if (_source.Tables is { Count: > 0 } && (structure.ParallelTables != true || !BrailleColumnTables.CanPrepareSource(_source,
            structure.HorizontalTableMerges == true, structure.VerticalTableMerges == true, structure.TableMathematics == true, structure.TableMixedMathematics == true)))
            throw new BraillePreparationException("Le tabelle del documento richiedono le opzioni delle tabelle in colonne adatte alla loro struttura. Riattivale oppure crea prima una copia di lettura Braille.");
        // The project stores the same review, contexts and device profile that preparation uses,
        // together with the Liblouis configuration.
        return BrailleWorkProjects.Create(_source, layout, structure, selection, _review, _configuration, _device, _contexts);
    }

    internal void ApplyTableWidths(IReadOnlyDictionary<string, IReadOnlyList<int>>? choices)
    {
        // The lists are copied, so later changes to the caller's arrays do not reach the project.
        var copy = choices?.ToDictionary(item => item.Key, item => (IReadOnlyList<int>)item.Value.ToArray(), StringComparer.Ordinal);
        // Validation runs on the copy before anything changes, so a rejected choice leaves the
        // current widths and dirty state untouched.
        BrailleTableWidths.ValidateForSource(_source, copy);
        _widths = BrailleTableWidths.Canonical(copy);
        _dirty = true;
        // New widths change the layout, so the prepared result is dropped.
        Invalidate("Larghezze delle colonne applicate: prepara di nuovo l'anteprima.");
    }

    /// <summary>The project is captured (and so validated) before the file is touched; a failed
    /// capture leaves both the file and the unsaved state as they were.</summary>
    internal void SaveProjectTo(string path, bool overwrite)
    {
        byte[] bytes = BrailleWorkProjects.Serialize(CaptureProject());
        // With overwrite false an existing file is refused. SaveProject passes true because the
        // save dialog has already asked.
        if (!overwrite && File.Exists(path)) throw new IOException("Il file del progetto esiste già.");
        BrailleToolControls.Save(path, bytes);
        // The unsaved state is cleared only after the save call has returned.
        _dirty = false;
    }

    bool SaveProject()
    {
        try
        {
            // The suggested file name falls back to "Progetto Braille.tbraille" when the source
            // has no title.
            var dialog = new SaveFileDialog { Title = "Salva progetto Braille", Filter = "Progetto Braille|*.tbraille", DefaultExt = ".tbraille", AddExtension = true, OverwritePrompt = true, FileName = string.IsNullOrWhiteSpace(_source.Title) ? "Progetto Braille.tbraille" : _source.Title + ".tbraille" };
            // Cancelling the dialog returns false, so OnClosing keeps the window open.
            if (dialog.ShowDialog(this) != true) return false;
            SaveProjectTo(dialog.FileName, true);
            _status.Text = "Progetto salvato: sorgente, impostazioni e revisioni. I risultati si rigenerano alla riapertura.";
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = "Progetto non salvato: " + ex.Message; return false; }
    }

    async Task PrepareAsync()
    {
        // A click during a running preparation is ignored.
        if (_busy) return;
        BrailleLayoutOptions layout; BrailleStructureOptions structure; BraillePrintSelection selection;
        // All options are read and the page-range syntax is checked before any state changes. A
        // bad value only updates the status and keeps the previous result.
        try { layout = ReadLayout(); structure = ReadStructure(); selection = ReadSelection(); BraillePrintPlanBuilder.ValidateSelectionSyntax(selection); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = ex.Message; return; }
        // Disabling the prepare button also stops Enter from starting a second run through
        // IsDefault.
        _busy = true; _prepare.IsEnabled = false;
        // The old result is cleared before the run, so no action can use it while the new one is
        // computed.
        Invalidate("Preparazione in corso…");
        try
        {
            // Liblouis runs off the UI thread; the options were read above, so later edits cannot
            // change the job in progress.
            var (prepared, plan) = await Task.Run(() =>
            {
                PaginatedBraille pages = new BrailleStructuredDocumentService().PreparePaginated(_source, _configuration, layout, structure, _review, _contexts);
                // The print plan applies the page range, parity, order and copies to the paginated
                // pages.
                return (pages, BraillePrintPlanBuilder.Build(pages, selection));
            });
            // The window may have been closed while Liblouis ran; nothing is shown then.
            if (!IsLoaded) return;
            // The results are stored only after the window check, and only after both preparation
            // and plan building succeeded.
            _prepared = prepared; _plan = plan;
            var text = new StringBuilder(plan.Document.CoordinatePreview());
            // Each original-book page is appended with the Braille pages that carry it, after the
            // coordinate preview.
            foreach (BrailleOriginalPageLocation location in BrailleOriginalPages.Index(plan.Document))
                text.Append(Environment.NewLine).Append($"Riferimento: pagina originale {location.Original.Label} nelle pagine Braille {string.Join(", ", location.BraillePages)}.");
            _preview.Text = text.ToString();
            foreach (Button button in _results) button.IsEnabled = true;
            // The summary, plan warnings, translation warnings and preparation warnings are
            // joined, with exact duplicates removed by Distinct.
            _status.Text = string.Join(" ", new[] { $"Pagine preparate: {prepared.Pages.Count}. Pagine nel piano: {plan.Document.Pages.Count}. Liblouis {prepared.TranslationReport.LibraryVersion}." }
                .Concat(plan.Warnings).Concat(prepared.TranslationReport.Warnings).Concat(prepared.Warnings).Distinct())
                + " Rivedi testo e impaginazione prima della consegna.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = "Preparazione non riuscita: " + ex.Message; }
        finally { _busy = false; _prepare.IsEnabled = true; }
    }

    /// <summary>
    /// BRF bytes use a generic profile built from the prepared page options, not the saved device
    /// profile.
    /// </summary>
    BrfExport Brf(PaginatedBraille pages) => new BrailleExportService().ToBrf(pages, _configuration, BraillePrinterProfile.GenericBrf(pages.Options));

    void Export(string kind)
    {
        try
        {
            if (_plan is null || _prepared is null) throw new BraillePreparationException("Prepara prima l'anteprima.");
            // BRF and PEF come from the plan document, which holds only the selected pages. The
            // HTML proof is built from the full preparation with the plan's page range.
            PaginatedBraille document = _plan.Document;
            // Untitled documents use "Documento Braille" both in the PEF and as the suggested file
            // name.
            string title = string.IsNullOrWhiteSpace(_source.Title) ? "Documento Braille" : _source.Title;
            // Bytes are built before the file dialog, so a conversion error appears before a name is chosen.
            byte[] bytes = kind switch
            {
                "brf" => Brf(document).Bytes,
                "pef" => Encoding.UTF8.GetBytes(new BrailleExportService().ToPef(document, title, "urn:talbelix:" + BrailleContexts.SourceFingerprint(_source), "it")),
                "html" => Encoding.UTF8.GetBytes(BrailleProofHtml.Create(_prepared, _source, _plan.Selection.PageRange)),
                _ => throw new ArgumentException("Formato non riconosciuto.")
            };
            var dialog = new SaveFileDialog { Title = "Esporta " + kind.ToUpperInvariant(), FileName = title + "." + kind, Filter = $"File {kind.ToUpperInvariant()}|*.{kind}", DefaultExt = "." + kind, AddExtension = true, OverwritePrompt = true };
            if (dialog.ShowDialog(this) != true) return;
            BrailleToolControls.Save(dialog.FileName, bytes);
            _status.Text = "File esportato. Nessun lavoro inviato alla stampante.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = "Esportazione non riuscita: " + ex.Message; }
    }

    /// <summary>
    /// Returns the profile the user confirms, or null when the profile dialog is cancelled.
    /// </summary>
    EmbosserDeviceProfile? ReviewProfile(EmbosserDeviceProfile? previous, string? suggested, PaginatedBraille pages)
    {
        var layout = pages.Options;
        var dialog = new EmbosserProfileDialog(previous, layout.CellsPerLine, layout.LinesPerPage, layout.Duplex, suggested, pages) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.Profile : null;
    }

    void ConfigureDevice()
    {
        try
        {
            // The profile dialog takes cells, lines and duplex from the controls, so it works
            // before any preparation. A prepared plan is passed when one exists.
            var dialog = new EmbosserProfileDialog(_device, BrailleToolControls.Integer(_cells), BrailleToolControls.Integer(_lines), _duplex.IsChecked == true, null, _plan?.Document) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            _device = dialog.Profile; _dirty = true;
            _status.Text = "Profilo del dispositivo conservato nel progetto. Nessuna impostazione è stata trasmessa alla stampante.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = ex.Message; }
    }

    void PrepareDeviceJob()
    {
        try
        {
            if (_plan is null) throw new BraillePreparationException("Prepara prima l'anteprima.");
            PaginatedBraille document = _plan.Document;
            // The saved profile is reused only when EmbosserProfiles.Check accepts it for these
            // pages; otherwise the user reviews it first.
            EmbosserDeviceProfile? profile = _device is not null && EmbosserProfiles.Check(document, _device).CanSubmit ? _device : ReviewProfile(_device, null, document);
            if (profile is null) return;
            // A new or changed profile becomes the project's profile and marks it unsaved.
            if (profile != _device) { _device = profile; _dirty = true; }
            BrfExport export = Brf(document);
            new PreparedBrailleJobDialog(PreparedBraillePrintJob.Prepare(export, profile, document), export) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = "Lavoro non preparato: " + ex.Message; }
    }

    async void Print(object sender, RoutedEventArgs e)
    {
        // Ignored while another job or preparation runs, or before anything is prepared.
        if (_busy || _plan is null) return;
        _busy = true; var button = (Button)sender; button.IsEnabled = false;
        BrailleQueueDiagnostic? diagnostic = null;
        try
        {
            PaginatedBraille pages = _plan.Document;
            // BrailleRawWorkflow.Prepare gets three callbacks: one to choose a printer, one to
            // review the profile and one to supply a driver name. The printer callback also keeps
            // the queue diagnostic, which the driver-name callback and the failure report then
            // use.
            var selection = BrailleRawWorkflow.Prepare(pages, _device, () =>
            {
                var dialog = new RawBraillePrinterDialog { Owner = this };
                if (dialog.ShowDialog() != true) return null;
                diagnostic = dialog.SelectedDiagnostic;
                return dialog.SelectedPrinter;
            }, (previous, suggested) => ReviewProfile(previous, suggested, pages), _ => diagnostic?.DriverName);
            // A null selection means the user cancelled a dialog; the finally block still
            // re-enables the button.
            if (selection is null) return;
            if (selection.Profile != _device) { _device = selection.Profile; _dirty = true; }
            var job = PreparedBraillePrintJob.Prepare(Brf(pages), selection.Profile, pages);
            // The submission result text becomes the status. The prepared page numbers are passed
            // with the job.
            _status.Text = await BrailleRawWorkflow.Submit(this, job, selection.PrinterName, [.. pages.Pages.Select(page => page.Number)]);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // If the window has closed meanwhile, the failure is not shown.
            if (!IsLoaded) return;
            var issue = DescribeRawPrintFailure(exception);
            _status.Text = $"{issue.Summary}{Environment.NewLine}{issue.EvidenceNeeded}";
            // The problem report receives the exception, the current device profile and any queue
            // diagnostic gathered before the failure.
            new ProblemReportDialog(issue.Summary, exception, _device, null, true, diagnostic) { Owner = this }.ShowDialog();
        }
        finally { _busy = false; button.IsEnabled = _plan is not null; }
    }

    /// <summary>Separates a refused profile or job, which the user can fix in the settings, from a
    /// failure of Windows printing, whose code and system text are kept for the report.</summary>
    internal static (string Summary, string EvidenceNeeded) DescribeRawPrintFailure(Exception exception) => exception switch
    {
        Win32Exception windows => ("Windows non ha accettato il lavoro sulla coda di stampa.",
            $"Errore Windows {windows.NativeErrorCode}: {windows.Message} Testo di sistema: {new Win32Exception(windows.NativeErrorCode).Message}. Controlla coda, driver e collegamento del dispositivo; nessuna conferma di stampa è disponibile."),
        BraillePreparationException or ArgumentException or InvalidDataException => ("Profilo del dispositivo o lavoro Braille non compatibile.",
            exception.Message + " Correggi profilo, celle e righe prima di ripetere; nessun byte è stato inviato."),
        _ => ("Invio Braille non riuscito.", exception.Message + " Controlla la coda e il risultato sulla carta prima di ripetere.")
    };

    /// <summary>
    /// A null page opens the cell inspection without a chosen page; a number opens it at that
    /// Braille page.
    /// </summary>
    void Inspect(int? page)
    {
        if (_plan is null) return;
        try { new BrailleInspectionDialog(_plan.Document, _source, page) { Owner = this }.ShowDialog(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = ex.Message; }
    }

    void OriginalPagesIndex()
    {
        if (_plan is null) return;
        try
        {
            var dialog = new BrailleOriginalPagesIndexDialog(_plan.Document) { Owner = this };
            // Choosing a Braille page in the index opens the cell inspection at that page.
            if (dialog.ShowDialog() == true && dialog.SelectedBraillePage is int page) Inspect(page);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = ex.Message; }
    }

    void EditOriginalPages()
    {
        try
        {
            var dialog = new BrailleOriginalPagesDialog(_source, _review) { Owner = this };
            dialog.ShowDialog();
            if (!dialog.Accepted) return;
            // The original-page and abbreviation dialogs both edit the same review object, and
            // each accepted change drops the prepared result.
            _review = dialog.Review; _dirty = true;
            Invalidate("Riferimenti alle pagine originali aggiornati: prepara di nuovo l'anteprima.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = ex.Message; }
    }

    void EditAbbreviations()
    {
        try
        {
            var dialog = new BrailleEditorialReviewDialog(_source, _review) { Owner = this };
            dialog.ShowDialog();
            if (!dialog.Accepted) return;
            _review = dialog.Review; _dirty = true;
            Invalidate("Punti di abbreviazione aggiornati: prepara di nuovo l'anteprima.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = ex.Message; }
    }

    void EditContexts()
    {
        try
        {
            var dialog = new BrailleContextsDialog(_source, _contexts, null) { Owner = this };
            dialog.ShowDialog();
            if (!dialog.Accepted) return;
            // Accepted contexts replace the plan passed to preparation and saved in the project.
            _contexts = dialog.Plan; _dirty = true;
            Invalidate("Contesti Braille aggiornati: prepara di nuovo l'anteprima.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = ex.Message; }
    }

    void Handoff()
    {
        if (_plan is null) return;
        // The hand-off dialog receives BRF bytes built with the generic profile, along with the
        // plan pages.
        try { new EmbosserBrfHandoffDialog(Brf(_plan.Document), _plan.Document) { Owner = this }.ShowDialog(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = "Consegna non preparata: " + ex.Message; }
    }

    void EditTableWidths()
    {
        try
        {
            // The width available to columns is the cell count minus both margins. For example, 40
            // cells with margins 2 and 1 gives 37.
            var dialog = new BrailleTableWidthsDialog(_source, _widths ?? new Dictionary<string, IReadOnlyList<int>>(),
                BrailleToolControls.Integer(_cells) - BrailleToolControls.Integer(_left) - BrailleToolControls.Integer(_right)) { Owner = this };
            // An empty choice set is stored as null, so the project carries no width entry at all.
            if (dialog.ShowDialog() == true) ApplyTableWidths(dialog.Choices.Count == 0 ? null : dialog.Choices);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = ex.Message; }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The base handler runs first, so a cancel from another handler is respected before the
        // prompt appears.
        base.OnClosing(e);
        if (e.Cancel || !_dirty || SkipClosePromptForChecks) return;
        var answer = MessageBox.Show(this, "Il progetto Braille ha modifiche non salvate. Salvarle prima di chiudere?", "Preparazione Braille", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
        // Cancel, the default answer, keeps the window open. Yes keeps it open when the save fails
        // or its dialog is dismissed, and No closes without saving.
        if (answer == MessageBoxResult.Cancel || (answer == MessageBoxResult.Yes && !SaveProject())) e.Cancel = true;
    }
}
