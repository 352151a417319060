/*
 * Turns an eBiblos recovery result into readable Italian text: labels for each disposition, a
 * detail view of one ledger entry, an excerpt around a review issue, the full byte ledger, and a
 * complete report. Every view that prints positions in the copy first goes through
 * RequireValidLedger, which checks the ledger against the document and against the source hash and
 * size. DescribeEntry is shared by the single-entry view, which caps segments and shows excerpts,
 * and by the ledger text, which lists every segment without excerpts. ToText builds on
 * ToTextLedger and turns ledger validation failures into a notice instead of throwing.
 */
using System.Text;

namespace Talbelix.Documenti.Core.Import;

/// <summary>Rende la mappa di recupero leggibile senza cambiare il documento sorgente.</summary>
public static class EbiblosRecoveryReview
{
    /// <summary>
    /// Only the five listed members have labels, and any other value throws. A member added to the
    /// enum needs a case here, because ToTextLedger iterates every enum value and would otherwise
    /// throw.
    /// </summary>
    public static string DescribeDisposition(EbiblosRecoveryDisposition disposition) => disposition switch
    {
        EbiblosRecoveryDisposition.Applied => "Applicato alla copia",
        EbiblosRecoveryDisposition.PartiallyApplied => "Applicato in parte; resta da verificare",
        EbiblosRecoveryDisposition.PreservedInert => "Conservato come dato inerte, non applicato",
        EbiblosRecoveryDisposition.Omitted => "Omesso dalla copia",
        EbiblosRecoveryDisposition.Unresolved => "Non risolto, da verificare",
        _ => throw new ArgumentOutOfRangeException(nameof(disposition))
    };

    /// <summary>
    /// Ledger positions may be printed only after this check. The ledger must exist, pass
    /// EbiblosRecoveryLedgerService.Validate against the document, and record the same source hash
    /// and byte count as the recovery. Any failure raises InvalidDataException, and ToText catches
    /// that type to fall back to a notice.
    /// </summary>
    public static EbiblosRecoveryLedger RequireValidLedger(EbiblosRecoveryResult recovery)
    {
        ArgumentNullException.ThrowIfNull(recovery);
        if (recovery.Ledger is not { } ledger)
            throw new InvalidDataException("Registro di recupero non disponibile per questa copia.");
        EbiblosRecoveryLedgerService.Validate(recovery.Document, ledger);
        // The digest comparison ignores case, so an uppercase and a lowercase hex string of the
        // same hash count as a match. A mismatch in either the hash or the size rejects the
        // ledger.
        if (!string.Equals(ledger.SourceSha256, recovery.SourceSha256, StringComparison.OrdinalIgnoreCase) ||
            ledger.SourceBytes != recovery.SourceBytes)
            throw new InvalidDataException("Il registro appartiene a un file sorgente diverso. Le posizioni sono disattivate.");
        return ledger;
    }

    public static string DescribeLedgerEntry(EbiblosRecoveryResult recovery, EbiblosRecoveryEntry entry)
    {
        var ledger = RequireValidLedger(recovery);
        ArgumentNullException.ThrowIfNull(entry);
        // Rejects an entry that this ledger's list does not contain, so segments recorded for
        // another recovery are not shown against this document's paragraphs.
        if (!ledger.Entries.Contains(entry))
            throw new ArgumentException("Elemento estraneo al registro di questa copia.", nameof(entry));
        // The single-entry view stops after 32 segments and includes text excerpts. The full
        // ledger text passes int.MaxValue and no excerpts.
        return DescribeEntry(recovery.Document, entry, 32, includePreview: true);
    }

