/*
 * Builds a cleanup preview of OCR prose without writing anything. The text is normalized to LF and
 * split into lines, repeated blanks can be collapsed, and wrapped lines are rejoined with a space
 * or, across a hyphen, with nothing. Each edit is logged as an OcrCleanupChange with its source
 * line and its offset in the result. IsStructuralLine picks out blank, numeric, list, heading,
 * page-marker and uppercase lines, which keep their line break.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Talbelix.Documenti.Core;

/// <summary>Anteprima immutabile e non scrive nulla fino all'operazione esplicita di salvataggio.</summary>
public sealed record OcrCleanupPreview(
    string OriginalText,
    string ResultText,
    IReadOnlyList<OcrCleanupChange> Changes,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Compares against the untouched source, so a text whose only edit is CRLF-to-LF still counts
    /// as changed.
    /// </summary>
    public bool Changed => OriginalText != ResultText;
}

/// <summary>
/// Pulizia linguistica euristica per testo OCR in prosa. Non sostituisce la revisione
/// e non corregge ortografia, punteggiatura o parole inventate dall'OCR.
/// </summary>
public static class OcrTextCleanup
{
    public static OcrCleanupPreview Preview(string source, OcrCleanupOptions options, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        // Both limits are inclusive: at most 8,388,608 characters (2^23), and a minimum join
        // length from 10 to 500.
        if (source.Length > 8_388_608 || options.MinimumLineLength is < 10 or > 500)
            throw new ArgumentException("Testo oltre otto milioni di caratteri o lunghezza minima fuori dall'intervallo 10–500.");

        // CRLF is replaced before a lone CR, so each separator becomes exactly one LF and line
        // numbers stay the same.
        var normalized = source.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        // 100,000 separators already means 100,001 lines, so that count is rejected.
        if (normalized.Count(c => c == '\n') >= 100_000) throw new ArgumentException("Suddividere il testo: il limite è centomila righe per file.");

        var changes = new List<OcrCleanupChange>();
        var warnings = new List<string> {
            "Proposte euristiche per prosa OCR: verificare ogni risultato. Titoli non riconosciuti, versi lunghi e paragrafi senza riga vuota possono essere uniti per errore.",
            "La correzione non riconosce parole errate o caratteri scambiati dall'OCR. I testi esportati usano UTF-8 e separatori di riga LF."
        };
        if (normalized != source) changes.Add(new OcrCleanupChange(0, "Separatori CRLF o CR normalizzati a LF, senza cambiare il numero delle righe."));
        if (options.Dehyphenate) warnings.Add("La rimozione dei trattini è una proposta senza dizionario: può alterare composti intenzionali. È limitata ai confini di riga candidati all'unione e richiede una verifica specifica.");

        var result = new StringBuilder(normalized.Length);
        var lines = normalized.Split('\n');
        var previous = "";
        for (var i = 0; i < lines.Length; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            var current = lines[i];
            // Tested on the raw line, before blanks are collapsed.
            var startsStructure = IsStructuralLine(current);
            var changedSpace = false;
            if (options.NormalizeSpaces)
            {
                var cleaned = Regex.Replace(current, "[ \\t]{2,}", " ");
                changedSpace = cleaned != current;
                current = cleaned;
            }
            // Trailing blanks of the previous raw line are ignored for both the length threshold
            // and the hyphen test.
            var prev = previous.TrimEnd(' ', '\t');
            var endsHyphen = prev.EndsWith('-') || prev.EndsWith('\u00AD');
            // Example: a long enough previous line ending in "bian-" followed by "ca e poi"
            // qualifies. Followed by "Ca", it does not qualify, so the hyphen-ended line stays on
            // its own line.
            var hyphenReunion = options.Dehyphenate && prev.Length > 1 && char.IsLetter(prev[^2]) && current.Length > 0 && char.IsLower(current[0]);
            if (i > 0 && options.JoinWrappedLines && !IsStructuralLine(previous) && !startsStructure && prev.Length >= options.MinimumLineLength && (!endsHyphen || hyphenReunion))
            {
                while (result.Length > 0 && result[^1] is '\t' or ' ') result.Length--;
                // Repeats the hyphen test on the text already written. When it passes, the hyphen
                // is cut and "bian" plus "ca" becomes "bianca".
                if (options.Dehyphenate && result.Length > 1 && result[^1] is '-' or '\u00AD' && char.IsLetter(result[^2]) && current.Length > 0 && char.IsLower(current[0]))
                {
                    result.Length--;
                    // ResultOffset marks where the current line's text begins in the result.
                    changes.Add(new OcrCleanupChange(i + 1, "Riga unita alla precedente rimuovendo il trattino: controllare la parola.") { ResultOffset = result.Length });
                }
                else
                {
                    result.Append(' ');
                    changes.Add(new OcrCleanupChange(i + 1, "Ritorno di riga sostituito con uno spazio: controllare il confine del paragrafo.") { ResultOffset = result.Length });
                }
            }
            else if (i > 0) result.Append('\n');
            if (changedSpace) changes.Add(new OcrCleanupChange(i + 1, "Spazi o tabulazioni ripetuti ridotti a uno spazio.") { ResultOffset = result.Length });
            result.Append(current);
            // The raw line is stored so the next structural and length tests see the original
            // text, not the collapsed form.
            previous = lines[i];
        }
        return new OcrCleanupPreview(source, result.ToString(), changes.AsReadOnly(), warnings.AsReadOnly());
    }

    internal static bool IsStructuralLine(string line) =>
        string.IsNullOrWhiteSpace(line) || char.IsWhiteSpace(line[0]) ||
        !line.Any(char.IsLetter) ||
        Regex.IsMatch(line.Trim(), @"^\d+(?:[.,]\d+)*(?:[oaºª°])?$", RegexOptions.CultureInvariant) ||
        Regex.IsMatch(line.Trim(), @"^(?:pag(?:ina)?\.?|p\.)\s*\d+(?:\s*[/–-]\s*\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
        Regex.IsMatch(line, @"^(?:[-*•]|\d+[.)]|[a-zA-Z][.)])\s", RegexOptions.CultureInvariant) ||
        Regex.IsMatch(line, @"^(?:capitolo|parte|sezione|appendice|indice|sommario|chapter)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
        line.Any(char.IsLetter) && !line.Any(char.IsLower);
}

/// <summary>
/// A file can be accepted only when it has no error and its preview actually changed the text. A
/// null preview gives false.
/// </summary>
public sealed record OcrBatchFile(int Index, string SourcePath, string SourceSha256, OcrCleanupPreview? Preview, string? Error)
{ public bool CanAccept => Error is null && (Preview?.Changed ?? false); }

public sealed record OcrBatchPreview(OcrCleanupOptions Options, IReadOnlyList<OcrBatchFile> Files);
public sealed record OcrBatchSavedFile(int Index, string SourcePath, string SourceSha256, string OutputPath, string OutputSha256, int ChangeCount, string? Error);
public sealed record OcrBatchSaveResult(string Directory, IReadOnlyList<OcrBatchSavedFile> Files, string ReportPath);
