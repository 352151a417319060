/*
 * Verifies that an exported BRF byte stream matches a paginated Braille document cell for cell,
 * then turns it into a device-ready payload with hashes, an Italian description and a JSON report.
 * Prepare checks the arguments, size limits, profile compatibility and grid, then walks every
 * page, row and cell against the bytes. It hashes the document before and after that walk and
 * hands the verified bytes to the private constructor. The constructor chooses one framing for the
 * device model, computes the hashes and Id, and builds both reports once. RequireCurrent runs
 * Prepare again and compares Id and report to confirm that a stored job still matches its inputs.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talbelix.Documenti.Core.Braille;

public sealed class PreparedBraillePrintJob
{
    /// <summary>
    /// Indexed by six-dot cell code (0–63). Prepare reads it to get the expected byte for each
    /// cell, and EncodePuma uses IndexOf to turn bytes back into codes, so entries must stay in
    /// cell-code order.
    /// </summary>
    private const string AsciiByCell = " A1B'K2L@CIF/MSP\"E3H9O6R^DJG>NTQ,*5<-U8V.%[$+X!&;:4\\0Z7(_?W]#Y)=";

    private const string VerifiedDisplayTable = "en-us-brf.dis";

    /// <summary>
    /// Prepare requires the export to carry this hash (compared case-insensitively), and the JSON
    /// report records it next to the table name.
    /// </summary>
    private const string VerifiedDisplayTableSha256 = "47ff9400f4b8a0206b0c1942e13c32b539d17ec099dcd1097873a1b9f5cb8b3c";

    /// <summary>
    /// Kept private, and Bytes returns a clone, so callers cannot alter the bytes that Sha256 and
    /// Id describe.
    /// </summary>
    private readonly byte[] payload;

    private readonly string description;

    private readonly string jsonReport;

    /// <summary>
    /// Each read allocates a fresh copy; use ByteCount when only the length is needed.
    /// </summary>
    public byte[] Bytes => (byte[])payload.Clone();

    public int ByteCount => payload.Length;

    public string? Sha256 { get; }

    public string? DocumentSha256 { get; }

    public string? ProfileSha256 { get; }

    public string? Id { get; }

    public string? ProfileName { get; }

    public EmbosserDeviceProfile? DeviceProfile { get; }

    public int CellsPerLine { get; }

    public int LinesPerPage { get; }

    public int PageCount { get; }

    public long CellCount { get; }

    /// <summary>
    /// Receives bytes already checked by Prepare. sourcePages holds one original page number per
    /// page, bookletPages holds four slots per sheet (null means blank), and copySeparators holds
    /// 1-based page positions.
    /// </summary>
    private PreparedBraillePrintJob(
        byte[] bytes,
        string documentSha256,
        EmbosserDeviceProfile profile,
        BraillePrinterProfile printerProfile,
        int[] sourcePages,
        int?[]? bookletPages,
        IReadOnlyList<int>? frontOnlySourcePages,
        int[] copySeparators)
    {
        int pageCount = sourcePages.Length;
        bool puma = BrailleDeviceFraming.IsPumaNativeModel(profile.ModelId);
        bool romeoAttache = BrailleDeviceFraming.IsRomeoAttache(profile.ModelId);
        bool cranmer = BrailleDeviceFraming.IsCranmerModifiedPerkins(profile.ModelId);
        bool triformations = BrailleDeviceFraming.IsTriformations(profile.ModelId);
        bool mountbattenUsb = BrailleDeviceFraming.IsMountbattenUsb(profile.ModelId);
        bool kgsLabel = BrailleDeviceFraming.UsesKgsLabels(profile.ModelId);
        int? lentekLines = BrailleDeviceFraming.LentekTen100Lines(profile.ModelId);
        // The model checks are tried in the order written and the first true one wins; booklet
        // imposition or generic framing is reached only when none of them applies.
        payload = puma
            ? EncodePuma(bytes, printerProfile, pageCount)
            : cranmer
                ? BrailleDeviceFraming.FrameCranmerLines(
                    bytes,
                    pageCount,
                    printerProfile.LinesPerPage)
                : lentekLines is { } lines
                    ? BrailleDeviceFraming.FrameLentekTen100(
                        bytes,
                        pageCount,
                        printerProfile.LinesPerPage,
                        lines,
                        profile.Duplex)
                    : kgsLabel
                        ? BrailleDeviceFraming.StripLineTrailingSpaces(bytes)
                        : bookletPages == null
                            ? BrailleDeviceFraming.FrameForDevice(bytes, profile.ModelId)
                            : EncodeBooklet(bytes, printerProfile, sourcePages[0], bookletPages);
        // Each sheet has four slots, so a plan of 8 slots for 5 pages reads as 2 sheets and 3
        // blank faces added.
        string bookletSummary = bookletPages == null
            ? ""
            : $" Fascicolo: {bookletPages.Length / 4} fogli, {bookletPages.Length - pageCount} facciate vuote aggiunte.";
        string frontOnlySummary = frontOnlySourcePages == null
            ? ""
            : $" {frontOnlySourcePages.Count} fogli con retro bianco. Mantieni la modalità fronte-retro sul dispositivo e disattiva la soppressione delle pagine bianche e l’imposizione a fascicolo.";
        string copySeparatorSummary = copySeparators.Length == 0
            ? ""
            : $" {copySeparators.Length} facciate bianche per separare le copie. Mantieni attive le facciate bianche sul dispositivo affinché ogni copia inizi su un foglio nuovo.";
        // Hashes the framed payload, not the input BRF, so the value depends on the framing chosen
        // above.
        Sha256 = Hash(payload);
        DocumentSha256 = documentSha256;
        DeviceProfile = profile;
        ProfileSha256 = Hash(JsonSerializer.SerializeToUtf8Bytes(profile));
        ProfileName = printerProfile.Name;
        CellsPerLine = printerProfile.CellsPerLine;
        LinesPerPage = printerProfile.LinesPerPage;
        PageCount = pageCount;
        // Computed in long, e.g. 1000 pages × 40 cells × 25 lines = 1,000,000 cells.
        CellCount = (long)pageCount * printerProfile.CellsPerLine * printerProfile.LinesPerPage;
        // The printer-profile hash is used only inside the Id and is not exposed as a property.
        string profileSha = Hash(JsonSerializer.SerializeToUtf8Bytes(printerProfile));
        // The Id joins a format tag, the document hash, both profile hashes and the payload hash
        // with newlines; a change to any of them changes the Id, which RequireCurrent relies on.
        Id = Hash(System.Text.Encoding.UTF8.GetBytes(
            "talbelix-brf-job-v1\n" + DocumentSha256 + "\n" + ProfileSha256 +
            "\n" + profileSha + "\n" + Sha256));
        string encoding = puma
            ? "Codifica nativa PUMA a sei punti; BRF canonico verificato separatamente."
            : cranmer
                ? "Braille ASCII nordamericano a sei punti, con 25 righe per foglio nella coda Cranmer."
                : triformations
                    ? "Braille ASCII nordamericano a sei punti e Control-K dopo ogni pagina."
                    : kgsLabel
                        ? "Braille ASCII nordamericano a sei punti e un LF a fine etichetta."
                        : "Braille ASCII nordamericano a sei punti e FF fra pagine.";
        // InvariantCulture keeps numbers such as paper sizes in the same format on every machine,
        // so the description stays stable.
        description = string.Create(
            CultureInfo.InvariantCulture,
            $"Lavoro BRF verificato. Profilo {ProfileName}. Dispositivo dichiarato {profile.ModelId}. " +
            $"Carta {profile.PaperWidthMm} per {profile.PaperHeightMm} millimetri. {pageCount} pagine, " +
            $"{CellsPerLine} celle per {LinesPerPage} righe, {CellCount} celle complessive. " +
            $"{(profile.Duplex ? "Fronte e retro" : "Solo fronte")}. " +
            $"{encoding} " +
            $"{BrailleDeviceFraming.Describe(profile.ModelId)}{bookletSummary}{frontOnlySummary}{copySeparatorSummary}" +
            $" {ByteCount} byte. SHA256 {Sha256}. Configurazione dichiarata dall'utente; hardware non collaudato. Nessun invio effettuato.");
        bool interoperabilityGuide =
            BrailleDeviceFraming.UsesControlZFooter(profile.ModelId) || cranmer || triformations ||
            BrailleDeviceFraming.IsBtec100SingleSheet(profile.ModelId) ||
            profile.ModelId is "braillo-comet" or "atc-ohtsuki-bt5000" or "index-basic-blue-bar" or
                "index-advanced-legacy" or "vtek-mboss-1" or "vtek-mboss-35";
        // Serialized once, with indentation. RequireCurrent compares this exact string, so every
        // value placed here must be deterministic for the same inputs.
        jsonReport = JsonSerializer.Serialize(
            new
            {
                Format = "talbelix-brf-job-v1",
                Id,
                Sha256,
                DocumentSha256,
                ProfileSha256,
                ProfileName,
                DeviceProfile = profile,
                DisplayTable = VerifiedDisplayTable,
                DisplayTableSha256 = VerifiedDisplayTableSha256,
                CellsPerLine,
                LinesPerPage,
                PageCount,
                CellCount,
                SourcePageNumbers = sourcePages,
                ByteCount,
                LineEnding = "\r\n",
                FormFeedBetweenPages = !cranmer && !triformations && !kgsLabel,
                DeviceNativeEncoding = puma || BrailleDeviceFraming.IsBlazerOrEsa721(profile.ModelId),
                Encoding = BrailleDeviceFraming.IsPumaVii(profile.ModelId)
                    ? "puma-vii-six-dot"
                    : puma
                        ? "puma-vi-six-dot"
                        : "north-american-brf-six-dot",
                Terminator = puma ? "81" : romeoAttache || kgsLabel ? "0A" : "0D0A",
                PageSeparator = puma
                    ? "83"
                    : cranmer || kgsLabel
                        ? null
                        : triformations
                            ? "0B"
                            : "0C",
                PageLabelFooterBytes = kgsLabel
                    ? payload.Count(value => value == 10)
                    : (int?)null,
                PhysicalLinesPerSheet = cranmer ? 25 : lentekLines,
                StartCommand = mountbattenUsb
                    ? "{PC USB ON}"
                    : lentekLines.HasValue
                        ? profile.Duplex ? "ESC ESC N, ESC ESC F14" : "ESC ESC N, ESC ESC F00"
                        : null,
                EndCommand = mountbattenUsb
                    ? "{PC USB OFF}"
                    : lentekLines.HasValue
                        ? "ESC ESC F00"
                        : null,
                BookletPages = bookletPages,
                BookletPhysicalPages = bookletPages == null ? (int?)null : bookletPages.Length / 4,
                PagePackets = bookletPages != null ? bookletPages.Length : pageCount,
                BookletCommand = bookletPages == null ? null : "ESC P nn",
                ProtocolId = BrailleDeviceFraming.ProtocolId(profile.ModelId),
                SourceUrl = BrailleDeviceFraming.SourceUrl(profile.ModelId),
                ProtocolEvidence = interoperabilityGuide
                    ? "interoperability-guide"
                    : "manufacturer-manual-or-pass-through",
                ControlZFooter = BrailleDeviceFraming.UsesControlZFooter(profile.ModelId),
                Finalizer = BrailleDeviceFraming.IsBrailloEarlyRom(profile.ModelId)
                    ? "ESC VT 1"
                    : BrailleDeviceFraming.UsesBrailloVolumeFinalizer(profile.ModelId)
                    ? "ESC 1"
                    : null,
                DeviceCommandsAdded = mountbattenUsb || puma ||
                    lentekLines.HasValue ||
                    BrailleDeviceFraming.UsesBrailloVolumeFinalizer(profile.ModelId),
                DeviceFinalizationTested = false,
                DeviceSendingTested = false,
                FrontOnlySourcePages = frontOnlySourcePages,
                CopySeparators = copySeparators
            },
            new JsonSerializerOptions { WriteIndented = true });
    }

    public string Describe() => description;

    public string JsonReport() => jsonReport;

    /// <summary>
    /// The public entry always runs the full printer preflight.
    /// </summary>
    public static PreparedBraillePrintJob Prepare(
        BrfExport export,
        EmbosserDeviceProfile profile,
        PaginatedBraille document) => Prepare(export, profile, document, true);

    /// <summary>
    /// Without the printer preflight (a file handed to the manufacturer's software) only the
    /// document is validated; the byte-for-byte check of the BRF is the same.
    /// </summary>
    internal static PreparedBraillePrintJob Prepare(
        BrfExport export,
        EmbosserDeviceProfile profile,
        PaginatedBraille document,
        bool preflight)
    {
        ArgumentNullException.ThrowIfNull(export);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(export.Profile);
        ArgumentNullException.ThrowIfNull(export.Bytes);
        ArgumentNullException.ThrowIfNull(document.Options);
        ArgumentNullException.ThrowIfNull(document.Pages);
        BrailleLayoutOptions layout = document.Options;
        BraillePaginator.ValidateOptions(layout);
        int pageCount = document.Pages.Count;
        long expectedCells = (long)pageCount * layout.CellsPerLine * layout.LinesPerPage;
        // Each row is its cells plus CR LF, and pages are separated by one FF. Two pages of 40×25
        // therefore need 2×42×25 + 1 = 2101 bytes.
        long expectedBytes = (long)pageCount * (layout.CellsPerLine + 2) * layout.LinesPerPage + pageCount - 1;
        // Limits are checked before any walk or allocation; both expected values are long, so
        // large grids cannot overflow int here.
        if (pageCount is < 1 or > 1000 || expectedCells > 10_000_000L ||
            expectedBytes > 33_554_432L || export.Bytes.Length > 33_554_432)
        {
            throw new BraillePreparationException(
                "Il lavoro BRF supera i limiti di pagine, celle o byte previsti per la stampa.");
        }
        if (preflight) EmbosserProfiles.Check(document, profile).RequireCompatible();
        else BrailleExportService.ValidateDocument(document);

        BraillePrinterProfile printerProfile = export.Profile;
        // Only one form is accepted: the layout's grid, the verified table and hash, six dots,
        // CRLF endings, a form feed between pages, and a non-blank name of at most 1000
        // characters. The byte walk below assumes all of these.
        if (printerProfile.CellsPerLine != layout.CellsPerLine ||
            printerProfile.LinesPerPage != layout.LinesPerPage ||
            printerProfile.DisplayTable != VerifiedDisplayTable ||
            printerProfile.SupportsEightDots ||
            printerProfile.LineEnding != "\r\n" || !printerProfile.FormFeedBetweenPages ||
            !string.Equals(export.DisplayTableSha256, VerifiedDisplayTableSha256, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(printerProfile.Name) || printerProfile.Name.Length > 1000)
        {
            throw new BraillePreparationException(
                "Il BRF non usa la codifica, la tabella verificata e la griglia previste per il documento.");
        }

        // Works on a copy, so a later change to the caller's array cannot affect the checks or the
        // job.
        byte[] payload = (byte[])export.Bytes.Clone();
        // Checking the exact length first means a document that matches never makes Match read
        // past the end.
        if (payload.Length != expectedBytes)
        {
            throw new BraillePreparationException(
                "Il numero di byte BRF non corrisponde a tutte le celle, righe e pagine dell'anteprima.");
        }

        // Hashed before the walk and again after booklet planning; different hashes mean the
        // document changed during preparation.
        string documentHash = Hash(JsonSerializer.SerializeToUtf8Bytes(document));
        var sourcePages = new int[pageCount];
        int position = 0;
        for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            BraillePage page = document.Pages[pageIndex];
            if (page.Number < 1)
            {
                throw new BraillePreparationException(
                    "Il numero originale di pagina deve essere positivo.");
            }
            sourcePages[pageIndex] = page.Number;
            if (pageIndex > 0)
            {
                // A form feed comes only between pages, matching the pageCount - 1 term of
                // expectedBytes.
                Match(payload, ref position, (byte)'\f');
            }
            for (int row = 0; row < layout.LinesPerPage; row++)
            {
                // Rows are read by position, and each must carry the number row + 1.
                BrailleRow item = page.Rows[row];
                if (item.Number != row + 1)
                {
                    throw new BraillePreparationException(
                        "La numerazione delle righe non corrisponde alla posizione nel lavoro BRF.");
                }
                string cells = item.Cells;
                for (int index = 0; index < cells.Length; index++)
                {
                    // Unicode Braille patterns start at 0x2800, and codes 0–63 are the six-dot
                    // cells. Higher codes use dots 7 or 8 and lower ones are not Braille, so both
                    // are rejected.
                    int code = cells[index] - 0x2800;
                    if (code is < 0 or >= 64)
                    {
                        throw new BraillePreparationException(
                            "Il lavoro BRF richiede celle Braille a sei punti senza sostituzioni.");
                    }
                    Match(payload, ref position, (byte)AsciiByCell[code]);
                }
                Match(payload, ref position, (byte)'\r');
                Match(payload, ref position, (byte)'\n');
            }
        }
        // Four slots per sheet, in the order front right, back left, back right, front left.
        // EncodeBooklet writes them in this order.
        int?[]? bookletPages = BrailleDeviceFraming.IsBrailloBooklet(profile.ModelId)
            ? BrailleBooklet.Plan(document, 0).SelectMany(
                sheet => new int?[]
                {
                    sheet.FrontRight, sheet.BackLeft,
                    sheet.BackRight, sheet.FrontLeft
                }).ToArray()
            : null;
        string documentHashAfter = Hash(JsonSerializer.SerializeToUtf8Bytes(document));
        // A position equal to the length proves every byte was consumed; a document with fewer
        // cells would leave bytes unread.
        if (documentHash != documentHashAfter || position != payload.Length)
        {
            throw new BraillePreparationException(
                "Il documento è cambiato durante la preparazione del lavoro BRF.");
        }

        // Produces the 1-based positions of copy-separator pages; flags on pages 3 and 6 give [3,
        // 6].
        var copySeparators = document.Pages
            .Select((page, index) => page.IsCopySeparator ? index + 1 : 0)
            .Where(index => index > 0)
            .ToArray();
        return new PreparedBraillePrintJob(
            payload, documentHash, profile, printerProfile, sourcePages, bookletPages,
            document.FrontOnlySourcePages, copySeparators);
    }

    /// <summary>
    /// Rebuilds the job with full preflight from the current inputs and throws unless both Id and
    /// JSON report are identical. Any validation failure inside Prepare propagates unchanged.
    /// </summary>
    public static void RequireCurrent(
        PreparedBraillePrintJob job,
        BrfExport export,
        EmbosserDeviceProfile profile,
        PaginatedBraille document)
    {
        ArgumentNullException.ThrowIfNull(job);
        PreparedBraillePrintJob current = Prepare(export, profile, document);
        if (current.Id != job.Id || current.JsonReport() != job.JsonReport())
        {
            throw new BraillePreparationException(
                "Il lavoro BRF preparato non corrisponde più al documento o al profilo corrente.");
        }
    }

    private static byte[] EncodePuma(byte[] bytes, BraillePrinterProfile printerProfile, int pageCount)
    {
        int rowsPerSheet = printerProfile.CellsPerLine;
        int linesPerSheet = printerProfile.LinesPerPage;
        int rowLength = rowsPerSheet + 2;
        int sheetLength = rowLength * linesPerSheet + 1;
        var output = new byte[pageCount * linesPerSheet * (rowsPerSheet + 1)];
        int position = 0;
        for (int sheet = 0; sheet < pageCount; sheet++)
        {
            for (int line = 0; line < linesPerSheet; line++)
            {
                int source = sheet * sheetLength + line * rowLength;
                for (int column = 0; column < rowsPerSheet; column++)
                {
                    int value = AsciiByCell.IndexOf((char)bytes[source + column]);
                    // Codes 0, 17 and 19 get the high bit set (0x80, 0x91, 0x93); every other code
                    // is written unchanged.
                    output[position++] = value is 0 or 17 or 19 ? (byte)(value | 0x80) : (byte)value;
                }
                output[position++] = line == linesPerSheet - 1 ? (byte)0x83 : (byte)0x81;
            }
        }
        return output;
    }

    /// <summary>
    /// Writes ESC 'P' and a two-digit sheet count, then each slot's page or a blank page with FF
    /// between them, then ESC '1'. For one 40×25 sheet: sheetLength 1050, length 4 + 4×1051 - 1 + 2
    /// = 4209, with the trailer at 4207 and 4208.
    /// </summary>
    private static byte[] EncodeBooklet(
        byte[] bytes,
        BraillePrinterProfile printerProfile,
        int firstPage,
        int?[] logicalPages)
    {
        int pageCount = logicalPages.Length / 4;
        int rowLength = printerProfile.CellsPerLine + 2;
        int sheetLength = rowLength * printerProfile.LinesPerPage;
        long payloadLength = 4 + (long)logicalPages.Length * (sheetLength + 1) - 1 + 2;
        if (payloadLength > 33_554_432)
        {
            throw new BraillePreparationException("Il fascicolo supera il limite di byte dopo l’imposizione.");
        }

        byte[] output = new byte[(int)payloadLength];
        output[0] = 0x1B;
        output[1] = (byte)'P';
        // The count is written as two decimal digits, so 12 sheets give '1' and '2'.
        output[2] = (byte)('0' + pageCount / 10);
        output[3] = (byte)('0' + pageCount % 10);
        var blankSheet = new byte[sheetLength];
        Array.Fill(blankSheet, (byte)' ');
        // Places CR LF in the last two bytes of every row; with 42-byte rows these are 40–41,
        // 82–83 and so on.
        for (int line = rowLength - 2; line < sheetLength; line += rowLength)
        {
            blankSheet[line] = (byte)'\r';
            blankSheet[line + 1] = (byte)'\n';
        }

        int position = 4;
        foreach (int? sourcePage in logicalPages)
        {
            if (position != 4)
            {
                output[position++] = 0x0C;
            }
            // Offsets count from firstPage with a stride of sheetLength + 1, so for 40×25 page
            // firstPage + 2 starts at 2102. Only sheetLength bytes are copied, which leaves out
            // the trailing FF.
            ReadOnlySpan<byte> sheet = sourcePage.HasValue
                ? bytes.AsSpan((sourcePage.Value - firstPage) * (sheetLength + 1), sheetLength)
                : blankSheet;
            sheet.CopyTo(output.AsSpan(position, sheetLength));
            position += sheetLength;
        }

        output[position] = 0x1B;
        output[position + 1] = (byte)'1';
        return output;
    }

    private static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Advances position even when the byte differs; the exception then aborts Prepare.
    /// </summary>
    private static void Match(byte[] bytes, ref int position, byte expected)
    {
        if (bytes[position++] != expected)
        {
            throw new BraillePreparationException(
                "Il contenuto BRF non corrisponde esattamente alle celle e alle interruzioni dell'anteprima.");
        }
    }
}
