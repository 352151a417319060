/*
 * Turns a paginated Braille document and a page selection into a print plan by repeating pages for
 * copies, then either appending one blank page per copy or giving every page a blank back.
 * ValidateSelectionSyntax checks copies, parity and range text without needing a document. Build
 * runs that check again, resolves the ranges against the document's real page numbers, filters by
 * parity, orders the pages, enforces the page and cell limits and only then assembles pages.
 * ValidateFrontOnlyPlan re-checks a document that Build produced in front-only mode.
 */
using System.Globalization;

namespace Talbelix.Documenti.Core.Braille;

public static class BraillePrintPlanBuilder
{
    /// <summary>
    /// Appended to the warning when Build adds a blank page at the end of each copy.
    /// </summary>
    internal const string CopySeparatorsInstruction =
        "Mantieni attive le facciate bianche sul dispositivo affinché ogni copia inizi su un foglio nuovo.";

    /// <summary>
    /// Appended to the warning when Build gives every page a blank back in front-only mode.
    /// </summary>
    internal const string BlankBacksInstruction =
        "Mantieni la modalità fronte-retro sul dispositivo e disattiva la soppressione delle pagine bianche e l’imposizione a fascicolo.";

    public const int MaximumCopies = 20;
    /// <summary>
    /// Counted after copies, separators and blank backs are included.
    /// </summary>
    public const int MaximumPagesPerJob = 1000;
    public const long MaximumCellsPerJob = 10_000_000;
    public const int MaximumJobBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Checks only the shape of the range text, not whether the pages exist. An empty or whitespace
    /// range means all pages. Ranges may come in any order but must not overlap, so "5,1-3" passes
    /// and "1-3,3" fails.
    /// </summary>
    public static void ValidateSelectionSyntax(BraillePrintSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        if (selection.Copies is < 1 or > MaximumCopies ||
            !Enum.IsDefined(selection.Parity) ||
            selection.PageRange is null || selection.PageRange.Length > 10_000)
            throw new BraillePreparationException($"Specificare da 1 a {MaximumCopies} copie e un intervallo valido.");
        if (string.IsNullOrWhiteSpace(selection.PageRange))
            return;
        var ranges = new List<(int First, int Last)>();
        foreach (var part in selection.PageRange.Split(','))
        {
            var bounds = part.Trim().Split('-');
            // A part such as "1-2-3" gives three bounds and is rejected. A part such as "-3"
            // leaves an empty first token, which ParsePageNumber rejects.
            if (bounds.Length is < 1 or > 2)
                throw new BraillePreparationException("Intervallo pagina non valido.");
            var first = ParsePageNumber(bounds[0]);
            var last = bounds.Length == 1 ? first : ParsePageNumber(bounds[1]);
            // Caps one range at a span of 10,000 pages.
            if (last < first || (long)last - first > 10_000)
                throw new BraillePreparationException("Intervallo invertito o troppo ampio.");
            ranges.Add((first, last));
        }
        // Once the ranges are sorted by first page, any overlap shows up between neighbours. For
        // "1-3,2", (2,2) follows (1,3) and 2 <= 3 fails.
        var sorted = ranges.OrderBy(r => r.First).ToArray();
        for (var i = 1; i < sorted.Length; i++)
            if (sorted[i].First <= sorted[i - 1].Last)
                throw new BraillePreparationException("Pagine ripetute o intervalli sovrapposti. Per ripetere pagine usare il numero di copie.");
    }

    public static BraillePrintPlan Build(PaginatedBraille document, BraillePrintSelection selection) =>
        Build(document, selection, frontOnlyInterpoint: false);

