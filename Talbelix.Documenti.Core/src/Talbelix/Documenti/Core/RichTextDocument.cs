/*
 * Shared enumerations and table size limits for the rich-text document model. Some enums declare
 * aliases, such as ListKind.Bulleted and ParagraphStyle.Body, which compare equal to Bullet and
 * Normal.
 */
namespace Talbelix.Documenti.Core;

public enum DocumentLinkScope { Body, Note, TableCell }
public enum DocumentTextField { Title, Author, Subject, BookmarkText, PageNumber, PageCount, BookmarkPage }
public enum DocumentTextScope { Body, Note, TableCell }
public enum DocumentIndexReportKind { Contents, Analytical, Structured }
public enum DocumentPageField { PageNumber, PageCount }
public enum DocumentTableGridOperation { AppendRow, RemoveRow, AppendColumn, RemoveColumn, InsertRow, InsertColumn }
public enum CaseConversion { Upper, Lower, Title }
public enum DifferenceKind { Equal, Added, Removed }
/// <summary>
/// Bulleted has Bullet's value 1, so the two cannot be told apart at run time.
/// </summary>
public enum ListKind { None, Bullet, Numbered, Bulleted = Bullet }
public enum ParagraphAlignment { Left, Center, Right, Justify }
public enum TabStopAlignment { Left, Center, Right, Decimal }
public enum TabStopLeader { None, Dots, Dashes, Underline }

public enum ParagraphStyle
{
    /// <summary>
    /// Heading1 to Heading9 have values 1 to 9, so an int cast gives the level; the DAISY builder
    /// writes these as h1 to h6 and rejects anything deeper.
    /// </summary>
    Normal, Heading1, Heading2, Heading3, Heading4, Heading5, Heading6, Heading7, Heading8, Heading9,
    /// <summary>Another name for the body text (same value as Normal).</summary>
    Body = Normal
}

/// <summary>
/// Caps on table size, counted per table, per row and across a whole document.
/// </summary>
public static class DocumentTableLimits
{
    public const int MaximumTotalCells = 100_000;
    public const int MaximumRowsPerTable = 10_000;
    public const int MaximumTotalRows = 100_000;
    public const int MaximumVerticalSlotsPerDocument = 1_000_000;
    public const int MaximumPhysicalColumnsPerRow = 1_000;
}
