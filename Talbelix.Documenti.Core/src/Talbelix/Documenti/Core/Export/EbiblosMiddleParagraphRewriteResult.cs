/*
 * Record holding the result of a rewrite that inserts or removes paragraphs in the middle of a
 * document, layered over the tail-rewrite result in BaseRewrite. Its own init properties describe
 * the spliced region: preserved prefix and suffix offsets and hashes, plus the preserved, inserted
 * and removed record lists. Most read-only properties forward to BaseRewrite and fall back to
 * zero, an empty list or a default warning when it is null. Bytes and Recovery first use the
 * specialised Actual values, then BaseRewrite's, and throw InvalidDataException when neither
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
namespace Talbelix.Documenti.Core.Export;

public sealed record EbiblosMiddleParagraphRewriteResult(
    EbiblosTailParagraphRewriteResult BaseRewrite,
    DocumentContent CanonicalDocument,
    string InputFingerprint,
    string OriginalSha256,
    int MiddleInsertedParagraphs,
    int MiddleRemovedParagraphs,
    int InsertedNativeTextRecords,
    int RemovedNativeTextRecords,
    int AddedTextUnits,
    int RemovedTextUnits)
{
    public byte[]? SourceBytes { get; init; }

    /// <summary>
    /// Copia byte-preparata dalla procedura specializzata.
    ///
    /// Quando presente sostituisce interamente il path generico
    /// middle-topology.
    /// </summary>
    public byte[]? ActualBytes { get; init; }

    /// <summary>
    /// Paired with ActualBytes: when set, Recovery returns it and ignores BaseRewrite.Recovery.
    /// </summary>
    public Import.EbiblosRecoveryResult? ActualRecovery { get; init; }

    /// <summary>
    /// Primo paragrafo toccato dall’operazione.
    /// </summary>
    public int OperationStartParagraph { get; init; }

    public int PreservedPrefixBytes { get; init; }

    public int PreservedSuffixSourceOffset { get; init; }

    public int PreservedSuffixOutputOffset { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null, so a result built without hashes reads as
    /// empty text.
    /// </summary>
    public string PreservedPrefixSha256 { get; init; } = "";

    public string PreservedSuffixSha256 { get; init; } = "";

    /// <summary>
    /// These lists default to empty arrays, so callers can enumerate them without a null check
    /// unless null is set explicitly.
    /// </summary>
    public IReadOnlyList<EbiblosMiddlePreservedRecord> PreservedRecords
    { get; init; } = Array.Empty<EbiblosMiddlePreservedRecord>();

    public IReadOnlyList<EbiblosTailAppendedRecord> InsertedRecords
    { get; init; } = Array.Empty<EbiblosTailAppendedRecord>();

    public IReadOnlyList<EbiblosTailRemovedRecord> RemovedRecords
    { get; init; } = Array.Empty<EbiblosTailRemovedRecord>();

    // Alias retrocompatibili con i report/self-test della prima operazione tail.
    public IReadOnlyList<EbiblosTailAppendedRecord> AppendedRecords =>
        BaseRewrite?.AppendedRecords
        ?? Array.Empty<EbiblosTailAppendedRecord>();

    /// <summary>
    /// These aliases use ?. although the positional BaseRewrite parameter is non-nullable, so a
    /// null passed in anyway yields 0 here instead of a NullReferenceException.
    /// </summary>
    public int AppendedParagraphs => BaseRewrite?.AppendedParagraphs ?? 0;

    public int RemovedTailParagraphs => BaseRewrite?.RemovedTailParagraphs ?? 0;

    public int AppendedNativeTextRecords =>
        BaseRewrite?.AppendedNativeTextRecords ?? 0;

    /// <summary>
    /// Resolution order: ActualBytes, then BaseRewrite.Bytes, then an exception. For example, if
    /// ActualBytes is set and BaseRewrite also has bytes, the BaseRewrite copy is never returned.
    /// </summary>
    public byte[] Bytes =>
        ActualBytes
        ?? BaseRewrite?.Bytes
        ?? throw new InvalidDataException("Copia preparata assente.");

    public Import.EbiblosRecoveryResult Recovery =>
        ActualRecovery
        ?? BaseRewrite?.Recovery
        ?? throw new InvalidDataException(
            "Recupero preparato assente.");

    /// <summary>
    /// Recomputed on every access from whatever Bytes resolves to, so it throws in the same case
    /// Bytes does and is uppercase hex from Convert.ToHexString.
    /// </summary>
    public string ResultSha256 =>
        Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Bytes));

    /// <summary>
    /// Without BaseRewrite no preparation step is known, so the original hash stands in as the
    /// base.
    /// </summary>
    public string PreparedBaseSha256 =>
        BaseRewrite?.PreparedBaseSha256 ?? OriginalSha256;

    // Alias retrocompatibili.
    public EbiblosBibliographicRewriteResult? TextRewrite =>
        BaseRewrite?.TextRewrite;

    /// <summary>
    /// Counters forwarded from BaseRewrite, each reading 0 when BaseRewrite is null.
    /// </summary>
    public int ChangedFragments => BaseRewrite?.ChangedFragments ?? 0;

    public int ChangedBibliographicFields =>
        BaseRewrite?.ChangedBibliographicFields ?? 0;

    public int ChangedFormattingFragments =>
        BaseRewrite?.ChangedFormattingFragments ?? 0;

    public int AddedFontStyles => BaseRewrite?.AddedFontStyles ?? 0;

    public int ChangedParagraphs => BaseRewrite?.ChangedParagraphs ?? 0;

    public int AddedParagraphStyles =>
        BaseRewrite?.AddedParagraphStyles ?? 0;

    public int SplitSourceFragments =>
        BaseRewrite?.SplitSourceFragments ?? 0;

    public int AddedNativeTextRecords =>
        BaseRewrite?.AddedNativeTextRecords ?? 0;

    public int ChangedFormattingRanges =>
        BaseRewrite?.ChangedFormattingRanges ?? 0;

    public int AddedRangeFontStyles =>
        BaseRewrite?.AddedRangeFontStyles ?? 0;

    public int ExpandedSourceRecords =>
        BaseRewrite?.ExpandedSourceRecords ?? 0;

    public int AddedNormalizationRecords =>
        BaseRewrite?.AddedNormalizationRecords ?? 0;

    public int TotalAddedNativeTextRecords =>
        BaseRewrite?.TotalAddedNativeTextRecords ?? 0;

    public int SplitNestedSourceFragments =>
        BaseRewrite?.SplitNestedSourceFragments ?? 0;

    public int AddedNestedNativeTextRecords =>
        BaseRewrite?.AddedNestedNativeTextRecords ?? 0;

    public int ChangedNestedFormattingRanges =>
        BaseRewrite?.ChangedNestedFormattingRanges ?? 0;

    public int AddedNestedFontStyles =>
        BaseRewrite?.AddedNestedFontStyles ?? 0;

    public int SplitInheritedSourceFragments =>
        BaseRewrite?.SplitInheritedSourceFragments ?? 0;

    public int AddedInheritedNativeTextRecords =>
        BaseRewrite?.AddedInheritedNativeTextRecords ?? 0;

    public int ChangedInheritedFormattingRanges =>
        BaseRewrite?.ChangedInheritedFormattingRanges ?? 0;

    public int AddedParentFontStyles =>
        BaseRewrite?.AddedParentFontStyles ?? 0;

    public int AddedInheritedLocalFontStyles =>
        BaseRewrite?.AddedInheritedLocalFontStyles ?? 0;

    /// <summary>
    /// Taken from BaseRewrite and therefore separate from the positional MiddleInsertedParagraphs
    /// and MiddleRemovedParagraphs, which this record stores on its own.
    /// </summary>
    public int InsertedParagraphs => BaseRewrite?.InsertedParagraphs ?? 0;

    public int RemovedParagraphs => BaseRewrite?.RemovedParagraphs ?? 0;

    public int ChangedParagraphBreaks =>
        BaseRewrite?.ChangedParagraphBreaks ?? 0;

    public int AddedNativeTextRecordsTopology =>
        BaseRewrite?.AddedNativeTextRecordsTopology ?? 0;

    public int RewrittenParagraphHeaders =>
        BaseRewrite?.RewrittenParagraphHeaders ?? 0;

    public IReadOnlyList<EbiblosParagraphTopologySourceMap> SourceRecordMap =>
        BaseRewrite?.SourceRecordMap
        ?? Array.Empty<EbiblosParagraphTopologySourceMap>();

    public IReadOnlyList<EbiblosParagraphTopologyEmptyRecord> InsertedEmptyRecords =>
        BaseRewrite?.InsertedEmptyRecords
        ?? Array.Empty<EbiblosParagraphTopologyEmptyRecord>();

    /// <summary>
    /// When BaseRewrite is null, a new one-element read-only list is built on each access, so
    /// repeated reads do not return the same instance.
    /// </summary>
    public IReadOnlyList<string> Warnings =>
        BaseRewrite?.Warnings
        ?? new ReadOnlyCollection<string>([
            "La copia inserisce o rimuove un solo blocco di paragrafi completi con posizione univoca e conserva esattamente tutti i record rimanenti."
        ]);
}
