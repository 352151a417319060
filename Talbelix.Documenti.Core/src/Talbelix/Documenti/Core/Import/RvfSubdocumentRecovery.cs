using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Talbelix.Documenti.Core.Import;

/// <summary>Result of reading one auxiliary RVF resource record wholly contained in a bounded buffer.</summary>
public sealed class RvfSubdocumentFrame
{
    private readonly byte[] _embedded;

    /// <summary>Record number within the auxiliary resource, starting at one.</summary>
    public int RecordNumber { get; }

    /// <summary>Absolute byte offset of the resource record in the source document.</summary>
    public int SourceByteOffset { get; }

    /// <summary>Length of the verified contiguous record, including CRLF terminators.</summary>
    public int SourceByteLength { get; }

    /// <summary>Uppercase no-separator SHA-256 digest of the exact record span.</summary>
    public string SourceSha256 { get; }

    /// <summary>UTF-8 reference name with recovered carriage returns and line feeds mapped from sentinels.</summary>
    public string Name { get; }

    /// <summary>Exact non-delimiter-bearing bytes recovered for the name line.</summary>
    public string RawName { get; }

    /// <summary>Zero for hexadecimal or two for binary payload title framing.</summary>
    public int Query { get; }

    /// <summary>Absolute byte offset of the embedded payload after its length prefix.</summary>
    public int EmbeddedSourceByteOffset { get; }

    /// <summary>Length of the embedded payload: byte count for binary, two characters per byte for hex.</summary>
    public int EmbeddedSourceByteLength { get; }

    /// <summary>Defensive copy of the complete decoded nested RVF resource.</summary>
    public ReadOnlyMemory<byte> EmbeddedRvf => _embedded.ToArray();

    /// <summary>Uppercase no-separator SHA-256 digest of the decoded nested RVF bytes.</summary>
    public string EmbeddedSha256 { get; }

    internal RvfSubdocumentFrame(
        int recordNumber, int sourceByteOffset, int sourceByteLength, string sourceSha256,
        string name, string rawName, int query, int embeddedSourceByteOffset, int embeddedSourceByteLength,
        byte[] embedded)
    {
        RecordNumber = recordNumber;
        SourceByteOffset = sourceByteOffset;
        SourceByteLength = sourceByteLength;
        SourceSha256 = sourceSha256;
        Name = name;
        RawName = rawName;
        Query = query;
        EmbeddedSourceByteOffset = embeddedSourceByteOffset;
        EmbeddedSourceByteLength = embeddedSourceByteLength;
        _embedded = embedded;
        EmbeddedSha256 = Convert.ToHexString(SHA256.HashData(embedded));
    }
}

