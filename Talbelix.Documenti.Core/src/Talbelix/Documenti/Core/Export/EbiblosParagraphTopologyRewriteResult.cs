namespace Talbelix.Documenti.Core.Export;

using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Description of a source-to-output mapping in the topology profile.
/// </summary>
/// <param name="SourceRecordNumber">Source record number.</param>
/// <param name="SourceParagraphIndex">Source paragraph index.</param>
/// <param name="SourceCharacterOffset">Source character offset.</param>
/// <param name="CharacterLength">Character length.</param>
/// <param name="Outputs">Output ranges.</param>
public sealed record EbiblosParagraphTopologySourceMap(
    int SourceRecordNumber,
    int SourceParagraphIndex,
    int SourceCharacterOffset,
    int CharacterLength,
    IReadOnlyList<EbiblosParagraphTopologyOutputRange> Outputs);

/// <summary>
/// Description of an inserted empty record, independent of<br/>
/// source records and borrowed only from the header formatting.
/// </summary>
/// <param name="OutputRecordNumber">Output record number.</param>
/// <param name="ParagraphIndex">Paragraph index.</param>
/// <param name="BorrowedSourceRecordNumber">Borrowed source record number.</param>
/// <param name="BorrowedSourceParagraphIndex">Borrowed source paragraph index.</param>
public sealed record EbiblosParagraphTopologyEmptyRecord(
    int OutputRecordNumber,
    int ParagraphIndex,
    int BorrowedSourceRecordNumber,
    int BorrowedSourceParagraphIndex);

