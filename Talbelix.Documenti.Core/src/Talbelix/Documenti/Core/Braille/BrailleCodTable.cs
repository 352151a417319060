/*
 * Loads a text table that maps bytes to six-dot braille cells and uses it in both directions:
 * Decode turns a byte file into braille characters, and Encode turns braille text back into bytes.
 * Read limits the size and decodes the text as UTF-8, falling back to Latin-1. It then checks a
 * header holding a number and a table name, and fills two dictionaries from the "byte,dots" lines.
 * A SHA-256 hex digest of the raw bytes read identifies the table.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Talbelix.Documenti.Core.Braille;

public sealed class BrailleCodTable
{
    public const int MaximumBytes = 16 * 1024;
    private readonly Dictionary<byte, char> _cells;
    private readonly Dictionary<char, byte> _bytes;

    public string Name { get; }
    public string Sha256 { get; }
    public int CellPatterns => _bytes.Count;
    public int ByteMappings => _cells.Count;

    private BrailleCodTable(string name, string sha256, Dictionary<byte, char> cells, Dictionary<char, byte> bytes) =>
        (Name, Sha256, _cells, _bytes) = (name, sha256, cells, bytes);

    public static BrailleCodTable Read(Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // One byte beyond the limit is requested, so a full buffer means the source is longer than
        // 16 KiB; a source of exactly 16384 bytes is accepted.
        byte[] storage = new byte[MaximumBytes + 1];
        int length = source.ReadAtLeast(storage, storage.Length, throwOnEndOfStream: false);
        if (length == storage.Length)
            throw new BraillePreparationException("La tabella .COD supera 16 KiB.");
        Span<byte> content = storage.AsSpan(0, length);
        bool utf8 = content.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
        Span<byte> text = utf8 ? content[3..] : content;
        // Un singolo ^Z finale dopo un fine riga viene ignorato.
        if (text.Length >= 2 && text[^1] == 0x1A && text[^2] is (byte)'\r' or (byte)'\n')
            text = text[..^1];
        string decoded;
        try
        {
            // Strict decoding makes invalid UTF-8 throw. Without a BOM, such text is read as
            // Latin-1; with a BOM it is an error.
            decoded = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(text);
        }
        catch (DecoderFallbackException ex) when (!utf8)
        {
            decoded = Encoding.Latin1.GetString(text);
        }
        catch (DecoderFallbackException ex)
        {
            throw new BraillePreparationException("La tabella .COD dichiara UTF-8 ma contiene byte non validi.", ex);
        }
        using var input = new StringReader(decoded);
        var header = input.ReadLine()?.Split(',', 2);
        // The leading number only has to parse; its value is discarded.
        if (header is not { Length: 2 } || !int.TryParse(header[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            throw new BraillePreparationException("Riga 1 della tabella .COD: indicare il numero seguito dal nome della tabella.");
        var name = header[1].Trim();
        if (name.Length is < 1 or > 120 || name.Any(static c => char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format))
            throw new BraillePreparationException("Riga 1 della tabella .COD: nome della tabella non valido.");
        var cells = new Dictionary<byte, char>();
        var bytes = new Dictionary<char, byte>();
        for (int lineNumber = 1;;)
        {
            string? line = input.ReadLine();
            if (line is null)
                break;
            lineNumber++;
            if (lineNumber > 2 && string.IsNullOrWhiteSpace(line))
                continue;
            if (!TryParseEntry(line, out byte code, out char cell) ||
                lineNumber == 2 && (code != 32 || cell != '⠀'))
            {
                throw new BraillePreparationException(
                    $"Riga {lineNumber} della tabella .COD: indicare un byte tra 32 e 255 e punti distinti da 1 a 6, oppure 0. La prima associazione deve essere 32,0.");
            }
            // A byte may repeat with the same cell. Two bytes may also share one cell, and the
            // last one listed becomes the byte Encode writes.
            if (cells.TryGetValue(code, out char existing) && existing != cell)
                throw new BraillePreparationException(
                    $"Riga {lineNumber} della tabella .COD: il byte {code} ha due significati diversi.");
            cells[code] = cell;
            bytes[cell] = code;
        }
        // Reached when the table holds only its header line.
        if (cells.Count == 0)
            throw new BraillePreparationException("Manca l'associazione iniziale 32,0 nella tabella .COD.");
        // The digest covers everything read, including any BOM and trailing ^Z.
        return new BrailleCodTable(name, Convert.ToHexString(SHA256.HashData(content)), cells, bytes);
    }

    internal string Decode(byte[] bytes)
    {
        char[] output = new char[bytes.Length];
        for (int index = 0; index < bytes.Length; index++)
        {
            byte value = bytes[index];
            // Line-feed, form-feed and carriage-return bytes pass through unchanged. Every other
            // byte must be in the table, and decoding stops at the first unknown one.
            if (value is (byte)'\n' or (byte)'\f' or (byte)'\r')
                output[index] = (char)value;
            else if (!_cells.TryGetValue(value, out output[index]))
                throw new BraillePreparationException(
                    $"Byte {value} alla posizione {index + 1} assente dalla tabella .COD «{Name}». Il file è rimasto intatto.");
        }
        return new string(output);
    }

    internal byte[] Encode(string text)
    {
        // Exporting needs all 64 six-dot patterns, blank included, so that every six-dot cell in
        // the text has a byte.
        if (CellPatterns != 64)
            throw new BraillePreparationException(
                $"La tabella .COD «{Name}» copre {CellPatterns} celle su 64. Scegli una tabella completa per esportare.");
        using var output = new MemoryStream(text.Length);
        foreach (char c in text)
        {
            // Each line feed is written as CR LF; form feeds are written unchanged.
            if (c == '\n') output.WriteByte((byte)'\r');
            if (c is '\n' or '\f')
                output.WriteByte((byte)c);
            else if (_bytes.TryGetValue(c, out byte value))
                output.WriteByte(value);
            else
                throw new BraillePreparationException(
                    $"La tabella .COD è a sei punti e il file contiene punti 7 o 8. Usa PEF o Unicode.");
        }
        return output.ToArray();
    }

    private static bool TryParseEntry(string line, out byte code, out char cell)
    {
        var pair = line.Split(',', 2);
        code = 0;
        cell = '⠀';
        return pair.Length == 2 &&
               byte.TryParse(pair[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out code) &&
               code >= 32 &&
               BrailleColumnTablePreparation.DotDigitParser.TryEncodeDots(pair[1].AsSpan().Trim(), out cell);
    }
}
