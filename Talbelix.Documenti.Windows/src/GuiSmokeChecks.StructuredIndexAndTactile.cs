/*
 * Smoke checks for the WPF dialogs of the structured analytical index, the tactile Braille label
 * and the tactile curves. Each Run method registers named checks through the supplied test
 * callback, whose action signals failure by throwing an Exception. A check builds a dialog or
 * window from fixtures such as StructuredFixture and BrailleConfiguration, shows it offscreen
 * where needed and pumps the dispatcher. It then finds controls by automation name or button
 * caption and compares captured state, previews or scene JSON with expected values.
 * WaitBrailleLabel bridges the asynchronous Braille translation and the UI thread that runs the
 * checks.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Tactile;
using Paragraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// The first two checks build dialogs without showing them, the third computes a preview with
    /// no window at all, and the fourth drives a full MainWindow.
    /// </summary>
    private static void RunStructuredIndexChecks(Action<string, Action> test)
    {
        test("Indice strutturato WPF: configurazione conservata e opzioni accessibili",
            () =>
            {
                DocumentStructuredIndexSettings source = StructuredFixture();
                StructuredIndexDialog dialog = new(source, true, false);
                DependencyObject[] controls = StructuredControls(dialog).ToArray();
                // Settings are compared through their exported form, so the dialog must round-trip
                // every option rather than return the same object. Single throws if no list, or
                // more than one, carries that automation name, so a renamed accessible name also
                // fails the check.
                if (!DocumentStructuredIndex.ExportSettings(dialog.CaptureSettings()).SequenceEqual(
                        DocumentStructuredIndex.ExportSettings(source)) ||
                    ((ListBox)controls.OfType<ListBox>().Single(
                        c => AutomationProperties.GetName(c) ==
                            "Voci dell'indice analitico strutturato")).Items.Count != 4)
                    throw new Exception("Voci o configurazione non conservate.");
                ((CheckBox)controls.OfType<CheckBox>().Single(
                    c => AutomationProperties.GetName(c) ==
                        "Distingui maiuscole nell'indice strutturato")).IsChecked = true;
                // Ticking the case-sensitivity box must turn IgnoreCase off in a later capture,
                // which shows that CaptureSettings reads the live control state.
                if (dialog.CaptureSettings().Options.IgnoreCase)
                    throw new Exception("Scelta maiuscole non conservata.");
                // Close is reached only when the checks pass; a thrown failure leaves this dialog
                // unclosed.
                dialog.Close();
            });
        test("Indice strutturato WPF: editor usa etichette per genitore e destinazione",
            () =>
            {
                // Opens the entry editor for a new entry with id "new" and label "Nuova", offering
                // the fixture entries as candidates for parent and cross-reference.
                StructuredIndexEntryDialog dialog = new(StructuredFixture().Entries,
                    new DocumentIndexEntryDefinition("new", "Nuova"), null);
                DependencyObject[] controls = StructuredControls(dialog).ToArray();
                controls.OfType<TextBox>().Single(c => AutomationProperties.GetName(c) ==
                    "Etichetta della voce dell'indice").Text = "Alias Braille";
                ComboBox parent = controls.OfType<ComboBox>().Single(c =>
                    AutomationProperties.GetName(c) == "Genitore della voce dell'indice");
                // Items are chosen by their displayed text, so the check proves that the selectors
                // show labels while Capture stores ids.
                parent.SelectedItem = parent.Items.Cast<object>().Single(c =>
                    c.ToString() == "Accessibilità");
                ComboBox reference = controls.OfType<ComboBox>().Single(c =>
                    AutomationProperties.GetName(c) == "Destinazione del rimando dell'indice");
                reference.SelectedItem = reference.Items.Cast<object>().Single(c =>
                    c.ToString() == "Voce");
                DocumentIndexEntryDefinition captured = dialog.Capture();
                // The labels "Accessibilità" and "Voce" must map back to the ids "g" and "v", and
                // SearchText must come from the label text box.
                if (captured.ParentId != "g" || captured.ReferenceId != "v" ||
                    captured.SearchText != "Alias Braille")
                    throw new Exception("Etichette dei selettori non corrispondenti ai riferimenti interni.");
                dialog.Close();
            });
        test("Indice strutturato WPF: sottovoci e rimandi usano le pagine delle sezioni",
            () =>
            {
                // The second paragraph carries its own SectionPageLayout, and the expected pages
                // below are 1 for "b" and 2 for "v".
                DocumentContent content = new("Libro", "", new[]
                {
                    new Paragraph("braille"), new Paragraph("voce") {
                        SectionPageLayout = new DocumentPageLayout(210, 297, false, 30, 20, 20,
                            20, 10, 10, false, false, null, null, null, null, null, null) }
                });
                // Find runs first because the pagination capture needs plan.SearchPlan, and
                // Preview then combines the content, the plan and the captured pages.
                DocumentStructuredIndexPlan plan = DocumentStructuredIndex.Find(content,
                    StructuredFixture());
                DocumentAnalyticalPagination pagination = MainWindow.CaptureAnalyticalIndexPagination(
                    content, plan.SearchPlan);
                DocumentStructuredIndexPreview preview = DocumentStructuredIndex.Preview(content,
                    plan, pagination);
                // Entry "g" must have no pages of its own, and "s" must resolve its
                // cross-reference to the label "Voce" rather than an id.
                if (!preview.Entries.Single(e => e.Id == "b").Pages.SequenceEqual(new[] { 1 }) ||
                    !preview.Entries.Single(e => e.Id == "v").Pages.SequenceEqual(new[] { 2 }) ||
                    preview.Entries.Single(e => e.Id == "g").Pages.Count != 0 ||
                    preview.Entries.Single(e => e.Id == "s").ReferenceLabel != "Voce")
                    throw new Exception("Pagine o rimandi gerarchici non corretti fra sezioni.");
            });
        test("Indice strutturato WPF: nuova copia conserva configurazione sorgente e focus",
            () =>
            {
                // The finally block closes without a save prompt and pumps events, so the window
                // is torn down before the next check runs.
                MainWindow window = new();
                try
                {
                    window.Show();
                    DocumentContent source = DocumentContent.FromText(
                        "braille voce corpo originale");
                    window.EditorForSmokeTest.Document = WpfRichAdapter.Create(source);
                    // Pumping lets the new document load before the editor instance is remembered
                    // for the identity comparison below.
                    PumpEvents();
                    RichTextBox original = window.EditorForSmokeTest;
                    DocumentStructuredIndexPlan plan = DocumentStructuredIndex.Find(source,
                        StructuredFixture());
                    DocumentAnalyticalPagination pagination =
                        MainWindow.CaptureAnalyticalIndexPagination(source, plan.SearchPlan);
                    DocumentStructuredIndexPreview preview = DocumentStructuredIndex.Preview(
                        source, plan, pagination);
                    // The copy must open in a different editor, leave the original text intact,
                    // have its own recovery state under the given file name, carry readable index
                    // settings in the subdocument, and hold keyboard focus.
                    window.OpenStructuredIndexCopy(source, preview);
                    PumpEvents();
                    if (ReferenceEquals(original, window.EditorForSmokeTest) ||
                        !new TextRange(original.Document.ContentStart,
                            original.Document.ContentEnd).Text.Contains("corpo originale") ||
                        !window.RecoveryCopyStateForSmokeTest("indice-strutturato.tadoc") ||
                        DocumentStructuredIndex.ReadSettings(
                            window.SubdocumentContentForSmokeTest) == null ||
                        !window.EditorForSmokeTest.IsKeyboardFocusWithin)
                        throw new Exception("Sorgente, configurazione, salvataggio separato o focus non conservati.");
                }
                finally
                {
                    window.CloseWithoutSavingForSmokeTest();
                    PumpEvents();
                }
            });
    }
    /// <summary>
    /// Polls the task instead of blocking on it, pumping events between polls so dispatcher work
    /// can keep running while the test waits on the same thread.
    /// </summary>
    private static void WaitBrailleLabel(System.Threading.Tasks.Task task)
    {
        DateTime started = DateTime.UtcNow;
        while (!task.IsCompleted)
        {
            // Elapsed time uses UtcNow, so local clock changes do not affect the 15-second limit.
            if (DateTime.UtcNow - started > TimeSpan.FromSeconds(15))
                throw new Exception("Traduzione etichetta non completata entro il limite.");
            PumpEvents();
            // The short sleep keeps the loop from spinning at full speed between pumps.
            Thread.Sleep(5);
        }
        // GetResult rethrows a faulted task's own exception instead of wrapping it in an
        // AggregateException.
        task.GetAwaiter().GetResult();
        // A final pump applies UI updates posted when the task completed, before the caller
        // inspects the dialog.
        PumpEvents();
    }
    private static void RunTactileBrailleChecks(Action<string, Action> test)
    {
        test("Etichetta tattile WPF: traduzione reale e descrizione dei punti",
            () =>
            {
                // An empty scene and a null element mean the dialog creates a new label rather
                // than editing one.
                var dialog = new TactileBrailleLabelDialog(TactileScene.Empty, null);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    // PrepareForChecks starts the real translation with the given configuration
                    // and returns a task, which must finish before any state is read.
                    WaitBrailleLabel(dialog.PrepareForChecks(BrailleConfiguration()));
                    TextBox result = Descendants(dialog).OfType<TextBox>().Single(t =>
                        AutomationProperties.GetName(t).StartsWith("Etichetta Braille:"));
                    // The prepared cells must equal "⠁⠃⠉", and the read-only result box must
                    // describe the dot numbers of each cell.
                    if (!dialog.CanApply || dialog.PreparedLabel?.Braille?.Cells != "⠁⠃⠉" ||
                        !result.IsReadOnly || !result.Text.Contains("Cella1: punti 1.") ||
                        !result.Text.Contains("Cella2: punti 1,2."))
                        throw new Exception("Celle, punti o applicazione della traduzione reale non disponibili.");
                }
                finally { dialog.Close(); }
            });
        test("Etichetta tattile WPF: modifica testo invalida il risultato precedente",
            () =>
            {
                var dialog = new TactileBrailleLabelDialog(TactileScene.Empty, null);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    WaitBrailleLabel(dialog.PrepareForChecks(BrailleConfiguration()));
                    // Changing the source after a successful translation must clear PreparedLabel
                    // and CanApply, so a stale translation can never be applied.
                    dialog.SetSourceForChecks("abcd");
                    PumpEvents();
                    if (dialog.CanApply || dialog.PreparedLabel != null)
                        throw new Exception("Etichetta precedente ancora applicabile dopo una modifica.");
                }
                finally { dialog.Close(); }
            });
        test("Etichetta tattile WPF: uscita dal foglio rifiutata senza alterare la scena",
            () =>
            {
                // A 20 by 20 mm sheet is too small for the label, so preparation must fail with an
                // explanation that mentions the sheet edges.
                TactileScene source = TactileScene.Empty with { WidthMm = 20, HeightMm = 20 };
                // The serialized scene captured before the dialog opens is the reference for
                // proving the scene is left unchanged.
                string before = TactileSceneService.ToJson(source);
                var dialog = new TactileBrailleLabelDialog(source, null);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    WaitBrailleLabel(dialog.PrepareForChecks(BrailleConfiguration()));
                    TextBox result = Descendants(dialog).OfType<TextBox>().Single(t =>
                        AutomationProperties.GetName(t).StartsWith("Etichetta Braille:"));
                    if (dialog.CanApply || dialog.PreparedLabel != null ||
                        !result.Text.Contains("bordi del foglio") ||
                        TactileSceneService.ToJson(source) != before)
                        throw new Exception("Overflow del foglio applicato o non spiegato.");
                }
                finally { dialog.Close(); }
            });
        test("Etichetta tattile WPF: scena conserva celle, JSON e cronologia", () =>
        {
            // Translates the label directly with the same configuration, bypassing the label
            // dialog, and then places it in a fresh scene dialog.
            TactileElement label = TactileBrailleLabels.Translate("abc", "abc", 30, 30, BrailleConfiguration());
            var dialog = new TactileSceneDialog { SkipClosePromptForChecks = true };
            try
            {
                PlaceOffscreen(dialog);
                dialog.Show();
                PumpEvents();
                dialog.PutBrailleLabel(label);
                PumpEvents();
                // After the put, the snapshot must use the "talbelix-tactile-2" format, keep the
                // same cells and mark the scene dirty.
                if (dialog.SceneSnapshot.Format != "talbelix-tactile-2" ||
                    dialog.SceneSnapshot.Elements.Single().Braille?.Cells != "⠁⠃⠉" ||
                    !dialog.SceneIsDirty)
                    throw new Exception("Etichetta o stato della scena non conservati.");
                // The first list item must describe the element as a Braille label.
                if (!((ListBoxItem)Descendants(dialog).OfType<ListBox>().Single()
                        .Items[0]).Content!.ToString()!.Contains("Etichetta Braille"))
                    throw new Exception("Descrizione nella lista non riconoscibile.");
                // The button array is captured once and reused for redo. Captions are matched with
                // their access-key underscores.
                Button[] buttons = Descendants(dialog).OfType<Button>().ToArray();
                // Undo must restore the saved empty scene and clear the dirty flag, not just
                // remove the element.
                buttons.Single(b => b.Content?.ToString() == "Ann_ulla operazione").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                PumpEvents();
                if (dialog.SceneSnapshot.Elements.Count != 0 || dialog.SceneIsDirty)
                    throw new Exception("Annulla non ripristina la scena vuota salvata.");
                buttons.Single(b => b.Content?.ToString() == "Ri_peti operazione").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                PumpEvents();
                // Redo must bring back the element with its cells intact.
                if (dialog.SceneSnapshot.Elements.Single().Braille?.Cells != "⠁⠃⠉")
                    throw new Exception("Ripeti perde le celle.");
            }
            finally { dialog.Close(); }
        });
        test("Etichetta tattile WPF: modifica annullata conserva l'etichetta originale",
            () =>
            {
                // The scene already contains the translated label, and the dialog is opened to
                // edit that element.
                TactileElement original = TactileBrailleLabels.Translate("abc", "abc", 30, 30, BrailleConfiguration());
                TactileScene scene = TactileSceneService.Put(TactileScene.Empty, original);
                string snapshot = TactileSceneService.ToJson(scene);
                var dialog = new TactileBrailleLabelDialog(scene, original);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    dialog.SetSourceForChecks("altra etichetta");
                    PumpEvents();
                    // Editing the text without applying must leave Result null and CanApply false,
                    // and the original scene must serialize exactly as before.
                    if (dialog.Result != null || dialog.CanApply ||
                        TactileSceneService.ToJson(scene) != snapshot)
                        throw new Exception("Modifica non applicata altera la scena di origine.");
                }
                finally { dialog.Close(); }
            });
        test("Etichetta tattile WPF: comandi dedicati e tipo protetto da creazione incompleta",
            () =>
            {
                var dialog = new TactileSceneDialog { SkipClosePromptForChecks = true };
                try
                {
                    PlaceOffscreen(dialog); dialog.Show(); PumpEvents();
                    DependencyObject[] controls = Descendants(dialog).ToArray();
                    if (!controls.OfType<Button>().Any(b => b.Content?.ToString() == "Etichetta Braille…") ||
                        !controls.OfType<Button>().Any(b => b.Content?.ToString() == "Controlla distanze Braille"))
                        throw new Exception("Comandi dedicati assenti.");
                    // The Braille label entry in the generic kind selector, identified by its
                    // TactileKind tag, must be disabled, leaving the dedicated command as the only
                    // way to create cells.
                    if (controls.OfType<ComboBox>().Single().Items.Cast<ComboBoxItem>().Single(i =>
                            (TactileKind)i.Tag! == TactileKind.BrailleLabel).IsEnabled)
                        throw new Exception("Il selettore generico permette di creare celle senza traduzione.");
                }
                finally { dialog.Close(); }
            });
    }
    private static void RunTactileCurveChecks(Action<string, Action> test)
    {
        test("Curve WPF: preflight esplicito conserva origine e nomi accessibili",
            () =>
            {
                var dialog = new TactileCurveDialog(TactileScene.Empty, null);
                try
                {
                    // Prepare runs explicitly right after Show. With default parameters it must
                    // yield a result and expose at least six editable fields.
                    PlaceOffscreen(dialog); dialog.Show(); dialog.Prepare();
                    TextBox[] fields = Descendants(dialog).OfType<TextBox>()
                        .Where(t => !t.IsReadOnly).ToArray();
                    if (dialog.Result == null || fields.Length < 6)
                        throw new Exception("Preflight o campi della curva assenti.");
                    // Setting the first editable field to 35 and preparing again must yield no
                    // result and disable the add button.
                    fields[0].Text = "35"; dialog.Prepare();
                    if (dialog.Result != null ||
                        Descendants(dialog).OfType<Button>().Single(b => b.Content?.ToString() == "_Aggiungi curva").IsEnabled)
                        throw new Exception("Risultato obsoleto ancora applicabile.");
                }
                finally { dialog.Close(); }
            });
        test("Curve WPF: modifica parametro invalida il risultato pronto", () =>
        {
            var dialog = new TactileCurveDialog(TactileScene.Empty, null);
            try
            {
                PlaceOffscreen(dialog); dialog.Show(); dialog.Prepare();
                // Only the text is changed and Prepare is not called, so the edit alone must
                // invalidate the ready result and disable the add button.
                Descendants(dialog).OfType<TextBox>().Single(t =>
                    AutomationProperties.GetName(t) == "Asse X completo, mm:").Text = "80";
                if (dialog.Result != null ||
                    Descendants(dialog).OfType<Button>().Single(b => b.Content?.ToString() == "_Aggiungi curva").IsEnabled)
                    throw new Exception("Risultato obsoleto ancora applicabile.");
            }
            finally { dialog.Close(); }
        });
        test("Curve WPF: errore sul bordo lascia invariata la scena", () =>
        {
            // The 20 by 20 mm sheet forces the default curve past the border, and the serialized
            // scene taken before is compared afterwards.
            TactileScene source = TactileScene.Empty with { WidthMm = 20, HeightMm = 20 };
            string before = TactileSceneService.ToJson(source);
            var dialog = new TactileCurveDialog(source, null);
            try
            {
                PlaceOffscreen(dialog); dialog.Show(); dialog.Prepare();
                // The only read-only text box in the dialog is the result area. Its message must
                // start with "Curva non applicata:".
                TextBox result = Descendants(dialog).OfType<TextBox>().Single(t =>
                    t.IsReadOnly);
                if (dialog.Result != null || !result.Text.StartsWith("Curva non applicata:") ||
                    TactileSceneService.ToJson(source) != before)
                    throw new Exception("Errore sul bordo non gestito atomicamente.");
            }
            finally { dialog.Close(); }
        });
        // Registers an existing routine as the action instead of an inline lambda.
        test("Curve WPF: modifica della Bézier conserva identità e punti di controllo", TactileSceneDialogsPreflightRollbackAndConfirm);
        test("Curve WPF: scena, descrizione e cronologia mantengono l'oggetto parametrico",
            () =>
            {
                // An arc element with explicit curve parameters. The list summary must show the
                // -250 parameter, so the description is built from the curve values.
                TactileElement source = new(Guid.NewGuid(), "Arco proprio", TactileKind.Arc,
                    80, 80, 20, 20, 50, 30, 2, "", 0.5)
                { Curve = new TactileCurve(0, 20, -250, 40, 20, 60, 80) };
                TactileScene scene = TactileSceneService.Put(TactileScene.Empty, source);
                var dialog = new TactileSceneDialog { SkipClosePromptForChecks = true };
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    // The committed scene and the id of the element are passed together, and the
                    // snapshot must then hold exactly that element.
                    dialog.CommitGeometryResult(scene, source.Id); PumpEvents();
                    string? summary = ((ListBoxItem)Descendants(dialog).OfType<ListBox>().Single()
                        .Items[0]).Content?.ToString();
                    if (dialog.SceneSnapshot.Elements.Single() != source ||
                        summary?.Contains("-250") != true)
                        throw new Exception("Parametri o descrizione dell'arco non conservati.");
                    Descendants(dialog).OfType<Button>().Single(b => b.Content?.ToString() == "Ann_ulla operazione")
                        .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    // A single undo must remove the whole curve, so the commit counts as one
                    // history step.
                    if (dialog.SceneSnapshot.Elements.Count != 0)
                        throw new Exception("Annulla non rimuove l'intera curva.");
                }
                finally { dialog.Close(); }
            });
        test("Curve WPF: tipi specializzati protetti da creazione generica incompleta",
            () =>
            {
                var dialog = new TactileSceneDialog { SkipClosePromptForChecks = true };
                try
                {
                    PlaceOffscreen(dialog); dialog.Show(); PumpEvents();
                    ComboBoxItem[] curveItems = Descendants(dialog).OfType<ComboBox>().Single()
                        .Items.Cast<ComboBoxItem>().Where(i =>
                            TactileCurves.IsCurve((TactileKind)i.Tag!)).ToArray();
                    // Exactly three kinds in the selector count as curves under
                    // TactileCurves.IsCurve. None may be enabled, and the dedicated curve command
                    // must be present.
                    if (curveItems.Length != 3 || curveItems.Any(i => i.IsEnabled) ||
                        !Descendants(dialog).OfType<Button>().Any(b => b.Content?.ToString() ==
                            "Curve: ellisse, arco, Bézier…"))
                        throw new Exception("Comando dedicato o protezione dei parametri mancanti.");
                }
                finally { dialog.Close(); }
            });
    }
}
