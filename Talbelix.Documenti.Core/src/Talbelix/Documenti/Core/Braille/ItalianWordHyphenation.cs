/*
 * Proposes syllable breaks for one Italian word as character indices where the second part begins.
 * The word is lower-cased and scanned from vowel to vowel. Each run of consonants between two
 * vowels is split so the longest permitted onset cluster moves to the next syllable; otherwise
 * only the last consonant does. Adjacent vowels never get a break.
 */
using System.Text;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Deterministic italian syllabification profile. It only proposes consonant-safe breaks:
/// callers remain responsible for accepting or rejecting a proposal by translating candidates.
/// </summary>
public static class ItalianWordHyphenation
{
    public const string ProfileId = "it-consonant-safe-1";

    public static IReadOnlyList<int> BreakPositions(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        // Words outside 5 to 128 characters, not in NFC, with letters outside the Italian set or
        // with a capital past the first character get an empty list, not an error.
        if (word.Length is < 5 or > 128 || !word.IsNormalized(NormalizationForm.FormC)
            || word.Any(character => !IsItalianLetter(character))
            || word.Skip(1).Any(char.IsUpper))
        {
            return Array.Empty<int>();
        }

        var folded = word.ToLowerInvariant();
        var positions = new List<int>();
        var previousVowel = -1;
        for (var index = 0; index < folded.Length; index++)
        {
            if (!IsVowel(folded[index]))
            {
                continue;
            }
            if (previousVowel >= 0 && index > previousVowel + 1)
            {
                var start = previousVowel + 1;
                var count = index - start;
                // A single consonant stays with the following vowel; so does the longest
                // allowed cluster of up to four consonants.
                var breakIndex = index - 1;
                // For "gatto" the run is "tt"; a two-letter cluster of equal letters is never
                // allowed, so the break stays at 3, giving "gat-to".
                for (var length = Math.Min(count, 4); length >= 2; length--)
                {
                    if (IsAllowedCluster(folded.AsSpan(index - length, length)))
                    {
                        breakIndex = index - length;
                        break;
                    }
                }
                // At least two characters must remain on each side; in "maestro" the run "str" is
                // allowed, so the break is 3, giving "mae-stro".
                if (breakIndex >= 2 && word.Length - breakIndex >= 2 && breakIndex >= start)
                {
                    positions.Add(breakIndex);
                }
            }
            previousVowel = index;
        }
        return positions.AsReadOnly();
    }

    private static bool IsVowel(char value) => "aeiouàèéìíòóùú".Contains(value);
    private static bool IsItalianLetter(char value) => "abcdefghilmnopqrstuvzàèéìíòóùú".Contains(char.ToLowerInvariant(value));

    /// <summary>
    /// Two letters form an onset when they are distinct and start with s, are ch, gh, gn or gl, or
    /// are one of b c d f g p t v followed by l or r. Longer clusters need a leading s, a second
    /// letter other than s, and an allowed remainder.
    /// </summary>
    private static bool IsAllowedCluster(ReadOnlySpan<char> cluster)
    {
        if (cluster.Length == 2)
        {
            return cluster[0] != cluster[1] && (cluster[0] == 's'
                || cluster.SequenceEqual("ch") || cluster.SequenceEqual("gh")
                || cluster.SequenceEqual("gn") || cluster.SequenceEqual("gl")
                || ("bcdfgptv".Contains(cluster[0]) && cluster[1] is 'l' or 'r'));
        }
        return cluster.Length is 3 or 4 && cluster[0] == 's' && cluster[1] != 's'
            && IsAllowedCluster(cluster[1..]);
    }
}
