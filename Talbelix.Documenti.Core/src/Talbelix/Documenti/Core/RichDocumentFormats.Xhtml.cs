using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    public static LoadResult ImportEpub(Stream input)
    {
        using var ms = DocumentFormats.ReadBounded(input, 32 * 1024 * 1024);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read, true);
        var entries = DocumentFormats.IndexZipEntries(zip);
        var warnings = new List<string>();
        // Encrypted packages are refused before any content is read, so no protected entry is ever
        // decoded.
        if (entries.ContainsKey("META-INF/encryption.xml")) throw new InvalidDataException("EPUB cifrato non supportato. Nessuna protezione viene aggirata.");
        var opfPath = DocumentFormats.LoadXmlEntry(DocumentFormats.GetRequiredEntry(entries, "META-INF/container.xml")).Descendants().FirstOrDefault(x => x.Name.LocalName == "rootfile")?.Attribute("full-path")?.Value ?? throw new InvalidDataException("EPUB senza package.");
        DocumentFormats.ValidateArchivePath(opfPath);
        var opf = DocumentFormats.LoadXmlEntry(DocumentFormats.GetRequiredEntry(entries, opfPath));
        var sidecarPath = DocumentFormats.ResolveEpubPath(opfPath, "talbelix-v1.json");
        // A sidecar snapshot next to the package file, when present and accepted, replaces the
        // whole XHTML import and its result is returned as is.
        var sidecarResult = LoadSnapshot(entries, sidecarPath, warnings);
        if (sidecarResult is not null) return sidecarResult;
        var items = opf.Descendants().Where(x => x.Name.LocalName == "item").ToDictionary(x => (string)x.Attribute("id")!, x => x, StringComparer.Ordinal);
        var order = opf.Descendants().Where(x => x.Name.LocalName == "itemref").ToArray(); if (order.Length == 0) throw new InvalidDataException("EPUB senza spine.");
        if (order.Length > 2048) throw new InvalidDataException("L’EPUB supera 2.048 voci nella sequenza di lettura.");
        var chapters = new List<SpineItem>(order.Length);
        var documentCache = new Dictionary<string, XDocument>(StringComparer.Ordinal);
        foreach (var r in order)
        {
            var id = (string?)r.Attribute("idref");
            if (id is null || !items.TryGetValue(id, out var it)) throw new InvalidDataException("Spine EPUB non valida.");
            if ((string?)it.Attribute("media-type") != "application/xhtml+xml") throw new InvalidDataException("Spine EPUB non XHTML non supportata.");
            var path = DocumentFormats.ResolveEpubPath(opfPath, (string?)it.Attribute("href") ?? throw new InvalidDataException("Capitolo senza href."));
            // Several spine entries may point at the same file; the cache parses each path once
            // and the chapters share the same XDocument.
            if (!documentCache.TryGetValue(path, out var doc)) { doc = DocumentFormats.LoadXmlEntry(DocumentFormats.GetRequiredEntry(entries, path)); documentCache.Add(path, doc); }
            chapters.Add(new SpineItem(path, doc));
        }
        // Anchor ids are gathered across every chapter before any is converted, so a link can be
        // matched to a target in a later chapter.
        var globalIds = ReservedAnchors(chapters, warnings);
        var paragraphs = new List<Paragraph>(); var images = new List<DocumentImage>(); var notes = new List<DocumentNote>(); var tables = new List<DocumentTable>(); var budget = new TableBudget();
        var imageIndex = 0;
        foreach (var ch in chapters)
        {
            var beforeTables = tables.Count; var beforeParagraphs = paragraphs.Count;
            // The image prefix grows per chapter ("epub-1", "epub-2", ...), keeping generated ids
            // from separate chapters apart. Image paths resolve against the chapter's own path,
            // not the package path.
            var chapterParagraphs = ParseXhtmlParagraphs(ch.Content, images, tables, notes, warnings, budget, (path, rel, mime, width, height) => LoadImage(entries, DocumentFormats.ResolveEpubPath(ch.Path, path), rel, mime, width, height), "epub-" + (++imageIndex).ToString(CultureInfo.InvariantCulture), globalIds);
            // Each chapter parse numbers table anchors from zero within that chapter, so tables
            // added by this chapter are shifted by the paragraph count already collected; a table
            // at local index 3 after 40 earlier paragraphs anchors at 43.
            for (var i = beforeTables; i < tables.Count; i++) tables[i] = tables[i] with { AnchorParagraphIndex = tables[i].AnchorParagraphIndex + beforeParagraphs };
            paragraphs.AddRange(chapterParagraphs);
        }
        var document = new DocumentContent(opf.Descendants(DublinCoreNamespace + "title").FirstOrDefault()?.Value ?? "", opf.Descendants(DublinCoreNamespace + "creator").FirstOrDefault()?.Value ?? "", paragraphs.ToArray())
        {
            Images = images,
            Tables = tables,
            Notes = notes,
            Metadata = new DocumentMetadata(
                opf.Descendants(DublinCoreNamespace + "language").FirstOrDefault()?.Value,
                opf.Descendants(DublinCoreNamespace + "subject").FirstOrDefault()?.Value,
                opf.Descendants(DublinCoreNamespace + "description").FirstOrDefault()?.Value,
                opf.Descendants(DublinCoreNamespace + "publisher").FirstOrDefault()?.Value,
                opf.Descendants(DublinCoreNamespace + "rights").FirstOrDefault()?.Value)
        };
        warnings.Add("EPUB importato nell'ordine della spine con elementi XHTML supportati. Verificare CSS esterno e impaginazione avanzata; conservare l’originale.");
        warnings.AddRange(DocumentInternalLinks.Warnings(document));
        warnings.AddRange(DocumentModel.Validate(document));
        // Several chapters may raise the same warning, so duplicates are dropped while first-seen
        // order is kept.
        return new LoadResult(document, warnings.Distinct().ToArray());
    }

    private static XDocument RenderXhtml(DocumentContent document, IReadOnlyDictionary<string, string> imagePaths, bool emitTitle = false)
    {
        var exporter = new ExportState { document = document, imagePaths = imagePaths };
        var links = DocumentContentsLinks.Preview(exporter.document);
        var linkBySource = links.Links.ToDictionary(link => link.ParagraphIndex, link => link.TargetBookmark);
        exporter.contentsTargets = links.Links.Select(link => link.TargetBookmark).ToHashSet(StringComparer.Ordinal);
        exporter.hiddenChapterMarkers = DocumentChapterNumbering.ReadMarkerSet(exporter.document);
        var normalized = DocumentIndexLinks.ApplyIndexLinks(exporter.document);
        exporter.internalTargets = DocumentInternalLinks.Targets(normalized);
        // Bookmark ids are the lowercase hex of the anchor's UTF-8 bytes, so any anchor text
        // becomes a valid XML id and distinct anchors never collide; "ab" becomes "bookmark-6162".
        // Contents-link targets are left out and keep their own anchors.
        exporter.internalIds = exporter.internalTargets.Keys.Where(exporter.IsNotContentsTarget).ToDictionary(k => k, k => "bookmark-" + Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(k)).ToLowerInvariant(), StringComparer.Ordinal);
        exporter.bookmarkSequence = 0;
        exporter.noteReferenceSequence = 0;
        // Note fragments follow the note order starting at 1, "nota-1", "nota-2"; ToDictionary
        // throws if two notes share an Id.
        exporter.noteIds = (exporter.document.Notes ?? Array.Empty<DocumentNote>()).Select((n, i) => (n.Id, Fragment: "nota-" + (i + 1).ToString())).ToDictionary(x => x.Id, x => x.Fragment, StringComparer.Ordinal);
        exporter.noteReferences = new(StringComparer.Ordinal);
        var body = new XElement(XhtmlNamespace + "body");
        var listPositions = DocumentListSequences.Plan(exporter.document);
        XElement? last = null; var itemCounter = 0;
        var sections = DocumentSections.HasSections(exporter.document);
        // The loop runs one step past the last paragraph so tables and images anchored at index
        // Paragraphs.Count, after all text, are still emitted; only the paragraph append is
        // skipped on that final pass.
        for (int i = 0; i <= exporter.document.Paragraphs.Count; i++)
        {
            // With sections, a header block opens at index 0 and again wherever a paragraph
            // carries its own page layout; index 0 falls back to the document layout, or to an A4
            // default when that is null.
            if (sections && (i == 0 || (i < exporter.document.Paragraphs.Count && exporter.document.Paragraphs[i].SectionPageLayout is not null)))
            {
                var layout = i == 0 ? exporter.document.PageLayout ?? new(210, 297, false, 20, 20, 20, 20, 10, 10, false, false) : exporter.document.Paragraphs[i].SectionPageLayout!;
                // Resetting last ends any open list, so items after a section header, table or
                // image start a new list element instead of joining the earlier one.
                last = null;
                body.Add(new XElement(XhtmlNamespace + "p", "Inizio sezione al paragrafo " + (i + 1) + "."));
                foreach (var description in DocumentSections.DescribeLayout(layout)) body.Add(new XElement(XhtmlNamespace + "p", description));
            }
            foreach (var table in (exporter.document.Tables ?? Array.Empty<DocumentTable>()).Where(t => t.AnchorParagraphIndex == i))
            {
                body.Add(new XElement(XhtmlNamespace + "table",
                    table.Caption is null ? null : new XElement(XhtmlNamespace + "caption", table.Caption),
                    new XElement(XhtmlNamespace + "tbody", table.Rows.Select(new TableContext { table = table, anchorMatcher = new AnchorMatcher { anchorIndex = i, writer = exporter } }.CreateTableRow))));
                last = null;
            }
            foreach (var image in (exporter.document.Images ?? Array.Empty<DocumentImage>()).Where(img => img.AnchorParagraphIndex == i)) { body.Add(exporter.CreateImageElement(image.Id)); last = null; }
            // Paragraphs come from the index-link normalized copy while list positions come from
            // the original document, so both must keep the same paragraph count and order.
            if (i < exporter.document.Paragraphs.Count) exporter.AppendListParagraph(body, normalized.Paragraphs[i], listPositions[i], ref last, ref itemCounter, "p" + i, linkBySource.GetValueOrDefault(i));
        }
        var asides = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (var note in exporter.document.Notes ?? Array.Empty<DocumentNote>())
        {
            var aside = new XElement(XhtmlNamespace + "aside", new XAttribute("id", exporter.noteIds[note.Id]), new XAttribute(Epub + "type", note.Endnote ? "endnote" : "footnote"), new XAttribute("role", note.Endnote ? "note" : "doc-footnote"));
            exporter.AppendParagraphs(aside, note.Paragraphs);
            body.Add(aside);
            asides.Add(note.Id, aside);
        }
        // noteReferences is filled while paragraphs are appended, so this loop must follow the
        // body pass; notes never referenced get no return paragraph.
        foreach (var (id, references) in exporter.noteReferences)
        {
            var returns = new XElement(XhtmlNamespace + "p", new XAttribute("data-syvolor-note-returns", "1"));
            for (var i = 0; i < references.Count; i++)
            {
                if (i != 0) returns.Add(new XText(" · "));
                // A single reference gets a plain label, several are numbered, for example "Torna
                // al richiamo 2 di 3".
                var label = references.Count == 1 ? "Torna al richiamo nel testo" : "Torna al richiamo " + (i + 1) + " di " + references.Count;
                returns.Add(new XElement(XhtmlNamespace + "a", new XAttribute("role", "doc-backlink"), new XAttribute("href", "#" + references[i]), label));
            }
            asides[id].Add(returns);
        }
        return new XDocument(new XElement(XhtmlNamespace + "html", new XAttribute(XNamespace.Xmlns + "epub", Epub), new XAttribute("lang", exporter.document.Metadata?.Language ?? "it"),
            new XElement(XhtmlNamespace + "head",
                new XElement(XhtmlNamespace + "meta", new XAttribute("charset", "utf-8")),
                new XElement(XhtmlNamespace + "title", emitTitle && String.IsNullOrWhiteSpace(exporter.document.Title) ? "Documento" : exporter.document.Title),
                new XElement(XhtmlNamespace + "meta", new XAttribute("name", "author"), new XAttribute("content", exporter.document.Author))),
            body));
    }

    private static IEnumerable<XNode> CreateTextNodes(string text)
    {
        var first = true;
        // CRLF is folded first so it yields one break, not two; a lone CR still breaks the line.
        // Every line after the first is preceded by a br.
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            foreach (var part in line.Split('\r'))
            {
                if (!first) yield return new XElement(XhtmlNamespace + "br");
                var parts = part.Split('\t');
                // Each tab becomes a span with class "tab" between the text pieces, so "a\tb"
                // gives "a", a tab span, then "b".
                for (var i = 0; i < parts.Length; i++) { yield return new XText(parts[i]); if (i != parts.Length - 1) yield return new XElement(XhtmlNamespace + "span", new XAttribute("class", "tab"), "\t"); }
                first = false;
            }
        }
    }

    private static string BuildInlineStyle(InlineFormatting? f)
    {
        if (f is null) return "";
        var s = new List<string>();
        if (f.Bold) s.Add("font-weight:bold"); if (f.Italic) s.Add("font-style:italic"); if (f.Underline) s.Add("text-decoration:underline");
        if (f.FontSize is { } size) s.Add("font-size:" + FormatNumber(size) + "pt");
        // The font name goes into the style only when made of letters, digits, hyphens and spaces,
        // so it cannot close the quoted value or add declarations.
        if (f.FontName is { } fn && fn.All(static c => Char.IsLetterOrDigit(c) || c is '-' or ' ')) s.Add($"font-family:'{fn}'");
        if (NormalizeHexColor(f.Color) is { } c) s.Add("color:#" + c);
        return String.Join(";", s);
    }

    private static IReadOnlyList<Paragraph> ParseXhtmlParagraphs(XDocument doc, List<DocumentImage> images, List<DocumentTable> tables, List<DocumentNote> notes, List<string> warnings, TableBudget budget, Func<string, string, string, double, double, DocumentImage> imageLoader, string anchorPrefix = "html", IReadOnlySet<string>? bookAnchors = null)
    {
        var state = new ChapterParseState { warnings = warnings, images = images, imageLoader = imageLoader, bookAnchors = bookAnchors, tables = tables, tableBudget = budget };
        var body = doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "body") ?? throw new InvalidDataException("XHTML senza body.");
        state.result = new List<Paragraph>();
        var noteBlocks = body.Descendants().Where(IsNoteContainer).ToArray();
        state.noteReturnBlocks = noteBlocks.SelectMany(b => b.Descendants()).Where(IsNoteReturnParagraph).ToHashSet();
        // Ids targeted by in-body note links, with the leading '#' removed from the href.
        state.referencedIds = body.Descendants().Where(state.IsInternalNoteLink).Select(a => a.Attribute("href")!.Value[1..]).ToHashSet(StringComparer.Ordinal);
        // Only ids that occur exactly once in the body are kept as local aliases, each naming the
        // element's data-bookmark when it has one; repeated ids are dropped.
        state.localAliases = body.Descendants().Where(DelegateCache.Instance.HasIdAttribute).GroupBy(DelegateCache.Instance.GetIdValue, StringComparer.Ordinal).Where(DelegateCache.Instance.IsSingleElementGroup).ToDictionary(DelegateCache.Instance.GetGroupKeyString, DelegateCache.Instance.GetBookmarkOrKey, StringComparer.Ordinal);
        if (bookAnchors is null && body.Descendants().Any(state.IsNoteLinkOutside)) warnings.Add("I collegamenti interni HTML/EPUB nello stesso capitolo vengono conservati per segnalibri portabili. Il sommario standard resta statico; riferimenti fra capitoli richiedono verifica.");
        // Every paragraph gets a list sequence id unless it is marked with data-list-model="1". A
        // missing or rejected id is generated as prefix-list-N, skipping any value already used in
        // the body.
        state.listIds = new Dictionary<XElement, string>(); state.startedItems = new HashSet<XElement>(); var usedSequenceIds=new HashSet<string>(body.Descendants().SelectMany(x=>x.Attributes("data-list-sequence-id")).Select(id=>id.Value),StringComparer.Ordinal);int generatedSequence=0;foreach(var p in body.Descendants().Where(x=>x.Name.LocalName=="p")){var id=ValidateListId((string?)p.Attribute("data-list-sequence-id"));if(id is null&&(string?)p.Attribute("data-list-model")!="1"){do id=anchorPrefix+"-list-"+(++generatedSequence).ToString(CultureInfo.InvariantCulture);while(!usedSequenceIds.Add(id));}state.listIds.Add(p,id);}
        foreach (var block in noteBlocks)
        {
            // A note block without an id is named after the current note count, for example
            // "note-4".
            var noteId = (string?)block.Attribute("id") ?? "note-" + notes.Count;
            // A note id already taken, possibly by an earlier chapter, is skipped with a warning
            // instead of being added twice.
            if (notes.Any(n => n.Id == noteId)) { warnings.Add("Identificatori nota ripetuti fra capitoli: controllo manuale necessario."); continue; }
            notes.Add(new DocumentNote(noteId, state.ConvertNote(block), IsEndnoteBlock(block)));
        }
        state.ConvertElement(body);
        // A body holding only loose text yields no paragraphs from conversion, so that text
        // becomes one paragraph. This only happens when tables, which span the whole book, is also
        // empty.
        if (state.result.Count == 0 && tables.Count == 0 && body.Nodes().OfType<XText>().Any(t => !String.IsNullOrWhiteSpace(t.Value))) state.result.Add(state.ToParagraph(body));
        return state.result.ToArray();
    }
}
