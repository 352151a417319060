namespace Talbelix.Documenti.Core.Import;

/// <summary>
/// One subdocument occurrence of the catalog: its verified source record, the copy state, the
/// reason for that state and, for complete or partial copies, the stored Talbelix copy.
/// </summary>
public sealed class EbiblosRecoveredSubdocument
{
    private readonly byte[]? _copy;

    internal EbiblosRecoveredSubdocument(SubdocumentCandidate candidate, EbiblosSubdocumentState state, string reason, byte[]? copy)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        Frame = candidate.Frame; State = state; Reason = reason; _copy = copy;
        SourceByteOffset = candidate.SourceByteOffset; SourceByteLength = candidate.SourceByteLength; SourceSha256 = candidate.SourceSha256;
        RecordNumber = candidate.Frame?.RecordNumber ?? 0; Name = candidate.Frame?.Name ?? "";
        // The source offset is unique in one file, so it identifies the occurrence across catalog reads.
        Id = "record-" + SourceByteOffset.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public string Id { get; }
    public string Name { get; }
    public EbiblosSubdocumentState State { get; }
    public string Reason { get; }
    public int RecordNumber { get; }
    public int SourceByteOffset { get; }
    public int SourceByteLength { get; }
    public string SourceSha256 { get; }
    public RvfSubdocumentFrame? Frame { get; }
    public bool HasCopy => _copy is not null;

    /// <summary>Reopens a fresh copy of the stored document; inert occurrences have none.</summary>
    public DocumentContent CreateCopy()
    {
        if (_copy is null) throw new InvalidDataException("Il sottodocumento è inerte: nessuna copia disponibile. " + Reason);
        using var input = new MemoryStream(_copy, writable: false);
        return RichDocumentFormats.ImportTadoc(input).Document;
    }
}
