/*
 * Immutable result of an import recovery: the positional parameters carry the recovered document,
 * source and version details, counts, omitted record types and warnings. The init-only properties
 * add further reports and counters that a creator sets with an object initializer. Nothing here
 * computes values.
 */
using System.Collections.Generic;
using CompoundFile;

namespace Talbelix.Documenti.Core.Import;

public sealed record EbiblosRecoveryResult(
    DocumentContent Document,
    string SourceSha256,
    int SourceBytes,
    string ContainerVersion,
    string RvfVersion,
    int Records,
    int TextFragments,
    IReadOnlyDictionary<int, int> OmittedRecordTypes,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Reference-typed reports without an initializer stay null unless the creator sets them.
    /// </summary>
    public EbiblosFormattingReport Formatting { get; init; }
    public int RecoveredTabs { get; init; }
    public int RecoveredHeadings { get; init; }
    public int RecoveredImages { get; init; }
    public int RecoveredListMarkers { get; init; }
    /// <summary>
    /// Collections default to empty lists, so readers can iterate without null checks.
    /// </summary>
    public IReadOnlyList<EbiblosRecoveredListMarker> ListMarkers { get; init; } = [];
    public IReadOnlyList<EbiblosRecoveryIssue> Issues { get; init; } = [];
    public EbiblosMetadataReport MetadataRecovery { get; init; }
    public EbiblosRecoveryLedger Ledger { get; init; }
    public EbiblosContextReport Contexts { get; init; }
    public int RecoveredLinks { get; init; }
    public int RecoveredBookmarks { get; init; }
    public int RecoveredNotes { get; init; }
    public int UnresolvedTags { get; init; }
    public int RecoveredTables { get; init; }
    public int RecoveredTableCells { get; init; }
    /// <summary>
    /// Defaults to an all-zero budget instead of null.
    /// </summary>
    public EbiblosNestedRecoveryBudget NestedBudget { get; init; } = new(
        0,
        0,
        0,
        0,
        0L);
    /// <summary>
    /// Internal, so visible only inside this assembly.
    /// </summary>
    internal IReadOnlyList<SubdocumentCandidate> SubdocumentCandidates { get; init; } = [];
}
