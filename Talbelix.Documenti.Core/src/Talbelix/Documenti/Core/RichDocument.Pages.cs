/*
 * Converts page layouts to and from Word section properties and cleans up fields in header parts.
 * On export, BuildSectionProperties validates a layout, writes its six header and footer stories
 * through WriteStoryPart, then adds page size, margins and, for context 0, a settings part with
 * its relationship. On import, ReadSectionLayouts ties every sectPr to a count of body paragraphs,
 * builds one layout per section, carries over stories a section does not reference, and records
 * each later section in breaks. SanitizeHeaderDocument turns complex fields into fldSimple
 * elements, using ReadFieldDelimiter to check each begin, separate and end run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    /// <summary>
    /// Works on a copy, so the caller's document is left as it was. Only the direct w:p children of
    /// the root are rebuilt: existing fldSimple elements get their instr normalized, runs without
    /// fldChar pass through unchanged, and each begin–separate–end run sequence collapses into one
    /// fldSimple. Any other shape throws InvalidDataException.
    /// </summary>
    private static XDocument SanitizeHeaderDocument(XDocument document)
    {
        // Take(10001) stops counting one past the limit, so an oversized header is rejected
        // without enumerating all of it.
        if ((document.Root ?? throw new InvalidDataException("Parte della testata Word priva di radice.")).Descendants().Take(10001).Count() > 10000) throw new InvalidDataException("Troppi elementi nella testata Word.");
        const int maximumFields = 1024;
        // retained counts complex fields across every paragraph of the header, not per paragraph.
        var copy = new XDocument(document); var retained = 0;
        foreach (var paragraph in copy.Root!.Elements(WordNamespace + "p"))
        {
            // The children are snapshotted because i is advanced inside the inner loops to consume
            // a field's runs. changed collects the replacement nodes in their original order.
            var children = paragraph.Elements().ToArray(); var changed = new List<XElement>();
            for (var i = 0; i < children.Length; i++)
            {
                var node = children[i];
                if (node.Name == WordNamespace + "fldSimple") { node.SetAttributeValue(WordNamespace + "instr", GetPageFieldName((string?)node.Attribute(WordNamespace + "instr"))); changed.Add(node); continue; }
                // A run is treated as a field start if a fldChar appears anywhere inside it.
                // ReadFieldDelimiter then requires that fldChar to be a direct child of type
                // begin.
                if (node.Name != WordNamespace + "r" || !node.Descendants().Any(d => d.Name == WordNamespace + "fldChar")) { changed.Add(node); continue; }
                if (++retained > maximumFields) throw new InvalidDataException("Oltre1024campi complessi nella testata Word.");
                var begin = ReadFieldDelimiter(node, "begin"); if (((string?)begin.Attribute(WordNamespace + "fldLock")) is not null and not "0" and not "false" and not "off") throw new InvalidDataException("Campo complesso bloccato nella testata Word: non viene riattivato.");
                var instruction = new StringBuilder(); var separated = false;
                // Instruction runs are consumed until the first run holding a direct fldChar,
                // which must be a separate delimiter. A begin followed directly by end fails in
                // ReadFieldDelimiter, and running out of children leaves separated false.
                while (++i < children.Length)
                {
                    node = children[i];
                    if (node.Name == WordNamespace + "r" && node.Elements(WordNamespace + "fldChar").Any()) { ReadFieldDelimiter(node, "separate"); separated = true; break; }
                    if (node.Name != WordNamespace + "r" || node.Elements(WordNamespace + "rPr").Count() > 1 || !node.Elements(WordNamespace + "instrText").Any() || node.Elements().Any(e => e.Name.LocalName is not "rPr" and not "instrText") || node.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value))) throw new InvalidDataException("Istruzione del campo complesso non rappresentabile nella testata Word.");
                    // Writing the limit as Length > 256 - part.Length keeps the joined instruction
                    // at 256 characters or fewer: with 200 already collected, a 57-character part
                    // throws (200 > 199) and a 56-character part reaches exactly 256. Only an
                    // xml:space attribute with value default or preserve is allowed.
                    foreach (var part in node.Elements(WordNamespace + "instrText")) { if (part.HasElements || part.Attributes().Any(a => a.Name.LocalName is not "space" || a.Name.Namespace != XNamespace.Xml || ((string?)a) is not null and not "default" and not "preserve")) throw new InvalidDataException("Segmento di istruzione Word non valido."); if (instruction.Length > 256 - part.Value.Length) throw new InvalidDataException("Istruzione del campo di pagina oltre256caratteri."); instruction.Append(part.Value); }
                }
                if (!separated) throw new InvalidDataException("Campo di pagina Word senza separatore.");
                // The joined instruction goes through GetPageFieldName, like the instr of an
                // existing fldSimple, so both forms are normalized by the same call.
                var instr = GetPageFieldName(instruction.ToString()); var result = new List<XElement>();
                var ended = false;
                while (++i < children.Length)
                {
                    node = children[i];
                    // Any run that contains a fldChar ends the result. A nested field therefore
                    // fails the end check in ReadFieldDelimiter instead of being copied.
                    if (node.Name == WordNamespace + "r" && node.Descendants(WordNamespace + "fldChar").Any()) { ReadFieldDelimiter(node, "end"); ended = true; break; }
                    if (node.Name != WordNamespace + "r" || node.Descendants(WordNamespace + "instrText").Any()) throw new InvalidDataException("Risultato annidato o istruzione estranea nel campo di pagina Word.");
                    result.Add(new XElement(node));
                }
                // A field with no result runs is rejected, so every generated fldSimple holds at
                // least one formatted run.
                if (!ended || result.Count == 0) throw new InvalidDataException("Campo di pagina Word incompleto o privo di risultato formattato.");
                changed.Add(new XElement(WordNamespace + "fldSimple", new XAttribute(WordNamespace + "instr", instr), new XAttribute(WordNamespace + "dirty", true), result));
            }
            // Only elements were gathered into changed. Loose non-whitespace text would be
            // silently dropped by ReplaceNodes, so it throws here first, while whitespace-only
            // text is dropped.
            if (paragraph.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value))) throw new InvalidDataException("Testo estraneo nella struttura della testata Word.");
            paragraph.ReplaceNodes(changed);
        }
        return copy;
    }

    /// <summary>
    /// Accepts only a run with at most one rPr, exactly one fldChar and no other elements or text.
    /// The fldChar must have the expected type, no content and no attributes besides fldCharType,
    /// dirty and fldLock. The fldChar is returned.
    /// </summary>
    private static XElement ReadFieldDelimiter(XElement run, string expected)
    { // Mantiene solo lo stato minimo; bloccati, stato ignoto o elementi estranei non vengono riattivati.
        if (run.Name != WordNamespace + "r" || run.Elements(WordNamespace + "rPr").Count() > 1 || run.Elements(WordNamespace + "fldChar").Count() != 1 || run.Elements().Any(e => e.Name.LocalName is not "rPr" and not "fldChar") || run.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value))) throw new InvalidDataException("Delimitatore del campo complesso mescolato con testo o oggetti.");
        var character = run.Element(WordNamespace + "fldChar")!; var dirty = (string?)character.Attribute(WordNamespace + "dirty"); var locked = (string?)character.Attribute(WordNamespace + "fldLock");
        var simple = (string?)character.Attribute(WordNamespace + "fldCharType") != expected || character.HasElements || character.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value)) || character.Attributes().Any(a => a.Name.Namespace != WordNamespace || a.Name.LocalName is not "fldCharType" and not "dirty" and not "fldLock");
        // Because && binds tighter than ||, an unrecognized fldLock value always marks the
        // delimiter unusable, and so does an unrecognized dirty value.
        if (!simple && (dirty is not null and not "0" and not "1" and not "false" and not "true" and not "off" and not "on") || locked is not null and not "0" and not "1" and not "false" and not "true" and not "off" and not "on") simple = true;
        if (simple) throw new InvalidDataException("Delimitatore, proprietà o ordine del campo di pagina Word non rappresentabili.");
        // Recognized values that mean locked still reject the field.
        if (locked is "1" or "true" or "on") throw new InvalidDataException("Campo complesso bloccato nella testata Word: non viene riattivato.");
        return character;
    }

    /// <summary>
    /// previous passes the null-forgiving operator, so the state can still hold null when no
    /// earlier layout exists.
    /// </summary>
    private static void WriteStoryPart(string kind, string variant, DocumentPageText? story, XElement section, Dictionary<string, byte[]> files, List<XElement> relationships, int context, DocumentPageLayout? previous)
    { var state = new StoryExportState { section = section, files = files, relationships = relationships, context = context, previous = previous! }; WriteStoryPart(kind, variant, story, ref state); }

    /// <summary>
    /// Returns null when there is no page. Context 0 is the default.
    /// </summary>
    private static XElement? BuildSectionProperties(DocumentPageLayout? page, Dictionary<string, byte[]> files, List<XElement> relationships, int context = 0, DocumentPageLayout? previous = null)
    {
        if (page is null) return null;
        DocumentPages.Validate(page); var section = new XElement(WordNamespace + "sectPr");
        WriteStoryPart("header", "default", page.Header, section, files, relationships, context, previous);
        WriteStoryPart("header", "first", page.FirstHeader, section, files, relationships, context, previous);
        WriteStoryPart("header", "even", page.EvenHeader, section, files, relationships, context, previous);
        WriteStoryPart("footer", "default", page.Footer, section, files, relationships, context, previous);
        WriteStoryPart("footer", "first", page.FirstFooter, section, files, relationships, context, previous);
        WriteStoryPart("footer", "even", page.EvenFooter, section, files, relationships, context, previous);
        // Story parts go first, then pgSz and pgMar, then titlePg. This follows the
        // WordprocessingML sectPr sequence, where header and footer references come before page
        // size. Orientation is written only for landscape, and gutter is always 0.
        section.Add(new XElement(WordNamespace + "pgSz", new XAttribute(WordNamespace + "w", ToTwips(page.PhysicalWidth)), new XAttribute(WordNamespace + "h", ToTwips(page.PhysicalHeight)), page.Landscape ? new XAttribute(WordNamespace + "orient", "landscape") : null), new XElement(WordNamespace + "pgMar", new XAttribute(WordNamespace + "top", ToTwips(page.MarginTop)), new XAttribute(WordNamespace + "right", ToTwips(page.MarginRight)), new XAttribute(WordNamespace + "bottom", ToTwips(page.MarginBottom)), new XAttribute(WordNamespace + "left", ToTwips(page.MarginLeft)), new XAttribute(WordNamespace + "header", ToTwips(page.HeaderDistance)), new XAttribute(WordNamespace + "footer", ToTwips(page.FooterDistance)), new XAttribute(WordNamespace + "gutter", 0)));
        if (page.DifferentFirstPage) section.Add(new XElement(WordNamespace + "titlePg"));
        // Mirror margins and even/odd headers apply to the whole document, so only the context 0
        // layout writes settings.xml and its relationship.
        if (context == 0)
        {
            files["word/settings.xml"] = SerializeXml(new XDocument(new XElement(WordNamespace + "settings", page.MirrorMargins ? new XElement(WordNamespace + "mirrorMargins") : null, page.DifferentEvenPages ? new XElement(WordNamespace + "evenAndOddHeaders") : null)));
            relationships.Add(CreateRelationship("page-settings", RelationshipsNamespace + "settings", "settings.xml"));
        }
        return section;
    }

    /// <summary>
    /// Returns the first section's layout. breaks maps the paragraph count that ends one section to
    /// the layout of the next. Example: a sectPr in the 3rd body paragraph plus the body-level
    /// sectPr gives all = [(s1, 3), (body, N)] and breaks[3] = the second layout.
    /// </summary>
    private static DocumentPageLayout? ReadSectionLayouts(XElement body, Dictionary<string, ZipArchiveEntry> archive, Dictionary<string, (string Type, string Target)> resources, Action<XElement> hyperlink, out Dictionary<int, DocumentPageLayout> breaks)
    {
        // ends counts sectPr at any depth, including inside tables, so misplaced sections can be
        // detected further down. More than 128 are refused.
        breaks = []; var ends = body.Descendants(WordNamespace + "sectPr").ToArray(); if (ends.Length == 0) return null; if (ends.Length > 128) throw new InvalidDataException("DOCX oltre il limite delle sezioni di pagina.");
        var bodySections = body.Elements(WordNamespace + "sectPr").ToArray();
        if (bodySections.Length != 1 || body.Elements().Last() != bodySections[0]) throw new InvalidDataException("DOCX con proprietà finali di sezione mancanti, duplicate o fuori posizione.");
        var all = new List<(XElement Section, int Paragraphs)>(); var paragraphs = 0;
        foreach (var paragraph in body.Elements(WordNamespace + "p"))
        {
            // Only direct body paragraphs are counted. Paragraphs inside tables do not advance the
            // count.
            paragraphs++;
            var properties = paragraph.Elements(WordNamespace + "pPr").ToArray();
            var sections = properties.SelectMany(p => p.Elements(WordNamespace + "sectPr")).ToArray();
            // A paragraph that carries a sectPr must have exactly one pPr.
            if (sections.Length > 1 || sections.Length == 1 && properties.Length != 1) throw new InvalidDataException("Proprietà di sezione duplicate nel paragrafo Word.");
            if (sections.Length == 1) all.Add((sections[0], paragraphs));
        }
        all.Add((bodySections[0], paragraphs));
        // A sectPr found anywhere except a direct paragraph's pPr or the body end makes the counts
        // differ, and the document is refused.
        if (all.Count != ends.Length || ends.Any(s => !all.Any(e => e.Section == s))) throw new InvalidDataException("Sezione Word in tabella, nota o struttura non rappresentata: conservare il file originale.");
        // Each inner section must end before the last paragraph, so the final section keeps at
        // least one. With 5 paragraphs, a sectPr in paragraph 5 throws.
        if (all.Take(all.Count - 1).Any(e => e.Paragraphs >= paragraphs)) throw new InvalidDataException("Sezione finale senza paragrafo rappresentabile: conservare il file Word originale.");
        var pages = new List<DocumentPageLayout>(); DocumentPageLayout? previous = null;
        for (var i = 0; i < all.Count; i++)
        {
            var (section, paragraph) = all[i];
            var type = (string?)section.Element(WordNamespace + "type")?.Attribute(WordNamespace + "val");
            // The section type is checked only when there are several sections. A missing type is
            // accepted.
            if (all.Count > 1 && type is not null and not "nextPage") throw new InvalidDataException("Il profilo delle sezioni supporta soltanto un nuovo inizio sulla pagina successiva.");
            // A page-number restart is allowed only on the first section.
            if (i > 0 && section.Element(WordNamespace + "pgNumType")?.Attribute(WordNamespace + "start") is not null) throw new InvalidDataException("Riavvio della numerazione nelle sezioni non ancora rappresentato.");
            // Each sectPr is copied into a fresh body element and passed to BuildPageLayout on its
            // own. A missing layout is tolerated only when there is a single section.
            var layout = BuildPageLayout(new XElement(WordNamespace + "body", new XElement(section)), archive, resources, hyperlink); if (layout is null)
            {
                if (all.Count == 1) return null;
                throw new InvalidDataException("Sezione Word senza dimensioni in un documento con più sezioni. Conservare l’originale per mantenere i salti di pagina.");
            }
            if (previous is not null)
            {
                var incomingTexts = DocumentPages.Stories(layout).ToArray();
                var preservedTexts = DocumentPages.Stories(previous);
                // An even index is a header and an odd index is a footer. Indexes 0–1 are default,
                // 2–3 first and 4–5 even, matching the with expression below; index 3 maps to
                // footer, first. A story with no matching reference in this section takes the
                // previous section's text.
                for (var story = 0; story < incomingTexts.Length; story++)
                {
                    var kind = story % 2 == 0 ? "header" : "footer";
                    var variant = story < 2 ? "default" : story < 4 ? "first" : "even";
                    if (!section.Elements(WordNamespace + (kind + "Reference")).Any(r => (string?)r.Attribute(WordNamespace + "type") == variant)) incomingTexts[story] = preservedTexts[story];
                }
                layout = layout with { Header = incomingTexts[0], Footer = incomingTexts[1], FirstHeader = incomingTexts[2], FirstFooter = incomingTexts[3], EvenHeader = incomingTexts[4], EvenFooter = incomingTexts[5] };
            }
            // The growing list is validated after each add. A section's break is keyed by the
            // previous section's paragraph count. previous keeps the inherited stories, so a story
            // carries through several sections.
            pages.Add(layout); DocumentSections.ValidateSectionPages(pages); if (i > 0) breaks.Add(all[i - 1].Paragraphs, layout); previous = layout;
        }
        return pages[0];
    }
}
