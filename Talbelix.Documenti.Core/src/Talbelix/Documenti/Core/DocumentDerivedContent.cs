/*
 * Recomputes a document's text fields and its embedded contents and analytical indexes until one
 * more pass changes nothing, working only on JSON clones. PrepareAsync runs passes that first
 * refresh fields and then rebuild indexes through DocumentEmbeddedIndexes. Every pagination call
 * in those passes goes through the local MeasureAsync, which shares one measurement counter and
 * per-fingerprint records of totals and paragraph-page hashes across all passes. The resulting
 * preview keeps the source fingerprint, so Apply must later receive that same, unchanged source.
 */
namespace Talbelix.Documenti.Core;

/// <summary>
/// Ogni modifica auto-referenziale viene applicata a una copia candidata e poi misurata dal
/// paginatore reale. Il limite dei cicli e quello delle misurazioni impediscono loop infiniti;
/// ogni eccezione scarta tutte le copie.
/// </summary>
public static class DocumentDerivedContent
{
    /// <summary>
    /// Text fields alone do not count here; only a readable contents table or analytical index
    /// makes this true.
    /// </summary>
    public static bool HasManagedIndexes(DocumentContent source) =>
        DocumentEmbeddedContents.Read(source) is not null || DocumentEmbeddedIndex.Read(source) is not null;

