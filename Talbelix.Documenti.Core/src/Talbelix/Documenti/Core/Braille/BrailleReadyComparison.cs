/*
 * Holds the result of comparing a Braille proof with the file to print, and turns it into an
 * Italian report through Describe. Describe appends sections in a fixed order: page counts, a
 * possible page swap or block exchange, an explanation of any page-count mismatch, the
 * differing-cell total or a statement that the dots match, row and width mismatches, each listed
 * position, and a closing note. The gap, swap and block properties are init-only, so they are
 * fixed when the record is created.
 */
using System.Text;
using BrailleColumnTablePreparation;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Rappresenta una differenza tra due pagine Braille.
/// </summary>
/// <param name="Page">Pagina, a partire da 1.</param>
/// <param name="Row">Riga, a partire da 1.</param>
/// <param name="Column">Colonna, a partire da 1.</param>
/// <param name="Proof">Simbolo della bozza.</param>
/// <param name="Print">Simbolo del file da stampare.</param>
public sealed record BrailleReadyCellDifference(
    int Page,
    int Row,
    int Column,
    char Proof,
    char Print);

/// <summary>
/// Risultato del confronto tra una bozza e il file da stampare.
/// </summary>
/// <param name="ProofPages">Pagine della bozza.</param>
/// <param name="PrintPages">Pagine del file da stampare.</param>
/// <param name="PagesWithDifferentRows">Pagine con numero di righe diverso.</param>
/// <param name="RowsWithDifferentWidths">Righe lette con larghezza effettiva diversa.</param>
/// <param name="DifferentCells">Posizioni con punti Braille differenti.</param>
/// <param name="Positions">Prime posizioni con punti diversi.</param>
public sealed record BrailleReadyComparison(
    int ProofPages,
    int PrintPages,
    int PagesWithDifferentRows,
    int RowsWithDifferentWidths,
    int DifferentCells,
    IReadOnlyList<BrailleReadyCellDifference> Positions)
{
    /// <summary>
    /// Null means no single block of missing or added pages was located; when the two starts
    /// differ, every start between them gives the same dots.
    /// </summary>
    internal (int StartInProof, int StartInPrint)? GapStartPages { get; init; }
    internal (int First, int Second)? ExchangedPages { get; init; }
    /// <summary>
    /// When set, its own Describe text goes into the report unchanged.
    /// </summary>
    internal BlockExchange? ExchangedBlocks { get; init; }

    /// <summary>
    /// Restituisce una spiegazione indipendente dall'apparecchio di stampa.
    /// </summary>
    public string Describe()
    {
        var text = new StringBuilder();
        text.AppendLine($"Pagine della bozza: {ProofPages}. Pagine del file di stampa: {PrintPages}.");
        if (ExchangedPages is { } exchanged)
        {
            text.AppendLine(
                $"Controlla l’ordine delle pagine {exchanged.First} e {exchanged.Second}. " +
                "Scambiando queste due pagine nel file di stampa, i punti Braille coincidono con la bozza in tutto il documento.");
        }
        if (ExchangedBlocks is not null)
        {
            text.AppendLine(ExchangedBlocks.Describe());
        }
        if (ProofPages != PrintPages)
        {
            // The block is attributed to the longer file, e.g. proof 12 and print 10 give 2 pages
            // "nella bozza".
            var missingPages = Math.Abs(ProofPages - PrintPages);
            var missingFromText = ProofPages > PrintPages
                ? "nella bozza"
                : "nel file di stampa";
            // Three cases follow: no block located, an ambiguous start, or one exact start.
            if (GapStartPages is not { } gap)
            {
                text.AppendLine(
                    "Le altre pagine presentano differenze. I punti dei due file non permettono di localizzare un unico blocco di pagine mancanti o aggiunte.");
            }
            else if (gap.StartInProof != gap.StartInPrint)
            {
                var range = missingPages == 1
                    ? "una pagina"
                    : $"{missingPages} pagine";
                text.AppendLine(
                    "Più posizioni sono compatibili con gli stessi punti Braille. " +
                    $"Il blocco di {range} {missingFromText} può iniziare da pagina {gap.StartInProof} a pagina {gap.StartInPrint}. " +
                    "Verifica la numerazione prima della ristampa.");
            }
            else
            {
                // A start one past the shorter file's count means the unmatched pages sit at the
                // end, e.g. proof 12, print 10, start 11 prints "after page 10".
                if (gap.StartInProof == Math.Min(ProofPages, PrintPages) + 1)
                {
                    text.AppendLine($"Pagine senza corrispondenza dopo la pagina {gap.StartInProof - 1}.");
                }
                // The range is counted from the start, e.g. start 11 and 2 pages gives pages 11 to
                // 12.
                var pages = missingPages == 1
                    ? $"pagina {gap.StartInProof}"
                    : $"le pagine da {gap.StartInProof} a {gap.StartInProof + missingPages - 1}";
                text.AppendLine($"I punti delle altre pagine coincidono in ordine escludendo {pages} {missingFromText}.");
            }
            // Only added when a gap exists, because cell differences are counted at the original
            // positions, not after realignment.
            if (DifferentCells != 0 && GapStartPages is not null)
            {
                text.AppendLine("Le differenze elencate di seguito confrontano le pagine nella posizione originale, prima del riallineamento.");
            }
        }
        // Zero differences means either identical pages at the same positions, or agreement only
        // on the pages both files share.
        if (DifferentCells > 0)
        {
            text.AppendLine($"Celle con punti diversi nelle pagine confrontate: {DifferentCells}.");
        }
        else if (ProofPages == PrintPages)
        {
            text.AppendLine("I punti Braille coincidono nelle stesse posizioni.");
        }
        else
        {
            text.AppendLine("Nelle pagine presenti in entrambi i file i punti coincidono.");
        }
        if (PagesWithDifferentRows > 0 || RowsWithDifferentWidths > 0)
        {
            text.AppendLine(
                $"Pagine con numero di righe differente: {PagesWithDifferentRows}. " +
                $"Righe di lunghezza diversa: {RowsWithDifferentWidths}. " +
                "Il conteggio dei punti considera vuote le posizioni non scritte oltre l’ultima cella o l’ultima riga.");
        }
        // DescribePattern renders each proof and print symbol so the two dot patterns can be
        // compared.
        foreach (var position in Positions)
        {
            text.AppendLine(
                $"Pagina {position.Page}, riga {position.Row}, colonna {position.Column}. " +
                $"Bozza: {BrailleInspector.DescribePattern(position.Proof)}. " +
                $"Stampa: {BrailleInspector.DescribePattern(position.Print)}.");
        }
        // Positions may be shorter than DifferentCells, so the note tells the reader how many are
        // listed.
        if (Positions.Count < DifferentCells)
        {
            text.AppendLine($"Sono mostrate le prime {Positions.Count} posizioni.");
        }
        text.Append(
            "Verifica digitale delle celle. Controlla separatamente la resa della stampante e della carta.");
        return text.ToString();
    }
}
