/*
 * Rewrites an eBiblos source so that one contiguous block of paragraphs is inserted into or
 * removed from the middle, while every byte before and after the block is copied unchanged. Build
 * first hands the edit to the tail writer. Only if that throws InvalidDataException does it find
 * the block by matching paragraph fingerprints from both ends, then splice new text frames in or
 * cut whole frames out. Frames parses and checks the native text records of both the source and
 * the spliced output, and each kept record is checked again at its shifted position.
 * RequireCurrent rebuilds from the stored source bytes and requires every byte, counter and record
 * proof to match what was prepared.
 */
namespace Talbelix.Documenti.Core.Export;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using Import;
using CompoundFile;

/// <summary>Inserisce o elimina, nell'ordine e nella grafia sorgente, un blocco di paragrafi contigui, preservando byte e record del resto e delegando prima alla riscrittura di coda.</summary>
public static class EbiblosMiddleParagraphSourceWriter
{
    /// <summary>
    /// Little-endian UTF-16 with no byte order mark; the third argument makes encoding throw on
    /// lone surrogates, which Utf16Text relies on.
    /// </summary>
    private static readonly UnicodeEncoding Utf16 = new(false, false, true);

    /// <summary>Tenta prima la riscrittura di coda; altrimenti applica l'inserimento o la rimozione posizionale verificata.</summary>
    public static EbiblosMiddleParagraphRewriteResult FromEditedDocumentWithConservativeFallback(byte[] originalBytes, DocumentContent edited)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        return Build(originalBytes, edited);
    }

    /// <summary>
    /// Shared by the public entry point and by RequireCurrent, so the same inputs must always give
    /// the same bytes and proofs; any failed check throws InvalidDataException.
    /// </summary>
    private static EbiblosMiddleParagraphRewriteResult Build(byte[] bytes, DocumentContent edited)
    {
        // 33,554,432 is 32 MiB, the same cap that later applies to the spliced copy.
        if (bytes.Length > 33_554_432) throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
        DocumentModel.Validate(edited);
        string input = Fingerprint(edited);
        // Works on a private copy, and this copy is what SourceBytes holds, so later changes to
        // the caller's array cannot alter the prepared result.
        byte[] source = bytes.ToArray();
        try
        {
            var tail = EbiblosTailParagraphSourceWriter.FromEditedDocumentWithConservativeFallback(source, edited);
            // A tail rewrite reports zero middle counts and inserted records, and takes over the
            // tail's removed-record and text-unit figures, so RequireCurrent can later check these
            // mirrored values.
            return new EbiblosMiddleParagraphRewriteResult(tail, tail.CanonicalDocument, input, tail.OriginalSha256, 0, 0, 0, tail.RemovedNativeTextRecords, tail.AddedTextUnits, tail.RemovedTextUnits)
            { PreservedPrefixBytes = tail.PreservedPrefixBytes, PreservedPrefixSha256 = tail.PreservedPrefixSha256, RemovedRecords = tail.RemovedRecords };
        }
        catch (InvalidDataException) { }
        // Only InvalidDataException from the tail writer reaches this point; any other exception
        // propagates.
        EbiblosRecoveryResult sourceRecovery = EbiblosTextRecovery.FromBytes(source, true);
        var segments = Frames(source, sourceRecovery);
        DocumentContent original = sourceRecovery.Document;
        int originalCount = original.Paragraphs.Count, editedCount = edited.Paragraphs.Count;
        // Both an empty edit and an edit with the same paragraph count are refused, because only a
        // pure insertion or removal of whole paragraphs is handled.
        if (editedCount == 0 || originalCount == editedCount) throw new InvalidDataException("Il nuovo profilo inserisce o rimuove un blocco intero lasciando almeno un paragrafo.");
        // Puts the original paragraphs into the edited document so that the comparison covers
        // everything except paragraphs, after the bibliography is normalized on both sides.
        if (Fingerprint((object)DocumentNormalizer.NormalizeBibliography(edited with { Paragraphs = original.Paragraphs })) != Fingerprint((object)DocumentNormalizer.NormalizeBibliography(original))) throw new InvalidDataException("Le proprietà esterne ai paragrafi e la provenienza devono restare identiche.");
        long text = 0, runs = 0; foreach (var p in edited.Paragraphs) { text += p.Text.Length; runs += p.Runs?.Count ?? 0; }
        if (text > 4_000_000 || runs > 100_000) throw new InvalidDataException("Testo o frammenti oltre il budget finale.");
        // Plain JSON of each paragraph serves as its signature, so two paragraphs count as equal
        // only if text, runs and properties all match.
        string[] oldSignatures = original.Paragraphs.Select(p => Fingerprint(p)).ToArray();
        string[] editedSignatures = edited.Paragraphs.Select(p => Fingerprint(p)).ToArray();
        bool insert = editedCount > originalCount;
        // delta is the block size; checkEnd is the shorter count, which bounds the candidate start
        // positions 0..checkEnd.
        int delta = Math.Abs(editedCount - originalCount), checkEnd = Math.Min(originalCount, editedCount);
        bool[] prefix = new bool[checkEnd + 1], suffix = new bool[checkEnd + 1];
        prefix[0] = true; suffix[checkEnd] = true;
        // prefix[i] is true when the first i paragraphs of both documents agree.
        for (int i = 0; i < checkEnd; i++) prefix[i + 1] = prefix[i] && oldSignatures[i] == editedSignatures[i];
        // suffix[i] is true when everything from i onward matches after shifting by delta.
        // Example: original A B C, edited A X B C gives prefix T T F F and suffix F T T T, so the
        // only candidate is i = 1.
        for (int i = checkEnd - 1; i >= 0; i--) suffix[i] = suffix[i + 1] && (insert ? oldSignatures[i] == editedSignatures[i + delta] : oldSignatures[i + delta] == editedSignatures[i]);
        int start = -1, boundaryCount = 0;
        for (int i = 0; i <= checkEnd; i++) if (prefix[i] && suffix[i]) { start = i; boundaryCount++; }
        // Repeated paragraphs make the position ambiguous. Example: original A A, edited A A A
        // gives true prefix and suffix at 0, 1 and 2, so three boundaries are found and the edit
        // is refused.
        if (boundaryCount != 1) throw new InvalidDataException("La posizione del blocco non è univoca: i paragrafi conservati non identificano una sola operazione.");
        var paragraphStarts = new int[originalCount];
        // Maps each paragraph to the index of its first frame, meaning the frame whose character
        // offset is 0; Frames guarantees that each paragraph has exactly one.
        for (int i = 0; i < segments.Count; i++) if (segments[i].Segment.CharacterOffset == 0) paragraphStarts[segments[i].Segment.ParagraphIndex] = i;
        // When start equals originalCount the block is appended after the last paragraph, so the
        // whole source is kept as prefix.
        int oldStartFrame = start == originalCount ? segments.Count : paragraphStarts[start], preservedPrefix = start == originalCount ? source.Length : segments[oldStartFrame].Entry.SourceByteOffset;
        var inserted = new List<EbiblosTailAppendedRecord>(); var removed = new List<EbiblosTailRemovedRecord>(); var paragraphs = new List<Paragraph>();
        int removedTextUnits = 0, addedTextUnits = 0; int oldDelta = 0, oldEnd = preservedPrefix; byte[] newFrames = Array.Empty<byte>();
        paragraphs.AddRange(original.Paragraphs.Take(start));
        if (insert)
        {
            // The long cast keeps the sum from overflowing before it is compared with the record
            // cap.
            if ((long)sourceRecovery.Records + delta > 100_000) throw new InvalidDataException("Troppi record dopo l'inserimento.");
            int boundaryParagraph = start == 0 ? 0 : start - 1;
            var boundary = segments[paragraphStarts[boundaryParagraph]];
            // The style comes from the last frame before the insertion point, which is the end of
            // the previous paragraph, or from the first frame of the document when inserting at
            // the start.
            var styleSource = start == 0 ? boundary : segments[start == originalCount ? segments.Count - 1 : paragraphStarts[start] - 1];
            var originalBoundary = original.Paragraphs[boundaryParagraph];
            // New records take the record number of the first displaced frame, or follow the last
            // record when appending; checked arithmetic throws on overflow.
            int firstRecord = start == originalCount ? checked(segments[^1].Entry.RecordNumber + 1) : segments[oldStartFrame].Entry.RecordNumber;
            long sourceBytes = source.Length;
            for (int i = start; i < start + delta; i++)
            {
                var p = edited.Paragraphs[i];
                Utf16Text(p.Text);
                // A new paragraph must be non-empty, its runs must concatenate exactly to its
                // text, and all its other properties must equal those of the boundary paragraph.
                if (p.Text.Length == 0 || p.Runs is not { Count: > 0 } || string.Concat(p.Runs.Select(r => r.Text)) != p.Text || Fingerprint(p with { Text = originalBoundary.Text, Runs = null }) != Fingerprint(originalBoundary with { Runs = null }))
                    throw new InvalidDataException("I nuovi paragrafi non vuoti ereditano le proprietà del paragrafo precedente, oppure del primo all'inizio.");
                foreach (var run in p.Runs!)
                    if (run.Text.Length == 0 || run.Formatting != styleSource.Run.Formatting || run.NoteId != null || run.ImageId != null || run.Link != null || run.Formula != null || run.TextField != null || run.FieldBookmark != null)
                        throw new InvalidDataException("I nuovi frammenti devono avere il solo stile del carattere sorgente prescelto.");
                // Header fields follow the layout Frames accepts for an opening frame: field 3 is
                // 8, field 5 is 0, field 2 comes from the boundary paragraph and fields 0 and 4
                // from the style source.
                string header = styleSource.Fields[0] + " 1 " + boundary.Fields[2] + " 8 " + styleSource.Fields[4] + " 0\r\n";
                // The +1 counts the U+2029 terminator. When field 4 is "3", each UTF-16 code unit
                // is written as four hex characters and a CRLF follows. Example: "Ciao" takes
                // 5×4+2 = 22 bytes after the header, or 10 bytes otherwise.
                sourceBytes += Encoding.UTF8.GetByteCount(header) + ((long)p.Text.Length + 1) * (styleSource.Fields[4] == "3" ? 4 : 2) + (styleSource.Fields[4] == "3" ? 2 : 0);
                if (sourceBytes > 33_554_432) throw new InvalidDataException("Copia eBiblos oltre32MiB.");
                // The expected model has all runs merged into one span, because each inserted
                // paragraph is written as one record.
                paragraphs.Add(p with { Runs = [new InlineSpan(p.Text, styleSource.Run.Formatting)] });
                addedTextUnits += p.Text.Length;
                inserted.Add(new EbiblosTailAppendedRecord(firstRecord + i - start, i, p.Text.Length, styleSource.Entry.RecordNumber, boundary.Entry.RecordNumber, styleSource.Entry.RecordType!.Value, int.Parse(boundary.Fields[2], CultureInfo.InvariantCulture), int.Parse(styleSource.Fields[4], CultureInfo.InvariantCulture)));
            }
            // The capacity is exactly the size counted in the first loop, so the two loops must
            // write identical headers and bodies.
            using var inserts = new MemoryStream(checked((int)(sourceBytes - source.Length)));
            for (int i = start; i < start + delta; i++)
            {
                inserts.Write(Encoding.UTF8.GetBytes(styleSource.Fields[0] + " 1 " + boundary.Fields[2] + " 8 " + styleSource.Fields[4] + " 0\r\n"));
                // The paragraph terminator is added here, which is why Utf16Text rejects U+2029
                // inside the text.
                var data = Utf16.GetBytes(edited.Paragraphs[i].Text + "\u2029");
                if (styleSource.Fields[4] == "3") { inserts.Write(Encoding.ASCII.GetBytes(Convert.ToHexString(data))); inserts.Write("\r\n"u8); } else inserts.Write(data);
            }
            // The original paragraphs from start onward follow the inserted block unchanged.
            newFrames = inserts.ToArray(); paragraphs.AddRange(original.Paragraphs.Skip(start));
        }
        else
        {
            // Finds the first frame after the removed block, or the end of the frame list when the
            // block reaches the last paragraph.
            int oldAfter = start + delta == originalCount ? segments.Count : paragraphStarts[start + delta];
            // oldDelta counts removed frames, not paragraphs, because a paragraph can span several
            // continuation records.
            oldDelta = oldAfter - oldStartFrame;
            // Removal cuts whole records, from the first frame of the block up to the byte offset
            // where the next kept frame starts.
            oldEnd = oldAfter == segments.Count ? source.Length : segments[oldAfter].Entry.SourceByteOffset;
            for (int f = oldStartFrame; f < oldAfter; f++)
            {
                var frame = segments[f];
                removed.Add(new(frame.Entry.RecordNumber, frame.Entry.SourceByteOffset, frame.Entry.SourceByteLength, frame.Segment.ParagraphIndex, frame.Segment.CharacterOffset, frame.Segment.CharacterLength, frame.Entry.SourceSha256));
                removedTextUnits += frame.Run.Text.Length;
            }
            paragraphs.AddRange(original.Paragraphs.Skip(start + delta));
        }
        // actualEnd is where the preserved suffix begins in the output; it equals preservedPrefix
        // when removing, because newFrames stays empty.
        int actualEnd = checked(preservedPrefix + newFrames.Length);
        int size = checked(actualEnd + source.Length - oldEnd);
        if (size > 33_554_432) throw new InvalidDataException("Copia eBiblos oltre32MiB.");
        using var stream = new MemoryStream(size);
        // Output is source prefix, then new frames, then the source suffix from oldEnd; when
        // inserting, oldEnd equals preservedPrefix, so nothing is dropped.
        stream.Write(source.AsSpan(0, preservedPrefix)); stream.Write(newFrames); stream.Write(source.AsSpan(oldEnd));
        var actual = stream.ToArray();
        var actualRecovery = EbiblosTextRecovery.FromBytes(actual, true);
        // Called only for its checks, so the output must satisfy the same framing rules as the
        // source.
        Frames(actual, actualRecovery);
        // The re-read model must equal the expected paragraphs, and the record count must change
        // by exactly inserted minus removed.
        if (Fingerprint(original with { Paragraphs = paragraphs.ToArray(), Metadata = actualRecovery.Document.Metadata }) != Fingerprint(actualRecovery.Document) || actualRecovery.Records - sourceRecovery.Records != inserted.Count - removed.Count) throw new InvalidDataException("Rilettura o conteggio nativo non corrispondente alla trasformazione posizionale.");
        // Output text records keyed by record number; ToDictionary throws if a number repeats.
        var outputEntries = actualRecovery.Ledger.Entries.Where(e => e.RecordType >= 0).ToDictionary(e => e.RecordNumber);
        var preserved = new List<EbiblosMiddlePreservedRecord>();
        foreach (var d in segments)
        {
            // Skips frames inside the removed byte range. When inserting, preservedPrefix equals
            // oldEnd, so no frame is skipped.
            if (!insert && d.Entry.SourceByteOffset >= preservedPrefix && d.Entry.SourceByteOffset < oldEnd) continue;
            bool after = d.Entry.SourceByteOffset >= oldEnd;
            // Frames after the block shift by the number of records inserted or removed; paragraph
            // indexes shift by delta and byte offsets by actualEnd − oldEnd.
            int rec = checked(d.Entry.RecordNumber + (after ? (insert ? inserted.Count : -oldDelta) : 0));
            int idx = checked(d.Segment.ParagraphIndex + (after ? (insert ? delta : -delta) : 0));
            int offset = checked(d.Entry.SourceByteOffset + (after ? actualEnd - oldEnd : 0));
            // Each kept record must reappear at its shifted number and offset with the same
            // length, hash, type, paragraph and raw bytes.
            if (!outputEntries.TryGetValue(rec, out var output) || output.SourceByteOffset != offset || output.SourceByteLength != d.Entry.SourceByteLength || output.SourceSha256 != d.Entry.SourceSha256 || output.RecordType != d.Entry.RecordType || output.Segments.Single(s => s.Role == "testo").ParagraphIndex != idx || !source.AsSpan(d.Entry.SourceByteOffset, d.Entry.SourceByteLength).SequenceEqual(actual.AsSpan(offset, output.SourceByteLength))) throw new InvalidDataException("Record preservato non corrispondente al suo ordinale o intervallo finale.");
            preserved.Add(new(d.Entry.RecordNumber, d.Segment.ParagraphIndex, d.Entry.SourceByteOffset, d.Entry.SourceByteLength, rec, idx, offset, d.Entry.SourceSha256));
        }
        // Every source frame must be either kept or removed, every output record either kept or
        // inserted, and the prefix and suffix must be byte-identical.
        if (preserved.Count + removed.Count != segments.Count || preserved.Count + inserted.Count != outputEntries.Count || !source.AsSpan(0, preservedPrefix).SequenceEqual(actual.AsSpan(0, preservedPrefix)) || !source.AsSpan(oldEnd).SequenceEqual(actual.AsSpan(actualEnd))) throw new InvalidDataException("Copertura completa dei record o dei prefissi e suffissi non verificata.");
        // The two prefix and suffix hashes and the record lists become the proofs that
        // RequireCurrent compares.
        return new(null, actualRecovery.Document, input, sourceRecovery.SourceSha256, insert ? delta : 0, insert ? 0 : delta, inserted.Count, removed.Count, addedTextUnits, removedTextUnits)
        { SourceBytes = source, ActualBytes = actual, ActualRecovery = actualRecovery, OperationStartParagraph = start, PreservedPrefixBytes = preservedPrefix, PreservedSuffixSourceOffset = oldEnd, PreservedSuffixOutputOffset = actualEnd, PreservedPrefixSha256 = Sha256(source.AsSpan(0, preservedPrefix).ToArray()), PreservedSuffixSha256 = Sha256(source.AsSpan(oldEnd).ToArray()), PreservedRecords = preserved.AsReadOnly(), InsertedRecords = inserted.AsReadOnly(), RemovedRecords = removed.AsReadOnly() };
    }

    /// <summary>
    /// Pairs each native text record with its run and header fields, and only accepts a layout in
    /// which text records form the tail of the file and cover every paragraph run in order.
    /// </summary>
    private static List<ParsedFrame> Frames(byte[] b, EbiblosRecoveryResult recovery)
    {
        ChildComposer.VerifyInheritedStyles(b, recovery); DocumentContent doc = recovery.Document;
        // Bookmarks, empty paragraphs and any ledger entry of type −2 are refused outright.
        if (doc.Paragraphs.Count == 0 || doc.Paragraphs.Any(p => p.Text.Length == 0 || p.Bookmarks?.Count > 0) || recovery.Ledger.Entries.Any(e => e.RecordType == -2)) throw new InvalidDataException("Il profilo finale richiede paragrafi originali non vuoti, senza segnalibri.");
        var entries = recovery.Ledger.Entries.Where(e => e.RecordType >= 0).ToArray();
        // From the first text record onward no entry may have a null or negative type, and the
        // last text record must end exactly at the end of the file.
        if (entries.Length == 0 || recovery.Ledger.Entries.Where(e => e.SourceByteOffset >= entries[0].SourceByteOffset).Any(e => e.RecordType is null or < 0) || entries[^1].SourceByteOffset + entries[^1].SourceByteLength != b.Length) throw new InvalidDataException("Coda nativa non esclusivamente testuale.");
        string source = string.Concat(doc.Paragraphs.Select(p => p.Text));
        if (source.Length > 4_000_000) throw new InvalidDataException("Testo sorgente oltre il limite.");
        // Text element starts over the concatenated paragraph text; run edges must fall on these,
        // so no record splits a combining sequence or surrogate pair.
        var boundaries = System.Globalization.StringInfo.ParseCombiningCharacters(source).ToHashSet(); boundaries.Add(source.Length);
        var indices = new int[doc.Paragraphs.Count]; var offsets = new int[doc.Paragraphs.Count]; var starts = new int[doc.Paragraphs.Count];
        // starts holds each paragraph's character offset within the concatenated text.
        for (int i = 1; i < starts.Length; i++) starts[i] = checked(starts[i - 1] + doc.Paragraphs[i - 1].Text.Length);
        var rows = new List<ParsedFrame>();
        foreach (var en in entries)
        {
            var seg = en.Segments.Single(s => s.Role == "testo"); int pi = seg.ParagraphIndex;
            var runs = doc.Paragraphs[pi].Runs ?? throw new InvalidDataException("Frammenti originali assenti.");
            // Ledger order must match run order within each paragraph; indices[pi] tracks the next
            // run to consume.
            var r = runs[indices[pi]++];
            if (r.Text.Length == 0 || r.Formatting is null || r.Link != null || r.NoteId != null || r.ImageId != null || r.Formula != null || r.TextField != null || r.FieldBookmark != null || seg.CharacterOffset != offsets[pi] || seg.CharacterLength != r.Text.Length || !boundaries.Contains(starts[pi] + offsets[pi]) || !boundaries.Contains(starts[pi] + offsets[pi] + r.Text.Length)) throw new InvalidDataException("Frammento originale vuoto, ambiguo o con riferimenti.");
            var st = b.AsSpan(en.SourceByteOffset, en.SourceByteLength); int n = st.IndexOf("\r\n"u8);
            // The header line before the first CRLF is split into at most six space-separated
            // fields.
            string[] f = Encoding.UTF8.GetString(st[..n]).Split(' ', 6);
            // Field 4 equal to "3" means hex text: four bytes per code unit, and a terminator of
            // four hex characters plus CRLF; otherwise two bytes each and a two-byte terminator.
            int width = f[4] == "3" ? 4 : 2, term = f[4] == "3" ? 6 : 2;
            // The first record of a paragraph must have field 3 equal to 8 and field 2 not −1;
            // continuation records must have 9 and −1.
            if (f[5] != "0" || (offsets[pi] == 0 && (f[3] != "8" || f[2] == "-1")) || (offsets[pi] != 0 && (f[3] != "9" || f[2] != "-1"))) throw new InvalidDataException("Apertura o continuazione originale non univoca.");
            // The segment must start right after the header, and the record length must equal
            // header, text and terminator with nothing extra.
            if (seg.SourceByteOffset != en.SourceByteOffset + n + 2 || en.SourceByteLength != n + 2 + r.Text.Length * width + term) throw new InvalidDataException("Framing originale non interamente rappresentato.");
            rows.Add(new(en, seg, r, f)); offsets[pi] = checked(offsets[pi] + r.Text.Length);
        }
        // Every run and every character of each paragraph must have been consumed by some record.
        if (doc.Paragraphs.Where((p, i) => indices[i] != p.Runs!.Count || offsets[i] != p.Text.Length).Any()) throw new InvalidDataException("Copertura originale incompleta."); return rows;
    }
    /// <summary>
    /// Rejects the native terminator, lone surrogates (through the throwing encoder) and characters
    /// not allowed in XML.
    /// </summary>
    private static void Utf16Text(string text) { if (text.Length > 4_000_000 || text.Contains('\u2029')) throw new InvalidDataException("Testo aggiunto oltre limite o delimitatore nativo non ammesso."); try { Utf16.GetByteCount(text); XmlConvert.VerifyXmlChars(text); } catch (Exception ex) when (ex is EncoderFallbackException or XmlException) { throw new InvalidDataException("Unicode aggiunto non valido.", ex); } }
    /// <summary>
    /// The six counters, in a fixed order, for comparison in RequireCurrent.
    /// </summary>
    private static int[] Values(EbiblosMiddleParagraphRewriteResult r) => new[] { r.MiddleInsertedParagraphs, r.MiddleRemovedParagraphs, r.InsertedNativeTextRecords, r.RemovedNativeTextRecords, r.AddedTextUnits, r.RemovedTextUnits };

    /// <summary>Verifica per byte, record, prove native, conteggi e riferimenti la trasformazione preparata.</summary>
    public static void RequireCurrent(DocumentContent edited, EbiblosMiddleParagraphRewriteResult prepared)
    {
        ArgumentNullException.ThrowIfNull(edited); ArgumentNullException.ThrowIfNull(prepared); DocumentModel.Validate(edited);
        // The edited document must still hash to the fingerprint taken when the result was
        // prepared.
        if (Fingerprint(edited) != prepared.InputFingerprint) throw new InvalidDataException("Il documento richiesto è cambiato dopo la preparazione.");
        var historic = prepared.BaseRewrite;
        if (historic != null)
        {
            // A delegated result must leave every positional field at its default and mirror the
            // tail result's counts, hashes, removed records and canonical model.
            if (prepared.SourceBytes != null || prepared.ActualBytes != null || prepared.ActualRecovery != null || prepared.OperationStartParagraph != 0 || prepared.MiddleInsertedParagraphs != 0 || prepared.MiddleRemovedParagraphs != 0 || prepared.InsertedNativeTextRecords != 0 || prepared.RemovedNativeTextRecords != historic.RemovedNativeTextRecords || prepared.AddedTextUnits != historic.AddedTextUnits || prepared.RemovedTextUnits != historic.RemovedTextUnits || prepared.PreservedPrefixBytes != historic.PreservedPrefixBytes || prepared.PreservedPrefixSha256 != historic.PreservedPrefixSha256 || prepared.PreservedSuffixSourceOffset != 0 || prepared.PreservedSuffixOutputOffset != 0 || prepared.PreservedSuffixSha256 != "" || prepared.PreservedRecords.Count != 0 || prepared.InsertedRecords.Count != 0 || !prepared.RemovedRecords.SequenceEqual(historic.RemovedRecords) || prepared.OriginalSha256 != historic.OriginalSha256 || Fingerprint(prepared.CanonicalDocument) != Fingerprint(historic.CanonicalDocument)) throw new InvalidDataException("Delega storica posizionale alterata.");
            // Once the delegation fields are confirmed, verification of a tail rewrite is left to
            // the tail writer.
            EbiblosTailParagraphSourceWriter.RequireCurrent(edited, historic); return;
        }
        // The source bytes must be present, within the cap, and must hash to the recorded original
        // SHA-256.
        if (prepared.SourceBytes is not { Length: <= 33_554_432 } || prepared.ActualBytes is null || prepared.ActualRecovery is null || Sha256(prepared.SourceBytes) != prepared.OriginalSha256) throw new InvalidDataException("Provenienza posizionale alterata.");
        // Rebuilding must again take the positional path; a tail rewrite now would mean the
        // preparation no longer applies.
        var expected = Build(prepared.SourceBytes, edited);
        if (expected.BaseRewrite != null || !prepared.ActualBytes.AsSpan().SequenceEqual(expected.Bytes) || Json(prepared.ActualRecovery) != Json(expected.ActualRecovery) || Fingerprint(prepared.CanonicalDocument) != Fingerprint(expected.CanonicalDocument) || !Values(prepared).AsSpan().SequenceEqual(Values(expected).AsSpan()) || prepared.OperationStartParagraph != expected.OperationStartParagraph || prepared.PreservedPrefixBytes != expected.PreservedPrefixBytes || prepared.PreservedSuffixSourceOffset != expected.PreservedSuffixSourceOffset || prepared.PreservedSuffixOutputOffset != expected.PreservedSuffixOutputOffset || prepared.PreservedPrefixSha256 != expected.PreservedPrefixSha256 || prepared.PreservedSuffixSha256 != expected.PreservedSuffixSha256 || !prepared.PreservedRecords.SequenceEqual(expected.PreservedRecords) || !prepared.InsertedRecords.SequenceEqual(expected.InsertedRecords) || !prepared.RemovedRecords.SequenceEqual(expected.RemovedRecords)) throw new InvalidDataException("La trasformazione posizionale non riproduce byte, modello, contatori e prove native preparate.");
    }
    /// <summary>
    /// One text record with its text segment, its matched run and its six header fields.
    /// </summary>
    private sealed record ParsedFrame(EbiblosRecoveryEntry Entry, EbiblosRecoverySegment Segment, InlineSpan Run, string[] Fields);
    private static string Fingerprint(object value) => JsonSerializer.Serialize(value);
    private static string Fingerprint(byte[] b) => Convert.ToHexString(SHA256.HashData(b));
    private static string Fingerprint(DocumentContent b) => Fingerprint(Encoding.UTF8.GetBytes(Fingerprint((object)b)));
    private static string Sha256(byte[] b) => Convert.ToHexString(SHA256.HashData(b));
    private static string Json(object value) => JsonSerializer.Serialize(value);
}
