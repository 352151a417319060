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
    internal static double ConvertTo96Dpi(double aa, bool ab = false)
    {
        var ac = aa * 96d / 72d;
        // The round trip back to points must reproduce the input exactly, so only lossless values
        // pass. For example, 9 pt gives 12 px, and 12 × 72 / 96 = 9. Results beyond ±13333 px and
        // non-finite values throw. Negative input throws unless ab is true.
        if (!double.IsFinite(aa) || !double.IsFinite(ac) || !ab && aa < 0 || Math.Abs(ac) > 13333
            || ac * 72d / 96d != aa) throw new InvalidDataException(
                "Misura di paragrafo eBiblos non rappresentabile esattamente nel profilo a96DPI, senza arrotondamenti.");
        return ac;
    }

    /// <summary>Verifica e normalizza la formattazione di paragrafo per il profilo eBiblos.</summary>
    internal static ParagraphFormatting NormalizeParagraph(ParagraphFormatting aa)
    {
        // The profile accepts only single line height, left-to-right text and no lists; any other
        // value throws instead of being dropped.
        if (!Enum.IsDefined(aa.Alignment) || aa.LineHeight != 1 || aa.RightToLeft || aa.ListKind != ListKind.None
            || aa.ListLevel != 0) throw new InvalidDataException(
            "Interlinea, direzione e liste non sono rappresentabili da questo profilo eBiblos. Usare un formato ricco.");

        // These calls only validate the measures; the converted values are discarded, and the
        // returned record keeps the original units.
        ConvertTo96Dpi(aa.IndentLeft); ConvertTo96Dpi(aa.IndentRight); ConvertTo96Dpi(aa.FirstLineIndent, true);
        ConvertTo96Dpi(aa.SpaceBefore); ConvertTo96Dpi(aa.SpaceAfter);
        var aab = DocumentTabStops.Effective(aa); DocumentTabStops.Validate(aab);
        // When both tab lists are given, their positions must match in the same order, so neither
        // list is silently discarded.
        if (aa.DetailedTabStops != null && aa.TabStops != null &&
            !aa.DetailedTabStops.Select(aac => aac.Position).SequenceEqual(aa.TabStops))
            throw new InvalidDataException("Le due descrizioni delle tabulazioni non coincidono: nessuna viene scartata.");
        foreach (var aad in aab) ConvertTo96Dpi(aad.Position);
        // An empty effective tab set clears both lists to null, so an empty array is never
        // returned.
        return aa with
        {
            TabStops = aab.Count==0?null:aab.Select(aae => aae.Position).ToArray(),
            DetailedTabStops = aab.Count==0?null:aab.ToArray()
        };
    }

    internal static string SerializeToJson(ParagraphFormatting aa) => JsonSerializer.Serialize(aa);

    /// <summary>Codifica binaria dei paragrafi; una tabulazione in posizione zero viene scritta come valore esplicito di quattro byte nulli.</summary>
    internal static byte[] EncodeParagraphs(IEnumerable<ParagraphFormatting> aa)
    {
        BinaryWriteContext ab;
        ab.output = new MemoryStream();
        using (ab.output)
        {
            // Byte 14 opens a list, 1 opens each item and 0 closes an item or the list; the same
            // nesting is used for the tab sublist.
            ab.output.WriteByte(14);
            foreach (var ac in aa)
            {
                ab.output.WriteByte(1);
                var tabs = ac.DetailedTabStops; var alignment = ac.Alignment switch
                {ParagraphAlignment.Left => "rvaLeft",ParagraphAlignment.Right => "rvaRight",ParagraphAlignment.Center => "rvaCenter",
                 ParagraphAlignment.Justify => "rvaJustify",_ => throw new InvalidDataException("Allineamento non valido.")};
                WriteStringProperty("Alignment",alignment,ref ab); WriteMeasure("LeftIndent",ac.IndentLeft,false,ref ab);
                WriteMeasure("RightIndent",ac.IndentRight,false,ref ab); WriteMeasure("FirstIndent",ac.FirstLineIndent,true,ref ab);
                WriteMeasure("SpaceBefore",ac.SpaceBefore,false,ref ab); WriteMeasure("SpaceAfter",ac.SpaceAfter,false,ref ab);
                if (tabs is { Count: > 0 })
                {
                    WriteName("Tabs",ref ab); ab.output.WriteByte(14);
                    foreach (var t in tabs)
                    {
                        ab.output.WriteByte(1);
                        // A zero position is written as type byte 4 followed by four zero bytes,
                        // not through WriteMeasure.
                        if (t.Position == 0) { WriteName("Position",ref ab); ab.output.WriteByte(4); ab.output.Write(new byte[4]); }
                        else WriteMeasure("Position",t.Position,false,ref ab);
                        var align = t.Alignment switch
                        {TabStopAlignment.Left=>"rvtaLeft",TabStopAlignment.Right=>"rvtaRight",
                         TabStopAlignment.Center=>"rvtaCenter",TabStopAlignment.Decimal=>"rvtaDecimal",_=>throw new InvalidDataException("Tabulazione non valida.")};
                        var leader = t.Leader switch
                        {TabStopLeader.None=>"",TabStopLeader.Dots=>".",TabStopLeader.Dashes=>"-",
                         TabStopLeader.Underline=>"_",_=>throw new InvalidDataException("Riempimento non valido.")};
                        WriteStringProperty("Align",align,ref ab); WriteStringProperty("Leader",leader,ref ab); ab.output.WriteByte(0);
                    }
                    ab.output.WriteByte(0);
                }
                ab.output.WriteByte(0);
            }
            ab.output.WriteByte(0);
            return ab.output.ToArray();
        }
    }

    /// <summary>
    /// The name length is stored in one byte, so names longer than 255 characters throw
    /// OverflowException.
    /// </summary>
    private static void WriteName(string aa, ref BinaryWriteContext ab) { ab.output.WriteByte(checked((byte)aa.Length)); ab.output.Write(Encoding.ASCII.GetBytes(aa)); }
    /// <summary>
    /// Byte 7 marks a string value, which is written in the same length-prefixed form as a name.
    /// </summary>
    private static void WriteStringProperty(string aa, string ab, ref BinaryWriteContext ac) { WriteName(aa,ref ac); ac.output.WriteByte(7); WriteName(ab,ref ac); }
    /// <summary>
    /// A length in points written back as whole pixels at 96 DPI (Int32 tag 4), the unit the style
    /// reader assumes; zero is left out, and a value that is not whole pixels or is negative where not
    /// allowed is refused.
    /// </summary>
    private static void WriteMeasure(string aa, double ab, bool ac, ref BinaryWriteContext ad)
    {
        if (ab == 0) return;
        var pixels = ab * 96d / 72d;
        if (!double.IsFinite(pixels) || Math.Abs(pixels - Math.Round(pixels)) > 1e-7 || (!ac && pixels < 0) || Math.Abs(pixels) > 13_333) throw new InvalidDataException("Misura non rappresentabile in pixel interi.");
        WriteName(aa,ref ad); ad.output.WriteByte(4); var bytes = new byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes, checked((int)Math.Round(pixels))); ad.output.Write(bytes);
    }

    private struct BinaryWriteContext { public MemoryStream output; }
}

