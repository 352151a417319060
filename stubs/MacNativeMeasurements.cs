// STAND-IN, not the product's code: the Mac engine measures pages with the Mac's own text layout
// (AppKit), a host that does not run here. This plainest stand-in lets the engine's index and
// field code run on the library's own pagination (DocumentContents.CapturePagination,
// DocumentAnalyticalIndex.CapturePagination, DocumentTextFields.CapturePageFields): a page
// starts at the first paragraph and at each paragraph with PageBreakBefore; nothing is measured.
using Talbelix.Documenti.Core;

internal sealed class MacNativeMeasurements : IDisposable
{
    public CancellationToken Token => CancellationToken.None;

    private static int[] Pages(DocumentContent d)
    {
        var pages = new int[d.Paragraphs.Count]; var page = 1;
        for (var i = 0; i < pages.Length; i++) { if (i > 0 && d.Paragraphs[i].PageBreakBefore) page++; pages[i] = page; }
        return pages;
    }

    private static DocumentPaginationSnapshot Snapshot(DocumentContent d, int[] pages) =>
        DocumentContents.CapturePagination(d, Math.Max(1, pages.LastOrDefault()), pages.Select((p, i) => new DocumentParagraphPage(i, p)).ToArray());

    public Task<DocumentPaginationSnapshot> Contents(DocumentContent d) => Task.FromResult(Snapshot(d, Pages(d)));

    public Task<DocumentAnalyticalPagination> Analytical(DocumentContent d, DocumentAnalyticalIndexPlan plan)
    {
        var pages = Pages(d);
        return Task.FromResult(DocumentAnalyticalIndex.CapturePagination(d, plan, Math.Max(1, pages.LastOrDefault()), plan.Occurrences.Select((o, i) => new DocumentIndexOccurrencePage(i, pages[o.ParagraphIndex])).ToArray()));
    }

    public Task<DocumentTextFieldPagination> Fields(DocumentContent d)
    {
        var pages = Pages(d);
        var fields = DocumentTextFields.Enumerate(d).Where(f => f.Field == DocumentTextField.PageNumber).Select(f => new DocumentTextFieldPage(f.Address.ParagraphIndex, f.RunIndex, pages[f.Address.ParagraphIndex])).ToArray();
        return Task.FromResult(DocumentTextFields.CapturePageFields(d, Math.Max(1, pages.LastOrDefault()), pages.Select((p, i) => new DocumentParagraphPage(i, p)).ToArray(), fields));
    }

    public void Dispose() { }
}
