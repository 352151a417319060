/*
 * Turns base64 payloads from the Mac side into Braille documents and returns anonymous result
 * objects. ReadOriginal decodes ready-made Braille (BRF, Unicode cells, MusicXML, WinTalBra .COD,
 * or a proof with its legend) and is shared by Read, Booklet and Compare. ReadPef and ReadArchive
 * serve the PEF and print-archive formats. Each reader checks the base64 text length before
 * decoding, so each limit in KiB or MiB applies to the decoded bytes. Read, Booklet and ExtractPef
 * report a SHA-256 identifying the source.
 */
using System.Security.Cryptography;
using System.Text;
using Talbelix.Documenti.Core.Braille;

internal static class MacReadyBraille
{
    internal static BrailleReadyDocument ReadOriginal(string data, string format, LibLouisConfiguration configuration, string? codTableData = null, MacReadyProofInput? proofInput = null, string? musicPartId = null)
    {
        // 5_592_408 is the base64 length of exactly 4 MiB: 4,194,304 bytes divided by 3 rounds up
        // to 1,398,102 groups, times 4 characters. Checking the string first avoids decoding an
        // oversized payload.
        if (data.Length > 5_592_408) throw new InvalidDataException("Il file Braille supera 4 MiB.");
        var bytes = Convert.FromBase64String(data);
        // The hash is taken from the raw decoded bytes, before any MusicXML conversion, so it can
        // be reapplied to a converted document at the end.
        var sourceHash = Convert.ToHexString(SHA256.HashData(bytes));
        var musicXml = format == "musicxml";
        // A second check compares the decoded length against the importer's own byte limit.
        if (bytes.Length > BrailleReadyImport.MaximumBytes) throw new InvalidDataException("File Braille oltre4MiB.");
        using var input = new MemoryStream(bytes, false);
        if (format == "brc")
        {
            // A proof file cannot be read without its legend; 87_384 is the base64 length of 64
            // KiB (21,846 groups of 4 characters).
            if (proofInput is null || string.IsNullOrEmpty(proofInput.Legend) || proofInput.Legend.Length > 87_384) throw new InvalidDataException("Scegli la legenda WinTalBra della stessa conversione, entro 64 KiB.");
            using var legend = new MemoryStream(Convert.FromBase64String(proofInput.Legend), false);
            // The caller's numeric encoding is cast directly to WinTalBraProofEncoding.
            return BrailleReadyImport.ReadWinTalBraProof(input, legend, new WinTalBraProofOptions((WinTalBraProofEncoding)proofInput.Encoding, proofInput.ExpectedPages));
        }
        // .COD input is decoded through the caller's table, so codTableData is required here;
        // ReadCodTable throws on null or empty.
        if (format == "cod") return BrailleReadyImport.ReadCod(input, ReadCodTable(codTableData));
        // Only brf, unicode and musicxml reach this switch, and any other format string throws.
        // MusicXML maps to UTF-8 because the converted score is fed back as Unicode cells.
        var encoding = format switch { "brf" => BrailleReadyEncoding.NorthAmericanAscii6, "unicode" or "musicxml" => BrailleReadyEncoding.UnicodeUtf8, _ => throw new InvalidDataException("Scegli BRF ASCII nordamericano, celle Unicode UTF-8 o una tabella WinTalBra .COD.") };
        // For MusicXML, the whole score (or only musicPartId when given) is converted to Braille
        // text and wrapped in a new stream; for other formats music stays null and the original
        // stream is read.
        using var music = musicXml ? new MemoryStream(Encoding.UTF8.GetBytes(musicPartId is null ? MusicXmlBraille.Convert(input, 40, 25) : MusicXmlBraille.ConvertPart(input, musicPartId, 40, 25))) : null;
        var document = BrailleReadyImport.Read(music ?? input, encoding, configuration);
        // Replacing SourceSha256 ties the converted document's identifier to the uploaded MusicXML
        // bytes rather than to whatever Read computed.
        return musicXml ? document with { SourceSha256 = sourceHash } : document;
    }

