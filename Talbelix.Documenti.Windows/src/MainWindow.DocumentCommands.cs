/*
 * Implements the main window's document commands: the status line, opening and saving tabs,
 * closing, bibliographic properties, paragraph styles, find, cleanup copies and zoom. Each tab's
 * TabItem.Tag holds an OpenDocument, and Current is the selected one; commands read and change
 * that object and then call UpdateTab and UpdateStatus so the tab header and status line match it.
 * Saving runs through SaveDocument: it picks and checks a path, refuses a destination open in
 * another tab, writes, and only then clears the dirty and Save As flags. ConfirmUnsaved wraps
 * SaveDocument, so closing a tab and closing the window both stop when the user cancels or a save
 * fails.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Shell = System.Windows.Shell;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using Microsoft.Win32;
using Clipboard = System.Windows.Clipboard;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TextDataFormat = System.Windows.TextDataFormat;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the status line and window title from Current; does nothing if there is no
    /// StatusText or no current document.
    /// </summary>
    private void UpdateStatus()
    {
        if (StatusText is null || Current is not { } state) return;

        // The caret may not sit inside a Paragraph, in which case Normal is reported.
        var style = state.Editor.CaretPosition.Paragraph is { } paragraph ? ReadStyle(paragraph) : ParagraphStyle.Normal;
        // Heading names use the enum's numeric value, so a style whose value is 2 shows as "Titolo
        // 2".
        var styleName = style == ParagraphStyle.Normal ? "Testo normale" : "Titolo " + (int)style;
        // Only trailing line breaks are trimmed, so breaks between paragraphs still count: if the
        // range text is "ab\r\nc\r\n", the count is 5.
        var text = new TextRange(state.Editor.Document.ContentStart, state.Editor.Document.ContentEnd).Text.TrimEnd('\r', '\n');
        StatusText.Text = $"{state.DisplayName}. {(state.Dirty ? "Modifiche non salvate" : "Nessuna modifica in sospeso")}. {styleName}. {text.Length} caratteri. Zoom {state.Zoom}%.";
        Title = state.Label + (state.Dirty ? " *" : "") + (BetaBanner.ActiveEdition is BetaEdition.Public ? " — Syvolor — beta" : " — Syvolor");
    }

    /// <summary>
    /// Writes a status message and raises LiveRegionChanged so screen readers read it. A peer is
    /// created for StatusText if none exists yet, and the event is raised only when some client is
    /// listening.
    /// </summary>
    private void SetStatus(string text)
    {
        StatusText.Text = text;
        // Only messages are announced: UpdateStatus rewrites StatusText on every keystroke and caret move.
        if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            (UIElementAutomationPeer.FromElement(StatusText) ?? UIElementAutomationPeer.CreatePeerForElement(StatusText))?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// Collects the open documents in tab order and asks SaveDestinationPolicy whether path
    /// collides with any of their paths. The document passed as except is matched by reference and
    /// its index is skipped; -1 skips none. A negative result from the policy means no conflict, so
    /// null is returned.
    /// </summary>
    private OpenDocument? FindOpenDocument(string path, OpenDocument? except = null)
    {
        var documents = DocumentTabs.Items.Cast<TabItem>().Select(tab => tab.Tag).OfType<OpenDocument>().ToArray();
        var exceptIndex = except is null ? -1 : Array.FindIndex(documents, document => ReferenceEquals(document, except));
        var conflict = SaveDestinationPolicy.FindConflictIndex(path, [.. documents.Select(document => document.Path)], exceptIndex);
        return conflict < 0 ? null : documents[conflict];
    }

    /// <summary>
    /// Saves state and returns true only after the file is written and the tab state updated. Any
    /// cancel or error returns false and leaves the document open with its edits.
    /// </summary>
    private bool SaveDocument(OpenDocument state, bool choosePath)
    {
        try
        {
            var path = state.Path;
            // A dialog is needed for Save As, for a document without a path, or when an import
            // required saving a copy first.
            if (choosePath || path is null || state.RequireSaveAs)
            {
                // The suggested name comes from SuggestedFileName, then the current file name,
                // then "Documento.tadoc".
                var suggestion = SaveDestinationPolicy.Initial(state.SuggestedFileName ?? (path is null ? "Documento.tadoc" : Path.GetFileName(path)));
                SaveFileDialog dialog;
                // Repeats until the name's extension matches the chosen type. Each pass builds a
                // fresh dialog from the reconciled name, so the path and any overwrite are
                // confirmed again before anything is written.
                while (true)
                {
                    dialog = new SaveFileDialog
                    {
                        Title = "Salva il documento",
                        Filter = "Talbelix aperto (*.tadoc)|*.tadoc|Word (*.docx)|*.docx|Libro EPUB (*.epub)|*.epub|HTML o XHTML (*.html; *.htm; *.xhtml)|*.html;*.htm;*.xhtml|Rich Text (*.rtf)|*.rtf|Testo UTF-8 (*.txt)|*.txt",
                        FilterIndex = suggestion.FilterIndex,
                        DefaultExt = suggestion.DefaultExtension,
                        AddExtension = true,
                        OverwritePrompt = true,
                        FileName = suggestion.FileName
                    };
                    if (dialog.ShowDialog(this) != true)
                    {
                        SetStatus("Salvataggio annullato. Il documento resta aperto.");
                        return false;
                    }
                    // Computed before the match test because the message and the next suggestion
                    // both use it.
                    var reconciled = SaveDestinationPolicy.ReconcilePath(dialog.FileName, dialog.FilterIndex);
                    if (SaveDestinationPolicy.Matches(dialog.FileName, dialog.FilterIndex)) break;
                    var format = SaveDestinationPolicy.FormatForFilter(dialog.FilterIndex);
                    if (System.Windows.MessageBox.Show(this, "Il tipo scelto è " + format.Name + " (" + format.Extension + "), mentre il nome indica un’altra estensione. Rivedere il nome «" + reconciled + "» nella finestra di salvataggio? Il file sarà scritto soltanto dopo la nuova conferma del percorso e dell’eventuale sovrascrittura.", "Rivedi formato e nome del file", MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                    {
                        SetStatus("Salvataggio annullato. Nome e formato non confermati.");
                        return false;
                    }
                    // The next dialog opens on the same type, with the name changed to that type's
                    // extension.
                    suggestion = new SaveDestinationSuggestion(reconciled, dialog.FilterIndex, format.Extension);
                }
                // The loop exits only through break, so dialog is the one whose name and type
                // matched.
                path = dialog.FileName;
            }
            // Existing paths are canonicalised too, so the duplicate check below compares like
            // forms. The throw is caught below and shown as a save error.
            path = SaveDestinationPolicy.CanonicalPath(path ?? throw new InvalidOperationException("Destinazione di salvataggio assente."));
            // Passing state as the exception lets a document be saved back over its own file.
            var duplicate = FindOpenDocument(path, state);
            if (duplicate is not null)
            {
                System.Windows.MessageBox.Show(this, "La destinazione è già aperta nella scheda «" + duplicate.Label + "». Scegliere un nome diverso oppure lavorare nella scheda esistente. Nessun file o documento è stato modificato.", "Destinazione già aperta", MessageBoxButton.OK, MessageBoxImage.Warning);
                SetStatus("Salvataggio interrotto: la destinazione appartiene a un’altra scheda aperta.");
                return false;
            }
            var content = GetContent(state);
            // TXT drops structure, so the user is asked only when there are headings, a title or
            // an author; the extension test ignores case. Declining returns false without changing
            // the status line.
            if (string.Equals(Path.GetExtension(path), ".txt", StringComparison.OrdinalIgnoreCase) && (content.Paragraphs.Any(p => p.Style != ParagraphStyle.Normal) || !string.IsNullOrEmpty(content.Title) || !string.IsNullOrEmpty(content.Author)))
            {
                if (System.Windows.MessageBox.Show(this, "Il formato TXT conserva solo il testo. Titoli strutturati, titolo del documento e autore non saranno presenti nel file. Vuoi continuare? Per conservarli usa DOCX o EPUB.", "Conferma salvataggio TXT", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return false;
            }
            // The tab state changes only after the write returns; if SaveEditorDocument throws,
            // Path and Dirty keep their old values.
            SaveEditorDocument(state, content, path);
            state.Path = path;
            // Clearing RequireSaveAs and SuggestedFileName lets the next plain Save write straight
            // to this path without a dialog.
            state.Dirty = false; state.RequireSaveAs = false; state.SuggestedFileName = null; state.LabelOverride = null;
            RememberDocument(state); UpdateTab(state); UpdateStatus();
            SetStatus("Salvato: " + path + ". Zoom " + state.Zoom + "%.");
            return true;
        }
        catch (OperationCanceledException)
        {
            SetStatus("Salvataggio annullato. Il documento resta aperto con le modifiche.");
            return false;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowError("Salvataggio non riuscito. Il documento resta aperto con le modifiche.", ex);
            return false;
        }
    }

    /// <summary>
    /// True means the caller may go on. A clean document passes without a prompt, No discards the
    /// edits, Yes passes only if the save succeeds, and Cancel or closing the box (default Cancel)
    /// returns false.
    /// </summary>
    private bool ConfirmUnsaved(OpenDocument state)
    {
        if (!state.Dirty) return true;
        var result = System.Windows.MessageBox.Show(this, "Il documento «" + (string.IsNullOrWhiteSpace(state.Title) ? state.DisplayName : state.Title) + "» contiene modifiche non salvate. Vuoi salvarle? Scegli Annulla per continuare a lavorare.", "Modifiche non salvate", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
        return result == MessageBoxResult.No || (result == MessageBoxResult.Yes && SaveDocument(state, false));
    }

    /// <summary>
    /// Opens an empty document with empty text, title and author in a new tab.
    /// </summary>
    private void New_Click(object sender, RoutedEventArgs e) => AddDocument(DocumentContent.FromText("", "", ""));

    /// <summary>
    /// Reads a .docx through RichDocumentFormats.RecoverNestedWordTables and opens the result as a
    /// new, dirty tab with a "-copia-lettura.tadoc" name suggested for its first save. The file
    /// stream stays open until the end of the try block, after the warnings box is closed.
    /// </summary>
    private void RecoverNestedWordTables_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Recupera una copia di lettura delle tabelle annidate", Filter = "Documento Word (.docx)|*.docx", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            using var stream = File.OpenRead(dialog.FileName);
            var result = RichDocumentFormats.RecoverNestedWordTables(stream);
            var document = AddDocument(result.Document);
            var baseName = Path.GetFileNameWithoutExtension(dialog.FileName);
            document.LabelOverride = baseName + " — copia di lettura"; document.SuggestedFileName = baseName + "-copia-lettura.tadoc"; document.Dirty = true;
            UpdateTab(document); UpdateStatus();
            MessageBox.Show(this, string.Join(Environment.NewLine + Environment.NewLine, result.Warnings), "Recupero tabelle Word", MessageBoxButton.OK, MessageBoxImage.Information);
            document.Editor.Focus();
        }
        catch (Exception ex) { ShowError("Recupero delle tabelle Word non completato.", ex); }
    }

    /// <summary>
    /// A failed open is reported without touching the other tabs.
    /// </summary>
    private void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Apri un documento in una nuova scheda", Filter = FileFilter, CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        try { OpenSelectedDocument(dialog.FileName); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ShowError("Apertura non riuscita. I documenti già aperti sono conservati.", ex); }
    }

    /// <summary>
    /// If a tab already holds this path, that tab is activated instead of loading the file again,
    /// so its unsaved edits stay in place.
    /// </summary>
    private void OpenSelectedDocument(string path)
    {
        if (FindOpenDocument(path) is { } alreadyOpen)
        {
            DocumentTabs.SelectedItem = alreadyOpen.Tab; alreadyOpen.Editor.Focus();
            SetStatus("Documento già aperto: attivata la scheda esistente con le sue modifiche.");
            return;
        }
        OpenLocalDocument(path);
    }

    /// <summary>
    /// Loads the file into a new tab and records it with RememberDocument.
    /// </summary>
    private void OpenLocalDocument(string path)
    {
        var result = LoadEditorDocument(path);
        var state = AddDocument(result.Document, path);
        var extension = Path.GetExtension(path);
        var isTex = extension.Equals(".tex", StringComparison.OrdinalIgnoreCase);
        // .tex counts here as well as .doc. Both force Save As to a .tadoc copy, e.g.
        // "Vecchio.doc" suggests "Vecchio-copia.tadoc".
        var isLegacyWord = isTex || extension.Equals(".doc", StringComparison.OrdinalIgnoreCase);
        // Import warnings also force Save As but keep the extension, e.g. "Note.docx" with
        // warnings suggests "Note-copia.docx".
        if (isLegacyWord || result.Warnings.Count > 0)
        {
            state.RequireSaveAs = true;
            state.SuggestedFileName = Path.GetFileNameWithoutExtension(path) + "-copia" + (isLegacyWord ? ".tadoc" : extension);
        }
        if (result.Warnings.Count > 0) System.Windows.MessageBox.Show(this, string.Join(Environment.NewLine + Environment.NewLine, result.Warnings) + "\n\nIl primo salvataggio richiederà un nome per la copia, così puoi conservare l’originale completo.", "Avvisi di importazione", MessageBoxButton.OK, MessageBoxImage.Warning);
        RememberDocument(state);
        state.Editor.Focus();
        if (isTex) SetStatus("Dispensa LaTeX aperta. Salva con un nuovo nome per conservare i tuoi appunti.");
    }
    /// <summary>
    /// Save uses the stored path unless SaveDocument needs a dialog; SaveAs always asks. Focus goes
    /// back to the editor either way.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e) { if (Current is { } state) SaveDocument(state, false); Current?.Editor.Focus(); }
    private void SaveAs_Click(object sender, RoutedEventArgs e) { if (Current is { } state) SaveDocument(state, true); Current?.Editor.Focus(); }

    /// <summary>
    /// Edits the title, author and metadata of Current through a keyed form. Missing metadata
    /// starts with language "it" and every other field null.
    /// </summary>
    private void Metadata_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } state) return;
        var metadata = state.Model.Metadata ?? new DocumentMetadata("it", null, null, null, null, null, null);
        var dialog = new EditorForm("Proprietà bibliografiche", ("title", "Titolo", state.Title), ("author", "Autore", state.Author), ("language", "Lingua del documento, codice BCP 47", metadata.Language ?? "it"), ("subject", "Argomento", metadata.Subject ?? ""), ("description", "Descrizione", metadata.Description ?? ""), ("publisher", "Editore", metadata.Publisher ?? ""), ("copyright", "Diritti", metadata.Copyright ?? ""), ("keywords", "Parole chiave separate da punto e virgola", string.Join("; ", metadata.Keywords ?? [])), ("date", "Data di pubblicazione ISO, conservata in TADOC", metadata.Custom?.GetValueOrDefault("publicationDate") ?? "")) { Owner = this };
        if (dialog.ShowDialog() != true) { state.Editor.Focus(); return; }
        try
        {
            // An unknown culture name makes GetCultureInfo throw, which lands in the catch below.
            // Both checks run before any assignment, so a rejected value leaves the document
            // unchanged.
            if (!string.IsNullOrWhiteSpace(dialog["language"])) CultureInfo.GetCultureInfo(dialog["language"]);
            // An empty date is allowed; anything else must be exactly yyyy-MM-dd, so "2024-3-5" is
            // rejected.
            if (dialog["date"].Length > 0 && !DateOnly.TryParseExact(dialog["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new ArgumentException("La data richiede il formato AAAA-MM-GG.");
            // The custom map is copied before the change, so the old metadata's dictionary is not
            // changed. The date key is written even when it is empty.
            var custom = (metadata.Custom ?? new Dictionary<string, string>()).ToDictionary(x => x.Key, x => x.Value); custom["publicationDate"] = dialog["date"];
            state.Title = dialog["title"]; state.Author = dialog["author"];
            // Keywords are split on ';', trimmed and stripped of empty entries, so "a; ; b"
            // becomes ["a", "b"].
            state.Model = state.Model with { Metadata = metadata with { Language = dialog["language"], Subject = dialog["subject"], Description = dialog["description"], Publisher = dialog["publisher"], Copyright = dialog["copyright"], Keywords = dialog["keywords"].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), Custom = custom } };
            state.Dirty = true; UpdateTab(state); UpdateStatus();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ShowError("Proprietà non applicate.", ex); }
        state.Editor.Focus();
    }

    /// <summary>
    /// Closes the current tab after confirming unsaved edits. Speech is stopped before the tab is
    /// removed.
    /// </summary>
    private void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } state) return;
        if (!ConfirmUnsaved(state)) return;
        StopSpeech();
        DocumentTabs.Items.Remove(state.Tab);
        // If the last tab was closed, an empty document is added so one tab stays open.
        if (DocumentTabs.Items.Count == 0) { AddDocument(DocumentContent.FromText("", "", "")); }
        Current?.Editor.Focus();
        UpdateStatus();
    }
    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// The math worksheet window can veto closing. Dirty tabs are then selected and confirmed one
    /// by one in tab order. A cancel or failed save on any of them keeps the window open, while
    /// saves already made on earlier tabs stay done.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_mathWorksheetWindow is { } mathWindow && !mathWindow.CanCloseWithOwner())
        {
            e.Cancel = true;
            return;
        }
        foreach (TabItem tab in DocumentTabs.Items)
        {
            if (tab.Tag is OpenDocument state && state.Dirty)
            {
                DocumentTabs.SelectedItem = tab;
                if (!ConfirmUnsaved(state)) { e.Cancel = true; return; }
            }
        }
        // Runs only after every tab is cleared. It saves the session and preferences, stops media
        // and speech, then releases the speech object if it is a COM object.
        SaveSessionBeforeExit();
        PersistEditorPreferences();
        CancelMediaOperation();
        StopSpeech();
        if (_speech is not null && Marshal.IsComObject(_speech)) Marshal.FinalReleaseComObject(_speech);
        _speech = null;
    }

    /// <summary>
    /// Ignores changes raised while _changingTabs is set and those bubbling from selectors inside
    /// the tabs, whose Source is not DocumentTabs.
    /// </summary>
    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_changingTabs || e.Source != DocumentTabs) return;
        StopSpeech();
        UpdateStatus();
    }
    /// <summary>
    /// Undo and redo run only when the editor reports something to undo or redo; focus goes back to
    /// the editor either way.
    /// </summary>
    private void Undo_Click(object sender, RoutedEventArgs e) { if (Current?.Editor is { CanUndo: true } editor) editor.Undo(); Current?.Editor.Focus(); }
    private void Redo_Click(object sender, RoutedEventArgs e) { if (Current?.Editor is { CanRedo: true } editor) editor.Redo(); Current?.Editor.Focus(); }

    /// <summary>
    /// Sets style on every paragraph touching the selection, or on the caret's paragraph if none
    /// match. It updates both the displayed formatting and the core Paragraph kept in Tag.
    /// </summary>
    private void ApplyStyle(ParagraphStyle style)
    {
        if (Current is not { } state) return;
        var selectionStart = state.Editor.Selection.Start;
        var selectionEnd = state.Editor.Selection.End;
        // The comparisons include the ends, so a paragraph that ends exactly where the selection
        // starts is also restyled.
        var targets = AllParagraphs(state.Editor.Document.Blocks).Where(p => p.ContentEnd.CompareTo(selectionStart) >= 0 && p.ContentStart.CompareTo(selectionEnd) <= 0).ToList();
        if (targets.Count == 0 && state.Editor.CaretPosition.Paragraph is { } caretParagraph) targets.Add(caretParagraph);
        // BeginChange and EndChange group all paragraphs into one undo step; finally ensures
        // EndChange runs even if styling throws.
        state.Editor.BeginChange();
        try
        {
            foreach (var paragraph in targets)
            {
                StyleParagraph(paragraph, style);
                // A paragraph without a core model in Tag gets a placeholder with empty text, so
                // its Tag still records the new style.
                paragraph.Tag = (paragraph.Tag as Talbelix.Documenti.Core.Paragraph ?? new Talbelix.Documenti.Core.Paragraph("", ParagraphStyle.Normal)) with { Style = style };
            }
        }
        finally { state.Editor.EndChange(); }
        state.Dirty = true; UpdateTab(state); UpdateStatus(); state.Editor.Focus();
    }

    private void StyleMenu_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag holds the style's numeric value, e.g. "2" applies ParagraphStyle
        // value 2. A non-numeric Tag does nothing.
        if (sender is MenuItem { Tag: string value } && int.TryParse(value, out var number)) ApplyStyle((ParagraphStyle)number);
    }

    /// <summary>
    /// Shows the find bar and fills it with the current selection, if there is one.
    /// </summary>
    private void Find_Click(object sender, RoutedEventArgs e)
    { FindBar.Visibility = Visibility.Visible; if (Current is { Editor.Selection.IsEmpty: false } state) FindText.Text = state.Editor.Selection.Text; FindText.Focus(); FindText.SelectAll(); }

    /// <summary>
    /// An empty query just reopens the find bar.
    /// </summary>
    private void FindNext_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } state) return;
        var query = FindText.Text;
        if (string.IsNullOrEmpty(query)) { Find_Click(sender, e); return; }
        // Searching from the selection end skips the match already selected, so repeated presses
        // move forward.
        var start = state.Editor.Selection.IsEmpty ? state.Editor.CaretPosition : state.Editor.Selection.End;
        // With no match after the start point, the search wraps once to the document start before
        // reporting the text missing.
        if (!SelectMatch(state.Editor, start, query) && !SelectMatch(state.Editor, state.Editor.Document.ContentStart, query)) { MessageBox.Show(this, "Il testo cercato non è presente nel documento.", "Ricerca", MessageBoxButton.OK, MessageBoxImage.Information); FindText.Focus(); return; }
        state.Editor.Focus();
        SetStatus("Occorrenza selezionata: " + query);
    }

    /// <summary>
    /// Selects the first QuickFind match from start and scrolls it into view; returns false when
    /// there is none.
    /// </summary>
    private static bool SelectMatch(RichTextBox editor, TextPointer start, string query)
    {
        if (QuickFind.Find(editor.Document, start, query) is not { } match) return false;
        editor.Selection.Select(match.Start, match.End);
        editor.CaretPosition = match.Start;
        // The match is selected again after the caret moves, so it stays selected.
        editor.Selection.Select(match.Start, match.End);
        // Places the match about 70 pixels below the top of the view: an offset of 500 with the
        // match at Y 300 scrolls to 730. It never goes below 0.
        editor.ScrollToVerticalOffset(Math.Max(0, editor.VerticalOffset + match.Start.GetCharacterRect(LogicalDirection.Forward).Y - 70));
        return true;
    }

    /// <summary>
    /// Enter runs find next and Escape closes the bar; both mark the key handled.
    /// </summary>
    private void FindText_KeyDown(object sender, KeyEventArgs e)
    { if (e.Key == Key.Enter) { FindNext_Click(sender, e); e.Handled = true; } if (e.Key == Key.Escape) { CloseFind_Click(sender, e); e.Handled = true; } }
    private void CloseFind_Click(object sender, RoutedEventArgs e) { FindBar.Visibility = Visibility.Collapsed; Current?.Editor.Focus(); }

    /// <summary>
    /// The cleanup dialog works on the current content. An accepted result opens as a new, dirty
    /// tab with a "-pulito.docx" name suggested, and the original stays unchanged.
    /// </summary>
    private void Cleanup_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } state) return;
        var document = new CleanupDialog(GetContent(state)) { Owner = this };
        if (document.ShowDialog() == true && document.AcceptedResult is { } accepted)
        {
            var clean = AddDocument(accepted);
            clean.LabelOverride = state.Label + " — copia pulita";
            clean.SuggestedFileName = (state.Path is null ? "Documento" : Path.GetFileNameWithoutExtension(state.Path)) + "-pulito.docx";
            clean.Dirty = true;
            UpdateTab(clean); UpdateStatus(); clean.Editor.Focus();
            SetStatus("Copia pulita aperta in una nuova scheda. Il documento originale è rimasto invariato. Salva la copia con un nuovo nome.");
            return;
        }
        state.Editor.Focus();
    }

    /// <summary>
    /// Keeps zoom within 50–300 percent, e.g. 310 becomes 300 and a scale of 3.0. Using
    /// LayoutTransform makes the editor lay itself out again at the new size.
    /// </summary>
    private static void ApplyEditorZoom(OpenDocument state, int percent)
    {
        state.Zoom = Math.Clamp(percent, 50, 300);
        state.Editor.LayoutTransform = new ScaleTransform(state.Zoom / 100.0, state.Zoom / 100.0);
    }

    private void ChangeZoom(int percent)
    {
        if (Current is not { } state) return;
        ApplyEditorZoom(state, percent); UpdateStatus(); state.Editor.Focus();
    }

    /// <summary>
    /// Zoom moves in steps of 10 from the current value, or from 100 when no document is open.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ChangeZoom((Current?.Zoom ?? 100) + 10);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ChangeZoom((Current?.Zoom ?? 100) - 10);
    private void ZoomReset_Click(object sender, RoutedEventArgs e) => ChangeZoom(100);
    private void NextTab_Click(object sender, RoutedEventArgs e) => MoveTab(1);
}
