/*
 * Lays Braille text out on fixed-size pages. It checks the options and word-wraps each source line
 * at blank cells within the usable width. It then fills each page in this order: top margin, an
 * optional header, a fixed count of text rows padded with filler rows, an optional right-aligned
 * page number, and the bottom margin. Every wrapped piece keeps its 1-based source line and offset
 * so each row can be traced back, and every row is padded to exactly CellsPerLine cells.
 */
namespace Talbelix.Documenti.Core.Braille;

public static class BraillePaginator
{
    private const char Blank = '⠀';

    public static PaginatedBraille Paginate(BraillePreview preview, BrailleLayoutOptions options, string translatedHeader = "", Func<int, string>? pageNumberTranslator = null)
    {
        ValidateOptions(options);
        if (translatedHeader.Any(IsOutsideBraille)) throw new BraillePreparationException("La pagina contiene caratteri diversi da celle Braille Unicode.");
        // This is the usable text width. With 40 cells and margins of 2 and 1, it is 37.
        int width = options.CellsPerLine - options.LeftMargin - options.RightMargin;
        if (translatedHeader.Length > width) throw new BraillePreparationException("Intestazione troppo lunga: ridurla o ampliare la pagina.");
        if (options.PageNumbers && pageNumberTranslator is null) throw new BraillePreparationException("I numeri di pagina richiedono una traduzione Liblouis esplicita.");
        // These are the rows left for text. With 25 lines, top and bottom margins of 1, a header
        // and page numbers, 25-1-1-1-1 leaves 21.
        int contentLimit = options.LinesPerPage - options.TopMargin - options.BottomMargin - (translatedHeader.Length > 0 ? 1 : 0) - (options.PageNumbers ? 1 : 0);
        if (contentLimit < 1) throw new BraillePreparationException("I margini, l'intestazione e il piè di pagina non lasciano righe per il testo.");

        var wrapped = new List<(string Text, int Source, int Offset)>();
        string[] sourceLines = preview.UnicodeText.Split('\n');
        for (int lineIndex = 0; lineIndex < sourceLines.Length; lineIndex++)
        {
            string source = sourceLines[lineIndex];
            if (source.Any(IsOutsideBraille)) throw new BraillePreparationException("La pagina contiene caratteri diversi da celle Braille Unicode.");
            // An empty source line becomes an empty row, so blank lines survive pagination.
            if (source.Length == 0) { wrapped.Add(("", lineIndex + 1, 0)); continue; }
            for (int offset = 0; offset < source.Length;)
            {
                // If the remainder fits, it is taken whole.
                if (source.Length - offset <= width) { wrapped.Add((source[offset..], lineIndex + 1, offset)); break; }
                // If the cell just past the window is blank, the break lands exactly at the width,
                // and that blank starts the next piece.
                int cut = source[offset + width] == Blank ? width : -1;
                // Otherwise the loop scans back for the last blank inside the window and cuts just
                // after it. With width 5 and a blank only at index 2, cut is 3.
                for (int index = width; index >= 1 && cut < 0; index--)
                    if (source[offset + index - 1] == Blank) cut = index;
                // A word longer than the width is never split; the whole call fails instead.
                if (cut < 0) throw new BraillePreparationException($"La riga sorgente {lineIndex + 1} contiene una parola Braille oltre {width} celle. Nessuna cella è stata tagliata; ampliare la pagina o rivedere il testo.");
                wrapped.Add((source[offset..(offset + cut)], lineIndex + 1, offset));
                offset += cut;
            }
        }
        if (wrapped.Count > 200000) throw new BraillePreparationException("Troppe righe nell'impaginazione.");

        var pages = new List<BraillePage>();
        for (int start = 0; start < wrapped.Count;)
        {
            // The page count is capped at 10000. Checked arithmetic on the next line throws
            // instead of wrapping.
            if (pages.Count >= 10000) throw new BraillePreparationException("Impaginazione oltre il limite di diecimila pagine.");
            int pageNumber = checked(options.FirstPageNumber + pages.Count);
            var rows = new List<BrailleRow>();
            // This helper pads the content with LeftMargin blanks on the left and with
            // width-minus-length plus RightMargin blanks on the right, so each row is CellsPerLine
            // long. Rows are numbered from 1 in the order they are added, so the call order below
            // fixes the row numbers.
            void AddRow(string content, string role, int? source = null, int sourceOffset = 0)
            {
                string cells = new string(Blank, options.LeftMargin) + content + new string(Blank, width - content.Length + options.RightMargin);
                // Only text rows record a source and a content length; all other rows record 0.
                rows.Add(new(rows.Count + 1, cells, role, source, sourceOffset, source is null ? 0 : content.Length));
            }
            for (int i = 0; i < options.TopMargin; i++) AddRow("", "margine");
            if (translatedHeader.Length > 0) AddRow(translatedHeader, "intestazione");
            for (int i = 0; i < contentLimit; i++)
            {
                // Past the last wrapped row, filler rows keep every page the same height.
                if (start + i < wrapped.Count) { var (text, source, offset) = wrapped[start + i]; AddRow(text, "testo", source, offset); }
                else AddRow("", "riempimento");
            }
            if (options.PageNumbers)
            {
                // The caller's translator runs once per page, and its output is checked like any
                // other text.
                string translatedNumber = pageNumberTranslator!(pageNumber);
                EnsureBrailleOnly(translatedNumber);
                if (translatedNumber.Length > width) throw new BraillePreparationException("Il numero di pagina non entra nel piè di pagina.");
                // The number is right-aligned in the text area. A 3-cell number in width 37 gets
                // 34 leading blanks.
                AddRow(new string(Blank, width - translatedNumber.Length) + translatedNumber, "numero pagina");
            }
            for (int i = 0; i < options.BottomMargin; i++) AddRow("", "margine");
            pages.Add(new(pageNumber, rows.AsReadOnly()));
            // Advancing by contentLimit puts each wrapped row on exactly one page.
            start += contentLimit;
        }
        return new(options, pages.AsReadOnly(), preview.Report,
        [
            "Impaginazione sperimentale per celle e parole; tutte le celle e le righe vuote sono conservate.",
            "Le interruzioni sono collocate sulle celle vuote; non si applica sillabazione né verifica dei codici editoriali.",
            "Profili, indicatori contestuali fra righe/pagine e risultato tattile richiedono revisione umana prima dell'uso."
        ]);
    }

