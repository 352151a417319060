/*
 * Builds a window that lists the original-page markers of a paginated Braille document and lets
 * the user pick one of the Braille pages mapped to a marker. Text typed in the search box goes to
 * Refresh. Refresh filters the fixed entry array into the list and selects the first match. That
 * selection change refills the page combo and enables the go button only when a page is selected.
 * The chosen page is exposed through SelectedBraillePage after the window closes. A second button
 * saves the whole index as UTF-8 text.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

/// <summary>Indice resumible dai marcatori originali alle pagine dell'anteprima Braille.</summary>
[SupportedOSPlatform("windows")]
internal sealed class BrailleOriginalPagesIndexDialog : Window {
    /// <summary>
    /// The full index is built once in the constructor; Refresh only ever shows filtered copies of
    /// it.
    /// </summary>
    private readonly Entry[] _entries;
    private readonly ListBox _list;
    private readonly ComboBox _pages;
    private readonly TextBox _find;
    private readonly Button _go;

    public BrailleOriginalPagesIndexDialog(PaginatedBraille document) {
        Title = "Indice delle pagine originali";
        Width = 800; Height = 550; MinWidth = 550; MinHeight = 350;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(14) };
        Content = root;
        var hint = new TextBlock {
            Text = "Scegli una pagina del testo originale, quindi la pagina Braille dell'anteprima da raggiungere. I numeri Braille restano distinti dalle posizioni nel piano di stampa e dalle copie.",
            TextWrapping = TextWrapping.Wrap,
        };
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);
        var controls = new StackPanel();
        DockPanel.SetDock(controls, Dock.Bottom);
        root.Children.Add(controls);
        _find = new TextBox { TabIndex = 0, MaxLength = 20 };
        var findPanel = new StackPanel();
        DockPanel.SetDock(findPanel, Dock.Top);
        root.Children.Add(findPanel);
        findPanel.Children.Add(new Label { Content = "_Cerca la pagina originale:", Target = _find });
        findPanel.Children.Add(_find);
        AutomationProperties.SetName(_find, "Cerca il numero della pagina originale nell'indice");
        _pages = new ComboBox { MinWidth = 100, TabIndex = 2 };
        controls.Children.Add(new Label { Content = "Pagina _Braille da raggiungere:", Target = _pages });
        controls.Children.Add(_pages);
        AutomationProperties.SetName(_pages, "Pagine Braille corrispondenti al riferimento originale");
        var buttons = new WrapPanel();
        controls.Children.Add(buttons);
        // SelectedBraillePage is set only here, and only when the combo holds an int, so any other
        // way of closing leaves it null.
        _go = BrailleToolControls.Button(buttons, "_Vai alla pagina Braille", (_, _) => {
            if (_pages.SelectedItem is int page) {
                SelectedBraillePage = page;
                Close();
            }
        });
        _go.TabIndex = 3;
        BrailleToolControls.Button(buttons, "Salva indice testuale…", (_, _) => {
            var dialog = new Microsoft.Win32.SaveFileDialog {
                Title = "Salva l'indice dei riferimenti originali",
                FileName = "Indice-pagine-originali.txt",
                Filter = "Testo UTF-8|*.txt",
                DefaultExt = ".txt",
                AddExtension = true,
                OverwritePrompt = true,
            };
            // ShowDialog returns a nullable bool, so a cancelled dialog (false) and a null result
            // both stop here.
            if (dialog.ShowDialog(this) != true) {
                return;
            }
            try {
                // The text saved is the full index from BrailleOriginalPages, not the filtered
                // list. Any failure except out-of-memory is shown in a message box and the window
                // stays open.
                BrailleToolControls.Save(dialog.FileName, System.Text.Encoding.UTF8.GetBytes(BrailleOriginalPages.DescribeIndex(document)));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) {
                System.Windows.MessageBox.Show(this, ex.Message, "Indice non salvato");
            }
        }).TabIndex = 4;
        BrailleToolControls.Button(buttons, "_Chiudi", (_, _) => Close()).TabIndex = 5;
        _list = new ListBox { DisplayMemberPath = nameof(Entry.Description), TabIndex = 1 };
        root.Children.Add(_list);
        AutomationProperties.SetName(_list, "Riferimenti alle pagine originali e pagine Braille corrispondenti");
        // When the selection is cleared, ItemsSource becomes null. The combo then has zero items,
        // its index goes to -1 and the go button is disabled.
        _list.SelectionChanged += (_, _) => {
            _pages.ItemsSource = (_list.SelectedItem as Entry)?.Location.BraillePages;
            _pages.SelectedIndex = _pages.Items.Count == 0 ? -1 : 0;
            _go.IsEnabled = _pages.SelectedItem is int;
        };
        // The entries are built before the TextChanged handler is attached and before the first
        // Refresh, because Refresh reads _entries.
        _entries = BrailleOriginalPages.Index(document).Select(p => new Entry(p)).ToArray();
        _find.TextChanged += (_, _) => Refresh();
        // The initial query is empty, and Contains with an empty string is true, so every entry is
        // listed at first.
        Refresh();
        if (_entries.Length == 0) {
            hint.Text = "Non sono stati indicati riferimenti alle pagine originali. Chiudi questo indice e usa Riferimenti pagine originali nella preparazione.";
        }
        Loaded += (_, _) => _find.Focus();
    }

    /// <summary>
    /// This is null unless the user confirmed a Braille page with the go button.
    /// </summary>
    public int? SelectedBraillePage { get; private set; }

    private void Refresh() {
        var query = _find.Text.Trim();
        // The match is an ordinal, case-insensitive substring test on the label. For example, a
        // query of "1" matches labels "1", "10" and "21".
        _list.ItemsSource = _entries.Where(p => p.Location.Original.Label.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
        _list.SelectedIndex = _list.Items.Count == 0 ? -1 : 0;
        // This is recomputed here so the button is also disabled when the filter leaves the list
        // empty.
        _go.IsEnabled = _pages.SelectedItem is int;
    }

    /// <summary>
    /// Description is shown through the list's DisplayMemberPath. Its text is formatted with the
    /// current culture and ends with the count of mapped Braille pages.
    /// </summary>
    private sealed record Entry(BrailleOriginalPageLocation Location) {
        public string Description => string.Format(CultureInfo.CurrentCulture,
            "Pagina originale {0}, dal paragrafo {1}. {2} pagine Braille.",
            Location.Original.Label, Location.Original.Paragraph, Location.BraillePages.Count);
    }
}
