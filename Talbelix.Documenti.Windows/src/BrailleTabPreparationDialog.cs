/*
 * Shows a dialog that previews a copy of a document in which tab characters are replaced by a
 * chosen field separator, while the source document is left as it is. Choosing a separator in the
 * combo box runs Refresh. Refresh calls TabularTextPreparation.Prepare on the stored source, then
 * fills the preview pane, the tab and paragraph counts and any warnings. The open button closes
 * the dialog with Accepted set only when the current Preview replaced at least one tab. Callers
 * read Preview and Accepted after the dialog closes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

internal sealed class BrailleTabPreparationDialog : Window
{
    /// <summary>
    /// Combo box item that pairs a visible label with a separator value; ToString returns the label
    /// so the combo box displays it.
    /// </summary>
    private sealed record Choice(string Label, TabFieldSeparator Value)
    {
        public override string ToString() => Label;
    }

    private readonly DocumentContent _source;
    private readonly ComboBox _choice = new() { MinWidth = 250,
        Margin = new Thickness(4) };
    private static TextBox Box(string label)
    {
        var value = new TextBox { IsReadOnly = true,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(5) };
        AutomationProperties.SetName(value, label);
        return value;
    }
    private readonly TextBox _before = Box("Testo originale con tabulazioni");
    private readonly TextBox _after = Box("Anteprima della copia senza tabulazioni");
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(4) };
    private readonly Button _open;

    /// <summary>
    /// Holds the result of the latest Refresh. It is null until a separator is selected and is
    /// replaced on every selection change.
    /// </summary>
    public TabularTextPreview? Preview { get; private set; }
    public bool Accepted { get; private set; }

    public BrailleTabPreparationDialog(DocumentContent source)
    {
        _source = source;
        Title = "Prepara tabulazioni per Braille — copia da verificare";
        Width = 950; Height = 740; MinWidth = 600; MinHeight = 440;
        var root = new DockPanel { Margin = new Thickness(10) };
        Content = root;

        var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text =
                "Scegli come separare i campi nella copia di lettura. " +
                "Allineamenti, puntini di riempimento e colonne non diventano automaticamente " +
                "una tabella Braille. Controlla l'anteprima; il documento originale resta aperto.",
            TextWrapping = TextWrapping.Wrap
        });
        var options = new StackPanel { Orientation = Orientation.Horizontal };
        options.Children.Add(new Label { Content = "Separatore dei campi",
            Target = _choice });
        options.Children.Add(_choice);
        header.Children.Add(options);
        header.Children.Add(_summary);
        AutomationProperties.SetName(_choice,
            "Separatore dei campi della copia per Braille");
        _choice.ItemsSource = new[]
        {
            new Choice("Punto e virgola fra i campi", TabFieldSeparator.Semicolon),
            new Choice("Una voce per riga", TabFieldSeparator.LineBreak),
            new Choice("Uno spazio fra i campi", TabFieldSeparator.SingleSpace)
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        // _open must be assigned before the first Refresh runs at the end of the constructor,
        // because Refresh sets _open.IsEnabled.
        _open = BrailleToolControls.Button(
            actions, "_Apri copia preparata", (_, _) =>
        {
            // The pattern is false when Preview is null or nothing was replaced, so the click is
            // ignored even if the button were somehow enabled.
            if (Preview?.ReplacedTabs is > 0)
            {
                Accepted = true;
                DialogResult = true;
            }
        });
        BrailleToolControls.Button(actions, "_Annulla", (_, _) => Close());
        var tabs = new TabControl();
        root.Children.Add(tabs);
        tabs.Items.Add(new TabItem { Header = "Originale", Content = _before });
        tabs.Items.Add(new TabItem { Header = "Copia da controllare", Content = _after });
        _before.Text = PreviewText(source);
        // Subscribing before setting SelectedIndex makes the selection of index 0 fire
        // SelectionChanged and build the first preview. In the reverse order the copy pane would
        // stay empty until the user changes the choice.
        _choice.SelectionChanged += (_, _) => Refresh();
        _choice.SelectedIndex = 0;
    }

    private void Refresh()
    {
        if (_choice.SelectedItem is not Choice c) return;
        Preview = TabularTextPreparation.Prepare(_source, c.Value);
        _after.Text = PreviewText(Preview.Document);
        _open.IsEnabled = Preview.ReplacedTabs > 0;
        _summary.Text =
            $"Tabulazioni da sostituire: {Preview.ReplacedTabs}. " +
            $"Paragrafi interessati: {Preview.AffectedParagraphs}. " +
            string.Join(" ", Preview.Warnings);
        // Copies the summary into the automation name so screen readers announce the current
        // counts and warnings.
        AutomationProperties.SetName(_summary, _summary.Text);
    }

    private static string PreviewText(DocumentContent document)
    {
        string text = document.ToPlainText();
        if (text.Length <= 200_000) return text;
        // If index 199,999 holds a high surrogate, cutting at 200,000 would keep half of a
        // surrogate pair. The cut moves back to 199,999 so the whole pair is dropped.
        int cut = char.IsHighSurrogate(text[199_999]) ? 199_999 : 200_000;
        return text[..cut] +
            "\n[Anteprima limitata ai primi duecentomila caratteri; " +
            "la copia conserva il risultato completo entro i limiti dichiarati.]";
    }
}
