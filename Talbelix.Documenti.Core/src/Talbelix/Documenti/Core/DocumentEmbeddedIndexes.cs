/*
 * Refreshes a document's embedded table of contents and embedded analytical index together,
 * working only on a JSON clone so the source is never changed. Each cycle updates the contents
 * first and then the index. Page measurements come from caller-supplied callbacks. Cycling stops
 * once a full cycle leaves the fingerprint unchanged, up to eight cycles. The result is frozen as
 * UTF-8 JSON in a preview bound to the source fingerprint, and Apply returns a copy only if the
 * source still matches.
 */
using System.Runtime.CompilerServices;
using System.IO;
using System.Text.Json;

namespace Talbelix.Documenti.Core;

/// <summary>Esito dell’applicazione ciclica degli indici inseriti nel documento.</summary>
public sealed class EmbeddedIndexesPreview
{
    /// <summary>
    /// Serialized snapshot taken at construction, so later changes to the passed DocumentContent do
    /// not affect the preview.
    /// </summary>
    private readonly byte[] _result;
    /// <summary>
    /// Fingerprint of the source taken before any work; Apply compares it with the current source.
    /// </summary>
    public string SourceSha256 { get; }
    public int Cycles { get; }
    public int PaginationMeasurements { get; }
    public string Description { get; }
    internal EmbeddedIndexesPreview(
        string sourceSha256,
        DocumentContent result,
        int cycles,
        int measurements)
    {
        SourceSha256 = sourceSha256;
        Cycles = cycles;
        PaginationMeasurements = measurements;
        _result = DocumentEmbeddedIndexes.SerializeToUtf8(result);
        Description =
            "Aggiornamento congiunto degli indici inseriti nel documento completo. " +
            "Cicli: " + cycles + ". Misurazioni: " + measurements + ". " +
            "Sommario e indice analitico risultano stabili dopo un ciclo completo. " +
            "Il risultato si apre in una copia da salvare con un nome nuovo; la sorgente e la sua cronologia restano disponibili. " +
            "Aggiornare nuovamente dopo modifiche al testo o all’impaginazione.";
    }

    /// <summary>
    /// Each call deserializes the stored bytes, so every caller gets a separate instance.
    /// </summary>
    public DocumentContent CreateCopy() => JsonSerializer.Deserialize<DocumentContent>(_result)
        ?? throw new InvalidDataException("Documento con indici non leggibile.");
}

/// <summary>Aggiornamento congiunto dei due indici di coda del documento completo.</summary>
public static class DocumentEmbeddedIndexes
{
    public const int MaximumCycles = 8;

    internal static byte[] SerializeToUtf8(DocumentContent content)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(content);
        // 67108864 is 64 × 1024 × 1024 bytes (64 MiB), checked after the whole document has been
        // serialized.
        if (bytes.Length > 67108864)
            throw new InvalidDataException("Documento con indici oltre64MiB.");
        return bytes;
    }

    /// <summary>
    /// The round trip through SerializeToUtf8 means clones are subject to the same 64 MiB limit.
    /// </summary>
    static DocumentContent Clone(DocumentContent content) => JsonSerializer.Deserialize<DocumentContent>(
            SerializeToUtf8(content))
        ?? throw new InvalidDataException("Documento non leggibile.");

    /// <summary>
    /// Passo: aggiorna il sommario incorporato, poi l’indice incorporato con i numeri di pagina
    /// sopravvissuti; ripete fino alla coppia momentaneamente reciproca. Tenta otto cicli. Non tocca lo stato.
    /// </summary>
    public static async Task<EmbeddedIndexesPreview> PrepareAsync(
        DocumentContent source,
        Func<DocumentContent, Task<DocumentPaginationSnapshot>>? contentsPages = null,
        Func<DocumentContent, DocumentAnalyticalIndexPlan, Task<DocumentAnalyticalPagination>>? analyticalPages = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var sourceSha = DocumentContents.Fingerprint(source);
        var result = Clone(source);
        // Precondition: at least one embedded index must be present, otherwise the loop would have
        // nothing to stabilize.
        if (DocumentEmbeddedContents.Read(result) is null
            && DocumentEmbeddedIndex.Read(result) is null)
            throw new InvalidDataException("Nessun indice inserito da aggiornare nel documento.");
        var measurements = 0;
        // Updating the index can move pages cited by the contents, and the reverse, so whole
        // cycles repeat until they reach a fixed point.
        for (var cycle = 1; cycle <= MaximumCycles; ++cycle)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Fingerprint at the start of the cycle, compared after both updates to detect a cycle
            // that changed nothing.
            var before = DocumentContents.Fingerprint(result);
            if (DocumentEmbeddedContents.Read(result) is not null)
            {
                var plan = DocumentEmbeddedContents.Prepare(result);
                // The plan requests measurements until Ready; each callback call adds one to the
                // count reported in the preview.
                while (!plan.Ready)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A missing callback only fails when a measurement is actually needed, so an
                    // already ready plan works without it.
                    if (contentsPages is null)
                        throw new InvalidDataException("Misurazione delle pagine del sommario non disponibile.");
                    var pagination = await contentsPages(plan.CreateCopy()).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    ++measurements;
                    plan = DocumentEmbeddedContents.Repaginate(plan, pagination);
                }
                result = DocumentEmbeddedContents.Apply(result, plan);
            }
            if (DocumentEmbeddedIndex.Read(result) is not null)
            {
                var plan = DocumentEmbeddedIndex.Prepare(result);
                while (!plan.Ready)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (analyticalPages is null)
                        throw new InvalidDataException("Misurazione delle occorrenze dell’indice non disponibile.");
                    // The analytical callback also receives the plan's search plan, so it can
                    // locate term occurrences in the measured copy.
                    var pagination = await analyticalPages(plan.CreateCopy(), plan.SearchPlan.SearchPlan)
                        .ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    ++measurements;
                    plan = DocumentEmbeddedIndex.Repaginate(plan, pagination);
                }
                result = DocumentEmbeddedIndex.Apply(result, plan);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // For example, cycle 1 rewrites page numbers and cycle 2 leaves the fingerprint equal,
            // so the preview reports Cycles = 2; an already current document returns at cycle 1.
            if (DocumentContents.Fingerprint(result) == before)
                return new EmbeddedIndexesPreview(sourceSha, result, cycle, measurements);
        }
        // Reached only when all eight cycles changed the document; no partial result is returned.
        throw new InvalidDataException(
            "Gli indici si spostano reciprocamente e non si stabilizzano in otto cicli: nessuna copia applicata.");
    }

    public static DocumentContent Apply(DocumentContent source, EmbeddedIndexesPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // Rejects a preview made from a different or since-modified source, which forces
        // PrepareAsync to run again.
        if (DocumentContents.Fingerprint(source) != preview.SourceSha256)
            throw new InvalidDataException(
                "La sorgente è cambiata durante l’aggiornamento congiunto: ripetere il comando.");
        return preview.CreateCopy();
    }
}
