/*
 * Registers smoke tests that build documents with page layouts and headers, run them through the
 * WPF paginator and the rich-text editor adapter, and check the result. Each test passes its name
 * and body to the supplied `test` callback and signals failure by throwing. Most tests snapshot
 * the model as JSON before the WPF code runs and compare it afterwards, so any mutation of the
 * source document fails the check. Editor round trips go through `WpfRichAdapter.Create` then
 * `Read`, and pass only if the page layout serializes identically. The negative tests pass only
 * when `CreatePagePaginator` throws `InvalidDataException`.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    private static void RunDocumentPagesChecks(Action<string, Action> test)
    {
        test("Testate ricche WPF: collegamenti, campi e corpo conservati nel paginatore e nell'editor", () =>
        {
            // The field references point at paragraph 0, run 1, which is the italic run holding
            // the `{pagina}` placeholder. The bold first run carries the hyperlink that must
            // survive the round trip.
            var header = DocumentPages.FromRichParagraphs([new Paragraph("Sito {pagina}", ParagraphStyle.Normal) { Runs = [new InlineSpan("Sito ", new InlineFormatting(Bold: true), Link: "https://example.invalid/testata"), new InlineSpan("{pagina}", new InlineFormatting(Italic: true))] }], [new DocumentPageFieldReference(0, 1, DocumentPageField.PageNumber)]);
            // `PageBreakBefore` on the second paragraph forces exactly two pages, so the paginator
            // is expected to report a count of 2.
            var content = new DocumentContent("Link testate", "", [new Paragraph("Uno", ParagraphStyle.Normal), new Paragraph("Due", ParagraphStyle.Normal) { PageBreakBefore = true }]) { PageLayout = new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10, false, false, header) };
            // Serializing the whole model gives a value snapshot, so a change made by the
            // paginator or the adapter shows up as a different string.
            var before = JsonSerializer.Serialize(content);
            var paginator = MainWindow.CreatePagePaginator(content); var opened = WpfRichAdapter.Read(WpfRichAdapter.Create(content), content, content.Title, content.Author, null);
            // Resolving page index 1 of 2 must turn "Sito {pagina}" into "Sito 2". The check goes
            // through the model alone, because the rendered WPF page is only checked for
            // existence.
            if (paginator.PageCount != 2 || paginator.GetPage(1) == System.Windows.Documents.DocumentPage.Missing || DocumentPages.Resolve(content.PageLayout, 1, 2).HeaderText != "Sito 2" || JsonSerializer.Serialize(opened.PageLayout) != JsonSerializer.Serialize(content.PageLayout) || JsonSerializer.Serialize(content) != before) throw new Exception("Collegamento della testata o campi persi nel paginatore o nell'editor.");
        });
        test("Testate ricche WPF: campi dinamici conservati e risolti sulle pagine fisiche", () =>
        {
            // The two references point at runs 1 and 3, the runs holding `{pagina}` and
            // `{pagine}`.
            var header = DocumentPages.FromRichParagraphs([new Paragraph("Pagina {pagina} di {pagine}", ParagraphStyle.Normal) { Runs = [new InlineSpan("Pagina "), new InlineSpan("{pagina}", new InlineFormatting(Bold: true)), new InlineSpan(" di "), new InlineSpan("{pagine}", new InlineFormatting(Italic: true))] }], [new DocumentPageFieldReference(0, 1, DocumentPageField.PageNumber), new DocumentPageFieldReference(0, 3, DocumentPageField.PageCount)]);
            var content = new DocumentContent("Campi", "", [new Paragraph("Uno", ParagraphStyle.Normal), new Paragraph("Due", ParagraphStyle.Normal) { PageBreakBefore = true }]) { PageLayout = new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10, false, false, header) };
            var before = JsonSerializer.Serialize(content);
            var paginator = MainWindow.CreatePagePaginator(content);
            // With index 1 and a count of 2, "Pagina {pagina} di {pagine}" is expected to read
            // "Pagina 2 di 2".
            if (paginator.PageCount != 2 || paginator.GetPage(1) == System.Windows.Documents.DocumentPage.Missing || DocumentPages.Resolve(content.PageLayout, 1, 2).HeaderText != "Pagina 2 di 2" || JsonSerializer.Serialize(content) != before) throw new Exception("Campi ricchi, pagine o immutabilità non rispettati.");
        });
        test("Testate ricche WPF: paragrafi e segmenti diversi conservati senza cambiare il corpo", () =>
        {
            // The header mixes two runs with different sizes and styles with a second, centred
            // paragraph. This checks that more than one paragraph and varied run formatting
            // survive unchanged.
            var header = DocumentPages.FromRichParagraphs([new Paragraph("Prima seconda", ParagraphStyle.Normal) { Runs = [new InlineSpan("Prima ", new InlineFormatting(Bold: true, FontSize: 12)), new InlineSpan("seconda", new InlineFormatting(Italic: true, FontSize: 14))] }, new Paragraph("Altro paragrafo", ParagraphStyle.Normal) { Formatting = new ParagraphFormatting(ParagraphAlignment.Center) }]);
            // `with` builds a new record, so the text-only content keeps its body while taking the
            // custom layout.
            var content = DocumentContent.FromText("Corpo", "", "") with { PageLayout = new DocumentPageLayout(210, 297, false, 20, 40, 20, 20, 10, 10, false, false, header) };
            var before = JsonSerializer.Serialize(content);
            var paginator = MainWindow.CreatePagePaginator(content);
            var opened = WpfRichAdapter.Read(WpfRichAdapter.Create(content), content, content.Title, content.Author, null);
            // The body is a single short text, so exactly one page is expected.
            if (paginator.PageCount != 1 || paginator.GetPage(0) == System.Windows.Documents.DocumentPage.Missing || JsonSerializer.Serialize(opened.PageLayout) != JsonSerializer.Serialize(content.PageLayout) || JsonSerializer.Serialize(content) != before) throw new Exception("Testata ricca o sorgente alterata.");
        });
        test("Testate ricche WPF: anche i paragrafi vuoti riservano l'altezza del carattere", () =>
        {
            // Ten empty paragraphs whose only run is 48 points must still count as ten 48-point
            // lines. If empty paragraphs were treated as zero height, the header would fit and the
            // test would fail.
            var header = DocumentPages.FromRichParagraphs(Enumerable.Range(0, 10).Select(_ => new Paragraph("", ParagraphStyle.Normal) { Runs = [new InlineSpan("", new InlineFormatting(FontSize: 48))] }).ToArray());
            var content = DocumentContent.FromText("Corpo", "", "") with { PageLayout = new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10, false, false, header) };
            // Returning from the catch is the pass path. Any other exception type escapes and
            // fails the test.
            try { MainWindow.CreatePagePaginator(content); } catch (InvalidDataException) { return; }
            throw new Exception("Altezza dei paragrafi vuoti ignorata.");
        });
        test("Testate ricche WPF: altezza totale dei paragrafi verificata prima della stampa", () =>
        {
            // These are the same ten 48-point lines but with visible text, so the summed height of
            // the header paragraphs must be rejected before printing.
            var header = DocumentPages.FromRichParagraphs(Enumerable.Range(0, 10).Select(i => new Paragraph($"Riga {i}", ParagraphStyle.Normal) { Runs = [new InlineSpan($"Riga {i}", new InlineFormatting(FontSize: 48))] }).ToArray());
            var content = DocumentContent.FromText("Corpo", "", "") with { PageLayout = new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10, false, false, header) };
            try { MainWindow.CreatePagePaginator(content); } catch (InvalidDataException) { return; }
            throw new Exception("Testata ricca troppo alta accettata.");
        });
        test("Pagina WPF: margini speculari spostano il corpo senza cambiare numero o dimensioni delle pagine", () =>
        {
            // `MirrorMargins` is set on a layout whose horizontal margins differ, 20 mm against 35
            // mm, so facing pages must place the body differently.
            var content = new DocumentContent("Speculare", "", [new Paragraph("Prima", ParagraphStyle.Normal), new Paragraph("Seconda", ParagraphStyle.Normal) { PageBreakBefore = true }]) { PageLayout = new DocumentPageLayout(210, 297, false, 20, 20, 35, 20, 10, 10, false, false, new DocumentPageText("Pagina {pagina}")) { MirrorMargins = true } };
            var before = JsonSerializer.Serialize(content); var paginator = MainWindow.CreatePagePaginator(content);
            // At 96 DIP per inch, 75.59 = 20 × 96 / 25.4 and 132.28 = 35 × 96 / 25.4. The first
            // page's body starts at 20 mm and the second at 35 mm, while both pages keep the same
            // size.
            if (paginator.PageCount != 2 || Math.Abs(paginator.GetPage(0).ContentBox.Left - 75.59055118110237) > .01 || Math.Abs(paginator.GetPage(1).ContentBox.Left - 132.28346456692915) > .01 || paginator.GetPage(0).Size != paginator.GetPage(1).Size || JsonSerializer.Serialize(content) != before) throw new Exception("Margini speculari o immutabilità non rispettati.");
        });
        test("Pagina eBiblos WPF: geometria recuperata e provenienza restano nell'editor", () =>
        {
            // The stream is built by hand as a signature line, a length-prefixed XML block, text
            // lines carrying page geometry keys, and a UTF-16 body ending in the U+2029 paragraph
            // separator. `BitConverter` writes the length in the machine's byte order.
            using var bytes = new MemoryStream(); bytes.Write("EBIBLOS3\r\n"u8); var xml = "<Biblos/>"u8.ToArray(); bytes.Write(BitConverter.GetBytes(xml.Length)); bytes.Write(xml); bytes.Write(Encoding.UTF8.GetBytes("-8 1 3 2\r\n-9 9 0 0 0 0 7\r\nUnits=1\r\nPageWidth=21\r\nPageHeight=29.7\r\nLeftMargin=2\r\nRightMargin=3\r\nTopMargin=2\r\nBottomMargin=2\r\nHeaderY=1\r\nFooterY=1\r\n0 1 0 8 0 0\r\n")); bytes.Write(Encoding.Unicode.GetBytes("Corpo proprio\u2029"));
            // The recovered document is turned into a geometry preview and then copied, so the
            // editor round trip works on that copy.
            var preview = Talbelix.Documenti.Core.Import.EbiblosPageGeometryRecovery.Preview(Talbelix.Documenti.Core.Import.EbiblosTextRecovery.FromBytes(bytes.ToArray(), true).Document).CreateCopy();
            var opened = WpfRichAdapter.Read(WpfRichAdapter.Create(preview), preview, preview.Title, preview.Author, null);
            // Both the recovered layout and the provenance value stored under the geometry
            // metadata key must come back from the editor unchanged.
            if (JsonSerializer.Serialize(opened.PageLayout) != JsonSerializer.Serialize(preview.PageLayout) || opened.Metadata.Custom["talbelix.reconstruction.ebiblos.page-geometry-v1"] != preview.Metadata.Custom["talbelix.reconstruction.ebiblos.page-geometry-v1"]) throw new Exception("L'editor altera geometria o provenienza della pagina recuperata.");
        });
        test("Pagina WPF: lettura dell'editor conserva geometria e testate del modello", () =>
        {
            var header = new DocumentPageText("Titolo {pagina}");
            // The third argument is `true` here, unlike the other tests, so a non-default flag
            // also has to survive the editor round trip.
            var content = DocumentContent.FromText("Corpo", "", "") with { PageLayout = new DocumentPageLayout(210, 297, true, 25, 20, 20, 20, 10, 10, false, false, header) };
            var opened = WpfRichAdapter.Read(WpfRichAdapter.Create(content), content, content.Title, content.Author, null);
            if (JsonSerializer.Serialize(opened.PageLayout) != JsonSerializer.Serialize(content.PageLayout)) throw new Exception("L'editor perde le impostazioni persistenti di pagina.");
        });
        test("Pagina WPF: tre pagine e varianti senza mutare l'originale", () =>
        {
            // The layout supplies further header texts beyond the main one. This test checks page
            // count, validity, page existence, width and immutability, but not which text appears
            // on which page.
            var header = new DocumentPageText("Dispari {pagina}"); var pages = new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10, true, true, header, null, new DocumentPageText("Prima {pagine}"), null, new DocumentPageText("Pari {pagina}"));
            var content = new DocumentContent("Pagina", "", [new Paragraph("Prima", ParagraphStyle.Normal), new Paragraph("Seconda", ParagraphStyle.Normal) { PageBreakBefore = true }, new Paragraph("Terza", ParagraphStyle.Normal) { PageBreakBefore = true }]) { PageLayout = pages };
            var before = JsonSerializer.Serialize(content); var paginator = MainWindow.CreatePagePaginator(content);
            // 793.70 DIP is 210 mm at 96 / 25.4 DIP per mm, so the page width must follow the
            // layout's width value.
            if (paginator.PageCount != 3 || !paginator.IsPageCountValid || paginator.GetPage(0) == System.Windows.Documents.DocumentPage.Missing || paginator.GetPage(2) == System.Windows.Documents.DocumentPage.Missing || Math.Abs(paginator.PageSize.Width - 793.7007874015749) > .1 || JsonSerializer.Serialize(content) != before) throw new Exception("Paginazione, dimensioni o immutabilità non rispettate.");
        });
        test("Pagina WPF: testata troppo alta fermata prima della stampa", () =>
        {
            // A single 72-point line is 25.4 mm tall, and the paginator is expected to refuse it
            // as too tall for the header space the layout leaves.
            var content = DocumentContent.FromText("Corpo", "", "") with { PageLayout = new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10, false, false, new DocumentPageText("Troppo alta", ParagraphAlignment.Left, new InlineFormatting(FontSize: 72))) };
            try { MainWindow.CreatePagePaginator(content); } catch (InvalidDataException) { return; }
            throw new Exception("Testata oltre il margine accettata.");
        });
    }
}
