/*
 * Parallel character tables mapping each source character to the superscript (Upper) or subscript
 * (Lower) glyph at the same index.
 */
namespace CompoundFile;

internal static class ScriptGlyphTables
{
    internal const string UpperSource = "0123456789+−=()abcdefghijklmnoprstuvwxyzABDEGHIJKLMNOPRTUVW";
    internal const string UpperGlyphs = "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾ᵃᵇᶜᵈᵉᶠᵍʰⁱʲᵏˡᵐⁿᵒᵖʳˢᵗᵘᵛʷˣʸᶻᴬᴮᴰᴱᴳᴴᴵᴶᴷᴸᴹᴺᴼᴾᴿᵀᵁⱽᵂ";
    internal const string LowerSource = "0123456789+−=()aehijklmnoprstuvxβγρφχ";
    internal const string LowerGlyphs = "₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎ₐₑₕᵢⱼₖₗₘₙₒₚᵣₛₜᵤᵥₓᵦᵧᵨᵩᵪ";
}
