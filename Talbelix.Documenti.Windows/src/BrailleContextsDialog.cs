using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Braille contexts: stretches of a paragraph to be transcribed with a profile other than literary
/// Italian (linear maths, cells already translated, chemistry, Greek). The changes remain a
/// proposal until Applica alla preparazione is chosen; the text is never changed.
/// </summary>
internal sealed class BrailleContextsDialog : Window
{
    private static readonly string[] Profiles = [BrailleContexts.Italian, BrailleContexts.Math, BrailleContexts.Cells, BrailleContexts.Chemistry, BrailleContexts.Greek];
    private readonly DocumentContent _source;
    private readonly List<BrailleContextRange> _ranges;
    private readonly ListBox _list = new() { MinHeight = 150, Margin = new Thickness(4) };
    private readonly ComboBox _profile = new() { ItemsSource = Profiles.Select(BrailleContexts.Describe).ToArray(), SelectedIndex = 1, MinWidth = 300, Margin = new Thickness(4) };
    private readonly TextBox _paragraph, _position, _length;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    public bool Accepted { get; private set; }
    /// <summary>The applied plan; null when no range is left, which removes every context.</summary>
    public BrailleContextPlan? Plan { get; private set; }

    /// <param name="proposed">A range to offer in the fields, for example the text selected in the editor.</param>
    internal BrailleContextsDialog(DocumentContent source, BrailleContextPlan? current, BrailleContextRange? proposed)
    {
        _source = source;
        if (current is not null) BrailleContexts.Validate(source, current);
        _ranges = [.. current?.Ranges ?? []];
        Plan = current;
        DockPanel root = BrailleToolControls.Frame(this, "Contesti Braille del documento", 760, 600, _status, out WrapPanel actions);
        WrapPanel fields = new();
        DockPanel.SetDock(fields, Dock.Top);
        root.Children.Add(fields);
        _paragraph = fields.Field("_Paragrafo", N(proposed?.Paragraph ?? 1));
        _position = fields.Field("Posizione", N((proposed?.CharacterOffset ?? 0) + 1));
        _length = fields.Field("_Lunghezza", N(proposed?.Length ?? 1));
        fields.Children.Add(new Label { Content = "Pro_filo", Target = _profile });
        AutomationProperties.SetName(_profile, "Profilo Braille del tratto");
        if (proposed is not null) _profile.SelectedIndex = Math.Max(0, Array.IndexOf(Profiles, proposed.ProfileId));
        fields.Children.Add(_profile);
        fields.Button("A_ggiungi intervallo", (_, _) => Add());
        fields.Button("_Rimuovi intervallo selezionato", (_, _) => Remove());
        AutomationProperties.SetName(_list, "Intervalli con un contesto Braille");
        root.Children.Add(_list);
        actions.Button("_Applica alla preparazione", (_, _) => Apply()).IsDefault = true;
        actions.Button("_Annulla", (_, _) => Close()).IsCancel = true;
        Refresh("Indica paragrafo, posizione del primo carattere e lunghezza del tratto, poi scegli il profilo.");
    }

    private static string N(int value) => value.ToString(CultureInfo.CurrentCulture);

    private void Refresh(string message)
    {
        _list.ItemsSource = _ranges.Select(range =>
        {
            string text = range.Paragraph >= 1 && range.Paragraph <= _source.Paragraphs.Count ? _source.Paragraphs[range.Paragraph - 1].Text : "";
            string excerpt = range.CharacterOffset + range.Length <= text.Length ? text.Substring(range.CharacterOffset, range.Length) : "";
            return string.Format(CultureInfo.CurrentCulture, "Paragrafo {0}, posizione {1}, lunghezza {2}: «{3}». {4}", range.Paragraph, range.CharacterOffset + 1, range.Length, excerpt, BrailleContexts.Describe(range.ProfileId));
        }).ToArray();
        _status.Text = message;
    }

    /// <summary>The range is checked with the others before it is kept, so an overlapping or
    /// misplaced range never enters the proposal.</summary>
    private void Add()
    {
        try
        {
            var range = new BrailleContextRange(BrailleToolControls.Integer(_paragraph), BrailleToolControls.Integer(_position) - 1, BrailleToolControls.Integer(_length), Profiles[Math.Max(0, _profile.SelectedIndex)]);
            BrailleContexts.Create(_source, [.. _ranges, range]);
            _ranges.Add(range);
            Refresh("Intervallo aggiunto alla proposta. Applica alla preparazione per usarlo.");
        }
        catch (Exception ex) when (ex is BraillePreparationException or ArgumentException) { _status.Text = "Intervallo non aggiunto: " + ex.Message; }
    }

    private void Remove()
    {
        if (_list.SelectedIndex < 0) return;
        _ranges.RemoveAt(_list.SelectedIndex);
        Refresh("Intervallo rimosso dalla proposta; il testo resta invariato.");
    }

    private void Apply()
    {
        try
        {
            Plan = _ranges.Count == 0 ? null : BrailleContexts.Create(_source, _ranges);
            Accepted = true;
            // Closing rather than setting DialogResult works whether the dialog was shown modally or not.
            Close();
        }
        catch (BraillePreparationException ex) { _status.Text = ex.Message; }
    }
}
