/*
 * Drives the engine's braille operations end to end through JSON requests and checks their
 * replies. Document tests first decode plain text to get a snapshot and its model SHA-256, and
 * then send that pair with each later preview, preparation, volume, proof and reading-copy
 * request. Ready BRF and PEF data are built in memory and sent base64-encoded. The table checks
 * run on the Braille folder beside the test assembly, or on a temporary copy of it. Ok fails the
 * test, showing the whole reply, unless the exit code is 0 and the reply's ok flag is true.
 */
using System.Text;
using System.Text.Json;
using Talbelix.Documenti.Core.Braille;
using Xunit;

namespace Talbelix.Tests;

/// <summary>Braille jobs (6, 7, 8 and reading-copy) through the Mac engine on the bundled liblouis profile.</summary>
public class BrailleTests
{
    /// <summary>
    /// Two paragraphs separated by a blank line, mixing accented letters, an apostrophe, digits and
    /// punctuation, so translation meets more than plain letters.
    /// </summary>
    const string Italian = "Perché l'Italia è bella?\n\nCiao, città 123. Il caffè è pronto.";

    /// <summary>
    /// File and text data travel in requests as base64 of the UTF-8 bytes.
    /// </summary>
    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    static JsonElement Ok(object request)
    {
        var (code, reply) = Engine.Run(request);
        // The reply text is the failure message, so a refused request shows the engine's own
        // error.
        Assert.True(code == 0 && reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply;
    }

    /// <summary>
    /// Decoding as txt yields the snapshot and hash that later operations take as snapshot and
    /// expectedModelSha256.
    /// </summary>
    static (string Snapshot, string Sha) Document(string text)
    {
        var document = Ok(new { operation = "decode", format = "txt", data = B64(text) }).GetProperty("document");
        return (document.GetProperty("snapshot").GetString()!, document.GetProperty("modelSha256").GetString()!);
    }

    /// <summary>
    /// True only when the text has at least one non-blank cell and every character is a newline or
    /// in U+2800–U+28FF; the blank cell U+2800 alone is not enough. Example: "⠀\n" fails, "⠁⠀"
    /// passes.
    /// </summary>
    static bool IsCells(string text) => text.Any(c => c is > '\u2800' and <= '\u28ff') && text.All(c => c is '\n' or >= '\u2800' and <= '\u28ff');

    /// <summary>A BRF of two 40 × 25 pages, each row padded, pages split by form feed.</summary>
    static string Brf() => B64(string.Join("\f", Enumerable.Range(1, 2).Select(page =>
        string.Join("\r\n", Enumerable.Range(1, 25).Select(row => (row == 1 ? $"PAGE #{(char)('A' + page - 1)}" : "").PadRight(40))))));

    /// <summary>
    /// One volume holding two sections and three pages: the first section has a page with one row
    /// plus an empty page, and the second has one page. The later counts and the section-2 extract
    /// depend on this shape.
    /// </summary>
    const string Pef = "<pef xmlns='http://www.daisy.org/ns/2008/pef' version='2008-1'><head><meta xmlns:dc='http://purl.org/dc/elements/1.1/'><dc:identifier>urn:test:braille</dc:identifier><dc:format>application/x-pef+xml</dc:format><dc:title>Prova</dc:title></meta></head><body><volume cols='40' rows='25' rowgap='0' duplex='false'><section><page><row>⠁⠃⠉</row></page><page/></section><section><page><row>⠙⠑</row></page></section></volume></body></pef>";

    [Fact]
    public void ConfigurationBundledAndProbeLoadRealLiblouis()
    {
        var bundled = Ok(new { operation = "braille-configuration", format = "bundled" });
        Assert.Equal("talbelix-it6.utb", bundled.GetProperty("configuration").GetProperty("mainTableFileName").GetString());
        // The bundled configuration lists a hash for eight table files, so adding or removing a
        // bundled table changes this count.
        Assert.Equal(8, bundled.GetProperty("configuration").GetProperty("tableSha256").EnumerateObject().Count());
        // The probe loads the native library, and the pattern accepts any 3.x.y version in its
        // proof line.
        Assert.Matches(@"Liblouis 3\.\d+\.\d+; carattere nativo 4 byte", Ok(new { operation = "braille-configuration", format = "probe" }).GetProperty("proof").GetString());
    }

    [Fact]
    public void SimplePreviewTurnsItalianTextIntoCells()
    {
        var (snapshot, sha) = Document(Italian);
        var preview = Ok(new { operation = "braille-simple-preview", snapshot, expectedModelSha256 = sha }).GetProperty("preview");
        Assert.True(IsCells(preview.GetProperty("braille").GetString()!));
        // The leading cells are fixed by the bundled table, so changing the table changes this
        // expectation.
        Assert.StartsWith("⠨⠏⠑⠗⠉⠓⠿", preview.GetProperty("braille").GetString());
    }

    [Fact]
    public void PrepareVolumesAndProofPaginateADocument()
    {
        // Sixty long paragraphs yield more than two braille pages, which also lets a two-page
        // volume limit produce several volumes.
        var (snapshot, sha) = Document(string.Join("\n\n", Enumerable.Range(1, 60).Select(n => $"Paragrafo {n}: il caffè della città è pronto, perché oggi è festa.")));
        var prepared = Ok(new { operation = "braille-prepare", snapshot, expectedModelSha256 = sha }).GetProperty("result");
        Assert.True(prepared.GetProperty("pages").GetInt32() > 2);
        Assert.NotEmpty(Convert.FromBase64String(prepared.GetProperty("brf").GetString()!));
        // The prepared project must be accepted back; only success is checked.
        Ok(new { operation = "braille-project-open", data = prepared.GetProperty("project").GetString() });
        // Options are saved without a document and then loaded against one; the header must come
        // back unchanged.
        var model = Ok(new { operation = "braille-model-save", brailleOptions = new { header = "Prova" } }).GetProperty("data").GetString();
        Assert.Equal("Prova", Ok(new { operation = "braille-model-load", snapshot, expectedModelSha256 = sha, data = model }).GetProperty("result").GetProperty("options").GetProperty("header").GetString());
        var volumes = Ok(new { operation = "braille-volumes", snapshot, expectedModelSha256 = sha, volumePageLimit = 2 }).GetProperty("result");
        Assert.True(volumes.GetProperty("volumeCount").GetInt32() > 1);
        var proof = Ok(new { operation = "braille-proof", snapshot, expectedModelSha256 = sha }).GetProperty("result");
        // The proof comes back as base64 HTML, matched without regard to case.
        Assert.Contains("<html", Encoding.UTF8.GetString(Convert.FromBase64String(proof.GetProperty("proof").GetString()!)), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void ReadingCopyLinearizesTheDocument()
    {
        var (snapshot, sha) = Document(Italian);
        var copy = Ok(new { operation = "reading-copy", snapshot, expectedModelSha256 = sha }).GetProperty("document");
        Assert.Contains(copy.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.StartsWith("Copia in ordine di lettura"));
    }

    [Fact]
    public void ReadyBrailleOpensBrfAndPefAndTheirParts()
    {
        // Brf() makes two form-feed-separated pages, hence pageCount 2. Row 1 of page 1 is PAGE
        // #A, so the unicode output starts with that row's cells.
        var brf = Ok(new { operation = "ready-braille", format = "brf", data = Brf() });
        Assert.Equal(2, brf.GetProperty("pageCount").GetInt32());
        Assert.StartsWith("⠏⠁⠛⠑⠀⠼⠁", brf.GetProperty("unicode").GetString());
        var pef = Ok(new { operation = "ready-braille", format = "pef", data = B64(Pef) });
        Assert.Contains("1 volumi, 2 sezioni, 3 pagine", pef.ToString());
        // Only section 2 holds the page with ⠙⠑, so extracting volume 1, section 2 must contain
        // those cells.
        var part = Ok(new { operation = "extract-pef-part", data = B64(Pef), pefPart = new { volume = 1, section = 2 } });
        Assert.Contains("⠙⠑", Encoding.UTF8.GetString(Convert.FromBase64String(part.GetProperty("dataBase64").GetString()!)));
        // The booklet uses the same 40 × 25 geometry as the pages Brf() builds.
        Assert.True(Ok(new { operation = "prepare-booklet", format = "brf", data = Brf(), bookletOptions = new { cellsPerLine = 40, linesPerPage = 25 } }).GetProperty("totalSheets").GetInt32() >= 1);
    }

    [Fact]
    public void PrinterJobAndHandoffFromAReadyBrf()
    {
        Assert.Contains("index-basic-d-v5", Ok(new { operation = "printer-catalog" }).ToString());
        var device = new { modelId = "manual", paperWidthMm = 280, paperHeightMm = 300, cellsPerLine = 40, linesPerPage = 25, encoding = 1, configurationConfirmed = true };
        var job = Ok(new { operation = "printer-prepare", printerSpec = new { mode = "job", device, readyData = Brf(), readyFormat = "brf" } });
        Assert.True(job.GetProperty("canSubmit").GetBoolean(), job.ToString());
        var file = device with { modelId = "viewplus-delta-manual-2020may" };
        var handoff = Ok(new { operation = "printer-prepare", printerSpec = new { mode = "handoff", device = file, readyData = Brf(), readyFormat = "brf" } });
        Assert.True(handoff.GetProperty("canSubmit").GetBoolean(), handoff.ToString());
        // One cover sheet in PEF form is requested; the file name and the first warning are
        // checked.
        var cover = Ok(new { operation = "printer-cover-protection", printerSpec = new { mode = "job", device }, coverSheetCount = 1, format = "pef" });
        Assert.EndsWith(".pef", cover.GetProperty("fileName").GetString());
        Assert.StartsWith("Un foglio di protezione", cover.GetProperty("warnings")[0].GetString());
    }

    [Fact]
    public void VerificationChecksPassOnTheBundledProfile()
    {
        Assert.NotEmpty(BrailleVerification.RunManagedChecks());
        // CreateConfiguration gives null when no profile is found in the folder, which is turned
        // into a failure here.
        var configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory) ?? throw new InvalidOperationException("Profilo Braille incluso assente.");
        Assert.Contains("Liblouis 3.", BrailleVerification.RunNativeChecks(configuration)[0]);
    }

    [Fact]
    public void ChangedTableAndNulSourceAreRefused()
    {
        // The bundled tree is copied so that a table can be altered without touching the test
        // output; finally deletes the copy recursively.
        var copy = Directory.CreateTempSubdirectory("talbelix-braille-");
        try
        {
            foreach (var file in Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "Braille"), "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(copy.FullName, "Braille", Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "Braille"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
            var configuration = BundledBraille.CreateConfiguration(copy.FullName)!;
            var service = new BraillePreparationService();
            // A NUL in the source text is refused before any table is changed.
            Assert.Throws<BraillePreparationException>(() => service.Prepare("a\0b", configuration));
            File.AppendAllText(Path.Combine(copy.FullName, "Braille", "tables", "it-it-comp6.utb"), "\n# modificata\n");
            // The configuration was built before the table changed, yet Prepare refuses with a
            // hash message. So table bytes are checked when preparing, not only when the
            // configuration is created.
            Assert.Contains("Hash SHA-256 diverso", Assert.Throws<BraillePreparationException>(() => service.Prepare("ciao", configuration)).Message);
        }
        finally { copy.Delete(true); }
        // Engine.Run is called directly because Ok would fail the test on the expected refusal.
        var (code, reply) = Engine.Run(new { operation = "ready-braille", format = "unicode", data = B64("⠁\0⠃") });
        Assert.Equal(1, code);
        Assert.False(reply.GetProperty("ok").GetBoolean());
    }
}
