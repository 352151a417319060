/*
 * A modal window lists items and offers one button per action plus a close button; an action click
 * with an item selected records that action's index and label, then closes with a true dialog
 * result for the caller to read alongside SelectedIndex.
 */
using System.Windows;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows;

internal sealed class StructureManagerDialog : Window
{
    private readonly ListBox _list;
    public int SelectedIndex => _list.SelectedIndex;
    public int ActionIndex { get; private set; }
    public string ActionLabel { get; private set; } = "";

    internal StructureManagerDialog(string title, string[] items, params string[] actions)
    {
        Title = title;
        Width = 850;
        Height = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel panel = new() { Margin = new Thickness(15) };
        Content = panel;
        WrapPanel buttons = new();
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        for (int actionIndex = 0; actionIndex < actions.Length; actionIndex++)
        {
            // Copies the loop counter so each click handler keeps its own index rather than
            // sharing the one loop variable.
            int chosen = actionIndex;
            Button button = new() { Content = actions[actionIndex], Margin = new Thickness(4), Padding = new Thickness(8) };
            button.Click += (_, _) =>
            {
                // With nothing selected, an action click does nothing and the dialog stays open.
                if (SelectedIndex < 0) return;
                ActionIndex = chosen;
                // Underscores mark WPF access keys, so removing them gives the plain label, e.g.
                // "_Rinomina" becomes "Rinomina".
                ActionLabel = actions[chosen].Replace("_", "");
                DialogResult = true;
            };
            buttons.Children.Add(button);
        }
        // IsCancel lets Escape close the dialog too; ActionIndex then keeps its default 0, so only
        // the dialog result shows whether an action was chosen.
        Button close = new() { Content = "_Chiudi", IsCancel = true, Margin = new Thickness(4), Padding = new Thickness(8) };
        buttons.Children.Add(close);
        // Preselects the first item so actions work at once; an empty list starts at -1, so every
        // action button does nothing.
        _list = new ListBox { ItemsSource = items, SelectedIndex = items.Length == 0 ? -1 : 0, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        System.Windows.Automation.AutomationProperties.SetName(_list, $"{title}. Selezionare un elemento e scegliere un'azione. Ogni modifica apre una nuova copia.");
        panel.Children.Add(_list);
        // Focus is set once the window has loaded, so keyboard input goes straight to the list.
        Loaded += (_, _) => _list.Focus();
    }
}
