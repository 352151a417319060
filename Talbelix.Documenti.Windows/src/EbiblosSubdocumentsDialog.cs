/*
 * Lists a recovered subdocument catalog as numbered rows and records which row the user picks, and
 * whether it should open as a copy or be set as the page header. The constructor builds the
 * summary, buttons and list, and a local Refresh enables both buttons only for rows whose item has
 * a copy; assigning also needs both constructor flags. Choose checks the selection again, fills
 * the three public properties and sets DialogResult. Callers read the result properties after
 * ShowDialog returns true.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Recovered eBiblos subdocuments: each one opens as an independent copy, or (with the
/// main document linked and the page set) is assigned as the page header.
/// </summary>
internal sealed class EbiblosSubdocumentsDialog : Window
{
    /// <summary>
    /// Kept so Choose can map the list's SelectedIndex back to a catalog item. List rows and
    /// catalog items share one order, because the rows are projected from Items in sequence.
    /// </summary>
    private readonly EbiblosSubdocumentCatalog _catalog;
    private readonly ListBox _list = new() { MinHeight = 200, Margin = new Thickness(4) };
    public EbiblosRecoveredSubdocument? SelectedSubdocument { get; private set; }
    /// <summary>One-based position of the chosen item in the catalog.</summary>
    public int SelectedNumber { get; private set; }
    /// <summary>
    /// True when the header-assignment button closed the dialog, false when the independent-copy
    /// button did.
    /// </summary>
    public bool AssignToPage { get; private set; }

    internal EbiblosSubdocumentsDialog(EbiblosSubdocumentCatalog catalog, bool hasAssignableTextRange, bool hasAssignedPage)
    {
        _catalog = catalog;
        Title = "Sottodocumenti eBiblos recuperati";
        Width = 820;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Language = XmlLanguageItalian;
        DockPanel root = new() { Margin = new Thickness(12) };
        Content = root;
        WrapPanel actions = new();
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        // Assigning needs both a linkable text range and a set page. This one flag drives the
        // summary sentence, the help text and the assign button's enabled state.
        bool canAssign = hasAssignableTextRange && hasAssignedPage;
        var summary = new StringBuilder(catalog.ToText());
        summary.AppendLine(canAssign
            ? "Un sottodocumento completo può essere assegnato come testata della pagina del documento aperto."
            : "Per assegnare un sottodocumento come testata, aprire il documento principale recuperato e impostarne prima la pagina.");
        summary.Append("Le copie aperte sono indipendenti: la loro posizione nelle pagine del documento originale non viene ricostruita.");
        TextBox status = new() { IsReadOnly = true, Text = summary.ToString(), TextWrapping = TextWrapping.Wrap, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(4) };
        AutomationProperties.SetName(status, "Esito del recupero dei sottodocumenti");
        AutomationProperties.SetAutomationId(status, "EbiblosSubdocumentsSummary");
        DockPanel.SetDock(status, Dock.Top);
        root.Children.Add(status);
        Button open = actions.Button("_Apri copia indipendente", (_, _) => Choose(false));
        AutomationProperties.SetAutomationId(open, "EbiblosSubdocumentsOpen");
        // Enter triggers the copy action, and Escape goes to the close button through its
        // IsCancel.
        open.IsDefault = true;
        Button assign = actions.Button("Assegna come _testata della pagina…", (_, _) => Choose(true));
        AutomationProperties.SetAutomationId(assign, "EbiblosSubdocumentsAssignPage");
        AutomationProperties.SetHelpText(assign, canAssign
            ? "Usa il sottodocumento scelto come testata della pagina del documento aperto."
            : "Disponibile con il documento principale collegato e la pagina impostata.");
        actions.Button("_Chiudi", (_, _) => Close()).IsCancel = true;
        // Each row reads position, name, state label and reason, so the third item with state
        // Partial starts "3. " and shows "Parziale" as its third part. Names are cut to 100 UTF-16
        // units and reasons to 200, and a blank or whitespace name becomes a fixed label.
        _list.ItemsSource = catalog.Items.Select((item, index) => string.Format(CultureInfo.CurrentCulture, "{0}. {1}. {2}. {3}",
            index + 1, string.IsNullOrWhiteSpace(item.Name) ? "Sottodocumento senza nome" : LimitText(item.Name, 100), State(item.State), LimitText(item.Reason, 200))).ToArray();
        AutomationProperties.SetName(_list, "Sottodocumenti recuperati");
        AutomationProperties.SetAutomationId(_list, "EbiblosSubdocumentsList");
        root.Children.Add(_list);
        // Runs on every selection change. With no selection the item is null, so both buttons are
        // disabled. An item without a copy also disables both.
        void Refresh()
        {
            var item = _list.SelectedIndex >= 0 ? catalog.Items[_list.SelectedIndex] : null;
            open.IsEnabled = item?.HasCopy == true;
            assign.IsEnabled = canAssign && item?.HasCopy == true;
        }
        _list.SelectionChanged += (_, _) => Refresh();
        // Preselects the first row so the buttons start in a state that matches a real item. An
        // empty catalog gets index -1, and Refresh then disables both buttons.
        _list.SelectedIndex = catalog.Items.Count > 0 ? 0 : -1;
        Refresh();
        // Focus is requested on Loaded, when the list is part of the shown window, rather than
        // inside the constructor.
        Loaded += (_, _) => _list.Focus();
    }

    private static readonly System.Windows.Markup.XmlLanguage XmlLanguageItalian = System.Windows.Markup.XmlLanguage.GetLanguage("it-IT");

    /// <summary>
    /// Complete and Partial get their own labels, and every other state value gets the last label.
    /// </summary>
    private static string State(EbiblosSubdocumentState state) => state switch
    {
        EbiblosSubdocumentState.Complete => "Completo",
        EbiblosSubdocumentState.Partial => "Parziale",
        _ => "Conservato inerte"
    };

    /// <summary>
    /// The guard repeats the selection and HasCopy test, so a click with no selection or with a
    /// copyless item changes nothing. Setting DialogResult closes the modal dialog.
    /// </summary>
    private void Choose(bool assign)
    {
        int index = _list.SelectedIndex;
        if (index < 0 || !_catalog.Items[index].HasCopy) return;
        SelectedSubdocument = _catalog.Items[index];
        // One-based so it matches the number printed at the start of the list row.
        SelectedNumber = index + 1;
        AssignToPage = assign;
        DialogResult = true;
    }

    /// <summary>Shortens text to at most maximum UTF-16 units without splitting a surrogate pair;
    /// with ellipsis a cut text ends with "…" inside the same limit.</summary>
    internal static string LimitText(string text, int maximum, bool ellipsis = true)
    {
        // Text within the limit is returned unchanged, including an empty string.
        if (text.Length <= maximum) return text;
        // One unit is reserved for the ellipsis. For "abcdef" with maximum 4, end is 3 and the
        // result is "abc…", four units long.
        int end = ellipsis ? maximum - 1 : maximum;
        // If the cut would leave a high surrogate as the last kept unit, that unit is dropped too,
        // so the result is one unit shorter rather than holding half a pair.
        if (end > 0 && char.IsHighSurrogate(text[end - 1])) end--;
        // Math.Max clamps a negative end to 0. With maximum 0 and the ellipsis on, end is -1, and
        // only "…" is returned.
        return text[..Math.Max(0, end)] + (ellipsis ? "…" : "");
    }
}
