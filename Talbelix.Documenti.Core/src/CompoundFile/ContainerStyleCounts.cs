/*
 * Holds the style record set, optional font and paragraph counts and preserved style details for a
 * container, and checks font and paragraph indices against those counts, where a missing count
 * permits only index zero.
 */
using Talbelix.Documenti.Core.Export;

namespace CompoundFile;

internal sealed record ContainerStyleCounts(
    IReadOnlySet<int> StyleRecords,
    int? Fonts,
    int? Paragraphs)
{
    public IReadOnlyList<EbiblosPreservedSourceStyleProperty> PreservedSourceStyleProperties { get; init; } = [];

    public EbiblosPreservedSourceStyleUnits PreservedSourceStyleUnits { get; init; }

    public IReadOnlySet<int> JumpFonts { get; init; } = new HashSet<int>();

    public IReadOnlySet<string> PreservedLengthOmissions { get; init; } =
        new HashSet<string>(StringComparer.Ordinal);

    public bool IsValidFontIndex(int font)
    {
        if (font < 0)
        {
            return false;
        }

        // With Fonts = 3, indices 0 to 2 pass and 3 fails.
        return Fonts is null ? font == 0 : font < Fonts.Value;
    }

    /// <summary>A tab move may only name a record already marked in the set of seen records.</summary>
    public bool HasMarkedParagraphMoveAt(int record) => StyleRecords.Contains(record);

    public bool IsValidFontAndParagraph(int font, int paragraph)
    {
        if (!IsValidFontIndex(font) || paragraph < -1)
        {
            return false;
        }

        // The font has already passed, so with both counts unknown only font 0 reaches here, with
        // any paragraph from -1 up.
        if (Fonts is null && Paragraphs is null)
        {
            return true;
        }

        // Once either count is known, -1 passes regardless of Paragraphs.
        if (paragraph == -1)
        {
            return true;
        }

        return Paragraphs is null ? paragraph == 0 : paragraph < Paragraphs.Value;
    }
}
