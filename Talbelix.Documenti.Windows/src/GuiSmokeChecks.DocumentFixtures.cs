/*
 * Static helpers for Windows GUI smoke checks. They build small DocumentContent values (linked
 * paragraphs, numbered list items and table cells), decode embedded byte fixtures, and edit WPF
 * FlowDocuments or a cell editor dialog before reading the result back through WpfRichAdapter.Read
 * against the original document. WithContentsCopy drives a MainWindow through opening a contents
 * copy, runs the caller's checks and closes the window in a finally block. The Expect…Rejected
 * helpers pass only when their action throws InvalidDataException.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;
using Talbelix.Documenti.Core.Export;
using System.Text.Json;
using Talbelix.Documenti.Core.Braille;
using Paragraph = Talbelix.Documenti.Core.Paragraph;
using System.IO;
namespace Talbelix.Documenti.Windows;
internal static partial class GuiSmokeChecks {
    /// <summary>
    /// One paragraph with one run that carries the given destination. "Città🙂" is 7 UTF-16 code
    /// units but 6 visible characters, because the emoji is a surrogate pair.
    /// </summary>
    internal static DocumentContent AddressDocument(string destination) => new DocumentContent("Indirizzi", "", [
        new Paragraph("Città🙂") {Runs=[new InlineSpan("Città🙂", new InlineFormatting(true,false,false,null,12), null, null, destination)]}]);
    /// <summary>
    /// Loads "Libro" with `headings` Heading1 paragraphs ("Titolo 1" to "Titolo n", two by default)
    /// and pumps events so the editor is populated. The source editor is captured before
    /// OpenContentsCopy, and EditorForSmokeTest is read again afterwards for the second editor. The
    /// finally block closes the window without saving even when the action throws.
    /// </summary>
    internal static void WithContentsCopy(Action<MainWindow,RichTextBox,RichTextBox,DocumentContent> action, int headings = 2) {
        var win = new MainWindow(); try { win.Show(); win.SetDocumentForWindowsAcceptanceSmokeTest(new DocumentContent("Libro", "", Enumerable.Range(1, headings).Select(i => new Paragraph("Titolo "+i, ParagraphStyle.Heading1)).ToArray())); PumpEvents();
            // The preview is computed from the same subdocument content that is opened, so the
            // copy and its contents list match.
            var source=win.EditorForSmokeTest; var sub=win.SubdocumentContentForSmokeTest; win.OpenContentsCopy(sub, DocumentContents.Preview(sub, new DocumentContentsOptions("Sommario",1,9,false))); PumpEvents();
            action(win, source, win.EditorForSmokeTest, win.SubdocumentContentForSmokeTest);
        } finally { win.CloseWithoutSavingForSmokeTest(); PumpEvents(); } }
    /// <summary>
    /// Each call decodes the embedded Base64 text into a new array, so callers may change the bytes
    /// freely.
    /// </summary>
    internal static byte[] EbiblosTableFixture() => Convert.FromBase64String("RUJJQkxPUzMNCogAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPkZvcm1hdGkgYW5uaWRhdGkgbm9zdHJpPC90aXRsZT48Y3JlYXRvcj5BdXRyaWNlPC9jcmVhdG9yPjxsYW5ndWFnZT5pdC1JVDwvbGFuZ3VhZ2U+PC9CaWJsaW9ncmFwaHk+PC9CaWJsb3M+LTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCoYAAAAOAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAgAAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAkAAC05IDIgMCAwIDIgMCAyDQpCb2R5U3R5bGUNCiYAAAAOAQlBbGlnbm1lbnQHCXJ2YUNlbnRlcgpMZWZ0SW5kZW50AmAAADAgMSAwIDggMCAwDQpDAG8AcgBwAG8AIABjAG8AbgAgAGYAbwBuAHQAIABjAG8AbgBkAGkAdgBpAHMAbwApIC02MCAzIDAgMCAyIDANCg0KMQ0KPAMAAFRQRjAKVFJWVGFibGVTVwABQwIDAgMBAgICAgJURAAGYy5EYXRhCocAAACDAAAALTggMSAzIDINCjAgMSAwIDggMCAwDQpwAHIAaQBtAGEAIABwAGEAcgBvAGwAYQAgAGQAbwBwAG8AKSAxIDEgLTEgOSAwICJodHRwczovL2V4YW1wbGUub3JnL0NpdHQlQzMlQTA/eD0lMjAlMjIjY2VsbGEiDQogAGwAaQBuAGsAKSAAAAIBAgECVEQABmMuRGF0YQqbAAAAlwAAAC04IDEgMyAyDQowIDEgMCA4IDAgMA0KcwBlAGMAbwBuAGQAYQAgAHAAYQByAG8AbABhACAAZABvAHAAbwApIDEgMSAtMSA5IDAgImh0dHBzOi8vZXhhbXBsZS5vcmcvQ2l0dCVDMyVBMD94PSUyMCUyMiNjZWxsYSINCiAAbABpAG4AawAgAHMAbwByAGUAbABsAGEAKSAAAAIBAgICVEQABmMuRGF0YQonAQAAIwEAAC04IDEgMyAyDQotOSAyIDAgMCAyIDAgMQ0KQm9keVN0eWxlDQqIAAAADgEIRm9udE5hbWUHDE93bkxvY2FsRm9udARTaXplAgsITGFuZ3VhZ2UDCQQFU3R5bGULCGZzSXRhbGljAARKdW1wCAABCEZvbnROYW1lBwxPd25Mb2NhbEZvbnQEU2l6ZQILCExhbmd1YWdlAwkEBVN0eWxlCwhmc0l0YWxpYwAESnVtcAkAAC05IDIgMCAwIDIgMCAyDQpCb2R5U3R5bGUNCiQAAAAOAQlBbGlnbm1lbnQHB3J2YUxlZnQKTGVmdEluZGVudAIgAAAwIDEgMCA4IDAgMA0KUwBvAHIAZQBsAGwAYQAgAGwAbwBjAGEAbABlACAAqQMpIAAAAgICAQJURAAGYy5EYXRhCm0AAABpAAAALTggMSAzIDINCjAgMSAwIDggMyAwDQo1MzAwNkYwMDcyMDA2NTAwNkMwMDZDMDA2MTAwMjAwMDY1MDA3MjAwNjUwMDY0MDA2OTAwNzQwMDYxMDA3NDAwNjEwMDIwMDBBOTAzMjkyMA0KAAAAEVQuSGVhZGluZ1Jvd0NvdW50AgEAADAgMSAwIDggMCAwDQpDAG8AcgBwAG8AIABkAG8AcABvACAAaQBuAHYAYQByAGkAYQB0AG8AKSA=");
    /// <summary>
    /// Only InvalidDataException counts as success. Any other exception propagates, and a normal
    /// return throws an Exception.
    /// </summary>
    internal static void ExpectStalePreparationRejected(Action action) { try { action(); } catch(InvalidDataException) { return; } throw new Exception("Preparazione non corrente accettata."); }
    /// <summary>
    /// Edits cell (0,0) of the first table through the real dialog and returns a rebuilt copy of
    /// the document. The input's tables and row arrays are not written to, because new arrays come
    /// from ToArray and `with`.
    /// </summary>
    internal static DocumentContent ItalicizeFirstCellWord(DocumentContent d) {
        var t=d.Tables[0]; var selected=DocumentTableCellEditing.Select(d,t.Id,0,0); var dialog=new RichTableCellEditorDialog(d,selected,false);
        try{ var p=(System.Windows.Documents.Paragraph)Descendants(dialog).OfType<RichTextBox>().Single().Document.Blocks.FirstBlock;
            // The text run is either a direct Run or the first Run inside the first Hyperlink. The
            // word's index comes from the model text and is applied as symbol offsets from the run
            // start, so "parola" must lie inside that run. For index 6, the range spans offsets 6
            // to 12.
            var run=p.Inlines.OfType<Run>().FirstOrDefault()??p.Inlines.OfType<Hyperlink>().First().Inlines.OfType<Run>().First(); var index=t.Rows[0].Cells[0].Paragraphs[0].Text.IndexOf("parola", StringComparison.Ordinal); if(index<0) throw new Exception("Fixture propria senza parola di prova."); var a=run.ContentStart.GetPositionAtOffset(index, LogicalDirection.Forward); var b=run.ContentStart.GetPositionAtOffset(index+6, LogicalDirection.Forward); new TextRange(a,b).ApplyPropertyValue(TextElement.FontStyleProperty,System.Windows.FontStyles.Italic);
            // Only the first cell, row and table are replaced; every other table is passed through
            // unchanged by the index check.
            var rows=t.Rows.ToArray(); var cells=rows[0].Cells.ToArray(); cells[0]=cells[0] with{Paragraphs=dialog.ReadParagraphs()}; rows[0]=rows[0] with{Cells=cells}; return d with{Tables=d.Tables.Select((x,i)=>i==0?x with{Rows=rows}:x).ToArray()};
        } finally{dialog.Close();}
    }
    /// <summary>
    /// Throws when no configuration is found beside the application's base directory.
    /// </summary>
    internal static LibLouisConfiguration BundledBrailleConfiguration() => BundledBraille.CreateConfiguration(AppContext.BaseDirectory)??throw new Exception("Componente configurato assente.");
    /// <summary>
    /// Depends on BundledBrailleConfiguration, so it fails the same way when the bundled component
    /// is absent. Italian hyphenation is enabled on the structure options.
    /// </summary>
    internal static BrailleWorkProject CreateBrailleWorkProject()=>BrailleWorkProjects.Create(DocumentContent.FromText("documentazione"),new BrailleLayoutOptions(40,25,1,1,0,0),new BrailleStructureOptions(2,2,true,true,true){ItalianHyphenation=true},new BraillePrintSelection(),null,BundledBrailleConfiguration(),null);
    /// <summary>
    /// Like AddressDocument, but the paragraph also carries the bookmark "target" and explicit
    /// paragraph formatting, and the run is a different size.
    /// </summary>
    internal static DocumentContent BookmarkedLinkDocument(string destination) => new DocumentContent("Collegamenti","",[
        new Paragraph("Città🙂"){Bookmarks=["target"],Formatting=new ParagraphFormatting(ParagraphAlignment.Left,24.375,0,0,0,0),Runs=[new InlineSpan("Città🙂",new InlineFormatting(true,false,false,null,13.5),null,null,destination)]}]);
    /// <summary>
    /// Both Single calls throw unless the first block holds exactly one Hyperlink with exactly one
    /// Run. The cast throws if the first block is not a Paragraph.
    /// </summary>
    internal static (System.Windows.Documents.FlowDocument Flow, Hyperlink Hyperlink, Run Run) HyperlinkFlow(DocumentContent d) { var f=WpfRichAdapter.Create(d); var h=((System.Windows.Documents.Paragraph)f.Blocks.FirstBlock).Inlines.OfType<Hyperlink>().Single(); return (f,h,h.Inlines.OfType<Run>().Single()); }
    /// <summary>
    /// id and start stay null unless given, leaving sequence grouping and numbering to
    /// DocumentListSequences.
    /// </summary>
    internal static Paragraph OrderedListItem(string text,string? id=null,int? start=null)=>new Paragraph(text){Formatting=new ParagraphFormatting(ParagraphAlignment.Left,0,0,0,0,0,1,false,ListKind.Numbered){ListSequenceId=id,ListStartNumber=start}};
    internal static DocumentContent ListDocument(params Paragraph[] p)=>new DocumentContent("Elenchi","Autrice",p);
    /// <summary>
    /// The original document is passed so the adapter can keep data that the flow does not hold;
    /// ReadInsertedFlow and ReadBoldFlow use the same call.
    /// </summary>
    internal static DocumentContent ReadListFlow(System.Windows.Documents.FlowDocument f,DocumentContent d)=>WpfRichAdapter.Read(f,d,d.Title,d.Author);
    /// <summary>
    /// Null plan entries are dropped, so the result has one ordinal per non-null entry, in plan
    /// order.
    /// </summary>
    internal static int[] ListOrdinals(DocumentContent d)=>DocumentListSequences.Plan(d).Where(p=>p is not null).Select(p=>p.Ordinal).ToArray();
    /// <summary>
    /// Values are compared by their default JSON text, using each value's runtime type, so property
    /// order and every serialized member count.
    /// </summary>
    internal static void AssertSameListData(object x,object y){if(System.Text.Json.JsonSerializer.Serialize(x)!=System.Text.Json.JsonSerializer.Serialize(y))throw new Exception("Dati dell'elenco alterati nell'editor.");}
    /// <summary>
    /// columns goes to the constructor and rows to RowSpan.
    /// </summary>
    internal static DocumentTableCell SpanningCell(string text,int columns=1,int rows=1)=>new DocumentTableCell([new Paragraph(text)],columns){RowSpan=rows};
    internal static DocumentTableCell SimpleCell(string text)=>new DocumentTableCell([new Paragraph(text)],1);
    internal static byte[] EbiblosFormattedFixture()=>Convert.FromBase64String("RUJJQkxPUzMNCogAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPkZvcm1hdGkgYW5uaWRhdGkgbm9zdHJpPC90aXRsZT48Y3JlYXRvcj5BdXRyaWNlPC9jcmVhdG9yPjxsYW5ndWFnZT5pdC1JVDwvbGFuZ3VhZ2U+PC9CaWJsaW9ncmFwaHk+PC9CaWJsb3M+LTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCugAAAAOAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAgJU3R5bGVOYW1lEhEAAABGAG8AbgB0AGUAIABvAHIAaQBnAGkAbgBhAGwAZQAgADAAAAEIRm9udE5hbWUHDU93blBhcmVudEZvbnQEU2l6ZQIOCExhbmd1YWdlAxAEBVN0eWxlCwZmc0JvbGQABEp1bXAICVN0eWxlTmFtZRIRAAAARgBvAG4AdABlACAAbwByAGkAZwBpAG4AYQBsAGUAIAAxAAAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KSAAAAA4BCUFsaWdubWVudAcJcnZhQ2VudGVyCkxlZnRJbmRlbnQCYAABCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50AiAAADAgMSAwIDggMCAwDQpBAGwAZgBhACAAKSAxIDEgLTEgOSAwIDANCnAAYQByAG8AbABhACkgMCAxIDEgOCAwIDANCkIAZQB0AGEAIABhAAEDIAA92ADeKSAxIDEgMCA4IDAgMA0KRwBhAG0AbQBhACAAZgBpAG4AZQApIA==");
    internal static DocumentContent ReadInsertedFlow(System.Windows.Documents.FlowDocument flow,DocumentContent original)=>WpfRichAdapter.Read(flow,original,original.Title,original.Author);
    /// <summary>
    /// The new paragraph copies the one before `at`, or paragraph 0 when at is 0. It takes the
    /// first run's formatting at position 0 and the last run's otherwise; for at=2, it copies
    /// paragraphs[1] with its final run's formatting. The prototype needs at least one run. at must
    /// be below the flow's paragraph count, since ElementAt(at) picks the insertion point.
    /// </summary>
    internal static void InsertParagraph(System.Windows.Documents.FlowDocument flow,DocumentContent original,int at,string text) {
        var prototype=original.Paragraphs[Math.Max(0,at-1)]; var format=at==0?prototype.Runs[0].Formatting:prototype.Runs[^1].Formatting; var p=prototype with{Text=text,Runs=[new InlineSpan(text,format)]};
        // The block is removed from its temporary FlowDocument first, because a WPF block can
        // belong to only one collection.
        var one=WpfRichAdapter.Create(original with{Paragraphs=[p]}); var block=one.Blocks.FirstBlock; one.Blocks.Remove(block); flow.Blocks.InsertBefore(flow.Blocks.OfType<System.Windows.Documents.Paragraph>().ElementAt(at),block);
    }
    internal static void ExpectStaleOperationRejected(Action action){try{action();}catch(InvalidDataException){return;}throw new Exception("Operazione interna non corrente accettata.");}
    /// <summary>
    /// Prepares three "… parola dopo" paragraphs, then rebuilds the bytes so that only the first
    /// record's header line stays, with field 1 set to "3". That header is followed by each
    /// record's "testo" segment and then by everything after the last record. The result is the new
    /// bytes and the document recovered from them.
    /// </summary>
    internal static (byte[] Bytes,DocumentContent Document) CollapsedEbiblosFixture() {
        var format=new InlineFormatting(false,false,false,"Arial",10,null,"it-IT"); var paragraphs=new[]{"uno","due","tre"}.Select(t=>new Paragraph(t+" parola dopo"){Runs=[new InlineSpan(t+" parola dopo",format)]}).ToArray();
        var converted=MainWindow.PrepareLinkedEbiblosForSmokeTest(new DocumentContent("Paragrafi","Autrice",paragraphs)); var sections=converted.Recovery.Ledger.Entries.Where(e=>e.RecordType>=0).ToArray(); if(sections.Length!=3)throw new Exception("Fixture con tre record richiesta.");
        // lineEnd is relative to the record start, so it is the header length in bytes. If no CRLF
        // is found it is -1, and GetString throws.
        var source=converted.Bytes; var first=sections[0]; var last=sections[^1]; var lineEnd=System.MemoryExtensions.IndexOf<byte>(source.AsSpan(first.SourceByteOffset,first.SourceByteLength),"\r\n"u8);
        // Splitting into at most 6 parts keeps any spaces in the trailing field, so Join changes
        // only field 1.
        var fields=System.Text.Encoding.UTF8.GetString(source,first.SourceByteOffset,lineEnd).Split(' ',6); fields[1]="3";
        using var destination=new MemoryStream(); destination.Write(source.AsSpan(0,first.SourceByteOffset)); destination.Write(System.Text.Encoding.UTF8.GetBytes(string.Join(" ",fields)+"\r\n"));
        // Bytes inside each record that are outside its "testo" segment are omitted. Single throws
        // if a record has no such segment or more than one.
        foreach(var s in sections){var text=s.Segments.Single(x=>x.Role=="testo"); destination.Write(source.AsSpan(text.SourceByteOffset,text.SourceByteLength));} destination.Write(source.AsSpan(last.SourceByteOffset+last.SourceByteLength));
        var bytes=destination.ToArray(); return (bytes,EbiblosTextRecovery.FromBytes(bytes,true).Document);
    }
    internal static DocumentContent ReadBoldFlow(System.Windows.Documents.FlowDocument flow,DocumentContent original)=>WpfRichAdapter.Read(flow,original,original.Title,original.Author);
    /// <summary>
    /// Needs at least two Paragraph blocks. Offsets 4 to 10 cover six characters: on "due parola
    /// dopo", that is "parola". Applying the weight splits the run into separate runs.
    /// </summary>
    internal static void BoldSecondParagraphWord(System.Windows.Documents.FlowDocument flow) {
        var r=flow.Blocks.OfType<System.Windows.Documents.Paragraph>().ElementAt(1).Inlines.OfType<Run>().First();
        var a=r.ContentStart.GetPositionAtOffset(4, LogicalDirection.Forward); var b=r.ContentStart.GetPositionAtOffset(10, LogicalDirection.Forward);
        new TextRange(a,b).ApplyPropertyValue(TextElement.FontWeightProperty,FontWeights.Bold);
    }
    /// <summary>
    /// Same contract as ExpectStalePreparationRejected, differing only in the failure message.
    /// </summary>
    internal static void ExpectModifiedPreparationRejected(Action action){try{action();}catch(InvalidDataException){return;}throw new Exception("Preparazione modificata accettata.");}
}
