/*
 * Reads one footnote, endnote or section-note record from the bytes after its header. The record
 * holds seven fixed CRLF-terminated parameter lines, then any extra lines, then an embedded child
 * document. The child is stored either as a length-prefixed binary block (query 2) or as one
 * hexadecimal line (query 0). Frame walks a single cursor through the buffer, and its local
 * helpers share that cursor, so lines must be read in stored order. Malformed, oversized or
 * truncated input throws InvalidDataException. On success the frame records the consumed bytes and
 * the child's absolute source offset.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;

namespace Talbelix.Documenti.Core.Import;

/// <summary>Bounded decoding of the verified RVF 3.2 footnote and section-note records.</summary>
public static class RvfNoteRecovery
{
    public const int Footnote = -203;
    public const int Endnote = -204;
    public const int SectionNote = -1031;
    public const int MaximumEmbeddedBytes = 1024 * 1024;
    public const int MaximumParameterBytes = 4096;
    public const int MaximumStrings = 40;
    public const int MaximumChildCharacters = 500000;
    /// <summary>
    /// A strict decoder: invalid UTF-8 throws instead of being replaced, and ReadStringLine turns
    /// that exception into InvalidDataException.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static RvfNoteFrame Frame(
        int recordType, int stringsCount, int paragraph, int flags, int query,
        ReadOnlyMemory<byte> bytesAfterHeader, string rvfVersion = "-8 1 3 2",
        int sourceByteOffset = 0, string tag = "", string restOfHeader = "")
    {
        // stringsCount below 8 would make the size of the extra-line array negative; it is also
        // capped at MaximumStrings.
        if (recordType is not (SectionNote or Endnote or Footnote) || stringsCount is < 8 or > MaximumStrings ||
            paragraph < -1 || flags is < 0 or > 15 || query is not (0 or 2) ||
            rvfVersion is not ("-8 1 3 1" or "-8 1 3 2") || sourceByteOffset < 0 || tag is null || restOfHeader is null)
        {
            throw new InvalidDataException("Intestazione della nota RVF fuori dal sottoinsieme incorniciabile.");
        }

        var source = bytesAfterHeader;
        var cursor = 0;
        var lines = new string[7];
        for (var index = 0; index < lines.Length; index++)
        {
            lines[index] = ReadStringLine();
        }

        // Indices 0, 1, 2, 4 and 5 hold integers, index 3 holds the protect flag and index 6 holds
        // the child name.
        var cell = ParseInt(0);
        var columnSpan = ParseInt(1);
        var rowSpan = ParseInt(2);
        var fourth = ParseInt(4);
        var fifth = ParseInt(5);
        var protect = lines[3] switch
        {
            "protect" => true,
            "no-protect" or "no protect" => false,
            _ => throw new InvalidDataException("Protezione del marcatore nota RVF non riconosciuta.")
        };
        if (rvfVersion == "-8 1 3 1" && lines[6].Any(static c => c > 127))
        {
            throw new InvalidDataException("Nome della nota RVF 1.3.1 non ASCII: codifica originale non dimostrata.");
        }
        var childName = lines[6].Replace('\u0001', '\r').Replace('\u0002', '\n');

        // A record with stringsCount 10 carries two extra lines after the seven fixed ones.
        var extra = new string[stringsCount - 8];
        for (var index = 0; index < extra.Length; index++) extra[index] = ReadStringLine();

        // For hex payloads the child starts at this cursor; the binary branch moves it past the
        // four-byte length prefix.
        var sourceOffset = cursor;
        int childLength;
        byte[] rvfChild;
        if (query == 2)
        {
            if (source.Length - cursor < 4) throw new InvalidDataException("Lunghezza del sottodocumento nota RVF mancante.");

            // The length is read as unsigned, so a huge value fails the size check instead of
            // turning negative.
            var length = BinaryPrimitives.ReadUInt32LittleEndian(source.Span.Slice(cursor, 4));
            cursor += 4;
            sourceOffset = cursor;
            if (length > MaximumEmbeddedBytes || length > source.Length - cursor)
            {
                throw new InvalidDataException("Sottodocumento nota RVF oltre un MiB o troncato.");
            }

            childLength = (int)length;
            rvfChild = source.Span.Slice(cursor, (int)length).ToArray();
            cursor += (int)length;
        }
        else
        {
            // The hex line may reach 2 MiB characters, two per decoded byte. childLength counts
            // characters, so "4142" gives 4 and decodes to two bytes.
            var hex = ReadLine(MaximumEmbeddedBytes * 2);
            childLength = hex.Length;
            if (hex.Length % 2 != 0 || hex.Any(static character => character > 127))
            {
                throw new InvalidDataException("Documento della nota RVF esadecimale non valido.");
            }

            try
            {
#pragma warning disable CA1845 // The bounded ASCII chunk crosses a span-to-string boundary here.
                rvfChild = Convert.FromHexString(System.Text.Encoding.ASCII.GetString(hex));
#pragma warning restore CA1845
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("Documento della nota RVF esadecimale non valido.", exception);
            }
        }

        // Keeps sourceByteOffset plus the consumed length within int range before the absolute
        // offsets are added.
        if (sourceByteOffset > int.MaxValue - cursor)
            throw new InvalidDataException("Intervallo sorgente della nota RVF oltre i limiti.");
        // source.Span[..cursor] keeps exactly the consumed bytes, and the child offset is made
        // absolute by adding sourceByteOffset.
        return new RvfNoteFrame(
            recordType, stringsCount, paragraph, flags, query, rvfVersion, tag, restOfHeader,
            new RvfNoteParameters(
                cell, columnSpan, rowSpan, protect,
                fourth, fifth, childName, lines.AsReadOnly(), extra.AsReadOnly()),
            sourceByteOffset, cursor,
            checked(sourceByteOffset + sourceOffset), childLength, rvfChild, source.Span[..cursor]);

        // Allows only an optional leading minus followed by ASCII digits, so "+5", " 5", "-" and
        // "" all fail. TryParse still rejects values beyond int range.
        int ParseInt(int index)
        {
            var text = lines[index];
            var digits = text.StartsWith('-') ? text.AsSpan(1) : text.AsSpan();
            if (digits.IsEmpty || digits.ContainsAnyExceptInRange('0', '9') ||
                !int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
            {
                throw new InvalidDataException("Parametro intero della nota RVF non valido.");
            }

            return value;
        }

        // Looks for LF within maximum+2 bytes and requires CR right before it. For "ab\r\n" at the
        // cursor it returns "ab" and advances the cursor four bytes. An LF at the start, no LF, or
        // an LF without a preceding CR throws.
        byte[] ReadLine(int maximum = MaximumParameterBytes)
        {
            var start = cursor;
            var terminator = source.Span.Slice(start, Math.Min(source.Length - start, maximum + 2)).IndexOf((byte)10);
            if (terminator >= 0) terminator += start;
            if (terminator <= start || source.Span[terminator - 1] != 13 || terminator - start - 1 > maximum)
            {
                throw new InvalidDataException("Parametro o documento esadecimale della nota RVF troncato o eccessivo.");
            }

            cursor = terminator + 1;
            return source.Span.Slice(start, terminator - start - 1).ToArray();
        }

        // Decodes one parameter line with the strict decoder and rejects any NUL character.
        string ReadStringLine()
        {
            try
            {
                var decoded = Utf8.GetString(ReadLine());
                if (decoded.Contains('\0'))
                    throw new InvalidDataException("Parametro della nota RVF con carattere nullo.");
                return decoded;
            }
            catch (System.Text.DecoderFallbackException exception)
            {
                throw new InvalidDataException("Parametro della nota RVF non UTF-8 valido.", exception);
            }
        }
    }

    private static RvfNoteRecoveryResult Result(string? text, IReadOnlyList<string>? warnings, bool supported, in RvfNoteFrame frame) =>
        new(frame, null, text, warnings ?? Array.Empty<string>(), supported);
}
