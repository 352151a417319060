/*
 * Converts plain text into XHTML or WordprocessingML inline nodes, decides whether an HTML table
 * cell is a column header, and declares small state structs for the partial formatter class. It
 * also defines chart records that render text summaries of a chart. Both text helpers normalise
 * CRLF and lone CR to LF before splitting, so every line-ending style yields the same lines.
 */
using System.Text;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed class HeaderCellFilter
    {
        public XElement row;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a th counts if its scope is "col", or if it has no
        /// scope and its row sits in a thead; a th with scope="row" inside thead gives false. row
        /// must be set first whenever scope is not "col".
        /// </summary>
        internal bool IsColumnHeader(XElement cell) => cell.Name.LocalName == "th" && (cell.Attribute("scope")?.Value == "col" || row.Parent?.Name.LocalName == "thead" && cell.Attribute("scope") is null);
    }

    private static IEnumerable<XNode> YieldLines(string text)
    {
        // For "a\r\nb\rc" this gives three lines: a, b, c.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // A br goes only between lines, so an empty string yields one empty text node and no
            // break.
            if (i > 0) yield return new XElement(XhtmlNamespace + "br");
            yield return new XText(lines[i]);
        }
    }

    private static IEnumerable<XElement> YieldSegments(string text)
    {
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0) yield return new XElement(WordNamespace + "br");
            string[] cells = lines[i].Split('\t');
            for (int j = 0; j < cells.Length; j++)
            {
                // Tabs inside a line become w:tab elements between the text runs.
                if (j > 0) yield return new XElement(WordNamespace + "tab");
                // xml:space="preserve" keeps leading and trailing spaces in each run.
                yield return new XElement(WordNamespace + "t", new object[] { new XAttribute(XNamespace.Xml + "space", "preserve"), cells[j] });
            }
        }
    }

    private struct FormattingState
    {
        public bool formatSeen;
        public InlineFormatting common;
        public StringBuilder template;
    }

    private struct ListState
    {
        public XElement listContainer;
        public XElement? currentItem;
        public List<XNode> pending;
    }

    private struct ElementContext
    {
        public XElement element;
    }

    private struct ParagraphBuffer
    {
        public List<Paragraph> paragraphs;
    }

    private struct ListItemBuffer
    {
        public List<XNode> pending;
        public XElement owner;
    }

    private struct DocumentRegistry
    {
        public int count;
        public HashSet<string> reserved;
        public Dictionary<string, ChapterBody> documents;
    }

    private struct CustomPropertiesContext
    {
        public XDocument xml;
        public List<string> warnings;
    }

    private struct StoryExportState
    {
        public DocumentPageLayout previous;
        public int context;
        public Dictionary<string, byte[]> files;
        public List<XElement> relationships;
        public XElement section;
    }
}

public sealed record StudyChartPoint(string X, IReadOnlyList<string> Values);

public sealed record StudyChartSeries(string Name, string Summary);

public sealed record StudyChartReport(string Title, string XAxis, string XOrder, IReadOnlyList<StudyChartSeries> Series, IReadOnlyList<StudyChartPoint> Points)
{
    /// <summary>
    /// Lines are title, axis label, order note, then one summary per series, joined with newlines.
    /// </summary>
    public string Overview => string.Join("\n", new[] { Title, $"Asse orizzontale. {XAxis}.", XOrder }.Concat(Series.Select(b => b.Summary)));
    /// <summary>
    /// The point number is shown 1-based, so index 0 of 5 points reads "Punto 1 di 5"; a null value
    /// is replaced by "dato mancante".
    /// </summary>
    public string DescribePoint(int index, int series) { var point = Points[index]; var info = Series[series]; return $"Punto {index + 1} di {Points.Count}. {XAxis}, {point.X}. {info.Name}, {point.Values[series] ?? "dato mancante"}."; }
}
