/*
 * Merges a rectangle of whole cells into one spanning cell, or splits a spanning cell back into
 * single cells, and returns the rebuilt table with the anchors it replaced. Both operations first
 * check that the table is a complete rectangle. They then build a list of placements: each
 * untouched anchor at its old row and column, plus the new cells. Rebuild turns those placements
 * into rows and re-analyzes the result, throwing rather than returning a table whose size or
 * anchors differ from the plan. The input table is not modified; the new one arrives in the change
 * record.
 */
namespace Talbelix.Documenti.Core;

public sealed record DocumentTableCellMergeChange(
    DocumentTable Table,
    IReadOnlyList<DocumentTableAnchor> Sources,
    bool Split,
    int AddedEmptyCells);

public static class DocumentTableCellMerge
{
    /// <summary>
    /// Upper bound on the total number of paragraphs the merged cell may hold.
    /// </summary>
    public const int MaximumMergedParagraphs = 100_000;

    public static DocumentTableCellMergeChange Merge(DocumentTable table, int row, int column, int rowCount, int columnCount)
    {
        DocumentTableLayout layout = AnalyzeComplete(table);
        // The long casts keep row + rowCount from overflowing for values near int.MaxValue.
        if (row < 0 || column < 0 || rowCount < 1 || columnCount < 1 || (long)row + rowCount > layout.RowCount
            || (long)column + columnCount > layout.ColumnCount) throw new ArgumentException("Rettangolo di unione fuori dalla griglia.");
        int endRow = row + rowCount, endColumn = column + columnCount;
        // Sources are all anchors whose span overlaps the half-open rectangle of rows [row,
        // endRow) and columns [column, endColumn); e.g. row 1 with rowCount 2 covers rows 1 and 2.
        DocumentTableAnchor[] sources = layout.Anchors.Where(a => a.RowIndex < endRow && a.RowIndex + a.RowSpan > row
            && a.ColumnIndex < endColumn && a.ColumnIndex + a.ColumnSpan > column).ToArray();
        // A source reaching outside the rectangle would be cut in two, so the selection must
        // contain every overlapping cell completely.
        if (sources.Any(a => a.RowIndex < row || a.ColumnIndex < column || a.RowIndex + a.RowSpan > endRow || a.ColumnIndex + a.ColumnSpan > endColumn))
            throw new ArgumentException("La selezione taglia una cella unita: includerla interamente prima di unire.");
        if (sources.Length < 2) throw new ArgumentException("Selezionare almeno due celle di origine complete.");
        // The one-million-position limit applies only when vertical spans exist or the merge
        // covers more than one row.
        if ((layout.HasVerticalSpans || rowCount > 1) && (long)layout.RowCount * layout.ColumnCount > 1_000_000L)
            throw new ArgumentException("L’unione supera il limite della geometria verticale.");
        if (sources.Sum(a => (long)a.Cell.Paragraphs.Count) > MaximumMergedParagraphs) throw new ArgumentException("L’unione supera il limite di centomila paragrafi nella cella risultante.");
        var consumed = sources.ToHashSet();
        // Untouched anchors keep their position and their cell object, which Rebuild later checks
        // by reference.
        var replacements = layout.Anchors.Where(a => !consumed.Contains(a)).Select(a => new Placement(a.RowIndex, a.ColumnIndex, a.Cell)).ToList();
        // Paragraphs are concatenated in the order the sources appear in the layout's anchor list.
        var cell = new DocumentTableCell(Array.AsReadOnly(sources.SelectMany(a => a.Cell.Paragraphs).ToArray()), columnCount) { RowSpan = rowCount };
        replacements.Add(new Placement(row, column, cell));
        // A merge is reported with Split false and no added empty cells.
        return new DocumentTableCellMergeChange(Rebuild(table, layout, replacements), Array.AsReadOnly(sources), false, 0);
    }

