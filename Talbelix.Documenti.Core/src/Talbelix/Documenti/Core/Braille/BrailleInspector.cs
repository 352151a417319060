/*
 * Turns a paginated Braille document and a page, row and column position into a description of one
 * cell: its Unicode character, raised dots, row role, placement and source coordinates. Every
 * public entry point first resolves the page through PageIndex, which checks the options, the page
 * count and the row and column range, and rejects duplicate page numbers. Inspect takes a table
 * path when the row carries TableCells and a plain-text path otherwise. Move, MoveRows and
 * MovePages treat the pages as one linear sequence and clamp at its ends. DescribePage runs
 * Inspect on every cell of a page and joins the Describe texts.
 */
namespace Talbelix.Documenti.Core.Braille;

using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrailleColumnTablePreparation;

/// <summary>
/// Result of Inspect. Dots holds 1-based dot numbers in ascending order. TranslatedCellNumber is
/// the 1-based position of the cell within its translated row, or null when the cell is not
/// translated text.
/// </summary>
public sealed record BrailleCellInspection(
    BrailleCellPosition Position,
    char Cell,
    IReadOnlyList<int> Dots,
    string RowRole,
    string Placement,
    int? SourceParagraph,
    int? SourceLine,
    int? TranslatedCellNumber)
{
    /// <summary>
    /// Only the plain-text path of Inspect sets this. Unlike the table properties below, it has no
    /// per-property JsonIgnore.
    /// </summary>
    public BrailleOriginalPageStart? OriginalPage { get; init; }

    /// <summary>
    /// The table properties are set only by the table path of Inspect, and each one is left out of
    /// JSON while it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BrailleTableCellSpan? TableCell { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RepeatedTableHeader { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TableContinuationPart { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TableContinuationParts { get; init; }

    /// <summary>
    /// Builds the Italian sentence by appending each optional clause only when its value is
    /// present. For example, ColumnSpan 3 starting at Column 2 gives "colonne 2 a 4", and RowSpan 2
    /// starting at Row 5 gives "righe 5 a 6".
    /// </summary>
    public string Describe()
    {
        return
            $"Pagina {Position.Page}, riga {Position.Row}, colonna {Position.Column}. " +
            $"{BrailleInspector.DescribePattern(Cell)}. " +
            $"Unicode U+{(int)Cell:X4}. Ruolo della riga: {RowRole}. {Placement}. " +
            (SourceParagraph is { } paragraph ? $"Paragrafo di riferimento della riga: {paragraph}. " : "") +
            (SourceLine is { } line ? $"Riga della traduzione non impaginata: {line}. " : "") +
            (OriginalPage is { } page ? $"Pagina del testo originale: {page.Label}, indicata dal paragrafo {page.Paragraph}. " : "") +
            (TableContinuationPart is { } part ? $"Porzione {part} di {TableContinuationParts} della riga tabellare originale, continuata su più pagine. " : "") +
            (RepeatedTableHeader == true ? "Intestazione ripetuta per orientamento nella pagina, copia aggiunta distinta dal contenuto originale. " : "") +
            (TableCell is { } table
                ? (table.IsCaption
                    ? $"Didascalia della tabella {table.TableId}. "
                    : $"Tabella {table.TableId}, riga {table.Row}, " +
                      (table.ColumnSpan is > 1
                          ? $"cella unita dalle colonne {table.Column} a {table.Column + table.ColumnSpan.Value - 1}. "
                          : $"colonna {table.Column}. "))
                  + (table.RowSpan is > 1
                      ? $"Cella unita dalle righe {table.Row} a {table.Row + table.RowSpan.Value - 1}. "
                      : "")
                  + (table.LayoutRow is int displayedRow && displayedRow != table.Row
                      ? $"Porzione impaginata della riga logica {displayedRow}. "
                      : "")
                  + (table.SourceSegment is int segment ? $"Parte {segment} del paragrafo. " : "")
                  + (table.Paragraph > 0
                      ? (table.IsMath == true
                          ? $"Paragrafo {table.Paragraph}, formula matematica con profilo it-math-monza-subset-0.2. "
                          : $"Paragrafo {table.Paragraph}, riga nativa {table.Line} della cella. ")
                      : "Spazio senza paragrafo sorgente. ")
                : "")
            + (TranslatedCellNumber is { } cell
                ? $"Cella {cell} della riga tradotta, distinta dai caratteri del testo originale."
                : "Questa posizione non corrisponde a una cella del testo tradotto.");
    }
}

