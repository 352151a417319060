using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    /// <summary>
    /// Selects tables and images anchored to the paragraph at anchorIndex.
    /// </summary>
    private sealed class AnchorMatcher
    {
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

        /// <summary>
        /// One context per row lets each cell render with its row index.
        /// </summary>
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
