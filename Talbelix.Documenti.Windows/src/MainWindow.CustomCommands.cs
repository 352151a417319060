/*
 * Runs window commands by id and keeps the user's command customizations: a personal toolbar,
 * Ctrl+Shift shortcuts and hidden menu items, all checked against `_customCommandRegistry`.
 * Settings go from RestoreCustomCommandSettings through NormalizeCustomCommandSettings into
 * ApplyCustomCommandSettings, which rebuilds `_personalCommandKeys`, menu visibility and the
 * toolbar. The key handler and the toolbar buttons then send commands to ExecuteAppCommand. The
 * longer operations work on a snapshot away from the UI thread. They compare content fingerprints
 * afterwards and drop the result if the document changed in the meantime. The eBiblos smoke-test
 * helpers forward to the writers synchronously, and the HasEbiblosCopyChanges overloads combine
 * the change counters of nested results.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;
using Talbelix.Documenti.Windows.Customization;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Unknown ids return silently. Otherwise the menu item is run the way it would run when
    /// clicked: first a disabled item with no command is reported, then a routed command runs
    /// against a target, then any other ICommand runs, and a plain item gets a simulated click.
    /// Failures other than OutOfMemoryException are reported to the user instead of thrown.
    /// </summary>
    private void ExecuteAppCommand(string id)
    {
        if (!_customCommandRegistry.TryGetValue(id, out var command)) return;
        var item = command.MenuItem;
        try
        {
            // Focus goes to the active editor first, so a command started from the palette or a
            // toolbar button leaves keyboard focus in the document.
            Current?.Editor.Focus();
            // Only items without a command are judged by IsEnabled here; items with a command
            // report availability through CanExecute in the branches below.
            if (item.Command is null && item.IsEnabled is false)
            {
                SetStatus("Il comando non è disponibile in questo momento: " + command.Title);
            }
            else if (item.Command is RoutedCommand routed)
            {
                // The target falls back from the item's own CommandTarget to the current editor
                // and then to the window, so a routed command always has a non-null element to
                // route from.
                var target = item.CommandTarget ?? (IInputElement?)Current?.Editor ?? this;
                if (!routed.CanExecute(item.CommandParameter, target)) SetStatus("Il comando non è disponibile per la selezione corrente: " + command.Title);
                else routed.Execute(item.CommandParameter, target);
            }
            else if (item.Command is not null)
            {
                if (!item.Command.CanExecute(item.CommandParameter)) SetStatus("Il comando non è disponibile: " + command.Title);
                else item.Command.Execute(item.CommandParameter);
            }
            else
            {
                // The check state is flipped before Click is raised, as a real click on a
                // checkable item would do, so Click handlers read the new state.
                if (item.IsCheckable) item.IsChecked = !item.IsChecked;
                item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, item));
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { ShowError("Comando non completato: " + command.Title, exception); }
    }

    /// <summary>
    /// Expects settings whose lists are non-null, as NormalizeCustomCommandSettings guarantees.
    /// Gestures are parsed again and unparsable ones are skipped. If two shortcuts normalize to the
    /// same text, the later one overwrites the earlier in `_personalCommandKeys`.
    /// </summary>
    private void ApplyCustomCommandSettings(CustomCommandSettings settings)
    {
        _customCommandSettings = settings;
        _personalCommandKeys.Clear();
        foreach (var shortcut in settings.Shortcuts)
            if (CustomCommandRules.TryGesture(shortcut.Gesture, out _, out var normalized, out _))
                _personalCommandKeys[normalized] = shortcut.CommandId;
        var hidden = new HashSet<string>(settings.HiddenMenus, StringComparer.Ordinal);
        // A protected menu stays visible even when its id is listed as hidden; every other
        // registered item is visible unless listed.
        foreach (var command in _customCommandRegistry.Values) command.MenuItem.Visibility = !command.ProtectedMenu && hidden.Contains(command.Id) ? Visibility.Collapsed : Visibility.Visible;

        // When the personal toolbar has not been created yet, only shortcuts and menu visibility
        // are applied.
        if (_personalToolBar is null) return;
        // The tray is shown only when there is at least one personal command, even though the two
        // fixed buttons are always added to the toolbar.
        if (_personalToolBarTray is not null) _personalToolBarTray.Visibility = settings.Toolbar.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _personalToolBar.Items.Clear();
        AddFixedToolButton("Cerca comando", "Cerca un comando, Ctrl più Q", OpenCommandPalette);
        AddFixedToolButton("Personalizza", "Personalizza barra, scorciatoie e menù", OpenCommandCustomization);
        // The separator is added only when personal buttons will follow the two fixed ones.
        if (settings.Toolbar.Count > 0) _personalToolBar.Items.Add(new Separator());
        foreach (var id in settings.Toolbar)
        {
            // Ids no longer in the registry are skipped, so a stale entry leaves no empty button.
            if (!_customCommandRegistry.TryGetValue(id, out var command)) continue;
            var button = new Button
            {
                Content = CustomCommandRules.CleanHeader(command.MenuItem.Header),
                ToolTip = command.Title,
                Padding = new Thickness(9, 5, 9, 5),
                Margin = new Thickness(2),
                MinHeight = 32
            };
            AutomationProperties.SetName(button, command.Title);
            // Buttons with a command let WPF enable them through CanExecute. The command target is
            // bound to the selected tab's content, so the command reaches the document shown at
            // the moment.
            if (command.MenuItem.Command is ICommand routedCommand)
            {
                button.Command = routedCommand;
                button.CommandParameter = command.MenuItem.CommandParameter;
                button.SetBinding(Button.CommandTargetProperty, new System.Windows.Data.Binding("SelectedItem.Content") { Source = DocumentTabs });
            }
            else
            {
                // Without a command, the button mirrors the menu item's IsEnabled and routes its
                // click through ExecuteAppCommand, which gives the same click and check behaviour
                // as the menu.
                button.SetBinding(Button.IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = command.MenuItem });
                button.Click += (_, _) => ExecuteAppCommand(id);
            }
            _personalToolBar.Items.Add(button);
        }
    }

    /// <summary>
    /// Uses `_personalToolBar` without a null check, so it must only be called after the null
    /// return in ApplyCustomCommandSettings.
    /// </summary>
    private void AddFixedToolButton(string label, string accessibleName, Action action)
    {
        var button = new Button { Content = label, ToolTip = accessibleName, Padding = new Thickness(9, 5, 9, 5), MinHeight = 32, Margin = new Thickness(2) };
        AutomationProperties.SetName(button, accessibleName);
        button.Click += (_, _) => action();
        _personalToolBar!.Items.Add(button);
    }

    private void CustomCommands_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys already handled by an earlier preview handler are left alone.
        if (e.Handled) return;
        // With Alt held WPF reports Key.System, and the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Only exactly Ctrl+Q opens the palette; Ctrl+Shift+Q falls through to the personal
        // shortcuts.
        if (key == Key.Q && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            OpenCommandPalette();
            return;
        }
        if (Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return;
        // The gesture text is built from the Key name, so Ctrl+Shift+F5 becomes "Ctrl+Shift+F5". A
        // lookup succeeds only when TryGesture's normalized text has this same form.
        var gesture = "Ctrl+Shift+" + key;
        if (!_personalCommandKeys.TryGetValue(gesture, out var command)) return;
        e.Handled = true;
        ExecuteAppCommand(command);
    }

    /// <summary>
    /// Reports a conflict when the gesture equals, by key and modifiers, a KeyBinding on the window
    /// or a gesture shown in the InputGestureText of any registered menu item.
    /// </summary>
    private bool ExistingGestureConflict(KeyGesture gesture)
    {
        foreach (var binding in InputBindings.OfType<KeyBinding>())
            if (binding.Key == gesture.Key && binding.Modifiers == gesture.Modifiers) return true;
        foreach (var command in _customCommandRegistry.Values)
        {
            var text = command.MenuItem.InputGestureText;
            if (!string.IsNullOrWhiteSpace(text) && CustomCommandRules.TryGesture(text, out var existing, out _, out _) && existing?.Key == gesture.Key && existing.Modifiers == gesture.Modifiers) return true;
        }
        return false;
    }

    /// <summary>
    /// Throws on an unknown version, a null list or more than 1000 entries in any list. Otherwise
    /// it drops entries it cannot use and sets `ignored` when anything was dropped. For example,
    /// toolbar ["a","a","x"] with "x" unregistered becomes ["a"], and because 1 ≠ 3, `ignored` is
    /// true.
    /// </summary>
    private CustomCommandSettings NormalizeCustomCommandSettings(CustomCommandSettings settings, out bool ignored)
    {
        if (settings.Version != 1 || settings.Toolbar is null || settings.Shortcuts is null || settings.HiddenMenus is null || settings.Toolbar.Count > 1000 || settings.Shortcuts.Count > 1000 || settings.HiddenMenus.Count > 1000) throw new InvalidDataException("Formato o dimensioni delle impostazioni comandi non riconosciuti.");
        ignored = false;
        // The toolbar keeps the first occurrence of each registered id of up to 512 characters, in
        // the original order, and is then cut to MaximumToolbarItems; entries removed by the cut
        // also count as ignored.
        var commands = settings.Toolbar.Where(id => id is { Length: <= 512 } && _customCommandRegistry.ContainsKey(id)).Distinct(StringComparer.Ordinal).Take(CustomCommandRules.MaximumToolbarItems).ToArray();
        var menus = settings.HiddenMenus.Where(id => id is not null && _customCommandRegistry.TryGetValue(id, out var command) && !command.ProtectedMenu).Distinct(StringComparer.Ordinal).ToArray();
        var shortcuts = new List<PersonalShortcut>();
        var gestures = new HashSet<string>(StringComparer.Ordinal);
        var assigned = new HashSet<string>(StringComparer.Ordinal);
        foreach (var shortcut in settings.Shortcuts)
        {
            // The first valid shortcut wins both for its gesture and for its command. Because `||`
            // short-circuits, a gesture is recorded only after the earlier checks pass. It then
            // stays recorded even when `assigned.Add` rejects the shortcut, so later shortcuts
            // with that gesture are also dropped.
            if (shortcut is null || shortcut.CommandId is null || !_customCommandRegistry.ContainsKey(shortcut.CommandId) || !CustomCommandRules.TryGesture(shortcut.Gesture, out KeyGesture? keyGesture, out var gesture, out _) || ExistingGestureConflict(keyGesture!) || !gestures.Add(gesture) || !assigned.Add(shortcut.CommandId)) { ignored = true; continue; }
            shortcuts.Add(new PersonalShortcut(shortcut.CommandId, gesture));
        }
        // Dropped toolbar and hidden-menu entries are found by comparing counts; dropped shortcuts
        // were already flagged in the loop.
        ignored |= commands.Length != settings.Toolbar.Count || menus.Length != settings.HiddenMenus.Count;
        return new CustomCommandSettings(1, commands, shortcuts, menus);
    }

    /// <summary>
    /// A missing file gives the empty settings with no message. Any other failure shows a status
    /// message and also returns the empty settings, so startup goes on without personal commands.
    /// </summary>
    private CustomCommandSettings RestoreCustomCommandSettings()
    {
        try
        {
            var path = CommandsSettingsPath;
            if (!File.Exists(path)) return CustomCommandSettings.Empty;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The stream length is checked before reading, and the bytes actually read are checked
            // again, because the file may change between the two.
            if (stream.Length > CustomCommandRules.MaximumConfigurationBytes) throw new InvalidDataException("Impostazioni comandi oltre un megabyte.");
            var bytes = new byte[1_000_001];
            var count = 0;
            while (count < bytes.Length)
            {
                var read = stream.Read(bytes, count, bytes.Length - count);
                if (read == 0) break;
                count += read;
            }
            if (count > CustomCommandRules.MaximumConfigurationBytes) throw new InvalidDataException("Impostazioni comandi oltre un megabyte.");
            // A file holding the JSON literal null deserializes to null and is reported as empty
            // settings.
            var settings = JsonSerializer.Deserialize<CustomCommandSettings>(bytes.AsSpan(0, count)) ?? throw new InvalidDataException("Impostazioni comandi vuote.");
            var corrected = NormalizeCustomCommandSettings(settings, out var ignored);
            if (ignored) SetStatus("Alcune personalizzazioni non più disponibili o in conflitto sono state ignorate. Puoi rivederle da Personalizza.");
            return corrected;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            SetStatus("Comandi personali non ripristinati: " + exception.Message);
            return CustomCommandSettings.Empty;
        }
    }

    /// <summary>
    /// The file is replaced by writing a temporary file in the same folder, flushing it to disk and
    /// moving it over the target. A failure part way through therefore leaves the previous settings
    /// file whole. Exceptions reach the caller.
    /// </summary>
    private static void SaveCustomCommandSettings(CustomCommandSettings settings)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(settings, new JsonSerializerOptions { WriteIndented = true });
        if (bytes.Length > CustomCommandRules.MaximumConfigurationBytes) throw new InvalidDataException("Impostazioni comandi oltre un megabyte.");
        var path = CommandsSettingsPath;
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, ".commands-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; this only removes it
            // when writing or moving failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Prepares updated fields, contents and analytical index away from the UI thread, shows a
    /// preview for approval and opens the result as a new document. The source document is never
    /// changed.
    /// </summary>
    private async void RefreshDocumentDerivedContent()
    {
        // Any one busy flag blocks this command, and all four are set together below, so this
        // refresh and the operations guarded by those flags cannot overlap.
        if (_documentUpdateBusy || _textFieldsBusy || _embeddedContentsBusy || _embeddedIndexBusy) { SetStatus("Attendere l’aggiornamento in corso."); return; }
        var state = Current; if (state is null) return;
        _documentUpdateBusy = _textFieldsBusy = _embeddedContentsBusy = _embeddedIndexBusy = true;
        try
        {
            // The fingerprint of this snapshot is the reference for both later checks that the
            // document did not change.
            var source = GetContent(state); var sha = DocumentContents.Fingerprint(source);
            // The three pagination callbacks are wrapped with Task.FromResult and run inside the
            // same Task.Run as the preparation.
            var preview = await Task.Run(() => DocumentDerivedContent.PrepareAsync(source, document => Task.FromResult(CaptureTextFieldPagination(document)), document => Task.FromResult(CaptureContentsPagination(document)), (document, plan) => Task.FromResult(CaptureAnalyticalIndexPagination(document, plan))));
            // The window may have closed while the work ran; then the result is dropped with no
            // message.
            if (!IsLoaded) return;
            var refreshedSha = DocumentContents.Fingerprint(GetContent(state));
            if (refreshedSha != sha)
            {
                SetStatus("Il documento è stato modificato durante l’aggiornamento automatico. Ripetere il comando.");
                return;
            }
            var review = new EditorReview("Aggiorna campi, sommario e indici", preview.Description, accept: true) { Owner = this };
            if (review.ShowDialog() != true) return;
            // A fresh snapshot is taken after the dialog closes, and it is applied only when its
            // fingerprint still equals the one taken before the work.
            var refreshedSnapshot = GetContent(state);
            var currentSha = DocumentContents.Fingerprint(refreshedSnapshot);
            if (currentSha != sha)
            {
                SetStatus("Il documento è stato modificato mentre la finestra era aperta. Ripetere l’aggiornamento.");
                return;
            }
            OpenDerivedContentCopy(refreshedSnapshot, preview);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { if (IsLoaded) ShowError("Aggiornamento congiunto non applicato. La sorgente è conservata.", exception); }
        finally { _documentUpdateBusy = _textFieldsBusy = _embeddedContentsBusy = _embeddedIndexBusy = false; }
    }


    /// <summary>
    /// Applies the preview to the given content and opens the result in a new tab. The tab is
    /// marked dirty and set to require Save As with a suggested file name.
    /// </summary>
    internal void OpenDerivedContentCopy(DocumentContent source, DocumentDerivedUpdatePreview preview)
    {
        var copy = DocumentDerivedContent.Apply(source, preview);
        var state = AddDocument(copy, null);
        state.RequireSaveAs = true; state.SuggestedFileName = "documento-campi-indici-aggiornati.tadoc"; state.Dirty = true;
        UpdateTab(state); UpdateStatus(); state.Editor.Focus();
        SetStatus("Campi e indici aggiornati insieme nella copia completa. La sorgente resta aperta.");
    }

    /// <summary>
    /// A synchronous form of the preparation in RefreshDocumentDerivedContent with the same
    /// callbacks; it blocks the calling thread until preparation ends.
    /// </summary>
    internal static DocumentDerivedUpdatePreview CompleteDerivedContentForSmokeTest(DocumentContent source) =>
        DocumentDerivedContent.PrepareAsync(source, document => Task.FromResult(CaptureTextFieldPagination(document)), document => Task.FromResult(CaptureContentsPagination(document)), (document, plan) => Task.FromResult(CaptureAnalyticalIndexPagination(document, plan))).GetAwaiter().GetResult();

    /// <summary>
    /// Builds the text ledger from a snapshot on a worker thread. It shows the ledger only if the
    /// window is open, the same tab is still current and the fingerprint of the document is
    /// unchanged.
    /// </summary>
    private async void ReviewEbiblosLedger()
    {
        var state = Current;
        if (state is null) return;
        string ledger;
        try
        {
            var snapshot = GetContent(state);
            SetStatus("Lettura del registro di recupero eBiblos in corso.");
            ledger = await Task.Run(() => EbiblosRecoveryReview.ToTextLedger(snapshot));
            if (!IsLoaded || !ReferenceEquals(Current, state)) return;
            if (EbiblosRecoveryLedgerService.DocumentFingerprint(GetContent(state)) != EbiblosRecoveryLedgerService.DocumentFingerprint(snapshot))
            {
                SetStatus("Documento modificato durante la lettura del registro. Riaprire il comando per verificarne lo stato attuale.");
                return;
            }
            ShowReport("Registro del recupero eBiblos", ledger);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (IsLoaded) ShowError("Il registro non è utilizzabile per le posizioni della copia corrente. Conservare il sorgente eBiblos e rivedere il recupero originale.", exception);
        }
    }

    /// <summary>
    /// The menu item that started the recovery is disabled while it runs, so it cannot start twice.
    /// The finally block enables it again after a cancel, an error or success.
    /// </summary>
    private async void RecoverEbiblos_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Recupera una copia con formattazione di base da eBiblos non cifrato",
            Filter = "Documento eBiblos|*.ebiblos",
            CheckFileExists = true
        };
        if (picker.ShowDialog(this) != true) return;
        var action = sender as MenuItem;
        if (action is not null) action.IsEnabled = false;
        try
        {
            SetStatus("Analisi e recupero eBiblos in corso. La sorgente viene soltanto letta.");
            var result = await Task.Run(() => EbiblosTextRecovery.Load(picker.FileName, true));
            if (!IsLoaded) return;
            var review = new EbiblosRecoveryDialog(result) { Owner = this };
            // A copy opens only when the dialog returns true and also reports Accepted.
            if (review.ShowDialog() != true || !review.Accepted) { SetStatus("Recupero eBiblos annullato. Nessuna copia aperta."); return; }
            // The recovered copy is named after the source file without its extension.
            OpenRecoveredEbiblos(result, Path.GetFileNameWithoutExtension(picker.FileName));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (IsLoaded) ShowError("Recupero eBiblos interrotto. Il file originale è conservato.", exception);
        }
        finally { if (action is not null) action.IsEnabled = true; }
    }

    /// <summary>
    /// Each Prepare…ForSmokeTest method here passes the original bytes and the edited document
    /// straight to one writer's FromEditedDocumentWithConservativeFallback and returns that result
    /// unchanged.
    /// </summary>
    internal static EbiblosBibliographicRewriteResult PrepareEbiblosCopyForSmokeTest(byte[] source, DocumentContent edited)
        => EbiblosExplicitStyleUnitsTextWriter.FromEditedDocumentWithConservativeFallback(source, edited);

    internal static EbiblosBibliographicRewriteResult PrepareLinkedEbiblosCopyForSmokeTest(byte[] source, DocumentContent edited)
        => EbiblosLinkedSourceTextWriter.FromEditedDocumentWithConservativeFallback(source, edited);

    internal static EbiblosBibliographicRewriteResult PrepareStructuredLinkedEbiblosCopyForSmokeTest(byte[] source, DocumentContent edited)
        => EbiblosStructuredLinkedSourceTextWriter.FromEditedDocumentWithConservativeFallback(source, edited);

    internal static EbiblosBibliographicRewriteResult PrepareNestedEbiblosCopyForSmokeTest(byte[] source, DocumentContent edited)
        => EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(source, edited);

    internal static EbiblosInlineFormattingRewriteResult PrepareInlineFormattingEbiblosCopyForSmokeTest(byte[] source, DocumentContent edited)
        => EbiblosInlineFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source, edited);

    /// <summary>
    /// A result counts as changed when any of its three counters is non-zero. The overloads below
    /// build on this one through their nested results.
    /// </summary>
    internal static bool HasEbiblosCopyChanges(EbiblosInlineFormattingRewriteResult result)
        => result.ChangedFragments != 0
           || result.ChangedBibliographicFields != 0
           || result.ChangedFormattingFragments != 0;

    internal static EbiblosParagraphFormattingRewriteResult PrepareParagraphFormattingEbiblosCopyForSmokeTest(byte[] source, DocumentContent edited)
        => EbiblosParagraphFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source, edited);

    /// <summary>
    /// Changed when the inner inline rewrite changed or at least one paragraph changed.
    /// </summary>
    internal static bool HasEbiblosCopyChanges(EbiblosParagraphFormattingRewriteResult result)
        => HasEbiblosCopyChanges(result.InlineRewrite) || result.ChangedParagraphs != 0;

    internal static EbiblosRangeFormattingRewriteResult PrepareRangeFormattingEbiblosCopyForSmokeTest(byte[] source, DocumentContent edited)
        => EbiblosRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source, edited);

    /// <summary>
    /// The counter for this level is added on top of the check on the base result, whichever
    /// overload that result's type selects.
    /// </summary>
    internal static bool HasEbiblosCopyChanges(EbiblosRangeFormattingRewriteResult result)
        => HasEbiblosCopyChanges(result.BaseRewrite) || result.ChangedFormattingRanges != 0;

    internal static EbiblosMultiPayloadRangeFormattingRewriteResult PrepareMultiPayloadEbiblosCopyForSmokeTest(byte[] source, DocumentContent edited)
        => EbiblosMultiPayloadRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source, edited);

    /// <summary>
    /// Has no counter of its own, so it reports exactly what the range rewrite reports.
    /// </summary>
    internal static bool HasEbiblosCopyChanges(EbiblosMultiPayloadRangeFormattingRewriteResult result)
        => HasEbiblosCopyChanges(result.RangeRewrite);

    internal static EbiblosNestedRangeFormattingRewriteResult PrepareNestedRangeEbiblosCopyForSmokeTest(byte[] source, DocumentContent edited)
        => EbiblosNestedRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source, edited);

    /// <summary>
    /// Changed when the base result changed or at least one nested range changed.
    /// </summary>
    internal static bool HasEbiblosCopyChanges(EbiblosNestedRangeFormattingRewriteResult result)
        => HasEbiblosCopyChanges(result.BaseRewrite) || result.ChangedNestedFormattingRanges != 0;

    internal static EbiblosInheritedNestedRangeFormattingRewriteResult PrepareInheritedRangeEbiblosCopyForSmokeTest(byte[] source, DocumentContent edited)
        => EbiblosInheritedNestedRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source, edited);

    /// <summary>
    /// Changed when the base result changed or at least one inherited range changed.
    /// </summary>
    internal static bool HasEbiblosCopyChanges(EbiblosInheritedNestedRangeFormattingRewriteResult result)
        => HasEbiblosCopyChanges(result.BaseRewrite) || result.ChangedInheritedFormattingRanges != 0;

    internal static EbiblosComposedNestedRangeFormattingRewriteResult PrepareComposedRangeEbiblosCopyForSmokeTest(byte[] source, DocumentContent edited)
        => EbiblosComposedNestedRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source, edited);

    /// <summary>
    /// A null body rewrite adds nothing, and then only the nested rewrite decides.
    /// </summary>
    internal static bool HasEbiblosCopyChanges(EbiblosComposedNestedRangeFormattingRewriteResult result)
        => (result.BodyRewrite is not null && HasEbiblosCopyChanges(result.BodyRewrite)) || HasEbiblosCopyChanges(result.NestedRewrite);
}
