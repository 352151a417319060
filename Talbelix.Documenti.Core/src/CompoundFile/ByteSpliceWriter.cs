using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;

/// <summary>
/// Byte splices of eBiblos sources: ordered non-overlapping patches, four-byte length prefixes,
/// child patches moved into their carrier (binary or hexadecimal framing) and re-reading of the
/// note and table carriers named by ledger entries.
/// </summary>
internal static class ByteSpliceWriter
{
    // Patches are applied in offset order; an insertion (length 0) goes before a replacement that
    // starts at the same offset, and no patch may start inside the previous one.
    internal static byte[] Apply(byte[] source, IEnumerable<BytePatch> patches, int maximumBytes)
    {
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(patches);
        var ordered = patches.Select((patch, index) => (patch, index)).OrderBy(x => x.patch.Offset).ThenBy(x => x.patch.Length).ThenBy(x => x.index).Select(x => x.patch).ToArray();
        using var output = new MemoryStream();
        int cursor = 0;
        foreach (var patch in ordered)
        {
            if (patch is null || patch.Replacement is null || patch.Offset < cursor || patch.Length < 0 || patch.Length > source.Length - patch.Offset)
                throw new InvalidDataException("Modifiche ai byte sovrapposte o fuori dalla sorgente.");
            output.Write(source, cursor, patch.Offset - cursor); output.Write(patch.Replacement);
            cursor = patch.Offset + patch.Length;
            if (output.Length > maximumBytes) throw new InvalidDataException("Il risultato delle modifiche supera il limite consentito.");
        }
        output.Write(source, cursor, source.Length - cursor);
        if (output.Length > maximumBytes) throw new InvalidDataException("Il risultato delle modifiche supera il limite consentito.");
        return output.ToArray();
    }
    internal static byte[] A(byte[] source, IEnumerable<BytePatch> patches, int maximumBytes) => Apply(source, patches, maximumBytes);
    internal static byte[] ApplyPatches(byte[] source, IEnumerable<BytePatch> patches, int maximumBytes) => Apply(source, patches, maximumBytes);
    internal static byte[] ApplyReplacements(byte[] source, IEnumerable<BytePatch> patches, int maximumBytes) => Apply(source, patches, maximumBytes);
    internal static byte[] ReplaceSameLengthFragments(byte[] source, IEnumerable<BytePatch> patches, int maximumBytes) => Apply(source, patches, maximumBytes);

    internal static byte[] LengthPrefix(int length) => BinaryFraming.Prefix(length);
    internal static byte[] A(int length) => BinaryFraming.Prefix(length);
    internal static byte[] Uint32(int length) => BinaryFraming.Prefix(length);
    internal static byte[] LittleEndian(int length) => BinaryFraming.Prefix(length);

    /// <summary>
    /// Moves child-relative patches into the carrier. A hexadecimal payload (query 0) stores two
    /// ASCII digits per byte, so offsets and lengths double and replacements are hex encoded.
    /// </summary>
    internal static void AddReplacements(ICollection<BytePatch> target, IEnumerable<BytePatch> child, int payloadOffset, bool hexadecimal)
    {
        foreach (var patch in child)
            target.Add(hexadecimal
                ? new BytePatch(checked(payloadOffset + patch.Offset * 2), checked(patch.Length * 2), Encoding.ASCII.GetBytes(Convert.ToHexString(patch.Replacement)))
                : new BytePatch(checked(payloadOffset + patch.Offset), patch.Length, patch.Replacement));
    }
    internal static void A(ICollection<BytePatch> target, IEnumerable<BytePatch> child, int payloadOffset, bool hexadecimal) => AddReplacements(target, child, payloadOffset, hexadecimal);
    internal static void AdvanceChildLocalPatches(ICollection<BytePatch> target, IEnumerable<BytePatch> child, int payloadOffset, bool hexadecimal) => AddReplacements(target, child, payloadOffset, hexadecimal);

    /// <summary>Note (-204, -203) and table (-60) carriers, whose children are embedded RVF.</summary>
    internal static bool Generated(EbiblosRecoveryEntry entry) => entry.RecordType is RvfNoteRecovery.Endnote or RvfNoteRecovery.Footnote or RvfTableRecovery.RecordType;
    internal static bool A(EbiblosRecoveryEntry entry) => Generated(entry);

