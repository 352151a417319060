/*
 * Builds fixtures and assertion helpers for GUI smoke checks that move rich text between the core
 * document model, a WPF FlowDocument and a native byte format. Fixture methods build a
 * DocumentContent and pass it through MainWindow's smoke-test preparation, which yields bytes plus
 * a recovered document. Editor helpers render a document through WpfRichAdapter, change runs or
 * text ranges, and read the result back. Assertion helpers pass the bytes and the wanted model to
 * a copy preparation. They then check the change counters, compare JSON serializations with the
 * result's Metadata swapped into the expectation, and confirm the source array was left untouched.
 */
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Text.Json;
using CoreParagraph = Talbelix.Documenti.Core.Paragraph;
using Paragraph = System.Windows.Documents.Paragraph;
namespace Talbelix.Documenti.Windows
{
    internal static partial class GuiSmokeChecks
    {
/// <summary>
/// Returns the recovered document rather than the input, so later comparisons run against what the
/// byte format actually reproduces.
/// </summary>
internal static (byte[] Bytes, DocumentContent Document) CreateSegmentedFixture()
{
var style = new InlineFormatting(false,false,false,"Arial",10,null,"it-IT");
// The three spans share one formatting, and the middle one holds accented and Greek characters.
// The paragraph text is their concatenation, so text and runs agree.
var r=new[]{new InlineSpan("Prima ",style),new InlineSpan("città Ω centrale",style),new InlineSpan(" ultima",style)};
var result=MainWindow.PrepareLinkedEbiblosForSmokeTest(new DocumentContent("Titolo","Autrice",new[]{new CoreParagraph(string.Concat(r.Select(x=>x.Text)),ParagraphStyle.Body){Runs=r}}));return(result.Bytes,result.Recovery.Document);
}
internal static string SerializeInlineDocument(object value)=>System.Text.Json.JsonSerializer.Serialize(value);
/// <summary>
/// Throws unless the single paragraph has exactly three direct Run children. If the adapter merged
/// the identically formatted spans, the count would differ. Index 1 is the middle run that callers
/// edit.
/// </summary>
internal static (FlowDocument Flow,Run Middle) CreateEditorWithMiddleRun(DocumentContent source){var f=WpfRichAdapter.Create(source);var runs=((Paragraph)f.Blocks.OfType<Paragraph>().Single()).Inlines.OfType<Run>().ToArray();if(runs.Length!=3)throw new Exception("Segmentazione originale non riprodotta.");return(f,runs[1]);}
internal static DocumentContent ReadSegmentedEditor(FlowDocument flow,DocumentContent source)=>WpfRichAdapter.Read(flow,source,source.Title,source.Author);
/// <summary>
/// The bytes are copied first so the check can prove the preparation did not write into the
/// caller's array. Both counters must match exactly: for example, text=1 and font=0 demand one text
/// change and no formatting change. Replacing wanted's Metadata with the result's keeps metadata
/// out of the JSON comparison.
/// </summary>
internal static void AssertInlineFormattingCopy(byte[] bytes,DocumentContent wanted,int text,int font)
{var original=bytes.ToArray();var r=MainWindow.PrepareInlineFormattingEbiblosCopyForSmokeTest(bytes,wanted);if(r.ChangedFragments!=text||r.ChangedFormattingFragments!=font||!MainWindow.HasEbiblosCopyChanges(r)||!bytes.SequenceEqual(original)||SerializeInlineDocument(r.Recovery.Document)!=SerializeInlineDocument(wanted with{Metadata=r.Recovery.Document.Metadata}))throw new Exception("Modello, contatori o sorgente della copia non coerenti.");}
/// <summary>
/// Because the parameter is typed object, JsonSerializer serializes the runtime type, so every
/// public property of the document takes part in the comparison.
/// </summary>
internal static string SerializeNoteDocument(object value)=>System.Text.Json.JsonSerializer.Serialize(value);
/// <summary>
/// Yields runs depth-first in document order, recursing into any Span, including Hyperlink. Other
/// inline kinds, such as line breaks, are skipped.
/// </summary>
internal static IEnumerable<Run> EnumerateRuns(InlineCollection inlines)
{
foreach(Inline inline in inlines)
{
if(inline is Run run){yield return run;continue;}
if(inline is Span span)foreach(Run child in EnumerateRuns(span.Inlines))yield return child;
}
}
/// <summary>
/// Keeps only the Document from the recovery result and discards the rest.
/// </summary>
internal static DocumentContent RecoverDocument(byte[] bytes)=>EbiblosTextRecovery.FromBytes(bytes,true).Document;
/// <summary>
/// Edits the first note in a temporary FlowDocument built from that note's paragraphs with an empty
/// title and author. The note is then written back through DocumentNoteEditing, which returns a new
/// document. Throws if there are no notes or no runs.
/// </summary>
internal static DocumentContent EditFirstNote(DocumentContent document,string value,bool changeFont=false)
{
var note=document.Notes[0];var flow=WpfRichAdapter.Create(new DocumentContent("","",note.Paragraphs));
// Snapshots must be taken before any edit so that ReadNoteParagraphs has the unedited state to
// read against.
var snapshots=WpfRichAdapter.CaptureNoteParagraphs(flow);
var run=flow.Blocks.OfType<Paragraph>().SelectMany(p=>EnumerateRuns(p.Inlines)).First();
run.Text=value;
// This toggle always changes the weight: Bold becomes Normal, and any other weight becomes Bold.
if(changeFont)run.FontWeight=run.FontWeight==FontWeights.Bold?FontWeights.Normal:FontWeights.Bold;
return DocumentNoteEditing.Replace(document,DocumentNoteEditing.Select(document,note.Id),WpfRichAdapter.ReadNoteParagraphs(flow,snapshots),note.Endnote);
}
/// <summary>
/// Checks only model equality and that the source is unchanged; unlike the other copy assertions,
/// no change counters are compared.
/// </summary>
internal static void AssertNestedCopy(byte[] source,DocumentContent expected)
{
byte[] before=source.ToArray();var result=MainWindow.PrepareNestedEbiblosCopyForSmokeTest(source,expected);
if(SerializeNoteDocument(result.Recovery.Document)!=SerializeNoteDocument(expected with{Metadata=result.Recovery.Document.Metadata})||!source.SequenceEqual(before))
throw new Exception("Editor e copia nativa divergono o la sorgente è cambiata.");
}
/// <summary>
/// Builds three paragraphs that share one ParagraphFormatting, so an edit to one of them is
/// isolated. With tabs set, one stop at 36 is added to both the simple and the detailed tab-stop
/// lists.
/// </summary>
internal static (byte[] Bytes, DocumentContent Document) CreateParagraphFormattingFixture(
bool tabs=false)
{
var format=new ParagraphFormatting(ParagraphAlignment.Center,18,9,-3,6,12,1);
if(tabs)format=format with{TabStops=new[]{36.0},DetailedTabStops=new[]{
new ParagraphTabStop(36,TabStopAlignment.Center,TabStopLeader.Dots)}};
// i runs from 0 to 2, giving texts such as "Paragrafo 1 continuazione", each split into two spans.
var paragraphs=Enumerable.Range(0,3).Select(i=>
{
var runs=new[]{new InlineSpan("Paragrafo "+i+" ",new InlineFormatting(false,false,false,null,10,null,null)),new InlineSpan("continuazione",new InlineFormatting(false,false,false,null,10,null,null))};
return new CoreParagraph(string.Concat(runs.Select(r=>r.Text)),ParagraphStyle.Body)
{Formatting=format,Runs=runs};
}).ToArray();
var document=new DocumentContent("Paragrafi","Autrice",paragraphs);var result=MainWindow
.PrepareLinkedEbiblosForSmokeTest(document);
return(result.Bytes,result.Recovery.Document);
}
internal static string SerializeParagraphDocument(object value)=>
System.Text.Json.JsonSerializer.Serialize(value);
internal static DocumentContent ReadParagraphEditor(FlowDocument flow,DocumentContent d)=>
WpfRichAdapter.Read(flow,d,d.Title,d.Author);
/// <summary>
/// Exactly one paragraph must be reported as changed. The default zeros describe a pure
/// paragraph-format edit with no text or font fragment changes.
/// </summary>
internal static void AssertParagraphFormattingCopy(byte[] bytes,DocumentContent wanted,
int texts=0,int fonts=0)
{
var original=bytes.ToArray();var residual=MainWindow
.PrepareParagraphFormattingEbiblosCopyForSmokeTest(bytes,wanted);
if(residual.ChangedParagraphs!=1||residual.ChangedFragments!=texts
||residual.ChangedFormattingFragments!=fonts
||!MainWindow.HasEbiblosCopyChanges(residual)
||SerializeParagraphDocument(residual.Recovery.Document)!=SerializeParagraphDocument(wanted with
{Metadata=residual.Recovery.Document.Metadata})
||!bytes.SequenceEqual(original))
throw new Exception("Modello o contatori della formattazione paragrafo incoerenti.");
}
/// <summary>
/// One span holds "prima parola dopo". When linked is set, the span also carries a percent-encoded
/// URL, so the editor shows it inside a Hyperlink.
/// </summary>
internal static (byte[] Bytes, DocumentContent Document) CreateRangeFixture(
bool linked=false)
{
var style=new InlineFormatting(false,false,false,"Arial",10,null,"it-IT");
var result=MainWindow.PrepareLinkedEbiblosForSmokeTest(
new DocumentContent("Intervalli","Autrice",new[]{new CoreParagraph(
"prima parola dopo",ParagraphStyle.Body)
{Runs=new[]{new InlineSpan("prima parola dopo",style,null,
null,linked?"https://example.org/a%2Fb?x=1&y=2":null)}}}));
return(result.Bytes,result.Recovery.Document);
}
internal static Paragraph SingleParagraph(FlowDocument flow)=>
flow.Blocks.OfType<Paragraph>().Single();
/// <summary>
/// Takes the paragraph's first direct Run, or the first Run inside its single Hyperlink if there is
/// no direct Run. This matches both shapes of the range fixture.
/// </summary>
internal static void BoldMiddleWord(Paragraph p)
{
var run=p.Inlines.OfType<Run>().FirstOrDefault()??((Hyperlink)p.Inlines
.OfType<Hyperlink>().Single()).Inlines.OfType<Run>().First();
// Offsets 6 to 12 cover "parola" in "prima parola dopo": "prima " is 6 characters and "parola"
// adds 6 more. Applying a property to a part of a Run can split it into several elements.
var start=run.ContentStart.GetPositionAtOffset(6,LogicalDirection.Forward)!;
var end=run.ContentStart.GetPositionAtOffset(12,LogicalDirection.Forward)!;
new TextRange(start,end).ApplyPropertyValue(
TextElement.FontWeightProperty,FontWeights.Bold);
}
internal static DocumentContent ReadRangeEditor(FlowDocument f,DocumentContent d)=>
WpfRichAdapter.Read(f,d,d.Title,d.Author);
/// <summary>
/// Passes only when InvalidDataException is thrown. Any other exception propagates, and a normal
/// return is turned into a failure.
/// </summary>
internal static void ExpectInvalidPreparation(Action action)
{
try{action();}catch(InvalidDataException){return;}
throw new Exception("Preparazione non valida accettata.");
}
/// <summary>
/// Each call decodes a new array from the embedded base64, so a test that changes its copy cannot
/// affect another test.
/// </summary>
internal static byte[] NestedNotesFixtureBytes() => Convert.FromBase64String("RUJJQkxPUzMNCocAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPk5vdGUgaW50ZXJ2YWxsaSBub3N0cmU8L3RpdGxlPjxjcmVhdG9yPkF1dHJpY2U8L2NyZWF0b3I+PGxhbmd1YWdlPml0LUlUPC9sYW5ndWFnZT48L0JpYmxpb2dyYXBoeT48L0JpYmxvcz4tOCAxIDMgMg0KLTkgMiAwIDAgMiAwIDENCkJvZHlTdHlsZQ0KsAAAAA4BCEZvbnROYW1lEg0AAABPAHcAbgBQAGEAcgBlAG4AdABGAG8AbgB0AARTaXplBAwAAAAITGFuZ3VhZ2UEEAQAAAVTdHlsZQsGZnNCb2xkAARKdW1wCAABCEZvbnROYW1lEg0AAABPAHcAbgBQAGEAcgBlAG4AdABGAG8AbgB0AARTaXplBAwAAAAITGFuZ3VhZ2UEEAQAAAVTdHlsZQsGZnNCb2xkAARKdW1wCQAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KOQAAAA4BCUFsaWdubWVudAcJcnZhQ2VudGVyCkxlZnRJbmRlbnQEYAAAAApTcGFjZUFmdGVyBBAAAAAAADEgMSAwIDggMCAiaHR0cHM6Ly9leGFtcGxlLm9yZy9DaXR0JUMzJUEwP3F1ZXJ5PSUyMCUyMiUyNSZ4PTEjdm9jZSINClAAcgBpAG0AYQAgACkgLTIwMyA4IC0xIDEgMiAwDQowDQowDQowDQpubyBwcm90ZWN0DQowDQoxDQpAZm9vdG5vdGVADQpTAgAALTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCqwAAAAOAQhGb250TmFtZRILAAAATwB3AG4ATgBvAHQAZQBGAG8AbgB0AARTaXplBAoAAAAITGFuZ3VhZ2UEEAQAAAVTdHlsZQsIZnNJdGFsaWMABEp1bXAIAAEIRm9udE5hbWUSCwAAAE8AdwBuAE4AbwB0AGUARgBvAG4AdAAEU2l6ZQQKAAAACExhbmd1YWdlBBAEAAAFU3R5bGULCGZzSXRhbGljAARKdW1wCQAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KNwAAAA4BCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50BCAAAAAKU3BhY2VBZnRlcgQIAAAAAAAtMiAxIDAgMCAwIDAgMCAwDQpOb3RhIDENCjEgMSAwIDggMCAiaHR0cHM6Ly9leGFtcGxlLm9yZy9DaXR0JUMzJUEwP3F1ZXJ5PSUyMCUyMiUyNSZ4PTEjdm9jZSINCk4AbwB0AGEAIABwAHIAaQBtAGEAIABwAGEAcgBvAGwAYQAgAGYAaQBuAGEAbABlACAAqQMgAD3YAN4pIDAgMSAtMSA5IDMgMA0KMjAwMDYxMDA2RTAwNjMwMDZGMDA3MjAwNjEwMDI5MjANCjEgMSAwIDggMCAibWFpbHRvOm5vbWVAZXhhbXBsZS5vcmc/c3ViamVjdD1DaXR0JUMzJUEwJTIwJTI2JTIwbWFyZSINCkYAaQBuAGUAIABuAG8AdABhACAAMQApIDAgMSAtMSA5IDAgMA0KIABkAG8AcABvACkgLTMgNiAtMSAxIDIgMCAwDQoNClRQbmdJbWFnZQ0Kd2lkdGg9NzINCmhlaWdodD0zNg0KYWx0PVB1bnRvIG5vc3Rybw0KRAAAAIlQTkcNChoKAAAADUlIRFIAAAABAAAAAQgEAAAAtRwMAgAAAAtJREFUeNpj/P8fAAMDAgDvo1dXAAAAAElFTkSuQmCCMCAxIDAgOCAwIDANClMAZQBjAG8AbgBkAG8AIAApIC0yMDQgOCAtMSAxIDIgMA0KMA0KMA0KMA0Kbm8gcHJvdGVjdA0KMA0KMQ0KQGVuZG5vdGVADQpRAgAALTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCqwAAAAOAQhGb250TmFtZRILAAAATwB3AG4ATgBvAHQAZQBGAG8AbgB0AARTaXplBAoAAAAITGFuZ3VhZ2UEEAQAAAVTdHlsZQsIZnNJdGFsaWMABEp1bXAIAAEIRm9udE5hbWUSCwAAAE8AdwBuAE4AbwB0AGUARgBvAG4AdAAEU2l6ZQQKAAAACExhbmd1YWdlBBAEAAAFU3R5bGULCGZzSXRhbGljAARKdW1wCQAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KNwAAAA4BCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50BCAAAAAKU3BhY2VBZnRlcgQIAAAAAAAtMiAxIDAgMCAwIDAgMCAwDQpOb3RhIDINCjEgMSAwIDggMCAiaHR0cHM6Ly9leGFtcGxlLm9yZy9DaXR0JUMzJUEwP3F1ZXJ5PSUyMCUyMiUyNSZ4PTEjdm9jZSINCkYAaQBuAGEAbABlACAAcAByAGkAbQBhACAAcABhAHIAbwBsAGEAIAB1AGwAdABpAG0AYQAgAKkDKSAwIDEgLTEgOSAzIDANCjIwMDA2MTAwNkUwMDYzMDA2RjAwNzIwMDYxMDAyOTIwDQoxIDEgMCA4IDAgIm1haWx0bzpub21lQGV4YW1wbGUub3JnP3N1YmplY3Q9Q2l0dCVDMyVBMCUyMCUyNiUyMG1hcmUiDQpGAGkAbgBlACAAbgBvAHQAYQAgADIAKSAxIDEgLTEgOSAwICJtYWlsdG86bm9tZUBleGFtcGxlLm9yZz9zdWJqZWN0PUNpdHQlQzMlQTAlMjAlMjYlMjBtYXJlIg0KIABmAGkAbgBlACkg");

