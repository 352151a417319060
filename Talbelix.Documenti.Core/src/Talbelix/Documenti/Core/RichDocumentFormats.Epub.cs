/*
 * Holds the per-book state used while reading an EPUB, namely the warnings list and the archive
 * entries keyed by path. For each chapter, it turns an image source into a DocumentImage by
 * reading the archive entry the source names. A data URI source gives a warning and null.
 */
using System.IO;
using System.IO.Compression;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed class EpubContext
    {
        public List<string> warnings = null!;
        public Dictionary<string, ZipArchiveEntry> entries = null!;
    }
    private sealed class ChapterContext
    {
        public SpineItem chapter = null!;
        public EpubContext epubContext = null!;

        /// <summary>
        /// Data URIs are checked first, so only sources without that prefix are looked up in the
        /// archive.
        /// </summary>
        internal DocumentImage? ResolveEpubImage(string source, string id, string media, double w, double h)
        {
            if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                epubContext.warnings.Add("Immagine EPUB data URI non supportata: conservare il file originale.");
                return null;
            }
            var path = DocumentFormats.ResolveEpubPath(chapter.Path, source);
            // The MIME type comes from the resolved path and not from the bytes. A path with no
            // entry in the map is handled by GetRequiredEntry.
            return new(id, GetImageMimeType(path), ReadEntryBytes(DocumentFormats.GetRequiredEntry(epubContext.entries, path)), media, w, h);
        }
    }
}
