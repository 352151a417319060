/*
 * Splits a mixed text-and-formula paragraph into numbered source pieces, checks a translated table
 * cell against the piece evidence recorded for its column table, and draws a Braille page as a dot
 * PNG. BuildParagraphPieces yields pieces whose character offsets tile the paragraph text.
 * ValidateTableCell later requires the recorded segments to tile the text in the same way before
 * it compares one line's cell count and SHA-256. PngDotRenderer stands apart: it maps each Unicode
 * Braille cell to filled discs on a 1-bit raster and writes the PNG chunks itself.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

namespace BrailleColumnTablePreparation;

internal static class ParagraphMapper
{
    /// <summary>
    /// Splits the paragraph at formula runs: consecutive plain runs merge into one text piece, each
    /// formula run becomes its own piece with empty text, and pieces are numbered from 1 in order.
    /// Offsets and lengths count only displayed characters, not appended link text. For example,
    /// runs "ab", formula "x" and "cd" with link u give (1, 0, 2, "ab"), (2, 2, 1, formula) and (3,
    /// 3, 2, "cd [Collegamento: u]"). A paragraph that yields no piece, such as an empty one, is
    /// rejected.
    /// </summary>
    internal static IReadOnlyList<BrailleTableSegmentInput> BuildParagraphPieces(Paragraph paragraph)
    {
        var spans = paragraph.EffectiveRuns.ToArray();
        // The runs must concatenate exactly to the paragraph text, so offsets summed over the runs
        // are offsets into Text.
        if (paragraph.Text.Length > 1_000_000 || spans.Any(span => span is null || span.Text is null)
            || string.Concat(spans.Select(span => span.Text)) != paragraph.Text)
            throw new BraillePreparationException("Paragrafo misto non coerente con gli oggetti e il testo o oltre i limiti.");
        // The set holds the start of every text element plus the end position. A formula may only
        // begin and end on one of these, so it never separates a base character from its combining
        // marks or splits a surrogate pair.
        var boundaries = new HashSet<int>(StringInfo.ParseCombiningCharacters(paragraph.Text)) { paragraph.Text.Length };
        var pieces = new List<BrailleTableSegmentInput>(); var current = new StringBuilder();
        int offset = 0, start = 0;
        // Emits the buffered plain text as a piece covering start to offset, then clears the
        // buffer and moves start to offset; with an empty buffer it only moves start.
        void Flush()
        {
            if (current.Length > 0) pieces.Add(new BrailleTableSegmentInput(pieces.Count + 1, start, offset - start, current.ToString(), null));
            current.Clear(); start = offset;
        }
        foreach (var span in spans)
        {
            if (span.Formula is not null)
            {
                // Any text buffered before the formula must become its own piece first, so that
                // pieces stay in source order.
                Flush();
                if (!boundaries.Contains(offset) || !boundaries.Contains(offset + span.Text.Length))
                    throw new BraillePreparationException("Il confine della formula separa un elemento Unicode del testo visualizzato. Correggere il confine; nessuna parte è stata omessa.");
                pieces.Add(new BrailleTableSegmentInput(pieces.Count + 1, offset, span.Text.Length, "", span.Formula));
                offset += span.Text.Length; start = offset;
            }
            else
            {
                // The limit is computed in long before appending. The 20 extra characters reserve
                // room for the link wrapper added below, so the buffer stays within one million
                // characters.
                if ((long)current.Length + span.Text.Length + (span.Link?.Length ?? 0) + 20 > 1_000_000)
                    throw new BraillePreparationException("Testo misto e destinazioni dei collegamenti oltre il limite della cella.");
                current.Append(span.Text);
                // The link destination is inlined in the text piece, but offset advances only by
                // the run's own text, so piece lengths still measure displayed text.
                if (!string.IsNullOrEmpty(span.Link)) current.Append(" [Collegamento: ").Append(span.Link).Append(']');
                offset += span.Text.Length;
            }
            // Checked after every run so an oversized paragraph stops early; the final check
            // repeats the limit after the last flush.
            if (pieces.Count > 2001)
                throw new BraillePreparationException("Troppe parti in un paragrafo matematico tabellare.");
        }
        Flush();
        if (offset != paragraph.Text.Length || pieces.Count is < 1 or > 2001)
            throw new BraillePreparationException("Partizione del paragrafo misto incompleta o eccessiva.");
        return pieces.AsReadOnly();
    }

    /// <summary>
    /// Checks a translated cell span against the source segments recorded for its table, row,
    /// column and paragraph. The table must match span.TableId exactly once. A span without
    /// SourceSegment passes unless it has a line and segments exist. Otherwise the ordered segments
    /// must be numbered 1 to n, share one ParagraphLength and tile it contiguously, and the chosen
    /// segment's line must contain the span's cell range.
    /// </summary>
    internal static void ValidateTableCell(PaginatedBraille result, BrailleRow row, BrailleTableCellSpan span)
    {
        var columnTable = result.ColumnTables?.Where(table => table.TableId == span.TableId).ToArray();
        var usedColumnTable = columnTable is { Length: 1 } ? columnTable[0] : null;
        var segments = usedColumnTable?.SourceSegments?.Where(segment => segment.Row == span.Row && segment.Column == span.Column && segment.Paragraph == span.Paragraph).OrderBy(segment => segment.Segment).ToArray();
        if (span.SourceSegment is null)
        {
            if (span.Line > 0 && segments is { Length: > 0 }) throw new BraillePreparationException("Marcatore della parte sorgente assente nel paragrafo misto.");
            return;
        }
        if (usedColumnTable is null || segments is null || segments.Length == 0 || segments.Length > 2001
            || span.IsCaption || span.Paragraph < 1 || span.SourceSegment < 1 || span.SourceSegment > segments.Length)
            throw new BraillePreparationException("Evidenza della parte tabellare assente o fuori intervallo.");
        // cursor tracks the offset the next segment must start at. For example, ParagraphLength 10
        // with segments (0, 4) and (4, 6) passes and ends at 10; a segment at offset 5, or a total
        // of 9, fails.
        long cursor = 0; int length = segments[0].ParagraphLength;
        if (length is < 1 or > 1_000_000) throw new BraillePreparationException("Lunghezza della sorgente mista non valida.");
        for (int i = 0; i < segments.Length; i++)
        {
            var current = segments[i];
            // The offset is compared before cursor is advanced inside the same condition, so each
            // segment must start where the previous one ended and must never run past the
            // paragraph end.
            if (current.Segment != i + 1 || current.ParagraphLength != length || current.SourceCharacterOffset != cursor || current.SourceCharacterLength < 0 || (cursor += current.SourceCharacterLength) > length
                || current.LineCellCounts is null || current.LineCellSha256 is null || current.LineCellCounts.Count is < 1 or > 100_000 || current.LineCellSha256.Count != current.LineCellCounts.Count)
                throw new BraillePreparationException("Partizione sorgente non contigua, duplicata o incompleta.");
        }
        if (cursor != length) throw new BraillePreparationException("La partizione non conserva tutto il testo visualizzato del paragrafo.");
        var segment = segments[span.SourceSegment.Value - 1];
        // A null IsMath counts as false. Math segments must use the fixed math profile and have
        // exactly one line; text segments must use the table's main translation table.
        if (segment.IsMath != span.IsMath.GetValueOrDefault() || segment.ProfileId != (segment.IsMath ? "it-math-monza-subset-0.2" : usedColumnTable.Translation.MainTable)
            || !IsSha256Hex(segment.InputSha256) || span.Line < 1 || span.Line > segment.LineCellCounts.Count || segment.IsMath && segment.LineCellCounts.Count != 1)
            throw new BraillePreparationException("Tipo, profilo o riga della parte tabellare incoerenti.");
        // Line is 1-based, hence the minus one.
        int cellCount = segment.LineCellCounts[span.Line - 1]; string expectedHash = segment.LineCellSha256[span.Line - 1];
        if (cellCount is < 0 or > 4_000_000 || !IsSha256Hex(expectedHash) || (long)span.SourceCellOffset + span.SourceCellCount > cellCount)
            throw new BraillePreparationException("Intervallo tradotto oltre la parte sorgente registrata.");
        // Only a span covering the whole recorded line is hashed: the row's cells from the 1-based
        // StartColumn, cellCount characters, encoded as UTF-8, then SHA-256, compared as hex
        // ignoring case. Partial spans are only range-checked.
        if (span.SourceCellOffset == 0 && span.SourceCellCount == cellCount && !string.Equals(expectedHash,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(row.Cells.Substring(span.StartColumn - 1, cellCount)))),
            StringComparison.OrdinalIgnoreCase)) throw new BraillePreparationException("Le celle intere non coincidono con l’impronta della parte sorgente.");
    }

    /// <summary>
    /// True only for exactly 64 hex digits, in upper or lower case.
    /// </summary>
    internal static bool IsSha256Hex(string? value)
        => value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);
}

/// <summary>
/// Cell and row pitch fix the grid: cell n of row r starts OriginMm + n × 6.2 mm across and
/// OriginMm + r × 10 mm down.
/// </summary>
internal static class PngDotRenderer
{
    internal const int MaxPages = 32;
    /// <summary>
    /// 11 811 pixels per metre is 300 / 0.0254 rounded, the same resolution as Dpi, and is the
    /// value written to pHYs.
    /// </summary>
    const int Dpi = 300, PixelsPerMeter = 11_811;
    const double OriginMm = 12, CellPitchMm = 6.2, RowPitchMm = 10, DotPitchMm = 2.34, DotRadiusMm = .6;

    /// <summary>
    /// For example, the 12 mm origin becomes 12 × 300 / 25.4 ≈ 141.7 px.
    /// </summary>
    static double MmToPx(double mm) => mm * Dpi / 25.4;

    /// <summary>
    /// Writes one PNG chunk: the big-endian data length, the type, the data, then the CRC-32 of
    /// type and data only (not the length), finished by bit inversion.
    /// </summary>
    static void Chunk(Stream stream, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> size = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(size, data.Length); stream.Write(size); stream.Write(type); stream.Write(data);
        uint crc = 0xFFFFFFFF; foreach (byte value in type) crc = CrcTable[(crc ^ value) & 255] ^ (crc >> 8); foreach (byte value in data) crc = CrcTable[(crc ^ value) & 255] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(size, ~crc); stream.Write(size);
    }
    /// <summary>
    /// Builds the reflected CRC-32 table for polynomial 0xEDB88320 that PNG uses; each entry is one
    /// byte's remainder after eight shift steps.
    /// </summary>
    static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < table.Length; n++) { uint c = n; for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; table[n] = c; }
        return table;
    }
    static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// One page as a 1-bit greyscale PNG at 300 dpi on the whole stock: white sheet, black dots,
    /// the first cell at the origin. A dot that would fall off the sheet is refused.
    /// </summary>
    internal static byte[] Png(BraillePage page, EmbosserPaperSize stock)
    {
        // Each raster row holds one filter byte, left at zero for no filter, followed by the pixel
        // bits packed eight to a byte. For example, a width of 2480 gives 310 + 1 = 311 bytes.
        int width = (int)Math.Round(MmToPx(stock.WidthMm)), height = (int)Math.Round(MmToPx(stock.HeightMm)), stride = (width + 7) / 8 + 1;
        var canvas = (raster: new byte[height * stride], stride);
        // In 1-bit greyscale a set bit is white, so every pixel byte starts at 255 while the
        // filter byte stays 0; dots then clear bits to black.
        for (int y = 0; y < height; y++) Array.Fill(canvas.raster, (byte)255, y * stride + 1, stride - 1);
        double radius = MmToPx(DotRadiusMm);
        for (int row = 0; row < page.Rows.Count; row++)
            for (int cell = 0; cell < page.Rows[row].Cells.Length; cell++)
            {
                // Subtracting U+2800 gives the 8-bit dot mask, with bit n meaning dot n + 1. Any
                // character outside the Braille block, including an ordinary space, is refused.
                int dots = page.Rows[row].Cells[cell] - 0x2800;
                if (dots is < 0 or > 255) throw new BraillePreparationException("La pagina termica contiene caratteri che non sono celle Braille.");
                for (int dot = 0; dot < 8; dot++)
                {
                    if ((dots >> dot & 1) == 0) continue;
                    // Dots 1-3 and 7 form the left column, 4-6 and 8 the right; 7 and 8 the fourth line.
                    double x = MmToPx(OriginMm + cell * CellPitchMm + (dot is 3 or 4 or 5 or 7 ? DotPitchMm : 0));
                    double y = MmToPx(OriginMm + row * RowPitchMm + (dot is 6 or 7 ? 3 : dot % 3) * DotPitchMm);
                    // This keeps the disc's far edge inside the sheet, so a page too wide or too
                    // long for the stock fails instead of being clipped.
                    if (x + radius >= width - 1 || y + radius >= height - 1) throw new BraillePreparationException("La pagina Braille non entra nel foglio termico scelto.");
                    Rect(x, y, ref canvas);
                }
            }
        using var output = new MemoryStream();
        // The fixed eight-byte PNG file signature.
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // IHDR holds width, height and bit depth 1; colour type, compression, filter and interlace
        // stay 0, which means greyscale with default methods.
        var header = new byte[13]; BinaryPrimitives.WriteInt32BigEndian(header, width); BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height); header[8] = 1;
        Chunk(output, "IHDR"u8, header);
        // Unit byte 1 declares pixels per metre, so viewers read the image as 300 dpi.
        var physical = new byte[9]; BinaryPrimitives.WriteInt32BigEndian(physical, PixelsPerMeter); BinaryPrimitives.WriteInt32BigEndian(physical.AsSpan(4), PixelsPerMeter); physical[8] = 1;
        Chunk(output, "pHYs"u8, physical);
        using (var compressed = new MemoryStream())
        {
            // The inner using disposes the zlib stream before ToArray, which flushes all
            // compressed data; leaveOpen keeps the buffer readable afterwards.
            using (var zlib = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Optimal, true)) zlib.Write(canvas.raster);
            Chunk(output, "IDAT"u8, compressed.ToArray());
        }
        Chunk(output, "IEND"u8, []);
        return output.ToArray();
    }

    /// <summary>
    /// Fills a disc of radius 0.6 mm, about 7.1 px, around x and y. Each pixel in the bounding
    /// square whose centre lies within the radius has its bit cleared, most significant bit first,
    /// after the row's filter byte.
    /// </summary>
    static void Rect(double x, double y, ref (byte[] raster, int stride) canvas)
    {
        double r = MmToPx(DotRadiusMm); for (int yy = (int)Math.Floor(y - r); yy <= (int)Math.Ceiling(y + r); yy++) for (int xx = (int)Math.Floor(x - r); xx <= (int)Math.Ceiling(x + r); xx++)
        { double dx = xx + .5 - x, dy = yy + .5 - y; if (dx * dx + dy * dy <= r * r) canvas.raster[yy * canvas.stride + 1 + xx / 8] &= (byte)~(128 >> xx % 8); }
    }
}
