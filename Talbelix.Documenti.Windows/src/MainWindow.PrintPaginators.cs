/*
 * Prepares documents for WPF printing by wrapping section paginators. CompositePagePaginator joins
 * the sections' paginators into one page sequence, in section order. It uses a section pagination
 * plan to turn a global page number into a section index and a local page. PageDecorator wraps one
 * section's paginator and redraws each page with its header and footer, shifting the body when
 * margins are mirrored. Each decorator needs ConfigureDocument with its global offset and the
 * document total, so that page fields count across the whole document. Preflight is meant to run
 * before printing and rejects headers or footers that overflow their margins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow : Window
{
    private sealed partial record PrintParagraphLocation(System.Windows.Documents.Paragraph Paragraph, DynamicDocumentPaginator Inner, int PageOffset);

    // Chains the printable pages of every document section, in order, into one paginator.
    private sealed class CompositePagePaginator : DocumentPaginator
    {
        /// <summary>
        /// Wraps this composite, so Source hands printing code the composite paginator rather than
        /// the source of one section.
        /// </summary>
        private readonly PagePaginatorSource _source;

        /// <summary>
        /// The contexts must be in section order and must match the plan. Array.AsReadOnly wraps
        /// the caller's array without copying it.
        /// </summary>
        internal CompositePagePaginator(PageRenderContext[] contexts, DocumentSectionPagination plan)
        {
            Contexts = Array.AsReadOnly(contexts);
            Plan = plan;
            _source = new PagePaginatorSource(this);
        }

        internal IReadOnlyList<PageRenderContext> Contexts { get; }
        internal DocumentSectionPagination Plan { get; }

        /// <summary>
        /// Valid only when every section has finished paginating and the section counts sum to the
        /// plan total. For example, sections of 3 and 4 pages with a plan of 7 are valid, but a
        /// plan of 8 is not.
        /// </summary>
        public override bool IsPageCountValid => Contexts.All(c => c.Paginator.IsPageCountValid) && Contexts.Sum(c => c.Paginator.PageCount) == Plan.PageCount;
        /// <summary>
        /// Taken from the plan, so a count is available before the sections are paginated.
        /// </summary>
        public override int PageCount => Plan.PageCount;
        public override Size PageSize
        {
            // Reports the first section's size, so at least one context is required. Sections of
            // other sizes still print at their own size through GetPage.
            get => Contexts[0].Paginator.PageSize;
            // Assigning the current size is a no-op, and any other size throws.
            set { if (value != PageSize) throw new InvalidOperationException("I formati delle pagine dipendono dalle sezioni del documento."); }
        }
        public override IDocumentPaginatorSource Source => _source;

        /// <summary>
        /// Forces every section to paginate, then throws if the result no longer matches the plan,
        /// which happens when the plan is stale.
        /// </summary>
        public override void ComputePageCount()
        {
            foreach (var context in Contexts) context.Paginator.ComputePageCount();
            if (!IsPageCountValid) throw new InvalidDataException("L'impaginazione delle sezioni è cambiata: rigenerare l'anteprima e gli indici.");
        }

        public override DocumentPage GetPage(int pageNumber)
        {
            // Out-of-range numbers return DocumentPage.Missing instead of throwing.
            if (pageNumber < 0 || pageNumber >= PageCount) return DocumentPage.Missing;
            // If the plan puts section 1 at start page 3, global page 5 becomes local page 2 of
            // that section.
            var range = Plan.SectionAtPage(pageNumber);
            return Contexts[range.SectionIndex].Paginator.GetPage(pageNumber - range.StartPageIndex);
        }

        /// <summary>
        /// Maps pages the same way as GetPage, but returns the section's resolved header and footer
        /// text instead of a page.
        /// </summary>
        internal ResolvedPageText Resolve(int pageNumber)
        {
            var range = Plan.SectionAtPage(pageNumber);
            return Contexts[range.SectionIndex].Paginator.ResolvePageText(pageNumber - range.StartPageIndex);
        }
    }

    /// <summary>
    /// A minimal source that only returns the paginator it was constructed with.
    /// </summary>
    private sealed class PagePaginatorSource(DocumentPaginator paginator) : IDocumentPaginatorSource
    {
        public DocumentPaginator DocumentPaginator => paginator;
    }

    /// <summary>
    /// Decorates one section. The inner paginator lays out the body, and this class adds the
    /// header, footer and mirrored-margin shift.
    /// </summary>
    private sealed class PageDecorator(DocumentPaginator inner, DocumentPageLayout layout, DocumentContent model) : DocumentPaginator
    {
        internal DocumentContent Model => model;
        internal DocumentPageLayout LayoutSnapshot => layout;
        /// <summary>
        /// _pageOffset is the global index of this section's first page. _globalPageCount stays 0
        /// until ConfigureDocument runs.
        /// </summary>
        private int _pageOffset, _globalPageCount;
        /// <summary>
        /// Falls back to this section's own count when unconfigured, so page fields then count only
        /// this section's pages.
        /// </summary>
        private int GlobalPageCount => _globalPageCount > 0 ? _globalPageCount : PageCount;

        internal void ConfigureDocument(int offset, int total)
        {
            // The section must fit inside the total. For example, with PageCount 4 and total 10,
            // offsets 0 to 6 pass and 7 throws.
            if (offset < 0 || total is < 1 or > DocumentPages.MaximumPageCount || PageCount < 1 || offset > total - PageCount)
                throw new InvalidDataException("Numero globale delle pagine non valido.");
            _pageOffset = offset;
            _globalPageCount = total;
        }

        internal ResolvedPageText ResolvePageText(int index)
        {
            // Passes the global page index and global total for the fields, plus the local index
            // within the section.
            return DocumentPages.ResolveForSection(layout, _pageOffset + index, GlobalPageCount, index);
        }

        public override bool IsPageCountValid => inner.IsPageCountValid;
        public override int PageCount => inner.PageCount;
        public override Size PageSize
        {
            get => inner.PageSize;
            set { if (value != PageSize) throw new InvalidOperationException("La dimensione del foglio dipende dal documento. Modificare le impostazioni di pagina."); }
        }
        public override IDocumentPaginatorSource Source => inner.Source;
        /// <summary>
        /// Delegates everything else to the inner paginator, so this decorator's page count is
        /// always the body's count.
        /// </summary>
        public override void ComputePageCount() => inner.ComputePageCount();

        private static FormattedText Text(DocumentPageText story, string value, double width)
        {
            // Missing formatting means regular, black, 10pt Segoe UI.
            var f = story.Formatting ?? new InlineFormatting(false, false, false, null, null, null, null);
            // Strips any leading '#' and adds exactly one, so "FF0000" and "#FF0000" parse the
            // same.
            Brush brush = f.Color is null ? Brushes.Black : (Brush)new BrushConverter().ConvertFromInvariantString("#" + f.Color.TrimStart('#'))!;
            // Point sizes become device-independent units by multiplying by 96/72, so 10pt gives
            // 13.33. MaxTextWidth makes long text wrap, and any alignment other than Center or
            // Right draws left-aligned.
            var text = new FormattedText(value, System.Globalization.CultureInfo.CurrentCulture,
                story.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                new Typeface(new FontFamily(f.FontName ?? "Segoe UI"), f.Italic ? FontStyles.Italic : FontStyles.Normal, f.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                (f.FontSize ?? 10) * 96 / 72, brush, 1) { MaxTextWidth = width, TextAlignment = story.Alignment switch { ParagraphAlignment.Center => TextAlignment.Center, ParagraphAlignment.Right => TextAlignment.Right, _ => TextAlignment.Left } };
            if (f.Underline) text.SetTextDecorations(TextDecorations.Underline);
            return text;
        }

        /// <summary>
        /// Builds one FormattedText per rich paragraph. Run styles are applied by character
        /// offsets, so p.Text must equal the run texts joined in order.
        /// </summary>
        private static IReadOnlyList<FormattedText> RichText(DocumentPageText story, double width) => story.RichParagraphs!.Select(p =>
        {
            var pf = p.Formatting ?? new ParagraphFormatting(ParagraphAlignment.Left, 0, 0, 0, 0, 0, 1, false, ListKind.None, 0, null);
            bool empty = p.Text.Length == 0;
            // An empty paragraph draws a non-breaking space in its first run's formatting, so it
            // still takes one line of height.
            var t = Text(new DocumentPageText("", pf.Alignment, empty ? p.EffectiveRuns.FirstOrDefault()?.Formatting : null, pf.RightToLeft), empty ? "\u00A0" : p.Text, width);
            int start = 0;
            foreach (var run in p.EffectiveRuns)
            {
                int length = run.Text.Length;
                if (length > 0)
                {
                    var f = run.Formatting ?? new InlineFormatting(false, false, false, null, null, null, null);
                    t.SetFontFamily(new FontFamily(f.FontName ?? "Segoe UI"), start, length);
                    t.SetFontSize((f.FontSize ?? 10) * 96 / 72, start, length);
                    t.SetFontWeight(f.Bold ? FontWeights.Bold : FontWeights.Normal, start, length);
                    t.SetFontStyle(f.Italic ? FontStyles.Italic : FontStyles.Normal, start, length);
                    if (f.Underline) t.SetTextDecorations(TextDecorations.Underline, start, length);
                    t.SetForegroundBrush(f.Color is null ? Brushes.Black : (Brush)new BrushConverter().ConvertFromInvariantString("#" + f.Color.TrimStart('#'))!, start, length);
                }
                // The offset advances even for empty runs, whose styling is skipped, so later runs
                // stay aligned.
                start += length;
            }
            return t;
        }).ToArray();

        private static double StoryHeight(DocumentPageText story, string value, double width)
        {
            // Plain stories are measured from value. Rich stories ignore value and sum their
            // paragraph heights.
            if (story.RichParagraphs is null) return Text(story, value, width).Height;
            return RichText(story, width).Sum(t => t.Height);
        }

        private static void DrawStory(DrawingContext dc, DocumentPageText story, string value, double width, double x, double y)
        {
            if (story.RichParagraphs is null) { dc.DrawText(Text(story, value, width), new Point(x, y)); return; }
            // Stacks rich paragraphs downward from y, each one the height of the previous
            // paragraph.
            foreach (var t in RichText(story, width)) { dc.DrawText(t, new Point(x, y)); y += t.Height; }
        }

        private static DocumentPageText ForPage(DocumentPageText story, int index, int count)
        {
            // Stories without rich fields are returned unchanged. Otherwise their fields are
            // filled for the given global page and total.
            return story.RichFields is null ? story : DocumentPages.FromRichParagraphs(DocumentPages.ResolveRichParagraphs(story, index, count));
        }
        /// <summary>
        /// Replaces every field run with its widest digit, repeated as many times as the total has
        /// digits. If the total is 120 and "8" is widest, the field becomes "888". The digits cache
        /// keeps one widest digit per formatting across all Preflight checks.
        /// </summary>
        private static DocumentPageText WorstRichStory(DocumentPageText story, int count, double width, Dictionary<InlineFormatting, string> digits)
        {
            if (story.RichFields is null) return story;
            var fields = story.RichFields.ToDictionary(f => (f.ParagraphIndex, f.RunIndex));
            var paragraphs = story.RichParagraphs!.Select((p, pi) =>
            {
                var runs = p.EffectiveRuns.Select((run, ri) =>
                {
                    if (!fields.ContainsKey((pi, ri))) return run;
                    var f = run.Formatting ?? new InlineFormatting(false, false, false, null, null, null, null);
                    if (!digits.TryGetValue(f, out var d))
                    {
                        var sample = new DocumentPageText("", ParagraphAlignment.Left, f, false);
                        // Measures the digits 0 to 9 in that run's formatting. The ordering is
                        // stable, so on a tie the smaller digit wins.
                        d = Enumerable.Range(0, 10).OrderByDescending(n => Text(sample, n.ToString(System.Globalization.CultureInfo.InvariantCulture), width).WidthIncludingTrailingWhitespace).First().ToString(System.Globalization.CultureInfo.InvariantCulture);
                        digits[f] = d;
                    }
                    return run with { Text = string.Concat(Enumerable.Repeat(d, count.ToString(System.Globalization.CultureInfo.InvariantCulture).Length)) };
                }).ToArray();
                // Rebuilds the paragraph text from the replaced runs, keeping the offsets that
                // RichText relies on consistent.
                return p with { Text = string.Concat(runs.Select(run => run.Text)), Runs = runs };
            }).ToArray();
            return DocumentPages.FromRichParagraphs(paragraphs);
        }

        // Checks on the first pages that headers and footers, with every page field at its widest, fit in their margins.
        internal void Preflight()
        {
            // Requires a completed pagination of 1 to MaximumPageCount pages before measuring.
            if (!IsPageCountValid || PageCount is < 1 or > DocumentPages.MaximumPageCount) throw new InvalidDataException("Numero di pagine non valido o oltre100000.");
            // The text width lies between the layout's left and right margins, converted through
            // Dip.
            double width = Dip(layout.PhysicalWidth - layout.MarginLeft - layout.MarginRight);
            var digits = new Dictionary<InlineFormatting, string>();
            // Checks up to three local pages. A one-page section checks page 0 three times.
            var representatives = new[] { 0, Math.Min(1, PageCount - 1), Math.Min(2, PageCount - 1) };
            foreach (int index in representatives)
            {
                var resolved = ResolvePageText(index);
                foreach (var (story, top) in new[] { (resolved.Header, true), (resolved.Footer, false) })
                {
                    if (story is null || DocumentPages.PlainText(story).Length == 0) continue;
                    // For plain stories, finds the widest digit in the story's own formatting.
                    string worst = Enumerable.Range(0, 10).OrderByDescending(n => Text(story, n.ToString(System.Globalization.CultureInfo.InvariantCulture), width).WidthIncludingTrailingWhitespace).First().ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string placeholder = string.Concat(Enumerable.Repeat(worst, GlobalPageCount.ToString(System.Globalization.CultureInfo.InvariantCulture).Length));
                    // Rebuilds the template with every field token replaced by the placeholder and
                    // literal text kept.
                    string probe = string.Concat(DocumentPages.Tokens(story.Template).Select(t => t.Field.HasValue ? placeholder : t.Text));
                    // Rich stories are measured from their widest-digit copy, so the plain probe
                    // is ignored for them.
                    double height = StoryHeight(story.RichParagraphs is null ? story : WorstRichStory(story, GlobalPageCount, width, digits), probe, width);
                    // The space available is the margin minus the distance from the sheet edge.
                    // The 0.01 allowance absorbs rounding in text measurement.
                    double available = Dip(top ? layout.MarginTop - layout.HeaderDistance : layout.MarginBottom - layout.FooterDistance);
                    if (height > available + .01) throw new InvalidDataException("Il testo di una testata supera lo spazio riservato nel margine. Aumentare il margine o ridurre il testo prima di stampare.");
                }
            }
        }

        public override DocumentPage GetPage(int number)
        {
            // A missing inner page is passed through without decoration.
            var page = inner.GetPage(number);
            if (page == DocumentPage.Missing) return page;
            var text = ResolvePageText(number);
            // Margins are looked up by global page, because with mirroring they depend on the
            // page's position in the whole document.
            var pm = DocumentPages.Margins(layout, _pageOffset + number);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // Paints the inner page's visual at its own size across the full page rectangle.
                var brush = new VisualBrush(page.Visual) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(page.Size), Stretch = Stretch.Fill };
                if (layout.MirrorMargins)
                {
                    // Paints white behind the body first, because the shifted body no longer
                    // covers one edge strip.
                    dc.DrawRectangle(Brushes.White, null, new Rect(page.Size));
                    dc.PushClip(new RectangleGeometry(new Rect(page.Size)));
                    // Shifts the body by this page's left margin minus the layout's left margin.
                    // If pm.Left is 30 and MarginLeft is 20, the body moves right by Dip(10).
                    dc.PushTransform(new TranslateTransform(Dip(pm.Left - layout.MarginLeft), 0));
                    dc.DrawRectangle(brush, null, new Rect(page.Size));
                    // Pops the transform and then the clip, in reverse order of pushing.
                    dc.Pop();
                    dc.Pop();
                }
                else dc.DrawRectangle(brush, null, new Rect(page.Size));
                // The header and footer width comes from the layout margins and matches the width
                // Preflight checked.
                double width = Dip(layout.PhysicalWidth - layout.MarginLeft - layout.MarginRight);
                var header = text.Header;
                if (header is not null && text.HeaderText.Length > 0)
                    DrawStory(dc, ForPage(header, _pageOffset + number, GlobalPageCount), text.HeaderText, width, Dip(pm.Left), Dip(layout.HeaderDistance));
                var footer = text.Footer;
                if (footer is not null && text.FooterText.Length > 0)
                {
                    var story = ForPage(footer, _pageOffset + number, GlobalPageCount);
                    // The footer is measured first so its bottom edge can sit FooterDistance above
                    // the sheet's bottom.
                    double height = StoryHeight(story, text.FooterText, width);
                    DrawStory(dc, story, text.FooterText, width, Dip(pm.Left), Dip(layout.PhysicalHeight - layout.FooterDistance) - height);
                }
            }
            // With mirroring, the content box is rebuilt from this page's margins; otherwise the
            // inner page's box is kept.
            var box = layout.MirrorMargins ? new Rect(Dip(pm.Left), Dip(pm.Top), Dip(layout.PhysicalWidth - pm.Left - pm.Right), Dip(layout.PhysicalHeight - pm.Top - pm.Bottom)) : page.ContentBox;
            return new DocumentPage(dv, page.Size, page.BleedBox, box);
        }
    }

    private sealed partial record RecentEditorDocument(string Path, int CaretOffset, long Length, long LastWriteUtcTicks);
}
