namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Collezione di stile con tabelle semplici, direttive grafiche e stili resa verificati.
/// </summary>
public static class EbiblosStyledTextWriter
{
    /// <summary>
    /// Restituisce la versione Unicode della sorgente, senza scrivere file.
    /// </summary>
    public static EbiblosBibliographicRewriteResult FromEditedDocument(byte[] originalBytes, DocumentContent edited) =>
        EbiblosVariableTextWriter.RewriteEditedText(originalBytes, edited, true, false, false, false,
            false, false, false, false);
}
