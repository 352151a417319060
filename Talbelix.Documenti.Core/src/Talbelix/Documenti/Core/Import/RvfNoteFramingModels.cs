using System.Security.Cryptography;

namespace Talbelix.Documenti.Core.Import;

/// <summary>
/// Raw <c>RVFNote_Parameters</c> fields of one embedded Rich Note record.
/// </summary>
/// <param name="TextStyle">TextStyle index.</param>
/// <param name="MinimumWidth">Minimum width.</param>
/// <param name="Alignment">Raw alignment integer.</param>
/// <param name="ProtectTextStyle">Raw protect TextStyle flag.</param>
/// <param name="Reset">Raw Reset integer.</param>
/// <param name="StartFrom">Raw StartFrom integer.</param>
/// <param name="ItemName">Descriptive note name, or null when the field is absent.</param>
/// <param name="RawLines">Verbatim lines.</param>
/// <param name="AdditionalLines">Verbatim extended lines.</param>
public sealed record RvfNoteParameters(
    int TextStyle,
    int MinimumWidth,
    int Alignment,
    bool ProtectTextStyle,
    int Reset,
    int StartFrom,
    string? ItemName,
    IReadOnlyList<string> RawLines,
    IReadOnlyList<string> AdditionalLines);

/// <summary>Result of recursively framing one embedded Rich Note child RVF.</summary>
/// <param name="Document">The parsed child document, or null when framing failed.</param>
/// <param name="Warnings">Child framing/parsing warnings.</param>
/// <param name="HasUnsupportedContent">True when the child had unconsumed or unsupported content.</param>
/// <param name="HasUnresolvedContexts">True when the child contains unmodeled contexts.</param>
public sealed record RvfNoteChildResult(
    DocumentContent? Document,
    IReadOnlyList<string> Warnings,
    bool HasUnsupportedContent = false,
    bool HasUnresolvedContexts = false);

/// <summary>
/// Record type 0x08 (Rich Notes): one framed embedded note inside an RVF.
/// </summary>
public sealed class RvfNoteFrame
{
    /// <summary>
    /// Exposed only through EmbeddedRvf, which hands out a fresh copy on every read, so callers
    /// cannot change the bytes that the hash was taken over.
    /// </summary>
    private readonly byte[] _embedded;

    /// <summary>Record type.</summary>
    public int RecordType { get; }

    /// <summary>Number of text entries the editor advertised.</summary>
    public int StringsCount { get; }

    /// <summary>Raw paragraph token.</summary>
    public int Paragraph { get; }

    /// <summary>Datum flag integer.</summary>
    public int Flags { get; }

    /// <summary>Datum reference/query integer.</summary>
    public int Query { get; }

    /// <summary>Embedded RVF version.</summary>
    public string RvfVersion { get; }

    /// <summary>Embedded RVF root Tag.</summary>
    public string Tag { get; }

    /// <summary>Rest-of-header raw text.</summary>
    public string RestOfHeader { get; }

    /// <summary>Parsed <c>RVFNote_Parameters</c> fields.</summary>
    public RvfNoteParameters Parameters { get; }

    /// <summary>Carrier record start byte offset.</summary>
    public int SourceByteOffset { get; }

    /// <summary>Total carrier bytes consumed.</summary>
    public int ConsumedBytes { get; }

    /// <summary>Embedded child RVF start byte offset.</summary>
    public int EmbeddedSourceByteOffset { get; }

    /// <summary>Embedded child RVF exact byte length.</summary>
    public int EmbeddedSourceByteLength { get; }

    /// <summary>Uppercase hex SHA-256 of this carrier's exact bytes.</summary>
    public string SourceSha256 { get; }

    /// <summary>Uppercase hex SHA-256 of the embedded child RVF bytes.</summary>
    public string EmbeddedSha256 { get; }

    /// <summary>Original nested RVF carrier as base64.</summary>
    public string OriginalCarrierBase64 { get; }

    /// <summary>Exact embedded child RVF bytes (defensive copy).</summary>
    public ReadOnlyMemory<byte> EmbeddedRvf => _embedded.ToArray();

    /// <summary>
    /// Internal so frames come only from the framing code, which supplies consistent offsets,
    /// lengths and bytes; the constructor does not check that embedded has EmbeddedSourceByteLength
    /// bytes or that it lies inside carrier.
    /// </summary>
    internal RvfNoteFrame(
        int recordType, int stringsCount, int paragraph, int flags, int query,
        string rvfVersion, string tag, string restOfHeader, RvfNoteParameters parameters,
        int sourceByteOffset, int consumedBytes,
        int embeddedSourceByteOffset, int embeddedSourceByteLength, byte[] embedded,
        ReadOnlySpan<byte> carrier)
    {
        // Every header and position value is stored as given, with no range or sign check, so a
        // negative or out-of-range offset passes through unchanged.
        RecordType = recordType;
        StringsCount = stringsCount;
        Paragraph = paragraph;
        Flags = flags;
        Query = query;
        RvfVersion = rvfVersion;
        Tag = tag;
        RestOfHeader = restOfHeader;
        Parameters = parameters;
        SourceByteOffset = sourceByteOffset;
        ConsumedBytes = consumedBytes;
        EmbeddedSourceByteOffset = embeddedSourceByteOffset;
        EmbeddedSourceByteLength = embeddedSourceByteLength;
        // The array is stored by reference, not copied; the caller must not reuse or modify it
        // after construction, or EmbeddedRvf would no longer match EmbeddedSha256.
        _embedded = embedded;

        // Both fingerprints and the base64 copy are computed once, here, so they always describe
        // the bytes as passed at construction; a later change to the caller's array would not be
        // reflected in these strings.
        EmbeddedSha256 = Convert.ToHexString(SHA256.HashData(embedded));
        // The carrier span is only read inside the constructor and never kept, so it may point
        // into a pooled or reused buffer; its hash and base64 are the only lasting record of those
        // bytes.
        SourceSha256 = Convert.ToHexString(SHA256.HashData(carrier));
        OriginalCarrierBase64 = Convert.ToBase64String(carrier);
    }
}

/// <summary>
/// Outcome of promoting a framed Rich Note RVF into a modeled <see cref="DocumentNote"/>.
/// </summary>
/// <param name="Frame">The framed carrier.</param>
/// <param name="Note">The promoted, modeled note, or null when it stayed inert.</param>
/// <param name="InertReason">Why the note stayed inert, or null when it was promoted.</param>
/// <param name="Warnings">Non-fatal promotion warnings.</param>
/// <param name="HasUnresolvedContexts">True when the child contains unmodeled contexts.</param>
public sealed record RvfNoteRecoveryResult(
    RvfNoteFrame Frame,
    DocumentNote? Note,
    string? InertReason,
    IReadOnlyList<string> Warnings,
    bool HasUnresolvedContexts = false)
{
    /// <summary>True when the child RVF was recovered into a modeled note.</summary>
    public bool Recovered => Note is not null;
}
