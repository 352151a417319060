/*
 * Turns runs of Unicode superscript and subscript characters into spoken Italian phrases for a
 * reading copy. AppendSpokenScript walks the text and, at each position, asks TryReadScriptRun to
 * consume a run from one symbol table. Each symbol is mapped to the plain character at the same
 * position in its companion table. Runs that hold digits or +, = or − become a bracketed phrase,
 * and other runs are copied as written.
 */
using System.Text;

namespace CompoundFile;

internal static class ScriptSpeaker
{
    internal static bool TryReadScriptRun(
        string text,
        ref int index,
        out bool superscript,
        out string run)
    {
        // Precondition: index lies inside text. ASCII characters are in neither table, so they are
        // rejected before any lookup and index stays where it was.
        if (text[index] < 128) { superscript = false; run = ""; return false; }
        const string Superscripts = "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾ᵃᵇᶜᵈᵉᶠᵍʰⁱʲᵏˡᵐⁿᵒᵖʳˢᵗᵘᵛʷˣʸᶻᴬᴮᴰᴱᴳᴴᴵᴶᴷᴸᴹᴺᴼᴾᴿᵀᵁⱽᵂ", Subscripts
        = "₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎ₐₑₕᵢⱼₖₗₘₙₒₚᵣₛₜᵤᵥₓᵦᵧᵨᵩᵪ", SuperscriptText = "0123456789+−=()abcdefghijklmnoprstuvwxyzABDEGHIJKLMNOPRTUVW",
        SubscriptText = "0123456789+−=()aehijklmnoprstuvxβγρφχ";
        var position = Superscripts.IndexOf(text[index]);
        superscript = position >= 0;
        var symbols = superscript ? Superscripts : Subscripts;
        var plain = superscript ? SuperscriptText : SubscriptText;
        // A character found in neither table returns false without moving index, so the caller
        // copies it itself.
        if (!superscript && (position = symbols.IndexOf(text[index])) < 0) { run = ""; return false; }
        var result = new StringBuilder();
        // The run ends at the end of the text or at the first character outside the same table, so
        // a superscript followed by a subscript yields two separate runs.
        do { result.Append(plain[position]); ++index; if (index >= text.Length) break; position = symbols.IndexOf(text[index]); }
        while (position >= 0);
        run = result.ToString();
        return true;
    }
    internal static void AppendSpokenScript(StringBuilder builder, string text)
    {
        for (var position = 0; position < text.Length;)
        {
            var start = position;
            if (!TryReadScriptRun(text, ref position, out var superscript, out var run)) { builder.Append(text[position++]); continue; }
            // Example: "x⁻¹" yields the run "−1", so the builder receives "x (apice meno 1)". A
            // letter-only run such as "ⁿ" is copied unchanged from start to position.
            if (!run.Any(static character => char.IsAsciiDigit(character) || character is '+' or '=' or '−')) builder.Append(text, start, position - start);
            else { if (builder.Length > 0 && !char.IsWhiteSpace(builder[^1])) builder.Append(' '); builder.Append(superscript ? "(apice " : "(pedice "); builder.Append(run.Replace("−", " meno ").Replace("+", " più ").Replace("=", " uguale ").Trim()); builder.Append(')'); if (position < text.Length && char.IsLetterOrDigit(text[position])) builder.Append(' '); if (builder.Length > 64 * 1024 * 1024) throw new System.IO.InvalidDataException("La descrizione degli indici supera il limite della copia di lettura."); }
        }
    }
}