    /// <summary>Carriers of nested documents (notes and tables), which a root pass keeps byte for byte.</summary>
    internal static bool IsAcceptedRecord(EbiblosRecoveryEntry entry) => Generated(entry);

    /// <summary>Copy of the entry's exact source bytes, refused when they no longer match the ledger hash.</summary>
    internal static byte[] CopyPreservedSource(byte[] source, EbiblosRecoveryEntry entry)
    {
        if (entry.SourceByteOffset < 0 || entry.SourceByteLength <= 0 || entry.SourceByteLength > source.Length - entry.SourceByteOffset)
            throw new InvalidDataException("Record conservato fuori dalla sorgente.");
        var bytes = source.AsSpan(entry.SourceByteOffset, entry.SourceByteLength).ToArray();
        if (Convert.ToHexString(SHA256.HashData(bytes)) != entry.SourceSha256) throw new InvalidDataException("Record conservato diverso dal registro.");
        return bytes;
    }

    internal static RvfNoteFrame Read(byte[] source, EbiblosRecoveryEntry entry, string rvfVersion)
    {
        var (fields, body, bodyOffset, tag, rest) = Header(source, entry);
        return RvfNoteRecovery.Frame(fields[0], fields[1], fields[2], fields[3], fields[4], body, rvfVersion, bodyOffset, tag, rest);
    }
    internal static RvfNoteFrame A(byte[] source, EbiblosRecoveryEntry entry, string rvfVersion) => Read(source, entry, rvfVersion);
    internal static RvfNoteFrame ReadEmbeddedRvfFrame(byte[] source, EbiblosRecoveryEntry entry, string rvfVersion) => Read(source, entry, rvfVersion);

    internal static RvfTableDecoded ReadTable(byte[] source, EbiblosRecoveryEntry entry, string rvfVersion)
    {
        var (fields, body, bodyOffset, tag, rest) = Header(source, entry);
        return RvfTableRecovery.Decode(RvfTableRecovery.Frame(fields[0], fields[1], fields[2], fields[3], fields[4], body, rvfVersion, bodyOffset, tag, rest));
    }
    internal static RvfTableDecoded a(byte[] source, EbiblosRecoveryEntry entry, string rvfVersion) => ReadTable(source, entry, rvfVersion);
    internal static RvfTableDecoded ReadRvfFrame(byte[] source, EbiblosRecoveryEntry entry, string rvfVersion) => ReadTable(source, entry, rvfVersion);

    // Header line "type strings paragraph flags query tag [rest]" of the entry; the body runs from
    // after its CRLF to the end of the entry, and frame offsets are counted from its absolute start.
    private static (int[] Fields, ReadOnlyMemory<byte> Body, int BodyOffset, string Tag, string RestOfHeader) Header(byte[] source, EbiblosRecoveryEntry entry)
    {
        if (entry.SourceByteOffset < 0 || entry.SourceByteLength <= 0 || entry.SourceByteLength > source.Length - entry.SourceByteOffset)
            throw new InvalidDataException("Record del registro fuori dalla sorgente.");
        var record = source.AsMemory(entry.SourceByteOffset, entry.SourceByteLength);
        int end = record.Span.IndexOf("\r\n"u8);
        if (end <= 0 || end > 65536) throw new InvalidDataException("Intestazione del record non delimitata.");
        var match = EbiblosTextRecovery.MatchHeader(Encoding.UTF8.GetString(record.Span[..end]));
        if (!match.Success) throw new InvalidDataException("Intestazione del record non riconosciuta.");
        var fields = new int[5];
        for (int index = 0; index < 5; index++)
            if (!int.TryParse(match.Groups[index + 1].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out fields[index])) throw new InvalidDataException("Parametro RVF oltre i limiti.");
        if (fields[0] != entry.RecordType) throw new InvalidDataException("Tipo del record diverso dal registro.");
        return (fields, record[(end + 2)..], entry.SourceByteOffset + end + 2, match.Groups["tag"].Value, match.Groups[6].Success ? match.Groups[6].Value : "");
    }
}
