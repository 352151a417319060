/*
 * Records, for each job identity and print queue, whether a Braille print was never attempted, is
 * in progress, or was settled. A missing key means not attempted, a null value means in progress,
 * and a Guid means a settled attempt that can be repeated only with that Guid. MarkAttemptPending
 * moves a key to in progress, SetAttemptState settles it, and AllowExplicitRepeat clears a settled
 * entry. Every access holds the gate lock.
 */
namespace Talbelix.Documenti.Core.Braille;

public sealed class BraillePrintAttemptLedger
{
    /// <summary>
    /// When true, attempts are keyed by the job's Sha256 instead of its Id, so jobs with equal
    /// printed bytes share one entry.
    /// </summary>
    private readonly bool comparePrintedBytes;
    private readonly object gate = new();
    private readonly Dictionary<(string Identity, string Queue), Guid?> attempts = new();
    public BraillePrintAttemptLedger() { }
    private BraillePrintAttemptLedger(bool comparePrintedBytes) =>
        this.comparePrintedBytes = comparePrintedBytes;
    public static BraillePrintAttemptLedger ForPrintedBytes() => new(true);
    internal string GetAttemptKey(PreparedBraillePrintJob job) =>
        comparePrintedBytes ? job.Sha256 : job.Id;
    /// <summary>
    /// Both parts are upper-cased, so keys that differ only in letter case match. Identity must be
    /// exactly 64 hex digits; queue must be non-blank and at most 1024 characters.
    /// </summary>
    private static (string Identity, string Queue) Key(string identity, string queue)
    {
        if (identity.Length != 64 ||
            !identity.All(static character => Uri.IsHexDigit(character)) ||
            string.IsNullOrWhiteSpace(queue) || queue.Length > 1024)
            throw new ArgumentException("Identità del lavoro o della coda non valida.");
        return (identity.ToUpperInvariant(), queue.ToUpperInvariant());
    }
    public bool WasAttempted(string identity, string queue)
    {
        lock (gate) return attempts.ContainsKey(Key(identity, queue));
    }
    /// <summary>
    /// Returns null when the job was never attempted on this queue and the stored Guid when
    /// settled; it throws while the attempt is in progress.
    /// </summary>
    public Guid? RepeatConfirmation(PreparedBraillePrintJob job, string queue)
    {
        lock (gate)
            if (attempts.TryGetValue(Key(GetAttemptKey(job), queue), out var confirmation))
                return confirmation ?? throw InProgress();
            else
                return null;
    }
    public void AllowExplicitRepeat(string identity, string queue)
    {
        lock (gate)
        {
            var key = Key(identity, queue);
            // An in-progress attempt cannot be cleared; a settled or missing one is removed.
            if (attempts.TryGetValue(key, out var confirmation) && confirmation is null)
                throw InProgress();
            attempts.Remove(key);
        }
    }
    internal void MarkAttemptPending(string identity, string queue, Guid? confirmation)
    {
        lock (gate)
        {
            var key = Key(identity, queue);
            // An existing entry can be retried only with its exact confirmation. A new entry must
            // come without one, and is accepted only while fewer than 4096 entries exist.
            if (attempts.TryGetValue(key, out var recorded))
            {
                if (recorded is null) throw InProgress();
                if (confirmation != recorded) throw Rejected();
            }
            else
            {
                if (confirmation is not null) throw Rejected();
                if (attempts.Count >= 4096)
                    throw new InvalidOperationException(
                        "Il registro della sessione di Syvolor è pieno. Controlla i lavori in coda prima di riavviare Syvolor.");
            }
            attempts[key] = null;
        }
    }
    internal void SetAttemptState(
        string identity, string queue, bool printerNotifiedSuccess, Guid? confirmation)
    {
        lock (gate)
        {
            var key = Key(identity, queue);
            // Success issues a fresh Guid. A failure with a confirmation restores that Guid, and a
            // failure without one removes the entry so it can be retried.
            if (printerNotifiedSuccess)
                attempts[key] = Guid.NewGuid();
            else if (confirmation is not null)
                attempts[key] = confirmation;
            else
                attempts.Remove(key);
        }
    }
    private static InvalidOperationException InProgress() =>
        new("L’invio è ancora in corso su questa coda. Attendi il suo esito.");
    private static InvalidOperationException Rejected() =>
        new("Questi dati di stampa sono già stati tentati oppure la coda è cambiata dopo la conferma. Controlla la coda e la carta prima di autorizzare la ristampa.");
}