/// <summary>Pure recovery of one isolated auxiliary RVF resource record.</summary>
public static class RvfSubdocumentRecovery
{
    public const int MaximumEmbeddedBytes = 1024 * 1024;
    public const int MaximumNameBytes = 4096;
    /// <summary>
    /// The record cap is 2 MiB for the hex form of a 1 MiB payload, plus 8 KiB for the header line,
    /// name line and CRLFs.
    /// </summary>
    public const int MaximumRecordBytes = 2 * 1024 * 1024 + 8 * 1024; // 1 MiB as hex, name, header and CRLFs.
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Decodes exactly one complete auxiliary record. Any bytes following that record
    /// are never inspected, synchronized to, or returned as part of this resource.
    /// </summary>
    public static RvfSubdocumentFrame Frame(
        int recordNumber, int sourceByteOffset, ReadOnlyMemory<byte> completeRecord,
        string rvfVersion = "-8 1 3 2", int maximumEmbeddedBytes = MaximumEmbeddedBytes)
    {
        if (recordNumber < 1 || sourceByteOffset < 0 || maximumEmbeddedBytes < 0 ||
            maximumEmbeddedBytes > MaximumEmbeddedBytes || completeRecord.Length > MaximumRecordBytes ||
            (long)sourceByteOffset + completeRecord.Length > int.MaxValue ||
            rvfVersion is not ("-8 1 3 1" or "-8 1 3 2"))
        {
            throw new InvalidDataException("Coordinate, versione o dimensione del sottodocumento RVF non valide.");
        }

        // The record is copied once, and the returned spans and hash all refer to this private
        // copy.
        var source = completeRecord.ToArray();
        var position = 0;
        // The header is compared byte for byte. Its fifth field chooses hexadecimal (0) or binary
        // (2) payload framing, and any other header is refused.
        var header = ReadRequiredLine(128);
        int query;
        if (header.SequenceEqual("-9 2 0 0 0 0 8"u8)) query = 0;
        else if (header.SequenceEqual("-9 2 0 0 2 0 8"u8)) query = 2;
        else throw new InvalidDataException("Intestazione del sottodocumento RVF fuori dal sottoinsieme verificato.");

        var nameBytes = ReadRequiredLine();
        string name;
        try
        {
            if (nameBytes.Contains((byte)0))
                throw new InvalidDataException("Nome del sottodocumento RVF con carattere nullo.");
            // A legacy 1.3.1 name must be ASCII. Only then is UTF-8 decoding equivalent to any
            // single-byte code page.
            if (rvfVersion == "-8 1 3 1" && nameBytes.ContainsAnyExceptInRange((byte)0, (byte)0x7f))
            {
                // No evidence supports decoding legacy byte strings as UTF-8.
                throw new InvalidDataException("Nome legacy RVF non ASCII: la pagina di codice originale non è provata.");
            }

            name = Utf8.GetString(nameBytes);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("Nome del sottodocumento RVF non UTF-8 valido.", exception);
        }

        var rawName = name.Replace('\u0001', '\r').Replace('\u0002', '\n');
        int offset;
        int length;
        byte[] embedded;
        if (query == 2)
        {
            if (source.Length - position < 4)
                throw new InvalidDataException("Lunghezza binaria del sottodocumento RVF troncata.");

            // The length is read as a signed int, so values at or above 2^31 appear negative and
            // are rejected below. It must also fit both the caller's budget and the bytes that
            // remain.
            var embeddedLength = BinaryPrimitives.ReadInt32LittleEndian(
                source.AsSpan(position, sizeof(int)));
            position += sizeof(int);
            if (embeddedLength < 0 || embeddedLength > maximumEmbeddedBytes ||
                embeddedLength > source.Length - position)
            {
                throw new InvalidDataException("Lunghezza binaria del sottodocumento RVF non valida, eccessiva o troncata.");
            }

            offset = position;
            length = embeddedLength;
            embedded = source.AsSpan(position, embeddedLength).ToArray();
            position += embeddedLength;
        }
        else
        {
            // For hex, the offset and length describe the hex text itself, not the decoded bytes.
            // Eight hex characters give length 8 and 4 decoded bytes.
            offset = position;
            // The line is capped at the absolute maximum. The caller's smaller
            // `maximumEmbeddedBytes` budget is enforced on the decoded size just below.
            var hex = ReadRequiredLine(MaximumEmbeddedBytes * 2);
            length = hex.Length;
            if ((hex.Length & 1) != 0 || hex.Length / 2 > maximumEmbeddedBytes)
            {
                throw new InvalidDataException("Sottodocumento RVF esadecimale con lunghezza dispari o oltre il budget residuo.");
            }

            embedded = new byte[hex.Length / 2];
            for (var index = 0; index < embedded.Length; index++)
            {
                var high = HexadecimalValue(hex[index * 2]);
                var low = HexadecimalValue(hex[index * 2 + 1]);
                if (high < 0 || low < 0)
                    throw new InvalidDataException("Sottodocumento RVF con cifre esadecimali non valide.");
                embedded[index] = (byte)((high << 4) | low);
            }
        }

        // The record must end exactly at the payload. Binary mode may leave bytes after the
        // payload, and that is refused here.
        if (position != source.Length)
        {
            // A following physical record is not trailing garbage of this resource. Never
            // synchronize or continue decoding after this bounded resource completes.
            throw new InvalidDataException("Dati successivi al singolo sottodocumento RVF: nessuna risincronizzazione viene tentata.");
        }

        // The hash covers the whole record, including the header, name and terminators.
        var recordSha256 = Convert.ToHexString(SHA256.HashData(source));
        return new RvfSubdocumentFrame(
            recordNumber, sourceByteOffset, source.Length, recordSha256, rawName, name, query,
            checked(sourceByteOffset + offset), length, embedded);

        static int HexadecimalValue(byte value) => value switch
        {
            >= (byte)'0' and <= (byte)'9' => value - (byte)'0',
            >= (byte)'A' and <= (byte)'F' => value - (byte)'A' + 10,
            >= (byte)'a' and <= (byte)'f' => value - (byte)'a' + 10,
            _ => -1
        };

        // Every line must end in CR LF. A bare LF, a bare CR or end of input throws. The limit
        // counts content bytes only, so a line of exactly `byteLimit` bytes passes.
        ReadOnlySpan<byte> ReadRequiredLine(int byteLimit = MaximumNameBytes)
        {
            var start = position;
            while (position < source.Length &&
                   source[position] is not ((byte)'\r' or (byte)'\n'))
            {
                if (position - start >= byteLimit)
                    throw new InvalidDataException("Linea del sottodocumento RVF oltre il limite.");
                position++;
            }

            if (position + 1 >= source.Length ||
                source[position] != (byte)'\r' || source[position + 1] != (byte)'\n')
            {
                throw new InvalidDataException("Terminatore CRLF del sottodocumento RVF mancante o non valido.");
            }

            var span = source.AsSpan(start, position - start);
            position += 2;
            return span;
        }
    }

}
