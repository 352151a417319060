/*
 * Shows a block of text read-only in a resizable modal window. When accept is true, it adds a
 * default button that closes the window with DialogResult true and labels the other button as
 * cancel. Otherwise only a close button is offered. Either cancel-style button closes the window
 * with Escape.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows;

internal sealed class EditorReview : Window {
    public EditorReview(string title, string text, bool accept = false) {
        Title = title;
        Width = 800;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel panel = new() { Margin = new Thickness(16) };
        Content = panel;
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        // Without this button the window can only be dismissed, so ShowDialog never returns true.
        if (accept) {
            Button ok = new() { Content = "_Crea copia del risultato", IsDefault = true, Margin = new Thickness(4), Padding = new Thickness(12, 6, 12, 6) };
            ok.Click += (_, _) => DialogResult = true;
            buttons.Children.Add(ok);
        }
        buttons.Children.Add(new Button { Content = accept ? "_Annulla" : "_Chiudi", IsCancel = true, Margin = new Thickness(4), Padding = new Thickness(12, 6, 12, 6) });
        TextBox box = new() {
            Text = text, IsReadOnly = true, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        AutomationProperties.SetName(box, "Risultato e dettagli");
        // Added last, the box fills the space the docked button row leaves.
        panel.Children.Add(box);
        // Focusing the read-only box lets keyboard and screen-reader users move through the text
        // right away.
        Loaded += (_, _) => box.Focus();
    }
}
