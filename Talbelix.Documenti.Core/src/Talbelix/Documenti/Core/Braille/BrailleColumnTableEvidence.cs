using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>Column-table evidence recorded for a Braille table.</summary>
public sealed record BrailleColumnTableEvidence(
  string TableId,
  string SourceSha256,
  IReadOnlyList<int> ColumnWidths,
  int Gap,
  BrailleReport Translation)
{
  /// <summary>Optional repeated-header switch recorded for the table.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public bool? RepeatHeadersEnabled { get; init; }
  /// <summary>Optional horizontal-merge switch recorded for the table.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public bool? HorizontalMergesEnabled { get; init; }
  /// <summary>Optional user-width switch recorded for the table.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public bool? UserWidths { get; init; }
  /// <summary>Optional cell-hyphenation switch recorded for the table.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public bool? CellHyphenationEnabled { get; init; }
  /// <summary>Optional vertical-merge switch recorded for the table.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public bool? VerticalMergesEnabled { get; init; }
  /// <summary>Optional row heights recorded for the table.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public IReadOnlyList<int>? RowHeights { get; init; }
  /// <summary>Optional mathematical evidence recorded for table cells.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public IReadOnlyList<BrailleTableMathEvidence>? Mathematics { get; init; }
  /// <summary>Optional source segments recorded for table cells.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public IReadOnlyList<BrailleTableSourceSegmentEvidence>? SourceSegments { get; init; }
  /// <summary>Optional row-continuation evidence recorded for the table.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public IReadOnlyList<BrailleTableRowContinuationEvidence>? RowContinuations { get; init; }
}
