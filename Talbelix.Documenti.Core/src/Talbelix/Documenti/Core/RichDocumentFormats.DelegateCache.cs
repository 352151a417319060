/*
 * Holds reusable predicates, selectors and element builders for reading and writing
 * WordprocessingML packages, mainly table rows and cells, zip part entries, relationships, tab
 * stops, numbering and run text. Static delegate fields cache method groups of the single
 * Instance. A method that needs a nested predicate, such as TableHasVerticalMerge, fills its field
 * with ??= on first use and reuses it afterwards. Several members repeat the same test under
 * different names, such as IsVerticallyMerged and IsMergedCell, and each of these has its own
 * cache field. The builders create XElements in RichDocumentFormats.WordNamespace.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    [Serializable]
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Each delegate field starts null. Within these methods, only RowMergeTest, CellMergeTest,
        /// RowMergeTestAlt, CellMergeTestAlt and RowSpanCellTest are assigned, each through ??= at
        /// its first call. If two threads reach ??= together, both may create a delegate and the
        /// last write is kept; both delegates wrap the same method on Instance.
        /// </summary>
        public static Func<DocumentTableCell, bool>? CellMergeTest;
        public static Func<DocumentTableRow, bool>? RowMergeTest;
        public static Func<DocumentTable, bool>? TableMergeTest;
        public static Func<DocumentTableCell, bool>? CellMergeTestAlt;
        public static Func<DocumentTableRow, bool>? RowMergeTestAlt;
        public static Func<DocumentTable, bool>? TableMergeTestAlt;
        /// <summary>
        /// These three selectors pair with GetEntryPartName and IsNotMimetypeEntry. They map a
        /// name-keyed zip entry to its key or to its full byte content.
        /// </summary>
        public static Func<KeyValuePair<string, ZipArchiveEntry>, string>? EntryKeySelector;
        public static Func<KeyValuePair<string, ZipArchiveEntry>, byte[]>? EntryBytesSelector;
        public static Func<KeyValuePair<string, byte[]>, string>? PartKeySelector;
        public static Func<char, bool>? NonHexCharTest;
        /// <summary>
        /// Note and link selectors pair with CreateNoteEntry and the ValueTuple(string, int)
        /// projections below. That overload of CreateAbstractNum returns the note id and
        /// BuildTocItem returns its one-based number.
        /// </summary>
        public static Func<DocumentNote, int, ValueTuple<string, int>>? NoteEntrySelector;
        public static Func<ValueTuple<string, int>, string>? NoteIdSelector;
        public static Func<ValueTuple<string, int>, int>? NoteIndexSelector;
        public static Func<DocumentContentsLink, int>? LinkParagraphIndexSelector;
        public static Func<DocumentContentsLink, string>? LinkBookmarkSelector;
        public static Func<ParagraphTabStop, XElement>? TabElementSelector;
        public static Func<int, XElement>? GridColumnSelector;
        public static Func<XElement, bool>? BookmarkStartTest;
        public static Func<int, XElement>? HeadingStyleSelector;
        public static Func<XElement, bool>? RelationTypeTest;
        public static Func<XElement, XElement>? CloneElementSelector;
        public static Func<string, bool>? WordPartTest;
        public static Func<XElement, string>? ExtensionSelector;
        public static Func<XElement, bool>? AnchorTest;
        public static Func<XElement, bool>? TocParagraphTest;
        public static Func<XElement, bool>? TocInstructionTest;
        public static Func<ValueTuple<string, string>, bool>? StylesRelationTest;
        public static Func<ValueTuple<string, string>, string>? RelationTargetSelector;
        public static Func<ValueTuple<string, string>, bool>? StylesWithEffectsTest;
        public static Func<ValueTuple<string, string>, string>? RelationIdSelector;
        public static Func<XElement, ElementWrapper>? ElementWrapperSelector;
        public static Func<XElement, bool>? CellOrNoteTest;
        public static Func<XElement, string>? RunTextSelector;
        public static Func<XElement, bool>? NoteReferenceTest;
        public static Func<XElement, bool>? ClearValueTest;
        public static Func<XElement, double>? TabPositionSelector;
        public static Func<ParagraphTabStop, double>? TabPositionValueSelector;
        public static Func<InlineSpan, string>? SpanTextSelector;
        public static Func<XElement, string>? NameAttributeSelector;
        public static Func<XElement, bool>? PageBreakTest;
        public static Func<XElement, bool>? NotParagraphTest;
        public static Func<string, XName>? WmlNameSelector;
        public static Func<XText, bool>? BlankTextTest;
        public static Func<string, XName>? WmlNameSelectorAlt;
        public static Func<XText, bool>? WhitespaceTextTest;
        public static Func<XAttribute, bool>? WordNamespaceAttributeTest;
        public static Func<XElement, bool>? NotTablePropertyTest;
        public static Func<XElement, bool>? NotRowCellPropertyTest;
        public static Func<XElement, bool>? GridSpacingTest;
        public static Func<XElement, bool>? RepeatHeaderTest;
        public static Func<List<DocumentTableCell>, DocumentTableRow>? RowFactory;
        public static Func<DocumentTableCell, bool>? RowSpanCellTest;
        public static Func<List<DocumentTableCell>, bool>? RowSpanListTest;
        public static Func<ValueTuple<int, string, string>, XElement>? AbstractNumFactory;
        public static Func<ValueTuple<int, ListKind, int, int>, XElement>? NumberingFactory;
        public static Func<XElement, bool>? NotRunPropertyTest;
        public static Func<XElement, bool>? FieldBeginTest;
        public static Func<XText, bool>? NonBlankTextTest;
        public static Func<XAttribute, bool>? NonXmlSpaceAttributeTest;
        public static Func<XElement, XElement>? ElementCopySelector;
        public static Func<XText, bool>? NonBlankTextTest2;
        public static Func<XElement, bool>? InstrTextTest;
        public static Func<XElement, bool>? FieldCharTypeTest;
        public static Func<XElement, bool>? AnchorPresenceTest;
        public static Func<XText, bool>? TextWhitespaceTest;
        public static Func<XText, bool>? TextNonBlankTest;
        public static Func<ValueTuple<string, string>, bool>? StylesRelationTypeTest;
        public static Func<ValueTuple<string, string>, int, XElement>? RelationLevelFactory;
        public static Func<XElement, bool>? ParagraphPropertyTest;
        public static Func<XElement, bool>? HeaderRowTest;
        public static Func<XText, bool>? SpaceTextTest;
        public static Func<XAttribute, bool>? DeclarationAttributeTest;
        public static Func<XText, bool>? TextBlankTest;
        public static Func<XElement, bool>? TableGridTest;
        public static Func<XText, bool>? TextSpacingTest;
        public static Func<XText, bool>? TextPaddingTest;
        public static Func<XAttribute, bool>? AttributeNamespaceTest;
        public static Func<DocumentPageFieldReference, ValueTuple<int, int>>? PageFieldRangeSelector;
        public static Func<XElement, IEnumerable<XElement>>? ChildElementsSelector;
        public static Func<string, XName>? PrefixedNameSelector;
        public static Func<XElement, bool>? ElementMatchTest;
        public static Func<XElement, XName>? ElementNameSelector;
        public static Func<IGrouping<XName, XElement>, bool>? NameGroupTest;
        public static Func<XAttribute, bool>? AttributeValueTest;
        public static Func<ValueTuple<string, string>, bool>? RelationPairTest;
        public static Func<XText, bool>? TextEmptyTest;
        public static Func<XAttribute, bool>? AttributeKeyTest;
        public static Func<XText, bool>? TextContentTest;
        public static Func<XAttribute, bool>? AttributeFilterTest;
        public static Func<XElement, bool>? ElementFilterTest;
        public static Func<XElement, bool>? ElementPresenceTest;
        public static Func<XText, bool>? TextFilterTest;
        public static Func<XText, bool>? TextPresenceTest;
        public static Func<XAttribute, bool>? AttributeMatchTest;
        public static Func<XElement, bool>? ElementMatchTwoTest;
        public static Func<XText, bool>? TextMatchTest;
        public static Func<XElement, bool>? ElementCheckTest;
        public static Func<XText, bool>? TextCheckTest;
        public static Func<XElement, bool>? ElementScanTest;
        public static Func<XAttribute, bool>? AttributeScanTest;
        public static Func<XElement, bool>? ElementSelectTest;
        public static Func<XText, bool>? TextSelectTest;
        public static Func<InlineSpan, string>? SpanTextSelectorAlt;
        public static Func<XText, bool>? TextSelectorTest;
        public static Func<XElement, bool>? ElementRunTest;
        public static Func<XElement, bool>? ElementRunCheckTest;
        public static Func<XText, bool>? TextRunTest;
        public static Func<XElement, XName>? ElementNameKeySelector;
        public static Func<IGrouping<XName, XElement>, bool>? NameGroupCheckTest;
        public static Func<string, XName>? PrefixedNameSelectorAlt;
        public static Func<XElement, XName>? ElementNameSelectorAlt;
        public static Func<IGrouping<XName, XElement>, bool>? NameGroupFilterTest;
        public static Func<XAttribute, bool>? AttributeFilterAlt;
        public static Func<XText, bool>? TextFilterAlt;
        public static Func<XElement, bool>? ElementFilterAlt;
        public static Func<XElement, string>? ElementTextSelector;
        public static Func<string, string>? StringIdentitySelector;
        public static Func<IGrouping<string, string>, string>? StringGroupKeySelector;
        public static Func<IGrouping<string, string>, int>? StringGroupCountSelector;
        public static Func<XElement, string>? ElementValueSelector;
        public static Func<IGrouping<string, XElement>, string>? ElementGroupKeySelector;
        public static Func<IGrouping<string, XElement>, int>? ElementGroupCountSelector;
        public static Func<XElement, string>? ElementLabelSelector;
        public static Func<IGrouping<string, XElement>, string>? ElementGroupLabelSelector;
        public static Func<IGrouping<string, XElement>, XElement[]>? ElementGroupArraySelector;
        public static Func<XElement, int, ValueTuple<XElement, int>>? IndexedElementFactory;
        public static Func<ValueTuple<XElement, int>, XElement>? IndexedElementSelector;
        public static Func<ValueTuple<XElement, int>, int>? IndexedElementIndexSelector;
        public static Func<XElement, bool>? ElementKindTest;
        public static Func<XElement, bool>? ElementKindCheckTest;
        public static Func<XAttribute, bool>? AttributeKindTest;
        public static Func<XElement, bool>? BreakWithAttribute;
        public static Func<XElement, bool>? ElementFlagCheckTest;
        public static Func<XElement, IEnumerable<XElement>>? ChildrenSelector;
        public static Func<XElement, string>? ElementNameStringSelector;
        public static Func<XAttribute, bool>? AttributeFlagTest;
        public static Func<XAttribute, bool>? AttributeFlagCheckTest;
        public static Func<XAttribute, bool>? AttributeFlagScanTest;
        public static Func<XText, bool>? TextFlagTest;
        public static Func<XElement, bool>? ElementFlagScanTest;
        public static Func<XText, bool>? TextFlagCheckTest;
        public static Func<XElement, IEnumerable<XElement>>? DescendantsSelector;
        public static Func<XElement, bool>? ElementDescendantTest;
        public static Func<XElement, IEnumerable<XElement>>? DescendantsSelectorAlt;
        public static Func<XAttribute, bool>? AttributeDescendantTest;
        public static Func<XElement, bool>? ElementDescendantCheckTest;
        public static Func<XElement, IEnumerable<XElement>>? DescendantsSelectorB;
        public static Func<XElement, bool>? ElementDescendantScanTest;
        public static Func<XElement, IEnumerable<XElement>>? DescendantsSelectorC;
        public static Func<XElement, string>? ElementContentSelector;
        public static Func<DocumentImage, string>? ImageIdSelector;
        public static Func<DocumentImage, string>? ImageTargetSelector;
        public static Func<XElement, bool>? ImageRelationTest;
        public static Func<XElement, bool>? ImageRelationCheckTest;
        public static Func<Paragraph, int, ValueTuple<Paragraph, int>>? ParagraphIndexFactory;
        public static Func<ValueTuple<Paragraph, int>, bool>? ParagraphIndexedTest;
        public static Func<ValueTuple<Paragraph, int>, XElement>? ParagraphElementSelector;
        public static Func<KeyValuePair<string, byte[]>, bool>? PartBytesTest;
        public static Func<XElement, bool>? ElementPresentTest;
        public static Func<XElement, bool>? ElementPresentCheckTest;
        public static Func<XElement, string>? ElementTextValueSelector;
        public static Func<XElement, XElement>? ElementCloneSelector;
        public static Func<XElement, bool>? ElementCloneTest;
        public static Func<DocumentContentsLink, int>? LinkIndexSelector;
        public static Func<DocumentContentsLink, string>? LinkTargetSelector;
        public static Func<DocumentContentsLink, string>? LinkAnchorSelector;
        public static Func<string, string>? StringTrimSelector;
        public static Func<string, string>? StringLowerSelector;
        public static Func<DocumentNote, int, ValueTuple<string, string>>? NoteKeyFactory;
        public static Func<ValueTuple<string, string>, string>? NoteKeySelector;
        public static Func<ValueTuple<string, string>, string>? NoteValueSelector;
        public static Func<char, bool>? CharSeparatorTest;
        public static Func<XElement, bool>? ElementSeparatorTest;
        public static Func<XNode, bool>? NodeFilterTest;
        public static Func<XElement, IEnumerable<XElement>>? ElementSiblingsSelector;
        public static Func<XElement, string>? ElementSiblingLabel;
        public static Func<XElement, bool>? ElementSiblingTest;
        public static Func<XElement, string>? ElementSiblingValue;
        public static Func<IGrouping<string, XElement>, bool>? SiblingGroupTest;
        public static Func<IGrouping<string, XElement>, string>? SiblingGroupLabel;
        public static Func<IGrouping<string, XElement>, string>? SiblingGroupKey;
        public static Func<XAttribute, string>? AttributeValueSelector;
        public static Func<char, bool>? CharSeparatorTestAlt;
        public static Func<XElement, bool>? ElementSeparatorCheck;
        public static Func<XElement, bool>? ElementSeparatorScan;
        public static Func<XElement, string>? ElementTitleSelector;
        public static Func<string, bool>? StringPresenceTest;
        public static Func<XElement, bool>? ElementTitleTest;
        public static Func<XElement, bool>? ElementTitleCheck;
        public static Func<XElement, bool>? ElementTitleScan;
        public static Func<string, double>? StringToNumberSelector;
        public static Func<ParagraphTabStop, double>? TabStopSizeSelector;
        public static Func<InlineSpan, string>? SpanContentSelector;
        public static Func<XNode, bool>? NodeContentTest;
        public static Func<XElement, bool>? ElementContentTest;
        public static Func<XElement, bool>? ElementContentCheck;
        public static Func<XElement, bool>? ElementContentScan;
        public static Func<XElement, bool>? ElementContentSelect;
        public static Func<XNode, bool>? NodeContentCheck;
        public static Func<XText, bool>? TextContentCheck;
        public static Func<XElement, bool>? ElementSpanTest;
        public static Func<XElement, bool>? ElementSpanCheck;
        public static Func<XText, bool>? TextSpanTest;
        public static Func<XText, bool>? TextSpanCheck;
        public static Func<List<XElement>, long>? ElementListCountSelector;
        public static Func<XElement, bool>? ElementListTest;
        public static Func<XText, bool>? TextListTest;
        public static Func<XElement, bool>? ElementListCheck;
        public static Func<XElement, bool>? ElementListScan;
        public static Func<XElement, bool>? ElementListSelect;
        public static Func<XElement, bool>? ElementListFilter;
        public static Func<List<XElement>, IEnumerable<XElement>>? ElementListChildren;
        public static Func<XElement, bool>? ElementListMatch;
        public static Func<List<XElement>, IEnumerable<XElement>>? ElementListDescendants;
        public static Func<XElement, bool>? ElementListCheckAlt;
        public static Func<string, string[]>? StringSplitSelector;
        public static Func<string[], bool>? StringArrayTest;
        public static Func<string[], string>? StringArrayJoinSelector;
        public static Func<IGrouping<string, string[]>, string>? StringArrayGroupLabel;
        public static Func<IGrouping<string, string[]>, string>? StringArrayGroupKey;
        public static Func<SpineItem, string>? StyleNameSelector;
        public static Func<SpineItem, string>? StyleIdSelector;
        public static Func<XElement, bool>? BodyPredicate;
        public static Func<XElement, bool>? IdPredicate;
        public static Func<XElement, string>? IdSelector;
        public static Func<IGrouping<string, XElement>, bool>? SingleElementGroupPredicate;
        public static Func<IGrouping<string, XElement>, string>? GroupKeySelector;
        public static Func<IGrouping<string, XElement>, XElement>? SingleElementSelector;
        public static Func<SpineItem, ChapterBody>? StyleWrapperFactory;
        public static Func<ChapterBody, IEnumerable<XElement>>? StyleWrapperChildren;
        public static Func<XAttribute, bool>? BookmarkAttributePredicate;
        public static Func<XElement, IEnumerable<XAttribute>>? ElementAttributesSelector;
        public static Func<XAttribute, string>? AttributeTextSelector;
        public static Func<XElement, bool>? ElementAttributeTest;
        public static Func<XElement, bool>? ElementAttributeCheck;
        public static Func<XElement, bool>? ElementAttributeScan;

        /// <summary>
        /// The single receiver of every cached method group. Delegates built from Instance methods
        /// stay valid for the life of the process because the field is never replaced.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        /// <summary>
        /// True when at least one row of the table has a cell spanning more than one row. The row
        /// test is cached in RowMergeTest, which in turn caches CellMergeTest, so the first call
        /// builds both delegates.
        /// </summary>
        internal bool TableHasVerticalMerge(DocumentTable table) =>
            table.Rows.Any(RowMergeTest ??= Instance.RowHasVerticalMerge);

        /// <summary>
        /// Any stops at the first cell with RowSpan above 1. A row with no cells gives false.
        /// </summary>
        internal bool RowHasVerticalMerge(DocumentTableRow row) =>
            row.Cells.Any(CellMergeTest ??= Instance.IsVerticallyMerged);

        /// <summary>
        /// RowSpan of 1, 0 or a negative value all count as not merged. Only 2 or more counts as
        /// merged.
        /// </summary>
        internal bool IsVerticallyMerged(DocumentTableCell cell) => cell.RowSpan > 1;

        /// <summary>
        /// Performs the same check as TableHasVerticalMerge, but through its own cache fields
        /// RowMergeTestAlt and CellMergeTestAlt.
        /// </summary>
        internal bool TableHasMergedRows(DocumentTable table) =>
            table.Rows.Any(RowMergeTestAlt ??= Instance.RowHasMergedCells);

        internal bool RowHasMergedCells(DocumentTableRow row) =>
            row.Cells.Any(CellMergeTestAlt ??= Instance.IsMergedCell);

        /// <summary>
        /// Uses the same rule as IsVerticallyMerged: a cell counts as merged only when RowSpan &gt;
        /// 1.
        /// </summary>
        internal bool IsMergedCell(DocumentTableCell cell) => cell.RowSpan > 1;

        /// <summary>
        /// Returns the dictionary key, which is the part name the entry was stored under.
        /// </summary>
        internal string GetEntryPartName(KeyValuePair<string, ZipArchiveEntry> entry) => entry.Key;

        /// <summary>
        /// In spite of its name, this returns the entry's content bytes as read by
        /// RichDocumentFormats.ReadEntryBytes, and it does not filter anything.
        /// </summary>
        internal byte[] IsNotMimetypeEntry(KeyValuePair<string, ZipArchiveEntry> entry) => RichDocumentFormats.ReadEntryBytes(entry.Value);

        /// <summary>
        /// This overload takes already-read part bytes, so part maps keyed by name can be projected
        /// without touching the zip.
        /// </summary>
        internal string GetEntryPartName(KeyValuePair<string, byte[]> entry) => entry.Key;

        /// <summary>
        /// Uri.IsHexDigit accepts 0-9, a-f and A-F. Any other char, including whitespace, returns
        /// true here.
        /// </summary>
        internal bool IsNonHexChar(char c) => !Uri.IsHexDigit(c);

        /// <summary>
        /// Turns the zero-based position from an indexed Select into a one-based number. The third
        /// note (index 2) becomes (Id, 3).
        /// </summary>
        internal ValueTuple<string, int> CreateNoteEntry(DocumentNote note, int index) => (note.Id, index + 1);

        /// <summary>
        /// Projects the note id from the pair built by CreateNoteEntry.
        /// </summary>
        internal string CreateAbstractNum(ValueTuple<string, int> x) => x.Item1;

        /// <summary>
        /// Projects the one-based note number from the same pair.
        /// </summary>
        internal int BuildTocItem(ValueTuple<string, int> x) => x.Item2;

        internal int GetLinkParagraphIndex(DocumentContentsLink link) => link.ParagraphIndex;

        internal string GetLinkTargetBookmark(DocumentContentsLink link) => link.TargetBookmark;

        /// <summary>
        /// Builds a w:tab element. The alignment enum name is lower-cased, so Left becomes "left".
        /// Position is multiplied by 20 and rounded away from zero, so 36 becomes 720 and 10.025
        /// becomes 201. The leader attribute is passed as null for TabStopLeader.None, and XElement
        /// skips null content. Dots map to "dot", Dashes to "hyphen", and every other leader to
        /// "underscore".
        /// </summary>
        internal XElement CreateTabElement(ParagraphTabStop tabStop) =>
            new XElement(RichDocumentFormats.WordNamespace + "tab",
                new XAttribute(RichDocumentFormats.WordNamespace + "val", tabStop.Alignment.ToString().ToLowerInvariant()),
                new XAttribute(RichDocumentFormats.WordNamespace + "pos", RichDocumentFormats.FormatNumber(Math.Round(tabStop.Position * 20d, 0, MidpointRounding.AwayFromZero))),
                tabStop.Leader == TabStopLeader.None
                    ? null
                    : new XAttribute(RichDocumentFormats.WordNamespace + "leader", tabStop.Leader switch
                    {
                        TabStopLeader.Dots => "dot",
                        TabStopLeader.Dashes => "hyphen",
                        _ => "underscore",
                    }));

        /// <summary>
        /// The index argument is ignored. Every call yields an empty w:gridCol with no width
        /// attribute.
        /// </summary>
        internal XElement CreateGridColumn(int index) => new XElement(RichDocumentFormats.WordNamespace + "gridCol");

        /// <summary>
        /// Looks only at direct children, so a bookmarkStart nested deeper inside a run does not
        /// count.
        /// </summary>
        internal bool HasBookmarkStart(XElement element) => element.Elements(RichDocumentFormats.WordNamespace + "bookmarkStart").Any();

        /// <summary>
        /// Builds a paragraph style for a heading level. For level 2 it produces styleId
        /// "Heading2", name "heading 2" and outlineLvl 1, because the outline level is zero-based.
        /// </summary>
        internal XElement CreateHeadingStyle(int level) =>
            new XElement(RichDocumentFormats.WordNamespace + "style",
                new XAttribute(RichDocumentFormats.WordNamespace + "type", "paragraph"),
                new XAttribute(RichDocumentFormats.WordNamespace + "styleId", "Heading" + level),
                new XElement(RichDocumentFormats.WordNamespace + "name", new XAttribute(RichDocumentFormats.WordNamespace + "val", "heading " + level)),
                new XElement(RichDocumentFormats.WordNamespace + "pPr", new XElement(RichDocumentFormats.WordNamespace + "outlineLvl", new XAttribute(RichDocumentFormats.WordNamespace + "val", level - 1))));

        /// <summary>
        /// Matches a relationship whose Type is the relationships namespace name followed by
        /// "/hyperlink" or "/image". A missing Type attribute returns false instead of throwing.
        /// </summary>
        internal bool IsHyperlinkOrImageRelation(XElement relationship)
        {
            var type = (string?)relationship.Attribute("Type");
            return type != null && (type == RichDocumentFormats.RelationshipsNamespace.NamespaceName + "/hyperlink" || type == RichDocumentFormats.RelationshipsNamespace.NamespaceName + "/image");
        }

        /// <summary>
        /// The XElement copy constructor makes a deep copy, so changing the clone leaves the source
        /// tree untouched.
        /// </summary>
        internal XElement CloneElement(XElement element) => new XElement(element);

        /// <summary>
        /// Accepts XML parts under the word/ folder but skips any path containing /_rels/.
        /// "word/document.xml" passes, "word/_rels/a.xml" fails, and "customXml/item1.xml" fails.
        /// </summary>
        internal bool IsWordPartXml(string name) => name.StartsWith("word/") && name.EndsWith(".xml") && !name.Contains("/_rels/");

        /// <summary>
        /// Reads the unqualified Extension attribute and yields null when it is absent.
        /// </summary>
        internal string? GetExtensionValue(XElement element) => (string?)element.Attribute("Extension");

        internal bool HasAnchorAttribute(XElement element) => element.Attribute(RichDocumentFormats.WordNamespace + "anchor") != null;

        /// <summary>
        /// element.Value joins all descendant text. Only leading whitespace is trimmed, and the
        /// match ignores case. " toc \o" passes, but a bare "TOC" with no trailing space does not.
        /// </summary>
        internal bool IsTocParagraph(XElement element) => element.Value.TrimStart().StartsWith("TOC ", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Applies the same TOC prefix rule to the w:instr attribute. A missing attribute gives
        /// null, which the ?? turns into false.
        /// </summary>
        internal bool HasTocInstruction(XElement element) =>
            ((string?)element.Attribute(RichDocumentFormats.WordNamespace + "instr"))?.TrimStart().StartsWith("TOC ", StringComparison.OrdinalIgnoreCase) ?? false;

        /// <summary>
        /// Despite the name, this overload tests whether a (id, type) relationship pair has the
        /// styles relationship type.
        /// </summary>
        internal bool CreateAbstractNum(ValueTuple<string, string> r) => r.Item2 == RichDocumentFormats.RelationshipsNamespace.NamespaceName + "/styles";

        /// <summary>
        /// Returns the relationship id, the first item of the pair.
        /// </summary>
        internal string BuildTocItem(ValueTuple<string, string> r) => r.Item1;

        /// <summary>
        /// Compares the type with a fixed stylesWithEffects relationship type string. The
        /// comparison is exact and ordinal.
        /// </summary>
        internal bool IsStylesWithEffectsRelation(ValueTuple<string, string> r) => r.Item2 == "http://schemas.microsoft.com/office/2007/relationships/stylesWithEffects";

        /// <summary>
        /// Performs the same projection as the (string, string) overload of BuildTocItem.
        /// </summary>
        internal string GetRelationId(ValueTuple<string, string> r) => r.Item1;

        internal ElementWrapper WrapElement(XElement element) => new ElementWrapper(element);

        /// <summary>
        /// Matches table cells, footnotes and endnotes by exact element name in WordNamespace.
        /// </summary>
        internal bool IsCellOrNote(XElement element) =>
            element.Name == RichDocumentFormats.WordNamespace + "tc" || element.Name == RichDocumentFormats.WordNamespace + "footnote" || element.Name == RichDocumentFormats.WordNamespace + "endnote";

        /// <summary>
        /// Maps a run child to plain text. w:t gives its text and w:tab gives a tab character. A
        /// w:br gives a newline unless its type is "page"; a br with no type counts as a line
        /// break. Page breaks and every other element give an empty string.
        /// </summary>
        internal string GetRunText(XElement element) =>
            element.Name == RichDocumentFormats.WordNamespace + "t" ? element.Value :
            element.Name == RichDocumentFormats.WordNamespace + "tab" ? "\t" :
            element.Name == RichDocumentFormats.WordNamespace + "br" && (string?)element.Attribute(RichDocumentFormats.WordNamespace + "type") != "page" ? "\n" : "";

        internal bool IsNoteReference(XElement element) =>
            element.Name == RichDocumentFormats.WordNamespace + "footnoteReference" || element.Name == RichDocumentFormats.WordNamespace + "endnoteReference";

        /// <summary>
        /// A tab with no val attribute counts as not "clear" and returns true.
        /// </summary>
        internal bool HasNonClearValue(XElement tab) => (string?)tab.Attribute(RichDocumentFormats.WordNamespace + "val") != "clear";

        /// <summary>
        /// Inverse of the scaling in CreateTabElement. The pos attribute is parsed by
        /// ParseFiniteDouble, with 0 as its second argument, and then divided by 20, so "720"
        /// yields 36.
        /// </summary>
        internal double GetTabPositionAttribute(XElement tab) =>
            RichDocumentFormats.ParseFiniteDouble((string?)tab.Attribute(RichDocumentFormats.WordNamespace + "pos"), 0d) / 20d;

        internal double GetTabPositionValue(ParagraphTabStop tabStop) => tabStop.Position;

        internal string GetSpanText(InlineSpan span) => span.Text;

        /// <summary>
        /// A missing name attribute becomes an empty string, so callers never receive null.
        /// </summary>
        internal string GetNameAttribute(XElement element) => (string?)element.Attribute(RichDocumentFormats.WordNamespace + "name") ?? "";

        /// <summary>
        /// Only an exact "page" type matches. A br with no type returns false.
        /// </summary>
        internal bool IsPageBreak(XElement element) => (string?)element.Attribute(RichDocumentFormats.WordNamespace + "type") == "page";

        internal bool IsNotParagraph(XElement element) => element.Name != RichDocumentFormats.WordNamespace + "p";

        /// <summary>
        /// Builds a name in WordNamespace from a local name. ToWmlName below returns the same
        /// result.
        /// </summary>
        internal XName ToWordXName(string name) => RichDocumentFormats.WordNamespace + name;

        /// <summary>
        /// Null, empty and whitespace-only text all count as blank. IsWhitespaceText uses the same
        /// test.
        /// </summary>
        internal bool IsBlankText(XText text) => string.IsNullOrWhiteSpace(text.Value);

        internal XName ToWmlName(string name) => RichDocumentFormats.WordNamespace + name;

        internal bool IsWhitespaceText(XText text) => string.IsNullOrWhiteSpace(text.Value);

        /// <summary>
        /// Compares against RichDocumentFormats.RelationshipsNamespace, so only attributes in that
        /// namespace match.
        /// </summary>
        internal bool IsInWordNamespace(XAttribute attribute) => attribute.Name.Namespace == RichDocumentFormats.RelationshipsNamespace;

        /// <summary>
        /// Keeps the children of a table other than its properties, grid and rows.
        /// </summary>
        internal bool IsNotTableProperty(XElement element) =>
            element.Name != RichDocumentFormats.WordNamespace + "tblPr" && element.Name != RichDocumentFormats.WordNamespace + "tblGrid" && element.Name != RichDocumentFormats.WordNamespace + "tr";

        /// <summary>
        /// Keeps the children of a row other than its properties and cells.
        /// </summary>
        internal bool IsNotRowOrCellProperty(XElement element) =>
            element.Name != RichDocumentFormats.WordNamespace + "trPr" && element.Name != RichDocumentFormats.WordNamespace + "tc";

        internal bool IsGridSpacing(XElement element) =>
            element.Name == RichDocumentFormats.WordNamespace + "gridBefore" || element.Name == RichDocumentFormats.WordNamespace + "gridAfter";

        /// <summary>
        /// A row without trPr returns false at once. Otherwise RichDocumentFormats.HasOnOffFlag
        /// decides whether tblHeader is set.
        /// </summary>
        internal bool HasRepeatHeader(XElement row)
        {
            var trPr = row.Element(RichDocumentFormats.WordNamespace + "trPr");
            return trPr != null && RichDocumentFormats.HasOnOffFlag(trPr, "tblHeader");
        }

        /// <summary>
        /// Despite the name, this wraps the cell list in a read-only view and builds a row from it.
        /// Later changes to the list show through that view.
        /// </summary>
        internal DocumentTableRow CountElements(List<DocumentTableCell> cells) => new DocumentTableRow(cells.AsReadOnly());

        /// <summary>
        /// True when any cell in the list spans more than one row. The cell test is cached in
        /// RowSpanCellTest.
        /// </summary>
        internal bool AsElementSequence(List<DocumentTableCell> cells) =>
            cells.Any(RowSpanCellTest ??= Instance.IsRowSpanned);

        internal bool IsRowSpanned(DocumentTableCell cell) => cell.RowSpan > 1;

        /// <summary>
        /// Builds a w:abstractNum whose id is item.Item1, with nine levels, indexes 0 through 8.
        /// The levels come from AbstractNumBuilder.CreateNumberingLevel, which keeps the whole
        /// tuple in its item field. The XElement constructor enumerates the Select while building
        /// content, so the levels are created before this method returns.
        /// </summary>
        internal XElement CreateAbstractNum(ValueTuple<int, string, string> item)
        {
            var builder = new AbstractNumBuilder();
            builder.item = item;
            return new XElement(RichDocumentFormats.WordNamespace + "abstractNum",
                new XAttribute(RichDocumentFormats.WordNamespace + "abstractNumId", builder.item.Item1),
                Enumerable.Range(0, 9).Select(new Func<int, XElement>(builder.CreateNumberingLevel)));
        }

        /// <summary>
        /// Builds a w:num. Bullet lists point to abstractNumId 1 and every other ListKind points to
        /// 2. The override restarts level Item3 at Item4. For example, (5, Bullet, 0, 1) gives
        /// numId 5, linked to abstract 1, with level 0 starting at 1.
        /// </summary>
        internal XElement CreateAbstractNum(ValueTuple<int, ListKind, int, int> item) =>
            new XElement(RichDocumentFormats.WordNamespace + "num",
                new XAttribute(RichDocumentFormats.WordNamespace + "numId", item.Item1),
                new XElement(RichDocumentFormats.WordNamespace + "abstractNumId", new XAttribute(RichDocumentFormats.WordNamespace + "val", item.Item2 == ListKind.Bullet ? 1 : 2)),
                new XElement(RichDocumentFormats.WordNamespace + "lvlOverride",
                    new XAttribute(RichDocumentFormats.WordNamespace + "ilvl", item.Item3),
                    new XElement(RichDocumentFormats.WordNamespace + "startOverride", new XAttribute(RichDocumentFormats.WordNamespace + "val", item.Item4))));

        /// <summary>
        /// Matches only a fldCharType of exactly "begin". Separate and end markers return false.
        /// </summary>
        internal bool IsFieldBegin(XElement element) => (string?)element.Attribute(RichDocumentFormats.WordNamespace + "fldCharType") == "begin";

        /// <summary>
        /// Filters out run properties and field instruction text, so the remaining children are
        /// content elements.
        /// </summary>
        internal bool IsNotRunProperty(XElement element) =>
            element.Name != RichDocumentFormats.WordNamespace + "rPr" && element.Name != RichDocumentFormats.WordNamespace + "instrText";

        /// <summary>
        /// The negation of IsBlankText. It keeps text nodes that contain at least one
        /// non-whitespace character.
        /// </summary>
        internal bool HasNonBlankText(XText text) => !string.IsNullOrWhiteSpace(text.Value);

        /// <summary>
        /// Drops xmlns declarations and xml:space. Every other attribute, namespaced or not, is
        /// kept.
        /// </summary>
        internal bool IsNonXmlSpaceAttribute2(XAttribute attribute) =>
            !attribute.IsNamespaceDeclaration && attribute.Name != XNamespace.Xml + "space";

        /// <summary>
        /// Deep copy through the XElement copy constructor, the same as CloneElement.
        /// </summary>
        internal XElement DuplicateElement(XElement element) => new XElement(element);

        /// <summary>
        /// Same test as HasNonBlankText: true only when the text contains non-whitespace.
        /// </summary>
        internal bool IsNonBlankText2(XText text) => !string.IsNullOrWhiteSpace(text.Value);
    }
}
