/*
 * Holds Braille layout settings: five positional values with defaults, plus optional nullable
 * settings set through init. Each optional property is left out of JSON when it is null, so an
 * unset option stays absent from serialized output and stays distinct from an explicit false.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Defaults apply to omitted positional arguments, so new BrailleStructureOptions() gives indents
/// of 2, with centring, heading keeping and page breaks all on.
/// </summary>
public sealed record BrailleStructureOptions(
    int FirstLineIndent = 2,
    int ListIndentPerLevel = 2,
    bool CenterHeadings = true,
    bool KeepHeadingsWithNext = true,
    bool HonorPageBreaks = true)
{
    /// <summary>
    /// Null means the option was not set; WhenWritingNull drops it from serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ItalianHyphenation { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ItalianRecurringDecimals { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ItalbraNextPageNotes { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ItalianHyphenationExceptions { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ParallelTables { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RepeatTableHeaders { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HorizontalTableMerges { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? VerticalTableMerges { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TableMathematics { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TableMixedMathematics { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TableRowContinuation { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TableCellHyphenation { get; init; }
    /// <summary>
    /// Keys map to lists of integers. Like the other properties, it is omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyList<int>>? TableColumnWidths { get; init; }
}
