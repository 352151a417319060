/*
 * Holds Braille print options; defaults are empty range, all parities, forward order, one collated
 * copy.
 */
namespace Talbelix.Documenti.Core.Braille;

public sealed record BraillePrintSelection(
    string PageRange = "",
    BraillePageParity Parity = BraillePageParity.All,
    bool ReverseOrder = false,
    int Copies = 1,
    bool Collate = true);
