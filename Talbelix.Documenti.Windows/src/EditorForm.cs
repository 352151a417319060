/*
 * Builds a modal editing dialog with one labelled text box per (key, label, text) tuple. The
 * caller shows it, checks whether the apply button set DialogResult to true, and then reads each
 * edited value back through the indexer by the same key. If two tuples share a key, both boxes are
 * shown, but only the later one can be read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows;

internal sealed class EditorForm : Window {
    private readonly Dictionary<string, TextBox> _fields = new();

    /// <summary>
    /// Each tuple's key is used for reading the box back, its label is shown above the box and
    /// given to assistive tools, and its text is the starting value.
    /// </summary>
    public EditorForm(string title, params (string Key, string Label, string Text)[] fields) {
        Title = title;
        Width = 650;
        // The height grows by 78 per field and is capped at 700. For example, 3 fields give 190 +
        // 234 = 424, while 7 fields would give 736 and are capped. Fields past the cap are reached
        // through the scroll viewer.
        Height = Math.Min(700, 190 + fields.Length * 78);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel panel = new() { Margin = new Thickness(16) };
        Content = panel;

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        Button ok = new() { Content = "_Applica", IsDefault = true, MinWidth = 100, Margin = new Thickness(4) };
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        ok.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(ok);
        buttons.Children.Add(new Button { Content = "_Annulla", IsCancel = true, MinWidth = 100, Margin = new Thickness(4) });

        StackPanel stack = new();
        ScrollViewer scroller = new() { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(scroller);
        foreach ((string key, string label, string text) in fields) {
            TextBox box = new() { Text = text, MaxLength = 50000, Margin = new Thickness(0, 0, 0, 10), MinHeight = 30 };
            _fields[key] = box;
            AutomationProperties.SetName(box, label);
            // Because the label targets its box, the label's access key moves focus into that box.
            stack.Children.Add(new Label { Content = label, Target = box });
            stack.Children.Add(box);
        }
        // Focus is deferred to Loaded because the window must be shown before a control in it can
        // take focus.
        Loaded += (_, _) => {
            if (_fields.Count > 0) {
                _fields.Values.First().Focus();
                _fields.Values.First().SelectAll();
            }
        };
    }

    /// <summary>
    /// Throws KeyNotFoundException for a key that was not passed to the constructor.
    /// </summary>
    public string this[string key] => _fields[key].Text;
}
