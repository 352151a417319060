/*
 * Registers two groups of named checks through a caller-supplied test callback. One group
 * exercises the raw Braille printer queue dialog, its queue diagnostics, the problem report and
 * the workflow, using injected list and inspect delegates. The other exercises quick find over WPF
 * flow documents and the main window. Each check throws on the first broken expectation, and
 * windows are shown off-screen and closed in a finally block with events pumped, so a failure
 * never leaves a window open. Many checks snapshot the document with XamlWriter before searching
 * and compare it afterwards to prove the search only reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Controlli WPF eseguiti dal normale smoke headless del processo GUI.
/// </summary>
internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Each check hands the dialog its own enumeration and inspection delegates, so no real print
    /// queue is touched except by the last check, which reads a queue name made unique by a fresh
    /// GUID.
    /// </summary>
    private static void RunQueueReliabilityChecks(Action<string, Action> test)
    {
        test("Code di stampa: diagnosi distingue RAW, formato predefinito e dato mancante", () => {
            // Three fixtures separate the cases: a queue listing RAW must be Supported, a queue
            // whose format list is null must stay Unknown yet remain usable, and a TEXT-only queue
            // must be refused.
            var raw = QueueFixture("Locale", ["RAW", "NT EMF 1.008"]);
            var unknownFormat = QueueFixture("Locale", null);
            var text = QueueFixture("Locale", ["TEXT"]);
            if (!raw.CanUseRaw || raw.RawSupport != BrailleRawSupport.Supported ||
                !unknownFormat.CanUseRaw || text.CanUseRaw || unknownFormat.RawSupport != BrailleRawSupport.Unknown)
                throw new Exception("Formato predefinito o lettura incompleta causano un falso rifiuto.");
            // The with expression copies the supported fixture and changes only the driver name,
            // so a refusal here can come only from the PDF driver name and not from the formats.
            if ((raw with { DriverName = "Microsoft Print To PDF" }).CanUseRaw)
                throw new Exception("Coda PDF presentata come stampante Braille.");
        });
        test("Code di stampa: enumerazione e lettura asincrone su coda scelta esplicitamente", () => {
            // probes records every queue name passed to inspect; the lock guards the list because
            // inspect may run off the UI thread.
            var probes = new List<string>();
            Func<IReadOnlyList<string>> list = () => ["Una", "Due"];
            Func<string, BrailleQueueDiagnostic> inspect =
                name => { lock (probes) probes.Add(name); return QueueFixture(name, ["RAW"]); };
            var dialog = new RawBraillePrinterDialog(list, inspect);
            try {
                PlaceOffscreen(dialog);
                dialog.Show();
                // After enumeration nothing may be selected or inspected; inspection is allowed
                // only after an explicit SelectForChecks.
                WaitForQueue(() => dialog.EnumerationComplete);
                if (dialog.SelectedPrinter != null || probes.Count != 0)
                    throw new Exception("La coda predefinita viene scelta o interrogata automaticamente.");
                dialog.SelectForChecks("Due");
                WaitForQueue(() => dialog.InspectionComplete);
                // A count of exactly one proves that selecting "Due" caused a single inspection,
                // with no extra probe of "Una".
                if (dialog.SelectedDiagnostic?.QueueName != "Due" || !dialog.CanContinueForChecks || probes.Count != 1)
                    throw new Exception("La diagnosi non è legata alla coda selezionata.");
            }
            finally { dialog.Close(); PumpEvents(); }
        });
        test("Code di stampa: errore elenco offre assistenza senza simulare un invio", () => {
            // Enumeration fails with a Win32Exception, and inspect throws a plain exception so
            // that any stray probe of a queue would show up as a different failure.
            Func<IReadOnlyList<string>> list = () => throw new System.ComponentModel.Win32Exception(1722);
            Func<string, BrailleQueueDiagnostic> inspect = _ => throw new Exception("Nessuna coda doveva essere interrogata.");
            var dialog = new RawBraillePrinterDialog(list, inspect);
            try {
                PlaceOffscreen(dialog);
                dialog.Show();
                // The check waits on AssistanceAvailable rather than EnumerationComplete, because
                // a failed enumeration is expected to end in the assistance state.
                WaitForQueue(() => dialog.AssistanceAvailable);
                // The diagnostic text must carry the "Nessun lavoro" wording, and continuing must
                // be impossible because there is no queue to pick.
                if (dialog.CanContinueForChecks || !dialog.DiagnosticTextForChecks.Contains("Nessun lavoro"))
                    throw new Exception("Errore elenco nasconde il recupero o lascia selezionabile una coda inesistente.");
            }
            finally { dialog.Close(); PumpEvents(); }
        });
        test("Code di stampa: RAW non supportato blocca prima del lavoro, query fallita resta indeterminata", () => {
            // The same dialog flow runs twice: with blocked true inspection returns a TEXT-only
            // diagnostic, with blocked false inspection throws.
            foreach (var blocked in new[] { true, false })
            {
                Func<IReadOnlyList<string>> list = () => ["Scelta"];
                Func<string, BrailleQueueDiagnostic> inspect = name => blocked
                    ? QueueFixture(name, ["TEXT"])
                    : throw new System.ComponentModel.Win32Exception(5);
                var dialog = new RawBraillePrinterDialog(list, inspect);
                try {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    WaitForQueue(() => dialog.EnumerationComplete);
                    dialog.SelectForChecks("Scelta");
                    WaitForQueue(() => dialog.InspectionComplete);
                    // With blocked true CanContinueForChecks must be false. With blocked false the
                    // failed query leaves support undetermined rather than refused, so it must be
                    // true. Assistance must be offered in both runs.
                    if (dialog.CanContinueForChecks == blocked || !dialog.AssistanceAvailable)
                        throw new Exception("La verifica rifiuta i dati mancanti o autorizza RAW esplicitamente non supportato.");
                }
                finally { dialog.Close(); PumpEvents(); }
            }
        });
        test("Code di stampa: timeout lascia una strada e risultati tardivi non cambiano la scelta", () => {
            // RunContinuationsAsynchronously keeps the later SetResult from running continuations
            // inline on the test thread.
            var pending = new TaskCompletionSource<BrailleQueueDiagnostic>(TaskCreationOptions.RunContinuationsAsynchronously);
            // inspect blocks on pending.Task until the test completes it, and the 50 ms timeout
            // argument makes the dialog give up on the inspection first.
            var dialog = new RawBraillePrinterDialog(
                () => ["Lenta"],
                _ => pending.Task.GetAwaiter().GetResult(),
                TimeSpan.FromMilliseconds(50));
            try {
                PlaceOffscreen(dialog);
                dialog.Show();
                WaitForQueue(() => dialog.EnumerationComplete);
                dialog.SelectForChecks("Lenta");
                WaitForQueue(() => dialog.InspectionComplete);
                // After the timeout the dialog must allow continuing, with no diagnostic and with
                // assistance offered, so an unknown outcome does not become a block.
                if (!dialog.CanContinueForChecks || dialog.SelectedDiagnostic != null || !dialog.AssistanceAvailable)
                    throw new Exception("Timeout trasforma una diagnosi ignota in un blocco.");
                // Completing the task with a TEXT-only result would block the queue if the dialog
                // applied it. The ten rounds of pumping and 10 ms sleeps give the late result time
                // to arrive.
                pending.SetResult(QueueFixture("Lenta", ["TEXT"]));
                for (var i = 0; i < 10; i++) { PumpEvents(); System.Threading.Thread.Sleep(10); }
                if (dialog.SelectedDiagnostic != null || !dialog.CanContinueForChecks)
                    throw new Exception("Il risultato tardivo ha sostituito lo stato già mostrato.");
            }
            finally { pending.TrySetCanceled(); dialog.Close(); PumpEvents(); }
        });
        test("Code di stampa: rapporto automatico esclude nomi, driver personalizzati e indirizzi", () => {
            // The fixture carries a queue name, driver, port and exception detail that must all
            // stay out of the summary. Null formats keep RawSupport Unknown, which the summary
            // must still report.
            var diagnostic = QueueFixture("NomeRiservato", null) with {
                DriverName = "DriverRiservato",
                PortName = "IP_192.0.2.1",
                Status = 0x0081,
                Jobs = 2
            };
            var report = ProblemReport.Create(
                new System.ComponentModel.Win32Exception(5, "DettaglioRiservato"),
                null,
                diagnostic,
                true);
            // Any checks each private string with Contains used as a method group. The summary
            // must also keep the "Unknown" support level and the "nessun lavoro inviato" note.
            if (new[] { "NomeRiservato", "DriverRiservato", "192.0.2.1", "DettaglioRiservato" }
                .Any(report.Summary.Contains) ||
                !report.Summary.Contains("Unknown") || !report.Summary.Contains("nessun lavoro inviato"))
                throw new Exception("La diagnosi perde il contesto o include dati privati.");
        });
        test("Code di stampa: driver riconosciuto suggerisce il profilo anche con un nome coda arbitrario", () => {
            // The queue-name callback returns an unrelated name while the driver-name callback
            // returns text matching the profile, so any suggestion can only come from the driver.
            var profile = JulietProfile();
            var calibration = EmbosserProfiles.Calibration(profile);
            string? hint = null;
            // The profile passed in has ModelId "manual". The suggestion callback stores its
            // suggestion argument in hint and returns null, so Prepare must return null while hint
            // holds the original profile's ModelId.
            var selection = BrailleRawWorkflow.Prepare(
                calibration,
                profile with { ModelId = "manual" },
                () => "Stamperia",
                (_, suggestion) => { hint = suggestion; return null; },
                _ => "ETC Juliet 120");
            if (hint != profile.ModelId || selection != null)
                throw new Exception("Il driver non è usato come suggerimento da confermare.");
        });
        test("Code di stampa: collegamenti nativi verificati in sola lettura senza creare lavori", () => {
            // Reading a queue that cannot exist must either return or fail with a Win32Exception
            // that has a nonzero native code. Any other exception, or a zero code, propagates and
            // fails the check.
            try { RawPrinterQueueProbe.Read("Syvolor-Assente-" + Guid.NewGuid().ToString("N")); }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode != 0) { }
        });
    }
    /// <summary>
    /// Documents are built in code. Most checks call QuickFind.Find directly with no window, while
    /// those that depend on the editor selection or the main window show it off-screen.
    /// </summary>
    private static void RunQuickFindChecks(Action<string, Action> test)
    {
        test("Ricerca rapida WPF: parola fra Run, Bold, Italic e Hyperlink con selezione reale", () => {
            // The word "parola" is split across plain, bold, italic and hyperlink content as "p",
            // "ar" and "ola", after the plain "Una ".
            var link = new Hyperlink(new Run("ola")) { NavigateUri = new Uri("https://example.invalid/segreto-del-link") };
            var paragraph = new Paragraph();
            paragraph.Inlines.Add(new Run("Una "));
            paragraph.Inlines.Add(new Bold(new Run("p")));
            paragraph.Inlines.Add(new Italic(new Run("ar")));
            paragraph.Inlines.Add(link);
            paragraph.Inlines.Add(new Run(" leggibile"));
            var document = new FlowDocument(paragraph);
            var editor = new System.Windows.Controls.RichTextBox { Document = document };
            var host = new Window { Content = editor, Width = 640, Height = 360 };
            try {
                PlaceOffscreen(host);
                host.Show();
                PumpEvents();
                // Serializes the whole document to XAML; comparing the strings later catches any
                // split run or changed formatting caused by selecting the match.
                var before = XamlWriter.Save(document);
                // The query is uppercase, so a match proves the comparison ignores case, while
                // Selection.Text must still return the document's own lowercase text.
                if (!MainWindow.SelectQuickMatchForChecks(editor, document.ContentStart, "PAROLA") ||
                    editor.Selection.Text != "parola")
                    throw new InvalidOperationException("L'adattatore usato dal comando rapido non seleziona la parola attraverso la formattazione.");
                if (XamlWriter.Save(document) != before || link.NavigateUri.AbsoluteUri != "https://example.invalid/segreto-del-link")
                    throw new InvalidOperationException("La ricerca modifica il documento o la destinazione del collegamento.");
                // The hyperlink target is not document text, so searching for its path must find
                // nothing.
                if (QuickFind.Find(document, document.ContentStart, "segreto-del-link") != null)
                    throw new InvalidOperationException("La ricerca usa la destinazione invisibile del collegamento come testo del documento.");
            }
            finally {
                host.Close();
                PumpEvents();
            }
        });
        test("Ricerca rapida WPF: offset iniziale interno al Run e successiva fine selezione", () => {
            var first = new Run("uno ");
            var second = new Run("UNO uno");
            var paragraph = new Paragraph();
            paragraph.Inlines.Add(first);
            paragraph.Inlines.Add(new Bold(second));
            var document = new FlowDocument(paragraph);
            // Starts one symbol into the first Run, past the leading "u" of "uno ", so that
            // occurrence can no longer match.
            var start = first.ContentStart.GetPositionAtOffset(1);
            var inside = QuickFind.Find(document, start, "uno");
            // The first match must be "UNO" and must begin exactly at the bold run's ContentStart,
            // not at an earlier position.
            if (inside == null || MatchedText(inside) != "UNO" ||
                inside.Start.CompareTo(second.ContentStart) != 0)
                throw new InvalidOperationException("Lo start interno al primo Run ritorna all'occorrenza precedente o perde l'offset corretto.");
            // Searching from inside.End must land on the lowercase "uno" four symbols into the
            // second run, just after "UNO ".
            var next = QuickFind.Find(document, inside.End, "uno");
            if (next == null || MatchedText(next) != "uno" ||
                next.Start.CompareTo(second.ContentStart.GetPositionAtOffset(4)) != 0)
                throw new InvalidOperationException("La successiva ricerca non parte dalla fine della selezione reale.");
            // No occurrence follows the last one, and Find must not restart from the top on its
            // own.
            if (QuickFind.Find(document, next.End, "uno") != null)
                throw new InvalidOperationException("Il mapper WPF esegue un wrap implicito non richiesto.");
        });
        test("Ricerca rapida WPF: comando successivo e ritorno esplicito all'inizio preservano l'editor", () => {
            var window = new MainWindow();
            try {
                PlaceOffscreen(window);
                window.Show();
                PumpEvents();
                var editor = window.EditorForSmokeTest
                    ?? throw new InvalidOperationException("Editor non disponibile.");
                var paragraph = new Paragraph();
                paragraph.Inlines.Add(new Run("uno "));
                paragraph.Inlines.Add(new Bold(new Run("UNO")));
                paragraph.Inlines.Add(new Run(" uno"));
                // The document holds three occurrences in order: plain "uno", bold "UNO", plain
                // "uno".
                editor.Document = new FlowDocument(paragraph);
                PumpEvents();
                var before = XamlWriter.Save(editor.Document);
                // The flag is read after the document is loaded, so the final comparison proves
                // that searching leaves it unchanged.
                var dirty = window.QuickFindDirtyForChecks;

                var first = QuickFind.Find(editor.Document, editor.Document.ContentStart, "uno");
                // Selecting the first occurrence makes each QuickFindNextForChecks call start
                // after the current selection.
                editor.Selection.Select(first.Start, first.End);
                window.QuickFindNextForChecks("uno");
                PumpEvents();
                if (editor.Selection.Text != "UNO")
                    throw new InvalidOperationException("Trova successivo non supera la prima selezione.");

                window.QuickFindNextForChecks("uno");
                PumpEvents();
                if (editor.Selection.Text != "uno" || editor.Selection.Start.CompareTo(first.Start) <= 0)
                    throw new InvalidOperationException("Terza occorrenza non raggiunta.");

                // Third call: no occurrence is left after the last one, so the window command must
                // wrap to the first, unlike QuickFind.Find.
                window.QuickFindNextForChecks("uno");
                PumpEvents();
                if (editor.Selection.Start.CompareTo(first.Start) != 0 || editor.Selection.Text != "uno")
                    throw new InvalidOperationException("Il comando non ritorna alla prima occorrenza dopo la fine del documento.");

                // After three searches, keyboard focus must still be inside the editor, and both
                // the document XAML and the dirty flag must be unchanged.
                if (!editor.IsKeyboardFocusWithin ||
                    XamlWriter.Save(editor.Document) != before ||
                    window.QuickFindDirtyForChecks != dirty)
                    throw new InvalidOperationException("Ricerca successiva modifica il documento, il flag modificato o perde il focus editor.");
            }
            finally {
                window.CloseWithoutSavingForSmokeTest();
                PumpEvents();
            }
        });
        test("Ricerca rapida WPF: Unicode e surrogate completi mantengono i puntatori del testo", () => {
            var paragraph = new Paragraph();
            paragraph.Inlines.Add(new Run("Prima "));
            paragraph.Inlines.Add(new Bold(new Run("città ")));
            paragraph.Inlines.Add(new Italic(new Run("😀")));
            paragraph.Inlines.Add(new Run(" Ω dopo"));
            var document = new FlowDocument(paragraph);
            // The query "CITTÀ 😀 ω" must match "città 😀 Ω" across bold, italic and plain runs.
            // This shows case is ignored for accented and Greek letters and the emoji's surrogate
            // pair stays whole.
            AssertQuickFind(document, document.ContentStart, "CITTÀ 😀 ω", "città 😀 Ω");
            AssertQuickFind(document, document.ContentStart, "😀", "😀");
            // A lone high surrogate, a lone low surrogate and a trailing unpaired high surrogate
            // are malformed queries and must return null rather than match half of the emoji.
            foreach (var invalidQuery in new[] { "\uD83D", "\uDE00", "a\uD83D" })
                if (QuickFind.Find(document, document.ContentStart, invalidQuery) != null)
                    throw new InvalidOperationException("Query surrogate non valida accettata dal mapper WPF.");
        });
        test("Ricerca rapida WPF: paragrafi e LineBreak impediscono corrispondenze concatenate", () => {
            var paragraph = new Paragraph();
            paragraph.Inlines.Add(new Run("par"));
            // The LineBreak between "par" and "ola" must stop "parola". The paragraph boundaries
            // must stop "trame" and "olatra", which runs from the end of the first paragraph into
            // the next.
            paragraph.Inlines.Add(new LineBreak());
            paragraph.Inlines.Add(new Run("ola"));
            var document = new FlowDocument(paragraph);
            document.Blocks.Add(new Paragraph(new Run("tra")));
            document.Blocks.Add(new Paragraph(new Run("me")));
            var before = XamlWriter.Save(document);
            foreach (var query in new[] { "parola", "trame", "olatra" })
                if (QuickFind.Find(document, document.ContentStart, query) != null)
                    throw new InvalidOperationException("Ricerca attraversa una separazione strutturale: " + query);
            // Text on one side of a separator must still be found on its own.
            AssertQuickFind(document, document.ContentStart, "ola", "ola");
            if (XamlWriter.Save(document) != before)
                throw new InvalidOperationException("Ricerca modifica i separatori del documento.");
        });
        test("Ricerca rapida WPF: celle e voci elenco restano contesti testuali distinti", () => {
            var table = new Table();
            var group = new TableRowGroup();
            var row = new TableRow();
            // The cells hold "par" and "ola" and the list items hold "tra" and "me". The three
            // queries cross a cell boundary, an item boundary and the step from table to list.
            row.Cells.Add(new TableCell(new Paragraph(new Run("par"))));
            row.Cells.Add(new TableCell(new Paragraph(new Run("ola"))));
            group.Rows.Add(row);
            table.RowGroups.Add(group);
            var item = new Run("me");
            var list = new List();
            list.ListItems.Add(new ListItem(new Paragraph(new Run("tra"))));
            list.ListItems.Add(new ListItem(new Paragraph(item)));
            var document = new FlowDocument();
            document.Blocks.Add(table);
            document.Blocks.Add(list);
            foreach (var query in new[] { "parola", "trame", "olatra" })
                if (QuickFind.Find(document, document.ContentStart, query) != null)
                    throw new InvalidOperationException("Ricerca concatena celle o elementi elenco: " + query);
            AssertQuickFind(document, document.ContentStart, "par", "par");
            var before = XamlWriter.Save(document);
            var match = QuickFind.Find(document, document.ContentStart, "me");
            // The match must start and end exactly at the list item's run, span two symbols and
            // read "me" forward from its start.
            if (match == null || match.Start.CompareTo(item.ContentStart) != 0 || match.End.CompareTo(item.ContentEnd) != 0 ||
                match.Start.GetOffsetToPosition(match.End) != 2 || match.Start.GetTextInRun(LogicalDirection.Forward) != "me")
                throw new InvalidOperationException("La ricerca nell'elenco non delimita esattamente i due caratteri del Run.");
            if (XamlWriter.Save(document) != before)
                throw new InvalidOperationException("La ricerca nell'elenco modifica il documento.");
        });
        test("Ricerca rapida WPF: oggetto inline crea una barriera senza diventare testo cercabile", () => {
            var paragraph = new Paragraph();
            paragraph.Inlines.Add(new Run("par"));
            // The InlineUIContainer sits between "par" and "ola". Its button label must not be
            // searchable, and the container must not be skipped in a way that lets "parola" join
            // across it.
            paragraph.Inlines.Add(new InlineUIContainer(new System.Windows.Controls.Button { Content = "nome-oggetto-invisibile-al-testo" }));
            paragraph.Inlines.Add(new Run("ola"));
            var document = new FlowDocument(paragraph);
            var before = XamlWriter.Save(document);
            foreach (var query in new[] { "parola", "nome-oggetto-invisibile-al-testo" })
                if (QuickFind.Find(document, document.ContentStart, query) != null)
                    throw new InvalidOperationException("Il mapper concatena oltre l'oggetto o ne legge l'etichetta come testo del corpo.");
            AssertQuickFind(document, document.ContentStart, "ola", "ola");
            if (XamlWriter.Save(document) != before)
                throw new InvalidOperationException("La ricerca modifica l'oggetto inline.");
        });
        test("Ricerca rapida WPF: ricerca assente conserva selezione senza alterare formati", () => {
            var paragraph = new Paragraph();
            paragraph.Inlines.Add(new Run("Una "));
            paragraph.Inlines.Add(new Bold(new Run("parola")));
            var editor = new System.Windows.Controls.RichTextBox { Document = new FlowDocument(paragraph) };
            var currentMatch = QuickFind.Find(editor.Document, editor.Document.ContentStart, "parola");
            editor.Selection.Select(currentMatch.Start, currentMatch.End);
            var before = XamlWriter.Save(editor.Document);
            var selectionStart = editor.Selection.Start;
            var selectionEnd = editor.Selection.End;
            // The search starts at the selection end for a word the document lacks. The call must
            // return false and leave the selection bounds and the XAML exactly as before.
            if (MainWindow.SelectQuickMatchForChecks(editor, selectionEnd, "assente") ||
                editor.Selection.Start.CompareTo(selectionStart) != 0 || editor.Selection.End.CompareTo(selectionEnd) != 0 ||
                XamlWriter.Save(editor.Document) != before)
                throw new InvalidOperationException("Ricerca fallita altera selezione o formattazione.");
        });
    }
}
