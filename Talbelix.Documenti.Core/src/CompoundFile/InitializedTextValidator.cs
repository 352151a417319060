/*
 * Checks text sections and initialization records against one narrow accepted profile, and refuses
 * anything else by returning false or throwing. IsAllowedSection judges XML section elements by
 * name: most must be empty, and DocHeading may hold only distinct, empty heading children.
 * IsInitialRecord selects the records that VerifyInitialRecord then checks against the source
 * bytes, either byte for byte or field by field. ReadLine walks a record through a shared
 * position, which must end exactly at the record's end, and ReadMeasure parses page measures for
 * the layout check.
 */
using System.Buffers.Binary;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;

/// <summary>
/// Verifica i record di inizializzazione e le sezioni ammesse
/// secondo il profilo verificato.
/// </summary>
internal static class InitializedTextValidator
{
    /// <summary>
    /// Strict decoder: it writes no byte order mark, and invalid UTF-8 throws instead of becoming
    /// replacement characters, so ReadLine rejects malformed lines.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Sections accepted only with no attributes and nothing but whitespace text.
    /// </summary>
    private static readonly HashSet<string> EmptySections = new(
    [
        "DocParams",
        "MainFont",
        "MainPara",
        "DocBraille",
    ], StringComparer.Ordinal);
    /// <summary>
    /// The only children DocHeading may hold; each may appear once and must itself be empty.
    /// </summary>
    private static readonly HashSet<string> HeadingSections = new(
    [
        "FirstFontHead",
        "FirstFontFoot",
        "FirstParaHead",
        "FirstParaFoot",
        "OddFontHead",
        "OddFontFoot",
        "OddParaHead",
        "OddParaFoot",
        "EvenFontHead",
        "EvenFontFoot",
        "EvenParaHead",
        "EvenParaFoot",
    ], StringComparer.Ordinal);
    /// <summary>
    /// Page property keys allowed besides Units and Author. ReadMeasure is called for all eight, so
    /// each must be present; with Units that makes nine lines, or ten with Author, which is why the
    /// count must be 9 or 10.
    /// </summary>
    private static readonly string[] Measures =
    [
        "PageWidth",
        "PageHeight",
        "LeftMargin",
        "RightMargin",
        "TopMargin",
        "BottomMargin",
        "HeaderY",
        "FooterY",
    ];

    /// <summary>
    /// XCData derives from XText, so whitespace-only CDATA also counts as blank here.
    /// </summary>
    private static bool IsBlankText(XNode node)
        => (node is XText text) && string.IsNullOrWhiteSpace(text.Value);

    /// <summary>
    /// An element with no child nodes also passes, since All is true on an empty sequence.
    /// </summary>
    private static bool IsEmptySection(XElement element)
        => !element.HasAttributes && element.Nodes().All(IsBlankText);