#nullable enable
internal static class CheckpointRecovery
{
    /// <summary>
    /// throwOnInvalid is true, so malformed UTF-8 raises DecoderFallbackException instead of being
    /// replaced.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    internal static string ReadCheckpointAnchor(byte[] bytes,EbiblosRecoveryEntry row)
    {
        var data=bytes.AsSpan(row.SourceByteOffset,row.SourceByteLength);
        var end=data.IndexOf("\r\n"u8);
        // The first line must equal this literal exactly, and the record must end with CRLF. end+4
        // covers the first line's CRLF plus the trailing CRLF, so the anchor text may be empty.
        if(end<0||Utf8.GetString(data[..end])!="-2 1 0 0 0 0 0 0"
            ||data.Length<end+4||!data[^2..].SequenceEqual("\r\n"u8))
            throw new InvalidDataException("Checkpoint esterno al profilo iniziale verificato.");
        var text=Utf8.GetString(data[(end+2)..^2]);
        // The row must describe exactly one zero-length segment at character 0, so the anchor maps
        // to a single paragraph start.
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
        // A null or negative record type means no text paragraph follows directly.
        if(row.RecordType is null or < 0)
            throw new InvalidDataException("Il checkpoint deve precedere direttamente un paragrafo testuale.");
        var data=bytes.AsSpan(row.SourceByteOffset,row.SourceByteLength);
        var end=data.IndexOf("\r\n"u8);
        // The header line is limited to 65536 bytes before it is decoded.
        if(end<0||end>65536)
            throw new InvalidDataException("Intestazione dopo checkpoint non verificata.");
        // Splitting into at most six parts keeps any further spaces inside the last field.
        // NumberStyles.None rejects signs and whitespace in the level, and field 3 must be exactly
        // "8".
        var parts=Utf8.GetString(data[..end]).Split(' ',6);
        if(parts.Length!=6||!int.TryParse(parts[2],NumberStyles.None,CultureInfo.InvariantCulture,out var level)
            ||level<0||parts[3]!="8")
            throw new InvalidDataException("Il checkpoint deve precedere l’inizio esplicito di un paragrafo Unicode.");
    }
}
#nullable restore
