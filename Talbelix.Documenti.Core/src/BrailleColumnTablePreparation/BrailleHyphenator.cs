/*
 * Finds hyphenation points inside an already translated braille line by translating the source
 * again through liblouis in whitespace-delimited runs. Hyphenate splits the text and asks
 * TranslateToken for each run's cells and break offsets. It then shifts those offsets by the
 * number of cells already joined. TranslateToken trims punctuation and takes the Italian syllable
 * breaks or an exception-list entry. It keeps a break only when translating character by character
 * reproduces the run's cells. Run and single-character translations are cached for the instance's
 * lifetime, and the braille hyphen is resolved once, on first use.
 */
using System.Text;
using Talbelix.Documenti.Core.Braille;

namespace BrailleColumnTablePreparation;

/// <summary>
/// Maps italian syllable breaks onto translated braille cells, keeping only the breaks
/// that the per-character translation confirms.
/// </summary>
internal sealed class BrailleHyphenator(
    LibLouisNative louis,
    string table,
    IReadOnlyDictionary<string, IReadOnlyList<int>> exceptions)
{
    private const string TrimmedPunctuation = ".,;:!?()[]«»\"“”";

    private readonly Dictionary<string, HyphenationToken> _tokens = new(StringComparer.Ordinal);
    private readonly Dictionary<char, string> _characters = new();
    private char? _hyphen;

    internal HyphenationLine Hyphenate(string source, string cells)
    {
        // The hyphen cell is translated once and must be a single non-blank cell, U+2800 being the
        // empty cell; otherwise hyphenation is refused outright.
        if (_hyphen is null)
        {
            var hyphen = louis.Translate("-", table);
            if (hyphen.Length != 1 || hyphen[0] == '\u2800')
            {
                throw new BraillePreparationException("Il profilo di sillabazione richiede un trattino Braille univoco di una cella.");
            }
            _hyphen = hyphen[0];
        }
        var joined = new StringBuilder();
        var points = new List<int>();
        int end;
        // Runs alternate between whitespace and non-whitespace, so "ab  cd" yields "ab", "  " and
        // "cd", each translated on its own.
        for (var start = 0; start < source.Length; start = end)
        {
            end = start + 1;
            var whitespace = char.IsWhiteSpace(source[start]);
            while (end < source.Length && char.IsWhiteSpace(source[end]) == whitespace)
            {
                end++;
            }
            var token = TranslateToken(source[start..end]);
            points.AddRange(token.Points.Select(point => joined.Length + point));
            joined.Append(token.Cells);
        }
        // Offsets are only meaningful if translating run by run gives exactly the line's own
        // cells; any difference drops every break but still returns the line.
        if (joined.ToString() != cells)
        {
            points.Clear();
        }
        return new HyphenationLine(cells, points.AsReadOnly(), _hyphen.Value);
    }

    private HyphenationToken TranslateToken(string token)
    {
        if (_tokens.TryGetValue(token, out var cached))
        {
            return cached;
        }
        // The run cache is capped at 32768 distinct entries; beyond that the whole preparation
        // fails rather than hyphenating partially.
        if (_tokens.Count >= 32768)
        {
            throw new BraillePreparationException("Troppi termini distinti per il profilo di sillabazione. Suddividere il documento o disattivare la sillabazione; nessuna esportazione parziale.");
        }
        var cells = louis.Translate(token, table);
        var start = 0;
        var end = token.Length;
        while (start < end && TrimmedPunctuation.Contains(token[start]))
        {
            start++;
        }
        while (end > start && TrimmedPunctuation.Contains(token[end - 1]))
        {
            end--;
        }
        var word = token[start..end];
        var breaks = ItalianWordHyphenation.BreakPositions(word);
        // An exception entry, looked up by the lower-cased word, replaces the computed breaks only
        // for NFC words of 2 to 128 characters with no capital after the first.
        if (word.Length is >= 2 and <= 128 && word.IsNormalized(NormalizationForm.FormC)
            && !word.Skip(1).Any(char.IsUpper)
            && exceptions.TryGetValue(word.ToLowerInvariant(), out var exception))
        {
            breaks = exception;
        }
        var points = new List<int>();
        if (breaks.Count > 0)
        {
            var characterCells = new StringBuilder();
            var offsets = new int[token.Length + 1];
            for (var index = 0; index < token.Length; index++)
            {
                offsets[index] = characterCells.Length;
                if (!_characters.TryGetValue(token[index], out var translated))
                {
                    _characters[token[index]] = translated = louis.Translate(token[index].ToString(), table);
                }
                characterCells.Append(translated);
            }
            offsets[token.Length] = characterCells.Length;
            // Character offsets only line up with the run's cells when each character translates
            // on its own; a contraction spanning characters makes the two strings differ, and then
            // no break is kept.
            if (characterCells.ToString() == cells)
            {
                foreach (var position in breaks)
                {
                    // Positions count from the trimmed word, so start is added to index the full
                    // token; breaks at either end of the run or beside a blank cell are discarded.
                    var offset = offsets[start + position];
                    if (offset > 0 && offset < cells.Length && cells[offset - 1] != '\u2800' && cells[offset] != '\u2800')
                    {
                        points.Add(offset);
                    }
                }
            }
        }
        var result = new HyphenationToken(cells, points.AsReadOnly());
        _tokens.Add(token, result);
        return result;
    }

    private sealed record HyphenationToken(string Cells, IReadOnlyList<int> Points);
}