    public static void ValidateOptions(BrailleLayoutOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // This rejects sizes out of range, negative margins, margins that together fill the page,
        // a first page number outside 1 to 1,000,000, and a null header or one over 1000
        // characters.
        if (options.CellsPerLine is < 4 or > 200 || options.LinesPerPage is < 3 or > 100 || options.LeftMargin < 0 || options.RightMargin < 0 || options.TopMargin < 0 || options.BottomMargin < 0 || options.LeftMargin >= options.CellsPerLine || options.RightMargin >= options.CellsPerLine || options.TopMargin >= options.LinesPerPage || options.BottomMargin >= options.LinesPerPage || options.LeftMargin + options.RightMargin >= options.CellsPerLine || options.TopMargin + options.BottomMargin >= options.LinesPerPage || options.FirstPageNumber is < 1 or > 1_000_000 || options.Header is null || options.Header.Length > 1000)
            throw new BraillePreparationException("Dimensioni, margini o numerazione della pagina non validi.");
    }

    internal static void EnsureBrailleOnly(string text)
    {
        if (text.Any(IsOutsideBraille)) throw new BraillePreparationException("La pagina contiene caratteri diversi da celle Braille Unicode.");
    }

    /// <summary>
    /// Only the Unicode Braille Patterns block U+2800 to U+28FF counts as Braille, so an ordinary
    /// space is rejected.
    /// </summary>
    private static bool IsOutsideBraille(char character) => character is < '\u2800' or > '\u28ff';
}
