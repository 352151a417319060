/*
 * Describes a table anchored at a paragraph index, with rows of cells that can span columns and
 * rows. Header depth and row span are stored so that their common defaults disappear from JSON.
 */
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core;

public sealed record DocumentTable(
    string Id,
    int AnchorParagraphIndex,
    IReadOnlyList<DocumentTableRow> Rows,
    string? Caption = null,
    bool FirstRowHeader = false)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? AdditionalHeaderRows { get; init; }

    /// <summary>
    /// FirstRowHeader true with AdditionalHeaderRows 2 gives 3; FirstRowHeader false gives 0
    /// whatever the other value is.
    /// </summary>
    [JsonIgnore]
    public int HeaderRowCount =>
        FirstRowHeader ? 1 + AdditionalHeaderRows.GetValueOrDefault() : 0;

    /// <summary>
    /// Maps a header count back onto the two stored fields. Count 3 sets true and 2, count 1 sets
    /// true and null, count 0 sets false and null. Counts below zero or above the row count throw.
    /// </summary>
    public DocumentTable WithHeaderRowCount(int count)
    {
        if (count < 0 || count > Rows.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        return this with
        {
            FirstRowHeader = count > 0,
            AdditionalHeaderRows = count <= 1 ? null : count - 1,
        };
    }
}

public sealed record DocumentTableRow(IReadOnlyList<DocumentTableCell> Cells);

public sealed record DocumentTableCell(
    IReadOnlyList<Paragraph> Paragraphs,
    int ColumnSpan = 1)
{
    [JsonIgnore]
    public int RowSpan { get; init; } = 1;

    /// <summary>
    /// Serialized in place of RowSpan: a span of 1 is written as absent, and a missing value reads
    /// back as 1.
    /// </summary>
    [JsonPropertyName("rowSpan")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StoredRowSpan
    {
        get => RowSpan == 1 ? null : RowSpan;
        init => RowSpan = value.GetValueOrDefault(1);
    }
}