    public static BraillePrintPlan Build(
        PaginatedBraille document,
        BraillePrintSelection selection,
        bool frontOnlyInterpoint)
    {
        // The selection is validated again here because Build is public and can be called without
        // a prior syntax check.
        BrailleExportService.ValidateDocument(document);
        ArgumentNullException.ThrowIfNull(selection);
        ValidateSelectionSyntax(selection);
        // Duplicate page numbers shrink the set, so a count mismatch exposes them.
        var availablePages = document.Pages.Select(p => p.Number).ToHashSet();
        if (availablePages.Count != document.Pages.Count)
            throw new BraillePreparationException(
                "Il documento di partenza contiene numeri pagina duplicati. " +
                "Preparare il piano da un'anteprima originale.");
        var requested = ParseRanges(selection.PageRange, availablePages);
        // Keeps document order and tests parity against the original page number, not the position
        // in the list.
        var selected = document.Pages
            .Where(p => requested.Contains(p.Number) && selection.Parity switch
            {
                BraillePageParity.Odd => p.Number % 2 != 0,
                BraillePageParity.Even => p.Number % 2 == 0,
                _ => true
            })
            .ToList();
        if (selection.ReverseOrder)
            selected.Reverse();
        if (selected.Count == 0)
            throw new BraillePreparationException("L'intervallo e il filtro pari/dispari non selezionano alcuna pagina.");
        // Refuses documents that Build already planned, which carry FrontOnlySourcePages or
        // separator pages, so blanks are never added twice.
        if (document.FrontOnlySourcePages is not null ||
            document.Pages.Any(p => p.IsCopySeparator))
            throw new BraillePreparationException(
                "Il piano contiene già facciate bianche aggiunte. " +
                "Usa le pagine originali per una nuova composizione.");
        // A separator is needed only when a collated duplex copy ends on a front. For pages 1,2,3
        // with two copies, the pairs (1,2),(3) are valid and the odd count would make copy two
        // start on the back of page 3. The int.MaxValue test keeps the separator number from
        // overflowing.
        var addCopySeparators =
            !frontOnlyInterpoint &&
            document.Options.Duplex &&
            selection.Collate &&
            selection.Copies > 1 &&
            selected.Count % 2 == 1 &&
            selected[^1].Number < int.MaxValue &&
            IsDuplexPairSequence(selected);
        // checked throws on overflow instead of wrapping the page count.
        var sourcePageBudget = checked(selected.Count * selection.Copies);
        // Example: 3 pages and 2 copies give 6 source pages, 12 in front-only mode, or 8 with
        // separators.
        var plannedPages = frontOnlyInterpoint
            ? sourcePageBudget * 2
            : sourcePageBudget + (addCopySeparators ? selection.Copies : 0);
        // Cells are pages times cells per line times lines. The long cast keeps the product from
        // overflowing int.
        if (plannedPages > MaximumPagesPerJob ||
            (long)plannedPages * document.Options.CellsPerLine * document.Options.LinesPerPage > MaximumCellsPerJob)
            throw new BraillePreparationException(
                $"Il lavoro supera i limiti: {MaximumPagesPerJob} pagine o {MaximumCellsPerJob} celle, copie comprese.");
        // In front-only mode this list holds only the source pages, and the blanks are added later
        // to a second list.
        var planned = new List<BraillePage>(frontOnlyInterpoint ? sourcePageBudget : plannedPages);
        if (selection.Collate)
        {
            // The same separator instance, numbered one past the last selected page, closes every
            // copy.
            var separator = addCopySeparators
                ? new BraillePage(selected[^1].Number + 1, BlankRows(document.Options, "retro di fine copia"))
                {
                    IsCopySeparator = true
                }
                : null;
            for (var copy = 0; copy < selection.Copies; copy++)
            {
                planned.AddRange(selected);
                if (separator is not null)
                    planned.Add(separator);
            }
        }
        else
        {
            // Uncollated copies repeat each page in place: 1,1,2,2 rather than 1,2,1,2.
            foreach (var page in selected)
                for (var copy = 0; copy < selection.Copies; copy++)
                    planned.Add(page);
        }
        var warnings = new[]
        {
            "Il piano conserva i numeri e le celle delle pagine originali. La numerazione non riparte da uno.",
            "Copie, ordine e fascicolazione sono realizzati ripetendo le pagine nel file, senza comandi proprietari alla stampante.",
            "Pari/dispari si riferisce al numero originale di pagina. La disposizione fisica fronte/retro dipende dal dispositivo e richiede prova.",
            "Il profilo BRF generico non certifica alcuna stampante. Prima dell'invio controllare encoding, carta, margini e dimensioni."
        };
        // Separators are skipped, so the list follows the planned source pages, repeats included.
        var originalPageNumbers = Array.AsReadOnly(
            planned.Where(p => !p.IsCopySeparator).Select(p => p.Number).ToArray());
        // The separator warning goes both into the document's own warnings and into the plan's
        // warnings.
        if (addCopySeparators)
        {
            var warning =
                $"Aggiunte {selection.Copies} facciate bianche, una alla fine di ogni copia. " +
                CopySeparatorsInstruction;
            return new BraillePrintPlan(
                document with
                {
                    Pages = planned.AsReadOnly(),
                    Warnings = document.Warnings.Append(warning).ToArray()
                },
                selection,
                originalPageNumbers,
                warnings.Append(warning).ToArray());
        }
        if (!frontOnlyInterpoint)
            return new BraillePrintPlan(
                document with { Pages = planned.AsReadOnly() },
                selection,
                originalPageNumbers,
                warnings);
        // Front-only mode renumbers every page from 1. Fronts get odd numbers and the blank backs
        // get even ones, which is the layout ValidateFrontOnlyPlan later expects.
        var blankOptions = document.Options;
        var blank = BlankRows(blankOptions, "retro bianco");
        var expanded = new List<BraillePage>(plannedPages);
        foreach (var page in planned)
        {
            // Count is read before Add, so a front lands on an odd number and its blank on the
            // next even one.
            expanded.Add(page with { Number = expanded.Count + 1 });
            expanded.Add(new BraillePage(expanded.Count + 1, blank));
        }
        // Each source page becomes one sheet, so the sheet count equals sourcePageBudget.
        var blankBacksWarning =
            $"Solo fronte su dispositivo fronte-retro: {sourcePageBudget} fogli, con il retro di ogni foglio bianco. " +
            BlankBacksInstruction;
        var postWarnings = warnings.Append(blankBacksWarning).ToArray();
        return new BraillePrintPlan(
            document with
            {
                Options = blankOptions with { Duplex = true, FirstPageNumber = 1 },
                Pages = expanded.AsReadOnly(),
                FrontOnlySourcePages = originalPageNumbers,
                Warnings = document.Warnings.Append(blankBacksWarning).ToArray()
            },
            selection,
            originalPageNumbers,
            postWarnings);
    }

