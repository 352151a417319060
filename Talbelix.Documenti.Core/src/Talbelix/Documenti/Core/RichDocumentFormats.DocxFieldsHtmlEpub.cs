/*
 * Moves documents between a Word-style XML body, self-contained XHTML and EPUB 3.
 * PortableBookmarkNames and CollectTextFields scan a Word body before conversion: the first picks
 * bookmarks that cleanly wrap a whole top-level paragraph, and the second picks simple fields that
 * can be kept live, adding Italian warnings for everything else. ExportHtml and ImportHtml move
 * XHTML through a buffer capped at 8 MiB, with images inlined as data URIs. ExportEpub builds
 * every package part in memory first, hashes them into a JSON bundle, and then writes the zip with
 * the mimetype entry first.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Text.Json;
using CompoundFile;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    /// <summary>
    /// Accepts a bookmark only when it has exactly one start and one end, both are plain, both sit
    /// in the same top-level paragraph, and every content run of that paragraph lies strictly
    /// between them. Example: children [bookmarkStart, r, r, bookmarkEnd] at indices 0 to 3 pass,
    /// because the first run is at 1 &gt; 0 and the last is at 2 &lt; 3.
    /// </summary>
    private static ISet<string> PortableBookmarkNames(XElement documentRoot)
    {
        HashSet<string> result = new(StringComparer.Ordinal);
        XElement[] starts = documentRoot.Descendants(WordNamespace + "bookmarkStart").ToArray();
        XElement[] ends = documentRoot.Descendants(WordNamespace + "bookmarkEnd").ToArray();
        // Names are grouped case-insensitively, so "Intro" and "intro" count as two uses of one
        // name, and both bookmarks are rejected.
        Dictionary<string, int> startCounts = starts.Select(b => (string?)b.Attribute(WordNamespace + "name")).Where(n => n is not null).GroupBy(n => n!, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> endCounts = starts.Select(b => (string?)b.Attribute(WordNamespace + "id")).Where(n => n is not null).GroupBy(n => n!).ToDictionary(g => g.Key, g => g.Count());
        Dictionary<string, XElement[]> endsById = ends.Select(b => (bookmark: b, id: (string?)b.Attribute(WordNamespace + "id")))
            .Where(x => x.id is not null).GroupBy(x => x.id!).ToDictionary(g => g.Key, g => g.Select(x => x.bookmark).ToArray());
        // Only direct children of the root are scanned, so paragraphs nested in tables or other
        // containers never supply a portable bookmark.
        foreach (XElement paragraph in documentRoot.Elements(WordNamespace + "p"))
        {
            XElement[] runs = paragraph.Elements().ToArray();
            // Maps each child element to its position, so the start, the end and the content runs
            // can be compared by order.
            Dictionary<XElement, int> index = runs.Select((r, i) => (r, i)).ToDictionary(x => x.r, x => x.i);
            XElement[] contentRuns = runs.Where(r => r.Name != WordNamespace + "bookmarkStart" && r.Name != WordNamespace + "bookmarkEnd" && r.Name != WordNamespace + "commentRangeStart" && r.Name != WordNamespace + "commentRangeEnd").ToArray();
            // A paragraph is skipped if any non-marker child is not a w:r, or if the w:t text
            // directly under its runs exceeds 4096 characters.
            if (contentRuns.Any(r => r.Name != WordNamespace + "r")
                || string.Concat(contentRuns.SelectMany(c => c.Elements()).Select(e => e.Name == WordNamespace + "t" ? e.Value : "")).Length > 4096)
            {
                continue;
            }
            foreach (XElement bookmark in paragraph.Elements(WordNamespace + "bookmarkStart"))
            {
                string? name = (string?)bookmark.Attribute(WordNamespace + "name");
                string? id = (string?)bookmark.Attribute(WordNamespace + "id");
                // Either element carrying extra attributes or children, a name that is not
                // portable or is repeated, or an end that is missing, duplicated or in another
                // paragraph, all disqualify the bookmark.
                if (bookmark.HasElements || bookmark.Attributes().Any(a => a.Name != WordNamespace + "id" && a.Name != WordNamespace + "name") || !DocumentInternalLinks.IsPortableBookmark(name) || startCounts[name!] != 1
                    || id is null || endCounts[id] != 1 || !endsById.TryGetValue(id, out XElement[]? matchingEnds) || matchingEnds.Length != 1
                    || matchingEnds[0].Parent != paragraph || matchingEnds[0].HasElements || matchingEnds[0].Attributes().Any(a => a.Name != WordNamespace + "id"))
                {
                    continue;
                }
                int start = index[bookmark];
                int end = index[matchingEnds[0]];
                // An end placed before its start cannot enclose the paragraph.
                if (start >= end)
                {
                    continue;
                }
                // An empty paragraph with no content runs passes this test, since there is nothing
                // left outside the range.
                if (contentRuns.Length > 0 && (index[contentRuns[0]] <= start || index[contentRuns[^1]] >= end))
                {
                    continue;
                }
                result.Add(name!);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns only the w:fldSimple children of the root that can remain live fields, keyed by the
    /// element itself. Every rejected field keeps its static result and adds a warning. Bookmark
    /// fields need their target in referenceTargets, and page fields need printed to be true.
    /// </summary>
    private static IReadOnlyDictionary<XElement, TextFieldInfo> CollectTextFields(XElement documentRoot, List<string> warnings, ISet<string>? referenceTargets = null, bool printed = false)
    {
        Dictionary<XElement, TextFieldInfo> result = new();
        // Running count of complex-field nesting. Each top-level child's begin/end markers are
        // counted before that child is judged, and unmatched ends are clamped at zero.
        int fieldDepth = 0;
        if (documentRoot.Descendants(WordNamespace + "instrText").Any())
        {
            warnings.Add("Campi Word complessi nel corpo: risultato statico conservato, istruzioni non eseguite. Usare il formato originale per le funzioni non rappresentate.");
        }
        foreach (XElement child in documentRoot.Elements())
        {
            foreach (XElement marker in child.Descendants(WordNamespace + "fldChar"))
            {
                string? type = (string?)marker.Attribute(WordNamespace + "fldCharType");
                if (type == "begin") fieldDepth++;
                else if (type == "end") fieldDepth = Math.Max(0, fieldDepth - 1);
            }
            if (child.Name != WordNamespace + "fldSimple")
            {
                continue;
            }
            // A null referenceTargets rejects every bookmark-text and bookmark-page field.
            if (!DocumentTextFields.TryParseInstruction((string?)child.Attribute(WordNamespace + "instr"), out TextFieldInfo field)
                || ((field.Kind is DocumentTextField.BookmarkText or DocumentTextField.BookmarkPage)
                    && (referenceTargets is null || !referenceTargets.Contains(field.Bookmark!))))
            {
                warnings.Add("Campo Word semplice non rappresentato: risultato statico conservato, istruzione non eseguita.");
                continue;
            }
            if (DocumentTextFields.IsPageField(field.Kind) && !printed)
            {
                warnings.Add("Campo Word semplice non rappresentato: risultato statico conservato, istruzione non eseguita.");
                continue;
            }
            XElement[] runs = child.Elements().ToArray();
            XElement? first = runs.FirstOrDefault()?.Element(WordNamespace + "rPr");
            // A field is eligible only outside any open complex field, and only with instr,
            // fldLock and dirty attributes besides namespace declarations.
            bool safeRuntimeAttributes = fieldDepth == 0 && child.Attributes().All(a => a.IsNamespaceDeclaration || a.Name == WordNamespace + "instr" || a.Name == WordNamespace + "fldLock" || a.Name == WordNamespace + "dirty");
            // fldLock must be absent or a false value such as "0" or "off". dirty may be any true
            // or false literal.
            safeRuntimeAttributes = safeRuntimeAttributes && !(child.Attribute(WordNamespace + "fldLock") is { } fldLock && fldLock.Value is not (null or "0" or "false" or "off"))
                && !(child.Attribute(WordNamespace + "dirty") is { } dirty && dirty.Value is not (null or "0" or "1" or "false" or "true" or "off" or "on"));
            // The cached result must be runs only, with no loose text. Runs may hold only
            // xml:space, and contain only w:t, w:br or w:tab, plus a w:rPr allowed solely as the
            // first run's formatting. Text is capped at 4096 characters, breaks must be
            // text-wrapping, and tabs must be bare.
            if (safeRuntimeAttributes
                && !child.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value)) && runs.Length > 0 && runs.All(r => r.Name == WordNamespace + "r" && r.Attributes().All(a => a.IsNamespaceDeclaration || a.Name == XNamespace.Xml + "space") && r.Elements().All(c =>
                        c.Name == WordNamespace + "t" || c.Name == WordNamespace + "br" || c.Name == WordNamespace + "tab"
                        || (c.Name == WordNamespace + "rPr" && c == first && runs[0] == r)))
                && runs.SelectMany(r => r.Elements(WordNamespace + "t")).All(t => !t.HasElements && t.Attributes().All(a => a.Name == XNamespace.Xml + "space"))
                && ConcatenateRunText(child).Length <= 4096
                && runs.SelectMany(r => r.Elements(WordNamespace + "br")).All(b => !b.HasElements && b.Attributes().All(a => a.Name == WordNamespace + "type" && a.Value == "textWrapping"))
                && runs.SelectMany(r => r.Elements(WordNamespace + "tab")).All(t => !t.HasElements && !t.Attributes().Any()))
            {
                string visible = ConcatenateRunText(child);
                // A page field is kept only when its cached result is a canonical page number.
                if (DocumentTextFields.IsPageField(field.Kind) && !DocumentTextFields.IsCanonicalPageNumber(visible))
                {
                    warnings.Add("Campo Word nel testo fuori profilo o bloccato: risultato conservato come testo statico, senza attivazione.");
                    continue;
                }
                result.Add(child, field);
            }
            else warnings.Add("Campo Word nel testo fuori profilo o bloccato: risultato conservato come testo statico, senza attivazione.");
        }
        return result;
    }

    /// <summary>
    /// Joins the w:t text of direct w:r children only, so breaks and tabs add nothing to the length
    /// or the result.
    /// </summary>
    private static string ConcatenateRunText(XElement paragraph)
        => string.Concat(paragraph.Elements(WordNamespace + "r").SelectMany(r => r.Elements(WordNamespace + "t")).Select(t => t.Value));

    public static void ExportHtml(DocumentContent document, Stream output)
    {
        DocumentModel.Validate(document);
        // Each image id maps to a base64 data URI, so the HTML carries its images inline. A
        // duplicate image id makes ToDictionary throw.
        Dictionary<string, string> images = (document.Images ?? Array.Empty<DocumentImage>()).ToDictionary(i => i.Id, i => "data:" + i.MediaType + ";base64," + Convert.ToBase64String(i.Data));
        // The returned extension is discarded. The loop runs the media-type lookup on every image
        // before any output is produced.
        foreach (DocumentImage image in document.Images ?? Array.Empty<DocumentImage>()) GetImageExtension(image.MediaType);
        // The whole document is serialized into memory first, so the size limit is checked before
        // a single byte reaches output.
        byte[] data = SerializeXml(RenderXhtml(document, images, false));
        if (data.Length > 8388608) throw new InvalidDataException("HTML oltre 8 MiB: suddividere il documento per conservarne la riapertura.");
        output.Write(data);
    }

    public static LoadResult ImportHtml(Stream input)
    {
        using MemoryStream buffer = DocumentFormats.ReadBounded(input, 8388608);
        // The input is read as XML, so HTML that is not well formed cannot be parsed.
        XDocument html = LoadHtmlXml(buffer);
        List<DocumentImage> images = new();
        List<DocumentTable> tables = new();
        List<DocumentNote> notes = new();
        List<string> warnings = new();
        TableBudget state = new();
        // The embed callback limits each image to the library's byte maximum, and to a pixel area
        // equal to the square of the maximum dimension.
        IReadOnlyList<Paragraph> paragraphs = ParseXhtmlParagraphs(html, images, tables, notes, warnings, state, new Func<string, string, string, double, double, DocumentImage>((n, m, d, w, h) => Embed(n, m, d, (int)DocumentLimits.MaxImageBytes, DocumentLimits.MaxImageDimension * DocumentLimits.MaxImageDimension)), "html", null);
        // Title and author are matched by local name, whichever namespace the markup uses. The
        // author meta name is compared case-insensitively, and missing values become empty
        // strings.
        string title = html.Descendants().FirstOrDefault(n => n.Name.LocalName == "title")?.Value ?? "";
        string author = html.Descendants().FirstOrDefault(n => n.Name.LocalName == "meta" && n.Attribute("name") is { } a && string.Equals(a.Value, "author", StringComparison.OrdinalIgnoreCase))?.Attribute("content")?.Value ?? "";
        DocumentContent result = new(title, author, paragraphs) { Images = images, Tables = tables, Notes = notes, Metadata = new DocumentMetadata((string?)html.Root?.Attribute("lang"), null, null, null, null, null, null) };
        warnings.Add("Importazione HTML richiede XHTML XML ben formato. CSS esterno, script, risorse remote e impaginazione avanzata non vengono applicati.");
        warnings.AddRange(DocumentInternalLinks.Warnings(result));
        warnings.AddRange(DocumentModel.Validate(result));
        // Repeated warnings are collapsed, keeping the first occurrence of each.
        return new LoadResult(result, warnings.Distinct().ToArray());
    }

    public static void ExportEpub(DocumentContent document, Stream output)
    {
        DocumentModel.Validate(document);
        // Parts are keyed by their archive path, and their bytes are collected before any zip
        // entry is written.
        Dictionary<string, byte[]> parts = new(StringComparer.Ordinal)
        {
            ["mimetype"] = Encoding.ASCII.GetBytes("application/epub+zip")
        };
        Dictionary<string, string> imagePaths = new(StringComparer.Ordinal);
        int imgCount = 0;
        foreach (DocumentImage image in document.Images ?? Array.Empty<DocumentImage>())
        {
            // Images are numbered in document order: image1, image2 and so on, each followed by
            // the extension for its media type.
            string imagePath = "images/image" + (++imgCount) + GetImageExtension(image.MediaType);
            imagePaths[image.Id] = imagePath;
            parts["EPUB/" + imagePath] = image.Data;
        }
        XNamespace ocf = "urn:oasis:names:tc:opendocument:xmlns:container";
        parts["META-INF/container.xml"] = SerializeXml(new XDocument(new XElement(ocf + "container",
            new XAttribute("version", "1.0"),
            new XElement(ocf + "rootfiles",
                new XElement(ocf + "rootfile", new XAttribute("full-path", "EPUB/package.opf"), new XAttribute("media-type", "application/oebps-package+xml"))))));
        XDocument xhtml = RenderXhtml(document, imagePaths, true);
        parts["EPUB/content.xhtml"] = SerializeXml(xhtml);
        // When the content holds presentation MathML, the manifest item gets the mathml property.
        bool math = xhtml.Descendants(DocumentMath.PresentationMath).Any();
        // Every non-blank paragraph becomes a table-of-contents entry. All entries point at
        // content.xhtml itself, with no fragment anchor.
        XElement[] navItems = ((document.Paragraphs.Select((p, i) => (p, i)))
            .Where(x => !string.IsNullOrWhiteSpace(x.p.Text))
            .Select(x => new XElement(XhtmlNamespace + "li", new XElement(XhtmlNamespace + "a", new XAttribute("href", "content.xhtml"), x.p.Text)))).ToArray();
        // A document with no visible text still gets one entry, titled with the document title or
        // "Documento".
        if (navItems.Length == 0) navItems = new[] { new XElement(XhtmlNamespace + "li", new XElement(XhtmlNamespace + "a", new XAttribute("href", "content.xhtml"), string.IsNullOrWhiteSpace(document.Title) ? "Documento" : document.Title)) };
        parts["EPUB/nav.xhtml"] = SerializeXml(new XDocument(new XElement(XhtmlNamespace + "html", new XAttribute(XNamespace.Xmlns + "epub", Epub), new XAttribute("lang", document.Metadata?.Language ?? "it"),
            new XElement(XhtmlNamespace + "head", new XElement(XhtmlNamespace + "title", "Indice")), new XElement(XhtmlNamespace + "body", new XElement(XhtmlNamespace + "nav", new XAttribute(Epub + "type", "toc"), new XElement(XhtmlNamespace + "h1", "Indice"), new XElement(XhtmlNamespace + "ol", navItems))))));
        // The identifier is a fresh GUID and the modified time is the current UTC time, so two
        // exports of the same document differ.
        parts["EPUB/package.opf"] = SerializeXml(new XDocument(new XElement(opfNamespace + "package", new XAttribute("version", "3.0"), new XAttribute("unique-identifier", "book-id"),
            new XElement(opfNamespace + "metadata", new XElement(DublinCoreNamespace + "identifier", new XAttribute("id", "book-id"), "urn:uuid:" + Guid.NewGuid()),
                new XElement(DublinCoreNamespace + "title", string.IsNullOrWhiteSpace(document.Title) ? "Documento" : document.Title),
                string.IsNullOrWhiteSpace(document.Author) ? null : new XElement(DublinCoreNamespace + "creator", document.Author),
                new XElement(DublinCoreNamespace + "language", document.Metadata?.Language ?? "it"),
                document.Metadata?.Subject is { } subject ? new XElement(DublinCoreNamespace + "subject", subject) : null,
                document.Metadata?.Description is { } description ? new XElement(DublinCoreNamespace + "description", description) : null,
                document.Metadata?.Publisher is { } publisher ? new XElement(DublinCoreNamespace + "publisher", publisher) : null,
                document.Metadata?.Copyright is { } copyright ? new XElement(DublinCoreNamespace + "rights", copyright) : null,
                new XElement(opfNamespace + "meta", new XAttribute("property", "dcterms:modified"), DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"))),
            new XElement(opfNamespace + "manifest", new XElement(opfNamespace + "item", new XAttribute("id", "content"), new XAttribute("href", "content.xhtml"), new XAttribute("media-type", "application/xhtml+xml"), math ? new XAttribute("properties", "mathml") : null),
                new XElement(opfNamespace + "item", new XAttribute("id", "nav"), new XAttribute("href", "nav.xhtml"), new XAttribute("media-type", "application/xhtml+xml"), new XAttribute("properties", "nav")),
                (document.Images ?? Array.Empty<DocumentImage>()).Select((img, i) => new XElement(opfNamespace + "item", new XAttribute("id", "img" + (i + 1)), new XAttribute("href", imagePaths[img.Id]), new XAttribute("media-type", img.MediaType))),
                new XElement(opfNamespace + "item", new XAttribute("id", "tadoc"), new XAttribute("href", "talbelix-v1.json"), new XAttribute("media-type", "application/json"))),
            new XElement(opfNamespace + "spine", new XElement(opfNamespace + "itemref", new XAttribute("idref", "content"))))));
        // The hash is taken before the bundle exists, so it covers every other part but not the
        // bundle itself.
        byte[] bundle = SerializeDocumentJson(document, ComputeContentHash(parts));
        using ZipArchive archive = new(output, ZipArchiveMode.Create, leaveOpen: true);
        // EPUB readers expect the mimetype entry first and uncompressed, so it is written before
        // all other parts.
        WriteEntry(archive, "mimetype", parts["mimetype"], CompressionLevel.NoCompression);
        foreach (KeyValuePair<string, byte[]> part in parts.Where(p => p.Key != "mimetype")) WriteEntry(archive, part.Key, part.Value, CompressionLevel.Optimal);
        WriteEntry(archive, "EPUB/talbelix-v1.json", bundle, CompressionLevel.Optimal);
    }
}