public static class BrailleInspector
{
    /// <summary>
    /// Only the Unicode Braille block is accepted. The offset from U+2800 is a bit mask in which
    /// bit k-1 means dot k is raised. For example, U+2805 gives mask 5, so bits 0 and 2 are set and
    /// the dots are 1 and 3. U+2800 gives an empty list.
    /// </summary>
    public static IReadOnlyList<int> Dots(char cell)
    {
        if (cell is < '\u2800' or > '\u28FF')
        {
            throw new BraillePreparationException("La posizione richiesta non contiene una cella Braille Unicode.");
        }

        var mask = cell - '\u2800';
        return Array.AsReadOnly(Enumerable.Range(1, 8).Where(dot => (mask & (1 << (dot - 1))) != 0).ToArray());
    }

    /// <summary>
    /// Produces one of three forms depending on the number of dots. A character outside the Braille
    /// block throws through Dots.
    /// </summary>
    public static string DescribePattern(char cell)
    {
        var dots = Dots(cell);
        return dots.Count == 0 ? "Cella vuota, nessun punto" :
            dots.Count == 1 ? $"Punto {dots[0]}" :
            "Punti " + string.Join(", ", dots);
    }

    public static BrailleCellInspection Inspect(PaginatedBraille document, BrailleCellPosition position)
    {
        var pageIndex = PageIndex(document, position);
        // Take(2) is enough to tell a unique row apart from a missing or duplicated row number
        // without scanning further. Zero matches and two matches are both rejected.
        var matchingRows = document.Pages[pageIndex].Rows.Where(row => row.Number == position.Row).Take(2).ToArray();
        if (matchingRows.Length != 1)
        {
            throw new BraillePreparationException("Riga mancante o numerata più volte: impossibile individuare una posizione univoca.");
        }
        var row = matchingRows[0];
        var options = document.Options;
        // A row that names an original page must have a source paragraph at or after the paragraph
        // that opens that page. A null paragraph is rejected.
        if (row.OriginalPage is { } originalPageReference)
        {
            BrailleOriginalPages.ValidateReference(originalPageReference);
            if (row.SourceParagraph is not int originalParagraph || originalParagraph < originalPageReference.Paragraph)
            {
                throw new BraillePreparationException("Riferimento originale incoerente con il paragrafo della riga.");
            }
        }

        // PageIndex has already bounded the column by CellsPerLine, so this width check keeps
        // row.Cells[position.Column - 1] in range.
        if (row.Cells.Length != options.CellsPerLine)
        {
            throw new BraillePreparationException("La larghezza della riga non corrisponde al documento.");
        }
        // Repeated-header and continuation metadata are accepted only on rows that also carry
        // table cells.
        if ((row.RepeatedTableHeader == true
             || row.TableContinuationPart.HasValue
             || row.TableContinuationParts.HasValue)
            && row.TableCells is null)
        {
            throw new BraillePreparationException("Intestazione ripetuta senza provenienza tabellare.");
        }
        if (row.TableCells is { } tableCells)
        {
            // The slice result is discarded, so this call matters only for any exception it raises
            // on the row.
            _ = BrailleColumnTables.Slice(row, options);
            ContinuationHelpers.ValidateRowContinuation(document, row, document.Pages[pageIndex]);
            // A table cell covers columns StartColumn through StartColumn + Width - 1. For
            // example, StartColumn 5 and Width 4 cover columns 5 to 8. The long cast keeps the sum
            // from overflowing. Overlapping table cells make SingleOrDefault throw.
            var table = tableCells.SingleOrDefault(cell =>
                position.Column >= cell.StartColumn
                && (long)position.Column < cell.StartColumn + cell.Width);
            if (table is not null)
            {
                ParagraphMapper.ValidateTableCell(document, row, table);
                BrailleColumnTables.VerifyMathEvidence(document, row, table);
            }
            // Only the first SourceCellCount columns of a table cell are translated text. With
            // StartColumn 5 and SourceCellCount 3, columns 5 to 7 are text. Column 8 is the hyphen
            // when GeneratedHyphen is set and padding otherwise.
            var isTable = table is not null && position.Column - table.StartColumn < table.SourceCellCount;
            var isHyphen = table is not null && table.GeneratedHyphen is not null
                           && position.Column == table.StartColumn + table.SourceCellCount;
            var cellValue = row.Cells[position.Column - 1];
            var tablePlacement = table is null
                ? "Margine o separazione fra colonne della tabella"
                : isHyphen
                    ? "Trattino aggiunto dalla sillabazione della cella tabellare, distinto dalle celle originali"
                    : isTable
                        ? (table.IsMath == true
                            ? "Cella della formula matematica tabellare, trascritta dal motore matematico gestito"
                            : "Cella del testo tabellare tradotto")
                        : "Riempimento della colonna, distinto dal testo tabellare";
            // On this path the paragraph and line stay null, because the table cell carries its
            // own. The translated number is SourceCellOffset + (Column - StartColumn) + 1; for
            // example, offset 10, column 6 and start 5 give 12. RepeatedTableHeader is reduced to
            // true or null so that a false value is left out.
            return new BrailleCellInspection(
                position,
                cellValue,
                Dots(cellValue),
                row.Role,
                tablePlacement,
                null,
                null,
                isTable ? table!.SourceCellOffset + position.Column - table.StartColumn + 1 : null)
            {
                TableCell = table,
                RepeatedTableHeader = row.RepeatedTableHeader is true ? true : null,
                TableContinuationPart = row.TableContinuationPart,
                TableContinuationParts = row.TableContinuationParts
            };
        }
        // Without an explicit column, content starts just after the left margin. For example,
        // LeftMargin 2 gives column 3.
        var sourceContentColumn = row.SourceContentColumn ?? (options.LeftMargin + 1);
        // The long casts keep the sums from overflowing int. Translated content must end within
        // CellsPerLine, its offset plus count must fit in int, and a line or paragraph number that
        // is present must be at least 1.
        if (row.SourceCellCount < 0
            || row.SourceCellOffset < 0
            || sourceContentColumn < 1
            || sourceContentColumn > options.CellsPerLine
            || (long)sourceContentColumn + row.SourceCellCount - 1 > options.CellsPerLine
            || (long)row.SourceCellOffset + row.SourceCellCount > int.MaxValue
            || row.SourceLine is < 1
            || row.SourceParagraph is < 1)
        {
            throw new BraillePreparationException("Le coordinate del contenuto tradotto nella riga non sono valide.");
        }
        // A generated hyphen must be a non-blank Braille cell on a row with a source line and at
        // least two content cells. It must sit in the column right after the content, inside the
        // right margin. For example, content at column 3 with count 5 fills columns 3 to 7, so the
        // hyphen is expected at column 8, which is Cells[7].
        if (row.GeneratedHyphen is { } hyphen
            && (hyphen is < '\u2800' or > '\u28FF' or '\u2800'
                || row.SourceLine is null
                || row.SourceCellCount < 2
                || sourceContentColumn + row.SourceCellCount > options.CellsPerLine - options.RightMargin
                || row.Cells[sourceContentColumn + row.SourceCellCount - 1] != hyphen))
        {
            throw new BraillePreparationException("Trattino di sillabazione incoerente con il contenuto della riga.");
        }

        // The hyphen column is the one immediately following the content cells, matching the
        // validation above.
        var isGeneratedHyphen = row.GeneratedHyphen is not null && position.Column == sourceContentColumn + row.SourceCellCount;
        var hasSourceCoordinates = row.SourceLine is not null || row.SourceParagraph is not null;
        // A cell counts as translated text only when the row has source coordinates and the column
        // falls inside the content range.
        var isTranslatedText = hasSourceCoordinates && position.Column >= sourceContentColumn
                               && position.Column - sourceContentColumn < row.SourceCellCount;
        // The result is 1-based within the translated line. For example, offset 0, content column
        // 3 and column 3 give 1. The checked block makes overflow throw instead of wrapping.
        var translatedCell = !isTranslatedText
            ? (int?)null
            : checked(row.SourceCellOffset + position.Column - sourceContentColumn + 1);
        // The margins are tested first, so a margin cell is never classed as text. For example,
        // with TopMargin 1, row 1 is always "Margine superiore". The last fallback names the row
        // role.
        var placement =
            position.Row <= options.TopMargin ? "Margine superiore" :
            position.Row > options.LinesPerPage - options.BottomMargin ? "Margine inferiore" :
            position.Column <= options.LeftMargin ? "Margine sinistro" :
            position.Column > options.CellsPerLine - options.RightMargin ? "Margine destro" :
            row.Role == "riferimento pagina originale" ? "Cella del riferimento aggiunto alla pagina originale" :
            isGeneratedHyphen ? "Trattino aggiunto dalla sillabazione, distinto dalle celle originali" :
            isTranslatedText ? "Cella del testo tradotto" :
            hasSourceCoordinates ? "Spazio di impaginazione, rientro o allineamento" :
            $"Cella di {row.Role}";
        var cell = row.Cells[position.Column - 1];
        return new BrailleCellInspection(
            position,
            cell,
            Dots(cell),
            row.Role,
            placement,
            row.SourceParagraph,
            row.SourceLine,
            translatedCell)
        {
            OriginalPage = row.OriginalPage
        };
    }

