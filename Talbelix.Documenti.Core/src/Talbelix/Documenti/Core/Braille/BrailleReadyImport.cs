/*
 * Imports braille-ready files into a document of pages, each a list of rows of cells, and exports,
 * compares and pads such documents. The accepted inputs are UTF-8 Unicode braille, North American
 * ASCII BRF, .COD-table files and WinTalBra proofs decoded through a legend. Every public reader
 * funnels into the private Read. Read buffers the whole stream under a byte cap, decodes bytes to
 * text by encoding, and checks every character and size limit. It then splits pages on form feeds
 * and rows on line feeds, and for BRF maps each ASCII cell to a Unicode dot pattern through
 * liblouis. The export, comparison and grid methods first pass every document through Validate, so
 * limits and cell ranges are re-checked on any document handed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BrailleColumnTablePreparation;

namespace Talbelix.Documenti.Core.Braille;

public static class BrailleReadyImport
{
    /// <summary>
    /// Cap on raw input bytes: 4 × 1024 × 1024 = 4,194,304. Read checks it before writing each
    /// chunk.
    /// </summary>
    public const int MaximumBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Counts only cell characters; line feeds, carriage returns and form feeds are not cells.
    /// </summary>
    public const int MaximumCells = 1_000_000;
    /// <summary>
    /// Read first bounds raw line breaks by twice this value, because CRLF counts as two breaks. It
    /// then bounds the real rows after splitting.
    /// </summary>
    public const int MaximumRows = 100_000;
    public const int MaximumPages = 10_000;
    /// <summary>
    /// Bounds columns × rows × pages in ToGrid; 40 × 25 × 2,000 = 2,000,000 is exactly allowed.
    /// </summary>
    public const int MaximumGridCells = 2_000_000;

    public static BrailleReadyDocument Read(
        Stream source,
        BrailleReadyEncoding encoding,
        LibLouisConfiguration? configuration = null) => Read(source, encoding, configuration, null, null, null);

    /// <summary>
    /// The .COD path requires a table up front; Read would also reject the WinTalBraCod6 encoding
    /// without one.
    /// </summary>
    public static BrailleReadyDocument ReadCod(Stream source, BrailleCodTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        return Read(source, BrailleReadyEncoding.WinTalBraCod6, null, table, null, null);
    }

    /// <summary>
    /// Both the legend and the options are required. The options give the legend's encoding and the
    /// page count that the decoded proof must match exactly.
    /// </summary>
    public static BrailleReadyDocument ReadWinTalBraProof(
        Stream source,
        Stream legend,
        WinTalBraProofOptions options)
    {
        ArgumentNullException.ThrowIfNull(legend);
        ArgumentNullException.ThrowIfNull(options);
        if (!Enum.IsDefined(options.Encoding) || options.ExpectedPages is < 1 or > MaximumPages)
        {
            throw new BraillePreparationException("Indica la codifica e il numero di pagine riportato da WinTalBra, da 1 a 10000.");
        }
        // The legend is loaded with the caller's encoding, and Read is told only the proof
        // encoding, so the user-facing encoding choice lives in the options.
        var characterTable = LegendMap.Load(legend, options.Encoding);
        return Read(
            source,
            BrailleReadyEncoding.WinTalBraProof6,
            null,
            null,
            characterTable,
            options);
    }

    /// <summary>
    /// All readers share this routine, and its branch order decides the decoder: legend first, then
    /// .COD table, then UTF-8, and otherwise ASCII.
    /// </summary>
    private static BrailleReadyDocument Read(
        Stream source,
        BrailleReadyEncoding encoding,
        LibLouisConfiguration? configuration,
        BrailleCodTable? codTable,
        LegendMap? proofTable = null,
        WinTalBraProofOptions? proofOptions = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // An undefined encoding, or a table-based encoding called without its table, fails before
        // any byte is read.
        if (!Enum.IsDefined(encoding) || (encoding == BrailleReadyEncoding.WinTalBraCod6 && codTable == null)
            || (encoding == BrailleReadyEncoding.WinTalBraProof6 && proofTable == null))
        {
            throw new BraillePreparationException("Scegli una codifica Braille e associa la tabella .COD o la legenda di bozza quando richiesta.");
        }
        static string Ascii(byte[] bytes) => System.Text.Encoding.ASCII.GetString(bytes);
        using var memory = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var count = source.Read(buffer, 0, buffer.Length);
            if (count <= 0) break;
            // The check runs before each write, so memory never exceeds the cap. For example,
            // 4,190,000 buffered bytes plus a 16,384-byte chunk throws even if the stream would
            // have ended there.
            if (memory.Length + count > MaximumBytes)
                throw new BraillePreparationException("File Braille oltre il limite di quattro megabyte.");
            memory.Write(buffer, 0, count);
        }
        var bytes = memory.ToArray();
        // Only an empty stream fails here; text that decodes to nothing is caught after decoding.
        if (bytes.Length == 0) throw new BraillePreparationException("Il file Braille è vuoto.");
        var warnings = new List<string>();
        string text;
        if (proofTable != null && proofOptions != null)
        {
            (text, var proofEncoding) = proofTable.ToBraille(bytes, proofOptions.Encoding);
            warnings.Add($"Bozza WinTalBra decodificata con la legenda associata. Codifica: {proofEncoding}. {proofTable.CharacterCount} caratteri per {proofTable.PatternCount} celle.");
            warnings.Add("Controlla la bozza originale prima di usare le celle in produzione. La preparazione usa i salti pagina espliciti del file.");
        }
        else if (codTable != null) text = codTable.Decode(bytes);
        else if (encoding == BrailleReadyEncoding.UnicodeUtf8)
        {
            // A UTF-8 byte-order mark is skipped. The decoder is built with throw-on-invalid set,
            // so malformed bytes raise an error instead of becoming U+FFFD cells.
            var start = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
            try { text = new UTF8Encoding(false, true).GetString(bytes, start, bytes.Length - start); }
            catch (DecoderFallbackException exception)
            { throw new BraillePreparationException("Il file non è UTF-8 valido. Scegliere la codifica corretta; nessuna cella è stata sostituita.", exception); }
            if (start != 0) warnings.Add("Indicatore UTF-8 iniziale riconosciuto.");
        }
        else
        {
            // The remaining encodings take plain 7-bit input, so any byte above 127 rejects the
            // whole file.
            if (bytes.Any(b => b > 127))
                throw new BraillePreparationException("Il profilo BRF ASCII nordamericano richiede byte ASCII, senza intestazioni o codifiche Unicode.");
            text = Ascii(bytes);
            // Backtick through tilde (0x60–0x7E) are treated as alternative forms of 0x40–0x5E, so
            // subtracting 0x20 folds them onto the same cells. For example, 'a' (0x61) becomes 'A'
            // (0x41), and '~' (0x7E) becomes '^' (0x5E).
            var readableAlternatives = text.Count(c => c is >= '`' and <= '~');
            if (readableAlternatives > 0)
            {
                // string.Create fills the new string in place. Every other character is copied
                // unchanged, so length and positions are preserved.
                text = string.Create(text.Length, text, (destination, source) =>
                {
                    for (var i = 0; i < source.Length; i++)
                    {
                        var character = source[i];
                        destination[i] = character is >= '`' and <= '~' ? (char)(character - 0x20) : character;
                    }
                });
                warnings.Add($"Forme alternative di Braille ASCII ricondotte alle stesse celle: {readableAlternatives}. Il file originale resta invariato.");
            }
        }
        // A UTF-8 file holding only a byte-order mark reaches this point with empty text.
        if (text.Length == 0) throw new BraillePreparationException("Il file non contiene righe Braille.");
        var cells = 0;
        var lineBreaks = 0;
        var formFeeds = 0;
        // One pass counts line breaks, form feeds and cells, and rejects any character outside the
        // chosen profile. Cells from a legend or .COD table are checked against the Unicode
        // braille block as well.
        foreach (var character in text)
        {
            if (character is '\n' or '\r') lineBreaks++;
            else if (character == '\f')
            {
                if (++formFeeds > MaximumPages) throw new BraillePreparationException("Troppe pagine Braille.");
            }
            else
            {
                // BRF allows 0x20–0x5F, which is exactly 64 six-dot cells. Every other encoding
                // allows the full braille block U+2800–U+28FF, including eight-dot patterns.
                var allowed = encoding == BrailleReadyEncoding.NorthAmericanAscii6
                    ? character is >= ' ' and <= '_'
                    : character is >= '\u2800' and <= '\u28ff';
                if (!allowed)
                    throw new BraillePreparationException($"Carattere U+{(int)character:X4} non ammesso nel profilo scelto. Tabulazioni, comandi stampante, testo misto e codifiche diverse richiedono una conversione esplicita.");
                if (++cells > MaximumCells) throw new BraillePreparationException("File Braille oltre il limite di un milione di celle.");
            }
        }
        if (lineBreaks > 2 * MaximumRows) throw new BraillePreparationException("Troppe righe Braille.");
        // CRLF is replaced before lone CR, so a Windows line end becomes one line feed rather than
        // two.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        if (normalized != text) warnings.Add("Separatori di riga CRLF o CR riconosciuti; le esportazioni usano separatori dichiarati.");
        // Without this step, "A\fB\f" would split into a third, empty page; trimming the final
        // form feed yields two pages.
        if (normalized.EndsWith('\f'))
        {
            normalized = normalized[..^1];
            warnings.Add("Il salto pagina finale è stato interpretato come terminazione dell'ultima pagina.");
        }
        var rawPages = normalized.Split('\f');
        if (rawPages.Length > MaximumPages) throw new BraillePreparationException("Troppe pagine Braille.");
        // A proof must match its summary page count after the trailing form feed is trimmed, and
        // it must contain at least one cell.
        if (proofOptions != null && rawPages.Length != proofOptions.ExpectedPages) throw new BraillePreparationException(
            $"La bozza contiene {rawPages.Length} pagine con salti espliciti, mentre il riepilogo ne indica {proofOptions.ExpectedPages}. Controlla che il file sia la bozza della stessa conversione.");
        if (proofOptions != null && cells == 0) throw new BraillePreparationException("La bozza non contiene caratteri Braille.");
        var pages = new List<BrailleReadyPage>();
        var rowCount = 0;
        foreach (var raw in rawPages)
        {
            // One trailing line feed ends the page's last row rather than starting a new one.
            // "⠁\n⠂\n" gives two rows, and an empty page gives one empty row.
            var pageText = raw.EndsWith('\n') ? raw[..^1] : raw;
            var rows = pageText.Split('\n');
            // The row total accumulates across pages, so the limit applies to the whole file.
            rowCount += rows.Length;
            if (rowCount > MaximumRows) throw new BraillePreparationException("File Braille oltre il limite di centomila righe.");
            pages.Add(new BrailleReadyPage(Array.AsReadOnly(rows)));
        }

        BrailleReport report;
        if (encoding == BrailleReadyEncoding.NorthAmericanAscii6)
        {
            if (configuration == null)
                throw new BraillePreparationException("Per decodificare BRF occorre il componente Liblouis verificato, con la tabella en-us-brf.dis.");
            // The BRF table must be listed with a SHA-256 fingerprint equal, ignoring case, to the
            // expected value before any native call.
            if (configuration.TableSha256 == null || !configuration.TableSha256.TryGetValue("en-us-brf.dis", out var tableHash)
                || !string.Equals(tableHash, "47ff9400f4b8a0206b0c1942e13c32b539d17ec099dcd1097873a1b9f5cb8b3c", StringComparison.OrdinalIgnoreCase))
                throw new BraillePreparationException("Tabella di codifica BRF mancante o con impronta diversa da quella prevista.");
            // Native liblouis use is serialized through the shared gate.
            lock (BraillePreparationService.NativeGate)
            {
                // One probe carries all 64 ASCII cells 0x20..0x5F through the
                // selected table, in a single call.
                var probe = new string(Enumerable.Range(0x20, 64).Select(c => (char)c).ToArray());
                using (var liblouis = new LibLouisNative(configuration.LibraryPath, BraillePreparationService.BuildTableManifest(configuration)))
                {
                    var dots = liblouis.CharactersToDots(probe, "en-us-brf.dis");
                    // The probe result must be 64 distinct six-dot patterns (no higher than
                    // U+283F) that translate back to the exact probe. That makes dots a one-to-one
                    // lookup indexed by cell minus 0x20.
                    if (dots.Length != 64 || dots.Distinct().Count() != 64
                        || dots.Any(character => character > '\u283f')
                        || liblouis.DotsToCharacters(dots, "en-us-brf.dis") != probe)
                        throw new BraillePreparationException("La tabella BRF non conserva univocamente le 64 celle a sei punti.");
                    // Every row character is known to lie in 0x20–0x5F, so dots[c - 0x20] is
                    // always in range; for example, space (0x20) maps to dots[0].
                    pages = pages.Select(page => new BrailleReadyPage(Array.AsReadOnly(
                        page.Rows.Select(row => new string(row.Select(c =>
                            dots[c - 0x20]).ToArray())).ToArray())))
                        .ToList();
                    BraillePreparationService.BuildTableManifest(configuration);
                    // Split always yields at least one row per page, so the nested Max calls never
                    // run on an empty sequence.
                    report = new BrailleReport(liblouis.Version, liblouis.CharacterSize, configuration.LibrarySha256, "en-us-brf.dis",
                        [new("en-us-brf.dis", tableHash)], rowCount, pages.Max(page => page.Rows.Max(row => row.Length)), []);
                }
            }
            warnings.Add("Codifica BRF ASCII nordamericana a sei punti selezionata. L'estensione BRF o BRL, da sola, non identifica la codifica.");
        }
        else
        {
            // The label records the cell source: legend, .COD table name, or the Unicode cells as
            // read.
            var table = proofTable != null ? "Legenda WinTalBra" : codTable == null ? "celle Unicode originali" : "Tabella .COD «" + codTable.Name + "»";
            BrailleTableEvidence[] tables = proofTable != null
                ? [new BrailleTableEvidence(table, proofTable.Sha256)]
                : codTable == null ? [] : [new BrailleTableEvidence(codTable.Name, codTable.Sha256)];
            // No native library is used on this path, so the version, character size and library
            // hash are placeholders.
            report = new BrailleReport("non utilizzata: celle importate", 0, "", table, tables,
                rowCount, pages.Max(page => page.Rows.Max(row => row.Length)), []);
            if (codTable != null)
                warnings.Add($"{table}: {codTable.CellPatterns} celle su 64, {codTable.ByteMappings} byte associati. Per ricodificare scegli esplicitamente la tabella di destinazione.");
        }
        warnings.Add("Il file non dichiara necessariamente le dimensioni del foglio. Per esportare PEF o BRF scegliere una griglia che contenga tutte le righe e tutte le pagine.");
        warnings.Add("Sono conservati i punti digitali. Correttezza linguistica, qualità tattile e impostazioni della stampante richiedono verifica.");
        // The fingerprint covers the original bytes, before any decoding, folding or line-end
        // changes. It is 64 uppercase hex digits, which Validate requires.
        return new BrailleReadyDocument(encoding, Convert.ToHexString(SHA256.HashData(bytes)), pages.AsReadOnly(), report, warnings.AsReadOnly());
    }

    /// <summary>
    /// Each page's rows are joined by line feeds with a final line feed, and pages are joined by
    /// form feeds. Read therefore trims the same terminators and rebuilds the same pages.
    /// </summary>
    public static string ToUnicode(BrailleReadyDocument document)
    {
        Validate(document);
        return string.Join('\f', document.Pages.Select(page => string.Join('\n', page.Rows) + '\n'));
    }

    /// <summary>
    /// Encoding works through the Unicode text, so the target table decides how each cell becomes
    /// bytes.
    /// </summary>
    public static byte[] ToCod(BrailleReadyDocument document, BrailleCodTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        return table.Encode(ToUnicode(document));
    }

    /// <summary>
    /// Pages are paired by index up to the shorter count. Missing rows count as empty, and missing
    /// columns as the blank cell U+2800, so trailing blanks alone add a length difference but no
    /// cell difference.
    /// </summary>
    public static BrailleReadyComparison CompareForPrint(BrailleReadyDocument proof, BrailleReadyDocument print)
    {
        Validate(proof);
        Validate(print);
        var examples = new List<BrailleReadyCellDifference>();
        var total = 0;
        var rowCountDifferences = 0;
        var lengthDifferences = 0;
        var firstPageWithDifferences = -1;
        var lastPageWithDifferences = -1;
        var pagesWithDifferences = 0;
        var pairCount = Math.Min(proof.Pages.Count, print.Pages.Count);
        for (var pageIndex = 0; pageIndex < pairCount; pageIndex++)
        {
            // The running total is snapshotted here, so a page counts as differing only if this
            // page added to it.
            var pageDifferences = total;
            var proofRows = proof.Pages[pageIndex].Rows;
            var printRows = print.Pages[pageIndex].Rows;
            if (proofRows.Count != printRows.Count) rowCountDifferences++;
            for (var rowIndex = 0; rowIndex < Math.Max(proofRows.Count, printRows.Count); rowIndex++)
            {
                var proofRow = rowIndex < proofRows.Count ? proofRows[rowIndex] : "";
                var printRow = rowIndex < printRows.Count ? printRows[rowIndex] : "";
                if (proofRow.Length != printRow.Length) lengthDifferences++;
                for (var colIndex = 0; colIndex < Math.Max(proofRow.Length, printRow.Length); colIndex++)
                {
                    var expected = colIndex < proofRow.Length ? proofRow[colIndex] : '⠀';
                    var actual = colIndex < printRow.Length ? printRow[colIndex] : '⠀';
                    if (expected != actual)
                    {
                        total++;
                        // Only the first 40 differences are kept as examples, with 1-based page,
                        // row and column numbers; the total still counts them all.
                        if (examples.Count < 40) examples.Add(new BrailleReadyCellDifference(pageIndex + 1, rowIndex + 1, colIndex + 1, expected, actual));
                    }
                }
            }
            if (total != pageDifferences)
            {
                if (pagesWithDifferences == 0) firstPageWithDifferences = pageIndex;
                pagesWithDifferences++;
                lastPageWithDifferences = pageIndex;
            }
        }
        (int FirstPage, int SecondPage)? exchangedPages = null;
        // Two pages count as exchanged only when page counts match, exactly two pages differ, and
        // each equals the other's counterpart ignoring trailing blanks. For example, proof pages 3
        // and 7 appearing swapped in print gives (3, 7).
        if (proof.Pages.Count == print.Pages.Count && pagesWithDifferences == 2
            && PagesEqualRightTrimmed(proof.Pages[firstPageWithDifferences], print.Pages[lastPageWithDifferences])
            && PagesEqualRightTrimmed(proof.Pages[lastPageWithDifferences], print.Pages[firstPageWithDifferences]))
            exchangedPages = (firstPageWithDifferences + 1, lastPageWithDifferences + 1);
        return new BrailleReadyComparison(proof.Pages.Count, print.Pages.Count, rowCountDifferences, lengthDifferences, total, examples.AsReadOnly())
        {
            GapStartPages = DetectGapStartPages(proof.Pages, print.Pages),
            ExchangedPages = exchangedPages,
            ExchangedBlocks = proof.Pages.Count == print.Pages.Count && pagesWithDifferences > 2
                ? BlockExchange.Find(proof.Pages, print.Pages, firstPageWithDifferences, lastPageWithDifferences) : null
        };
    }

    /// <summary>
    /// When the page counts differ, locates the pages added or removed by
    /// matching the pages shared at the start and at the end of both documents.
    /// </summary>
    private static (int, int)? DetectGapStartPages(IReadOnlyList<BrailleReadyPage> proofPages, IReadOnlyList<BrailleReadyPage> printPages)
    {
        // Equal page counts mean nothing was added or removed.
        if (proofPages.Count == printPages.Count) return null;
        var shorter = proofPages.Count < printPages.Count ? proofPages : printPages;
        var longer = proofPages.Count < printPages.Count ? printPages : proofPages;
        var prefix = 0;
        while (prefix < shorter.Count && PagesEqualRightTrimmed(shorter[prefix], longer[prefix])) prefix++;
        var suffix = 0;
        while (suffix < shorter.Count
            && PagesEqualRightTrimmed(shorter[shorter.Count - (suffix + 1)], longer[longer.Count - (suffix + 1)])) suffix++;
        // The returned pair is the earliest and latest 1-based page where the extra pages can
        // begin. Shorter [A,B,C] against longer [A,B,X,C] gives prefix 2, suffix 1, start 2, and
        // so (3, 3). Shorter [A,A] against longer [A,A,A] gives (1, 3).
        var start = shorter.Count - suffix;
        // If the matched runs from both ends do not meet, the difference is not a single inserted
        // or removed run.
        if (start > prefix) return null;
        return (start + 1, prefix + 1);
    }

    /// <summary>
    /// Rows beyond a page's end count as empty and trailing blank cells are trimmed, so a row of
    /// only blanks equals an absent row.
    /// </summary>
    private static bool PagesEqualRightTrimmed(BrailleReadyPage a, BrailleReadyPage b)
    {
        for (var i = 0; i < Math.Max(a.Rows.Count, b.Rows.Count); i++)
        {
            var ar = i < a.Rows.Count ? a.Rows[i] : "";
            var br = i < b.Rows.Count ? b.Rows[i] : "";
            if (!ar.AsSpan().TrimEnd('⠀').SequenceEqual(br.AsSpan().TrimEnd('⠀'))) return false;
        }
        return true;
    }

    public static PaginatedBraille ToGrid(BrailleReadyDocument document, int columns, int rows, bool duplex = false)
    {
        Validate(document);
        var options = new BrailleLayoutOptions(columns, rows, 0, 0, 0, 0, "", false, duplex, 1);
        BraillePaginator.ValidateOptions(options);
        // Content is never wrapped or moved, so a grid smaller than the document's MaximumCells or
        // MaximumRows is refused.
        if (document.MaximumCells > columns || document.MaximumRows > rows)
            throw new BraillePreparationException("La griglia scelta è più piccola del contenuto. Nessuna riga viene spezzata e nessuna pagina viene spostata: aumentare celle o righe.");
        // The long cast keeps the product from overflowing int; 40 × 25 × 2,001 = 2,001,000
        // throws.
        if ((long)columns * rows * document.Pages.Count > MaximumGridCells)
            throw new BraillePreparationException("La griglia completa supera il limite di due milioni di celle. Esportare Unicode senza riempimento oppure usare una griglia più piccola.");
        // Numbering runs across pages and advances only for real rows, which get sequential
        // 1-based source lines; padding rows get null. The outer ToArray walks pages in order, so
        // the numbers stay sequential.
        var sourceLine = 0;
        var pages = document.Pages.Select((page, index) => new BraillePage(index + 1,
            Array.AsReadOnly(Enumerable.Range(0, rows).Select(r =>
            {
                var exists = r < page.Rows.Count;
                var text = exists ? page.Rows[r] : "";
                // Each row is padded on the right with blank cells to the column count, while the
                // recorded length stays the original one.
                return new BrailleRow(r + 1, text.PadRight(columns, '⠀'), exists ? "celle importate" : "riempimento",
                    exists ? ++sourceLine : null, 0, text.Length);
            }).ToArray()))).ToArray();
        return new PaginatedBraille(options, Array.AsReadOnly(pages), document.EncodingEvidence,
            document.Warnings.Concat(["Griglia scelta esplicitamente: sono aggiunte solo celle vuote a destra e righe vuote in fondo. Numerazione e intestazioni del file restano nelle posizioni originali; nessuna nuova numerazione è inserita."]).ToArray());
    }

    /// <summary>
    /// Rejects a document with an undefined encoding, or a fingerprint that is not exactly 64 hex
    /// digits. It also rejects missing pages, evidence or warnings, or a page count outside 1 to
    /// the page limit.
    /// </summary>
    private static void Validate(BrailleReadyDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!Enum.IsDefined(document.Encoding) || document.SourceSha256 is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit)
            || document.Pages == null || document.Pages.Count is < 1 or > MaximumPages || document.EncodingEvidence == null || document.Warnings == null)
            throw new BraillePreparationException("Documento Braille importato incompleto.");
        long rows = 0, cells = 0;
        foreach (var page in document.Pages)
        {
            // Every page needs at least one row, and rows and cells are totalled in long across
            // the whole document against the same limits as Read.
            if (page?.Rows == null || page.Rows.Count < 1 || (rows += page.Rows.Count) > MaximumRows) throw new BraillePreparationException("Numero di righe importate non valido.");
            foreach (var row in page.Rows)
            {
                if (row == null || (cells += row.Length) > MaximumCells) throw new BraillePreparationException("Numero di celle importate non valido.");
                BraillePaginator.EnsureBrailleOnly(row);
                // Six-dot profiles reject any cell above U+283F; only UTF-8 documents may hold
                // eight-dot patterns.
                if (document.Encoding != BrailleReadyEncoding.UnicodeUtf8 && row.Any(c => c > '\u283f'))
                    throw new BraillePreparationException("Il profilo a sei punti contiene celle a otto punti.");
            }
        }
    }
}
