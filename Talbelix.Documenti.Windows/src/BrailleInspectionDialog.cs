/*
 * A WPF window that steps through the cells of a paginated Braille document, showing each cell's
 * dot description, its placement and, when available, the text of the source paragraph it came
 * from. The current cell lives in one field, and every way of navigating (the page, row and column
 * inputs or the six move buttons) replaces that field and then calls Update. Update re-inspects
 * the cell, rewrites the input controls without triggering selection handling, and enables only
 * the move buttons that would change the position. Status text goes to a polite live region so
 * screen readers hear it. Export writes the current page's description to a UTF-8 file without a
 * byte order mark.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Microsoft.Win32;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Explores a physical Braille grid as dot patterns and source references.
/// Navigation and export are read-only operations that start no print job.
/// </summary>
internal sealed class BrailleInspectionDialog : Window
{
    private readonly PaginatedBraille _document;
    private readonly DocumentContent? _source;
    private readonly ComboBox _pages = new() { MinWidth = 90 };
    private readonly TextBox _row = new() { Text = "1", Width = 65 };
    private readonly TextBox _column = new() { Text = "1", Width = 65 };
    private readonly TextBox _description = ReadBox("Descrizione della cella in punti, coordinate e provenienza");
    private readonly TextBox _paragraph = ReadBox("Testo originale del paragrafo di riferimento, senza corrispondenza carattere per cella");
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Each move button is paired with its move function so that Update can test the function
    /// against the current position and disable the button when it would return the same position.
    /// </summary>
    private readonly List<(Button Button, Func<BrailleCellPosition, BrailleCellPosition> Move)> _moves = [];
    private BrailleCellPosition _position;
    /// <summary>
    /// Set while Update writes the page combo box, so the SelectionChanged handler does not call
    /// ShowRequested and re-read row and column boxes that still hold the old text.
    /// </summary>
    private bool _setting;
    /// <summary>
    /// Lets an export that finishes after the window has closed return without saving or touching
    /// the status.
    /// </summary>
    private bool _closed;

    public BrailleInspectionDialog(PaginatedBraille document, DocumentContent? source = null, int? page = null)
    {
        // The document is validated before anything reads from it, including the Pages[0] lookup
        // below.
        BrailleExportService.ValidateDocument(document);
        _document = document;
        _source = source;
        // Starts at row 1, column 1 of the requested page, or of the first page when none is
        // given; the page number itself is not checked here but goes to Inspect in Update.
        _position = new BrailleCellPosition(page ?? document.Pages[0].Number, 1, 1);
        Title = "Esplora le celle Braille: punti e sorgente";
        Width = 900;
        Height = 650;
        MinWidth = 650;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(14) };
        Content = root;

        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock
        {
            Text = "Ogni cella è descritta con i numeri dei punti, senza richiedere la lettura dei simboli. Il riferimento riguarda il paragrafo e le celle tradotte: un carattere originale può produrre più celle. L'ispezione digitale non verifica il significato linguistico o la qualità tattile.",
            TextWrapping = TextWrapping.Wrap
        });

        var controls = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        top.Children.Add(controls);
        controls.Children.Add(new Label { Content = "_Pagina:", Target = _pages });
        controls.Children.Add(_pages);
        controls.Children.Add(new Label { Content = "_Riga:", Target = _row });
        controls.Children.Add(_row);
        controls.Children.Add(new Label { Content = "_Colonna:", Target = _column });
        controls.Children.Add(_column);
        BrailleToolControls.Button(controls, "_Mostra cella", (_, _) => ShowRequested());
        AutomationProperties.SetName(_pages, "Pagina Braille da ispezionare");
        AutomationProperties.SetName(_row, "Riga fisica Braille");
        AutomationProperties.SetName(_column, "Colonna fisica Braille");

        var movement = new WrapPanel();
        top.Children.Add(movement);
        Move(movement, "Cella pr_ecedente", position => BrailleInspector.Move(document, position, -1));
        Move(movement, "Cella s_uccessiva", position => BrailleInspector.Move(document, position, 1));
        Move(movement, "Riga precedente", position => BrailleInspector.MoveRows(document, position, -1));
        Move(movement, "Riga successiva", position => BrailleInspector.MoveRows(document, position, 1));
        Move(movement, "Pagina precedente", position => BrailleInspector.MovePages(document, position, -1));
        Move(movement, "Pagina successiva", position => BrailleInspector.MovePages(document, position, 1));

        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        // With the polite setting, screen readers announce a status change after their current
        // speech; SetStatus raises the matching event.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        bottom.Children.Add(_status);
        var actions = new WrapPanel();
        bottom.Children.Add(actions);
        BrailleToolControls.Button(actions, "Esporta descrizione di questa pagina…", (_, _) => ExportPage());
        BrailleToolControls.Button(actions, "_Chiudi", (_, _) => Close());

        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition());
        body.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(body);
        Area(_description, "Descrizione dei punti e della posizione:", 0, body);
        Area(_paragraph, "Paragrafo originale di riferimento:", 1, body);

        // Items are boxed int page numbers, which is what the `is int page` test in ShowRequested
        // expects.
        _pages.ItemsSource = document.Pages.Select(p => p.Number).ToArray();
        _pages.SelectionChanged += (_, _) =>
        {
            if (!_setting)
                ShowRequested();
        };
        // Fills the inputs, texts and button states once before the window is shown.
        Update();
        Loaded += (_, _) => _description.Focus();
        Closed += (_, _) => _closed = true;
    }

    /// <summary>
    /// Read-only but multi-line, with a visible caret, so keyboard and screen reader users can
    /// still move through the text; the name becomes the box's accessible name.
    /// </summary>
    private static TextBox ReadBox(string name)
    {
        TextBox box = new()
        {
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        AutomationProperties.SetName(box, name);
        return box;
    }

    /// <summary>
    /// Each button applies its function to the current position and redraws; registering it in
    /// _moves lets Update enable or disable it.
    /// </summary>
    private void Move(System.Windows.Controls.Panel parent, string label,
        Func<BrailleCellPosition, BrailleCellPosition> move)
    {
        Button button = BrailleToolControls.Button(parent, label, (_, _) =>
        {
            _position = move(_position);
            Update();
        });
        _moves.Add((button, move));
    }

    private void ShowRequested()
    {
        try
        {
            // A missing page selection or non-integer row or column becomes a
            // BraillePreparationException, so it reaches the user through the same catch as other
            // preparation errors.
            if (_pages.SelectedItem is not int page || !int.TryParse(_row.Text, out int row)
                || !int.TryParse(_column.Text, out int column))
                throw new BraillePreparationException("Scegliere una pagina e inserire riga e colonna come numeri interi.");
            BrailleCellPosition next = new(page, row, column);
            // The candidate is inspected before it is stored; if Inspect rejects it with a
            // BraillePreparationException, the message is shown and _position keeps its old value.
            BrailleInspector.Inspect(_document, next);
            _position = next;
            Update();
        }
        catch (BraillePreparationException error)
        {
            SetStatus(error.Message);
        }
    }

    private void Update()
    {
        // Inspection runs before any control is changed, so a throw here leaves the controls as
        // they were.
        BrailleCellInspection inspection = BrailleInspector.Inspect(_document, _position);
        _setting = true;
        try
        {
            _pages.SelectedItem = _position.Page;
            _row.Text = _position.Row.ToString();
            _column.Text = _position.Column.ToString();
        }
        finally
        {
            _setting = false;
        }
        _description.Text = inspection.Describe();
        // Paragraph references are 1-based: reference 3 reads Paragraphs[2]; a missing source, a
        // cell without a reference, or a reference outside 1 to Count gives the fallback text.
        _paragraph.Text = inspection.SourceParagraph is int number && _source is not null
            && number >= 1 && number <= _source.Paragraphs.Count
            ? _source.Paragraphs[number - 1].Text
            : "Questa cella non dispone di un riferimento a un paragrafo originale. Intestazioni, numeri e margini sono elementi della pagina Braille.";
        SetStatus($"Pagina {_position.Page}, riga {_position.Row}, colonna {_position.Column}. {BrailleInspector.DescribePattern(inspection.Cell)}. {inspection.Placement}.");
        // For example, on a position where "Pagina precedente" returns the same position, that
        // button is disabled; it is re-enabled as soon as its move would go somewhere.
        foreach ((Button button, var move) in _moves)
            button.IsEnabled = move(_position) != _position;
    }

    private async void ExportPage()
    {
        // The page is captured before the dialog opens, so the export describes the page shown at
        // the moment of the request.
        int page = _position.Page;
        SaveFileDialog dialog = new()
        {
            Title = "Esporta la descrizione in punti della pagina",
            FileName = $"Pagina-{page}-punti.txt",
            Filter = "Testo UTF-8|*.txt",
            DefaultExt = ".txt",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            // Building the description runs on the thread pool to keep the window responsive; the
            // continuation resumes on the UI thread, where _closed and the status are read and
            // written.
            string description = await Task.Run(() => BrailleInspector.DescribePage(_document, page));
            if (_closed)
                return;
            BrailleToolControls.Save(dialog.FileName,
                new System.Text.UTF8Encoding(false).GetBytes(description));
            SetStatus("Descrizione salvata. Nessun lavoro di stampa avviato.");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            SetStatus("Descrizione non salvata: " + error.Message);
        }
    }

    private void SetStatus(string text)
    {
        _status.Text = text;
        // Without a listener for live region changes, only the text is set and no automation peer
        // is created.
        if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            return;
        // Reuses the element's existing peer, or creates one, before raising the event.
        AutomationPeer? peer = UIElementAutomationPeer.FromElement(_status)
            ?? UIElementAutomationPeer.CreatePeerForElement(_status);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// Places a caption and its text box in one row of the body grid; the label's Target ties the
    /// caption to the box it describes.
    /// </summary>
    private static void Area(TextBox text, string label, int row, Grid body)
    {
        DockPanel section = new() { Margin = new Thickness(0, 6, 0, 6) };
        Grid.SetRow(section, row);
        body.Children.Add(section);
        Label captionLabel = new() { Content = label, Target = text };
        DockPanel.SetDock(captionLabel, Dock.Top);
        section.Children.Add(captionLabel);
        section.Children.Add(text);
    }
}