    internal static bool IsAllowedSection(XElement element)
    {
        var name = element.Name.ToString();
        // Stricter than IsBlankText: the node type check excludes CDATA, and only tab, LF, CR and
        // space are accepted.
        if (name is "Bookmarks" or
            "Headers" or
            "Indexes")
            return !element.HasAttributes &&
                element.Nodes().All(static node =>
                    node is XText { NodeType: XmlNodeType.Text } text &&
                    text.Value.All(static ch => ch is '\t' or '\n' or '\r' or ' '));
        if (EmptySections.Contains(name))
            return IsEmptySection(element);
        // Value concatenates all text, so only the exact text 0 passes; a padded form such as " 0"
        // fails.
        if (name == "ItemIndex")
            return !element.HasAttributes &&
                element.Nodes().All(static node => node is XText) &&
                element.Value == "0";
        // Any other name, or a DocHeading with attributes, is refused.
        if (name != "DocHeading" || element.HasAttributes)
            return false;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in element.Nodes())
        {
            if (IsBlankText(node))
                continue;
            // Comments, processing instructions, non-blank text, unknown or repeated headings, and
            // headings with content each reject the whole section.
            if (node is not XElement child ||
                !HeadingSections.Contains(child.Name.ToString()) ||
                !seen.Add(child.Name.ToString()) ||
                !IsEmptySection(child))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Type -7, or type -9 with subtype 3, 4 or 7.
    /// </summary>
    internal static bool IsInitialRecord(EbiblosRecoveryEntry entry)
        => entry.RecordType == -7 ||
            (entry.RecordType == -9 &&
                entry.Subtype is 3 or 4 or 7);

    /// <summary>
    /// Expects an entry accepted by IsInitialRecord whose offset and length lie within bytes;
    /// Subtype is read for type -9. It returns normally only when the record matches, and every
    /// mismatch throws.
    /// </summary>
    internal static void VerifyInitialRecord(byte[] bytes, EbiblosRecoveryEntry entry)
    {
        var record = bytes.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
        if (entry.RecordType == -7)
        {
            // Type -7 allows no variation: the record must equal this exact line, terminator
            // included.
            if (!record.SequenceEqual((
                    "-7 0 -1 0 0 0 0 536870911\r\n"u8)))
                throw new InvalidDataException(
                    "Sfondo fuori dal profilo di inizializzazione verificato.");
            return;
        }

        var position = 0;
        // The header is split on single spaces, so doubled spaces produce empty fields that fail
        // the checks.
        var header = ReadLine(record, ref position).Split(' ');
        // Fields 0, 2, 3 and 5 are fixed, and field 6 must repeat the entry's subtype; fields 1
        // and 4 depend on the subtype and are checked below.
        if (header.Length != 7 ||
            header[0] != "-9" ||
            header[2] != "0" ||
            header[3] != "0" ||
            header[5] != "0" ||
            header[6] != entry.Subtype!.Value.ToString(
                System.Globalization.CultureInfo.InvariantCulture))
            throw new InvalidDataException(
                "Intestazione di inizializzazione non verificata.");

        if (entry.Subtype == 7)
        {
            // NumberStyles.None allows digits only, so a sign or space in field 1 fails.
            if (header[4] != "0" ||
                !int.TryParse(
                    header[1],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var count) ||
                count is < 9 or > 10)
                throw new InvalidDataException(
                    "Quantità o codifica delle proprietà pagina fuori dal profilo.");
            var properties = new Dictionary<string, string>(
                StringComparer.Ordinal);
            for (var index = 0; index < count; index++)
            {
                var line = ReadLine(record, ref position);
                var separator = line.IndexOf('=');
                // A key must be non-empty (an equals sign at index 0, or none at all, fails), a
                // line may have at most 4096 characters, and no key may repeat.
                if (separator < 1 || line.Length > 4096 ||
                    !properties.TryAdd(
                        line[..separator],
                        line[(separator + 1)..]))
                    throw new InvalidDataException(
                        "Proprietà pagina duplicate o non valide.");
            }

            // All bytes must be consumed, Units must be exactly 1, and no key outside Units,
            // Author and Measures is allowed.
            if (position != record.Length ||
                properties.GetValueOrDefault("Units") != "1" ||
                properties.Keys.Any(static key =>
                    key is not ("Units" or "Author") &&
                    !Measures.Contains(key)))
                throw new InvalidDataException(
                    "Proprietà pagina non interamente verificate.");
            // Author is only checked for characters legal in XML; VerifyXmlChars throws
            // XmlException otherwise.
            if (properties.TryGetValue("Author", out var author))
                XmlConvert.VerifyXmlChars(author);
            var width = ReadMeasure("PageWidth", properties);
            var height = ReadMeasure("PageHeight", properties);
            var left = ReadMeasure("LeftMargin", properties);
            var right = ReadMeasure("RightMargin", properties);
            var top = ReadMeasure("TopMargin", properties);
            var bottom = ReadMeasure("BottomMargin", properties);
            // HeaderY and FooterY are only range-checked; their values are not used.
            ReadMeasure("HeaderY", properties);
            ReadMeasure("FooterY", properties);
            // The constructor takes top before right, unlike the order in which they were read.
            var layout = new DocumentPageLayout(
                width,
                height,
                false,
                left,
                top,
                right,
                bottom,
                0,
                0,
                false,
                false,
                null,
                null,
                null,
                null,
                null,
                null);
            DocumentPages.Validate(layout);
            return;
        }

        // Subtypes 3 and 4 need field 1 equal to 2. Field 4 selects the payload form: 2 for a
        // length-prefixed binary payload, 0 for a hexadecimal line.
        if (header[1] != "2" || header[4] is not ("0" or "2"))
            throw new InvalidDataException(
                "Codifica della proprietà iniziale non verificata.");
        var propertyName = ReadLine(record, ref position);
        byte[] payload;
        if (header[4] == "2")
        {
            if (record.Length - position < 4)
                throw new InvalidDataException(
                    "Proprietà binaria troncata.");
            // A little-endian four-byte count that must cover exactly the rest of the record and
            // be at most 65536; e.g. 10 bytes left after the prefix require size 10.
            var size = BinaryPrimitives.ReadUInt32LittleEndian(
                record.Slice(position, 4));
            position += 4;
            if (size > 65536 ||
                size != record.Length - position)
                throw new InvalidDataException(
                    "Dimensione della proprietà iniziale non valida.");
            payload = record[position..].ToArray();
            position = record.Length;
        }
        else
        {
            var hex = ReadLine(record, ref position);
            if (hex.Length > 131072)
                throw new InvalidDataException(
                    "Proprietà iniziale oltre il limite.");
            try
            {
                // Odd-length or non-hex text throws FormatException, which is rewrapped as
                // InvalidDataException like the other checks.
                payload = Convert.FromHexString(hex);
            }
            catch (FormatException ex)
            {
                throw new InvalidDataException(
                    "Proprietà iniziale esadecimale non valida.", ex);
            }
        }
        if (position != record.Length)
            throw new InvalidDataException(
                "Dati aggiuntivi nella proprietà iniziale.");

        // Subtype 4 is accepted only for the name BodyStyle with the two-byte payload 14, 0.
        if (entry.Subtype == 4)
        {
            if (propertyName != "BodyStyle" ||
                !payload.AsSpan().SequenceEqual(new byte[] { 14, 0 }))
                throw new InvalidDataException(
                    "Solo la collezione iniziale di elenchi vuota è verificata.");
            return;
        }

        if (entry.Subtype == 3)
        {
            // Subtype 3 needs an empty name and 33 bytes: leading 32-bit values 0 and 25, six
            // 32-bit values at offsets 8 to 28, and a zero byte at offset 32.
            if (propertyName.Length != 0 ||
                payload.Length != 33 ||
                BinaryPrimitives.ReadUInt32LittleEndian(payload) != 0 ||
                BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(4)) != 25 ||
                payload[32] != 0)
                throw new InvalidDataException(
                    "Versione, estensione o opzione del blocco globale non verificata.");
            var view = new int[6];
            for (var slot = 0; slot < view.Length; slot++)
            {
                view[slot] = BinaryPrimitives.ReadInt32LittleEndian(
                    payload.AsSpan(8 + (slot * 4)));
                // Each value must be within 0 to 10000, so the sum below cannot overflow.
                if (view[slot] is < 0 or > 10000)
                    throw new InvalidDataException(
                        "Misura di visualizzazione fuori dal profilo verificato.");
            }

            var lowerWidth = view[4];
            var upperWidth = view[5];
            // Width limits view[4] and view[5] must be both zero or both set, in order, and when
            // set the upper one must exceed view[0] + view[1]; e.g. 100 and 200 with upper 300
            // fail because 300 >= 300.
            if ((lowerWidth == 0) != (upperWidth == 0) ||
                (lowerWidth > upperWidth) ||
                (upperWidth > 0 && view[0] + view[1] >= upperWidth))
                throw new InvalidDataException(
                    "Limiti di larghezza della visualizzazione non coerenti.");
            return;
        }

        // Any other subtype that reaches this point is refused.
        throw new InvalidDataException(
            "Proprietà iniziale non verificata.");
    }

    private static string ReadLine(
        ReadOnlySpan<byte> data,
        ref int position)
    {
        // Searches for CRLF from position; a missing terminator, including at the end of data, or
        // a line over 131072 bytes throws.
        var length = data[position..].IndexOf("\r\n"u8);
        if (length < 0 || length > 131072)
            throw new InvalidDataException(
                "Riga iniziale non delimitata o oltre il limite.");
        var line = Utf8.GetString(data.Slice(position, length));
        // Skips the two terminator bytes so the next call starts on the following line.
        position += length + 2;
        return line;
    }

    private static double ReadMeasure(
        string name,
        Dictionary<string, string> properties)
    {
        var text = properties.GetValueOrDefault(name);
        // AllowDecimalPoint rejects signs, spaces, exponents and group separators; missing keys
        // and values outside 0 to 55 also throw.
        if (text is null ||
            text.Length > 80 ||
            !double.TryParse(
                text,
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value) ||
            !double.IsFinite(value) ||
            value is < 0 or > 55)
            throw new InvalidDataException(
                "Misura pagina fuori dal profilo in centimetri.");
        // Scales by ten, e.g. 21 becomes 210 and 2.5 becomes 25.
        return value * 10;
    }
}
