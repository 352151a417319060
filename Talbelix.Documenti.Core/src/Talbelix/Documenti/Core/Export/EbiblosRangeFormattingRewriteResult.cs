/*
 * Holds the outcome of a range-level Ebiblos formatting rewrite. It keeps the range-specific
 * counts, canonical document and input fingerprint itself, and forwards every other figure to the
 * paragraph-level result it wraps.
 */
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Result of a range-level native Ebiblos formatting rewrite.
/// </summary>
public sealed record EbiblosRangeFormattingRewriteResult(
    EbiblosParagraphFormattingRewriteResult BaseRewrite,
    DocumentContent CanonicalDocument,
    string InputFingerprint,
    int SplitSourceFragments,
    int AddedNativeTextRecords,
    int ChangedFormattingRanges,
    int AddedRangeFontStyles)
{
    /// <summary>
    /// Defaults to an empty array, so a result built without an init value can still be enumerated.
    /// </summary>
    public IReadOnlyList<EbiblosRangeSourceRecordMap> SourceRecordMap { get; init; } =
        Array.Empty<EbiblosRangeSourceRecordMap>();

    /// <summary>
    /// Each of these reads BaseRewrite anew and stores nothing.
    /// </summary>
    public EbiblosBibliographicRewriteResult TextRewrite => BaseRewrite.TextRewrite;
    public byte[] Bytes => BaseRewrite.Bytes;
    public string OriginalSha256 => BaseRewrite.OriginalSha256;
    public string ResultSha256 => BaseRewrite.ResultSha256;
    public int ChangedFragments => BaseRewrite.ChangedFragments;
    public int ChangedBibliographicFields => BaseRewrite.ChangedBibliographicFields;
    /// <summary>
    /// These are the base rewrite's counts, separate from ChangedFormattingRanges and
    /// AddedRangeFontStyles.
    /// </summary>
    public int ChangedFormattingFragments => BaseRewrite.ChangedFormattingFragments;
    public int AddedFontStyles => BaseRewrite.AddedFontStyles;
    public int ChangedParagraphs => BaseRewrite.ChangedParagraphs;
    public int AddedParagraphStyles => BaseRewrite.AddedParagraphStyles;
    public EbiblosRecoveryResult Recovery => BaseRewrite.Recovery;
    public IReadOnlyList<string> Warnings => BaseRewrite.Warnings;
}
