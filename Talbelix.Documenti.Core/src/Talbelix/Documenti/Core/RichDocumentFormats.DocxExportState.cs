/*
 * Turns an in-memory document model into WordprocessingML elements for a DOCX package, and reads
 * body elements and unique ids out of XHTML chapters. DocumentExportState holds the mutable state
 * shared across one export: bookmark and drawing counters, image and link relationship tables,
 * note id maps, and the growing list of numbering instances. ConvertParagraph does most of the
 * work, and table cells and notes reach it through AssignNumberingInstances, so they draw from the
 * same counters. The small filter classes each capture one value and cache their predicate
 * delegates for LINQ queries.
 */
using System.Xml.Linq;
using CompoundFile;
using Loc = Talbelix.Documenti.Core.RichDocumentFormats;
using Ml = Talbelix.Documenti.Core.DocumentMath;
using System.IO.Compression;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Descendants excludes the root, so the body must be nested inside the content; without
        /// one the chapter is rejected. Ids that occur more than once are dropped entirely, so
        /// lookups never hit an ambiguous target: ids "a","b","a" yield a map holding only "b".
        /// Each ??= creates its delegate once and reuses it on later calls.
        /// </summary>
        internal ChapterBody BuildChapterBody(SpineItem item){var body=item.Content.Descendants().FirstOrDefault(BodyPredicate??=Instance.IsBodyElement2)??throw new InvalidDataException("Capitolo XHTML senza body.");
            var ids=body.DescendantsAndSelf().Where(IdPredicate??=Instance.HasIdAttribute2).GroupBy(IdSelector??=Instance.GetIdValue2,StringComparer.Ordinal).Where(SingleElementGroupPredicate??=Instance.HasSingleElement).ToDictionary(GroupKeySelector??=Instance.GetGroupKey,SingleElementSelector??=Instance.GetSingleElement,StringComparer.Ordinal);
            return new ChapterBody(body,ids);}
        /// <summary>
        /// Compares only the local name, so a body in the XHTML namespace still matches.
        /// </summary>
        internal bool IsBodyElement2(XElement element)=>element.Name.LocalName=="body";
        internal bool HasIdAttribute2(XElement element)=>element.Attribute("id")!=null;
        /// <summary>
        /// The null-forgiving cast relies on callers filtering with HasIdAttribute2 first.
        /// </summary>
        internal string GetIdValue2(XElement element)=>(string)element.Attribute("id")!;
        internal bool HasSingleElement(IGrouping<string,XElement> group)=>group.Count()==1;
        internal string GetGroupKey(IGrouping<string,XElement> group)=>group.Key;
        /// <summary>
        /// Single succeeds here because groups only reach this selector after passing
        /// HasSingleElement.
        /// </summary>
        internal XElement GetSingleElement(IGrouping<string,XElement> group)=>group.Single();
        internal IEnumerable<XElement> GetBodyElements(ChapterBody chapter)=>chapter.Body.DescendantsAndSelf();
        internal IEnumerable<XAttribute> GetFilteredAttributes(XElement element)=>element.Attributes().Where(BookmarkAttributePredicate??=Instance.IsBookmarkOrIdAttribute);
        /// <summary>
        /// Compares full XNames, so a namespaced id or data-bookmark attribute does not match.
        /// </summary>
        internal bool IsBookmarkOrIdAttribute(XAttribute attribute)=>attribute.Name=="data-bookmark"||attribute.Name=="id";
        internal string GetAttributeValue2(XAttribute attribute)=>attribute.Value;
        internal bool IsBlockElement(XElement element)=>element.Name.LocalName is "p" or "ul" or "ol";
        /// <summary>
        /// Excludes links nested at any depth inside script, style or nav.
        /// </summary>
        internal bool IsTopLevelLink(XElement element)=>element.Name.LocalName=="a"&&!element.Ancestors().Any(ElementAttributeCheck??=Instance.IsNonContentElement);
        internal bool IsNonContentElement(XElement element)=>element.Name.LocalName is "script" or "style" or "nav";
    }

    sealed class PackageEntryFilter
    {
        public string snapshotPath=null!;
        /// <summary>
        /// Skips the snapshot entry and directory entries, whose keys end with a slash.
        /// </summary>
        public bool IsPackageFile(KeyValuePair<string,ZipArchiveEntry> entry)=>entry.Key!=snapshotPath&&!entry.Key.EndsWith('/');
    }

    sealed class DocumentExportState
    {
        /// <summary>
        /// Each entry becomes one numbering instance; Id is its 1-based position in this list.
        /// </summary>
        public List<(int Id,ListKind Kind,int Level,int Ordinal)> numberingInstances=null!;
        /// <summary>
        /// Maps each paragraph to a numbering id, leaving 0 where the plan has no list position.
        /// The first paragraph of a sequence creates an instance; later ones reuse it. Ids continue
        /// from the list's current count, so earlier calls keep distinct ids: with 2 existing
        /// instances, plan [seq7, null, seq7, seq9] gives [3,0,3,4].
        /// </summary>
        public int[] AssignNumberingInstances(IReadOnlyList<DocumentListPosition?> plan){int[] result=new int[plan.Count];var sequences=new Dictionary<int,int>();
            for(int i=0;i<plan.Count;i++){var position=plan[i];if(position==null)continue;if(!sequences.TryGetValue(position.SequenceId,out int numId)){numId=numberingInstances.Count+1;sequences[position.SequenceId]=numId;numberingInstances.Add((numId,position.Kind,position.Level,position.Ordinal));}result[i]=numId;}return result;}
        public WordContentsProjection wordContents=null!;
        public HashSet<int> excludedContentsHeadings=null!;public HashSet<string> hiddenChapterMarkers=null!;
        public int bookmarkSequence;public Dictionary<string,int> noteIds=null!;public DocumentContent document=null!;
        public Dictionary<string,string> imageRels=null!;public int drawingSequence;
        public IReadOnlyDictionary<string,int> referenceTargets=null!;public IReadOnlyDictionary<string,int> internalTargets=null!;
        public Dictionary<string,string> linkRels=null!;public List<XElement> relationships=null!;
        public XNamespace ContentTypesNamespace=null!;public Func<string,bool>? BookmarkVisibilityFilter;
        /// <summary>
        /// As an iterator this runs only when enumerated, so numbering, bookmark and drawing ids
        /// are assigned in the order consumers enumerate it.
        /// </summary>
        public IEnumerable<XElement> AssignNumberingInstances(IReadOnlyList<Paragraph> paragraphs){int[] numberingInstances=this.AssignNumberingInstances(DocumentListSequences.Plan(paragraphs));for(int paragraph=0;paragraph<paragraphs.Count;paragraph++)yield return ConvertParagraph(paragraphs[paragraph],numberingInstances[paragraph]);}
        public XElement ConvertParagraph(Paragraph p,int numberingInstance=0,string? contentsTarget=null,int paragraphIndex=-1){var properties=new XElement(Loc.WordNamespace+"pPr");
            // With the contents projection enabled, a paragraph passed without an index, or with
            // an excluded index, gets the TaNonTocHeading style instead of Heading; style value 2
            // gives "Heading2" or "TaNonTocHeading2".
            bool nonTocHeading=wordContents.Enabled&&(paragraphIndex<0||excludedContentsHeadings.Contains(paragraphIndex));
            if(p.Style!=ParagraphStyle.Normal)properties.Add(new XElement(Loc.WordNamespace+"pStyle",new XAttribute(Loc.WordNamespace+"val",(nonTocHeading?"TaNonTocHeading":"Heading")+((int)p.Style))));
            if(p.PageBreakBefore)properties.Add(new XElement(Loc.WordNamespace+"pageBreakBefore"));
            var list=p.Formatting;
            // A list paragraph needs a positive instance from AssignNumberingInstances; the
            // default 0 means none was planned, so it throws.
            if(list is{ListKind:not ListKind.None}){if(numberingInstance<=0)throw new InvalidDataException("Istanza di numerazione mancante.");properties.Add(new XElement(Loc.WordNamespace+"numPr",new XElement(Loc.WordNamespace+"ilvl",new XAttribute(Loc.WordNamespace+"val",list.ListLevel)),new XElement(Loc.WordNamespace+"numId",new XAttribute(Loc.WordNamespace+"val",numberingInstance))));}
            // Border sz is in eighths of a point, so 6 draws a three-quarter-point rule.
            if(p.HorizontalRule)properties.Add(new XElement(Loc.WordNamespace+"pBdr",new XElement(Loc.WordNamespace+"bottom",new XAttribute(Loc.WordNamespace+"val","single"),new XAttribute(Loc.WordNamespace+"sz",6))));
            var layout=p.Formatting;
            if(layout is not null){
                if(layout.TabStops is not null||layout.DetailedTabStops is not null)properties.Add(new XElement(Loc.WordNamespace+"tabs",DocumentTabStops.Effective(layout).Select(DelegateCache.Instance.CreateTabElement)));
                if(layout.RightToLeft)properties.Add(new XElement(Loc.WordNamespace+"bidi"));
                // The ×20 factor converts points to twentieths of a point and ×240 converts a line
                // multiple with lineRule auto: SpaceBefore 6 gives 120, LineHeight 1.15 gives 276.
                // A negative first-line indent becomes hanging with its absolute value, so -18
                // gives hanging 360. Justify maps to "both"; other alignments use their lowercased
                // enum name.
                properties.Add(new XElement(Loc.WordNamespace+"spacing",new XAttribute(Loc.WordNamespace+"before",Loc.FormatNumber(Math.Round(layout.SpaceBefore*20,0,MidpointRounding.AwayFromZero))),new XAttribute(Loc.WordNamespace+"after",Loc.FormatNumber(Math.Round(layout.SpaceAfter*20,0,MidpointRounding.AwayFromZero))),new XAttribute(Loc.WordNamespace+"line",Loc.FormatNumber(Math.Round(layout.LineHeight*240,0,MidpointRounding.AwayFromZero))),new XAttribute(Loc.WordNamespace+"lineRule","auto")),new XElement(Loc.WordNamespace+"ind",new XAttribute(Loc.WordNamespace+"left",Loc.FormatNumber(Math.Round(layout.IndentLeft*20,0,MidpointRounding.AwayFromZero))),new XAttribute(Loc.WordNamespace+"right",Loc.FormatNumber(Math.Round(layout.IndentRight*20,0,MidpointRounding.AwayFromZero))),new XAttribute(Loc.WordNamespace+(layout.FirstLineIndent<0?"hanging":"firstLine"),Loc.FormatNumber(Math.Round(Math.Abs(layout.FirstLineIndent)*20,0,MidpointRounding.AwayFromZero)))),new XElement(Loc.WordNamespace+"jc",new XAttribute(Loc.WordNamespace+"val",layout.Alignment==ParagraphAlignment.Justify?"both":layout.Alignment.ToString().ToLowerInvariant())));}
            // pPr is left out when nothing was added to it.
            var paragraph=new XElement(Loc.WordNamespace+"p",properties.HasElements?properties:null);
            var bookmarkIds=new List<int>();
            // Bookmarks named in hiddenChapterMarkers are skipped. Ids come from the shared
            // bookmarkSequence, so they stay unique across the whole export.
            foreach(string marker in(p.Bookmarks??[]).Where(BookmarkVisibilityFilter??=IsBookmarkVisible)){
                int id=bookmarkSequence++;bookmarkIds.Add(id);
                paragraph.Add(new XElement(Loc.WordNamespace+"bookmarkStart",new XAttribute(Loc.WordNamespace+"id",id),new XAttribute(Loc.WordNamespace+"name",marker)));
            }
            foreach(var span in p.EffectiveRuns){var run=new XElement(Loc.WordNamespace+"r");
                var formula=span.Formula;
                // A formula span adds its math XML directly to the paragraph and skips run
                // formatting, notes, images, fields and links.
                if(formula!=null){paragraph.Add(Ml.ReadOriginal(formula));continue;}
                var rp=new XElement(Loc.WordNamespace+"rPr");
                var f=span.Formatting;
                if(f is not null){
                    if(f.FontName!=null)rp.Add(new XElement(Loc.WordNamespace+"rFonts",new XAttribute(Loc.WordNamespace+"ascii",f.FontName),new XAttribute(Loc.WordNamespace+"hAnsi",f.FontName)));
                    if(f.Bold)rp.Add(new XElement(Loc.WordNamespace+"b"));if(f.Italic)rp.Add(new XElement(Loc.WordNamespace+"i"));
                    string? color=Loc.NormalizeHexColor(f.Color);
                    if(color!=null)rp.Add(new XElement(Loc.WordNamespace+"color",new XAttribute(Loc.WordNamespace+"val",color)));
                    // Run size is in half-points, so 11 points becomes 22.
                    if(f.FontSize is double size)rp.Add(new XElement(Loc.WordNamespace+"sz",new XAttribute(Loc.WordNamespace+"val",Loc.FormatNumber(size*2))));
                    if(f.Underline)rp.Add(new XElement(Loc.WordNamespace+"u",new XAttribute(Loc.WordNamespace+"val","single")));
                    rp.Add(WordRunLanguages.FromFormatting(f).ToXml());
                }
                run.Add(rp.HasElements?rp:null,Loc.YieldSegments(span.Text));
                string? nid=span.NoteId;
                // A reference is added only when the note id has an assigned number; First throws
                // if document.Notes has no note with that id.
                if(nid!=null&&noteIds.TryGetValue(nid,out int nValue))run.Add(new XElement(Loc.WordNamespace+(document.Notes.First(n=>n.Id==nid).Endnote?"endnoteReference":"footnoteReference"),new XAttribute(Loc.WordNamespace+"id",nValue)));
                string? iid=span.ImageId;
                // Pre-increment makes the first drawing id 1.
                if(iid!=null&&imageRels.TryGetValue(iid,out string? relationship))run.Add(Loc.BuildInlineDrawing(document.Images.First(i=>i.Id==iid),relationship,++drawingSequence));
                DocumentTextField? textField=span.TextField;
                if(textField is DocumentTextField field){
                    // A bookmark field whose target is missing or not among referenceTargets is
                    // emitted as a plain run, without a field.
                    if(field is DocumentTextField.BookmarkText or DocumentTextField.BookmarkPage&&(span.FieldBookmark is not string fieldTarget||!referenceTargets.ContainsKey(fieldTarget))){paragraph.Add(run);continue;}
                    // dirty=true asks the word processor to recompute the field result on opening.
                    paragraph.Add(new XElement(Loc.WordNamespace+"fldSimple",new XAttribute(Loc.WordNamespace+"instr",DocumentTextFields.Instruction(field,span.FieldBookmark)),new XAttribute(Loc.WordNamespace+"dirty",true),run));continue;}
                string? link=span.Link;
                // An internal link becomes an anchor hyperlink only if its bookmark is a known
                // target; otherwise it can still fall to the external branch if IsSafeUri accepts
                // it. External relationships are created once per URL, with ids "link1", "link2"
                // taken from the dictionary count, and spans that fit neither branch stay plain
                // runs.
                if(link is not null&&DocumentInternalLinks.TryGetBookmark(link,out string bookmark)&&internalTargets.ContainsKey(bookmark))paragraph.Add(new XElement(Loc.WordNamespace+"hyperlink",new XAttribute(Loc.WordNamespace+"anchor",bookmark),new XAttribute(Loc.WordNamespace+"history","1"),run));
                else if(link!=null&&Loc.IsSafeUri(link)){if(!linkRels.TryGetValue(link,out string? rid)){rid="link"+(linkRels.Count+1);linkRels[link]=rid;var rel=Loc.CreateRelationship(rid,Loc.RelationshipsNamespace+"hyperlink",link);rel.Add(new XAttribute("TargetMode","External"));relationships.Add(rel);}paragraph.Add(new XElement(Loc.WordNamespace+"hyperlink",new XAttribute(Loc.RelationshipsNamespace+"id",rid),run));}
                else paragraph.Add(run);}
            // Only direct w:r children are moved, so runs already inside hyperlinks or fields stay
            // put, and the new hyperlink follows those remaining children.
            if(contentsTarget is not null){var runs=paragraph.Elements(Loc.WordNamespace+"r").ToArray();foreach(var r in runs)r.Remove();paragraph.Add(new XElement(Loc.WordNamespace+"hyperlink",new XAttribute(Loc.WordNamespace+"anchor",contentsTarget),new XAttribute(Loc.WordNamespace+"history","1"),runs));}
            // Ends are appended last, so each bookmark spans the whole paragraph content.
            foreach(int id in bookmarkIds)paragraph.Add(new XElement(Loc.WordNamespace+"bookmarkEnd",new XAttribute(Loc.WordNamespace+"id",id)));
            return paragraph;}
        public bool IsBookmarkVisible(string marker)=>!hiddenChapterMarkers.Contains(marker);

        /// <summary>
        /// The grid gets one column per layout column; the caption goes into tblPr only when set.
        /// </summary>
        public XElement ConvertTable(DocumentTable table){var layout=DocumentTableLayout.Analyze(table);var t=new XElement(Loc.WordNamespace+"tbl",new XElement(Loc.WordNamespace+"tblPr",table.Caption==null?null:new XElement(Loc.WordNamespace+"tblCaption",new XAttribute(Loc.WordNamespace+"val",table.Caption))),new XElement(Loc.WordNamespace+"tblGrid",Enumerable.Range(0,layout.ColumnCount).Select(DelegateCache.Instance.CreateGridColumn)));
            // Rows below HeaderRowCount are marked as header rows, which repeat on each page.
            for(int rowIdx=0;rowIdx<layout.RowCount;rowIdx++){var r=new XElement(Loc.WordNamespace+"tr",rowIdx<table.HeaderRowCount?new XElement(Loc.WordNamespace+"trPr",new XElement(Loc.WordNamespace+"tblHeader")):null);
                // With vertical spans, each grid position is resolved to its anchor cell, and a
                // cell anchored in an earlier row is a merge continuation. The column advances by
                // the anchor's span: a 2×2 cell from row 0 makes row 1, column 0 a continuation
                // and skips to column 2.
                if(layout.HasVerticalSpans)for(int c=0;c<layout.ColumnCount;)
                {var anchor=layout.FindAnchor(rowIdx,c)??throw new InvalidDataException("Posizione tabella senza cella sorgente.");
                    r.Add(ConvertTableCell(anchor.Cell,anchor.RowIndex!=rowIdx));c+=anchor.ColumnSpan;}
                else foreach(var c in table.Rows[rowIdx].Cells)r.Add(ConvertTableCell(c,false));
                t.Add(r);} return t;}
        /// <summary>
        /// vMerge is written only for cells spanning more than one row: restart at the anchor and
        /// continue at covered positions.
        /// </summary>
        public XElement ConvertTableCell(DocumentTableCell c,bool vMergeContinuation){var properties=new XElement(Loc.WordNamespace+"tcPr",c.ColumnSpan>1?new XElement(Loc.WordNamespace+"gridSpan",new XAttribute(Loc.WordNamespace+"val",c.ColumnSpan)):null,c.RowSpan>1?new XElement(Loc.WordNamespace+"vMerge",new XAttribute(Loc.WordNamespace+"val",vMergeContinuation?"continue":"restart")):null);
            // A cell must hold at least one paragraph, so continuations get an empty one and cells
            // without paragraphs get a converted empty paragraph.
            return new XElement(Loc.WordNamespace+"tc",properties,vMergeContinuation?new[]{new XElement(Loc.WordNamespace+"p")}:c.Paragraphs.Count>0?this.AssignNumberingInstances(c.Paragraphs):new[]{this.ConvertParagraph(new Paragraph(""))});}
        /// <summary>
        /// document.xml maps to document.main, names starting with header or footer map to those
        /// types, and any other name uses its file name: "word/header2.xml" gives header+xml and
        /// "word/styles.xml" gives styles+xml. PartName gets a leading slash.
        /// </summary>
        public XElement CreateOverrideElement(string part)=>new(ContentTypesNamespace+"Override",new XAttribute("PartName","/"+part),new XAttribute("ContentType",$"application/vnd.openxmlformats-officedocument.wordprocessingml.{(part.EndsWith("document.xml")?"document.main":Path.GetFileNameWithoutExtension(part).StartsWith("header",StringComparison.Ordinal)?"header":Path.GetFileNameWithoutExtension(part).StartsWith("footer",StringComparison.Ordinal)?"footer":Path.GetFileNameWithoutExtension(part))+"+xml"}"));
        /// <summary>
        /// Drops the first character of the extension returned for the media type.
        /// </summary>
        public XElement CreateDefaultElement(DocumentImage i)=>new(ContentTypesNamespace+"Default",new XAttribute("Extension",Loc.GetImageExtension(i.MediaType)[1..]),new XAttribute("ContentType",i.MediaType));
    }

    sealed class AnchorIndexFilter
    {
        public int AnchorIndex;public Func<DocumentTable,bool>? TableFilter;public Func<DocumentImage,bool>? ImageFilter;
        /// <summary>
        /// Selects tables anchored at the paragraph index captured in AnchorIndex.
        /// </summary>
        public bool MatchesTableAnchor(DocumentTable table)=>table.AnchorParagraphIndex==AnchorIndex;
        public bool MatchesImageAnchor(DocumentImage image)=>image.AnchorParagraphIndex==AnchorIndex;
    }

    sealed class BookmarkRangeFilter
    {
        public string firstMarker=null!;public string lastMarker=null!;
        public Func<XElement,bool>? FirstMarkerPredicate;public Func<XElement,bool>? LastMarkerPredicate;
        /// <summary>
        /// Checks only bookmarkStart elements that are direct children of the paragraph.
        /// </summary>
        public bool HasFirstMarker(XElement paragraph)=>paragraph.Elements(Loc.WordNamespace+"bookmarkStart").Any(FirstMarkerPredicate??=MatchesFirstMarker);
        public bool MatchesFirstMarker(XElement start)=>(string?)start.Attribute(Loc.WordNamespace+"name")==firstMarker;
        public bool HasLastMarker(XElement paragraph)=>paragraph.Elements(Loc.WordNamespace+"bookmarkStart").Any(LastMarkerPredicate??=MatchesLastMarker);
        public bool MatchesLastMarker(XElement start)=>(string?)start.Attribute(Loc.WordNamespace+"name")==lastMarker;
    }

    sealed class NoteContext
    {
        public bool endnote;public DocumentExportState Owner=null!;
        /// <summary>
        /// Selects either endnotes or footnotes, depending on the endnote flag.
        /// </summary>
        public bool MatchesNoteKind(DocumentNote note)=>note.Endnote==endnote;
    }

    sealed class NoteBuilder
    {
        public string name=null!;public NoteContext KindFilter=null!;
        /// <summary>
        /// The indexer throws if the note has no assigned id. Paragraphs are converted through the
        /// owner state, so notes share its numbering, bookmark and drawing counters.
        /// </summary>
        public XElement CreateNoteElement(DocumentNote note)=>new(Loc.WordNamespace+name,new XAttribute(Loc.WordNamespace+"id",KindFilter.Owner.noteIds[note.Id]),KindFilter.Owner.AssignNumberingInstances(note.Paragraphs));
    }
}
