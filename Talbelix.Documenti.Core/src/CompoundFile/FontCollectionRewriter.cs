/*
 * Reads a font collection stored inside a file, either as raw length-prefixed bytes or as one line
 * of hex text, and adds copies of existing fonts with changed inline formatting. The constructor
 * finds and checks the whole collection and keeps each font's properties as raw byte slices.
 * AddFormattingVariant builds a new font by copying unchanged properties and re-encoding changed
 * ones, and reuses the result for a repeated source and target pair. GetPatches turns the added
 * fonts into byte edits that insert them before the collection's closing zero and, in the binary
 * form, update its length prefix.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;

/// <summary>Clona i descrittori font della collezione applicando le formattazioni inline richieste.</summary>
internal sealed class FontCollectionRewriter
{
    private readonly byte[] source;
    /// <summary>
    /// Decoded collection bytes. blockOffset is where they start in source: after the length prefix
    /// in the binary form, or at the first hex digit in the hex form.
    /// </summary>
    private readonly byte[] block;
    private readonly int blockOffset;
    /// <summary>
    /// Taken from the fifth space-separated token of the header line; 2 selects the binary form,
    /// and any other value selects the hex form.
    /// </summary>
    private readonly int query;
    /// <summary>
    /// One property list per existing font, in collection order, so a font's number is its index
    /// here.
    /// </summary>
    private readonly List<List<FontProperty>> items = new();
    private readonly StyleCollection decoded = new();
    private readonly List<byte[]> appended = new();
    /// <summary>
    /// Maps a source font and target formatting to the number already given, so repeated requests
    /// return the same new font.
    /// </summary>
    private readonly Dictionary<(int Source, InlineFormatting Target), int> allocations = new();

    public int Added => appended.Count;

    public FontCollectionRewriter(byte[] bytes, EbiblosRecoveryEntry entry)
    {
        source = bytes;
        var cursor = entry.SourceByteOffset;
        var token = Line(ref cursor).Split(' ');
        query = int.Parse(token[4], CultureInfo.InvariantCulture);
        _ = Line(ref cursor);
        if (query == 2)
        {
            // Binary form: a little-endian 32-bit length, then that many bytes; a length above
            // int.MaxValue makes the checked cast throw.
            var length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(source.AsSpan(cursor, 4)));
            cursor += 4;
            blockOffset = cursor;
            block = source.AsSpan(cursor, length).ToArray();
        }
        else
        {
            blockOffset = cursor;
            // Hex form: the whole collection is one line of hex digits, two per byte.
            block = Convert.FromHexString(Line(ref cursor));
        }
        var c = 0;
        // Layout: a 0x0E marker, then fonts that each open with 1 and close with 0, then a final 0
        // that must end the block exactly.
        if (Next(ref c) != 0x0E) throw new InvalidDataException("Collezione font non verificata.");
        while (c < block.Length && block[c] != 0)
        {
            if (Next(ref c) != 1 || items.Count >= 4096) throw new InvalidDataException("Limite stili font.");
            var properties = new List<FontProperty>();
            while (c < block.Length && block[c] != 0)
            {
                // Each property is a length-prefixed ASCII name, a type byte and a payload whose
                // size the type sets. The slice from the name to the payload end is kept so that
                // unchanged properties can be copied byte for byte.
                var start = c; var name = Name(ref c);
                switch (Next(ref c))
                {
                    case 0x02: Skip(1, ref c); break;
                    case 0x03: Skip(2, ref c); break;
                    case 0x04 or 0x0F: Skip(4, ref c); break;
                    case 0x08 or 0x09: Skip(0, ref c); break;
                    case 0x11 or 0x13 or 0x15: Skip(8, ref c); break;
                    // The payload is one count byte followed by that many bytes, so at most 255.
                    case 0x06 or 0x07: Skip(Next(ref c), ref c); break;
                    case 0x12 or 0x14:
                    {
                        var count = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(c, 4)));
                        // After the four count bytes, the type byte sits five back. 0x12 counts
                        // two-byte units, so a count of 3 skips 6 bytes, while 0x14 with the same
                        // count skips 3.
                        Skip(4, ref c); Skip(checked(count * (block[c - 5] == 0x12 ? 2 : 1)), ref c); break;
                    }
                    // A set is a run of names ended by 0, the same shape WriteProperty writes for
                    // Style.
                    case 0x0B: while (c < block.Length && block[c] != 0) Name(ref c); if (Next(ref c) != 0) throw new InvalidDataException("Set font troncato."); break;
                    default: throw new InvalidDataException("Tipo proprietà font fuori dal profilo di clonazione.");
                }
                properties.Add(new FontProperty(name, block.AsSpan(start, c - start).ToArray()));
            }
            if (Next(ref c) != 0) throw new InvalidDataException("Font non delimitato.");
            items.Add(properties);
        }
        if (Next(ref c) != 0 || c != block.Length) throw new InvalidDataException("Dati estranei alla collezione font.");
        decoded.LoadStyles(1, block);
        decoded.BuildParagraphs();
    }

    public int AddFormattingVariant(int sourceFont, InlineFormatting source, InlineFormatting target)
    {
        // The caller's source formatting must match what the decoded collection reports for that
        // font, so the changes below start from the real values.
        if (sourceFont < 0 || sourceFont >= items.Count || decoded.GetInlineFormatting(sourceFont) != source)
            throw new InvalidDataException("Associazione originale font non verificata.");
        ValidateTarget(target);
        if (allocations.TryGetValue((sourceFont, target), out var allocated)) return allocated;
        // Existing and added fonts together are capped at 4096, the same limit the parser
        // enforces.
        if (items.Count + appended.Count >= 4096)
            throw new InvalidDataException("La collezione supererebbe 4096 stili.");
        // Bold, Italic and Underline share one Style property, and Size and SizeDouble both count
        // as SizeDouble.
        var changed = new HashSet<string>(StringComparer.Ordinal);
        if (source.FontName != target.FontName) changed.Add("FontName");
        if (source.Bold != target.Bold || source.Italic != target.Italic || source.Underline != target.Underline) changed.Add("Style");
        if (source.FontSize != target.FontSize) changed.Add("SizeDouble");
        if (source.Color != target.Color) changed.Add("Color");
        if (source.Language != target.Language) changed.Add("Language");
        using var stream = new MemoryStream();
        stream.WriteByte(1);
        var written = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in items[sourceFont])
        {
            var normalized = property.Name is "Size" or "SizeDouble" ? "SizeDouble" : property.Name;
            // A changed property is re-encoded where it first appears, and later duplicates are
            // dropped, such as a Size after a SizeDouble. If the target value is null,
            // WriteProperty writes nothing, so the original property is removed.
            if (changed.Contains(normalized))
            {
                if (written.Add(normalized)) WriteProperty(stream, normalized, target);
            }
            else stream.Write(property.Raw);
        }
        // Changed properties that the source font lacked are appended in this fixed order.
        foreach (var name in new[] { "FontName", "Style", "SizeDouble", "Color", "Language" })
            if (changed.Contains(name) && written.Add(name)) WriteProperty(stream, name, target);
        stream.WriteByte(0);
        var appendedBlock = stream.ToArray();
        // Summed as long so the total cannot overflow before it is checked against the 2 MiB cap.
        var projected = block.Length + appended.Sum(value => (long)value.Length) + appendedBlock.Length;
        if (projected > 2097152L)
            throw new InvalidDataException("Collezione font oltre 2 MiB.");
        // New fonts are numbered after all existing and earlier added ones: with 10 fonts and 2
        // added, this one gets 12.
        var number = items.Count + appended.Count;
        appended.Add(appendedBlock);
        allocations.Add((sourceFont, target), number);
        return number;
    }

    private static void ValidateTarget(InlineFormatting value)
    {
        // FontName, Color and Language may be null, but FontSize must be present.
        if (value.FontName is { } name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 200) throw new InvalidDataException("Nome font non valido.");
            XmlConvert.VerifyXmlChars(name);
        }
        if (value.FontSize is not { } size || !double.IsFinite(size) || size <= 0 || size > 1000)
            throw new InvalidDataException("Dimensione font non valida.");
        // Only uppercase #RRGGBB passes, because the match is case sensitive.
        if (value.Color is { } color && !Regex.IsMatch(color, "^#[0-9A-F]{6}$", RegexOptions.CultureInvariant))
            throw new InvalidDataException("Colore font non canonico.");
        if (value.Language is { } language)
        {
            CultureInfo culture;
            try { culture = CultureInfo.GetCultureInfo(language); }
            catch (CultureNotFoundException ex) { throw new InvalidDataException("Lingua font non valida.", ex); }
            // WriteProperty stores only the LCID, so the name must round-trip exactly through a
            // 16-bit LCID; a lowercase "it-it" fails because culture.Name comes back as "it-IT".
            if (culture.Name != language || culture.LCID <= 0 || culture.LCID > ushort.MaxValue ||
                CultureInfo.GetCultureInfo(culture.LCID).Name != language)
                throw new InvalidDataException("Lingua font non canonica.");
        }
    }

    private static void WriteProperty(Stream stream, string name, InlineFormatting value)
    {
        // A null FontName, Color or Language writes nothing, not even the name.
        if (name == nameof(InlineFormatting.FontName) && value.FontName is null ||
            name == "Color" && value.Color is null ||
            name == "Language" && value.Language is null) return;
        WriteName(name, stream);
        if (name == nameof(InlineFormatting.FontName))
        {
            // The body is UTF-16LE, which matches the parser's rule of two bytes per counted unit
            // for type 0x12.
            stream.WriteByte(0x12);
            var text = Encoding.Unicode.GetBytes(value.FontName!);
            stream.Write(BinaryFraming.Prefix(value.FontName!.Length));
            stream.Write(text);
            return;
        }
        if (name == "Style")
        {
            stream.WriteByte(0x0B);
            if (value.Bold) WriteName("fsBold", stream);
            if (value.Italic) WriteName("fsItalic", stream);
            if (value.Underline) WriteName("fsUnderline", stream);
            stream.WriteByte(0);
        }
        else if (name == "SizeDouble")
        {
            var size = value.FontSize!.Value;
            // Size is stored in half points and must be an exact multiple of 0.5: 10.5 becomes 21,
            // while 10.3 throws.
            if (Math.Abs(size * 2 - Math.Round(size * 2)) > 1e-7)
                throw new InvalidDataException("La nuova dimensione richiede mezzi punti esatti.");
            WriteInt32(checked((int)Math.Round(size * 2)), stream);
        }
        else if (name == "Color" && value.Color is not null)
        {
            var color = int.Parse(value.Color.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Swaps red and blue: #112233 is parsed as 0x112233 and stored as 0x332211.
            WriteInt32((color & 255) << 16 | (color & 65280) | ((color >> 16) & 255), stream);
        }
        else if (name == "Language" && value.Language is not null)
            WriteInt32(CultureInfo.GetCultureInfo(value.Language).LCID, stream);
    }

    public IReadOnlyList<BytePatch> GetPatches()
    {
        if (appended.Count == 0) return Array.Empty<BytePatch>();
        var gzip = appended.SelectMany(value => value).ToArray();
        var edits = new List<BytePatch>();
        if (query == 2)
        {
            // Binary form: the length prefix is rewritten to cover the larger block, and the new
            // fonts go in before the block's last byte, which is the closing 0 of the font list.
            edits.Add(new(blockOffset - 4, 4, BinaryFraming.Prefix(checked(block.Length + gzip.Length))));
            edits.Add(new(blockOffset + block.Length - 1, 0, gzip));
        }
        else edits.Add(new(blockOffset + (block.Length - 1) * 2, 0, Encoding.ASCII.GetBytes(Convert.ToHexString(gzip))));
        return edits;
    }

    private string Line(ref int cursor)
    {
        // Lines end at CRLF, and the cursor moves past the terminator.
        var end = source.AsSpan(cursor).IndexOf("\r\n"u8);
        if (end < 0) throw new InvalidDataException("Collezione font troncata.");
        var result = Encoding.ASCII.GetString(source, cursor, end); cursor += end + 2; return result;
    }

    private byte Next(ref int cursor)
    {
        if (cursor >= block.Length) throw new InvalidDataException("Font troncato.");
        return block[cursor++];
    }

    private void Skip(int count, ref int cursor)
    {
        if (count < 0 || count > block.Length - cursor) throw new InvalidDataException("Proprietà font troncata.");
        cursor += count;
    }

    private string Name(ref int cursor)
    {
        var length = Next(ref cursor);
        // The length comes from a single byte, so a name is at most 255 characters.
        if (length > block.Length - cursor) throw new InvalidDataException("Nome font troncato.");
        var result = Encoding.ASCII.GetString(block, cursor, length); cursor += length; return result;
    }

    private static void WriteName(string value, Stream stream)
    {
        var bytes = Encoding.ASCII.GetBytes(value);
        // A name longer than 255 bytes overflows the checked cast and throws.
        stream.WriteByte(checked((byte)bytes.Length)); stream.Write(bytes);
    }

    private static void WriteInt32(int value, Stream stream)
    {
        // Writes type 0x04 and a four-byte little-endian value, which the parser reads back as a
        // four-byte property.
        stream.WriteByte(4);
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        stream.Write(bytes);
    }

    /// <summary>
    /// Raw holds the property's full bytes: name length, name, type byte and payload.
    /// </summary>
    private sealed record FontProperty(string Name, byte[] Raw);
}
