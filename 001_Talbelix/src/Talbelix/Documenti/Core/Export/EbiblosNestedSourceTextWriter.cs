using System.Text.Json;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Testo di una sorgente che contiene anche note, tabelle o sottodocumenti annidati: il corpo passa
/// dal writer composto verificato, i figli annidati devono tornare identici.
/// </summary>
public static class EbiblosNestedSourceTextWriter
{
    public static EbiblosBibliographicRewriteResult FromEditedDocumentWithConservativeFallback(
        byte[] originalBytes, DocumentContent edited, bool requireUnchangedChildren = true)
    {
        ArgumentNullException.ThrowIfNull(edited);
        var result = EbiblosStructuredLinkedSourceTextWriter.FromEditedDocumentWithConservativeFallback(originalBytes, edited);
        // The body writer never touches nested children, so a requested change there would be lost
        // silently: it is refused instead.
        if (requireUnchangedChildren
            && (JsonSerializer.Serialize(result.Recovery.Document.Notes) != JsonSerializer.Serialize(edited.Notes)
                || JsonSerializer.Serialize(result.Recovery.Document.Tables) != JsonSerializer.Serialize(edited.Tables)))
            throw new InvalidDataException("Le modifiche di note o tabelle annidate non sono rappresentabili in questo profilo eBiblos.");
        return result;
    }
}
