/*
 * Rewrites shorthand mathematical symbols into Braille cells through a chain of regex passes
 * followed by plain replacements on one working string; each pass runs only when its trigger
 * character occurs.
 */
using System.Text.RegularExpressions;

namespace BrailleColumnTablePreparation;

/// <summary>Converts shorthand mathematical symbols into explicit Italian Braille cells.</summary>
internal static class MathSymbolConverter
{
 private const string Digits="⠚⠁⠃⠉⠙⠑⠋⠛⠓⠊";
 private const RegexOptions Syntax=RegexOptions.CultureInvariant;
 /// <summary>Replaces shorthand symbols: `×` becomes `⠦`, `∞` `⠬`, `∪` `⠰⠖`, and `∀` a spaced `⠨⠄`. In a mathematics context a `·` after a decimal number becomes Braille digits.</summary>
 internal static string ConvertSymbols(string source, bool inMathematicsContext)
 {
  if(source.AsSpan().IndexOfAny("×¬∞·‾∪∀")<0)return source;
  string r=source;
  // ‾ becomes ⠒ only after "log(…) =" or "lg(…) =" and before a comma decimal, so "log(2)=‾1,30"
  // gives "log(2)=⠒1,30"; any other ‾ stays.
  if(r.Contains('‾'))r=System.Text.RegularExpressions.Regex.Replace(r,@"(?<![\p{L}\p{N}_])((?:log|lg)[ \t]*\([ \t]*(?:[A-Za-z]|[0-9]+(?:[.,][0-9]+)?)[ \t]*\)[ \t]*=[ \t]*)‾(?=[0-9]+,[0-9]+(?![\p{L}\p{N}_]|[.,][0-9]))","$1⠒",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
  // ¬ becomes ⠘ before a relation or set sign, or at a line start (Multiline) where the line
  // describes it as negation with dots 45; other ¬ stay.
  if(r.Contains('¬')){r=System.Text.RegularExpressions.Regex.Replace(r,@"¬(?=[=<>≤≥∈⊂⊃])",@"⠘",RegexOptions.CultureInvariant);r=System.Text.RegularExpressions.Regex.Replace(r,@"^([ \t]*)¬(?=[ \t]+(?:segno[ \t]+di[ \t]+)?(?:negazione|sbarrato)(?:[ \t]+di[ \t]+un[ \t]+operatore)?[ \t]*\([ \t]*punti[ \t]+45[ \t]*\))","$1⠘",RegexOptions.IgnoreCase|RegexOptions.Multiline|RegexOptions.CultureInvariant);}
  // numericSource fixes the text the lambda indexes into. A three-digit integer part after a space
  // and a digit, as in "1 234,5·6", is taken as a space-grouped number and kept unchanged; "0,1·6"
  // goes to Cells.
  if(inMathematicsContext&&r.Contains('·')){string numericSource=r;r=System.Text.RegularExpressions.Regex.Replace(r,@"(?<![\p{L}\p{M}\p{N}_])(?<![0-9][.,/'’\u00a0\u2009\u202f])([0-9]+),([0-9]*)·([0-9]+)(?![\p{L}\p{M}\p{N}_·]|[.,][0-9])",m=>m.Groups[1].Length==3&&m.Index>=2&&numericSource[m.Index-1]==' '&&char.IsAsciiDigit(numericSource[m.Index-2])?m.Value:Cells(m),RegexOptions.CultureInvariant);r=r.Replace("\"·\"","\"⠠\"").Replace("«·»","«⠠»").Replace("“·”","“⠠”");}
  // Neighbours are read from the unchanged snapshot, so "x∀∀y" gives "x ⠨⠄ ⠨⠄ y": no space is
  // added between two ∀.
  if(r.Contains('∀')){string beforeSpacing=r;r=System.Text.RegularExpressions.Regex.Replace(beforeSpacing,"∀",m=>{int i=m.Index;bool before=i==0||(!char.IsWhiteSpace(beforeSpacing[i-1])&&beforeSpacing[i-1]!='∀');bool after=i+1==beforeSpacing.Length||!char.IsWhiteSpace(beforeSpacing[i+1]);return (before?" ":"")+"⠨⠄"+(after?" ":"");},RegexOptions.CultureInvariant);}
  return r.Replace("×","⠦").Replace("∞","⠬").Replace("∪","⠰⠖");
 }
 /// <summary>
 /// Emits ⠼, the integer digits, ⠂, the decimals, ⠠ and the period digits; the regex groups hold
 /// only ASCII 0-9, so c-'0' indexes Digits, and the match's two separators become three cells,
 /// hence m.Length+1.
 /// </summary>
 private static string Cells(Match m){var b=new System.Text.StringBuilder(m.Length+1);b.Append('⠼');foreach(char c in m.Groups[1].ValueSpan)b.Append(Digits[c-'0']);b.Append('⠂');foreach(char c in m.Groups[2].ValueSpan)b.Append(Digits[c-'0']);b.Append('⠠');foreach(char c in m.Groups[3].ValueSpan)b.Append(Digits[c-'0']);return b.ToString();}
}
