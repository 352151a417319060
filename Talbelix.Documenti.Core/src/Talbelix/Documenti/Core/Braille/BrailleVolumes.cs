/*
 * Splits a paginated Braille document into volumes, either at paragraphs flagged as volume starts
 * or in blocks of a page limit pulled back to a page that opens an indexed title. Plan works from
 * the page rows and the paragraph flags. PlanWithFrontMatter calls Plan with shrinking body sizes
 * and gives each volume a frontispiece and an index, built from the title rows found by IndexRows
 * and laid out by IndexDocument. Without flagged starts, it keeps shrinking until front matter
 * plus body fit the limit. GuidedPageLimit is set only when flagged starts decide the split.
 */
namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Divide un documento Braille in volumi con frontespizio e indice come documenti Braille distinti.
/// </summary>
public static class BrailleVolumes
{
    /// <summary>
    /// Sets how an index line is laid out: Part lines are centred after a blank line, Secondary
    /// lines are indented two cells, and Ordinary lines stay as translated.
    /// </summary>
    private enum IndexStyle
    {
        Ordinary,
        Part,
        Secondary
    }

    private sealed record IndexLine(string Text, IndexStyle Style = IndexStyle.Ordinary);

    /// <summary>
    /// Compone automaticamente frontespizio e indici senza superare il limite scelto.
    /// La ricerca usa corpi a dimensione decrescente finché frontespizio, indice e corpo stanno nel limite.
    /// </summary>
    public static BrailleVolumePlan PlanWithFrontMatter(
        PaginatedBraille document,
        DocumentContent source,
        int maximumPages,
        LibLouisConfiguration configuration)
    {
        if (maximumPages is < 3 or > 1000)
            throw new BraillePreparationException(
                "Con frontespizio e indice scegli da 3 a 1000 pagine per volume.");

        // Riserva minima: una pagina per frontespizio e indice. Le pagine aggiunte agli indici
        // riducono progressivamente quella assegnata ai contenuti, con ripartizione ricalcolata.
        var minimumContentSize = maximumPages - 2;
        // Front matter is paginated without a header or page numbers and is numbered from 1, apart
        // from the body's numbering.
        var layout = document.Options with { Header = "", PageNumbers = false, FirstPageNumber = 1 };
        var title = string.IsNullOrWhiteSpace(source.Title) ? "Documento Braille" : source.Title.Trim();
        // Title rows are collected once from the whole document, and their page numbers are body
        // page numbers, matched below against each volume's page range.
        var indexRows = IndexRows(document, source);
        var hasVolumeStarts = source.Paragraphs.Any(paragraph => paragraph.BrailleVolumeBreakBefore);
        var preparation = new BraillePreparationService();
        Func<string, PaginatedBraille> paginateFrontMatter = text => BraillePaginator.Paginate(
            preparation.Prepare(text, configuration), layout);
        // Each pass replans the bodies, because the number of volumes changes the frontispiece
        // text and the general index of volume 1, so the front matter must be measured again.
        while (minimumContentSize > 0)
        {
            var plan = Plan(document, source, minimumContentSize);
            var volumes = new List<BrailleVolumePart>(plan.Volumes.Count);
            var largestFrontMatter = 0;
            var guidedBodiesFit = true;
            foreach (var part in plan.Volumes)
            {
                var frontispieceText =
                    $"{title}\nVolume {part.Number} di {plan.Volumes.Count}";
                var frontispiece = paginateFrontMatter(frontispieceText);
                var lines = new List<IndexLine>
                {
                    new(part.Number == 1 ? "Indice generale" : $"Indice del volume {part.Number}")
                };
                // Il primo volume riporta l'indice generale, gli altri solo il proprio.
                var indexedParts = part.Number == 1
                    ? plan.Volumes
                    : new[] { part };
                foreach (var indexedPart in indexedParts)
                {
                    var start = indexedPart.Body.Pages[0].Number;
                    var end = indexedPart.Body.Pages[^1].Number;
                    lines.Add(new IndexLine($"Volume {indexedPart.Number}: pagine {start}-{end}"));
                    foreach (var (page, text, style) in indexRows
                                 .Where(row => row.Page >= start && row.Page <= end))
                    {
                        // Part rows carry no page reference, and every other row ends with ",
                        // pagina" and its page.
                        lines.Add(new IndexLine(
                            style == IndexStyle.Part ? text : $"{text}, pagina {page}",
                            style));
                    }
                }
                var tableOfContents = IndexDocument(lines, layout, preparation, configuration);
                var frontMatter = frontispiece with
                {
                    Pages = frontispiece.Pages.Concat(tableOfContents.Pages)
                        .Select((page, index) => page with { Number = index + 1 }).ToArray()
                };
                volumes.Add(part with { FrontMatter = frontMatter });
                largestFrontMatter = Math.Max(largestFrontMatter, frontMatter.Pages.Count);
                if (frontMatter.Pages.Count + part.Body.Pages.Count > maximumPages)
                    guidedBodiesFit = false;
            }
            if (!hasVolumeStarts && !guidedBodiesFit)
            {
                // The body size drops by at least one page and by enough to hold the largest front
                // matter seen. With a limit of 10, a body of 8 and front matter of 4, the next
                // size is min(7, 6) = 6. A size of zero or less ends the loop with the exception
                // below.
                var nextSize = Math.Min(minimumContentSize - 1, maximumPages - largestFrontMatter);
                minimumContentSize = nextSize;
                continue;
            }
            // With flagged volume starts, the first plan is returned even when a volume goes over
            // the limit, and the limit is only recorded in GuidedPageLimit.
            return new BrailleVolumePlan(volumes.AsReadOnly())
            {
                GuidedPageLimit = hasVolumeStarts ? maximumPages : null
            };
        }
        throw new BraillePreparationException(
            "Frontespizio e indice non lasciano spazio al testo. Aumenta il limite di pagine per volume o usa una griglia più grande.");
    }

