/*
 * Grid geometry of a table is computed from its rows of possibly merged cells. Analyze walks the
 * rows in order and places each cell at the first physical column not still covered by a vertical
 * span from an earlier row. It records one anchor per real cell in row-major order, plus the
 * offset where each row's anchors begin. Tables with any vertical span must fill a full rectangle
 * and also get a dense coverage map. FindAnchor reads that map directly when it exists, and
 * otherwise binary-searches the anchors of the requested row.
 */
namespace Talbelix.Documenti.Core;

/// <summary>
/// Pairs a real cell with the grid column where Analyze placed it and its index within its row's
/// cell list. The spans are copied from the cell at creation.
/// </summary>
public sealed class DocumentTableAnchor
{
    public int RowIndex { get; }
    public int ColumnIndex { get; }
    public int CellIndex { get; }
    public int ColumnSpan { get; }
    public int RowSpan { get; }
    public DocumentTableCell Cell { get; }

    internal DocumentTableAnchor(int row, int column, int cellIndex, DocumentTableCell cell)
    {
        RowIndex = row; ColumnIndex = column; CellIndex = cellIndex;
        ColumnSpan = cell.ColumnSpan; RowSpan = cell.RowSpan; Cell = cell;
    }
}

/// <summary>
/// Geometria di una tabella. Le colonne considerano le unioni orizzontali. Le unioni
/// verticali sono supportate quando compongono una copertura rettangolare completa.
/// La riga conserva il vincolo storico al massimo di mille colonne.
/// </summary>
public sealed class DocumentTableLayout
{
    /// <summary>
    /// Caps both the sum of row span times column span over all cells and rows times width, once
    /// vertical spans are present.
    /// </summary>
    public const int MaximumOccupiedSlots = 1_000_000;
    public int RowCount { get; }
    public int ColumnCount { get; }
    public bool HasVerticalSpans { get; }
    public IReadOnlyList<DocumentTableAnchor> Anchors { get; }
    // Table anchors are stored in visual row-major order. Rejecting overlaps guarantees
    // that each visual row has non-decreasing start offsets, enabling binary search.
    private readonly DocumentTableAnchor[] _anchors;
    /// <summary>
    /// Has length rows+1, so the anchors of row r lie in [_rowStarts[r], _rowStarts[r+1]). For
    /// example, rows with 2, 0 and 3 cells give 0, 2, 2, 5.
    /// </summary>
    private readonly int[] _rowStarts;
    /// <summary>
    /// Set only when vertical spans exist. It has one entry per grid position at index
    /// row*ColumnCount+column, each pointing at the anchor that covers it.
    /// </summary>
    private readonly DocumentTableAnchor?[]? _coverage;
    private DocumentTableLayout(int rowCount, int columnCount, bool hasVertical, DocumentTableAnchor[] anchors, int[] rowStarts, DocumentTableAnchor?[]? coverage)
    { RowCount = rowCount; ColumnCount = columnCount; HasVerticalSpans = hasVertical; _anchors = anchors; _rowStarts = rowStarts; _coverage = coverage; Anchors = Array.AsReadOnly(anchors); }

