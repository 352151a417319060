/*
 * Writes paragraphs as WordprocessingML. Each paragraph gets a pPr with optional bidi and a jc
 * alignment. Each run becomes a simple PAGE or NUMPAGES field when its paragraph and run index
 * appear in fields, and otherwise a plain or hyperlinked run. HyperlinkWriter gives each distinct
 * link target one relationship id, so one writer and its collections must span the whole story.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed class HyperlinkWriter
    {
        public Dictionary<string, string> linkIds = null!;
        public List<XElement> storyRelationships = null!;

        internal XElement CreateHyperlinkRun(InlineSpan span)
        {
            var run = new XElement(WordNamespace + "r", RichDocumentFormats.CreateRunProperties(span.Formatting), RichDocumentFormats.YieldSegments(span.Text));
            // A run without a link is returned bare, with no relationship added.
            if (span.Link is null) return run;
            if (!linkIds.TryGetValue(span.Link, out var id))
            {
                // Ids follow the dictionary's size, so the first distinct target is "link1" and
                // the second "link2". A repeated target reuses its id.
                id = "link" + (linkIds.Count + 1).ToString(CultureInfo.InvariantCulture);
                linkIds[span.Link] = id;
                var relationship = CreateRelationship(id, RelationshipsNamespace + "hyperlink", span.Link);
                // Every hyperlink relationship is marked External.
                relationship.Add(new XAttribute("TargetMode", "External"));
                storyRelationships.Add(relationship);
            }
            return new XElement(WordNamespace + "hyperlink", new XAttribute(RelationshipsNamespace + "id", id), run);
        }
    }
    private sealed class ParagraphRenderer
    {
        public Dictionary<(int Paragraph, int Run), DocumentPageFieldReference> fields = null!;
        public HyperlinkWriter hyperlinkWriter = null!;

        /// <summary>
        /// Alignment defaults to Left and is written lower-cased, for example "left".
        /// </summary>
        public XElement CreateParagraph(Paragraph paragraph, int paragraphIndex)
            => new(WordNamespace + "p",
            new XElement(WordNamespace + "pPr", paragraph.Formatting?.RightToLeft ?? false
                ? new XElement(WordNamespace + "bidi") : null, new XElement(WordNamespace + "jc", new XAttribute(WordNamespace + "val",
                (paragraph.Formatting?.Alignment ?? ParagraphAlignment.Left).ToString().ToLowerInvariant()))),
                paragraph.EffectiveRuns.Select((span, index) => fields.TryGetValue((paragraphIndex, index), out var field)
                ? new XElement(WordNamespace + "fldSimple", new XAttribute(WordNamespace + "instr", field.Field == DocumentPageField.PageNumber ? "PAGE" : "NUMPAGES"),
                    new XAttribute(WordNamespace + "dirty", true), new XElement(WordNamespace + "r", RichDocumentFormats.CreateRunProperties(span.Formatting), new XElement(WordNamespace +
                        "t", "1"))) : hyperlinkWriter.CreateHyperlinkRun(span)));
    }
}
