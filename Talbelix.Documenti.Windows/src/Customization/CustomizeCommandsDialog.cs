/*
 * A modal WPF window that edits a working copy of the command customization settings: which
 * commands sit on the toolbar and in what order, personal key gestures per command, and which menu
 * entries are hidden. The constructor seeds three in-memory collections from the given settings,
 * then builds the whole layout in code. The command selected in the filtered left list drives
 * UpdateSelection, which refreshes the right panel, while the action buttons edit the collections
 * directly. Only the Apply button turns the collections into a new CustomCommandSettings in Result
 * and closes with DialogResult true. Cancelling leaves Result null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows.Customization;

internal sealed class CustomizeCommandsDialog : Window
{
    /// <summary>
    /// Full command catalog; Filter always starts from it, so search never narrows the set
    /// permanently.
    /// </summary>
    private readonly IReadOnlyList<AppCommandEntry> _commands;
    private readonly ListBox _available = new();
    private readonly ListBox _pinned = new();
    private readonly ListBox _shortcutList = new();
    private readonly TextBox _search = new();
    private readonly TextBox _gesture = new();
    private readonly CheckBox _hidden = new() { Content = "_Nascondi questa voce nel menù; resta disponibile nella ricerca comandi", Margin = new Thickness(0,12,0,8) };
    private readonly TextBlock _selectedInfo = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Backing collection for _pinned; its order is the toolbar order written to Result.
    /// </summary>
    private readonly ObservableCollection<AppCommandEntry> _toolbar = [];
    /// <summary>
    /// AssignShortcut removes a command's existing row before adding one, so it keeps one gesture
    /// per command for the rows it writes.
    /// </summary>
    private readonly ObservableCollection<ShortcutRow> _shortcuts = [];
    /// <summary>
    /// Ordinal set, not checked against _commands, so hidden ids with no matching command still
    /// pass through to Result unchanged.
    /// </summary>
    private readonly HashSet<string> _hiddenIds;
    /// <summary>
    /// Caller-supplied test that returns true when a gesture is already taken by the application;
    /// AssignShortcut rejects such gestures.
    /// </summary>
    private readonly Func<System.Windows.Input.KeyGesture, bool> _gestureConflict;
    /// <summary>
    /// Raised while UpdateSelection sets IsChecked, so the resulting Checked/Unchecked events are
    /// not mistaken for a user toggle.
    /// </summary>
    private bool _updating;
    public CustomCommandSettings? Result { get; private set; }
    /// <summary>
    /// Null when nothing is selected or the search matches no command; every per-command action
    /// returns early in that case.
    /// </summary>
    private AppCommandEntry? Selected => _available.SelectedItem as AppCommandEntry;
    public CustomizeCommandsDialog(
        IReadOnlyList<AppCommandEntry> commands,
        CustomCommandSettings settings,
        Func<System.Windows.Input.KeyGesture, bool> gestureConflict)
    {
        _commands = commands;
        _gestureConflict = gestureConflict;
        _hiddenIds = new HashSet<string>(settings.HiddenMenus, StringComparer.Ordinal);
        foreach (var id in settings.Toolbar)
        {
            // Linear lookup by id; toolbar ids with no matching command are silently dropped.
            var command = commands.FirstOrDefault(c => c.Id == id);
            if (command is not null) _toolbar.Add(command);
        }
        foreach (var binding in settings.Shortcuts)
        {
            var command = commands.FirstOrDefault(c => c.Id == binding.CommandId);
            if (command is not null)
                _shortcuts.Add(new ShortcutRow(binding.CommandId, binding.Gesture, $"{command.Title} — {binding.Gesture}"));
        }
        Title = "Personalizza comandi e barra strumenti";
        Width = 1080; Height = 820; MinWidth = 760; MinHeight = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16) };
        var help = new TextBlock
        {
            Text = "Scegli un comando a sinistra. Puoi aggiungerlo alla barra, assegnare una combinazione libera fra quelle ammesse o nascondere la sua voce nel menù. Ctrl+Q, Guida e Personalizza restano raggiungibili. Le modifiche vengono salvate solo con Applica.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0,0,0,12),
        };
        DockPanel.SetDock(help, Dock.Top);
        root.Children.Add(help);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(buttons, Dock.Bottom);
        var reset = new Button { Content = "_Ripristina valori iniziali" };
        reset.Click += (_, _) => Reset();
        var ok = new Button { Content = "_Applica e salva" };
        ok.Click += (_, _) =>
        {
            // ToArray snapshots each collection, so edits made after Apply cannot change Result.
            Result = new CustomCommandSettings(1,
                _toolbar.Select(c => c.Id).ToArray(),
                _shortcuts.Select(s => new PersonalShortcut(s.CommandId, s.Gesture)).ToArray(),
                _hiddenIds.ToArray());
            // Setting DialogResult on a modal window closes it, and ShowDialog returns true.
            DialogResult = true;
        };
        buttons.Children.Add(reset);
        buttons.Children.Add(ok);
        // IsCancel makes Escape and this button close the window without assigning Result.
        buttons.Children.Add(new Button { Content = "A_nnulla", IsCancel = true });
        root.Children.Add(buttons);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new DockPanel { Margin = new Thickness(0,0,12,0) };
        var searchPanel = new StackPanel();
        DockPanel.SetDock(searchPanel, Dock.Top);
        searchPanel.Children.Add(new Label { Content = "_Cerca un comando da personalizzare:", Target = _search });
        _search.SetValue(AutomationProperties.NameProperty, "Cerca comando da personalizzare");
        searchPanel.Children.Add(_search);
        left.Children.Add(searchPanel);
        _available.DisplayMemberPath = nameof(AppCommandEntry.Title);
        _available.SetValue(AutomationProperties.NameProperty, "Comandi disponibili per la personalizzazione");
        _available.Margin = new Thickness(0,8,0,0);
        // Fires for user clicks and for Filter's programmatic selection alike, keeping the right
        // panel in step.
        _available.SelectionChanged += (_, _) => UpdateSelection();
        left.Children.Add(_available);
        grid.Children.Add(left);
        var right = new StackPanel { Margin = new Thickness(12,0,0,0) };
        Grid.SetColumn(right, 1);
        _selectedInfo.Margin = new Thickness(0,0,0,8);
        right.Children.Add(_selectedInfo);
        // Bound to the observable collection, so add, remove and move show up without rebinding.
        _pinned.ItemsSource = _toolbar;
        _pinned.DisplayMemberPath = nameof(AppCommandEntry.Title);
        _pinned.Height = 150;
        _pinned.SetValue(AutomationProperties.NameProperty, "Comandi della barra strumenti, nell’ordine di visualizzazione");
        right.Children.Add(new Label { Content = "_Barra strumenti, nell’ordine:", Target = _pinned });
        right.Children.Add(_pinned);
        var actions = new WrapPanel();
        AddButton(actions, "A_ggiungi comando", AddToolbar);
        AddButton(actions, "_Togli dalla barra", RemoveToolbar);
        AddButton(actions, "Sposta _su", () => MoveToolbar(-1));
        AddButton(actions, "Sposta gi_ù", () => MoveToolbar(1));
        right.Children.Add(actions);
        right.Children.Add(new Label { Content = "Scorciatoia del comando se_lezionato:", Target = _gesture });
        _gesture.SetValue(AutomationProperties.NameProperty, "Combinazione personale per il comando selezionato");
        _gesture.SetValue(AutomationProperties.HelpTextProperty, "Ctrl più Maiusc più F2 oppure F4 fino a F12. Le combinazioni preesistenti sono riservate.");
        right.Children.Add(_gesture);
        right.Children.Add(new TextBlock
        {
            Text = "Ammesse: Ctrl+Maiusc+F2 oppure Ctrl+Maiusc+F4…F12. Non sostituiscono i comandi originali. Eventuali combinazioni del lettore di schermo o di altre applicazioni vanno verificate sul computer.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0,4,0,4),
        });
        var gestureActions = new WrapPanel();
        AddButton(gestureActions, "_Assegna combinazione", AssignShortcut);
        AddButton(gestureActions, "_Elimina combinazione", RemoveShortcut);
        right.Children.Add(gestureActions);
        _shortcutList.ItemsSource = _shortcuts;
        _shortcutList.DisplayMemberPath = nameof(ShortcutRow.Display);
        _shortcutList.Height = 90;
        _shortcutList.SetValue(AutomationProperties.NameProperty, "Scorciatoie personali configurate");
        right.Children.Add(_shortcutList);
        // Both events call ToggleHidden, which reads the current IsChecked value itself.
        _hidden.Checked += (_, _) => ToggleHidden();
        _hidden.Unchecked += (_, _) => ToggleHidden();
        right.Children.Add(_hidden);
        var rightScroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(rightScroll, 1);
        grid.Children.Add(rightScroll);
        root.Children.Add(grid);
        Content = root;
        _search.TextChanged += (_, _) => Filter();
        // Fills the list once before the window shows, since TextChanged has not fired yet.
        Filter();
        Loaded += (_, _) => _search.Focus();
    }
    private static void AddButton(Panel panel, string label, Action action)
    {
        var button = new Button { Content = label };
        button.Click += (_, _) => action();
        panel.Children.Add(button);
    }
    private void Filter()
    {
        var query = _search.Text.Trim();
        var selectedId = Selected?.Id;
        // An empty query matches at index 0, so every command is listed. The options ignore case
        // and diacritics, so "gia" matches a title containing "Già".
        var visible = _commands.Where(c => System.Globalization.CultureInfo.CurrentCulture.CompareInfo.IndexOf(
            c.Title, query, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0).ToArray();
        _available.ItemsSource = visible;
        // Keeps the previous command if it is still visible, otherwise picks the first match, or
        // null. The explicit UpdateSelection call also covers the case where the selection did not
        // change and no event fires.
        _available.SelectedItem = visible.FirstOrDefault(c => c.Id == selectedId) ?? visible.FirstOrDefault();
        UpdateSelection();
    }
    private void UpdateSelection()
    {
        _updating = true;
        var command = Selected;
        _selectedInfo.Text = command is null
            ? "Seleziona un comando a sinistra."
            : "Comando selezionato: " + command.Title;
        // Shows the command's current personal gesture, or an empty box if it has none.
        _gesture.Text = command is null ? "" : _shortcuts.FirstOrDefault(s => s.CommandId == command.Id)?.Gesture ?? "";
        _gesture.IsEnabled = command is not null;
        _hidden.IsChecked = command is not null && _hiddenIds.Contains(command.Id);
        // Protected entries cannot be hidden, so the checkbox is disabled for them.
        _hidden.IsEnabled = command is not null && !command.ProtectedMenu;
        _hidden.ToolTip = command?.ProtectedMenu == true ? "Questa voce rimane sempre accessibile." : null;
        _updating = false;
    }
    private void AddToolbar()
    {
        if (Selected is not { } command) return;
        // Already pinned: the existing entry is selected instead of being added a second time.
        if (_toolbar.Any(c => c.Id == command.Id)) { _pinned.SelectedItem = _toolbar.First(c => c.Id == command.Id); _pinned.Focus(); return; }
        // Capacity check against the shared rule constant.
        if (_toolbar.Count >= CustomCommandRules.MaximumToolbarItems) { Error("La barra ammette al massimo 24 comandi personali."); return; }
        _toolbar.Add(command);
        _pinned.SelectedItem = command;
        _pinned.ScrollIntoView(command);
        _pinned.Focus();
    }
    private void RemoveToolbar()
    {
        var index = _pinned.SelectedIndex;
        if (index < 0) return;
        _toolbar.RemoveAt(index);
        // Keeps the cursor at the same position. Removing index 2 of 3 items leaves 2 and selects
        // index 1; removing the only item gives -1, which clears the selection.
        _pinned.SelectedIndex = Math.Min(index, _toolbar.Count - 1);
        _pinned.Focus();
    }
    private void MoveToolbar(int direction)
    {
        var index = _pinned.SelectedIndex;
        var target = index + direction;
        // No selection, or a move past either end, does nothing. For example, index 0 with
        // direction -1 gives target -1.
        if (index < 0 || target < 0 || target >= _toolbar.Count) return;
        _toolbar.Move(index, target);
        _pinned.SelectedIndex = target;
        _pinned.ScrollIntoView(_toolbar[target]);
        _pinned.Focus();
    }
    private void AssignShortcut()
    {
        if (Selected is not { } command) return;
        // TryGesture parses the typed text and returns a KeyGesture plus its normalized text, or a
        // problem message on failure.
        if (!CustomCommandRules.TryGesture(_gesture.Text, out var gesture, out var normalized, out var problem))
        { Error(problem!); _gesture.Focus(); return; }
        if (_gestureConflict(gesture!)) { Error("La combinazione è già usata dall’applicazione e resta riservata."); _gesture.Focus(); return; }
        // Compares normalized text, so the same gesture on another command is refused, while
        // re-entering a command's own gesture passes.
        if (_shortcuts.FirstOrDefault(s => s.Gesture == normalized && s.CommandId != command.Id) is { } used) { Error("La combinazione è già assegnata a: " + used.Display); return; }
        var existing = _shortcuts.FirstOrDefault(s => s.CommandId == command.Id);
        // Replacing the row keeps a single gesture per command; the new row goes to the end of the
        // list.
        if (existing is not null) _shortcuts.Remove(existing);
        _shortcuts.Add(new ShortcutRow(command.Id, normalized!, command.Title + " — " + normalized));
        // Echoes the normalized form back, so the box shows exactly what was stored.
        _gesture.Text = normalized!;
    }
    private void RemoveShortcut()
    {
        if (Selected is not { } command) return;
        var existing = _shortcuts.FirstOrDefault(s => s.CommandId == command.Id);
        if (existing is not null) _shortcuts.Remove(existing);
        _gesture.Clear();
    }
    private void ToggleHidden()
    {
        // Ignores programmatic changes, a missing selection and protected entries.
        if (_updating || Selected is not { } command || command.ProtectedMenu) return;
        if (_hidden.IsChecked == true) _hiddenIds.Add(command.Id); else _hiddenIds.Remove(command.Id);
    }
    private void Reset()
    {
        // Clears the working copy only; nothing is saved unless Apply is pressed afterwards.
        _toolbar.Clear();
        _shortcuts.Clear();
        _hiddenIds.Clear();
        // Re-syncs the gesture box and checkbox with the now-empty collections.
        UpdateSelection();
    }
    /// <summary>
    /// The warning box is owned by this dialog, so it stays in front of it.
    /// </summary>
    private void Error(string message) =>
        System.Windows.MessageBox.Show(this, message, "Personalizzazione comandi", MessageBoxButton.OK, MessageBoxImage.Warning);
    /// <summary>
    /// Display is fixed when the row is created.
    /// </summary>
    private sealed record ShortcutRow(string CommandId, string Gesture, string Display);
}
