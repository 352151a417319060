/*
 * Lets the user mark which full stops in a document are abbreviation points, keeping the choices
 * in a set until Apply turns them into a review. The constructor validates any existing review
 * against the source, collects the candidate periods once and seeds the chosen set from the
 * existing review's points. Filter rebuilds the visible array the list shows; ShowSelected copies
 * the chosen set onto the check box for the selected row, and Toggle writes the check box back
 * into the set. Apply passes the set, together with the current review's original pages, to the
 * service.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Review of the text's full stops: for each point one decides whether it is an abbreviation point, which in
/// Braille becomes the abbreviation cell. The choices take effect only after Applica revisione; the
/// original pages already given in the review stay as they were and the text does not change.
/// </summary>
internal sealed class BrailleEditorialReviewDialog : Window
{
    private readonly DocumentContent _source;
    private readonly BrailleEditorialReview? _current;
    private readonly IReadOnlyList<BraillePeriodCandidate> _candidates;
    /// <summary>
    /// Keyed by position rather than by list index, so a choice survives any change of filter;
    /// adding a point twice leaves a single entry.
    /// </summary>
    private readonly HashSet<BrailleAbbreviationPoint> _chosen;
    private readonly ListBox _list = new() { MinHeight = 200, Margin = new Thickness(4) };
    private readonly TextBox _filter = new() { MinWidth = 260, Margin = new Thickness(4) };
    private readonly CheckBox _abbreviation = new() { Content = "_Punto di abbreviazione", Margin = new Thickness(4) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    /// <summary>
    /// The candidates now listed, in list order: SelectedIndex indexes into this array, so it is
    /// replaced in the same step as the list's ItemsSource.
    /// </summary>
    private BraillePeriodCandidate[] _visible = [];
    /// <summary>
    /// True while ShowSelected writes the check box; Toggle returns early during that time, so a
    /// displayed state is never read back as a user choice.
    /// </summary>
    private bool _showing;
    public bool Accepted { get; private set; }
    public BrailleEditorialReview? Review { get; private set; }

    internal BrailleEditorialReviewDialog(DocumentContent source, BrailleEditorialReview? current)
    {
        _source = source;
        _current = current;
        // Runs before any control is built, so an existing review that does not fit the source is
        // rejected before the window exists.
        if (current is not null) BrailleEditorialReviewService.Validate(source, current);
        _candidates = BrailleEditorialReviewService.FindPeriods(source);
        _chosen = [.. current?.AbbreviationPoints ?? []];
        Review = current;
        DockPanel root = BrailleToolControls.Frame(this, "Revisione dei punti di abbreviazione", 780, 600, _status, out WrapPanel actions);
        WrapPanel top = new();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new Label { Content = "_Filtra", Target = _filter });
        AutomationProperties.SetName(_filter, "Filtra i punti per testo del contesto");
        top.Children.Add(_filter);
        top.Button("Punto precedente", (_, _) => Move(-1));
        top.Button("Punto successivo", (_, _) => Move(1));
        AutomationProperties.SetName(_abbreviation, "Il punto selezionato è un punto di abbreviazione");
        top.Children.Add(_abbreviation);
        AutomationProperties.SetName(_list, "Punti del testo con il loro contesto");
        root.Children.Add(_list);
        actions.Button("_Applica revisione", (_, _) => Apply()).IsDefault = true;
        actions.Button("_Annulla", (_, _) => Close()).IsCancel = true;
        _abbreviation.Click += (_, _) => Toggle();
        _list.SelectionChanged += (_, _) => ShowSelected();
        // The filter only narrows the list; choices already made for hidden points are kept.
        _filter.TextChanged += (_, _) => Filter();
        // With the filter still empty, this lists every candidate and selects the first.
        Filter();
    }

    private void Filter()
    {
        string filter = _filter.Text.Trim();
        // An empty or all-blank filter keeps every candidate; otherwise the trimmed text is
        // matched against the context, ignoring case, so " Ecc " matches a context containing
        // "ecc".
        _visible = _candidates.Where(candidate => filter.Length == 0 || candidate.Context.Contains(filter, StringComparison.CurrentCultureIgnoreCase)).ToArray();
        _list.ItemsSource = _visible.Select(candidate => candidate.Description).ToArray();
        // A new list always starts on its first row; when nothing matches, -1 leaves the check box
        // disabled through ShowSelected.
        _list.SelectedIndex = _visible.Length > 0 ? 0 : -1;
        ShowSelected();
        // The marked count includes points hidden by the filter.
        _status.Text = $"Punti nel testo: {_candidates.Count}; mostrati: {_visible.Length}; marcati come abbreviazione: {_chosen.Count}.";
    }

    private void ShowSelected()
    {
        _showing = true;
        int index = _list.SelectedIndex;
        _abbreviation.IsEnabled = index >= 0;
        _abbreviation.IsChecked = index >= 0 && _chosen.Contains(_visible[index].Position);
        _showing = false;
    }

    private void Move(int delta)
    {
        int index = _list.SelectedIndex + delta;
        // Stops at either end instead of wrapping: -1 from the first row gives -1 and nothing
        // moves.
        if (index < 0 || index >= _visible.Length) return;
        _list.SelectedIndex = index;
        _list.ScrollIntoView(_list.SelectedItem);
    }

    private void Toggle()
    {
        if (_showing || _list.SelectedIndex < 0) return;
        BrailleAbbreviationPoint point = _visible[_list.SelectedIndex].Position;
        // IsChecked is a nullable bool, so only an explicit true adds the point.
        if (_abbreviation.IsChecked == true) _chosen.Add(point); else _chosen.Remove(point);
        _status.Text = $"Marcati come abbreviazione: {_chosen.Count}.";
    }

    private void Apply()
    {
        try
        {
            // Create orders and checks the points; the original pages of the current review are
            // carried over unchanged.
            Review = BrailleEditorialReviewService.Create(_source, _chosen, _current?.OriginalPages);
            Accepted = true;
            Close();
        }
        catch (Exception ex) when (ex is BraillePreparationException or ArgumentException or InvalidDataException) { _status.Text = ex.Message; }
    }
}
