/*
 * Rewrites an edited document over its original bytes while keeping explicit style units, and
 * turns decoding, XML and overflow failures into InvalidDataException. The fallback entry point
 * retries through the preserved-style writer when that happens. If the retry also fails with one
 * of those data errors, it rethrows the first failure.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Xml;

namespace Talbelix.Documenti.Core.Export;

public static class EbiblosExplicitStyleUnitsTextWriter
{
    public static EbiblosBibliographicRewriteResult FromEditedDocument(byte[] originalBytes, DocumentContent edited)
    {
        try
        {
            return EbiblosVariableTextWriter.RewriteEditedText(originalBytes, edited, true, true, true, true, true, true, false, false);
        }
        catch (Exception ex) when (ex is DecoderFallbackException || ex is XmlException || ex is OverflowException)
        {
            // Wrapping the error lets the fallback method catch a single exception type.
            throw new InvalidDataException("Codifica o valore sorgente non valido per la conservazione delle unità degli stili.", ex);
        }
    }

    public static EbiblosBibliographicRewriteResult FromEditedDocumentWithConservativeFallback(byte[] originalBytes, DocumentContent edited)
    {
        try
        {
            return FromEditedDocument(originalBytes, edited);
        }
        catch (InvalidDataException primary)
        {
            try
            {
                return EbiblosPreservedStyleTextWriter.FromEditedDocumentWithConservativeFallback(originalBytes, edited);
            }
            catch (Exception fallback) when (fallback is InvalidDataException || fallback is DecoderFallbackException || fallback is XmlException || fallback is OverflowException)
            {
                // Rethrows the primary error with its original stack trace, hiding the fallback's
                // error, and the bare throw below is never reached.
                ExceptionDispatchInfo.Capture(primary).Throw();
                throw;
            }
        }
    }
}
