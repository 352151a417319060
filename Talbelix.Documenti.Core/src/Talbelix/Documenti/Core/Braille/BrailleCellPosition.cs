/*
 * Immutable value that pairs a page number with a row and column.
 */
namespace Talbelix.Documenti.Core.Braille;

public sealed record BrailleCellPosition(int Page, int Row, int Column);
