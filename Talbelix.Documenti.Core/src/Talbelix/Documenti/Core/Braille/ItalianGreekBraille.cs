/*
 * Translates a space-separated Greek passage into Unicode Braille: Translate walks each word's
 * text elements, emits punctuation cells directly, adds word markers and hands each letter to
 * AppendLetter, which validates its diacritics and appends cells. Cell adds its number to U+2800,
 * and any unsupported sign throws the exception built by Unsupported.
 */
using System.Globalization;
using System.Text;
using BrailleColumnTablePreparation;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>Greek text emission for Italian Braille: words are separated by a blank cell.</summary>
public static class ItalianGreekBraille
{
    private const string Alphabet = "αβγδεζηθικλμνξοπρστυφχψω";
    private const char Acute = '\u0301', Grave = '\u0300', Circumflex = '\u0342';
    /// <summary>
    /// Parallel to Alphabet: a letter's index there selects its unaccented cell number here.
    /// </summary>
    private static readonly int[] Letters = [1,3,27,25,17,53,49,57,10,5,7,13,29,45,21,15,23,14,30,37,11,47,61,58];
    /// <summary>Marks every Greek word when the passage has at most three of them; otherwise opens the passage at its first word and closes it at its last.</summary>
    public static string Translate(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Length is < 1 or > 12_000) throw new BraillePreparationException("Scegli un brano greco da 1 a 12000 caratteri.");
        // Splitting on single spaces keeps empty entries, so two spaces in a row produce two blank
        // cells.
        var words = source.Split(' ');
        int greek = words.Count(w => w.Any(char.IsLetter)); if (greek == 0) throw new BraillePreparationException("Il contesto greco non contiene lettere.");
        var output=new StringBuilder(); int wordNumber=0;
        for(int word=0; word<words.Length; word++) {
            if(word!=0) output.Append(Cell(0)); bool first=false;
            var el=StringInfo.GetTextElementEnumerator(words[word]);
            while(el.MoveNext()) {
                string e=el.GetTextElement();
                int? punctuation=e switch{"·"or"·"=>17,"."=>50,"?"or"\u037E"=>34,";"=>6,_=>null}; if(punctuation is int p){output.Append(Cell(p));continue;}
                // The marker goes before a word's first non-punctuation element. With five Greek
                // words the first gets Cell(18) and Cell(48), words two to four get none and the
                // fifth gets Cell(48); with three or fewer, each gets Cell(48).
                if(!first){wordNumber++; if(greek<=3 || wordNumber==greek) output.Append(Cell(48)); else if(wordNumber==1) output.Append(Cell(18)).Append(Cell(48)); first=true;}
                AppendLetter(e, output);
            }
        }
        return output.ToString();
    }
    private static void AppendLetter(string raw,StringBuilder o) {
        // NFD puts the base letter first and its combining marks after it; final sigma shares σ's
        // cell, and a base outside Alphabet throws.
        var decomposed=raw.Normalize(NormalizationForm.FormD); char bare=char.ToLowerInvariant(decomposed[0]); char greek=bare=='ς'?'σ':bare; int index=Alphabet.IndexOf(greek); if(index<0)throw Unsupported(raw);
        if(char.IsUpper(decomposed[0]))o.Append(Cell(40));
        char accent=default,breathing=default,length=default; bool diaeresis=false, ypogegrammeni=false;
        foreach(char c in decomposed.AsSpan(1)) switch(c){
            // A mark kind already seen no longer matches its guarded case and falls to default, so
            // a repeated accent, breathing, length mark, diaeresis or ypogegrammeni throws.
            case Acute or Grave or Circumflex when accent==0:accent=c;break; case '\u0313' when breathing==0:breathing=c;break; case '\u0314' when breathing==0:breathing=c;break;
            case '\u0304' or '\u0306' when length==0:length=c;break; case '\u0308' when !diaeresis:diaeresis=true;break; case '\u0345' when !ypogegrammeni:ypogegrammeni=true;break; default:throw Unsupported(raw);
        }
        bool simple="αεηιουω".Contains(greek);
        // Breathing is allowed only on a simple vowel or ρ; diaeresis only on ι or υ, without
        // breathing or circumflex, and on ι only with an accent; ypogegrammeni only on α, η, ω;
        // length marks only on α, ι, υ without an accent.
        if((breathing!=0&&!simple&&greek!='ρ')||(diaeresis&&(greek is not ('ι' or 'υ')||breathing!=0||accent==Circumflex))||(ypogegrammeni&&greek is not ('α' or 'η' or 'ω'))||(length!=0&&(greek is not ('α' or 'ι' or 'υ')||accent!=0))||(greek=='ι'&&diaeresis&&accent==0))throw Unsupported(raw);
        // These prefixes follow the capital sign; U+0313 is accepted but adds no cell.
        if(breathing=='\u0314')o.Append(Cell(19)); if(length!=0)o.Append(Cell(length=='\u0304'?18:32));
        // An accent replaces the letter cell with a combined one; pairs missing from the table,
        // such as ε or ο with circumflex, throw.
        int n=accent==0?Letters[index]:(greek,accent) switch{
           ('α',Acute)=>28,('α',Grave)=>55,('α',Circumflex)=>33,('ε',Acute)=>43,('ε',Grave)=>9,('η',Acute)=>63,('η',Grave)=>46,('η',Circumflex)=>35,('ι',Acute)=>59,('ι',Grave)=>12,('ι',Circumflex)=>41,
           ('ο',Acute)=>42,('ο',Grave)=>44,('υ',Acute)=>51,('υ',Grave)=>62,('υ',Circumflex)=>39,('ω',Acute)=>26,('ω',Grave)=>31,('ω',Circumflex)=>60,_=>throw Unsupported(raw)};
        o.Append(Cell(n)); if(diaeresis)o.Append(Cell(19)); if(ypogegrammeni)o.Append(Cell(20));
    }
    private static char Cell(int n)=>(char)('\u2800'+n);
    private static BraillePreparationException Unsupported(string s)=>new("Segno greco «"+s+"» fuori dal profilo sperimentale. Sono disponibili lettere greche e alcuni segni di punteggiatura. Separa i segni non supportati, inclusi quelli filologici.");
}
