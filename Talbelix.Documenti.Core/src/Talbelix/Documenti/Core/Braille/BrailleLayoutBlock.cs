/*
 * Holds one block of braille layout: its source paragraph index, Unicode braille text and heading,
 * page-break and list flags, plus optional init-only data for original pages, math, hyphenation,
 * web addresses, tables and notes.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using BrailleColumnTablePreparation;

namespace Talbelix.Documenti.Core.Braille;

public sealed record BrailleLayoutBlock(
    int SourceParagraph,
    string UnicodeText,
    bool IsHeading = false,
    bool PageBreakBefore = false,
    bool IsList = false,
    int ListLevel = 0)
{
    public BrailleOriginalPageStart? OriginalPage { get; init; }

    public bool IsOriginalPageMarker { get; init; }

    public bool IsMath { get; init; }

    public bool IsOriginalCells { get; init; }

    /// <summary>
    /// These internal extras default to null or false, so they are set only through an object
    /// initializer or a with-expression.
    /// </summary>
    internal IReadOnlyList<HyphenationLine>? HyphenationLines { get; init; }
    internal IReadOnlyList<BrailleWebAddressBreaks>? WebAddressLines { get; init; }
    internal IReadOnlyList<BrailleRow>? FixedTableRows { get; init; }
    internal bool KeepTableWithNext { get; init; }
    internal bool OddPageBefore { get; init; }
    internal IReadOnlyList<NotePosition>? NotePositions { get; init; }
    internal IReadOnlyList<BrailleRow>? RepeatTableHeaderRows { get; init; }
}
