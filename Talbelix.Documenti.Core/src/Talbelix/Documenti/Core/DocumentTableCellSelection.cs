/*
 * Immutable value naming one table cell; equality compares table, row, column and document hash.
 */
namespace Talbelix.Documenti.Core
{
    public sealed record DocumentTableCellSelection(string TableId, int RowIndex, int ColumnIndex, string DocumentSha256);
}
