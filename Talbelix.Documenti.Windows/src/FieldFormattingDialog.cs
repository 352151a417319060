/*
 * Edits a field's inline formatting in a modal window, prefilled from the formatting passed in:
 * three check boxes for bold, italic and underline, and text boxes for font, size, colour and
 * language. Saving parses the size and turns blank text boxes into null. It then builds a new
 * InlineFormatting and hands it to DocumentTextFields.ValidateFormatting, and only a value that
 * passes replaces Formatting and closes the window. A rejected value shows a warning and leaves
 * the dialog open, and cancelling leaves Formatting as it was passed in.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

internal sealed class FieldFormattingDialog : Window
{
    /// <summary>
    /// The leading underscore in the content marks G as the access key, the same marker the field
    /// labels use.
    /// </summary>
    private readonly System.Windows.Controls.CheckBox _bold = new() { Content = "_Grassetto", IsThreeState = false };
    private readonly System.Windows.Controls.CheckBox _italic = new() { Content = "Corsivo", IsThreeState = false };
    private readonly System.Windows.Controls.CheckBox _underline = new() { Content = "Sottolineato", IsThreeState = false };
    private readonly System.Windows.Controls.TextBox _font = new();
    private readonly System.Windows.Controls.TextBox _size = new();
    private readonly System.Windows.Controls.TextBox _color = new();
    private readonly System.Windows.Controls.TextBox _language = new();
    /// <summary>
    /// Holds the formatting passed in until a save succeeds, so a caller reading it after a cancel
    /// gets the original value.
    /// </summary>
    internal InlineFormatting Formatting { get; private set; }

    /// <summary>Starts from the field's current formatting; OnSave validates and closes only when
    /// the new values are accepted.</summary>
    internal FieldFormattingDialog(InlineFormatting current)
    {
        // Assigned first so the cancel path needs no extra handling to report the unchanged
        // formatting.
        Formatting = current;
        Title = "Formato del campo";
        Width = 460;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("it-IT");
        var body = new StackPanel { Margin = new Thickness(16) };
        _bold.IsChecked = current.Bold;
        _italic.IsChecked = current.Italic;
        _underline.IsChecked = current.Underline;
        foreach (var box in new[] { _bold, _italic, _underline })
        {
            box.Margin = new Thickness(0, 0, 0, 8);
            body.Children.Add(box);
        }
        // The limits are 256 for the font, 16 for the size, 7 for the colour and 35 for the
        // language, so "#RRGGBB" fits exactly. The size is shown in the current culture, so 10.5
        // may appear as "10,5", which OnSave accepts.
        AddField(_font, "_Carattere, vuoto per ereditare:", current.FontName ?? "", 256, ref body);
        AddField(_size, "_Dimensione in punti, da 6 a 200:", current.FontSize?.ToString(CultureInfo.CurrentCulture) ?? "", 16, ref body);
        AddField(_color, "C_olore #RRGGBB:", current.Color ?? "", 7, ref body);
        AddField(_language, "_Lingua, ad esempio it-IT:", current.Language ?? "", 35, ref body);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var save = new Button { Content = "_Applica", IsDefault = true, Padding = new Thickness(10, 4, 10, 4) };
        save.Click += OnSave;
        var cancel = new Button { Content = "Annulla", IsCancel = true, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
        actions.Children.Add(save);
        actions.Children.Add(cancel);
        body.Children.Add(actions);
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Loaded += OnLoaded;
    }

    /// <summary>
    /// The label is added before its box, and Label.Target sends the label's access key to that
    /// box.
    /// </summary>
    private static void AddField(TextBox box, string label, string value, int maximum, ref StackPanel body)
    {
        box.Text = value;
        box.MaxLength = maximum;
        box.MinHeight = 28;
        box.Margin = new Thickness(0, 0, 0, 8);
        // The label text may contain an underscore access-key marker, which is removed so screen
        // readers do not announce it.
        AutomationProperties.SetName(box, label.Replace("_", string.Empty));
        body.Children.Add(new Label { Content = label, Target = box });
        body.Children.Add(box);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            double? size = null;
            // A blank size means no size override, so null is passed through instead of failing
            // the parse.
            var text = Normalize(_size.Text);
            if (text is not null)
            {
                // A comma is accepted as the decimal separator, for example "10,5" parses as 10.5.
                // Signs and thousands separators are rejected, and the range itself is enforced by
                // ValidateFormatting.
                if (!double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture, out var value))
                    throw new InvalidOperationException("Dimensione non valida: usare un numero da 6 a 200 punti.");
                size = value;
            }
            // Each text box goes through Normalize, so a blank font, colour or language becomes
            // null rather than an empty string.
            var formatting = new InlineFormatting(_bold.IsChecked == true, _italic.IsChecked == true,
                _underline.IsChecked == true, Normalize(_font.Text), size, Normalize(_color.Text),
                Normalize(_language.Text));
            // Only InvalidDataException and InvalidOperationException are caught below and shown
            // as a warning, and any other exception leaves this handler.
            DocumentTextFields.ValidateFormatting(formatting);
            // Formatting changes only after validation passes, and setting DialogResult to true
            // closes the modal window.
            Formatting = formatting;
            DialogResult = true;
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
        {
            // The dialog stays open with the typed values intact, so the user can correct them and
            // save again.
            MessageBox.Show(this, error.Message, "Formato del campo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Whitespace-only input becomes null, meaning the property is not set, and any other input is
    /// trimmed.
    /// </summary>
    internal static string? Normalize(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus is set once the window has loaded, so keyboard and screen reader users start on
        // the first option.
        _bold.Focus();
    }
}
