/*
 * Validates, loads, saves and exports a plain-text math worksheet of at most 120 lines of 512
 * characters. Every path goes through Normalize, which turns line endings into \n and rejects
 * control characters and invalid Unicode. ExportDocx turns each non-blank line into a Word
 * equation. Describe and Calculate work on one line and treat chemical notation apart from math.
 */
using System;
using System.Linq;
using System.Text;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Core;

public static class MathWorksheet
{
    /// <summary>
    /// MaximumTextLength is 120 lines of 512 characters plus 119 separators, which is 61559.
    /// </summary>
    public const int MaximumRows = 120, MaximumRowLength = 512, MaximumFileBytes = 250_000, MaximumTextLength = MaximumRows * (MaximumRowLength + 1) - 1;
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    public static string Normalize(string source)
    {
        System.ArgumentNullException.ThrowIfNull(source);
        // This early bound allows two extra characters per line for CRLF endings before they are
        // converted.
        if (source.Length > MaximumRows * (MaximumRowLength + 2)) throw new System.ArgumentException("Il foglio è troppo lungo. Usa al massimo 120 righe.");
        // The count is discarded; the strict encoder throws on unpaired surrogates.
        Utf8.GetByteCount(source);
        string text = source.Replace("\r\n", "\n", System.StringComparison.Ordinal).Replace('\r', '\n');
        // With 119 newlines the text has 120 lines, so one more newline adds a 121st line even if
        // it is empty.
        if (text.Count(character => character == '\n') >= MaximumRows || text.Split('\n').Any(line => line.Length > MaximumRowLength) || text.Any(character => char.IsControl(character) && character is not ('\n' or '\t')))
            throw new System.ArgumentException("Usa al massimo 120 righe di 512 caratteri, senza caratteri di controllo.");
        return text;
    }
    public static string Read(byte[] data)
    {
        System.ArgumentNullException.ThrowIfNull(data);
        if (data.Length > MaximumFileBytes) throw new System.ArgumentException("File di svolgimento troppo grande.");
        // A leading UTF-8 byte order mark is skipped; invalid bytes make the strict decoder throw.
        int start = data.AsSpan().StartsWith(new byte[] { 0xef, 0xbb, 0xbf }) ? 3 : 0;
        return Normalize(Utf8.GetString(data.AsSpan(start)));
    }
    public static byte[] Save(string text) => Utf8.GetBytes(Normalize(text));
    public static byte[] ExportDocx(string text)
    {
        string[] lines = Normalize(text).Split('\n');
        var paragraphs = new System.Collections.Generic.List<Paragraph>(lines.Length);
        bool hasFormula = false;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // Blank lines are kept as empty paragraphs, so the exported paragraphs match the
            // worksheet's line spacing.
            if (string.IsNullOrWhiteSpace(line)) { paragraphs.Add(new("", ParagraphStyle.Normal)); continue; }
            // Chemical notation is refused, as is a formula whose MathML cannot be recovered as an
            // inline span. Either message is rethrown with the 1-based row in front, as in Riga 3.
            try
            {
                if (ItalianChemicalNotation.DescribeFormula(line) is not null) throw new BraillePreparationException("Usa Leggi passaggio per questa notazione e salvala nel foglio di testo. L’esportazione come equazione Word è per le formule matematiche.");
                InlineSpan formula = DocumentMath.TryRecoverSpan(ItalianMathBraille.MathMlOf(line), false) ?? throw new BraillePreparationException("La formula non può essere salvata come equazione Word senza perdere la struttura.");
                paragraphs.Add(new(formula.Text, ParagraphStyle.Normal) { Runs = [formula] }); hasFormula = true;
            }
            catch (BraillePreparationException error) { throw new BraillePreparationException($"Riga {i + 1}. {error.Message}"); }
        }
        // A sheet of only blank lines has no formula and is refused.
        if (!hasFormula) throw new BraillePreparationException("Inserisci almeno una formula prima di esportare.");
        using var stream = new System.IO.MemoryStream();
        DocumentFormats.ExportDocx(new("Foglio di svolgimento", "", paragraphs), stream);
        return stream.ToArray();
    }
    public static string Describe(string line)
    { line = One(line); return ItalianChemicalNotation.DescribeFormula(line) ?? ItalianMathBraille.SpokenReadingOf(line); }
    public static string Calculate(string line)
    { line = One(line); if (ItalianChemicalNotation.DescribeFormula(line) is not null) throw new System.InvalidOperationException("Per leggere o verificare questa notazione usa Leggi passaggio. Il calcolo è riservato alle espressioni numeriche."); return ItalianMathBraille.EvaluateToText(line); }
    /// <summary>
    /// Checks one non-blank line and returns it unchanged. Normalize is called only for its control
    /// and encoding checks.
    /// </summary>
    static string One(string line) { if (string.IsNullOrWhiteSpace(line) || line.Length > MaximumRowLength || line.Any(character => character is '\r' or '\n')) throw new System.ArgumentException("Scegli una sola riga del foglio, con una formula da leggere."); Normalize(line); return line; }
}
