/*
 * Smoke checks for the guided embosser print workflow and the beta problem report, each handed to
 * a caller-supplied test callback as an Italian label plus a body that throws on failure. The
 * printer checks build one fixture profile and its calibration page. They then drive validation,
 * submission checks, model suggestion from queue names and the Prepare and PrepareCalibration
 * flows, using lambdas in place of the queue picker, the settings step and a queue lookup. The
 * report checks cover the report code and summary, the mailto URI, and the report dialog shown off
 * screen, pumping the dispatcher between steps. IDE1006 naming warnings are disabled for the whole
 * file.
 */
#pragma warning disable IDE1006
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using Talbelix.Documenti.Core.Braille;
using System.Printing;
using System.Threading;
using System;
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Markup;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks {
    /// <summary>
    /// Registers printer checks through test; each body signals failure only by throwing, so any
    /// unexpected exception also fails that check.
    /// </summary>
    private static void RunPrinterWorkflowChecks(Action<string, System.Action> test) {
        test("Stampa guidata: Juliet 120 con limiti carta documentati e conferma obbligatoria", () => {
            EmbosserDeviceProfile profile = JulietProfile();
            EmbosserProfiles.Validate(profile);
            PaginatedBraille calibration = EmbosserProfiles.Calibration(profile);
            // Both directions are required: the confirmed profile must be submittable and the same
            // profile with ConfigurationConfirmed false must not.
            if (!EmbosserProfiles.Check(calibration, profile).CanSubmit
                || EmbosserProfiles.Check(calibration, profile with { ConfigurationConfirmed = false }).CanSubmit)
                throw new Exception("La conferma del dispositivo non viene rispettata.");
            // Each paper size here must make Validate throw BraillePreparationException; the
            // values are chosen only as cases the validator has to reject.
            foreach (EmbosserDeviceProfile invalid in new[] {
                profile with { PaperWidthMm = 101.5 }, profile with { PaperWidthMm = 317.6 },
                profile with { PaperHeightMm = 0 }, profile with { PaperHeightMm = 609.7 }
            }) {
                // The failure exception thrown after Validate is a plain Exception, so the catch
                // below does not swallow it and an accepted size fails the check.
                try { EmbosserProfiles.Validate(invalid); throw new Exception("Carta fuori dai limiti accettata."); }
                catch (BraillePreparationException) { }
            }
        });
        test("Stampa guidata: profilo mancante raggiunge prima la coda e poi le impostazioni", () => {
            EmbosserDeviceProfile profile = JulietProfile();
            PaginatedBraille calibration = EmbosserProfiles.Calibration(profile);
            // Records callback order so the check can require the queue choice to come before the
            // settings step.
            List<string> events = [];
            // With no prior profile, Prepare must still ask for a queue first; the settings lambda
            // then insists on a null previous profile and a suggestion equal to the fixture's
            // model id derived from the returned queue name.
            BrailleRawSelection? selection = BrailleRawWorkflow.Prepare(calibration, null, () => { events.Add("coda"); return "ETC Juliet 120 USB"; },
                (previous, suggested) => { events.Add("impostazioni"); if (previous is not null || suggested != profile.ModelId) throw new Exception("Suggerimento modello errato."); return profile; });
            if (selection?.PrinterName != "ETC Juliet 120 USB" || selection.Profile != profile ||
                !events.SequenceEqual(["coda", "impostazioni"]))
                throw new Exception("Il profilo mancante blocca ancora il percorso prima della scelta della stampante.");
        });
        test("Stampa guidata: annullamento e griglia incompatibile non autorizzano un lavoro", () => {
            EmbosserDeviceProfile profile = JulietProfile();
            PaginatedBraille calibration = EmbosserProfiles.Calibration(profile);
            // A null queue must end Prepare with null before settings run, and a null from
            // settings must also yield null rather than a selection.
            if (BrailleRawWorkflow.Prepare(calibration, null, () => null, (_, _) => throw new Exception("Impostazioni aperte dopo annullamento della coda.")) is not null ||
                BrailleRawWorkflow.Prepare(calibration, null, () => "Juliet120", (_, _) => null) is not null)
                throw new Exception("Annullamento ignorato.");
            bool rejection = false;
            // Changing CellsPerLine to 32 makes the profile disagree with the calibration grid, so
            // Prepare must throw instead of returning a selection.
            try { BrailleRawWorkflow.Prepare(calibration, null, () => "Juliet120", (_, _) => profile with { CellsPerLine = 32 }); }
            catch (BraillePreparationException) { rejection = true; }
            if (!rejection) throw new Exception("Griglia incompatibile autorizzata.");
        });
        test("Stampa guidata: modello suggerito resta una scelta da verificare, nessun dato trasmesso", () => {
            EmbosserDeviceProfile profile = JulietProfile();
            PaginatedBraille calibration = EmbosserProfiles.Calibration(profile);
            // A prior profile whose model id differs from what the queue name suggests; Prepare
            // must still route through the settings step instead of deciding on its own.
            EmbosserDeviceProfile priorJuliet = profile with { ModelId = "index-basic-d-v5" };
            bool reviewed = false;
            BrailleRawSelection? conflicting = BrailleRawWorkflow.Prepare(calibration, priorJuliet,
                () => "Enabling Juliet-120",
                (prior, suggested) => { reviewed = true; return null; });
            // The generic PDF queue name must produce no suggested model at all.
            if (!reviewed || conflicting is not null || BrailleRawWorkflow.SuggestedModel("Microsoft Print to PDF") is not null)
                throw new Exception("Il riconoscimento della coda conferma automaticamente un dispositivo.");
        });
        test("Stampa guidata: un profilo Juliet non può inviare sulla coda Braillo 300 S2", () => {
            EmbosserDeviceProfile profile = JulietProfile();
            PaginatedBraille calibration = EmbosserProfiles.Calibration(profile);
            try {
                // The trailing lambda reports a queue description from another family than the
                // profile's, so Prepare has to reject the pairing even though settings return the
                // profile.
                BrailleRawWorkflow.Prepare(calibration, profile,
                    () => "Stamperia",
                    (_, _) => profile,
                    _ => "Braillo 300 S2");
                throw new Exception("Il profilo di un produttore diverso ha superato la verifica della coda.");
            } catch (BraillePreparationException) {
            }
        });
        test("Basic-D V5: la prova apre la coda e richiede revisione, senza anteprima", () => {
            EmbosserDeviceProfile basic = JulietProfile() with { ModelId = "index-basic-d-v5" };
            // The settings lambda returns the profile only when it receives that same profile as
            // previous and its model id as suggestion, so a matching Profile proves both were
            // passed through.
            if (BrailleRawWorkflow.PrepareCalibration(basic, () => "Coda accessibile",
                    (previous, suggestion) => previous == basic && suggestion == basic.ModelId ? basic : null,
                    _ => "Basic-D V5")?.Profile != basic)
                throw new Exception("Il driver Index non propone il profilo esatto.");
            try {
                // The queue name points to the older revision while the profile is for the newer
                // one; PrepareCalibration must throw.
                BrailleRawWorkflow.PrepareCalibration(basic, () => "Index Basic-D V4", (_, _) => basic);
                throw new Exception("Profilo V5 accettato per una coda V4.");
            } catch (BraillePreparationException) {
            }
        });
        test("Stampa guidata: riconoscimento conservativo delle famiglie documentate", () => {
            // Queue names that differ in case, separators or a trailing version suffix must still
            // map to the listed model ids.
            foreach ((string queue, string model) in new[] {
                    ("Braillo 300 S2", "braillo-300-s2"), ("BRAILLO-450-S2", "braillo-450-s2"),
                    ("Braillo 600 S2.1", "braillo-600-s2"), ("Index Basic-D V5", "index-basic-d-v5"),
                    ("Index_Basic-D_V5_USB", "index-basic-d-v5"), ("Index Basic-D V4", "index-basic-d-v4"),
                    ("Enabling Technologies (ETC) Juliet 120, 1.3.0", "enabling-juliet-120"),
                    ("Index Basic-D V5, 1.3.0", "index-basic-d-v5"), ("Index Everest-D V5", "index-everest-d-v5") })
                if (BrailleRawWorkflow.SuggestedModel(queue) != model) throw new Exception("Modello documentato non suggerito.");
            // Near misses, such as a different suffix or an extra digit, must not map to any
            // model.
            foreach (string queue in new[] { "Generic / Text Only", "Braillo 600 SR2", "Index Basic-D V50", "Juliet 1200" })
                if (BrailleRawWorkflow.SuggestedModel(queue) is not null)
                    throw new Exception("Variante sconosciuta riconosciuta come modello collaudato.");
        });
    }

    /// <summary>
    /// Registers the problem-report checks, covering the report text, the mailto URI, the dialog
    /// and the guidance text.
    /// </summary>
    private static void RunProblemReportChecks(Action<string, System.Action> test) {
        test("Segnalazioni beta: rapporto automatico senza messaggi, nomi di file, code o stack", () => {
            // The exception message carries private-looking text; the summary must keep the code
            // built from the native error number and the system message for that number, yet drop
            // the custom text and the exception's namespace.
            ProblemReport report = ProblemReport.Create(new Win32Exception(
                1801, "Documento privato C:/Users/Utente/Segreto.docx; coda stampante-ufficio"));
            if (report.Code != "INK-WIN32-1801" || !report.Summary.Contains("Versione:")
                || !report.Summary.Contains(new Win32Exception(1801).Message)
                || new[] { "Segreto", "Utente", "stampante-ufficio", "C:/", "System.ComponentModel" }
                   .Any(report.Summary.Contains))
                throw new Exception("Il rapporto perde il codice utile o include dati privati dell'eccezione.");
            // A wrapped InvalidDataException must yield the document-open code while keeping the
            // file name out of the summary.
            ProblemReport openReport = ProblemReport.Create(new LegacyWordOpenException(
                new InvalidDataException("Documento privato Segreto.doc")));
            if (openReport.Code != "INK-APERTURA-DOC" || openReport.Summary.Contains("Segreto.doc"))
                throw new Exception("La diagnosi del formato DOC deve identificare l’operazione e conservare privato il nome.");
            // A manual profile whose 40 and 25 appear in the summary as cells per line and lines,
            // and whose unconfirmed configuration appears as "no".
            EmbosserDeviceProfile profile = new("manual", 210, 297, 40, 25, 6, false, EmbosserFileEncoding.Unconfirmed, false, false, false, false);
            ProblemReport brailleReport = ProblemReport.Create(
                new BraillePreparationException("Testo del documento privato"), profile);
            if (!brailleReport.Summary.Contains("40 celle, 25 righe") ||
                !brailleReport.Summary.Contains("Configurazione confermata: no") ||
                brailleReport.Summary.Contains("Testo del documento privato"))
                throw new Exception("Profilo non incluso o contenuto del documento incluso nel rapporto.");
        });

        test("Segnalazioni beta: testo aggiunto codificato senza destinatari aggiuntivi o troncamento silenzioso", () => {
            ProblemReport report = ProblemReport.Create(new InvalidOperationException("Privato"));
            // Accented letters test encoding; the embedded ampersand parameter tests that user
            // text cannot add recipients to the URI.
            string description = "Prova con à, è e &bcc=altri@example.org";
            Uri uri = report.Mailto(description);
            // Splitting on unescaped ampersands must give exactly two parts, subject and body,
            // which proves the description's own ampersand was percent-encoded.
            string[] query = uri.Query.TrimStart('?').Split('&');
            if (!uri.OriginalString.StartsWith("mailto:syvolor@talbelix.example?subject=", StringComparison.Ordinal) ||
                query.Length != 2 || !Uri.UnescapeDataString(query[1]).Contains(description) ||
                uri.OriginalString.Contains("&bcc=") || uri.OriginalString.Contains("Privato"))
                throw new Exception("L'URI non contiene solo destinatario, oggetto e corpo previsti.");
            try {
                // An overlong description must raise an error that points to copying the report
                // instead of being cut short.
                report.Mailto(new string('à', 4_000));
                throw new Exception("Descrizione lunga troncata o accettata senza gestione.");
            } catch (InvalidOperationException ex) when (ex.Message.Contains("Copia segnalazione")) {
            }
        });

        test("Segnalazioni beta: aggiunta descrizione e apertura bozza soltanto al clic esplicito", () => {
            Uri? opened = null;
            // The last argument receives the URI that would be opened, so the test can observe the
            // click without launching an email client.
            ProblemReportDialog dialog = new("Errore di prova", new Win32Exception(1801, "Dettaglio locale"), null, uri => opened = uri);
            try {
                PlaceOffscreen(dialog);
                dialog.Show();
                PumpEvents();
                if (opened is not null) throw new Exception("La bozza si apre senza una scelta dell'utente.");
                // Technical details begin collapsed, and the text about returning to Syvolor must
                // be visible without expanding anything.
                if (Descendants(dialog).OfType<Expander>().Single().IsExpanded ||
                    !Descendants(dialog).OfType<TextBlock>().Any(t => t.Text.Contains("Puoi tornare a Syvolor")))
                    throw new Exception("Manca il percorso di ripresa o i dettagli tecnici sono aperti inizialmente.");
                // Single requires exactly one editable text box, which is taken to be the
                // description field; zero or several throw.
                TextBox description = Descendants(dialog).OfType<TextBox>().Single(t => !t.IsReadOnly);
                if (string.IsNullOrEmpty(AutomationProperties.GetName(description)))
                    throw new Exception("Il campo descrizione non ha un nome accessibile.");
                description.Text = "Stampante USB: la coda non parte.";
                // Raising ClickEvent directly runs the button's click handling without pointer
                // input; PumpEvents then lets the dispatcher finish.
                Descendants(dialog).OfType<Button>()
                    .Single(b => b.Content?.ToString() == "Apri _bozza email")
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                PumpEvents();
                // The opened URI's query must carry the text typed into the description after
                // unescaping.
                if (opened is null || !Uri.UnescapeDataString(opened.Query).Contains(description.Text))
                    throw new Exception("Il clic perde la descrizione inserita dall'utente.");
                if (!Descendants(dialog).OfType<TextBlock>()
                    .Any(t => t.Text.Contains("premi Invia") && t.Text.Contains("non invia email automaticamente")))
                    throw new Exception("L'apertura della bozza sembra già una segnalazione inviata.");
            } finally { dialog.Close(); PumpEvents(); }
        });

        test("Segnalazioni beta: client email assente conserva il rapporto e propone la copia", () => {
            // The opener throws a Win32Exception, so the click path must handle a failed launch.
            ProblemReportDialog dialog = new(
                "Errore di prova", new Win32Exception(1801), null,
                _ => throw new Win32Exception(1155, "Client non presente"));
            try {
                PlaceOffscreen(dialog);
                dialog.Show();
                PumpEvents();
                Descendants(dialog).OfType<Button>()
                    .Single(b => b.Content?.ToString() == "Apri _bozza email")
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                PumpEvents();
                // Expands the technical details before searching for the read-only box that must
                // still hold the report code.
                Descendants(dialog).OfType<Expander>().Single().IsExpanded = true;
                PumpEvents();
                if (!Descendants(dialog).OfType<TextBlock>().Any(t => t.Text.Contains("Bozza non aperta")) ||
                    !Descendants(dialog).OfType<TextBox>().Any(t => t.IsReadOnly && t.Text.Contains("INK-WIN32-1801")))
                    throw new Exception("L'assenza del client nasconde il rapporto o impedisce il recupero manuale.");
            } finally { dialog.Close(); PumpEvents(); }
        });

        test("Segnalazioni beta: istruzioni distinte per stampa e file senza promesse sul salvataggio", () => {
            // The boolean is true for the print and braille cases and false for the save case;
            // each must produce its own next-step text.
            ProblemGuidance print = ProblemGuidance.For(new Win32Exception(1801), true);
            ProblemGuidance braille = ProblemGuidance.For(new BraillePreparationException("Privato"), true);
            ProblemGuidance save = ProblemGuidance.For(new IOException("Privato"), false);
            // The print guidance must warn that the job may already have reached the queue, since
            // resending could print twice.
            if (!print.NextStep.Contains("coda") || !print.NextStep.Contains("potrebbe essere già arrivata") ||
                !braille.NextStep.Contains("profilo") ||
                !save.NextStep.Contains("mantenendo aperto il documento"))
                throw new Exception("Manca un passo concreto o l'avviso sul rischio di duplicare la stampa.");
        });
    }

    /// <summary>
    /// Polls ready until it returns true or six seconds pass, pumping events and sleeping 10 ms per
    /// round, so a slow check gets at most about 600 rounds.
    /// </summary>
    private static void WaitForQueue(Func<bool> ready) {
        Stopwatch timeout = Stopwatch.StartNew();
        while (!ready() && timeout.Elapsed < TimeSpan.FromSeconds(6)) {
            PumpEvents(); Thread.Sleep(10);
        }
        // Rechecks after the loop so a condition that becomes true on the last round is not
        // reported as a timeout.
        if (!ready()) throw new Exception("La verifica asincrona non si è conclusa nel tempo del controllo.");
        // A final pump lets work queued by the completed check run before the caller inspects the
        // result.
        PumpEvents();
    }

    /// <summary>
    /// Builds a queue diagnostic with fixed port, processor and data-type values, so only the queue
    /// name and the type list vary between checks.
    /// </summary>
    private static BrailleQueueDiagnostic QueueFixture(string name, IReadOnlyList<string> types) => new(
        name, "ETC Juliet 120", "USB001", "winprint", "NT EMF 1.008",
        types, 0, 0, null);
}
