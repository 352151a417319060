/*
 * Turns WordprocessingML paragraphs from a DOCX package into Paragraph objects carrying inline
 * spans, images, links, note references, formulas and list metadata. DocxParser holds the state
 * shared across paragraphs: relationship maps cached per part, a per-style memo of inherited
 * numbering, list scopes and active list levels per container, the growing image list and running
 * formula counters. ParseParagraph drives each paragraph in a fixed order: hidden-content rules,
 * then list marker resolution, relationship loading, field normalization, one span per run, and
 * finally paragraph formatting. The small classes below hold state for predicates handed to LINQ
 * and collection methods. List restart detection depends on state left by earlier calls, so
 * paragraphs must be parsed in document order.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using CompoundFile;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    /// <summary>
    /// None of these fields is created here; the null! initializers mean each must be assigned
    /// before any method runs.
    /// </summary>
    private sealed class DocxParser
    {
        public ElementWrapper[] hiddenGuards = null!;
        public FormulaRecognizer scientific = null!;
        /// <summary>
        /// Cache keyed by part path: the first map is relationship id to (resolved package path,
        /// relationship type) for internal targets, the second is relationship id to external
        /// hyperlink target.
        /// </summary>
        public Dictionary<string, (Dictionary<string, (string, string)>, Dictionary<string, string>)> scopes = null!;
        public Dictionary<string, ZipArchiveEntry> entries = null!;
        public List<string> warnings = null!;
        public Dictionary<string, bool> inheritedNumberingCache = null!;
        public Dictionary<string, XElement> paragraphNumberingStyles = null!;
        public string? defaultNumberingStyle;
        /// <summary>
        /// numId text to a map from level (0..8) to its level definition.
        /// </summary>
        public Dictionary<string, Dictionary<int, ListLevel>> numbering = null!;
        public XElement body = null!;
        /// <summary>
        /// Container element (cell, note or body) to its list scope name, so lists in different
        /// containers are numbered separately.
        /// </summary>
        public Dictionary<XElement, string> listScopes = null!;
        /// <summary>
        /// Per (container, numId), the levels seen since the last reset; a level that is newly
        /// added marks a restart.
        /// </summary>
        public Dictionary<(XElement, string), HashSet<int>> listActiveLevels = null!;
        public ISet<string> referenceTargets = null!;
        /// <summary>
        /// Both counters span the whole document and are capped in ParseParagraph at 1000 formulas
        /// and 4,000,000 OMML characters.
        /// </summary>
        public int recoveredFormulaCount;
        public long recoveredFormulaUnits;
        public List<DocumentImage> images = null!;
        public IRecoveryHandler? recovery;
        /// <summary>
        /// These sets keep the unresolved-link and unresolved-image warnings to one per part.
        /// </summary>
        public HashSet<string> unresolvedLinkParts = null!;
        public HashSet<string> unresolvedImageParts = null!;
        public HashSet<string> excludedStyles = null!;
        public List<Paragraph> paragraphs = null!;
        public Func<XElement, Paragraph>? ParagraphFactory;

        /// <summary>
        /// Every guard sees the paragraph before the run formatting pass, and both run before any
        /// span is read from it.
        /// </summary>
        internal void ApplyHiddenContentRules(XElement paragraph)
        {
            foreach (ElementWrapper guard in hiddenGuards)
                guard.ValidateParagraphVisibility(paragraph);
            scientific.ApplyRunFormatting(paragraph);
        }

        /// <summary>
        /// Returns the cached maps for a part, building them from its .rels entry on first use; a
        /// part without a .rels entry caches empty maps. An empty Id, a missing Target or a
        /// repeated Id throws. External relationships keep only hyperlinks whose target passes
        /// IsSafeUri; every other external one adds a warning.
        /// </summary>
        internal (Dictionary<string, (string, string)>, Dictionary<string, string>) LoadRelationshipScope(string part)
        {
            if (scopes.TryGetValue(part, out var cached)) return cached;
            Dictionary<string, (string, string)> relationships = new(StringComparer.Ordinal);
            Dictionary<string, string> hyperlinks = new(StringComparer.Ordinal);
            HashSet<string> ids = new(StringComparer.Ordinal);
            // For "word/document.xml", LastIndexOf gives 4, so the prefix is "word/" and the path
            // is "word/_rels/document.xml.rels"; a part with no slash yields "_rels/<name>.rels".
            string relationshipsPath = part.Substring(0, part.LastIndexOf('/') + 1) + "_rels/" + Path.GetFileName(part) + ".rels";
            if (entries.TryGetValue(relationshipsPath, out ZipArchiveEntry? entry))
            {
                foreach (XElement relationship in DocumentFormats.LoadXmlEntry(entry).Root?.Elements(PackageRelationshipsNamespace + "Relationship") ?? Enumerable.Empty<XElement>())
                {
                    string? id = (string?)relationship.Attribute("Id");
                    string? target = (string?)relationship.Attribute("Target");
                    string type = (string?)relationship.Attribute("Type") ?? "";
                    // ids tracks external and internal ids alike, because the relationships map
                    // holds internal ones only.
                    if (string.IsNullOrEmpty(id) || target == null || !ids.Add(id))
                        throw new InvalidDataException("Relazione DOCX vuota o duplicata nella parte " + part + ". Conservare il file originale.");
                    if ((string?)relationship.Attribute("TargetMode") == "External")
                    {
                        if (type == RelationshipsNamespace.NamespaceName + "/hyperlink" && IsSafeUri(target))
                            hyperlinks[id] = target;
                        else
                            warnings.Add("Risorse esterne non supportate non sono state scaricate.");
                    }
                    else
                    {
                        // Internal targets are resolved relative to the owning part.
                        relationships[id] = (DocumentFormats.ResolveEpubPath(part, target), type);
                    }
                }
            }
            scopes[part] = (relationships, hyperlinks);
            return (relationships, hyperlinks);
        }

        /// <summary>
        /// Walks the basedOn chain from styleId; the first style that has a numId decides, and a
        /// numId of 0 counts as no numbering. The walk ends with false on a style with no basedOn
        /// or on an id missing from paragraphNumberingStyles. Only the starting id is memoized.
        /// </summary>
        internal bool HasInheritedNumbering(string styleId)
        {
            if (inheritedNumberingCache.TryGetValue(styleId, out bool cached)) return cached;
            string current = styleId;
            HashSet<string> visited = new(StringComparer.Ordinal);
            bool inherited = false;
            while (paragraphNumberingStyles.TryGetValue(current, out XElement? style))
            {
                // A repeated id means a cycle; the 129th distinct style exceeds the depth limit.
                if (!visited.Add(current) || visited.Count > 128)
                    throw new InvalidDataException("Catena basedOn degli stili Word ciclica o oltre128livelli.");
                string? numberingId = (string?)style.Element(WordNamespace + "pPr")?.Element(WordNamespace + "numPr")?.Element(WordNamespace + "numId")?.Attribute(WordNamespace + "val");
                if (numberingId != null)
                {
                    inherited = ParseWordInt(numberingId, "numId ereditato dallo stile", true) != 0;
                    break;
                }
                string? basedOn = (string?)style.Element(WordNamespace + "basedOn")?.Attribute(WordNamespace + "val");
                if (basedOn == null) break;
                current = basedOn;
            }
            inheritedNumberingCache.Add(styleId, inherited);
            return inherited;
        }

        /// <summary>
        /// Returns the list kind, the start number when the list restarts, and a sequence id. A
        /// paragraph without a direct numId whose style (or the default style) inherits numbering
        /// throws instead of losing its list.
        /// </summary>
        internal (ListKind, int?, string?) ResolveListMarker(XElement paragraph)
        {
            LevelFilter filter = new();
            XElement? numberingProperties = paragraph.Element(WordNamespace + "pPr")?.Element(WordNamespace + "numPr");
            string? numberingId = (string?)numberingProperties?.Element(WordNamespace + "numId")?.Attribute(WordNamespace + "val");
            if (numberingId == null)
            {
                string? style = (string?)paragraph.Element(WordNamespace + "pPr")?.Element(WordNamespace + "pStyle")?.Attribute(WordNamespace + "val") ?? defaultNumberingStyle;
                if (style != null && HasInheritedNumbering(style))
                    throw new InvalidDataException("Numerazione Word ereditata dallo stile di paragrafo o dalla catena basedOn fuori dal profilo diretto; nessun elenco viene rimosso silenziosamente. Conservare il DOCX originale.");
                return (ListKind.None, null, null);
            }
            // Only the exact text "0" is treated as "no list" here.
            if (numberingId == "0") return (ListKind.None, null, null);
            // The returned value is discarded; the call is made only for the checks ParseWordInt
            // applies to the numId text.
            ParseWordInt(numberingId, "identità numId", false);
            // A missing ilvl means level 0.
            filter.level = ParseWordInt((string?)numberingProperties?.Element(WordNamespace + "ilvl")?.Attribute(WordNamespace + "val") ?? "0", "livello", true);
            if (filter.level > 8)
                throw new InvalidDataException("Livello dell'elenco Word oltre il profilo0..8.");
            if (!numbering.TryGetValue(numberingId, out Dictionary<int, ListLevel>? levels) || !levels.TryGetValue(filter.level, out ListLevel? definition))
                throw new InvalidDataException("Elenco Word senza una definizione completa per numId=" + numberingId + ", livello=" + filter.level.ToString() + "; numeri non dedotti.");
            string? unsupported = definition.Unsupported;
            if (unsupported != null)
                throw new InvalidDataException("Numerazione Word non rappresentabile per numId=" + numberingId + ", livello=" + filter.level.ToString() + ": " + unsupported + ". Conservare il DOCX originale.");
            // The nearest cell or note ancestor scopes the list; paragraphs outside one share the
            // body scope.
            XElement container = paragraph.Ancestors().FirstOrDefault(DelegateCache.Instance.IsCellOrNote) ?? body;
            if (!listScopes.TryGetValue(container, out string? scope))
            {
                // Scope names follow insertion order: the first container gets "docx-s0", the
                // second "docx-s1".
                scope = "docx-s" + listScopes.Count.ToString(CultureInfo.InvariantCulture);
                listScopes.Add(container, scope);
            }
            (XElement, string) key = (container, numberingId);
            if (!listActiveLevels.TryGetValue(key, out HashSet<int>? active))
            {
                active = new HashSet<int>();
                listActiveLevels.Add(key, active);
            }
            // Levels deeper than the current one are dropped. With {0,1,2} active, a level-1
            // paragraph leaves {0,1}; Add(1) returns false, so there is no restart. A following
            // level-2 paragraph is added anew and, for numbered lists, gets the definition's
            // start.
            active.RemoveWhere(filter.IsAboveLevel);
            bool restarted = active.Add(filter.level);
            int? start = restarted && definition.Kind == ListKind.Numbered ? definition.Start : null;
            // For example, scope "docx-s0" and numId 5 give "docx-s0-n5".
            return (definition.Kind, start, scope + "-n" + numberingId);
        }

        /// <summary>
        /// topLevel and the list marker are taken from the paragraph as received; the node is then
        /// swapped for the result of NormalizeComplexFields. original keeps the received node for
        /// the final recovery check.
        /// </summary>
        internal Paragraph ParseParagraph(XElement source, string part)
        {
            ParagraphScope scope = new() { ParagraphNode = source };
            ApplyHiddenContentRules(scope.ParagraphNode);
            XElement original = scope.ParagraphNode;
            (ListKind, int?, string?) listMarker = ResolveListMarker(scope.ParagraphNode);
            var (relationships, hyperlinks) = LoadRelationshipScope(part);
            bool topLevel = scope.ParagraphNode.Parent == body;
            scope.ParagraphNode = NormalizeComplexFields(scope.ParagraphNode, warnings, referenceTargets, topLevel);
            List<InlineSpan> runs = new();
            scope.textFields = CollectTextFields(scope.ParagraphNode, warnings, referenceTargets, topLevel);
            HashSet<XElement> seenFields = new();
            // The predicate is created once per paragraph through ??= and keeps only w:r and
            // m:oMath elements that belong directly to this paragraph.
            foreach (XElement run in scope.ParagraphNode.Descendants().Where(scope.ContentPredicate ??= scope.IsDirectParagraphRun))
            {
                if (run.Name == DocumentMath.OfficeMath + "oMath")
                {
                    DocumentFormula formula = new(run.ToString(SaveOptions.DisableFormatting));
                    // Because of ||, the character total is only added while the count is still
                    // within its limit; passing either limit throws.
                    if (++recoveredFormulaCount > 1000 || (recoveredFormulaUnits += formula.Omml.Length) > 4_000_000L)
                        throw new InvalidDataException("Il documento supera i limiti del recupero matematico: conservare il DOCX originale e suddividerlo.");
                    DocumentFormulaAnalysis analysis = DocumentMath.Analyze(formula);
                    // The span shows the analysis display text, while Formula keeps the raw OMML.
                    runs.Add(new InlineSpan(analysis.DisplayText, null, null, null, null) { Formula = formula });
                    // Every formula adds one warning, whether or not it could be transcribed.
                    warnings.Add(analysis.Result is null
                        ? "Formula Word conservata ma non trascritta: " + analysis.Error
                        : "Formula nativa Word recuperata e trascritta automaticamente nel profilo matematico sperimentale.");
                    continue;
                }

                // Runs inside a collected simple field collapse to one span: the first run emits
                // the whole field text and seenFields skips the field's later runs.
                XElement? field = run.Ancestors(WordNamespace + "fldSimple").FirstOrDefault(scope.FieldPredicate ??= scope.IsTextFieldNode);
                if (field != null && !seenFields.Add(field)) continue;
                XElement? properties = run.Element(WordNamespace + "rPr");
                string text = string.Concat(run.Descendants().Select(DelegateCache.Instance.GetRunText));
                InlineFormatting? formatting = null;
                if (properties != null)
                {
                    bool bold = HasOnOffFlag(properties, "b");
                    bool italic = HasOnOffFlag(properties, "i");
                    XElement? underline = properties.Element(WordNamespace + "u");
                    // A w:u element without val still counts as underlined; only val "none" turns
                    // it off.
                    bool underlined = underline != null && (string?)underline.Attribute(WordNamespace + "val") != "none";
                    string? font = (string?)properties.Element(WordNamespace + "rFonts")?.Attribute(WordNamespace + "ascii");
                    XElement? size = properties.Element(WordNamespace + "sz");
                    // sz is in half-points, so val 24 gives 12 points.
                    double? sizePoints = size == null ? null : ParseFiniteDouble((string?)size.Attribute(WordNamespace + "val"), 0d) / 2d;
                    formatting = new InlineFormatting(bold, italic, underlined, font, sizePoints, (string?)properties.Element(WordNamespace + "color")?.Attribute(WordNamespace + "val"), null);
                    // Language settings are applied on top of the basic run formatting.
                    formatting = WordRunLanguages.FromXml(properties).ApplyTo(formatting);
                }
                XElement? noteReference = run.Elements().FirstOrDefault(DelegateCache.Instance.IsNoteReference);
                // A footnote reference with id 3 gives "footnote-3"; an endnote reference gives
                // "endnote-3".
                string? noteId = noteReference == null
                    ? null
                    : (noteReference.Name == WordNamespace + "endnoteReference" ? "endnote-" : "footnote-") + (string?)noteReference.Attribute(WordNamespace + "id");
                string? imageId = null;
                // Only the first blip in the run is considered.
                XElement? blip = run.Descendants(DrawingMainNamespace + "blip").FirstOrDefault();
                if (blip != null)
                {
                    string? embed = (string?)blip.Attribute(RelationshipsNamespace + "embed");
                    // The image is kept only when the embed id resolves to an internal image
                    // relationship whose target exists in the package.
                    if (embed != null && relationships.TryGetValue(embed, out var target)
                        && target.Item2 == RelationshipsNamespace.NamespaceName + "/image"
                        && entries.TryGetValue(target.Item1, out ZipArchiveEntry? entry))
                    {
                        // The id uses the count before Add, so the first image is "image-0" and
                        // ids match list positions.
                        imageId = "image-" + images.Count.ToString();
                        recovery?.AddImageBytes(entry.Length);
                        XElement? docProperties = run.Descendants(WordDrawingNamespace + "docPr").FirstOrDefault();
                        XElement? extent = run.Descendants(WordDrawingNamespace + "extent").FirstOrDefault();
                        // Alt text prefers descr, then title, then empty. Extents are EMU divided
                        // by 9525 (pixels at 96 dpi); the fallback values give 320 by 240.
                        images.Add(new DocumentImage(
                            imageId,
                            GetImageMimeType(target.Item1),
                            ReadEntryBytes(entry),
                            (string?)docProperties?.Attribute("descr") ?? (string?)docProperties?.Attribute("title") ?? "",
                            ParseFiniteDouble((string?)extent?.Attribute("cx"), 3.048e+06) / 9525d,
                            ParseFiniteDouble((string?)extent?.Attribute("cy"), 2.286e+06) / 9525d,
                            -1));
                    }
                }
                XElement? hyperlink = run.Ancestors(WordNamespace + "hyperlink").FirstOrDefault();
                string? relationId = (string?)hyperlink?.Attribute(RelationshipsNamespace + "id");
                string? anchor = (string?)hyperlink?.Attribute(WordNamespace + "anchor");
                // A local link is made only when there is no relationship id and the anchor is a
                // portable bookmark, giving "#" plus the anchor.
                string? internalLink = relationId == null && DocumentInternalLinks.IsPortableBookmark(anchor) ? "#" + anchor : null;
                // This warning is not deduplicated; each affected run adds one.
                if (anchor != null && internalLink == null)
                    warnings.Add("Destinazione interna DOCX non portabile o combinata con una relazione esterna: testo conservato senza dedurre un rimando locale.");
                // Set.Add returning false keeps this to one warning per part.
                if (relationId != null && !hyperlinks.ContainsKey(relationId) && unresolvedLinkParts.Add(part))
                    warnings.Add("Collegamento non risolto nella propria parte " + part + ": destinazione non dedotta da altre parti.");
                // Fires only when a blip had an embed id but no image was built from it.
                if (blip?.Attribute(RelationshipsNamespace + "embed") != null && imageId == null && unresolvedImageParts.Add(part))
                    warnings.Add("Immagine non risolta nella propria parte " + part + ": conservare il DOCX originale per recuperare la risorsa.");
                // A relationship id missing from the hyperlink map leaves the span without a link
                // target.
                InlineSpan span = new(
                    field != null ? ConcatenateRunText(field) : text,
                    formatting,
                    noteId,
                    imageId,
                    relationId != null ? hyperlinks.GetValueOrDefault(relationId) : internalLink)
                {
                    TextField = field == null ? null : scope.textFields[field].Kind,
                    FieldBookmark = field != null ? scope.textFields[field].Bookmark : null,
                };
                runs.Add(span);
            }

            XElement? paragraphProperties = scope.ParagraphNode.Element(WordNamespace + "pPr");
            string style = (string?)paragraphProperties?.Element(WordNamespace + "pStyle")?.Attribute(WordNamespace + "val") ?? "";
            // Excluded style ids lose their first 15 characters (the length of "TaNonTocHeading")
            // and gain "Heading", so "TaNonTocHeading2" becomes "Heading2"; each entry is expected
            // to be at least that long.
            if (excludedStyles.Contains(style))
                style = "Heading" + style.Substring("TaNonTocHeading".Length);
            // "Heading1" through "Heading9", in any letter case, give levels 1 to 9; "Heading10",
            // "Title" or no style give 0.
            int headingLevel = style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) && int.TryParse(style.Substring(7), out int parsedLevel) && parsedLevel >= 1 && parsedLevel <= 9 ? parsedLevel : 0;
            XElement? indentation = paragraphProperties?.Element(WordNamespace + "ind");
            XElement? spacing = paragraphProperties?.Element(WordNamespace + "spacing");
            XElement? numberingProperties = paragraphProperties?.Element(WordNamespace + "numPr");
            ParagraphFormatting? paragraphFormatting = null;
            if (paragraphProperties != null)
            {
                XElement? tabs = paragraphProperties.Element(WordNamespace + "tabs");
                // Tabs whose val is "clear" are left out of the positions.
                double[]? tabPositions = tabs?.Elements(WordNamespace + "tab")
                    .Where(DelegateCache.Instance.HasNonClearValue)
                    .Select(DelegateCache.Instance.GetTabPositionAttribute)
                    .ToArray();
                // Indents and spacing are twips divided by 20, giving points: left 720 gives 36.
                // The first-line value is firstLine minus hanging, so hanging 360 alone gives -18.
                // Line spacing is divided by 240, so 360 gives 1.5 and a missing value gives 1.
                paragraphFormatting = new ParagraphFormatting(
                    ToParagraphAlignment((string?)paragraphProperties.Element(WordNamespace + "jc")?.Attribute(WordNamespace + "val")),
                    ParseFiniteDouble((string?)indentation?.Attribute(WordNamespace + "left"), 0d) / 20d,
                    ParseFiniteDouble((string?)indentation?.Attribute(WordNamespace + "right"), 0d) / 20d,
                    (ParseFiniteDouble((string?)indentation?.Attribute(WordNamespace + "firstLine"), 0d) - ParseFiniteDouble((string?)indentation?.Attribute(WordNamespace + "hanging"), 0d)) / 20d,
                    ParseFiniteDouble((string?)spacing?.Attribute(WordNamespace + "before"), 0d) / 20d,
                    ParseFiniteDouble((string?)spacing?.Attribute(WordNamespace + "after"), 0d) / 20d,
                    ParseFiniteDouble((string?)spacing?.Attribute(WordNamespace + "line"), 240d) / 240d,
                    HasOnOffFlag(paragraphProperties, "bidi"),
                    listMarker.Item1,
                    (int)ParseFiniteDouble((string?)numberingProperties?.Element(WordNamespace + "ilvl")?.Attribute(WordNamespace + "val"), 0d),
                    tabPositions)
                {
                    // Detailed stops are parsed from the same w:tabs element; they may add
                    // warnings.
                    DetailedTabStops = DocumentTabStops.ParseDocxTabs(paragraphProperties.Element(WordNamespace + "tabs"), WordNamespace, warnings),
                    ListStartNumber = listMarker.Item2,
                    ListSequenceId = listMarker.Item3,
                };
            }
            IReadOnlyList<ParagraphTabStop>? detailedTabStops = paragraphFormatting?.DetailedTabStops;
            // When detailed stops exist, their positions replace the simpler tab positions
            // computed above.
            if (detailedTabStops != null)
                paragraphFormatting = paragraphFormatting! with { TabStops = detailedTabStops.Select(DelegateCache.Instance.GetTabPositionValue).ToArray() };
            // Paragraph text is the concatenation of all span texts, formula display text
            // included.
            Paragraph paragraph = new(string.Concat(runs.Select(DelegateCache.Instance.GetSpanText)), (ParagraphStyle)headingLevel)
            {
                Runs = runs.ToArray(),
                Formatting = paragraphFormatting,
                Bookmarks = scope.ParagraphNode.Elements(WordNamespace + "bookmarkStart").Select(DelegateCache.Instance.GetNameAttribute).ToArray(),
                PageBreakBefore = paragraphProperties != null && HasOnOffFlag(paragraphProperties, "pageBreakBefore")
                    || scope.ParagraphNode.Descendants(WordNamespace + "br").Any(DelegateCache.Instance.IsPageBreak),
                HorizontalRule = paragraphProperties?.Element(WordNamespace + "pBdr") != null,
            };
            // The check compares the paragraph as received, before field normalization, with the
            // built paragraph.
            recovery?.ValidateParagraphRuns(original, paragraph);
            return paragraph;
        }

        internal Paragraph ParseDocumentParagraph(XElement paragraph)
        {
            // Body paragraphs resolve relationships against the main document part.
            return ParseParagraph(paragraph, "word/document.xml");
        }

        internal bool IsBeyondParagraphs(int index)
        {
            return index >= paragraphs.Count;
        }
    }

    /// <summary>
    /// Holds the current level so IsAboveLevel can serve as the RemoveWhere predicate in
    /// ResolveListMarker.
    /// </summary>
    private sealed class LevelFilter
    {
        public int level;

        internal bool IsAboveLevel(int candidate)
        {
            return candidate > level;
        }
    }

    /// <summary>
    /// Per-paragraph state for the predicates in ParseParagraph; ParagraphNode is replaced after
    /// normalization, so the predicates test the normalized node.
    /// </summary>
    private sealed class ParagraphScope
    {
        public XElement ParagraphNode = null!;
        public IReadOnlyDictionary<XElement, TextFieldInfo> textFields = null!;
        public Func<XElement, bool>? ContentPredicate;
        public Func<XElement, bool>? FieldPredicate;

        /// <summary>
        /// The nearest w:p ancestor must be this paragraph, which drops runs of nested paragraphs;
        /// runs under w:del are dropped; an oMath nested in another oMath is dropped so each
        /// formula yields one span.
        /// </summary>
        internal bool IsDirectParagraphRun(XElement candidate)
        {
            if (candidate.Name == WordNamespace + "r" || candidate.Name == DocumentMath.OfficeMath + "oMath")
            {
                if (candidate.Ancestors(WordNamespace + "p").FirstOrDefault() == ParagraphNode && !candidate.Ancestors(WordNamespace + "del").Any())
                    return !candidate.Ancestors(DocumentMath.OfficeMath + "oMath").Any();
            }
            return false;
        }

        internal bool IsTextFieldNode(XElement candidate)
        {
            return textFields.ContainsKey(candidate);
        }
    }

    /// <summary>
    /// The part path is "word/" plus name plus "s.xml", so name "footnote" resolves against
    /// "word/footnotes.xml".
    /// </summary>
    private sealed class NoteReader
    {
        public string name = null!;
        public DocxParser DocumentParser = null!;
        public Func<XElement, Paragraph>? ParagraphFactory;

        internal Paragraph ReadPart(XElement paragraph)
        {
            return DocumentParser.ParseParagraph(paragraph, "word/" + name + "s.xml");
        }
    }

    private sealed class RowContentFilter
    {
        public XElement[] paragraphs = null!;

        internal bool IsRowContentNode(XElement candidate)
        {
            // Keeps every element except cell properties and the first paragraph in the paragraphs
            // array.
            return candidate.Name != WordNamespace + "tcPr" && candidate != paragraphs[0];
        }
    }

    private sealed class AcceptedTextLeafFilter
    {
        public HashSet<XName> accepted = null!;

        /// <summary>
        /// Matches an accepted element with no child elements whose text nodes are all blank by
        /// IsBlankText.
        /// </summary>
        internal bool IsAcceptedTextLeaf(XElement candidate)
        {
            if (accepted.Contains(candidate.Name) && !candidate.HasElements)
                return candidate.Nodes().OfType<XText>().All(DelegateCache.Instance.IsBlankText);
            return false;
        }
    }

    private sealed class AcceptedPlainLeafFilter
    {
        public HashSet<XName> accepted = null!;

        /// <summary>
        /// Like the text-leaf filter, but text nodes are tested with IsWhitespaceText.
        /// </summary>
        internal bool IsAcceptedPlainLeaf(XElement candidate)
        {
            if (accepted.Contains(candidate.Name) && !candidate.HasElements)
                return candidate.Nodes().OfType<XText>().All(DelegateCache.Instance.IsWhitespaceText);
            return false;
        }
    }

    private sealed class TableBuilder
    {
        public IRecoveryHandler? recovery;
        public DocumentTableLayout layout = null!;
        public Func<XElement, bool>? ElementPredicate;

        /// <summary>
        /// Cell properties and paragraphs are never layout elements; nested tables are excluded
        /// only when a recovery handler is present.
        /// </summary>
        internal bool IsLayoutElement(XElement candidate)
        {
            return candidate.Name != WordNamespace + "tcPr"
                && candidate.Name != WordNamespace + "p"
                && (recovery == null || candidate.Name != WordNamespace + "tbl");
        }

        internal bool IsNotFinalColumn(int column)
        {
            // A column index equal to ColumnCount counts as the final one.
            return column != layout.ColumnCount;
        }
    }

    private sealed partial class AbstractNumBuilder
    {
        public (int, string, string) item;
    }
}
