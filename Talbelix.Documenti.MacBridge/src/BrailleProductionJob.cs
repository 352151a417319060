using Talbelix.Documenti.Core.Braille;

/// <summary>
/// A print-run archive read back and verified: its manifest, the PEF to emboss and the HTML proof
/// approved with it.
/// </summary>
internal sealed record BrailleProductionJob(BrailleArchiveManifest Manifest, PefBrailleDocument Pef, string ProofHtml)
{
    public string Describe() => $"Archivio di tiratura verificato: {Manifest.Pages.Count} pagine Braille, PEF e bozza con impronte SHA-256 corrispondenti al manifesto.";

    /// <summary>The PEF keeps the pagination of the archive, so the print grid is its own simple grid.</summary>
    public PaginatedBraille ToPrintGrid() => Pef.ToSimpleGrid();
}
