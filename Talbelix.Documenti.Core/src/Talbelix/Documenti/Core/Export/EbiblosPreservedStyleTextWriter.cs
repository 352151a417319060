/*
 * Rewrites an original document's bytes with edited content under the style preservation profile.
 * The fallback entry point tries that profile first. If that throws InvalidDataException, it
 * retries with the structured writer and marks the result as coming from the conservative profile.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Text;
using CompoundFile;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// A style property kept verbatim: its value and type, its byte position within the decoded block,
/// and the OmittedProperty name that PreservedStyleWarnings maps to a message.
/// </summary>
public sealed record EbiblosPreservedSourceStyleProperty(
    int CollectionSubtype,
    int StyleIndex,
    string PropertyName,
    byte ValueType,
    long Value,
    int DecodedBlockByteOffset,
    int DecodedBlockByteLength,
    string OmittedProperty);

public static class EbiblosPreservedStyleTextWriter
{
    public static EbiblosBibliographicRewriteResult FromEditedDocument(byte[] originalBytes, DocumentContent edited)
    {
        try
        {
            return EbiblosVariableTextWriter.RewriteEditedText(
                originalBytes,
                edited,
                true,
                true,
                true,
                true,
                true,
                false,
                false,
                false);
        }
        catch (Exception exception) when (
            exception is DecoderFallbackException or System.Xml.XmlException or OverflowException)
        {
            // Turns decoding, XML and overflow failures into one InvalidDataException, keeping the
            // original as the inner exception.
            throw new InvalidDataException(
                "Codifica o valore degli stili sorgente non valido per il profilo di conservazione.", exception);
        }
    }

    public static EbiblosBibliographicRewriteResult FromEditedDocumentWithConservativeFallback(
        byte[] originalBytes,
        DocumentContent edited)
    {
        try
        {
            return FromEditedDocument(originalBytes, edited);
        }
        catch (InvalidDataException exception)
        {
            // Reached only when the preservation profile rejects the data; other exception types
            // propagate unchanged.
            EbiblosBibliographicRewriteResult result;
            try
            {
                result = EbiblosStructuredTextWriter.FromEditedDocument(originalBytes, edited);
            }
            catch (Exception fallbackException) when (
                fallbackException is InvalidDataException or DecoderFallbackException
                or System.Xml.XmlException or OverflowException)
            {
                // If the fallback also fails, the preservation-profile exception is rethrown with
                // its original stack trace, and the fallback failure is dropped.
                ExceptionDispatchInfo.Capture(exception).Throw();
                throw;
            }

            // Clears the preserved properties to null, because this copy did not go through the
            // new profile, and appends a warning saying so.
            return result with
            {
                PreservedSourceStyleProperties = null,
                Warnings = Array.AsReadOnly(result.Warnings
                    .Append("Copia nel profilo conservativo precedente: operazione verificata con le guardie già disponibili. Le proprietà native dello stile non sono state attestate dal nuovo profilo di conservazione.")
                    .ToArray())
            };
        }
    }
}