    public static object Read(string data, string format, MacReadyOptions? options, string? codTableData = null, MacReadyProofInput? proofInput = null, string? musicPartId = null)
    {
        // A print archive can only be inspected: layout options throw, the reported hash is the
        // archive's, and the original PEF is returned as verifiedPefData.
        if (format == "tiratura")
        {
            if (options is not null) throw new InvalidDataException("Salva una copia del PEF verificato per recuperare l’impaginazione dell’archivio.");
            var (archive, archiveHash) = ReadArchive(data);
            var pef = archive.Pef;
            return Info(pef.Inspection(), $"{archive.Describe()} {pef.Describe()}", archiveHash, Convert.ToBase64String(pef.CopyOriginalPef()), pef);
        }
        // PEF input can only be inspected as well; passing options throws.
        if (format == "pef")
        {
            if (options is not null) throw new InvalidDataException("Per un PEF apri il piano del fascicolo oppure esporta la copia PEF integrale.");
            var pef = ReadPef(data);
            return Info(pef.Inspection(), pef.Describe(), pef: pef);
        }
        var configuration = MacBraille.Configuration();
        var document = ReadOriginal(data, format, configuration, codTableData, proofInput, musicPartId);
        // Without options the call is a preview, returning Info with no print plan or exports.
        if (options is null) return Info(document, document.Describe());
        // With options, the document is laid onto a grid of the chosen cells, lines and duplex
        // mode; page range, parity, order, copies and collation then select what is printed.
        var plan = BraillePrintPlanBuilder.Build(BrailleReadyImport.ToGrid(document, options.CellsPerLine, options.LinesPerPage, options.Duplex), new BraillePrintSelection(options.PageRange, (BraillePageParity)options.Parity, options.ReverseOrder, options.Copies, options.Collate));
        var exports = new BrailleExportService();
        // BRF holds only six-dot cells, so it is null when the document uses dots 7 or 8; PEF is
        // always produced.
        var brf = document.HasEightDots ? null : exports.ToBrf(plan.Document, configuration, BraillePrinterProfile.GenericBrf(plan.Document.Options));
        var pefText = exports.ToPef(plan.Document, "Braille importato", "urn:syvolor:ready:" + document.SourceSha256);
        // In text, pages are separated by a form feed on its own line and rows by newlines.
        return new
        {
            ok = true,
            sha256 = document.SourceSha256, pageCount = plan.Document.Pages.Count,
            text = string.Join("\n\u000C\n", plan.Document.Pages.Select(p => string.Join("\n", p.Rows.Select(r => r.Cells)))),
            coordinates = plan.Document.CoordinatePreview(), brfBase64 = brf is null ? null : Convert.ToBase64String(brf.Bytes),
            pefBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(pefText)),
            report = document.Describe() + "\n\n" + string.Join("\n", plan.Document.Warnings.Concat(plan.Warnings)) + (document.HasEightDots ? "\nPunti7/8 conservati in Unicode e PEF; il BRF a sei punti resta disabilitato." : "")
        };
    }

    public static object ListMusicParts(string data)
    {
        // 2_796_204 is the base64 length of 2 MiB (699,051 groups of 4 characters).
        if (data.Length > 2_796_204) throw new InvalidDataException("Spartito MusicXML oltre 2 MiB.");
        using var input = new MemoryStream(Convert.FromBase64String(data), false); return new { ok = true, parts = MusicXmlBraille.Parts(input) };
    }

    /// <summary>
    /// sha256 prefers the archive hash when one is given. pefLayout takes the first page's layout,
    /// and pefSections totals the pages of each volume and lists each section's page count and
    /// grid.
    /// </summary>
    private static object Info(BrailleReadyDocument document, string report, string? archiveHash = null, string? verifiedPefData = null, PefBrailleDocument? pef = null) =>
        new { ok = true, sha256 = archiveHash ?? document.SourceSha256, pageCount = document.Pages.Count, maximumCells = document.MaximumCells, maximumRows = document.MaximumRows, hasEightDots = document.HasEightDots, unicode = BrailleReadyImport.ToUnicode(document), report, verifiedPefData, pefLayout = pef?.Pages[0].Layout, pefGridCompatible = pef?.CanConvertToSimpleGrid, pefSections = pef?.Volumes.Select(volume => new { pages = volume.Sections.Sum(section => section.Pages.Count), blocks = volume.Sections.Select(section => new { pages = section.Pages.Count, columns = section.Layout.Columns, rows = section.Layout.Rows }) }) };

    internal static object Booklet(string data, string format, string? codTableData, MacBookletOptions options, MacReadyProofInput? proofInput = null)
    {
        string id;
        PaginatedBraille source;
        // Archives and PEF files are flattened to a simple grid. Other formats are read and
        // gridded with the booklet's cells and lines, single-sided.
        if (format == "tiratura") { var (archive, hash) = ReadArchive(data); source = archive.Pef.ToSimpleGrid(); id = hash; }
        else if (format == "pef") { var pef = ReadPef(data); id = pef.SourceSha256; source = pef.ToSimpleGrid(); }
        else
        {
            var document = ReadOriginal(data, format, MacBraille.Configuration(), codTableData, proofInput);
            id = document.SourceSha256;
            source = BrailleReadyImport.ToGrid(document, options.CellsPerLine, options.LinesPerPage, false);
        }
        var output = BrailleBooklet.Prepare(source, options.PagesPerSignature, options.SheetNumber);
        // A PEF of the prepared booklet is built only when IncludePef is set; otherwise dataBase64
        // is null.
        var pefData = options.IncludePef ? Convert.ToBase64String(Encoding.UTF8.GetBytes(new BrailleExportService().ToPef(output.Document, "Fascicolo Braille"))) : null;
        return new { ok = true, sha256 = id, totalSheets = output.TotalSheets, sheets = output.Sheets, describe = output.Describe(), dataBase64 = pefData };
    }

    internal static PefBrailleDocument ReadPef(string data)
    {
        if (data.Length > 5_592_408) throw new InvalidDataException("Il PEF supera 4 MiB.");
        using var input = new MemoryStream(Convert.FromBase64String(data), false);
        return PefBrailleImport.Read(input);
    }

    internal static object ExtractPef(string data, MacPefPart part)
    {
        var document = ReadPef(data);
        // Only the requested volume and section are copied, and partSha256 hashes those bytes
        // separately from the whole file's hash.
        var bytes = document.CopyPart(part.Volume, part.Section);
        return new
        {
            ok = true,
            sha256 = document.SourceSha256,
            volume = part.Volume,
            section = part.Section,
            dataBase64 = Convert.ToBase64String(bytes),
            partSha256 = Convert.ToHexString(SHA256.HashData(bytes))
        };
    }

    internal static (BrailleProductionJob Job, string Sha256) ReadArchive(string data)
    {
        // 22_369_624 is the base64 length of 16 MiB (5,592,406 groups of 4 characters).
        if (data.Length > 22_369_624) throw new InvalidDataException("L’archivio di tiratura supera 16 MiB.");
        var bytes = Convert.FromBase64String(data);
        using var input = new MemoryStream(bytes, false);
        return (BrailleProductionArchive.Read(input), Convert.ToHexString(SHA256.HashData(bytes)));
    }
    internal static object Reencode(string data, string? codTableData)
    {
        using var input = new MemoryStream(Convert.FromBase64String(data), false);
        // The input is read as Unicode UTF-8 cells with no LibLouis configuration, then written
        // out through the .COD table.
        var document = BrailleReadyImport.Read(input, BrailleReadyEncoding.UnicodeUtf8, null);
        var table = ReadCodTable(codTableData);
        var cod = BrailleReadyImport.ToCod(document, table);
        return new { ok = true, cod = Convert.ToBase64String(cod), report = "Copia ricodificata con «" + table.Name + "». Celle, righe e pagine conservate. Nessuna stampa avviata." };
    }
    internal static object Compare(string proof, string print, string? codTableData, MacReadyProofInput proofInput)
    {
        if (print.Length > 5_592_408) throw new InvalidDataException("Il file Braille di stampa supera 4 MiB.");
        // The proof goes through ReadOriginal as brc, so its 4 MiB limit and legend requirement
        // apply. The printed file is read as .COD and compared against it.
        var authorized = ReadOriginal(proof, "brc", MacBraille.Configuration(), proofInput: proofInput);
        using var stampa = new MemoryStream(Convert.FromBase64String(print), false);
        var printed = BrailleReadyImport.ReadCod(stampa, ReadCodTable(codTableData));
        return new { ok = true, report = BrailleReadyImport.CompareForPrint(authorized, printed).Describe() };
    }
    private static BrailleCodTable ReadCodTable(string? data)
    {
        // 21_848 is the base64 length of 16 KiB (5,462 groups of 4 characters).
        if (string.IsNullOrEmpty(data) || data.Length > 21_848) throw new InvalidDataException("Scegli un file tabella .COD entro 16 KiB.");
        using var stream = new MemoryStream(Convert.FromBase64String(data), false);
        return BrailleCodTable.Read(stream);
    }
}