    /// <summary>
    /// Misura su copie e non modifica il documento di origine: il risultato va applicato con Apply.
    /// </summary>
    public static async Task<DocumentDerivedUpdatePreview> PrepareAsync(
        DocumentContent source,
        Func<DocumentContent, Task<DocumentTextFieldPagination>>? fieldPages = null,
        Func<DocumentContent, Task<DocumentPaginationSnapshot>>? contentsPages = null,
        Func<DocumentContent, DocumentAnalyticalIndexPlan, Task<DocumentAnalyticalPagination>>? analyticalPages = null,
        DocumentDerivedUpdateOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The defaults of 8 cycles and 128 measurements sit inside the ranges accepted just below.
        options ??= new DocumentDerivedUpdateOptions(8, 128);
        if (options.MaximumCycles is < 1 or > 8 ||
            options.MaximumMeasurements is < 1 or > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Scegliere da1a8cicli e da1a256misurazioni.");
        }

        // Apply compares against this value, so a source edited after preparation is rejected.
        var sourceFingerprint = DocumentContents.Fingerprint(source);
        var current = CloneContent(source);
        // Index presence is read once from the first copy and reused by every pass.
        var hasContents = DocumentEmbeddedContents.Read(current) is not null;
        var hasAnalytical = DocumentEmbeddedIndex.Read(current) is not null;
        if (!DocumentTextFields.HasFields(current) && !hasContents && !hasAnalytical)
        {
            throw new InvalidDataException("Nessun campo o indice gestito da aggiornare. I sommari importati come testo statico non vengono trasformati automaticamente in indici gestiti.");
        }

        // A single count covers field, contents and analytical measurements across all passes.
        var measurements = 0;
        // Un paginatore che misura la stessa copia con risultati diversi non può essere
        // riconciliato in silenzio.
        var measuredCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var measuredParagraphs = new Dictionary<string, string>(StringComparer.Ordinal);
        // Holds the fingerprint at the start of each pass; seeing one again means the passes
        // cycle, for example A to B to A, and would never settle.
        var repeats = new HashSet<string>(StringComparer.Ordinal);

        // Gives the mapper its own fresh clone, so a paginator cannot alter the candidate itself,
        // then checks that the result describes exactly that clone.
        async Task<T> MeasureAsync<T>(DocumentContent candidate, Func<DocumentContent, Task<T>>? mapper, Func<T, string> identity, Func<T, int> pageCount, string name, Func<T, IReadOnlyList<DocumentParagraphPage>>? paragraphPages = null) where T : class
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (mapper is null) throw new InvalidDataException($"Misurazione non disponibile: {name}.");
            // The check comes before the increment: with a limit of 128, the 128th call runs and
            // the 129th throws.
            if (measurements == options.MaximumMeasurements) throw new InvalidDataException("Limite delle misurazioni raggiunto: nessuna copia parziale applicata.");
            measurements++;
            var copy = CloneContent(candidate);
            var fingerprint = DocumentContents.Fingerprint(copy);
            var value = await mapper(copy).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Rejects a null result, a paginator that mutated its clone, or a result whose
            // identity hash belongs to a different document.
            if (value is null || DocumentContents.Fingerprint(copy) != fingerprint || identity(value) != fingerprint)
            {
                throw new InvalidDataException($"Mappa obsoleta o paginatore che modifica la copia: {name}.");
            }
            var count = pageCount(value);
            // The same copy can be measured more than once, for instance by the field and contents
            // paginators, and every total must match.
            if (measuredCounts.TryGetValue(fingerprint, out var previous) && previous != count)
            {
                throw new InvalidDataException("I paginatori non concordano sul totale fisico della stessa copia: nessun risultato applicato.");
            }
            measuredCounts[fingerprint] = count;
            if (paragraphPages is not null)
            {
                // Paragraph pages are compared by the SHA-256 hash of their JSON form, so any
                // difference in serialized content counts as a disagreement.
                var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(paragraphPages(value)));
                var hash = Convert.ToHexString(bytes);
                if (measuredParagraphs.TryGetValue(fingerprint, out var previousParagraph) && previousParagraph != hash)
                {
                    throw new InvalidDataException("I paginatori non concordano sulle pagine dei paragrafi della stessa copia: nessun risultato applicato.");
                }
                measuredParagraphs[fingerprint] = hash;
            }
            return value;
        }
        for (var cycle = 1; cycle <= options.MaximumCycles; cycle++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var before = DocumentContents.Fingerprint(current);
            if (!repeats.Add(before))
            {
                throw new InvalidDataException("Campi e indici oscillano fra risultati diversi: nessuna copia parziale applicata.");
            }
            if (DocumentTextFields.HasFields(current))
            {
                if (DocumentTextFields.HasPageFields(current))
                {
                    var candidate = current;
                    var fields = await MeasureAsync(candidate, fieldPages, static p => p.Paragraphs.DocumentSha256, static p => p.Paragraphs.PageCount, "campi pagina", static p => p.Paragraphs.ParagraphPages).ConfigureAwait(false);
                    // Field values that depend on page numbers are filled in from the measured
                    // pagination of this exact state.
                    current = DocumentTextFields.RefreshPaginated(current, fields);
                }
                else
                {
                    current = DocumentTextFields.Refresh(current);
                }
            }
            if (hasContents || hasAnalytical)
            {
                // Snapshot after the field refresh; both the index preparation and its application
                // start from it.
                var withText = current;
                Func<DocumentContent, Task<DocumentPaginationSnapshot>>? contentsStep = contentsPages is null
                    ? null
                    : c => MeasureAsync(c, contentsPages, static p => p.DocumentSha256, static p => p.PageCount, "sommario", static p => p.ParagraphPages);
                Func<DocumentContent, DocumentAnalyticalIndexPlan, Task<DocumentAnalyticalPagination>>? analyticalStep = analyticalPages is null
                    ? null
                    : (c, plan) => MeasureAsync(c, d => analyticalPages(d, plan), static p => p.DocumentSha256, static p => p.PageCount, "indice analitico", null);
                var indexes = await DocumentEmbeddedIndexes.PrepareAsync(withText, contentsStep, analyticalStep, cancellationToken).ConfigureAwait(false);
                current = DocumentEmbeddedIndexes.Apply(withText, indexes);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // A pass that leaves the fingerprint unchanged is a fixed point; if pass 1 changes the
            // document and pass 2 does not, the preview reports cycle 2.
            if (DocumentContents.Fingerprint(current) == before)
            {
                return new DocumentDerivedUpdatePreview(sourceFingerprint, current, cycle, measurements);
            }
        }
        // Reached only when every allowed pass still changed the document.
        throw new InvalidDataException("Campi, sommario e indice non si stabilizzano entro il limite dei cicli: nessuna copia parziale applicata.");
    }

    public static DocumentContent Apply(DocumentContent source, DocumentDerivedUpdatePreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // Protects against a source edited between PrepareAsync and Apply, since the preview was
        // built from the earlier state.
        if (DocumentContents.Fingerprint(source) != preview.SourceSha256)
        {
            throw new InvalidDataException("Il documento è cambiato durante l’aggiornamento congiunto: ripetere il comando.");
        }
        // The result comes from the preview, not from source, which is left as it is.
        return preview.CreateCopy();
    }

    /// <summary>
    /// Deep copy by a JSON round trip; a null deserialization result is turned into an exception.
    /// </summary>
    private static DocumentContent CloneContent(DocumentContent c) => System.Text.Json.JsonSerializer.Deserialize<DocumentContent>(DocumentEmbeddedIndexes.SerializeToUtf8(c)) ?? throw new InvalidDataException("Documento non leggibile.");
}
