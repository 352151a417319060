/*
 * Two records describe the result of an inherited-formatting rewrite that sits on top of a
 * nested-range rewrite. The result record wraps the base rewrite and passes most of its counters
 * straight through. Its bytes, recovery and result hash use the optional actual values when they
 * are set and fall back to the base rewrite when they are not. Per-cell scope proofs record
 * owners, hashes and counts for each inherited cell range, and the local font-style total is
 * summed from those proofs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Each instance identifies one cell by row and column within a carrier record and keeps the
/// child's hashes from before and after the rewrite, next to its own counters.
/// </summary>
public sealed record EbiblosInheritedCellRangeScopeProof(
    string OwnerId,
    int SourceCarrierRecordNumber,
    int Row,
    int Column,
    string FontOwner,
    string ParagraphOwner,
    string ChildSourceSha256,
    string ChildResultSha256,
    IReadOnlyList<EbiblosRangeSourceRecordMap> SourceRecordMap,
    int SplitSourceFragments,
    int AddedNativeTextRecords,
    int ChangedFormattingRanges,
    int AddedLocalFontStyles,
    int AddedParentFontStyles);

public sealed record EbiblosInheritedNestedRangeFormattingRewriteResult(
    EbiblosNestedRangeFormattingRewriteResult BaseRewrite,
    DocumentContent CanonicalDocument,
    string InputFingerprint,
    int SplitInheritedSourceFragments,
    int AddedInheritedNativeTextRecords,
    int ChangedInheritedFormattingRanges,
    int AddedParentFontStyles)
{
    /// <summary>
    /// Starts empty instead of null, so the sum at the end works without a null check and gives 0
    /// when no proofs are set.
    /// </summary>
    public IReadOnlyList<EbiblosInheritedCellRangeScopeProof> ScopeProofs { get; init; } =
        Array.Empty<EbiblosInheritedCellRangeScopeProof>();

    public byte[]? SourceBytes { get; init; }

    public DocumentContent? BaseInput { get; init; }

    public byte[]? ActualBytes { get; init; }

    public EbiblosRecoveryResult? ActualRecovery { get; init; }

    /// <summary>
    /// Falls back to the base bytes whenever ActualBytes is null.
    /// </summary>
    public byte[] Bytes => ActualBytes ?? BaseRewrite.Bytes;

    public EbiblosRecoveryResult Recovery => ActualRecovery ?? BaseRewrite.Recovery;

    public string OriginalSha256 => BaseRewrite.OriginalSha256;

    /// <summary>
    /// Depends only on ActualRecovery, so setting ActualBytes without ActualRecovery still reports
    /// the base result hash.
    /// </summary>
    public string ResultSha256 => ActualRecovery?.SourceSha256 ?? BaseRewrite.ResultSha256;

    public int ChangedFragments => BaseRewrite.ChangedFragments;

    public int ChangedBibliographicFields => BaseRewrite.ChangedBibliographicFields;

    public int ChangedFormattingFragments => BaseRewrite.ChangedFormattingFragments;

    public int AddedFontStyles => BaseRewrite.AddedFontStyles;

    public int ChangedParagraphs => BaseRewrite.ChangedParagraphs;

    public int AddedParagraphStyles => BaseRewrite.AddedParagraphStyles;

    public int SplitSourceFragments => BaseRewrite.SplitSourceFragments;

    public int AddedNativeTextRecords => BaseRewrite.AddedNativeTextRecords;

    public int ChangedFormattingRanges => BaseRewrite.ChangedFormattingRanges;

    public int AddedRangeFontStyles => BaseRewrite.AddedRangeFontStyles;

    public int ExpandedSourceRecords => BaseRewrite.ExpandedSourceRecords;

    public int AddedNormalizationRecords => BaseRewrite.AddedNormalizationRecords;

    public int TotalAddedNativeTextRecords => BaseRewrite.TotalAddedNativeTextRecords;

    public int SplitNestedSourceFragments => BaseRewrite.SplitNestedSourceFragments;

    public int AddedNestedNativeTextRecords => BaseRewrite.AddedNestedNativeTextRecords;

    public int ChangedNestedFormattingRanges => BaseRewrite.ChangedNestedFormattingRanges;

    public int AddedNestedFontStyles => BaseRewrite.AddedNestedFontStyles;

    /// <summary>
    /// Computed on each read, not stored; for example, proofs adding 2 and 3 local styles give 5.
    /// </summary>
    public int AddedInheritedLocalFontStyles =>
        ScopeProofs.Sum(static proof => proof.AddedLocalFontStyles);

    public IReadOnlyList<string> Warnings => BaseRewrite.Warnings;
}
