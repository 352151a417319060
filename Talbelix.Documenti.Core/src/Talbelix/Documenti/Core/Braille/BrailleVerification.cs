/*
 * Runs self-checks for the Braille pipeline that throw InvalidOperationException at the first
 * failure and otherwise return Italian summary lines. RunManagedChecks needs no native library: it
 * exercises input encoding, source-text validation, output decoding and rejection of implicit or
 * missing components. RunNativeChecks performs real translations with a supplied configuration and
 * checks paragraph structure, output range, the table report and hash-manifest enforcement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talbelix.Documenti.Core.Braille;

public static class BrailleVerification
{
    public static IReadOnlyList<string> RunManagedChecks()
    {
        var lines = new List<string>();
        // The second argument is the widechar size in bytes. "Aè" is two UTF-16 units, so it takes
        // 4 bytes at size 2 and 8 bytes at size 4; the emoji is a surrogate pair, yet it takes one
        // 4-byte unit.
        Assert(LibLouisNative.EncodeInput("Aè", 2).Length is 4, "widechar16 counts UTF-16 units");
        Assert(LibLouisNative.EncodeInput("Aè", 4).Length is 8, "widechar32 counts scalars");
        Assert(LibLouisNative.EncodeInput("😀", 4).Length is 4, "supplementary scalar uses one widechar32");
        // A lone high surrogate, a NUL and a tab must each raise BraillePreparationException; the
        // call after them shows that CRLF, LF, è and a supplementary character are accepted.
        Assert(() => BraillePreparationService.ValidateSourceText("\uD800"), "invalid Unicode rejected");
        Assert(() => BraillePreparationService.ValidateSourceText("a\0b"), "embedded NUL rejected");
        Assert(() => BraillePreparationService.ValidateSourceText("a\tb"), "tab requires explicit conversion");
        BraillePreparationService.ValidateSourceText("a\r\n\nè😀");
        lines.Add("Unicode valido, UTF-16/32 e caratteri di controllo verificati.");
        // U+2801 encoded at either size must decode to the single cell ⠁, while a plain letter
        // must be rejected.
        Assert(LibLouisNative.DecodeBraille(BitConverter.GetBytes((ushort)0x2801), 2) == "⠁", "widechar16 Braille decoding");
        Assert(LibLouisNative.DecodeBraille(BitConverter.GetBytes(0x2801u), 4) == "⠁", "widechar32 Braille decoding");
        Assert(() => LibLouisNative.DecodeBraille(BitConverter.GetBytes((ushort)'A'), 2), "non-Braille output rejected");
        // Relative library and table paths must be refused rather than resolved by searching.
        Assert(() => new BraillePreparationService().Prepare("ciao", new LibLouisConfiguration("relative.dll", "", "relative-tables", "", new Dictionary<string, string>(), "it-it-comp6.utb")), "implicit discovery rejected");
        // The directory name includes a fresh GUID so that it does not exist, and
        // CreateConfiguration must return null for it.
        Assert(BundledBraille.CreateConfiguration(Path.Combine(Path.GetTempPath(), "talbelix-missing-" + Guid.NewGuid())) is null, "missing bundled component remains unavailable without native load");
        lines.Add("Decodifica native e rifiuto dipendenze implicite verificati.");
        return lines;
    }

    public static IReadOnlyList<string> RunNativeChecks(LibLouisConfiguration configuration)
    {
        var service = new BraillePreparationService();
        // The input has three newlines and an empty second line, and the output must keep both.
        BraillePreview actual = service.Prepare("Ciao, città 123.\n\nSecondo paragrafo.\n", configuration);
        Assert(actual.UnicodeText.Count(c => c == '\n') == 3, "paragraph/terminal newline preserved");
        Assert(actual.UnicodeText.Split('\n')[1] == "", "blank paragraph preserved");
        Assert(actual.UnicodeText.All(c => c == '\n' || (c >= 0x2800 && c <= 0x28FF)), "output is Unicode Braille");
        Assert(actual.UnicodeText.Split('\n')[0].Length > 0, "nonempty translation");
        Assert(actual.Report.Tables.Any(t => t.FileName == "it-it-comp6.utb" && t.Sha256.Length == 64), "table hash reported");
        Assert(service.Prepare("", configuration).UnicodeText.Length == 0, "empty document remains empty");
        Assert(() => service.Prepare("a\u200Bb", configuration), "zero-width unsupported scalar is not silently omitted");
        // A hundred words must come back as a single line, with no newline inserted.
        Assert(!service.Prepare(string.Join(" ", Enumerable.Repeat("parola", 100)), configuration).UnicodeText.Contains('\n'), "no arbitrary wrapping or indicator splitting");
        // A changed main-table hash must stop translation.
        LibLouisConfiguration altered = configuration with { MainTableSha256 = new string('0', 64) };
        Assert(() => service.Prepare("ciao", altered), "unexpected table hash rejected");
        // A manifest that lists only the main table must also fail, because included tables then
        // have no listed hash.
        var incomplete = new Dictionary<string, string> { ["it-it-comp6.utb"] = configuration.MainTableSha256 };
        Assert(() => service.Prepare("ciao", configuration with { TableSha256 = incomplete }), "unlisted includes cannot use system fallback");
        return [$"Traduzione reale verificata: Liblouis {actual.Report.LibraryVersion}, widechar {actual.Report.NativeCharacterSize} byte.", "Paragrafi, documento vuoto, assenza di tagli e blocco manifest incompleto verificati.", "Verifica tecnica soltanto: qualità della trascrizione italiana, stampanti e lettura tattile non validate."];
    }

    /// <summary>
    /// Fails the run with the check's name when the condition is false.
    /// </summary>
    static void Assert(bool ok, string name) { if (!ok) throw new InvalidOperationException($"Braille verification failed: {name}"); }
    /// <summary>
    /// Passes only if the action throws BraillePreparationException. Returning normally fails the
    /// check, and any other exception propagates unchanged.
    /// </summary>
    static void Assert(Action action, string name)
    {
        try { action(); }
        catch (BraillePreparationException) { return; }
        throw new InvalidOperationException($"Expected safe rejection: {name}");
    }
}
