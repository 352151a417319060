/*
 * Exercises the built engine end to end through Engine.Run and Engine.RunRaw. Each call starts a
 * fresh process with one JSON request, or a framed stream in pipe mode, and the test checks the
 * exit code and the parsed reply. A failure is expected as exit code 1 with ok false and the
 * engine's Italian message in error. Several tests chain calls, feeding a reply's snapshot and
 * modelSha256 into the next request, so each later step depends on the earlier one succeeding. Png
 * builds a minimal image in memory for the OCR validation test.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Talbelix.Tests;

/// <summary>The Mac engine as its users start it: error replies, unknown operations, pipe mode and the OCR copies (job 12).</summary>
public class EngineTests
{
    [Fact]
    public void BadRequestGetsErrorReplyAndExitCodeOne()
    {
        // A describe-snapshot request with no snapshot must still get a JSON error reply instead
        // of a crash.
        var (code, reply) = Engine.Run(new { operation = "describe-snapshot" });
        Assert.Equal(1, code);
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("Documento originale assente.", reply.GetProperty("error").GetString());
        // A string request is sent verbatim, so this feeds malformed JSON. Engine.Run parses
        // standard output, so the engine must answer with JSON even when it cannot read the
        // request.
        var (notJson, notJsonReply) = Engine.Run("{ non json");
        Assert.Equal(1, notJson);
        Assert.False(notJsonReply.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void UnknownOperationIsRefused()
    {
        var (code, reply) = Engine.Run(new { operation = "operazione-inesistente" });
        Assert.Equal(1, code);
        Assert.Equal("Operazione sconosciuta.", reply.GetProperty("error").GetString());
    }

    [Fact]
    public void ServePipeAnswersTwoFramedRequestsInARow()
    {
        using var input = new MemoryStream();
        // Each request is framed as a 4-byte little-endian length followed by the UTF-8 JSON
        // bytes, and both frames go into one standard-input stream.
        foreach (var request in new object[] { new { operation = "text-utility", command = "calculator", text = "2+3*4" }, new { operation = "text-utility", command = "nessuno" } })
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(request);
            var head = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(head, payload.Length);
            input.Write(head); input.Write(payload);
        }
        // Exit code 0 is expected even though the second request fails, because in pipe mode a bad
        // request only yields an error frame.
        var (code, output) = Engine.RunRaw(input.ToArray(), "--serve-pipe");
        Assert.Equal(0, code);
        var replies = new List<JsonElement>();
        // Reads the replies back with the same framing. The offset advances by 4 + length, so a
        // 20-byte reply moves it from 0 to 24.
        for (var offset = 0; offset < output.Length;)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(output.AsSpan(offset));
            using var document = JsonDocument.Parse(output.AsMemory(offset + 4, length));
            replies.Add(document.RootElement.Clone()); offset += 4 + length;
        }
        Assert.Equal(2, replies.Count);
        // Operator precedence applies: 2+3*4 is 2+12 = 14, not 20.
        Assert.Equal("14", replies[0].GetProperty("string").GetString());
        // The unknown command "nessuno" gets its own error reply within the same session.
        Assert.False(replies[1].GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void OcrImageValidateAcceptsAStaticPngAndRefusesATruncatedOne()
    {
        var png = Png(4, 3);
        var (code, reply) = Engine.Run(new { operation = "ocr-image-validate", data = Convert.ToBase64String(png) });
        Assert.Equal(0, code);
        Assert.True(reply.GetProperty("ok").GetBoolean());
        // Dropping the last 12 bytes removes exactly the IEND chunk (4 length, 4 type, 0 data, 4
        // CRC), while the chunks before it stay intact.
        var (bad, badReply) = Engine.Run(new { operation = "ocr-image-validate", data = Convert.ToBase64String(png[..^12]) });
        Assert.Equal(1, bad);
        Assert.False(badReply.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void OcrDocumentBecomesADocumentThatOpensAgain()
    {
        // The blank line in text separates two paragraphs, and the second is looked for by its
        // text after the round trip.
        var (code, reply) = Engine.Run(new { operation = "ocr-document", text = "Prima riga riconosciuta\n\nSeconda riga", title = "Scansione", ocrReport = "Riconoscimento di prova" });
        Assert.Equal(0, code);
        var document = reply.GetProperty("document");
        Assert.Equal("Scansione", document.GetProperty("title").GetString());
        // Reopening the returned snapshot must give the same modelSha256, which shows the OCR copy
        // is a complete document.
        var (described, again) = Engine.Run(new { operation = "describe-snapshot", snapshot = document.GetProperty("snapshot").GetString() });
        Assert.Equal(0, described);
        Assert.Equal(document.GetProperty("modelSha256").GetString(), again.GetProperty("document").GetProperty("modelSha256").GetString());
        Assert.Contains(again.GetProperty("document").GetProperty("paragraphs").EnumerateArray(), p => p.GetProperty("text").GetString() == "Seconda riga");
        // A U+0001 control character in recognised text must be refused instead of being carried
        // into the document.
        var (refused, refusal) = Engine.Run(new { operation = "ocr-document", text = "testo\u0001con un controllo" });
        Assert.Equal(1, refused);
        Assert.False(refusal.GetProperty("ok").GetBoolean());
    }

    /// <summary>
    /// Builds a two-paragraph document, a style 1 heading and a body paragraph, by encoding to
    /// tadoc and decoding it again. It returns the snapshot and the model hash that later requests
    /// quote as expectedModelSha256.
    /// </summary>
    private static (string Snapshot, string Sha) Document()
    {
        // Each paragraph carries a single run holding its whole text.
        object P(string text, int style = 0) => new { text, style, alignment = 0, runs = new[] { new { text } } };
        var (_, encoded) = Engine.Run(new { operation = "encode", format = "tadoc", title = "Prova", author = "Mac", paragraphs = new[] { P("Capitolo primo", 1), P("La casa è bella. Il gatto dorme.") } });
        var (_, decoded) = Engine.Run(new { operation = "decode", format = "tadoc", data = encoded.GetProperty("base64").GetString() });
        var document = decoded.GetProperty("document");
        return (document.GetProperty("snapshot").GetString()!, document.GetProperty("modelSha256").GetString()!);
    }

    [Fact]
    public void ProductionArchiveOpensAsVerifiedPrintRunAndRefusesATamperedCopy()
    {
        var (snapshot, sha) = Document();
        var (code, reply) = Engine.Run(new { operation = "braille-production-archive", snapshot, expectedModelSha256 = sha });
        Assert.Equal(0, code);
        // The proof field holds the archive itself as base64, which is passed on unchanged as
        // data.
        var archive = reply.GetProperty("result").GetProperty("proof").GetString()!;
        var (opened, ready) = Engine.Run(new { operation = "ready-braille", format = "tiratura", data = archive });
        Assert.Equal(0, opened);
        Assert.Equal(1, ready.GetProperty("pageCount").GetInt32());
        Assert.StartsWith("Archivio di tiratura verificato", ready.GetProperty("report").GetString());
        var (_, printer) = Engine.Run(new { operation = "printer-project", format = "tiratura", data = archive });
        // The printer project is read from the same archive and must report 40 cells per line.
        Assert.Equal(40, printer.GetProperty("cellsPerLine").GetInt32());
        using var changed = new MemoryStream();
        changed.Write(Convert.FromBase64String(archive));
        // leaveOpen keeps the MemoryStream usable after the ZipArchive is disposed. Disposal at
        // the end of this block writes the updated archive, so ToArray must come after it.
        using (var zip = new ZipArchive(changed, ZipArchiveMode.Update, true))
        {
            // Replaces bozza.html with different content under the same name, so the file stays a
            // valid zip and only verification can notice the change.
            var proof = zip.GetEntry("bozza.html")!; proof.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("bozza.html").Open()); writer.Write("<html>altra bozza</html>");
        }
        var (refused, refusal) = Engine.Run(new { operation = "ready-braille", format = "tiratura", data = Convert.ToBase64String(changed.ToArray()) });
        Assert.Equal(1, refused);
        // The refusal must name the altered entry.
        Assert.Contains("bozza.html", refusal.GetProperty("error").GetString());
    }

    [Fact]
    public void BodyEditingKeepsNoteMarkersProtected()
    {
        var (snapshot, sha) = Document();
        // Adds note n1 to paragraph 1, after which the body text shows a "[nota 1]" marker that
        // the later edits are checked against.
        var (_, created) = Engine.Run(new { operation = "note-create", snapshot, expectedModelSha256 = sha, paragraphIndex = 1, noteId = "n1" });
        var document = created.GetProperty("document");
        var body = document.GetProperty("body").GetProperty("text").GetString()!;
        var marker = body.IndexOf("[nota 1]", StringComparison.Ordinal);
        Assert.True(marker > 0);
        // Every edit quotes the snapshot and hash returned by note-create, so it targets the
        // document that contains the marker.
        object Edit(int start, int length) => new { operation = "body-edit", snapshot = document.GetProperty("snapshot").GetString(), expectedModelSha256 = document.GetProperty("modelSha256").GetString(), bodyEdit = new { command = "replace", start, length, text = "x" } };
        // The range starts 2 characters before the marker and runs 5, so it overlaps the start of
        // "[nota 1]" and must be refused.
        var (refused, refusal) = Engine.Run(Edit(marker - 2, 5));
        Assert.Equal(1, refused);
        Assert.StartsWith("Note, immagini, formule", refusal.GetProperty("error").GetString());
        // Replacing the first 8 characters, "Capitolo", with x turns the heading into "x primo",
        // clear of any marker.
        var (code, edited) = Engine.Run(Edit(0, 8));
        Assert.Equal(0, code);
        Assert.StartsWith("x primo", edited.GetProperty("document").GetProperty("body").GetProperty("text").GetString());
    }

    /// <summary>A grey 8-bit PNG of the given size: signature, IHDR, one zlib IDAT, IEND.</summary>
    private static byte[] Png(int width, int height)
    {
        using var output = new MemoryStream();
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // IHDR stores width and height as big-endian 32-bit values and bit depth 8. The remaining
        // bytes stay 0, meaning greyscale, default compression and filter, and no interlace.
        var header = new byte[13]; BinaryPrimitives.WriteInt32BigEndian(header, width); BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height); header[8] = 8;
        Chunk("IHDR", header);
        using (var pixels = new MemoryStream())
        {
            // Each scanline is filter byte 0 followed by width grey bytes of value 200, so 4 × 3
            // gives 3 × 5 = 15 raw bytes. leaveOpen keeps pixels readable, and disposing the zlib
            // stream flushes the compressed tail before ToArray.
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true)) for (var y = 0; y < height; y++) { zlib.WriteByte(0); zlib.Write(Enumerable.Repeat((byte)200, width).ToArray()); }
            Chunk("IDAT", pixels.ToArray());
        }
        Chunk("IEND", []);
        return output.ToArray();

        // Writes one chunk as length, type, data and CRC. The length counts only the data, while
        // the CRC covers type and data.
        void Chunk(string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var length = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(length, data.Length); output.Write(length); output.Write(body);
            var crc = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(body)); output.Write(crc);
        }
        // Computes the CRC-32 that PNG uses bit by bit: start with all bits set, shift once per
        // bit with the reflected polynomial, and invert the result.
        static uint Crc(byte[] data)
        {
            var c = uint.MaxValue;
            foreach (var b in data) { c ^= b; for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320U ^ (c >> 1) : c >> 1; }
            return c ^ uint.MaxValue;
        }
    }
}
