/*
 * Offers text tools on strings of up to two million UTF-16 units: search, replacement and sorting
 * previews, case conversion, statistics, scalar inspection and a line diff. Every public method
 * first calls RequireText. Regular expressions are built by Pattern with a shared 250 ms timeout.
 * Previews return the original text next to the computed result and never change the input.
 * Line-based methods split text through Lines, which treats CRLF, CR and LF alike.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Talbelix.Documenti.Core;

public static class TextUtilities
{
    public const int MaxTextLength = 2_000_000;
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(250);
    private static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it-IT");
    private static void RequireText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length > MaxTextLength)
            throw new ArgumentException("Testo oltre il limite di due milioni di unità UTF-16.");
    }
    /// <summary>
    /// In literal mode the pattern is escaped, so "a.b" matches only that exact text.
    /// Case-insensitive matching uses invariant culture rules.
    /// </summary>
    private static Regex Pattern(
        string pattern,
        bool regularExpression,
        bool ignoreCase
    )
    {
        if (pattern.Length == 0 || pattern.Length > 4096)
            throw new ArgumentException("Espressione vuota o troppo lunga.");
        return new Regex(
            regularExpression ? pattern : Regex.Escape(pattern),
            RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : 0),
            Timeout);
    }
    public static IReadOnlyList<TextMatch> Find(
        string text,
        string pattern,
        bool regularExpression = false,
        bool ignoreCase = false,
        int maximumMatches = 10_000
    )
    {
        RequireText(text);
        if (maximumMatches is < 1 or > 10_000)
            throw new ArgumentOutOfRangeException(nameof(maximumMatches));
        var result = new List<TextMatch>();
        foreach (Match match in Pattern(pattern, regularExpression, ignoreCase).Matches(text))
        {
            result.Add(new TextMatch(match.Index, match.Length, match.Value));
            // The loop stops as soon as maximumMatches entries have been collected.
            if (result.Count == maximumMatches)
                break;
        }
        return result;
    }
    public static TextPreview ReplacePreview(
        string text,
        ReplacementRule rule
    ) => BatchReplacePreview(text, [rule]);
    public static TextPreview BatchReplacePreview(
        string text,
        IReadOnlyList<ReplacementRule> rules
    )
    {
        RequireText(text);
        if (rules.Count > 100)
            throw new ArgumentException("Massimo cento regole per anteprima.");
        var current = text;
        var warnings = new List<string>();
        foreach (var rule in rules)
        {
            if (rule.Replacement.Length > 4096)
                throw new ArgumentException("Sostituzione troppo lunga.");
            var regex = Pattern(rule.Pattern, rule.RegularExpression, rule.IgnoreCase);
            var count = 0;
            // Rules are applied in list order, and each rule runs on the output of the previous
            // one. When a rule passes 10,000 replacements, the exception thrown inside the
            // evaluator aborts the whole preview.
            string next = regex.Replace(current, match =>
            {
                if (++count > 10000)
                    throw new ArgumentException("Oltre diecimila sostituzioni: restringere la ricerca.");
                // Only regex mode expands substitutions such as "$1". Literal mode inserts the
                // replacement text verbatim.
                return rule.RegularExpression ? match.Result(rule.Replacement) : rule.Replacement;
            });
            // A replacement can grow the text, so the result is checked against the same length
            // limit as the input.
            RequireText(next);
            current = next;
            if (count > 0)
                warnings.Add($"Regola {warnings.Count + 1}: {count} corrispondenze sostituite.");
        }
        return new TextPreview(text, current, warnings);
    }
    public static string ConvertCase(
        string text,
        CaseConversion conversion,
        string culture = "it-IT"
    )
    {
        RequireText(text);
        CultureInfo info = CultureInfo.GetCultureInfo(culture);
        return conversion switch
        {
            CaseConversion.Upper => text.ToUpper(info),
            CaseConversion.Lower => text.ToLower(info),
            CaseConversion.Title => info.TextInfo.ToTitleCase(text.ToLower(info)),
            _ => throw new ArgumentOutOfRangeException(nameof(conversion))
        };
    }
    public static TextPreview SortLinesPreview(
        string text,
        bool descending = false,
        bool removeDuplicates = false,
        bool ignoreCase = true
    )
    {
        RequireText(text);
        var comparer = StringComparer.Create(Italian, ignoreCase);
        IEnumerable<string> lines = Lines(text);
        // Distinct keeps the first occurrence, and with ignoreCase "Casa" and "casa" collapse into
        // one line.
        if (removeDuplicates) lines = lines.Distinct(comparer);
        lines = descending
            ? lines.OrderByDescending(x => x, comparer)
            : lines.OrderBy(x => x, comparer);
        // Lines are rejoined with Environment.NewLine, so the original line endings are not kept.
        // A trailing newline leaves an empty line that sorts first: "b\na\n" becomes "", "a", "b".
        var result = string.Join(Environment.NewLine, lines);
        return new TextPreview(text, result,
            ["Righe ordinate secondo la lingua italiana" +
                (removeDuplicates ? ", con eliminazione dei duplicati." : ".")]);
    }
    public static TextStatistics Statistics(string text)
    {
        RequireText(text);
        string[] lines = Lines(text);
        // A word is a run of letters or digits, optionally joined by apostrophes, so "dell'anno"
        // counts as one word.
        int words = Regex.Matches(
            text,
            @"[\p{L}\p{N}]+(?:['’][\p{L}\p{N}]+)*",
            RegexOptions.CultureInvariant,
            Timeout
        ).Count;
        // The counts are, in order: UTF-16 units, Unicode scalars, text elements, words, all lines
        // and non-blank lines. Empty text gives one line and zero non-blank lines.
        return new TextStatistics(
            text.Length,
            text.EnumerateRunes().Count(),
            new StringInfo(text).LengthInTextElements,
            words,
            lines.Length,
            lines.Count(line => !string.IsNullOrWhiteSpace(line))
        );
    }
    public static IReadOnlyList<UnicodeScalarInfo> InspectUnicode(
        string text,
        int maximumScalars = 1_000
    )
    {
        RequireText(text);
        if (maximumScalars is < 1 or > 10_000)
            throw new ArgumentOutOfRangeException(nameof(maximumScalars));
        var result = new List<UnicodeScalarInfo>();
        var index = 0;
        foreach (Rune rune in text.EnumerateRunes())
        {
            result.Add(new UnicodeScalarInfo(
                index,
                rune.Value,
                "U+" + rune.Value.ToString("X4"),
                rune.ToString(),
                Rune.GetUnicodeCategory(rune).ToString()));
            // The index is the UTF-16 offset of each scalar and advances by 2 for characters
            // outside the BMP. "X4" pads only to four digits, so U+1F600 prints five.
            index += rune.Utf16SequenceLength;
            if (result.Count == maximumScalars)
                break;
        }
        return result;
    }
    public static IReadOnlyList<LineDifference> Compare(
        string before,
        string after,
        int maximumCells = 250_000
    )
    {
        RequireText(before);
        RequireText(after);
        if (maximumCells is < 1 or > 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(maximumCells));
        string[] left = Lines(before), right = Lines(after);
        // The product is computed as long so the size check itself cannot overflow int.
        if ((long)(left.Length + 1) * (right.Length + 1) > maximumCells)
            throw new ArgumentException("Confronto troppo ampio: selezionare sezioni più piccole.");
        var lengths = new int[left.Length + 1, right.Length + 1];
        // Fills the table from the end: lengths[i, j] is the length of the longest common
        // subsequence of left[i..] and right[j..].
        for (int i = left.Length - 1; i >= 0; i--)
            for (int j = right.Length - 1; j >= 0; j--)
                lengths[i, j] = left[i] == right[j]
                    ? lengths[i + 1, j + 1] + 1
                    : Math.Max(lengths[i + 1, j], lengths[i, j + 1]);
        var output = new List<LineDifference>();
        int leftIndex = 0, rightIndex = 0;
        while (leftIndex < left.Length || rightIndex < right.Length)
        {
            if (leftIndex < left.Length && rightIndex < right.Length &&
                left[leftIndex] == right[rightIndex])
            {
                output.Add(new LineDifference(DifferenceKind.Equal,
                    leftIndex + 1, rightIndex + 1, left[leftIndex]));
                leftIndex++; rightIndex++;
            }
            else if (rightIndex < right.Length &&
                (leftIndex == left.Length ||
                 lengths[leftIndex, rightIndex + 1] >= lengths[leftIndex + 1, rightIndex]))
            {
                output.Add(new LineDifference(
                    DifferenceKind.Added, null, rightIndex + 1, right[rightIndex]));
                rightIndex++;
            }
            else
            {
                output.Add(new LineDifference(
                    DifferenceKind.Removed, leftIndex + 1, null, left[leftIndex]));
                leftIndex++;
            }
        }
        return output;
    }
    private static string[] Lines(string text)
    {
        // CRLF is replaced before lone CR, so "\r\n" counts as one line break, not two.
        return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    }
}
