/*
 * Edits a list of tab stops and writes them onto the paragraphs inside a selection. The dialog
 * keeps an immutable draft that is replaced on every add, update, remove or clear. Refresh redraws
 * the list from the draft, so list positions match draft positions. After a true result, the
 * caller takes Stops and passes them to Apply together with the flow document and a start and end
 * pointer. Apply reads the document into a model, notes which paragraphs overlap the range, and
 * gives those paragraphs, including ones inside table cells, the same tab stops. The result is
 * validated before it is returned.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

internal static class WpfParagraphTabStopEditing
{
    internal static DocumentContent Apply(System.Windows.Documents.FlowDocument flow,
        DocumentContent basis, System.Windows.Documents.TextPointer start,
        System.Windows.Documents.TextPointer end, IReadOnlyList<ParagraphTabStop> stops)
    {
        DocumentTabStops.Validate(stops);
        var owned = stops.ToArray();
        // Reference equality matches only the exact paragraph instances reported during the read,
        // even if another paragraph holds equal values.
        var selected = new HashSet<Paragraph>(ReferenceEqualityComparer.Instance);
        var boundary = WpfRichAdapter.Read(flow, basis, basis.Title, basis.Author, (element, p) =>
        {
            // A paragraph counts when its content range touches the selection. The test is
            // inclusive at both ends, so a caret sitting at a paragraph edge still selects that
            // paragraph.
            if (element.ContentEnd.CompareTo(start) >= 0 && element.ContentStart.CompareTo(end) <= 0)
                selected.Add(p);
        });
        if (selected.Count == 0) throw new InvalidDataException("Selezionare almeno un paragrafo.");
        // An empty stop list sets both TabStops and DetailedTabStops to null, which clears them.
        // Otherwise the positions-only array is kept in step with the detailed array.
        var edited = boundary with
        {
            Paragraphs = boundary.Paragraphs.Select(p => selected.Contains(p)
                ? p with { Formatting = (p.Formatting ?? new ParagraphFormatting()) with
                    {
                        TabStops = owned.Length == 0 ? null : owned.Select(s => s.Position).ToArray(),
                        DetailedTabStops = owned.Length == 0 ? null : owned.ToArray(),
                    } }
                : p).ToArray(),
        };
        // Table paragraphs get the same replacement as top-level ones. When the document has no
        // tables, Tables stays null.
        edited = edited with { Tables = boundary.Tables?.Select(t => t with
            {
                Rows = t.Rows.Select(row => row with
                {
                    Cells = row.Cells.Select(c => c with
                    {
                        Paragraphs = c.Paragraphs.Select(p => selected.Contains(p)
                            ? p with { Formatting = (p.Formatting ?? new()) with
                                {
                                    TabStops = owned.Length == 0 ? null : owned.Select(s => s.Position).ToArray(),
                                    DetailedTabStops = owned.Length == 0 ? null : owned.ToArray(),
                                } }
                            : p).ToArray(),
                    }).ToArray(),
                }).ToArray(),
            }).ToArray() };
        DocumentModel.Validate(edited);
        return edited;
    }

    /// <summary>
    /// A negative index appends the value and an index inside the list replaces that entry. An
    /// index past the end means the selection no longer exists, so it throws. The result is then
    /// sorted by position and validated. For example, source [72, 144] with index -1 and value 36
    /// gives [36, 72, 144].
    /// </summary>
    internal static IReadOnlyList<ParagraphTabStop> Put(IReadOnlyList<ParagraphTabStop> source,
        int index, ParagraphTabStop value)
    {
        var owned = source.ToList();
        if (index >= 0 && index < owned.Count) owned[index] = value;
        else if (index < 0) owned.Add(value);
        else throw new InvalidDataException("Tabulazione selezionata non più disponibile.");
        owned = owned.OrderBy(s => s.Position).ToList();
        DocumentTabStops.Validate(owned);
        return owned.ToArray();
    }
}

internal sealed class ParagraphTabStopsDialog : Window
{
    private readonly ListBox list;
    private readonly TextBox position;
    private readonly ComboBox alignment;
    private readonly ComboBox leader;
    /// <summary>
    /// The draft is never changed in place; each edit assigns a new array.
    /// </summary>
    private IReadOnlyList<ParagraphTabStop> draft;

    internal IReadOnlyList<ParagraphTabStop> Stops => draft.ToArray();

    internal ParagraphTabStopsDialog(IReadOnlyList<ParagraphTabStop> initial)
    {
        list = new ListBox { MinHeight = 140 };
        position = new TextBox { Text = "36", MinWidth = 130 };
        alignment = new ComboBox { ItemsSource = new[] { "Sinistra", "Centro", "Destra", "Decimale" }, SelectedIndex = 0, MinWidth = 160 };
        leader = new ComboBox { ItemsSource = new[] { "Nessuno", "Punti", "Trattini", "Sottolineatura" }, SelectedIndex = 0, MinWidth = 160 };
        // Invalid initial stops throw before any of the window is built.
        DocumentTabStops.Validate(initial);
        draft = initial.ToArray();

        Title = "Tabulazioni dei paragrafi selezionati";
        Width = 640;
        Height = 620;
        MinWidth = 500;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var header = new TextBlock
        {
            Text = "Le tabulazioni del primo paragrafo saranno applicate ai paragrafi selezionati. " +
                   "Usare Aggiungi o Aggiorna scelta per inserire i valori nella lista. " +
                   "Le posizioni sono conservate nel documento e nell'esportazione; la resa sullo schermo può differire.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var form = new StackPanel();
        DockPanel.SetDock(form, Dock.Bottom);
        root.Children.Add(form);
        AddLabeled("Posizione della tabulazione in punti, da zero a diecimila", position);
        AddLabeled("Allineamento della tabulazione", alignment);
        AddLabeled("Riempimento della tabulazione", leader);
        var commands = new WrapPanel { Margin = new Thickness(0, 12, 0, 12) };
        form.Children.Add(commands);
        AddButton(commands, "_Aggiungi", () => Put(-1));
        // Update and remove do nothing while no list entry is selected.
        AddButton(commands, "_Aggiorna scelta", () => { if (list.SelectedIndex >= 0) Put(list.SelectedIndex); });
        AddButton(commands, "_Rimuovi scelta", () => { if (list.SelectedIndex >= 0) { draft = draft.Where((_, i) => i != list.SelectedIndex).ToArray(); Refresh(); } });
        AddButton(commands, "S_vuota", () => { draft = Array.Empty<ParagraphTabStop>(); Refresh(); });
        var actions = new WrapPanel();
        form.Children.Add(actions);
        // The draft is checked once more just before the dialog closes with a true result.
        AddButton(actions, "_Applica", () => { DocumentTabStops.Validate(draft); DialogResult = true; }, accept: true);
        AddButton(actions, "Annulla", () => DialogResult = false, cancel: true);

        AutomationProperties.SetName(list, "Tabulazioni impostate, ordinate per posizione");
        root.Children.Add(list);
        list.SelectionChanged += (_, _) =>
        {
            // The bounds check skips selection changes that report -1 or an index outside the
            // draft, which can occur after Refresh replaces the items.
            if (list.SelectedIndex < 0 || list.SelectedIndex >= draft.Count) return;
            var s = draft[list.SelectedIndex];
            // G17 writes the position with full precision, so reading it back yields the same
            // value. The combo indices come straight from the enum values, so each combo's item
            // order must match its enum's numeric order.
            position.Text = s.Position.ToString("G17", CultureInfo.CurrentCulture);
            alignment.SelectedIndex = (int)s.Alignment;
            leader.SelectedIndex = (int)s.Leader;
        };
        Refresh();
        Loaded += (_, _) => list.Focus();

        void AddLabeled(string name, Control control)
        {
            // Label.Target lets the label's access key move focus to the control, and the
            // control's automation name uses the same text.
            var label = new Label { Content = name, Target = control };
            AutomationProperties.SetName(control, name);
            form.Children.Add(label);
            form.Children.Add(control);
        }
    }

    internal static void AddButton(Panel panel, string text, Action action,
        bool accept = false, bool cancel = false)
    {
        var button = new Button { Content = text, MinWidth = 110, Margin = new Thickness(0, 0, 8, 0),
            IsDefault = accept, IsCancel = cancel };
        button.Click += (_, _) => action();
        panel.Children.Add(button);
    }

    private void Refresh()
    {
        // The Italian word arrays are indexed by the enum values, so they follow the same order as
        // the combo boxes.
        list.ItemsSource = draft.Select(s => string.Create(CultureInfo.CurrentCulture,
            $"{s.Position:G} punti, {new[] { "sinistra", "centro", "destra", "decimale" }[(int)s.Alignment]}, " +
            $"{new[] { "nessun riempimento", "punti", "trattini", "sottolineatura" }[(int)s.Leader]}")).ToArray();
    }

    private void Put(int index)
    {
        try
        {
            // The text is parsed with the current culture first, then with the invariant culture.
            // Under an Italian culture, "36,5" parses directly, while "36.5" fails there and
            // succeeds on the fallback; both give 36.5.
            if (!double.TryParse(position.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) &&
                !double.TryParse(position.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new InvalidDataException("Scrivere una posizione numerica in punti.");
            var stop = new ParagraphTabStop(value, (TabStopAlignment)alignment.SelectedIndex, (TabStopLeader)leader.SelectedIndex);
            draft = WpfParagraphTabStopEditing.Put(draft, index, stop);
            Refresh();
            // Sorting can move the edited stop, so it is found again by value equality and
            // reselected.
            list.SelectedIndex = draft.ToList().IndexOf(stop);
            list.Focus();
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
        {
            // A failed edit leaves the draft unchanged, because the draft is assigned only after
            // parsing and validation succeed. Focus returns to the position box so the value can
            // be corrected.
            MessageBox.Show(this, ex.Message, "Tabulazione non valida", MessageBoxButton.OK, MessageBoxImage.Information);
            position.Focus();
        }
    }
}