        /// <summary>
        /// Decoded into a new array on every call, the same way as the notes fixture.
        /// </summary>
        internal static byte[] NestedTableFixtureBytes() => Convert.FromBase64String("RUJJQkxPUzMNCogAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPkZvcm1hdGkgYW5uaWRhdGkgbm9zdHJpPC90aXRsZT48Y3JlYXRvcj5BdXRyaWNlPC9jcmVhdG9yPjxsYW5ndWFnZT5pdC1JVDwvbGFuZ3VhZ2U+PC9CaWJsaW9ncmFwaHk+PC9CaWJsb3M+LTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCoYAAAAOAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAgAAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAkAAC05IDIgMCAwIDIgMCAyDQpCb2R5U3R5bGUNCiYAAAAOAQlBbGlnbm1lbnQHCXJ2YUNlbnRlcgpMZWZ0SW5kZW50AmAAADAgMSAwIDggMCAwDQpDAG8AcgBwAG8AIABwAHIAaQBtAGEAKSAtNjAgMyAwIDAgMiAwDQoNCjENCp4DAABUUEYwClRSVlRhYmxlU1cAAUMCAwIDAQICAgICVEQABmMuRGF0YQpxAQAAbQEAAC04IDEgMyAyDQotOSAyIDAgMCAyIDAgMQ0KQm9keVN0eWxlDQqIAAAADgEIRm9udE5hbWUHDE93bkxvY2FsRm9udARTaXplAgsITGFuZ3VhZ2UDCQQFU3R5bGULCGZzSXRhbGljAARKdW1wCAABCEZvbnROYW1lBwxPd25Mb2NhbEZvbnQEU2l6ZQILCExhbmd1YWdlAwkEBVN0eWxlCwhmc0l0YWxpYwAESnVtcAkAAC05IDIgMCAwIDIgMCAyDQpCb2R5U3R5bGUNCiQAAAAOAQlBbGlnbm1lbnQHB3J2YUxlZnQKTGVmdEluZGVudAIgAAAwIDEgMCA4IDAgMA0KcAByAGkAbQBhACAAcABhAHIAbwBsAGEAIABkAG8AcABvACkgMSAxIC0xIDkgMCAiaHR0cHM6Ly9leGFtcGxlLm9yZy9DaXR0JUMzJUEwP3g9JTIwJTIyI2NlbGxhIg0KIABsAGkAbgBrACkgAAACAQIBAlREAAZjLkRhdGEKJQEAACEBAAAtOCAxIDMgMg0KLTkgMiAwIDAgMiAwIDENCkJvZHlTdHlsZQ0KiAAAAA4BCEZvbnROYW1lBwxPd25Mb2NhbEZvbnQEU2l6ZQILCExhbmd1YWdlAwkEBVN0eWxlCwhmc0l0YWxpYwAESnVtcAgAAQhGb250TmFtZQcMT3duTG9jYWxGb250BFNpemUCCwhMYW5ndWFnZQMJBAVTdHlsZQsIZnNJdGFsaWMABEp1bXAJAAAtOSAyIDAgMCAyIDAgMg0KQm9keVN0eWxlDQokAAAADgEJQWxpZ25tZW50BwdydmFMZWZ0CkxlZnRJbmRlbnQCIAAAMCAxIDAgOCAwIDANCkMAZQBsAGwAYQAgAHMAbwByAGUAbABsAGEAIACpAykgAAACAQICAlREAAZjLkRhdGEKTQAAAEkAAAAtOCAxIDMgMg0KMCAxIDAgOCAzIDANCjU2MDA2NTAwNzIwMDc0MDA2OTAwNjMwMDYxMDA2QzAwNjUwMDIwMDBBOTAzMjkyMA0KAAACAgIBAlREAAZjLkRhdGEKNQAAADEAAAAtOCAxIDMgMg0KMCAxIDAgOCAwIDANClUAbAB0AGkAbQBhACAAYwBlAGwAbABhACkgAAAAEVQuSGVhZGluZ1Jvd0NvdW50AgEAADAgMSAwIDggMCAwDQpDAG8AcgBwAG8AIABkAG8AcABvACkg");

/// <summary>
/// Single throws if the dialog's descendants contain no RichTextBox or more than one.
/// </summary>
internal static RichTextBox FindRichTextBox(DependencyObject dialog)=>
Descendants(dialog).OfType<RichTextBox>().Single();

/// <summary>
/// The cast throws if the first block is not a Paragraph. The run is found by descending through
/// spans, and the bounds check keeps the six characters inside it. For example, offset 6 on "prima
/// parola dopo" bolds "parola".
/// </summary>
internal static void BoldSixCharacters(RichTextBox editor,int offset)
{
var run=((Paragraph)editor.Document.Blocks.FirstBlock).Inlines.SelectMany(RunsOf).First();
if(offset < 0||offset+6>run.Text.Length)throw new Exception("Intervallo fixture fuori dal Run previsto.");
var start=run.ContentStart.GetPositionAtOffset(offset,LogicalDirection.Forward)!;
var end=run.ContentStart.GetPositionAtOffset(offset+6,LogicalDirection.Forward)!;
new TextRange(start,end).ApplyPropertyValue(TextElement.FontWeightProperty,FontWeights.Bold);
}

/// <summary>
/// Per-inline recursive form of EnumerateRuns. Results are produced lazily through SelectMany, and
/// non-Run, non-Span inlines yield nothing.
/// </summary>
internal static IEnumerable<Run> RunsOf(Inline inline)
{
if(inline is Run run)return new[]{run};
return inline is Span span?span.Inlines.SelectMany(RunsOf):Enumerable.Empty<Run>();
}

/// <summary>
/// Same contract as ExpectInvalidPreparation, with its own failure message for nested preparations
/// that should have been rejected as inconsistent.
/// </summary>
internal static void ExpectInconsistentNestedPreparation(Action action)
{
try{action();}catch(InvalidDataException){return;}
throw new Exception("Preparazione annidata incoerente accettata.");
}
    }
}
