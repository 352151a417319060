/*
 * Records acceptance of the first-run welcome by writing a fixed marker text to a file. It checks
 * for acceptance by reading the file back and requiring an exact match. The file does not count as
 * acknowledged if it is missing, larger than 128 bytes, not valid UTF-8, unreadable, or holds any
 * other text. The dialog only sets DialogResult to true from its start button and never writes the
 * marker itself.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows;

/// <summary>Acknowledges the first public-beta welcome without recording account or profile data.</summary>
internal static class FirstRunWelcome
{
    /// <summary>
    /// The trailing newline is part of the marker. IsAcknowledged compares the whole file text for
    /// equality, so a file without the newline, or with extra whitespace, does not match.
    /// </summary>
    const string Marker = "talbelix-documenti-welcome-1\n";
    public static string DefaultPath => UserDataDirectory.FilePath("welcome-v1.txt");
    public static bool IsAcknowledged(string path)
    {
        // The size check runs before the read, so an oversized file is rejected without loading
        // it. The strict UTF8Encoding throws DecoderFallbackException on malformed bytes, and the
        // filter below turns that into false.
        try { return File.Exists(path) && new FileInfo(path).Length <= 128 && File.ReadAllText(path, new UTF8Encoding(false, true)) == Marker; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DecoderFallbackException) { return false; }      
    }
    public static void Acknowledge(string path)
    {
        // GetFullPath lets a relative path yield a parent folder name. CreateDirectory does
        // nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Encoding.UTF8.GetBytes emits no byte order mark, so the saved bytes are exactly the
        // marker that IsAcknowledged expects.
        BrailleToolControls.Save(path, Encoding.UTF8.GetBytes(Marker));
    }
}

internal sealed class WelcomeDialog : Window
{
    public WelcomeDialog()
    {
        Title = "Benvenuto in Syvolor";
        Width = 700; Height = 330; MinWidth = 480; MinHeight = 260;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new DockPanel { Margin = new(18) };
        Content = panel;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        // This button is the only control that sets DialogResult to true. Closing the window any
        // other way makes ShowDialog return false.
        var start = BrailleToolControls.Button(buttons, "_Inizia", (_, _) => DialogResult = true);
        // IsDefault lets Enter trigger acceptance from anywhere in the window, matching the help
        // text on the welcome box.
        start.IsDefault = true;
        AutomationProperties.SetAutomationId(start, "AcceptFirstWelcome");
        var content = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = false,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = "Benvenuto in Syvolor, una soluzione ideata da Giulia Ferretti per scrivere, leggere e preparare documenti accessibili.\n\nApri un documento dal menù File. F1 apre la guida; Control più F1 mostra autori, versione e licenze. Questa è una versione beta."
        };
        AutomationProperties.SetName(content, "Benvenuto in Syvolor, una soluzione ideata da Giulia Ferretti per scrivere, leggere e preparare documenti accessibili.");
        AutomationProperties.SetHelpText(content, "Testo di benvenuto. Premi Tab per raggiungere Inizia, oppure Invio per aprire l'editor.");
        panel.Children.Add(content);
        // Focus is deferred to Loaded because controls cannot take keyboard focus before the
        // window is shown. The read-only welcome text is therefore the first thing read.
        Loaded += (_, _) => content.Focus();
    }
}
