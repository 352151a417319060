/*
 * Shows a WPF dialog that edits a structured index configuration: a title, whole-word and case
 * options, and a list of entries that can be nested under parents, search for text and point to
 * other entries. The constructor builds every control in code. Each button handler runs through
 * Try, so an exception becomes a message box and the dialog stays open. Entries are kept in
 * _entries, and edits and loads pass through DocumentStructuredIndex.ValidateSettings before they
 * replace that list. Refresh then rebuilds the visible rows, and the caller reads the result
 * through CaptureSettings after DialogResult is true.
 */
using System.IO;
using Talbelix.Documenti.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows;

internal sealed class StructuredIndexDialog : Window
{
    private readonly TextBox _title;
    private readonly CheckBox _whole, _case;
    private readonly ListBox _list;
    /// <summary>
    /// Working copy of the entries. Set and Edit replace it with validated entries, and only Remove
    /// changes it in place.
    /// </summary>
    private List<DocumentIndexEntryDefinition> _entries = [];

    /// <summary>
    /// When canSearch is false, the primary button is disabled and the cancel button reads
    /// "Chiudi". The embedded flag only changes the help text, and initial, when given, is
    /// validated and loaded by Set.
    /// </summary>
    public StructuredIndexDialog(
        DocumentStructuredIndexSettings? initial = null,
        bool canSearch = true,
        bool embedded = false
    )
    {
        _title = new TextBox
        {
            Text = "Indice analitico strutturato",
            MaxLength = 256,
            MinHeight = 30,
        };
        _whole = new CheckBox { Content = "Solo _parole intere", IsChecked = true };
        _case = new CheckBox { Content = "Distingui _maiuscole e minuscole", IsChecked = false };
        _list = new ListBox { MinHeight = 170 };

        Title = canSearch
            ? "Indice analitico strutturato"
            : "Configurazione dell'indice generato";
        Width = 850;
        Height = 680;
        MinWidth = 600;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var save = new Button
        {
            Content = "_Cerca e prepara anteprima",
            IsDefault = true,
            IsEnabled = canSearch,
            MinWidth = 180,
            Margin = new Thickness(4),
            Padding = new Thickness(10, 6, 10, 6),
        };
        // CaptureSettings validates before DialogResult is set, so an invalid configuration throws
        // inside Try, shows its message and leaves the dialog open.
        save.Click += (_, _) =>
            Try(() =>
            {
                CaptureSettings();
                DialogResult = true;
            });
        actions.Children.Add(save);
        actions.Children.Add(
            new Button
            {
                Content = canSearch ? "_Annulla" : "_Chiudi",
                IsCancel = true,
                Margin = new Thickness(4),
                MinWidth = 100,
            }
        );
        var panel = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(new Label { Content = "_Titolo dell'indice", Target = _title });
        panel.Children.Add(_title);
        AutomationProperties.SetName(_title, "Titolo dell'indice strutturato");
        panel.Children.Add(_whole);
        panel.Children.Add(_case);
        AutomationProperties.SetName(_whole, "Parole intere nell'indice strutturato");
        AutomationProperties.SetName(_case, "Distingui maiuscole nell'indice strutturato");
        panel.Children.Add(new Label { Content = "_Voci, gruppi e rimandi", Target = _list });
        panel.Children.Add(_list);
        AutomationProperties.SetName(_list, "Voci dell'indice analitico strutturato");
        var edit = new WrapPanel();
        panel.Children.Add(edit);
        Button("_Aggiungi voce…", () => Edit(false));
        Button("_Modifica voce…", () => Edit(true));
        Button("_Rimuovi voce", Remove);
        Button("_Carica configurazione…", Load);
        Button("_Salva configurazione…", Save);
        panel.Children.Add(
            new TextBlock
            {
                Text = embedded
                    ? "Indice nel documento completo con gruppi, sottovoci fino a nove livelli e rimandi vedi e vedi anche. Le pagine si calcolano dopo l’inserimento, escludendo sommario e indice. Il risultato si apre in copia completa e va aggiornato esplicitamente."
                    : canSearch
                        ? "Termini, gruppi e sottovoci possono essere organizzati fino a nove livelli. I rimandi vedi e vedi anche sono testuali. Il risultato si apre in una copia separata con le pagine della sorgente corrente."
                        : "Questo documento è già un indice generato. Salva la configurazione, apri la sorgente aggiornata e caricala nel comando Indice analitico strutturato per ricalcolare le pagine.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
            }
        );
        // Set must run after the controls exist because it writes into them and calls Refresh.
        if (initial != null)
            Set(initial);
        Loaded += (_, _) => _list.Focus();
        // Local helper that puts each edit button into the WrapPanel and routes its click through
        // Try.
        void Button(string text, Action action)
        {
            var b = new Button
            {
                Content = text,
                Margin = new Thickness(3),
                Padding = new Thickness(10, 6, 10, 6),
            };
            b.Click += (_, _) => Try(action);
            edit.Children.Add(b);
        }
    }

