/*
 * Holds one braille cell together with its page, row and column position, its role and an optional
 * source line.
 */
namespace Talbelix.Documenti.Core.Braille;

public sealed record BrailleCoordinate(
    int Page,
    int Row,
    int Column,
    char Cell,
    string Role,
    int? SourceLine);
