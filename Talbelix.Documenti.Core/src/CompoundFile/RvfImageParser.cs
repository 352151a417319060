/*
 * Checks the parameters and raw bytes of an embedded picture record and turns accepted JPEG or PNG
 * data into a DocumentImage. TryParseHeader validates a separate five-field header line, and
 * TryCreateImage validates the class name, fields and content. Both split key=value parameters
 * through ParseFields, and each rejection returns false with a reason instead of throwing.
 */
using System.Xml;

namespace CompoundFile;

internal static class RvfImageParser
{
    /// <summary>
    /// The header needs exactly the keys hid, hlv, htp, hnc and hsm. level receives hlv, which must
    /// be plain digits from 1 to 9, so "hlv=3" gives 3.
    /// </summary>
    public static bool TryParseHeader(string[] parameters, out int level)
    {
        level = 0;
        var values = ParseFields(parameters);
        if (values == null || values.Count != 5 || !values.Keys.All(static key => key is "hid" or "hlv" or "htp" or "hnc" or "hsm") ||
            !int.TryParse(values["hid"], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out _) ||
            !int.TryParse(values["hlv"], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out level) ||
            level is < 1 or > 9 || values["htp"] != "0" || values["hnc"] != "-1")
        {
            return false;
        }

        // hsm must be present and empty, so "hsm=" passes while "hsm=0" fails.
        return values["hsm"] == "";
    }

    public static bool TryCreateImage(
        string[] parameters, byte[] data, string rvfVersion, int imageIndex,
        out Talbelix.Documenti.Core.DocumentImage? image, out string? reason)
    {
        image = null;
        // This reason is preset so that every early false return carries one; specific checks
        // overwrite it, and success sets it to null.
        reason = "Formato o proprietà dell'immagine non supportati; dati non caricati.";
        if (parameters.Length < 2 || data.Length == 0) return false;
        // Under this version the text encoding is undetermined, so any non-ASCII character in the
        // parameters rejects the picture.
        if (rvfVersion == "-8 1 3 1" && parameters.Any(static parameter => parameter.Any(static c => c > 127)))
        {
            reason = "Codifica ANSI dei dati descrittivi dell'immagine non determinata.";
            return false;
        }

        var fields = ParseFields(parameters.Skip(2));
        if (fields == null || fields.Keys.Any(static key => key is not ("width" or "height" or "alt"))) return false;
        Talbelix.Documenti.Core.Tactile.RasterImageHeader header;
        try
        {
            header = Talbelix.Documenti.Core.Tactile.RasterImageHeader.Inspect(data);
        }
        catch (ArgumentException exception)
        {
            reason = exception.Message;
            return false;
        }

        // parameters[1] is the stored class name, lowercased so that "TPngImage" matches. A class
        // name that belongs to the other format rejects the data.
        var storedClass = parameters[1].ToLowerInvariant();
        if ((header.Format == "JPEG" && storedClass is not ("tjpegimage" or "jpg" or "jpeg")) ||
            (header.Format == "PNG" && storedClass is not ("tpngimage" or "tpngobject" or "png"))) return false;
        // The data must end with the JPEG end-of-image marker FF D9, so any bytes appended after
        // it also fail.
        if (header.Format == "JPEG" && (data.Length < 4 || data[^2] != 0xff || data[^1] != 0xd9))
        {
            reason = "Terminazione JPEG mancante o dati aggiuntivi non supportati.";
            return false;
        }

        if (header.Orientation != 1)
        {
            reason = "Orientamento EXIF diverso dal normale: immagine lasciata da recuperare per evitare una resa ambigua.";
            return false;
        }

        var width = (double)header.Width;
        var height = (double)header.Height;
        // The inspected pixel size is the default, and a width or height field replaces it. For
        // example, width=300 gives 300, while 0 or 5000 fails.
        if (!TryReadDimension("width", ref width, ref fields) || !TryReadDimension("height", ref height, ref fields))
        {
            reason = "Misure dell'immagine non riconosciute o oltre i limiti.";
            return false;
        }
        // The characters 0x01 and 0x02 stand for CR and LF in stored text and are restored before
        // the length and XML checks.
        var alternativeText = fields.GetValueOrDefault("alt", "")
            .Replace('\u0001', '\r').Replace('\u0002', '\n');
        if (alternativeText.Length > 20000)
        {
            reason = "Descrizione dell'immagine troppo lunga.";
            return false;
        }
        try
        {
            XmlConvert.VerifyXmlChars(alternativeText);
        }
        catch (XmlException)
        {
            reason = "Descrizione dell'immagine con caratteri non esportabili.";
            return false;
        }
        image = new Talbelix.Documenti.Core.DocumentImage(
            "ebiblos-image-" + imageIndex, header.Format == "PNG" ? "image/png" : "image/jpeg", data,
            alternativeText, width, height, -1);
        reason = null;
        return true;
    }

    /// <summary>
    /// Splits each entry at its first '=', so "alt=a=b" gives the value "a=b". A missing or leading
    /// '=', or a repeated key, returns null.
    /// </summary>
    private static Dictionary<string, string>? ParseFields(IEnumerable<string> parameters)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var parameter in parameters)
        {
            var separator = parameter.IndexOf('=');
            if (separator <= 0 || !result.TryAdd(parameter[..separator], parameter[(separator + 1)..])) return null;
        }

        return result;
    }

    private static bool TryReadDimension(string key, ref double value, ref System.Collections.Generic.Dictionary<string, string> fields)
    {
        if (!fields.TryGetValue(key, out var text)) return true;
        if (!int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number) ||
            number is < 1 or > 4096)
        {
            return false;
        }

        value = number;
        return true;
    }
}
