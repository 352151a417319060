/*
 * Reads and writes the XHTML side of rich documents. The parsing helpers turn CSS lengths and
 * style attributes into numbers and maps, recognise EPUB note references and endnotes, and load
 * HTML as depth-limited XML with DTDs ignored. ReservedAnchors rewrites cross-chapter links in
 * place into "#id" anchors. ExportState carries the counters and id maps shared while writing. It
 * turns paragraphs into styled elements with bookmark spans, links and note references, and groups
 * list items into ul and ol elements. Paragraphs must therefore be appended in order, with the
 * list state passed along from one to the next.
 */
using System.Globalization;
using System.Text.Json;
using CompoundFile;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    /// <summary>
    /// Reads a CSS length or a numeric attribute ("12pt", "18px", "1.15", "-18pt"); units
    /// other than pt/px, non-finite or unreadable values give the fallback value.
    /// </summary>
    internal static double ParseCssLength(string? value, double fallback)
    {
        // Trimming and lower-casing make " 12PT " read like "12pt". Null or whitespace-only input
        // returns the fallback.
        var text = value?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(text)) return fallback;
        // Only a pt or px suffix is removed. For example, "18px" becomes "18" and "1.15" passes
        // unchanged, and ParseFiniteDouble decides whether any other text gives the fallback.
        if (text.EndsWith("pt", StringComparison.Ordinal) || text.EndsWith("px", StringComparison.Ordinal)) text = text[..^2].TrimEnd();
        return ParseFiniteDouble(text, fallback);
    }

    /// <summary>
    /// Splits the style attribute into "name: value" properties; names are lower-cased and
    /// the last declaration of a property wins.
    /// </summary>
    internal static Dictionary<string, string> ParseInlineStyle(string? style)
        => (style ?? "").Split(';').Select(DelegateCache.Instance.SplitKeyValue).Where(DelegateCache.Instance.HasTwoParts)
            .GroupBy(DelegateCache.Instance.GetNormalizedKey, StringComparer.Ordinal)
            .ToDictionary(DelegateCache.Instance.GetElementGroupKey, DelegateCache.Instance.CountElementGroup, StringComparer.Ordinal);

    /// <summary>
    /// epub:type is a space-separated list. A missing attribute yields an empty sequence, not null.
    /// </summary>
    private static IEnumerable<string> EpubTypes(XElement element)
        => ((string?)element.Attribute(Epub + "type") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Note reference: epub:type="noteref" or role="doc-noteref".</summary>
    internal static bool IsNoteReferenceAnchor(XElement element)
        => element.Name.LocalName == "a" && (EpubTypes(element).Contains("noteref") || (string?)element.Attribute("role") == "doc-noteref");

    /// <summary>Endnote: epub:type endnote/rearnote or role="doc-endnote".</summary>
    private static bool IsEndnoteBlock(XElement block)
        => EpubTypes(block).Any(t => t is "endnote" or "rearnote") || (string?)block.Attribute("role") == "doc-endnote";

    /// <summary>
    /// Reads the HTML as well-formed XML (XHTML): the DOCTYPE is ignored, no external entity
    /// is resolved and nesting stays limited as for the parts of archives.
    /// </summary>
    private static XDocument LoadHtmlXml(MemoryStream buffer)
    {
        // DTDs are ignored and there is no resolver, so no external entity is fetched. Input is
        // capped at 8 × 1048576 characters, and entity expansion at 1024 characters.
        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = 8 * 1048576, MaxCharactersFromEntities = 1024 };
        try
        {
            // A first pass only reads the stream to reject nesting deeper than 128 before any tree
            // is built. This depth error is not an XmlException, so the catch below does not wrap
            // it.
            using (var measuring = System.Xml.XmlReader.Create(buffer, settings)) while (measuring.Read()) if (measuring.Depth > 128) throw new InvalidDataException("XML con annidamento eccessivo.");
            // The measuring pass consumed the stream. Without rewinding, the second reader would
            // start at the end.
            buffer.Position = 0;
            using var reader = System.Xml.XmlReader.Create(buffer, settings);
            // Whitespace is preserved because text nodes are paragraph content, and exported
            // paragraphs use pre-wrap.
            return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (System.Xml.XmlException exception)
        {
            // XML syntax errors and violations of the reader limits above surface as XmlException
            // and are rewrapped here.
            throw new InvalidDataException("Il file HTML non è XHTML ben formato: salvarlo come XHTML e riprovare.", exception);
        }
    }

    /// <summary>
    /// Links between chapters: every reference to another chapter of the EPUB points to an anchor
    /// unique in the book (the existing one if portable, otherwise a new one) and becomes "#anchor".
    /// Returns the anchors thus reserved.
    /// </summary>
    private static IReadOnlySet<string> ReservedAnchors(List<SpineItem> chapters, List<string> warnings)
    {
        // The registry keeps one parsed body per chapter path, and the first chapter seen for a
        // path wins. It also keeps the set of attribute values already in use.
        var registry = new DocumentRegistry { reserved = new HashSet<string>(StringComparer.Ordinal), documents = new Dictionary<string, ChapterBody>(StringComparer.Ordinal) };
        foreach (var chapter in chapters) if (!registry.documents.ContainsKey(chapter.Path)) registry.documents.Add(chapter.Path, DelegateCache.Instance.BuildChapterBody(chapter));
        // Values from every body are reserved before any link is rewritten. The registry holding
        // them is what CreateUniqueId later receives.
        foreach (var body in registry.documents.Values) foreach (var attribute in DelegateCache.Instance.GetBodyElements(body).SelectMany(DelegateCache.Instance.GetFilteredAttributes)) registry.reserved.Add(attribute.Value);
        var anchors = new HashSet<string>(StringComparer.Ordinal);
        // Both loops enumerate snapshots, because attributes are changed inside the loop and the
        // registry is passed by ref.
        foreach (var (path, chapter) in registry.documents.ToArray())
            foreach (var link in chapter.Body.Descendants().Where(DelegateCache.Instance.IsTopLevelLink).ToArray())
            {
                var href = (string?)link.Attribute("href");
                // Missing hrefs, same-page fragments and URIs accepted by IsSafeUri are left
                // untouched. Only the remaining hrefs are resolved as chapter links.
                if (href is null || href.StartsWith('#') || IsSafeUri(href)) continue;
                var target = ResolveInternalLink(path, href, ref registry);
                // An unresolved link keeps its original href and only adds a warning.
                if (target is null) { warnings.Add("Collegamento a un capitolo EPUB non risolto: " + href + "."); continue; }
                var name = (string?)target.Attribute("id");
                // An existing id is reused only if it is a portable bookmark. Otherwise a new
                // prefixed unique id replaces it on the target element.
                if (name is null || !DocumentInternalLinks.IsPortableBookmark(name)) { name = CreateUniqueId("epub_ancora_", ref registry); target.SetAttributeValue("id", name); }
                link.SetAttributeValue("href", "#" + name);
                anchors.Add(name);
            }
        // The returned set holds only the anchors that links now point to, not every reserved
        // value.
        return anchors;
    }

    private sealed class ExportState
    {
        /// <summary>
        /// Ids listed here are written verbatim as bookmark span ids and are skipped when numbering
        /// note references.
        /// </summary>
        public HashSet<string> contentsTargets = null!;
        public DocumentContent document = null!;
        public IReadOnlyDictionary<string, string> imagePaths = null!;
        public HashSet<string> hiddenChapterMarkers = null!;
        public Dictionary<string, string> internalIds = null!;
        /// <summary>
        /// This counter is shared by every paragraph written with this state. Generated
        /// "tdoc-bookmark-N" ids therefore do not repeat within one export.
        /// </summary>
        public int bookmarkSequence;
        public IReadOnlyDictionary<string, int> internalTargets = null!;
        public Dictionary<string, string> noteIds = null!;
        /// <summary>
        /// This counter is also shared across paragraphs. Each note reference takes the next free
        /// number.
        /// </summary>
        public int noteReferenceSequence;
        /// <summary>
        /// Maps each note id to the reference ids created for it, in writing order. A note cited
        /// twice gets two entries.
        /// </summary>
        public Dictionary<string, List<string>> noteReferences = null!;

        internal bool IsNotContentsTarget(string id) => !contentsTargets.Contains(id);

        internal XElement CreateImageElement(string imageId)
        {
            // A missing image, or a null image list, throws. imagePaths must also contain the id.
            var image = document.Images?.FirstOrDefault(image => image.Id == imageId)
                ?? throw new InvalidDataException("Riferimento immagine mancante.");
            return new XElement(XhtmlNamespace + "img", new XAttribute("src", imagePaths[imageId]),
                new XAttribute("alt", image.AltText), new XAttribute("width", FormatNumber(image.Width)),
                new XAttribute("height", FormatNumber(image.Height)));
        }
        public XElement CreateParagraphElement(Paragraph paragraph, string? id = null, string? contentsTarget = null)
        {
            var formatting = paragraph.Formatting;
            // pre-wrap always comes first, so spaces and line breaks in the runs survive.
            var style = "white-space: pre-wrap";
            // Lengths are written in pt and line-height without a unit, matching what
            // ParseCssLength reads back. For example, IndentLeft 18 gives "margin-left:18pt".
            if (formatting != null)
                style += "; text-align:" + formatting.Alignment.ToString().ToLowerInvariant()
                    + "; margin-left:" + FormatNumber(formatting.IndentLeft)
                    + "pt; margin-right:" + FormatNumber(formatting.IndentRight)
                    + "pt; text-indent:" + FormatNumber(formatting.FirstLineIndent)
                    + "pt; margin-top:" + FormatNumber(formatting.SpaceBefore)
                    + "pt; margin-bottom:" + FormatNumber(formatting.SpaceAfter)
                    + "pt; line-height:" + FormatNumber(formatting.LineHeight);
            if (paragraph.PageBreakBefore) style += "; break-before:page; page-break-before:always";
            var htmlName = HtmlHeadingMapper.StyleToTagName(paragraph.Style);
            // Bold is added for every style ordered after Heading6 in the enum.
            if (paragraph.Style > ParagraphStyle.Heading6) style += "; font-weight:bold";
            // List and tab settings are carried in data-* attributes, and detailed tab stops are
            // stored as JSON. A null entry in the content list adds nothing to the element.
            var result = new XElement(XhtmlNamespace + htmlName, HtmlHeadingMapper.StyleAttributes(paragraph.Style), id is null ? null :
                new XAttribute("id", id), new XAttribute("style", style), formatting?.RightToLeft == true ?
                new XAttribute("dir", "rtl") : null, formatting is { ListKind: not ListKind.None } ?
                new XAttribute("data-list-kind", formatting.ListKind) : null, formatting is null ? null :
                new XAttribute("data-list-level", formatting.ListLevel), formatting?.ListStartNumber is { } listStart ?
                new XAttribute("data-list-start-number", listStart) : null, formatting?.ListSequenceId is { } listSequence ?
                new XAttribute("data-list-sequence-id", listSequence) : null, formatting?.TabStops is { } tabStops ?
                new XAttribute("data-tab-stops", string.Join(",", tabStops.Select(FormatNumber))) : null,
                formatting?.DetailedTabStops is { } detailedTabStops ? new XAttribute("data-tab-definitions",
                    JsonSerializer.Serialize(detailedTabStops)) : null);
            // Hidden chapter markers get no span. A contents target keeps its own name, a mapped
            // name takes its mapped id, and any other name gets a new sequential id. The original
            // name stays in data-bookmark.
            foreach (var bookmarkName in (paragraph.Bookmarks ?? []).Where(IsNotHiddenChapterMarker))
            {
                result.Add(new XElement(XhtmlNamespace + "span", new XAttribute("id",
                    contentsTargets.Contains(bookmarkName) ? bookmarkName : internalIds.TryGetValue(bookmarkName, out var htmlId)
                        ? htmlId : "tdoc-bookmark-" + (++bookmarkSequence).ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("data-bookmark", bookmarkName)));
            }
            // With a contents target, every run goes inside one a element appended to the
            // paragraph. Otherwise link is the paragraph element itself.
            var link = contentsTarget is null ? result : new XElement(XhtmlNamespace + "a", new XAttribute("href", "#" + contentsTarget));
            if (contentsTarget is not null) result.Add(link);
            foreach (var span in paragraph.EffectiveRuns)
            {
                // A formula replaces the run's text rather than adding to it.
                var formula = span.Formula is null ? null : DocumentMath.ToMathMlElement(span.Formula);
                var run = new XElement(XhtmlNamespace + "span",
                    RichDocumentFormats.BuildInlineStyle(span.Formatting) is { Length: > 0 } runStyle ? new XAttribute("style", runStyle) : null,
                    span.Formatting?.Language is { } language ? new XAttribute("lang", language) : null,
                    formula ?? (object)RichDocumentFormats.CreateTextNodes(span.Text));
                if (span.ImageId is { } imageId) run.Add(CreateImageElement(imageId));
                // A bookmark link becomes a fragment only if its bookmark is among
                // internalTargets, using the mapped HTML id when there is one. Other links are
                // kept only if IsSafeUri accepts them, otherwise the run stays plain.
                var target = span.Link is { } href && DocumentInternalLinks.TryGetBookmark(href,
                            out var bookmark) && internalTargets.ContainsKey(bookmark)
                        ? "#" + (internalIds.TryGetValue(bookmark, out var internalId) ? internalId : bookmark)
                        : span.Link is { } plain && RichDocumentFormats.IsSafeUri(plain) ? plain : null;
                var content = target is not null
                        ? new XElement(XhtmlNamespace + "a", new XAttribute("href", target), run) : run;
                link.Add(content);
                // Note references are added to the paragraph, not to the contents link, so they
                // follow that link element. Notes missing from noteIds get no reference.
                if (span.NoteId is { } noteId && noteIds.TryGetValue(noteId, out var noteTarget))
                {
                    string referenceId;
                    // Numbers that would clash with a contents target id are skipped. For example,
                    // if "tdoc-note-ref-3" is taken, the next reference becomes "tdoc-note-ref-4".
                    do referenceId = "tdoc-note-ref-" + (++noteReferenceSequence).ToString(CultureInfo.InvariantCulture);
                    while (contentsTargets.Contains(referenceId));
                    if (!noteReferences.TryGetValue(noteId, out var references))
                        noteReferences.Add(noteId, references = []);
                    references.Add(referenceId);
                    // The visible label is the note target id without its first five characters,
                    // shown in brackets.
                    result.Add(new XElement(XhtmlNamespace + "a", new XAttribute("id", referenceId),
                        new XAttribute(Epub + "type", "noteref"), new XAttribute("href", "#" + noteTarget), new XAttribute("role", "doc-noteref"), "[" + noteTarget[5..] + "]"));
                }
            }
            // With a horizontal rule, a div holding the paragraph and then an hr is returned.
            // Callers get the wrapper, not the paragraph.
            return paragraph.HorizontalRule ? new XElement(XhtmlNamespace + "div", result,
                new XElement(XhtmlNamespace + "hr")) : result;
        }
        internal bool IsNotHiddenChapterMarker(string id) => !hiddenChapterMarkers.Contains(id);
        /// <summary>
        /// currentList and currentSequence carry the open list between calls. The caller must pass
        /// the same variables for consecutive paragraphs.
        /// </summary>
        public void AppendListParagraph(XElement parent, Paragraph paragraph, DocumentListPosition? position,
            ref XElement? currentList, ref int currentSequence, string? id = null, string? contentsTarget = null)
        {
            var item = CreateParagraphElement(paragraph, id, contentsTarget);
            // A paragraph that is not in a list closes the open list, so the next list item starts
            // a new ul or ol.
            if (position is null) { parent.Add(item); currentList = null; currentSequence = 0; return; }
            // A new list starts when none is open or the sequence id changes. Items of the same
            // sequence share one list whatever their level, and the margin comes only from the
            // first item's level.
            if (currentList is null || currentSequence != position.SequenceId)
            {
                // start is written for numbered lists only, when the ordinal is above 1 or a start
                // number is explicit. A level-2 list gets "margin-left:36pt".
                currentList = new XElement(XhtmlNamespace + (position.Kind == ListKind.Bullet ? "ul" : "ol"),
                    position.Kind == ListKind.Numbered && (position.Ordinal > 1 || paragraph.Formatting?.ListStartNumber is not null)
                        ? new XAttribute("start", position.Ordinal) : null,
                    paragraph.Formatting is { } formatting && (formatting.ListStartNumber is not null || formatting.ListSequenceId is not null)
                        ? new XAttribute("data-list-model", "1") : null,
                    paragraph.Formatting?.ListSequenceId is { } sequenceId
                        ? new XAttribute("data-list-sequence-id", sequenceId) : null,
                    position.Level > 0 ? new XAttribute("style", "margin-left:" + FormatNumber(position.Level * 18) + "pt") : null);
                // The list is placed where its first item occurs among the parent's children.
                parent.Add(currentList);
                currentSequence = position.SequenceId;
            }
            currentList.Add(new XElement(XhtmlNamespace + "li", item));
        }
        public void AppendParagraphs(XElement parent, IReadOnlyList<Paragraph> paragraphs)
        {
            // The positions are indexed like the paragraphs, with one entry per paragraph.
            var positions = DocumentListSequences.Plan(paragraphs);
            // The list state is local, so each call, such as one per table cell, starts with no
            // open list.
            XElement? list = null; var sequence = 0;
            for (var i = 0; i < paragraphs.Count; i++) AppendListParagraph(parent, paragraphs[i], positions[i], ref list, ref sequence);
        }
        public XElement CreateTableCell(DocumentTableCell cell, bool header, bool firstRow)
        {
            // scope="col" is set only on header cells of the first row.
            var element = new XElement(XhtmlNamespace + (header ? "th" : "td"), header && firstRow ? new XAttribute("scope", "col") : null,
                cell.ColumnSpan > 1 ? new XAttribute("colspan", cell.ColumnSpan) : null,
                cell.RowSpan > 1 ? new XAttribute("rowspan", cell.RowSpan) : null);
            AppendParagraphs(element, cell.Paragraphs);
            return element;
        }
    }
}
