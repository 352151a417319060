/*
 * Converts an XHTML table element into the DocumentTable model and refuses any structure the model
 * cannot carry. Also holds the small context objects used when writing tables back out.
 * AnchorMatcher selects the tables and images tied to one paragraph index. TableContext and
 * RowCellContext turn each model row into a tr element and pass the row index on to the cell
 * renderer.
 */
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    /// <summary>
    /// Reads an XHTML table: rows directly under the table or in thead, tbody and tfoot, td and th
    /// cells with colspan and rowspan (covered positions are omitted, as in the model), a caption,
    /// and leading rows of column headers. Any other child element is refused rather than dropped.
    /// A cell's paragraph-like children become its paragraphs; a cell without them is one paragraph.
    /// </summary>
    private static DocumentTable ReadHtmlTable(XElement source, string id, int anchor, Func<XElement, Paragraph> paragraph, TableBudget budget)
    {
        var parts = source.Elements().ToArray();
        // A colgroup passes this check but adds no rows and no caption.
        if (parts.Any(static e => e.Name.LocalName is not ("caption" or "colgroup" or "thead" or "tbody" or "tfoot" or "tr")))
            throw new InvalidDataException("Struttura HTML della tabella non rappresentabile senza perdere contenuti.");
        // Rows are flattened in markup order. A tfoot written before a tbody therefore stays
        // before it in the model.
        var rows = parts.SelectMany(static e => e.Name.LocalName == "tr" ? [e] : e.Name.LocalName is "thead" or "tbody" or "tfoot" ? e.Elements() : []).ToList();
        // An empty table, too many rows, or any child of a row that is not a cell aborts the whole
        // read. None of these is skipped.
        if (rows.Count == 0 || rows.Count > DocumentTableLimits.MaximumRowsPerTable || rows.Any(DelegateCache.Instance.IsNotTableRow) || rows.Any(row => row.Elements().Any(DelegateCache.Instance.IsNotCellElement)))
            throw new InvalidDataException("Righe o celle HTML della tabella non rappresentabili senza perdere contenuti.");
        // The caption is kept only when one of its text nodes is not blank. Its trimmed string
        // value is used, so any inline markup inside the caption is lost.
        var caption = parts.FirstOrDefault(DelegateCache.Instance.IsCaptionElement) is { } element && element.DescendantNodes().OfType<XText>().Any(DelegateCache.Instance.IsNonBlankCaptionText) ? element.Value.Trim() : null;
        var model = rows.Select(row => new DocumentTableRow(row.Elements().Select(cell =>
        {
            // Each cell's paragraph-like children each become a paragraph. If there are none, the
            // whole cell is read as one paragraph through the same delegate.
            var blocks = cell.Elements().Where(CompoundFile.HtmlHeadingMapper.IsParagraphLike).ToArray();
            // colspan is capped at 1000, and rowspan at the table's row limit.
            return new DocumentTableCell(blocks.Length > 0 ? blocks.Select(paragraph).ToArray() : [paragraph(cell)], ReadSpanValue(cell.Attribute("colspan"), "colspan", 1000)) { RowSpan = ReadSpanValue(cell.Attribute("rowspan"), "rowspan", DocumentTableLimits.MaximumRowsPerTable) };
        }).ToArray())).ToArray();
        // The budget is charged only when some cell spans rows. It is charged as rows times the
        // widest row's summed colspans, so 3 rows whose widest sums to 4 reserves 12 slots.
        if (model.Any(row => row.Cells.Any(DelegateCache.Instance.IsRowSpanned))) budget.ReserveVerticalSlots(model.Length, model.Max(row => row.Cells.Sum(cell => cell.ColumnSpan)));
        var table = new DocumentTable(id, anchor, model, caption);
        // Header rows are counted from the top and stop at the first row that fails IsRowOfCells.
        // Header rows lower in the table are not counted.
        var headers = rows.TakeWhile(DelegateCache.Instance.IsRowOfCells).Count();
        return headers > 0 ? table.WithHeaderRowCount(headers) : table;
    }

    private sealed class AnchorMatcher
    {
        /// <summary>
        /// This field is mutable. It must be set to the paragraph being written before either match
        /// method is used.
        /// </summary>
        public int anchorIndex;
        public ExportState writer = null!;
        public Func<DocumentTable, bool>? tableFilter;
        public Func<DocumentImage, bool>? imageFilter;

        internal bool MatchesAnchorTable(DocumentTable table) => table.AnchorParagraphIndex == anchorIndex;
        internal bool MatchesAnchorImage(DocumentImage image) => image.AnchorParagraphIndex == anchorIndex;
    }
    private sealed class TableContext
    {
        public DocumentTable table = null!;
        public AnchorMatcher anchorMatcher = null!;

        internal XElement CreateTableRow(DocumentTableRow row, int rowIndex)
        {
            var rowCell = new RowCellContext { TableContext = this, RowIndex = rowIndex };
            return new(XhtmlNamespace + "tr", row.Cells.Select(rowCell.RenderCell));
        }
    }
    private sealed partial class RowCellContext
    {
        public int RowIndex;
        public TableContext TableContext = null!;
    }
}
