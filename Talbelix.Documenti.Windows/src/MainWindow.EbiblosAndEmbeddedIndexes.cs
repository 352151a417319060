/*
 * Builds, checks and opens eBiblos copies and the contents and index sections embedded in
 * documents, all from within the main window. Static helpers hand source bytes or a document to
 * the eBiblos writers and report whether a rewrite changed anything. The UI commands share a
 * pattern: take a snapshot of the active tab, do the heavy work in the background, re-check the
 * window and tab after each await, and then ask the user to confirm. Contents and index plans are
 * repaginated in a loop until they are ready, and the result always opens in a new dirty tab that
 * must be saved with Save As. The busy flags and the Current…State properties are shared by the
 * commands of each feature.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Mail;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Interop;
using System.Xml.Linq;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hands the original bytes and the edited document straight to the paragraph-topology writer,
    /// with no UI involved.
    /// </summary>
    internal static EbiblosParagraphTopologyRewriteResult
    PrepareParagraphTopologyEbiblosCopyForSmokeTest(
        byte[] source,
        DocumentContent edited)
    {
        return EbiblosParagraphTopologySourceWriter
            .FromEditedDocumentWithConservativeFallback(source, edited);
    }

    internal static bool HasEbiblosCopyChanges(
        EbiblosParagraphTopologyRewriteResult result)
    {
        // && binds tighter than ||, so this reads (base present and changed) || breaks changed. A
        // null BaseRewrite does not stop the break count from counting. Example: base null and 3
        // changed breaks gives true. The recursive call resolves to whichever overload matches
        // BaseRewrite's type.
        return result.BaseRewrite is not null &&
            HasEbiblosCopyChanges(result.BaseRewrite) ||
            result.ChangedParagraphBreaks != 0;
    }

    internal static EbiblosBibliographicParagraphTopologyRewriteResult
    PrepareComposedParagraphTopologyEbiblosCopyForSmokeTest(
        byte[] source,
        DocumentContent edited)
    {
        return EbiblosBibliographicParagraphTopologySourceWriter
            .FromEditedDocumentWithConservativeFallback(source, edited);
    }

    internal static bool HasEbiblosCopyChanges(
        EbiblosBibliographicParagraphTopologyRewriteResult result)
    {
        // The same shape as the topology check, plus bibliographic fields. Example: base null, 0
        // breaks and 2 changed fields gives true.
        return result.BaseRewrite is not null &&
            HasEbiblosCopyChanges(result.BaseRewrite) ||
            result.ChangedParagraphBreaks != 0 ||
            result.ChangedBibliographicFields != 0;
    }

    internal static EbiblosTailParagraphRewriteResult
    PrepareTailParagraphEbiblosCopyForSmokeTest(
        byte[] source,
        DocumentContent edited)
    {
        return EbiblosTailParagraphSourceWriter
            .FromEditedDocumentWithConservativeFallback(source, edited);
    }

    internal static bool HasEbiblosCopyChanges(
        EbiblosTailParagraphRewriteResult result)
    {
        // The tail rewrite counts as changed when its base changed or any paragraph was appended
        // or removed at the tail.
        return result.BaseRewrite is not null &&
            HasEbiblosCopyChanges(result.BaseRewrite) ||
            result.AppendedParagraphs != 0 ||
            result.RemovedTailParagraphs != 0;
    }

    internal static EbiblosMiddleParagraphRewriteResult
    PrepareMiddleParagraphEbiblosCopyForSmokeTest(
        byte[] source,
        DocumentContent edited)
    {
        return EbiblosMiddleParagraphSourceWriter
            .FromEditedDocumentWithConservativeFallback(source, edited);
    }

    internal static bool HasEbiblosCopyChanges(
        EbiblosMiddleParagraphRewriteResult result)
    {
        // The middle rewrite counts as changed when its base changed or any paragraph was inserted
        // or removed in the middle.
        return result.BaseRewrite is not null &&
            HasEbiblosCopyChanges(result.BaseRewrite) ||
            result.MiddleInsertedParagraphs != 0 ||
            result.MiddleRemovedParagraphs != 0;
    }

    internal static EbiblosBibliographicParagraphSpliceRewriteResult
    PrepareBibliographicSpliceEbiblosCopyForSmokeTest(
        byte[] source,
        DocumentContent edited)
    {
        return EbiblosBibliographicParagraphSpliceSourceWriter
            .FromEditedDocumentWithConservativeFallback(source, edited);
    }

    internal static bool HasEbiblosCopyChanges(
        EbiblosBibliographicParagraphSpliceRewriteResult result)
    {
        // Splice results combine field, middle and tail counters. Any single non-zero counter is
        // enough, even when BaseRewrite is null.
        return result.BaseRewrite is not null &&
            HasEbiblosCopyChanges(result.BaseRewrite) ||
            result.ChangedBibliographicFields != 0 ||
            result.MiddleInsertedParagraphs != 0 ||
            result.MiddleRemovedParagraphs != 0 ||
            result.AppendedParagraphs != 0 ||
            result.RemovedTailParagraphs != 0;
    }

    internal static EbiblosUniformBodyRewriteResult
    PrepareUniformBodyEbiblosCopyForSmokeTest(
        byte[] source,
        DocumentContent edited)
    {
        return EbiblosUniformBodySourceWriter
            .FromEditedDocumentWithConservativeFallback(source, edited);
    }

    internal static bool HasEbiblosCopyChanges(
        EbiblosUniformBodyRewriteResult result)
    {
        // Unlike the other overloads, this one chooses one source of truth rather than OR-ing the
        // two.
        var baseRewrite = result.BaseRewrite;
        // When a base rewrite exists, only the base decides, and this result's own flags are
        // ignored. Example: a base with no changes and BodyWasReplaced true gives false. When
        // there is no base, a replaced body or any non-zero fragment or paragraph count gives
        // true.
        return baseRewrite is null
            ? result.BodyWasReplaced || result.ChangedFragments != 0 ||
              result.InsertedParagraphs != 0 || result.RemovedParagraphs != 0
            : HasEbiblosCopyChanges(baseRewrite);
    }

    /// <summary>
    /// Thin wrapper so tests can run the plain writer without the window.
    /// </summary>
    internal static EbiblosPlainDocumentResult PreparePlainEbiblosForSmokeTest(
        DocumentContent document)
    {
        return EbiblosPlainDocumentWriter.Prepare(document);
    }

    /// <summary>
    /// The styled, layout and linked wrappers all return EbiblosFormattedDocumentResult, each from
    /// a different writer.
    /// </summary>
    internal static EbiblosFormattedDocumentResult PrepareStyledEbiblosForSmokeTest(
        DocumentContent document)
    {
        return EbiblosFormattedDocumentWriter.Prepare(document);
    }

    internal static EbiblosFormattedDocumentResult PrepareLayoutEbiblosForSmokeTest(
        DocumentContent document)
    {
        return EbiblosLayoutDocumentWriter.Prepare(document);
    }

    internal static EbiblosFormattedDocumentResult PrepareLinkedEbiblosForSmokeTest(
        DocumentContent document)
    {
        return EbiblosLinkedDocumentWriter.Prepare(document);
    }

    /// <summary>
    /// Prepares the new file with EbiblosFormattedDocumentWriter, the same writer as the styled
    /// test wrapper, not the plain one. The command runs in order: background prepare, report and
    /// confirm, pick a file name, write. It aborts silently whenever the tab or its content changed
    /// since the snapshot.
    /// </summary>
    private async void SavePlainEbiblos_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (Current is not { } state)
        {
            return;
        }

        // Only a MenuItem sender gets disabled during the work. Any other sender skips that step,
        // and the finally block skips re-enabling it.
        var action = sender as MenuItem;
        if (action is not null)
        {
            action.IsEnabled = false;
        }

        try
        {
            // The snapshot is read on the UI thread before Task.Run, so the background writer only
            // ever sees this copy.
            var snapshot = GetContent(state);
            SetStatus("Preparazione di un nuovo documento eBiblos con stili.");
            var prepared = await Task.Run(() =>
                EbiblosFormattedDocumentWriter.Prepare(snapshot));
            // An await lets the user switch tab or edit. Either change makes the prepared bytes
            // stale, so the command stops without saving.
            if (!ReferenceEquals(Current, state) ||
                HasCurrentSourceChanged(snapshot))
            {
                return;
            }

            var report =
                $"Nuovo eBiblos con stili: {prepared.ParagraphCount} paragrafi, {prepared.TextUnits} unità di testo e {prepared.BibliographicFields} campi bibliografici. Testo e bibliografia riletti e verificati. Enfasi, font, colori, lingua del testo, allineamenti, rientri, spaziature e tabulazioni sono stati riletti e verificati. Collegamenti web e mail verificati: {prepared.Recovery.RecoveredLinks}. Segnalibri di inizio paragrafo verificati: {prepared.Recovery.RecoveredBookmarks}. Le dimensioni non specificate usano il valore predefinito del profilo.\n\nLa riapertura nel programma originale deve ancora essere verificata. Il documento aperto resta disponibile. Scegliere un nome nuovo per la copia sperimentale.";
            // Cancel is the default result. The tab and source checks are repeated once the dialog
            // closes, so confirmation alone is not enough to continue.
            if (MessageBox.Show(this, report,
                "Verifica nuovo eBiblos con stili",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information,
                MessageBoxResult.Cancel) != MessageBoxResult.OK ||
                !ReferenceEquals(Current, state) ||
                HasCurrentSourceChanged(snapshot))
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Salva nuovo documento eBiblos con stili sperimentale",
                Filter = "Documento eBiblos|*.ebiblos",
                DefaultExt = ".ebiblos",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "Documento-formattato.ebiblos"
            };
            // ShowDialog returns bool?, and GetValueOrDefault treats a null result as a refusal.
            var confirmed = dialog.ShowDialog(this);
            if (!confirmed.GetValueOrDefault() ||
                !ReferenceEquals(Current, state) ||
                HasCurrentSourceChanged(snapshot))
            {
                return;
            }

            // FileMode.CreateNew fails when the file already exists, even if the dialog's
            // overwrite prompt was accepted. In that case the catch block reports the error and
            // nothing is replaced.
            using (var stream = new FileStream(
                dialog.FileName,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                // The prepared bytes are written in one call. Disposing the stream at the end of
                // the using block flushes them.
                stream.Write(prepared.Bytes);
            }
            SetStatus("Nuovo documento eBiblos con stili salvato: " + dialog.FileName);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The window may have closed during the await, so no dialog is shown once it is
            // unloaded.
            if (IsLoaded)
            {
                ShowError(
                    "Nuovo eBiblos con stili non salvato o scrittura interrotta. Usare TADOC, DOCX o EPUB per contenuti fuori da questo profilo. Un eventuale nuovo file incompleto non sostituisce l’originale.",
                    ex);
            }
        }
        finally
        {
            if (action is not null)
            {
                action.IsEnabled = true;
            }

            // Focus returns to whichever tab is current now, which need not be the one that
            // started the command.
            Current?.Editor.Focus();
        }
    }

    /// <summary>
    /// Opens the recovered document as a new tab marked dirty and flagged RequireSaveAs, with a
    /// suggested .tadoc name and a label that states where it came from.
    /// </summary>
    internal void OpenRecoveredEbiblos(
        EbiblosRecoveryResult recovery,
        string sourceName)
    {
        var opened = AddDocument(recovery.Document);
        opened.LabelOverride = sourceName + " — recupero eBiblos";
        opened.RequireSaveAs = true;
        opened.SuggestedFileName = sourceName + "-recuperato.tadoc";
        opened.Dirty = true;
        UpdateTab(opened);
        UpdateStatus();
        opened.Editor.Focus();
        SetStatus("Copia eBiblos aperta, non salvata. Gli elementi mancanti sono marcati. Verificare prima di esportare o preparare il Braille.");
    }

    internal void OpenRecoveredSubdocument(
        DocumentContent copy,
        string sourceName,
        string name,
        int number)
    {
        // The copy must carry metadata whose Custom map holds the subdocument-origin key. A null
        // Custom makes ?. yield null, which fails the != true test, so the exception is thrown
        // before any tab is added.
        if (copy.Metadata is not { } metadata ||
            metadata.Custom?.ContainsKey(
                "talbelix.source.ebiblos.subdocument-origin-v1") != true)
        {
            throw new InvalidDataException(
                "Provenienza del sottodocumento non disponibile.");
        }
        var opened = AddDocument(copy);
        // A blank name falls back to a numbered label. Example: number 3 gives "Sottodocumento 3".
        var label = string.IsNullOrWhiteSpace(name)
            ? "Sottodocumento " + number
            : name;
        // The label is passed through EbiblosSubdocumentsDialog.LimitText with a limit of 100
        // before being joined to the source name.
        opened.LabelOverride = sourceName + " — " +
            EbiblosSubdocumentsDialog.LimitText(label, 100) +
            " — copia indipendente";
        opened.RequireSaveAs = true;
        // Example: source "Libro" and number 3 give "Libro-sottodocumento-3.tadoc".
        opened.SuggestedFileName = sourceName + "-sottodocumento-" +
            number + ".tadoc";
        opened.Dirty = true;
        UpdateTab(opened);
        UpdateStatus();
        opened.Editor.Focus();
        SetStatus(
            "Copia indipendente aperta, non salvata. Provenienza e controlli di recupero conservati. Intestazioni e altri contenuti non sono stati applicati alle pagine del documento originale.");
    }


    /// <summary>
    /// Previews the recovered page format and margins in the background, makes sure the tab's
    /// content did not change meanwhile, then applies the preview through CommitStructure.
    /// </summary>
    private async void RecoverEbiblosPageGeometry_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (Current is not { } state)
        {
            return;
        }

        var action = sender as MenuItem;
        if (action is not null)
        {
            action.IsEnabled = false;
        }

        try
        {
            var before = GetContent(state);
            // The JSON text acts as a comparable fingerprint of the content at the start, and is
            // compared again after the await.
            var originalSnapshot = JsonSerializer.Serialize(before);
            SetStatus("Verifica del formato e dei margini nel registro eBiblos originale.");
            var preview = await Task.Run(() =>
                EbiblosPageGeometryRecovery.Preview(before));
            // Stops quietly while recovery is closing, once the window is unloaded, or when
            // another tab became current.
            if (_recoveryClosing || !IsLoaded || !ReferenceEquals(Current, state))
            {
                return;
            }

            var currentSnapshot = JsonSerializer.Serialize(GetContent(state));
            // Any difference in the serialized content means the preview was computed from older
            // text, so it is discarded and the user is asked to repeat the command.
            if (currentSnapshot != originalSnapshot)
            {
                SetStatus("Documento cambiato durante il recupero della pagina. Ripetere il comando sulla copia attuale.");
                return;
            }

            // The preview is applied to freshly read content, which matched the starting snapshot
            // by the check above.
            var recovered = EbiblosPageGeometryRecovery.Apply(
                GetContent(state), preview);
            // CommitStructure gets both the starting content and the recovered result, together
            // with the preview's description.
            CommitStructure(
                "Verifica del formato e dei margini recuperati",
                before,
                recovered,
                preview.Description);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // No error dialog while recovery is closing or after the window is unloaded. The
            // message says the document was kept.
            if (!_recoveryClosing && IsLoaded)
            {
                ShowError(
                    "Formato e margini non applicati. Il documento corrente e i dati originali sono conservati.",
                    exception);
            }
        }
        finally
        {
            if (action is not null)
            {
                action.IsEnabled = true;
            }
        }
    }
    /// <summary>
    /// Flow: contents options dialog, background Prepare, a repagination loop on the UI thread, a
    /// review dialog, then a new tab holding the result. _embeddedContentsBusy blocks a second run
    /// while awaits and dialogs are pending.
    /// </summary>
    private async void InsertEmbeddedContents()
    {
        if (_embeddedContentsBusy)
        {
            SetStatus("Calcolo del sommario già in corso.");
            return;
        }
        if (Current is not { } state)
        {
            return;
        }

        _embeddedContentsBusy = true;
        try
        {
            var source = GetContent(state);
            // An existing contents section supplies the dialog's starting options and also decides
            // whether an insertion point is passed.
            var existing = DocumentEmbeddedContents.Read(source);
            var dialog = new DocumentContentsDialog(existing?.State.Options, true)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            var options = dialog.Capture();
            // IndexOf returns -1 when the caret's paragraph is not among the indexed body
            // paragraphs.
            var currentParagraphIndex = Array.IndexOf(
                IndexBodyParagraphs(state.Editor.Document, source),
                state.Editor.CaretPosition.Paragraph);
            // New contents go at the caret paragraph, with -1 clamped to 0. Example: caret in
            // paragraph 5 gives 5, and not found gives 0. With existing contents, null is passed
            // and Prepare decides the placement.
            var insertionIndex = existing is null
                ? Math.Max(0, currentParagraphIndex)
                : (int?)null;
            SetStatus("Preparazione del sommario nel documento completo.");
            var plan = await Task.Run(() => DocumentEmbeddedContents.Prepare(
                source, insertionIndex, options));
            if (!IsLoaded)
            {
                return;
            }

            // CurrentEmbeddedContentsState is set again after each suspension point and before the
            // calls that follow, so it always names this tab at those calls.
            CurrentEmbeddedContentsState = state;
            while (!plan.Ready)
            {
                // The shown step number is Iteration + 1 against a fixed total in the text.
                SetStatus("Calcolo pagine del documento con sommario. Passaggio " +
                    (plan.Iteration + 1) + " di 8.");
                // Yielding at Background priority lets pending input and rendering run between
                // pagination passes.
                await Dispatcher.Yield(DispatcherPriority.Background);
                if (!IsLoaded)
                {
                    return;
                }
                CurrentEmbeddedContentsState = state;
                // Pages are measured on a copy of the planned document, and Repaginate returns a
                // new plan that is checked again by the loop condition.
                var pages = CaptureContentsPagination(plan.CreateCopy());
                plan = DocumentEmbeddedContents.Repaginate(plan, pages);
            }

            var review = new EditorReview(
                "Verifica sommario nel documento",
                plan.Description,
                true)
            {
                Owner = this
            };
            var accepted = review.ShowDialog();
            if (accepted != true)
            {
                SetStatus("Operazione annullata. Il documento originale rimane aperto.");
                return;
            }
            CurrentEmbeddedContentsState = state;
            // The plan is applied to the tab's content as read now, not to the snapshot taken
            // before the dialogs.
            OpenEmbeddedContentsCopy(GetContent(state), plan);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (IsLoaded)
            {
                MessageBox.Show(this, ex.Message, "Sommario nel documento");
                SetStatus("Sommario non applicato. " + ex.Message);
            }
        }
        finally
        {
            // The flag is cleared on every exit, including the early returns after a cancelled
            // dialog or an unloaded window.
            _embeddedContentsBusy = false;
        }
    }


    /// <summary>
    /// Synchronous form of the pagination loop, with no yielding or IsLoaded checks. It returns
    /// only once the plan reports Ready.
    /// </summary>
    internal static EmbeddedContentsPlan CompleteEmbeddedContentsPages(EmbeddedContentsPlan plan)
    {
        while (!plan.Ready)
        {
            plan = DocumentEmbeddedContents.Repaginate(
                plan, CaptureContentsPagination(plan.CreateCopy()));
        }

        return plan;
    }

    /// <summary>
    /// Applies the plan to the given source and opens the result as a new dirty tab that needs Save
    /// As. The Removed flag picks the suggested name and the status text.
    /// </summary>
    internal void OpenEmbeddedContentsCopy(
        DocumentContent source,
        EmbeddedContentsPlan plan)
    {
        var document = DocumentEmbeddedContents.Apply(source, plan);
        var opened = AddDocument(document);
        opened.RequireSaveAs = true;
        opened.SuggestedFileName = plan.Removed
            ? "documento-senza-sommario.tadoc"
            : "documento-con-sommario.tadoc";
        opened.Dirty = true;
        UpdateTab(opened);
        UpdateStatus();
        var content = GetContent(opened);
        var paragraphs = IndexBodyParagraphs(opened.Editor.Document, content);
        // An empty document skips caret placement. Otherwise the start index is clamped to the
        // last paragraph. Example: 10 paragraphs and StartParagraphIndex 12 give 9.
        if (paragraphs.Length != 0)
        {
            opened.Editor.CaretPosition = paragraphs[
                Math.Min(plan.StartParagraphIndex, paragraphs.Length - 1)].ContentStart;
        }
        // Focus is set before BringIntoView, which scrolls the same clamped paragraph into view.
        opened.Editor.Focus();
        if (paragraphs.Length != 0)
        {
            paragraphs[Math.Min(plan.StartParagraphIndex, paragraphs.Length - 1)]
                .BringIntoView();
        }
        SetStatus(
            plan.Removed
                ? "Sommario rimosso nella copia completa. La sorgente rimane aperta."
                : "Documento completo con sommario aperto in una copia. Usa Inserisci o aggiorna sommario dopo le modifiche.");
    }

    /// <summary>
    /// Synchronous removal: builds a removal plan, shows it for review, then opens the result as a
    /// copy. The source tab itself is never modified.
    /// </summary>
    private void RemoveEmbeddedContents()
    {
        if (_embeddedContentsBusy)
        {
            SetStatus("Attendere il calcolo del sommario in corso.");
            return;
        }
        if (Current is not { } state)
        {
            return;
        }
        var plan = DocumentEmbeddedContents.Remove(GetContent(state));
        var review = new EditorReview(
            "Rimuovi sommario nella copia completa", plan.Description, true)
        {
            Owner = this
        };
        if (review.ShowDialog() != true)
        {
            return;
        }
        // The review dialog is modal, but the tab is checked again anyway. A different current tab
        // throws, so the plan never lands on the wrong document.
        if (!ReferenceEquals(Current, state))
        {
            throw new InvalidDataException("La scheda è cambiata: ripetere il comando.");
        }
        OpenEmbeddedContentsCopy(GetContent(state), plan);
    }

    /// <summary>
    /// ResolveHeading receives the caret's paragraph index, -1 when not found, and returns the
    /// target paragraph.
    /// </summary>
    private void GoEmbeddedContentsHeading()
    {
        if (Current is not { } state)
        {
            return;
        }
        var content = GetContent(state);
        var paragraphs = IndexBodyParagraphs(state.Editor.Document, content);
        var currentIndex = Array.IndexOf(paragraphs, state.Editor.CaretPosition.Paragraph);
        var targetIndex = DocumentEmbeddedContents.ResolveHeading(
            content, currentIndex);
        // The same target index addresses both the editor paragraph array and content.Paragraphs,
        // so the two are relied on as aligned lists.
        state.Editor.CaretPosition = paragraphs[targetIndex].ContentStart;
        paragraphs[targetIndex].BringIntoView();
        state.Editor.Focus();
        SetStatus("Titolo raggiunto: " + content.Paragraphs[targetIndex].Text);
    }

    internal void GoEmbeddedContentsHeadingForSmokeTest()
    {
        GoEmbeddedContentsHeading();
    }

    /// <summary>
    /// false selects the analytical path of InsertEmbeddedIndex, and the structured variant below
    /// passes true.
    /// </summary>
    private void InsertEmbeddedAnalyticalIndex()
    {
        InsertEmbeddedIndex(false);
    }

    private void InsertEmbeddedStructuredIndex()
    {
        InsertEmbeddedIndex(true);
    }

    /// <summary>
    /// Structure matches the contents command, with a separate busy flag and separate state
    /// property. The settings come from one of two dialogs, and here Repaginate also runs in the
    /// background.
    /// </summary>
    private async void InsertEmbeddedIndex(bool structured)
    {
        if (_embeddedIndexBusy)
        {
            SetStatus("Calcolo dell’indice già in corso.");
            return;
        }
        if (Current is not { } state)
        {
            return;
        }

        _embeddedIndexBusy = true;
        try
        {
            var source = GetContent(state);
            var existing = DocumentEmbeddedIndex.Read(source);
            DocumentStructuredIndexSettings settings;
            // An existing index always opens the structured dialog with its saved settings, even
            // from the analytical command.
            if (structured || existing is not null)
            {
                var structuredDialog = new StructuredIndexDialog(
                    existing?.State.Settings, true, true)
                {
                    Owner = this
                };
                if (structuredDialog.ShowDialog() != true)
                {
                    return;
                }
                settings = structuredDialog.CaptureSettings();
            }
            else
            {
                var dialog = new DocumentAnalyticalIndexDialog(true)
                {
                    Owner = this
                };
                if (dialog.ShowDialog() != true)
                {
                    return;
                }
                // The analytical terms become entries with ids numbered from 1. Example: terms
                // "Roma" and "Milano" give ids "term1" and "term2". Each term fills both of the
                // two text arguments.
                settings = new DocumentStructuredIndexSettings(
                    1,
                    dialog.CaptureOptions(),
                    dialog.CaptureTerms()
                        .Select((term, i) => new DocumentIndexEntryDefinition(
                            "term" + (i + 1), term, term, null, null))
                        .ToArray());
            }
            SetStatus("Ricerca delle voci nel documento, esclusi sommario e indice.");
            // The settings are passed by name, leaving Prepare's other optional parameters at
            // their defaults.
            var plan = await Task.Run(() => DocumentEmbeddedIndex.Prepare(
                source, settings: settings));
            if (!IsLoaded)
            {
                return;
            }
            CurrentEmbeddedIndexState = state;
            while (!plan.Ready)
            {
                SetStatus("Calcolo pagine del documento con indice. Passaggio " +
                    (plan.Iteration + 1) + " di 8.");
                await Dispatcher.Yield(DispatcherPriority.Background);
                if (!IsLoaded)
                {
                    return;
                }
                CurrentEmbeddedIndexState = state;
                // Measuring the pages needs both the planned copy and the search plan nested
                // inside the index plan.
                var pages = CaptureAnalyticalIndexPagination(
                    plan.CreateCopy(),
                    plan.SearchPlan.SearchPlan);
                // Repagination is awaited off the UI thread, so IsLoaded and the state property
                // are checked again after this second await as well.
                plan = await Task.Run(() =>
                    DocumentEmbeddedIndex.Repaginate(plan, pages));
                if (!IsLoaded)
                {
                    return;
                }
                CurrentEmbeddedIndexState = state;
            }
            var review = new EditorReview(
                "Verifica indice nel documento completo",
                plan.Description,
                true)
            {
                Owner = this
            };
            var accepted = review.ShowDialog();
            if (accepted != true)
            {
                SetStatus("Indice non applicato. La sorgente resta aperta.");
                return;
            }

            CurrentEmbeddedIndexState = state;
            // As with contents, the accepted plan is applied to the tab's content as read at this
            // point.
            OpenEmbeddedIndexCopy(GetContent(state), plan);
        }
        catch (Exception exception) when (!(exception is OutOfMemoryException))
        {
            if (IsLoaded)
            {
                MessageBox.Show(this, exception.Message, "Indice nel documento");
                SetStatus("Indice non applicato. " + exception.Message);
            }
        }
        finally
        {
            _embeddedIndexBusy = false;
        }
    }

    /// <summary>
    /// Synchronous twin of the index loop. It measures the pages and repaginates until the plan
    /// reports Ready.
    /// </summary>
    internal static EmbeddedIndexPlan CompleteEmbeddedIndexPages(EmbeddedIndexPlan plan)
    {
        while (!plan.Ready)
        {
            plan = DocumentEmbeddedIndex.Repaginate(
                plan,
                CaptureAnalyticalIndexPagination(
                    plan.CreateCopy(),
                    plan.SearchPlan.SearchPlan));
        }

        return plan;
    }

    /// <summary>
    /// Applies the index plan and opens the result as a dirty Save As copy. The caret goes to the
    /// plan's start paragraph, clamped to the last paragraph, and an empty document skips that
    /// step.
    /// </summary>
    internal void OpenEmbeddedIndexCopy(
        DocumentContent source,
        EmbeddedIndexPlan plan)
    {
        var document = DocumentEmbeddedIndex.Apply(source, plan);
        var opened = AddDocument(document);
        opened.RequireSaveAs = true;
        opened.SuggestedFileName = plan.Removed
            ? "documento-senza-indice.tadoc"
            : "documento-con-indice.tadoc";
        opened.Dirty = true;
        UpdateTab(opened);
        UpdateStatus();
        var content = GetContent(opened);
        var paragraphs = IndexBodyParagraphs(opened.Editor.Document, content);
        if (paragraphs.Length != 0)
        {
            var target = Math.Min(plan.StartParagraphIndex, paragraphs.Length - 1);
            opened.Editor.CaretPosition = paragraphs[target].ContentStart;
            paragraphs[target].BringIntoView();
        }
        opened.Editor.Focus();
        SetStatus(
            plan.Removed
                ? "Indice rimosso nella copia completa. La sorgente resta aperta."
                : "Documento completo con indice aperto in copia. Aggiornare esplicitamente dopo le modifiche.");
    }

    /// <summary>
    /// Mirrors contents removal: it is refused while an index is being computed, the removal plan
    /// is reviewed, and the tab must still be current before the copy opens.
    /// </summary>
    private void RemoveEmbeddedIndex()
    {
        if (_embeddedIndexBusy)
        {
            SetStatus("Attendere il calcolo dell’indice in corso.");
            return;
        }
        if (Current is not { } state)
        {
            return;
        }

        var plan = DocumentEmbeddedIndex.Remove(GetContent(state));
        var review = new EditorReview(
            "Rimuovi indice nella copia completa",
            plan.Description,
            true)
        {
            Owner = this
        };
        if (review.ShowDialog() != true)
        {
            return;
        }
        if (!ReferenceEquals(Current, state))
        {
            throw new InvalidDataException("La scheda è cambiata.");
        }

        OpenEmbeddedIndexCopy(GetContent(state), plan);
    }

    private void GoEmbeddedIndex()
    {
        if (Current is not { } state)
        {
            return;
        }
        var content = GetContent(state);
        // No embedded index means an exception instead of a jump.
        var index = DocumentEmbeddedIndex.Read(content) ??
            throw new InvalidDataException("Nessun indice analitico inserito.");
        var paragraphs = IndexBodyParagraphs(
            state.Editor.Document, content);
        // StartParagraphIndex is used directly, without the clamp applied in
        // OpenEmbeddedIndexCopy.
        state.Editor.CaretPosition =
            paragraphs[index.StartParagraphIndex].ContentStart;
        paragraphs[index.StartParagraphIndex].BringIntoView();
        state.Editor.Focus();
        SetStatus("Indice analitico raggiunto.");
    }
}
