/*
 * Mirrors the core engine's braille structure options in a bridge-side record and holds a second
 * record of fold settings with defaults. From reads thirteen named settings out of an engine
 * options object, and Apply writes those same thirteen back onto another one.
 */
using Talbelix.Documenti.Core.Braille;

#pragma warning disable CS1591

namespace Talbelix.Documenti.MacBridge;

/// <summary>Braille structure options carried across the bridge; copied
/// from and applied onto the core engine's options.</summary>
internal sealed record MacBrailleAdvanced(
    bool CenterHeadings = true,
    bool KeepHeadingsWithNext = true,
    bool HonorPageBreaks = true,
    string? ItalianHyphenationExceptions = null,
    bool? RepeatTableHeaders = null,
    bool? HorizontalTableMerges = null,
    bool? VerticalTableMerges = null,
    bool? TableMathematics = null,
    bool? TableMixedMathematics = null,
    bool? TableRowContinuation = null,
    bool? TableCellHyphenation = null,
    IReadOnlyDictionary<string, IReadOnlyList<int>>? TableColumnWidths = null,
    bool? ItalianRecurringDecimals = null)
{
    /// <summary>
    /// Arguments are matched by position, so their order must follow the record's parameter order;
    /// swapping two bool arguments still compiles but crosses the settings. The column-width
    /// dictionary reference is assigned, not cloned, so both objects share one map.
    /// </summary>
    public static MacBrailleAdvanced From(BrailleStructureOptions s) => new(
        s.CenterHeadings,
        s.KeepHeadingsWithNext,
        s.HonorPageBreaks,
        s.ItalianHyphenationExceptions,
        s.RepeatTableHeaders,
        s.HorizontalTableMerges,
        s.VerticalTableMerges,
        s.TableMathematics,
        s.TableMixedMathematics,
        s.TableRowContinuation,
        s.TableCellHyphenation,
        s.TableColumnWidths,
        s.ItalianRecurringDecimals);

    /// <summary>
    /// Returns a new options object through a with-expression and leaves s unchanged. Properties
    /// not listed keep s's values, but each listed one is overwritten, so a null here replaces a
    /// value s held. For example, Apply(t) on a record built by From(s) gives t carrying s's
    /// thirteen settings.
    /// </summary>
    public BrailleStructureOptions Apply(BrailleStructureOptions s) => s with
    {
        CenterHeadings = CenterHeadings,
        KeepHeadingsWithNext = KeepHeadingsWithNext,
        HonorPageBreaks = HonorPageBreaks,
        ItalianHyphenationExceptions = ItalianHyphenationExceptions,
        RepeatTableHeaders = RepeatTableHeaders,
        HorizontalTableMerges = HorizontalTableMerges,
        VerticalTableMerges = VerticalTableMerges,
        TableMathematics = TableMathematics,
        TableMixedMathematics = TableMixedMathematics,
        TableRowContinuation = TableRowContinuation,
        TableCellHyphenation = TableCellHyphenation,
        TableColumnWidths = TableColumnWidths,
        ItalianRecurringDecimals = ItalianRecurringDecimals,
    };
}

/// <summary>The E-biblos fold spec.</summary>
internal sealed record MacEbiblosSpec(
    string Mode = "manual",
    string? SourceData = null,
    string? SourceSha256 = null,
    bool Linked = true,
    string? OccurrenceId = null,
    int Destination = 0,
    bool Rich = true);

#pragma warning restore CS1591