    private static string DescribeEntry(DocumentContent document, EbiblosRecoveryEntry entry, int maxSegments, bool includePreview)
    {
        var output = new StringBuilder();
        output.AppendLine($"{DescribeDisposition(entry.Disposition)}. {entry.Description}");
        output.AppendLine($"Record {entry.RecordNumber}{(entry.RecordType is { } type ? $", tipo {type}" : "")}{(entry.Subtype is { } subtype ? $", sottotipo {subtype}" : "")}.");
        // The end byte is exclusive. For example, offset 100 and length 20 print "da byte 100
        // incluso a byte 120 escluso; 20 byte".
        output.AppendLine($"Sorgente: da byte {entry.SourceByteOffset} incluso a byte {entry.SourceByteOffset + entry.SourceByteLength} escluso; {entry.SourceByteLength} byte. SHA-256 del blocco sorgente: {entry.SourceSha256}.");
        if (entry.IsContext)
            output.AppendLine("Contesto originale conservato, non applicato al Braille. Tabella, effetti dei flag e confini nel testo richiedono verifica manuale.");
        if (entry.Segments.Count == 0)
            output.AppendLine("Nessuna posizione testuale recuperata associata a questo elemento.");
        foreach (var segment in entry.Segments.Take(maxSegments))
        {
            output.AppendLine($"Segmento sorgente: da byte {segment.SourceByteOffset} incluso a byte {segment.SourceByteOffset + segment.SourceByteLength} escluso; {segment.SourceByteLength} byte.");
            // Zero-based indexes are shown one-based. ParagraphIndex 0 with CharacterOffset 4
            // prints "paragrafo 1, posizione 5".
            output.AppendLine($"Copia recuperata: paragrafo {segment.ParagraphIndex + 1}, posizione {segment.CharacterOffset + 1}, lunghezza {segment.CharacterLength} unità UTF-16. {segment.Role}.");
            if (includePreview)
            {
                // The paragraph index gets no bounds check here, so an index outside Paragraphs
                // throws.
                var text = document.Paragraphs[segment.ParagraphIndex].Text;
                // The excerpt spans up to 100 UTF-16 units before the segment and 160 after its
                // end, clamped to the text. The end sum is computed in long so a huge offset plus
                // length cannot overflow. For example, with text length 300, offset 50 and length
                // 10, start is 0 and end is 220.
                var start = Math.Max(0, segment.CharacterOffset - 100);
                var end = (int)Math.Min((long)text.Length, (long)segment.CharacterOffset + segment.CharacterLength + 160);
                // Widens the window so a surrogate pair is never cut: a start on a low surrogate
                // steps back to its high half, and an end just after a high surrogate steps
                // forward to include its low half.
                if (start > 0 && char.IsLowSurrogate(text[start]))
                    start--;
                if (end < text.Length && end > 0 && char.IsHighSurrogate(text[end - 1]))
                    end++;
                // A "[Estratto]" tag marks each side where the excerpt was cut short of the
                // paragraph's bounds.
                output.AppendLine($"{(start > 0 ? "[Estratto] " : "")}{text[start..end]}{(end < text.Length ? " [Estratto]" : "")}");
            }
        }
        // Reports how many segments were left out. For example, 40 segments with a cap of 32 print
        // 8.
        if (entry.Segments.Count > maxSegments)
            output.AppendLine($"Ulteriori posizioni associate: {entry.Segments.Count - maxSegments}. Il rapporto TXT conserva la mappa completa.");
        return output.ToString();
    }

    public static string ToTextLedger(EbiblosRecoveryResult recovery)
    {
        var ledger = RequireValidLedger(recovery);
        return ToTextLedger(recovery.Document, ledger);
    }

    public static string ToTextLedger(DocumentContent document)
    {
        var ledger = EbiblosRecoveryLedgerService.ReadFromDocument(document)
            ?? throw new InvalidDataException("Questo documento non contiene un registro di recupero eBiblos.");
        return ToTextLedger(document, ledger);
    }

