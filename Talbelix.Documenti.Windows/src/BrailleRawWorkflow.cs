/*
 * Prepares and sends a raw Braille job to a Windows print queue, guarding against repeated sends
 * and mismatched embosser profiles. Preparation asks the caller for a printer and looks for a
 * suggested embosser model by matching patterns against the driver name or the queue name. It
 * sends the profile through the review callback whenever there is no profile, the document check
 * fails or the suggestion disagrees, and a disagreement that survives review is an exception.
 * Submission consults a shared attempt ledger and needs explicit approval for a repeat. It then
 * hands the job to RawPrinterService on a worker thread, with a confirmation callback marshalled
 * back to the UI thread.
 */
using System.Text.RegularExpressions;
using System.Windows;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

internal static class BrailleRawWorkflow
{
    /// <summary>
    /// A single ledger shared by every Submit call and passed to RawPrinterService, so repeat
    /// detection covers all jobs sent during the process.
    /// </summary>
    private static readonly BraillePrintAttemptLedger attempts = BraillePrintAttemptLedger.ForPrintedBytes();

    internal static async Task<string> Submit(
        Window owner,
        PreparedBraillePrintJob job,
        string printer,
        IReadOnlyList<int> pageNumbers,
        string? calibrationNote = null)
    {
        // A non-null value means the ledger already knows an attempt for this job on this printer;
        // that same value is later passed to RawPrinterService.Submit with the ledger.
        Guid? confirmation = attempts.RepeatConfirmation(job, printer);
        // The warning defaults to No, and anything other than an explicit Yes returns before any
        // bytes reach the spooler.
        if (confirmation is not null &&
            MessageBox.Show(
                owner,
                "Questo lavoro è già stato tentato sulla stessa coda. Controlla la coda e il risultato "
                + "sulla stampante per evitare copie doppie. Autorizzi la ripetizione?",
                "Controlla prima di ripetere il lavoro",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return "Ripetizione annullata. Nessun nuovo lavoro inviato.";
        string numbers = string.Join(", ", pageNumbers);
        // Caps the page list in the confirmation at 1500 characters plus an ellipsis, so a job
        // listing pages 1 to 2000 still fits in the message box; the cut may fall inside a number.
        if (numbers.Length > 1500) numbers = numbers[..1500] + "…";
        // The spooler call runs off the UI thread, but the confirmation callback uses
        // Dispatcher.Invoke to show its box on the UI thread and block the worker until the user
        // answers; ConfigureAwait(true) resumes the caller on the UI context.
        bool sent = await Task.Run(() => RawPrinterService.Submit(
            job,
            printer,
            "Syvolor - piano Braille",
            request => owner.Dispatcher.Invoke(() => MessageBox.Show(
                owner,
                "Inviare questo lavoro alla coda «" + request.PrinterName + "»?\n\n" + job.Describe()
                    + (calibrationNote is null ? "" : "\n\n" + calibrationNote)
                    + "\n\nPagine Braille nel lavoro: "
                    + numbers
                    + ".\nConferma che carta, fronte/retro, margini e codifica siano impostati sul dispositivo "
                    + "come indicato.",
                "Conferma esplicita del lavoro Braille",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes),
            attempts,
            confirmation)).ConfigureAwait(true);
        return sent
            ? "Lavoro consegnato allo spooler. Controlla la coda e il risultato sulla carta."
            : "Invio annullato. Nessun byte inviato allo spooler.";
    }

    /// <summary>
    /// Returns the id paired with the first pattern found anywhere in the name, case-insensitively,
    /// or null. Tokens may be separated by whitespace or punctuation, so "Index Basic-D V5" yields
    /// index-basic-d-v5, while (?![0-9]) stops "V5" from matching "V50". List order decides ties.
    /// </summary>
    internal static string? SuggestedModel(string queueName) => (from entry in new[]
        {
            ("juliet[\\s\\p{P}]*120(?![0-9])", "enabling-juliet-120"),
            ("basic[\\s\\p{P}]*d[\\s\\p{P}]*v[\\s\\p{P}]*5(?![0-9])", "index-basic-d-v5"),
            ("everest[\\s\\p{P}]*d[\\s\\p{P}]*v[\\s\\p{P}]*5(?![0-9])", "index-everest-d-v5"),
            ("romeo[\\s\\p{P}]*60(?![0-9])", "enabling-romeo-60"),
            ("basic[\\s\\p{P}]*d[\\s\\p{P}]*v[\\s\\p{P}]*3\\b", "index-basic-d-v3"),
            ("basic[\\s\\p{P}]*s[\\s\\p{P}]*v[\\s\\p{P}]*3\\b", "index-basic-s-v3"),
            ("everest[\\s\\p{P}]*d[\\s\\p{P}]*v[\\s\\p{P}]*3\\b", "index-everest-d-v3"),
            ("index[\\s\\p{P}]*4[\\s\\p{P}]*x[\\s\\p{P}]*4[\\s\\p{P}]*pro[\\s\\p{P}]*v[\\s\\p{P}]*3\\b", "index-4x4-pro-v3"),
            ("index[\\s\\p{P}]*4[\\s\\p{P}]*waves[\\s\\p{P}]*pro[\\s\\p{P}]*v[\\s\\p{P}]*3\\b", "index-4waves-pro-v3"),
            ("basic[\\s\\p{P}]*d[\\s\\p{P}]*v[\\s\\p{P}]*4(?![0-9])", "index-basic-d-v4"),
            ("everest[\\s\\p{P}]*d[\\s\\p{P}]*v[\\s\\p{P}]*4(?![0-9])", "index-everest-d-v4"),
            ("braille[\\s\\p{P}]*box[\\s\\p{P}]*v[\\s\\p{P}]*4(?![0-9])", "index-braillebox-v4"),
            ("braille[\\s\\p{P}]*box[\\s\\p{P}]*v[\\s\\p{P}]*5(?![0-9])", "index-braillebox-v5"),
            ("fan[\\s\\p{P}]*fold[\\s_-]*d[\\s\\p{P}]*v[\\s\\p{P}]*5(?![0-9])", "index-fanfold-d-v5"),
            ("atc[\\s\\p{P}]*braille[\\s\\p{P}]*(?:&|and)[\\s\\p{P}]*print\\b", "atc-braille-print"),
            ("braillo[\\s\\p{P}]*300[\\s\\p{P}]*s[\\s\\p{P}]*2(?![0-9])", "braillo-300-s2"),
            ("braillo[\\s\\p{P}]*450[\\s\\p{P}]*s[\\s\\p{P}]*2(?![0-9])", "braillo-450-s2"),
            ("braillo[\\s\\p{P}]*600[\\s\\p{P}]*s[\\s\\p{P}]*2(?![0-9])", "braillo-600-s2"),
        }
        where Regex.IsMatch(
            queueName,
            entry.Item1,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
        select entry.Item2).FirstOrDefault();

    internal static BrailleRawSelection? Prepare(
        PaginatedBraille document,
        EmbosserDeviceProfile? previous,
        Func<string?> choosePrinter,
        Func<EmbosserDeviceProfile?, string?, EmbosserDeviceProfile?> reviewProfile,
        Func<string, string?>? driverName = null)
        => PrepareSelection(document, previous, choosePrinter, reviewProfile, driverName);

    internal static BrailleRawSelection? PrepareCalibration(
        EmbosserDeviceProfile? previous,
        Func<string?> choosePrinter,
        Func<EmbosserDeviceProfile?, string?, EmbosserDeviceProfile?> reviewProfile,
        Func<string, string?>? driverName = null)
        => PrepareSelection(null, previous, choosePrinter, reviewProfile, driverName);

    /// <summary>
    /// Shared by document and calibration preparation; with a null document the profile is always
    /// reviewed and no compatibility check runs. Returns null when the user cancels either the
    /// printer choice or the profile review.
    /// </summary>
    private static BrailleRawSelection? PrepareSelection(
        PaginatedBraille? document,
        EmbosserDeviceProfile? previous,
        Func<string?> choosePrinter,
        Func<EmbosserDeviceProfile?, string?, EmbosserDeviceProfile?> reviewProfile,
        Func<string, string?>? driverName)
    {
        // The type pattern also rejects a null result, so an empty or blank printer name counts as
        // a cancellation.
        if (choosePrinter() is not string printer || string.IsNullOrWhiteSpace(printer))
            return null;
        string? driver = driverName?.Invoke(printer);
        // The driver name is tried first, and the queue name is consulted only when the driver
        // yields no suggestion.
        string? suggestion = string.IsNullOrWhiteSpace(driver) ? null : SuggestedModel(driver);
        suggestion ??= SuggestedModel(printer);
        EmbosserDeviceProfile? profile = previous;
        // Review is skipped only when a document and a previous profile exist, the check allows
        // submission, and any suggestion agrees with the profile's ModelId.
        if (document is null || profile is null
            || !EmbosserProfiles.Check(document, profile).CanSubmit
            || (suggestion is not null && suggestion != profile.ModelId))
        {
            profile = reviewProfile(profile, suggestion);
            if (profile is null) return null;
        }
        // Review may still return a profile different from the queue's suggestion; instead of
        // sending silently, this stops preparation with a message naming the suggested model.
        if (suggestion is not null && suggestion != profile.ModelId)
        {
            string suggestedModel = EmbosserProfiles.Models.First(model => model.Id == suggestion).Name;
            throw new BraillePreparationException(
                "La coda indica " + suggestedModel + ", diversa dal profilo scelto. "
                + "Controlla modello e coda prima di inviare il lavoro.");
        }
        // Checks again because review may have returned a profile that the earlier check never
        // saw.
        if (document is not null) EmbosserProfiles.Check(document, profile).RequireCompatible();
        return new BrailleRawSelection(printer, profile);
    }
}
