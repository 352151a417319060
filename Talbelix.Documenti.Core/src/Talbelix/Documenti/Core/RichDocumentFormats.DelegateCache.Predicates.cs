/*
 * Supplies the small predicates, key selectors and projections that LINQ queries elsewhere in
 * RichDocumentFormats pass as delegates over WordprocessingML parts, package relationships, custom
 * properties and EPUB/XHTML markup. Each method reads only its argument, apart from a few that
 * fill delegate fields on DelegateCache through `??=` from Instance on first use and reuse them
 * afterwards. Word elements are matched by full name in WordNamespace, while HTML and EPUB
 * elements are matched by local name alone, so any XML namespace on them is ignored. Many methods
 * share a body under different names, so callers can choose by name without changing behaviour.
 */
using System.IO.Compression;
using System.Security;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using CompoundFile;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// True when no ancestor at any depth is a w:del, so text nested anywhere inside a deletion
        /// is excluded. The element itself is not checked.
        /// </summary>
        internal bool IsOutsideDeletion(XElement element)
        {
            return !element.Ancestors(WordNamespace + "del").Any();
        }

        /// <summary>
        /// Matches either w:sdtPr or w:sdtEndPr, the two property elements of a content control.
        /// </summary>
        internal bool IsSdtPropertiesElement(XElement element)
        {
            return element.Name == WordNamespace + "sdtPr" || element.Name == WordNamespace + "sdtEndPr";
        }

        /// <summary>
        /// True for anything other than w:sdtPr, w:sdtEndPr and w:sdtContent, so the
        /// content-control wrapper pieces are dropped from a child sequence.
        /// </summary>
        internal bool IsNotSdtWrapperElement(XElement element)
        {
            return element.Name != WordNamespace + "sdtPr"
                && element.Name != WordNamespace + "sdtEndPr"
                && element.Name != WordNamespace + "sdtContent";
        }

        /// <summary>
        /// Empty and whitespace-only text, such as "  \n", gives false. The same body is reused by
        /// every IsNonBlank…Text predicate below.
        /// </summary>
        internal bool IsNonBlankText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        internal bool IsNonBlankTextNode(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// Keeps a name/value pair only when its value is not null. An empty string value still
        /// passes.
        /// </summary>
        internal bool HasPropertyValue((string, string) property)
        {
            return property.Item2 != null;
        }

        /// <summary>
        /// Builds one custom-properties entry whose pid is the zero-based index plus two, so the
        /// first property (index 0) gets pid 2 and the third gets pid 4. The fmtid string is fixed
        /// for every entry, and the value goes into a typed lpwstr child.
        /// </summary>
        internal XElement BuildCustomProperty((string, string) property, int index)
        {
            return new XElement(CustomProps + "property",
                new XAttribute("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}"),
                new XAttribute("pid", index + 2),
                new XAttribute("name", property.Item1),
                new XElement(PropertyTypes + "lpwstr", property.Item2));
        }

        /// <summary>
        /// Matches w:fldChar and w:instrText, the elements that mark a complex field's boundaries
        /// and its instruction text.
        /// </summary>
        internal bool IsFieldMarker(XElement element)
        {
            return element.Name == WordNamespace + "fldChar" || element.Name == WordNamespace + "instrText";
        }

        /// <summary>
        /// Drops run properties and instruction text, leaving the other children of a run.
        /// </summary>
        internal bool IsNotFieldInstruction(XElement element)
        {
            return element.Name != WordNamespace + "rPr" && element.Name != WordNamespace + "instrText";
        }

        internal bool IsNonBlankRunText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// Drops namespace declarations and xml:space, keeping only the attributes that carry
        /// content-relevant values.
        /// </summary>
        internal bool IsNonXmlSpaceAttribute(XAttribute attribute)
        {
            return !attribute.IsNamespaceDeclaration && attribute.Name != XNamespace.Xml + "space";
        }

        internal bool IsNonBlankParagraphText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// True for any child except w:rPr and w:fldChar.
        /// </summary>
        internal bool IsNotRunOrFieldChar(XElement element)
        {
            return element.Name != WordNamespace + "rPr" && element.Name != WordNamespace + "fldChar";
        }

        internal bool IsNonBlankBodyText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        internal bool IsNonBlankTableText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// Filters out namespace declarations and the field-control attributes fldCharType, dirty
        /// and fldLock. Any other attribute on a field character makes it pass.
        /// </summary>
        internal bool IsNonFieldAttribute(XAttribute attribute)
        {
            return !attribute.IsNamespaceDeclaration
                && attribute.Name != WordNamespace + "fldCharType"
                && attribute.Name != WordNamespace + "dirty"
                && attribute.Name != WordNamespace + "fldLock";
        }

        /// <summary>
        /// ValueTuple compares item by item, so a sort on this key orders by paragraph first and by
        /// run within a paragraph. For example, (2, 0) comes before (2, 5), which comes before (3,
        /// 0).
        /// </summary>
        internal (int, int) GetFieldPosition(DocumentPageFieldReference reference)
        {
            return (reference.ParagraphIndex, reference.RunIndex);
        }

        /// <summary>
        /// Returns only direct w:sectPr children, not section properties nested deeper.
        /// </summary>
        internal IEnumerable<XElement> GetSectionProperties(XElement element)
        {
            return element.Elements(WordNamespace + "sectPr");
        }

        /// <summary>
        /// Qualifies a local name with WordNamespace. For example, "bookmarkStart" becomes the
        /// w:bookmarkStart XName. ToLocalBookmarkName below does the same.
        /// </summary>
        internal XName ToBookmarkName(string name)
        {
            return WordNamespace + name;
        }

        /// <summary>
        /// Exact complement of IsHeaderFooterReference.
        /// </summary>
        internal bool IsNotHeaderFooterReference(XElement element)
        {
            return element.Name != WordNamespace + "headerReference" && element.Name != WordNamespace + "footerReference";
        }

        internal XName GetElementName(XElement element)
        {
            return element.Name;
        }

        /// <summary>
        /// Despite the bool result, this serves as a duplicate test on a name grouping: it is true
        /// only when two or more elements share the same XName.
        /// </summary>
        internal bool GetElementGroupKey(IGrouping<XName, XElement> group)
        {
            return group.Count() > 1;
        }

        /// <summary>
        /// Drops namespace declarations, a w:start of exactly "1" and a w:fmt of exactly "decimal".
        /// Other values stay, so w:start="3" or w:fmt="lowerRoman" still pass. The value comparison
        /// is ordinal and case-sensitive.
        /// </summary>
        internal bool IsNotDecimalListStart(XAttribute attribute)
        {
            return !attribute.IsNamespaceDeclaration
                && !(attribute.Name == WordNamespace + "start" && attribute.Value == "1")
                && !(attribute.Name == WordNamespace + "fmt" && attribute.Value == "decimal");
        }

        /// <summary>
        /// The relationship type in Item2 must equal the relationships namespace URI followed by
        /// "/settings" exactly.
        /// </summary>
        internal bool IsSettingsRelationship((string, string) relationship)
        {
            return relationship.Item2 == RelationshipsNamespace.NamespaceName + "/settings";
        }

        internal bool IsNonBlankRunTextNode(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// Keeps every attribute except namespace declarations and w:val.
        /// </summary>
        internal bool IsNotValAttribute(XAttribute attribute)
        {
            return !attribute.IsNamespaceDeclaration && attribute.Name != WordNamespace + "val";
        }

        internal bool IsNonBlankInlineText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// Also returns true for namespace declarations, so a filter built on it treats them like
        /// the four w:rsid* revision attributes. Other w: attributes are false.
        /// </summary>
        internal bool IsRsidAttribute(XAttribute attribute)
        {
            return attribute.IsNamespaceDeclaration
                || (attribute.Name.Namespace == WordNamespace
                    && attribute.Name.LocalName is "rsidR" or "rsidDel" or "rsidRPr" or "rsidSect");
        }

        internal bool IsHeaderFooterReference(XElement element)
        {
            return element.Name == WordNamespace + "headerReference" || element.Name == WordNamespace + "footerReference";
        }

        /// <summary>
        /// Relationship elements are matched in PackageRelationshipsNamespace, not WordNamespace.
        /// </summary>
        internal bool IsNotRelationshipElement(XElement element)
        {
            return element.Name != PackageRelationshipsNamespace + "Relationship";
        }

        internal bool IsNonBlankSpanText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        internal bool IsNonBlankContentText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// Compares against unqualified names through XName's implicit string conversion. Only
        /// attributes outside any namespace named Id, Target, Type or TargetMode are excluded, and
        /// namespace declarations are excluded as well.
        /// </summary>
        internal bool IsNonRelationshipAttribute(XAttribute attribute)
        {
            return !attribute.IsNamespaceDeclaration
                && attribute.Name != "Id"
                && attribute.Name != "Target"
                && attribute.Name != "Type"
                && attribute.Name != "TargetMode";
        }

        internal bool IsNotParagraphElement(XElement element)
        {
            return element.Name != WordNamespace + "p";
        }

        internal bool IsNonBlankLineText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// True for paragraph children other than pPr, runs, simple fields and hyperlinks, such as
        /// bookmarks or proofing marks.
        /// </summary>
        internal bool IsNotParagraphContent(XElement element)
        {
            return element.Name != WordNamespace + "pPr"
                && element.Name != WordNamespace + "r"
                && element.Name != WordNamespace + "fldSimple"
                && element.Name != WordNamespace + "hyperlink";
        }

        internal bool IsNonBlankFieldText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        internal bool IsNotParagraphProperties(XElement element)
        {
            return element.Name != WordNamespace + "pPr";
        }

        /// <summary>
        /// Excludes the relationship id (r:id) and w:history, along with namespace declarations.
        /// </summary>
        internal bool IsNonIdHistoryAttribute(XAttribute attribute)
        {
            return !attribute.IsNamespaceDeclaration
                && attribute.Name != RelationshipsNamespace + "id"
                && attribute.Name != WordNamespace + "history";
        }

        internal bool IsNotRunElement(XElement element)
        {
            return element.Name != WordNamespace + "r";
        }

        internal bool IsNonBlankPlainText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        internal string GetSpanText2(InlineSpan span)
        {
            return span.Text;
        }

        internal bool IsNonBlankSimpleText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// Excludes both w:jc and w:bidi, so alignment and right-to-left direction are set aside
        /// together.
        /// </summary>
        internal bool IsNotJustificationElement(XElement element)
        {
            return element.Name != WordNamespace + "jc" && element.Name != WordNamespace + "bidi";
        }

        /// <summary>
        /// Complement of IsRunContentElement. It has the same element set as IsNotTextRunChild.
        /// </summary>
        internal bool IsNotTextRunElement(XElement element)
        {
            return element.Name != WordNamespace + "rPr"
                && element.Name != WordNamespace + "t"
                && element.Name != WordNamespace + "br"
                && element.Name != WordNamespace + "tab";
        }

        internal bool IsNonBlankStyleText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        internal XName GetElementXName(XElement element)
        {
            return element.Name;
        }

        /// <summary>
        /// True only for a group of w:rPr siblings with more than one member. Groups with any other
        /// key give false however large they are.
        /// </summary>
        internal bool CountElementGroup(IGrouping<XName, XElement> group)
        {
            return group.Key == WordNamespace + "rPr" && group.Count() > 1;
        }

        internal XName ToLocalBookmarkName(string name)
        {
            return WordNamespace + name;
        }

        internal XName GetElementQualifiedName(XElement element)
        {
            return element.Name;
        }

        /// <summary>
        /// Same duplicate test as GetElementGroupKey for XName groups.
        /// </summary>
        internal bool GetGroupKeyName(IGrouping<XName, XElement> group)
        {
            return group.Count() > 1;
        }

        /// <summary>
        /// Like IsNonFieldAttribute but for w:fldSimple, which keeps its instruction in w:instr. It
        /// is the exact complement of IsFieldControlAttribute.
        /// </summary>
        internal bool IsNonInstrAttribute(XAttribute attribute)
        {
            return !attribute.IsNamespaceDeclaration
                && attribute.Name != WordNamespace + "instr"
                && attribute.Name != WordNamespace + "dirty"
                && attribute.Name != WordNamespace + "fldLock";
        }

        internal bool IsNonBlankListText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        internal bool IsNotRunBlock(XElement element)
        {
            return element.Name != WordNamespace + "r";
        }

        /// <summary>
        /// A missing w:name attribute yields "" rather than null, so grouping on this key never
        /// sees a null.
        /// </summary>
        internal string GetNameAttributeValue(XElement element)
        {
            return (string)element.Attribute(WordNamespace + "name") ?? "";
        }

        internal string IdentityString(string value)
        {
            return value;
        }

        internal string GetElementGroupKey(IGrouping<string, string> group)
        {
            return group.Key;
        }

        internal int CountElementGroup(IGrouping<string, string> group)
        {
            return group.Count();
        }

        /// <summary>
        /// Reads w:id, with "" when it is absent. GetRelationIdValue reads the same attribute in
        /// the same way.
        /// </summary>
        internal string GetIdAttributeValue(XElement element)
        {
            return (string)element.Attribute(WordNamespace + "id") ?? "";
        }

        internal string GetElementGroupKey(IGrouping<string, XElement> group)
        {
            return group.Key;
        }

        internal int CountElementGroup(IGrouping<string, XElement> group)
        {
            return group.Count();
        }

        internal string GetRelationIdValue(XElement element)
        {
            return (string)element.Attribute(WordNamespace + "id") ?? "";
        }

        internal string GetGroupKeyName(IGrouping<string, XElement> group)
        {
            return group.Key;
        }

        /// <summary>
        /// Materialises the group into a new array so it can be indexed.
        /// </summary>
        internal XElement[] ToElementArray(IGrouping<string, XElement> group)
        {
            return group.ToArray();
        }

        internal (XElement, int) PairWithIndex(XElement element, int index)
        {
            return (element, index);
        }

        /// <summary>
        /// Despite its name, this overload only unpacks the element from a pair made by
        /// PairWithIndex.
        /// </summary>
        internal XElement CreateAbstractNum((XElement, int) pair)
        {
            return pair.Item1;
        }

        /// <summary>
        /// Unpacks the index from a pair made by PairWithIndex.
        /// </summary>
        internal int BuildTocItem((XElement, int) pair)
        {
            return pair.Item2;
        }

        /// <summary>
        /// Drops pPr, bookmarkStart and bookmarkEnd, so a paragraph that holds only these counts as
        /// having no other children.
        /// </summary>
        internal bool IsNotBookmarkElement(XElement element)
        {
            return element.Name != WordNamespace + "pPr"
                && element.Name != WordNamespace + "bookmarkStart"
                && element.Name != WordNamespace + "bookmarkEnd";
        }

        /// <summary>
        /// A non-run element always counts as visible. A run counts when it has any child besides
        /// rPr, t, tab or br. Otherwise it counts only when one of its breaks carries an attribute
        /// other than type="textWrapping". For example, `&lt;w:r&gt;&lt;w:br/&gt;&lt;/w:r&gt;`
        /// gives false, while `&lt;w:r&gt;&lt;w:br w:type="page"/&gt;&lt;/w:r&gt;` gives true. Text
        /// content is not inspected here, so an empty w:t alone gives false.
        /// </summary>
        internal bool HasVisibleRunContent(XElement element)
        {
            if (element.Name != WordNamespace + "r")
            {
                return true;
            }
            // The delegate is stored on first use and reused on later calls.
            if (element.Elements().Any(ElementKindCheckTest ??= Instance.IsNotTextRunChild))
            {
                return true;
            }
            return element.Elements(WordNamespace + "br").Any(BreakWithAttribute ??= Instance.HasNonWrapAttributes);
        }

        internal bool IsNotTextRunChild(XElement element)
        {
            return element.Name != WordNamespace + "rPr"
                && element.Name != WordNamespace + "t"
                && element.Name != WordNamespace + "tab"
                && element.Name != WordNamespace + "br";
        }

        /// <summary>
        /// True when the break has any attribute other than a namespace declaration or
        /// type="textWrapping".
        /// </summary>
        internal bool HasNonWrapAttributes(XElement element)
        {
            return element.Attributes().Any(AttributeKindTest ??= Instance.IsNotTextWrappingBreak);
        }

        /// <summary>
        /// Exact complement of IsWrapBreakAttribute.
        /// </summary>
        internal bool IsNotTextWrappingBreak(XAttribute attribute)
        {
            return !attribute.IsNamespaceDeclaration
                && !(attribute.Name == WordNamespace + "type" && attribute.Value == "textWrapping");
        }

        internal IEnumerable<XElement> GetChildElements(XElement element)
        {
            return element.Elements();
        }

        /// <summary>
        /// Maps run children to plain text: t gives its value, tab gives "\t" and br gives "\n".
        /// Anything else, rPr included, gives "". A run with t "A", tab, t "B" therefore
        /// concatenates to "A\tB".
        /// </summary>
        internal string GetRunText2(XElement element)
        {
            if (element.Name == WordNamespace + "t")
            {
                return element.Value;
            }
            if (element.Name == WordNamespace + "tab")
            {
                return "\t";
            }
            if (element.Name == WordNamespace + "br")
            {
                return "\n";
            }
            return "";
        }

        /// <summary>
        /// Drops w:id, w:name and namespace declarations.
        /// </summary>
        internal bool IsNonIdNameAttribute(XAttribute attribute)
        {
            return !attribute.IsNamespaceDeclaration
                && attribute.Name != WordNamespace + "id"
                && attribute.Name != WordNamespace + "name";
        }

        internal bool IsNonIdAttribute(XAttribute attribute)
        {
            return !attribute.IsNamespaceDeclaration && attribute.Name != WordNamespace + "id";
        }

        /// <summary>
        /// Namespace declarations count as control attributes here, so an All test over this
        /// predicate ignores them.
        /// </summary>
        internal bool IsFieldControlAttribute(XAttribute attribute)
        {
            return attribute.IsNamespaceDeclaration
                || attribute.Name == WordNamespace + "instr"
                || attribute.Name == WordNamespace + "dirty"
                || attribute.Name == WordNamespace + "fldLock";
        }

        internal bool IsNonBlankTextRun(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// Matches the four children a plain text run may have: rPr, t, br and tab.
        /// </summary>
        internal bool IsRunContentElement(XElement element)
        {
            return element.Name == WordNamespace + "rPr"
                || element.Name == WordNamespace + "t"
                || element.Name == WordNamespace + "br"
                || element.Name == WordNamespace + "tab";
        }

        internal bool IsNonBlankTrimmedText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        internal IEnumerable<XElement> GetTextChildren(XElement element)
        {
            return element.Elements(WordNamespace + "t");
        }

        /// <summary>
        /// True for an element with no child elements. It may still contain text or attributes.
        /// </summary>
        internal bool IsLeafElement(XElement element)
        {
            return !element.HasElements;
        }

        internal IEnumerable<XElement> GetBreakChildren(XElement element)
        {
            return element.Elements(WordNamespace + "br");
        }

        /// <summary>
        /// A break with child elements fails at once. Otherwise every attribute must be a namespace
        /// declaration or type="textWrapping". All over no attributes is true, so a bare
        /// `&lt;w:br/&gt;` passes.
        /// </summary>
        internal bool HasOnlyWrapAttributes(XElement element)
        {
            if (element.HasElements)
            {
                return false;
            }
            return element.Attributes().All(AttributeDescendantTest ??= Instance.IsWrapBreakAttribute);
        }

        internal bool IsWrapBreakAttribute(XAttribute attribute)
        {
            return attribute.IsNamespaceDeclaration
                || (attribute.Name == WordNamespace + "type" && attribute.Value == "textWrapping");
        }

        internal IEnumerable<XElement> GetTabChildren(XElement element)
        {
            return element.Elements(WordNamespace + "tab");
        }

        /// <summary>
        /// True only with neither child elements nor attributes. Text content is not considered.
        /// </summary>
        internal bool IsEmptyElement(XElement element)
        {
            return !element.HasElements && !element.HasAttributes;
        }

        internal IEnumerable<XElement> GetAllChildren(XElement element)
        {
            return element.Elements();
        }

        /// <summary>
        /// Same mapping as GetRunText2, with br and tab checked in the other order, which gives the
        /// same results.
        /// </summary>
        internal string GetInlineText(XElement element)
        {
            if (element.Name == WordNamespace + "t")
            {
                return element.Value;
            }
            if (element.Name == WordNamespace + "br")
            {
                return "\n";
            }
            if (element.Name == WordNamespace + "tab")
            {
                return "\t";
            }
            return "";
        }

        internal string GetImageId(DocumentImage image)
        {
            return image.Id;
        }

        internal string GetImageDataUri(DocumentImage image)
        {
            // Builds an RFC 2397 data URI. For example, a MediaType of "image/png" gives
            // "data:image/png;base64," followed by the Base64 of Data.
            return "data:" + image.MediaType + ";base64," + Convert.ToBase64String(image.Data);
        }

        internal bool IsTitleElement(XElement element)
        {
            return element.Name.LocalName == "title";
        }

        /// <summary>
        /// The name attribute is read without a namespace and compared case-sensitively, so
        /// name="Author" does not match.
        /// </summary>
        internal bool IsAuthorMeta(XElement element)
        {
            return element.Name.LocalName == "meta" && (string)element.Attribute("name") == "author";
        }

        internal (Paragraph, int) PairParagraphWithIndex(Paragraph paragraph, int index)
        {
            return (paragraph, index);
        }

        internal bool CreateAbstractNum((Paragraph, int) pair)
        {
            // Despite its name, this overload tests whether the paragraph's Style differs from its
            // type's default value.
            return pair.Item1.Style != default;
        }

        /// <summary>
        /// Builds an XHTML list item linking to the paragraph's anchor in content.xhtml. For
        /// example, the pair at index 4 links to "content.xhtml#p4", with the paragraph text as the
        /// link text.
        /// </summary>
        internal XElement BuildTocItem((Paragraph, int) pair)
        {
            return new XElement(XhtmlNamespace + "li",
                new XElement(XhtmlNamespace + "a",
                    new XAttribute("href", "content.xhtml#p" + pair.Item2.ToString()),
                    pair.Item1.Text));
        }

        /// <summary>
        /// The key is compared exactly, so only an entry named "mimetype" is excluded.
        /// </summary>
        internal bool IsNotMimetypeEntry(KeyValuePair<string, byte[]> entry)
        {
            return entry.Key != "mimetype";
        }

        internal bool IsRootfileElement(XElement element)
        {
            return element.Name.LocalName == "rootfile";
        }

        internal bool IsManifestItem(XElement element)
        {
            return element.Name.LocalName == "item";
        }

        /// <summary>
        /// An item without an id makes the whole manifest read fail with InvalidDataException
        /// instead of returning a null key.
        /// </summary>
        internal string GetManifestItemId(XElement element)
        {
            return (string)element.Attribute("id") ?? throw new InvalidDataException("Manifest EPUB senza id.");
        }

        internal XElement PassThroughElement(XElement element)
        {
            return element;
        }

        internal bool IsItemRefElement(XElement element)
        {
            return element.Name.LocalName == "itemref";
        }

        internal int GetContentsParagraphIndex(DocumentContentsLink link)
        {
            return link.ParagraphIndex;
        }

        internal string GetTargetBookmark(DocumentContentsLink link)
        {
            return link.TargetBookmark;
        }

        internal string GetLinkBookmark(DocumentContentsLink link)
        {
            return link.TargetBookmark;
        }

        internal string PassThroughString(string value)
        {
            return value;
        }

        /// <summary>
        /// Prefixes a name, so "intro" becomes "tdoc-local-intro".
        /// </summary>
        internal string ToLocalAnchorName(string name)
        {
            return "tdoc-local-" + name;
        }

        /// <summary>
        /// Labels are one-based. The note at index 0 gets "note-1" and the note at index 2 gets
        /// "note-3".
        /// </summary>
        internal (string, string) BuildNoteTuple(DocumentNote note, int index)
        {
            return (note.Id, "note-" + (index + 1).ToString());
        }

        internal string GetNoteId((string, string) note)
        {
            return note.Item1;
        }

        internal string GetNoteLabel((string, string) note)
        {
            return note.Item2;
        }

        /// <summary>
        /// Accepts any Unicode letter or digit plus space, hyphen and underscore.
        /// </summary>
        internal bool IsAllowedIdChar(char character)
        {
            return char.IsLetterOrDigit(character) || " -_".Contains(character);
        }

        internal bool IsBodyElement(XElement element)
        {
            return element.Name.LocalName == "body";
        }

        /// <summary>
        /// Recognises the pieces a note backlink is made of. An anchor passes only with
        /// role="doc-backlink" and an href beginning "#tdoc-note-ref-", with a missing href giving
        /// false. Text passes when it is blank or, once trimmed, a single "·" separator. Any other
        /// node kind, such as a comment, gives false.
        /// </summary>
        internal bool IsBacklinkNode(XNode node)
        {
            switch (node)
            {
                case XElement element:
                    if (element.Name.LocalName != "a" || (string)element.Attribute("role") != "doc-backlink")
                    {
                        return false;
                    }
                    string href = (string)element.Attribute("href");
                    return href != null && href.StartsWith("#tdoc-note-ref-", StringComparison.Ordinal);
                case XText text:
                    return string.IsNullOrWhiteSpace(text.Value) || text.Value.Trim() == "·";
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns child elements only; text nodes are not included.
        /// </summary>
        internal IEnumerable<XElement> GetChildNodes(XElement element)
        {
            return element.Elements();
        }

        /// <summary>
        /// Drops the first character, the "#", and percent-decodes the rest, so "#a%20b" becomes "a
        /// b". The element must carry an href at least one character long.
        /// </summary>
        internal string GetHrefFragment(XElement element)
        {
            return Uri.UnescapeDataString(((string)element.Attribute("href")).Substring(1));
        }

        internal bool HasIdAttribute(XElement element)
        {
            return element.Attribute("id") != null;
        }

        internal string GetIdValue(XElement element)
        {
            return (string)element.Attribute("id");
        }

        /// <summary>
        /// Lets callers keep only ids that occur once before calling GetBookmarkOrKey.
        /// </summary>
        internal bool IsSingleElementGroup(IGrouping<string, XElement> group)
        {
            return group.Count() == 1;
        }

        internal string GetGroupKeyString(IGrouping<string, XElement> group)
        {
            return group.Key;
        }

        /// <summary>
        /// Single() needs a group of exactly one element. The data-bookmark attribute wins when
        /// present; otherwise the group key is used.
        /// </summary>
        internal string GetBookmarkOrKey(IGrouping<string, XElement> group)
        {
            return (string)group.Single().Attribute("data-bookmark") ?? group.Key;
        }

        internal string GetAttributeValue(XAttribute attribute)
        {
            return attribute.Value;
        }

        /// <summary>
        /// Returns true for characters outside ASCII letters, digits, underscore, hyphen and
        /// period. For example, 'é' and ' ' give true, while 'a' and '.' give false.
        /// </summary>
        internal bool IsIdChar(char character)
        {
            bool allowed = (character >= 'A' && character <= 'Z')
                || (character >= 'a' && character <= 'z')
                || (character >= '0' && character <= '9')
                || character == '_'
                || character == '-'
                || character == '.';
            return !allowed;
        }

        internal bool IsListElement(XElement element)
        {
            return element.Name.LocalName is "ol" or "ul";
        }

        /// <summary>
        /// Matches the MathML token elements mi, mn, mo and mtext by local name.
        /// </summary>
        internal bool IsMathElement(XElement element)
        {
            return element.Name.LocalName is "mi" or "mn" or "mo" or "mtext";
        }

        internal string GetTrimmedValue(XElement element)
        {
            return element.Value.Trim();
        }

        /// <summary>
        /// The string must not be null. "" gives false and " " gives true.
        /// </summary>
        internal bool IsNonEmptyString(string value)
        {
            return value.Length > 0;
        }

        internal bool IsListContainer(XElement element)
        {
            return element.Name.LocalName is "ul" or "ol";
        }

        internal bool IsListContainerCheck(XElement element)
        {
            return element.Name.LocalName is "ul" or "ol";
        }

        internal bool IsListItem(XElement element)
        {
            return element.Name.LocalName == "li";
        }

        /// <summary>
        /// Passes 0 as the second argument to ParseFiniteDouble.
        /// </summary>
        internal double ParseDouble(string value)
        {
            return ParseFiniteDouble(value, 0d);
        }

        internal double GetTabPosition(ParagraphTabStop tabStop)
        {
            return tabStop.Position;
        }

        internal string GetInlineSpanText(InlineSpan span)
        {
            return span.Text;
        }

        /// <summary>
        /// Any element counts, even an empty one. Text counts only when it is not blank, and other
        /// node kinds such as comments give false. HasMeaningfulNode below is identical.
        /// </summary>
        internal bool HasMeaningfulContent(XNode node)
        {
            if (node is XElement)
            {
                return true;
            }
            return node is XText text && !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// True for whatever HtmlHeadingMapper.IsParagraphLike accepts, plus ul, ol and div.
        /// </summary>
        internal bool IsBlockListContainer(XElement element)
        {
            return HtmlHeadingMapper.IsParagraphLike(element) || element.Name.LocalName is "ul" or "ol" or "div";
        }

        /// <summary>
        /// Matches table and embedded media or graphics elements by local name.
        /// </summary>
        internal bool IsEmbeddedContent(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "table":
                case "audio":
                case "video":
                case "object":
                case "iframe":
                case "canvas":
                case "svg":
                    return true;
                default:
                    return false;
            }
        }

        internal bool IsBlockElement2(XElement element)
        {
            return element.Name.LocalName is "p" or "ul" or "ol";
        }

        internal bool IsListTag(XElement element)
        {
            return element.Name.LocalName is "ul" or "ol";
        }

        internal bool HasMeaningfulNode(XNode node)
        {
            if (node is XElement)
            {
                return true;
            }
            return node is XText text && !string.IsNullOrWhiteSpace(text.Value);
        }

        internal bool IsNonBlankCellText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        internal bool IsTableElement(XElement element)
        {
            return element.Name.LocalName == "table";
        }

        internal bool IsNotTableRow(XElement element)
        {
            return element.Name.LocalName != "tr";
        }

        internal bool IsNonBlankRowText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        internal bool IsNonBlankCaptionText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// Widens the list count to long.
        /// </summary>
        internal long CountElements(List<XElement> elements)
        {
            return elements.Count;
        }

        internal bool IsNotCellElement(XElement element)
        {
            return !(element.Name.LocalName is "td" or "th");
        }

        internal bool IsNonBlankHeadingText(XText text)
        {
            return !string.IsNullOrWhiteSpace(text.Value);
        }

        /// <summary>
        /// True for paragraph-like elements themselves. An li passes only when none of its child
        /// elements is paragraph-like or a list, so an li holding only inline content or text
        /// passes.
        /// </summary>
        internal bool IsEmptyListItem(XElement element)
        {
            if (HtmlHeadingMapper.IsParagraphLike(element))
            {
                return true;
            }
            return element.Name.LocalName == "li"
                && !element.Elements().Any(ElementListCheck ??= Instance.IsListContainerNode);
        }

        internal bool IsListContainerNode(XElement element)
        {
            return HtmlHeadingMapper.IsParagraphLike(element) || element.Name.LocalName is "ul" or "ol";
        }

        internal bool HasMeaningfulElement(XElement element)
        {
            return HtmlHeadingMapper.IsParagraphLike(element);
        }

        internal bool IsCaptionElement(XElement element)
        {
            return element.Name.LocalName == "caption";
        }

        /// <summary>
        /// Returns the same list instance typed as a sequence, without copying it.
        /// ToElementSequence does the same.
        /// </summary>
        internal IEnumerable<XElement> AsElementSequence(List<XElement> elements)
        {
            return elements;
        }

        internal bool IsHeaderCell(XElement element)
        {
            return element.Name.LocalName == "th";
        }

        internal IEnumerable<XElement> ToElementSequence(List<XElement> elements)
        {
            return elements;
        }

        /// <summary>
        /// The Any check makes a row with no child elements give false, because All alone would
        /// return true on an empty sequence. Otherwise every child must satisfy
        /// HeaderCellFilter.IsColumnHeader.
        /// </summary>
        internal bool IsRowOfCells(XElement row)
        {
            var filter = new HeaderCellFilter();
            filter.row = row;
            return filter.row.Elements().Any() && filter.row.Elements().All(filter.IsColumnHeader);
        }

        /// <summary>
        /// Splits at the first colon only. For example, "a:b:c" gives ["a", "b:c"], and text
        /// without a colon gives a single part, which HasTwoParts then rejects.
        /// </summary>
        internal string[] SplitKeyValue(string value)
        {
            return value.Split(':', 2, StringSplitOptions.None);
        }

        internal bool HasTwoParts(string[] parts)
        {
            return parts.Length == 2;
        }

        /// <summary>
        /// Trims and lower-cases the key with invariant culture, so " Font-Size " becomes
        /// "font-size".
        /// </summary>
        internal string GetNormalizedKey(string[] parts)
        {
            return parts[0].Trim().ToLowerInvariant();
        }

        internal string GetElementGroupKey(IGrouping<string, string[]> group)
        {
            return group.Key;
        }

        /// <summary>
        /// Returns the trimmed value of the last entry in the group, so when a key repeats, the
        /// later declaration wins. For example, "color: red; color: blue" resolves to "blue" if the
        /// entries are grouped by key in order.
        /// </summary>
        internal string CountElementGroup(IGrouping<string, string[]> group)
        {
            return group.Last()[1].Trim();
        }

        internal string GetEvPath(SpineItem item)
        {
            return item.Path;
        }

        internal string GetEntryPath(SpineItem item)
        {
            return item.Path;
        }
    }
}
