/*
 * Shows the document's headings in a modal list and reports the chosen one; after the dialog
 * returns true, the caller reads SelectedHeading, which stays -1 if the user closes without
 * choosing.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows;

/// <summary>Document structure: list of the headings; Vai al titolo chooses the one to move the cursor to.</summary>
internal sealed class StructureDialog : Window
{
    private readonly ListBox _list;
    public int SelectedHeading { get; private set; } = -1;

    internal StructureDialog(string[] headings)
    {
        Title = "Struttura del documento";
        Width = 700;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel panel = new() { Margin = new Thickness(15) };
        Content = panel;
        WrapPanel buttons = new();
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        Button go = buttons.Button("_Vai al titolo", (_, _) => Go());
        go.IsDefault = true;
        // With no headings there is nothing to go to, so the default button is disabled and Enter
        // does nothing.
        go.IsEnabled = headings.Length > 0;
        buttons.Button("_Chiudi", (_, _) => Close()).IsCancel = true;
        _list = new ListBox { ItemsSource = headings, SelectedIndex = headings.Length == 0 ? -1 : 0 };
        AutomationProperties.SetName(_list, headings.Length == 0 ? "Il documento non contiene titoli." : "Titoli del documento. Invio porta al titolo scelto.");
        _list.MouseDoubleClick += (_, _) => Go();
        panel.Children.Add(_list);
        Loaded += (_, _) => _list.Focus();
    }

    private void Go()
    {
        // Double-click still calls this with an empty list or no selection, so it returns without
        // closing.
        if (_list.SelectedIndex < 0) return;
        SelectedHeading = _list.SelectedIndex;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
