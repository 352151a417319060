namespace Talbelix.Documenti.Core.Import;

/// <summary>
/// Provenance stored in an independent subdocument copy (schema 1): the parent file, the exact
/// resource record and the embedded RVF it was recovered from.
/// </summary>
public sealed record EbiblosSubdocumentOrigin(
    int Schema,
    string ParentSourceSha256,
    int ParentSourceBytes,
    int RecordNumber,
    int SourceByteOffset,
    int SourceByteLength,
    string SourceRecordSha256,
    string OriginalName,
    int EmbeddedSourceByteOffset,
    int EmbeddedSourceByteLength,
    string EmbeddedRvfSha256,
    bool AppliedToPageLayout);
