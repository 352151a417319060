/*
 * Lays out a paginated braille document as a folded booklet. Plan groups pages into signatures and
 * gives each sheet four page numbers, two per face. Prepare builds a new document whose pages are
 * the sheet faces; each row joins the rows of two source pages side by side, with two blank cells
 * between them. Compose is a shortcut that keeps only that document, and BrailleBookletOutput adds
 * a readable summary of the chosen sheets.
 */
using System.Text.Json;
using System.Xml.XPath;

namespace Talbelix.Documenti.Core.Braille;

public sealed record BrailleBookletSheet(int Number, int Signature, int? FrontLeft, int? FrontRight, int? BackLeft, int? BackRight)
{
    public override string ToString()
    {
        static string FormatSide(int? page)
        {
            return page?.ToString() ?? "vuota";
        }

        return
            $"Foglio {Number}, gruppo {Signature}. Fronte: a sinistra {FormatSide(FrontLeft)}, a destra {FormatSide(FrontRight)}. " +
            $"Retro: a sinistra {FormatSide(BackLeft)}, a destra {FormatSide(BackRight)}.";
    }
}

public sealed record BrailleBookletOutput(
    PaginatedBraille Document,
    IReadOnlyList<BrailleBookletSheet> Sheets,
    int TotalSheets)
{
    public string Describe() =>
        $"Fogli preparati: {Sheets.Count} su {TotalSheets}. {Document.Options.CellsPerLine} celle per facciata, {Document.Options.LinesPerPage} righe. " +
        "Controlla il verso del retro e la piega su un foglio di prova.\n" + string.Join("\n", Sheets);
}

public static class BrailleBooklet
{
    /// <summary>
    /// Passed as pagesPerSignature to put all pages in one signature.
    /// </summary>
    public const int WholeBooklet = 0;

    /// <summary>Piano dei fogli: sul fronte esterno l'ultima e la prima pagina del gruppo, due pagine per facciata.</summary>
    public static IReadOnlyList<BrailleBookletSheet> Plan(PaginatedBraille source, int pagesPerSignature)
    {
        BrailleExportService.ValidateDocument(source);
        if (pagesPerSignature is not WholeBooklet and not 8 and not 16)
            throw new BraillePreparationException("Scegli un fascicolo intero oppure gruppi da 8 o 16 pagine.");
        if (source.Pages.Count > 1000 || source.Pages.Select(static page => page.Number).Distinct().Count() != source.Pages.Count)
            throw new BraillePreparationException("Per il fascicolo servono al massimo 1000 pagine con numeri univoci.");
        var plan = new List<BrailleBookletSheet>();
        // Each sheet carries four pages, so a whole booklet rounds the page count up to a multiple
        // of four: 10 pages give one signature of 12.
        int signature = pagesPerSignature == WholeBooklet
            ? (source.Pages.Count + 3) / 4 * 4
            : pagesPerSignature;
        int signatureNumber = 1;
        for (int start = 0; start < source.Pages.Count; start += signature, signatureNumber++)
        {
            int available = Math.Min(signature, source.Pages.Count - start);
            // For a signature of 8, sheet 0 gets indices 7 and 0 on the front and 1 and 6 on the
            // back. Sheet 1 gets 5 and 2, then 3 and 4, so folding the nested sheets restores
            // reading order.
            for (int sheet = 0; sheet < signature / 4; sheet++)
            {
                int outer = sheet * 2;
                plan.Add(new BrailleBookletSheet(
                    plan.Count + 1,
                    signatureNumber,
                    Page(signature - 1 - outer),
                    Page(outer),
                    Page(outer + 1),
                    Page(signature - 2 - outer)));
            }
            continue;

            // Indices past the pages left in the last signature give null, which becomes a blank
            // side.
            int? Page(int index) => index < available ? source.Pages[start + index].Number : null;
        }
        return plan.AsReadOnly();
    }

    public static PaginatedBraille Compose(PaginatedBraille source, int pagesPerSignature, int? sheetNumber = null) =>
        Prepare(source, pagesPerSignature, sheetNumber).Document;

    public static BrailleBookletOutput Prepare(PaginatedBraille source, int pagesPerSignature, int? sheetNumber = null)
    {
        var plan = Plan(source, pagesPerSignature);
        int pageWidth = source.Options.CellsPerLine;
        int height = source.Options.LinesPerPage;
        // Two page widths plus the two blank separator cells, so 40-cell pages make an 82-cell
        // face.
        int width = pageWidth * 2 + 2;
        if (width > 200)
            throw new BraillePreparationException("Le due pagine affiancate superano le 200 celle per facciata.");
        if (sheetNumber is not null && (sheetNumber < 1 || sheetNumber > plan.Count))
            throw new BraillePreparationException($"Scegli un foglio da 1 a {plan.Count}.");
        IReadOnlyList<BrailleBookletSheet> selected = sheetNumber is null
            ? plan
            : [plan[sheetNumber.Value - 1]];
        // Counts two faces per selected sheet, each width by height cells. The product is taken in
        // long so that it cannot overflow before the comparison.
        if ((long)selected.Count * 2 * width * height > 10_000_000)
            throw new BraillePreparationException("Il fascicolo supera il limite di celle. Esporta gruppi più piccoli o un foglio.");
        // Keyed by page number, which Plan has already checked to be unique.
        var original = source.Pages.ToDictionary(static page => page.Number);
        var pages = new List<BraillePage>(selected.Count * 2);
        foreach (var sheet in selected)
        {
            // Sheet n becomes output pages 2n-1 (front) and 2n (back), so a single selected sheet
            // keeps its position numbers.
            pages.Add(Compose(sheet.Number * 2 - 1, sheet.FrontLeft, sheet.FrontRight));
            pages.Add(Compose(sheet.Number * 2, sheet.BackLeft, sheet.BackRight));
        }
        var options = new BrailleLayoutOptions(width, height, 0, 0, 0, 0, "", false, true, pages[0].Number);
        return new BrailleBookletOutput(
            new PaginatedBraille(
                options,
                pages.AsReadOnly(),
                source.TranslationReport,
                source.Warnings.Concat(["Pagine affiancate a due celle di distanza. Verificare formato carta e orientamento del retro sulla stampante."]).ToArray()),
            selected,
            plan.Count);

        BraillePage Compose(int number, int? leftPage, int? rightPage)
        {
            var rows = new List<BrailleRow>(height);
            for (int row = 0; row < height; row++)
            {
                rows.Add(new BrailleRow(
                    row + 1,
                    Side(leftPage) + new string('⠀', 2) + Side(rightPage),
                    "facciata del fascicolo"));
                continue;

                string Side(int? page) =>
                    (page is { } pageNumber ? original[pageNumber].Rows[row].Cells : "").PadRight(pageWidth, '⠀');
            }
            return new BraillePage(number, rows.AsReadOnly());
        }
    }
}