    /// <summary>
    /// Shows the exception text in a message box owned by this window. The filter lets
    /// OutOfMemoryException propagate instead of being shown.
    /// </summary>
    private void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            MessageBox.Show(this, error.Message, "Controlla l'indice strutturato");
        }
    }

    /// <summary>
    /// Follows ParentId links upward from id, collecting labels, then reverses them so the root
    /// comes first. For example, entry3 "Verbi" with parent entry1 "Grammatica" gives "Grammatica,
    /// Verbi". The seen set stops the walk on a cycle, and an unknown id yields an empty string.
    /// Duplicate Ids would make ToDictionary throw.
    /// </summary>
    private string Path(string id)
    {
        var byId = _entries.ToDictionary(e => e.Id, StringComparer.Ordinal);
        var parts = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (byId.TryGetValue(id, out var e) && seen.Add(id))
        {
            parts.Add(e.Label);
            if (e.ParentId == null)
                break;
            id = e.ParentId;
        }
        parts.Reverse();
        return string.Join(", ", parts);
    }

    private void Refresh(string? selected = null)
    {
        // Each row describes its entry. With no search text and no reference it is a group
        // ("Grammatica. Gruppo"), and with only a reference it reads "Vedi" plus the target path.
        // With search text it reads "Cerca «…»", followed by "vedi anche" when a reference is also
        // set.
        _list.ItemsSource = _entries
            .Select(e => new Row(
                e.Id,
                Path(e.Id)
                    + (
                        e.SearchText == null
                            ? e.ReferenceId == null
                                ? ". Gruppo"
                                : ". Vedi " + Path(e.ReferenceId)
                            : ". Cerca «" + e.SearchText + "»" + (e.ReferenceId == null ? "" : ", vedi anche " + Path(e.ReferenceId))
                    )
            ))
            .ToArray();
        // Reselects the row with the given id, falls back to the first row, and leaves nothing
        // selected when the list is empty.
        _list.SelectedItem =
            _list.Items.OfType<Row>().FirstOrDefault(r => r.Id == selected)
            ?? _list.Items.OfType<Row>().FirstOrDefault();
    }

    private void Set(DocumentStructuredIndexSettings settings)
    {
        settings = DocumentStructuredIndex.ValidateSettings(settings);
        _entries = [.. settings.Entries];
        _title.Text = settings.Options.Title;
        _whole.IsChecked = settings.Options.WholeWords;
        // The settings store IgnoreCase, which is the inverse of the case checkbox.
        // CaptureSettings and Edit apply the same inversion.
        _case.IsChecked = !settings.Options.IgnoreCase;
        Refresh();
    }

    /// <summary>
    /// Builds version 1 settings from the current controls and entries, and validates them so that
    /// invalid input throws instead of being returned.
    /// </summary>
    public DocumentStructuredIndexSettings CaptureSettings() =>
        DocumentStructuredIndex.ValidateSettings(
            new(
                1,
                new(_title.Text, _whole.IsChecked == true, _case.IsChecked != true),
                _entries.ToArray()
            )
        );

    private void Edit(bool existing)
    {
        var row = existing ? _list.SelectedItem as Row : null;
        // Without a selection, old stays null and the next check throws the "select an entry
        // first" message.
        var old = row == null ? null : _entries.Single(e => e.Id == row.Id);
        if (existing && old == null)
            throw new ArgumentException("Seleziona prima una voce.");
        if (!existing && _entries.Count >= DocumentStructuredIndex.MaximumEntries)
            throw new ArgumentException("La configurazione contiene già cento voci.");
        // A new entry gets the first unused id among entry1 to entry101. For example, with entry1
        // and entry3 present it gets entry2. With fewer than 101 entries, at least one candidate
        // is always free.
        var id = old?.Id ?? Enumerable.Range(1, 101).Select(i => $"entry{i}").First(candidate => _entries.All(e => e.Id != candidate));
        // The entry dialog receives a validator that checks the candidate in place of the entry
        // with this id. It uses the placeholder title "Indice", so the check does not depend on
        // the title typed in this dialog.
        var dialog = new StructuredIndexEntryDialog(
            _entries,
            old ?? new(id, "", "", null, null),
            candidate =>
                DocumentStructuredIndex.ValidateSettings(
                    new(
                        1,
                        new("Indice", _whole.IsChecked == true, _case.IsChecked != true),
                        [
                            .. _entries.Where(e => e.Id != id),
                            candidate,
                        ]
                    )
                )
        )
        { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        var final = dialog.Capture();
        // The edited entry is removed and appended, so it moves to the end of the list.
        var values = _entries
            .Where(e => e.Id != id)
            .Append(final)
            .ToArray();
        // Validation uses the real title. If it throws, _entries is left unchanged and Try shows
        // the error.
        var validated = DocumentStructuredIndex.ValidateSettings(
            new(1, new(_title.Text, _whole.IsChecked == true, _case.IsChecked != true), values)
        );
        _entries = [.. validated.Entries];
        Refresh(id);
        _list.Focus();
    }

    private void Remove()
    {
        if (_list.SelectedItem is not Row row)
            throw new ArgumentException("Seleziona prima una voce.");
        // Refuses to remove an entry that another entry uses as its parent or reference, so no
        // ParentId or ReferenceId is left pointing at a missing entry.
        if (_entries.Any(e => e.ParentId == row.Id || e.ReferenceId == row.Id))
            throw new ArgumentException(
                "Questa voce ha sottovoci o rimandi. Modifica prima il loro genitore o la loro destinazione, poi rimuovi la voce."
            );
        _entries.RemoveAll(e => e.Id == row.Id);
        Refresh();
        _list.Focus();
    }

    private void Load()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Carica configurazione dell'indice",
            Filter = "Configurazione indice (*.taindex)|*.taindex|JSON (*.json)|*.json",
        };
        if (dialog.ShowDialog(this) != true)
            return;
        // Asks for confirmation only when there are entries that loading would discard.
        if (
            _entries.Count > 0
            && MessageBox.Show(
                this,
                "La configurazione caricata sostituisce le voci presenti nel dialogo. Salva prima quella corrente se vuoi conservarla. Continuare?",
                "Carica configurazione",
                MessageBoxButton.YesNo
            ) != MessageBoxResult.Yes
        )
            return;
        // Set validates the loaded settings. If reading or validation throws, the current entries
        // stay as they were, and the stream is disposed when the method ends.
        using var stream = File.OpenRead(dialog.FileName);
        Set(DocumentStructuredIndex.LoadSettings(stream));
    }

    private void Save()
    {
        // Captures and exports before the file dialog opens, so an invalid configuration fails
        // before the user picks a file.
        var bytes = DocumentStructuredIndex.ExportSettings(CaptureSettings());
        var dialog = new SaveFileDialog
        {
            Title = "Salva configurazione dell'indice",
            FileName = "indice-strutturato.taindex",
            Filter = "Configurazione indice (*.taindex)|*.taindex",
            DefaultExt = ".taindex",
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) == true)
            BrailleToolControls.Save(dialog.FileName, bytes);
    }

    /// <summary>
    /// ListBox item that pairs an entry id with its display text. ToString supplies the text the
    /// list shows.
    /// </summary>
    private sealed record Row(string Id, string Text)
    {
        public override string ToString() => Text;
    }
}
