/*
 * Shows a modal WPF window for editing the rich paragraphs of one table cell, and can also step
 * through a table's cells one after another. The constructor checks the selection against the
 * parent document and builds a FlowDocument that holds only that cell. It also records a JSON
 * baseline of the cell's content, so ReadParagraphs can return the original paragraph list for a
 * cell that was not edited. In consecutive mode, MoveCell writes the current cell into a working
 * copy of the document before loading the next one. ReadEditedDocument then returns the discarded,
 * accepted or freshly staged result, but only after confirming that the source fingerprint is
 * unchanged. Closing the window without accepting resets the working copy to the source.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Talbelix.Documenti.Core;
using Paragraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;

internal sealed class RichTableCellEditorDialog : Window
{
    /// <summary>
    /// Paragraphs of the cell currently loaded. ReadParagraphs returns this exact list when the
    /// editor content serializes the same as _initial.
    /// </summary>
    private IReadOnlyList<Paragraph> _originalParagraphs;
    /// <summary>
    /// Note paragraph snapshots taken from the current FlowDocument and passed back to
    /// ReadNoteParagraphs. They are keyed by WPF paragraph instances, so they must be recaptured
    /// whenever the editor's blocks are replaced.
    /// </summary>
    private IReadOnlyDictionary<System.Windows.Documents.Paragraph, WpfRichAdapter.NoteParagraphSnapshot> _snapshots;
    /// <summary>
    /// JSON of the cell's paragraphs as read straight after loading. It is the baseline for
    /// deciding whether the user changed anything.
    /// </summary>
    private string _initial;
    private readonly RichTextBox _editor;
    private readonly DocumentContent _source;
    /// <summary>
    /// Fingerprint of the parent taken at construction. StageCurrentCell and ReadEditedDocument
    /// refuse to continue if the source or the caller's current document no longer matches it.
    /// </summary>
    private readonly string _sourceFingerprint;
    private readonly bool _consecutive;
    /// <summary>
    /// Document holding every cell staged so far. It starts equal to the source and becomes the
    /// result of consecutive editing.
    /// </summary>
    private DocumentContent _working;
    private DocumentTableCellSelection _selection;
    private readonly Button _previous;
    private readonly Button _next;
    private readonly TextBlock _position;
    /// <summary>
    /// Set by the apply button in consecutive mode, so that later calls to ReadEditedDocument
    /// return this result instead of staging again.
    /// </summary>
    private DocumentContent? _acceptedDocument;
    /// <summary>
    /// Set when a consecutive window closes without a true DialogResult. ReadEditedDocument then
    /// returns the unmodified source.
    /// </summary>
    private bool _discarded;
    internal IReadOnlyList<Paragraph> Paragraphs { get; private set; }
    internal RichTableCellEditorDialog(DocumentContent parent,
        DocumentTableCellSelection selection, bool consecutive = false)
    {
        // The cell is selected again by table, row and column and must equal the given selection.
        // This rejects a selection whose values no longer match what Select produces for this
        // parent.
        DocumentTableCellSelection validated = DocumentTableCellEditing.Select(
            parent, selection.TableId, selection.RowIndex, selection.ColumnIndex);
        if (validated != selection)
            throw new InvalidDataException("La selezione della cella è cambiata.");
        _source = parent;
        _working = parent;
        _sourceFingerprint = DocumentContents.Fingerprint(parent);
        _selection = validated;
        _consecutive = consecutive;
        // Single throws if no anchor, or more than one anchor, sits at the selected row and
        // column.
        DocumentTableAnchor selected = DocumentTableCellEditing.Cells(parent,
            selection.TableId).Single(a => a.RowIndex == selection.RowIndex &&
                a.ColumnIndex == selection.ColumnIndex);
        // Kept as the unchanged reference that ReadParagraphs falls back to.
        _originalParagraphs = selected.Cell.Paragraphs;
        Paragraphs = _originalParagraphs;
        // Model indices are zero-based, so row 0, column 2 is shown as "riga 1, colonna 3".
        Title = $"Modifica cella: riga {selected.RowIndex + 1}, colonna {selected.ColumnIndex + 1}. "
            + $"{selected.RowSpan} righe per {selected.ColumnSpan} colonne";
        Width = 820; Height = 650; MinWidth = 460; MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new(16) };
        Content = root;
        TextBlock guidance = new()
        {
            Text = "Modifica il testo e la formattazione. Ctrl+B: grassetto. Ctrl+I: corsivo. "
               + "Ctrl+U: sottolineato. Ctrl+Z: annulla. Tab: comandi. Gli appunti interni "
               + "semplici conservano formati visivi e collegamenti. Tabelle, formule, note e immagini "
               + "non possono essere tagliate tramite appunti; una copia testuale richiede conferma. "
               + "Gli appunti ricchi esterni richiedono conferma per incollare soltanto il testo.",
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10)
        };
        DockPanel.SetDock(guidance, Dock.Top);
        root.Children.Add(guidance);
        // Only consecutive mode creates _position, _previous and _next. They stay null otherwise,
        // and every code path that touches them is reached only in consecutive mode.
        if (consecutive)
        {
            guidance.Text += " Usa Cella precedente e Cella successiva per spostarti tra le celle "
                + "di origine. Le celle unite vengono visitate una sola volta. Verifica tutte le "
                + "modifiche apre una sola revisione; Annulla scarta tutte le modifiche della finestra.";
            StackPanel navigation = new() { Margin = new(0, 0, 0, 8) };
            DockPanel.SetDock(navigation, Dock.Top);
            root.Children.Add(navigation);
            _position = new()
            {
                TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 6)
            };
            AutomationProperties.SetAutomationId(_position, "RichCellPosition");
            // A polite live setting lets screen readers announce the new position after each move
            // without interrupting the user.
            AutomationProperties.SetLiveSetting(_position, AutomationLiveSetting.Polite);
            BrailleToolControls.AnnounceTextChanges(_position);
            navigation.Children.Add(_position);
            WrapPanel movement = new();
            navigation.Children.Add(movement);
            _previous = new Button
            {
                Content = "Cella _precedente", Margin = new(0, 0, 6, 0),
                Padding = new(8, 4, 8, 4)
            };
            _next = new Button
            {
                Content = "Cella s_uccessiva", Padding = new(8, 4, 8, 4)
            };
            AutomationProperties.SetAutomationId(_previous, "RichCellPrevious");
            AutomationProperties.SetName(_previous, "Cella precedente");
            AutomationProperties.SetAutomationId(_next, "RichCellNext");
            AutomationProperties.SetName(_next, "Cella successiva");
            movement.Children.Add(_previous);
            movement.Children.Add(_next);
        }
        StackPanel commands = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        DockPanel.SetDock(commands, Dock.Bottom);
        root.Children.Add(commands);
        Button apply = new()
        {
            Content = "_Verifica modifica", MinWidth = 145, Margin = new(6)
        };
        AutomationProperties.SetAutomationId(apply, "RichCellApply");
        AutomationProperties.SetName(apply, "Verifica modifica della cella");
        if (consecutive)
        {
            apply.Content = "_Verifica tutte le modifiche";
            AutomationProperties.SetName(apply,
                "Verifica tutte le modifiche alle celle");
        }
        commands.Children.Add(apply);
        // IsCancel makes both Escape and this button close the dialog with a false result. The
        // Closed handler then discards any consecutive work.
        Button cancel = new() { Content = "_Annulla", IsCancel = true, MinWidth = 95, Margin = new(6) };
        commands.Children.Add(cancel);
        WrapPanel toolbar = new() { Margin = new(0, 0, 0, 8) };
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        // The editor shows a standalone document that holds only the cell's paragraphs. Images are
        // copied with AnchorParagraphIndex set to -1, and the notes are carried over, so the cell
        // view still has the parent's image and note data.
        _editor = new RichTextBox
        {
            Document = WpfRichAdapter.Create(new DocumentContent(
                parent.Title, parent.Author, _originalParagraphs)
            { Images = parent.Images?.Select(i => i with { AnchorParagraphIndex = -1 })
                .ToArray(), Notes = parent.Notes }), IsDocumentEnabled = false, AcceptsTab = false, IsUndoEnabled = true,
            UndoLimit = 100, AllowDrop = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = SystemColors.WindowBrush, Foreground = SystemColors.WindowTextBrush
        };
        // Resource references keep the colours in step with system theme changes while the window
        // is open. The literal brushes above only set the starting value.
        _editor.SetResourceReference(Control.BackgroundProperty, SystemColors.WindowBrushKey);
        _editor.SetResourceReference(Control.ForegroundProperty, SystemColors.WindowTextBrushKey);
        _editor.Document.SetResourceReference(TextElement.ForegroundProperty,
            SystemColors.WindowTextBrushKey);
        AutomationProperties.SetName(_editor, "Contenuto formattato della cella");
        AutomationProperties.SetAutomationId(_editor, "RichCellContent");
        AutomationProperties.SetHelpText(_editor,
            "Editor della cella. Invio crea un paragrafo. Tab raggiunge i comandi. "
            + "Escape annulla tutte le modifiche della finestra.");
        root.Children.Add(_editor);
        // Each toolbar button sends its command to the editor and then returns focus to the
        // editor, so keyboard users land back in the text after clicking.
        void Add(string label, ICommand command)
        {
            Button button = new() { Content = label, Margin = new(0, 0, 6, 0),
                Padding = new(8, 4, 8, 4), Command = command, CommandTarget = _editor };
            AutomationProperties.SetName(button, label.Replace("_", ""));
            button.Click += (_, _) => _editor.Focus();
            toolbar.Children.Add(button);
        }
        // Wraps MoveCell so that validation failures open a review dialog instead of escaping the
        // click handler. Focus returns to the editor afterward.
        void Move(int direction)
        {
            try
            {
                MoveCell(direction);
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
            {
                new EditorReview("Spostamento tra celle da verificare", ex.Message,
                    false) { Owner = this }.ShowDialog();
                _editor.Focus();
            }
        }
        Add("_Grassetto", EditingCommands.ToggleBold);
        Add("_Corsivo", EditingCommands.ToggleItalic);
        Add("_Sottolineato", EditingCommands.ToggleUnderline);
        Add("An_nulla modifica", ApplicationCommands.Undo);
        Add("_Ripristina", ApplicationCommands.Redo);
        WpfClipboardPolicy.Attach(_editor);
        if (consecutive)
        {
            if (_previous is not null)
                _previous.Click += (_, _) => Move(-1);
            if (_next is not null)
                _next.Click += (_, _) => Move(1);
        }
        // Capture and baseline must run after the document is built and before any edit. Otherwise
        // ReadParagraphs would compare against the wrong starting state.
        _snapshots = WpfRichAdapter.CaptureNoteParagraphs(_editor.Document);
        _initial = JsonSerializer.Serialize(WpfRichAdapter.ReadNoteParagraphs(
            _editor.Document, _snapshots));
        // Reads the paragraphs first, and in consecutive mode also stages the current cell into a
        // full document. DialogResult closes the window only if both steps succeed; on failure the
        // error is shown and the window stays open.
        apply.Click += (_, _) =>
        {
            try
            {
                Paragraphs = ReadParagraphs();
                if (_consecutive)
                    _acceptedDocument = ReadEditedDocument(_source);
                DialogResult = true;
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
            {
                new EditorReview("Modifica della cella da verificare", ex.Message,
                    false) { Owner = this }.ShowDialog();
                _editor.Focus();
            }
        };
        if (consecutive)
            UpdateNavigation();
        // Any close without acceptance (Cancel, Escape or the window's close button) throws away
        // consecutive work. It resets _working and marks the dialog as discarded.
        Closed += (_, _) =>
        {
            if (_consecutive && DialogResult != true)
            {
                _working = _source;
                _acceptedDocument = null;
                _discarded = true;
            }
        };
        Loaded += (_, _) => _editor.Focus();
    }
    /// <summary>
    /// Returns the whole edited document in consecutive mode. Both the caller's current document
    /// and the stored source must still match the construction fingerprint. A discarded dialog
    /// returns the source and an accepted one returns its stored result; otherwise the current cell
    /// is staged now and the working copy is returned.
    /// </summary>
    internal DocumentContent ReadEditedDocument(DocumentContent currentSource)
    {
        if (!_consecutive) throw new InvalidOperationException(
            "La modifica consecutiva delle celle non è attiva.");
        if (DocumentContents.Fingerprint(currentSource) != _sourceFingerprint
            || DocumentContents.Fingerprint(_source) != _sourceFingerprint)
            throw new InvalidDataException("Il documento è cambiato durante "
                + "la modifica delle celle. Riaprire il comando sulla copia attuale.");
        if (_discarded) return _source;
        if (_acceptedDocument is not null) return _acceptedDocument;
        StageCurrentCell();
        return _working;
    }
    /// <summary>
    /// Writes the editor's current paragraphs into _working. It then selects the cell again inside
    /// the new document, so _selection refers to _working after the Replace.
    /// </summary>
    private void StageCurrentCell()
    {
        if (DocumentContents.Fingerprint(_source) != _sourceFingerprint)
            throw new InvalidDataException("Il documento di origine è cambiato "
                + "durante la modifica delle celle.");
        _working = DocumentTableCellEditing.Replace(_working, _selection,
            ReadParagraphs());
        _selection = DocumentTableCellEditing.Select(_working, _selection.TableId,
            _selection.RowIndex, _selection.ColumnIndex);
    }
    /// <summary>
    /// Accepts only -1 or 1. It stages the current cell, asks Move for the neighbouring selection,
    /// builds a document for that cell alone, and swaps its blocks into the existing editor so
    /// focus and automation settings are kept.
    /// </summary>
    internal void MoveCell(int direction)
    {
        if (!_consecutive || _discarded || _acceptedDocument is not null)
            throw new InvalidOperationException(
                "La navigazione tra celle non è disponibile.");
        if (direction is not -1 and not 1)
            throw new ArgumentException("Scegliere la cella precedente o successiva.");
        StageCurrentCell();
        DocumentTableCellSelection next = DocumentTableCellEditing.Move(
            _working, _selection, direction);
        DocumentTableAnchor target = DocumentTableCellEditing.Cells(_working,
            next.TableId).Single(a => a.RowIndex == next.RowIndex
                && a.ColumnIndex == next.ColumnIndex);
        DocumentContent cellDocument = new(_working.Title, _working.Author,
            target.Cell.Paragraphs)
        {
            Images = _working.Images?.Select(i => i with { AnchorParagraphIndex = -1 })
                .ToArray(),
            Notes = _working.Notes
        };
        // The new FlowDocument is built before _selection and the editor change. A failure in
        // Create therefore leaves the dialog showing the previous cell.
        FlowDocument rich = WpfRichAdapter.Create(cellDocument);
        _selection = next;
        _originalParagraphs = target.Cell.Paragraphs;
        Paragraphs = _originalParagraphs;
        FlowDocument editor = _editor.Document;
        // Setting IsUndoEnabled to false also clears the undo stack, so Ctrl+Z cannot bring back
        // the previous cell's text. The old setting is restored in finally so undo keeps working
        // for the new cell.
        bool oldUndo = _editor.IsUndoEnabled;
        _editor.IsUndoEnabled = false;
        _editor.BeginChange();
        try
        {
            // Blocks are copied to an array and removed from rich first, because a Block can
            // belong to only one FlowDocument at a time.
            Block[] blocks = rich.Blocks.ToArray();
            rich.Blocks.Clear();
            editor.Blocks.Clear();
            foreach (Block block in blocks) editor.Blocks.Add(block);
        }
        finally
        {
            _editor.EndChange();
            _editor.IsUndoEnabled = oldUndo;
        }
        editor.SetResourceReference(TextElement.ForegroundProperty,
            SystemColors.WindowTextBrushKey);
        // Snapshot and baseline are rebuilt for the new cell's paragraph objects. Without this,
        // ReadParagraphs would compare against the previous cell.
        _snapshots = WpfRichAdapter.CaptureNoteParagraphs(editor);
        _initial = JsonSerializer.Serialize(WpfRichAdapter.ReadNoteParagraphs(
            editor, _snapshots));
        UpdateNavigation();
        _editor.CaretPosition = editor.ContentStart;
        _editor.Focus();
    }
    /// <summary>
    /// Finds the current cell's place in the table's cell list and updates the title, position text
    /// and editor name. Previous is enabled only when index &gt; 0, and Next only when index + 1
    /// &lt; count. Example: with index 0 of 4, the text reads "Cella 1 di 4", Previous is disabled
    /// and Next is enabled.
    /// </summary>
    private void UpdateNavigation()
    {
        IReadOnlyList<DocumentTableAnchor> cells =
            DocumentTableCellEditing.Cells(_working, _selection.TableId);
        // Single throws if the current selection is not exactly one of the listed cells.
        int index = Enumerable.Range(0, cells.Count).Single(i =>
            cells[i].RowIndex == _selection.RowIndex
            && cells[i].ColumnIndex == _selection.ColumnIndex);
        DocumentTableAnchor current = cells[index];
        string text = $"Riga {current.RowIndex + 1}, colonna {current.ColumnIndex + 1}. "
            + $"Estensione {current.RowSpan} righe per {current.ColumnSpan} colonne. "
            + $"Cella {index + 1} di {cells.Count}.";
        Title = "Modifica celle della tabella. " + text;
        _position.Text = text;
        AutomationProperties.SetName(_position, text);
        AutomationProperties.SetName(_editor,
            "Contenuto formattato della cella. " + text);
        _previous.IsEnabled = index > 0;
        _next.IsEnabled = index + 1 < cells.Count;
    }
    /// <summary>
    /// Reads the edited paragraphs and compares their JSON with the baseline. An unchanged cell
    /// returns the original list instance, so callers get the same objects back when nothing was
    /// edited.
    /// </summary>
    internal IReadOnlyList<Paragraph> ReadParagraphs()
    {
        IReadOnlyList<Paragraph> edited = WpfRichAdapter.ReadNoteParagraphs(
            _editor.Document, _snapshots);
        return JsonSerializer.Serialize(edited) == _initial
            ? _originalParagraphs : edited;
    }
}
