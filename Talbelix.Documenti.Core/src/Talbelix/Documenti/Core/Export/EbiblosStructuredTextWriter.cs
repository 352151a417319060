namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Collezione sorgente di strutture con titoli semantici o marcatori di elenchi verificati.
/// Il requisito costante comprende inizializzazione, destinazioni e segnalibri.
/// </summary>
public static class EbiblosStructuredTextWriter
{
    /// <summary>
    /// Restituisce la versione Unicode della sorgente. Collegamenti, immagini, proprietà di
    /// struttura e indicatori di segnalibro restano invariati.
    /// </summary>
    public static EbiblosBibliographicRewriteResult FromEditedDocument(byte[] originalBytes, DocumentContent edited) =>
        EbiblosVariableTextWriter.RewriteEditedText(originalBytes, edited, true, true, true, true,
            false, false, false, false);
}
