/*
 * Smoke checks for the eBiblos save path. Each fixture method assembles an eBiblos byte stream by
 * hand, and EbiblosTextRecovery.FromBytes recovers a DocumentContent from it. An edit method then
 * rewrites run text through record `with` copies, and MainWindow.PrepareEbiblosCopyForSmokeTest
 * builds the saved copy from the original bytes plus that edit. Positive checks inspect the
 * returned counters, warnings and re-recovered document, while rejection checks pass only when
 * preparation throws InvalidDataException. The Run* methods register named bodies through the
 * supplied test callback, and a body fails by throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Buffers.Binary;
using System.Linq;
using System.Text;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Both checks start from the same fixture and edit. The first expects the layout geometry and
    /// native tab to survive a save, and the second tampers with the tab run and expects rejection.
    /// </summary>
    private static void RunEbiblosParagraphLayoutChecks(Action<string, Action> test)
    {
        test("Salvataggio eBiblos: rientri spazi e TAB originale conservati", () =>
        {
            var input = ParagraphLayoutFixture();
            var recovered = EbiblosTextRecovery.FromBytes(input, true);
            var edited = ParagraphLayoutEdit(recovered.Document);
            var prepared = MainWindow.PrepareEbiblosCopyForSmokeTest(input, edited);
            var paragraph = prepared.Recovery.Document.Paragraphs[0];
            var formatting = paragraph.Formatting ?? throw new Exception("Geometria assente.");
            // Exactly one fragment must change and one tab must be recovered. Indent 72, space
            // after 12 and a single effective tab stop at 144 are the geometry values the fixture
            // must come back with.
            if (prepared.ChangedFragments != 1 || prepared.Recovery.RecoveredTabs != 1 ||
                paragraph.Text != edited.Paragraphs[0].Text ||
                formatting.IndentLeft != 72 || formatting.SpaceAfter != 12 ||
                DocumentTabStops.Effective(formatting).Single().Position != 144)
                throw new Exception("Il salvataggio perde geometria o TAB.");
        });

        test("Salvataggio eBiblos: il TAB nativo resta immutabile", () =>
        {
            var input = ParagraphLayoutFixture();
            var recovered = EbiblosTextRecovery.FromBytes(input, true);
            var edited = ParagraphLayoutEdit(recovered.Document);
            var paragraph = edited.Paragraphs[0];
            // Only runs whose text is exactly a tab are replaced, so the rest of the paragraph
            // stays as recovered and the native tab is the sole altered fragment.
            var runs = paragraph.Runs.Select(r => r.Text == "\t" ? r with { Text = "TAB modificato" } : r).ToArray();
            // Passing requires InvalidDataException. Returning normally falls through to the
            // failure throw below, and any other exception type escapes this catch.
            try
            {
                MainWindow.PrepareEbiblosCopyForSmokeTest(input,
                    edited with { Paragraphs = [paragraph with { Text = string.Concat(runs.Select(r => r.Text)), Runs = runs }] });
            }
            catch (InvalidDataException) { return; }
            throw new Exception("Il salvataggio ha modificato un TAB nativo.");
        });
    }

    /// <summary>
    /// Builds a file with the 10-byte "EBIBLOS3\r\n" header, a length-prefixed XML metadata block,
    /// a blob with the CharSpacing and Language properties, a style line naming BodyStyle, a second
    /// blob holding OutlineLevel, and one UTF-16 paragraph ended by U+2029. With unknown set, a
    /// property named Unknown is appended to the first blob, so preparation must refuse the file.
    /// </summary>
    private static byte[] PreservedStyleTextFixture(bool unknown = false)
    {
        byte[] U(string value) => Encoding.UTF8.GetBytes(value);
        // The length byte is the character count, which equals the UTF-8 byte count only for ASCII
        // names, and the checked cast throws OverflowException beyond 255.
        byte[] Short(string value) => [checked((byte)value.Length), .. U(value)];
        // Integer values take five bytes: a leading 4, then the value as a little-endian Int32, so
        // Num(8) gives 04 08 00 00 00.
        byte[] Num(int value) { var b = new byte[5]; b[0] = 4; BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(1), value); return b; }
        // Blobs carry a 4-byte little-endian length before their bytes, so Blob of the 9-byte
        // "<Biblos/>" starts 09 00 00 00.
        byte[] Blob(byte[] value) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value.Length); return [.. b, .. value]; }
        IEnumerable<byte> style = [0x0E, 0x01, .. Short("CharSpacing"), .. Num(8), .. Short("Language"), .. Num(1024)];
        if (unknown) style = [.. style, .. Short("Unknown"), .. Num(0)];
        byte[] stylePayload = [.. style, 0, 0], customPayload = [0x0E, 0x01, .. Short("OutlineLevel"), .. Num(5), 0, 0];
        return [.. U("EBIBLOS3\r\n"), .. Blob(U("<Biblos/>")), .. U(""), .. Blob(stylePayload),
            .. U("-9 2 0 0 2 0 2\r\nBodyStyle\r\n"), .. Blob(customPayload), .. U(""), .. Encoding.Unicode.GetBytes("Corpo nostro\u2029")];
    }

    /// <summary>
    /// Lengthens the run whose text is "Corpo nostro" and rebuilds the paragraph text from the runs
    /// so Text and Runs agree; Ω makes the new text non-ASCII. Single throws unless there is
    /// exactly one paragraph.
    /// </summary>
    private static DocumentContent PreservedStyleTextEdit(DocumentContent source)
    {
        var paragraph = source.Paragraphs.Single();
        var runs = paragraph.Runs.Select(r => r.Text == "Corpo nostro" ? r with { Text = "Corpo nostro ampliato Ω" } : r).ToArray();
        return source with { Paragraphs = [paragraph with { Text = string.Concat(runs.Select(r => r.Text)), Runs = runs }] };
    }

    private static void RunEbiblosPreservedStyleTextChecks(Action<string, Action> test)
    {
        test("Salvataggio eBiblos: proprietà native conservate con omissioni esplicite", () =>
        {
            var input = PreservedStyleTextFixture();
            var recovered = EbiblosTextRecovery.FromBytes(input, true).Document;
            var prepared = MainWindow.PrepareEbiblosCopyForSmokeTest(input, PreservedStyleTextEdit(recovered));
            // The three preserved source properties match the fixture's CharSpacing, Language and
            // OutlineLevel. The same three must be listed as omitted and announced by a "non
            // applicate" warning, and OutlineLevel 5 must not make the paragraph anything but
            // Normal.
            if (prepared.ChangedFragments != 1 || prepared.PreservedSourceStyleProperties?.Count != 3 ||
                prepared.Recovery.Formatting?.OmittedProperties.Count != 3 ||
                prepared.Recovery.Document.Paragraphs[0].Style != ParagraphStyle.Normal ||
                !prepared.Warnings.Any(w => w.Contains("non applicate", StringComparison.Ordinal))) throw new Exception("Proprietà native perse, omissioni nascoste o livello sorgente applicato come titolo.");
        });

        test("Salvataggio eBiblos: metadati fuori dal nuovo profilo conservano il percorso precedente", () =>
        {
            var source = BibliographyFixture();
            // The header is 10 bytes, so the metadata length sits at offsets 10 to 13 and the XML
            // starts at 14.
            var length = BinaryPrimitives.ReadInt32LittleEndian(source.AsSpan(10, 4));
            var xml = Encoding.UTF8.GetString(source, 14, length)
                .Replace("</Biblos>", "<Headers><Item Crc=\"7\"/></Headers></Biblos>", StringComparison.Ordinal);
            var changed = Encoding.UTF8.GetBytes(xml);
            var lengthBytes = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, changed.Length);
            // Splices the header, the new length, the rewritten XML and every byte after the old
            // metadata, so only the metadata block differs from the source.
            byte[] input = [.. source[..10], .. lengthBytes, .. changed, .. source.AsSpan(14 + length).ToArray()];
            var recovered = EbiblosTextRecovery.FromBytes(input, true).Document;
            var prepared = MainWindow.PrepareEbiblosCopyForSmokeTest(input, recovered with { Title = "Titolo della copia precedente" });
            // Only the title changed, which means no text fragment and one bibliographic field.
            // The added Headers element must push the save onto the older profile, which reports
            // no preserved style properties.
            if (prepared.ChangedFragments != 0 || prepared.ChangedBibliographicFields != 1 ||
                prepared.PreservedSourceStyleProperties != null ||
                !prepared.Warnings.Any(w => w.Contains("profilo conservativo precedente", StringComparison.Ordinal)))
                throw new Exception("Il nuovo percorso ha perso la modifica bibliografica conservativa o ha attestato proprietà non verificate.");
        });

        // The extra Unknown property must make preparation throw, even though the other properties
        // would be preserved.
        test("Salvataggio eBiblos: proprietà sconosciute restano escluse", () =>
        {
            var input = PreservedStyleTextFixture(unknown: true);
            var recovered = EbiblosTextRecovery.FromBytes(input, true).Document;
            try
            {
                MainWindow.PrepareEbiblosCopyForSmokeTest(input, PreservedStyleTextEdit(recovered));
            }
            catch (InvalidDataException) { return; }
            throw new Exception("Una proprietà estranea è passata insieme a quelle conservate.");
        });
    }

    /// <summary>
    /// Writes the header, the metadata and a structure line, then two text records, each followed
    /// by UTF-16 text ending in U+2029. Recovery yields them as one paragraph whose second run is a
    /// line break and which has a page break before it, as the check below asserts.
    /// </summary>
    private static byte[] StructuredTextFixture()
    {
        byte[] U(string value) => Encoding.UTF8.GetBytes(value);
        var metadata = U("<Biblos/>"); var metadataLength = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(metadataLength, metadata.Length);
        return [.. U("EBIBLOS3\r\n"), .. metadataLength, .. metadata,
            .. U("-8 1 3 2\r\n0 1 0 10 0 0\r\n"), .. Encoding.Unicode.GetBytes("Prima\u2029"),
            .. U("0 1 0 12 0 0\r\n"), .. Encoding.Unicode.GetBytes("Dopo\u2029")];
    }

    /// <summary>
    /// Overwrites the first run with longer text. With changeBreak it also overwrites the second
    /// run, the generated break, which preparation must reject.
    /// </summary>
    private static DocumentContent StructuredTextEdit(DocumentContent source, bool changeBreak = false)
    {
        var paragraph = source.Paragraphs[0];
        var runs = paragraph.Runs.ToArray();
        runs[0] = runs[0] with { Text = "Testo nostro ampliato Ω" };
        if (changeBreak) runs[1] = runs[1] with { Text = "interruzione cambiata" };
        return source with { Paragraphs = [paragraph with { Text = string.Concat(runs.Select(r => r.Text)), Runs = runs }] };
    }

    private static void RunEbiblosStructuredTextChecks(Action<string, Action> test)
    {
        test("Salvataggio eBiblos: testo variabile con interruzioni sorgente intatte", () =>
        {
            var input = StructuredTextFixture();
            var edited = StructuredTextEdit(EbiblosTextRecovery.FromBytes(input, true).Document);
            var prepared = MainWindow.PrepareEbiblosCopyForSmokeTest(input, edited);
            var paragraph = prepared.Recovery.Document.Paragraphs.Single();
            // The break run must still read "\n" and the page-break flag must survive, even though
            // only the first run was edited.
            if (prepared.ChangedFragments != 1 || !paragraph.PageBreakBefore ||
                paragraph.Runs[1].Text != "\n" ||
                paragraph.Text != edited.Paragraphs[0].Text) throw new Exception("Interruzioni sorgente o testo alterati.");
        });

        test("Salvataggio eBiblos: interruzione generata resta immutabile", () =>
        {
            var input = StructuredTextFixture();
            var edited = StructuredTextEdit(EbiblosTextRecovery.FromBytes(input, true).Document, changeBreak: true);
            try
            {
                MainWindow.PrepareEbiblosCopyForSmokeTest(input, edited);
            }
            catch (InvalidDataException) { return; }
            throw new Exception("Interruzione generata accettata come testo editabile.");
        });
    }

    /// <summary>
    /// The emphasis blob sets Style to fsBold and the alignment blob sets rvaCenter. With
    /// unsafeJump, a Jump property is added to the emphasis blob before its closing zero bytes,
    /// giving a style that preparation must refuse when text is resized.
    /// </summary>
    private static byte[] StyledFixture(bool unsafeJump = false)
    {
        byte[] U(string text) => Encoding.UTF8.GetBytes(text);
        byte[] Short(string text) => [checked((byte)text.Length), .. U(text)];
        byte[] Blob(byte[] bytes) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, bytes.Length); return [.. b, .. bytes]; }
        IEnumerable<byte> emphasis = [0x0E,0x01,.. Short("Style"),0x0B,.. Short("fsBold"),0];
        byte[] jump = unsafeJump ? [.. Short("Jump"),9] : [], alignment = [0x0E,0x01,.. Short("Alignment"),7,.. Short("rvaCenter"),0,0];
        byte[] metadata = U("<Biblos/>");
        return [.. U("EBIBLOS3\r\n"), .. Blob(metadata), .. U(""), .. Blob([.. emphasis, .. jump, 0, 0]), .. U("-9 2 0 0 2 0 2\r\nBodyStyle\r\n"), .. Blob([.. alignment, 0, 0]), .. U("0 1 0 8 0 0\r\n"), .. Encoding.Unicode.GetBytes("Prima\u2029")];
    }

    /// <summary>
    /// Replaces the first run with longer text ending in an emoji, which takes two UTF-16 code
    /// units. The paragraph Text is set from that run alone.
    /// </summary>
    private static DocumentContent StyledEdit(DocumentContent source)
    {
        var paragraph = source.Paragraphs[0];
        var runs = paragraph.Runs.ToArray();
        runs[0] = runs[0] with { Text = "Testo ampliato 😀" };
        return source with { Paragraphs = [paragraph with { Text = runs[0].Text, Runs = runs }] };
    }

    private static void RunEbiblosStyledChecks(Action<string, Action> test)
    {
        test("Salvataggio eBiblos: testo variabile conserva enfasi e allineamento", () =>
        {
            var input = StyledFixture();
            var edited = StyledEdit(EbiblosTextRecovery.FromBytes(input, true).Document);
            var prepared = MainWindow.PrepareEbiblosCopyForSmokeTest(input, edited);
            var paragraph = prepared.Recovery.Document.Paragraphs[0];
            // After the text grows, every effective run must stay bold, the paragraph must stay
            // centred, and the text must equal the edit.
            if (prepared.ChangedFragments != 1 || !paragraph.EffectiveRuns.All(r => r.Formatting?.Bold == true) || paragraph.Formatting?.Alignment != ParagraphAlignment.Center || paragraph.Text != edited.Paragraphs[0].Text)
                throw new Exception("Enfasi o allineamento perso nel testo variabile.");
        });

        test("Salvataggio eBiblos: stile con Jump attivo rifiutato per resize", () =>
        {
            var input = StyledFixture(unsafeJump: true);
            var recovered = EbiblosTextRecovery.FromBytes(input, true).Document;
            try { MainWindow.PrepareEbiblosCopyForSmokeTest(input, StyledEdit(recovered)); }
            catch (InvalidDataException) { return; }
            throw new Exception("Il salvataggio ha autorizzato uno stile fuori profilo.");
        });
    }

    /// <summary>
    /// Uses the same header and length-prefixed metadata as the other fixtures, followed by one
    /// structure line, one text record and a single UTF-16 paragraph. It writes through a
    /// MemoryStream with u8 literals rather than collection expressions.
    /// </summary>
    private static byte[] SubdocumentEmptyCatalogFixture()
    {
        var metadata = Encoding.UTF8.GetBytes("<Biblos/>");
        using var output = new MemoryStream();
        output.Write("EBIBLOS3\r\n"u8);
        var metadataLength = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(metadataLength, metadata.Length);
        output.Write(metadataLength); output.Write(metadata);
        output.Write("-8 1 3 2\r\n0 1 0 8 0 0\r\n"u8);
        output.Write(Encoding.Unicode.GetBytes("Corpo proprio senza sottodocumenti.\u2029"));
        return output.ToArray();
    }
}