    /// <summary>
    /// The whole index text is prepared once. When any line is styled, each styled row is wrapped
    /// on its own and realigned before the final pagination with the given layout.
    /// </summary>
    private static PaginatedBraille IndexDocument(
        IReadOnlyList<IndexLine> lines,
        BrailleLayoutOptions layout,
        BraillePreparationService preparation,
        LibLouisConfiguration configuration)
    {
        var text = string.Join("\n", lines.Select(line => line.Text));
        // I sommari conservano l'allineamento Braille segnalato dallo stile di ciascuna riga.
        var preview = preparation.Prepare(text, configuration);
        if (lines.All(line => line.Style == IndexStyle.Ordinary))
            return BraillePaginator.Paginate(preview, layout);

        // Row i is taken as the translation of lines[i], which relies on the prepared text keeping
        // one newline-separated row per input line.
        var textRows = preview.UnicodeText.Split('\n');
        var indentedLines = new List<string>();
        var width = layout.CellsPerLine - layout.LeftMargin - layout.RightMargin;
        for (var i = 0; i < lines.Count; i++)
        {
            var style = lines[i].Style;
            if (style == IndexStyle.Ordinary)
            {
                indentedLines.Add(textRows[i]);
                continue;
            }
            // I titoli secondari rientrano di due celle; quelli di parte sono centrati.
            var indent = style == IndexStyle.Secondary ? 2 : 0;
            if (width <= indent)
                throw new BraillePreparationException(
                    "La rientranza del titolo secondario Italbra richiede due celle e spazio per il testo. Aumenta la larghezza utile.");
            // This small layout, with no top or bottom margin and the left margin moved by the
            // indent, wraps the title into the narrower width. Only rows tied to a source line are
            // kept.
            var preparedLayout = layout with
            {
                LinesPerPage = 3,
                TopMargin = 0,
                BottomMargin = 0,
                LeftMargin = layout.LeftMargin + indent
            };
            var preparedTitle = BraillePaginator.Paginate(
                preview with { UnicodeText = textRows[i] }, preparedLayout);
            if (style == IndexStyle.Part) indentedLines.Add("");
            foreach (var row in preparedTitle.Pages.SelectMany(page => page.Rows)
                         .Where(row => row.SourceLine.HasValue))
            {
                // Only the title's own cells after the left margin are taken, and blank cells
                // (U+2800) are trimmed from both ends. Rows that turn out empty are dropped.
                var content = row.Cells.Substring(preparedLayout.LeftMargin, row.SourceCellCount)
                    .Trim('\u2800');
                if (content.Length == 0 && row.SourceCellCount > 0) continue;
                // As a centring example, a width of 30 and a 10-cell title give 10 leading blank
                // cells. Integer division puts an odd leftover cell on the right.
                var localIndent = style == IndexStyle.Part ? (width - content.Length) / 2 : indent;
                indentedLines.Add(new string('\u2800', localIndent) + content);
            }
        }
        // The realigned rows replace the prepared text and go through pagination with the full
        // layout.
        return BraillePaginator.Paginate(
            preview with { UnicodeText = string.Join("\n", indentedLines) }, layout);
    }

