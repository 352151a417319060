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
        var (code, reply) = Engine.Run(new { operation = "describe-snapshot" });
        Assert.Equal(1, code);
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("Documento originale assente.", reply.GetProperty("error").GetString());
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
        foreach (var request in new object[] { new { operation = "text-utility", command = "calculator", text = "2+3*4" }, new { operation = "text-utility", command = "nessuno" } })
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(request);
            var head = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(head, payload.Length);
            input.Write(head); input.Write(payload);
        }
        var (code, output) = Engine.RunRaw(input.ToArray(), "--serve-pipe");
        Assert.Equal(0, code);
        var replies = new List<JsonElement>();
        for (var offset = 0; offset < output.Length;)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(output.AsSpan(offset));
            using var document = JsonDocument.Parse(output.AsMemory(offset + 4, length));
            replies.Add(document.RootElement.Clone()); offset += 4 + length;
        }
        Assert.Equal(2, replies.Count);
        Assert.Equal("14", replies[0].GetProperty("string").GetString());
        Assert.False(replies[1].GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void OcrImageValidateAcceptsAStaticPngAndRefusesATruncatedOne()
    {
        var png = Png(4, 3);
        var (code, reply) = Engine.Run(new { operation = "ocr-image-validate", data = Convert.ToBase64String(png) });
        Assert.Equal(0, code);
        Assert.True(reply.GetProperty("ok").GetBoolean());
        var (bad, badReply) = Engine.Run(new { operation = "ocr-image-validate", data = Convert.ToBase64String(png[..^12]) });
        Assert.Equal(1, bad);
        Assert.False(badReply.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void OcrDocumentBecomesADocumentThatOpensAgain()
    {
        var (code, reply) = Engine.Run(new { operation = "ocr-document", text = "Prima riga riconosciuta\n\nSeconda riga", title = "Scansione", ocrReport = "Riconoscimento di prova" });
        Assert.Equal(0, code);
        var document = reply.GetProperty("document");
        Assert.Equal("Scansione", document.GetProperty("title").GetString());
        var (described, again) = Engine.Run(new { operation = "describe-snapshot", snapshot = document.GetProperty("snapshot").GetString() });
        Assert.Equal(0, described);
        Assert.Equal(document.GetProperty("modelSha256").GetString(), again.GetProperty("document").GetProperty("modelSha256").GetString());
        Assert.Contains(again.GetProperty("document").GetProperty("paragraphs").EnumerateArray(), p => p.GetProperty("text").GetString() == "Seconda riga");
        var (refused, refusal) = Engine.Run(new { operation = "ocr-document", text = "testo\u0001con un controllo" });
        Assert.Equal(1, refused);
        Assert.False(refusal.GetProperty("ok").GetBoolean());
    }

    /// <summary>A grey 8-bit PNG of the given size: signature, IHDR, one zlib IDAT, IEND.</summary>
    private static byte[] Png(int width, int height)
    {
        using var output = new MemoryStream();
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13]; BinaryPrimitives.WriteInt32BigEndian(header, width); BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height); header[8] = 8;
        Chunk("IHDR", header);
        using (var pixels = new MemoryStream())
        {
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true)) for (var y = 0; y < height; y++) { zlib.WriteByte(0); zlib.Write(Enumerable.Repeat((byte)200, width).ToArray()); }
            Chunk("IDAT", pixels.ToArray());
        }
        Chunk("IEND", []);
        return output.ToArray();

        void Chunk(string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var length = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(length, data.Length); output.Write(length); output.Write(body);
            var crc = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(body)); output.Write(crc);
        }
        static uint Crc(byte[] data)
        {
            var c = uint.MaxValue;
            foreach (var b in data) { c ^= b; for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320U ^ (c >> 1) : c >> 1; }
            return c ^ uint.MaxValue;
        }
    }
}