    public static DocumentTableLayout Analyze(DocumentTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        if (table.Rows is null || table.Rows.Count > 10_000)
        {
            throw new InvalidDataException("Numero di righe della tabella non valido o eccessivo.");
        }

        var anchors = new List<DocumentTableAnchor>();
        var rowStarts = new int[table.Rows.Count + 1];
        var rowWidths = new int[table.Rows.Count];
        var occupiedCounts = new int[table.Rows.Count];
        // Holds one entry per physical column: the vertically spanning anchor that still covers
        // that column. activeCount counts covered columns, not anchors, so a span two columns wide
        // adds 2.
        var active = new DocumentTableAnchor?[1000];
        var activeCount = 0;
        var width = 0;
        var hasVerticalSpan = false;
        long occupiedSlots = 0;
        for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            var row = table.Rows[rowIndex];
            if (row is null || row.Cells is null || row.Cells.Count > 1000) throw new InvalidDataException("Riga tabella non valida.");
            if (anchors.Count + (long)row.Cells.Count > 100000) throw new InvalidDataException("La tabella supera centomila celle reali.");
            rowStarts[rowIndex] = anchors.Count;
            var rowWidth = 0;
            // Spans that ended before this row are cleared, and surviving ones extend rowWidth to
            // their rightmost column. For example, an anchor from row 0 with span 2 at column 3
            // makes row 1 at least 4 wide, and is cleared at row 2.
            if (activeCount > 0)
            {
                for (var used = 0; used < active.Length; used++)
                {
                    if (active[used] is { } a)
                    {
                        if (a.RowIndex + (long)a.RowSpan <= rowIndex)
                        {
                            active[used] = null;
                            activeCount--;
                        }
                        else
                        {
                            rowWidth = used + 1;
                        }
                    }
                }
            }
            // Starts from the columns covered from above and adds each cell's span, giving the
            // occupied positions in this row. This total is later compared with the width to
            // detect gaps.
            var activeInRow = activeCount;
            var slot = 0;
            for (var cellIndex = 0; cellIndex < row.Cells.Count; cellIndex++)
            {
                var cell = row.Cells[cellIndex];
                if (cell is null || cell.Paragraphs is null || cell.ColumnSpan is < 1 or > 1000 || cell.RowSpan is < 1 or > 10000)
                {
                    throw new InvalidDataException("Estensione cella non valida.");
                }
                if (rowIndex + (long)cell.RowSpan > table.Rows.Count)
                {
                    throw new InvalidDataException("L'unione verticale supera il numero di righe della tabella.");
                }
                // The cell goes to the first free column, skipping the columns held from above.
                // Any overlap further along its span is caught by the loop below.
                while (slot < active.Length && active[slot] is not null)
                {
                    slot++;
                }
                // The long arithmetic avoids overflow. The limit is 1000 physical columns, merged
                // ones included.
                if (slot + (long)cell.ColumnSpan > active.Length)
                {
                    throw new InvalidDataException("La riga supera mille colonne fisiche, comprese le celle unite.");
                }
                for (var blocked = slot; blocked < slot + cell.ColumnSpan; blocked++)
                {
                    if (active[blocked] is not null) throw new InvalidDataException("Unioni di celle sovrapposte: una cella attraversa una colonna già coperta.");
                }
                // Accumulated as a long. It is checked here only once a vertical span has
                // appeared, and checked again after the loop for the whole table.
                occupiedSlots += (long)cell.ColumnSpan * cell.RowSpan;
                hasVerticalSpan |= cell.RowSpan > 1;
                if (hasVerticalSpan && occupiedSlots > MaximumOccupiedSlots) throw new InvalidDataException("La tabella con unioni verticali supera un milione di posizioni occupate.");
                var anchor = new DocumentTableAnchor(rowIndex, slot, cellIndex, cell);
                anchors.Add(anchor);
                // Only cells spanning more than one row enter active, and they stay there until
                // the row where their span ends.
                if (cell.RowSpan > 1)
                {
                    for (var covered = slot; covered < slot + cell.ColumnSpan; covered++)
                    {
                        active[covered] = anchor;
                        activeCount++;
                    }
                }
                slot += cell.ColumnSpan;
                activeInRow += cell.ColumnSpan;
                rowWidth = Math.Max(rowWidth, slot);
            }
            rowWidths[rowIndex] = rowWidth;
            occupiedCounts[rowIndex] = activeInRow;
            width = Math.Max(width, rowWidth);
        }
        // This sentinel lets FindAnchor take the upper bound of the last row the same way as for
        // every other row.
        rowStarts[^1] = anchors.Count;
        DocumentTableAnchor?[]? coverage = null;
        if (hasVerticalSpan)
        {
            // With vertical spans, every row must both reach the full width and have every
            // position occupied, so no position stays empty. Without vertical spans, rows may
            // differ in width and missing positions stay uncovered.
            if (occupiedSlots > MaximumOccupiedSlots || (long)table.Rows.Count * width > MaximumOccupiedSlots) throw new InvalidDataException("La tabella con unioni verticali supera un milione di posizioni occupate.");
            for (var row = 0; row < table.Rows.Count; row++)
                if (rowWidths[row] != width || occupiedCounts[row] != width) throw new InvalidDataException("Una tabella con unioni verticali deve avere copertura rettangolare completa, senza posizioni mancanti.");
            // The checked multiplication guards the array size, although the product was already
            // limited above.
            coverage = new DocumentTableAnchor[checked(table.Rows.Count * width)];
            foreach (var anchor in anchors)
            {
                for (var row = anchor.RowIndex; row < anchor.RowIndex + anchor.RowSpan; row++)
                {
                    for (var column = anchor.ColumnIndex; column < anchor.ColumnIndex + anchor.ColumnSpan; column++)
                    {
                        var position = row * width + column;
                        // Overlap is checked a second time on the dense map, position by position.
                        if (coverage[position] is not null) throw new InvalidDataException("Unioni di celle sovrapposte.");
                        coverage[position] = anchor;
                    }
                }
            }
        }
        // The anchors are copied into a fixed array that backs both the binary search and the
        // read-only Anchors view.
        return new DocumentTableLayout(table.Rows.Count, width, hasVerticalSpan, [.. anchors], rowStarts, coverage);
    }

    /// <summary>
    /// Localizza l'ancoraggio che copre la cella visuale indicata. Con unioni verticali usa
    /// la mappa di copertura; altrimenti esegue una ricerca binaria tra le ancore della riga.
    /// Restituisce null se la posizione non è coperta.
    /// </summary>
    public DocumentTableAnchor? FindAnchor(int row, int column)
    {
        // Out-of-range coordinates throw instead of returning null.
        if (row < 0 || row >= RowCount) throw new ArgumentOutOfRangeException(nameof(row));
        if (column < 0 || column >= ColumnCount) throw new ArgumentOutOfRangeException(nameof(column));
        if (_coverage is not null)
        {
            return _coverage[row * ColumnCount + column];
        }
        // The binary search relies on the row's anchors having increasing, non-overlapping column
        // ranges. For example, with anchors at columns 0 (span 2), 2 (span 1) and 3 (span 3), a
        // lookup of column 4 probes the middle anchor, finds 4 ≥ 3 and moves right, then returns
        // the anchor at column 3.
        var lowerBound = _rowStarts[row];
        var upperBound = _rowStarts[row + 1] - 1;
        while (lowerBound <= upperBound)
        {
            var probe = lowerBound + (upperBound - lowerBound) / 2;
            var anchor = _anchors[probe];
            if (column < anchor.ColumnIndex)
            {
                upperBound = probe - 1;
            }
            else if (column >= anchor.ColumnIndex + anchor.ColumnSpan)
            {
                lowerBound = probe + 1;
            }
            else
            {
                return anchor;
            }
        }
        // Null occurs when the column lies past a shorter row's last cell in a table without
        // vertical spans.
        return null;
    }
}