    /// <summary>
    /// Lays out the header and coverage notes, then a per-disposition tally, then context and
    /// nested-document warnings, then every block entry and every XML entry. Both public overloads
    /// feed this method a ledger: one that was validated against the recovery, or one read back
    /// from the document itself.
    /// </summary>
    private static string ToTextLedger(DocumentContent document, EbiblosRecoveryLedger ledger)
    {
        var output = new StringBuilder($"Registro di recupero eBiblos, schema {ledger.Schema}.\n");
        output.AppendLine($"Sorgente interamente registrata: {ledger.ConsumedBytes} byte su {ledger.SourceBytes}. SHA-256 sorgente: {ledger.SourceSha256}.");
        output.AppendLine("La copertura descrive l'inventario dei byte letti. Non equivale all'archiviazione di tutti i byte o alla ricostruzione di tutte le funzioni: consultare gli stati e mantenere l'originale.");
        output.AppendLine("SHA-256 della copia verificata: " + ledger.RecoveredDocumentSha256 + ".");
        output.AppendLine("I byte sorgente partono da zero. Le posizioni nella copia partono da uno e contano unità UTF-16. Le posizioni valgono per questa copia verificata prima delle modifiche.");
        // Every enum value gets a line, including those with zero blocks and zero XML elements, so
        // the tally always shows all dispositions.
        foreach (var disposition in Enum.GetValues<EbiblosRecoveryDisposition>())
            output.AppendLine($"{DescribeDisposition(disposition)}: {ledger.Entries.Count(entry => entry.Disposition == disposition)} blocchi sorgente; {ledger.XmlEntries.Count(entry => entry.Disposition == disposition)} elementi XML.");
        output.AppendLine("Dati conservati inerti e funzioni applicate restano distinti. Nessun dato originale conservato viene eseguito.");
        // The context-boundary analysis runs only when the document carries eBiblos contexts.
        if (EbiblosContexts.ReadFromDocument(document) is { } contexts)
            output.AppendLine(RvfContextBoundaries.ToText(RvfContextBoundaries.Analyze(document, ledger, contexts)));
        if (EbiblosNestedRecovery.HasUnresolved(document))
            output.AppendLine("Sottodocumenti originali non ricostruiti: preparazione Braille automatica sospesa per possibili contesti interni non verificati.");
        if (ledger.HasUnresolvedContexts)
            output.AppendLine("Sono presenti contesti eBiblos originali da verificare. La preparazione Braille automatica è sospesa fino alla ricostruzione verificata dei contesti.");
        foreach (var entry in ledger.Entries)
        {
            output.AppendLine();
            // Block entries are separated by a blank line. Each one lists all of its segments
            // without excerpts, so this text holds the complete map that the single-entry view
            // refers to.
            output.Append(DescribeEntry(document, entry, int.MaxValue, includePreview: false));
        }
        foreach (var entry in ledger.XmlEntries)
        {
            output.AppendLine($"XML {entry.Path}, nome {entry.Name}, riga {entry.Line}, colonna {entry.Column}. {DescribeDisposition(entry.Disposition)}. {entry.Description}");
        }
        return output.ToString();
    }

    /// <summary>
    /// Works with or without a ledger. A ledger that is present must still validate, or this throws
    /// before any excerpt is built. The paragraph index and the marker span are checked against the
    /// current copy.
    /// </summary>
    public static string DescribeIssue(EbiblosRecoveryResult recovery, EbiblosRecoveryIssue issue)
    {
        ArgumentNullException.ThrowIfNull(recovery);
        ArgumentNullException.ThrowIfNull(issue);
        if (recovery.Ledger is not null)
            _ = RequireValidLedger(recovery);
        if (issue.ParagraphIndex < 0 || issue.ParagraphIndex >= recovery.Document.Paragraphs.Count)
            throw new ArgumentException("Posizione di revisione non valida.");
        var text = recovery.Document.Paragraphs[issue.ParagraphIndex].Text;
        // The check is written as a subtraction so it does not compute offset plus length. For
        // example, with text length 50 and MarkerLength 5, offsets 0 through 45 are accepted and
        // 46 is rejected.
        if (issue.CharacterOffset < 0 || issue.MarkerLength < 0 || issue.CharacterOffset > text.Length - issue.MarkerLength)
            throw new ArgumentException("Marcatore di revisione non valido.");
        // The issue excerpt is wider than a segment excerpt: up to 160 units before the marker and
        // 240 after it, with the same adjustment for surrogate pairs.
        var start = Math.Max(0, issue.CharacterOffset - 160);
        var end = Math.Min(text.Length, issue.CharacterOffset + issue.MarkerLength + 240);
        if (start > 0 && char.IsLowSurrogate(text[start]))
            start--;
        if (end < text.Length && end > 0 && char.IsHighSurrogate(text[end - 1]))
            end++;
        return issue.Description +
            $"\nPosizione nel file sorgente: byte {issue.SourceByteOffset}.\n\n" +
            $"{(start > 0 ? "[Estratto] " : "")}{text[start..end]}{(end < text.Length ? " [Estratto]" : "")}";
    }

