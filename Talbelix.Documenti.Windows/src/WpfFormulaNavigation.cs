/*
 * Builds a map from a readable location label to each formula container, such as "Testo, paragrafo
 * 2, formula 1" or "Tabella {id}, riga 3, cella 1, paragrafo 1, formula 2". Paragraphs outside
 * tables are read first. Each table tagged with a core table is then read row by row. Sections and
 * lists are flattened, and standalone image paragraphs are skipped without using up a number.
 */
#nullable enable
namespace Talbelix.Documenti.Windows;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;

/// <summary>Reads every equation with its one-based visible paragraph position for keyboard navigation and announcements.</summary>
internal static class WpfFormulaNavigation
{
    public static IReadOnlyDictionary<string, InlineUIContainer> Find(FlowDocument document)
    {
        var locations = new Dictionary<string, InlineUIContainer>(StringComparer.Ordinal);
        // Paragraph numbering restarts at 1 for each sequence, so every table cell starts again at
        // paragraph 1; formula numbering restarts in each paragraph. Add throws if two formulas
        // produce the same label.
        void Read(IEnumerable<Paragraph> paragraphs, string prefix)
        {
            int paragraphNumber = 0;
            foreach (var paragraph in paragraphs)
            {
                if (WpfRichAdapter.IsStandaloneImageParagraph(paragraph))
                {
                    continue;
                }
                paragraphNumber++;
                int formulaNumber = 0;
                foreach (var formula in Inlines(paragraph.Inlines))
                {
                    locations.Add($"{prefix}, paragrafo {paragraphNumber}, formula {++formulaNumber}", formula);
                }
            }
        }
        // Materialized once because it is filtered twice. Tables inside sections or list items are
        // reached through this flattened list, but paragraphs inside tables are read only by the
        // table loop.
        Block[] blocks = [.. Blocks(document.Blocks)];
        Read(blocks.OfType<Paragraph>(), "Testo");
        foreach (var table in blocks.OfType<Table>())
        {
            // Tables without a core table Tag are skipped, and their formulas get no label.
            if (table.Tag is not Talbelix.Documenti.Core.DocumentTable document_table)
            {
                continue;
            }
            // Row numbers continue across row groups rather than restarting in each group.
            int rowNumber = 0;
            foreach (TableRowGroup group in table.RowGroups)
            {
                foreach (TableRow row in group.Rows)
                {
                    rowNumber++;
                    int cellNumber = 0;
                    foreach (TableCell cell in row.Cells)
                    {
                        var paragraphs = Blocks(cell.Blocks).OfType<Paragraph>();
                        Read(paragraphs, $"Tabella {document_table.Id}, riga {rowNumber}, cella {++cellNumber}");
                    }
                }
            }
        }
        return locations;
    }

    /// <summary>
    /// Flattens depth-first in document order, expanding sections and list items. Other blocks,
    /// tables included, are yielded as they are.
    /// </summary>
    private static IEnumerable<Block> Blocks(BlockCollection blocks)
    {
        foreach (Block block in blocks)
        {
            if (block is Section section)
            {
                foreach (var child in Blocks(section.Blocks))
                {
                    yield return child;
                }
            }
            else if (block is List list)
            {
                foreach (ListItem item in list.ListItems)
                {
                    foreach (var child in Blocks(item.Blocks))
                    {
                        yield return child;
                    }
                }
            }
            else
            {
                yield return block;
            }
        }
    }

    private static IEnumerable<InlineUIContainer> Inlines(InlineCollection inlines)
    {
        foreach (Inline inline in inlines)
        {
            // Yields a tagged formula container. Any Span, hyperlinks included, is searched
            // recursively, so nested formulas appear in document order.
            if (inline is InlineUIContainer { Tag: Talbelix.Documenti.Core.InlineSpan { Formula: not null } } formula)
            {
                yield return formula;
            }
            if (inline is Span span)
            {
                foreach (var child in Inlines(span.Inlines))
                {
                    yield return child;
                }
            }
        }
    }
}
