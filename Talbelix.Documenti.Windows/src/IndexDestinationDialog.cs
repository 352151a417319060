/*
 * Shows a modal list of text labels and reports the position of the one the user confirms. At
 * least one label is required, and the first label starts out selected. A prompt is docked at the
 * top, the buttons at the bottom, and the list fills the space in between. The confirm button
 * closes the window with a true result only while an item is selected. After ShowDialog returns
 * true, the caller reads SelectedIndex.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows;

internal sealed class IndexDestinationDialog : Window
{
    private readonly ListBox _list;

    internal int SelectedIndex => _list.SelectedIndex;

    internal IndexDestinationDialog(string title, IReadOnlyList<string> labels,
        string actionText = "_Vai alla sorgente")
    {
        // An empty list would leave nothing to preselect or confirm, so construction fails at
        // once.
        if (labels.Count == 0)
            throw new ArgumentException("Nessuna destinazione disponibile.");
        Title = title;
        Width = 800; Height = 520; MinWidth = 420; MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var prompt = new TextBlock
        {
            Text = "Scegli con le frecce. Invio conferma la scelta. Esc annulla.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };
        DockPanel.SetDock(prompt, Dock.Top);
        root.Children.Add(prompt);

        _list = new ListBox
        {
            ItemsSource = labels,
            SelectedIndex = 0,
        };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var select = new Button
        {
            Content = actionText,
            IsDefault = true,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(4),
        };
        // The underscore only marks the access key, so "_Vai alla sorgente" is announced as "Vai
        // alla sorgente".
        AutomationProperties.SetName(select, actionText.Replace("_", ""));
        // With no selection, the click does nothing and the window stays open.
        select.Click += (_, _) => { if (_list.SelectedIndex >= 0) DialogResult = true; };
        actions.Children.Add(select);
        actions.Children.Add(new Button
        {
            Content = "_Annulla",
            IsCancel = true,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(4),
        });

        AutomationProperties.SetName(_list, title);
        AutomationProperties.SetAutomationId(_list, "IndexSourceDestinations");
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
        // The list is added last because a DockPanel's last child fills whatever space the docked
        // prompt and buttons leave.
        root.Children.Add(_list);
        // The list takes focus on load so the arrow keys and Enter work at once.
        Loaded += (_, _) => _list.Focus();
    }
}
