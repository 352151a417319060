/*
 * Converts section and header/footer data between the core document model and plain shapes, and
 * applies section edits back onto a document. Views lists every section range with its page
 * settings, flags and six stories, each turned into a MacStoryView by View. Change validates the
 * document, picks the edit by its command string, builds a new layout and writes it through Set,
 * then validates the result again. Story is the inverse of View. MacStudyChart wraps a study chart
 * report in an object flagged ok.
 */
using Talbelix.Documenti.Core;

internal sealed record MacStoryView(bool Present,MacStoryParagraph[] Paragraphs,string Preview);
internal sealed record MacSectionEdit(string Command,int StartParagraphIndex=0,int StoryIndex=0,MacStoryView Story=null,Dictionary<string,string> Geometry=null,bool DifferentFirstPage=false,bool DifferentEvenPages=false,bool MirrorMargins=false);
internal static class MacSections {
    /// <summary>
    /// Each section's layout is placed in an empty document so that Program.PageSettings, which
    /// reads a document, can report the settings for that one section.
    /// </summary>
    public static object[] Views(DocumentContent d)=>[.. Talbelix.Documenti.Core.DocumentSections.Ranges(d).Select(s=>new{start=s.StartParagraphIndex,end=s.EndParagraphIndex,settings=Program.PageSettings(new DocumentContent("","",[]){PageLayout=s.Layout}),firstPage=s.Layout.DifferentFirstPage,evenPages=s.Layout.DifferentEvenPages,mirrored=s.Layout.MirrorMargins,stories=Talbelix.Documenti.Core.DocumentPages.Stories(s.Layout).Select(View).ToArray()})];
    /// <summary>
    /// A missing story becomes one empty Normal paragraph with Present false, so the caller still
    /// gets something it can edit. Field references are keyed by paragraph and run index, so the
    /// run at (0,2) gets its field and other runs get null. Missing formatting falls back to false,
    /// null or alignment 0. The preview joins the lines from ResolveRichParagraphs with newlines.
    /// </summary>
    static MacStoryView View(Talbelix.Documenti.Core.DocumentPageText original){var story=original==null?Talbelix.Documenti.Core.DocumentPages.FromRichParagraphs([new Talbelix.Documenti.Core.Paragraph("",Talbelix.Documenti.Core.ParagraphStyle.Normal)]):Talbelix.Documenti.Core.DocumentPages.ToRichStory(original);var fields=(story.RichFields??[]).ToDictionary(f=>(f.ParagraphIndex,f.RunIndex),f=>(int?)f.Field);var paragraphs=story.RichParagraphs.Select((p,pi)=>new MacStoryParagraph(p.EffectiveRuns.Select((r,ri)=>new MacStoryRun(r.Text,r.Formatting?.Bold??false,r.Formatting?.Italic??false,r.Formatting?.Underline??false,r.Formatting?.FontName,r.Formatting?.FontSize,r.Formatting?.Color,r.Formatting?.Language,r.Link,fields.GetValueOrDefault((pi,ri)))).ToArray(),(int)(p.Formatting?.Alignment??0),p.Formatting?.RightToLeft??false)).ToArray();var preview=string.Join("\n",Talbelix.Documenti.Core.DocumentPages.ResolveRichParagraphs(story,1,12).Select(p=>p.Text));return new(original!=null,paragraphs,preview);}
    /// <summary>
    /// A view with Present false returns null, which clears that header or footer slot. A present
    /// view needs 1 to MaximumRichParagraphs paragraphs, each with 1 to MaximumRichRuns runs. Only
    /// field values 0 and 1 are accepted: a field of 1 on run 2 of paragraph 0 records (0,2,1).
    /// Each paragraph's text is its runs joined together. Paragraph formatting keeps only alignment
    /// and direction. The field list is passed as null when it is empty.
    /// </summary>
    static DocumentPageText Story(MacStoryView view){if(!view.Present)return null;if(view.Paragraphs is not({Length:>=1 and <=Talbelix.Documenti.Core.DocumentPages.MaximumRichParagraphs})||view.Paragraphs.Any(p=>p.Runs is not({Length:>=1 and <=Talbelix.Documenti.Core.DocumentPages.MaximumRichRuns})))throw new InvalidDataException("Testata richiede da uno a128paragrafi con segmenti.");var fields=new List<Talbelix.Documenti.Core.DocumentPageFieldReference>();return Talbelix.Documenti.Core.DocumentPages.FromRichParagraphs(view.Paragraphs.Select((p,pi)=>{var runs=p.Runs.Select((r,ri)=>{if(r.Field is {}f){if(f is <0 or >1)throw new InvalidDataException("Campo testata sconosciuto.");fields.Add(new(pi,ri,(Talbelix.Documenti.Core.DocumentPageField)f));}return new Talbelix.Documenti.Core.InlineSpan(r.Text,new Talbelix.Documenti.Core.InlineFormatting(r.Bold,r.Italic,r.Underline,r.FontName,r.FontSize,r.Color,r.Language),null,null,r.Link);}).ToArray();return new Talbelix.Documenti.Core.Paragraph(string.Concat(runs.Select(r=>r.Text)),Talbelix.Documenti.Core.ParagraphStyle.Normal){Runs=runs,Formatting=new Talbelix.Documenti.Core.ParagraphFormatting((Talbelix.Documenti.Core.ParagraphAlignment)p.Alignment,0,0,0,0,0,1,p.RightToLeft,Talbelix.Documenti.Core.ListKind.None,0,null)};}).ToArray(),fields.Count==0?null:fields.ToArray());}
    /// <summary>
    /// Start 0 is the first section, whose layout is the document's own page layout. Any other
    /// start is written through Preview and Apply.
    /// </summary>
    static DocumentContent Set(DocumentContent d,int start,Talbelix.Documenti.Core.DocumentPageLayout layout)=>start==0?Talbelix.Documenti.Core.DocumentPages.SetLayout(d,layout):Talbelix.Documenti.Core.DocumentSections.Apply(d,Talbelix.Documenti.Core.DocumentSections.Preview(d,start,layout));
    /// <summary>
    /// Create needs a start from 1 to Count-1 where NoteAnchors is true and no section begins yet;
    /// the new section copies the layout in force there. Remove clears an existing start by passing
    /// a null layout. The other commands need a section that begins exactly at StartParagraphIndex.
    /// Geometry returns the document unchanged when the map is empty. Flags writes the even-page
    /// and mirror settings to the document-level layout, falling back to a 210 by 297 default. It
    /// then reads the section's layout again so that it can set DifferentFirstPage.
    /// </summary>
    public static DocumentContent Change(DocumentContent d,MacSectionEdit edit){Talbelix.Documenti.Core.DocumentModel.Validate(d);if(edit.Command=="create"){int start=edit.StartParagraphIndex;if(start<1||start>=d.Paragraphs.Count||!Program.NoteAnchors(d)[start]||d.Paragraphs[start].SectionPageLayout!=null)throw new InvalidDataException("Scegli un paragrafo successivo al primo,fuori da blocchi gestiti e senza inizio sezione esistente.");return Talbelix.Documenti.Core.DocumentSections.Apply(d,Talbelix.Documenti.Core.DocumentSections.Preview(d,start,Talbelix.Documenti.Core.DocumentSections.LayoutAt(d,start)));}if(edit.Command=="remove"){if(edit.StartParagraphIndex<1||edit.StartParagraphIndex>=d.Paragraphs.Count||d.Paragraphs[edit.StartParagraphIndex].SectionPageLayout==null)throw new InvalidDataException("Scegli un inizio di sezione successivo al primo.");return Talbelix.Documenti.Core.DocumentSections.Apply(d,Talbelix.Documenti.Core.DocumentSections.Preview(d,edit.StartParagraphIndex,null));}Talbelix.Documenti.Core.DocumentPageLayout layout=(Talbelix.Documenti.Core.DocumentSections.Ranges(d).SingleOrDefault(s=>s.StartParagraphIndex==edit.StartParagraphIndex)??throw new InvalidDataException("Sezione non trovata.")).Layout;switch(edit.Command){case "geometry":if(edit.Geometry is not {Count:>0})return d;layout=Program.ChangePageSettings(new DocumentContent("","",[]){PageLayout=layout},edit.Geometry??throw new InvalidDataException("Misure assenti.")).PageLayout;break;case "flags":var current=d.PageLayout??new Talbelix.Documenti.Core.DocumentPageLayout(210,297,false,20,20,20,20,10,10,false,false,null,null,null,null,null,null);d=Talbelix.Documenti.Core.DocumentPages.SetLayout(d,current with{DifferentEvenPages=edit.DifferentEvenPages,MirrorMargins=edit.MirrorMargins});layout=Talbelix.Documenti.Core.DocumentSections.Ranges(d).Single(s=>s.StartParagraphIndex==edit.StartParagraphIndex).Layout with{DifferentFirstPage=edit.DifferentFirstPage};break;case "story":var story=edit.Story??throw new InvalidDataException("Testata assente.");var text=Story(story);layout=edit.StoryIndex switch{0=>layout with{Header=text},1=>layout with{Footer=text},2=>layout with{FirstHeader=text},3=>layout with{FirstFooter=text},4=>layout with{EvenHeader=text},5=>layout with{EvenFooter=text},_=>throw new InvalidDataException("Variante testata sconosciuta.")};break;default:throw new InvalidDataException("Comando sezione sconosciuto.");}var result=Set(d,edit.StartParagraphIndex,layout);Talbelix.Documenti.Core.DocumentModel.Validate(result);return result;}
}
internal static class MacStudyChart {
    /// <summary>
    /// Passes the source text to StudyChart.Read and returns that report with ok set to true.
    /// </summary>
    public static object Read(string source)=>new{ok=true,report=Talbelix.Documenti.Core.StudyChart.Read(source)};
    /// <summary>
    /// A missing table id throws InvalidDataException. Two tables with the same id make
    /// SingleOrDefault throw.
    /// </summary>
    public static object Read(DocumentContent document,string tableId){var table=document.Tables?.SingleOrDefault(t=>t.Id==tableId)??throw new InvalidDataException("La tabella scelta non fa più parte del documento.");return new{ok=true,report=Talbelix.Documenti.Core.StudyChart.Read(table)};}
}
