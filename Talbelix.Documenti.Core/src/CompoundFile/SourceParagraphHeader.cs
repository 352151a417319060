using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;

/// <summary>
/// Source collection of the paragraph styles (-9, subtype 2): clones an existing style with the
/// requested formatting and returns the patches that append the clones at the end of the collection.
/// </summary>
internal sealed class SourceParagraphHeader
{
    private readonly byte[] block;
    private readonly int blockOffset;
    private readonly int query;
    private readonly int count;
    private readonly StyleCollection decoded = new();
    private readonly List<ParagraphFormatting> appended = [];
    private readonly Dictionary<(int Source, string Target), int> allocations = new();

    public SourceParagraphHeader(byte[] bytes, EbiblosRecoveryEntry entry)
    {
        var cursor = entry.SourceByteOffset;
        var token = Line(bytes, ref cursor).Split(' ');
        if (token.Length != 7 || token[0] != "-9" || token[6] != "2" || token[4] is not ("0" or "2")) throw new InvalidDataException("Collezione dei paragrafi fuori dal profilo di clonazione.");
        query = int.Parse(token[4], CultureInfo.InvariantCulture);
        _ = Line(bytes, ref cursor);
        if (query == 2)
        {
            var length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(cursor, 4)));
            cursor += 4; blockOffset = cursor;
            block = bytes.AsSpan(cursor, length).ToArray();
        }
        else { blockOffset = cursor; block = Convert.FromHexString(Line(bytes, ref cursor)); }
        // The list opens with 0x0E and closes with 0; clones go before that closing byte.
        if (block.Length < 2 || block[0] != 0x0E || block[^1] != 0) throw new InvalidDataException("Collezione dei paragrafi non verificata.");
        decoded.LoadStyles(2, block);
        decoded.BuildParagraphs();
        count = decoded.CreateReport().ParagraphStylesDecoded;
    }

    public int Added => appended.Count;

    /// <summary>Index of a clone of <paramref name="style"/> carrying <paramref name="target"/>; equal requests share one clone.</summary>
    public int CloneStyle(int style, ParagraphFormatting prior, ParagraphFormatting target)
    {
        if (style < 0 || style >= count || ParagraphFormatCodec.SerializeToJson(decoded.GetParagraphFormatting(style)!) != ParagraphFormatCodec.SerializeToJson(prior))
            throw new InvalidDataException("Associazione originale dello stile di paragrafo non verificata.");
        var normalized = ParagraphFormatCodec.NormalizeParagraph(target);
        var key = (style, ParagraphFormatCodec.SerializeToJson(normalized));
        if (allocations.TryGetValue(key, out var allocated)) return allocated;
        if (count + appended.Count >= 4096) throw new InvalidDataException("La collezione supererebbe 4096 stili di paragrafo.");
        appended.Add(normalized);
        return allocations[key] = count + appended.Count - 1;
    }

    /// <summary>Patches that append the clones: the binary length prefix grows, or the hex line gains the encoded rows.</summary>
    public IReadOnlyList<BytePatch> Finish()
    {
        if (appended.Count == 0) return [];
        var encoded = ParagraphFormatCodec.EncodeParagraphs(appended);
        var rows = encoded.AsSpan(1, encoded.Length - 2).ToArray();
        if (query == 2)
            return [new(blockOffset - 4, 4, BinaryFraming.Prefix(checked(block.Length + rows.Length))), new(blockOffset + block.Length - 1, 0, rows)];
        return [new(blockOffset + (block.Length - 1) * 2, 0, Encoding.ASCII.GetBytes(Convert.ToHexString(rows)))];
    }

    private static string Line(byte[] source, ref int cursor)
    {
        var end = source.AsSpan(cursor).IndexOf("\r\n"u8);
        if (end < 0) throw new InvalidDataException("Collezione dei paragrafi troncata.");
        var result = Encoding.ASCII.GetString(source, cursor, end); cursor += end + 2; return result;
    }
}
