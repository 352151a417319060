using System;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>Writer immutabile di paragrafi testuali esistenti e collegamenti sorgente fra pagine su base RVF.</summary>
public static class EbiblosLinkedSourceTextWriter
{
    /// <summary>Produce il primo profilo verificabile: paragrafi immutabili ed eventuali collegamenti sorgente fra pagine.</summary>
    public static EbiblosBibliographicRewriteResult FromEditedDocumentWithConservativeFallback(
        byte[] originalBytes, DocumentContent edited)
    {
        // Only these four exception types trigger the fallback writer; any other exception reaches
        // the caller unchanged.
        try { return EbiblosVariableTextWriter.RewriteEditedText(
            originalBytes, edited, true, true, false, false, false, false, true, false); }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.DecoderFallbackException
            or XmlException or OverflowException)
        {
            // The fallback is tried only after the primary rewrite has thrown, so the primary
            // result always wins when it succeeds.
            try { return EbiblosExplicitStyleUnitsTextWriter.FromEditedDocumentWithConservativeFallback(
                originalBytes, edited); }
            catch (Exception fallbackEx) when (fallbackEx is InvalidDataException
                or System.Text.DecoderFallbackException or XmlException or OverflowException)
            {
                // If both writers fail, an InvalidDataException from the primary writer is
                // rethrown with its original stack trace. Any other primary error is wrapped, so
                // callers only ever see InvalidDataException from this path.
                if (ex is InvalidDataException) System.Runtime.ExceptionServices
                    .ExceptionDispatchInfo.Capture(ex).Throw();
                throw new InvalidDataException(
                    "La sorgente non appartiene al profilo verificato per testo, collegamenti e segnalibri immutabili.",
                    ex);
            }
        }
    }
}

/// <summary>Writer dei documenti con collegamenti.</summary>
public static class EbiblosLinkedDocumentWriter
{
    /// <summary>Prepara un corpo collegato serializzabile.</summary>
    public static EbiblosFormattedDocumentResult Prepare(DocumentContent document) => EbiblosFormattedDocumentWriter.BuildFormatted(document, true, true);
    /// <summary>Verifica che il corpo collegato sia ancora esattamente quello del risultato preparato.</summary>
    public static void RequireCurrent(
        DocumentContent document,
        EbiblosFormattedDocumentResult prepared) =>
        EbiblosFormattedDocumentWriter.RequireCurrent(document, prepared);
}
