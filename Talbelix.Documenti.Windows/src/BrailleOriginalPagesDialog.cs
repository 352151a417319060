/*
 * A modal window for marking which paragraphs of a document begin a page of the original printed
 * book, each with an Arabic or Roman page label, and for building a BrailleEditorialReview from
 * those marks. Labels are kept in a dictionary keyed by 1-based paragraph number, so filtering the
 * list never drops them. ShowSelected syncs the full-text view, label box and buttons with the
 * list selection. Abbreviation points from the incoming or loaded review are carried along
 * unchanged and merged with the labels by Draft. The caller reads Accepted and Review after
 * closing; only a successful Apply sets them.
 */
using System.IO;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows;

internal sealed class BrailleOriginalPagesDialog : Window
{
    /// <summary>
    /// False unless the window closed through Applica riferimenti with a draft that passed the
    /// service's checks.
    /// </summary>
    public bool Accepted { get; private set; }
    public BrailleEditorialReview? Review { get; private set; }
    private readonly DocumentContent _source;
    private readonly Entry[] _paragraphs;
    /// <summary>
    /// Paragraph number (1-based, matching Entry.Number) to page label; at most one label per
    /// paragraph.
    /// </summary>
    private readonly Dictionary<int, string> _pages;
    /// <summary>
    /// Not editable here; replaced only by Import and passed back through Draft so saving or
    /// applying keeps these marks.
    /// </summary>
    private IReadOnlyList<BrailleAbbreviationPoint> _abbreviations;
    private readonly ListBox _list = new() { DisplayMemberPath = nameof(Entry.Description), TabIndex = 1 };
    private readonly TextBox _filter = new() { TabIndex = 0 };
    private readonly TextBox _label = new() { MinWidth = 130, TabIndex = 3 };
    private readonly TextBox _text = new()
    { IsReadOnly = true, IsReadOnlyCaretVisible = true, AcceptsReturn = true,
      TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      TabIndex = 2 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _set; private readonly Button _remove;
    /// <summary>
    /// Number is 1-based, so the matching source paragraph is Paragraphs[Number - 1].
    /// </summary>
    private sealed record Entry(int Number, string Text)
    {
        public string Description => $"Paragrafo {Number}. {Text}";
    }
    public BrailleOriginalPagesDialog(DocumentContent source, BrailleEditorialReview? current = null)
    {
        _source = source; BrailleEditorialReviewService.TextFingerprint(source);
        // Validate runs only when an existing review is given, before any of its pages or
        // abbreviations are copied into the dialog state.
        if (current is not null) BrailleEditorialReviewService.Validate(source, current);
        _abbreviations = current?.AbbreviationPoints.ToArray() ?? [];
        _pages = current?.OriginalPages?.ToDictionary(p => p.Paragraph, p => p.Label) ?? [];
        // List text is cut to the first 100 characters plus an ellipsis, with line breaks turned
        // into spaces; the full text is shown separately in _text.
        _paragraphs = source.Paragraphs.Select((p, i) => new Entry(i + 1,
            (p.Text.Length > 100 ? p.Text[..100].Replace('\n', ' ').Replace('\r', ' ') + "…" : p.Text.Replace('\n', ' ').Replace('\r', ' '))))
            .ToArray();
        Title = "Riferimenti alle pagine del testo originale"; Width = 960; Height = 700; MinWidth = 650;
        MinHeight = 500; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel panel = new() { Margin = new Thickness(14) }; Content = panel;
        StackPanel header = new(); DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Scegli il paragrafo che inizia una pagina del libro originale e assegna il suo numero arabo o romano. La traduzione aggiunge una riga testuale Pagina originale prima del paragrafo; il riferimento resta associato al testo seguente. I cambi interni a un paragrafo richiedono prima di dividerlo esplicitamente. Il testo originale resta intatto. Il JSON conserva anche le eventuali marcature di abbreviazione.", TextWrapping = TextWrapping.Wrap });
        header.Children.Add(new Label { Content = "_Filtra i paragrafi per testo:", Target = _filter });
        header.Children.Add(_filter);
        StackPanel footer = new(); DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
        WrapPanel editor = new(); footer.Children.Add(editor);
        editor.Children.Add(new Label { Content = "Pagina _originale da questo paragrafo:", Target = _label });
        editor.Children.Add(_label);
        _set = BrailleToolControls.Button(editor, "_Imposta riferimento", (_, _) => Set());
        _set.TabIndex = 4;
        _remove = BrailleToolControls.Button(editor, "_Rimuovi riferimento", (_, _) => Remove()); _remove.TabIndex = 5;
        footer.Children.Add(_status); AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        BrailleToolControls.AnnounceTextChanges(_status);
        WrapPanel actions = new(); footer.Children.Add(actions);
        BrailleToolControls.Button(actions, "Carica revisione…", (_, _) => Import()).TabIndex = 6;
        BrailleToolControls.Button(actions, "Salva revisione…", (_, _) => Export()).TabIndex = 7;
        BrailleToolControls.Button(actions, "_Applica riferimenti", (_, _) =>
        {
            // If Draft throws BraillePreparationException, the message goes to the status line and
            // the window stays open with Accepted still false.
            try { Review = Draft(); Accepted = true; Close(); }
            catch (BraillePreparationException e) { _status.Text = e.Message; }
        }).TabIndex = 8;
        BrailleToolControls.Button(actions, "_Annulla", (_, _) => Close()).TabIndex = 9;
        // Two default rows share the height equally: the paragraph list on top, the selected
        // paragraph's full text below.
        Grid center = new(); center.RowDefinitions.Add(new()); center.RowDefinitions.Add(new());
        panel.Children.Add(center); center.Children.Add(_list);
        Grid.SetRow(_text, 1); center.Children.Add(_text);
        AutomationProperties.SetName(_list, "Paragrafi prima dei quali può iniziare una pagina originale");
        AutomationProperties.SetName(_filter, "Filtra i paragrafi del testo originale");
        AutomationProperties.SetName(_text, "Testo completo del paragrafo scelto, senza modifiche");
        AutomationProperties.SetName(_label, "Numero della pagina originale, arabo o romano");
        _filter.TextChanged += (_, _) => Filter(); _list.SelectionChanged += (_, _) => ShowSelected();
        // The initial Filter call fills the list and selects the first paragraph before the window
        // is shown.
        Filter(); Loaded += (_, _) => _list.Focus();
    }
    /// <summary>
    /// Builds the review from the current state; the service decides whether the labels and
    /// abbreviation points fit the source, and may throw.
    /// </summary>
    private BrailleEditorialReview Draft() => BrailleEditorialReviewService.Create(
        _source, _abbreviations,
        _pages.Select(p => new BrailleOriginalPageStart(p.Key, p.Value)));
    private void Filter()
    {
        // Remembers the selected paragraph so a new filter can keep it selected when it still
        // matches.
        int? selected = (_list.SelectedItem as Entry)?.Number;
        string query = _filter.Text.Trim();
        // Matching runs on the full paragraph text, not the truncated description, so words past
        // the 100th character are found too.
        var rows = _paragraphs.Where(p => query.Length == 0 ||
            _source.Paragraphs[p.Number - 1].Text.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
        _list.ItemsSource = rows;
        // If the old selection is filtered out, FindIndex gives -1 and Math.Max moves to the first
        // row: with rows 3, 7, 9 and paragraph 5 selected, paragraph 3 becomes selected.
        _list.SelectedIndex = rows.Length == 0 ? -1 :
            Math.Max(0, Array.FindIndex(rows, p => p.Number == selected));
        ShowSelected();
    }
    private void ShowSelected()
    {
        if (_list.SelectedItem is Entry p)
        {
            _text.Text = _source.Paragraphs[p.Number - 1].Text;
            // Shows the existing label, or an empty box, for the chosen paragraph.
            _label.Text = _pages.GetValueOrDefault(p.Number, "");
            _set.IsEnabled = true; _remove.IsEnabled = _pages.ContainsKey(p.Number);
        }
        else
        {
            _text.Text = "Nessun paragrafo corrisponde al filtro. I riferimenti esistenti restano conservati.";
            _label.Clear(); _set.IsEnabled = false; _remove.IsEnabled = false;
        }
        // Refreshed on every selection change, which also overwrites any earlier error or save
        // message.
        _status.Text = $"{_pages.Count} riferimenti alle pagine originali. {_abbreviations.Count} punti di abbreviazione conservati. Le modifiche si applicano alla preparazione solo con Applica riferimenti.";
    }
    private void Set()
    {
        if (_list.SelectedItem is not Entry p) return;
        string label = _label.Text.Trim();
        // An invalid label leaves the dictionary unchanged.
        if (!BrailleOriginalPages.IsValidLabel(label))
        {
            _status.Text = "Inserire un numero arabo da 1 a un milione o romano da I a MMMCMXCIX. Il riferimento precedente resta intatto.";
            return;
        }
        // The limit blocks only new paragraphs; relabelling an already marked paragraph is allowed
        // when the limit is reached.
        if (!_pages.ContainsKey(p.Number) && _pages.Count == BrailleOriginalPages.MaximumReferences)
        {
            _status.Text = "Limite di diecimila riferimenti raggiunto.";
            return;
        }
        // Adds or replaces the label, then ShowSelected refreshes the Remove button and the count.
        _pages[p.Number] = label; ShowSelected();
    }
    private void Remove()
    {
        if (_list.SelectedItem is not Entry p) return;
        // Removing a paragraph with no label does nothing apart from refreshing the view.
        _pages.Remove(p.Number); ShowSelected();
    }
    private void Import()
    {
        var d = new Microsoft.Win32.OpenFileDialog { Title = "Carica una revisione per lo stesso testo", Filter = "Revisione Braille JSON|*.json", Multiselect = false };
        if (d.ShowDialog(this) != true) return;
        try
        {
            using var stream = File.OpenRead(d.FileName);
            // Read checks the file against this same source; if it throws, the current labels and
            // abbreviations stay as they were.
            BrailleEditorialReview review = BrailleEditorialReviewService.Read(_source, stream);
            _pages.Clear();
            // A review with no page list clears every label here.
            foreach (var p in review.OriginalPages ?? []) _pages.Add(p.Paragraph, p.Label);
            _abbreviations = review.AbbreviationPoints.ToArray(); ShowSelected();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _status.Text = "Revisione non caricata: " + e.Message;
        }
    }
    private void Export()
    {
        var d = new Microsoft.Win32.SaveFileDialog { Title = "Salva riferimenti e marcature editoriali", FileName = "Libro.revisione.json", Filter = "Revisione Braille JSON|*.json", DefaultExt = ".json", AddExtension = true, OverwritePrompt = true };
        if (d.ShowDialog(this) != true) return;
        try
        {
            // Saving does not set Review or Accepted; the draft reaches the caller only through
            // Applica riferimenti.
            BrailleToolControls.Save(d.FileName, BrailleEditorialReviewService.Serialize(_source, Draft()));
            _status.Text = "Revisione salvata. Per usarla ora scegliere Applica riferimenti.";
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _status.Text = "Revisione non salvata: " + e.Message;
        }
    }
}
