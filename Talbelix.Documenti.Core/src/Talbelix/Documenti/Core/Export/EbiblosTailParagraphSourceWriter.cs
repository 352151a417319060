/*
 * Rewrites an eBiblos source so that only whole trailing paragraphs are appended or removed. It
 * first tries the bibliographic paragraph-topology writer and uses its own tail path only when
 * that writer throws InvalidDataException. The tail path recovers the original document and pairs
 * every native text record with exactly one run through AsTrustedOriginalFrames. Appends copy the
 * original bytes and add records modelled on the last frame, while removals truncate at the
 * opening record of the first dropped paragraph. Each output is recovered again and compared
 * through SHA-256 of its JSON form, and RequireCurrent later replays the whole preparation to
 * confirm a prepared result still matches the edited document.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talbelix.Documenti.Core.Import;
namespace Talbelix.Documenti.Core.Export;
/// <summary>
/// Writer a contenitore finito per edit confinati ai paragrafi finali: aggiunge o rimuove soltanto una coda contigua di testo nativo già rappresentata in paragrafi individuali semplici.
/// Il prefisso originale e tutti i suoi record restano identici; ogni aggiunta eredita lo stile dell'ultimo carattere e ogni rimozione ha prova completa di tutti i record coinvolti.
/// </summary>
public static class EbiblosTailParagraphSourceWriter
{
    /// <summary>
    /// Little-endian UTF-16 with no byte-order mark and throwOnInvalidBytes set, so lone surrogates
    /// raise EncoderFallbackException instead of being silently replaced, both in ValidateText and
    /// when payloads are encoded.
    /// </summary>
    private static readonly UnicodeEncoding Utf16 = new(false, false, true);
    /// <summary>
    /// Rejects null arguments, then returns either the delegated topology result or a tail rewrite
    /// built by FromEditedDocument.
    /// </summary>
    public static EbiblosTailParagraphRewriteResult FromEditedDocumentWithConservativeFallback(byte[] originalBytes, DocumentContent edited)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        return FromEditedDocument(originalBytes, edited);
    }
    private static EbiblosTailParagraphRewriteResult FromEditedDocument(byte[] originalBytes, DocumentContent edited)
    {
        // 33554432 bytes is 32 MiB, the same cap applied to the grown copy and checked again in
        // RequireCurrent.
        if (originalBytes.Length > 33554432) { throw new InvalidDataException("Sorgente eBiblos oltre32MiB."); }
        DocumentModel.Validate(edited);
        // SHA-256 of the edited document serialized with default JSON options; RequireCurrent
        // compares against it to detect later edits.
        var inputFingerprint = Sha256(edited);
        // Works on a clone, so later changes to the caller's array cannot alter SourceBytes or the
        // prefix compared against it.
        var source = (byte[])originalBytes.Clone();
        // Any InvalidDataException from the delegate is swallowed and the tail path runs instead.
        // A delegated result carries all six counts as zero and no byte fields, which is the shape
        // RequireCurrent expects.
        try { var delegated = EbiblosBibliographicParagraphTopologySourceWriter.FromEditedDocumentWithConservativeFallback(source, edited); return new(delegated, delegated.CanonicalDocument, inputFingerprint, delegated.OriginalSha256, 0, 0, 0, 0, 0, 0); } catch (InvalidDataException) { }
        var originalRecovery = EbiblosTextRecovery.FromBytes(source, true);
        var originalFrames = AsTrustedOriginalFrames(source, originalRecovery);
        var originalDocument = originalRecovery.Document;
        // Putting the original paragraphs into the edited document and comparing normalized
        // bibliographies proves the edit changes nothing but the paragraph list.
        if (Sha256(global::CompoundFile.DocumentNormalizer.NormalizeBibliography(edited with { Paragraphs = originalDocument.Paragraphs })) != Sha256(global::CompoundFile.DocumentNormalizer.NormalizeBibliography(originalDocument))) { throw new InvalidDataException("I paragrafi finali conservano tutte le altre proprietà e la provenienza originale."); }
        var originalParagraphCount = originalDocument.Paragraphs.Count;
        var targetParagraphCount = edited.Paragraphs.Count;
        // Equal counts would mean an edit inside existing paragraphs, which this path does not
        // handle, and a target of zero is refused so that at least one paragraph remains.
        if (targetParagraphCount == 0 || targetParagraphCount == originalParagraphCount) { throw new InvalidDataException("Il nuovo profilo aggiunge o rimuove soltanto paragrafi finali, lasciandone almeno uno."); }
        // Shared leading paragraphs must serialize identically. For example, going from 5 to 3
        // paragraphs checks indices 0 to 2, and going from 3 to 5 checks the same indices.
        for (var i = 0; i < Math.Min(originalParagraphCount, targetParagraphCount); i++) { if (Sha256(originalDocument.Paragraphs[i]) != Sha256(edited.Paragraphs[i])) { throw new InvalidDataException("Ogni paragrafo preservato deve restare esattamente identico."); } }
        long textLength = 0, runCount = 0;
        foreach (var paragraph in edited.Paragraphs) { textLength += paragraph.Text.Length; runCount += paragraph.Runs?.Count ?? 0; }
        // These budgets cover the whole edited document, not only the new tail.
        if (textLength > 4000000 || runCount > 100000) { throw new InvalidDataException("Testo o frammenti oltre il budget del profilo finale."); }
        var appendedRecords = new List<EbiblosTailAppendedRecord>();
        var removedRecords = new List<EbiblosTailRemovedRecord>();
        var documentParagraphs = new List<Paragraph>();
        int addedTextUnits = 0, removedTextUnits = 0;
        if (targetParagraphCount > originalParagraphCount)
        {
            // The last frame supplies formatting and fields 0 and 4 of the new header lines.
            // appendTemplateEnd is the last frame opening the last paragraph (character offset
            // zero), and its field 2 is reused.
            var appendTemplate = originalFrames[^1]; var appendTemplateEnd = originalFrames.Last(frame => frame.Segment.ParagraphIndex == originalParagraphCount - 1 && frame.Segment.CharacterOffset == 0); var templateParagraph = originalDocument.Paragraphs[^1]; var addedCount = targetParagraphCount - originalParagraphCount;
            // Widening to long keeps the sum itself from overflowing before the comparison.
            if ((long)originalRecovery.Records + addedCount > 100000) { throw new InvalidDataException("Troppi record dopo l'aggiunta dei paragrafi."); }
            documentParagraphs.AddRange(originalDocument.Paragraphs);
            long byteLength = source.Length; string opening;
            for (var i = originalParagraphCount; i < targetParagraphCount; i++)
            {
                var paragraph = edited.Paragraphs[i]; ValidateText(paragraph.Text);
                // A new paragraph must be non-empty, and its runs must concatenate to its text.
                // With text and runs set aside, it must serialize like the last original
                // paragraph, so only its text may differ.
                if (paragraph.Text.Length == 0 || paragraph.Runs is not { Count: > 0 } || string.Concat(paragraph.Runs.Select(run => run.Text)) != paragraph.Text || Sha256(paragraph with { Text = templateParagraph.Text, Runs = null }) != Sha256(templateParagraph with { Runs = null })) { throw new InvalidDataException("Ogni nuovo paragrafo non vuoto eredita le proprietà dell'ultimo paragrafo originale."); }
                // Every run must carry the template's formatting exactly, which is what allows the
                // paragraph to be stored as a single run below.
                foreach (var run in paragraph.Runs) { if (run.Text.Length == 0 || run.Formatting != appendTemplate.Run.Formatting || run.NoteId != null || run.ImageId != null || run.Link != null || run.Formula != null || run.TextField.HasValue || run.FieldBookmark != null) { throw new InvalidDataException("I nuovi frammenti ereditano soltanto lo stile dell'ultimo carattere, senza oggetti o riferimenti."); } }
                opening = appendTemplate.Fields[0] + " 1 " + appendTemplateEnd.Fields[2] + " 8 " + appendTemplate.Fields[4] + " 0\r\n";
                // Size estimate: header bytes, then text plus one terminator unit at 4 bytes per
                // unit in the hex form (field 4 is "3") or 2 otherwise, plus a trailing CRLF in
                // the hex form. A 10-character paragraph adds header+46 bytes in hex form and
                // header+22 otherwise.
                byteLength += Encoding.UTF8.GetByteCount(opening) + ((long)(paragraph.Text.Length + 1) * (appendTemplate.Fields[4] == "3" ? 4 : 2)) + (appendTemplate.Fields[4] == "3" ? 2 : 0);
                if (byteLength > 33554432) { throw new InvalidDataException("Copia eBiblos oltre32MiB."); }
                // The expected model holds each new paragraph as one run with the template
                // formatting, which is what recovery of the written record must produce.
                documentParagraphs.Add(paragraph with { Runs =[new(paragraph.Text, appendTemplate.Run.Formatting)] }); addedTextUnits = checked(addedTextUnits + paragraph.Text.Length);
                // Record numbers continue after the template record: the first appended paragraph
                // gets RecordNumber+1, the second +2, and so on.
                appendedRecords.Add(new(checked(appendTemplate.Entry.RecordNumber + i - originalParagraphCount + 1), i, paragraph.Text.Length, appendTemplate.Entry.RecordNumber, appendTemplateEnd.Entry.RecordNumber, appendTemplate.Entry.RecordType!.Value, int.Parse(appendTemplateEnd.Fields[2], CultureInfo.InvariantCulture), int.Parse(appendTemplate.Fields[4], CultureInfo.InvariantCulture)));
            }
            // The estimate sets the capacity, and the checked cast throws instead of wrapping. The
            // original bytes are written first as the unchanged prefix.
            using var stream = new MemoryStream(checked((int)byteLength)); stream.Write(source);
            // Each paragraph becomes a header line followed by its text plus U+2029 in UTF-16. In
            // the hex form the bytes are written as uppercase hex followed by CRLF. ValidateText
            // already refused U+2029 inside the text, so the terminator cannot be ambiguous.
            for (var i = originalParagraphCount; i < targetParagraphCount; i++) { stream.Write(Encoding.UTF8.GetBytes(appendTemplate.Fields[0] + " 1 " + appendTemplateEnd.Fields[2] + " 8 " + appendTemplate.Fields[4] + " 0\r\n")); var payload = Utf16.GetBytes(edited.Paragraphs[i].Text + "\u2029"); if (appendTemplate.Fields[4] == "3") { stream.Write(Encoding.ASCII.GetBytes(Convert.ToHexString(payload))); stream.Write("\r\n"u8); } else { stream.Write(payload); } }
            var actual = stream.ToArray(); var appendedPrefixLength = source.Length;
            // Recovers the produced bytes and reruns the frame checks. The recovered document must
            // equal the expected paragraphs with the recovered metadata, the record count must
            // grow by exactly the appended count, and the original bytes must remain as the
            // prefix.
            var newRecovery = EbiblosTextRecovery.FromBytes(actual, true); AsTrustedOriginalFrames(actual, newRecovery); if (Sha256(originalDocument with { Paragraphs = documentParagraphs.ToArray(), Metadata = newRecovery.Document.Metadata }) != Sha256(newRecovery.Document) || newRecovery.Records - originalRecovery.Records != appendedRecords.Count - removedRecords.Count || !actual.AsSpan(0, appendedPrefixLength).SequenceEqual(source.AsSpan(0, appendedPrefixLength))) { throw new InvalidDataException("La copia finale non riproduce modello, prefisso e delta dei record verificati."); }
            // Math.Max leaves only one of the appended and removed paragraph counts non-zero.
            return new(null, newRecovery.Document, inputFingerprint, originalRecovery.SourceSha256, Math.Max(0, targetParagraphCount - originalParagraphCount), Math.Max(0, originalParagraphCount - targetParagraphCount), appendedRecords.Count, removedRecords.Count, addedTextUnits, removedTextUnits)
            { SourceBytes = source, ActualBytes = actual, ActualRecovery = newRecovery, PreservedPrefixBytes = appendedPrefixLength, PreservedPrefixSha256 = Sha256(source.AsSpan(0, appendedPrefixLength).ToArray()), AppendedRecords = appendedRecords.AsReadOnly(), RemovedRecords = removedRecords.AsReadOnly() };
        }
        int? preservedPayloadByteLength;
        // Removal path: this is the first frame of the first dropped paragraph, whose index equals
        // the target count. First throws InvalidOperationException if no frame matches.
        var firstRemovedFrame = originalFrames.First(frame => frame.Segment.ParagraphIndex == targetParagraphCount);
        // The cut must fall on a record that opens a paragraph, carrying the opening field values
        // that AsTrustedOriginalFrames demands.
        if (firstRemovedFrame.Segment.CharacterOffset != 0 || firstRemovedFrame.Fields[3] != "8" || firstRemovedFrame.Fields[2] == "-1") { throw new InvalidDataException("Il taglio finale deve coincidere con un'apertura di paragrafo nativa verificata."); }
        // Bytes before this record's offset are kept, and everything from it onward is dropped.
        var preservedPrefixLength = firstRemovedFrame.Entry.SourceByteOffset;
        var actualPayload = source.AsSpan(0, preservedPrefixLength).ToArray(); documentParagraphs.AddRange(originalDocument.Paragraphs.Take(targetParagraphCount));
        // Every frame at or after the cut must belong to a dropped paragraph. Each one is logged
        // with its record number, byte span, position and hash.
        foreach (var frame in originalFrames.Where(frame => frame.Entry.SourceByteOffset >= preservedPrefixLength))
        {
            if (frame.Segment.ParagraphIndex < targetParagraphCount) { throw new InvalidDataException("Il taglio comprende un frammento preservato."); }
            removedRecords.Add(new(frame.Entry.RecordNumber, frame.Entry.SourceByteOffset, frame.Entry.SourceByteLength, frame.Segment.ParagraphIndex, frame.Segment.CharacterOffset, frame.Segment.CharacterLength, frame.Entry.SourceSha256)); removedTextUnits = checked(removedTextUnits + frame.Run.Text.Length);
        }
        // Frames follow ledger order, so the last removed record must end exactly at the end of
        // the source, or part of the tail would be left unaccounted for.
        if (removedRecords.Count == 0 || removedRecords[^1].SourceByteOffset + removedRecords[^1].SourceByteLength != source.Length) { throw new InvalidDataException("Copertura dei record rimossi incompleta."); }
        // The truncated bytes must themselves recover and pass every frame check.
        var recovery = EbiblosTextRecovery.FromBytes(actualPayload, true); AsTrustedOriginalFrames(actualPayload, recovery);
        // The same three checks as the append path; here the record delta is the negative removed
        // count.
        if (Sha256(originalDocument with { Paragraphs = documentParagraphs.ToArray(), Metadata = recovery.Document.Metadata }) != Sha256(recovery.Document) || recovery.Records - originalRecovery.Records != appendedRecords.Count - removedRecords.Count || !actualPayload.AsSpan(0, preservedPrefixLength).SequenceEqual(source.AsSpan(0, preservedPrefixLength)))
        { throw new InvalidDataException("La copia finale non riproduce modello, prefisso e delta dei record verificati."); }
        preservedPayloadByteLength = preservedPrefixLength;
        return new(null, recovery.Document, inputFingerprint, originalRecovery.SourceSha256, Math.Max(0, targetParagraphCount - originalParagraphCount), Math.Max(0, originalParagraphCount - targetParagraphCount), appendedRecords.Count, removedRecords.Count, addedTextUnits, removedTextUnits)
        { SourceBytes = source, ActualBytes = actualPayload, ActualRecovery = recovery, PreservedPrefixBytes = preservedPayloadByteLength.GetValueOrDefault(), PreservedPrefixSha256 = Sha256(source.AsSpan(0, preservedPayloadByteLength.GetValueOrDefault()).ToArray()), AppendedRecords = appendedRecords.AsReadOnly(), RemovedRecords = removedRecords.AsReadOnly() };
    }
    private sealed record TailFrame(EbiblosRecoveryEntry Entry, EbiblosRecoverySegment Segment, InlineSpan Run, string[] Fields);
    /// <summary>
    /// Pairs each native record (type zero or above) with the next run of its paragraph. It checks
    /// that runs are plain, consecutive and cover each paragraph fully, and that header fields and
    /// byte length match the run. It returns frames in ledger order and throws InvalidDataException
    /// otherwise. It is used for originals and for rewritten outputs alike.
    /// </summary>
    private static List<TailFrame> AsTrustedOriginalFrames(byte[] source, EbiblosRecoveryResult recovery)
    {
        global::CompoundFile.ChildComposer.VerifyInheritedStyles(source, recovery); var document = recovery.Document;
        if (document.Paragraphs.Count == 0 || document.Paragraphs.Any(paragraph => paragraph.Text.Length == 0 || paragraph.Bookmarks?.Count > 0) || recovery.Ledger.Entries.Any(entry => entry.RecordType == -2)) { throw new InvalidDataException("Il profilo finale richiede paragrafi originali non vuoti, senza segnalibri."); }
        var nativeEntries = recovery.Ledger.Entries.Where(entry => entry.RecordType is >= 0).ToArray();
        // Native records must form a contiguous tail: no null or negative record type may appear
        // from the first native record onward, and the last one must end at the end of the source.
        if (nativeEntries.Length == 0 || recovery.Ledger.Entries.Where(entry => entry.SourceByteOffset >= nativeEntries[0].SourceByteOffset).Any(entry => entry.RecordType is null or < 0) || nativeEntries[^1].SourceByteOffset + nativeEntries[^1].SourceByteLength != source.Length) { throw new InvalidDataException("Coda nativa non esclusivamente testuale."); }
        var text = string.Concat(document.Paragraphs.Select(paragraph => paragraph.Text)); if (text.Length > 4000000) { throw new InvalidDataException("Testo sorgente oltre il limite."); }
        // Grapheme boundaries of the joined text, with its end added, so every run must start and
        // end between whole text elements.
        var boundaries = StringInfo.ParseCombiningCharacters(text).ToHashSet(); boundaries.Add(text.Length);
        var paragraphRunIndex = new int[document.Paragraphs.Count]; var paragraphOffset = new int[document.Paragraphs.Count]; var paragraphStart = new int[document.Paragraphs.Count];
        // Prefix sums give each paragraph's start in the joined text: lengths 4, 6 and 3 give
        // starts 0, 4 and 10.
        for (var i = 1; i < paragraphStart.Length; i++) { paragraphStart[i] = checked(paragraphStart[i - 1] + document.Paragraphs[i - 1].Text.Length); }
        var frames = new List<TailFrame>();
        foreach (var entry in nativeEntries)
        {
            // Single throws unless the record has exactly one segment with the role "testo".
            var frame=entry.Segments.Single(static segment => segment.Role=="testo");
            // runIndex is a reference into paragraphRunIndex, so the increment advances that
            // paragraph's cursor, and a paragraph's records must appear in run order.
            var paragraphIndex = frame.ParagraphIndex; var runs = document.Paragraphs[paragraphIndex].Runs ?? throw new InvalidDataException("Frammenti originali assenti."); ref var runIndex = ref paragraphRunIndex[paragraphIndex]; var run = runs[runIndex++];
            if (run.Text.Length == 0 || run.Formatting is null || run.Link != null || run.NoteId != null || run.ImageId != null || run.Formula != null || run.TextField != null || run.FieldBookmark != null || frame.CharacterOffset != paragraphOffset[paragraphIndex] || frame.CharacterLength != run.Text.Length || !boundaries.Contains(paragraphStart[paragraphIndex] + paragraphOffset[paragraphIndex]) || !boundaries.Contains(paragraphStart[paragraphIndex] + paragraphOffset[paragraphIndex] + run.Text.Length)) { throw new InvalidDataException("Frammento originale vuoto, ambiguo o con riferimenti."); }
            var bytes = source.AsSpan(entry.SourceByteOffset, entry.SourceByteLength); var newline = bytes.IndexOf("\r\n"u8);
            // Splits the header line into at most six space-separated fields, of which indices 0
            // to 5 are read.
            var fields = Encoding.UTF8.GetString(bytes[..newline]).Split(' ', 6);
            // The last field must be "0". Paragraph openings (offset zero) and continuations must
            // carry different values in fields 2 and 3.
            if (fields[5] != "0" || paragraphOffset[paragraphIndex] == 0 && (fields[3] != "8" || fields[2] == "-1") || paragraphOffset[paragraphIndex] != 0 && (fields[3] != "9" || fields[2] != "-1")) { throw new InvalidDataException("Apertura o continuazione originale non univoca."); }
            var unitBytes = fields[4] == "3" ? 4 : 2; var trailingBytes = fields[4] == "3" ? 6 : 2;
            // The payload must begin just after the header's CRLF. The length must be header plus
            // 2, then units times 2 (or 4 in hex form), then 2 terminator bytes (or 6 with the hex
            // terminator and CRLF). A 5-character hex run needs header+2+20+6 bytes.
            if (frame.SourceByteOffset != entry.SourceByteOffset + newline + 2 || entry.SourceByteLength != newline + 2 + run.Text.Length * unitBytes + trailingBytes) { throw new InvalidDataException("Framing originale non interamente rappresentato."); }
            frames.Add(new(entry, frame, run, fields)); paragraphOffset[paragraphIndex] = checked(paragraphOffset[paragraphIndex] + run.Text.Length);
        }
        // Every run must be consumed and every character covered, or some text would have no
        // native record.
        if (document.Paragraphs.Where((paragraph, i) => paragraphRunIndex[i] != paragraph.Runs!.Count || paragraphOffset[i] != paragraph.Text.Length).Any()) { throw new InvalidDataException("Copertura originale incompleta."); }
        return frames;
    }
    /// <summary>
    /// Refuses over-length text and the U+2029 terminator. The strict encoder catches lone
    /// surrogates and VerifyXmlChars rejects characters invalid in XML, and both failures become
    /// InvalidDataException.
    /// </summary>
    private static void ValidateText(string text) { if (text.Length > 4000000 || text.Contains('\u2029')) { throw new InvalidDataException("Testo aggiunto oltre limite o delimitatore nativo non ammesso."); } try { Utf16.GetByteCount(text); System.Xml.XmlConvert.VerifyXmlChars(text); } catch (Exception exception) when (exception is EncoderFallbackException or System.Xml.XmlException) { throw new InvalidDataException("Unicode aggiunto non valido.", exception); } }
    private static string Sha256(byte[] content) => Convert.ToHexString(SHA256.HashData(content));
    /// <summary>
    /// Equality here means equal default JSON serialization, not reference equality.
    /// </summary>
    private static string Sha256(object value) => Sha256(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, (JsonSerializerOptions?)null)));
    /// <summary>
    /// The six counts in a fixed order, so prepared and rebuilt results can be compared element by
    /// element.
    /// </summary>
    private static int[] Counts(EbiblosTailParagraphRewriteResult result) => [result.AppendedParagraphs, result.RemovedTailParagraphs, result.AppendedNativeTextRecords, result.RemovedNativeTextRecords, result.AddedTextUnits, result.RemovedTextUnits];
    /// <summary>
    /// Confirms a prepared result still belongs to the edited document. A delegated result must
    /// have empty tail fields and is passed on to the delegate's own check. Otherwise the
    /// preparation is replayed on the stored source and must match byte for byte and record for
    /// record.
    /// </summary>
    public static void RequireCurrent(DocumentContent edited, EbiblosTailParagraphRewriteResult prepared)
    {
        ArgumentNullException.ThrowIfNull(edited);ArgumentNullException.ThrowIfNull(prepared);DocumentModel.Validate(edited);
        if (Sha256(edited) != prepared.InputFingerprint) { throw new InvalidDataException("Il documento richiesto è cambiato dopo la preparazione."); }
        // Any tail field set on a delegated result, or a mismatch with the delegate's hash or
        // canonical document, means the result was altered.
        if (prepared.BaseRewrite is { } delegatedBase) { if (prepared.SourceBytes != null || prepared.ActualBytes != null || prepared.ActualRecovery != null || prepared.PreservedPrefixBytes != 0 || prepared.PreservedPrefixSha256 != "" || prepared.AppendedRecords.Count != 0 || prepared.RemovedRecords.Count != 0 || Counts(prepared).Any(static value => value != 0) || prepared.OriginalSha256 != delegatedBase.OriginalSha256 || Sha256(prepared.CanonicalDocument) != Sha256(delegatedBase.CanonicalDocument)) { throw new InvalidDataException("Delega storica finale alterata."); } EbiblosBibliographicParagraphTopologySourceWriter.RequireCurrent(edited, delegatedBase); return; }
        // The stored source must fit the 32 MiB cap and still hash to the OriginalSha256 recorded
        // at preparation.
        if (prepared.SourceBytes is not { Length: <= 33554432 } source || prepared.ActualBytes == null || prepared.ActualRecovery == null || Sha256(source) != prepared.OriginalSha256) { throw new InvalidDataException("Provenienza finale alterata."); }
        // The replay tries the delegate first again, so a rebuilt result carrying BaseRewrite is
        // refused below.
        var rebuilt = FromEditedDocument(source, edited);
        // Bytes, recovery, canonical document, counts, prefix length and hash, and both record
        // logs must all equal the prepared values.
        if (rebuilt.BaseRewrite != null || !prepared.ActualBytes.AsSpan().SequenceEqual(rebuilt.Bytes) || Sha256(prepared.ActualRecovery) != Sha256(rebuilt.ActualRecovery) || Sha256(prepared.CanonicalDocument) != Sha256(rebuilt.CanonicalDocument) || !Counts(prepared).AsSpan().SequenceEqual(Counts(rebuilt)) || prepared.PreservedPrefixBytes != rebuilt.PreservedPrefixBytes || prepared.PreservedPrefixSha256 != rebuilt.PreservedPrefixSha256 || !prepared.AppendedRecords.SequenceEqual(rebuilt.AppendedRecords) || !prepared.RemovedRecords.SequenceEqual(rebuilt.RemovedRecords)) { throw new InvalidDataException("La copia finale non riproduce byte, modello, prefisso e prove native preparate."); }
    }
}
