/*
 * Identifies a PNG or JPEG image from its bytes, validates its structure and reads its width,
 * height and EXIF orientation, throwing ArgumentException on anything unsupported. Inspect walks
 * PNG chunks or JPEG segments and passes any EXIF block to ReadExifOrientation. That method uses
 * the bounds-checked ReadUInt16 and ReadUInt32 helpers so truncated metadata fails with an
 * exception. Dimensions are checked by TactileRasterImage.ValidateDimensions before the header is
 * returned. The two trailing records only hold braille label data and metric defaults.
 */
using System.Buffers.Binary;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Core.Tactile;

public sealed record RasterImageHeader(
    string Format,
    int Width,
    int Height,
    int Orientation = 1)
{
    /// <summary>
    /// 16 × 1024 × 1024 bytes; checked before any parsing.
    /// </summary>
    public const int MaximumFileBytes = 16_777_216;

    public static RasterImageHeader Inspect(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > MaximumFileBytes)
            throw new ArgumentException("Immagine oltre il limite di sedici megabyte.");

        if (bytes.StartsWith(new[] { (byte)0x89, (byte)0x50, (byte)0x4E, (byte)0x47, (byte)0x0D, (byte)0x0A, (byte)0x1A, (byte)0x0A }))
        {
            // 33 bytes covers the signature (8), the first chunk's length and type (8), the
            // 13-byte IHDR body and its 4-byte CRC.
            if (bytes.Length < 33
                || BinaryPrimitives.ReadUInt32BigEndian(bytes[8..]) != 13
                || !bytes.Slice(12, 4).SequenceEqual("IHDR"u8))
                throw new ArgumentException("Intestazione PNG incompleta o non valida.");

            var width = BinaryPrimitives.ReadUInt32BigEndian(bytes[16..]);
            var height = BinaryPrimitives.ReadUInt32BigEndian(bytes[20..]);
            // PNG stores sizes as unsigned 32-bit values, so anything above int.MaxValue is
            // rejected before the checked casts.
            if (width > int.MaxValue || height > int.MaxValue)
                throw new ArgumentException("Dimensioni PNG eccessive.");
            TactileRasterImage.ValidateDimensions(checked((int)width), checked((int)height));

            // The walk restarts at the first chunk, so IHDR is visited again; the offset != 8 test
            // below lets only that first one through.
            int offset = 8;
            bool terminated = false;
            bool imageData = false;
            bool orientationFound = false;
            int orientation = 1;

            while (offset < bytes.Length)
            {
                // Every chunk needs 12 bytes besides its data: length, type and CRC, the last of
                // which the walk steps over.
                if (bytes.Length - offset < 12) throw new ArgumentException("Blocco PNG troncato.");
                uint length = BinaryPrimitives.ReadUInt32BigEndian(bytes[offset..]);
                if (length > bytes.Length - offset - 12) throw new ArgumentException("Blocco PNG oltre i byte del file.");
                var type = bytes.Slice(offset + 4, 4);
                if (type.SequenceEqual("acTL"u8)) throw new ArgumentException("PNG animato non supportato. Esportare un'immagine statica.");
                if (offset != 8 && type.SequenceEqual("IHDR"u8)) throw new ArgumentException("Intestazione PNG ripetuta.");
                if (type.SequenceEqual("IDAT"u8)) imageData = true;
                if (type.SequenceEqual("eXIf"u8))
                {
                    if (orientationFound)
                        throw new ArgumentException("Metadati di orientamento PNG ripetuti.");
                    // eXIf data starts after the chunk's 4-byte length and 4-byte type.
                    orientation = ReadExifOrientation(bytes.Slice(offset + 8, checked((int)length)));
                    orientationFound = true;
                }
                // For example, IHDR at offset 8 with length 13 moves offset to 8 + 13 + 12 = 33.
                offset += checked((int)length + 12);
                if (type.SequenceEqual("IEND"u8))
                {
                    // IEND must be empty and end exactly at the last byte, so trailing data is
                    // rejected.
                    if (length != 0 || offset != bytes.Length) throw new ArgumentException("Terminazione PNG non valida o dati aggiuntivi.");
                    terminated = true;
                    break;
                }
            }
            // The loop also ends by running out of bytes, which leaves terminated false.
            if (!terminated || !imageData) throw new ArgumentException("PNG senza dati immagine o terminazione.");
            return new RasterImageHeader("PNG", (int)width, (int)height, orientation);
        }

        // FF D8 is the JPEG start-of-image marker.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xD8)
        {
            int offset = 2;
            int width = 0, height = 0;
            bool orientationFound = false;
            int orientation = 1;
            while (offset < bytes.Length)
            {
                // Every segment begins with 0xFF; extra 0xFF fill bytes are skipped.
                if (bytes[offset++] != 0xFF) throw new ArgumentException("Marcatore JPEG non valido.");
                while (offset < bytes.Length && bytes[offset] == 0xFF) offset++;
                if (offset >= bytes.Length) break;
                byte marker = bytes[offset++];
                // End of image (D9) or start of scan (DA) stops the scan, so the frame header must
                // come before them.
                if (marker is 0xD9 or 0xDA) break;
                // TEM and RST0–RST7 markers carry no length field.
                if (marker == 0x01 || marker is >= 0xD0 and <= 0xD7) continue;
                if (bytes.Length - offset < 2) break;
                // The length counts its own two bytes but not the marker, so offset + length
                // reaches the next marker.
                int length = BinaryPrimitives.ReadUInt16BigEndian(bytes[offset..]);
                if (length < 2 || length > bytes.Length - offset) throw new ArgumentException("Blocco JPEG troncato.");
                // APP1 with the "Exif\0\0" identifier; the TIFF data starts 8 bytes into the
                // segment, after the length and identifier.
                if (marker == 0xE1 && length >= 8 && bytes.Slice(offset + 2, 6).SequenceEqual("Exif\0\0"u8))
                {
                    if (orientationFound) throw new ArgumentException("Metadati di orientamento JPEG ripetuti.");
                    orientation = ReadExifOrientation(bytes.Slice(offset + 8, length - 8));
                    orientationFound = true;
                }
                if (marker is >= 0xC0 and <= 0xC2)
                {
                    if (width != 0) throw new ArgumentException("Dimensioni JPEG ripetute.");
                    // The segment body holds sample precision at +2, then height at +3 and width
                    // at +5; length >= 8 keeps those reads within the segment.
                    if (length < 8 || bytes[offset + 2] != 8) throw new ArgumentException("JPEG con struttura o precisione non supportata.");
                    height = BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 3)..]);
                    width = BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 5)..]);
                    TactileRasterImage.ValidateDimensions(width, height);
                }
                else if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    throw new ArgumentException("Tipo di compressione JPEG non supportato.");
                offset += length;
            }
            // Width stays 0 when no C0–C2 frame header was met before the scan ended.
            if (width == 0) throw new ArgumentException("JPEG privo di dimensioni supportate.");
            return new RasterImageHeader("JPEG", width, height, orientation);
        }

        throw new ArgumentException("Scegliere un'immagine statica PNG o JPEG. Il contenuto del file non corrisponde a questi formati.");
    }

    static ushort ReadUInt16(ReadOnlySpan<byte> bytes, int offset, bool littleEndian)
    {
        if (offset < 0 || offset > bytes.Length - 2)
            throw new ArgumentException("Metadati EXIF troncati.");
        return littleEndian
            ? BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..])
            : BinaryPrimitives.ReadUInt16BigEndian(bytes[offset..]);
    }

    static uint ReadUInt32(ReadOnlySpan<byte> bytes, int offset, bool littleEndian)
    {
        if (offset < 0 || offset > bytes.Length - 4)
            throw new ArgumentException("Metadati EXIF troncati.");
        return littleEndian
            ? BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..])
            : BinaryPrimitives.ReadUInt32BigEndian(bytes[offset..]);
    }

    /// <summary>
    /// EXIF holds TIFF data: "II" means little-endian, "MM" big-endian, then the number 42 and the
    /// offset of the first directory. Only that first directory is searched, and a missing
    /// orientation tag yields 1.
    /// </summary>
    static int ReadExifOrientation(ReadOnlySpan<byte> exif)
    {
        if (exif.Length < 8 || (!exif.Slice(0, 2).SequenceEqual("II"u8) && !exif.Slice(0, 2).SequenceEqual("MM"u8)))
            throw new ArgumentException("Intestazione EXIF non valida.");

        var littleEndian = exif[0] == (byte)'I';
        if (ReadUInt16(exif, 2, littleEndian) != 42)
            throw new ArgumentException("Versione EXIF/TIFF non supportata.");

        uint directoryOffset = ReadUInt32(exif, 4, littleEndian);
        // An offset below 8 would point into the TIFF header itself.
        if (directoryOffset < 8 || directoryOffset > int.MaxValue)
            throw new ArgumentException("Posizione dei metadati EXIF non valida.");

        ushort entries = ReadUInt16(exif, checked((int)directoryOffset), littleEndian);
        // Each entry is 12 bytes, between a 2-byte count and a 4-byte next-directory offset; ulong
        // arithmetic avoids overflow. For example, offset 8 with 3 entries needs 8 + 2 + 36 + 4 =
        // 50 bytes.
        if (entries > 256 || directoryOffset + 2UL + (ulong)entries * 12 + 4 > (ulong)exif.Length)
            throw new ArgumentException("Tabella EXIF troncata o oltre i limiti.");

        int orientation = 1;
        bool found = false;
        for (int index = 0; index < entries; index++)
        {
            int entry = checked((int)directoryOffset + 2 + index * 12);
            // 0x0112 is the Orientation tag.
            if (ReadUInt16(exif, entry, littleEndian) != 0x0112)
                continue;
            // The tag must appear once, with type 3 (SHORT) and count 1, so its value sits in the
            // first two bytes of the value field at entry + 8.
            if (found || ReadUInt16(exif, entry + 2, littleEndian) != 3 || ReadUInt32(exif, entry + 4, littleEndian) != 1)
                throw new ArgumentException("Orientamento EXIF ambiguo o non supportato.");

            orientation = ReadUInt16(exif, entry + 8, littleEndian);
            found = true;
            // Values 1 to 8 are the defined orientations.
            if (orientation is < 1 or > 8)
                throw new ArgumentException("Orientamento EXIF fuori intervallo.");
        }
        return orientation;
    }
}

/// <summary>
/// Defaults only; the shown code enforces no ranges on these values.
/// </summary>
public sealed record TactileBrailleMetrics(
    double DotDiameterMm = 1.5,
    double DotPitchMm = 2.5,
    double CellPitchMm = 6,
    double ClearanceMm = 3);

public sealed record TactileBrailleLabel(
    string Cells,
    string SourceSha256,
    BrailleReport Report,
    TactileBrailleMetrics Metrics);