    /// <summary>
    /// Gives one entry per title paragraph, taken from the first page where its row at cell offset
    /// 0 appears, and the emitted set drops any later repeats.
    /// </summary>
    private static IReadOnlyList<(int Page, string Text, IndexStyle Style)> IndexRows(
        PaginatedBraille document,
        DocumentContent source)
    {
        var rows = new List<(int Page, string Text, IndexStyle Style)>();
        // With chapters within parts, Heading1 is Part, Heading2 is Ordinary and Heading3 is
        // Secondary. With only a title hierarchy, Heading1 is Ordinary and Heading2 is Secondary.
        // Otherwise only Heading1 is indexed, as Ordinary.
        var splitsByPart = source.Metadata?.ItalbraChaptersWithinParts == true;
        var sectionStyle = splitsByPart ? ParagraphStyle.Heading3 : ParagraphStyle.Heading2;
        var hasSections = splitsByPart || source.Metadata?.HasItalbraTitleHierarchy == true;
        var emitted = new HashSet<int>();
        foreach (var page in document.Pages)
        {
            foreach (var row in page.Rows)
            {
                if (row?.Role != "titolo" || row.SourceCellOffset != 0
                    || row.SourceParagraph is not { } number || number is < 1
                        || number > source.Paragraphs.Count || !emitted.Add(number)) continue;
                var paragraph = source.Paragraphs[number - 1];
                var style = splitsByPart && paragraph.Style == ParagraphStyle.Heading1
                    ? IndexStyle.Part
                    : hasSections && paragraph.Style == sectionStyle
                        ? IndexStyle.Secondary : IndexStyle.Ordinary;
                if (style != IndexStyle.Ordinary || IsIndexedTitle(source, paragraph))
                    rows.Add((page.Number, paragraph.Text.Replace('\r', ' ').Replace('\n', ' ').Trim(), style));
            }
        }
        return rows.AsReadOnly();
    }

    private static bool IsIndexedTitle(DocumentContent source, Paragraph paragraph) =>
        paragraph.Style == ParagraphStyle.Heading1
        || (paragraph.Style == ParagraphStyle.Heading2
            && source.Metadata?.ItalbraChaptersWithinParts == true);

    /// <summary>
    /// Rows with these roles, or with only blank cells, are not body text, so they cannot mark
    /// where a page's content begins.
    /// </summary>
    private static bool IsBodyRow(BrailleRow row) =>
        row.Role is not ("margine" or "intestazione" or "numero pagina" or "riempimento"
            or "riferimento pagina originale")
        && row.Cells.Any(cell => cell != '\u2800');

