/*
 * Rewrites the original record bytes with edited document content by passing both to
 * EbiblosVariableTextWriter.RewriteEditedText, with its eight flags fixed as three true followed
 * by five false.
 */
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Riscrive il testo modificato secondo il profilo di
/// inizializzazione verificato.
/// </summary>
public static class EbiblosInitializedTextWriter
{
    public static EbiblosBibliographicRewriteResult FromEditedDocument(
        byte[] originalBytes,
        DocumentContent edited)
        => EbiblosVariableTextWriter.RewriteEditedText(
            originalBytes,
            edited,
            true,
            true,
            true,
            false,
            false,
            false,
            false,
            false);
}
