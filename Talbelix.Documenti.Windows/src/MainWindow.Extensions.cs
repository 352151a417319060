/*
 * Adds the extended menu commands to the main window and implements several of their handlers.
 * These cover jumping from an embedded analytical index to an occurrence, refreshing every
 * embedded index into a copy, and preparing plain-text or transformed copies. The async handlers
 * share one pattern. They capture the current tab and a fingerprint of its content, do the heavy
 * work on a thread-pool task, then check that the window is still loaded and the same editor still
 * holds unchanged content. That check runs before showing a dialog and again before acting. The
 * `_embeddedIndexBusy` and `_embeddedContentsBusy` flags block overlapping runs and are cleared in
 * `finally` blocks. Most results open as a new dirty tab through `AddDocument`, leaving the source
 * tab as it was.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Runs from a menu item, but `AddCommand`'s try block only covers the synchronous part before
    /// the first await. That is why this `async void` method catches and reports its own
    /// exceptions.
    /// </summary>
    private async void NavigateEmbeddedIndex()
    {
        // Refuses to start while `_embeddedIndexBusy` is set, whether by a previous run of this
        // method or by `RefreshAllEmbeddedIndexes`. Without this, two resolves could race to move
        // the selection.
        if (_embeddedIndexBusy) { SetStatus("Attendere il calcolo dell’indice in corso."); return; }
        var state = Current; if (state == null) return;
        _embeddedIndexBusy = true;
        try
        {
            // The fingerprint is taken before any await, so `EnsureSameTarget` can later detect
            // edits made while the background work or the dialog was running.
            var source = GetContent(state); var sha = DocumentContents.Fingerprint(source);
            var paragraphs = IndexBodyParagraphs(state.Editor.Document, source);
            // `Array.IndexOf` returns -1 when the caret's paragraph is not among the indexed body
            // paragraphs; that value is passed to `Resolve` unchanged.
            int at = Array.IndexOf(paragraphs, state.Editor.CaretPosition.Paragraph);
            // `Resolve` runs off the UI thread. Awaiting from the UI thread resumes on it, so the
            // code after the await may touch WPF objects again.
            var locations = await Task.Run(() => DocumentEmbeddedIndex.Resolve(source, at));
            // The window may have closed during the await; in that case nothing is shown or
            // changed.
            if (!IsLoaded) { return; }
            // Builds one heading per location in the same order, so the dialog's selected index
            // maps directly onto `locations`.
            var labels = await Task.Run(() => locations.Select(DocumentEmbeddedIndex.OccurrenceHeading).ToArray());
            if (!IsLoaded) { return; }
            // Throws rather than returning, so a stale target ends in the catch block below, which
            // shows the message. The checks are: a tab still exists, it is the same editor
            // instance by reference, and the current content has the same fingerprint as when the
            // run started.
            void EnsureSameTarget()
            {
                var now = Current;
                if (now == null || !ReferenceEquals(now.Editor, state.Editor) || DocumentContents.Fingerprint(GetContent(now)) != sha)
                    throw new InvalidOperationException("L’indice è cambiato o il documento è stato modificato. Aprire di nuovo l’occorrenza.");
            }
            // Checked before the chooser appears, so the user is never asked to pick among
            // occurrences of a document that has since changed.
            EnsureSameTarget();
            int selected = 0;
            // With exactly one location the chooser is skipped and index 0 is used.
            if (locations.Count > 1)
            {
                var choice = new IndexDestinationDialog("Occorrenze della voce nel documento", labels,
                    "_Vai alla sorgente") { Owner = this };
                // Cancelling the chooser returns without touching the selection; the `finally`
                // block still clears the busy flag.
                if (choice.ShowDialog() != true) { return; }
                selected = choice.SelectedIndex;
            }
            // Checked again because the content may have changed while the chooser was open.
            EnsureSameTarget();
            // Passes a fresh `GetContent(state)` rather than the captured `source`; the second
            // check has just confirmed both have the same fingerprint.
            SelectIndexDestination(state, GetContent(state), locations[selected]);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Only reports when the window is still loaded. `OutOfMemoryException` is excluded by
            // the filter so it is not turned into a message box.
            if (IsLoaded) { MessageBox.Show(this, e.Message, "Occorrenza dell’indice"); SetStatus("Destinazione non raggiunta. " + e.Message); }
        }
        finally { _embeddedIndexBusy = false; }
    }

    /// <summary>
    /// Synchronous path for smoke tests. It skips the busy flag, the fingerprint checks and the
    /// chooser, and passes `row` straight to `Resolve`. An `occurrence` outside the resolved list
    /// throws from the indexer.
    /// </summary>
    internal void NavigateEmbeddedIndexForSmokeTest(int row, int occurrence = 0)
    {
        var state = Current ?? throw new InvalidOperationException("Nessuna scheda.");
        var source = GetContent(state);
        SelectIndexDestination(state, source, DocumentEmbeddedIndex.Resolve(source, row)[occurrence]);
    }
    internal void GoEmbeddedIndexForSmokeTest() => GoEmbeddedIndex();

    /// <summary>
    /// Sets both busy flags together, so it excludes embedded-index navigation and any operation
    /// guarded by `_embeddedContentsBusy`, and they exclude it.
    /// </summary>
    private async void RefreshAllEmbeddedIndexes()
    {
        if (_embeddedIndexBusy || _embeddedContentsBusy)
        {
            SetStatus("Attendere l’aggiornamento degli indici in corso."); return;
        }
        var state = Current; if (state == null) return;
        // Documents containing text fields are sent to `RefreshDocumentDerivedContent` instead,
        // and this method returns. The busy flags are not yet set at that point, so no reset is
        // needed.
        try { if (DocumentTextFields.HasFields(GetContent(state))) { RefreshDocumentDerivedContent(); return; } }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ShowError("Indici non aggiornati. Verificare il documento corrente.", ex); return; }
        _embeddedIndexBusy = _embeddedContentsBusy = true;
        try
        {
            var source = GetContent(state); var sha = DocumentContents.Fingerprint(source);
            // The two pagination captures are passed as callbacks wrapped in already-completed
            // tasks. They therefore run synchronously wherever `PrepareAsync` invokes them, and
            // the whole preparation runs on the thread pool.
            var preview = await Task.Run(() =>
                DocumentEmbeddedIndexes.PrepareAsync(source, document => Task.FromResult(CaptureContentsPagination(document)),
                    (document, plan) => Task.FromResult(CaptureAnalyticalIndexPagination(document, plan))));
            if (!IsLoaded) return;
            // Stricter than the navigation check. Besides the editor reference and fingerprint, it
            // also requires the same tab label and the same paragraph count.
            void EnsureUnchanged()
            {
                var now = Current;
                if (now == null || !ReferenceEquals(now.Editor, state.Editor) || now.Label != state.Label
                    || GetContent(now).Paragraphs.Count != source.Paragraphs.Count || DocumentContents.Fingerprint(GetContent(now)) != sha)
                    throw new InvalidOperationException("Il documento è cambiato. Aggiornamento degli indici annullato.");
            }
            EnsureUnchanged();
            // Shows the preview's description for confirmation; returning without acceptance
            // leaves the document untouched.
            var review = new EditorReview("Aggiorna tutti gli indici nel documento", preview.Description, true) { Owner = this };
            if (review.ShowDialog() != true) return;
            // Rechecked after the modal review so that edits made meanwhile are not overwritten by
            // a preview computed from older content.
            EnsureUnchanged();
            // Applies the preview to the current content, which the check above has just matched
            // against the fingerprint of the content the preview was built from.
            OpenAllEmbeddedIndexesCopy(GetContent(state), preview);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (IsLoaded) { MessageBox.Show(this, e.Message, "Aggiornamento degli indici"); SetStatus("Indici non applicati. " + e.Message); }
        }
        finally { _embeddedIndexBusy = _embeddedContentsBusy = false; }
    }

    /// <summary>
    /// Opens the result as a new tab and never writes into the source tab. `RequireSaveAs`, a
    /// suggested file name and `Dirty` make the user save the copy explicitly.
    /// </summary>
    internal void OpenAllEmbeddedIndexesCopy(DocumentContent source, EmbeddedIndexesPreview preview)
    {
        var copy = AddDocument(DocumentEmbeddedIndexes.Apply(source, preview), null);
        copy.RequireSaveAs = true; copy.SuggestedFileName = "documento-indici-aggiornati.tadoc"; copy.Dirty = true;
        UpdateTab(copy); UpdateStatus(); copy.Editor.Focus();
        SetStatus("Tutti gli indici inseriti aggiornati in una copia completa. La sorgente resta aperta.");
    }

    /// <summary>
    /// Blocks on `PrepareAsync` with `GetResult`. The callbacks return completed tasks, so the
    /// preparation does not rely on a UI continuation to finish.
    /// </summary>
    internal static EmbeddedIndexesPreview CompleteAllEmbeddedIndexesForSmokeTest(DocumentContent source) =>
        DocumentEmbeddedIndexes.PrepareAsync(source,
            candidate => Task.FromResult(CaptureContentsPagination(candidate)),
            (candidate, plan) => Task.FromResult(CaptureAnalyticalIndexPagination(candidate, plan))).GetAwaiter().GetResult();

    /// <summary>
    /// Appends a menu item whose click runs `action` inside a try block, reporting failures through
    /// `ShowError`. Only exceptions thrown before an async handler's first await reach this catch.
    /// The item is returned in case the caller needs it.
    /// </summary>
    private MenuItem AddCommand(MenuItem menu, string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) =>
        {
            try
            {
                action();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { ShowError("Operazione non riuscita.", ex); }
        };
        menu.Items.Add(item);
        return item;
    }

    /// <summary>
    /// Depends on menu order. Items 0, 1 and 2 must be the File, Edit and Format menus, and they
    /// are read before the Insert menu is inserted at index 3. View and Tools are looked up by
    /// header text, so that insertion does not affect them.
    /// </summary>
    private void InitializeExtendedCommands()
    {
        var file = (MenuItem)MainMenu.Items[0];
        // Puts the recent-documents submenu at position 2 of File. Every later File command is
        // appended after the existing items.
        file.Items.Insert(2, CreateRecentDocumentsMenu());
        AddCommand(file, "Impostazione _pagina…", PageSettings);
        AddCommand(file, "Intestazioni e piè di pagina…", ManagePageStories);
        AddCommand(file, "_Sezioni di pagina…", ManagePageSections);
        AddCommand(file, "Anteprima di s_tampa…", () => PrintDocument(true));
        AddCommand(file, "_Stampa su carta…", () => PrintDocument(false));

        var edit = (MenuItem)MainMenu.Items[1];
        AddCommand(edit, "Sostituisci con _anteprima…", ReplaceText);
        AddCommand(edit, "Cerca nel documento _completo…", FindFullDocument);
        AddCommand(edit, "Sostituzioni in _serie…", BatchReplace);
        AddCommand(edit, "Seleziona _paragrafo", () =>
        { var p = Current?.Editor.CaretPosition.Paragraph; if (p != null) Current.Editor.Selection.Select(p.ContentStart, p.ContentEnd); });
        AddCommand(edit, "Seleziona fino a fine _documento", () =>
        { var state = Current; if (state != null) state.Editor.Selection.Select(state.Editor.CaretPosition, state.Editor.Document.ContentEnd); });
        AddCommand(edit, "_Ordina righe…", SortText);
        // Adds one menu item per `CaseConversion` value. Each iteration's `mode` is captured
        // separately, so every item converts with its own mode.
        foreach (CaseConversion mode in Enum.GetValues<CaseConversion>())
        {
            // Any value other than `Upper` or `Lower` gets the title-case label. The conversion
            // always uses the "it-IT" culture.
            AddCommand(edit, mode switch { CaseConversion.Upper => "Testo in maiuscolo", CaseConversion.Lower => "Testo in minuscolo", _ => "Iniziali maiuscole" },
                () => TransformText(text => TextUtilities.ConvertCase(text, mode, "it-IT"), "Conversione maiuscole e minuscole"));
        }

        var format = (MenuItem)MainMenu.Items[2];
        format.Items.Add(new Separator());
        AddCommand(format, "_Carattere e colore…", CharacterFormat);
        AddCommand(format, "_Paragrafo…", ParagraphFormat);
        AddCommand(format, "_Tabulazioni…", EditParagraphTabStops);
        // When there is no tab, `Current?.Editor` yields null as the command target.
        AddCommand(format, "_Grassetto", () => EditingCommands.ToggleBold.Execute(null, Current?.Editor));
        AddCommand(format, "_Corsivo", () => EditingCommands.ToggleItalic.Execute(null, Current?.Editor));
        AddCommand(format, "_Sottolineato", () => EditingCommands.ToggleUnderline.Execute(null, Current?.Editor));
        AddCommand(format, "Elenco _puntato", () => EditingCommands.ToggleBullets.Execute(null, Current?.Editor));
        AddCommand(format, "Elenco _numerato", () => EditingCommands.ToggleNumbering.Execute(null, Current?.Editor));
        // One item per `TextAlignment` value; any value other than `Left`, `Right` or `Center` is
        // labelled as justified.
        foreach (TextAlignment captured in Enum.GetValues<TextAlignment>()) AddCommand(format,
            "Allineamento: " + captured switch { TextAlignment.Left => "a sinistra", TextAlignment.Right => "a destra", TextAlignment.Center => "centrato", _ => "giustificato" },
            () => SelectedParagraphs(p => p.TextAlignment = captured));
        // Toggles direction on each selected paragraph individually, so a mixed selection flips
        // each paragraph rather than making them all the same.
        AddCommand(format, "Scrittura da destra a sinistra", () => SelectedParagraphs(p =>
            p.FlowDirection = p.FlowDirection == FlowDirection.RightToLeft ? FlowDirection.LeftToRight : FlowDirection.RightToLeft));

        var insert = new MenuItem { Header = "_Inserisci" };
        MainMenu.Items.Insert(3, insert);
        // Flips `BreakPageBefore` per paragraph. `WpfVolumeBoundaries.RequireToggleAllowed` is
        // passed to `SelectedParagraphs` as an additional argument.
        AddCommand(insert, "Interruzione di _pagina", () => SelectedParagraphs(
            p => p.BreakPageBefore = !p.BreakPageBefore, WpfVolumeBoundaries.RequireToggleAllowed));
        // A horizontal line is drawn as a one-unit bottom border in the system text colour on each
        // selected paragraph, not as a separate element.
        AddCommand(insert, "Linea _orizzontale", () => SelectedParagraphs(p => { p.BorderBrush = SystemColors.WindowTextBrush;
            p.BorderThickness = new Thickness(0, 0, 0, 1); }));
        AddCommand(insert, "_Segnalibro…", AddBookmark);
        AddCommand(insert, "Vai a un segnal_ibro…", GoBookmark);
        AddCommand(insert, "Collegamento _interno al testo selezionato…", InsertInternalLink);
        AddCommand(insert, "Campo del documento: titolo, autore, oggetto…", InsertDocumentTextField);
        AddCommand(insert, "Vai alla _destinazione di un collegamento interno…", NavigateInternalLink);
        AddCommand(insert, "_Tabella…", InsertTable);
        AddCommand(insert, "_Immagine con descrizione…", InsertImage);
        AddCommand(insert, "_Nota a piè di pagina o finale…", InsertNote);
        AddCommand(insert, "_Sommario dei titoli e pagine in una copia", CreateContents);
        AddCommand(insert, "Inserisci o aggiorna sommario nel _documento…", InsertEmbeddedContents);
        AddCommand(insert, "Vai al titolo dal sommario _inserito", GoEmbeddedContentsHeading);
        AddCommand(insert, "Rimuovi sommario dal documento…", RemoveEmbeddedContents);
        AddCommand(insert, "Indice _analitico per termini in una copia…", CreateAnalyticalIndex);
        AddCommand(insert, "Indice analitico _strutturato…", CreateStructuredIndex);
        AddCommand(insert, "Inserisci o aggiorna indice per _termini nel documento…", InsertEmbeddedAnalyticalIndex);
        AddCommand(insert, "Inserisci o aggiorna indice _strutturato nel documento…", InsertEmbeddedStructuredIndex);
        AddCommand(insert, "Vai all’occorrenza dall’indice inserito…", NavigateEmbeddedIndex);
        AddCommand(insert, "Vai all’indice analitico inserito", GoEmbeddedIndex);
        AddCommand(insert, "Rimuovi indice analitico dal documento…", RemoveEmbeddedIndex);
        AddCommand(insert, "Aggiorna _tutti gli indici nel documento…", RefreshAllEmbeddedIndexes);
        AddCommand(insert, "_Numera o aggiorna i capitoli…", NumberChapters);
        AddCommand(insert, "Rimuovi numerazione gestita dei capitoli…", RemoveChapterNumbers);
        AddCommand(insert, "Vai alla _sorgente della voce indice…", NavigateIndexSource);
        AddCommand(insert, "Torna alla voce indice _precedente", ReturnToIndex);
        AddCommand(insert, "_Rigenera indice da una sorgente aperta…", RegenerateIndex);
        AddCommand(insert, "Ricostruisci il sommario statico selezionato…", RebuildSelectedContents);
        AddCommand(insert, "Carattere _Unicode…", InsertUnicode);
        AddCommand(insert, "_Collegamento…", InsertLink);

        // `First` throws if no top-level menu has this exact header, which would abort menu setup.
        var view = (MenuItem)MainMenu.Items.OfType<MenuItem>().First(m => m.Header.ToString() == "_Visualizza");
        AddCommand(view, "Mostra o nascondi barra di _stato", () =>
            DocumentStatusBar.Visibility = DocumentStatusBar.IsVisible ? Visibility.Collapsed : Visibility.Visible);
        AddCommand(view, "Pagina a larghezza _fissa", () =>
        {
            var state = Current;
            if (state != null)
            {
                // Fixes the page width at 794 and enables horizontal scrolling for content wider
                // than the view.
                state.Editor.Document.PageWidth = 794;
                state.Editor.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
        });
        AddCommand(view, "Testo a larghezza _finestra", () =>
        {
            var state = Current;
            if (state != null)
            {
                // Setting `PageWidth` to NaN lets the `FlowDocument` width follow the editor
                // again; horizontal scrolling is disabled to match.
                state.Editor.Document.PageWidth = double.NaN;
                state.Editor.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
        });

        // Opens the reading view on the current content only when a tab exists; otherwise the
        // command does nothing.
        AddCommand(view, "Vista di _lettura…", () => { if (Current is { } state) new ReadingViewDialog(GetContent(state)) { Owner = this }.ShowDialog(); });
        AddCommand(view, "_Aspetto e leggibilità…", () => new AppearanceDialog { Owner = this }.ShowDialog());

        var tools = (MenuItem)MainMenu.Items.OfType<MenuItem>().First(m => m.Header.ToString() == "_Strumenti");
        AddCommand(tools, "Aggiorna campi, sommario e indici…", RefreshDocumentDerivedContent);
        AddCommand(tools, "Campi del documento: aggiorna i valori", RefreshDocumentTextFields);
        AddCommand(tools, "Campi del documento: gestisci…", ManageDocumentTextFields);
        AddCommand(tools, "Braille: _impagina ed esporta BRF o PEF…", () =>
            AdvancedBraille_Click(this, new RoutedEventArgs()));
        AddCommand(tools, "Apri Braille già tradotto…", () => new BrailleReadyDialog(_brailleConfiguration, true) { Owner = this }.ShowDialog());
        AddCommand(tools, "Formula matematica o chimica in Braille italiano…", OpenMathBraille);
        AddCommand(tools, "Matematica: formule recuperate dal documento…", OpenRecoveredFormulas);
        AddCommand(tools, "Spartito MusicXML in Braille…", OpenMusicBraille);
        AddCommand(tools, "_Dattilobraille a sei tasti…", () => BrailleTyping_Click(this, new RoutedEventArgs()));
        AddCommand(tools, "Disegno _tattile sperimentale…", () => TactileGraphics_Click(this, new RoutedEventArgs()));
        // Opens the tactile scene dialog only when the raster dialog is accepted and produced a
        // scene. The scene is committed before `ShowDialog` so the dialog opens with that
        // geometry.
        AddCommand(tools, "Disegno tattile da _immagine a punti…", () =>
        { var raster = new TactileRasterDialog { Owner = this }; if (raster.ShowDialog() != true || raster.ResultScene is null) return; var scene = new TactileSceneDialog { Owner = this }; scene.CommitGeometryResult(raster.ResultScene); scene.ShowDialog(); });
        AddCommand(tools, "Prepara copia testuale completa per Braille e audio…", CreateAccessibleTextCopy);
        AddCommand(tools, "Braille: prepara copia con note, tabelle e formule…", CreateBrailleReadingCopy);
        AddCommand(tools, "Prepara tabulazioni per Braille…", PrepareTabsForBraille);
        AddCommand(tools, "Correggi libri TXT in serie…", () =>
        {
            var dialog = new OpenFileDialog { Title = "Scegli fino a venti libri TXT UTF-8",
                Filter = "Testo UTF-8|*.txt", Multiselect = true, CheckFileExists = true };
            if (dialog.ShowDialog(this) != true) return;
            // The twenty-file limit is enforced after selection. Choosing more shows a message and
            // opens nothing, so the user must select again.
            if (dialog.FileNames.Length > 20)
                MessageBox.Show(this, "Selezionare al massimo venti file per lotto.", "Correzione libri");
            else new OcrBatchCleanupDialog(dialog.FileNames) { Owner = this }.ShowDialog();
        });
        tools.Items.Add(new Separator());
        AddCommand(tools, "Impostazioni _voce e pronunce…", () => MediaSettings_Click(this, new RoutedEventArgs()));
        AddCommand(tools, "Esporta _WAV o MP3…", () => ExportAudio_Click(this, new RoutedEventArgs()));
        AddCommand(tools, "Esporta _DAISY 2.02…", () => ExportDaisy_Click(this, new RoutedEventArgs()));
        AddCommand(tools, "_OCR locale da immagini o PDF…", () => Ocr_Click(this, new RoutedEventArgs()));
        AddCommand(tools, "_Statistiche del testo…", Statistics);
        AddCommand(tools, "Analisi _Unicode…", UnicodeReport);
        AddCommand(tools, "Registro del recupero eBiblos…", ReviewEbiblosLedger);
        AddCommand(tools, "_Confronta con un altro file…", CompareDocument);
        AddCommand(tools, "_Calcolatrice…", Calculator);
        AddCommand(tools, "Foglio di _svolgimento matematico…", OpenMathWorksheet);
        AddCommand(tools, "Esplora _grafico da dati…", () =>
            new StudyChartDialog(Current is { } state ? GetContent(state).Tables : null) { Owner = this }.ShowDialog());
        AddCommand(tools, "Attiva o disattiva correttore di _Windows", () =>
        {
            var state = Current;
            if (state != null)
            {
                // Spell checking is toggled per editor, so other tabs keep their own setting.
                bool enabled = !SpellCheck.GetIsEnabled(state.Editor);
                SpellCheck.SetIsEnabled(state.Editor, enabled);
                SetStatus(enabled ? "Correttore di Windows attivato, se il dizionario della lingua è installato."
                    : "Correttore disattivato.");
            }
        });
    }

    /// <summary>
    /// The review text lists the projection's warnings before the full plain-text copy. On
    /// acceptance the projected document opens as a new dirty tab whose label adds a suffix to the
    /// source label.
    /// </summary>
    private void CreateAccessibleTextCopy()
    {
        var state = Current; if (state == null) return; var projected = AccessibleTextProjection.Project(GetContent(state));
        string text = "AVVISI\r\n" + string.Join("\r\n", projected.Warnings) + "\r\n\r\n" +
                      "COPIA TESTUALE COMPLETA\r\n" + projected.Document.ToPlainText();
        if (new EditorReview("Verifica la copia testuale", text, true) { Owner = this }.ShowDialog() != true) return;
        var copy = AddDocument(projected.Document);
        copy.LabelOverride = state.Label + " — copia testuale completa";
        copy.Dirty = true; UpdateTab(copy); UpdateStatus();
    }

    /// <summary>
    /// Refuses to work on the whole document when nothing is selected and the content has tables,
    /// notes, images or any non-empty page story. In that case it returns false with `text` set to
    /// "". A null collection compares as not greater than zero, so it counts as empty. An explicit
    /// selection always passes and yields the selected text.
    /// </summary>
    private bool TryPipelineText(OpenDocument state, out string text)
    {
        var content = GetContent(state);
        if (state.Editor.Selection.IsEmpty && (content.Tables?.Count > 0 || content.Notes?.Count > 0 || content.Images?.Count > 0
            || (content.PageLayout is { } layout && DocumentPages.Stories(layout).Any(p => p is not null && !string.IsNullOrEmpty(DocumentPages.PlainText(p))))))
        {
            text = "";
            MessageBox.Show(this, "Il documento contiene tabelle, note, immagini o testate di stampa. Usa Strumenti, Prepara copia testuale completa per Braille e audio, poi verifica il risultato. Puoi anche selezionare esplicitamente un tratto di testo.",
                "Preparazione del contenuto", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        text = state.Editor.Selection.IsEmpty ? content.ToPlainText() : state.Editor.Selection.Text;
        return true;
    }

    /// <summary>
    /// Unlike `TryPipelineText`, this makes no check for tables, notes or images. An empty
    /// selection yields the whole document's plain text, and no tab yields "".
    /// </summary>
    private string SelectedText()
    {
        var state = Current;
        if (state == null) return "";
        return state.Editor.Selection.IsEmpty ? GetContent(state).ToPlainText() : state.Editor.Selection.Text;
    }
    /// <summary>
    /// Opens a modal `EditorReview` showing `text`; nothing is returned to the caller.
    /// </summary>
    private void ShowReport(string title, string text) =>
        new EditorReview(title, text, false) { Owner = this }.ShowDialog();

    /// <summary>
    /// Applies `transform` to the selection, or to the whole text when nothing is selected, and
    /// shows original and result together for confirmation. On acceptance the result opens as a new
    /// plain-text document carrying the source's title and author, marked dirty. The source tab is
    /// never modified.
    /// </summary>
    private void TransformText(Func<string, string> transform, string title)
    {
        var state = Current; if (state == null) return;
        string original = SelectedText(), result = transform(original);
        string text = "ORIGINALE\r\n" + original + "\r\n\r\nRISULTATO\r\n" + result + "\r\n\r\nLa copia contiene testo semplice e non conserva formattazione, immagini, note o tabelle.";
        if (new EditorReview(title, text, true) { Owner = this }.ShowDialog() != true) return;
        var copy = AddDocument(DocumentContent.FromText(result, state.Title, state.Author));
        copy.Dirty = true; copy.LabelOverride = state.Label + " — copia trasformata"; UpdateTab(copy);
    }
}
