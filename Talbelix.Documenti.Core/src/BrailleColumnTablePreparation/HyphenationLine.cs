namespace BrailleColumnTablePreparation;

/// <summary>
/// A translated braille line together with the cell offsets at which it may be hyphenated.
/// </summary>
internal sealed record HyphenationLine(string Cells, IReadOnlyList<int> Offsets, char Hyphen)
{
    /// <summary>
    /// Returns the last break offset between start + 2 and the line's last usable cell, or 0 when
    /// none fits.
    /// </summary>
    internal int FindBreakOffset(int start, int width)
    {
        // The upper bound leaves at least one cell after the break and stays within the window;
        // long arithmetic keeps start + width from overflowing.
        var last = Math.Min((long)start + width - 1L, Cells.Length - 2L);
        var first = start + 2L;
        var low = 0;
        var high = Offsets.Count;
        // Binary search for the first offset past the limit; it relies on Offsets being in
        // ascending order.
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (Offsets[middle] <= last)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }
        if (low <= 0 || Offsets[low - 1] < first)
        {
            return 0;
        }
        return Offsets[low - 1];
    }
}