    /// <summary>
    /// Ricava i corpi Braille dalle cesure di pagina del documento sorgente.
    /// Quando il manoscritto non definisce inizi di volume, usa blocchi del limite scelto.
    /// </summary>
    public static BrailleVolumePlan Plan(
        PaginatedBraille document,
        DocumentContent source,
        int maximumPages)
    {
        ArgumentNullException.ThrowIfNull(source);
        BrailleExportService.ValidateDocument(document);
        if (maximumPages is < 1 or > 1000)
            throw new BraillePreparationException("Scegli da 1 a 1000 pagine Braille per volume.");
        var pages = document.Pages;
        // Page numbers must rise by exactly one, and the long addition avoids overflow when a
        // number is int.MaxValue.
        for (var i = 1; i < pages.Count; i++)
        {
            if (pages[i - 1].Number + 1L != pages[i].Number)
                throw new BraillePreparationException(
                    "Per dividere in volumi prepara le pagine Braille complete, consecutive e nell'ordine originale.");
        }
        // For each page index, holds the text of an indexed title that opens that page, or null.
        // It serves both as a split point and as the volume's title.
        var startsByPage = new string[pages.Count];
        var remainingStarts = source.Paragraphs
            .Select((paragraph, index) => new { paragraph, number = index + 1 })
            .Where(item => item.paragraph.BrailleVolumeBreakBefore)
            .Select(item => item.number)
            .ToHashSet();
        var hasVolumeStarts = remainingStarts.Count > 0;
        var rejectedStartStarts = new Queue<int>();
        var documentStartedByExplicitTitle = new HashSet<int>();
        for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            // A flagged paragraph counts only when it begins the first body row of a page. On the
            // first page it is used up without queuing a split, because volume 1 starts there
            // anyway.
            var firstRow = pages[pageIndex].Rows.FirstOrDefault(IsBodyRow);
            if (firstRow is { SourceCellOffset: 0, SourceParagraph: { } rowStart }
                && remainingStarts.Remove(rowStart) && pageIndex > 0)
                rejectedStartStarts.Enqueue(pageIndex);
            // A title already shown with non-blank cells on an earlier page does not mark this
            // page. The set is filled after this check, so a title first shown here still counts.
            if (firstRow is { Role: "titolo", SourceCellOffset: 0, SourceParagraph: { } title }
                && title is > 0 && title <= source.Paragraphs.Count
                && !documentStartedByExplicitTitle.Contains(title)
                && IsIndexedTitle(source, source.Paragraphs[title - 1]))
                startsByPage[pageIndex] = source.Paragraphs[title - 1].Text
                    .Replace('\r', ' ').Replace('\n', ' ').Trim();
            foreach (var row in pages[pageIndex].Rows)
            {
                if (row is not { Role: "titolo", SourceParagraph: { } number })
                    continue;
                // Un titolo già comparso con celle piene non apre di nuovo le pagine seguenti.
                if (row.Cells.Any(cell => cell != '\u2800'))
                    documentStartedByExplicitTitle.Add(number);
            }
        }
        if (remainingStarts.Count > 0)
            throw new BraillePreparationException(
                $"L’inizio di volume del paragrafo {remainingStarts.Min()} non coincide con l’inizio di una pagina del corpo. Controlla l’impaginazione prima di preparare i volumi.");
        var volumes = new List<BrailleVolumePart>();
        for (var first = 0; first < pages.Count;)
        {
            var last = Math.Min(first + maximumPages, pages.Count);
            if (hasVolumeStarts)
            {
                // Queued page indices rise and are above zero, so each volume gets at least one
                // page and the loop always moves forward.
                last = rejectedStartStarts.Count > 0
                    ? rejectedStartStarts.Dequeue()
                    : pages.Count;
            }
            else if (last != pages.Count)
            {
                // Anticipa la divisione alla pagina che apre un titolo.
                // Resta sempre almeno una pagina nel volume.
                for (var index = last; index > first; index--)
                {
                    if (startsByPage[index] is null) continue;
                    last = index;
                    break;
                }
            }
            // The check runs before a volume is added, so at most 128 volumes are made. The
            // message depends on whether flagged starts decided the split.
            if (volumes.Count == 128 && hasVolumeStarts)
                throw new BraillePreparationException(
                    "Il manoscritto supera il limite di 128 volumi. Controlla gli inizi di volume indicati.");
            if (volumes.Count == 128)
                throw new BraillePreparationException(
                    "La composizione produrrebbe oltre 128 volumi. Aumenta il limite per volume o dividi il documento di partenza.");
            var part = document with
            {
                Pages = Array.AsReadOnly(pages.Skip(first).Take(last - first).ToArray()),
                Options = document.Options with { FirstPageNumber = pages[first].Number }
            };
            volumes.Add(new BrailleVolumePart(volumes.Count + 1, startsByPage[first], part));
            first = last;
        }
        return new BrailleVolumePlan(volumes.AsReadOnly())
        {
            GuidedPageLimit = hasVolumeStarts ? maximumPages : null
        };
    }
}
