/*
 * Converts between the core document model (paragraphs, tables, images, notes) and a WPF
 * FlowDocument in both directions. Create renders content into blocks, and each WPF element keeps
 * its source model in Tag so that Read can rebuild paragraphs, tables and image anchors from the
 * edited flow. After walking the flow, Read reconciles notes and images against the basis
 * document. Three weak tables keyed by hyperlinks, link runs and paragraphs record what rendering
 * produced, so reading can recover link destinations and paragraph geometry. For notes,
 * CaptureNoteParagraphs must run before editing; ReadNoteParagraphs then keeps source values for
 * every property the user did not change since that capture.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Talbelix.Documenti.Core;
using Paragraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Stateless apart from the three weak tables declared further down, which rendering fills and
/// reading consults.
/// </summary>
internal static class WpfRichAdapter
{
    /// <summary>
    /// Wraps a run in a Hyperlink and registers both objects in the weak tables, so ReadParagraph
    /// can later tell that the run was rendered as a link and which destination it had. For an
    /// internal link, Tag holds an InlineSpan whose Link is the raw destination.
    /// </summary>
    private static Hyperlink CreateHyperlink(Run run, string destination, Uri uri, bool internalLink)
    {
        var link = new Hyperlink(run) { NavigateUri = uri, Tag = internalLink ? new InlineSpan("", null, null, null, destination) : null };
        // The snapshot keeps the model destination, the internal Tag link (null for external
        // links) and the URI text; RestoreHyperlink receives it again in ReadInlines.
        LinkDestinations.Add(link, new(destination, (link.Tag as InlineSpan)?.Link, uri.OriginalString));
        // Only the presence of the run as a key matters; the empty object is never read, and
        // ReadInlines checks the key with TryGetValue.
        RenderedLinkRuns.Add(run, new());
        if (internalLink)
        {
            // Marking the event handled stops WPF from acting on the relative "#bookmark" URI
            // built by CreateParagraph.
            link.RequestNavigate += (_, e) => e.Handled = true;
            // The accessible name drops the first character of the destination; the mailto branch
            // drops seven, the length of "mailto:".
            AutomationProperties.SetName(link, "Collegamento interno a " + destination[1..]);
        }
        else if (uri.Scheme == "mailto") AutomationProperties.SetName(link, "Collegamento email a " + destination[7..]);
        return link;
    }

    /// <summary>
    /// Captures rendered geometry in the order left, right, first-line indent, top, bottom, line
    /// height. ApplyParagraph stores this reading and ReadParagraph takes it again, so both sides
    /// compare values read the same way.
    /// </summary>
    private static WpfParagraphGeometry.Rendered ReadGeometry(Paragraph p) =>
        new(p.Margin.Left, p.Margin.Right, p.TextIndent,
            p.Margin.Top, p.Margin.Bottom, p.LineHeight);

    /// <summary>
    /// Builds the flow in model order. Tables, then standalone images, anchored at an index are
    /// emitted before the paragraph with that index. The loop runs one step past the last paragraph
    /// so content anchored at Paragraphs.Count is still emitted. With two paragraphs, a table
    /// anchored at 2 appears after both, and the loop then stops at the break.
    /// </summary>
    public static FlowDocument Create(DocumentContent content)
    {
        DocumentModel.Validate(content);
        var flow = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 18, PagePadding = new Thickness(16) };
        List? activeList = null;
        Paragraph? previousParagraph = null;
        // One entry per paragraph index; a null entry means the paragraph is not in a list.
        var listPositions = DocumentListSequences.Plan(content);
        var activeSequence = 0;
        for (var index = 0; index <= content.Paragraphs.Count; index++)
        {
            // Any non-list block closes the open list, so a list paragraph that follows it starts
            // a new List block.
            foreach (var table in content.Tables?.Where(t => t.AnchorParagraphIndex == index) ?? [])
            {
                flow.Blocks.Add(CreateTable(table, content));
                activeList = null;
            }
            foreach (var image in content.Images?.Where(i => i.AnchorParagraphIndex == index) ?? [])
            {
                // ImageBlock in Tag marks this paragraph as a holder for an anchored image, so
                // Read turns it back into an anchor instead of a text paragraph.
                var standalone = new Paragraph(new InlineUIContainer(CreateImage(image))) { Tag = new ImageBlock(image) };
                flow.Blocks.Add(standalone);
                activeList = null;
            }
            if (index == content.Paragraphs.Count) break;
            var paragraph = content.Paragraphs[index];
            var wpfParagraph = CreateParagraph(paragraph, content);
            var listPosition = listPositions[index];
            if (listPosition is null)
            {
                flow.Blocks.Add(wpfParagraph);
                activeList = null;
            }
            else
            {
                // A new List opens when none is open or when the planned sequence id differs from
                // the previous paragraph's. Margin grows 20 per level: level 0 gives 20, level 2
                // gives 60. StartIndex takes the planned ordinal.
                if (activeList is null || activeSequence != listPosition.SequenceId)
                {
                    activeList = new List
                    {
                        MarkerStyle = listPosition.Kind == ListKind.Bullet ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal,
                        StartIndex = listPosition.Ordinal,
                        Margin = new Thickness(20 * (listPosition.Level + 1), 0, 0, 0)
                    };
                    WpfListNumbering.Capture(activeList, wpfParagraph, paragraph.Formatting);
                    flow.Blocks.Add(activeList);
                }
                activeList.ListItems.Add(new ListItem(wpfParagraph));
            }
            // Runs for every paragraph, both list items and plain paragraphs, with the previous
            // rendered paragraph passed in.
            WpfVolumeBoundaries.Remember(flow, previousParagraph, wpfParagraph, paragraph);
            previousParagraph = wpfParagraph;
            // Reset to 0 after a non-list paragraph, together with activeList being null there, so
            // the next list item always opens a new List.
            activeSequence = listPosition?.SequenceId ?? 0;
        }
        // A document with no blocks gets one empty paragraph.
        if (flow.Blocks.Count == 0) flow.Blocks.Add(CreateParagraph(new Core.Paragraph(""), content));
        return flow;
    }

    private static Paragraph CreateParagraph(Core.Paragraph p, DocumentContent document)
    {
        // Tag keeps the source model. ReadParagraph takes list data, bookmarks, section layout and
        // Braille flags from it, because the WPF paragraph has nowhere to hold them.
        var wp = new Paragraph { Tag = p };
        ApplyParagraph(wp, p);
        // Runs are used only if their concatenated text equals Text. For Text "ab" with runs "a"
        // and "c", one unformatted span "ab" is rendered instead.
        var runs = p.Runs is not null && string.Concat(p.Runs.Select(r => r.Text)) == p.Text
            ? p.Runs : [new InlineSpan(p.Text, null)];
        foreach (var span in runs)
        {
            // Text fields become a UI container; their Tag span is read back unchanged through the
            // embedded branch of ReadInlines.
            if (span.TextField is DocumentTextField field)
            {
                wp.Inlines.Add(CreateTextFieldInline(span));
                continue;
            }
            // Formulas are shown as plain wrapped text. The span in Tag is what reading returns,
            // so the displayed text is never parsed back.
            if (span.Formula is not null)
            {
                var preview = new TextBlock { Text = span.Text, TextWrapping = TextWrapping.Wrap };
                AutomationProperties.SetName(preview, span.Text);
                wp.Inlines.Add(new InlineUIContainer(preview) { Tag = span });
                continue;
            }
            // A run is emitted when the span has text, or when it has neither a note nor an image,
            // so an empty plain span still yields an empty Run. A span with both text and a note
            // yields the run followed by the note marker.
            if (span.Text.Length > 0 || (span.NoteId is null && span.ImageId is null))
            {
                // The copy in Tag drops NoteId and ImageId so that only the marker containers
                // below carry them; otherwise reading would report the note or image twice.
                var run = new Run(span.Text) { Tag = span with { NoteId = null, ImageId = null } };
                ApplyInline(run, span.Formatting);
                // Links that resolve to a bookmark become relative "#bookmark" URIs. Absolute http
                // and https links are always linked, mailto only when IsSupportedDestination
                // accepts it. Any other link renders as a plain run, with its Link still on the
                // Tag span.
                if (DocumentInternalLinks.TryGetBookmark(span.Link, out var bookmark))
                    wp.Inlines.Add(CreateHyperlink(run, span.Link!, new("#" + bookmark, UriKind.Relative), true));
                else if (span.Link is string link && Uri.TryCreate(link, UriKind.Absolute, out var uri)
                    && ((uri.Scheme is "http" or "https") || (uri.Scheme == "mailto" && DocumentLinkEditing.IsSupportedDestination(link))))
                    wp.Inlines.Add(CreateHyperlink(run, link, uri, false));
                else wp.Inlines.Add(run);
            }
            if (span.ImageId is not null)
            {
                // A missing image renders as a placeholder text. That placeholder has no
                // DocumentImage tag, so ReadInlines returns its Tag span through the embedded
                // branch.
                var image = document.Images?.FirstOrDefault(i => i.Id == span.ImageId);
                var element = image is null ? (FrameworkElement)new TextBlock { Text = "[Immagine mancante]" } : CreateImage(image);
                // The Tag span has empty text and no note id, so the text and note of the same
                // span are not read twice.
                wp.Inlines.Add(new InlineUIContainer(element) { Tag = span with { Text = "", NoteId = null } });
            }
            if (span.NoteId is not null)
            {
                // Visible text is a fixed marker; the note id is exposed only through the
                // accessible name.
                var marker = new TextBlock { Text = "[nota]" };
                AutomationProperties.SetName(marker, "Riferimento nota " + span.NoteId);
                wp.Inlines.Add(new InlineUIContainer(marker) { Tag = span with { Text = "", ImageId = null } });
            }
        }
        return wp;
    }

    /// <summary>
    /// Renders a field as a text block inside a container. When position is given, the container is
    /// inserted at that pointer. The placeholder text shown for an empty value is never read back,
    /// because reading returns the Tag span.
    /// </summary>
    internal static InlineUIContainer CreateTextFieldInline(InlineSpan span,
        TextPointer? position = null)
    {
        // Called only for spans with a field; any other span is rejected with an exception.
        if (span.TextField is not DocumentTextField type)
            throw new InvalidOperationException("Campo assente.");
        // The optional bookmark is appended to the field name, for example a name followed by " "
        // and the bookmark.
        var name = DocumentTextFields.Name(type) + (span.FieldBookmark is { } bookmark ? " " + bookmark : "");
        var result = new Run(span.Text.Length == 0 ? "[campo " + name + " vuoto]" : span.Text);
        ApplyInline(result, span.Formatting);
        var control = new TextBlock { TextWrapping = TextWrapping.Wrap };
        control.Inlines.Add(result);
        AutomationProperties.SetName(control,
            "Campo " + name + ". " + (span.Text.Length == 0 ? "Valore vuoto" : span.Text));
        AutomationProperties.SetHelpText(control,
            "Usare il gestore campi del documento per cambiare tipo o formato, aggiornare o convertire in testo.");
        var container = position is null
            ? new InlineUIContainer(control)
            : new InlineUIContainer(control, position);
        container.Tag = span;
        return container;
    }

    /// <summary>
    /// Sets the paragraph's style, alignment, geometry, direction and page break from the model.
    /// The style font sizes must stay in step with ReadSemanticStyle, which maps the same numbers
    /// back. Every style other than Normal is bold.
    /// </summary>
    public static void ApplyParagraph(Paragraph p, Core.Paragraph source)
    {
        // This fallback supplies only alignment and direction; geometry comes from Render, which
        // receives the possibly null Formatting directly.
        var f = source.Formatting ?? new(ParagraphAlignment.Left, 0, 0, 0, 0, 0, 1, false);
        p.FontSize = source.Style switch
        {
            ParagraphStyle.Heading9 => 30, ParagraphStyle.Heading1 => 27, ParagraphStyle.Heading2 => 24,
            ParagraphStyle.Heading3 => 22, ParagraphStyle.Heading4 => 20, ParagraphStyle.Heading5 => 19,
            ParagraphStyle.Heading6 => 18.75, ParagraphStyle.Heading7 => 18.5,
            ParagraphStyle.Heading8 => 18.25, _ => 18
        };
        p.FontWeight = source.Style == ParagraphStyle.Normal ? FontWeights.Normal : FontWeights.Bold;
        p.TextAlignment = f.Alignment switch { ParagraphAlignment.Center => TextAlignment.Center, ParagraphAlignment.Right => TextAlignment.Right, ParagraphAlignment.Justify => TextAlignment.Justify, _ => TextAlignment.Left };
        // Render needs the font size chosen above, so FontSize must be set before this call.
        var rendered = WpfParagraphGeometry.Render(source.Formatting, p.FontSize);
        p.Margin = new(rendered.Left, rendered.Before, rendered.Right, rendered.After);
        p.TextIndent = rendered.First;
        p.FlowDirection = f.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        p.BreakPageBefore = source.PageBreakBefore;
        p.LineHeight = rendered.LineHeight;
        // ConditionalWeakTable.Add throws on an existing key, and ApplyParagraph can run again on
        // the same paragraph, so the old snapshot is removed first.
        ParagraphGeometry.Remove(p);
        // Stores the model formatting together with the geometry as rendered. ReadParagraph hands
        // this snapshot to Restore, which can then tell rendered values from edited ones.
        ParagraphGeometry.Add(p, new(source.Formatting, ReadGeometry(p)));
        // ReadParagraph treats any bottom border as a horizontal rule, so this border is how the
        // flag survives a round trip.
        if (source.HorizontalRule)
        {
            p.BorderBrush = SystemColors.WindowTextBrush;
            p.BorderThickness = new(0, 0, 0, 1);
            p.Padding = new(0, 4, 0, 4);
        }
    }

    /// <summary>
    /// A null formatting leaves everything inherited. Bold and italic are written as local values
    /// even when false, so ReadInlineFormatting always finds them on the run. Underline, font,
    /// size, color and language are set only when present.
    /// </summary>
    private static void ApplyInline(Run run, InlineFormatting? f)
    {
        if (f is null) return;
        run.FontWeight = f.Bold ? FontWeights.Bold : FontWeights.Normal;
        run.FontStyle = f.Italic ? FontStyles.Italic : FontStyles.Normal;
        if (f.Underline) run.TextDecorations = TextDecorations.Underline;
        if (!string.IsNullOrWhiteSpace(f.FontName)) run.FontFamily = new(f.FontName);
        // The model size is converted to WPF device units; ReadInlineFormatting converts back with
        // ToPoints.
        if (f.FontSize is double size) run.FontSize = WpfFontSizeConversion.ToDeviceUnits(size);
        if (f.Color is not null)
        {
            // A color string that the converter rejects with FormatException leaves the inherited
            // foreground.
            try { run.Foreground = (Brush)new BrushConverter().ConvertFromInvariantString(f.Color)!; }
            catch (FormatException) { }
        }
        if (f.Language is not null)
        {
            // An unrecognized language tag raises ArgumentException, which is caught, so the run
            // keeps its inherited language.
            try { run.Language = XmlLanguage.GetLanguage(f.Language); }
            catch (ArgumentException) { }
        }
    }

    /// <summary>
    /// Decodes the image bytes into a frozen bitmap. Decoding is capped at 2000 pixels per side and
    /// display at 1500; a width of 3000 decodes at 2000 and displays at 1500. Any failure other
    /// than running out of memory falls back to the text label. Either element gets the image as
    /// Tag, which ReadInlines uses to find images.
    /// </summary>
    private static FrameworkElement CreateImage(DocumentImage image)
    {
        FrameworkElement result;
        try
        {
            using var stream = new MemoryStream(image.Data, writable: false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads all data during EndInit, so the stream can be disposed when the using
            // scope ends.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            // The cast truncates, so a width of 640.7 decodes at 640.
            bitmap.DecodePixelWidth = (int)Math.Clamp(image.Width, 1, 2000);
            bitmap.DecodePixelHeight = (int)Math.Clamp(image.Height, 1, 2000);
            bitmap.EndInit();
            bitmap.Freeze();
            result = new Image
            {
                Source = bitmap,
                Width = Math.Clamp(image.Width, 1, 1500),
                Height = Math.Clamp(image.Height, 1, 1500),
                Stretch = System.Windows.Media.Stretch.Uniform
            };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            result = new TextBlock { Text = DocumentImageDescription.ReadLabel(image), TextWrapping = TextWrapping.Wrap };
        }
        result.Tag = image;
        AutomationProperties.SetName(result, DocumentImageDescription.ReadLabel(image));
        return result;
    }

    /// <summary>
    /// Builds one row group from the model rows. Each cell repeats the list grouping of Create,
    /// using a plan computed from that cell's paragraphs alone. Here activeSequence changes only
    /// when a new list opens, and a non-list paragraph closes the open list.
    /// </summary>
    private static Table CreateTable(DocumentTable source, DocumentContent document)
    {
        var table = new Table { Tag = source, CellSpacing = 0, BorderBrush = SystemColors.WindowTextBrush, BorderThickness = new(1) };
        AutomationProperties.SetName(table, source.Caption ?? "Tabella del documento");
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        foreach (var rowModel in source.Rows)
        {
            var row = new TableRow();
            group.Rows.Add(row);
            foreach (var cellModel in rowModel.Cells)
            {
                var cell = new TableCell
                {
                    ColumnSpan = cellModel.ColumnSpan,
                    RowSpan = cellModel.RowSpan,
                    Padding = new(6),
                    BorderBrush = SystemColors.WindowTextBrush,
                    BorderThickness = new(0.5)
                };
                var listPositions = DocumentListSequences.Plan(cellModel.Paragraphs);
                List? activeList = null;
                var activeSequence = 0;
                for (var index = 0; index < cellModel.Paragraphs.Count; index++)
                {
                    var wpfParagraph = CreateParagraph(cellModel.Paragraphs[index], document);
                    var position = listPositions[index];
                    if (position is null)
                    {
                        cell.Blocks.Add(wpfParagraph);
                        activeList = null;
                        continue;
                    }
                    if (activeList is null || activeSequence != position.SequenceId)
                    {
                        activeList = new List
                        {
                            MarkerStyle = position.Kind == ListKind.Bullet ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal,
                            StartIndex = position.Ordinal,
                            Margin = new Thickness(20 * (position.Level + 1), 0, 0, 0)
                        };
                        WpfListNumbering.Capture(activeList, wpfParagraph,
                            cellModel.Paragraphs[index].Formatting);
                        cell.Blocks.Add(activeList);
                        activeSequence = position.SequenceId;
                    }
                    activeList.ListItems.Add(new ListItem(wpfParagraph));
                }
                // An empty cell still gets one paragraph, so the TableCell has a block.
                if (cell.Blocks.Count == 0) cell.Blocks.Add(new Paragraph());
                row.Cells.Add(cell);
            }
        }
        return table;
    }

    /// <summary>
    /// True only for an ImageBlock-tagged paragraph whose content reads as exactly one empty-text
    /// run with an image id found in the dictionary. ReadInlines fills the dictionary only from
    /// containers whose child carries a DocumentImage Tag; both the bitmap and the fallback label
    /// carry one.
    /// </summary>
    internal static bool IsStandaloneImageParagraph(Paragraph paragraph)
    {
        if (paragraph.Tag is not ImageBlock) return false;
        var images = new Dictionary<string, DocumentImage>();
        var model = ReadParagraph(paragraph, images);
        return model.Text.Length == 0 && model.Runs?.Count == 1 &&
               model.Runs[0].ImageId is { } id && images.ContainsKey(id);
    }

    /// <summary>
    /// Walks the flow recursively: paragraphs, list items and section blocks are read in order, and
    /// tables and standalone images become anchors at the current paragraph count. Other block
    /// types are skipped. Afterwards, notes and images from the basis are kept or dropped depending
    /// on what the new body still references.
    /// </summary>
    public static DocumentContent Read(
        FlowDocument flow, DocumentContent basis, string title, string author,
        Action<Paragraph, Core.Paragraph>? paragraphRead = null)
    {
        var paragraphs = new List<Core.Paragraph>();
        var tables = new List<DocumentTable>();
        var images = new Dictionary<string, DocumentImage>();
        var markedVolumes = new List<Paragraph>();
        void Read(BlockCollection blocks, WpfListNumbering.ReadContext? list = null)
        {
            foreach (var block in blocks)
            {
            if (block is Paragraph wp)
            {
                var paragraph = ReadParagraph(wp, images);
                // The same test as IsStandaloneImageParagraph. Here the image is re-anchored, and
                // the paragraph that held it is left out of the result.
                if (wp.Tag is ImageBlock && paragraph.Text.Length == 0 &&
                    paragraph.Runs is [{ ImageId: { } id }] &&
                    images.TryGetValue(id, out var standaloneImage))
                {
                    // Overwrites the -1 anchor set in ReadInlines. An image block found after
                    // three paragraphs gets anchor 3, so Create puts it back before paragraph
                    // index 3.
                    images[id] = standaloneImage with { AnchorParagraphIndex = paragraphs.Count };
                    continue;
                }
                paragraph = WpfListNumbering.Read(wp, paragraph, list);
                // Volume-break paragraphs are collected and checked once the whole walk is done.
                if (paragraph.BrailleVolumeBreakBefore) markedVolumes.Add(wp);
                // The callback receives the final model, after list numbering has been applied.
                paragraphRead?.Invoke(wp, paragraph);
                paragraphs.Add(paragraph);
                continue;
            }
            if (block is List group)
            {
                var context = WpfListNumbering.BeginRead(group);
                foreach (ListItem item in group.ListItems) Read(item.Blocks, context);
                continue;
            }
            if (block is Table table)
            {
                var tag = table.Tag as DocumentTable;
                // Rejects a cell whose RowSpan runs past the end of its own row group. In a group
                // of 3 rows, a cell in row index 1 with RowSpan 3 throws, because only 2 rows
                // remain.
                foreach (TableRowGroup rowGroup in table.RowGroups)
                {
                    var groupRows = rowGroup.Rows.ToArray();
                    for (var rowIndex = 0; rowIndex < groupRows.Length; rowIndex++)
                        if (groupRows[rowIndex].Cells.Any(cell => cell.RowSpan > groupRows.Length - rowIndex))
                            throw new InvalidDataException("Una cella si estende oltre il proprio gruppo di righe. Salvataggio interrotto per evitare una geometria diversa dall'originale.");
                }
                // Rows from all groups are flattened in order. ReadCellBlocks is lazy, so its
                // exceptions for unsupported cell content surface inside these ToArray calls.
                var rows = table.RowGroups.SelectMany(g => g.Rows).Select(row => new DocumentTableRow(
                    row.Cells.Select(cell => new DocumentTableCell(ReadCellBlocks(cell.Blocks, images, paragraphRead: paragraphRead).ToArray(),
                    cell.ColumnSpan) { RowSpan = cell.RowSpan }).ToArray())).ToArray();
                // A table without a model Tag gets a new id of 32 hex digits ("N" format); a
                // tagged one keeps its other data with new rows and anchor.
                tables.Add(tag is null
                    ? new(Guid.NewGuid().ToString("N"), paragraphs.Count, rows)
                    : tag with { AnchorParagraphIndex = paragraphs.Count, Rows = rows });
                continue;
            }
            if (block is Section section) Read(section.Blocks, list);
            }
        }
        Read(flow.Blocks);
        WpfVolumeBoundaries.Validate(flow, markedVolumes);
        // Every effective run in the new body and table cells, checked against the basis runs
        // below to decide which notes survive.
        var resultRuns = paragraphs.Concat(tables.SelectMany(t => t.Rows).SelectMany(r => r.Cells).SelectMany(c => c.Paragraphs)).SelectMany(p => p.EffectiveRuns).ToArray();
        var originalRuns = basis.Paragraphs.Concat((basis.Tables ?? [])
            .SelectMany(t => t.Rows).SelectMany(r => r.Cells)
            .SelectMany(c => c.Paragraphs)).SelectMany(p => p.EffectiveRuns).ToArray();
        // A note survives if the new body references it, or if the basis body never referenced it.
        // A note whose body references were all deleted is dropped.
        var liveNotes = (basis.Notes ?? []).Where(n =>
            resultRuns.Any(r => r.NoteId == n.Id) ||
            !originalRuns.Any(r => r.NoteId == n.Id)).ToArray();
        var originalNoteRuns = (basis.Notes ?? []).SelectMany(n => n.Paragraphs).SelectMany(p => p.EffectiveRuns).ToArray();
        // Image ids referenced from inside surviving notes.
        var liveImages = liveNotes.SelectMany(n => n.Paragraphs).SelectMany(p => p.EffectiveRuns).Select(r => r.ImageId).ToHashSet();
        // Handles basis images that the walk did not find. Those used in surviving notes are kept
        // unanchored. Other unanchored images are kept only when neither the basis body nor any
        // basis note referenced them. Anchored images not found are dropped.
        foreach (var image in basis.Images ?? [])
        {
            if (images.ContainsKey(image.Id)) continue;
            if (liveImages.Contains(image.Id)) images[image.Id] = image with { AnchorParagraphIndex = -1 };
            else if (image.AnchorParagraphIndex < 0)
            {
                var inBody = originalRuns.Any(r => r.ImageId == image.Id);
                var referenced = inBody || originalNoteRuns.Any(r => r.ImageId == image.Id);
                if (liveImages.Contains(image.Id) || (!inBody && !referenced))
                    images[image.Id] = image;
            }
        }
        // Page layout and metadata are taken unchanged from the basis.
        return new(title, author, paragraphs)
        {
            PageLayout = basis.PageLayout, Metadata = basis.Metadata,
            Notes = WpfInlineLanguageHints.PreserveCollectionShape(liveNotes, basis.Notes),
            Tables = WpfInlineLanguageHints.PreserveCollectionShape(tables, basis.Tables),
            Images = WpfInlineLanguageHints.PreserveCollectionShape(images.Values.ToArray(), basis.Images)
        };
    }

    /// <summary>
    /// Reads the whole document, collects the paragraph models whose elements overlap the range
    /// from start to end, and applies the requested geometry only to those paragraphs. The result
    /// is a new copy.
    /// </summary>
    internal static DocumentContent ApplyParagraphGeometryToCopy(
        FlowDocument flow, DocumentContent basis, string title, string author,
        TextPointer start, TextPointer end, ParagraphFormatting requested)
    {
        // Rendered reading must remain a pure projection. Selection identity is
        // captured during an explicit Read, then reused only for this copy.
        var selected = new HashSet<Core.Paragraph>(ReferenceEqualityComparer.Instance);
        var result = Read(flow, basis, title, author,
            (element, paragraph) =>
            {
                // Both bounds are inclusive, so a paragraph that only touches the selection at its
                // edge counts as selected.
                if (element.ContentEnd.CompareTo(start) >= 0 &&
                    element.ContentStart.CompareTo(end) <= 0)
                    selected.Add(paragraph);
            });
        return WpfParagraphGeometry.ApplyToSelected(result, selected, requested);
    }

    /// <summary>
    /// Inverse of the font sizes in ApplyParagraph, using exact matches. Any other size, such as 21
    /// after a manual edit, reads as Normal.
    /// </summary>
    public static ParagraphStyle ReadSemanticStyle(Paragraph p) =>
        p.FontSize switch
        {
            30 => ParagraphStyle.Heading9,
            27 => ParagraphStyle.Heading1,
            24 => ParagraphStyle.Heading2,
            22 => ParagraphStyle.Heading3,
            20 => ParagraphStyle.Heading4,
            19 => ParagraphStyle.Heading5,
            18.75 => ParagraphStyle.Heading6,
            18.5 => ParagraphStyle.Heading7,
            18.25 => ParagraphStyle.Heading8,
            _ => ParagraphStyle.Normal
        };

    /// <summary>
    /// Cell and nested-list reader like the local Read in the method above, but lazy and without
    /// standalone-image handling. Any block other than a paragraph, list or section, such as a
    /// nested table, throws.
    /// </summary>
    private static IEnumerable<Core.Paragraph> ReadCellBlocks(
        BlockCollection blocks, Dictionary<string, DocumentImage>? images,
        WpfListNumbering.ReadContext? kind = null,
        Action<Paragraph, Core.Paragraph>? paragraphRead = null)
    {
        foreach (var block in blocks)
        {
            if (block is Paragraph wp)
            {
                var paragraph = WpfListNumbering.Read(wp, ReadParagraph(wp, images), kind);
                paragraphRead?.Invoke(wp, paragraph);
                yield return paragraph;
            }
            else if (block is List group)
            {
                var context = WpfListNumbering.BeginRead(group);
                foreach (var item in group.ListItems)
                    foreach (var paragraph in ReadCellBlocks(item.Blocks, images, context, paragraphRead))
                        yield return paragraph;
            }
            else if (block is Section section)
                foreach (var paragraph in ReadCellBlocks(section.Blocks, images, kind, paragraphRead))
                    yield return paragraph;
            else throw new InvalidDataException("La cella contiene un oggetto non supportato. Salvataggio interrotto per evitare perdita di contenuti.");
        }
    }
    /// <summary>
    /// Weak keys let entries go away with their elements, so nothing has to be removed by hand.
    /// </summary>
    private static readonly ConditionalWeakTable<Hyperlink, WpfLinkDestinationHints.Snapshot>
        LinkDestinations = new();
    private static readonly ConditionalWeakTable<Run, object> RenderedLinkRuns = new();
    private static readonly ConditionalWeakTable<Paragraph, WpfParagraphGeometry.Snapshot>
        ParagraphGeometry = new();
    /// <summary>
    /// Returns the first local value found on the inline or any enclosing Span or Hyperlink. The
    /// walk stops at the Paragraph, which is not an Inline, so paragraph-level values are never
    /// seen. A run with no weight of its own inside a bold Span gets the Span's weight.
    /// </summary>
    private static object? InlineValue(Inline inline, DependencyProperty property)
    {
        for (DependencyObject? current = inline; current is Inline; current = current is FrameworkContentElement frameworkElement ? frameworkElement.Parent : null)
        {
            var value = current.ReadLocalValue(property);
            if (value != DependencyProperty.UnsetValue) return value;
        }
        return DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Rebuilds a model paragraph from its inlines and geometry, filling what WPF cannot hold from
    /// the Tag model. Device units become points by multiplying by 72/96, so a margin of 96 gives
    /// 72. Line height becomes a ratio to FontSize×1.3: size 18 with LineHeight 35.1 gives
    /// 35.1/23.4 = 1.5. An unset (NaN) line height gives 1.
    /// </summary>
    private static Core.Paragraph ReadParagraph(Paragraph wp, Dictionary<string, DocumentImage>? images,
        bool strict = false, IReadOnlyDictionary<Run, InlineFormatting>? noteFormatting = null)
    {
        var runs = new List<InlineSpan>();
        // One entry is added per Run read, holding its local device font size or null; line breaks
        // and containers add none.
        var rangeDeviceSizes = new List<double?>();
        ReadInlines(wp.Inlines);

        var initial = wp.Tag as Core.Paragraph;
        var restored = WpfNativeRangeHints.Restore(initial, runs, rangeDeviceSizes);
        // A new list is made only when Restore returned a different collection, compared by
        // reference.
        if (!ReferenceEquals(restored, runs)) runs = restored.ToList();

        var style = ReadSemanticStyle(wp);
        var alignment = wp.TextAlignment switch { TextAlignment.Center => ParagraphAlignment.Center, TextAlignment.Right => ParagraphAlignment.Right, TextAlignment.Justify => ParagraphAlignment.Justify, _ => ParagraphAlignment.Left };
        static double Points(double device) => double.IsNaN(device) ? 0 : device * 72.0 / 96.0;
        // List kind, level, tab stops, start number and sequence id come from the Tag model;
        // WpfListNumbering.Read may replace list data later.
        var previous = initial;
        var formatting = new ParagraphFormatting(alignment, Points(wp.Margin.Left), Points(wp.Margin.Right),
            wp.TextIndent * 72.0 / 96.0, Points(wp.Margin.Top), Points(wp.Margin.Bottom),
            double.IsNaN(wp.LineHeight) ? 1 : wp.LineHeight / Math.Max(1, wp.FontSize * 1.3),
            wp.FlowDirection == FlowDirection.RightToLeft,
            previous?.Formatting?.ListKind ?? ListKind.None, previous?.Formatting?.ListLevel ?? 0, previous?.Formatting?.TabStops)
            { DetailedTabStops = previous?.Formatting?.DetailedTabStops,
              ListStartNumber = previous?.Formatting?.ListStartNumber,
              ListSequenceId = previous?.Formatting?.ListSequenceId };
        ParagraphGeometry.TryGetValue(wp, out var editorOwned);
        formatting = WpfParagraphGeometry.Restore(formatting, ReadGeometry(wp), editorOwned);
        var text = string.Concat(runs.Select(r => r.Text));
        // Runs stay null when the source had none and the read produced one unformatted span with
        // the whole text, which is exactly what CreateParagraph renders for a run-less paragraph.
        var runModel = previous is not null && previous.Runs is null && runs.Count == 1 && runs[0] == new InlineSpan(text, null)
            ? null : (IReadOnlyList<InlineSpan>)runs;
        return new Core.Paragraph(text, style)
        {
            Runs = runModel,
            Formatting = WpfInlineLanguageHints.PreserveParagraphShape(formatting, previous?.Formatting,
                previous is not null),
            Bookmarks = previous?.Bookmarks,
            SectionPageLayout = previous?.SectionPageLayout,
            PageBreakBefore = wp.BreakPageBefore,
            BrailleOddPageBefore = wp.BreakPageBefore && (previous?.BrailleOddPageBefore ?? false),
            BrailleVolumeBreakBefore = wp.BreakPageBefore && (previous?.BrailleVolumeBreakBefore ?? false),
            HorizontalRule = wp.BorderThickness.Bottom > 0
        };

        // Walks the inline tree depth first, passing down the link context of the nearest
        // enclosing Hyperlink.
        void ReadInlines(InlineCollection inlines, WpfLinkDestinationHints.Context inheritedLink = default)
        {
            foreach (var inline in inlines)
            {
                if (inline is Run run)
                {
                    var source = run.Tag as InlineSpan;
                    InlineFormatting? runFormatting = WpfInlineLanguageHints.RestoreOriginalSpelling(ReadInlineFormatting(run), source?.Formatting);
                    // This merge runs only for note reads that pass first-read formatting. Each
                    // property keeps its source value unless it differs from the first read. If
                    // the source font was "A" but read as "B", a run still showing "B" gets "A"
                    // back, and a run changed to "C" keeps "C".
                    if ((noteFormatting?.TryGetValue(run, out var firstRead) ?? false) && source is not null)
                    {
                        var original = source.Formatting ?? new InlineFormatting(false, false, false, null, null, null, null);
                        var edited = runFormatting;
                        runFormatting = new InlineFormatting(
                            edited.Bold == firstRead.Bold ? original.Bold : edited.Bold,
                            edited.Italic == firstRead.Italic ? original.Italic : edited.Italic,
                            edited.Underline == firstRead.Underline ? original.Underline : edited.Underline,
                            edited.FontName == firstRead.FontName ? original.FontName : edited.FontName,
                            edited.FontSize == firstRead.FontSize ? original.FontSize : edited.FontSize,
                            edited.Color == firstRead.Color ? original.Color : edited.Color,
                            edited.Language == firstRead.Language ? original.Language : edited.Language);
                        // When the source had no formatting and the merge yields all defaults, the
                        // run stays without formatting.
                        if (source.Formatting is null &&
                            runFormatting == new InlineFormatting(false, false, false, null, null, null, null))
                            runFormatting = null;
                    }
                    runFormatting = WpfInlineLanguageHints.PreserveInlineShape(runFormatting, source?.Formatting, source is not null);
                    runs.Add(new InlineSpan(run.Text, runFormatting, source?.NoteId, source?.ImageId,
                        WpfLinkDestinationHints.RestoreRun(RenderedLinkRuns.TryGetValue(run, out _), source?.Link, inheritedLink)));
                    rangeDeviceSizes.Add(InlineValue(run, TextElement.FontSizeProperty) is double deviceSize ? deviceSize : null);
                }
                else if (inline is LineBreak)
                    runs.Add(new InlineSpan("\n", null, null, null, inheritedLink.HasHyperlink ? inheritedLink.Destination : null));
                else if (inline is Span span)
                {
                    var link = inheritedLink;
                    if (span is Hyperlink hyperlink)
                    {
                        LinkDestinations.TryGetValue(hyperlink, out var snapshot);
                        link = new WpfLinkDestinationHints.Context(true, WpfLinkDestinationHints.RestoreHyperlink(snapshot,
                            (hyperlink.Tag as InlineSpan)?.Link, hyperlink.NavigateUri?.OriginalString));
                    }
                    ReadInlines(span.Inlines, link);
                }
                else
                {
                    // The note check comes first; its Tag span has empty text and no image id, as
                    // CreateParagraph set it.
                    if (inline is InlineUIContainer { Tag: InlineSpan { NoteId: not null } note })
                    {
                        runs.Add(note);
                        continue;
                    }
                    if (inline is InlineUIContainer { Child: FrameworkElement { Tag: DocumentImage image } } container)
                    {
                        // Inline images are registered with anchor -1. The local Read replaces
                        // this anchor when the paragraph turns out to be a standalone image block.
                        images[image.Id] = image with { AnchorParagraphIndex = -1 };
                        runs.Add(container.Tag as InlineSpan ?? new InlineSpan("", null, null, image.Id));
                        continue;
                    }
                    // Formulas, text fields and missing-image placeholders come back as their
                    // original Tag spans.
                    if (inline is InlineUIContainer { Tag: InlineSpan embedded })
                    {
                        runs.Add(embedded);
                        continue;
                    }
                    // Outside strict (note) reading, an unrecognized inline is skipped without
                    // error.
                    if (strict)
                        throw new InvalidDataException("La nota contiene un oggetto non supportato dall'editor. Nessun contenuto viene scartato.");
                }
            }
        }
    }

    /// <summary>
    /// Reads only local values of the run and its enclosing inlines. Weight 600 or more counts as
    /// bold, so SemiBold (600) and Bold (700) both qualify. Only solid brushes give a color,
    /// written as "#RRGGBB" without alpha: pure red gives "#FF0000".
    /// </summary>
    private static InlineFormatting ReadInlineFormatting(Run run)
    {
        var weight = InlineValue(run, TextElement.FontWeightProperty);
        var slant = InlineValue(run, TextElement.FontStyleProperty);
        var decorations = InlineValue(run, Inline.TextDecorationsProperty) as TextDecorationCollection;
        var family = InlineValue(run, TextElement.FontFamilyProperty) as FontFamily;
        var apparentSize = InlineValue(run, TextElement.FontSizeProperty);
        var color = InlineValue(run, TextElement.ForegroundProperty) as SolidColorBrush;
        var language = InlineValue(run, FrameworkContentElement.LanguageProperty) as XmlLanguage;
        var bold = weight is FontWeight { } fontWeight && fontWeight.ToOpenTypeWeight() >= 600;
        var italic = slant is FontStyle { } fontStyle && fontStyle == FontStyles.Italic;
        var underline = decorations?.Contains(TextDecorations.Underline[0]) ?? false;
        var font = family?.Source;
        var fontSize = apparentSize is double d ? (double?)d : null;
        // The conversion also receives the source span's size, if the run has one.
        fontSize = WpfFontSizeConversion.ToPoints(fontSize,
            (run.Tag as InlineSpan)?.Formatting?.FontSize);
        var hex = color is null ? null : $"#{color.Color.R:X2}{color.Color.G:X2}{color.Color.B:X2}";
        return new(bold, italic, underline, font, fontSize, hex, CanonicalInlineLanguage(language));
    }

    /// <summary>
    /// Normalizes the tag to the culture's canonical name, so "EN-us" becomes "en-US". A tag the
    /// system does not know is returned as written.
    /// </summary>
    private static string? CanonicalInlineLanguage(XmlLanguage? language)
    {
        if (language is null) return null;
        var requested = language.IetfLanguageTag;
        try { return CultureInfo.GetCultureInfo(requested).Name; }
        catch (CultureNotFoundException) { return requested; }
    }

    /// <summary>
    /// Yields Runs depth first in document order through Spans and Hyperlinks. Line breaks and UI
    /// containers are skipped. These runs become keys of the snapshot's formatting map.
    /// </summary>
    private static IEnumerable<Run> NoteRuns(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run run) yield return run;
            else if (inline is Span span)
                foreach (var nestedRun in NoteRuns(span.Inlines))
                    yield return nestedRun;
        }
    }

    /// <summary>
    /// Must be called before a note flow is edited. For each paragraph tagged with a model, it
    /// records the source model, the first read and every run's formatting. The read is strict, so
    /// unsupported content throws here. Untagged paragraphs get no snapshot.
    /// </summary>
    internal static IReadOnlyDictionary<Paragraph, NoteParagraphSnapshot> CaptureNoteParagraphs(FlowDocument flow)
    {
        var result = new Dictionary<Paragraph, NoteParagraphSnapshot>(ReferenceEqualityComparer.Instance);
        foreach (var entry in ReadNoteEntries(flow.Blocks).Where(e => e.Paragraph.Tag is Core.Paragraph))
        {
            result[entry.Paragraph] = new((Core.Paragraph)entry.Paragraph.Tag!, entry.Model,
                NoteRuns(entry.Paragraph.Inlines).ToDictionary(run => run, ReadInlineFormatting));
        }
        return result;
    }

    /// <summary>
    /// For each note paragraph: without a snapshot, the fresh read is returned. If the read is
    /// unchanged since capture, the source model is returned as is. Otherwise it re-reads with the
    /// run snapshots and merges paragraph formatting property by property, like the run merge in
    /// ReadInlines.
    /// </summary>
    internal static IReadOnlyList<Core.Paragraph> ReadNoteParagraphs(FlowDocument flow,
        IReadOnlyDictionary<Paragraph, NoteParagraphSnapshot> snapshots)
    {
        return ReadNoteEntries(flow.Blocks)
            .Select(entry =>
            {
                if (!snapshots.TryGetValue(entry.Paragraph, out var snapshot)) return entry.Model;
                // Serialized JSON compares nested collections by content, while record equality
                // would compare those members by reference.
                if (JsonSerializer.Serialize(snapshot.InitialRead) ==
                    JsonSerializer.Serialize(entry.Model)) return snapshot.Source;
                // A throwaway image dictionary is passed; images found in notes are not collected
                // here.
                var result = ReadParagraph(entry.Paragraph, new(), strict: true, snapshot.Runs);
                var edited = entry.Model.Formatting ?? new(ParagraphAlignment.Left, 0, 0, 0, 0, 0, 1, false);
                var originalRead = snapshot.InitialRead.Formatting ?? new(ParagraphAlignment.Left, 0, 0, 0, 0, 0, 1, false);
                var source = snapshot.Source.Formatting ?? new(ParagraphAlignment.Left, 0, 0, 0, 0, 0, 1, false);
                // List kind, level, start number and sequence id always come from the edited read;
                // tab stops always come from the source.
                var formatting = new ParagraphFormatting(
                    edited.Alignment == originalRead.Alignment ? source.Alignment : edited.Alignment,
                    edited.IndentLeft == originalRead.IndentLeft ? source.IndentLeft : edited.IndentLeft,
                    edited.IndentRight == originalRead.IndentRight ? source.IndentRight : edited.IndentRight,
                    edited.FirstLineIndent == originalRead.FirstLineIndent ? source.FirstLineIndent : edited.FirstLineIndent,
                    edited.SpaceBefore == originalRead.SpaceBefore ? source.SpaceBefore : edited.SpaceBefore,
                    edited.SpaceAfter == originalRead.SpaceAfter ? source.SpaceAfter : edited.SpaceAfter,
                    edited.LineHeight == originalRead.LineHeight ? source.LineHeight : edited.LineHeight,
                    edited.RightToLeft == originalRead.RightToLeft ? source.RightToLeft : edited.RightToLeft,
                    edited.ListKind, edited.ListLevel, source.TabStops)
                    { DetailedTabStops = source.DetailedTabStops,
                      ListStartNumber = edited.ListStartNumber,
                      ListSequenceId = edited.ListSequenceId };
                return result with
                {
                    // A native paragraph geometry edit must survive even without a
                    // copied source paragraph. A paragraph that was never edited stays
                    // absent rather than becoming an explicit default.
                    Formatting = snapshot.Source.Formatting is null &&
                        JsonSerializer.Serialize(formatting) ==
                        JsonSerializer.Serialize(new ParagraphFormatting(
                            ParagraphAlignment.Left, 0, 0, 0, 0, 0, 1, false)) ? null : formatting
                };
            }).ToArray();
    }

    /// <summary>
    /// Strict reader for note flows that yields each WPF paragraph with its model, through lists
    /// and sections. A table or any other block throws instead of being dropped.
    /// </summary>
    private static IEnumerable<(Paragraph Paragraph, Core.Paragraph Model)> ReadNoteEntries(
        BlockCollection blocks, WpfListNumbering.ReadContext? kind = null)
    {
        foreach (var block in blocks)
        {
            if (block is Paragraph wp)
            {
                var paragraph = ReadParagraph(wp, new(), strict: true);
                yield return (wp, WpfListNumbering.Read(wp, paragraph, kind));
            }
            else if (block is List group)
            {
                var context = WpfListNumbering.BeginRead(group);
                foreach (var item in group.ListItems)
                    foreach (var entry in ReadNoteEntries(item.Blocks, context))
                        yield return entry;
            }
            else if (block is Section section)
                foreach (var entry in ReadNoteEntries(section.Blocks, kind))
                    yield return entry;
            else throw new InvalidDataException("La nota contiene un blocco non supportato, come una tabella annidata. Nessun contenuto viene scartato.");
        }
    }

    /// <summary>
    /// Formatting state of one note paragraph at capture time, used by ReadNoteParagraphs to tell
    /// edits from rendering differences.
    /// </summary>
    internal sealed record NoteParagraphSnapshot(
        Core.Paragraph Source, Core.Paragraph InitialRead,
        IReadOnlyDictionary<Run, InlineFormatting> Runs);

    /// <summary>
    /// Tag type marking a paragraph created only to hold an anchored image; Read and
    /// IsStandaloneImageParagraph test for this type.
    /// </summary>
    private sealed record ImageBlock(DocumentImage Image);
}
