/*
 * Reads an RVF byte buffer forward from a starting offset. It handles CRLF-terminated lines
 * decoded as strict UTF-8 or ASCII, UTF-16 fragments ended by a two-byte marker, and binary
 * objects prefixed by a 4-byte little-endian size. Each read checks bounds and throws
 * InvalidDataException on truncated or oversized input.
 */
using System.Buffers.Binary;
using System.Text;

namespace Talbelix.Documenti.Core.Import;

public static partial class EbiblosTextRecovery
{
    private sealed class RvfCursor
    {
        private byte[] source;
        private int _offset;
        public RvfCursor(byte[] data, int offset)
        { this.source = data; this._offset = offset; }
        public int Position => _offset;
        public bool End => _offset == source.Length;
        /// <summary>
        /// The line must end in an LF with a CR right before it, and the returned span excludes
        /// both. For example, "ab\r\n" yields two bytes and moves the position four bytes on. A
        /// missing LF, an LF at the start, or content longer than maximumLength throws.
        /// </summary>
        private ReadOnlySpan<byte> ReadLineBytes(int maximumLength)
        {
            int start = _offset;
            int lineFeed = Array.IndexOf(source, (byte)0x0a, start);
            if (lineFeed < start || lineFeed == start || source[lineFeed - 1] != 0x0d || lineFeed - start - 1 > maximumLength)
                throw new InvalidDataException("Riga RVF troncata, troppo lunga o con terminatore non supportato.");
            _offset = lineFeed + 1;
            return source.AsSpan(start, lineFeed - start - 1);
        }
        public string ReadUtf8Line(int maximumLength = 8388608) => Utf8.GetString(ReadLineBytes(maximumLength));
        public string ReadAsciiLine() { var line = ReadLineBytes(EbiblosTextRecovery.MaximumTextUnits); if (line.ContainsAnyExceptInRange((byte)0, (byte)0x7f)) throw new InvalidDataException("Testo ANSI non ASCII: occorre conoscere la codifica originale, senza indovinarla."); return Encoding.ASCII.GetString(line); }
        /// <summary>
        /// Steps two bytes at a time from the start, so the end pair 0x29 0x20 is matched only at
        /// even distances. The pair is consumed but is not part of the returned text.
        /// </summary>
        public string ReadUtf16Fragment()
        {
            int start = _offset;
            while (_offset + 1 < source.Length)
            {
                if (source[_offset] == 0x29 && source[_offset + 1] == 0x20)
                { string text = EbiblosTextRecovery.Utf16.GetString(source, start, _offset - start); _offset += 2; return text; }
                _offset += 2;
                if (_offset - start > 8_000_000) throw new InvalidDataException("Frammento Unicode RVF troppo lungo.");
            }
            throw new InvalidDataException("Frammento Unicode RVF troncato.");
        }
        /// <summary>
        /// The cursor moves past the whole object even when its size exceeds maximumLength, and in
        /// that case an empty array is returned instead of the payload.
        /// </summary>
        public byte[] ReadBinaryObject(int maximumLength = EbiblosTextRecovery.MaximumXmlBytes) { int start = _offset; this.SkipObject(); int length = _offset - start - 4; return length <= maximumLength ? source.AsSpan(start + 4, length).ToArray() : []; }
        public void Skip(int count) { if (count < 0 || count > source.Length - _offset) throw new InvalidDataException("Intervallo RVF oltre la sorgente."); _offset += count; }
        /// <summary>
        /// The size is compared as a long against the remaining bytes, so a uint value above
        /// int.MaxValue cannot wrap the offset.
        /// </summary>
        public void SkipObject() { if (_offset + 4 > source.Length) throw new InvalidDataException("Dimensione oggetto RVF mancante."); uint size = BinaryPrimitives.ReadUInt32LittleEndian(source.AsSpan(_offset, 4)); _offset += 4; if (size > (long)source.Length - _offset) throw new InvalidDataException("Oggetto binario RVF troncato."); _offset += (int)size; }
    }
}
