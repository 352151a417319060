/*
 * Drives the engine's tactile, maths, study-chart and audio operations through Engine.Run, one
 * process per request, with Ok and Refused turning the exit code and ok flag into assertions. The
 * tactile tests pass each reply's scene JSON and sha256 back into the next tactile-scene request,
 * so a scene is built step by step and every edit quotes the version it changes. Inputs are made
 * in memory or in fresh temporary folders: Wave writes a PCM tone, and the DAISY test writes one
 * WAV per planned segment for the engine to read by path.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace Talbelix.Tests;

/// <summary>Tactile graphics, maths and study, audio and DAISY through the Mac engine.</summary>
public class TactileMathAudioTests
{
    /// <summary>
    /// Asserts exit code 0, using the whole reply as the failure message so the engine's error
    /// shows, and returns the reply.
    /// </summary>
    static JsonElement Ok(object request)
    {
        var (code, reply) = Engine.Run(request);
        Assert.True(code == 0, reply.ToString());
        return reply;
    }

    /// <summary>
    /// Asserts a non-zero exit code and ok false, and returns the error text so tests can check its
    /// wording.
    /// </summary>
    static string Refused(object request)
    {
        var (code, reply) = Engine.Run(request);
        Assert.NotEqual(0, code);
        Assert.False(reply.GetProperty("ok").GetBoolean());
        return reply.GetProperty("error").GetString()!;
    }

    /// <summary>A 16-bit mono PCM WAV of a 440 Hz tone.</summary>
    static byte[] Wave(double seconds, int rate = 16000)
    {
        // The sample count truncates: 0.5 s at 16000 Hz gives 8000 samples and 16000 data bytes.
        var samples = (int)(seconds * rate);
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // The RIFF size is 36 plus the data bytes, the rest of the 44-byte header after the size
        // field. The fmt chunk is 16 bytes long, with format 1 (PCM) and 1 channel.
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        // Byte rate is rate × 2 and block alignment is 2, because each mono 16-bit sample takes 2
        // bytes.
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(samples * 2);
        // An amplitude of 8000 stays well inside the 16-bit range, so the cast cannot overflow.
        for (var i = 0; i < samples; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / rate)));
        w.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Each call creates a new, empty temporary subdirectory, which is not deleted afterwards.
    /// </summary>
    static string Temp(string name) { var dir = Directory.CreateTempSubdirectory("tactile-math-audio-").FullName; return Path.Combine(dir, name); }

    /// <summary>
    /// With a null scene, sceneJson and expectedSha256 are sent as null, as the "new" command takes
    /// them. Otherwise the previous reply's digest guards the edit.
    /// </summary>
    static JsonElement Tactile(string command, JsonElement? scene, string? id = null, string? kind = null, Dictionary<string, string>? values = null)
    {
        var json = scene?.GetProperty("scene").GetString();
        var reply = Ok(new { operation = "tactile-scene", tactileEdit = new { command, sceneJson = json, expectedSha256 = scene?.GetProperty("sha256").GetString(), elementId = id, kind, values } });
        return reply.GetProperty("tactile");
    }

    static string[] Kinds(JsonElement scene) => scene.GetProperty("elements").EnumerateArray().Select(e => e.GetProperty("kind").GetString()!).ToArray();

    [Fact]
    public void TactileSceneIsBuiltCommandByCommandAndReadBack()
    {
        var scene = Tactile("new", null);
        Assert.Empty(Kinds(scene));
        scene = Tactile("metadata", scene, values: new() { ["title"] = "Triangolo e assi", ["sheetWidth"] = "210" });
        Assert.Equal("Triangolo e assi", scene.GetProperty("title").GetString());
        // put without an id adds an element, and the id the engine assigns is read back for later
        // commands.
        scene = Tactile("put", scene, kind: "Rectangle", values: new() { ["name"] = "Base", ["x"] = "30", ["y"] = "40", ["width"] = "50", ["height"] = "20" });
        var rectangle = scene.GetProperty("elements")[0].GetProperty("id").GetString()!;
        // put with an existing id changes only the listed values, here x from 30 to 35.
        scene = Tactile("put", scene, rectangle, "Rectangle", new() { ["x"] = "35" });
        Assert.Equal("35", scene.GetProperty("elements")[0].GetProperty("values").GetProperty("x").GetString());
        scene = Tactile("polygon", scene, values: new() { ["name"] = "Triangolo", ["sides"] = "3", ["x"] = "120", ["y"] = "120", ["radius"] = "30" });
        scene = Tactile("axes", scene, values: new() { ["x"] = "20", ["y"] = "160", ["x2"] = "180", ["y2"] = "260", ["pivotX"] = "100", ["pivotY"] = "210", ["tickStep"] = "20" });
        var afterAxes = Kinds(scene).Length;
        // Splitting the rectangle into sides replaces one element with four, hence the net gain of
        // three.
        scene = Tactile("rectangle-sides", scene, rectangle);
        Assert.Equal(afterAxes + 3, Kinds(scene).Length);
        Assert.DoesNotContain("Rectangle", Kinds(scene));
        // The transform still targets the rectangle's id after the split, and the first element's
        // x must move from 35 to 40.
        scene = Tactile("transform", scene, rectangle, values: new() { ["translateX"] = "5" });
        Assert.Equal("40", scene.GetProperty("elements")[0].GetProperty("values").GetProperty("x").GetString());
        scene = Tactile("put", scene, kind: "Ellipse", values: new() { ["name"] = "Ellisse", ["x"] = "150", ["y"] = "60", ["width"] = "30", ["height"] = "20" });
        Assert.Equal("talbelix-tactile-3", scene.GetProperty("format").GetString());
        var ellipse = scene.GetProperty("elements").EnumerateArray().Last().GetProperty("id").GetString();
        scene = Tactile("remove", scene, ellipse);
        Assert.DoesNotContain("Ellipse", Kinds(scene));
        // open rebuilds the scene from its JSON alone, with no expected digest, and must give the
        // same element kinds in the same order.
        var reopened = Ok(new { operation = "tactile-scene", tactileEdit = new { command = "open", sceneJson = scene.GetProperty("scene").GetString() } }).GetProperty("tactile");
        Assert.Equal(Kinds(scene), Kinds(reopened));
        // The sheet width set through metadata as "210" comes back as widthMm.
        Assert.Equal(210, reopened.GetProperty("widthMm").GetDouble());
        var svg = Encoding.UTF8.GetString(Convert.FromBase64String(reopened.GetProperty("svg").GetString()!));
        Assert.Contains("<title>Triangolo e assi</title>", svg);
        // The SVG carries the title and a description that names the polygon by its name and side
        // count.
        Assert.Contains("Triangolo, lato 3", svg);
    }

    [Fact]
    public void TactileSceneRefusesUnknownCommandAndStaleScene()
    {
        var scene = Tactile("new", null);
        // An unknown command is refused even when the digest matches.
        Assert.Equal("Comando tattile sconosciuto.", Refused(new { operation = "tactile-scene", tactileEdit = new { command = "explode", sceneJson = scene.GetProperty("scene").GetString(), expectedSha256 = scene.GetProperty("sha256").GetString() } }));
        // An expectedSha256 that does not match the scene makes the engine refuse the edit as
        // stale.
        Assert.Contains("La scena è cambiata", Refused(new { operation = "tactile-scene", tactileEdit = new { command = "metadata", sceneJson = scene.GetProperty("scene").GetString(), expectedSha256 = new string('0', 64) } }));
    }

    [Fact]
    public void TactileRasterConvertsPixelsAndReopensTheProject()
    {
        // 2 x 3 pixels, BGRA: black, white / black, white / white, black.
        byte[] B = [0, 0, 0, 255], W = [255, 255, 255, 255];
        // Rows are flattened top to bottom at 4 BGRA bytes per pixel, 24 bytes in all. The SHA-256
        // of these exact bytes is sent with them as sourceSha256.
        var pixels = new[] { B, W, B, W, W, B }.SelectMany(p => p).ToArray();
        var hash = Convert.ToHexString(SHA256.HashData(pixels));
        var data = Ok(new { operation = "tactile-raster", rasterSpec = new { command = "convert", input = new { width = 2, height = 3, orientation = 1, sourceSha256 = hash, pixelData = Convert.ToBase64String(pixels) }, options = new { maximumColumns = 2, maximumRows = 3 }, title = "Scacchi", description = "Prova" } }).GetProperty("data");
        // Each black pixel becomes a dot ("1") and each white one none, so the rows read 10, 10,
        // 01, three dots in total.
        Assert.Equal(["10", "10", "01"], data.GetProperty("dotRows").EnumerateArray().Select(r => r.GetString()));
        Assert.Equal(3, data.GetProperty("dotCount").GetInt32());
        var reopened = Ok(new { operation = "tactile-raster", rasterSpec = new { command = "open", projectJson = data.GetProperty("project").GetString() } }).GetProperty("data");
        // Reopening the saved project must reproduce its hash, and the scene it yields must
        // contain Point elements.
        Assert.Equal(data.GetProperty("projectSha256").GetString(), reopened.GetProperty("projectSha256").GetString());
        Assert.Contains("\"Point\"", reopened.GetProperty("sceneJson").GetString());
    }

    [Fact]
    public void MathWorksheetDescribesCalculatesValidatesAndOpens()
    {
        // Runs one worksheet command and returns the reply's string field.
        string Sheet(string command, string? text = null, string? data = null) => Ok(new { operation = "math-worksheet", command, text, data }).GetProperty("string").GetString()!;
        Assert.False(string.IsNullOrWhiteSpace(Sheet("describe", "2+3")));
        Assert.Contains("5", Sheet("calculate", "2+3"));
        // validate normalises CRLF to LF.
        Assert.Equal("a\nb", Sheet("validate", "a\r\nb"));
        // The leading bytes are the UTF-8 byte order mark. open drops it and also turns CRLF into
        // LF.
        Assert.Equal("1+1\n2", Sheet("open", data: Convert.ToBase64String([0xef, 0xbb, 0xbf, .. "1+1\r\n2"u8])));
        Refused(new { operation = "math-worksheet", command = "validate", text = "a\u0001" });
    }

    [Fact]
    public void MathTranslateGivesCellsAndReading()
    {
        // frac(1;2) must become an mfrac in MathML, with non-empty braille cells and an Italian
        // reading.
        var math = Ok(new { operation = "math-translate", mathOptions = new { source = "frac(1;2)", format = 0 } }).GetProperty("math");
        Assert.Contains("mfrac", math.GetProperty("mathMl").GetString());
        Assert.False(string.IsNullOrEmpty(math.GetProperty("unicodeCells").GetString()));
        Assert.False(string.IsNullOrEmpty(math.GetProperty("spokenItalian").GetString()));
    }

    [Fact]
    public void FormulaReviewReadsTheWorksheetExportedAsWord()
    {
        // The worksheet exported as DOCX and decoded as a document must contain exactly one
        // formula, whose x^2 appears as an msup.
        var docx = Ok(new { operation = "math-worksheet", command = "export-word", text = "x^2+1" }).GetProperty("base64").GetString();
        var document = Ok(new { operation = "decode", format = "docx", data = docx }).GetProperty("document");
        var formulas = Ok(new { operation = "formula-review", snapshot = document.GetProperty("snapshot").GetString(), expectedModelSha256 = document.GetProperty("modelSha256").GetString() }).GetProperty("formulas");
        var item = Assert.Single(formulas.GetProperty("items").EnumerateArray());
        Assert.Contains("msup", item.GetProperty("mathMl").GetString());
    }

    [Fact]
    public void StudyChartDescribesEachSeries()
    {
        // A semicolon-separated table: one header row with the series name, then three rows whose
        // first column rises 2020, 2021, 2022.
        var report = Ok(new { operation = "study-chart", text = "Anno;Pioggia (mm)\n2020;10\n2021;30\n2022;20\n" }).GetProperty("report");
        var text = report.ToString();
        Assert.Contains("Pioggia (mm)", text);
        Assert.Contains("Ascisse in ordine crescente.", text);
    }

    [Fact]
    public void AudioWaveCheckMeasuresPcmAndRefusesMalformedWave()
    {
        var path = Temp("tono.wav");
        File.WriteAllBytes(path, Wave(0.5));
        var wave = Ok(new { operation = "audio-wave-check", text = path }).GetProperty("wave");
        Assert.Equal(1, wave.GetProperty("channels").GetInt32());
        Assert.Equal(16000, wave.GetProperty("sampleRate").GetInt32());
        Assert.Equal(0.5, wave.GetProperty("durationSeconds").GetDouble(), 3);
        // Byte 34 is the bits-per-sample field of this header. Setting 12 bits there disagrees
        // with the 2-byte block alignment, so the file must be refused.
        var broken = Wave(0.5); broken[34] = 12; // 12 bits per sample with a 2-byte block
        File.WriteAllBytes(path, broken);
        Assert.Contains("WAV PCM valido", Refused(new { operation = "audio-wave-check", text = path }));
    }

    [Fact]
    public void AudioPronunciationsCountRulesAndRefuseDuplicates()
    {
        // Each line is one term=reading rule, so two lines give a count of 2.
        Assert.Equal("2", Ok(new { operation = "audio-pronunciations", text = "ONU=o enne u\nS.p.A.=società per azioni" }).GetProperty("string").GetString());
        // ONU and onu differ only in case, and the engine must treat them as one term and refuse
        // the duplicate.
        Refused(new { operation = "audio-pronunciations", text = "ONU=uno\nonu=due" });
    }

    [Fact]
    public void AudioPlanThenDaisyBookFromTwoWaveSegments()
    {
        var document = Ok(new { operation = "decode", format = "txt", data = Convert.ToBase64String("Primo paragrafo.\n\nSecondo paragrafo."u8.ToArray()), title = "Prova" }).GetProperty("document");
        var plan = Ok(new { operation = "audio-plan", snapshot = document.GetProperty("snapshot").GetString(), expectedModelSha256 = document.GetProperty("modelSha256").GetString(), audioSpec = new { forDaisy = true } });
        var items = plan.GetProperty("items").GetArrayLength();
        // The longest utterance is the second paragraph, 18 characters against 16 for the first.
        Assert.Equal("Secondo paragrafo.".Length, plan.GetProperty("maximumUtteranceCharacters").GetInt32());
        // Temp makes a fresh folder, and only its path is kept as the place to write the WAV
        // files.
        var folder = Path.GetDirectoryName(Temp("x"))!;
        // Files are named p00001.wav upward, and segment i lasts 0.25 × i seconds, so each clip
        // has a distinct length.
        for (var i = 1; i <= items; i++) File.WriteAllBytes(Path.Combine(folder, $"p{i:D5}.wav"), Wave(0.25 * i));
        // The DAISY build uses the prepared model and hash from the plan, not the original
        // snapshot.
        var book = Ok(new { operation = "audio-daisy-build", snapshot = plan.GetProperty("preparedModel").GetString(), expectedModelSha256 = plan.GetProperty("preparedModelSha256").GetString(), daisySpec = new { inputDirectory = folder } });
        Assert.Equal(items, book.GetProperty("segments").GetInt32());
        using var zip = ZipFile.OpenRead(book.GetProperty("packagePath").GetString()!);
        XNamespace x = "http://www.w3.org/1999/xhtml";
        var ncc = XDocument.Load(zip.GetEntry("ncc.html")!.Open());
        // The NCC file is XHTML, and its dc:format meta must name Daisy 2.02.
        Assert.Equal("Daisy 2.02", ncc.Descendants(x + "meta").Single(m => (string?)m.Attribute("name") == "dc:format").Attribute("content")!.Value);
        var smil = XDocument.Load(zip.GetEntry("book.smil")!.Open());
        var clips = smil.Descendants("audio").ToArray();
        Assert.Equal(items, clips.Length);
        // The first clip is p00001.wav of 0.25 s, so it ends at npt=0.250s. The last clip's source
        // is the file for the last item.
        Assert.Equal("npt=0.250s", clips[0].Attribute("clip-end")!.Value);
        Assert.Equal($"p{items:D5}.wav", clips[^1].Attribute("src")!.Value);
    }
}
