/*
 * Immutable, document-level metadata whose two boolean flags are left out of JSON output when
 * false.
 */
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core;

public sealed record DocumentMetadata(
    string Language = "it",
    string? Subject = null,
    string? Description = null,
    string? Publisher = null,
    string? Copyright = null,
    IReadOnlyList<string>? Keywords = null,
    IReadOnlyDictionary<string, string>? Custom = null)
{
    /// <summary>
    /// WhenWritingDefault drops a false flag from output, and an absent property reads back as
    /// false, so the value survives a round trip.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ItalbraChaptersWithinParts { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HasItalbraTitleHierarchy { get; init; }
}
