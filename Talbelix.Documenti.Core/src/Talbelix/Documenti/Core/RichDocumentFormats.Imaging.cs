/*
 * Builds DocumentImage values from bytes read from an EPUB entry or decoded from an HTML data URI.
 * Both paths end in CreateImage, which enforces the byte limit and picks the media type from the
 * leading bytes. For PNG and JPEG, CreateImage also checks the header and replaces the given size
 * with the size in pixels. Also builds one WordprocessingML numbering level.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    /// <summary>
    /// Image of an EPUB chapter read from the archive: beyond <see cref="DocumentLimits.MaxImageBytes"/>
    /// it is refused; PNG and JPEG are verified and take their own size in pixels.
    /// </summary>
    private static DocumentImage LoadImage(Dictionary<string, ZipArchiveEntry> entries, string path, string id, string alt, double width, double height)
    {
        var bytes = ReadEntryBytes(DocumentFormats.GetRequiredEntry(entries, path));
        // The pixel limit is the square of the largest dimension, computed as long so the product
        // cannot overflow int.
        return CreateImage(bytes, id, alt, width, height, DocumentLimits.MaxImageBytes, (long)DocumentLimits.MaxImageDimension * DocumentLimits.MaxImageDimension);
    }

    /// <summary>
    /// HTML image embedded as a base64 data URI; an external source gives null (image not
    /// loaded). The byte and pixel limits are the ones passed by the caller.
    /// </summary>
    private static DocumentImage? Embed(string source, string id, string alt, int maxBytes, int maxPixels)
    {
        // 320 and 240 are the width and height given to the parser. CreateImage keeps them only
        // for formats whose size it does not read.
        var parsed = new DataImageParser { warnings = new List<string>() }.ParseDataImage(source, id, alt, 320, 240);
        return parsed is null ? null : CreateImage(parsed.Data, id, alt, parsed.Width, parsed.Height, maxBytes, maxPixels);
    }

    private static DocumentImage CreateImage(byte[] bytes, string id, string alt, double width, double height, long maxBytes, long maxPixels)
    {
        if (bytes.Length > maxBytes) throw new InvalidDataException("Immagine oltre il limite consentito.");
        var data = bytes.AsSpan();
        // The type is chosen from the signature alone, so a declared data URI type is replaced. An
        // unknown signature throws.
        string media = data.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47]) ? "image/png" : data.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8]) ? "image/jpeg"
            : data.StartsWith("GIF8"u8) ? "image/gif" : data.StartsWith("BM"u8) ? "image/bmp"
            : data.StartsWith((ReadOnlySpan<byte>)[0x49, 0x49, 0x2A, 0]) || data.StartsWith((ReadOnlySpan<byte>)[0x4D, 0x4D, 0, 0x2A]) ? "image/tiff"
            : throw new InvalidDataException("Formato immagine non supportato: usare PNG, JPEG, GIF, BMP o TIFF.");
        if (media is "image/png" or "image/jpeg")
        {
            Tactile.RasterImageHeader header;
            // A header that cannot be read raises an ArgumentException, which is rewrapped with
            // its message.
            try { header = Tactile.RasterImageHeader.Inspect(bytes); }
            catch (ArgumentException exception) { throw new InvalidDataException("Immagine danneggiata: " + exception.Message, exception); }
            // The pixel count is computed as long. For example, 10000 × 10000 gives 100000000,
            // which is compared with maxPixels.
            if ((long)header.Width * header.Height > maxPixels) throw new InvalidDataException("Immagine oltre il limite di pixel consentito.");
            // GIF, BMP and TIFF keep the width and height passed in by the caller.
            width = header.Width; height = header.Height;
        }
        return new DocumentImage(id, media, bytes, alt, width, height);
    }

    private sealed partial class AbstractNumBuilder
    {
        /// <summary>
        /// Each level starts at 1. Decimal levels use "%" plus level + 1 and a dot, so level 0
        /// gives "%1.". Other formats use item.Item3 as the level text.
        /// </summary>
        internal XElement CreateNumberingLevel(int level)
            => new(WordNamespace + "lvl", new XAttribute(WordNamespace + "ilvl", level),
                new XElement(WordNamespace + "start", new XAttribute(WordNamespace + "val", 1)), new XElement(WordNamespace + "numFmt",
                    new XAttribute(WordNamespace + "val", item.Item2)), new XElement(WordNamespace + "lvlText",
                    new XAttribute(WordNamespace + "val", item.Item2 == "decimal" ? "%" + (level + 1) + "." : item.Item3)));
    }
}
