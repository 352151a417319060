using System.Buffers.Binary;
using System.IO.Compression;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Describes how a record from a archival package maps onto the canonical text payloads exposed by the
/// experimental range-formatting rewrite. The record number is 1-based. A payload index of -1 identifies a
/// normalisation structure with no corresponding payload slot.
/// </summary>
public sealed record EbiblosMultiPayloadSourceMap(
    int SourceRecordNumber,
    int SourcePayloadIndex,
    int ParagraphIndex,
    int CharacterOffset,
    int CharacterLength,
    int OutputFirstRecordNumber,
    int OutputRecordCount);

/// <summary>
/// Result of the experimental writer for packages containing multiple canonical text payloads. In addition to the
/// bibliographic and paragraph rewrites, it can materialise non-overlapping formatting ranges below paragraph
/// scope. Header-only translation guarantees that the fixed formatting shell, source order and normalisation
/// structures remain valid.
/// </summary>
public sealed record EbiblosMultiPayloadRangeFormattingRewriteResult(
    EbiblosRangeFormattingRewriteResult RangeRewrite,
    DocumentContent CanonicalDocument,
    string InputFingerprint,
    string OriginalSha256,
    int ExpandedSourceRecords,
    int AddedNormalizationRecords)
{
    /// <summary>The source-record map retained by this result; empty unless one is supplied.</summary>
    public IReadOnlyList<EbiblosMultiPayloadSourceMap> PayloadMap { get; init; } =
        Array.Empty<EbiblosMultiPayloadSourceMap>();

    /// <summary>Logical input derived from the source markers when no canonical object was supplied.</summary>
    public DocumentContent RangeInput { get; init; }

    /// <summary>Source-multiset recovery from an embedded model or the numbered marker fallback.</summary>
    public EbiblosRecoveryResult SourceRecovery { get; init; }

    /// <summary>
    /// These members forward to RangeRewrite, so they always reflect the wrapped range rewrite;
    /// only the added-record total combines values held by this result.
    /// </summary>
    public EbiblosParagraphFormattingRewriteResult BaseRewrite => RangeRewrite.BaseRewrite;
    public EbiblosBibliographicRewriteResult TextRewrite => RangeRewrite.TextRewrite;
    public byte[] Bytes => RangeRewrite.Bytes;
    public string ResultSha256 => RangeRewrite.ResultSha256;
    /// <summary>
    /// Hashes the source after normalisation-structure expansion, as seen by the range rewrite;
    /// OriginalSha256 on this record is a separate value set by the constructor.
    /// </summary>
    public string NormalizedSourceSha256 => RangeRewrite.OriginalSha256;
    public int ChangedFragments => RangeRewrite.ChangedFragments;
    public int ChangedBibliographicFields => RangeRewrite.ChangedBibliographicFields;
    public int ChangedFormattingFragments => RangeRewrite.ChangedFormattingFragments;
    public int AddedFontStyles => RangeRewrite.AddedFontStyles;
    public int ChangedParagraphs => RangeRewrite.ChangedParagraphs;
    public int AddedParagraphStyles => RangeRewrite.AddedParagraphStyles;
    public int SplitSourceFragments => RangeRewrite.SplitSourceFragments;
    public int AddedNativeTextRecords => RangeRewrite.AddedNativeTextRecords;
    public int ChangedFormattingRanges => RangeRewrite.ChangedFormattingRanges;
    public int AddedRangeFontStyles => RangeRewrite.AddedRangeFontStyles;
    /// <summary>
    /// Normalisation records added here plus native text records added by the range rewrite, for
    /// example 3 + 5 gives 8; checked makes an int overflow throw OverflowException instead of
    /// wrapping to a negative count.
    /// </summary>
    public int TotalAddedNativeTextRecords => checked(AddedNormalizationRecords + AddedNativeTextRecords);
    /// <summary>
    /// This is the range rewrite's own recovery, distinct from SourceRecovery, which describes how
    /// the source multiset was recovered before rewriting.
    /// </summary>
    public EbiblosRecoveryResult Recovery => RangeRewrite.Recovery;
    public IReadOnlyList<string> Warnings => RangeRewrite.Warnings;
}
