using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows;

/// <summary>Controls shared by the Braille and tactile dialogs: buttons, labelled fields,
/// reading of numbers and atomic writing of files.</summary>
internal static class BrailleToolControls
{
    internal static Button Button(this Panel parent, string label, RoutedEventHandler click)
    {
        var button = new Button { Content = label, Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4) };
        button.Click += click;
        parent.Children.Add(button);
        return button;
    }

    /// <summary>The label text is also the field's accessible name, so screen readers and checks
    /// find the field by what the user sees.</summary>
    internal static TextBox Field(this Panel parent, string label, string value)
    {
        var box = new TextBox { Text = value, MinWidth = 80, Margin = new Thickness(4, 0, 4, 4) };
        AutomationProperties.SetName(box, label);
        var group = new StackPanel { Margin = new Thickness(4) };
        group.Children.Add(new Label { Content = label, Target = box });
        group.Children.Add(box);
        parent.Children.Add(group);
        return box;
    }

    /// <summary>Common frame of the tool dialogs: Italian language, centred on the owner, with the
    /// action buttons and a status line that screen readers announce docked at the bottom.</summary>
    internal static DockPanel Frame(Window window, string title, double width, double height, TextBlock status, out WrapPanel actions)
    {
        window.Title = title;
        window.Width = width; window.Height = height; window.MinWidth = Math.Min(width, 520); window.MinHeight = Math.Min(height, 400);
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.Language = System.Windows.Markup.XmlLanguage.GetLanguage("it-IT");
        var root = new DockPanel { Margin = new Thickness(12) };
        window.Content = root;
        actions = new WrapPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        AnnounceTextChanges(status);
        return root;
    }

    /// <summary>A live setting alone raises no event in WPF: the element raises LiveRegionChanged whenever
    /// its text changes (a TextBlock only while loaded, so the handler does not outlive its window).</summary>
    internal static void AnnounceTextChanges(FrameworkElement element)
    {
        void Raise(object? sender, EventArgs e)
        {
            if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
                return;
            AutomationPeer? peer = UIElementAutomationPeer.FromElement(element)
                ?? UIElementAutomationPeer.CreatePeerForElement(element);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        if (element is TextBox box) { box.TextChanged += Raise; return; }
        var text = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
        element.Loaded += (_, _) => text.AddValueChanged(element, Raise);
        element.Unloaded += (_, _) => text.RemoveValueChanged(element, Raise);
    }

    /// <summary>Numbers are read in the user's culture, as the fields show them.</summary>
    internal static double Number(TextBox box) =>
        double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double value) && double.IsFinite(value)
            ? value : throw new ArgumentException($"Valore numerico non valido in «{Name(box)}».");

    internal static int Integer(TextBox box) =>
        int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int value)
            ? value : throw new ArgumentException($"Numero intero non valido in «{Name(box)}».");

    /// <summary>Writes through a temporary file in the same folder, so a failed write never leaves
    /// a half-written destination.</summary>
    internal static void Save(string path, byte[] bytes)
    {
        path = Path.GetFullPath(path);
        string temporary = Path.Combine(Path.GetDirectoryName(path)!, ".talbelix-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    static string Name(TextBox box) => AutomationProperties.GetName(box).Replace("_", "").TrimEnd(':');
}
