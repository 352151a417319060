/*
 * Exports a document as bytes in the requested format and wraps them, with hashes and notes for
 * the user, in an anonymous result object. Docx, epub and html are written to memory, size-checked
 * and imported again; for docx and epub the fingerprint must match the original model, or the
 * method throws. The other formats go to their own writers, and the rewrite format needs the
 * original source as base64 and refuses output identical to it. Every path ends with a 32 MiB cap,
 * a SHA-256 hex digest of the output and deduplicated notes.
 */
using System.Security.Cryptography;
using Talbelix.Documenti.Core;

internal static class MacExport
{
    public static object Prepare(DocumentContent document, string sourceHash, string format, string? originalData, WebelSparshaSource? webelSource = null)
    {
        byte[] output;
        List<string> notes = new();
        bool verified = false;
        string outputFormat = format;
        // This stays empty except in the rewrite branch, where it holds the hash of the source and
        // is returned as bookmarkHash.
        string originalHash = "";
        if (format is "docx" or "epub" or "html")
        {
            using var memory = new MemoryStream();
            switch (format)
            {
                case "docx": DocumentFormats.ExportDocx(document, memory); break;
                case "epub": DocumentFormats.ExportEpub(document, memory); break;
                default: DocumentFormats.ExportHtml(document, memory); break;
            }
            output = memory.ToArray();
            // The limit is 8 MiB for html and 32 MiB for the other two, so a 10 MiB html export
            // throws while a 10 MiB docx goes on to the check.
            if (output.Length > (format == "html" ? 8 * 1024 * 1024 : 32 * 1024 * 1024)) throw new InvalidDataException("Esportazione oltre il limite di riapertura.");
            using var check = new MemoryStream(output, false);
            // The import reads the exported bytes back through a read-only stream; html uses the
            // rich importer.
            LoadResult reopened = format switch { "docx" => DocumentFormats.ImportDocx(check), "epub" => DocumentFormats.ImportEpub(check), _ => RichDocumentFormats.ImportHtml(check) };
            // Html is not compared by fingerprint, so verified stays false for it.
            if (format != "html")
            {
                verified = DocumentContents.Fingerprint(reopened.Document) == DocumentContents.Fingerprint(document);
                if (!verified) throw new InvalidDataException("La rilettura non conserva esattamente il modello: nessuna copia esportata. Conserva il documento TADOC.");
                notes.Add("Riapertura verificata in Syvolor: modello completo identico. Il contenuto standard per altri lettori conserva gli elementi supportati.");
            }
            else notes.Add("HTML verificato come XHTML leggibile. È una copia di consultazione: impaginazione, campi dinamici e proprietà private richiedono l’originale TADOC o DOCX.");
            // Export warnings and import warnings may repeat; the Distinct call in the final join
            // removes duplicates.
            notes.AddRange(DocumentFormats.GetExportWarnings(document, "copia." + format)); notes.AddRange(reopened.Warnings);
        }
        else if (format == "webel-bprt-sparsha-txt")
        {
            var copy = WebelSparshaCopy.Prepare(document, webelSource);
            // The result keeps the requested format in format, while outputFormat gives the real
            // container, here txt.
            output = copy.Bytes; outputFormat = "txt"; notes.Add(copy.Instructions);
        }
        else if (format is "cometlight-leo-minor-1-docx" or "cometlight-leo-minor-1l-docx")
        {
            var copy = CometLightTranslationCopy.Prepare(document, format);
            output = copy.Bytes; outputFormat = "docx"; notes.Add(copy.Instructions);
        }
        else if (format == "ebiblos-new")
        {
            var copy = Talbelix.Documenti.Core.Export.EbiblosLinkedDocumentWriter.Prepare(document);
            Talbelix.Documenti.Core.Export.EbiblosLinkedDocumentWriter.RequireCurrent(document, copy);
            output = copy.Bytes;
            outputFormat = "ebiblos";
            notes.Add($"Nuovo eBiblos sperimentale: {copy.ParagraphCount} paragrafi,{copy.TextUnits} unità di testo,{copy.BibliographicFields} campi bibliografici. Testo,stili e proprietà ammesse riletti dal motore; collegamenti verificati: {copy.Recovery.RecoveredLinks}; segnalibri: {copy.Recovery.RecoveredBookmarks}.");
            notes.Add("Il profilo ammette i contenuti verificati dal motore; elementi fuori profilo vengono rifiutati. Le dimensioni non specificate usano il valore predefinito del profilo. Conserva TADOC e verifica la copia nel programma destinatario.");
        }
        else if (format == "ebiblos-rewrite")
        {
            // Null original data throws before decoding; invalid base64 makes FromBase64String
            // throw FormatException.
            string originalBase64 = originalData ?? throw new InvalidDataException("Scegli la stessa sorgente eBiblos da cui è stato recuperato il documento.");
            byte[] original = Convert.FromBase64String(originalBase64);
            if (original.Length > 32 * 1024 * 1024) throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
            // This hashes the original source, not the output, so the caller can tie the copy to
            // its source.
            originalHash = Convert.ToHexString(SHA256.HashData(original));
            var rewrite = Talbelix.Documenti.Core.Export.EbiblosUniformBodySourceWriter.FromEditedDocumentWithConservativeFallback(original, document);
            Talbelix.Documenti.Core.Export.EbiblosUniformBodySourceWriter.RequireCurrent(document, rewrite);
            output = rewrite.Bytes;
            outputFormat = "ebiblos";
            // A byte-for-byte match would mean no edit was carried over, so no copy is produced.
            if (output.AsSpan().SequenceEqual(original)) throw new InvalidDataException("Nessuna modifica verificata: la copia sarebbe identica alla sorgente.");
            // With no base rewrite and no replaced body, a short count summary is enough;
            // otherwise the detailed counts of the conservative path are reported.
            if (rewrite.BaseRewrite == null && !rewrite.BodyWasReplaced)
            {
                notes.Add($"Copia eBiblos verificata. Paragrafi modificati: {rewrite.ChangedFragments}. Paragrafi aggiunti: {rewrite.InsertedParagraphs}. Paragrafi rimossi: {rewrite.RemovedParagraphs}.");
            }
            else
            {
                notes.Add($"Riscrittura conservativa eBiblos sperimentale. Frammenti cambiati: {rewrite.ChangedFragments}; campi bibliografici: {rewrite.ChangedBibliographicFields}; variazioni confini paragrafi: {rewrite.ChangedParagraphBreaks}. Paragrafi aggiunti in fondo: {rewrite.AppendedParagraphs}; rimossi in fondo: {rewrite.RemovedTailParagraphs}; inseriti nel corpo: {rewrite.MiddleInsertedParagraphs}; rimossi nel corpo: {rewrite.MiddleRemovedParagraphs}. Corpo sostituito: {rewrite.BodyWasReplaced}.");
            }
            notes.AddRange(rewrite.Warnings);
            notes.Add("Sorgente riconosciuta e rilettura verificate. Scrivi un file nuovo e verifica la riapertura nel programma destinatario. La sorgente resta separata.");
        }
        else throw new InvalidDataException("Formato di esportazione sconosciuto.");
        // This final cap covers every branch, including the writers that have no size check of
        // their own.
        if (output.Length > 32 * 1024 * 1024) throw new InvalidDataException("Copia oltre32MiB.");
        // Distinct keeps the first occurrence of each note in order before the notes are joined by
        // newlines.
        return new { ok = true, value = new { hash = sourceHash, format, outputFormat, base64 = Convert.ToBase64String(output), outputHash = Convert.ToHexString(SHA256.HashData(output)), bookmarkHash = originalHash, verified, notes = string.Join("\n", notes.Distinct()) } };
    }
}
