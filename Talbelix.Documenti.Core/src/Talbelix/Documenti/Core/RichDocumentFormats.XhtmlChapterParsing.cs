using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core
{
    /// <summary>
    /// Conversione di formati documentali consolidati senza dipendenze esterne pesanti.
    /// </summary>
    public static partial class RichDocumentFormats
    {
        private sealed partial class RowCellContext
        {
            internal XElement RenderCell(DocumentTableCell cell)
            {
                // The second argument is true for rows with an index below HeaderRowCount. The
                // third is true only when more than one header row exists. With HeaderRowCount 2,
                // rows 0 and 1 are header cells.
                return TableContext.anchorMatcher.writer.CreateTableCell(cell, this.RowIndex < TableContext.table.HeaderRowCount, TableContext.table.HeaderRowCount > 1);
            }
        }

        /// <summary>
        /// Per-chapter state shared by paragraph, list, table and note conversion, so that images,
        /// tables, warnings and list numbering accumulate across the whole chapter.
        /// </summary>
        private sealed class ChapterParseState
        {
            public System.Collections.Generic.HashSet<System.Xml.Linq.XElement> noteReturnBlocks;

            public System.Collections.Generic.HashSet<string> referencedIds;

            public System.Collections.Generic.List<string> warnings;

            public System.Collections.Generic.List<DocumentImage> images;

            public System.Func<string, string, string, double, double, DocumentImage> imageLoader;

            public System.Collections.Generic.IReadOnlySet<string> bookAnchors;

            public System.Collections.Generic.Dictionary<string, string> localAliases;

            public System.Collections.Generic.HashSet<System.Xml.Linq.XElement> startedItems;

            public System.Collections.Generic.Dictionary<System.Xml.Linq.XElement, string> listIds;

            public System.Collections.Generic.List<DocumentTable> tables;

            public System.Collections.Generic.List<Paragraph> result;

            public RichDocumentFormats.TableBudget tableBudget;

            public ChapterParseState()
            {
            }

            internal bool IsInternalNoteLink(XElement element)
            {
                if (element.Name.LocalName == "a")
                {
                    if (((string)element.Attribute("href"))?.StartsWith('#') ?? false)
                    {
                        XElement parent = element.Parent;
                        // A '#' anchor whose parent is a note return block is a back-link from the
                        // note, not a reference into it, so it is excluded. An anchor with no
                        // parent still counts as internal.
                        return parent == null || !this.noteReturnBlocks.Contains(parent);
                    }
                }

                return false;
            }

            internal bool IsNoteLinkOutside(XElement element)
            {
                return this.IsInternalNoteLink(element) && !RichDocumentFormats.IsNoteReferenceAnchor(element);
            }

            internal Paragraph ToParagraph(XElement element)
            {
                return this.BuildParagraph(element, null, null);
            }

            internal Paragraph BuildParagraph(XElement element, XElement forcedList = null, XElement forcedItem = null)
            {
                InlineContentBuilder builder = new InlineContentBuilder();
                builder.Converter = this;
                builder.spans = new List<InlineSpan>();
                builder.bookmarks = new List<string>();
                builder.AppendInline(element, new InlineFormatting(false, false, false, null, null, null, null), null);
                Dictionary<string, string> style = RichDocumentFormats.ParseInlineStyle((string)element.Attribute("style"));
                ParagraphStyle paragraphStyle = global::CompoundFile.HtmlHeadingMapper.ParagraphStyleOf(element);
                if (global::CompoundFile.HtmlHeadingMapper.HasHeadingRole(element) && paragraphStyle == ParagraphStyle.Normal)
                {
                    this.warnings.Add("Titolo HTML con livello assente o fuori dall’intervallo 1–9: testo conservato come paragrafo normale.");
                }

                builder.list = element.AncestorsAndSelf().FirstOrDefault(DelegateCache.Instance.IsListContainer) ?? forcedList;
                XElement item = element.AncestorsAndSelf().FirstOrDefault(builder.IsDirectListItem) ?? forcedItem;
                // HashSet.Add returns true only the first time, so only the first paragraph built
                // for a given li carries the list marker. Later paragraphs of the same item lose
                // their list properties further below.
                bool firstParagraphOfItem = item != null && this.startedItems.Add(item);
                string levelText = (string)element.Attribute("data-list-level");
                int level;
                if (levelText == null)
                {
                    // Without an explicit level, the depth is the number of enclosing elements
                    // that pass IsListContainerCheck around the list. Paragraphs outside any list
                    // get 0.
                    level = builder.list == null ? 0 : builder.list.Ancestors().Count(DelegateCache.Instance.IsListContainerCheck);
                }
                else
                {
                    // The cast truncates toward zero, so "2.7" gives level 2. Text that cannot be
                    // parsed falls back to 0.
                    level = (int)RichDocumentFormats.ParseFiniteDouble(levelText, 0d);
                }

                // An explicit data-list-sequence-id wins. Otherwise the id recorded for this list
                // container is used, if any.
                string sequenceId = RichDocumentFormats.ValidateListId((string)element.Attribute("data-list-sequence-id")) ?? (builder.list != null ? this.listIds.GetValueOrDefault(builder.list) : null);
                int? startNumber = RichDocumentFormats.ParseListStart((string)element.Attribute("data-list-start-number"));
                if (builder.list != null)
                {
                    if (builder.list.Name.LocalName == "ol")
                    {
                        bool decimalNumbering = false;
                        // Only an ol that is not reversed, has type absent or "1", and has
                        // list-style-type absent or "decimal" counts as decimal numbering.
                        // Anything else is rejected rather than approximated.
                        if (builder.list.Attribute("reversed") == null)
                        {
                            string type = (string)builder.list.Attribute("type");
                            if (type == null || type == "1")
                            {
                                string listStyleType = RichDocumentFormats.ParseInlineStyle((string)builder.list.Attribute("style")).GetValueOrDefault("list-style-type");
                                decimalNumbering = listStyleType == null || listStyleType == "decimal";
                            }
                        }

                        if (!decimalNumbering)
                        {
                            throw new InvalidDataException("Solo numerazione HTML decimale crescente è rappresentabile.");
                        }

                        int? listStart = RichDocumentFormats.ParseListStart((string)builder.list.Attribute("start"));
                        int? itemValue = RichDocumentFormats.ParseListStart((string)item?.Attribute("value"));
                        if (firstParagraphOfItem)
                        {
                            if (itemValue.HasValue)
                            {
                                // A value on the li and a data-list-start-number that disagree
                                // cannot both be honoured, so the import stops.
                                if (startNumber.HasValue && startNumber != itemValue)
                                {
                                    throw new InvalidDataException("Ripartenze HTML contraddittorie.");
                                }

                                startNumber = itemValue;
                            }
                            else if (!startNumber.HasValue && (string)builder.list.Attribute("data-list-model") != "1" && item == builder.list.Elements().FirstOrDefault(DelegateCache.Instance.IsListItem))
                            {
                                startNumber = listStart;
                            }
                        }
                    }
                    else if (builder.list.Attribute("start") != null || item?.Attribute("value") != null)
                    {
                        throw new InvalidDataException("Ripartenza numerica in elenco puntato non rappresentabile.");
                    }
                }

                ParagraphAlignment alignment = RichDocumentFormats.ToParagraphAlignment(style.GetValueOrDefault("text-align"));
                double marginLeft = RichDocumentFormats.ParseCssLength(style.GetValueOrDefault("margin-left"), 0d);
                double marginRight = RichDocumentFormats.ParseCssLength(style.GetValueOrDefault("margin-right"), 0d);
                double textIndent = RichDocumentFormats.ParseCssLength(style.GetValueOrDefault("text-indent"), 0d);
                double marginTop = RichDocumentFormats.ParseCssLength(style.GetValueOrDefault("margin-top"), 0d);
                double marginBottom = RichDocumentFormats.ParseCssLength(style.GetValueOrDefault("margin-bottom"), 0d);
                // line-height defaults to 1, while every margin and indent defaults to 0.
                double lineHeight = RichDocumentFormats.ParseCssLength(style.GetValueOrDefault("line-height"), 1d);
                bool rightToLeft = (string)element.Attribute("dir") == "rtl";
                ListKind parsedKind;
                ListKind listKind = Enum.TryParse<ListKind>((string)element.Attribute("data-list-kind"), out parsedKind)
                    ? parsedKind
                    : builder.list == null ? ListKind.None : (builder.list.Name.LocalName == "ul" ? ListKind.Bulleted : ListKind.Numbered);
                string tabStopsText = (string)element.Attribute("data-tab-stops");
                // Tab stops are comma-separated. Empty entries are kept and passed to ParseDouble
                // like any other entry.
                double[] tabStops = tabStopsText?.Split(',', StringSplitOptions.None).Select(DelegateCache.Instance.ParseDouble).ToArray();
                ParagraphFormatting formatting = new ParagraphFormatting(alignment, marginLeft, marginRight, textIndent, marginTop, marginBottom, lineHeight, rightToLeft, listKind, level, tabStops)
                {
                    DetailedTabStops = DocumentTabStops.ParseHtmlTabs((string)element.Attribute("data-tab-definitions"), this.warnings),
                    ListStartNumber = startNumber,
                    ListSequenceId = sequenceId
                };
                if (item != null && !firstParagraphOfItem)
                {
                    // Continuation paragraphs inside the same li are plain paragraphs, so the item
                    // is numbered or bulleted once.
                    formatting = formatting with { ListKind = ListKind.None, ListLevel = 0, ListStartNumber = null, ListSequenceId = null };
                }

                IReadOnlyList<ParagraphTabStop> detailedTabStops = formatting.DetailedTabStops;
                if (detailedTabStops != null)
                {
                    // Detailed tab definitions override the simple data-tab-stops positions,
                    // keeping TabStops consistent with DetailedTabStops.
                    formatting = formatting with { TabStops = detailedTabStops.Select(DelegateCache.Instance.GetTabPosition).ToArray() };
                }

                // Paragraph text is the concatenation of the span texts. Image and note-reference
                // spans contribute empty text.
                return new Paragraph(string.Concat(builder.spans.Select(DelegateCache.Instance.GetInlineSpanText)), paragraphStyle)
                {
                    Runs = builder.spans,
                    Formatting = formatting,
                    Bookmarks = builder.bookmarks,
                    PageBreakBefore = style.GetValueOrDefault("break-before") == "page" || style.GetValueOrDefault("page-break-before") == "always"
                };
            }

            internal IReadOnlyList<Paragraph> ConvertNote(XElement note)
            {
                RichDocumentFormats.ParagraphBuffer buffer;
                buffer.paragraphs = new List<Paragraph>();
                // The whole note is rejected up front if any embedded content appears at any
                // depth, before any paragraph is produced.
                if (note.Descendants().Any(DelegateCache.Instance.IsEmbeddedContent))
                {
                    throw new InvalidDataException("La nota HTML contiene un oggetto o una tabella non rappresentabile. Conservare l'originale.");
                }

                this.ConvertChildren(note, ListKind.None, null, null, ref buffer);
                return buffer.paragraphs.ToArray();
            }

            internal void ConvertChildren(XElement container, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(ListKind.None)] ListKind inheritedKind, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(null)] XElement listContainer, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.DefaultParameterValue(null)] XElement currentItem, ref RichDocumentFormats.ParagraphBuffer buffer)
            {
                RichDocumentFormats.ListState state;
                state.listContainer = listContainer;
                state.currentItem = currentItem;
                state.pending = new List<XNode>();
                // Text nodes and inline elements collect in pending and become one synthesized
                // paragraph at the next block boundary, which keeps document order.
                foreach (XNode node in container.Nodes())
                {
                    XElement child = node as XElement;
                    if (child == null)
                    {
                        state.pending.Add(node);
                        continue;
                    }

                    string name = child.Name.LocalName;
                    // Nested notes and return blocks are skipped. Pending content is flushed
                    // first, so text before and after them does not merge into one paragraph.
                    if (RichDocumentFormats.IsNoteContainer(child) || this.noteReturnBlocks.Contains(child))
                    {
                        this.FlushPending(ref buffer, ref state);
                        continue;
                    }

                    if (name is "table" or "audio" or "video" or "object" or "iframe" or "canvas" or "svg")
                    {
                        throw new InvalidDataException("La nota HTML contiene un oggetto o una tabella non rappresentabile. Importazione interrotta per evitare perdita di contenuto.");
                    }

                    if (name is "script" or "style" or "nav")
                    {
                        this.FlushPending(ref buffer, ref state);
                        continue;
                    }

                    // An li without a block list child becomes a single paragraph. An li with
                    // nested lists is recursed into instead.
                    if (global::CompoundFile.HtmlHeadingMapper.IsParagraphLike(child) || (name == "li" && !child.Elements().Any(DelegateCache.Instance.IsBlockListContainer)))
                    {
                        this.FlushPending(ref buffer, ref state);
                        this.AddParagraph(child, ref buffer, ref state);
                        continue;
                    }

                    if (name == "hr")
                    {
                        this.FlushPending(ref buffer, ref state);
                        // A rule is attached to the preceding paragraph. With no paragraph yet, an
                        // empty paragraph is created to carry it.
                        if (buffer.paragraphs.Count == 0)
                        {
                            buffer.paragraphs.Add(new Paragraph("", ParagraphStyle.Normal) { HorizontalRule = true });
                        }
                        else
                        {
                            buffer.paragraphs[buffer.paragraphs.Count - 1] = buffer.paragraphs[buffer.paragraphs.Count - 1] with { HorizontalRule = true };
                        }

                        continue;
                    }

                    if (name is "div" or "section" or "article" or "blockquote" or "ul" or "ol" or "li" or "header" or "footer")
                    {
                        this.FlushPending(ref buffer, ref state);
                        ListKind kind = name == "ul" ? ListKind.Bulleted : (name == "ol" ? ListKind.Numbered : inheritedKind);
                        bool isList = name == "ul" || name == "ol";
                        // The list container changes only on ul or ol, and the current item
                        // changes only on li. A div inside an li therefore keeps that item's
                        // context.
                        this.ConvertChildren(child, kind, isList ? child : state.listContainer, name == "li" ? child : state.currentItem, ref buffer);
                        continue;
                    }

                    state.pending.Add(child);
                }

                this.FlushPending(ref buffer, ref state);
            }

            internal void AddParagraph(XElement element, ref RichDocumentFormats.ParagraphBuffer buffer, ref RichDocumentFormats.ListState state)
            {
                Paragraph paragraph = this.BuildParagraph(element, state.listContainer, state.currentItem);
                buffer.paragraphs.Add(paragraph);
            }

            internal void FlushPending(ref RichDocumentFormats.ParagraphBuffer buffer, ref RichDocumentFormats.ListState state)
            {
                if (state.pending.Any(DelegateCache.Instance.HasMeaningfulContent))
                {
                    // The pending nodes already have a parent, so LINQ to XML copies them into the
                    // new p. The copy is detached from the tree, so its list and item cannot be
                    // found through ancestors and must come from state.
                    this.AddParagraph(new XElement(RichDocumentFormats.XhtmlNamespace + "p", state.pending), ref buffer, ref state);
                }

                state.pending.Clear();
            }

            internal void ConvertElement(XElement element)
            {
                RichDocumentFormats.ElementContext context;
                context.element = element;
                if (RichDocumentFormats.IsNoteContainer(context.element) || context.element.Name.LocalName is "script" or "style" or "nav")
                {
                    return;
                }

                string name = context.element.Name.LocalName;
                if (name == "table")
                {
                    // The table id is derived from its position, e.g. the third table gets
                    // "table-2". result.Count records the paragraph index at which the table sits.
                    this.tables.Add(RichDocumentFormats.ReadHtmlTable(context.element, "table-" + this.tables.Count.ToString(), this.result.Count, new Func<XElement, Paragraph>(this.ToParagraph), this.tableBudget));
                    return;
                }

                if (global::CompoundFile.HtmlHeadingMapper.IsParagraphLike(context.element) || (name == "li" && !context.element.Elements().Any(DelegateCache.Instance.IsBlockElement2)))
                {
                    this.result.Add(this.ToParagraph(context.element));
                    return;
                }

                if (name == "li")
                {
                    RichDocumentFormats.ListItemBuffer itemBuffer;
                    itemBuffer.pending = new List<XNode>();
                    // The nearest list ancestor is captured here because the synthesized p built
                    // from the pending nodes is detached and cannot find it itself.
                    itemBuffer.owner = context.element.Ancestors().FirstOrDefault(DelegateCache.Instance.IsListTag);
                    foreach (XNode node in context.element.Nodes())
                    {
                        XElement child = node as XElement;
                        if (child != null && (global::CompoundFile.HtmlHeadingMapper.IsParagraphLike(child) || child.Name.LocalName is "ul" or "ol" or "div" or "table"))
                        {
                            this.FlushListPending(ref context, ref itemBuffer);
                            this.ConvertElement(child);
                            continue;
                        }

                        itemBuffer.pending.Add(node);
                    }

                    this.FlushListPending(ref context, ref itemBuffer);
                    return;
                }

                if (name == "hr")
                {
                    if (this.result.Count == 0)
                    {
                        this.result.Add(new Paragraph("", ParagraphStyle.Normal) { HorizontalRule = true });
                    }
                    else
                    {
                        this.result[this.result.Count - 1] = this.result[this.result.Count - 1] with { HorizontalRule = true };
                    }

                    return;
                }

                if (name == "img" || context.element.Name == DocumentMath.PresentationMath)
                {
                    // A standalone image or formula is wrapped in a p so it goes through the
                    // inline path, which loads the image or recovers the formula.
                    this.result.Add(this.ToParagraph(new XElement(RichDocumentFormats.XhtmlNamespace + "p", new XElement(context.element))));
                    return;
                }

                // Any other element is treated as a transparent container, and its child elements
                // are converted in order.
                foreach (XElement child in context.element.Elements())
                {
                    this.ConvertElement(child);
                }
            }

            internal void FlushListPending(ref RichDocumentFormats.ElementContext context, ref RichDocumentFormats.ListItemBuffer itemBuffer)
            {
                // Pending inline content of the li becomes one paragraph tied to this li and its
                // owning list, so it keeps its bullet or number.
                if (itemBuffer.pending.Any(DelegateCache.Instance.HasMeaningfulNode))
                {
                    this.result.Add(this.BuildParagraph(new XElement(RichDocumentFormats.XhtmlNamespace + "p", itemBuffer.pending), itemBuffer.owner, context.element));
                }

                itemBuffer.pending.Clear();
            }
        }

        /// <summary>
        /// Flattens one paragraph's inline markup into spans, collecting bookmarks and passing
        /// formatting and link target down to every descendant.
        /// </summary>
        private sealed class InlineContentBuilder
        {
            public System.Collections.Generic.List<InlineSpan> spans;

            public System.Collections.Generic.List<string> bookmarks;

            public System.Xml.Linq.XElement list;

            public RichDocumentFormats.ChapterParseState Converter;

            public InlineContentBuilder()
            {
            }

            internal void AppendInline(XNode node, InlineFormatting inherited, string link = null)
            {
                XText text = node as XText;
                if (text != null)
                {
                    this.spans.Add(new InlineSpan(text.Value, inherited, null, null, link));
                    return;
                }

                XElement element = node as XElement;
                if (element == null)
                {
                    return;
                }

                string tag = element.Name.LocalName.ToLowerInvariant();
                if (tag == "script" || tag == "style")
                {
                    return;
                }

                // An element carrying data-bookmark only registers the bookmark. Its children keep
                // the inherited formatting and link, and its own style and tag are not applied.
                string bookmark = (string)element.Attribute("data-bookmark");
                if (bookmark != null)
                {
                    this.bookmarks.Add(bookmark);
                    foreach (XNode child in element.Nodes())
                    {
                        this.AppendInline(child, inherited, link);
                    }

                    return;
                }

                string id = (string)element.Attribute("id");
                // An id becomes a bookmark only when something in the chapter links to it and it
                // is portable. Unreferenced ids add nothing.
                if (id != null && this.Converter.referencedIds.Contains(id) && DocumentInternalLinks.IsPortableBookmark(id))
                {
                    this.bookmarks.Add(id);
                }

                if (element.Name == DocumentMath.PresentationMath)
                {
                    // Formula recovery is attempted only outside links. A formula inside a link
                    // always falls back to descriptive text.
                    if (link == null)
                    {
                        InlineSpan formula = DocumentMath.TryRecoverSpan(element, false);
                        if ((object)formula != null)
                        {
                            this.spans.Add(formula with { Formatting = inherited });
                            return;
                        }
                    }

                    string altText = (string)element.Attribute("alttext");
                    string description = string.IsNullOrWhiteSpace(altText)
                        ? string.Join(" ", element.Descendants().Where(DelegateCache.Instance.IsMathElement).Select(DelegateCache.Instance.GetTrimmedValue).Where(DelegateCache.Instance.IsNonEmptyString))
                        : altText.Trim();
                    // With alttext "x+1" the span reads "[Formula MathML: x+1]". With no usable
                    // text it reads "[Formula MathML]".
                    this.spans.Add(new InlineSpan(description.Length == 0 ? "[Formula MathML]" : string.Concat("[Formula MathML: ", description, "]"), inherited, null, null, link));
                    this.Converter.warnings.Add("Una formula MathML non è stata convertita in un oggetto matematico editabile. Il testo disponibile è stato conservato.");
                    return;
                }

                if (tag == "br")
                {
                    this.spans.Add(new InlineSpan("\n", inherited, null, null, link));
                    return;
                }

                if (tag == "img")
                {
                    string source = (string)element.Attribute("src");
                    if (source == null)
                    {
                        return;
                    }

                    string imageId = "image-" + this.Converter.images.Count.ToString();
                    // Missing or unparsable width and height default to 320 and 240. When the
                    // loader returns null, the image is dropped without a span.
                    DocumentImage image = this.Converter.imageLoader(source, imageId, (string)element.Attribute("alt") ?? "", RichDocumentFormats.ParseCssLength((string)element.Attribute("width"), 320d), RichDocumentFormats.ParseCssLength((string)element.Attribute("height"), 240d));
                    if ((object)image != null)
                    {
                        this.Converter.images.Add(image);
                        this.spans.Add(new InlineSpan("", inherited, null, image.Id, null));
                    }

                    return;
                }

                if (tag == "a" && RichDocumentFormats.IsNoteReferenceAnchor(element))
                {
                    string noteHref = (string)element.Attribute("href");
                    if (noteHref?.StartsWith('#') == true)
                    {
                        // The note id is the unescaped fragment, e.g. "#n%201" gives "n 1". The
                        // span has no text, and the anchor's children are not emitted.
                        this.spans.Add(new InlineSpan("", inherited, Uri.UnescapeDataString(noteHref.Substring(1)), null, null));
                        return;
                    }

                    // A note reference that does not point into the chapter emits no span. Only a
                    // warning is recorded.
                    this.Converter.warnings.Add("Riferimento nota fra capitoli da verificare.");
                    return;
                }

                Dictionary<string, string> style = RichDocumentFormats.ParseInlineStyle((string)element.Attribute("style"));
                string fontSizeText;
                bool hasFontSize = style.TryGetValue("font-size", out fontSizeText);
                // Formatting only accumulates. A child cannot turn off bold, italic or underline
                // set by an ancestor. Bold is recognised only for "bold" or "700". Color drops a
                // leading '#'. An unparsable font-size becomes 12.
                InlineFormatting formatting = inherited with
                {
                    Bold = inherited.Bold || tag == "b" || tag == "strong" || style.GetValueOrDefault("font-weight") is "bold" or "700",
                    Italic = inherited.Italic || tag == "i" || tag == "em" || style.GetValueOrDefault("font-style") == "italic",
                    Underline = inherited.Underline || tag == "u" || (style.GetValueOrDefault("text-decoration")?.Contains("underline", StringComparison.Ordinal) ?? false),
                    FontName = style.GetValueOrDefault("font-family")?.Trim('\'', '"') ?? inherited.FontName,
                    FontSize = hasFontSize ? RichDocumentFormats.ParseCssLength(fontSizeText, 12d) : inherited.FontSize,
                    Color = style.GetValueOrDefault("color")?.TrimStart('#') ?? inherited.Color,
                    Language = (string)element.Attribute("lang") ?? inherited.Language
                };
                if (tag == "a")
                {
                    string href = (string)element.Attribute("href");
                    if (href != null)
                    {
                        // A URI passing IsSafeUri is kept as is. A '#' target is resolved first
                        // against book anchors and then against local aliases. If both fail, a
                        // warning is recorded and the inherited link stays in effect.
                        if (RichDocumentFormats.IsSafeUri(href))
                        {
                            link = href;
                        }
                        else if (href.StartsWith('#'))
                        {
                            string target = Uri.UnescapeDataString(href.Substring(1));
                            if (this.Converter.bookAnchors?.Contains(target) ?? false)
                            {
                                link = string.Concat("#", target);
                            }
                            else
                            {
                                string alias;
                                if (this.Converter.localAliases.TryGetValue(target, out alias) && DocumentInternalLinks.IsPortableBookmark(alias))
                                {
                                    link = string.Concat("#", alias);
                                }
                                else
                                {
                                    this.Converter.warnings.Add(string.Concat("Destinazione interna HTML/EPUB mancante, ambigua o non portabile nel capitolo: ", href, ". Testo conservato senza dedurre un rimando ad altri capitoli."));
                                }
                            }
                        }
                    }
                }

                foreach (XNode child in element.Nodes())
                {
                    this.AppendInline(child, formatting, link);
                }
            }

            internal bool IsDirectListItem(XElement element)
            {
                // Reference comparison: only an li whose parent is exactly the current list
                // counts, not an li of a nested or outer list.
                return element.Name.LocalName == "li" && element.Parent == this.list;
            }
        }

        private sealed class NoteIdMatcher
        {
            public string id;

            public NoteIdMatcher()
            {
            }

            /// <summary>
            /// Reference-free string equality on the note id. A null id matches only a note whose
            /// Id is also null.
            /// </summary>
            internal bool MatchesNoteId(DocumentNote note)
            {
                return note.Id == this.id;
            }
        }

        private sealed class NestedCellFilter
        {
            public System.Xml.Linq.XElement cell;

            public System.Func<System.Xml.Linq.XElement, bool> CellAncestorFilter;

            public NestedCellFilter()
            {
            }

            internal bool IsOutsideCell(XElement element)
            {
                // True when no ancestor between the element and the cell passes
                // HasMeaningfulElement. If the element is not inside the cell, all of its
                // ancestors are checked. The ancestor filter is created on first use and reused.
                return !element.Ancestors().TakeWhile(CellAncestorFilter ?? (CellAncestorFilter = new Func<XElement, bool>(this.IsNotCell))).Any(DelegateCache.Instance.HasMeaningfulElement);
            }

            internal bool IsNotCell(XElement element)
            {
                return !(element == this.cell);
            }
        }

        private sealed class SelectedDescendantFilter
        {
            public System.Collections.Generic.HashSet<System.Xml.Linq.XElement> selected;

            public SelectedDescendantFilter()
            {
            }

            /// <summary>
            /// Ignorable nodes are whitespace-only text, nodes that are neither text nor element,
            /// and already selected elements. List and section-like containers are also ignorable
            /// when all of their nodes are ignorable, checked recursively. An empty container is
            /// therefore ignorable.
            /// </summary>
            internal bool IsIgnorableNode(XNode node)
            {
                XText text = node as XText;
                if (text != null)
                {
                    return string.IsNullOrWhiteSpace(text.Value);
                }

                XElement element = node as XElement;
                if (element == null)
                {
                    return true;
                }

                if (this.selected.Contains(element))
                {
                    return true;
                }

                string name = element.Name.LocalName;
                bool isContainer = name == "ul" || name == "ol" || name == "li" || name == "div" || name == "section";
                return isContainer && element.Nodes().All(new Func<XNode, bool>(this.IsIgnorableNode));
            }
        }
    }
}