/// <summary>
/// Description of the rewrite of the confirmed profile that changes<br/>
/// only the boundaries of in-body paragraphs (split/join).
/// </summary>
public sealed record EbiblosParagraphTopologyRewriteResult(
    EbiblosComposedNestedRangeFormattingRewriteResult BaseRewrite,
    DocumentContent CanonicalDocument,
    string InputFingerprint,
    string OriginalSha256,
    int InsertedParagraphs,
    int RemovedParagraphs)
{
    /// <summary>Source bytes of the rewrite.</summary>
    public byte[]? SourceBytes { get; init; }

    /// <summary>Rewrite actual bytes.</summary>
    public byte[]? ActualBytes { get; init; }

    /// <summary>Actual rewrite recovery.</summary>
    public EbiblosRecoveryResult? ActualRecovery { get; init; }

    /// <summary>Source-to-output record map of the rewrite.</summary>
    public IReadOnlyList<EbiblosParagraphTopologySourceMap> SourceRecordMap { get; init; } = [];

    /// <summary>Empty records inserted in the rewrite.</summary>
    public IReadOnlyList<EbiblosParagraphTopologyEmptyRecord> InsertedEmptyRecords { get; init; } = [];

    /// <summary>Number of added native text records for paragraph topology.</summary>
    public int AddedNativeTextRecordsTopology { get; init; }

    /// <summary>Number of rewritten paragraph headers.</summary>
    public int RewrittenParagraphHeaders { get; init; }

    /// <summary>Number of changed paragraph boundaries (split added + joins).</summary>
    public int ChangedParagraphBreaks => checked(InsertedParagraphs + RemovedParagraphs);

    /// <summary>Rewrite actual bytes.</summary>
    public byte[] Bytes => ActualBytes
        ?? BaseRewrite?.Bytes
        ?? throw new InvalidDataException("Copia preparata assente.");

    /// <summary>Rewrite actual recovery.</summary>
    public EbiblosRecoveryResult Recovery => ActualRecovery
        ?? BaseRewrite?.Recovery
        ?? throw new InvalidDataException("Recupero preparato assente.");

    /// <summary>Uppercase hex SHA-256 of the prepared copy.</summary>
    public string ResultSha256 => Convert.ToHexString(SHA256.HashData(Bytes));

    /// <summary>Number of changed source fragments in the prepared rewrite.</summary>
    public int ChangedFragments => BaseRewrite?.ChangedFragments ?? 0;

    /// <summary>Number of changed bibliographic fields in the prepared rewrite.</summary>
    public int ChangedBibliographicFields => BaseRewrite?.ChangedBibliographicFields ?? 0;
    /// <summary>Number of changed formatting fragments.</summary>
    public int ChangedFormattingFragments => BaseRewrite?.ChangedFormattingFragments ?? 0;

    /// <summary>Number of added font styles.</summary>
    public int AddedFontStyles => BaseRewrite?.AddedFontStyles ?? 0;

    /// <summary>Number of changed paragraphs.</summary>
    public int ChangedParagraphs => BaseRewrite?.ChangedParagraphs ?? 0;

    /// <summary>Number of added paragraph styles.</summary>
    public int AddedParagraphStyles => BaseRewrite?.AddedParagraphStyles ?? 0;

    /// <summary>Number of split source fragments.</summary>
    public int SplitSourceFragments => BaseRewrite?.SplitSourceFragments ?? 0;

    /// <summary>Number of added native text records.</summary>
    public int AddedNativeTextRecords => BaseRewrite?.AddedNativeTextRecords ?? 0;

    /// <summary>Number of changed formatting ranges.</summary>
    public int ChangedFormattingRanges => BaseRewrite?.ChangedFormattingRanges ?? 0;

    /// <summary>Number of added range font styles.</summary>
    public int AddedRangeFontStyles => BaseRewrite?.AddedRangeFontStyles ?? 0;

    /// <summary>Number of expanded source records.</summary>
    public int ExpandedSourceRecords => BaseRewrite?.ExpandedSourceRecords ?? 0;

    /// <summary>Number of added normalization records.</summary>
    public int AddedNormalizationRecords => BaseRewrite?.AddedNormalizationRecords ?? 0;

    /// <summary>Number of total added native text records.</summary>
    public int TotalAddedNativeTextRecords => BaseRewrite?.TotalAddedNativeTextRecords ?? 0;
    /// <summary>Number of split nested source fragments.</summary>
    public int SplitNestedSourceFragments => BaseRewrite?.SplitNestedSourceFragments ?? 0;

    /// <summary>Number of added nested native text records.</summary>
    public int AddedNestedNativeTextRecords => BaseRewrite?.AddedNestedNativeTextRecords ?? 0;

    /// <summary>Number of changed nested formatting ranges.</summary>
    public int ChangedNestedFormattingRanges => BaseRewrite?.ChangedNestedFormattingRanges ?? 0;

    /// <summary>Number of added nested font styles.</summary>
    public int AddedNestedFontStyles => BaseRewrite?.AddedNestedFontStyles ?? 0;

    /// <summary>Number of split inherited source fragments.</summary>
    public int SplitInheritedSourceFragments => BaseRewrite?.SplitInheritedSourceFragments ?? 0;

    /// <summary>Number of added inherited native text records.</summary>
    public int AddedInheritedNativeTextRecords => BaseRewrite?.AddedInheritedNativeTextRecords ?? 0;

    /// <summary>Number of changed inherited formatting ranges.</summary>
    public int ChangedInheritedFormattingRanges => BaseRewrite?.ChangedInheritedFormattingRanges ?? 0;

    /// <summary>Number of added parent font styles.</summary>
    public int AddedParentFontStyles => BaseRewrite?.AddedParentFontStyles ?? 0;

    /// <summary>Number of added inherited local font styles.</summary>
    public int AddedInheritedLocalFontStyles => BaseRewrite?.AddedInheritedLocalFontStyles ?? 0;

    /// <summary>Non-blocking warnings of the prepared rewrite.</summary>
    public IReadOnlyList<string> Warnings => BaseRewrite?.Warnings
        ?? ["La copia conserva testo e stili: cambia soltanto i confini dei paragrafi del corpo nel profilo verificato."];
}
