/*
 * Carries a formula's source, spoken text, Braille cells and warnings; an empty cell string marks
 * Braille as unavailable.
 */
using System.Collections.Generic;

namespace Talbelix.Documenti.Core.Braille;

public sealed record ChemicalBrailleResult(
    string Source,
    string SpokenItalian,
    string UnicodeCells,
    IReadOnlyList<string> Warnings)
{
    public bool BrailleAvailable => UnicodeCells.Length > 0;
    /// <summary>
    /// Null whenever any cells exist; otherwise a fixed Italian message.
    /// </summary>
    public string? BrailleUnavailableReason => BrailleAvailable
        ? null
        : "La formula è disponibile per la lettura. Il profilo Braille chimico incluso non copre almeno una sua struttura.";
}
