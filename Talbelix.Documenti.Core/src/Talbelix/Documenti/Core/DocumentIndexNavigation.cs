/*
 * Stores a JSON map in a report's custom metadata that links each index paragraph of the report
 * either to one heading paragraph of the source or to a set of search queries. It then reads that
 * map back and resolves an index entry to locations in the source. Attach normalizes the map,
 * serializes it and writes it under MetadataKey. Read parses the map with depth and duplicate-key
 * checks and normalizes it again. Read rejects the map when the report's paragraph texts no longer
 * match the stored shape fingerprint, and Resolve also rejects it when the source fingerprint has
 * changed. Two further classes hold a regeneration plan and a regenerated report kept as
 * serialized bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace Talbelix.Documenti.Core;

/// <summary>Posizione di un’occorrenza indicizzata.</summary>
public sealed record DocumentIndexLocation(int ParagraphIndex, int Utf16Index, int Length, string Text);

/// <summary>Collegamento indice→documenti mantenuto con il rapporto, legato alle impronte del rapporto e della sorgente.</summary>
public static class DocumentIndexNavigation
{
    /// <summary>Metadato d’identità del formato verificabile dai consumer.</summary>
    public const string MetadataKey = "talbelix.index-navigation.v1";
    /// <summary>
    /// Size cap on the UTF-8 encoding of the stored JSON; Attach and Read both enforce it, so any
    /// map that Attach writes passes Read's size check.
    /// </summary>
    public const int MaximumBytes = 1 * 1024 * 1024;
    public const int MaximumTargets = 10_000;
    public const int MaximumLocations = 10_000;
    /// <summary>
    /// The same options are used for writing and reading, so a round trip is symmetric; unknown
    /// properties, nulls in non-nullable members and missing constructor parameters all fail
    /// deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 16
    };

    /// <summary>
    /// Only the text and order of the paragraphs feed the hash, so a change to other paragraph data
    /// leaves it unchanged; the result is 64 uppercase hex characters.
    /// </summary>
    public static string ShapeFingerprint(DocumentContent report)
    {
        DocumentModel.Validate(report);
        var shape = report.Paragraphs.Select(p => p.Text).ToArray();
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(shape)));
    }

    /// <summary>
    /// Accepts exactly 64 uppercase hex characters, the form that Convert.ToHexString gives for a
    /// 32-byte hash; a lowercase digest is rejected.
    /// </summary>
    private static bool Sha(string? value) => value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// Validates the map against the report and returns a copy whose query and target lists are
    /// read-only arrays, so later changes to the caller's lists cannot alter it.
    /// </summary>
    private static DocumentIndexNavigationMap Normalize(DocumentContent report, DocumentIndexNavigationMap payload)
    {
        // Up to 100 queries are allowed, and between 1 and MaximumTargets targets.
        if (payload is null || payload.Schema != 1 || !Sha(payload.SourceSha256) || !Sha(payload.ReportShapeSha256) || payload.Queries is null || payload.Targets is null
            || payload.Queries.Count > 100 || payload.Targets.Count is < 1 or > MaximumTargets)
        {
            throw new InvalidDataException("Mappa di navigazione dell’indice non valida o oltre limite.");
        }
        var queries = payload.Queries.ToArray();
        // Duplicate detection follows the map's own case setting, so "Roma" and "roma" count as
        // duplicates only when IgnoreCase is true.
        var comparer = payload.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var seenQueries = new HashSet<string>(comparer);
        foreach (var query in queries)
        {
            if (string.IsNullOrWhiteSpace(query) || query != query.Trim() || query.Length > 256 || query.Any(char.IsControl) || !seenQueries.Add(query))
            {
                throw new InvalidDataException("Ricerche della navigazione vuote, duplicate o non valide.");
            }
            // Also rejects characters not allowed in XML, such as a lone surrogate.
            try { XmlConvert.VerifyXmlChars(query); }
            catch (XmlException ex) { throw new InvalidDataException("Ricerca con Unicode non valido.", ex); }
        }
        var seenReport = new HashSet<int>();
        var targets = new List<DocumentIndexTarget>();
        foreach (var target in payload.Targets)
        {
            // Index 0 is excluded (Resolve's message places entries after the report title), and
            // each report paragraph may be targeted only once. The equality test fails when both
            // SourceParagraphIndex and QueryIndices are set or both are null, so exactly one must
            // be present. The source index gets no upper bound here because the source is only
            // known in Resolve.
            if (target is null || target.ReportParagraphIndex < 1 || target.ReportParagraphIndex >= report.Paragraphs.Count || !seenReport.Add(target.ReportParagraphIndex)
                || (target.SourceParagraphIndex.HasValue == (target.QueryIndices is not null)) || target.SourceParagraphIndex is < 0)
            {
                throw new InvalidDataException("Destinazione duplicata o posizione dell’indice non valida.");
            }
            var references = target.QueryIndices?.ToArray();
            // Each query-based target needs 1 to 100 distinct indices, and each index must point
            // into the query list.
            if (references is not null && (references.Length is < 1 or > 100 || references.Distinct().Count() != references.Length
                || references.Any(index => index < 0 || index >= queries.Length)))
            {
                throw new InvalidDataException("Riferimenti alle ricerche fuori intervallo.");
            }
            targets.Add(target with { QueryIndices = references is null ? null : Array.AsReadOnly(references) });
        }
        return payload with { Queries = Array.AsReadOnly(queries), Targets = targets.AsReadOnly() };
    }

    /// <summary>
    /// Walks the whole JSON tree and fails on any object that repeats a property name, so a map
    /// whose duplicated property could be read two ways never reaches deserialization.
    /// </summary>
    private static void RejectDuplicateKeys(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("Proprietà duplicate nella navigazione dell’indice.");
                RejectDuplicateKeys(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray()) RejectDuplicateKeys(child);
        }
    }

    /// <summary>Lega ogni voce a un destinatario del rapporto e preserva le altre sezioni del metadato.</summary>
    public static DocumentContent Attach(DocumentContent report, string sourceSha, IReadOnlyList<DocumentIndexTarget> targets, IReadOnlyList<string>? queries = null, bool wholeWords = true, bool ignoreCase = true)
    {
        // ShapeFingerprint validates the report before hashing, so the map is bound to the
        // report's current paragraph texts.
        var navigation = Normalize(report, new(1, sourceSha, ShapeFingerprint(report), wholeWords, ignoreCase, queries ?? Array.Empty<string>(), targets));
        var json = JsonSerializer.Serialize(navigation, JsonOptions);
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidDataException("Navigazione dell’indice oltre1MiB: ridurre le voci.");
        var metadata = report.Metadata ?? new DocumentMetadata("it");
        // Copies the existing entries into a new dictionary, keeping other metadata sections and
        // leaving the original dictionary untouched.
        var custom = (metadata.Custom ?? new Dictionary<string, string>()).ToDictionary(p => p.Key, p => p.Value);
        custom[MetadataKey] = json;
        // Ordinal sorting gives the keys a fixed order regardless of insertion order.
        return report with { Metadata = metadata with { Custom = new SortedDictionary<string, string>(custom, StringComparer.Ordinal) } };
    }

    /// <summary>Legge una mappa strutturale compatibile e rifiuta collegamenti a una versione diversa del rapporto.</summary>
    public static DocumentIndexNavigationMap Read(DocumentContent report)
    {
        DocumentModel.Validate(report);
        // A missing key and a null value are treated the same way.
        if (report.Metadata?.Custom?.TryGetValue(MetadataKey, out var json) != true || json is null)
        {
            throw new InvalidDataException("Questo rapporto non contiene destinazioni: rigenerare l’indice dalla sorgente.");
        }
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidDataException("Mappa di navigazione oltre limite.");
        try
        {
            // The parse depth matches the serializer's MaxDepth of 16.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
            RejectDuplicateKeys(document.RootElement);
            var map = Normalize(report, JsonSerializer.Deserialize<DocumentIndexNavigationMap>(json, JsonOptions) ?? throw new InvalidDataException("Navigazione assente."));
            // A map attached before any change to the text or order of the report's paragraphs
            // fails here, even when the JSON itself is valid.
            if (map.ReportShapeSha256 != ShapeFingerprint(report))
            {
                throw new InvalidDataException("Il testo o l’ordine delle voci è cambiato: rigenerare l’indice.");
            }
            return map;
        }
        catch (JsonException ex) { throw new InvalidDataException("Configurazione di navigazione non leggibile.", ex); }
    }

    /// <summary>Risolve una vera occorrenza o il titolo sorgente indicati da un paragrafo dell’indice.</summary>
    public static IReadOnlyList<DocumentIndexLocation> Resolve(DocumentContent report, int reportParagraphIndex, DocumentContent source)
    {
        var map = Read(report);
        // The map is used only against the exact source it was built from, compared by
        // DocumentContents.Fingerprint.
        if (DocumentContents.Fingerprint(source) != map.SourceSha256) throw new InvalidDataException("La sorgente è cambiata: rigenerare l’indice sul documento corrente.");
        // Normalize guarantees at most one target per report paragraph, so SingleOrDefault cannot
        // throw for duplicates.
        var target = map.Targets.SingleOrDefault(item => item.ReportParagraphIndex == reportParagraphIndex) ?? throw new InvalidDataException("Posizionarsi su una voce dell’indice, dopo il titolo del rapporto.");
        if (target.SourceParagraphIndex is { } sourceParagraph)
        {
            // Upper bound of the source index, checked here against the source's paragraph count.
            if (sourceParagraph >= source.Paragraphs.Count) throw new InvalidDataException("Titolo sorgente fuori intervallo.");
            // A heading target yields one location at offset 0 with length 0 and carries the whole
            // paragraph text.
            return Array.AsReadOnly(new[] { new DocumentIndexLocation(sourceParagraph, 0, 0, source.Paragraphs[sourceParagraph].Text) });
        }
        // QueryIndices is non-null here because Normalize requires exactly one of the two fields.
        var references = target.QueryIndices!.Select(index => map.Queries[index]).ToArray();
        // Distinct uses record value equality to drop identical hits. Sorting by paragraph,
        // offset, then length orders overlapping hits: "Roma" (length 4) and "Roma antica" (length
        // 11) at the same offset come out shorter first.
        var found = DocumentAnalyticalIndex.Find(source, references, new("Indice analitico", map.WholeWords, map.IgnoreCase))
            .Occurrences.Select(occurrence => new DocumentIndexLocation(occurrence.ParagraphIndex, occurrence.Utf16Index, occurrence.Length, occurrence.Text))
            .Distinct()
            .OrderBy(item => item.ParagraphIndex)
            .ThenBy(item => item.Utf16Index)
            .ThenBy(item => item.Length)
            .ToArray();
        if (found.Length > MaximumLocations) throw new InvalidDataException("Oltre diecimila destinazioni: scegliere una sottovoce più specifica.");
        return Array.AsReadOnly(found);
    }
}

/// <summary>Regole usate per rigenerare l’indice senza dover ritrovare a mano ogni termine.</summary>
public sealed record DocumentIndexRecipe(
    DocumentIndexReportKind Kind,
    DocumentContentsOptions? ContentsOptions = null,
    DocumentAnalyticalIndexOptions? AnalyticalOptions = null,
    IReadOnlyList<string>? Terms = null,
    DocumentStructuredIndexSettings? StructuredSettings = null);

/// <summary>Piano di rigenerazione di un indice dalle impostazioni conservate.</summary>
public sealed class DocumentIndexRegenerationPlan
{
    public string DocumentSha256 { get; }
    public DocumentIndexRecipe Recipe { get; }
    public DocumentAnalyticalIndexPlan? AnalyticalPlan { get; }
    public DocumentStructuredIndexPlan? StructuredPlan { get; }

    internal DocumentIndexRegenerationPlan(string sha, DocumentIndexRecipe recipe, DocumentAnalyticalIndexPlan? analytical, DocumentStructuredIndexPlan? structured)
    {
        DocumentSha256 = sha;
        Recipe = recipe;
        // When a structured plan exists, its search plan replaces the separately supplied
        // analytical plan.
        AnalyticalPlan = structured?.SearchPlan ?? analytical;
        StructuredPlan = structured;
    }
}

/// <summary>Anteprima di un indice rigenerato da un documento.</summary>
public sealed class DocumentIndexRegenerationPreview
{
    /// <summary>
    /// Holds the result only as bytes, so each CreateCopy deserializes an independent object and
    /// callers cannot change the stored preview.
    /// </summary>
    private readonly byte[] _result;
    public string DocumentSha256 { get; }
    public DocumentIndexReportKind Kind { get; }
    public string Description { get; }

    internal DocumentIndexRegenerationPreview(string sha, DocumentIndexReportKind kind, DocumentContent result, string rationale)
    {
        DocumentSha256 = sha;
        Kind = kind;
        Description = "Rigenerazione in una nuova copia dalle impostazioni conservate. Il vecchio indice e la sorgente rimangono aperti.\n\n" + rationale;
        _result = JsonSerializer.SerializeToUtf8Bytes(result);
        // The 16 MiB cap applies to the serialized JSON, and the check runs after serialization
        // has finished.
        if (_result.Length > 16 * 1024 * 1024) throw new InvalidDataException("Rapporto rigenerato oltre16MiB.");
    }

    /// <summary>Restituisce una copia mutabile del risultato.</summary>
    public DocumentContent CreateCopy() => JsonSerializer.Deserialize<DocumentContent>(_result) ?? throw new InvalidDataException("Rapporto rigenerato non leggibile.");
}