    /// <summary>
    /// Positions become one linear index in list order: pageIndex * cellsPerPage + (row - 1) *
    /// columns + column - 1. With 40 columns and 25 rows, page index 1, row 2, column 3 gives 1042.
    /// A delta of -50 gives 992, which is page index 0, row 25, column 33.
    /// </summary>
    public static BrailleCellPosition Move(PaginatedBraille document, BrailleCellPosition position, long deltaCells)
    {
        var pageIndex = PageIndex(document, position);
        var columns = document.Options.CellsPerLine;
        var rows = document.Options.LinesPerPage;
        var cellsPerPage = (long)columns * rows;
        var absoluteCell = pageIndex * cellsPerPage
                           + (position.Row - 1L) * columns + position.Column - 1L;
        var maximum = document.Pages.Count * cellsPerPage;
        // The delta is clamped so the target stays between the first cell of the first page and
        // the last cell of the last page.
        var target = absoluteCell + Math.Clamp(deltaCells, -absoluteCell, maximum - absoluteCell - 1L);
        return new BrailleCellPosition(
            document.Pages[(int)(target / cellsPerPage)].Number,
            (int)(target % cellsPerPage / columns) + 1,
            (int)(target % columns) + 1);
    }

    /// <summary>
    /// Moves by whole rows across page boundaries and keeps the column. The row index is linear and
    /// clamped like the cell index in Move.
    /// </summary>
    public static BrailleCellPosition MoveRows(PaginatedBraille document, BrailleCellPosition position, long deltaRows)
    {
        var pageIndex = PageIndex(document, position);
        var rows = document.Options.LinesPerPage;
        var absoluteRow = (long)pageIndex * rows + position.Row - 1L;
        var target = absoluteRow + Math.Clamp(deltaRows, -absoluteRow, (long)document.Pages.Count * rows - absoluteRow - 1L);
        return new BrailleCellPosition(
            document.Pages[(int)(target / rows)].Number,
            (int)(target % rows) + 1,
            position.Column);
    }