    /// <summary>
    /// Fills every row with U+2800, the empty Braille pattern, numbering the rows from 1 to
    /// LinesPerPage and tagging each with the given role.
    /// </summary>
    private static IReadOnlyList<BrailleRow> BlankRows(BrailleLayoutOptions options, string role)
    {
        var blank = new string('\u2800', options.CellsPerLine);
        return Array.AsReadOnly(Enumerable.Range(1, options.LinesPerPage)
            .Select(number => new BrailleRow(number, blank, role, null, 0, 0)).ToArray());
    }

    /// <summary>
    /// True when every page at an even index has an odd number and the page after it has the next
    /// number, so the list forms front/back sheets. A trailing single odd page is allowed: [1,2,3]
    /// is true, while [2,3] and [1,3] are false.
    /// </summary>
    internal static bool IsDuplexPairSequence(IReadOnlyList<BraillePage> pages)
    {
        for (var i = 0; i < pages.Count; i += 2)
            if (pages[i].Number % 2 != 1 ||
                (i + 1 < pages.Count &&
                 pages[i + 1].Number != pages[i].Number + 1L))
                return false;
        return true;
    }

    /// <summary>
    /// Returns null for a document that is not a front-only plan or that passes every check, and an
    /// error message otherwise. When pageFitsMedia is true it returns the imposition message.
    /// </summary>
    internal static string? ValidateFrontOnlyPlan(PaginatedBraille document, bool pageFitsMedia)
    {
        var source = document.FrontOnlySourcePages;
        if (source is null)
            return null;
        if (pageFitsMedia)
            return "Il piano con retri bianchi richiede un profilo senza imposizione a fascicolo.";
        // Example of a valid plan: 6 pages numbered 1 to 6, with pages 2, 4 and 6 all blank and 3
        // source numbers, all of them positive.
        if (!document.Options.Duplex ||
            source.Count != document.Pages.Count / 2 ||
            document.Pages.Count % 2 != 0 ||
            source.Any(p => p < 1) ||
            document.Pages.Where((page, index) =>
                    page.Number != index + 1L || (page.Number % 2 == 0 &&
                    page.Rows.Any(row => row.Cells.Any(c => c != '\u2800'))))
                .Any())
            return "Il piano a fronte singolo contiene facciate mancanti o un retro con celle impresse. " +
                   "Ricrea il piano dalla sorgente.";
        return null;
    }

    /// <summary>
    /// An empty range returns the available set itself. Otherwise each listed number must exist and
    /// may appear only once across all ranges.
    /// </summary>
    private static HashSet<int> ParseRanges(string? ranges, HashSet<int> available)
    {
        if (string.IsNullOrWhiteSpace(ranges))
            return available;
        var values = new HashSet<int>();
        foreach (var part in ranges.Split(','))
        {
            var bounds = part.Trim().Split('-');
            if (bounds.Length is < 1 or > 2)
                throw new BraillePreparationException("Intervallo pagina non valido.");
            var first = ParseOriginalPageNumber(bounds[0]);
            var last = bounds.Length == 1 ? first : ParseOriginalPageNumber(bounds[1]);
            if (last < first || (long)last - first > 10_000)
                throw new BraillePreparationException("Intervallo invertito o troppo ampio.");
            // Breaking when n equals last, rather than testing n <= last, keeps n from wrapping
            // past int.MaxValue.
            for (var n = first; ; n++)
            {
                if (!available.Contains(n))
                    throw new BraillePreparationException($"La pagina originale {n} non esiste nell'anteprima.");
                if (!values.Add(n))
                    throw new BraillePreparationException(
                        $"La pagina {n} è ripetuta nell'intervallo. Per ripetere pagine usare il numero di copie.");
                if (n == last)
                    break;
            }
        }
        return values;
    }

    /// <summary>
    /// NumberStyles.None allows only digits, with no sign, inner spaces or separators. Zero is
    /// rejected. This variant serves ValidateSelectionSyntax.
    /// </summary>
    internal static int ParsePageNumber(string token)
    {
        if (!int.TryParse(token.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0)
            throw new BraillePreparationException(
                "Intervallo non valido: usare numeri Braille dell'anteprima, per esempio 1-3,5.");
        return value;
    }

    /// <summary>
    /// Same parsing as ParsePageNumber with a different message, used when Build resolves pages
    /// against the document.
    /// </summary>
    internal static int ParseOriginalPageNumber(string token)
    {
        if (!int.TryParse(token.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0)
            throw new BraillePreparationException(
                "Intervallo non valido. Usare numeri originali, per esempio 1-3,5.");
        return value;
    }
}
