namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Describes one exact appended paragraph as the Ebiblos OutputRecord slot
/// it will occupy.
/// </summary>
/// <param name="OutputRecordNumber">1-based record number the appended slot occupies.</param>
/// <param name="ParagraphIndex">Body paragraph index the borrowed text comes from.</param>
/// <param name="CharacterLength">Visible character count copied from the source paragraph.</param>
/// <param name="BorrowedFontSourceRecordNumber">Font style record borrowed from the source paragraph.</param>
/// <param name="BorrowedParagraphSourceRecordNumber">Paragraph style record borrowed from the source paragraph.</param>
/// <param name="FontStyleId">Font style identifier as encoded in the stream.</param>
/// <param name="ParagraphStyleId">Paragraph style identifier as encoded in the stream.</param>
/// <param name="Query">DOC-internal query value copied from the source Query record.</param>
public sealed record EbiblosTailAppendedRecord(
    int OutputRecordNumber,
    int ParagraphIndex,
    int CharacterLength,
    int BorrowedFontSourceRecordNumber,
    int BorrowedParagraphSourceRecordNumber,
    int FontStyleId,
    int ParagraphStyleId,
    int Query);

/// <summary>
/// Describes one exact tail segment removed by the Ebiblos-equivalent edit.
/// </summary>
/// <param name="SourceRecordNumber">1-based original record number the removed segment occupied.</param>
/// <param name="SourceByteOffset">Absolute byte offset into the extracted pretty stream.</param>
/// <param name="SourceByteLength">Byte length of the removed segment.</param>
/// <param name="SourceParagraphIndex">Original body paragraph index.</param>
/// <param name="SourceCharacterOffset">Character offset within that paragraph where the segment starts.</param>
/// <param name="CharacterLength">Visible character count removed.</param>
/// <param name="SourceRecordSha256">Hash of the removed record.</param>
public sealed record EbiblosTailRemovedRecord(
    int SourceRecordNumber,
    int SourceByteOffset,
    int SourceByteLength,
    int SourceParagraphIndex,
    int SourceCharacterOffset,
    int CharacterLength,
    string SourceRecordSha256);
