using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Exact braille span emitted by the table compiler for a Documenti table cell.
/// </summary>
public sealed record BrailleTableCellSpan(
    string TableId,
    int Row,
    int Column,
    int Paragraph,
    int Line,
    int SourceCellOffset,
    int SourceCellCount,
    int StartColumn,
    int Width,
    bool IsCaption = false)
{
    /// <summary>
    /// Optional members are init-only and left out of the JSON when null, so a report carries them
    /// only for cells that set them.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ColumnSpan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public char? GeneratedHyphen { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RowSpan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LayoutRow { get; init; }

    /// <summary>
    /// Nullable rather than false, so ordinary cells omit the flag entirely instead of writing it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsMath { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SourceSegment { get; init; }
}

/// <summary>
/// Public-safe math transport evidence for table-cell diagnostics. Formula
/// source and braille cells stay out of reports; hashes are sufficient.
/// </summary>
public sealed record BrailleTableMathEvidence(
    int Row,
    int Column,
    int Paragraph,
    string SourceSha256,
    string CellsSha256,
    int CellCount,
    string ProfileId)
{
    /// <summary>
    /// Null omits the key, so math evidence without a segment serializes exactly as before this
    /// member existed.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SourceSegment { get; init; }
}
