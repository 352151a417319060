/*
 * Turns a string of dot digits such as "135" into one Unicode Braille cell. The single digit "0"
 * gives the blank cell, and any other invalid input fails.
 */
namespace BrailleColumnTablePreparation;

internal static class DotDigitParser
{
    internal static bool TryEncodeDots(ReadOnlySpan<char> dots, out char cell)
    {
        cell = '⠀';
        if (dots.SequenceEqual("0")) return true;
        int length = dots.Length;
        if (length is < 1 or > 6) return false;
        int mask = 0;
        foreach (char ch in dots)
        {
            if (ch is < '1' or > '6') return false;
            // Dot n sets bit n-1, so "135" gives mask 0x15 and cell U+2815. A repeated digit makes
            // the whole parse fail.
            int bit = 1 << (ch - '1');
            if ((mask & bit) != 0) return false;
            mask |= bit;
        }
        cell = (char)(0x2800 + mask);
        return true;
    }
}
