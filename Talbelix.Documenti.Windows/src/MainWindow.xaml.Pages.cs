/*
 * Builds the WPF paginator used for printing a DocumentContent. An unsectioned document gets a
 * single PageDecorator. A sectioned one gets a decorator per section;
 * DocumentSectionPagination.Capture then sets each section's starting page from the per-section
 * page counts, and CompositePagePaginator joins them. Notes and formulas are rejected before any
 * page is laid out. RenderContexts presents either shape as a list of contexts, and the other
 * helpers use it to resolve printed page text, test whether every section shares paper size and
 * orientation, and map each source paragraph to its printed block.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow
{
    private static PageDecorator BuildPageDecorator(DocumentContent content)
    {
        // Without a layout, the default is 210×297 mm portrait with 20 mm margins.
        var layout = content.PageLayout ?? new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10, false, false, null, null, null, null, null, null);
        DocumentPages.Validate(layout);
        // The JSON round-trip gives the decorator its own layout instance, separate from the one
        // held by the content.
        var run = JsonSerializer.Deserialize<DocumentPageLayout>(JsonSerializer.Serialize(layout));
        var document = WpfRichAdapter.Create(content);
        document.PageWidth = Dip(run!.PhysicalWidth);
        document.PageHeight = Dip(run.PhysicalHeight);
        document.PagePadding = new Thickness(Dip(run.MarginLeft), Dip(run.MarginTop), Dip(run.MarginRight), Dip(run.MarginBottom));
        // Forces a single fixed column as wide as the text area: 210 − 20 − 20 = 170 mm, about
        // 642.5 DIP.
        document.ColumnWidth = Dip(run.PhysicalWidth - run.MarginLeft - run.MarginRight);
        document.ColumnGap = 0;
        document.IsColumnWidthFlexible = false;
        var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
        paginator.PageSize = new Size(Dip(run.PhysicalWidth), Dip(run.PhysicalHeight));
        var decorator = new PageDecorator(paginator, run, content);
        // The page count is computed once here. ComposePages reads PageCount afterwards to
        // configure numbering and the section plan.
        decorator.ComputePageCount();
        return decorator;
    }

    private static DocumentPaginator ComposePages(DocumentContent content)
    {
        DocumentModel.Validate(content);
        if ((content.Notes?.Count ?? 0) > 0)
        {
            throw new InvalidDataException("La composizione delle note sulla pagina di stampa non è ancora disponibile. Esportare DOCX per conservarle; nessuna nota viene omessa silenziosamente dalla stampa.");
        }
        if (DocumentMath.HasFormulas(content))
        {
            throw new InvalidDataException("La stampa inchiostro degli oggetti formula originali non è ancora disponibile. Esportare DOCX per mantenerne la struttura matematica.");
        }
        if (!DocumentSections.HasSections(content))
        {
            var single = BuildPageDecorator(content);
            // A single decorator starts at page 0, and its own count is the document total.
            single.ConfigureDocument(0, single.PageCount);
            single.Preflight();
            return single;
        }

        var ranges = DocumentSections.Ranges(content);
        var contexts = new PageRenderContext[ranges.Count];
        for (int si = 0; si < ranges.Count; si++)
        {
            var range = ranges[si];
            bool last = si == ranges.Count - 1;
            // The section covers paragraphs from StartParagraphIndex up to, but not including,
            // EndParagraphIndex. Paragraph-level section layouts are cleared, so the slice is laid
            // out only with range.Layout.
            var paragraphs = content.Paragraphs.Skip(range.StartParagraphIndex).Take(range.EndParagraphIndex - range.StartParagraphIndex)
                .Select(p => p.SectionPageLayout is null ? p : p with { SectionPageLayout = null }).ToArray();
            // Only tables anchored inside the range are kept, with anchors rebased: a range
            // starting at 12 turns anchor 15 into 3.
            var tables = content.Tables?.Where(t => t.AnchorParagraphIndex >= range.StartParagraphIndex && t.AnchorParagraphIndex < range.EndParagraphIndex).Select(t => t with { AnchorParagraphIndex = t.AnchorParagraphIndex - range.StartParagraphIndex }).ToArray();
            var images = content.Images?.Select(i => i).ToArray();
            var sectionContent = content with { Paragraphs = paragraphs, PageLayout = range.Layout, Tables = tables, Images = images };
            var decorator = BuildPageDecorator(sectionContent);
            // Page offset 0 is provisional; the loop below replaces it once the plan is known.
            contexts[si] = new PageRenderContext(sectionContent, range.StartParagraphIndex, 0, decorator);
        }
        var plan = DocumentSectionPagination.Capture(content, contexts.Select(c => c.Paginator.PageCount).ToArray());
        for (int i = 0; i < contexts.Length; i++)
        {
            // Each section's real first page comes from the plan and is stored in the context and
            // passed to its decorator, together with the plan's total page count.
            var offset = plan.Sections[i].StartPageIndex;
            contexts[i] = contexts[i] with { PageOffset = offset };
            var section = contexts[i].Paginator;
            section.ConfigureDocument(offset, plan.PageCount);
            section.Preflight();
        }
        return new CompositePagePaginator(contexts, plan);
    }

    private static IReadOnlyList<PageRenderContext> RenderContexts(DocumentPaginator paginator)
        => paginator switch
        {
            CompositePagePaginator composite => composite.Contexts,
            PageDecorator single => [new PageRenderContext(single.Model, 0, 0, single)],
            _ => throw new InvalidDataException("Paginatore non rappresentato dal documento."),
        };

    internal static ResolvedPageText ResolvePrintedPageText(DocumentPaginator paginator, int pageIndex) => paginator switch
    {
        CompositePagePaginator composite => composite.Resolve(pageIndex),
        PageDecorator single => single.ResolvePageText(pageIndex),
        _ => throw new InvalidDataException("Testate della pagina non disponibili."),
    };

    internal static bool HasUniformPrintMedia(DocumentPaginator paginator)
    {
        var contexts = RenderContexts(paginator);
        // Assumes at least one context. Sizes are compared with a 0.01 mm tolerance.
        var first = contexts[0].Paginator.LayoutSnapshot;
        return contexts.All(c => c.Paginator.LayoutSnapshot.Landscape == first.Landscape
            && Math.Abs(c.Paginator.LayoutSnapshot.WidthMillimeters - first.WidthMillimeters) < 0.01
            && Math.Abs(c.Paginator.LayoutSnapshot.HeightMillimeters - first.HeightMillimeters) < 0.01);
    }

    private static PrintParagraphLocation[] PrintBodyLocations(DocumentContent source, DocumentPaginator pages)
    {
        // For composite pages, the plan is first checked against the source being mapped.
        if (pages is CompositePagePaginator composite) composite.Plan.VerifySource(source);
        var locations = new PrintParagraphLocation[source.Paragraphs.Count];
        foreach (var context in RenderContexts(pages))
        {
            if (context.Paginator.Source is not FlowDocument flow || ((IDocumentPaginatorSource)flow).DocumentPaginator is not DynamicDocumentPaginator mapper)
                throw new InvalidDataException("Mappa delle pagine della sezione non disponibile.");
            var blocks = flow.Blocks.OfType<System.Windows.Documents.Paragraph>().ToArray();
            // The flow document must contain exactly one WPF paragraph block per model paragraph
            // for index i to be matched.
            if (blocks.Length != context.Model.Paragraphs.Count) throw new InvalidDataException("Paragrafi della sezione non corrispondenti al modello di stampa.");
            for (int i = 0; i < blocks.Length; i++)
            {
                int absolute = context.StartParagraphIndex + i;
                // Fails on an index past the source, on a paragraph mapped twice, on a block not
                // tagged with its own model paragraph, or on text that differs from the source.
                if (absolute >= locations.Length || locations[absolute] is not null
                    || !ReferenceEquals(blocks[i].Tag, context.Model.Paragraphs[i]) || context.Model.Paragraphs[i].Text != source.Paragraphs[absolute].Text)
                {
                    throw new InvalidDataException("Identità o ordine dei paragrafi non verificabile nella mappa delle sezioni.");
                }
                locations[absolute] = new(blocks[i], mapper, context.PageOffset);
            }
        }
        // Every source paragraph must be mapped by some section; any gap fails the whole map.
        if (locations.Any(p => p is null)) throw new InvalidDataException("Mappa incompleta dei paragrafi nelle sezioni.");
        return locations;
    }

    /// <summary>
    /// Converts millimetres to WPF units at 96 per inch: 25.4 mm gives exactly 96.
    /// </summary>
    private static double Dip(double mm) => mm * 96.0 / 25.4;
}
