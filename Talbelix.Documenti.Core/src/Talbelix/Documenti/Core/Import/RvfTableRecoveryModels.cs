/*
 * Immutable result types for table recovery. RvfTableFrame holds one table record header with its
 * contiguous component bytes, RvfTableCellFrame holds one cell with its optional embedded RVF, and
 * RvfTableDecoded holds the row and column matrix built from a frame. Byte arrays stay private and
 * are exposed as fresh copies, with SHA-256 digests computed once at construction.
 */
using System.Security.Cryptography;

namespace Talbelix.Documenti.Core.Import;

/// <summary>One verified table record header and the complete contiguous component recovered after it.</summary>
public sealed class RvfTableFrame
{
    private readonly byte[] _component;
    /// <summary>
    /// A table frame always reports record type -60.
    /// </summary>
    public int RecordType => -60;
    public int StringsCount { get; }
    public int Paragraph { get; }
    public int Flags { get; }
    public int Query { get; }
    public int SourceByteOffset { get; }
    public int ConsumedBytes { get; }
    public int ComponentSourceByteOffset { get; }
    public int ComponentSourceByteLength { get; }
    /// <summary>
    /// ToArray runs on every access, so callers get a new copy and cannot change the stored
    /// component.
    /// </summary>
    public ReadOnlyMemory<byte> ComponentBytes => _component.ToArray();
    public string RvfVersion { get; }
    public string Tag { get; }
    public string RestOfHeader { get; }
    public string ComponentSha256 { get; }
    public IReadOnlyList<string> Preamble { get; }

    internal RvfTableFrame(int stringsCount, int paragraph, int flags, int query, int sourceByteOffset,
        int consumedBytes, int componentSourceByteOffset, int componentSourceByteLength,
        string rvfVersion, string tag, string restOfHeader, IReadOnlyList<string> preamble, byte[] component)
    {
        StringsCount = stringsCount; Paragraph = paragraph; Flags = flags; Query = query;
        SourceByteOffset = sourceByteOffset; ConsumedBytes = consumedBytes;
        ComponentSourceByteOffset = componentSourceByteOffset;
        ComponentSourceByteLength = componentSourceByteLength; RvfVersion = rvfVersion; Tag = tag;
        // Preamble is copied into a new read-only array, so later changes to the caller's list do
        // not show here.
        RestOfHeader = restOfHeader; Preamble = Array.AsReadOnly(preamble.ToArray());
        // The digest is Convert.ToHexString output: uppercase hex with no separators.
        _component = component; ComponentSha256 = Convert.ToHexString(SHA256.HashData(component));
    }

    /// <summary>
    /// Maps an offset in the decoded component back to the source, where hex storage takes two
    /// characters per byte. With ComponentSourceByteOffset 100 and offset 3, query 0 gives 106 and
    /// query 2 gives 103. The end offset itself is allowed.
    /// </summary>
    public int ToSourceOffset(int decodedComponentOffset)
    {
        if (decodedComponentOffset < 0 || decodedComponentOffset > _component.Length)
            throw new ArgumentOutOfRangeException(nameof(decodedComponentOffset));
        // Query 0 stores hexadecimal text; query 2 stores the raw byte stream.
        return checked(ComponentSourceByteOffset + decodedComponentOffset * (Query == 0 ? 2 : 1));
    }
}

/// <summary>One decoded embedded cell.</summary>
public sealed class RvfTableCellFrame
{
    /// <summary>
    /// Null when the cell has no embedded data; EmbeddedRvf is then empty and EmbeddedSha256 is
    /// null.
    /// </summary>
    private readonly byte[]? _rvf;
    public int Row { get; }
    public int Column { get; }
    public int ColumnSpan { get; }
    public int RowSpan { get; }
    public DelphiComponentNode Component { get; }
    public bool HasEmbeddedData => _rvf != null;
    public ReadOnlyMemory<byte> EmbeddedRvf => _rvf?.ToArray() ?? ReadOnlyMemory<byte>.Empty;
    public int? EmbeddedSourceByteOffset { get; }
    public int EmbeddedSourceByteLength { get; }
    public string? EmbeddedSha256 { get; }

    internal RvfTableCellFrame(int row, int column, int columnSpan, int rowSpan,
        DelphiComponentNode component, byte[]? rvf, int? sourceOffset, int sourceLength)
    {
        Row = row; Column = column; ColumnSpan = columnSpan; RowSpan = rowSpan; Component = component;
        _rvf = rvf; EmbeddedSourceByteOffset = sourceOffset; EmbeddedSourceByteLength = sourceLength;
        EmbeddedSha256 = rvf == null ? null : Convert.ToHexString(SHA256.HashData(rvf));
    }
}

/// <summary>Matrix recovered from a table frame.</summary>
public sealed class RvfTableDecoded
{
    public RvfTableFrame Frame { get; }
    public DelphiComponentDocument Component { get; }
    public int RowCount { get; }
    public int ColumnCount { get; }
    public IReadOnlyList<RvfTableCellFrame> Cells { get; }

    internal RvfTableDecoded(RvfTableFrame frame, DelphiComponentDocument component,
        int rowCount, int columnCount, IReadOnlyList<RvfTableCellFrame> cells)
    {
        Frame = frame; Component = component; RowCount = rowCount; ColumnCount = columnCount;
        // Cells are copied so that the matrix does not follow later changes to the passed list.
        Cells = Array.AsReadOnly(cells.ToArray());
    }
}
