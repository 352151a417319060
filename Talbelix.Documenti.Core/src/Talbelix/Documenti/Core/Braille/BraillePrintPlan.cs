/*
 * Planned document with its selection, original page numbers and warnings.
 */
namespace Talbelix.Documenti.Core.Braille;

public sealed record BraillePrintPlan(
    PaginatedBraille Document,
    BraillePrintSelection Selection,
    IReadOnlyList<int> OriginalPageNumbers,
    IReadOnlyList<string> Warnings);
