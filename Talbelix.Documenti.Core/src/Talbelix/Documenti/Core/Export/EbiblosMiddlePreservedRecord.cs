namespace Talbelix.Documenti.Core.Export;

/// <summary>Record preservato con posizione sorgente, posizione di uscita e impronta SHA-256.</summary>
public sealed record EbiblosMiddlePreservedRecord(
    int SourceRecordNumber,int SourceParagraphIndex,
    int SourceByteOffset,int SourceByteLength,int OutputRecordNumber,
    int OutputParagraphIndex,int OutputByteOffset,string RecordSha256);
