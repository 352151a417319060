/*
 * Exposes limits for paragraph styles and tab stops and forwards layout preparation and currency
 * checks to EbiblosFormattedDocumentWriter with fixed flags.
 */
using BrailleColumnTablePreparation;
using CompoundFile;
using System.Security.Cryptography;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Core.Export;

/// <summary>Prepares and checks the formatted eBiblos layout output of a document.</summary>
public static class EbiblosLayoutDocumentWriter
{
    public const int MaximumParagraphStyles = 512;
    public const int MaximumTotalTabStops = 2048;
    public static EbiblosFormattedDocumentResult Prepare(DocumentContent document) => EbiblosFormattedDocumentWriter.BuildFormatted(document, true, false);
    /// <summary>
    /// Delegates unchanged, so a prepared result is checked by the same writer that built it.
    /// </summary>
    public static void RequireCurrent(DocumentContent document, EbiblosFormattedDocumentResult prepared) => EbiblosFormattedDocumentWriter.RequireCurrent(document, prepared);
}
