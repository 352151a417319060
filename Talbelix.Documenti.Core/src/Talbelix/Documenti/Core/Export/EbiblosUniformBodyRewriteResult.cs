/*
 * Wraps the outcome of rewriting a document's uniform body, which can come from three sources: a
 * nested paragraph splice rewrite (BaseRewrite), an internal packed change record, or a direct
 * full replacement that supplies only ActualBytes. The output bytes and recovery come first from
 * the explicitly set values and then from the base rewrite. Most counters pass through from the
 * base rewrite, some fall back to the packed change, and all default to zero. The warning text
 * follows a different precedence: the packed change wins over the base rewrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

public sealed record EbiblosUniformBodyRewriteResult(
    EbiblosBibliographicParagraphSpliceRewriteResult? BaseRewrite,
    DocumentContent CanonicalDocument,
    string InputFingerprint,
    string OriginalSha256,
    int ReplacedSourceParagraphs,
    int WrittenBodyParagraphs,
    int ReplacedSourceNativeTextRecords,
    int WrittenNativeTextRecords,
    int RemovedOriginalTextUnits,
    int WrittenTextUnits)
{
    /// <summary>
    /// When set, its counts fill ChangedFragments, ChangedBibliographicFields, InsertedParagraphs,
    /// RemovedParagraphs and OperationStartParagraph, but only if BaseRewrite is null. It also
    /// replaces the warnings entirely.
    /// </summary>
    internal CompoundFile.PackedChangeRecord? PackedChange { get; init; }

    public byte[]? SourceBytes { get; init; }
    /// <summary>
    /// When set, this wins over BaseRewrite.Bytes in Bytes, and so also drives ResultSha256.
    /// </summary>
    public byte[]? ActualBytes { get; init; }
    public EbiblosRecoveryResult? ActualRecovery { get; init; }
    /// <summary>
    /// Distinct from PreservedPrefixBytes, which is read from BaseRewrite and is zero without one.
    /// </summary>
    public int PreservedGlobalPrefixBytes { get; init; }
    public string PreservedGlobalPrefixSha256 { get; init; } = "";
    public IReadOnlyList<EbiblosTailRemovedRecord> ReplacedSourceRecords { get; init; } = [];
    public IReadOnlyList<EbiblosTailAppendedRecord> WrittenRecords { get; init; } = [];

    /// <summary>
    /// True only for the full-replacement case, where neither a base rewrite nor a packed change
    /// exists and bytes were supplied directly. A result carrying a packed change plus ActualBytes
    /// is not counted as a body replacement.
    /// </summary>
    public bool BodyWasReplaced => BaseRewrite is null && PackedChange is null && ActualBytes is not null;
    /// <summary>
    /// Resolves as ActualBytes, then BaseRewrite.Bytes, and throws InvalidDataException if neither
    /// exists. So a result with only a PackedChange and no ActualBytes cannot yield bytes.
    /// </summary>
    public byte[] Bytes => ActualBytes ?? BaseRewrite?.Bytes ??
        throw new InvalidDataException("Copia preparata assente.");
    /// <summary>
    /// Uses the same precedence as Bytes: ActualRecovery, then the base rewrite's recovery,
    /// otherwise an exception.
    /// </summary>
    public EbiblosRecoveryResult Recovery => ActualRecovery ?? BaseRewrite?.Recovery ??
        throw new InvalidDataException("Recupero preparato assente.");
    /// <summary>
    /// Hashes the resolved bytes anew on every access, as uppercase hex, so it inherits the
    /// exception from Bytes when no bytes exist.
    /// </summary>
    public string ResultSha256 => Convert.ToHexString(SHA256.HashData(Bytes));
    /// <summary>
    /// Without a base rewrite, the prepared base and splice source are taken to be the unmodified
    /// original, whose hash is OriginalSha256.
    /// </summary>
    public string PreparedBaseSha256 => BaseRewrite?.PreparedBaseSha256 ?? OriginalSha256;
    public string SpliceSourceSha256 => BaseRewrite?.SpliceSourceSha256 ?? OriginalSha256;
    public EbiblosBibliographicRewriteResult? TextRewrite => BaseRewrite?.TextRewrite;
    public int AppendedParagraphs => BaseRewrite?.AppendedParagraphs ?? 0;
    public int RemovedTailParagraphs => BaseRewrite?.RemovedTailParagraphs ?? 0;
    public int AppendedNativeTextRecords => BaseRewrite?.AppendedNativeTextRecords ?? 0;
    /// <summary>
    /// The base rewrite takes precedence over the packed change. For example, with BaseRewrite null
    /// and a packed change of 3 fragments, this returns 3; with both null it returns 0.
    /// </summary>
    public int ChangedFragments => BaseRewrite?.ChangedFragments ?? PackedChange?.ChangedFragments ?? 0;
    public int ChangedBibliographicFields => BaseRewrite?.ChangedBibliographicFields ?? PackedChange?.BibliographicFields ?? 0;
    public int ChangedFormattingFragments => BaseRewrite?.ChangedFormattingFragments ?? 0;
    public int AddedFontStyles => BaseRewrite?.AddedFontStyles ?? 0;
    public int ChangedParagraphs => BaseRewrite?.ChangedParagraphs ?? 0;
    public int AddedParagraphStyles => BaseRewrite?.AddedParagraphStyles ?? 0;
    public int SplitSourceFragments => BaseRewrite?.SplitSourceFragments ?? 0;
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
    /// <summary>
    /// These three are the only paragraph-level values a packed change supplies; every other
    /// counter here is zero when BaseRewrite is null.
    /// </summary>
    public int InsertedParagraphs => BaseRewrite?.InsertedParagraphs ?? PackedChange?.Inserted ?? 0;
    public int RemovedParagraphs => BaseRewrite?.RemovedParagraphs ?? PackedChange?.Removed ?? 0;
    public int ChangedParagraphBreaks => BaseRewrite?.ChangedParagraphBreaks ?? 0;
    public int AddedNativeTextRecordsTopology => BaseRewrite?.AddedNativeTextRecordsTopology ?? 0;
    public int RewrittenParagraphHeaders => BaseRewrite?.RewrittenParagraphHeaders ?? 0;
    public int MiddleInsertedParagraphs => BaseRewrite?.MiddleInsertedParagraphs ?? 0;
    public int MiddleRemovedParagraphs => BaseRewrite?.MiddleRemovedParagraphs ?? 0;
    public int InsertedNativeTextRecords => BaseRewrite?.InsertedNativeTextRecords ?? 0;
    public int RemovedNativeTextRecords => BaseRewrite?.RemovedNativeTextRecords ?? 0;
    public int AddedTextUnits => BaseRewrite?.AddedTextUnits ?? 0;
    public int RemovedTextUnits => BaseRewrite?.RemovedTextUnits ?? 0;
    public int OperationStartParagraph => BaseRewrite?.OperationStartParagraph ?? PackedChange?.Start ?? 0;
    public int PreservedPrefixBytes => BaseRewrite?.PreservedPrefixBytes ?? 0;
    public int PreservedSuffixSourceOffset => BaseRewrite?.PreservedSuffixSourceOffset ?? 0;
    public int PreservedSuffixOutputOffset => BaseRewrite?.PreservedSuffixOutputOffset ?? 0;
    public string PreservedPrefixSha256 => BaseRewrite?.PreservedPrefixSha256 ?? "";
    public string PreservedSuffixSha256 => BaseRewrite?.PreservedSuffixSha256 ?? "";
    /// <summary>
    /// The record lists fall back to empty collections, so callers can enumerate them without null
    /// checks.
    /// </summary>
    public IReadOnlyList<EbiblosMiddlePreservedRecord> PreservedRecords => BaseRewrite?.PreservedRecords ?? [];
    public IReadOnlyList<EbiblosTailAppendedRecord> InsertedRecords => BaseRewrite?.InsertedRecords ?? [];
    public IReadOnlyList<EbiblosTailAppendedRecord> AppendedRecords => BaseRewrite?.AppendedRecords ?? [];
    public IReadOnlyList<EbiblosTailRemovedRecord> RemovedRecords => BaseRewrite?.RemovedRecords ?? [];
    public IReadOnlyList<EbiblosParagraphTopologySourceMap> SourceRecordMap => BaseRewrite?.SourceRecordMap ?? [];
    public IReadOnlyList<EbiblosParagraphTopologyEmptyRecord> InsertedEmptyRecords =>
        BaseRewrite?.InsertedEmptyRecords ?? [];
    /// <summary>
    /// With a packed change, one message names the source and output item positions, and the
    /// bibliographic-field sentence is appended only when that count is above zero. Otherwise the
    /// base rewrite's warnings are used, or, with neither, a single message stating that the whole
    /// body was replaced.
    /// </summary>
    public IReadOnlyList<string> Warnings => PackedChange is { } packed
        ? [$"Punto di ripresa eBiblos verificato: elemento {packed.OriginalItem} nella sorgente, elemento {packed.OutputItem} nella copia." +
                (packed.BibliographicFields > 0 ? $" Campi bibliografici modificati: {packed.BibliographicFields}." : "")]
        : BaseRewrite?.Warnings ?? ["Il corpo uniforme viene sostituito integralmente: tutti i record originali sono tracciati come sostituiti e tutti quelli scritti come nuovi; prefisso globale e definizioni di stile restano identici."];
}