    public static DocumentTableCellMergeChange Split(DocumentTable table, int row, int column)
    {
        DocumentTableLayout layout = AnalyzeComplete(table);
        if (row < 0 || row >= layout.RowCount || column < 0 || column >= layout.ColumnCount) throw new ArgumentException("Posizione della cella fuori dalla griglia.");
        // The anchor covering this position may start above or to the left of it.
        DocumentTableAnchor owner = layout.FindAnchor(row, column)!;
        if (owner.RowSpan == 1 && owner.ColumnSpan == 1) throw new ArgumentException("La cella è già singola.");
        // A 2 × 3 span yields 6 single cells: the owner plus 5 empty ones, reported as
        // AddedEmptyCells.
        long added = (long)owner.RowSpan * owner.ColumnSpan;
        // Cell count after the split is the current count minus the owner plus added, capped at
        // 100,000.
        if (layout.Anchors.Count - 1 + added > 100_000L) throw new ArgumentException("La divisione supera il limite delle celle reali del documento.");
        var replacements = layout.Anchors.Where(a => !ReferenceEquals(a, owner)).Select(a => new Placement(a.RowIndex, a.ColumnIndex, a.Cell)).ToList();
        for (int i = owner.RowIndex; i < owner.RowIndex + owner.RowSpan; i++) for (int j = owner.ColumnIndex; j < owner.ColumnIndex + owner.ColumnSpan; j++)
        {
            // The top-left position keeps the original content with spans reset to 1; each other
            // covered position gets one empty normal paragraph.
            replacements.Add(new Placement(i, j, i == owner.RowIndex && j == owner.ColumnIndex ? owner.Cell with { RowSpan = 1, ColumnSpan = 1 }
                : new DocumentTableCell(new[] { new Paragraph("", ParagraphStyle.Normal) }, 1)));
        }
        return new DocumentTableCellMergeChange(Rebuild(table, layout, replacements), Array.AsReadOnly(new[] { owner }), true, (int)added - 1);
    }

    private static DocumentTable Rebuild(DocumentTable table, DocumentTableLayout original, List<Placement> placements)
    {
        // Row-major sorting makes each row list its cells left to right.
        Placement[] ordered = placements.OrderBy(p => p.Row).ThenBy(p => p.Column).ToArray();
        var lookup = ordered.ToLookup(p => p.Row, p => p.Cell);
        // A row index with no placement becomes a row with no cells, so the row count stays
        // unchanged.
        DocumentTable rebuilt = table with { Rows = Array.AsReadOnly(Enumerable.Range(0, original.RowCount).Select(i => new DocumentTableRow(
            Array.AsReadOnly(lookup[i].ToArray()))).ToArray()) };
        // The rebuilt table must keep the original dimensions, hold one anchor per placement and,
        // without vertical spans, fill every row exactly.
        DocumentTableLayout check = DocumentTableLayout.Analyze(rebuilt);
        if (check.RowCount != original.RowCount || check.ColumnCount != original.ColumnCount || check.Anchors.Count != ordered.Length
            || (!check.HasVerticalSpans && rebuilt.Rows.Any(r => r.Cells.Sum(c => c.ColumnSpan) != original.ColumnCount)))
            throw new InvalidDataException("Geometria risultante incoerente; sorgente conservata.");
        // Each anchor must sit at its planned row and column and hold the very cell object placed
        // there, compared in sorted order.
        for (int i = 0; i < ordered.Length; i++) if (check.Anchors[i].RowIndex != ordered[i].Row || check.Anchors[i].ColumnIndex != ordered[i].Column || !ReferenceEquals(check.Anchors[i].Cell, ordered[i].Cell))
            throw new InvalidDataException("Ancoraggio risultante incoerente; sorgente conservata.");
        return rebuilt;
    }

    private static DocumentTableLayout AnalyzeComplete(DocumentTable table)
    {
        var layout = DocumentTableLayout.Analyze(table);
        // Empty grids are rejected; without vertical spans, each row's column spans must sum to
        // the column count.
        if (layout.RowCount == 0 || layout.ColumnCount == 0 || (!layout.HasVerticalSpans && table.Rows.Any(r => r.Cells.Sum(c => c.ColumnSpan) != layout.ColumnCount))) throw new ArgumentException("L’operazione richiede una tabella rettangolare completa.");
        return layout;
    }

    /// <summary>
    /// One cell with the grid row and column of its top-left corner.
    /// </summary>
    private sealed record Placement(int Row, int Column, DocumentTableCell Cell);
}
