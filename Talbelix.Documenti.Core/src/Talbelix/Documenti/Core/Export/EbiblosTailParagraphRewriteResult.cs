/*
 * A sealed record carries the result of rewriting the tail paragraphs of an Ebiblos copy: counts
 * of appended and removed paragraphs, native text records and text units, plus fingerprints, bytes
 * and the listed records. Most members forward to BaseRewrite and fall back to zero, null or empty
 * lists when it is null. Bytes and Recovery prefer the record's own Actual values, and
 * ResultSha256 hashes whatever Bytes resolves to.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Talbelix.Documenti.Core.Export;

public sealed record EbiblosTailParagraphRewriteResult(EbiblosBibliographicParagraphTopologyRewriteResult BaseRewrite, DocumentContent CanonicalDocument, string InputFingerprint, string OriginalSha256, int AppendedParagraphs, int RemovedTailParagraphs, int AppendedNativeTextRecords, int RemovedNativeTextRecords, int AddedTextUnits, int RemovedTextUnits)
{
    public byte[] SourceBytes { get; init; }
    public byte[] ActualBytes { get; init; }
    public Talbelix.Documenti.Core.Import.EbiblosRecoveryResult ActualRecovery { get; init; }
    public int PreservedPrefixBytes { get; init; }
    public string PreservedPrefixSha256 { get; init; } = "";
    /// <summary>
    /// Both record lists start as empty arrays, so a result built without them can be enumerated
    /// without a null check.
    /// </summary>
    public IReadOnlyList<EbiblosTailAppendedRecord> AppendedRecords { get; init; } = Array.Empty<EbiblosTailAppendedRecord>();
    public IReadOnlyList<EbiblosTailRemovedRecord> RemovedRecords { get; init; } = Array.Empty<EbiblosTailRemovedRecord>();

    /// <summary>
    /// ActualBytes wins over the base rewrite's bytes. If both are null, this throws
    /// InvalidDataException, and so does ResultSha256, which reads this property.
    /// </summary>
    public byte[] Bytes => ActualBytes ?? BaseRewrite?.Bytes ?? throw new System.IO.InvalidDataException("Copia preparata assente.");

    /// <summary>
    /// Uses the same order as Bytes: ActualRecovery, then the base rewrite's recovery, otherwise it
    /// throws.
    /// </summary>
    public Talbelix.Documenti.Core.Import.EbiblosRecoveryResult Recovery => ActualRecovery ?? BaseRewrite?.Recovery ?? throw new System.IO.InvalidDataException("Recupero preparato assente.");

    /// <summary>
    /// The hash is recomputed on every read over the resolved Bytes. Convert.ToHexString yields 64
    /// uppercase hex characters for the 32-byte digest.
    /// </summary>
    public string ResultSha256 => Convert.ToHexString(SHA256.HashData(Bytes));

    /// <summary>
    /// Without a base rewrite, the prepared base is taken to be the original, so its hash is
    /// OriginalSha256.
    /// </summary>
    public string PreparedBaseSha256 => BaseRewrite?.PreparedBaseSha256 ?? OriginalSha256;

    public EbiblosBibliographicRewriteResult TextRewrite => BaseRewrite?.TextRewrite;
    /// <summary>
    /// Each forwarded counter reads 0 when there is no base rewrite, so totals stay summable.
    /// </summary>
    public int ChangedFragments => BaseRewrite?.ChangedFragments ?? 0;
    public int ChangedBibliographicFields => BaseRewrite?.ChangedBibliographicFields ?? 0;
    public int ChangedFormattingFragments => BaseRewrite?.ChangedFormattingFragments ?? 0;
    public int AddedFontStyles => BaseRewrite?.AddedFontStyles ?? 0;
    public int ChangedParagraphs => BaseRewrite?.ChangedParagraphs ?? 0;
    public int AddedParagraphStyles => BaseRewrite?.AddedParagraphStyles ?? 0;
    public int SplitSourceFragments => BaseRewrite?.SplitSourceFragments ?? 0;
    /// <summary>
    /// This comes from the base rewrite and is separate from the AppendedNativeTextRecords
    /// constructor value that this tail step counts.
    /// </summary>
    public int AddedNativeTextRecords => BaseRewrite?.AddedNativeTextRecords ?? 0;
    public int ChangedFormattingRanges => BaseRewrite?.ChangedFormattingRanges ?? 0;
    public int AddedRangeFontStyles => BaseRewrite?.AddedRangeFontStyles ?? 0;
    public int ExpandedSourceRecords => BaseRewrite?.ExpandedSourceRecords ?? 0;
    public int AddedNormalizationRecords => BaseRewrite?.AddedNormalizationRecords ?? 0;
    public int TotalAddedNativeTextRecords => BaseRewrite?.TotalAddedNativeTextRecords ?? 0;
    public int SplitNestedSourceFragments => BaseRewrite?.SplitNestedSourceFragments ?? 0;
    public int AddedNestedNativeTextRecords => BaseRewrite?.AddedNestedNativeTextRecords ?? 0;
    public int ChangedNestedFormattingRanges => BaseRewrite?.ChangedNestedFormattingRanges ?? 0;
    public int AddedNestedFontStyles => BaseRewrite?.AddedNestedFontStyles ?? 0;
    public int SplitInheritedSourceFragments => BaseRewrite?.SplitInheritedSourceFragments ?? 0;
    public int AddedInheritedNativeTextRecords => BaseRewrite?.AddedInheritedNativeTextRecords ?? 0;
    public int ChangedInheritedFormattingRanges => BaseRewrite?.ChangedInheritedFormattingRanges ?? 0;
    public int AddedParentFontStyles => BaseRewrite?.AddedParentFontStyles ?? 0;
    public int AddedInheritedLocalFontStyles => BaseRewrite?.AddedInheritedLocalFontStyles ?? 0;
    public int InsertedParagraphs => BaseRewrite?.InsertedParagraphs ?? 0;
    public int RemovedParagraphs => BaseRewrite?.RemovedParagraphs ?? 0;
    public int ChangedParagraphBreaks => BaseRewrite?.ChangedParagraphBreaks ?? 0;
    public int AddedNativeTextRecordsTopology => BaseRewrite?.AddedNativeTextRecordsTopology ?? 0;
    public int RewrittenParagraphHeaders => BaseRewrite?.RewrittenParagraphHeaders ?? 0;
    public IReadOnlyList<EbiblosParagraphTopologySourceMap> SourceRecordMap => BaseRewrite?.SourceRecordMap ?? Array.Empty<EbiblosParagraphTopologySourceMap>();
    public IReadOnlyList<EbiblosParagraphTopologyEmptyRecord> InsertedEmptyRecords => BaseRewrite?.InsertedEmptyRecords ?? Array.Empty<EbiblosParagraphTopologyEmptyRecord>();
    /// <summary>
    /// Without a base rewrite, one fixed warning is returned. It says the copy appends non-empty
    /// paragraphs at the end or removes only final paragraphs, keeping the verified native prefix
    /// exactly.
    /// </summary>
    public IReadOnlyList<string> Warnings => BaseRewrite?.Warnings ?? Array.AsReadOnly(new[] { "La copia aggiunge paragrafi non vuoti in fondo oppure rimuove soltanto paragrafi finali, conservando esattamente il prefisso nativo verificato." });
}
