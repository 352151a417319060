/*
 * Cuts web addresses in a text after their separators, translates each piece with the given
 * tables, and keeps the cell offsets between pieces only when the joined pieces equal the cells of
 * the whole text. MapOffset then turns a requested range end into one of those offsets.
 */
using System.Text;
using System.Text.RegularExpressions;
using Talbelix.Documenti.Core.Braille;

namespace BrailleColumnTablePreparation;

/// <summary>Indica un URL già scomposto dal traduttore per mantenere separata ogni parte.</summary>
internal sealed record BrailleWebAddressBreaks(string Cells, int[] Boundaries)
{
    /// <summary>Traduce solo spezzature già presenti nell'URL originale.</summary>
    internal static BrailleWebAddressBreaks? TryCreate(
        string text, string cells, LibLouisNative native, string tables)
    {
        if (!text.Contains("://", StringComparison.Ordinal)) return null;
        var urls = System.Text.RegularExpressions.Regex.Matches(
            text,
            @"(?<![\p{L}\p{N}_])https?://[^\s<>""“”«»]+",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant |
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var sources = new List<int>();
        foreach (Match match in urls)
        {
            // Matches that are too long, that contain a backslash, or that Uri rejects or reads
            // without a host add no break points.
            if (match.Value is not { Length: <= 8_192 } value || value.Contains('\\'))
                continue;
            if (!Uri.TryCreate(value, UriKind.Absolute, out var address)
                || address.Host.Length == 0) continue;
            // Dopo il protocollo ogni separatore dell'indirizzo diventa un punto di divisione.
            for (var relative = value.IndexOf("://", StringComparison.Ordinal) + 3;
                 relative < value.Length - 1; relative++)
            {
                if (!"/.?#&=_-".Contains(value[relative])) continue;
                sources.Add(match.Index + relative + 1);
                // Past 256 breaks, the whole text is abandoned rather than keeping a partial list.
                if (sources.Count > 256) return null;
            }
        }
        if (sources.Count == 0) return null;
        var rebuilt = new StringBuilder(cells.Length);
        var result = new int[sources.Count];
        var start = 0;
        for (var i = 0; i < sources.Count; i++)
        {
            rebuilt.Append(native.Translate(text[start..sources[i]], tables));
            result[i] = rebuilt.Length;
            start = sources[i];
        }
        rebuilt.Append(native.Translate(text[start..], tables));
        // Translating the pieces one by one can give different cells from translating the whole
        // text, and any mismatch discards all the breaks.
        return rebuilt.ToString() != cells ? null : new(cells, result);
    }

    internal int MapOffset(int start, int length)
    {
        // Restituisce l'ultimo confine tra le celle che cade dopo l'inizio e entro la fine indicata.
        var index = Array.BinarySearch(Boundaries, start + length);
        // With Boundaries [5, 9, 14], start 3 and length 8, the value 11 is missing, so index
        // becomes 1 and 9 is returned. With start 10 and length 2, boundary 9 is not after the
        // start, so the result is 10.
        if (index < 0) index = ~index - 1;
        return index >= 0 && Boundaries[index] > start ? Boundaries[index] : start;
    }
}
