namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Indicates that an origin row aggregated source fragments whose heights disagreed.
/// </summary>
/// <param name="Row">Row whose fragments carried unequal heights.</param>
/// <param name="PartHeights">
/// The heights observed across the row's fragments.
/// </param>
public sealed record BrailleTableRowContinuationEvidence(
    int Row,
    IReadOnlyList<int> PartHeights);
