/*
 * Row and column insertion, appending and removal are done by rebuilding a table from its analyzed
 * anchors. Edit checks the operation and index against the current layout and maps every existing
 * anchor to its new position and span. It then adds blank cells where the new line needs them,
 * groups all placements by row, and orders each row by column to build the new rows. The result is
 * analyzed again and compared anchor by anchor with the planned placements before it is returned,
 * together with the removed anchors and the counts of resized and moved cells.
 */
namespace Talbelix.Documenti.Core;

/// <summary>
/// Mutazioni transazionali della griglia di una tabella.
/// Le modifiche avvengono su una copia completa. In caso di eccezione nessun documento
/// o layout viene aggiornato.
/// </summary>
public static class DocumentTableGrid
{
    /// <summary>
    /// Applica l'operazione richiesta e restituisce la tabella risultante, le ancore rimosse e
    /// il numero di celle ricalcolate e spostate. Non modifica mai la tabella passata dal
    /// chiamante; ogni validazione fallita lascia il documento completamente immutato
    /// </summary>
    public static DocumentTableGridChange Edit(DocumentTable table, DocumentTableGridOperation operation, int index = 0)
    {
        ArgumentNullException.ThrowIfNull(table);
        // Values outside the six known operations, such as an arbitrary integer cast to the enum,
        // are rejected before any analysis.
        if (operation is not (DocumentTableGridOperation.InsertRow or DocumentTableGridOperation.InsertColumn or DocumentTableGridOperation.RemoveRow or DocumentTableGridOperation.AppendRow or DocumentTableGridOperation.AppendColumn or DocumentTableGridOperation.RemoveColumn))
        {
            throw new ArgumentException("Operazione sulla griglia non riconosciuta.", nameof(operation));
        }

        // Il layout iniziale assicura che non vi siano celle di continuazione disallineate
        // o spostate rispetto alla griglia visuale prima delle operazioni applicative.
        var original = DocumentTableLayout.Analyze(table);
        var rows = original.RowCount;
        var columns = original.ColumnCount;
        // Analyze itself rejects incomplete coverage when vertical spans exist. Without them, rows
        // may be ragged, so each row's column-span sum must equal the widest row's.
        if (rows < 1 || columns < 1 || (!original.HasVerticalSpans && table.Rows.Any(row => row.Cells.Sum(cell => cell.ColumnSpan) != columns)))
        {
            throw new ArgumentException("La modifica richiede una copertura rettangolare completa, senza posizioni mancanti.");
        }

        var removeRow = operation == DocumentTableGridOperation.RemoveRow;
        var removeColumn = operation == DocumentTableGridOperation.RemoveColumn;
        // Removing the only row or the only column is refused, so a table always keeps at least
        // one of each.
        if (removeRow && (rows <= 1 || index < 0 || index >= rows))
        {
            throw new ArgumentException("Riga non valida o unica riga della tabella. Per eliminarla tutta usare Rimuovi tabella.", nameof(index));
        }
        if (removeColumn && (columns <= 1 || index < 0 || index >= columns))
        {
            throw new ArgumentException("Colonna non valida o unica colonna della tabella.", nameof(index));
        }
        var insertRow = operation == DocumentTableGridOperation.InsertRow;
        var insertColumn = operation == DocumentTableGridOperation.InsertColumn;
        // Insertion accepts an index equal to the count, which places the new row or column after
        // the last one.
        if ((insertRow && (index < 0 || index > rows)) || (insertColumn && (index < 0 || index > columns)))
        {
            throw new ArgumentException("Posizione di inserimento fuori dalla griglia.", nameof(index));
        }

        var newRows = rows + ((operation == DocumentTableGridOperation.AppendRow || insertRow) ? 1 : (removeRow ? -1 : 0));
        var newColumns = columns + ((operation == DocumentTableGridOperation.AppendColumn || insertColumn) ? 1 : (removeColumn ? -1 : 0));

        // Lista ordinata dei placeholder richiesti per l'inserimento. Un ancoraggio che
        // attraversa lo stesso punto di inserimento viene allungato anziché ricevere un nuovo
        // placeholder.
        var insertPositions = new List<int>();
        // A column gets a placeholder unless the cell covering row index-1 in that column starts
        // above index and continues past it; that cell is stretched by one row instead. At index 0
        // there is no row above, and at index equal to rows no span reaches past the end, so every
        // column gets a placeholder.
        if (insertRow)
        {
            for (var column = 0; column < columns; column++)
            {
                if (index == 0 || !CoversPosition(original.FindAnchor(index - 1, column), true))
                {
                    insertPositions.Add(column);
                }
            }
        }
        // The same rule applies per row for a column insertion, using the cell that covers column
        // index-1.
        if (insertColumn)
        {
            for (var row = 0; row < rows; row++)
            {
                if (index == 0 || !CoversPosition(original.FindAnchor(row, index - 1), false))
                {
                    insertPositions.Add(row);
                }
            }
        }

        // The number of real cells to be added, known before anything is built so that the limits
        // can be checked first.
        var newPlaceholderCount = operation switch
        {
            DocumentTableGridOperation.AppendColumn => rows,
            DocumentTableGridOperation.AppendRow => columns,
            _ => insertPositions.Count
        };
        // The limits mirror those of Analyze, so that the composed table can pass analysis: 10000
        // rows, 1000 columns, 100000 real cells, and one million grid positions when vertical
        // spans exist.
        if (newRows > 10000 || newColumns > 1000 || original.Anchors.Count + newPlaceholderCount > 100000 || (original.HasVerticalSpans && (long)newRows * newColumns > 1_000_000))
        {
            throw new ArgumentException("La modifica supera i limiti di righe, colonne, celle reali o geometria verticale del documento.");
        }

        // Un'unione che attraversa la riga o colonna eliminata viene accorciata; le celle
        // di estensione singola che vi ricadono vengono rimosse.
        var placements = new List<GridPlacement>();
        var removed = new List<DocumentTableAnchor>();
        var recalculated = 0;
        var moved = 0;
        // Only one of the four branches below can apply, since the operation has a single value.
        // Appends leave every existing anchor in place.
        foreach (var anchor in original.Anchors)
        {
            var row = anchor.RowIndex;
            var column = anchor.ColumnIndex;
            var rowSpan = anchor.RowSpan;
            var columnSpan = anchor.ColumnSpan;

            // Anchors below the removed row move up, and anchors spanning it lose one row.
            // Single-row anchors on it are dropped and reported. For example, an anchor at row 2
            // spanning 3 rows keeps row 2 with span 2 when row 3 is removed, and moves to row 1
            // with span 3 when row 1 is removed.
            if (removeRow)
            {
                if (index < row)
                {
                    row--;
                }
                else if (index < row + rowSpan)
                {
                    if (rowSpan == 1)
                    {
                        removed.Add(anchor);
                        continue;
                    }
                    rowSpan--;
                }
            }
            // The same rule as for rows, applied to columns: shift left, shrink, or drop a
            // single-column anchor.
            if (removeColumn)
            {
                if (index < column)
                {
                    column--;
                }
                else if (index < column + columnSpan)
                {
                    if (columnSpan == 1)
                    {
                        removed.Add(anchor);
                        continue;
                    }
                    columnSpan--;
                }
            }
            // Anchors starting at or after index shift down. Anchors starting before index and
            // reaching past it grow, and these are exactly the ones CoversPosition excluded from
            // placeholders. For example, a cell at row 1 with span 2 gets span 3 when inserting at
            // 2, and moves to row 2 when inserting at 1.
            if (insertRow)
            {
                if (row >= index)
                {
                    row++;
                }
                else if (row + rowSpan > index)
                {
                    rowSpan++;
                }
            }
            if (insertColumn)
            {
                if (column >= index)
                {
                    column++;
                }
                else if (column + columnSpan > index)
                {
                    columnSpan++;
                }
            }
            // A cell counts as moved when its start changes, even if its span also changed.
            if (row != anchor.RowIndex || column != anchor.ColumnIndex)
            {
                moved++;
            }
            var cell = anchor.Cell;
            // A new cell record is made only when a span changes. Untouched cells keep their
            // reference, which the identity check after analysis relies on.
            if (rowSpan != anchor.RowSpan || columnSpan != anchor.ColumnSpan)
            {
                cell = cell with { RowSpan = rowSpan, ColumnSpan = columnSpan };
                recalculated++;
            }
            placements.Add(new GridPlacement(row, column, cell));
        }

        // Le nuove celle hanno sempre estensione singola; l'inserimento interno eredita le
        // estensioni calcolate nel passo precedente.
        if (operation == DocumentTableGridOperation.AppendRow)
        {
            // The appended row has index rows, one past the old last row, with one blank cell per
            // column.
            for (var column = 0; column < columns; column++)
            {
                placements.Add(new GridPlacement(rows, column, CreateBlankCell()));
            }
        }
        if (operation == DocumentTableGridOperation.AppendColumn)
        {
            for (var row = 0; row < rows; row++)
            {
                placements.Add(new GridPlacement(row, columns, CreateBlankCell()));
            }
        }
        if (insertRow)
        {
            foreach (var column in insertPositions)
            {
                placements.Add(new GridPlacement(index, column, CreateBlankCell()));
            }
        }
        if (insertColumn)
        {
            foreach (var row in insertPositions)
            {
                placements.Add(new GridPlacement(row, index, CreateBlankCell()));
            }
        }

        // Enumerable.Range makes a row with no placement still appear as an empty row, for example
        // one fully covered by vertical spans from above. expected is filled inside the selector
        // in the same row-major order that Analyze produces, and it is complete only after ToArray
        // runs the query.
        var byRow = placements.ToLookup(item => item.Row);
        var expected = new List<GridPlacement>(placements.Count);
        var resultRows = Enumerable.Range(0, newRows).Select(row =>
        {
            var ordered = byRow[row].OrderBy(item => item.Column).ToArray();
            expected.AddRange(ordered);
            return new DocumentTableRow(ordered.Select(item => item.Cell).ToArray().AsReadOnly());
        }).ToArray();
        // The with expression keeps every other table property and replaces only the rows.
        var result = table with { Rows = resultRows.AsReadOnly() };
        // The header count changes only when it is above 1 and a row is inserted or removed before
        // the header boundary. For example, with header 3, removing row 0 gives 2, while inserting
        // at index 3 leaves 3.
        if (table.HeaderRowCount > 1)
        {
            var header = table.HeaderRowCount;
            if (index < header && (insertRow || removeRow))
            {
                header += insertRow ? 1 : -1;
            }
            result = result.WithHeaderRowCount(header);
        }

        // Verifica indipendente sulla tabella appena composta: se la griglia generata non
        // coincide con le richieste, viene abortita senza esporre il documento nuovo.
        var after = DocumentTableLayout.Analyze(result);
        if (after.RowCount != newRows || after.ColumnCount != newColumns || after.Anchors.Count != expected.Count || (!after.HasVerticalSpans && result.Rows.Any(row => row.Cells.Sum(cell => cell.ColumnSpan) != newColumns)))
        {
            throw new InvalidDataException("La modifica non produce la griglia rettangolare attesa; sorgente conservata.");
        }
        // ReferenceEquals requires each anchor to hold exactly the planned cell instance, not
        // merely some cell at the right position.
        for (var position = 0; position < expected.Count; position++)
        {
            if (after.Anchors[position].RowIndex != expected[position].Row || after.Anchors[position].ColumnIndex != expected[position].Column || !ReferenceEquals(after.Anchors[position].Cell, expected[position].Cell))
            {
                throw new InvalidDataException("Un ancoraggio è stato spostato rispetto alla griglia richiesta; sorgente conservata.");
            }
        }
        return new DocumentTableGridChange(result, removed.AsReadOnly(), recalculated, moved);

        // Uses the captured index and returns true only when the anchor begins strictly before
        // index and ends strictly after it, so a cell ending at index-1 still gets a placeholder
        // beside it. A null anchor yields false, which also adds a placeholder.
        bool CoversPosition(DocumentTableAnchor? anchor, bool vertical)
        {
            if (anchor is null)
            {
                return false;
            }
            return vertical
                ? anchor.RowIndex < index && anchor.RowIndex + anchor.RowSpan > index
                : anchor.ColumnIndex < index && anchor.ColumnIndex + anchor.ColumnSpan > index;
        }
    }

    /// <summary>
    /// Every appended or inserted position receives its own instance, holding one empty paragraph
    /// in Normal style.
    /// </summary>
    internal static DocumentTableCell CreateBlankCell() => new([new("", ParagraphStyle.Normal)]);
    /// <summary>
    /// The planned target position of a cell in the new grid, collected before the rows are built.
    /// </summary>
    private sealed record GridPlacement(int Row, int Column, DocumentTableCell Cell);
}
