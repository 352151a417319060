/*
 * Handles page-section editing, RTF saving, session recovery, opening documents at startup, and
 * building analytical and structured index copies for the main editor window. Session recovery
 * uses a 30-second background timer to capture every open tab on the UI thread and hand the
 * snapshot to DocumentSessionRecovery, writing on the thread pool through the shared
 * _recoveryWrites gate. The flag _recoveryClosing is set on close or exit, and every await
 * re-checks it before touching the UI. Restoring and index generation never change the source tab:
 * they open new dirty tabs that must be saved under a new name. The two index commands share
 * _structuredIndexBusy, so only one background search runs at a time.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Non-RTF paths go through DocumentFormats after the user accepts its export warnings. RTF
    /// paths are serialized through a WPF RichTextBox instead. Declining either prompt throws
    /// OperationCanceledException, so control never reaches a write.
    /// </summary>
    private void SaveEditorDocument(OpenDocument state, DocumentContent content, string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".rtf", StringComparison.OrdinalIgnoreCase))
        {
            var exportWarnings = DocumentFormats.GetExportWarnings(content, path);
            if (exportWarnings.Count > 0 && MessageBox.Show(this, string.Join(Environment.NewLine, exportWarnings) + "\nContinuare il salvataggio?", "Verifica formato di destinazione", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                throw new OperationCanceledException("Salvataggio annullato. Il documento resta aperto.");
            DocumentFormats.Save(content, path);
            return;
        }
        // The RTF confirmation is shown before validation or conversion, so declining it costs no
        // work.
        if (MessageBox.Show(this, "RTF conserva solo gli elementi gestiti dal lettore Windows. Le impostazioni e le sezioni di pagina, con le loro testate, non vengono esportate in RTF. Gli oggetti formula Word, note, metadati e proprietà specifiche di TADOC possono essere persi. Per conservare formule native scegliere DOCX o TADOC. Conservare una copia TADOC completa. Salvare comunque in RTF?", "Conferma formato RTF", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            throw new OperationCanceledException("Salvataggio RTF annullato. Il documento resta aperto.");
        // The content is validated before conversion, so invalid content fails here and not inside
        // the WPF adapter.
        DocumentModel.Validate(content);
        var richTextBox = new RichTextBox { IsDocumentEnabled = false, Document = WpfRichAdapter.Create(content) };
        using var buffer = new MemoryStream();
        // RTF is produced into memory first, so the size limit can be checked before anything
        // touches the target path.
        new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd).Save(buffer, DataFormats.Rtf);
        // The limit is 8 * 1024 * 1024 = 8,388,608 bytes. Exceeding it throws before
        // BrailleToolControls.Save runs, so an existing file at path is left as it was.
        if (buffer.Length > 8 * 1024 * 1024) throw new InvalidDataException("RTF esportato oltre il limite di otto megabyte; nessun file è stato sovrascritto.");
        BrailleToolControls.Save(path, buffer.ToArray());
    }
    /// <summary>
    /// A sectionStart below 1 means the document's own first section, so the layout is set
    /// document-wide. Any other value previews and applies a section starting at that zero-based
    /// paragraph index.
    /// </summary>
    private void CommitPageStoryLayout(DocumentContent before, DocumentPageLayout layout, int sectionStart, string title, string details)
    {
        var updated = sectionStart < 1
            ? DocumentPages.SetLayout(before, layout)
            : DocumentSections.Apply(before, DocumentSections.Preview(before, sectionStart, layout));
        // The description shows the index one-based: sectionStart 4 reads "Sezione dal paragrafo
        // 5".
        CommitStructure(title, before, updated, (sectionStart < 1 ? "Prima sezione del documento." : $"Sezione dal paragrafo {sectionStart + 1}.") + "\n" + details);
    }
    private void ManagePageSections()
    {
        var state = Current; if (state == null) return;
        var before = GetContent(state);
        var sections = DocumentSections.Ranges(before);
        // The label treats EndParagraphIndex as exclusive and shows it one-based inclusive. For
        // example, start 0 and end 3 reads "Dal paragrafo 1 al 3", and equal indexes are shown as
        // a section without paragraphs.
        var labels = sections.Select((s, i) => $"Sezione {i + 1}. " + (s.EndParagraphIndex == s.StartParagraphIndex ? "Senza paragrafi. " : $"Dal paragrafo {s.StartParagraphIndex + 1} al {s.EndParagraphIndex}. ") + $"Foglio {s.Layout.PhysicalWidth:0.##} per {s.Layout.PhysicalHeight:0.##} millimetri.").ToArray();
        var dialog = new StructureManagerDialog("Sezioni di pagina", labels, "_Impostazioni della sezione", "_Testate della sezione", "_Rimuovi inizio di sezione", "_Nuova sezione…") { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // ActionIndex 3 is the only action that ignores the selected section, because it asks for
        // a new start paragraph.
        if (dialog.ActionIndex == 3)
        {
            // Paragraph 0 always begins the first section, so a new section needs at least a
            // second body paragraph to start on.
            if (before.Paragraphs.Count < 2) throw new InvalidDataException("Servono almeno due paragrafi del corpo per creare una nuova sezione.");
            // The options skip the first paragraph, so option i stands for paragraph index i + 1.
            // Paragraphs that already start a section are marked but remain selectable.
            var options = before.Paragraphs.Skip(1).Select((p, i) => $"Paragrafo {i + 2}: {LimitToFiveLines(p.Text)}" + (p.SectionPageLayout == null ? "" : ". Inizio di sezione già presente")).ToArray();
            var choice = new StructureManagerDialog("Scegli il paragrafo di inizio della sezione", options, "_Imposta una nuova sezione qui") { Owner = this };
            if (choice.ShowDialog() != true) return;
            // Selecting the first option (SelectedIndex 0) gives start 1, shown to the user as
            // "Paragrafo 2". The editor is seeded with the layout currently in effect at that
            // paragraph.
            int start = choice.SelectedIndex + 1;
            EditSectionPage(before, start, DocumentSections.LayoutAt(before, start));
            return;
        }
        // Every remaining action works on the section chosen in the first dialog, identified by
        // its start paragraph.
        int section = sections[dialog.SelectedIndex].StartParagraphIndex;
        if (dialog.ActionIndex == 2)
        {
            // Section 0 has no section-start mark to remove, since its layout is the document
            // layout.
            if (section == 0) throw new InvalidDataException("La prima sezione è il documento: usa Impostazione pagina per modificarla.");
            // Previewing with a null layout yields a removal plan. CommitStructure receives the
            // preview description for confirmation.
            var preview = DocumentSections.Preview(before, section, null);
            CommitStructure("Verifica rimozione della sezione", before, DocumentSections.Apply(before, preview), preview.Description);
        }
        else if (dialog.ActionIndex == 1) ManagePageStoriesInLayout(section == 0 ? -1 : section);
        else if (section == 0) PageSettings();
        else EditSectionPage(before, section, sections[dialog.SelectedIndex].Layout);
    }
    private void EditSectionPage(DocumentContent before, int start, DocumentPageLayout p)
    {
        // Numbers are shown in the current culture, so the values the user sees and edits use the
        // local decimal separator.
        static string N(double value) => value.ToString(CultureInfo.CurrentCulture);
        var dialog = new EditorForm("Pagina della sezione dal paragrafo " + (start + 1),
            ("width", "Larghezza foglio in mm", N(p.WidthMillimeters)), ("height", "Altezza foglio in mm", N(p.HeightMillimeters)), ("landscape", "Orientamento orizzontale: sì o no", p.Landscape ? "sì" : "no"),
            ("left", "Margine sinistro in mm", N(p.MarginLeft)), ("right", "Margine destro in mm", N(p.MarginRight)), ("top", "Margine superiore in mm", N(p.MarginTop)), ("bottom", "Margine inferiore in mm", N(p.MarginBottom)),
            ("header", "Distanza intestazione dal bordo in mm", N(p.HeaderDistance)), ("footer", "Distanza piè di pagina dal bordo in mm", N(p.FooterDistance)), ("first", "Prima pagina della sezione con testate diverse: sì o no", p.DifferentFirstPage ? "sì" : "no")) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // The with expression copies p and replaces only the listed fields, so properties not
        // edited here, such as the six headers, carry over unchanged. Ranges passed to Number are
        // 50–550 mm for the sheet and 0–500 mm for margins and header or footer distances.
        var layout = p with { WidthMillimeters = Number(dialog["width"], 50, 550), HeightMillimeters = Number(dialog["height"], 50, 550), Landscape = Yes(dialog["landscape"]), MarginLeft = Number(dialog["left"], 0, 500), MarginRight = Number(dialog["right"], 0, 500), MarginTop = Number(dialog["top"], 0, 500), MarginBottom = Number(dialog["bottom"], 0, 500), HeaderDistance = Number(dialog["header"], 0, 500), FooterDistance = Number(dialog["footer"], 0, 500), DifferentFirstPage = Yes(dialog["first"]) };
        // The same preview object is used for both the description and the Apply call, so the user
        // confirms exactly the change that gets applied.
        var preview = DocumentSections.Preview(before, start, layout);
        CommitStructure("Verifica impostazioni della sezione", before, DocumentSections.Apply(before, preview), preview.Description + "\nLe sei testate sono conservate e si modificano da Testate della sezione. Margini speculari e varianti pari si impostano per tutto il documento.");
    }
    private static string RecoveryDirectory => UserDataDirectory.FilePath("Recupero-sessioni");
    private void InitializeSessionRecovery()
    {
        // The first top-level menu item is assumed to be a MenuItem; the cast throws otherwise.
        var file = (MenuItem)MainMenu.Items[0];
        AddCommand(file, "Salva sessione di recupero _adesso", SaveRecoveryNow);
        AddCommand(file, "_Ripristina una sessione di recupero…", RestoreRecoverySession);
        // Timer setup and the first catalog read wait for Loaded. When SuppressWelcomeForChecks is
        // set, neither the timer nor the catalog read runs.
        Loaded += async (_, _) =>
        {
            if (SuppressWelcomeForChecks) return;
            // Background priority lets the 30-second tick yield to input and rendering on the
            // dispatcher.
            _recoveryTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(30) };
            // WriteRecovery catches its own failures except OutOfMemoryException, so a failed tick
            // only updates the status line.
            _recoveryTimer.Tick += async (_, _) => await WriteRecovery(false);
            _recoveryTimer.Start();
            // Se la finestra viene chiusa prima della fine della lettura il risultato è ignorato.
            try
            {
                // The catalog is read on the thread pool. After the await, _recoveryClosing
                // decides whether the result may still reach the status bar.
                var catalog = await Task.Run(() => DocumentSessionRecovery.Catalog(RecoveryDirectory));
                if (!_recoveryClosing && (catalog.Sessions.Count > 0 || catalog.Warnings.Count > 0)) SetStatus($"Sessioni di recupero disponibili: {catalog.Sessions.Count}. File, Ripristina una sessione di recupero. Avvisi: {catalog.Warnings.Count}.");
            }
            catch (Exception exception) when (exception is not OutOfMemoryException) { if (!_recoveryClosing) SetStatus("Catalogo del recupero non disponibile: " + exception.Message); }
        };
        // Setting the flag first makes pending awaits return quietly. BeginClose's returned task
        // is ignored here; SaveSessionBeforeExit is the path that waits on it.
        Closed += (_, _) => { _recoveryClosing = true; _recoveryTimer?.Stop(); _recoveryWrites.BeginClose(); };
    }
    private EditorSession? CaptureSession()
    {
        // Only tabs whose Tag is an OpenDocument are captured, in tab order. That order defines
        // ActiveDocumentIndex.
        var targets = DocumentTabs.Items.Cast<TabItem>().Select(t => t.Tag).OfType<OpenDocument>().ToArray();
        if (targets.Length == 0) return null;
        // Exceeding the format's document limit fails the whole capture rather than silently
        // dropping tabs.
        if (targets.Length > DocumentSessionFormat.MaximumDocuments) throw new InvalidDataException("Recupero automatico limitato a 32 documenti aperti. Salvare i documenti aggiuntivi separatamente.");
        var documents = new List<SessionDocument>();
        foreach (var state in targets)
        {
            // Lo snapshot e la posizione del cursore appartengono alla stessa scheda nella
            // stessa chiamata sincronizzata; non viene mescolato contenuto di schede diverse.
            var content = GetContent(state);
            // The caret is stored as a symbol offset from ContentStart and clamped to
            // 0..10,000,000. OpenRecoveredSession clamps it again against the restored document
            // length.
            int offset = Math.Clamp(state.Editor.Document.ContentStart.GetOffsetToPosition(state.Editor.CaretPosition), 0, 10_000_000);
            documents.Add(new SessionDocument(content, state.Path, state.LabelOverride ?? state.Label, offset, state.Zoom, state.Dirty));
        }
        // Avvio vuoto, senza modifiche e senza metadati: non rinnova inutilmente l’elenco.
        if (targets.Length == 1 && !targets[0].Dirty && targets[0].Path == null && targets[0].LabelOverride == null
            && documents[0].Document.Title.Length == 0 && documents[0].Document.Author.Length == 0
            && documents[0].Document.Paragraphs.All(p => p.Text.Length == 0 && p.Style == ParagraphStyle.Normal)
            && (documents[0].Document.Notes?.Count ?? 0) == 0
            && (documents[0].Document.Tables?.Count ?? 0) == 0
            && (documents[0].Document.Images?.Count ?? 0) == 0)
            return null;
        // The generation increases only when a session is actually returned, and checked makes an
        // overflow throw instead of wrapping. Array.IndexOf gives -1 when Current is not among the
        // targets, and Math.Max turns that into 0.
        return new EditorSession(_recoveryId, checked(++_recoveryGeneration), DateTimeOffset.UtcNow, Math.Max(0, Array.IndexOf(targets, Current)), documents.AsReadOnly());
    }
    /// <summary>
    /// async void is needed here because the handler is wired as a plain menu command. Exceptions
    /// are already handled inside WriteRecovery.
    /// </summary>
    private async void SaveRecoveryNow() => await WriteRecovery(true);
    private async Task WriteRecovery(bool requested)
    {
        try
        {
            if (_recoveryClosing) return;
            int documentCount = 0;
            // The factory runs CaptureSession on the calling UI thread because it reads editor
            // state; only the file write moves to the thread pool. Returning null tells WriteAsync
            // there is nothing to write.
            if (await _recoveryWrites.WriteAsync(requested, () =>
                {
                    var session = CaptureSession();
                    if (session == null) { if (requested) SetStatus("Nessun documento con contenuto da conservare nella sessione."); return null; }
                    // documentCount is set inside the factory so the success message reports the
                    // count of the session actually written.
                    documentCount = session.Documents.Count;
                    return Task.Run(() => DocumentSessionRecovery.Save(RecoveryDirectory, session));
                }) && requested && !_recoveryClosing) SetStatus($"Sessione locale conservata: {documentCount} documenti. Gli originali non sono stati sovrascritti.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (_recoveryClosing) return;
            // An explicit request gets an error dialog, while a timer failure only changes the
            // status line so autosave never interrupts typing.
            if (requested) ShowError("Sessione di recupero non aggiornata. Le copie precedenti restano conservate.", exception);
            else SetStatus("Recupero automatico non aggiornato: " + exception.Message + ". Salvare i documenti separatamente.");
        }
    }
    private void SaveSessionBeforeExit()
    {
        // The flag and timer are stopped before waiting, so no new background write can start
        // after the final capture below.
        _recoveryClosing = true;
        _recoveryTimer?.Stop();
        var outstanding = _recoveryWrites.BeginClose();
        if (SuppressWelcomeForChecks) return;
        try
        {
            // Failure of the pending write is ignored, because the synchronous save that follows
            // supersedes it.
            try { outstanding.GetAwaiter().GetResult(); } catch (Exception exception) when (exception is not OutOfMemoryException) { }
            // L’ultimo stato non viene scritto in background.
            var latest = CaptureSession();
            // The final save runs synchronously on the UI thread, so it finishes before exit
            // continues.
            if (latest is not null) DocumentSessionRecovery.Save(RecoveryDirectory, latest);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { ShowError("Ultimo recupero della sessione non aggiornato. Restano soltanto le copie precedenti già completate.", exception); }
    }
    private async void RestoreRecoverySession()
    {
        try
        {
            // Each await is followed by a _recoveryClosing check, so a window closed mid-restore
            // never shows dialogs or opens tabs.
            var catalog = await Task.Run(() => DocumentSessionRecovery.Catalog(RecoveryDirectory));
            if (_recoveryClosing) return;
            // With no sessions, the catalog warnings (if any) become the whole report.
            if (catalog.Sessions.Count == 0) { ShowReport("Recupero sessioni", catalog.Warnings.Count == 0 ? "Nessuna sessione conservata." : string.Join("\n", catalog.Warnings)); return; }
            var choice = new StructureManagerDialog("Scegli sessione da recuperare", catalog.Sessions.Select(s => $"{s.SavedUtc.ToLocalTime():g}. {s.DocumentCount} documenti. Generazione {s.Generation}.").ToArray(), "_Verifica e ripristina") { Owner = this };
            if (choice.ShowDialog() != true) return;
            var selected = catalog.Sessions[choice.SelectedIndex];
            // The session is loaded by id from the catalog entry the user picked. Warnings from
            // both the catalog and the load end up in the report.
            var recovered = await Task.Run(() => DocumentSessionRecovery.Load(RecoveryDirectory, selected.Id));
            if (!_recoveryClosing)
            {
            string report = $"Sessione verificata: {recovered.Session.SavedUtc.ToLocalTime():g}. Generazione {recovered.Session.Generation}.\n\nDOCUMENTI DELLA SESSIONE\n" + string.Join("\n", recovered.Session.Documents.Select((d, i) => $"{i + 1}. {d.Label ?? d.Document.Title}. {(d.WasDirty ? "Conteneva modifiche non salvate. " : "")}Origine: {d.OriginalPath ?? "Senza nome"}.")) + "\n\nOgni documento viene aperto come nuova copia completa. I percorsi originali sono solo informazioni: il recupero non li apre né li sovrascrive. Il salvataggio richiederà un nome nuovo. Le schede già aperte restano aperte.\n\nAVVISI\n" + string.Join("\n", catalog.Warnings.Concat(recovered.Warnings));
            // Nothing opens unless the user confirms the verification report.
            if (new EditorReview("Verifica il recupero della sessione", report, true) { Owner = this }.ShowDialog() != true) return;
            OpenRecoveredSession(recovered.Session);
            SetStatus($"Ripristinati {recovered.Session.Documents.Count} documenti in nuove copie. Avvisi: {recovered.Warnings.Count}.");
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { ShowError("Sessione non ripristinata.", exception); }
    }
    internal void OpenRecoveredSession(EditorSession session)
    {
        // All documents are validated before any tab is created, so an invalid document in the
        // middle opens nothing.
        foreach (var item in session.Documents) DocumentModel.Validate(item.Document);
        if (session.Documents.Count < 1 || session.Documents.Count > DocumentSessionFormat.MaximumDocuments || session.ActiveDocumentIndex < 0 || session.ActiveDocumentIndex >= session.Documents.Count) throw new InvalidDataException("Numero documenti o scheda attiva della sessione non valido.");
        // Se la validazione fallisce, nessuna nuova copia resta aperta. Le schede originali
        // restano intatte e chi chiama mostra l’esito senza sovrascrivere file o recuperi.
        var originalTabs = DocumentTabs.Items.Cast<TabItem>().ToHashSet();
        object? previous = DocumentTabs.SelectedItem;
        var added = new List<OpenDocument>();
        try
        {
            foreach (var item in session.Documents)
            {
                // AddDocument is given null as the path, and RequireSaveAs is set, so a recovered
                // copy can never overwrite its original file.
                var state = AddDocument(item.Document, null);
                state.Dirty = true; state.RequireSaveAs = true; state.SuggestedFileName = "Documento-recuperato.tadoc";
                state.LabelOverride = (item.Label ?? (string.IsNullOrWhiteSpace(item.Document.Title) ? "Documento" : item.Document.Title)) + " — recuperato";
                // Zoom is limited to 50–300 percent: a stored 400 becomes 300 and a scale of 3.0.
                state.Zoom = Math.Clamp(item.Zoom, 50, 300);
                state.Editor.LayoutTransform = new ScaleTransform(state.Zoom / 100d, state.Zoom / 100d);
                int length = state.Editor.Document.ContentStart.GetOffsetToPosition(state.Editor.Document.ContentEnd);
                // The caret offset is clamped to the restored document length, so a stored offset
                // beyond the end lands at ContentEnd.
                var caret = state.Editor.Document.ContentStart.GetPositionAtOffset(Math.Clamp(item.CaretOffset, 0, length), LogicalDirection.Forward);
                if (caret != null) state.Editor.Selection.Select(caret, caret);
                UpdateTab(state); added.Add(state);
            }
            // ActiveDocumentIndex was range-checked above, so it always indexes into added.
            DocumentTabs.SelectedItem = added[session.ActiveDocumentIndex].Tab;
            Current?.Editor.Focus();
            UpdateStatus();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The rollback removes only tabs outside the original snapshot, restores the previous
            // selection and rethrows for the caller to report.
            foreach (var tab in DocumentTabs.Items.Cast<TabItem>().Where(t => !originalTabs.Contains(t)).ToArray()) DocumentTabs.Items.Remove(tab);
            DocumentTabs.SelectedItem = previous;
            Current?.Editor.Focus(); UpdateStatus(); throw;
        }
    }
    internal void OpenStartupDocuments(IEnumerable<string> arguments)
    {
        // Only a single clean, unnamed tab counts as a placeholder to replace.
        var blank = DocumentTabs.Items.Count == 1 && Current is { Path: null, Dirty: false } ? Current : null;
        var failures = new List<(string Argument, Exception Error)>();
        foreach (var argument in arguments)
        {
            try
            {
                // Each argument is tried independently; a failure is recorded and the loop moves
                // on.
                OpenSelectedDocument(LocalDocumentPaths.FromArgument(argument));
                // The blank tab is removed only when a successful open made a different tab
                // current and the blank tab is still clean.
                if (blank is not null && !blank.Dirty && !ReferenceEquals(Current, blank))
                {
                    DocumentTabs.Items.Remove(blank.Tab);
                    // Tutti i file selezionati in Esplora vengono provati. Il primo documento utile,
                    // quindi anche il secondo o il terzo, sostituisce comunque una scheda vuota.
                    blank = null;
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException) { failures.Add((argument, exception)); }
        }
        // A single failure reports its own exception. Several failures are combined into one
        // IOException whose message lists each argument with its error.
        if (failures.Count == 1) ShowError("Apertura del documento da Esplora file non riuscita.", failures[0].Error);
        else if (failures.Count > 1) ShowError("Apertura da Esplora file non riuscita per i documenti elencati.", new IOException(string.Join(Environment.NewLine, failures.Select(failure => failure.Argument + " — " + failure.Error.Message))));
    }
    private async void CreateStructuredIndex()
    {
        // _structuredIndexBusy is shared with CreateAnalyticalIndex, so either command blocks the
        // other while a search runs.
        if (_structuredIndexBusy)
        {
            SetStatus("La ricerca dell'indice strutturato è già in corso.");
            return;
        }
        var state = Current;
        if (state is null)
            return;
        try
        {
            var source = GetContent(state);
            // When the document has no stored settings, the dialog gets null plus a flag telling
            // it so.
            var settings = DocumentStructuredIndex.ReadSettings(source);
            var dialog = new StructuredIndexDialog(settings, settings is null, false)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true)
                return;
            var capturedSettings = dialog.CaptureSettings();
            // The busy flag is set only after the dialog is accepted; the finally block clears it
            // on every exit path.
            _structuredIndexBusy = true;
            SetStatus("Ricerca delle voci per l'indice strutturato in corso.");
            // The search runs on the thread pool against the source snapshot taken before the
            // dialog.
            var plan = await Task.Run(() => DocumentStructuredIndex.Find(source, capturedSettings));
            if (!IsLoaded)
                return;
            // The plan is used only if the same tab is current and its content still hashes to the
            // fingerprint recorded in the plan; otherwise, edits made during the search would be
            // indexed against stale text.
            if (!ReferenceEquals(Current, state) || DocumentContents.Fingerprint(GetContent(state)) != plan.DocumentSha256)
                throw new InvalidOperationException("La sorgente è cambiata durante la ricerca: ripetere il comando sul documento corrente.");
            var pagination = CaptureAnalyticalIndexPagination(source, plan.SearchPlan);
            var preview = DocumentStructuredIndex.Preview(source, plan, pagination);
            var review = new EditorReview("Verifica indice analitico strutturato", preview.Description, true)
            {
                Owner = this
            };
            if (review.ShowDialog() != true)
            {
                SetStatus("Creazione dell’indice strutturato annullata. La sorgente resta aperta.");
                return;
            }
            // The tab is checked again because the review dialog gives the user time to switch
            // tabs.
            if (!ReferenceEquals(Current, state))
                throw new InvalidOperationException("La scheda sorgente è cambiata: riaprire l'indice sul documento corrente.");
            OpenStructuredIndexCopy(GetContent(state), preview);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Errors are shown only while the window is still loaded, because the await may finish
            // after closing.
            if (IsLoaded)
            {
                System.Windows.MessageBox.Show(this, exception.Message, "Indice strutturato non creato");
                SetStatus("Indice strutturato non creato. La sorgente resta aperta.");
            }
        }
        finally
        {
            _structuredIndexBusy = false;
        }
    }
    private async void CreateAnalyticalIndex()
    {
        if (_structuredIndexBusy) { SetStatus("La ricerca dell'indice è già in corso."); return; }
        var state = Current;
        if (state is null) return;
        try
        {
            // The snapshot taken here is what the background search and the later fingerprint
            // check compare against.
            var source = GetContent(state);
            var dialog = new DocumentAnalyticalIndexDialog(false) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            string[] terms = dialog.CaptureTerms(); var options = dialog.CaptureOptions();
            _structuredIndexBusy = true;
            SetStatus("Ricerca delle voci per l'indice analitico in corso.");
            var plan = await Task.Run(() => DocumentAnalyticalIndex.Find(source, terms, options));
            if (!IsLoaded) return;
            // As for the structured index, the result counts only for the same tab with the same content.
            if (!ReferenceEquals(Current, state) || DocumentContents.Fingerprint(GetContent(state)) != plan.DocumentSha256)
                throw new InvalidOperationException("La sorgente è cambiata durante la ricerca: ripetere il comando sul documento corrente.");
            // Pagination is captured from the current source after validation, so page references
            // match the content that was checked.
            var preview = DocumentAnalyticalIndex.Preview(source, plan, CaptureAnalyticalIndexPagination(source, plan));
            if (new EditorReview("Verifica indice analitico", preview.Description, true) { Owner = this }.ShowDialog() != true)
            { SetStatus("Creazione dell’indice annullata. La sorgente resta aperta."); return; }
            if (!ReferenceEquals(Current, state))
                throw new InvalidOperationException("La scheda sorgente è cambiata: riaprire l'indice sul documento corrente.");
            OpenAnalyticalIndexCopy(GetContent(state), preview);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (IsLoaded) { System.Windows.MessageBox.Show(this, exception.Message, "Indice analitico non creato"); SetStatus("Indice analitico non creato. La sorgente resta aperta."); }
        }
        finally { _structuredIndexBusy = false; }
    }
    /// <summary>
    /// Applying the preview to the source produces a new document in a new tab; the source tab is
    /// not changed. RequireSaveAs and Dirty force the user to choose a file name before the copy is
    /// saved.
    /// </summary>
    internal void OpenAnalyticalIndexCopy(DocumentContent source, DocumentAnalyticalIndexPreview preview)
    {
        var state = AddDocument(DocumentAnalyticalIndex.Apply(source, preview), null);
        state.RequireSaveAs = true;
        state.SuggestedFileName = "indice-analitico.tadoc";
        state.Dirty = true;
        UpdateTab(state);
        UpdateStatus();
        state.Editor.Focus();
        SetStatus("Indice analitico aperto in una nuova copia. Rigenerarlo dalla sorgente dopo le modifiche.");
    }
    /// <summary>
    /// Builds the structured index the same way as the analytical copy: a new dirty tab that
    /// requires Save As, leaving the source untouched.
    /// </summary>
    internal void OpenStructuredIndexCopy(DocumentContent source, DocumentStructuredIndexPreview preview)
    {
        var state = AddDocument(DocumentStructuredIndex.Apply(source, preview), null);
        state.RequireSaveAs = true;
        state.SuggestedFileName = "indice-strutturato.tadoc";
        state.Dirty = true;
        UpdateTab(state);
        UpdateStatus();
        state.Editor.Focus();
        SetStatus("Indice strutturato aperto in una nuova copia. La configurazione è conservata nel rapporto; rigenerare dalla sorgente dopo le modifiche.");
    }
    }
