using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

internal sealed record ProblemReport(string Code, string Summary)
{
    internal const string Recipient = "segnalazioni@support.example";

    internal static ProblemReport Create(
        Exception error,
        EmbosserDeviceProfile? profile = null,
        BrailleQueueDiagnostic? queueDiagnostic = null,
        bool queueDiscovery = false)
    {
        // Order matters: the more specific cases come first, so a print failure keeps its stage
        // and native code, e.g. stage Write with code 5 gives INK-STAMPA-Write-5 and without a
        // code INK-STAMPA-Write.
        var code = error switch
        {
            BraillePrintException spool => "INK-STAMPA-" + spool.Stage +
                (spool.NativeErrorCode is { } e ? "-" + e : ""),
            System.ComponentModel.Win32Exception native => "INK-WIN32-" + native.NativeErrorCode,
            BraillePreparationException => "INK-BRAILLE-PROFILO",
            LegacyWordOpenException => "INK-APERTURA-DOC",
            NotSupportedException => "INK-NON-SUPPORTATO",
            IOException => "INK-FILE",
            UnauthorizedAccessException => "INK-ACCESSO",
            _ => "INK-OPERAZIONE"
        };
        // Falls back to "beta" when the assembly carries no informational version.
        var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "beta";
        var details = new StringBuilder()
            .AppendLine("Segnalazione Syvolor beta")
            .AppendLine("Codice: " + code)
            .AppendLine("Versione: " + version)
            .AppendLine("Sistema: " + Environment.OSVersion.VersionString)
            .AppendLine("Architettura: " + RuntimeInformation.ProcessArchitecture);
        if (queueDiscovery)
            details.AppendLine("Contesto: lettura delle code, nessun lavoro inviato da questa finestra");
        if (queueDiagnostic is not null)
            details.AppendLine("Formato RAW dichiarato: " + queueDiagnostic.RawSupport)
                .AppendLine("Tipo di collegamento della coda: " + queueDiagnostic.ConnectionKind)
                .AppendLine("Stato coda Windows: " + queueDiagnostic.Status)
                .AppendLine("Lavori presenti nella coda: " + queueDiagnostic.Jobs);
        // A new Win32Exception built from the code alone gives the system text for that code,
        // separate from the thrown exception's message.
        if (error is System.ComponentModel.Win32Exception nativeWindowsError)
            details.AppendLine("Descrizione Windows: " +
                new System.ComponentModel.Win32Exception(nativeWindowsError.NativeErrorCode).Message);
        if (error is BraillePrintException print)
            details.AppendLine("Fase invio: " + print.Stage)
                .AppendLine("Byte confermati dalla coda: " + print.BytesAccepted)
                .AppendLine("Avvio documento confermato: " + (print.StartDocumentConfirmed ? "sì" : "no"))
                .AppendLine("Il documento potrebbe aver raggiunto la coda: " + (print.SubmissionMayHaveBegun ? "sì" : "no"))
                .AppendLine("Annullamento lavoro tentato: " + (print.AbortAttempted ? "sì" : "no"))
                .AppendLine("Annullamento API riuscito: " + (print.AbortSucceeded ? "sì" : "no"));
        // Written only when the print failure carries a native code.
        if (error is BraillePrintException { NativeErrorCode: { } nativeCode })
            details.AppendLine("Codice Windows: " + nativeCode);
        if (profile is not null)
        {
            // A profile whose model id matches no known model is reported as manual.
            var model = EmbosserProfiles.Models.FirstOrDefault(m => m.Id == profile.ModelId);
            details.AppendLine("Profilo stampante: " + (model?.Name ?? "manuale"))
                .AppendLine($"Griglia dichiarata: {profile.CellsPerLine} celle, {profile.LinesPerPage} righe")
                .AppendLine("Fronte/retro dichiarato: " + (profile.Duplex ? "sì" : "no"))
                .AppendLine($"Punti: {profile.DeviceDots}; codifica: {profile.Encoding}")
                .AppendLine("Configurazione confermata: " + (profile.ConfigurationConfirmed ? "sì" : "no"));
        }
        // Trailing newline from the last AppendLine is removed so Compose joins cleanly.
        return new ProblemReport(code, details.ToString().TrimEnd());
    }

    /// <summary>
    /// User notes are trimmed, so empty or blank notes leave an empty description after the
    /// heading.
    /// </summary>
    internal string Compose(string notes) => Summary + "\n\nDescrizione aggiunta dall’utente:\n" + notes.Trim();
    internal Uri Mailto(string notes)
    {
        // Subject and body are percent-encoded so line breaks, accents and symbols survive in the
        // mailto link.
        var uri = new Uri("mailto:segnalazioni@support.example?subject=" + Uri.EscapeDataString("Syvolor beta — " + Code) +
            "&body=" + Uri.EscapeDataString(Compose(notes)));
        // Links over 1800 characters are refused, sending the user to copy the report instead; a
        // long body after encoding can pass this limit even when the text looks short.
        if (uri.AbsoluteUri.Length > 1800)
            throw new InvalidOperationException("La descrizione è troppo lunga per il collegamento email. Usa Copia segnalazione e incollala in una mail a segnalazioni@support.example.");
        return uri;
    }
}

internal sealed record ProblemGuidance(string Explanation, string NextStep)
{
    /// <summary>
    /// Printing failures get print advice whatever the exception type, except a preparation error;
    /// outside printing, the legacy Word case shows the wrapped cause's message as the next step.
    /// </summary>
    internal static ProblemGuidance For(Exception error, bool printing) => (printing, error) switch
    {
        (true, BraillePreparationException) => new(
            "Le impostazioni Braille richiedono un controllo prima di proseguire.",
            "Torna al pannello di stampa e rivedi il profilo, la carta e la griglia indicati nei dettagli. Se il problema resta, puoi scriverci da questa finestra."),
        (true, _) => new(
            "Syvolor non ha potuto completare l’invio alla stampante.",
            "Prima di riprovare, controlla la coda e la stampante: una parte del lavoro potrebbe essere già arrivata. Nella segnalazione indica il modello e se usi USB o rete."),
        (false, LegacyWordOpenException cause) => new(
            "Syvolor non ha potuto importare il vecchio documento Word.",
            cause.Message),
        (false, UnauthorizedAccessException) => new(
            "Syvolor non ha il permesso necessario per accedere al file o alla cartella.",
            "Controlla i permessi. Se stavi salvando, prova una cartella in cui puoi scrivere, mantenendo aperto il documento. Puoi segnalarci il problema da qui."),
        (false, IOException) => new(
            "Syvolor non ha potuto completare l’operazione sul file.",
            "Controlla che il file e la cartella siano disponibili. Se stavi salvando, puoi provare un’altra cartella mantenendo aperto il documento. Se il problema resta, scrivici da qui."),
        _ => new(
            "Syvolor non è riuscito a completare questa operazione.",
            "Puoi tornare a Syvolor e scegliere come proseguire. Per aiutarci a capire il problema, descrivi che cosa stavi facendo e prepara una segnalazione da questa finestra.")
    };
}

/// <summary>
/// Keeps the original message and wraps the cause as inner exception, so reports and guidance can
/// tell import failures apart.
/// </summary>
internal sealed class LegacyWordOpenException(Exception cause) : Exception(cause.Message, cause);
