using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

/// <summary>Simple analytical index: one term or phrase per line, with the search options.</summary>
internal sealed class DocumentAnalyticalIndexDialog : Window
{
    private readonly TextBox _title = new() { Text = "Indice analitico", MaxLength = 256, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox _terms = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 8) };
    private readonly CheckBox _whole = new() { Content = "Solo _parole intere", IsChecked = true, Margin = new Thickness(0, 0, 0, 6) };
    private readonly CheckBox _case = new() { Content = "Distingui _maiuscole e minuscole", IsChecked = false, Margin = new Thickness(0, 0, 0, 6) };

    /// <param name="embedded">True when the index is written into the document, false for a separate report.</param>
    internal DocumentAnalyticalIndexDialog(bool embedded)
    {
        Title = "Indice analitico";
        Width = 620;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("it-IT");
        DockPanel root = new() { Margin = new Thickness(16) };
        Content = root;
        WrapPanel actions = new() { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        Button search = actions.Button(embedded ? "_Cerca e inserisci nel documento" : "_Cerca e prepara rapporto", (_, _) =>
        {
            if (CaptureTerms().Length == 0) { MessageBox.Show(this, "Scrivere almeno un termine, uno per riga.", "Indice analitico"); return; }
            DialogResult = true;
        });
        search.IsDefault = false;
        actions.Button("Annulla", (_, _) => Close()).IsCancel = true;
        StackPanel body = new();
        DockPanel.SetDock(body, Dock.Top);
        root.Children.Add(body);
        AutomationProperties.SetName(_title, "Titolo dell'indice analitico");
        body.Children.Add(new Label { Content = "_Titolo", Target = _title });
        body.Children.Add(_title);
        AutomationProperties.SetName(_whole, "Solo parole intere nell'indice analitico");
        AutomationProperties.SetName(_case, "Distingui maiuscole e minuscole nell'indice analitico");
        body.Children.Add(_whole);
        body.Children.Add(_case);
        body.Children.Add(new Label { Content = "T_ermini, uno per riga", Target = _terms });
        AutomationProperties.SetName(_terms, "Termini o frasi dell'indice analitico, uno per riga");
        root.Children.Add(_terms);
        Loaded += (_, _) => _terms.Focus();
    }

    /// <summary>Blank lines are dropped and each term is trimmed, in the order typed.</summary>
    internal string[] CaptureTerms() =>
        _terms.Text.Split('\n').Select(term => term.Trim()).Where(term => term.Length > 0).ToArray();

    /// <summary>The box asks for case sensitivity while the option stores IgnoreCase, so it is inverted.</summary>
    internal DocumentAnalyticalIndexOptions CaptureOptions() =>
        new(string.IsNullOrWhiteSpace(_title.Text) ? "Indice analitico" : _title.Text.Trim(), _whole.IsChecked == true, _case.IsChecked != true);
}
