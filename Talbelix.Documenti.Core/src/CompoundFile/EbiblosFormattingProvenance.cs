/*
 * Checks paragraph formatting against a fixed eBiblos profile and encodes paragraphs into a tagged
 * binary stream, with lengths given in points and written as pixels at 96 DPI. NormalizeParagraph
 * uses ConvertTo96Dpi only as a check that throws, reconciles the two tab-stop lists, and returns
 * a copy. EncodeParagraphs writes nested items through WriteName, WriteStringProperty and
 * WriteMeasure, which all append to one shared stream. CheckpointRecovery checks the bytes a
 * recovery row points at and throws InvalidDataException when they fall outside the expected
 * shape.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;
internal static partial class ParagraphFormatCodec
{
    /// <summary>
    /// The result may be fractional, since only the exact round trip is required here; WriteMeasure
    /// separately demands whole pixels.
    /// </summary>
    internal static double ConvertTo96Dpi(double points, bool allowNegative = false)
    {
        var pixels = points * 96d / 72d;
        // The round trip back to points must reproduce the input exactly, so only lossless values
        // pass. For example, 9 pt gives 12 px, and 12 × 72 / 96 = 9. Results beyond ±13333 px and
        // non-finite values throw. Negative input throws unless allowNegative is true.
        if (!double.IsFinite(points) || !double.IsFinite(pixels) || !allowNegative && points < 0 || Math.Abs(pixels) > 13333
            || pixels * 72d / 96d != points) throw new InvalidDataException(
                "Misura di paragrafo eBiblos non rappresentabile esattamente nel profilo a96DPI, senza arrotondamenti.");
        return pixels;
    }

    /// <summary>Verifica e normalizza la formattazione di paragrafo per il profilo eBiblos.</summary>
    internal static ParagraphFormatting NormalizeParagraph(ParagraphFormatting formatting)
    {
        // Enum.IsDefined rejects alignment values cast from numbers outside the enum; only single
        // line height, left-to-right text and no list are accepted.
        if (!Enum.IsDefined(formatting.Alignment) || formatting.LineHeight != 1 || formatting.RightToLeft || formatting.ListKind != ListKind.None
            || formatting.ListLevel != 0) throw new InvalidDataException(
            "Interlinea, direzione e liste non sono rappresentabili da questo profilo eBiblos. Usare un formato ricco.");

        // The returned pixels are discarded, so these calls act only as checks. Only the
        // first-line indent may be negative.
        ConvertTo96Dpi(formatting.IndentLeft); ConvertTo96Dpi(formatting.IndentRight); ConvertTo96Dpi(formatting.FirstLineIndent, true);
        ConvertTo96Dpi(formatting.SpaceBefore); ConvertTo96Dpi(formatting.SpaceAfter);
        var effectiveTabs = DocumentTabStops.Effective(formatting); DocumentTabStops.Validate(effectiveTabs);
        // When both lists are present, the detailed positions must match TabStops in count and
        // order; for example, detailed positions [36, 72] against TabStops [36] throw.
        if (formatting.DetailedTabStops != null && formatting.TabStops != null &&
            !formatting.DetailedTabStops.Select(tab => tab.Position).SequenceEqual(formatting.TabStops))
            throw new InvalidDataException("Le due descrizioni delle tabulazioni non coincidono: nessuna viene scartata.");
        foreach (var tab in effectiveTabs) ConvertTo96Dpi(tab.Position);
        // Both tab lists are rebuilt from the effective set so that they agree, and an empty set
        // becomes null in both.
        return formatting with
        {
            TabStops = effectiveTabs.Count==0?null:effectiveTabs.Select(tab => tab.Position).ToArray(),
            DetailedTabStops = effectiveTabs.Count==0?null:effectiveTabs.ToArray()
        };
    }

    internal static string SerializeToJson(ParagraphFormatting formatting) => JsonSerializer.Serialize(formatting);

    /// <summary>Codifica binaria dei paragrafi; una tabulazione in posizione zero viene scritta come valore esplicito di quattro byte nulli.</summary>
    internal static byte[] EncodeParagraphs(IEnumerable<ParagraphFormatting> paragraphs)
    {
        // The context is a struct passed by ref, so every helper appends to this same stream.
        BinaryWriteContext context;
        context.output = new MemoryStream();
        using (context.output)
        {
            // The stream opens with byte 14, then each paragraph is wrapped between a 1 byte and a
            // 0 byte, and a final 0 closes the whole stream.
            context.output.WriteByte(14);
            foreach (var paragraph in paragraphs)
            {
                context.output.WriteByte(1);
                var tabs = paragraph.DetailedTabStops; var alignment = paragraph.Alignment switch
                {ParagraphAlignment.Left => "rvaLeft",ParagraphAlignment.Right => "rvaRight",ParagraphAlignment.Center => "rvaCenter",
                 ParagraphAlignment.Justify => "rvaJustify",_ => throw new InvalidDataException("Allineamento non valido.")};
                // WriteMeasure skips zero lengths, so a paragraph whose lengths are all zero
                // carries only its alignment.
                WriteStringProperty("Alignment",alignment,ref context); WriteMeasure("LeftIndent",paragraph.IndentLeft,false,ref context);
                WriteMeasure("RightIndent",paragraph.IndentRight,false,ref context); WriteMeasure("FirstIndent",paragraph.FirstLineIndent,true,ref context);
                WriteMeasure("SpaceBefore",paragraph.SpaceBefore,false,ref context); WriteMeasure("SpaceAfter",paragraph.SpaceAfter,false,ref context);
                // Tabs come only from DetailedTabStops, and the nested block is written only when
                // that list is non-null and non-empty.
                if (tabs is { Count: > 0 })
                {
                    WriteName("Tabs",ref context); context.output.WriteByte(14);
                    foreach (var t in tabs)
                    {
                        context.output.WriteByte(1);
                        // WriteMeasure would drop a zero position, so it is written out by hand as
                        // tag 4 followed by four zero bytes, which keeps the property present.
                        if (t.Position == 0) { WriteName("Position",ref context); context.output.WriteByte(4); context.output.Write(new byte[4]); }
                        else WriteMeasure("Position",t.Position,false,ref context);
                        var align = t.Alignment switch
                        {TabStopAlignment.Left=>"rvtaLeft",TabStopAlignment.Right=>"rvtaRight",
                         TabStopAlignment.Center=>"rvtaCenter",TabStopAlignment.Decimal=>"rvtaDecimal",_=>throw new InvalidDataException("Tabulazione non valida.")};
                        // No leader is written as an empty string, which WriteName emits as a
                        // single zero length byte.
                        var leader = t.Leader switch
                        {TabStopLeader.None=>"",TabStopLeader.Dots=>".",TabStopLeader.Dashes=>"-",
                         TabStopLeader.Underline=>"_",_=>throw new InvalidDataException("Riempimento non valido.")};
                        // The trailing 0 closes this tab item.
                        WriteStringProperty("Align",align,ref context); WriteStringProperty("Leader",leader,ref context); context.output.WriteByte(0);
                    }
                    // Closes the list of tabs.
                    context.output.WriteByte(0);
                }
                context.output.WriteByte(0);
            }
            context.output.WriteByte(0);
            return context.output.ToArray();
        }
    }

    /// <summary>
    /// The length is one byte, and the checked cast throws OverflowException for names longer than
    /// 255 characters.
    /// </summary>
    private static void WriteName(string name, ref BinaryWriteContext context) { context.output.WriteByte(checked((byte)name.Length)); context.output.Write(Encoding.ASCII.GetBytes(name)); }
    private static void WriteStringProperty(string name, string value, ref BinaryWriteContext context) { WriteName(name,ref context); context.output.WriteByte(7); WriteName(value,ref context); }
    /// <summary>
    /// A length in points written back as whole pixels at 96 DPI (Int32 tag 4), the unit the style
    /// reader assumes; zero is left out, and a value that is not whole pixels or is negative where not
    /// allowed is refused.
    /// </summary>
    private static void WriteMeasure(string name, double points, bool allowNegative, ref BinaryWriteContext context)
    {
        if (points == 0) return;
        var pixels = points * 96d / 72d;
        // Allows a rounding error of up to 1e-7. For example, 9 pt gives 12 px and is written as
        // 12, while 1 pt gives 1.333 px and is refused.
        if (!double.IsFinite(pixels) || Math.Abs(pixels - Math.Round(pixels)) > 1e-7 || (!allowNegative && pixels < 0) || Math.Abs(pixels) > 13_333) throw new InvalidDataException("Misura non rappresentabile in pixel interi.");
        // The pixel count is written as a little-endian Int32 after tag 4.
        WriteName(name,ref context); context.output.WriteByte(4); var bytes = new byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes, checked((int)Math.Round(pixels))); context.output.Write(bytes);
    }

    private struct BinaryWriteContext { public MemoryStream output; }
}

#nullable enable
internal static class CheckpointRecovery
{
    /// <summary>
    /// The encoding writes no byte order mark and throws on invalid bytes, so bad UTF-8 fails
    /// instead of being replaced.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    internal static string ReadCheckpointAnchor(byte[] bytes,EbiblosRecoveryEntry row)
    {
        // The row's offset and length must lie inside the buffer, or AsSpan throws.
        var data=bytes.AsSpan(row.SourceByteOffset,row.SourceByteLength);
        var end=data.IndexOf("\r\n"u8);
        // The first line must match the text exactly, and the slice must end with CRLF. The length
        // check leaves room for both the first line break and the closing one.
        if(end<0||Utf8.GetString(data[..end])!="-2 1 0 0 0 0 0 0"
            ||data.Length<end+4||!data[^2..].SequenceEqual("\r\n"u8))
            throw new InvalidDataException("Checkpoint esterno al profilo iniziale verificato.");
        // Takes the text between the first line break and the closing CRLF.
        var text=Utf8.GetString(data[(end+2)..^2]);
        // The parsed checkpoint must map to paragraph start 0. The row must be partially applied,
        // with exactly one zero-length start-of-paragraph bookmark segment at offset 0.
        if(!RvfLinkRecovery.TryReadCheckpoint("0",["0","0"],[text],out var cp,out _)
            || !cp.CanMapToParagraphStart(0)
            || row.Disposition!=EbiblosRecoveryDisposition.PartiallyApplied
            || row.Segments.Count!=1 || row.Segments[0].Role!="segnalibro di inizio paragrafo"
            || row.Segments[0].CharacterOffset!=0 || row.Segments[0].CharacterLength!=0
            || row.Segments[0].SourceByteLength!=0)
            throw new InvalidDataException("Il checkpoint non ha un ancoraggio iniziale univoco e rappresentato.");
        return cp.Name;
    }
    internal static void ValidateCheckpointHeader(byte[] bytes,EbiblosRecoveryEntry row)
    {
        // A null or negative record type is rejected before any bytes are read.
        if(row.RecordType is null or < 0)
            throw new InvalidDataException("Il checkpoint deve precedere direttamente un paragrafo testuale.");
        var data=bytes.AsSpan(row.SourceByteOffset,row.SourceByteLength);
        var end=data.IndexOf("\r\n"u8);
        // The header line must end within the first 65536 bytes.
        if(end<0||end>65536)
            throw new InvalidDataException("Intestazione dopo checkpoint non verificata.");
        // Split with a limit of 6 leaves the rest of the line in the last part, so "a b 2 8 c d e"
        // gives a sixth part of "d e". NumberStyles.None accepts no sign or whitespace in the
        // third field, and the fourth field must be exactly "8".
        var parts=Utf8.GetString(data[..end]).Split(' ',6);
        if(parts.Length!=6||!int.TryParse(parts[2],NumberStyles.None,CultureInfo.InvariantCulture,out var level)
            ||level<0||parts[3]!="8")
            throw new InvalidDataException("Il checkpoint deve precedere l’inizio esplicito di un paragrafo Unicode.");
    }
}
#nullable restore
