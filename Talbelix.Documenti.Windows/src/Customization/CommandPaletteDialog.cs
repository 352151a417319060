/*
 * Lets the user search a supplied list of commands by title and pick one, reporting its Id through
 * SelectedCommandId together with a true dialog result. The constructor builds the whole layout in
 * code and sends the execute button, a double-click, and Enter in either the query box or the list
 * to Choose. Each text change reruns Filter, which rebuilds the list, selects the first match and
 * updates the count line and the button state. Choose does nothing unless an entry is selected, so
 * confirming with no match leaves the dialog open.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Talbelix.Documenti.Windows.Customization;

internal sealed class CommandPaletteDialog : Window
{
    private readonly IReadOnlyList<AppCommandEntry> _commands;
    private readonly TextBox _query;
    private readonly ListBox _results;
    private readonly TextBlock _count;
    private readonly Button _execute;

    public string? SelectedCommandId { get; private set; }

    public CommandPaletteDialog(IReadOnlyList<AppCommandEntry> commands)
    {
        _commands = commands;
        Title = "Cerca un comando";
        Width = 760;
        Height = 580;
        MinWidth = 500;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(16) };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        _query = new TextBox { MinHeight = 34 };
        AutomationProperties.SetName(_query, "Cerca fra i comandi disponibili");
        AutomationProperties.SetHelpText(_query,
            "Scrivi parte del nome. Freccia giù raggiunge i risultati, Invio esegue il risultato selezionato, Escape annulla.");
        top.Children.Add(new Label { Content = "_Cerca un comando:", Target = _query });
        top.Children.Add(_query);
        _count = new TextBlock { Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap };
        // A polite live region lets assistive technology read each new count after typing without
        // cutting off current speech.
        AutomationProperties.SetLiveSetting(_count, AutomationLiveSetting.Polite);
        BrailleToolControls.AnnounceTextChanges(_count);
        top.Children.Add(_count);
        root.Children.Add(top);

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(buttons, Dock.Bottom);
        _execute = new Button { Content = "_Esegui comando", IsDefault = true };
        _execute.Click += (_, _) => Choose();
        buttons.Children.Add(_execute);
        buttons.Children.Add(new Button { Content = "_Annulla", IsCancel = true });
        root.Children.Add(buttons);

        _results = new ListBox { DisplayMemberPath = nameof(AppCommandEntry.Title) };
        AutomationProperties.SetName(_results, "Risultati della ricerca comandi");
        _results.SelectionChanged += (_, _) => _execute.IsEnabled = _results.SelectedItem is AppCommandEntry;
        _results.MouseDoubleClick += (_, _) => Choose();
        _results.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Choose();
                e.Handled = true;
            }
        };
        _query.TextChanged += (_, _) => Filter();
        _query.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Down && _results.Items.Count > 0)
            {
                _results.Focus();
                // Math.Max turns an empty selection (-1) into the first row but keeps any row that
                // is already highlighted.
                _results.SelectedIndex = Math.Max(0, _results.SelectedIndex);
                e.Handled = true;
            }

            // Enter in the search box runs the highlighted match, so the user can type and confirm
            // without leaving the field.
            if (e.Key == Key.Enter)
            {
                Choose();
                e.Handled = true;
            }
        };
        // Added last, so the DockPanel's default last-child fill gives the list the space left
        // between the search area and the buttons.
        root.Children.Add(_results);
        Content = root;

        // An empty query splits into no words, and All over no words is true, so the dialog opens
        // listing every command.
        Filter();
        Loaded += (_, _) => _query.Focus();
    }

    private void Filter()
    {
        // Every word must appear somewhere in the title, in any order, ignoring case and accents:
        // "doc apri" matches "Apri documento".
        var words = _query.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var matches = _commands
            .Where(c => words.All(w => CultureInfo.CurrentCulture.CompareInfo
                .IndexOf(c.Title, w, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0))
            .ToArray();
        _results.ItemsSource = matches;
        _results.SelectedIndex = matches.Length == 0 ? -1 : 0;
        _count.Text = matches.Length == 0
            ? "Nessun comando corrispondente."
            : $"{matches.Length} comandi. Seleziona con le frecce e premi Invio.";
        _execute.IsEnabled = matches.Length > 0;
    }

    private void Choose()
    {
        if (_results.SelectedItem is AppCommandEntry entry)
        {
            SelectedCommandId = entry.Id;
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
