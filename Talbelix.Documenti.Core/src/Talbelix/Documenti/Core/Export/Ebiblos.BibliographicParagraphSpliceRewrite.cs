/*
 * Gathers the results of a staged rewrite into one record: an optional bibliography stage and a
 * paragraph stage, held as either BaseRewrite or SpliceRewrite. Most counts, hashes, output bytes
 * and record lists are read from whichever paragraph stage is present, with BaseRewrite taking
 * precedence. If neither stage is set, the record can still be built, but reading any of these
 * delegated members throws. The prepared-base hash, text rewrite, bibliographic field total and
 * warnings also draw on the bibliography stage when it is present.
 */
namespace Talbelix.Documenti.Core.Export;

public sealed record EbiblosBibliographicParagraphSpliceRewriteResult(
    EbiblosMiddleParagraphRewriteResult? BaseRewrite,
    EbiblosComposedNestedRangeFormattingRewriteResult? BibliographyRewrite,
    EbiblosMiddleParagraphRewriteResult? SpliceRewrite,
    DocumentContent CanonicalDocument,
    string InputFingerprint,
    string OriginalSha256)
{
    /// <summary>
    /// These optional, init-only values are set with an object initializer rather than through the
    /// positional constructor, so they stay null unless the caller supplies them.
    /// </summary>
    public byte[]? SourceBytes { get; init; }
    public DocumentContent? FirstStageInput { get; init; }
    public DocumentContent? SecondStageInput { get; init; }

    /// <summary>
    /// Chooses the paragraph stage on every read: when both are set, BaseRewrite wins and
    /// SpliceRewrite is ignored. When both are null, the InvalidDataException surfaces only on the
    /// first delegated read, not at construction.
    /// </summary>
    private EbiblosMiddleParagraphRewriteResult EffectiveSplice =>
        BaseRewrite ?? SpliceRewrite ?? throw new InvalidDataException("Stadio dei paragrafi assente.");

    public byte[] Bytes => EffectiveSplice.Bytes;

    public Talbelix.Documenti.Core.Import.EbiblosRecoveryResult Recovery =>
        EffectiveSplice.Recovery;

    public string ResultSha256 => EffectiveSplice.ResultSha256;

    /// <summary>
    /// Falls back in three steps. With a bibliography stage, its ResultSha256 is used. Without one,
    /// BaseRewrite's PreparedBaseSha256 is used. If only SpliceRewrite is set, the value falls
    /// through to OriginalSha256.
    /// </summary>
    public string PreparedBaseSha256 =>
        BibliographyRewrite?.ResultSha256 ?? BaseRewrite?.PreparedBaseSha256 ?? OriginalSha256;

    /// <summary>
    /// Always equals PreparedBaseSha256, so the splice is reported as starting from the prepared
    /// base rather than from the original input.
    /// </summary>
    public string SpliceSourceSha256 => PreparedBaseSha256;

    /// <summary>
    /// Prefers the bibliography stage's text rewrite and uses the paragraph stage's only when there
    /// is no bibliography stage.
    /// </summary>
    public EbiblosBibliographicRewriteResult TextRewrite =>
        BibliographyRewrite?.TextRewrite ?? EffectiveSplice.TextRewrite;

    /// <summary>
    /// From here on, each count, offset, hash and record list is passed straight through from the
    /// chosen paragraph stage. These members throw the same exception when no paragraph stage is
    /// set.
    /// </summary>
    public int AppendedParagraphs => EffectiveSplice.AppendedParagraphs;

    public int RemovedTailParagraphs => EffectiveSplice.RemovedTailParagraphs;

    public int AppendedNativeTextRecords => EffectiveSplice.AppendedNativeTextRecords;

    public int ChangedFragments => EffectiveSplice.ChangedFragments;

    /// <summary>
    /// Adds the fields changed by both stages, counting a missing bibliography stage as 0. For
    /// example, 3 bibliographic changes plus 2 paragraph changes give 5. The checked block raises
    /// OverflowException instead of wrapping if the sum exceeds int.MaxValue.
    /// </summary>
    public int ChangedBibliographicFields =>
        checked((BibliographyRewrite?.ChangedBibliographicFields ?? 0) +
        EffectiveSplice.ChangedBibliographicFields);

    public int ChangedFormattingFragments => EffectiveSplice.ChangedFormattingFragments;

    public int AddedFontStyles => EffectiveSplice.AddedFontStyles;

    public int ChangedParagraphs => EffectiveSplice.ChangedParagraphs;

    public int AddedParagraphStyles => EffectiveSplice.AddedParagraphStyles;

    public int SplitSourceFragments => EffectiveSplice.SplitSourceFragments;

    public int AddedNativeTextRecords => EffectiveSplice.AddedNativeTextRecords;

    public int ChangedFormattingRanges => EffectiveSplice.ChangedFormattingRanges;

    public int AddedRangeFontStyles => EffectiveSplice.AddedRangeFontStyles;

    public int ExpandedSourceRecords => EffectiveSplice.ExpandedSourceRecords;

    public int AddedNormalizationRecords => EffectiveSplice.AddedNormalizationRecords;

    public int TotalAddedNativeTextRecords => EffectiveSplice.TotalAddedNativeTextRecords;

    public int SplitNestedSourceFragments => EffectiveSplice.SplitNestedSourceFragments;

    public int AddedNestedNativeTextRecords => EffectiveSplice.AddedNestedNativeTextRecords;

    public int ChangedNestedFormattingRanges => EffectiveSplice.ChangedNestedFormattingRanges;

    public int AddedNestedFontStyles => EffectiveSplice.AddedNestedFontStyles;

    public int SplitInheritedSourceFragments => EffectiveSplice.SplitInheritedSourceFragments;

    public int AddedInheritedNativeTextRecords => EffectiveSplice.AddedInheritedNativeTextRecords;

    public int ChangedInheritedFormattingRanges => EffectiveSplice.ChangedInheritedFormattingRanges;

    public int AddedParentFontStyles => EffectiveSplice.AddedParentFontStyles;

    public int AddedInheritedLocalFontStyles => EffectiveSplice.AddedInheritedLocalFontStyles;

    public int InsertedParagraphs => EffectiveSplice.InsertedParagraphs;

    public int RemovedParagraphs => EffectiveSplice.RemovedParagraphs;

    public int ChangedParagraphBreaks => EffectiveSplice.ChangedParagraphBreaks;

    public int AddedNativeTextRecordsTopology => EffectiveSplice.AddedNativeTextRecordsTopology;

    public int RewrittenParagraphHeaders => EffectiveSplice.RewrittenParagraphHeaders;

    public int MiddleInsertedParagraphs => EffectiveSplice.MiddleInsertedParagraphs;

    public int MiddleRemovedParagraphs => EffectiveSplice.MiddleRemovedParagraphs;

    public int InsertedNativeTextRecords => EffectiveSplice.InsertedNativeTextRecords;

    public int RemovedNativeTextRecords => EffectiveSplice.RemovedNativeTextRecords;

    public int AddedTextUnits => EffectiveSplice.AddedTextUnits;

    public int RemovedTextUnits => EffectiveSplice.RemovedTextUnits;

    public int OperationStartParagraph => EffectiveSplice.OperationStartParagraph;

    public int PreservedPrefixBytes => EffectiveSplice.PreservedPrefixBytes;

    public int PreservedSuffixSourceOffset => EffectiveSplice.PreservedSuffixSourceOffset;

    public int PreservedSuffixOutputOffset => EffectiveSplice.PreservedSuffixOutputOffset;

    public string PreservedPrefixSha256 => EffectiveSplice.PreservedPrefixSha256;

    public string PreservedSuffixSha256 => EffectiveSplice.PreservedSuffixSha256;

    public IReadOnlyList<EbiblosMiddlePreservedRecord> PreservedRecords => EffectiveSplice.PreservedRecords;

    public IReadOnlyList<EbiblosTailAppendedRecord> InsertedRecords => EffectiveSplice.InsertedRecords;

    public IReadOnlyList<EbiblosTailAppendedRecord> AppendedRecords => EffectiveSplice.AppendedRecords;

    public IReadOnlyList<EbiblosTailRemovedRecord> RemovedRecords => EffectiveSplice.RemovedRecords;

    public IReadOnlyList<EbiblosParagraphTopologySourceMap> SourceRecordMap => EffectiveSplice.SourceRecordMap;

    public IReadOnlyList<EbiblosParagraphTopologyEmptyRecord> InsertedEmptyRecords => EffectiveSplice.InsertedEmptyRecords;

    /// <summary>
    /// Bibliography warnings come first, followed by paragraph warnings. A new read-only array is
    /// built on every read when the bibliography stage is present.
    /// </summary>
    public IReadOnlyList<string> Warnings =>
        BibliographyRewrite is null
            ? EffectiveSplice.Warnings
            : Array.AsReadOnly(BibliographyRewrite.Warnings.Concat(EffectiveSplice.Warnings).ToArray());
}
