/*
 * Sends a prepared Braille job to a raw print queue, but only after the caller confirms the exact
 * request. It then drives an IBrailleSpoolSession through opening, start document, start page,
 * chunked writes, end page and end document. The two shorter overloads forward with a null ledger
 * and a null repeat confirmation. An optional attempt ledger marks the attempt pending before the
 * queue is opened and afterwards records whether submission got past opening. On failure the job
 * is aborted if its document had started, and a BraillePrintException reports the stage, the bytes
 * accepted and the abort outcome.
 */
using System.ComponentModel;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Describes where a spool submission failed and how much may already have reached the queue.
/// </summary>
public sealed class BraillePrintException : Exception
{
    public BrailleSpoolStage Stage { get; }
    public int? NativeErrorCode { get; }
    public int BytesAccepted { get; }
    public bool SubmissionMayHaveBegun { get; }
    public bool StartDocumentConfirmed { get; }
    public bool AbortAttempted { get; }
    public bool AbortSucceeded { get; }

    /// <summary>
    /// The message depends on the stage and on whether StartDocument returned. A failure at
    /// OpenQueue promises that nothing started; at later stages it tells the user to check the
    /// queue before retrying.
    /// </summary>
    internal BraillePrintException(
        BrailleSpoolStage stage,
        int bytesAccepted,
        bool startDocumentConfirmed,
        bool abortAttempted,
        bool abortSucceeded,
        Exception inner)
        : base(stage == BrailleSpoolStage.OpenQueue
            ? "Apertura della coda di stampa non riuscita. Nessun documento è stato avviato. Controlla la coda selezionata e riprova."
            : $"Invio Braille interrotto nella fase {stage}. " +
              (startDocumentConfirmed
                  ? "Il lavoro potrebbe essere parziale: controlla la coda prima di riprovare."
                  : "La coda non ha confermato l’avvio del documento. Controlla l’elenco dei lavori prima di riprovare."), inner)
    {
        Stage = stage;
        BytesAccepted = bytesAccepted;
        StartDocumentConfirmed = startDocumentConfirmed;
        // True for every stage past OpenQueue, including a failed StartDocument where
        // StartDocumentConfirmed stays false.
        SubmissionMayHaveBegun = stage != BrailleSpoolStage.OpenQueue;
        // Null unless the inner exception is a Win32Exception.
        NativeErrorCode = (inner as Win32Exception)?.NativeErrorCode;
        AbortAttempted = abortAttempted;
        AbortSucceeded = abortSucceeded;
    }
}

public static class BrailleSpoolSubmission
{
    /// <summary>
    ///  Retains the original advisory API for callers that do not own a durable attempt journal.
    /// </summary>
    public static bool Submit(
        PreparedBraillePrintJob job,
        string printerName,
        string documentName,
        Func<RawPrintRequest, bool> explicitlyConfirm,
        Func<string, IBrailleSpoolSession> openSession)
        => Submit(job, printerName, documentName, explicitlyConfirm, openSession, null);

    /// <summary>
    ///  Performs one raw-spool session only after a human confirms the exact request.
    ///  The caller owns interactive confirmation.
    /// </summary>
    public static bool Submit(
        PreparedBraillePrintJob job,
        string printerName,
        string documentName,
        Func<RawPrintRequest, bool> explicitlyConfirm,
        Func<string, IBrailleSpoolSession> openSession,
        BraillePrintAttemptLedger? attempts)
        => Submit(
            job,
            printerName,
            documentName,
            explicitlyConfirm,
            openSession,
            attempts,
            null);

    public static bool Submit(
        PreparedBraillePrintJob job,
        string printerName,
        string documentName,
        Func<RawPrintRequest, bool> explicitlyConfirm,
        Func<string, IBrailleSpoolSession> openSession,
        BraillePrintAttemptLedger? attempts,
        Guid? repeatConfirmation)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(explicitlyConfirm);
        ArgumentNullException.ThrowIfNull(openSession);
        if (string.IsNullOrWhiteSpace(printerName) || string.IsNullOrWhiteSpace(documentName))
            throw new ArgumentException("Stampante e nome del lavoro devono essere specificati.");

        var bytes = job.Bytes;
        // The request carries length, hash and profile, so the confirmation covers exactly the
        // bytes that will be sent.
        var request = new RawPrintRequest(
            printerName,
            documentName,
            bytes.Length,
            job.Sha256,
            job.ProfileName);
        // Declining returns false before the ledger is touched or any session is opened.
        if (!explicitlyConfirm(request))
            return false;

        // The ledger's key is used when a ledger is given; otherwise the job's own Id is used.
        var attemptId = attempts?.GetAttemptKey(job) ?? job.Id;
        attempts?.MarkAttemptPending(attemptId, printerName, repeatConfirmation);

        IBrailleSpoolSession? session = null;
        // The stage is set before each session call, so on an exception it names the step that
        // failed.
        var stage = BrailleSpoolStage.OpenQueue;
        var started = false;
        var accepted = 0;
        try
        {
            session = openSession(printerName)
                ?? throw new InvalidOperationException("Sessione di stampa assente.");

            stage = BrailleSpoolStage.StartDocument;
            session.StartDocument(documentName);
            // This is set only after StartDocument returns, and it decides whether Abort is tried.
            started = true;

            stage = BrailleSpoolStage.StartPage;
            session.StartPage();

            stage = BrailleSpoolStage.Write;
            // Write may accept only part of the buffer. For example, with 1000 bytes, writes of
            // 600 then 400 bring accepted to 1000. A zero-length job skips the loop.
            while (accepted < bytes.Length)
            {
                var remaining = bytes.Length - accepted;
                var written = session.Write(bytes, accepted, remaining);
                // A zero or over-large count would stall the loop or move past the buffer, so it
                // is treated as a failure.
                if (written <= 0 || written > remaining)
                    throw new InvalidOperationException(
                        "Il servizio di stampa non ha confermato un avanzamento valido dei byte.");
                accepted = checked(accepted + written);
            }

            stage = BrailleSpoolStage.EndPage;
            session.EndPage();

            stage = BrailleSpoolStage.EndDocument;
            session.EndDocument();
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Abort is tried only once StartDocument has returned.
            var abortAttempted = started && session is not null;
            var abortSucceeded = false;
            if (abortAttempted)
            {
                try
                {
                    session!.Abort();
                    abortSucceeded = true;
                }
                catch (Exception abortException) when (abortException is not OutOfMemoryException)
                {
                    // Dispose still closes the native handle; Abort failure is reported generically
                    // without exposing driver internals as actionable queue state.
                }
            }

            throw new BraillePrintException(
                stage,
                accepted,
                started,
                abortAttempted,
                abortSucceeded,
                ex);
        }
        finally
        {
            // Dispose errors are swallowed so they cannot replace the BraillePrintException or the
            // true return value.
            if (session is not null)
            {
                try
                {
                    session.Dispose();
                }
                catch (Exception disposeException) when (disposeException is not OutOfMemoryException)
                {
                }
            }

            // This runs on success and on failure. After success the stage is EndDocument, so the
            // flag passed is true; it is false only when opening the queue failed.
            attempts?.SetAttemptState(
                attemptId,
                printerName,
                stage != BrailleSpoolStage.OpenQueue,
                repeatConfirmation);
        }
    }
}
