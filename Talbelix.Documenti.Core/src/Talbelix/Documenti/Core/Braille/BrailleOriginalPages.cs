using System.Globalization;
using System.Linq;
using System.Text;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Source-page marker validation and indexing.
/// </summary>
public static class BrailleOriginalPages
{
    public const int MaximumReferences = 10_000;

    public static bool IsValidLabel(string label)
    {
        // Fifteen characters fits the longest valid Roman numeral, MMMDCCCLXXXVIII.
        if (string.IsNullOrEmpty(label) || label.Length > 15)
        {
            return false;
        }
        if (label.All(char.IsAsciiDigit))
        {
            // Seven digits keep the parse from overflowing. NumberStyles.None rejects signs and
            // spaces, while leading zeros such as "0007" still parse to 7.
            return label.Length <= 7 &&
                   int.TryParse(label, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) &&
                   parsed is >= 1 and <= 1_000_000;
        }

        var roman = label.ToUpperInvariant();
        // Matching is case-insensitive, and any letter outside IVXLCDM fails here.
        if (roman.Any(static character => RomanDigitValue(character) == 0))
        {
            return false;
        }

        var value = 0;
        for (var index = 0; index < roman.Length; index++)
        {
            // A digit smaller than its right neighbour counts as negative, so "XIV" gives 10 − 1 +
            // 5 = 14.
            value += index + 1 < roman.Length && RomanDigitValue(roman[index]) < RomanDigitValue(roman[index + 1]) ? -RomanDigitValue(roman[index]) : RomanDigitValue(roman[index]);
        }
        if (value is < 1 or > 3_999)
        {
            return false;
        }

        // Re-encoding greedily and comparing rejects non-canonical spellings. For example, "IC"
        // evaluates to 99, whose canonical form is "XCIX", so it fails.
        var remaining = value;
        var canonical = new StringBuilder();
        foreach (var pair in new[]
        {
            (1000,"M"), (900,"CM"), (500,"D"), (400,"CD"), (100,"C"), (90,"XC"),
            (50,"L"), (40,"XL"), (10,"X"), (9,"IX"), (5,"V"), (4,"IV"), (1,"I")
        })
        {
            while (remaining >= pair.Item1)
            {
                canonical.Append(pair.Item2);
                remaining -= pair.Item1;
            }
        }

        return canonical.ToString() == roman;
    }

    public static void ValidateReference(BrailleOriginalPageStart reference)
    {
        if (reference is null || reference.Paragraph is < 1 or > 100_000 || !IsValidLabel(reference.Label))
        {
            throw new BraillePreparationException("Riferimento alla pagina originale non valido: usare un paragrafo esistente e un numero arabo da 1 a un milione o romano da I a MMMCMXCIX.");
        }
    }

    public static IReadOnlyList<BrailleOriginalPageLocation> Index(PaginatedBraille document)
    {
        BrailleExportService.ValidateDocument(document);
        var references = new Dictionary<BrailleOriginalPageStart, HashSet<int>>();
        var labelsByParagraph = new Dictionary<int, string>();
        foreach (var page in document.Pages)
        {
            foreach (var row in page.Rows)
            {
                var source = row.OriginalPage;
                if (source is null)
                {
                    continue;
                }
                ValidateReference(source);
                // The same paragraph seen with a different label on another row is an error.
                if (labelsByParagraph.TryGetValue(source.Paragraph, out var existing) && existing != source.Label)
                {
                    throw new BraillePreparationException("Lo stesso inizio di pagina originale ha etichette incoerenti nelle righe.");
                }
                labelsByParagraph[source.Paragraph] = source.Label;
                if (!references.TryGetValue(source, out var pages))
                {
                    // The cap is checked only before adding a new key, so the count never exceeds
                    // MaximumReferences.
                    if (references.Count == MaximumReferences)
                    {
                        throw new BraillePreparationException("Indice oltre diecimila riferimenti originali.");
                    }
                    references.Add(source, pages = []);
                }
                // The set records a page once even when several of its rows carry the marker.
                pages.Add(page.Number);
            }
        }

        return Array.AsReadOnly(references
            .OrderBy(static entry => entry.Key.Paragraph)
            .Select(static entry => new BrailleOriginalPageLocation(entry.Key, Array.AsReadOnly(entry.Value.Order().ToArray())))
            .ToArray());
    }

    public static string DescribeIndex(PaginatedBraille document)
    {
        var text = new StringBuilder("Indice dei riferimenti alle pagine originali. I numeri Braille identificano le pagine dell'anteprima; non sono numeri delle posizioni nel piano di copie o fascicolazione.\n\n");
        foreach (var reference in Index(document))
        {
            text.Append("Pagina originale ")
                .Append(reference.Original.Label)
                .Append(", dal paragrafo ")
                .Append(reference.Original.Paragraph)
                .Append(". Pagine Braille: ")
                .Append(string.Join(", ", reference.BraillePages))
                .AppendLine(".");
            // Checked after each entry, so no text longer than 8,388,608 characters is returned.
            if (text.Length > 8_388_608)
            {
                throw new BraillePreparationException("Indice oltre otto milioni di caratteri.");
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Uppercase numerals only. Zero marks a character that is not a numeral, and IsValidLabel
    /// rejects on it.
    /// </summary>
    internal static int RomanDigitValue(char value) => value switch
    {
        'I' => 1,
        'V' => 5,
        'X' => 10,
        'L' => 50,
        'C' => 100,
        'D' => 500,
        'M' => 1000,
        _ => 0
    };
}
