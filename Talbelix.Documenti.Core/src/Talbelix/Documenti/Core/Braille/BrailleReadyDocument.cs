/*
 * Holds already-translated braille pages with source hash, encoding evidence and warnings, and
 * derives the size statistics Describe joins into an Italian summary.
 */
using System.Text;

namespace Talbelix.Documenti.Core.Braille;

public sealed record BrailleReadyDocument(
    BrailleReadyEncoding Encoding,
    string SourceSha256,
    IReadOnlyList<BrailleReadyPage> Pages,
    BrailleReport EncodingEvidence,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Enumerable.Max throws on empty input, so this needs at least one page, each with a row.
    /// </summary>
    public int MaximumCells =>
        Pages.Max(c => c.Rows.Max(c => c.Length));

    public int MaximumRows =>
        Pages.Max(c => c.Rows.Count);

    public int CellCount =>
        Pages.Sum(c => c.Rows.Sum(c => c.Length));

    /// <summary>
    /// In the Unicode braille block, ⠿ (U+283F) is the last six-dot cell; higher characters add dot
    /// 7 or 8.
    /// </summary>
    public bool HasEightDots =>
        Pages.Any(c => c.Rows.Any(c => c.Any(c => c > '⠿')));

    public string Describe()
        =>
            "Braille già tradotto. " +
            $"{Pages.Count} pagine, {CellCount} celle. " +
            $"Riga più lunga: {MaximumCells} celle; pagina più lunga: {MaximumRows} righe. " +
            (HasEightDots ? "Sono presenti punti 7 o 8. " : "Celle a sei punti. ") +
            "Righe, spazi Braille e separazioni di pagina conservati. " +
            "Nessuna traduzione linguistica. " +
            string.Join(" ", Warnings);
}
