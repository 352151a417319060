/*
 * Two menu handlers in the main window for eBiblos recovery. The first reads a catalogue of
 * sub-documents from a chosen .ebiblos file. It then does one of three things: rebuilds recognised
 * page stories into the open document, assigns one chosen sub-document to a page story, or opens
 * an independent copy. The second rebuilds an edited recovered copy into new .ebiblos bytes
 * against its original source file, asks the user to confirm what changed, and writes those bytes
 * to a new file. Both handlers take the open document's content before background work and recheck
 * it with HasCurrentSourceChanged or CurrentSourceIsUnchanged before using any result, so work
 * started on a document that has since changed is dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;
using Talbelix.Documenti.Windows.Security;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// The menu item's Tag picks the mode: "RecognizedRichStories" or "RecognizedStories" rebuild
    /// stories directly, and any other value shows the catalogue dialog. Because this is an async
    /// void handler, every exception except OutOfMemoryException is caught below rather than
    /// escaping to the dispatcher.
    /// </summary>
    private async void OnEbiblosRecoverySubdocuments(object? sender, RoutedEventArgs e)
    {
        var itemInProgress = sender as MenuItem;
        // The item stays disabled across the awaits so the command cannot be started twice; the
        // finally block re-enables it on every path, early returns included.
        if (itemInProgress is not null) itemInProgress.IsEnabled = false;
        try
        {
            var state = Current;
            // This snapshot is taken before any await and is the reference that each later
            // HasCurrentSourceChanged call compares against.
            DocumentContent? snapshot = state is null ? null : GetContent(state);
            // The parent identity guard lets OPF companion stories be rebuilt only
            // from a currently verified recovered parent.
            // A copy already carrying sub-document provenance belongs for recovery
            // under its own fresh source file, even when the selected metadata also
            // keeps the parent's source identity for OPF companion reconstruction.
            string? expectedHash = null;
            if (snapshot is not null)
            {
                try
                {
                    // If the parent identity cannot be read, expectedHash stays null and the file
                    // is handled as unlinked instead of failing the command.
                    expectedHash = EbiblosPageStoryReconstruction.ParentSourceIdentity(snapshot);
                }
                catch (InvalidDataException)
                {
                    // The ordinary catalogue loader reports the exact source defect;
                    // optional parent identity is not required to inspect another file.
                }

                if (snapshot.Metadata?.Custom?.ContainsKey(
                    "talbelix.source.ebiblos.subdocument-origin-v1") == true)
                {
                    expectedHash = null;
                }
            }

            // expectedHash serves only as a flag here. It sets the picker title, whether the
            // dialog offers page assignment, and whether story modes may run.
            var linked = expectedHash is not null;
            var richStories = itemInProgress?.Tag as string == "RecognizedRichStories";
            var stories = richStories
                || itemInProgress?.Tag as string == "RecognizedStories";
            // Both story modes need a linked parent with a page layout. For example, Tag
            // "RecognizedStories" on a document without PageLayout throws here, and the outer
            // catch shows the message as an error.
            if (stories && (!linked || snapshot?.PageLayout is null))
            {
                throw new InvalidDataException(
                    "Aprire il documento principale recuperato e verificarne prima la pagina; poi ricostruire le testate dai nomi originali.");
            }
            var picker = new OpenFileDialog
            {
                Title = linked
                    ? "Seleziona il file eBiblos originale della copia aperta"
                    : "Seleziona il file eBiblos da cui recuperare copie indipendenti",
                Filter = "Documento eBiblos|*.ebiblos",
                CheckFileExists = true
            };
            if (picker.ShowDialog(this) != true) return;
            SetStatus("Lettura dei sottodocumenti eBiblos. Nessun contenuto viene applicato alle pagine del documento aperto.");
            // The catalogue is read off the UI thread, inside EbiblosInputSecurity.RunPrepared
            // with the default policy and the picked path.
            var catalog = await Task.Run(() =>
                new EbiblosInputSecurity(EbiblosInputSecurity.DefaultPolicy)
                    .RunPrepared(picker.FileName,
                    () => EbiblosSubdocumentRecoveryService.Catalog(picker.FileName)));
            // The window may have closed while the catalogue was being read; in that case nothing
            // more is shown.
            if (!IsLoaded) return;
            if (HasCurrentSourceChanged(snapshot))
            {
                SetStatus("La copia aperta è cambiata durante il recupero. Nessun sottodocumento aperto; ripetere il comando sul documento attuale.");
                return;
            }
            if (stories)
            {
                // snapshot! holds here because the story modes passed the check above, which needs
                // linked, and linked needs a non-null snapshot.
                var story = await Task.Run(() => richStories
                    ? EbiblosPageStoryReconstruction.PreviewRecognizedRichStories(snapshot!, catalog)
                    : EbiblosPageStoryReconstruction.PreviewRecognizedStories(snapshot!, catalog));
                // state is tested as well because GetContent(state) is called next; the preview
                // was built from the snapshot but is applied to the current content.
                if (!IsLoaded || HasCurrentSourceChanged(snapshot) || state is null) return;
                var recovered = EbiblosPageStoryReconstruction.Apply(
                    GetContent(state),
                    story);
                CommitStructure(
                    "Verifica congiunta delle testate dai nomi originali",
                    snapshot!,
                    recovered,
                    story.Description);
                return;
            }

            var dialog = new EbiblosSubdocumentsDialog(
                    catalog,
                    linked,
                    linked && snapshot?.PageLayout is not null)
                { Owner = this };
            if (dialog.ShowDialog() != true || dialog.SelectedSubdocument is not { } selected)
            {
                return;
            }

            if (dialog.AssignToPage)
            {
                // These conditions are checked again because the modal dialog above may have run
                // while the open document changed.
                if (state is null || snapshot is null || !linked
                    || HasCurrentSourceChanged(snapshot))
                {
                    return;
                }
                // The labels are built from this same array in order, so target.SelectedIndex maps
                // back to the matching enum value.
                var choices = Enum.GetValues<ReconstructedPageStory>();
                var target = new StructureManagerDialog(
                    "Scegli la destinazione della testata",
                    choices.Select(EbiblosPageStoryReconstruction.Label).ToArray(),
                    ["_Prepara anteprima"])
                { Owner = this };
                if (target.ShowDialog() != true || HasCurrentSourceChanged(snapshot)) return;
                var destination = choices[target.SelectedIndex];
                var story = await Task.Run(() =>
                    EbiblosPageStoryReconstruction.PreviewRich(
                        snapshot, catalog, selected.Id,
                        destination));
                // The rich preview ran on a background task, so the window and the source are
                // checked again before the result is applied.
                if (!IsLoaded || HasCurrentSourceChanged(snapshot)) return;
                var recovered = EbiblosPageStoryReconstruction.Apply(GetContent(state), story);
                CommitStructure(
                    "Verifica assegnazione manuale della testata recuperata",
                    snapshot,
                    recovered,
                    story.Description);
                return;
            }

            // Default branch: the selected sub-document becomes an independent copy instead of
            // being merged into the open document.
            DocumentContent copy = await Task.Run(() => selected.CreateCopy());
            if (!IsLoaded) return;
            if (HasCurrentSourceChanged(snapshot))
            {
                SetStatus("La copia aperta è cambiata. Nessun sottodocumento aperto; ripetere il comando.");
                return;
            }
            // A copy without a readable recovery ledger is rejected by throwing, so the outer
            // catch reports it and nothing is opened.
            if (EbiblosRecoveryLedgerService.ReadFromDocument(copy) is null)
            {
                throw new InvalidDataException(
                    "La copia del sottodocumento non dispone di un registro verificabile.");
            }
            // The recovered copy is opened with the eBiblos file name without its extension, the
            // sub-document name and the number chosen in the dialog.
            OpenRecoveredSubdocument(copy, Path.GetFileNameWithoutExtension(
                picker.FileName), selected.Name, dialog.SelectedNumber);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Errors are shown only if the window is still loaded, because a closed window has
            // nowhere to display them.
            if (IsLoaded) ShowError(
                "Recupero dei sottodocumenti interrotto. Il file eBiblos e il documento aperto sono conservati.",
                exception);
        }
        finally
        {
            if (sender is MenuItem item) item.IsEnabled = true;
        }
    }

    /// <summary>
    /// Refuses sub-document copies and copies without a recorded source hash. It then builds the
    /// rewritten bytes in memory, shows a confirmation that lists each kind of structural change,
    /// and writes to a new file that must not be the source file.
    /// </summary>
    private async void OnEbiblosRecoveryWriteBodyCopy(object? sender, RoutedEventArgs e)
    {
        var state = Current;
        if (state is null) return;
        var content = GetContent(state);
        // Sub-document copies carry their own provenance and are never written back into the
        // parent file, so only an explanation is shown.
        if (content.Metadata?.Custom?.ContainsKey("talbelix.source.ebiblos.subdocument-origin-v1") == true)
        {
            ShowReport(
                "Copia indipendente del sottodocumento",
                "Questa copia conserva il contenuto di un sottodocumento RVF e la provenienza dal file eBiblos. Usare Salva con nome in TADOC, DOCX o EPUB. La posizione nelle pagine del documento originale resta da ricostruire; questa copia non viene riscritta nel file eBiblos parent.");
            return;
        }
        // Only content that records the "talbelix.source.sha256" key is accepted, meaning a copy
        // recovered from an eBiblos source.
        if (content.Metadata?.Custom?.ContainsKey("talbelix.source.sha256") != true)
        {
            ShowReport(
                "Sorgente eBiblos necessaria",
                "Aprire una copia recuperata da eBiblos. La riscrittura sperimentale richiede la stessa sorgente originale. Ammette modifiche bibliografiche e, nei documenti Unicode con stili verificati, testo di lunghezza diversa. Nei profili verificati si possono anche dividere e unire paragrafi mantenendo il testo. Nei documenti di solo testo ammessi si possono aggiungere paragrafi non vuoti in fondo oppure rimuovere gli ultimi paragrafi, mantenendone almeno uno. Sono ammesse anche aggiunte o rimozioni di paragrafi completi all’inizio o nel corpo, quando la posizione della modifica è verificabile senza ambiguità. Nei documenti con formato uniforme verificato si possono anche riscrivere insieme il testo e i paragrafi. Per gli elementi non supportati usare TADOC, DOCX o EPUB.");
            return;
        }
        var sourcePicker = new OpenFileDialog
        {
            Title = "Seleziona il file eBiblos originale della copia recuperata",
            Filter = "Documento eBiblos|*.ebiblos",
            CheckFileExists = true
        };
        if (sourcePicker.ShowDialog(this) != true) return;

        // The item is disabled only after a source file has been picked, so the earlier returns
        // leave it enabled.
        if (sender is MenuItem item) item.IsEnabled = false;
        try
        {
            SetStatus("Verifica delle modifiche e costruzione della copia eBiblos in memoria.");
            // The whole source file is read into memory and the rewrite is built there on a
            // background task; nothing is written to disk at this step.
            var result = await Task.Run(() =>
                EbiblosUniformBodySourceWriter.FromEditedDocumentWithConservativeFallback(
                    File.ReadAllBytes(sourcePicker.FileName),
                    content));
            if (!IsLoaded || !CurrentSourceIsUnchanged(content)) return;
            // A result with no changes produces no file, which avoids saving a second copy
            // identical to the source.
            if (!HasEbiblosCopyChanges(result))
            {
                ShowReport(
                    "Copia eBiblos invariata",
                    "Nessun testo, stile del testo, stile di paragrafo o campo bibliografico modificato. Non è necessario produrre un secondo file identico.");
                return;
            }
            // Only warnings with these prefixes, or containing the conservative-profile phrase,
            // reach the confirmation text, and Distinct removes repeated ones.
            var warnings = result.Warnings.Where(warning =>
                warning.StartsWith("Punto di ripresa eBiblos", StringComparison.Ordinal)
                || warning.StartsWith("Proprietà native degli stili", StringComparison.Ordinal)
                || warning.StartsWith("Unità native degli stili", StringComparison.Ordinal)
                || warning.Contains(
                    "profilo conservativo precedente",
                    StringComparison.Ordinal)).Distinct().ToArray();
            // Each later block puts its notice in front of this text, so the last matching block
            // ends up first. For example, with 2 paragraph-break changes and 3 appended
            // paragraphs, the message begins with the appended notice, then the break notice, then
            // this base text.
            string confirmation =
                "La copia contiene le modifiche verificate al testo, alla formattazione e ai dati del documento. "
                + "Verrà salvata con un nome nuovo; il file originale resta intatto.\n\n"
                + "La riapertura in Biblos deve essere verificata. Vuoi scegliere dove salvare la copia?";
            if (result.ChangedParagraphBreaks != 0)
            {
                confirmation =
                    "Sono stati verificati i nuovi confini dei paragrafi, mantenendo tutto il testo e la formattazione dei caratteri.\n\n"
                    + confirmation;
            }
            if (result.AppendedParagraphs != 0)
            {
                confirmation =
                    $"Sono stati verificati {result.AppendedParagraphs} nuovi paragrafi non vuoti in fondo al documento. "
                    + "Il testo già presente resta invariato.\n\n"
                    + confirmation;
            }
            if (result.RemovedTailParagraphs != 0)
            {
                confirmation =
                    $"La copia elimina gli ultimi {result.RemovedTailParagraphs} paragrafi. "
                    + "Il testo restante resta invariato. Controlla che questa rimozione sia voluta.\n\n"
                    + confirmation;
            }
            if (result.MiddleInsertedParagraphs != 0)
            {
                confirmation =
                    $"La copia inserisce {result.MiddleInsertedParagraphs} nuovi paragrafi "
                    + $"prima del paragrafo numero {result.OperationStartParagraph + 1} del documento originale. "
                    + "Il testo già presente resta invariato.\n\n"
                    + confirmation;
            }
            if (result.MiddleRemovedParagraphs != 0)
            {
                confirmation =
                    $"La copia rimuove {result.MiddleRemovedParagraphs} paragrafi "
                    + $"a partire dal paragrafo numero {result.OperationStartParagraph + 1} del documento originale. "
                    + "Il testo restante resta invariato. Controlla che questa rimozione sia voluta.\n\n"
                    + confirmation;
            }
            // The bibliographic notice is added only when paragraphs were also inserted or
            // removed, so a change to fields alone adds no extra line.
            if (result.ChangedBibliographicFields != 0
                && (result.MiddleInsertedParagraphs != 0
                    || result.MiddleRemovedParagraphs != 0
                    || result.AppendedParagraphs != 0
                    || result.RemovedTailParagraphs != 0))
            {
                confirmation =
                    "Sono stati verificati anche i dati bibliografici modificati nella stessa copia.\n\n"
                    + confirmation;
            }
            if (result.BodyWasReplaced)
            {
                confirmation =
                    $"Sono stati verificati il nuovo testo e i nuovi paragrafi, mantenendo il formato uniforme del documento. "
                    + $"La copia contiene {result.WrittenBodyParagraphs} paragrafi.\n\n"
                    + confirmation;
            }
            if (warnings.Length > 0)
            {
                confirmation += "\n\nAvvisi sul contenuto:\n" + string.Join("\n", warnings);
            }
            // Cancel is the default button, and any answer other than OK stops the save.
            if (MessageBox.Show(
                    this,
                    confirmation,
                    "Verifica copia eBiblos sperimentale",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Information,
                    MessageBoxResult.Cancel) != MessageBoxResult.OK) return;

            // The document is checked again because the user could have edited it while the
            // message box was open.
            if (!CurrentSourceIsUnchanged(content)) return;
            var output = new SaveFileDialog
            {
                Title = "Salva una nuova copia eBiblos sperimentale",
                Filter = "Documento eBiblos|*.ebiblos",
                DefaultExt = ".ebiblos",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = Path.GetFileNameWithoutExtension(sourcePicker.FileName)
                    + "-copia.ebiblos"
            };
            if (output.ShowDialog(this) != true || !CurrentSourceIsUnchanged(content)) return;
            // Full paths are compared case-insensitively so that the chosen output cannot point
            // back at the source file.
            if (string.Equals(Path.GetFullPath(output.FileName),
                    Path.GetFullPath(sourcePicker.FileName),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Scegliere un nome diverso: il file sorgente non viene sovrascritto.");
            }
            // FileMode.CreateNew fails if the file already exists, even after the dialog's
            // overwrite prompt was accepted. The resulting exception reaches the catch block,
            // whose message asks for a different name.
            using (var stream = new FileStream(
                output.FileName,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(result.Bytes);
            }
            SetStatus($"Nuova copia eBiblos sperimentale salvata: {output.FileName}. Verificare la riapertura nel programma originale; il documento aperto resta disponibile.");
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException)
        {
            if (IsLoaded) ShowError(
                "La copia eBiblos non è stata completata. Il file originale è intatto. Salva le modifiche in TADOC, DOCX o EPUB per conservare il lavoro. Se è stato creato un nuovo file incompleto, scegli un altro nome per il prossimo tentativo.",
                exception);
        }
        finally
        {
            if (sender is MenuItem enabledItem) enabledItem.IsEnabled = true;
            // After either outcome, keyboard focus returns to the editor of the document that is
            // now current.
            Current?.Editor.Focus();
        }
    }
}
