/*
 * Runs three long local media actions from the main window: narrating text to WAV or MP3, building
 * a DAISY 2.02 book with one WAV per paragraph, and OCR of an image or PDF into a new tab. Each
 * click handler collects its choices through dialogs first, then hands the slow work to
 * RunMediaOperation as a lambda that receives a progress sink and a cancellation token. The shared
 * _mediaCancellation field allows only one operation at a time. CanStartMedia reads it before any
 * dialog opens, and RunMediaOperation sets it for the run and clears it afterwards.
 */
using System.IO;
using System.Windows;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Audio;
using Talbelix.Documenti.Windows.Media;
using Microsoft.Win32;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow
{
    private async void ExportAudio_Click(object sender, RoutedEventArgs e)
    {
        // The busy check runs before any dialog, so the user is not asked for a file only to be
        // refused afterwards.
        if (Current is null || !CanStartMedia()) return;
        var content = GetContent(Current);
        // A non-empty editor selection switches to selection-only narration, which bypasses the
        // structured-content check below.
        var selectedOnly = !Current.Editor.Selection.IsEmpty;

        // Whole-document export is refused when there is at least one table, note or image. Null
        // collections count as zero.
        if (!selectedOnly && ((content.Tables?.Count ?? 0) > 0 || (content.Notes?.Count ?? 0) > 0 || (content.Images?.Count ?? 0) > 0))
        {
            MessageBox.Show(this, "Il documento contiene tabelle, note o immagini. Questa esportazione vocale non ne ricostruisce una lettura completa. Seleziona esplicitamente il testo da narrare oppure prepara una copia testuale verificata.", "Contenuti da preparare per l’audio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var text = selectedOnly ? Current.Editor.Selection.Text : content.ToPlainText();

        var options = _mediaAudioOptions;
        var save = new SaveFileDialog
        {
            Title = "Esporta documento o selezione in audio",
            Filter = "Audio WAV PCM (*.wav)|*.wav|Audio MP3 (*.mp3)|*.mp3",
            FileName = "Documento.wav",
            DefaultExt = ".wav",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (save.ShowDialog(this) != true) return;

        // Kept in a local that the MP3 fallback may reassign, so the final status and message name
        // the file actually written.
        var destination = save.FileName;
        await RunMediaOperation("Esportazione audio locale", async (progress, token) =>
        {
            progress.Report("Sintesi del testo con la voce Windows selezionata.");
            // The format is chosen by the extension of the chosen path, compared
            // case-insensitively, so "Libro.MP3" is also encoded as MP3.
            if (Path.GetExtension(destination).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    await SapiAudioService.ExportMp3Async(text, destination, options, token, true);
                }
                catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
                {
                    // Cancellation and out-of-memory pass through to RunMediaOperation. Any other
                    // MP3 failure offers a WAV alternative, with No as the default button.
                    var alternative = MessageBox.Show(this, "L’esportazione MP3 non è riuscita. Il sistema potrebbe non avere un encoder MP3 utilizzabile.\n\n" + exception.Message + "\n\nVuoi scegliere un file WAV PCM come alternativa? Il file WAV avrà la propria estensione .wav.", "MP3 non disponibile", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                    // Declining ends the lambda normally, so RunMediaOperation reports no error,
                    // but the completion status and message below are skipped.
                    if (alternative != MessageBoxResult.Yes) return;
                    // The fallback dialog offers only WAV and proposes the same base name, so
                    // "Talk.mp3" becomes "Talk.wav".
                    var wavSave = new SaveFileDialog
                    {
                        Title = "Salva l’alternativa WAV PCM",
                        Filter = "Audio WAV PCM (*.wav)|*.wav",
                        FileName = Path.GetFileNameWithoutExtension(destination) + ".wav",
                        DefaultExt = ".wav",
                        AddExtension = true,
                        OverwritePrompt = true
                    };
                    if (wavSave.ShowDialog(this) != true) return;
                    destination = wavSave.FileName;
                    await SapiAudioService.ExportWavAsync(text, destination, options, token, true);
                }
            }
            else
            {
                await SapiAudioService.ExportWavAsync(text, destination, options, token, true);
            }
            SetStatus("Audio esportato: " + destination);
            MessageBox.Show(this, "Audio salvato nel file:\n" + destination + "\n\nAscolta il risultato prima di distribuirlo e verifica i diritti della voce utilizzata.", "Esportazione audio completata", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private async void ExportDaisy_Click(object sender, RoutedEventArgs e)
    {
        if (Current is null || !CanStartMedia()) return;
        DocumentContent document;
        // The document is prepared before any dialog, so content that cannot be narrated fails at
        // once through ShowError and no progress window opens.
        try { document = Daisy202Builder.PrepareDocument(GetContent(Current)); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowError("Il documento non può essere narrato.", exception); return;
        }

        var folderDialog = new OpenFolderDialog
        {
            Title = "Scegli la cartella che conterrà il nuovo libro DAISY",
            Multiselect = false
        };
        if (folderDialog.ShowDialog(this) != true) return;
        // Always a new subfolder named "Libro-DAISY-yyyyMMdd-HHmmss-" plus the first six hex
        // characters of a GUID. Two exports in the same second into the same folder therefore get
        // distinct names.
        var destination = Path.Combine(folderDialog.FolderName, "Libro-DAISY-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        var options = _mediaAudioOptions;
        // Cancel is the default button, so only an explicit OK starts the export.
        var confirmation = MessageBox.Show(this, "Verrà creata questa nuova cartella:\n" + destination + "\n\nIl libro conterrà testo completo e WAV PCM sincronizzati per paragrafo. Se manca un titolo iniziale di primo livello verrà aggiunto e narrato il titolo del documento. Le righe vuote verranno omesse. Il formato richiede una prova con il tuo lettore DAISY: non viene eseguito un validatore esterno. Procedere con l’esportazione locale?", "Esportazione DAISY 2.02", MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.Cancel);
        if (confirmation != MessageBoxResult.OK) return;

        await RunMediaOperation("Creazione DAISY locale", async (progress, token) =>
        {
            // Paragraph WAVs go to a unique temp folder that the finally block deletes whether the
            // build succeeds, fails or is cancelled.
            var scratch = Path.Combine(Path.GetTempPath(), "talbelix-narration-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratch);
            try
            {
                var waves = new List<string>();
                // Paragraphs are synthesized one at a time. Cancellation is checked before each
                // one, so a cancel takes effect at the next paragraph boundary at the latest.
                for (int i = 0; i < document.Paragraphs.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    progress.Report($"Sintesi del paragrafo {i + 1} di {document.Paragraphs.Count}.");
                    // D5 zero-pads the names (p00001.wav, p00002.wav, …). Entry i of the waves
                    // list stays aligned with Paragraphs[i], which Build receives in that order.
                    var wave = Path.Combine(scratch, $"p{i + 1:D5}.wav");
                    await SapiAudioService.ExportWavAsync(document.Paragraphs[i].Text, wave, options, token, false);
                    waves.Add(wave);
                }
                progress.Report("Preparazione di navigazione, testo e sincronizzazione DAISY.");
                // Build is synchronous, so it runs on the thread pool to keep the window
                // responsive. A null VoiceId is reported with a fixed default-voice label.
                var result = await Task.Run(() => Daisy202Builder.Build(document, waves, destination, options.VoiceId ?? "Voce Windows predefinita", token), token);
                SetStatus("Libro DAISY creato nella nuova cartella: " + result.DirectoryPath);
                MessageBox.Show(this, "Libro salvato in:\n" + result.DirectoryPath + "\n\n" + string.Join("\n\n", result.Warnings), "Esportazione DAISY completata", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                if (Directory.Exists(scratch)) Directory.Delete(scratch, recursive: true);
            }
        });
    }

    private async void Ocr_Click(object sender, RoutedEventArgs e)
    {
        // Needs no open document, because the recognized text opens in a new tab.
        if (!CanStartMedia()) return;
        var file = new OpenFileDialog
        {
            Title = "Riconosci testo da un’immagine o PDF locale",
            Filter = "Immagini e PDF (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.pdf)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.pdf",
            CheckFileExists = true
        };
        if (file.ShowDialog(this) != true) return;
        // This catch covers language lookup and the language dialog. Failures inside the operation
        // itself are handled by RunMediaOperation.
        try
        {
            var languages = await LocalOcrService.GetLanguagesAsync();
            // An empty language list is raised as an exception so it reaches the catch below and
            // is shown with ShowError.
            if (languages.Count == 0) throw new InvalidOperationException("Nessuna lingua OCR è installata. Aggiungi il pacchetto lingua dalle impostazioni di Windows; non viene scaricato automaticamente.");
            var dialog = new MediaChoiceDialog(languages) { Owner = this };
            // Closing the dialog or choosing nothing ends quietly, without an error.
            if (dialog.ShowDialog() != true || dialog.SelectedValue is null) return;
            var language = dialog.SelectedValue;
            await RunMediaOperation("Riconoscimento OCR locale", async (progress, token) =>
            {
                var result = await LocalOcrService.RecognizeAsync(file.FileName, language, progress, token);
                var tab = AddDocument(result.Document, null);
                // For "scan.pdf" the tab label becomes "scan — testo OCR da verificare" and the
                // suggested name becomes "scan-ocr.docx".
                tab.LabelOverride = Path.GetFileNameWithoutExtension(file.FileName) + " — testo OCR da verificare";
                tab.SuggestedFileName = Path.GetFileNameWithoutExtension(file.FileName) + "-ocr.docx";
                // Marked dirty so the recognized text counts as unsaved work.
                tab.Dirty = true;
                UpdateTab(tab);
                UpdateStatus();
                MessageBox.Show(this, string.Join("\n\n", result.Warnings), "Controllo del testo OCR", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowError("OCR locale non disponibile.", exception);
        }
    }

    private bool CanStartMedia()
    {
        // A non-null source means an operation is running. Only RunMediaOperation sets and clears
        // this field.
        if (_mediaCancellation is not null)
        {
            MessageBox.Show(this, "Un’operazione audio o OCR è già in corso. Puoi attendere oppure annullarla dalla finestra di avanzamento.", "Operazione in corso", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        return true;
    }

    private async Task RunMediaOperation(string title, Func<IProgress<string>, CancellationToken, Task> operation)
    {
        // Checked again because callers show modal dialogs between their own check and this call.
        if (!CanStartMedia()) return;
        using var cancellation = new CancellationTokenSource();
        // The progress dialog receives the same source, so its cancel action signals the token
        // given to the operation.
        _mediaCancellation = cancellation;
        var dialog = new MediaProgressDialog(title, cancellation) { Owner = this };
        // Progress<string> is created on the UI thread, so dialog.Report runs back on that thread
        // even when reports come from background work.
        var progress = new Progress<string>(dialog.Report);
        dialog.Show();
        try
        {
            StopSpeech();
            await operation(progress, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation only sets a status line; no error dialog is shown.
            SetStatus("Operazione annullata. Nessun risultato incompleto è stato aggiunto al documento.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowError("Operazione locale non completata.", exception);
        }
        finally
        {
            // The field is cleared before the dialog closes, so a new operation can start as soon
            // as this one ends. The using declaration disposes the source after this block.
            _mediaCancellation = null;
            dialog.Finish();
            Current?.Editor.Focus();
        }
    }
}
