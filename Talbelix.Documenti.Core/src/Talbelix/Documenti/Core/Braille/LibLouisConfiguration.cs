using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Identity of a liblouis build and of its locally deployed braille table.
/// </summary>
public sealed record LibLouisConfiguration(string LibraryPath, string LibrarySha256, string TablesDirectory, string MainTableSha256, IReadOnlyDictionary<string, string> TableSha256, string MainTableFileName = "it-it-comp6.utb")
{
    /// <summary>
    /// Both flags are set at runtime and kept out of the serialized configuration.
    /// </summary>
    [JsonIgnore]
    internal string? ConfigurationError { get; init; }

    [JsonIgnore]
    internal bool ItalianRecurringDecimals { get; init; }
}
