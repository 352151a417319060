/*
 * Adds the main window's Braille, formula, music, chapter-numbering, static-contents, CometLight
 * and command-customisation actions. Most actions take a snapshot of the current tab with
 * GetContent, show one or more modal dialogs, and open the result in a new tab through AddDocument
 * marked Dirty, so the source tab is not replaced. Where a dialog can outlast edits, a
 * DocumentContents fingerprint or a fresh lookup is compared with the earlier snapshot before
 * anything is applied. The Braille configuration is created on first use and cached in
 * _brailleConfiguration for all Braille tools. Heading and index operations share busy flags, so
 * only one of them runs at a time.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using W = System.Windows;
using WD = System.Windows.Documents;
namespace Talbelix.Documenti.Windows;
public partial class MainWindow : Window, IComponentConnector
{
    /// <summary>
    /// Takes one of three routes. With no selection and an Italbra project on the tab, it reuses
    /// the project's layout, structure, selection and review. With no selection and content that
    /// needs preparing, it first builds a reading copy. Otherwise it opens the dialog on the whole
    /// content or on the selected text.
    /// </summary>
    private void AdvancedBraille_Click(object sender, RoutedEventArgs e)
    {
        OpenDocument? doc = Current; if (doc == null) return;
        // If creation yields null, the field stays null, so the next click tries again before
        // showing the message.
        _brailleConfiguration ??= BundledBraille.CreateConfiguration(AppContext.BaseDirectory);
        if (_brailleConfiguration == null)
        {
            MessageBox.Show(this, "Il componente Braille incluso non è presente. Ripristinare il pacchetto completo dell'applicazione.", "Braille", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The snapshot is taken once, and every route below uses it unless a reading copy replaces
        // it.
        var content = GetContent(doc);
        // A project is reused only when nothing is selected; with a selection, control goes to the
        // plain dialog on the selected text.
        if (doc.Editor.Selection.IsEmpty)
        {
            BrailleWorkProject? project = doc.ItalbraProject;
            if (project is not null)
            {
                try
                {
                    BrailleProjectData data = project.Data;
                    BrailleEditorialReview? review = data.Review;
                    // Any exception from validating the stored review against the current content,
                    // or from rebuilding the project, goes to the catch below.
                    if (review is not null) BrailleEditorialReviewService.Validate(content, review);
                    AdvancedBrailleDialog reuse = new(BrailleWorkProjects.Create(
                        content, data.Layout, data.Structure, data.Selection, review, _brailleConfiguration), _brailleConfiguration) { Owner = this };
                    reuse.ShowDialog();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { ShowError("Impossibile riusare le pagine a stampa della copia Italbra. Apri il progetto Braille salvato o ripeti la migrazione sul manoscritto aggiornato.", ex); }
                // Returns after the reuse route whether it succeeded or not, so it never falls
                // through to the reading copy or the plain dialog.
                return;
            }
        }
        // Null collections count as empty because a lifted comparison with null is false. For
        // example, one table that CanPrepareSource accepts, with no notes or images, goes straight
        // to the dialog; adding a single note routes it through the reading copy first.
        if (doc.Editor.Selection.IsEmpty && ((content.Tables?.Count > 0 && !BrailleColumnTables.CanPrepareSource(content, true, true, true, true)) || content.Notes?.Count > 0 || content.Images?.Count > 0))
            try
            {
                BrailleReadingCopyDialog prepare = new(content) { Owner = this };
                // Cancelling, or a null result, abandons the whole command and opens no Braille
                // dialog.
                if (!(prepare.ShowDialog() ?? false)) return;
                // The dialog below then transcribes the prepared copy, which also opens in its own
                // tab.
                content = prepare.Preview.Document;
                OpenBrailleReadingCopy(doc, prepare.Preview);
            }
            catch (Exception ex) { ShowError("Copia Braille non preparata. L'originale resta disponibile.", ex); return; }
        // With a selection, only its plain Text is passed on, not its formatting or structure.
        AdvancedBrailleDialog dialog = new(doc.Editor.Selection.IsEmpty
            ? content : DocumentContent.FromText(doc.Editor.Selection.Text), _brailleConfiguration) { Owner = this };
        dialog.ShowDialog();
    }
    /// <summary>
    /// Opens the prepared document in a new tab, labelled after the source tab and marked Dirty.
    /// </summary>
    private void OpenBrailleReadingCopy(OpenDocument state, BrailleReadingCopyPreview preview)
    {
        OpenDocument copy = AddDocument(preview.Document);
        copy.LabelOverride = state.Label + " — copia lettura Braille"; copy.Dirty = true;
        UpdateTab(copy); UpdateStatus();
    }
    /// <summary>
    /// Opens the same reading-copy preparation on demand, for any content; a tab opens only when
    /// the dialog returns true.
    /// </summary>
    private void CreateBrailleReadingCopy()
    {
        OpenDocument? doc = Current; if (doc is null) return;
        try
        {
            BrailleReadingCopyDialog dialog = new(GetContent(doc)) { Owner = this };
            if (dialog.ShowDialog() == true) OpenBrailleReadingCopy(doc, dialog.Preview);
        }
        catch (Exception ex) { ShowError("Copia Braille non preparata. L'originale resta disponibile.", ex); }
    }
    /// <summary>
    /// Locates the chosen formula in the editor. The snapshot and the map from location to formula
    /// control are both taken before the dialog, and after it the tab, the fingerprint, the
    /// location and the formula are all checked again before anything is selected.
    /// </summary>
    private void OpenRecoveredFormulas()
    {
        OpenDocument? doc = Current; if (doc is null) return;
        try
        {
            _brailleConfiguration ??= BundledBraille.CreateConfiguration(AppContext.BaseDirectory);
            DocumentContent snapshot = GetContent(doc);
            IReadOnlyDictionary<string, WD.InlineUIContainer> controls = WpfFormulaNavigation.Find(doc.Editor.Document);
            DocumentFormulasDialog dialog = new(snapshot, _brailleConfiguration, controls) { Owner = this };
            // Returns silently when the dialog is cancelled or no formula was chosen for
            // navigation.
            if (dialog.ShowDialog() != true || dialog.NavigationFormula is not LocatedDocumentFormula selected) return;
            // Any mismatch makes the stored location unreliable: another tab is now current, the
            // content changed, the location is gone, or its control holds a different formula. The
            // thrown message then reaches ShowError.
            if (!ReferenceEquals(Current, doc) || DocumentContents.Fingerprint(GetContent(doc)) != DocumentContents.Fingerprint(snapshot) ||
                !WpfFormulaNavigation.Find(doc.Editor.Document).TryGetValue(selected.Location, out WD.InlineUIContainer? control) ||
                control.Tag is not InlineSpan span || span.Formula != selected.Analysis.Formula)
                throw new InvalidOperationException("Documento o posizione cambiati: riapri le formule del documento.");
            doc.Editor.Focus();
            // Selecting from ElementStart to ElementEnd covers the whole inline container, so the
            // formula is selected as one unit.
            doc.Editor.Selection.Select(control.ElementStart, control.ElementEnd);
            if (control.Child is FrameworkElement child) child.BringIntoView();
            // Falls back to DisplayText when there is no result or no spoken Italian text.
            SetStatus(selected.Location + ". " + (selected.Analysis.Result?.SpokenItalian ?? selected.Analysis.DisplayText));
        }
        catch (Exception ex) { ShowError("Formule del documento non aperte.", ex); }
    }
    
    /// <summary>
    /// Prefills the tool with the trimmed selection; with no current tab, the expression is an
    /// empty string.
    /// </summary>
    private void OpenMathBraille()
    {
        try
        {
            _brailleConfiguration ??= BundledBraille.CreateConfiguration(AppContext.BaseDirectory);
            string expression = Current?.Editor.Selection.Text.Trim() ?? "";
            MathBrailleDialog dialog = new(_brailleConfiguration, expression) { Owner = this };
            dialog.ShowDialog();
        }
        catch (Exception ex) { ShowError("Strumento matematico non aperto.", ex); }
    }
    private void OpenMusicBraille()
    {
        Microsoft.Win32.OpenFileDialog picker = new() { Title = "Apri uno spartito MusicXML", Filter = "Spartito MusicXML (*.musicxml; *.xml)|*.musicxml;*.xml", CheckFileExists = true };
        if (picker.ShowDialog(this) != true) return;
        try
        {
            // The size is checked before reading, with the converter's own limit.
            if (new FileInfo(picker.FileName).Length > MusicXmlBraille.MaximumBytes) throw new InvalidDataException("Spartito oltre il limite di due megabyte.");
            // The bytes are read once, and each parsing pass gets its own read-only MemoryStream
            // over them, because a stream consumed by Parts is left at its end.
            byte[] data = File.ReadAllBytes(picker.FileName);
            IReadOnlyList<MusicXmlPart> parts = MusicXmlBraille.Parts(new MemoryStream(data, false));
            string braille;
            // Only a score with more than one part asks which part to use; one part, or none, goes
            // to Convert on the whole file.
            if (parts.Count > 1)
            {
                // SelectedIndex maps straight into parts because the choice list is built in the
                // same order. Cancelling returns without opening a tab.
                StructureManagerDialog? choice = PickStructure("Parte dello spartito", parts.Select(p => $"Parte {p.Number}. {p.Name}").ToArray(), "_Trascrivi questa parte");
                if (choice is null) return;
                braille = MusicXmlBraille.ConvertPart(new MemoryStream(data, false), parts[choice.SelectedIndex].Id);
            }
            else braille = MusicXmlBraille.Convert(new MemoryStream(data, false));
            // The Braille cells open in a new tab as Unicode text, 40 cells by 25 lines, to be
            // checked and saved under a new name.
            OpenDocument copy = AddDocument(DocumentContent.FromText(braille, Path.GetFileNameWithoutExtension(picker.FileName), ""));
            // For example, "sonata.musicxml" gives the label "sonata — spartito in Braille" and
            // the suggested name "sonata-braille.txt".
            copy.LabelOverride = Path.GetFileNameWithoutExtension(picker.FileName) + " — spartito in Braille";
            copy.RequireSaveAs = true; copy.SuggestedFileName = Path.GetFileNameWithoutExtension(picker.FileName) + "-braille.txt"; copy.Dirty = true;
            UpdateTab(copy); UpdateStatus();
            SetStatus("Spartito trascritto in Braille musicale in una nuova scheda. Verificare la trascrizione con un lettore esperto.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ShowError("Spartito MusicXML non trascritto.", ex); }
    }
    private void BrailleTyping_Click(object sender, RoutedEventArgs e)
    {
        OpenDocument? doc = Current; if (doc == null) return;
        var typing = new BrailleTypingDialog { Owner = this };
        // Setting Selection.Text replaces the selected text, or inserts at the caret when the
        // selection is empty.
        if (typing.ShowDialog() == true) { doc.Editor.Selection.Text = typing.BrailleText; doc.Editor.Focus(); SetStatus("Celle Braille inserite. La trascrizione linguistica e la lettura tattile richiedono verifica."); }
    }
    private void TactileGraphics_Click(object sender, RoutedEventArgs e) => new TactileSceneDialog { Owner = this }.ShowDialog();
    private void NumberChapters() => RunChapterNumbering(false);
    private void RemoveChapterNumbers() => RunChapterNumbering(true);
    /// <summary>
    /// Refuses to start while any heading or index job is busy, then sets all three flags so
    /// contents and index jobs are blocked too; the finally block clears them. After each await,
    /// the window must still be loaded, and the current tab is read again, falling back to the
    /// starting tab.
    /// </summary>
    private async void RunChapterNumbering(bool remove)
    {
        if (_chapterNumberingBusy || _embeddedIndexBusy || _embeddedContentsBusy)
        { SetStatus("Attendere l’operazione su titoli e indici in corso."); return; }
        OpenDocument? state = Current; if (state is null) return;
        _chapterNumberingBusy = _embeddedContentsBusy = _embeddedIndexBusy = true;
        try
        {
            DocumentContent source = GetContent(state);
            bool hasIndexes = DocumentEmbeddedContents.Read(source) is not null || DocumentEmbeddedIndex.Read(source) is not null;
            // These are defaults only; both are overwritten from the dialog before they are used.
            ChapterNumberingOptions? options = null; bool refresh = hasIndexes;
            ChapterNumberingLocation? existing = DocumentChapterNumbering.Read(source);
            // Removal needs numbering that is already managed; the exception ends up in the
            // message box below.
            if (remove && existing is null) throw new InvalidDataException("Nessuna numerazione dei capitoli gestita.");
            ChapterNumberingDialog dialog = new(existing?.State.Options, hasIndexes, remove) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            options = dialog.CaptureOptions(); refresh = dialog.RefreshIndexes;
            // The background lambda works on the source captured before the await.
            ChapterNumberingPreview preview = await Task.Run(() => remove ? DocumentChapterNumbering.Remove(source) : DocumentChapterNumbering.Prepare(source, options)); if (!IsLoaded) return;
            state = Current ?? state; source = GetContent(state);
            if (refresh)
            {
                _embeddedContentsBusy = _embeddedIndexBusy = true;
                preview = await Task.Run(() =>
                {
                    // The pagination callbacks are wrapped in completed tasks because
                    // RefreshIndexesAsync expects asynchronous delegates.
                    return DocumentChapterNumbering.RefreshIndexesAsync(preview,
                        document => Task.FromResult(CaptureContentsPagination(document)),
                        (document, plan) => Task.FromResult(CaptureAnalyticalIndexPagination(document, plan)));
                });
                if (!IsLoaded) return;
                state = Current ?? state; source = GetContent(state);
            }
            EditorReview review = new(remove ? "Rimuovi numerazione dei capitoli" : "Verifica numerazione dei capitoli", preview.Description, true)
            { Owner = this };
            // Cancelling the review leaves every tab unchanged.
            if (review.ShowDialog() != true) return;
            state = Current ?? state;
            OpenChapterNumberingCopy(GetContent(state), preview);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Errors are shown only while the window is loaded, since the operation may finish
            // after it closes.
            if (IsLoaded)
            {
                MessageBox.Show(this, ex.Message, "Numerazione dei capitoli");
                SetStatus("Numerazione non applicata. " + ex.Message);
            }
        }
        finally { _chapterNumberingBusy = _embeddedContentsBusy = _embeddedIndexBusy = false; }
    }
    /// <summary>
    /// Applies the preview to the given content in a new tab that must be saved under a new name;
    /// the suggested name depends on whether numbering was removed or added.
    /// </summary>
    internal void OpenChapterNumberingCopy(DocumentContent source, ChapterNumberingPreview preview)
    {
        OpenDocument copy = AddDocument(DocumentChapterNumbering.Apply(source, preview));
        copy.RequireSaveAs = true;
        copy.SuggestedFileName = preview.Removed ? "documento-senza-numeri-capitoli.tadoc" : "documento-capitoli-numerati.tadoc";
        copy.Dirty = true; UpdateTab(copy); UpdateStatus(); copy.Editor.Focus();
        SetStatus(preview.Removed ? "Numerazione gestita rimossa nella copia completa." : "Capitoli numerati nella copia completa. Aggiornare esplicitamente dopo le modifiche ai titoli.");
    }
    /// <summary>
    /// The translation level comes from the clicked menu item's string Tag; any other sender
    /// returns silently.
    /// </summary>
    private void SaveCometLightTranslation_Click(object sender, RoutedEventArgs e)
    {
        OpenDocument? document = Current;
        if (document == null || sender is not MenuItem { Tag: string level }) return;
        try
        {
            DocumentContent source = GetContent(document);
            string before = DocumentContents.Fingerprint(source);
            CometLightTranslationCopy copy = CometLightTranslationCopy.Prepare(source, level);
            if (MessageBox.Show(this, copy.Instructions + "\n\nSalvare la copia DOCX?",
                "Consegna a CometLight BTP", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
            Microsoft.Win32.SaveFileDialog dialog = new()
            {
                Title = "Salva una nuova copia per CometLight BTP",
                Filter = "Documento Word (*.docx)|*.docx",
                FileName = "Documento-per-CometLight.docx",
                DefaultExt = ".docx", AddExtension = true, OverwritePrompt = false
            };
            // The fingerprint taken before the prompts is compared again, so a copy prepared from
            // older content is never written.
            if (dialog.ShowDialog(this) != true) return;
            if (!ReferenceEquals(Current, document) ||
                before != DocumentContents.Fingerprint(GetContent(document)))
                throw new InvalidDataException("Il documento è cambiato. Prepara di nuovo la copia.");
            // The extension check ignores case, so "Tesi.DOCX" is accepted and "Tesi.doc" is
            // refused.
            if (!string.Equals(Path.GetExtension(dialog.FileName), ".docx", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Scegli un nome di file con estensione DOCX.");
            SaveNewTranslationFile(dialog.FileName, copy.Bytes);
            SetStatus("Copia DOCX salvata. Puoi ora sceglierla nella creazione del lavoro in CometLight BTP.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ShowError("Impossibile preparare la nuova copia per CometLight BTP.", ex); }
    }
    /// <summary>
    /// Writes to a randomly named file in the target folder and flushes it through to disk. It then
    /// moves the file to the final name without overwriting, so an existing file makes Move throw
    /// and is left untouched. Any leftover temporary file is deleted.
    /// </summary>
    private static void SaveNewTranslationFile(string path, byte[] bytes)
    {
        string folder = Path.GetDirectoryName(path)!, temporary = Path.Combine(folder, Path.GetRandomFileName());
        // The stream is created outside the try, so a failed create leaves nothing to clean up.
        FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            // Disposing before Move is needed because FileShare.None keeps the temporary file
            // locked while it is open.
            using (output) { output.Write(bytes); output.Flush(true); }
            File.Move(temporary, path, false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Converts the editor selection into a zero-based first body paragraph and a paragraph count.
    /// Each paragraph is measured between its inner insertion positions. For example, a selection
    /// running exactly from the start of body paragraph 2 to the end of paragraph 4 returns (2, 3).
    /// </summary>
    internal static (int First, int Count) StaticContentsSelection(W.Controls.RichTextBox editor, DocumentContent source)
    {
        if (editor.Selection.IsEmpty)
            throw new InvalidDataException("Selezionare i paragrafi interi del sommario statico, compreso il titolo se deve essere sostituito.");
        WD.Paragraph[] paragraphs = IndexBodyParagraphs(editor.Document, source);
        WD.TextRange containing = editor.Selection;
        WD.TextPointer selectionStart = containing.Start, selectionEnd = containing.End;
        (WD.TextPointer Start, WD.TextPointer End)[] ranges = [.. paragraphs.Select(p =>
            (p.ContentStart.GetInsertionPosition(WD.LogicalDirection.Forward),
             p.ContentEnd.GetInsertionPosition(WD.LogicalDirection.Backward)))];
        // First is the paragraph that holds the selection start. Last is the final paragraph that
        // begins before the selection end and ends at or after its start.
        int first = Array.FindIndex(ranges, p => selectionStart.CompareTo(p.Start) >= 0 && selectionStart.CompareTo(p.End) <= 0);
        int last = Array.FindLastIndex(ranges, p => p.Start.CompareTo(selectionEnd) < 0 && p.End.CompareTo(selectionStart) >= 0);
        // The selection must begin exactly at the first paragraph's content start and reach at
        // least the last paragraph's content end.
        if (first < 0 || last < first || new WD.TextRange(ranges[first].Start, selectionStart).Text.Length != 0 ||
            selectionEnd.CompareTo(ranges[last].End) < 0)
            throw new InvalidDataException("La selezione deve comprendere paragrafi interi del corpo, dall’inizio del primo alla fine dell’ultimo.");
        // Only a trailing line break is allowed past the last paragraph, so a selection ending at
        // the next paragraph's start still counts, while one reaching into a table or another
        // block is refused.
        if (new WD.TextRange(ranges[last].End, selectionEnd).Text is not ("" or "\r\n" or "\n"))
            throw new InvalidDataException("La selezione comprende altri blocchi oltre ai paragrafi del corpo.");
        return (first, last - first + 1);
    }
    /// <summary>
    /// Replaces a selected static table of contents in a new copy. It holds four busy flags so
    /// field, contents and index jobs cannot overlap, and it validates the selection before any
    /// dialog so a bad selection fails at once.
    /// </summary>
    private async void RebuildSelectedContents()
    {
        if (_documentUpdateBusy || _textFieldsBusy || _embeddedContentsBusy || _embeddedIndexBusy) { SetStatus("Attendere il calcolo in corso."); return; }
        OpenDocument? state = Current; if (state is null) return;
        _documentUpdateBusy = _textFieldsBusy = _embeddedContentsBusy = _embeddedIndexBusy = true;
        try
        {
            DocumentContent source = GetContent(state); string before = DocumentContents.Fingerprint(source);
            (int first, int count) = StaticContentsSelection(state.Editor, source);
            DocumentContentsDialog dialog = new(null, true) { Owner = this };
            if (dialog.ShowDialog() != true) { state.Editor.Focus(); return; }
            DocumentContentsOptions options = dialog.Capture(); UpdateStatus();
            SetStatus("Ricostruzione del sommario selezionato con aggiornamento congiunto di campi e indici.");
            // Pagination of fields, contents and analytical indexes is supplied as callbacks
            // wrapped in completed tasks for the asynchronous preparation.
            DocumentContentsReplacementPreview preview = await Task.Run(() => DocumentContentsReplacement.PrepareAsync(source, first, count, options,
                document => Task.FromResult(CaptureTextFieldPagination(document)), document => Task.FromResult(CaptureContentsPagination(document)),
                (document, plan) => Task.FromResult(CaptureAnalyticalIndexPagination(document, plan))));
            if (!IsLoaded) return; UpdateStatus();
            EditorReview review = new("Verifica ricostruzione del sommario selezionato", preview.Description, true) { Owner = this };
            // Cancelling the review returns focus to the source editor and opens no copy.
            if (review.ShowDialog() != true) { state.Editor.Focus(); return; }
            UpdateStatus(); OpenRebuiltContentsCopy(GetContent(state), preview);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) {
            if (IsLoaded) ShowError("Sommario non ricostruito. La sorgente è conservata.", ex);
        }
        finally { _documentUpdateBusy = _textFieldsBusy = _embeddedContentsBusy = _embeddedIndexBusy = false; }
    }
    /// <summary>
    /// Applies the replacement in a new tab that must be saved under a new name, then puts the
    /// caret on the rebuilt contents by looking up preview.FirstParagraph among the copy's body
    /// paragraphs.
    /// </summary>
    internal void OpenRebuiltContentsCopy(DocumentContent source, DocumentContentsReplacementPreview preview)
    {
        OpenDocument copy = AddDocument(DocumentContentsReplacement.Apply(source, preview));
        copy.RequireSaveAs = true;
        copy.SuggestedFileName = "documento-sommario-ricostruito.tadoc";
        copy.Dirty = true; UpdateTab(copy); UpdateStatus();
        WD.Paragraph destination = IndexBodyParagraphs(copy.Editor.Document, GetContent(copy))[preview.FirstParagraph];
        copy.Editor.CaretPosition = destination.ContentStart; copy.Editor.Focus(); destination.BringIntoView();
        SetStatus("Sommario ricostruito nella copia completa. La sorgente e la sua cronologia restano disponibili.");
    }
    /// <summary>
    /// Resolves commands.json in a Syvolor folder under local application data, or throws
    /// IOException. The root must be a fully qualified local file path; for example,
    /// "\\server\share" fails the prefix check.
    /// </summary>
    private static string CommandsSettingsPath
    {
        get
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(root) || !Path.IsPathFullyQualified(root) || root.StartsWith(@"\\", StringComparison.Ordinal) || (Uri.TryCreate(root, UriKind.Absolute, out Uri? rootUri) && (!rootUri.IsFile || rootUri.IsUnc)))
                throw new IOException("La cartella locale per la personalizzazione non è disponibile.");
            string folder = Path.Combine(root, "Syvolor");
            // A reparse point on the root or on the Syvolor folder is rejected, so the settings
            // file is never reached through a link to another location.
            if (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0 || Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("La cartella delle personalizzazioni deve essere locale e non un collegamento.");
            string path = Path.Combine(folder, "commands.json");
            // The file is checked only when it exists, so the first save can still create it.
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Il file delle personalizzazioni non può essere un collegamento.");
            return path;
        }
    }
    /// <summary>
    /// Runs once per window. The flag is set before any work, so a failure part way through is not
    /// repeated. Without a menu whose cleaned header is "Strumenti", it stops after a status
    /// message, before any keyboard handler, toolbar or settings are added.
    /// </summary>
    private void InitializeCustomCommands()
    {
        if (_customCommandsInitialized) return;
        _customCommandsInitialized = true;
        MenuItem? tools = MainMenu.Items.OfType<MenuItem>().FirstOrDefault(m =>
            Customization.CustomCommandRules.CleanHeader(m.Header) == "Strumenti");
        if (tools == null) { SetStatus("Personalizzazione comandi non disponibile: menù Strumenti assente."); return; }
        tools.Items.Add(new Separator());
        MenuItem palette = new() { Header = "Cerca un _comando…", InputGestureText = "Ctrl+Q" };
        palette.Click += (_, _) => OpenCommandPalette();
        MenuItem customize = new() { Header = "_Personalizza comandi e barra…" };
        customize.Click += (_, _) => OpenCommandCustomization();
        tools.Items.Add(palette); tools.Items.Add(customize);
        new CommandMenuRegistration { Window = this, Palette = palette, Customize = customize }.Register(MainMenu.Items, []);
        // Numbering runs after the two new items are added, so they are counted in the Strumenti
        // level.
        NumberSelectionRibbonControls(MainMenu.Items);
        if (Content is DockPanel dock)
        {
            _personalToolBarTray = new ToolBarTray { IsLocked = true };
            AutomationProperties.SetName(_personalToolBarTray, "Barra dei comandi personali");
            _personalToolBar = new ToolBar
            {
                Header = "Comandi",
                Focusable = false
            };
            AutomationProperties.SetName(_personalToolBar, "Comandi personali, ricerca e personalizzazione");
            AutomationProperties.SetHelpText(_personalToolBar, "Usa Tab per raggiungere i pulsanti e le frecce per muoverti nella barra. Ctrl+Q apre la ricerca comandi.");
            _personalToolBarTray.ToolBars.Add(_personalToolBar); DockPanel.SetDock(_personalToolBarTray, Dock.Top);
            // The tray goes just after the menu; if the menu is not a child of the panel, IndexOf
            // returns -1 and the tray goes first.
            int menuIndex = dock.Children.IndexOf(MainMenu); dock.Children.Insert(Math.Max(0, menuIndex + 1), _personalToolBarTray);
        }
        PreviewKeyDown += CustomCommands_PreviewKeyDown;
        Customization.CustomCommandSettings first = RestoreCustomCommandSettings();
        ApplyCustomCommandSettings(first);
    }
    /// <summary>
    /// Gives every visible menu item its position and the size of its level, so screen readers
    /// announce "3 di 12"; separators and hidden items are not counted. Runs down the whole tree.
    /// </summary>
    private static void NumberSelectionRibbonControls(ItemCollection items)
    {
        // Each level is numbered from 1 on its own; submenus of hidden items are never visited.
        MenuItem[] visible = items.OfType<MenuItem>().Where(m => m.Visibility == Visibility.Visible).ToArray();
        for (int i = 0; i < visible.Length; i++)
        {
            AutomationProperties.SetPositionInSet(visible[i], i + 1);
            AutomationProperties.SetSizeOfSet(visible[i], visible.Length);
            NumberSelectionRibbonControls(visible[i].Items);
        }
    }
    private void OpenCommandPalette()
    {
        Customization.CommandPaletteDialog dialog = new(_customCommandRegistry.Values.OrderBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase).ToArray()) { Owner = this };
        // After a command runs, focus is left to that command; on cancel it returns to the editor.
        if (dialog.ShowDialog() == true && dialog.SelectedCommandId is string id) ExecuteAppCommand(id);
        else Current?.Editor.Focus();
    }
    private void OpenCommandCustomization()
    {
        Customization.CustomizeCommandsDialog dialog = new(
            _customCommandRegistry.Values.OrderBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            _customCommandSettings, ExistingGestureConflict) { Owner = this };
        // The dialog gets ExistingGestureConflict so it can test shortcut conflicts while the user
        // edits.
        if (dialog.ShowDialog() != true || dialog.Result is not Customization.CustomCommandSettings proposed)
        { Current?.Editor.Focus(); return; }
        try
        {
            // If normalisation had to change anything, the whole proposal is refused instead of
            // saving altered settings.
            Customization.CustomCommandSettings cleared = NormalizeCustomCommandSettings(proposed, out bool changed);
            if (changed) throw new InvalidDataException("Alcune impostazioni non sono disponibili o sono in conflitto. Riapri Personalizza per assegnare combinazioni libere.");
            // Saving before applying means a failed save leaves the previous settings active, as
            // the error message says.
            SaveCustomCommandSettings(cleared);
            ApplyCustomCommandSettings(cleared);
            SetStatus("Comandi personali salvati sul computer. Ctrl+Q e Guida restano disponibili.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ShowError("Personalizzazione non salvata. Le impostazioni precedenti restano attive.", ex); }
        Current?.Editor.Focus();
    }
}
