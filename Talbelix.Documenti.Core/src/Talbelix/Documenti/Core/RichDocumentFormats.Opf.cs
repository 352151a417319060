/*
 * Parses base64 image data URIs for HTML import and writes OPF manifest items for exported EPUB
 * images. ParseDataImage warns and returns null for any source that is not an image data URI, and
 * requires ";base64" right before the first comma.
 */
using System.IO.Compression;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed class DataImageParser
    {
        public List<string> warnings = null!;

        public DocumentImage? ParseDataImage(string source, string id, string media, double w, double h)
        {
            if (!source.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add("Immagine esterna non caricata: importare una copia incorporata per conservarla.");
                return null;
            }
            var comma = source.IndexOf(',');
            if (comma < 0 || !source[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Immagine HTML non valida.");
            byte[] bytes;
            // Malformed base64 is rewrapped so callers see only InvalidDataException.
            try { bytes = Convert.FromBase64String(source[(comma + 1)..]); }
            catch (FormatException ex) { throw new InvalidDataException("Immagine HTML base64 non valida.", ex); }
            // The size limit is checked on the decoded bytes, not on the encoded text.
            if (bytes.Length > DocumentLimits.MaxImageBytes) throw new InvalidDataException("Immagine HTML troppo grande.");
            // The media type is the text between "data:" and the first ";", so
            // "data:image/png;base64,..." gives "image/png".
            return new DocumentImage(id, source[5..source.IndexOf(';')], bytes, media, w, h);
        }
    }
    private sealed class EpubState
    {
        public Dictionary<string, string> imagePaths = null!;

        /// <summary>
        /// The manifest id is "image" plus the index, and the href comes from imagePaths, which
        /// must contain every image id.
        /// </summary>
        public XElement CreateManifestItem(DocumentImage image, int index)
            => new(opfNamespace + "item", new XAttribute("id", "image" + index), new XAttribute("href", imagePaths[image.Id]),
                new XAttribute("media-type", image.MediaType));
    }
}
