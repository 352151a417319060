/*
 * Validates text-headed records that are sliced from a source byte array using ledger entry
 * offsets, each opening with a CRLF-terminated, space-separated header line. ApplyListCollection
 * accepts one header shape, extracts the list block as either a size-prefixed binary tail or one
 * hex line, and hands it to ListBlockValidator. ValidateStructure checks heading, list-marker and
 * embedded-image records against fixed header fields, the paragraph count and their recovered
 * segments, and reports the heading id. Both methods reject everything else with
 * InvalidDataException.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;
/// <summary>Riconoscitore delimitato di titoli semantici e marcatori di elenchi sorgente.</summary>
internal static class StructuredRecordParser
{
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// NumberStyles.None accepts digits only, so "-1", "+5" and " 5" all fail unless allowSign lets
    /// a leading sign through.
    /// </summary>
    private static int ParseInt(string text, bool allowSign = false)
    {
        if (!int.TryParse(text, allowSign ? NumberStyles.AllowLeadingSign : NumberStyles.None, CultureInfo.InvariantCulture, out int value)) throw new InvalidDataException("Intero della struttura sorgente non valido.");
        return value;
    }

    /// <summary>
    /// Decodes the bytes up to the next CRLF as strict UTF-8 and moves offset past the CRLF. A
    /// missing CRLF or a line over 4 MiB fails.
    /// </summary>
    private static string ReadLine(ReadOnlySpan<byte> data, ref int offset)
    {
        int length = data[offset..].IndexOf("\r\n"u8);
        if (length is < 0 or > 4 * 1024 * 1024) throw new InvalidDataException("Riga della struttura non delimitata o oltre il limite.");
        string line = Utf8.GetString(data.Slice(offset, length));
        offset += (length + 2);
        return line;
    }

    /// <summary>
    /// -1 is always valid. With a known count of 3 paragraphs, 0 to 2 are valid; with no count,
    /// only 0 is.
    /// </summary>
    private static bool IsValidParagraphReference(ContainerStyleCounts counts, int paragraph) =>
        paragraph == -1 || paragraph >= 0 && (counts.Paragraphs is { } total ? paragraph < total : paragraph == 0);

    internal static void ApplyListCollection(byte[] source, EbiblosRecoveryEntry entry)
    {
        Span<byte> record = source.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
        int offset = 0;
        // The header is split on single spaces, so a doubled space yields an empty token and
        // changes the token count.
        string[] header = ReadLine(record, ref offset).Split(' ');
        if (!(header.Length == 7 && header[0] == "-9" && header[1] == "2" && header[2] == "0" && header[3] == "0" && header[4] is "0" or "2" &&
            header[5] == "0" && header[6] == "4" && ReadLine(record, ref offset) == "BodyStyle")) throw new InvalidDataException("Collezione elenchi fuori dal profilo strutturato.");
        byte[] block;
        // Field 4 selects the encoding: 2 means a little-endian UInt32 size followed by raw bytes,
        // and 0 means one hex line.
        if (header[4] == "2")
        {
            if (record.Length - offset < 4) throw new InvalidDataException("Collezione elenchi troncata.");
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(offset, 4)); offset += 4;
            // The size must equal exactly the bytes left in the record, so the binary block always
            // ends the record.
            if (size > 2 * 1024 * 1024 || size != (uint)(record.Length - offset)) throw new InvalidDataException("Dimensione degli elenchi non verificata.");
            block = record.Slice(offset).ToArray(); offset = record.Length;
        }
        else
        {
            string hex = ReadLine(record, ref offset);
            if (hex.Length > 4 * 1024 * 1024) throw new InvalidDataException("Collezione elenchi oltre il limite.");
            // FromHexString rejects odd lengths and non-hex characters.
            try { block = Convert.FromHexString(hex); }
            catch (FormatException exception) { throw new InvalidDataException("Collezione elenchi esadecimale non valida.", exception); }
        }
        if (offset != record.Length) throw new InvalidDataException("Dati aggiuntivi dopo gli elenchi.");
        ListBlockValidator.ValidateBlock(block);
    }

    internal static bool ValidateStructure(byte[] source, EbiblosRecoveryEntry entry, ContainerStyleCounts counts, out int? headingId)
    {
        // headingId is set only for -1027. Any record type other than -1027, -11 and -3 returns
        // false and leaves headingId null.
        headingId = null; if (entry.RecordType is not (-1027 or -11 or -3)) return false;
        Span<byte> record = source.AsSpan(entry.SourceByteOffset, entry.SourceByteLength); int offset = 0;
        string[] header = ReadLine(record, ref offset).Split(' ');
        // Field 0 must repeat the entry's record type as an invariant-culture number, for example
        // "-11" for type -11.
        if (entry.Disposition != EbiblosRecoveryDisposition.PartiallyApplied || header.Length < 6 || header[0] != entry.RecordType.Value.ToString(CultureInfo.InvariantCulture) || header[5] != "0") throw new InvalidDataException("Struttura sorgente non completamente riconosciuta o con tag.");
        int paragraph = ParseInt(header[2], true);
        if (!IsValidParagraphReference(counts, paragraph)) throw new InvalidDataException("Riferimento paragrafo della struttura non verificato.");
        if (entry.RecordType == -1027)
        {
            if (header.Length != 6 || header[1] != "5" || paragraph < 0 || header[3] != "0" || header[4] != "1") throw new InvalidDataException("Titolo sorgente fuori dal profilo immutabile.");
            string[] properties = new string[5];
            for (int index = 0; index < properties.Length; index++) properties[index] = ReadLine(record, ref offset);
            // RvfImageParser must accept the five lines, and nothing may follow them.
            if (offset != record.Length || !RvfImageParser.TryParseHeader(properties, out _)) throw new InvalidDataException("Proprietà del titolo non verificate.");
            // Single requires exactly one line starting with hid=. The text after the prefix must
            // be unsigned decimal and greater than zero.
            string hid = properties.Single(line => line.StartsWith("hid=", StringComparison.Ordinal))[4..];
            headingId = ParseInt(hid); if (headingId <= 0) throw new InvalidDataException("Identità del titolo non verificata.");
            if (entry.Segments.Count != 1 || entry.Segments[0] is not { Role: "titolo semantico", CharacterLength: 0, SourceByteLength: 0 }) throw new InvalidDataException("Provenienza del titolo non verificata.");
            return true;
        }
        if (entry.RecordType == -11)
        {
            // A list marker is a 10-field header with no further lines. Field 8 shares the
            // 0..1000000 bound of a list level's StartFrom.
            if (header.Length != 10 || header[1] != "0" || paragraph < 0 || header[3] != "0" || header[4] != "0" || offset != record.Length ||
                ParseInt(header[6]) < 0 || ParseInt(header[7]) is < 0 or > 8 || ParseInt(header[8]) is < 0 or > 1000000 || header[9] is not ("0" or "1")) throw new InvalidDataException("Marcatore elenco fuori dal profilo immutabile.");
            // The marker's single segment must be text with at least one character and no source
            // bytes.
            if (entry.Segments.Count != 1 || entry.Segments[0].Role != "testo" || entry.Segments[0].SourceByteLength != 0 || entry.Segments[0].CharacterLength <= 0) throw new InvalidDataException("Marcatore elenco non recuperato integralmente.");
            return true;
        }
        // Type -3 is the remaining case: seven fields, field 1 from 3 to 32, then an empty line.
        // No paragraph < 0 test applies here, so -1 passes.
        if (header.Length != 7 || ParseInt(header[1]) is < 3 or > 32 || header[3] is not ("0" or "1") || header[4] is not ("0" or "2") || header[6] != "0" || ReadLine(record, ref offset).Length > 0) throw new InvalidDataException("Immagine incorporata fuori dal profilo immutabile.");
        if (entry.Segments.Count != 1 || entry.Segments[0] is not { Role: "immagine incorporata", CharacterLength: 0, SourceByteLength: 0 }) throw new InvalidDataException("Immagine non completamente rappresentata.");
        return true;
    }
}
