/*
 * Registers GUI smoke tests through a callback that takes a test name and a body. The math
 * worksheet tests drive a `MathWorksheetWindow`: they find its controls by automation name or
 * content, check UI Automation patterns, keyboard bindings and the opt-in calculation toggle, then
 * cover guarded closing, saving and reloading through injected callbacks. The structured copy
 * tests open `BrailleReadingCopyDialog` on a fixed sample document with a note and a table. They
 * check that changed options invalidate the preview until it is rebuilt, that the rebuilt text
 * survives the editor round trip and BRF export, and that cancelling leaves the source untouched.
 * A final fixture builds structured index settings whose entries refer to each other by id.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// The log path only locates a scratch folder for the save test; each test body runs inside the
    /// supplied callback with a name used for reporting.
    /// </summary>
    private static void RunMathWorksheetChecks(Action<string, Action> test, string logPath)
    {
        test("Foglio matematico / comandi, tastiera e nomi UI Automation", () =>
        {
            // The confirmation callback always answers No, so this test never goes through the
            // save path when the window closes in the finally block.
            var window = new MathWorksheetWindow(() => MessageBoxResult.No);
            try
            {
                PlaceOffscreen(window);
                window.Show();
                window.UpdateLayout();
                PumpEvents();
                var controls = Descendants(window).ToArray();
                // Controls are located by their UI Automation name or visible content, and
                // `Single` throws if a label is missing or duplicated, so renaming a control
                // breaks this test.
                var source = controls.OfType<TextBox>().Single(x => AutomationProperties.GetName(x) == "Foglio di svolgimento: una formula per riga");
                var reading = controls.OfType<TextBox>().Single(x => AutomationProperties.GetName(x) == "Lettura o risultato del passaggio");
                var enable = controls.OfType<CheckBox>().Single(x => Equals(x.Content, "Abilita il calcolo su richiesta"));
                var hc = controls.OfType<CheckBox>().Single(x => Equals(x.Content, "Contrasto alto"));
                var size = controls.OfType<ComboBox>().Single(x => AutomationProperties.GetName(x) == "Dimensione del testo del foglio");
                var read = controls.OfType<Button>().Single(x => Equals(x.Content, "_Leggi passaggio"));
                var solve = controls.OfType<Button>().Single(x => Equals(x.Content, "_Calcola passaggio"));
                // Requires a presentation source and a loaded state, meaning the sheet really sits
                // in a shown native window rather than in a detached visual tree.
                Check(PresentationSource.FromVisual(source) is not null && source.IsLoaded, "Foglio WPF non caricato nella finestra nativa.");
                // The reading pane must expose the Value pattern as read-only, and the source peer
                // must report the same name set through `AutomationProperties`.
                Check(UIElementAutomationPeer.CreatePeerForElement(source)?.GetName() == AutomationProperties.GetName(source) && UIElementAutomationPeer.CreatePeerForElement(reading)?.GetPattern(PatternInterface.Value) is IValueProvider { IsReadOnly: true }, "Campo di lettura non esposto in sola lettura tramite UI Automation.");
                // The window must open with calculation off, and the solve button must follow that
                // state.
                Check(UIElementAutomationPeer.CreatePeerForElement(enable)?.GetPattern(PatternInterface.Toggle) is IToggleProvider && enable.IsChecked == false && solve.IsEnabled == false, "Il calcolo dovrebbe aprirsi disattivato.");
                // Three steps: an equation, a fraction sum and a division by zero; only the middle
                // line is exercised below.
                string classic = string.Join(Environment.NewLine, "2*x+3=7", "3/4 + 1/8", "1/0");
                source.Text = classic;
                // With a two-character newline, "3/4 + 1/8" starts at 7 + 2 = 9, so the caret
                // lands at 11, inside the 3/4 term of the second line.
                int separator = classic.IndexOf("3/4 + 1/8", StringComparison.Ordinal) + 2;
                source.CaretIndex = separator;
                InvokeButton(read);
                // Reading must name the numerator and denominator of both terms but must not yet
                // contain an exact result, because calculation is still off.
                Check(reading.Text.Contains("numeratore 3, denominatore 4", StringComparison.Ordinal) && reading.Text.Contains("numeratore 1, denominatore 8", StringComparison.Ordinal) && !reading.Text.Contains("Risultato esatto", StringComparison.Ordinal), "La lettura deve esporre i termini della riga senza calcolo.");
                // The keyboard shortcuts are looked up as `KeyBinding` entries: Ctrl+Enter on the
                // source box and Escape on the reading box.
                var bindings = source.InputBindings.OfType<KeyBinding>().ToArray();
                var readKey = bindings.Single(k => k.Key == System.Windows.Input.Key.Enter && k.Modifiers == System.Windows.Input.ModifierKeys.Control);
                var escape = reading.InputBindings.OfType<KeyBinding>().Single(k => k.Key == System.Windows.Input.Key.Escape);
                // The commands are then executed directly with their target element, which tests
                // the bindings without synthesising key presses.
                Check(readKey.Command is System.Windows.Input.RoutedCommand && escape.Command is System.Windows.Input.RoutedCommand, "Collegamenti da tastiera assenti.");
                ((System.Windows.Input.RoutedCommand)escape.Command).Execute(null, reading);
                // Escape from the reading pane must return the caret to the position saved before
                // reading, here 11.
                Check(source.CaretIndex == separator, "Esc deve riportare il cursore al passaggio.");
                ((System.Windows.Input.RoutedCommand)readKey.Command).Execute(null, source);
                // Next, the toggle is flipped through its automation provider rather than by
                // setting `IsChecked`, which mirrors what a screen reader would do.
                Check(reading.Text.Contains("numeratore 3", StringComparison.Ordinal), "Il comando da tastiera deve rileggere il passaggio.");
                ((IToggleProvider)UIElementAutomationPeer.CreatePeerForElement(enable).GetPattern(PatternInterface.Toggle)).Toggle();
                // Events are pumped so that the toggle's change handlers run before the enabled
                // state is checked.
                PumpEvents();
                Check(enable.IsChecked == true && solve.IsEnabled, "Il controllo di calcolo non segue lo stato dichiarato.");
                InvokeButton(solve);
                // With the caret on 3/4 + 1/8, the sum is 6/8 + 1/8 = 7/8, and the source text
                // must stay byte-for-byte the original.
                Check(reading.Text == "Risultato esatto: 7 / 8. Numeratore 7; denominatore 8." && source.Text == classic, "Il risultato esatto non deve modificare il foglio.");
                enable.IsChecked = false;
                // Switching calculation off must clear the reading pane and disable solving again.
                Check(reading.Text.Length == 0 && !solve.IsEnabled, "Il risultato non va lasciato nel riquadro dopo la disattivazione.");
                source.Text = @"\frac{3}{4}+\frac{1}{8}";
                // The caret sits inside the first `\frac` command, yet the reading is expected to
                // mention the second term too.
                source.CaretIndex = 2;
                InvokeButton(read);
                Check(reading.Text.Contains("numeratore 1, denominatore 8", StringComparison.Ordinal) && !solve.IsEnabled, "Il foglio deve leggere LaTeX senza abilitare il calcolo.");
                enable.IsChecked = true;
                InvokeButton(solve);
                Check(reading.Text.Contains("7 / 8", StringComparison.Ordinal) && source.Text == @"\frac{3}{4}+\frac{1}{8}", "Il calcolo LaTeX conserva il sorgente.");
                hc.IsChecked = true;
                // `SelectedItem` is set to a boxed int, so the combo's items must be ints for 40
                // to match.
                size.SelectedItem = 40;
                // The brushes are compared by reference to the shared `Brushes` instances. The
                // window must also not activate and must have zero opacity.
                Check(ReferenceEquals(source.Background, Brushes.Black) && ReferenceEquals(reading.Foreground, Brushes.White) && source.FontSize == 40 && reading.FontSize == 40 && !window.ShowActivated && window.Opacity == 0, "Contrasto, ingrandimento o modalità fuori schermo non applicati.");
            }
            finally
            {
                window.Close();
                PumpEvents();
            }
        });

        test("Foglio matematico / chiusura protetta, salvataggio e riapertura", () =>
        {
            // A uniquely named folder next to the log file keeps runs from colliding; the "N"
            // format gives 32 hex digits with no hyphens.
            string directory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(logPath))!, "foglio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string target = Path.Combine(directory, "svolgimento.txt");
            string invalid = Path.Combine(directory, "non-utf8.txt");
            // These two bytes are written as content that the loader is expected to reject as
            // invalid UTF-8.
            File.WriteAllBytes(invalid, [0xC0, 0xAF]);
            MessageBoxResult answer = MessageBoxResult.Cancel;
            int count = 0;
            string? destination = null;
            // The first callback counts each close confirmation and returns the current answer.
            // The second callback supplies the save path, and null stands for a cancelled save
            // picker.
            var window = new MathWorksheetWindow(() => { count++; return answer; }, () => destination);
            try
            {
                PlaceOffscreen(window);
                window.Show();
                window.UpdateLayout();
                PumpEvents();
                var controls = Descendants(window).ToArray();
                // The worksheet source is the only editable text box, since the reading pane is
                // read-only.
                var source = controls.OfType<TextBox>().Single(x => !x.IsReadOnly);
                var enable = controls.OfType<CheckBox>().Single(x => Equals(x.Content, "Abilita il calcolo su richiesta"));
                // The last step "7/" is deliberately incomplete, to prove that saving keeps
                // partial work.
                string valid = "Frazioni" + Environment.NewLine + "3/4 + 1/8" + Environment.NewLine + "7/";
                source.Text = valid;
                // Cancel: the close is refused, the user was asked once and nothing was written.
                Check(!window.CanCloseWithOwner() && count == 1 && !File.Exists(target), "Annullare la chiusura deve lasciare il foglio aperto e invariato.");
                answer = MessageBoxResult.Yes;
                // Yes with no destination: the close is still refused, after a second prompt.
                Check(!window.CanCloseWithOwner() && count == 2, "Annullare il selettore di salvataggio deve fermare la chiusura.");
                destination = target;
                // Yes with a path: the close is allowed and the file holds the normalised text.
                // `count` rises to 3.
                Check(window.CanCloseWithOwner() && count == 3 && MathWorksheet.Read(File.ReadAllBytes(target)) == MathWorksheet.Normalize(valid), "Il salvataggio deve conservare anche il passaggio incompleto.");
                // Once saved, the sheet closes without prompting, so the count stays 3.
                Check(window.CanCloseWithOwner() && count == 3, "Un foglio già salvato non deve chiedere conferma.");
                enable.IsChecked = true;
                // If loading succeeds, the `InvalidOperationException` is not matched by the catch
                // below and fails the test; only a decoder error counts as a pass.
                try { window.LoadWorksheetFile(invalid); throw new InvalidOperationException("File non UTF-8 accettato."); }
                catch (System.Text.DecoderFallbackException) { }
                Check(source.Text == valid && enable.IsChecked == true, "Un file malformato non deve sostituire il foglio aperto.");
                window.LoadWorksheetFile(target);
                // Reopening restores the saved steps but must reset calculation to off, even
                // though it was switched on before.
                Check(source.Text == valid && enable.IsChecked == false, "La riapertura deve ripristinare i passaggi, con calcolo disattivato.");
            }
            finally { answer = MessageBoxResult.No; window.Close(); PumpEvents(); }
        });
    }

    /// <summary>
    /// The sample has a body paragraph with an empty span whose third argument "n" matches the note
    /// id, then a closing paragraph and a 2×2 captioned table whose first row reads Nome/Valore.
    /// </summary>
    private static DocumentContent SampleForStructuredCopy()
    {
        return new DocumentContent("Scheda propria", "Talbelix", new[]{new Paragraph("Corpo", ParagraphStyle.Body){
            Runs=new[]{new InlineSpan("Corpo"), new InlineSpan("", null, "n")}
        }, new Paragraph("Fine corpo")}){Notes=new[]{new DocumentNote("n", new[]{
            new Paragraph("Spiegazione della nota")})}, Tables=new[]{new DocumentTable("own", 0,
            new[]{new DocumentTableRow(new[]{
                new DocumentTableCell(new[]{new Paragraph("Nome")}, 1),
                new DocumentTableCell(new[]{new Paragraph("Valore")}, 1)}),
                new DocumentTableRow(new[]{
                new DocumentTableCell(new[]{new Paragraph("Mele")}, 1),
                new DocumentTableCell(new[]{new Paragraph("3")}, 1)})}, "Inventario", true)}};
    }
    /// <summary>
    /// Each structured copy test opens its own dialog on a fresh sample and always closes it.
    /// </summary>
    private static void RunStructuredCopyChecks(Action<string, Action> test)
    {
        test("Copia strutturata WPF: scelte nominate e anteprime di sola lettura", () =>
        {
            var dialog = new BrailleReadingCopyDialog(SampleForStructuredCopy());
            try
            {
                PlaceOffscreen(dialog); dialog.Show();
                PumpEvents(); var controls = Descendants(dialog).ToArray();
                // Exactly two combos must carry the table-mode and note-placement automation ids,
                // every combo must have a non-blank name and every text box must be read-only.
                if (controls.OfType<ComboBox>().Count(c => AutomationProperties.GetAutomationId(c) is "BrailleCopyTableMode" or "BrailleCopyNotePlacement") != 2
                    || controls.OfType<ComboBox>().Any(c => string.IsNullOrWhiteSpace(AutomationProperties.GetName(c)))
                    || controls.OfType<TextBox>().Any(t => !t.IsReadOnly)) throw new Exception("Scelte senza nome o anteprima modificabile.");
            }
            finally { dialog.Close(); }
        });
        test("Copia strutturata WPF: opzioni invalidano e ricalcolo rende applicabile il nuovo risultato", () =>
        {
            // A JSON snapshot taken before the dialog opens is compared afterwards to detect any
            // change to the source document.
            var originalValue = SampleForStructuredCopy(); string original = System.Text.Json.JsonSerializer.Serialize(originalValue);
            var dialog = new BrailleReadingCopyDialog(originalValue); try
            {
                PlaceOffscreen(dialog); dialog.Show(); PumpEvents();
                dialog.ChooseOptionsForChecks(Core.Braille.BrailleTableReadingMode.RepeatColumnHeaders, Core.Braille.BrailleNotePlacement.AfterSourceBlock);
                PumpEvents();
                // Changing options without rebuilding must make the old preview unacceptable.
                if (dialog.CanAcceptForChecks) throw new Exception("Vecchia anteprima applicabile con opzioni cambiate.");
                var recalculate = Descendants(dialog).OfType<Button>().Single(b => b.Content?.ToString() == "_Ricalcola anteprima");
                // A click event is raised directly on the button, so the button's click handlers
                // run without any input device.
                recalculate.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                PumpEvents(); string preview = dialog.Preview.Document.ToPlainText();
                // After rebuilding, the preview must be acceptable and must repeat the column
                // header "Nome". The note start must come before "Fine corpo", matching placement
                // after the block holding the reference, and the source must still serialise as
                // before.
                if (!dialog.CanAcceptForChecks || !preview.Contains("intestazione «Nome»") || preview.IndexOf("Inizio nota 1.", StringComparison.Ordinal) > preview.IndexOf("Fine corpo", StringComparison.Ordinal) || System.Text.Json.JsonSerializer.Serialize(originalValue) != original) throw new Exception("Ricalcolo, posizione nota o conservazione originale errati.");
            } finally { dialog.Close(); }
        });
        test("Copia strutturata WPF: copia accettata conserva il risultato nell'editor e prepara BRF", () =>
        {
            var source = SampleForStructuredCopy(); var dialog = new BrailleReadingCopyDialog(source);
            try
            {
                // `RebuildForChecks` is called right after choosing options, so the preview read
                // next already reflects them.
                PlaceOffscreen(dialog); dialog.Show(); PumpEvents(); dialog.ChooseOptionsForChecks(Core.Braille.BrailleTableReadingMode.RepeatColumnHeaders, Core.Braille.BrailleNotePlacement.AfterSourceBlock); dialog.RebuildForChecks();
                var prepared = dialog.Preview.Document;
                // The preview document goes through `WpfRichAdapter` and back, standing in for
                // copying it into the editor; the plain text must match exactly.
                var copiedIntoEditor = WpfRichAdapter.Read(WpfRichAdapter.Create(prepared), prepared, "", "", null);
                if (copiedIntoEditor.ToPlainText() != prepared.ToPlainText()) throw new Exception("Editor perde il testo preparato.");
                var table = Core.Braille.BundledBraille.CreateConfiguration(AppContext.BaseDirectory);
                var options = new Core.Braille.BrailleLayoutOptions(40,25,0,0,0,0,"",false,false,1);
                // The round-tripped document is paginated with the bundled braille configuration
                // from the application folder.
                var pages = new Core.Braille.BrailleStructuredDocumentService().PreparePaginated(copiedIntoEditor,table,options,new Core.Braille.BrailleStructureOptions(0,2,true,true,true),null,null);
                // Export only needs to yield a non-empty byte array; its content is not inspected.
                if (new Core.Braille.BrailleExportService().ToBrf(pages,table,Core.Braille.BraillePrinterProfile.GenericBrf(options)).Bytes.Length == 0) throw new Exception("BRF vuoto.");
            }
            finally { dialog.Close(); }
        });
        test("Copia strutturata WPF: annulla dopo il ricalcolo conserva l'originale", () =>
        {
            var source = SampleForStructuredCopy(); string original = System.Text.Json.JsonSerializer.Serialize(source);
            var dialog = new BrailleReadingCopyDialog(source); PlaceOffscreen(dialog);
            // The work is queued at ApplicationIdle before `ShowDialog`, so it runs once the modal
            // loop is pumping and then presses Cancel to end that loop.
            dialog.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            { dialog.ChooseOptionsForChecks(Core.Braille.BrailleTableReadingMode.RepeatColumnHeaders, Core.Braille.BrailleNotePlacement.AfterSourceBlock); dialog.RebuildForChecks();
                var cancel = Descendants(dialog).OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == "CancelBrailleReadingCopy");
                cancel.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); }));
            // `ShowDialog` returns a nullable bool, so `!= false` fails on both true and null. The
            // JSON comparison proves that rebuilding did not alter the source.
            if (dialog.ShowDialog() != false || System.Text.Json.JsonSerializer.Serialize(source) != original) throw new Exception("Annullamento o originale alterati.");
        });
    }
    /// <summary>
    /// Entry "b" names "g" in its fourth argument and "s" names "v" in its fifth, so the fixture
    /// covers both kinds of link between entries, while the other entries leave them null.
    /// </summary>
    private static Core.DocumentStructuredIndexSettings StructuredFixture() => new(1,
        new Core.DocumentAnalyticalIndexOptions("Indice strutturato", true, true), new[]{
        new Core.DocumentIndexEntryDefinition("g", "Accessibilità", null, null, null),
        new Core.DocumentIndexEntryDefinition("b", "Braille", "braille", "g", null),
        new Core.DocumentIndexEntryDefinition("v", "Voce", "voce", null, null),
        new Core.DocumentIndexEntryDefinition("s", "Audio", null, null, "v")});
}
