/*
 * Holds the result of a rewrite that is either a single delegated topology rewrite in BaseRewrite,
 * or a bibliography stage followed by a paragraph-topology stage. Most outputs forward to the
 * effective topology result, taken from BaseRewrite if set and otherwise from TopologyRewrite.
 * When neither is set, reading a forwarding property throws InvalidDataException. Only the
 * bibliographic count, the text rewrite, the prepared base hash and the warnings combine both
 * stages.
 */
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>Due stadi byte-safe: bibliografia ammessa, poi topologia paragrafica reale.</summary>
public sealed record EbiblosBibliographicParagraphTopologyRewriteResult(
    EbiblosParagraphTopologyRewriteResult? BaseRewrite,
    EbiblosComposedNestedRangeFormattingRewriteResult? BibliographyRewrite,
    EbiblosParagraphTopologyRewriteResult? TopologyRewrite,
    DocumentContent CanonicalDocument,
    string InputFingerprint,
    string OriginalSha256)
{
    /// <summary>
    /// These three are init-only and outside the positional constructor, so they stay null unless
    /// an object initializer sets them.
    /// </summary>
    public byte[]? SourceBytes { get; init; }
    public DocumentContent? FirstStageInput { get; init; }
    public DocumentContent? SecondStageInput { get; init; }

    /// <summary>
    /// BaseRewrite takes precedence even when TopologyRewrite is also set.
    /// </summary>
    private EbiblosParagraphTopologyRewriteResult EffectiveTopology =>
        BaseRewrite ?? TopologyRewrite ??
        throw new InvalidDataException("Stadio topologico assente.");

    /// <summary>
    /// Bytes, Recovery and ResultSha256 describe the final output after the topology stage.
    /// </summary>
    public byte[] Bytes => EffectiveTopology.Bytes;
    public EbiblosRecoveryResult Recovery => EffectiveTopology.Recovery;
    public string ResultSha256 => EffectiveTopology.ResultSha256;
    /// <summary>
    /// Hash of the bytes the topology stage started from: stage one's output when there is one,
    /// otherwise the original.
    /// </summary>
    public string PreparedBaseSha256 =>
        BibliographyRewrite?.ResultSha256 ?? OriginalSha256;
    /// <summary>
    /// May be null when neither the bibliography stage nor the topology result's base carries a
    /// text rewrite.
    /// </summary>
    public EbiblosBibliographicRewriteResult? TextRewrite =>
        BibliographyRewrite?.TextRewrite ?? EffectiveTopology.BaseRewrite?.TextRewrite;

    public int ChangedFragments => EffectiveTopology.ChangedFragments;
    /// <summary>
    /// Sums both stages; for example, 2 bibliographic changes in stage one and 0 in topology give
    /// 2. checked raises OverflowException instead of wrapping.
    /// </summary>
    public int ChangedBibliographicFields =>
        checked((BibliographyRewrite?.ChangedBibliographicFields ?? 0) +
            EffectiveTopology.ChangedBibliographicFields);
    /// <summary>
    /// These counters come only from the topology stage; bibliography-stage counters are not added.
    /// </summary>
    public int ChangedFormattingFragments => EffectiveTopology.ChangedFormattingFragments;
    public int AddedFontStyles => EffectiveTopology.AddedFontStyles;
    public int ChangedParagraphs => EffectiveTopology.ChangedParagraphs;
    public int AddedParagraphStyles => EffectiveTopology.AddedParagraphStyles;
    public int SplitSourceFragments => EffectiveTopology.SplitSourceFragments;
    public int AddedNativeTextRecords => EffectiveTopology.AddedNativeTextRecords;
    public int ChangedFormattingRanges => EffectiveTopology.ChangedFormattingRanges;
    public int AddedRangeFontStyles => EffectiveTopology.AddedRangeFontStyles;
    public int ExpandedSourceRecords => EffectiveTopology.ExpandedSourceRecords;
    public int AddedNormalizationRecords => EffectiveTopology.AddedNormalizationRecords;
    public int TotalAddedNativeTextRecords => EffectiveTopology.TotalAddedNativeTextRecords;
    public int SplitNestedSourceFragments => EffectiveTopology.SplitNestedSourceFragments;
    public int AddedNestedNativeTextRecords => EffectiveTopology.AddedNestedNativeTextRecords;
    public int ChangedNestedFormattingRanges => EffectiveTopology.ChangedNestedFormattingRanges;
    public int AddedNestedFontStyles => EffectiveTopology.AddedNestedFontStyles;
    public int SplitInheritedSourceFragments => EffectiveTopology.SplitInheritedSourceFragments;
    public int AddedInheritedNativeTextRecords => EffectiveTopology.AddedInheritedNativeTextRecords;
    public int ChangedInheritedFormattingRanges => EffectiveTopology.ChangedInheritedFormattingRanges;
    public int AddedParentFontStyles => EffectiveTopology.AddedParentFontStyles;
    public int AddedInheritedLocalFontStyles => EffectiveTopology.AddedInheritedLocalFontStyles;
    public int InsertedParagraphs => EffectiveTopology.InsertedParagraphs;
    public int RemovedParagraphs => EffectiveTopology.RemovedParagraphs;
    public int ChangedParagraphBreaks => EffectiveTopology.ChangedParagraphBreaks;
    public int AddedNativeTextRecordsTopology => EffectiveTopology.AddedNativeTextRecordsTopology;
    public int RewrittenParagraphHeaders => EffectiveTopology.RewrittenParagraphHeaders;
    public IReadOnlyList<EbiblosParagraphTopologySourceMap> SourceRecordMap =>
        EffectiveTopology.SourceRecordMap;
    public IReadOnlyList<EbiblosParagraphTopologyEmptyRecord> InsertedEmptyRecords =>
        EffectiveTopology.InsertedEmptyRecords;
    /// <summary>
    /// Bibliography warnings come first, then topology warnings, copied into a new read-only array.
    /// Without a bibliography stage, the topology list is returned as it is.
    /// </summary>
    public IReadOnlyList<string> Warnings =>
        BibliographyRewrite is null
            ? EffectiveTopology.Warnings
            : Array.AsReadOnly(BibliographyRewrite.Warnings
                .Concat(EffectiveTopology.Warnings)
                .ToArray());
}
