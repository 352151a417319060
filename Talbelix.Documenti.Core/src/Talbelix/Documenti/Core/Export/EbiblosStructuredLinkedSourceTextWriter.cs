/*
 * Produces an edited copy of a source through the structured rewrite, then re-verifies that copy
 * against the source before returning it. VerifyComposition recovers the original, checks both
 * hashes, validates both ledgers, and compares the selected native records and their generated
 * anchors pair by pair. If the rewrite or the verification fails with a data-format exception, the
 * linked-source writer is tried on the same bytes. If that also fails, the first error is
 * reported.
 */
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>Composizione verificata di sorgenti con strutture e oggetti di collegamento immutabili.</summary>
public static class EbiblosStructuredLinkedSourceTextWriter
{
    /// <summary>
    /// Preferisce il profilo combinato di titoli, elenchi, immagini strutturati e destinazioni.
    /// Per l'architettura originaria ricade soltanto nel riconoscitore precedente.
    /// </summary>
    public static EbiblosBibliographicRewriteResult FromEditedDocumentWithConservativeFallback(
        byte[] originalBytes, DocumentContent edited)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        // The 32 MiB cap applies before copying. All later work uses the copy, so changes to the
        // caller's array during the call have no effect.
        if (originalBytes.Length > 32 * 1024 * 1024) throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
        byte[] original = originalBytes.ToArray();
        try
        {
            // The result is returned only after it passes VerifyComposition, with one warning
            // appended to those it already has.
            EbiblosBibliographicRewriteResult produced = EbiblosVariableTextWriter.RewriteEditedText(original, edited, true, true, true, true, true, true, true, false);
            VerifyComposition(original, produced);
            return produced with
            {
                Warnings = [.. produced.Warnings, "Profilo composto verificato: inizializzazione, titoli semantici, marcatori di elenco, immagini e interruzioni sorgente restano immutabili insieme a destinazioni e segnalibri. Cambiano soltanto i payload Unicode autorizzati e i campi bibliografici rappresentabili. Le proprietà native non applicate e le unità conservate restano dichiarate separatamente."]
            };
        }
        catch (Exception exception) when (exception is InvalidDataException or DecoderFallbackException or XmlException or OverflowException)
        {
            // Only the four listed exception types reach this fallback; any other exception
            // propagates directly.
            try { return EbiblosLinkedSourceTextWriter.FromEditedDocumentWithConservativeFallback(original, edited); }
            catch (Exception fallbackException) when (fallbackException is InvalidDataException or DecoderFallbackException or XmlException or OverflowException)
            {
                // The fallback's own error is discarded. An original InvalidDataException is
                // rethrown with its stack trace preserved, and the other caught types are wrapped.
                if (exception is InvalidDataException) ExceptionDispatchInfo.Capture(exception).Throw();
                throw new InvalidDataException("La sorgente non appartiene al profilo composto verificato di strutture e collegamenti immutabili.", exception);
            }
        }
    }

    /// <summary>
    /// Throws on the first difference, so returning normally means every check passed.
    /// </summary>
    private static void VerifyComposition(byte[] sourceBytes, EbiblosBibliographicRewriteResult result)
    {
        // The source is recovered independently here instead of trusting the recovery carried in
        // the result.
        EbiblosRecoveryResult original = EbiblosTextRecovery.FromBytes(sourceBytes, true); EbiblosRecoveryResult produced = result.Recovery;
        // Convert.ToHexString emits uppercase hex and string equality is ordinal, so the stored
        // hashes must be uppercase to match.
        if (result.OriginalSha256 != Convert.ToHexString(SHA256.HashData(sourceBytes)) || result.ResultSha256 != Convert.ToHexString(SHA256.HashData(result.Bytes))) throw new InvalidDataException("La verifica della composizione non corrisponde ai byte della sorgente e della copia.");
        EbiblosRecoveryLedgerService.Validate(original.Document, original.Ledger); EbiblosRecoveryLedgerService.Validate(produced.Document, produced.Ledger);
        // Both ledgers are filtered by the same nine record types and paired by position, so entry
        // order must agree between them.
        EbiblosRecoveryEntry[] source = [.. original.Ledger.Entries.Where(entry => entry.RecordType is -8 or -18 or -23 or -29 or -3 or 11 or -11 or -1027 or -1028)];
        EbiblosRecoveryEntry[] resulting = [.. produced.Ledger.Entries.Where(entry => entry.RecordType is -8 or -18 or -23 or -29 or -3 or 11 or -11 or -1027 or -1028)];
        if (source.Length != resulting.Length) throw new InvalidDataException("La composizione ha modificato il numero dei record nativi.");
        for (int i = 0; i < source.Length; i++)
        {
            EbiblosRecoveryEntry sourceEntry = source[i], producedEntry = resulting[i];
            if (sourceEntry.RecordNumber != producedEntry.RecordNumber || sourceEntry.RecordType != producedEntry.RecordType ||
                sourceEntry.Subtype != producedEntry.Subtype || sourceEntry.Disposition != producedEntry.Disposition) throw new InvalidDataException("Identità o applicazione di una struttura nativa alterata nella copia composta.");
            // Negative record types must keep identical bytes, even if their offsets moved. Type
            // 11 is the only selected type exempt from this check.
            if (sourceEntry.RecordType < 0 && !sourceBytes.AsSpan(sourceEntry.SourceByteOffset, sourceEntry.SourceByteLength).SequenceEqual(result.Bytes.AsSpan(producedEntry.SourceByteOffset, producedEntry.SourceByteLength))) throw new InvalidDataException("Un controllo, stile o oggetto nativo non è stato conservato integralmente.");
            // Segments with no source bytes are the generated anchors. They must match in count,
            // role, paragraph, length and text.
            EbiblosRecoverySegment[] sourceSegments = [.. sourceEntry.Segments.Where(s => s.SourceByteLength == 0)], producedSegments = [.. producedEntry.Segments.Where(s => s.SourceByteLength == 0)];
            if (sourceSegments.Length != producedSegments.Length) throw new InvalidDataException("Numero degli ancoraggi generati alterato nella copia composta.");
            for (int segment = 0; segment < sourceSegments.Length; segment++)
            {
                EbiblosRecoverySegment sourceSegment = sourceSegments[segment], producedSegment = producedSegments[segment];
                if (sourceSegment.Role != producedSegment.Role || sourceSegment.ParagraphIndex != producedSegment.ParagraphIndex || sourceSegment.CharacterLength != producedSegment.CharacterLength || original.Document.Paragraphs[sourceSegment.ParagraphIndex].Text.Substring(sourceSegment.CharacterOffset, sourceSegment.CharacterLength) != produced.Document.Paragraphs[producedSegment.ParagraphIndex].Text.Substring(producedSegment.CharacterOffset, producedSegment.CharacterLength)) throw new InvalidDataException("Il testo variabile ha alterato un titolo, marcatore, oggetto o separatore generato.");
                // A bookmark at paragraph start must sit at offset 0 in both copies.
                if (sourceSegment.Role == "segnalibro di inizio paragrafo" && (sourceSegment.CharacterOffset != 0 || producedSegment.CharacterOffset != 0)) throw new InvalidDataException("Segnalibro iniziale spostato nella copia composta.");
            }
        }
    }
}
