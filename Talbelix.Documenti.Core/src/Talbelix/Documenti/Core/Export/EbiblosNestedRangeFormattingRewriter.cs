/*
 * Two immutable records hold the outcome of a nested range-formatting rewrite. The result record
 * wraps a base multi-payload rewrite and forwards most of its figures unchanged. For bytes,
 * recovery and result hash, it uses the nested stage's values when those were set, and the base
 * values otherwise. Each scope proof describes one nested scope: its owner, carrier record, row
 * and column, the child hashes and bytes, and the range rewrite run on it.
 */
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

public sealed record EbiblosNestedRangeScopeProof(
    string Kind,
    string OwnerId,
    int SourceCarrierRecordNumber,
    int Row,
    int Column,
    string ChildSourceSha256,
    string ChildResultSha256,
    byte[] ChildSourceBytes,
    EbiblosRangeFormattingRewriteResult RangeRewrite,
    DocumentContent RangeInput)
{
    /// <summary>
    /// Forwards the range rewrite's map, so the proof and its rewrite cannot disagree.
    /// </summary>
    public IReadOnlyList<EbiblosRangeSourceRecordMap> SourceRecordMap => RangeRewrite.SourceRecordMap;
}

public sealed record EbiblosNestedRangeFormattingRewriteResult(
    EbiblosMultiPayloadRangeFormattingRewriteResult BaseRewrite,
    DocumentContent CanonicalDocument,
    string InputFingerprint,
    int SplitNestedSourceFragments,
    int AddedNestedNativeTextRecords,
    int ChangedNestedFormattingRanges,
    int AddedNestedFontStyles)
{
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<EbiblosNestedRangeScopeProof> NestedScopes { get; init; } = Array.Empty<EbiblosNestedRangeScopeProof>();
    public EbiblosRecoveryResult? SourceRecovery { get; init; }
    public DocumentContent? PrestageInput { get; init; }
    public byte[]? NestedBytes { get; init; }
    public EbiblosRecoveryResult? NestedRecovery { get; init; }
    /// <summary>
    /// When NestedBytes is null, Bytes falls back to the base rewrite's output.
    /// </summary>
    public byte[] Bytes => NestedBytes ?? BaseRewrite.Bytes;
    public EbiblosRecoveryResult Recovery => NestedRecovery ?? BaseRewrite.Recovery;
    public string OriginalSha256 => BaseRewrite.OriginalSha256;
    /// <summary>
    /// The hash is chosen by NestedRecovery alone, independently of NestedBytes.
    /// </summary>
    public string ResultSha256 => NestedRecovery?.SourceSha256 ?? BaseRewrite.ResultSha256;
    /// <summary>
    /// These counters come only from the base rewrite; nested counts are the constructor
    /// parameters.
    /// </summary>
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
    public IReadOnlyList<string> Warnings => BaseRewrite.Warnings;
}
