using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Chapter numbering options: levels of the numbered headings, starting number and form of the
/// numbers. With contents or an index in the document, updating them as well can be requested.
/// </summary>
internal sealed class ChapterNumberingDialog : Window
{
    private readonly TextBox _minimum, _maximum, _start;
    private readonly CheckBox _skipped = new() { Content = "Ammetti livelli di titolo _saltati" };
    private readonly CheckBox _existing = new() { Content = "I numeri già scritti nei titoli sono _testo" };
    private readonly CheckBox _dot = new() { Content = "_Punto dopo il numero" };
    private readonly CheckBox _reset = new() { Content = "_Ricomincia dopo un titolo di livello superiore" };
    private readonly CheckBox _refresh = new() { Content = "_Aggiorna sommario e indice del documento" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    public bool RefreshIndexes => _refresh.IsChecked == true;

    internal ChapterNumberingDialog(ChapterNumberingOptions? current, bool hasIndexes, bool remove)
    {
        ChapterNumberingOptions options = current ?? new ChapterNumberingOptions(1, 9, 1, false, false, false, true);
        Title = remove ? "Rimuovi numerazione dei capitoli" : "Numerazione dei capitoli";
        Width = 560;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("it-IT");
        StackPanel panel = new() { Margin = new Thickness(14) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4),
            Text = remove
                ? "La numerazione gestita viene tolta dai titoli in una nuova copia da verificare; il documento aperto non cambia."
                : "I numeri vengono aggiunti ai titoli in una nuova copia da verificare; il documento aperto non cambia."
        });
        _minimum = panel.Field("Primo livello di titolo dei capitoli numerati:", N(options.MinimumLevel));
        _maximum = panel.Field("Ultimo livello di titolo dei capitoli numerati:", N(options.MaximumLevel));
        _start = panel.Field("Numero del primo dei capitoli:", N(options.StartNumber));
        _skipped.IsChecked = options.AllowSkippedLevels;
        _existing.IsChecked = options.ExistingNumbersAreText;
        _dot.IsChecked = options.TrailingDot;
        _reset.IsChecked = options.ResetAfterHigherHeading;
        _refresh.IsChecked = hasIndexes;
        _refresh.IsEnabled = hasIndexes;
        foreach (CheckBox check in new[] { _skipped, _existing, _dot, _reset, _refresh })
        {
            check.Margin = new Thickness(4);
            AutomationProperties.SetName(check, check.Content.ToString()!.Replace("_", ""));
            panel.Children.Add(check);
        }
        foreach (var box in new[] { _minimum, _maximum, _start }) box.IsEnabled = !remove;
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        BrailleToolControls.AnnounceTextChanges(_status);
        panel.Children.Add(_status);
        WrapPanel actions = new();
        panel.Children.Add(actions);
        Button accept = actions.Button(remove ? "_Prepara rimozione" : "_Prepara numerazione", (_, _) =>
        {
            try
            {
                CaptureOptions();
                DialogResult = true;
            }
            catch (ArgumentException ex) { _status.Text = ex.Message; }
        });
        accept.IsDefault = true;
        actions.Button("Annulla", (_, _) => Close()).IsCancel = true;
    }

    private static string N(int value) => value.ToString(CultureInfo.CurrentCulture);

    /// <summary>Throws ArgumentException for a field that is not a whole number; the ranges are
    /// checked by the library when the numbering is prepared.</summary>
    internal ChapterNumberingOptions CaptureOptions()
    {
        int minimum = BrailleToolControls.Integer(_minimum), maximum = BrailleToolControls.Integer(_maximum), start = BrailleToolControls.Integer(_start);
        return new ChapterNumberingOptions(minimum, maximum, start, _skipped.IsChecked == true, _existing.IsChecked == true, _dot.IsChecked == true, _reset.IsChecked == true);
    }
}