    /// <summary>
    /// Report order is header, counts, warnings, metadata, issues, then the ledger. If a ledger is
    /// present but fails validation, the report stops right after the source hash with the reason,
    /// and no counts, issues or positions are printed. A missing ledger still yields the full
    /// report, ending with a notice that coverage cannot be certified.
    /// </summary>
    public static string ToText(EbiblosRecoveryResult recovery)
    {
        ArgumentNullException.ThrowIfNull(recovery);
        var output = new StringBuilder("Rapporto di recupero eBiblos sperimentale.\n");
        output.AppendLine("SHA-256 sorgente: " + recovery.SourceSha256);
        if (recovery.Ledger is not null)
        {
            try
            {
                _ = RequireValidLedger(recovery);
            }
            catch (InvalidDataException exception)
            {
                output.AppendLine("Registro non verificato. Le posizioni del recupero originale sono disattivate e non vengono riportate per la copia corrente. " + exception.Message);
                return output.ToString();
            }
        }
        output.AppendLine($"Paragrafi: {recovery.Document.Paragraphs.Count}. Titoli recuperati: {recovery.RecoveredHeadings}. Immagini recuperate: {recovery.RecoveredImages}. Tabulazioni recuperate: {recovery.RecoveredTabs}. Marcatori elenco recuperati come testo: {recovery.RecoveredListMarkers}. Collegamenti recuperati: {recovery.RecoveredLinks}. Segnalibri recuperati: {recovery.RecoveredBookmarks}. Note editabili recuperate: {recovery.RecoveredNotes}. Tabelle recuperate: {recovery.RecoveredTables}, con {recovery.RecoveredTableCells} celle anchor.");
        output.AppendLine("I marcatori elenco sono testo fisso: la numerazione non si aggiorna automaticamente. Titoli e immagini recuperati restano strutture modificabili nella copia.");
        // A nested marker's number joins the counters of its ancestor levels as the file holds them.
        if (recovery.ListMarkers.Any(static marker => marker.SourceLevel > 0))
            output.AppendLine("Nei livelli annidati il numero è composto dai contatori degli antenati presenti nel file originale.");
        output.AppendLine($"Elementi non recuperati da verificare: {recovery.Issues.Count}. Le posizioni testuali si riferiscono alla copia recuperata e contano unità UTF-16, a partire da uno. I byte sorgente sono contati a partire da zero.");
        foreach (var warning in recovery.Warnings)
            output.AppendLine(warning);
        var metadata = recovery.MetadataRecovery;
        if (metadata is not null)
        {
            output.AppendLine($"\nMetadati XML sorgente conservati: {metadata.SourceXmlBytes} byte. Dati conservati per recupero successivo; non equivalgono a funzioni originali ricostruite.");
            foreach (var property in metadata.PreservedProperties)
            {
                // Each preserved RVF property is listed with its record and source byte, followed
                // by its raw parameter lines and, when present, the hash of its binary block.
                output.AppendLine($"Proprietà RVF sottotipo {property.Subtype}, record {property.RecordNumber}, byte sorgente {property.SourceByteOffset}. Conservata, non applicata all'impaginazione.");
                foreach (var parameter in property.Parameters)
                    output.AppendLine(parameter);
                if (property.BinarySha256 is { } sha)
                    output.AppendLine("SHA-256 blocco binario conservato: " + sha);
            }
        }
        foreach (var issue in recovery.Issues)
            output.AppendLine($"\n{issue.Description} Byte sorgente: {issue.SourceByteOffset}.");
        if (recovery.Ledger is not null)
        {
            try
            {
                output.AppendLine();
                // ToTextLedger validates again. The catch handles an InvalidDataException raised
                // there or while the ledger text is built, keeping the report already assembled
                // and adding a notice in place of the ledger.
                output.Append(ToTextLedger(recovery));
            }
            catch (InvalidDataException exception)
            {
                output.AppendLine("Registro non verificato; nessuna vecchia posizione viene usata. " + exception.Message);
            }
        }
        else
        {
            output.AppendLine("Registro di recupero non disponibile. Non è possibile certificare la copertura dei byte di questa copia.");
        }
        return output.ToString();
    }
}
