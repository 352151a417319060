/*
 * Immutable records describe braille output: a page holds numbered rows, and each row holds a
 * string of cells, a role and optional links back to the source text and table layout. Each record
 * takes its core values through an explicit constructor and returns them through a matching
 * Deconstruct, while the other properties can be set only in object initializers. System.Text.Json
 * attributes leave optional values out of the output when they are null, or when the separator
 * flag is false.
 */
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core.Braille;

public sealed record BrailleRow
{
    /// <summary>
    /// SourceLine defaults to null and both cell counts default to zero, so a row built from three
    /// arguments has no source link.
    /// </summary>
    public BrailleRow(int Number, string Cells, string Role, int? SourceLine = null, int SourceCellOffset = 0, int SourceCellCount = 0)
    {
        this.Number = Number;
        this.Cells = Cells;
        this.Role = Role;
        this.SourceLine = SourceLine;
        this.SourceCellOffset = SourceCellOffset;
        this.SourceCellCount = SourceCellCount;
    }

    public int Number { get; init; }

    public string Cells { get; init; }

    public string Role { get; init; }

    public int? SourceLine { get; init; }

    public int SourceCellOffset { get; init; }

    public int SourceCellCount { get; init; }

    public int? SourceParagraph { get; init; }

    public int? SourceContentColumn { get; init; }

    public BrailleOriginalPageStart OriginalPage { get; init; }

    /// <summary>
    /// The hyphen and table fields below stay null unless an initializer sets them, so plain rows
    /// are serialized without them.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public char? GeneratedHyphen { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<BrailleTableCellSpan>? TableCells { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RepeatedTableHeader { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TableContinuationPart { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TableContinuationParts { get; init; }

    /// <summary>
    /// Returns only the six constructor values, so properties set by initializer, such as
    /// TableCells, are not included.
    /// </summary>
    public void Deconstruct(out int Number, out string Cells, out string Role, out int? SourceLine, out int SourceCellOffset, out int SourceCellCount)
    {
        Number = this.Number;
        Cells = this.Cells;
        Role = this.Role;
        SourceLine = this.SourceLine;
        SourceCellOffset = this.SourceCellOffset;
        SourceCellCount = this.SourceCellCount;
    }
}

public sealed record BraillePage
{
    public BraillePage(int Number, IReadOnlyList<BrailleRow> Rows)
    {
        this.Number = Number;
        this.Rows = Rows;
    }

    public int Number { get; init; }

    public IReadOnlyList<BrailleRow> Rows { get; init; }

    /// <summary>
    /// Because its init accessor is internal, only code in this assembly can set the flag, and it
    /// is left out of the JSON while it is false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsCopySeparator { get; internal init; }

    public void Deconstruct(out int Number, out IReadOnlyList<BrailleRow> Rows)
    {
        Number = this.Number;
        Rows = this.Rows;
    }
}
