/*
 * Parses a per-project list of Italian hyphenation exceptions, one word per line with dashes at
 * break points, into an ordinal-sorted read-only map from the undashed word to its break offsets.
 * CanonicalText runs Parse and writes the map back in the same dashed form. Any invalid line or
 * limit breach throws, so no partial list is ever returned.
 */
using System.Collections.ObjectModel;
using System.Text;
using BrailleColumnTablePreparation;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>Strict per-project exceptions: lower-case NFC Italian words with simple dashes between syllables.</summary>
public static class ItalianHyphenationExceptions
{
    public const int MaximumTextLength = 262144, MaximumEntries = 2048;
    public static IReadOnlyDictionary<string, IReadOnlyList<int>> Parse(string? text)
    {
        var exceptions=new SortedDictionary<string,IReadOnlyList<int>>(StringComparer.Ordinal); if(text is null)return new ReadOnlyDictionary<string,IReadOnlyList<int>>(exceptions);
        if(text.Length>MaximumTextLength)throw new BraillePreparationException("Eccezioni oltre il limite di 262144 caratteri.");
        // CRLF and lone CR become LF first, so the 1-based line number in errors matches what the
        // user sees.
        var logical=text.Replace("\r\n","\n",StringComparison.Ordinal).Replace('\r','\n').Split('\n');
        for(int line=0;line<logical.Length;line++){
            var trimmed=logical[line].Trim(); if(trimmed.Length==0)continue;
            if(trimmed.StartsWith('-')||trimmed.EndsWith('-')||trimmed.Contains("--",StringComparison.Ordinal))Invalid(line);
            // Length limits apply to the undashed word; a decomposed accent fails the letter set.
            var word=trimmed.Replace("-",""); if(word.Length is < 2 or > 128 || word.Any(c=>"abcdefghilmnopqrstuvzàèéìíòóùú".Contains(c)==false) || !trimmed.IsNormalized(NormalizationForm.FormC))Invalid(line);
            // The entry cap is checked before adding, so the 2049th valid word throws.
            if(exceptions.ContainsKey(word))Invalid(line); if(exceptions.Count>=MaximumEntries)throw new BraillePreparationException("Massimo 2048 eccezioni personali per progetto; nessun elenco parziale viene applicato.");
            // Offsets are cumulative lengths of every segment but the last: "ca-sa-men-to" gives
            // "casamento" with [2,4,7], and a word with no dash gets an empty list.
            var positions=new List<int>(); int position=0; foreach(string segment in trimmed.Split('-').SkipLast(1)){position+=segment.Length;positions.Add(position);}
            exceptions.Add(word,positions.AsReadOnly());
        }
        return new ReadOnlyDictionary<string,IReadOnlyList<int>>(exceptions);
    }
    /// <summary>Stable project representation with sorted unique words.</summary>
    public static string? CanonicalText(string? text){var exceptions=Parse(text);return exceptions.Count==0?null:string.Join("\n",exceptions.Select(p=>{var b=new StringBuilder();int c=0;foreach(int position in p.Value){b.Append(p.Key.AsSpan(c,position-c));b.Append('-');c=position;}b.Append(p.Key.AsSpan(c));return b.ToString();}));}
    private static void Invalid(int line)=>throw new BraillePreparationException("Eccezione alla riga "+(line+1).ToString()+" non valida: usare una parola italiana minuscola NFC, con trattini semplici fra le parti; senza trattini la parola resta intera. Parole duplicate non ammesse.");
}
