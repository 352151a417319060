/*
 * Holds the outcome of one bibliographic rewrite of eBiblos source bytes. It carries the new
 * bytes, the SHA-256 of the source and of the result, two change counts, the recovery used and any
 * warnings. Two optional preserved-style properties are left out of JSON output when null.
 */
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

public sealed record EbiblosBibliographicRewriteResult(
    byte[] Bytes,
    string OriginalSha256,
    string ResultSha256,
    int ChangedFragments,
    int ChangedBibliographicFields,
    EbiblosRecoveryResult Recovery,
    IReadOnlyList<string> Warnings)
{
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<EbiblosPreservedSourceStyleProperty>?
        PreservedSourceStyleProperties { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public EbiblosPreservedSourceStyleUnits? PreservedSourceStyleUnits { get; init; }
}
