/*
 * Models a footnote or endnote as paragraphs under an id, and keeps an optional numeric or
 * symbolic label for the note. Two validators check candidate ids and marks: one accepts short
 * digit strings, the other accepts short runs of visible characters.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core;

public sealed record DocumentNote(
    string Id,
    IReadOnlyList<Paragraph> Paragraphs,
    bool Endnote = false)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalNumber { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalMark { get; init; }

    /// <summary>
    /// Prefers the number when both are set.
    /// </summary>
    [JsonIgnore]
    public string? OriginalLabel => OriginalNumber ?? OriginalMark;

    /// <summary>
    /// Accepts one to nine ASCII digits, but not when every digit is zero: "007" passes, while
    /// "000" and "" fail.
    /// </summary>
    internal static bool IsNumericNoteId(string value)
    {
        int Length = value.Length;
        return Length >= 1 &&
            Length <= 9 &&
            value.All(char.IsAsciiDigit) &&
            value.Any(Character => Character != '0');
    }

    /// <summary>
    /// Allows up to 16 characters, which may be letters, digits, punctuation, symbols or combining
    /// marks, except for the four listed code points. At least one character must be visible, so a
    /// lone combining accent fails.
    /// </summary>
    internal static bool IsValidMarkText(string value)
    {
        int Length = value.Length;
        return Length >= 1 &&
            Length <= 16 &&
            value.All(static Character =>
                Character is not (
                    '\u00A4' or
                    '\u00BC' or
                    '\u00BD' or
                    '\u00BE') &&
                (IsVisibleCharacter(Character) ||
                (char.GetUnicodeCategory(Character) is
                    UnicodeCategory.NonSpacingMark or
                    UnicodeCategory.SpacingCombiningMark))) &&
            value.Any(IsVisibleCharacter);
    }

    private static bool IsVisibleCharacter(char Character)
    {
        return char.IsLetterOrDigit(Character) ||
            char.IsPunctuation(Character) ||
            char.IsSymbol(Character);
    }
}