    /// <summary>
    /// Keeps the row and column and clamps the target to the first or last page in the list.
    /// </summary>
    public static BrailleCellPosition MovePages(PaginatedBraille document, BrailleCellPosition position, long deltaPages)
    {
        var pageIndex = PageIndex(document, position);
        var target = pageIndex + Math.Clamp(deltaPages, -pageIndex, document.Pages.Count - pageIndex - 1L);
        return position with { Page = document.Pages[(int)target].Number };
    }

    public static string DescribePage(PaginatedBraille document, int pageNumber)
    {
        // Row 1 and column 1 are placeholders that only let PageIndex validate and find the page.
        var pageIndex = PageIndex(document, new BrailleCellPosition(pageNumber, 1, 1));
        var text = new StringBuilder("Descrizione digitale delle celle Braille. Questa ispezione descrive punti e coordinate; non certifica traduzione linguistica, stampante o qualità tattile.\n\n");
        foreach (var row in document.Pages[pageIndex].Rows)
        {
            for (var column = 1; column <= document.Options.CellsPerLine; column++)
            {
                // Each cell goes through a full Inspect, so every row check is repeated for every
                // column.
                var description = Inspect(document, new BrailleCellPosition(pageNumber, row.Number, column)).Describe();
                // The size is tested before appending, so the text never grows past 8 * 1024 *
                // 1024 characters plus one newline.
                if (text.Length + description.Length + 1 > 8 * 1024 * 1024)
                {
                    throw new BraillePreparationException("La descrizione supera il limite di otto milioni di caratteri. Ispezionare singole celle.");
                }
                text.AppendLine(description);
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Returns the index of the page in the list, not its page number. The loop scans every page
    /// instead of stopping at the first match, so that a duplicate number is detected.
    /// </summary>
    private static int PageIndex(PaginatedBraille document, BrailleCellPosition position)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(position);
        BraillePaginator.ValidateOptions(document.Options);
        var pages = document.Pages.Count;
        // The page count must be between 1 and 10,000, and the row and column must lie within
        // LinesPerPage and CellsPerLine.
        if (pages is < 1 or > 10_000
            || position.Row < 1 || position.Row > document.Options.LinesPerPage
            || position.Column < 1 || position.Column > document.Options.CellsPerLine)
        {
            throw new BraillePreparationException("Pagina, riga o colonna fuori dal documento Braille.");
        }
        var found = -1;
        for (var i = 0; i < document.Pages.Count; i++)
        {
            if (document.Pages[i].Number == position.Page)
            {
                if (found >= 0)
                {
                    throw new BraillePreparationException("Il numero di pagina è duplicato: ispezionare l'anteprima originale prima delle copie di stampa.");
                }
                found = i;
            }
        }
        return found >= 0
            ? found
            : throw new BraillePreparationException("Il numero di pagina richiesto non è presente nell'anteprima.");
    }
}
