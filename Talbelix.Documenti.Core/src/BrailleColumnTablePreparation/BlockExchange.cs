/*
 * Checks whether the laid-out pages of a range equal the clean pages after one rotation, and words
 * the matching fix in Italian. Find gives each page an integer id from its trimmed Braille text.
 * One dictionary is shared by both sequences, so equal content gets equal ids. It then builds a
 * prefix table over the clean ids and runs a Knuth–Morris–Pratt search for the clean sequence
 * inside the layout sequence read twice around. A single nonzero match offset becomes a
 * BlockExchange with one-based page numbers, which Describe turns into a move instruction.
 */
using System.Text;
using Talbelix.Documenti.Core.Braille;

namespace BrailleColumnTablePreparation;

/// <summary>
/// Contiguous stable-content exchange across the requested whole-page range.
/// The laid-out pages match the clean pages only through a single rotation,
/// that is, by exchanging two adjacent blocks of pages.
/// </summary>
internal sealed record class BlockExchange(int First, int SecondStart, int Last)
{
    /// <summary>
    /// Names whichever block is shorter, and the second block on a tie. Example: First 1,
    /// SecondStart 3, Last 5 gives a second block of 3 pages against a first of 2, so the text
    /// moves pages 1 to 2 after page 5.
    /// </summary>
    internal string Describe() =>
        $"Controlla l’ordine nel file di stampa: {(Last - SecondStart + 1 <= SecondStart - First ? $"sposta {DescribePages(SecondStart, Last)} prima della pagina {First}" : $"sposta {DescribePages(First, SecondStart - 1)} dopo la pagina {Last}")}. Con questo ordine i punti Braille coincidono con la bozza in tutto il documento.";

    internal static BlockExchange? Find(IReadOnlyList<BrailleReadyPage> clean,
        IReadOnlyList<BrailleReadyPage> layout, int regionFirst, int regionLast)
    {
        var span = regionLast - regionFirst + 1;
        var additions = new Dictionary<string, int>(StringComparer.Ordinal);
        var cleanIds = new int[span];
        var layoutIds = new int[span];
        for (var index = 0; index < span; index++)
        {
            cleanIds[index] = Identify(clean[regionFirst + index], additions);
            layoutIds[index] = Identify(layout[regionFirst + index], additions);
        }

        // border[i] is the length of the longest proper prefix of cleanIds that is also a suffix
        // of cleanIds[0..i].
        var border = new int[span];
        for (var index = 1; index < span; index++)
        {
            var matched = border[index - 1];
            while (matched > 0 && cleanIds[matched] != cleanIds[index])
            {
                matched = border[matched - 1];
            }
            if (cleanIds[matched] == cleanIds[index])
            {
                matched++;
            }
            border[index] = matched;
        }
        var rotation = -1;
        var cleanMatched = 0;
        // Reading 2·span−1 layout ids wrapping around covers every rotation once.
        for (var index = 0; index < span * 2 - 1; index++)
        {
            var value = layoutIds[index % span];
            while (cleanMatched > 0 && cleanIds[cleanMatched] != value)
            {
                cleanMatched = border[cleanMatched - 1];
            }
            if (cleanIds[cleanMatched] == value)
            {
                cleanMatched++;
            }
            if (cleanMatched != span)
            {
                continue;
            }
            // A second match means several rotations fit, as with repeating content, so the answer
            // is ambiguous.
            if (rotation >= 0)
            {
                return null;
            }
            rotation = index + 1 - span;
            cleanMatched = border[cleanMatched - 1];
        }

        // Rotation 0 means the pages already agree; otherwise clean[i] equals layout[(i+rotation)
        // % span].
        return rotation <= 0 ? null : new(regionFirst + 1, regionFirst + rotation + 1, regionLast + 1);
    }

    internal static string DescribePages(int a, int b) => a == b ? $"la pagina {a}" : $"le pagine da {a} a {b}";

    private static int Identify(BrailleReadyPage page, Dictionary<string, int> additions)
    {
        var text = new StringBuilder();
        var significant = 0;
        foreach (var row in page.Rows)
        {
            // Trailing blank Braille cells are dropped so they do not change a page's id.
            var span = row.AsSpan().TrimEnd('⠀');
            text.Append(span).Append('\n');
            if (!span.IsEmpty)
            {
                significant = text.Length;
            }
        }
        // Cuts after the newline of the last non-empty row, so trailing blank rows are ignored
        // too.
        text.Length = significant;
        var rendered = text.ToString();
        if (!additions.TryGetValue(rendered, out var id))
        {
            additions.Add(rendered, id = additions.Count);
        }

        return id;
    }
}
