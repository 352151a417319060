/*
 * Runs window commands for heading navigation, tab cycling, Liblouis Braille setup and preview,
 * Windows SAPI reading, help and about dialogs, and the window-wide keyboard shortcuts.
 * ConfigureBraille_Click is the only code here that sets _brailleConfiguration, and
 * PreviewBraille_Click reads it. Read_Click creates the COM voice in _speech once and reuses it,
 * and _speechPaused tracks pause state for the pause and stop methods. Window_PreviewKeyDown sends
 * key combinations to these handlers and to click handlers declared elsewhere in the class.
 * Failures go through ShowError as a modal problem report.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using Microsoft.Win32;
using Paragraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow
{
    private void Structure_Click(object sender, RoutedEventArgs e)
    {
        var document = Current;
        if (document is null) return;
        // The dialog's labels come from this same filtered array in the same order, so the index
        // the dialog returns points straight back to the matching paragraph. The label number is
        // the numeric value of the style.
        var paragraphs = document.Editor.Document.Blocks.OfType<Paragraph>()
            .Where(p => ReadStyle(p) is not ParagraphStyle.Normal).ToArray();
        var dialog = new StructureDialog(paragraphs
            .Select(p => $"Titolo {(int)ReadStyle(p)}. {new TextRange(p.ContentStart, p.ContentEnd).Text.TrimEnd('\r', '\n')}")
            .ToArray()) { Owner = this };
        // A negative SelectedHeading means nothing was chosen, so the caret stays where it was.
        if (dialog.ShowDialog() == true && dialog.SelectedHeading >= 0)
        {
            var target = paragraphs[dialog.SelectedHeading];
            document.Editor.CaretPosition = target.ContentStart;
            target.BringIntoView();
        }
        // Focus goes back to the editor even after a cancel, so keyboard users land in the text.
        document.Editor.Focus();
    }

    private void MoveTab(int direction)
    {
        var count = DocumentTabs.Items.Count;
        // Adding count before the modulo keeps the result non-negative when moving backwards. With
        // 3 tabs at index 0 and direction -1, (0 - 1 + 3) % 3 = 2, which wraps to the last tab.
        if (count > 0) DocumentTabs.SelectedIndex = (DocumentTabs.SelectedIndex + direction + count) % count;
        Current?.Editor.Focus();
    }

    private void Braille_Click(object sender, RoutedEventArgs e)
    {
        // Only the opening sentence depends on whether a configuration is set. The method changes
        // no state, and PreviewBraille_Click reuses it as a fallback.
        MessageBox.Show(this,
            (_brailleConfiguration is null
                ? "Il componente Liblouis non è configurato. Serve una configurazione locale con libreria e tabelle verificate. "
                : "È selezionata una configurazione locale di Liblouis. File e hash verranno verificati a ogni anteprima. ") +
            "Il percorso semplice offre un’anteprima Unicode. Usa Strumenti, Braille: impagina ed esporta BRF o PEF per pagine e piani di stampa. Il profilo italiano resta sperimentale e presenta un limite noto nella punteggiatura delle abbreviazioni. Correttezza editoriale, stampanti e lettura tattile richiedono verifiche con persone e dispositivi reali.",
            "Stato del componente Braille", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ConfigureBraille_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Seleziona una configurazione Liblouis locale e attendibile",
            Filter = "Configurazione Liblouis (*.json)|*.json",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // 1_048_576 bytes is 1024 × 1024. The size is checked before reading, so an oversized
            // file is rejected without being loaded, and the catch below reports it.
            if (new FileInfo(dialog.FileName).Length > 1_048_576)
                throw new InvalidDataException("Il file di configurazione supera un megabyte.");
            string json = File.ReadAllText(dialog.FileName);
            var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Property names match case-insensitively. A JSON document that is just null
            // deserializes to null and is turned into an error.
            var configuration = System.Text.Json.JsonSerializer.Deserialize<LibLouisConfiguration>(json, options)
                ?? throw new InvalidDataException("Il file non contiene una configurazione Liblouis.");
            // Both paths must be non-blank and fully qualified, so relative or drive-relative
            // paths are rejected before the user is asked to confirm.
            if (string.IsNullOrWhiteSpace(configuration.LibraryPath) ||
                string.IsNullOrWhiteSpace(configuration.TablesDirectory) ||
                !Path.IsPathFullyQualified(configuration.LibraryPath) ||
                !Path.IsPathFullyQualified(configuration.TablesDirectory))
                throw new InvalidDataException("La configurazione deve indicare percorsi assoluti di libreria e tabelle.");
            // Cancel is the default button, and any answer other than OK returns early, leaving
            // the previous configuration in place.
            if (MessageBox.Show(this,
                "La configurazione seleziona una libreria nativa che verrà eseguita sul computer durante l’anteprima. " +
                "Usa soltanto file e configurazioni di provenienza attendibile. Gli hash verificano la corrispondenza dei file, non l’affidabilità del loro autore." +
                $"\n\nLibreria: {configuration.LibraryPath}\nTabelle: {configuration.TablesDirectory}\n\nConfermi questa configurazione?",
                "Configurazione componente locale", MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            // Only the choice is stored here. Files and hashes are checked later, on each preview.
            _brailleConfiguration = configuration;
            SetStatus("Configurazione Braille selezionata. L’anteprima verificherà dipendenze e hash prima di caricare il motore.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowError("Configurazione Braille non caricata.", ex);
        }
    }

    private async void PreviewBraille_Click(object sender, RoutedEventArgs e)
    {
        // Without a configuration, the status dialog explains what is missing instead of starting
        // a preview.
        if (_brailleConfiguration is not { } configuration)
        {
            Braille_Click(sender, e);
            return;
        }
        var document = Current;
        if (document is null) return;
        var content = GetContent(document);
        try
        {
            // The formula guard runs before formula routing, so a document that fails verification
            // gets an error rather than either preview path.
            BrailleScientificDocumentGuard.RequireVerifiedFormulas(content);
        }
        catch (BraillePreparationException ex)
        {
            ShowError("Anteprima Braille non generata.", ex);
            return;
        }
        // Content with formulas goes to the advanced Braille path, and the simple Unicode preview
        // below handles only plain text.
        if (DocumentMath.HasFormulas(content))
        {
            AdvancedBraille_Click(sender, e);
            return;
        }
        // When TryPipelineText returns false, the handler simply stops.
        if (!TryPipelineText(document, out string text)) return;
        if (string.IsNullOrWhiteSpace(text)) { SetStatus("Nessun testo da trascrivere."); return; }
        // The menu item stays disabled while the background work runs, so a second preview can't
        // start. The finally block re-enables it after success, an error or the early return.
        PreviewBrailleMenu.IsEnabled = false;
        SetStatus("Preparazione dell’anteprima Braille sperimentale in corso.");
        try
        {
            // Prepare runs on the thread pool to keep the UI responsive. The configuration is
            // captured as a local, so a change made meanwhile does not affect this run.
            var preview = await Task.Run(() => new BraillePreparationService().Prepare(text, configuration));
            // The await resumes on the UI thread. If the window was hidden in the meantime, no
            // dialog is shown.
            if (!IsVisible) return;
            new BraillePreviewDialog(preview) { Owner = this }.ShowDialog();
            UpdateStatus();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowError("Anteprima Braille non generata.", ex);
        }
        finally { PreviewBrailleMenu.IsEnabled = true; }
    }

    private void Audio_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this,
            "La lettura usa una voce SAPI installata in Windows, se disponibile. Le esportazioni WAV, MP3 e DAISY sono nel menù Strumenti. La disponibilità degli encoder e le licenze delle voci richiedono verifica locale.",
            "Audio nell’alpha", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Read_Click(object sender, RoutedEventArgs e)
    {
        var document = Current;
        if (document is null) return;
        try
        {
            // The ProgID lookup returns null when the SAPI voice is not registered, which is
            // turned into a user-facing error.
            var type = Type.GetTypeFromProgID("SAPI.SpVoice");
            if (type is null) throw new InvalidOperationException("Il componente vocale SAPI non è disponibile in Windows.");
            // The voice is created on the first reading and kept for later readings, pause and
            // stop.
            _speech ??= Activator.CreateInstance(type) ?? throw new InvalidOperationException("La voce Windows non può essere inizializzata.");
            // Any earlier reading is stopped before the text checks, so even an empty document
            // silences a previous reading.
            StopSpeech();
            ConfigureLiveSpeech(_speech);
            // IDispatch allows direct COM member invocation without a typed wrapper.
            dynamic voice = _speech;
            if (!TryPipelineText(document, out string text)) return;
            if (string.IsNullOrWhiteSpace(text)) { SetStatus("Nessun testo da leggere."); return; }
            // PrepareSpokenText reshapes the text before it is passed to the voice. The flag value
            // goes to SAPI's Speak unchanged.
            voice.Speak(PrepareSpokenText(text), 17);
            SetStatus("Lettura avviata con la voce Windows. Usa Strumenti, Interrompi lettura per fermarla.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowError("Lettura vocale non disponibile.", ex);
        }
    }

    private void PauseSpeech_Click(object sender, RoutedEventArgs e)
    {
        if (_speech is null) { SetStatus("Nessuna lettura vocale avviata."); return; }
        try
        {
            dynamic voice = _speech;
            // The pause flag flips only after the COM call returns, so a failed Resume or Pause
            // leaves it matching the voice's previous state.
            if (_speechPaused) voice.Resume(); else voice.Pause();
            _speechPaused = !_speechPaused;
            SetStatus(_speechPaused ? "Lettura in pausa." : "Lettura ripresa.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowError("Cambio stato della voce non riuscito.", ex);
        }
    }

    private void StopSpeech_Click(object sender, RoutedEventArgs e)
    {
        StopSpeech();
        SetStatus("Lettura interrotta.");
    }

    private void StopSpeech()
    {
        if (_speech is null) return;
        try
        {
            dynamic voice = _speech;
            // A paused voice is resumed first, then given an empty Speak request. The finally
            // block clears _speechPaused even when a COMException is swallowed, so the next Pause
            // toggle starts from "not paused".
            if (_speechPaused) voice.Resume();
            voice.Speak("", 3);
        }
        catch (System.Runtime.InteropServices.COMException) { }
        finally { _speechPaused = false; }
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The guide is read from the application directory on every request, so a missing or
            // unreadable GUIDA.txt is reported with a hint to restore it.
            new EditorReview("Guida di Syvolor", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "GUIDA.txt")), false) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowError("Guida locale non disponibile. Ripristina GUIDA.txt dal pacchetto completo.", ex);
        }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        {
            new EditorReview("Informazioni su Syvolor", ProductIdentity.AboutText, false) { Owner = this }.ShowDialog();
        }
    }

    /// <summary>
    /// Every error report is modal and owned by this window.
    /// </summary>
    private void ShowError(string message, Exception ex) => new ProblemReportDialog(message, ex) { Owner = this }.ShowDialog();

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        var alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        // Combinations that include Alt arrive as Key.System with the real key in SystemKey.
        // Normalizing here lets Ctrl+Alt+digit and Alt-based checks match.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // F6 moves forwards and Shift+F6 moves backwards between workspace regions, unless Ctrl or
        // Alt is held.
        if (key == Key.F6 && !control && !alt)
        {
            MoveWorkspaceFocus(shift);
            e.Handled = true;
            return;
        }
        // Enter is not marked handled, so the editor still splits the paragraph. The queued
        // callback runs after that at Input priority, and only when the caret ended up in a
        // different paragraph than the heading it left.
        if (key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None &&
            Current is { } modeDocument && modeDocument.Editor.IsKeyboardFocusWithin &&
            modeDocument.Editor.CaretPosition.Paragraph is { } oldParagraph &&
            ReadStyle(oldParagraph) is not ParagraphStyle.Normal)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (modeDocument.Editor.CaretPosition.Paragraph is { } current && current != oldParagraph)
                {
                    StyleParagraph(current, ParagraphStyle.Normal);
                    // The paragraph's model in Tag is replaced by a copy with Normal style. When
                    // no Core.Paragraph was attached, an empty one is created, so visual style and
                    // model stay in step.
                    current.Tag = (current.Tag as Core.Paragraph ?? new Core.Paragraph("", ParagraphStyle.Normal)) with { Style = ParagraphStyle.Normal };
                }
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
        if (control && alt && key is >= Key.D1 and <= Key.D9)
        {
            // key - Key.D0 gives 1 to 9. For example, Ctrl+Alt+3 applies (ParagraphStyle)3.
            ApplyStyle((ParagraphStyle)(key - Key.D0));
            e.Handled = true;
            return;
        }
        if (control && !alt)
        {
            // These Ctrl+Shift size keys are consumed and explained in the status bar, so they do
            // nothing else.
            if (shift && key is Key.OemComma or Key.OemPeriod or Key.OemOpenBrackets or Key.OemCloseBrackets)
            {
                SetStatus("Questa scorciatoia per la dimensione del carattere non è assegnata. Usa Formato, Carattere e colore.");
                e.Handled = true;
                return;
            }
            // Arm order matters: the shift-guarded N and S arms come first, so Ctrl+Shift+N
            // applies Normal style and Ctrl+Shift+S saves as. Ctrl+Shift+F1 and unlisted keys give
            // null and fall through to the checks below.
            Action? command = key switch
            {
                Key.F1 when !shift => () => About_Click(this, e),
                Key.N when shift => () => ApplyStyle(ParagraphStyle.Normal),
                Key.N => () => New_Click(this, e),
                Key.O => () => Open_Click(this, e),
                Key.S when shift => () => SaveAs_Click(this, e),
                Key.S => () => Save_Click(this, e),
                Key.W => () => CloseTab_Click(this, e),
                Key.F => () => Find_Click(this, e),
                Key.Tab => () => MoveTab(shift ? -1 : 1),
                Key.OemPlus or Key.Add => () => ZoomIn_Click(this, e),
                Key.OemMinus or Key.Subtract => () => ZoomOut_Click(this, e),
                Key.D0 or Key.NumPad0 => () => ZoomReset_Click(this, e),
                _ => null
            };
            // A matched command marks the key handled and ends processing.
            if (command != null) { command(); e.Handled = true; return; }
        }
        // F1 opens help only with no modifiers. F3 finds the next match whatever modifiers are
        // held. Escape is consumed only while the find bar is visible.
        if (key == Key.F1 && !control && !alt && !shift) { Help_Click(this, e); e.Handled = true; }
        if (key == Key.F3) { FindNext_Click(this, e); e.Handled = true; }
        if (key == Key.Escape && FindBar.Visibility == Visibility.Visible) { CloseFind_Click(this, e); e.Handled = true; }
    }

    internal void MoveWorkspaceFocus(bool backwards)
    {
        // Each stop pairs an anchor, used to detect where focus is now, with the element that
        // should receive focus. Regions are added in a fixed order: editor, suggested action, find
        // bar, menu.
        var stops = new List<(FrameworkElement Anchor, FrameworkElement Target)>();
        var editor = Current?.Editor;
        if (editor is not null && editor.IsVisible && editor.IsEnabled)
            stops.Add((editor, editor));
        if (ActionsPanel.IsVisible && QuickActions.Children.OfType<Button>()
            .FirstOrDefault(b => b.IsVisible && b.IsEnabled) is { } suggestedAction)
            stops.Add((ActionsPanel, suggestedAction));
        if (FindBar.IsVisible && FindText.IsEnabled) stops.Add((FindBar, FindText));
        if (MainMenu.Items.OfType<MenuItem>().FirstOrDefault(m => m.IsVisible && m.IsEnabled)
            is { } firstCommand)
            stops.Add((MainMenu, firstCommand));
        if (stops.Count == 0) return;
        // If focus is in none of the regions, the first stop is focused. Otherwise the move wraps:
        // with 3 stops and focus in the find bar at index 2, moving forwards gives (2 + 1 + 3) % 3
        // = 0, the editor.
        var current = stops.FindIndex(r => r.Anchor.IsKeyboardFocusWithin ||
            FocusManager.GetFocusedElement(this) == r.Target);
        var next = current < 0 ? 0 : (current + (backwards ? -1 : 1) + stops.Count) % stops.Count;
        stops[next].Target.Focus();
    }

    private void OpenMathWorksheet()
    {
        // Only one worksheet window exists at a time, and asking again just brings it to the
        // front.
        if (_mathWorksheetWindow is { } existing) { existing.Activate(); return; }
        var dialog = new MathWorksheetWindow { Owner = this };
        _mathWorksheetWindow = dialog;
        // Clearing the field on close lets the next request create a fresh window.
        dialog.Closed += (_, _) => _mathWorksheetWindow = null;
        dialog.Show();
    }

    /// <summary>
    /// When set, the first-run welcome dialog is not shown, so automated
    /// checks are not obstructed by it.
    /// </summary>
    internal static bool SuppressWelcomeForChecks { get; set; }

    private void ShowFirstRunWelcome()
    {
        // This flag skips the welcome and its acknowledgement file entirely.
        if (SuppressWelcomeForChecks) return;
        try
        {
            if (!FirstRunWelcome.IsAcknowledged(FirstRunWelcome.DefaultPath))
            {
                var dialog = new WelcomeDialog { Owner = this };
                // Only a true dialog result records the acknowledgement, so dismissing the welcome
                // any other way shows it again on the next start.
                if (dialog.ShowDialog() == true)
                    FirstRunWelcome.Acknowledge(FirstRunWelcome.DefaultPath);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure to read or save the preference is reported in the status bar instead of
            // blocking startup with a dialog.
            SetStatus("Benvenuto: preferenza locale non salvata. " + ex.Message);
        }
        Current?.Editor.Focus();
    }
}
