using CompoundFile;

namespace Talbelix.Documenti.Core.Import;

/// <summary>
/// A subdocument resource record met during recovery: its kind, exact source span and hash, the
/// verified frame and the parent's style snapshot, or the reason it stays inert.
/// </summary>
internal sealed record SubdocumentCandidate(
    int Kind,
    int SourceByteOffset,
    int SourceByteLength,
    string SourceSha256,
    RvfSubdocumentFrame? Frame,
    FormattingLinkSnapshot? Environment,
    string? Reason);
