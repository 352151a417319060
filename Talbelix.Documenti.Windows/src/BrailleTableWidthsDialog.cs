/*
 * Edits the Braille column widths of each table in a document, keyed by table Id. Each table
 * either uses automatic widths or a typed list of cell counts. The constructor checks the page
 * width and the existing widths, then seeds a text draft and an automatic flag for every table.
 * Selecting a table loads its draft into the editor, and user edits are written back by
 * StoreDraft, with _loading blocking those writes while SelectTable fills the controls. Accept
 * parses every non-automatic draft, validates the whole set against the page width and publishes
 * it in Choices; on error the dialog stays open and shows the message.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

internal sealed class BrailleTableWidthsDialog : Window
{
    /// <summary>
    /// Combo item for one table. Number is its 1-based position and Columns is the logical column
    /// count from DocumentTableLayout. For example, table index 1 with three columns and caption
    /// "Prezzi" displays "Tabella 2, 3 colonne: Prezzi".
    /// </summary>
    private sealed record Choice(DocumentTable Table, int Number, int Columns)
    {
        public override string ToString() =>
            $"Tabella {Number}, {Columns} colonne" +
            (string.IsNullOrWhiteSpace(Table.Caption) ? "" : $": {Table.Caption}");
    }

    private readonly DocumentContent _source;
    private readonly int _available;
    private readonly ComboBox _table = new() { MinWidth = 300 };
    private readonly CheckBox _automatic = new() { Content = "Larghezze _automatiche" };
    private readonly TextBox _widths = new() { MinWidth = 300 };
    private readonly TextBlock _description = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Unparsed width text for each table Id, kept across table switches so drafts survive until
    /// Accept.
    /// </summary>
    private readonly Dictionary<string, string> _drafts = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of tables set to automatic widths. Accept skips them, so Choices gets no entry for them.
    /// </summary>
    private readonly HashSet<string> _auto = new(StringComparer.Ordinal);
    /// <summary>
    /// Id of the table whose draft is shown in the editor; while it is null, StoreDraft does
    /// nothing.
    /// </summary>
    private string? _current;
    /// <summary>
    /// True while SelectTable writes into the controls, so loading a table's draft is not recorded
    /// as a user edit.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Read by the caller after a successful Accept; until then it stays empty.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<int>> Choices { get; private set; } =
        new Dictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal);

    public BrailleTableWidthsDialog(
        DocumentContent source,
        IReadOnlyDictionary<string, IReadOnlyList<int>> current,
        int available)
    {
        _source = source;
        _available = available;
        // Rejects a page width outside 1..200 and a document with null or empty Tables before any
        // control is built.
        if (available < 1 || available > 200 || source.Tables is not { Count: > 0 })
            throw new BraillePreparationException(
                "Scegliere una pagina valida e un documento con tabelle prima delle larghezze.");
        // The lookup below uses ?. and == true, so a null canonical result leaves every table
        // automatic.
        IReadOnlyDictionary<string, IReadOnlyList<int>>? canonicalCurrent =
            BrailleTableWidths.Canonical(current);
        BrailleTableWidths.ValidateForSource(source, canonicalCurrent);
        var choices = source.Tables.Select((table, index) => new Choice(
            table, index + 1, DocumentTableLayout.Analyze(table).ColumnCount)).ToArray();
        foreach (Choice choice in choices)
        {
            // A table with stored widths starts as an invariant-culture draft with values
            // separated by spaces, so [6, 8, 10] becomes "6 8 10". Every other table starts
            // automatic with an empty draft.
            if (canonicalCurrent?.TryGetValue(choice.Table.Id, out IReadOnlyList<int>? widths) == true)
            {
                _drafts[choice.Table.Id] = string.Join(
                    " ", widths!.Select(value => value.ToString(CultureInfo.InvariantCulture)));
            }
            else
            {
                _auto.Add(choice.Table.Id);
                _drafts[choice.Table.Id] = "";
            }
        }
        Title = "Larghezze delle colonne Braille";
        Width = 650;
        Height = 420;
        MinWidth = 480;
        MinHeight = 340;
        var root = new StackPanel { Margin = new Thickness(14) };
        Content = root;
        root.Children.Add(new TextBlock
        {
            Text =
                "Ogni tabella può usare il calcolo automatico o misure personali in celle Braille. " +
                "Le bozze restano disponibili cambiando tabella; Annulla conserva le impostazioni precedenti. " +
                "Le parole native saranno verificate quando prepari l’anteprima.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        root.Children.Add(new Label { Content = "_Tabella:", Target = _table });
        root.Children.Add(_table);
        root.Children.Add(_description);
        root.Children.Add(_automatic);
        root.Children.Add(new Label
        {
            Content = "_Larghezze, una per colonna logica:",
            Target = _widths
        });
        root.Children.Add(_widths);
        root.Children.Add(new TextBlock
        {
            Text =
                "Esempio: 6 8 10. Spazi, virgole e punti e virgola separano le misure. " +
                "Sono ammesse 1..200 celle per colonna; le due celle fra colonne devono entrare nella pagina. " +
                "Anche una cella unita usa una misura per ciascuna colonna logica.",
            TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(_status);
        AutomationProperties.SetName(_table, "Tabella per cui scegliere le larghezze Braille");
        AutomationProperties.SetAutomationId(_table, "BrailleWidthTable");
        AutomationProperties.SetName(_widths, "Larghezze in celle, una misura per ciascuna colonna logica");
        AutomationProperties.SetAutomationId(_widths, "BrailleWidthValues");
        AutomationProperties.SetName(_automatic, "Usa larghezze automatiche per la tabella scelta");
        AutomationProperties.SetAutomationId(_automatic, "BrailleWidthAutomatic");
        // An assertive live region makes screen readers announce validation errors as soon as they
        // are shown.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Assertive);
        BrailleToolControls.AnnounceTextChanges(_status);
        var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        root.Children.Add(row);
        Button add = BrailleToolControls.Button(
            row, "_Applica", (_, _) => Accept());
        add.IsDefault = true;
        AutomationProperties.SetAutomationId(add, "ApplyBrailleTableWidths");
        // IsCancel lets Escape close the dialog with false, leaving Choices untouched.
        BrailleToolControls.Button(
            row, "A_nnulla", (_, _) => DialogResult = false).IsCancel = true;
        _table.ItemsSource = choices;
        _table.SelectionChanged += (_, _) => SelectTable();
        _automatic.Click += (_, _) =>
        {
            if (_loading) return;
            // Disabling the box while automatic is checked keeps its text, which is still stored
            // as the draft for a later switch back.
            _widths.IsEnabled = !_automatic.IsChecked.GetValueOrDefault();
            StoreDraft();
        };
        _widths.TextChanged += (_, _) =>
        {
            if (!_loading) StoreDraft();
        };
        // Set after the handlers are attached, so the first table is loaded through SelectTable.
        _table.SelectedIndex = 0;
    }

    private void StoreDraft()
    {
        if (_current == null || _loading) return;
        _drafts[_current] = _widths.Text;
        if (_automatic.IsChecked.GetValueOrDefault()) _auto.Add(_current);
        else _auto.Remove(_current);
    }

    private void SelectTable()
    {
        // Saves the outgoing table's edits under the old _current before _current moves; at this
        // point the controls still hold that table's values.
        StoreDraft();
        if (_table.SelectedItem is not Choice choice) return;
        _loading = true;
        try
        {
            _current = choice.Table.Id;
            _automatic.IsChecked = _auto.Contains(_current);
            // The indexer cannot miss, because the constructor seeded a draft for every table Id.
            _widths.Text = _drafts[_current];
            _widths.IsEnabled = !_automatic.IsChecked.GetValueOrDefault();
            _description.Text =
                choice.Columns + " colonne logiche, " +
                _available + " celle utili nella pagina. Le celle unite mantengono tutte le colonne coperte.";
            _status.Text = "";
        }
        finally { _loading = false; }
    }

    private void Accept()
    {
        StoreDraft();
        try
        {
            var parsed = new Dictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal);
            // Parse receives the column count, so a list with the wrong number of widths is
            // rejected per table.
            foreach (Choice choice in _table.Items.Cast<Choice>())
            {
                if (_auto.Contains(choice.Table.Id)) continue;
                try
                {
                    parsed.Add(
                        choice.Table.Id,
                        BrailleTableWidths.Parse(_drafts[choice.Table.Id], choice.Columns));
                }
                catch (BraillePreparationException)
                {
                    // Selecting the failing table loads its draft for correction; SelectTable
                    // first stores the draft being shown. The rethrow reaches the outer catch,
                    // which sets the status after SelectTable has cleared it.
                    _table.SelectedItem = choice;
                    throw;
                }
            }
            // Runs only after every draft has parsed, and checks the whole set against the page
            // width given to the dialog.
            BrailleTableWidths.ValidateForSource(_source, parsed, _available);
            Choices = BrailleTableWidths.Canonical(parsed);
            DialogResult = true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On any error except OutOfMemoryException, Choices and DialogResult stay unchanged.
            // Focus returns to the widths box, which shows the failing table when Parse threw.
            _status.Text = "Larghezze non applicate: " + ex.Message;
            _widths.Focus();
        }
    }
}
