/*
 * Holds the inputs and results of a structured index. Entry definitions and settings describe what
 * to index. A plan binds the settings to an analytical search plan, with a query position per
 * entry and a combined hash. A preview carries the computed entries, omitted ids and warnings,
 * along with a serialised snapshot of the produced content.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talbelix.Documenti.Core;

/// <summary>Definition of one entry in a generic structured index.</summary>
public sealed record DocumentIndexEntryDefinition(string Id, string Label, string? SearchText = null, string? ParentId = null, string? ReferenceId = null);
public sealed record DocumentStructuredIndexSettings(int Schema, DocumentAnalyticalIndexOptions Options, IReadOnlyList<DocumentIndexEntryDefinition> Entries);
public sealed record DocumentStructuredIndexEntry(string Id, string Label, int Depth, bool IsParent, int Occurrences, IReadOnlyList<int> Pages, string? ReferenceLabel, bool SeeOnly);

public sealed class DocumentStructuredIndexPlan
{
    private readonly IReadOnlyDictionary<string, int> _queries;
    public string DocumentSha256 => SearchPlan.DocumentSha256;
    public string PlanSha256 { get; }
    public DocumentStructuredIndexSettings Settings { get; }
    public DocumentAnalyticalIndexPlan SearchPlan { get; }
    internal DocumentStructuredIndexPlan(DocumentStructuredIndexSettings settings, DocumentAnalyticalIndexPlan searchPlan, Dictionary<string, int> queries)
    {
        Settings = settings; SearchPlan = searchPlan;
        // The queries are copied with ordinal comparison, so entry ids match case-sensitively.
        // Later changes to the caller's dictionary do not affect lookups.
        _queries = new ReadOnlyDictionary<string, int>(new Dictionary<string, int>(queries, StringComparer.Ordinal));
        var hash = DocumentStructuredIndex.ExportSettings(settings);
        // The hash covers the search plan's hash and the exported settings, joined by a newline,
        // so a change to either gives a different PlanSha256.
        PlanSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(searchPlan.PlanSha256 + "\n" + Encoding.UTF8.GetString(hash))));
    }
    /// <summary>
    /// Returns null for an entry id that has no query.
    /// </summary>
    public int? QueryIndex(string entryId) => _queries.TryGetValue(entryId, out var value) ? value : null;
}

public sealed class DocumentStructuredIndexPreview
{
    private readonly byte[] _result;
    public string DocumentSha256 { get; }
    public string PlanSha256 { get; }
    public IReadOnlyList<DocumentStructuredIndexEntry> Entries { get; }
    public IReadOnlyList<string> OmittedEntries { get; }
    public IReadOnlyList<string> Warnings { get; }
    public string Description { get; }
    internal DocumentStructuredIndexPreview(string documentSha256, string planSha256, DocumentContent content, List<DocumentStructuredIndexEntry> entries,
        string[] omitted, List<string> warnings, string description)
    {
        DocumentSha256 = documentSha256; PlanSha256 = planSha256; Entries = entries.AsReadOnly();
        OmittedEntries = Array.AsReadOnly(omitted); Warnings = warnings.AsReadOnly(); Description = description;
        // Serialising here fixes the content as it is now, so later changes to the passed object
        // do not reach CreateCopy. A result above 16 MiB makes the constructor throw.
        _result = JsonSerializer.SerializeToUtf8Bytes(content);
        if (_result.Length > 16 * 1024 * 1024) throw new InvalidDataException("Indice strutturato oltre16MiB: ridurre le voci.");
    }
    /// <summary>
    /// Each call deserialises a new object from the stored bytes, so callers can modify the copy
    /// without touching the snapshot.
    /// </summary>
    public DocumentContent CreateCopy() => JsonSerializer.Deserialize<DocumentContent>(_result) ??
        throw new InvalidDataException("Indice strutturato non leggibile.");
}
