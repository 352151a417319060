/*
 * Moves page header and footer text between the document model and Word XML, and provides helpers
 * for HTML and EPUB import. On export, WriteStoryPart builds one header or footer part from a
 * story template, using CreateRunProperties for each run, and records the part's file,
 * relationship and section reference in the shared StoryExportState. On import, ReadHeaderStory is
 * called once per Word run with the same FormattingState, so the text builds up in one template
 * and every run must carry the same formatting. The remaining helpers convert millimetres to and
 * from twips, classify note and list elements, resolve internal links, issue unique ids and cap
 * the slot count of vertically merged tables.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using CompoundFile;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    /// <summary>
    /// Always produces a w:rPr element, because missing font and size are filled with Segoe UI and
    /// 10 points. For example, size 10.0 and color "#FF0000" give sz val "20" and color val
    /// "FF0000".
    /// </summary>
    internal static XElement? CreateRunProperties(InlineFormatting? formatting)
    {
        // A null input starts from all flags off. Explicit font and size values from the caller
        // are kept; only missing ones get the defaults.
        formatting = (formatting ?? new InlineFormatting(false, false, false, null, null, null, null)) with
        {
            FontName = formatting?.FontName ?? "Segoe UI",
            FontSize = formatting?.FontSize ?? 10.0
        };

        XElement properties = new XElement(WordNamespace + "rPr");

        if (formatting.FontName is string fontName)
            properties.Add(new XElement(WordNamespace + "rFonts", new XAttribute(WordNamespace + "ascii", fontName), new XAttribute(WordNamespace + "hAnsi", fontName)));

        if (formatting.Bold)
            properties.Add(new XElement(WordNamespace + "b"));

        if (formatting.Italic)
            properties.Add(new XElement(WordNamespace + "i"));

        if (formatting.Color is string color)
            properties.Add(new XElement(WordNamespace + "color", new XAttribute(WordNamespace + "val", color.TrimStart('#'))));

        // Word stores sizes in half-points, so 10.5 points becomes "21".
        if (formatting.FontSize is double fontSize)
            properties.Add(new XElement(WordNamespace + "sz", new XAttribute(WordNamespace + "val", FormatNumber(fontSize * 2.0))));

        if (formatting.Underline)
            properties.Add(new XElement(WordNamespace + "u", new XAttribute(WordNamespace + "val", "single")));

        properties.Add(WordRunLanguages.FromFormatting(formatting).ToXml());

        return properties.HasElements ? properties : null;
    }

    /// <summary>
    /// Writes one header or footer part for a variant (default, first or even) and registers it in
    /// state. A null story still yields an empty part when the previous section had that story.
    /// Without a reference, Word carries over the previous section's header, so the empty part
    /// stops it from reappearing.
    /// </summary>
    private static void WriteStoryPart(string kind, string variant, DocumentPageText? story, ref StoryExportState state)
    {
        HyperlinkWriter hyperlinks = new HyperlinkWriter();

        if (story == null)
        {
            // Indexes the previous section's six stories: default is 0, first is 2, any other
            // variant is 4, plus 1 for a footer. A first-page footer is therefore slot 3.
            int slot = (variant switch { "default" => 0, "first" => 2, _ => 4 }) + (kind == "footer" ? 1 : 0);

            if (state.previous == null || DocumentPages.Stories(state.previous)[slot] == null)
                return;

            story = new DocumentPageText("", ParagraphAlignment.Left, null, false);
        }

        int number = variant switch { "default" => 1, "first" => 2, _ => 3 };
        // Context 0 gives names such as "header1". Context 2 with a first-page footer gives
        // "footers2-2" and relationship id "page-footers2-2".
        string partName = state.context == 0 ? kind + number.ToString() : kind + "s" + state.context.ToString() + "-" + number.ToString();
        string relationshipId = "page-" + partName;

        XElement paragraphProperties = new XElement(WordNamespace + "pPr");

        if (story.RightToLeft)
            paragraphProperties.Add(new XElement(WordNamespace + "bidi"));

        // The alignment enum name, lowercased, becomes the jc value, so Left becomes "left".
        paragraphProperties.Add(new XElement(WordNamespace + "jc", new XAttribute(WordNamespace + "val", story.Alignment.ToString().ToLowerInvariant())));

        XElement paragraph = new XElement(WordNamespace + "p", paragraphProperties);

        // Each part gets a fresh link map and relationship list, so hyperlinks land in that part's
        // own .rels file.
        hyperlinks.linkIds = new Dictionary<string, string>(StringComparer.Ordinal);
        hyperlinks.storyRelationships = new List<XElement>();

        foreach (DocumentPageToken token in DocumentPages.Tokens(story.Template))
        {
            if (token.Field is DocumentPageField field)
            {
                // Page fields become fldSimple PAGE or NUMPAGES, marked dirty so Word recalculates
                // them. The "1" is only the shown text until that happens.
                paragraph.Add(new XElement(WordNamespace + "fldSimple",
                    new XAttribute(WordNamespace + "instr", field == DocumentPageField.PageNumber ? "PAGE" : "NUMPAGES"),
                    new XAttribute(WordNamespace + "dirty", true),
                    new XElement(WordNamespace + "r", CreateRunProperties(story.Formatting), new XElement(WordNamespace + "t", "1"))));
            }
            else
            {
                paragraph.Add(new XElement(WordNamespace + "r", CreateRunProperties(story.Formatting), YieldSegments(token.Text)));
            }
        }

        // An empty template still gets one run carrying the story formatting, so the paragraph
        // keeps its font and size.
        if (!paragraph.Elements(WordNamespace + "r").Any() && !paragraph.Elements(WordNamespace + "fldSimple").Any())
            paragraph.Add(new XElement(WordNamespace + "r", CreateRunProperties(story.Formatting)));

        IEnumerable<XElement> paragraphs = new[] { paragraph };
        IReadOnlyList<Paragraph>? richParagraphs = story.RichParagraphs;

        // When rich paragraphs exist, they replace the plain template paragraph built above. The
        // renderer shares this part's hyperlink writer, and ToDictionary throws if two field
        // references have the same position key.
        if (richParagraphs != null)
        {
            ParagraphRenderer renderer = new ParagraphRenderer();
            renderer.hyperlinkWriter = hyperlinks;
            renderer.fields = (story.RichFields ?? Array.Empty<DocumentPageFieldReference>())
                .ToDictionary<DocumentPageFieldReference, (int, int)>(DelegateCache.Instance.GetFieldPosition);
            // Select is lazy: the paragraphs render when the root element is built, which is
            // before the relationship count is checked below.
            paragraphs = richParagraphs.Select<Paragraph, XElement>(renderer.CreateParagraph);
        }

        XElement root = new XElement(WordNamespace + (kind == "header" ? "hdr" : "ftr"), new XAttribute(XNamespace.Xmlns + "w", WordNamespace), paragraphs);

        state.files["word/" + partName + ".xml"] = SerializeXml(new XDocument(root));

        // A relationships file is written only when rendering added hyperlinks.
        if (hyperlinks.storyRelationships.Count > 0)
            state.files["word/_rels/" + partName + ".xml.rels"] = SerializeXml(new XDocument(new XElement(PackageRelationshipsNamespace + "Relationships", hyperlinks.storyRelationships)));

        state.relationships.Add(CreateRelationship(relationshipId, RelationshipsNamespace + kind, partName + ".xml"));
        state.section.Add(new XElement(WordNamespace + (kind + "Reference"), new XAttribute(WordNamespace + "type", variant), new XAttribute(RelationshipsNamespace + "id", relationshipId)));
    }

    /// <summary>
    /// One inch is 25.4 mm or 1440 twips. For example, 10 mm gives 566.93, which rounds to 567, and
    /// exact halves round away from zero.
    /// </summary>
    internal static int ToTwips(double millimetres)
    {
        return (int)Math.Round(millimetres * 1440.0 / 25.4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A missing attribute returns the fallback. NumberStyles.None accepts only plain digits, so
    /// signs, spaces, decimals and out-of-range values throw. For example, 1440 gives 25.4 mm.
    /// </summary>
    internal static double ReadTwipsAttribute(XElement? element, string name, double fallback)
    {
        string? value = (string?)element?.Attribute(WordNamespace + name);

        if (value == null)
            return fallback;

        int twips;

        if (!(int.TryParse(value, NumberStyles.None, NumberFormatInfo.InvariantInfo, out twips) && twips >= 0))
            throw new InvalidDataException("Misura di pagina Word non valida.");

        return twips * 25.4 / 1440.0;
    }

    /// <summary>
    /// Validates one Word header run and folds its formatting into state, then appends its text to
    /// the shared template unless formattingOnly is set. Every run after the first must match the
    /// formatting recorded by the first.
    /// </summary>
    private static void ReadHeaderStory(XElement run, [Optional, DefaultParameterValue(false)] bool formattingOnly, ref FormattingState state)
    {
        // Only a w:r element is accepted, and a child matching IsNotTextRunElement rejects the
        // run.
        if (run.Name != WordNamespace + "r" || run.Elements().Any(DelegateCache.Instance.IsNotTextRunElement))
            throw new InvalidDataException("Oggetto o campo Word non supportato nella testata.");

        // Any text node matching IsNonBlankStyleText, or any child-name group matching
        // CountElementGroup, rejects the run as inconsistent.
        if (run.Nodes().OfType<XText>().Any(DelegateCache.Instance.IsNonBlankStyleText) || run.Elements().GroupBy(DelegateCache.Instance.GetElementXName).Any(DelegateCache.Instance.CountElementGroup))
            throw new InvalidDataException("Struttura della sequenza della testata Word incoerente.");

        XElement? runProperties = run.Element(WordNamespace + "rPr");

        AllowedElementFilter allowedFilter = new AllowedElementFilter();
        // Only these seven run properties in the Word namespace are accepted; any other property
        // throws.
        allowedFilter.allowed = new[] { "rFonts", "b", "i", "u", "color", "sz", "lang" }
            .Select<string, XName>(DelegateCache.Instance.ToLocalBookmarkName)
            .ToHashSet();

        if (runProperties != null && runProperties.Elements().Any(allowedFilter.IsNotAllowedElement))
            throw new InvalidDataException("Proprietà del carattere della testata Word non supportate.");

        if (runProperties != null)
        {
            if (runProperties.Elements().GroupBy(DelegateCache.Instance.GetElementQualifiedName).Any(DelegateCache.Instance.GetGroupKeyName))
                throw new InvalidDataException("Proprietà del carattere della testata duplicate.");

            foreach (XElement property in runProperties.Elements())
            {
                // Each property is checked with its own list of attribute names: ascii and hAnsi
                // for rFonts, val, eastAsia and bidi for lang, and val otherwise.
                AttributeAlias alias = new AttributeAlias
                {
                    names = property.Name == WordNamespace + "rFonts" ? new[] { WordNamespace + "ascii", WordNamespace + "hAnsi" } : property.Name == WordNamespace + "lang" ? new[] { WordNamespace + "val", WordNamespace + "eastAsia", WordNamespace + "bidi" } : new[] { WordNamespace + "val" },
                };

                if (property.Attributes().Any(alias.IsRemovableAttribute))
                    throw new InvalidDataException("Proprietà tema o scrittura della testata non rappresentabili in un font uniforme.");
            }

            XElement? fonts = runProperties.Element(WordNamespace + "rFonts");
            XAttribute? ascii = fonts?.Attribute(WordNamespace + "ascii");

            // Export writes one font name to both ascii and hAnsi, so differing values could not
            // survive a round trip.
            if (ascii != null && fonts!.Attribute(WordNamespace + "hAnsi") is XAttribute hAnsi && ascii.Value != hAnsi.Value)
                throw new InvalidDataException("Font distinti per caratteri della testata non rappresentabili.");

            // Only single, none, 0 and false pass. For example, "double" throws, and a u element
            // without val passes.
            bool? unsupportedUnderline = runProperties.Element(WordNamespace + "u")?.Attribute(WordNamespace + "val")?.Value is string underlineStyle ? underlineStyle != "single" && underlineStyle != "none" && underlineStyle != "0" && underlineStyle != "false" : null;

            if (unsupportedUnderline == true)
                throw new InvalidDataException("Stile di sottolineatura della testata non rappresentabile.");
        }

        // These reverse the export mapping. Size "24" becomes 12.0 points. Color "FF0000" becomes
        // "#FF0000", while "auto" means no color. A u element without val, or with any value other
        // than none, 0 or false, counts as underlined.
        InlineFormatting? formatting =
            runProperties == null
                ? null
                : new InlineFormatting(
                    HasOnOffFlag(runProperties, "b"),
                    HasOnOffFlag(runProperties, "i"),
                    runProperties.Element(WordNamespace + "u") is XElement underline && (string?)underline.Attribute(WordNamespace + "val") is not ("none" or "0" or "false"),
                    (string?)runProperties.Element(WordNamespace + "rFonts")?.Attribute(WordNamespace + "ascii") ?? (string?)runProperties.Element(WordNamespace + "rFonts")?.Attribute(WordNamespace + "hAnsi"),
                    runProperties.Element(WordNamespace + "sz") is XElement size ? ParseFiniteDouble((string?)size.Attribute(WordNamespace + "val"), 0.0) / 2.0 : null,
                    runProperties.Element(WordNamespace + "color") is XElement color && color.Attribute(WordNamespace + "val")?.Value is string colorValue && colorValue != "auto" ? "#" + colorValue : null,
                    null);

        if (formatting != null)
            formatting = WordRunLanguages.FromXml(runProperties!).ApplyTo(formatting);

        // All-default formatting is normalized to null, so a run with no rPr and a run with empty
        // properties compare equal.
        if (formatting == new InlineFormatting(false, false, false, null, null, null, null))
            formatting = null;

        // The first run only records its formatting; each later run must equal it.
        if (state.formatSeen && formatting != state.common)
            throw new InvalidDataException("Testata Word con formattazioni miste non rappresentabile in un testo uniforme.");

        state.common = formatting;
        state.formatSeen = true;

        if (formattingOnly)
        {
            return;
        }

        foreach (XElement child in run.Elements())
        {
            if (child.Name == WordNamespace + "t" && child.HasElements)
                throw new InvalidDataException("Elemento testo della testata con contenuti annidati non validi.");

            // Braces are doubled so literal braces are escaped in the template. Tabs become '\t'
            // and allowed breaks become '\n'.
            if (child.Name == WordNamespace + "t")
                state.template.Append(child.Value.Replace("{", "{{").Replace("}", "}}"));
            else if (child.Name == WordNamespace + "tab")
                state.template.Append('\t');
            else if (child.Name == WordNamespace + "br")
            {
                // Only untyped breaks or textWrapping breaks are allowed, so page and column
                // breaks throw.
                if (child.Attribute(WordNamespace + "type") is XAttribute breakType && breakType.Value != "textWrapping")
                {
                    throw new InvalidDataException("Interruzione speciale nella testata Word.");
                }

                state.template.Append('\n');
            }
        }

        // The limit applies to the whole template built up across runs, checked after each append.
        if (state.template.Length > 4096)
            throw new InvalidDataException("Testata Word oltre4096caratteri.");
    }

    internal static bool IsNoteContainer(XElement element)
    {
        // Matches footnote, endnote, rearnote and note epub types, or the doc-footnote and
        // doc-endnote roles.
        return EpubTypes(element).Any(t => t is "footnote" or "endnote" or "rearnote" or "note") || (string?)element.Attribute("role") is "doc-footnote" or "doc-endnote";
    }

    internal static bool IsNoteReturnParagraph(XElement element)
    {
        // Requires a p element marked data-syvolor-note-returns="1" directly inside a note
        // container, with child elements and every node passing IsBacklinkNode.
        if (element.Name.LocalName == "p" && (string?)element.Attribute("data-syvolor-note-returns") == "1" && element.Parent is XElement parent && IsNoteContainer(parent) && element.HasElements)
            return element.Nodes().All(DelegateCache.Instance.IsBacklinkNode);

        return false;
    }

    internal static string? ValidateListId(string? id)
    {
        if (id == null)
            return null;

        // Null passes unchanged. Otherwise the length must be 1 to 128, and any character for
        // which IsIdChar returns true rejects the id.
        if (id.Length < 1 || id.Length > 128 || id.Any(DelegateCache.Instance.IsIdChar))
            throw new InvalidDataException("Identità elenco HTML non valida.");

        return id;
    }

    internal static bool IsSkippedElement(XElement element)
    {
        string name = element.Name.LocalName;
        // Navigation, scripts, styles, tables and note containers are skipped, together with their
        // contents.
        return name == "nav" || name == "script" || name == "style" || name == "table" || IsNoteContainer(element);
    }

    internal static bool IsStandaloneListItem(XElement element)
    {
        // A paragraph-like element, or an li with no block children, counts only when no ancestor
        // is skipped.
        return (HtmlHeadingMapper.IsParagraphLike(element) || (element.Name.LocalName == "li" && !element.Elements().Any(DelegateCache.Instance.IsBlockElement))) && !element.Ancestors().Any(IsSkippedElement);
    }

    internal static XElement? FindListContainer(XElement element)
    {
        // Returns the nearest standalone item at or above the element. For a body, section, div,
        // article, header or footer, it falls back to the first standalone descendant. Inside
        // skipped content it returns null.
        if (element.AncestorsAndSelf().Any(IsSkippedElement))
            return null;

        if (element.AncestorsAndSelf().FirstOrDefault(IsStandaloneListItem) is XElement item)
            return item;

        string name = element.Name.LocalName;
        return name == "body" || name == "section" || name == "div" || name == "article" || name == "header" || name == "footer" ? element.Descendants().FirstOrDefault(IsStandaloneListItem) : null;
    }

    private static XElement? ResolveInternalLink(string basePath, string href, ref DocumentRegistry registry)
    {
        // Splits at the first '#' only. Targets with a query or an absolute URI are external, and
        // unknown documents or failed path resolution return null.
        string[] parts = href.Split('#', 2);

        if (parts[0].Contains('?') || Uri.TryCreate(href, UriKind.Absolute, out _))
            return null;

        try
        {
            string path = parts[0].Length == 0 ? basePath : DocumentFormats.ResolveEpubPath(basePath, parts[0]);

            if (!registry.documents.TryGetValue(path, out ChapterBody? chapter))
                return null;

            // An empty path means the base document. An empty fragment gives the chapter body.
            // Otherwise the unescaped fragment is looked up, so "ch2.xhtml#sec%201" finds id "sec
            // 1", or null if that id is absent.
            return parts.Length == 1 || parts[1].Length == 0 ? chapter.Body : chapter.Ids.GetValueOrDefault(Uri.UnescapeDataString(parts[1]));
        }
        catch (Exception ex) when (ex is InvalidDataException or UriFormatException)
        {
            return null;
        }
    }

    private static string CreateUniqueId(string prefix, ref DocumentRegistry registry)
    {
        string id;

        do
        {
            // The counter is incremented before use, so the first id is prefix + "1". Ids already
            // reserved are skipped, and registry is passed by ref so the count persists between
            // calls.
            id = prefix + (++registry.count).ToString(NumberFormatInfo.InvariantInfo);
        }
        while (!registry.reserved.Add(id));

        return id;
    }

    internal static System.Nullable<int> ParseListStart(string? value)
    {
        if (value == null)
            return null;

        int start;

        // Only plain digits with a value of 1 or more are accepted. "0", "-1" and "1.5" throw, and
        // null returns null.
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out start) && start >= 1
            ? start
            : throw new InvalidDataException("Numerazione HTML fuori dal profilo decimale positivo.");
    }

    /// <summary>
    /// Caps the total number of vertical-merge table slots in one document at one million, counted
    /// as rows times columns.
    /// </summary>
    private sealed class TableBudget
    {
        private long _verticalSlots;
        internal void ReserveVerticalSlots(int rows, int columns)
        {
            // The product is taken in long so large row and column counts cannot overflow int, and
            // the comparison subtracts so the running sum cannot overflow either. A 1000 by 1000
            // table uses the whole budget, and any later reservation throws.
            long slots = (long)rows * columns;
            if (slots > 1000000L - _verticalSlots)
                throw new InvalidDataException("Il documento supera un milione di posizioni complessive nelle tabelle con unioni verticali.");
            _verticalSlots += slots;
        }
    }

    private sealed record ListLevel(ListKind Kind, int Start, string? Unsupported);

    private sealed partial class ElementWrapper
    {
        private readonly bool? defaultHidden;
        private readonly ILookup<(string, string), XElement> styles;
        private readonly Dictionary<string, string> defaults;
        private readonly Dictionary<(string, string), bool?> effects;
        private readonly bool hasStyleVisibility;
    }

    private sealed record Envelope(int SchemaVersion, DocumentContent Document, string? ContentSha256 = null);
}
