using System.Collections.Generic;
using System.Linq;

namespace Talbelix.Documenti.Core.Import;

/// <summary>
/// Links a byte range in the source to a character span inside one paragraph, tagged with a role
/// string.
/// </summary>
public sealed record EbiblosRecoverySegment(
    int SourceByteOffset,
    int SourceByteLength,
    int ParagraphIndex,
    int CharacterOffset,
    int CharacterLength,
    string Role);

/// <summary>
/// RecordType and Subtype are nullable, so an entry can be recorded without either value.
/// </summary>
public sealed record EbiblosRecoveryEntry(
    int RecordNumber,
    int SourceByteOffset,
    int SourceByteLength,
    int? RecordType,
    int? Subtype,
    EbiblosRecoveryDisposition Disposition,
    string Description,
    IReadOnlyList<EbiblosRecoverySegment> Segments,
    string SourceSha256,
    string? RawBase64 = null)
{
    /// <summary>
    /// A null RecordType never matches, so only entries with a RecordType of exactly -0x400 count
    /// as contexts.
    /// </summary>
    public bool IsContext => RecordType == -0x400;
}

public sealed record EbiblosXmlLedgerEntry(
    string Path,
    string Name,
    int Line,
    int Column,
    EbiblosRecoveryDisposition Disposition,
    string Description);

public sealed record EbiblosRecoveryLedger(
    int Schema,
    string SourceSha256,
    int SourceBytes,
    int ConsumedBytes,
    string RecoveredDocumentSha256,
    IReadOnlyList<EbiblosRecoveryEntry> Entries,
    IReadOnlyList<EbiblosXmlLedgerEntry> XmlEntries)
{
    /// <summary>
    /// False whenever fewer or more bytes were consumed than the source holds.
    /// </summary>
    public bool Complete => ConsumedBytes == SourceBytes;
    /// <summary>
    /// False for an empty Entries list, and true as soon as one entry is a context.
    /// </summary>
    public bool HasUnresolvedContexts => Entries.Any(static b => b.IsContext);
}
