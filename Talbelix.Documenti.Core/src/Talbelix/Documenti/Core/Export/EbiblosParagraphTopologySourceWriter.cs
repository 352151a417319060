/*
 * Rewrites an eBiblos source so that the edited document's paragraph breaks can move, appear or
 * disappear, while the body text and per-character formatting stay identical. It first delegates
 * to the composed nested range writer. Only when that writer rejects the input with
 * InvalidDataException does it recover the source, bind each native text record to a frame, and
 * re-emit the records sliced along the new paragraph boundaries, copying or synthesizing each
 * header line. The output is re-read and compared with the expected canonical model, and a map of
 * output pieces per source record is returned. Before encoding, RequireCurrent must be called with
 * the same edited document; it recomputes the result from the stored source bytes and rejects any
 * difference.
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
using CompoundFile;
using Talbelix.Documenti.Core.Import;

/// <summary>Wrapper di topologia Unicode preservata; QA dedicato prima della codifica.</summary>
public static class EbiblosParagraphTopologySourceWriter
{
    /// <summary>
    /// Default JSON serialization; the code compares these strings to test structural equality of
    /// models throughout.
    /// </summary>
    private static string J(object value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// Uppercase hexadecimal SHA-256 of raw bytes, used for source provenance.
    /// </summary>
    private static string H(byte[] content) => Convert.ToHexString(SHA256.HashData(content));
    /// <summary>
    /// Fingerprint of a document: the SHA-256 of the UTF-8 of its JSON, so any change in serialized
    /// content changes it.
    /// </summary>
    private static string D(DocumentContent content) => H(Encoding.UTF8.GetBytes(J(content)));

    /// <summary>
    /// Returns either a wrapped delegated rewrite with zero inserted and removed paragraphs, or a
    /// topology rewrite carrying the source bytes, the new bytes, their recovery and the record
    /// maps; any unsupported input throws InvalidDataException.
    /// </summary>
    public static EbiblosParagraphTopologyRewriteResult FromEditedDocumentWithConservativeFallback(byte[] originalBytes, DocumentContent edited)
    {
        ArgumentNullException.ThrowIfNull(originalBytes); ArgumentNullException.ThrowIfNull(edited);
        // 33554432 bytes is 32 MiB, the same ceiling applied to the output in AppendFrame.
        if (originalBytes.Length > 33554432) throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
        DocumentModel.Validate(edited);
        // Computed before any work so RequireCurrent can detect a later change to the edited
        // document.
        string inputFingerprint = D(edited);
        // Works on a private copy, which is also what the result stores as SourceBytes.
        byte[] source = originalBytes.ToArray();
        try
        {
            // Only InvalidDataException from the delegate falls through to the topology path; any
            // other exception propagates.
            var mixedSourceRewrite = EbiblosComposedNestedRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source, edited);
            return new EbiblosParagraphTopologyRewriteResult(mixedSourceRewrite, mixedSourceRewrite.CanonicalDocument, inputFingerprint, mixedSourceRewrite.OriginalSha256, 0, 0);
        }
        catch (InvalidDataException) { }
        var original = EbiblosTextRecovery.FromBytes(source, true);
        RequireLedgerCoherence(source, original);
        var originalDocument = original.Document;
        // Original paragraphs must all be non-empty because every one must own at least one text
        // record to anchor styles and page numbers.
        if (originalDocument.Paragraphs.Count == 0 || edited.Paragraphs.Count == 0 || originalDocument.Paragraphs.Any(paragraph => paragraph.Text.Length == 0) || edited.Paragraphs.Count > 100000)
            throw new InvalidDataException("Il nuovo profilo richiede paragrafi sorgente non vuoti e almeno un paragrafo finale.");
        // Swaps the original paragraphs into the edited document, so after bibliography
        // normalization everything outside the paragraph list must match exactly.
        if (J(DocumentNormalizer.NormalizeBibliography(edited with { Paragraphs = originalDocument.Paragraphs })) != J(DocumentNormalizer.NormalizeBibliography(originalDocument))) throw new InvalidDataException("La topologia conserva tutte le altre proprietà e la provenienza originale.");
        string oldText = string.Concat(originalDocument.Paragraphs.Select(paragraph => paragraph.Text));
        // 4194304 is the UTF-16 unit cap; only the split into paragraphs may differ, never the
        // joined text.
        if (oldText.Length > 4194304 || oldText != string.Concat(edited.Paragraphs.Select(paragraph => paragraph.Text))) throw new InvalidDataException("Il testo concatenato del corpo deve restare identico ed entro quattro milioni di unità UTF16.");
        // Intervals merge across paragraph edges, so moving a break between same-styled runs
        // leaves the list unchanged.
        if (!CopiesInlineFormatting(originalDocument).SequenceEqual(CopiesInlineFormatting(edited))) throw new InvalidDataException("La formattazione per carattere del corpo deve restare identica.");
        // Holds the start offset of every text element in the joined text plus its length; a new
        // break may only land on one of these, so a surrogate pair or combining sequence is never
        // split.
        HashSet<int> oldBoundaries = StringInfo.ParseCombiningCharacters(oldText).ToHashSet(); oldBoundaries.Add(oldText.Length);
        int[] starts = new int[originalDocument.Paragraphs.Count]; int cursor = 0;
        // starts[i] is the offset of original paragraph i in the joined text; for example, "ab"
        // and "cde" give 0 and 2.
        for (int paragraphIndex = 0; paragraphIndex < starts.Length; paragraphIndex++) { starts[paragraphIndex] = cursor; cursor = checked(cursor + originalDocument.Paragraphs[paragraphIndex].Text.Length); }
        // A null or negative RecordType is not a text record.
        if (original.Ledger.Entries.Where(entry => entry.RecordType is >= 0).ToArray() is not { Length: > 0 } textRecords) throw new InvalidDataException("Record di testo assenti.");
        var first = textRecords[0]; var expected = original.Ledger.Entries.Where(entry => entry.SourceByteOffset >= first.SourceByteOffset).ToArray();
        // Every entry from the first text record onward must be a text record, and the last must
        // end at the end of the file, so the body can be re-emitted as a tail after an untouched
        // prefix.
        if (expected.Length != textRecords.Length || expected.Any(entry => entry.RecordType is null or < 0) || textRecords[^1].SourceByteOffset + textRecords[^1].SourceByteLength != source.Length) throw new InvalidDataException("Il corpo deve essere una coda nativa composta esclusivamente da testo verificato.");
        var frames = new List<EbiblosParagraphTopologySourceWriter.TextFrame>(); int[] runIndices = new int[starts.Length]; string[] pageNumbers = new string[starts.Length];
        foreach (var entry in textRecords)
        {
            // Each text record must carry exactly one "testo" segment, otherwise Single throws.
            var segment = entry.Segments.Single(segment => segment.Role == "testo");
            int paragraphIndex = segment.ParagraphIndex;
            if (originalDocument.Paragraphs[paragraphIndex].Runs is not { } paragraphRuns) throw new InvalidDataException("Run sorgente assenti.");
            // Records are assumed to follow run order within a paragraph, so the per-paragraph
            // counter selects the run this record holds.
            var oldRun = paragraphRuns[runIndices[paragraphIndex]++]; int globalStart = checked(starts[paragraphIndex] + segment.CharacterOffset);
            // Each record must hold exactly one whole, non-empty run whose both ends are text
            // element boundaries.
            if (oldRun.Text.Length == 0 || segment.CharacterLength != oldRun.Text.Length || !oldBoundaries.Contains(globalStart) || !oldBoundaries.Contains(globalStart + oldRun.Text.Length)) throw new InvalidDataException("Confine nativo vuoto o Unicode ambiguo.");
            var span = source.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
            // The header is the bytes before the first CRLF, split on spaces into at most six
            // fields.
            int line = span.IndexOf("\r\n"u8); var fields = Encoding.UTF8.GetString(span[..line]).Split(' ', 6);
            // An opening record needs kind "8" and a field 2 other than "-1"; a continuation needs
            // kind "9" and "-1"; field 5 must be "0" in both cases.
            if (fields[5] != "0" || (segment.CharacterOffset == 0 && (fields[3] != "8" || fields[2] == "-1") || segment.CharacterOffset != 0 && (fields[3] != "9" || fields[2] != "-1"))) throw new InvalidDataException("Apertura o continuazione del paragrafo non univoca.");
            // The opening record's field 2 is kept per paragraph and reused for every new
            // paragraph mapped to it.
            if (segment.CharacterOffset == 0) pageNumbers[paragraphIndex] = fields[2];
            // Field 4 equal to "3" selects four bytes per UTF-16 unit and a six-byte trailer; any
            // other value means two and two.
            int unicodeWidth = fields[4] == "3" ? 4 : 2;
            int finalRamLength = fields[4] == "3" ? 6 : 2;
            // The record must be exactly header, CRLF, the run's units and the trailer, so later
            // byte slicing by unit offset is exact.
            if (segment.SourceByteOffset != entry.SourceByteOffset + line + 2 || entry.SourceByteLength != line + 2 + oldRun.Text.Length * unicodeWidth + finalRamLength) throw new InvalidDataException("Framing Unicode sorgente non completamente verificato.");
            frames.Add(new(entry, segment, globalStart, oldRun, fields, line + 2));
        }
        // Every run of every original paragraph must have been claimed by a record.
        if (originalDocument.Paragraphs.Where((paragraph, index) => runIndices[index] != paragraph.Runs?.Count).Any()) throw new InvalidDataException("Mappa sorgente non esaustiva.");
        using var output = new MemoryStream();
        // Bytes before the first text record are copied unchanged.
        output.Write(source.AsSpan(0, first.SourceByteOffset));
        // One list per frame collecting the output pieces cut from it, later checked to cover the
        // frame's full length.
        var contributions = frames.Select(frame => new List<EbiblosParagraphTopologyOutputRange>()).ToArray();
        var dynamicTerminatorRecords = new List<EbiblosParagraphTopologyEmptyRecord>(); var paragraphs = new List<Paragraph>();
        int attempts = 0, oldParagraph = 0, frameCursor = 0, emitCursor = 0, totalRecords = 0, rewritten = 0;

        for (int newParagraph = 0; newParagraph < edited.Paragraphs.Count; newParagraph++)
        {
            var current = edited.Paragraphs[newParagraph];
            int length = current.Text.Length;
            // Una cella vuota acquisisce l'identità nativa e i margini del paragrafo
            // precedente; non eredita per errore la formattazione del successivo.
            int boundaryInspectionStart = length == 0 ? Math.Max(0, emitCursor - 1) : emitCursor;
            while (oldParagraph + 1 < starts.Length && starts[oldParagraph + 1] <= boundaryInspectionStart) oldParagraph++;
            // The old paragraph holding the new paragraph's first character, or the preceding
            // character for an empty one, supplies the required paragraph properties.
            var oldPart = originalDocument.Paragraphs[oldParagraph];
            // Paragraph properties other than text and runs must equal those of that old
            // paragraph, since no native record can express a new paragraph style.
            if (!oldBoundaries.Contains(emitCursor) || !oldBoundaries.Contains(checked(emitCursor + length)) || (J(current with { Runs = null, Text = oldPart.Text }) != J(oldPart with { Runs = null })))
                throw new InvalidDataException("Nuovo confine Unicode o stile di paragrafo non rappresentabile: si eredita il primo carattere, oppure il precedente per un paragrafo vuoto.");
            var runs = new List<InlineSpan>();
            if (length == 0)
            {
                // Picks the frame holding the character just before emitCursor, clamped to the
                // last frame when the text is already exhausted.
                int oldSequence = frameCursor; if (oldSequence >= frames.Count) oldSequence = frames.Count - 1;
                if (emitCursor > 0 && frames[oldSequence].GlobalStart >= emitCursor) oldSequence--;
                var frame = frames[oldSequence];
                // An empty paragraph may carry no runs or a single empty run formatted like the
                // chosen frame.
                if (current.Runs is { Count: > 0 } && (current.Runs.Count != 1 || current.Runs[0].Text.Length != 0 || current.Runs[0].Formatting != frame.Run.Formatting)) throw new InvalidDataException("Stile del frammento vuoto non verificato.");
                int recordNumber = checked(first.RecordNumber + totalRecords++);
                // Writes an opening header and that frame's trailer with no text; the counter is
                // raised once even when the header was copied unchanged.
                int before = rewritten; AppendFrame(frame, 0, 0, true, pageNumbers[oldParagraph]); if (before == rewritten) rewritten++; runs.Add(frame.Run with { Text = "" });
                // Records which source record and paragraph supplied the empty record.
                dynamicTerminatorRecords.Add(new(recordNumber, newParagraph, frame.Entry.RecordNumber, frame.Segment.ParagraphIndex));
            }
            else
            {
                int end = checked(emitCursor + length);
                for (int old = emitCursor; old < end;)
                {
                    // The budget bounds total slicing steps across all paragraphs.
                    if (++attempts > 500000) throw new InvalidDataException("Budget di composizione dei frammenti superato.");
                    while (frameCursor + 1 < frames.Count && frames[frameCursor].GlobalStart + frames[frameCursor].Run.Text.Length <= old) frameCursor++;
                    // Each step takes the part of the current frame that lies inside this
                    // paragraph.
                    var frame = frames[frameCursor]; int frameEnd = Math.Min(end, frame.GlobalStart + frame.Run.Text.Length); int count = frameEnd - old;
                    if (frame.GlobalStart > old || count <= 0) throw new InvalidDataException("Copertura sorgente non contigua.");
                    // Only the piece at offset 0 of the new paragraph gets an opening header.
                    // Splitting a 10-unit frame at 5 yields a copied header for units 0 to 4 and a
                    // synthesized opening header for units 5 to 9; merging "ab" and "cd" turns the
                    // second frame's header into a continuation.
                    int recordNumber = checked(first.RecordNumber + totalRecords++); int sequenceOffset = old - emitCursor; AppendFrame(frame, old - frame.GlobalStart, count, sequenceOffset == 0, pageNumbers[oldParagraph]); runs.Add(frame.Run with { Text = oldText.Substring(old, count) });
                    contributions[frameCursor].Add(new(recordNumber, newParagraph, sequenceOffset, count)); old = frameEnd;
                }
            }
            // Runs are rebuilt from frame formatting and the joined old text, not taken from the
            // edited runs.
            paragraphs.Add(current with { Runs = runs.ToArray() }); emitCursor = checked(emitCursor + length);
        }
        // The new bytes are recovered and held to the same ledger rules as the source.
        byte[] actualBytes = output.ToArray(); var actualRecovery = EbiblosTextRecovery.FromBytes(actualBytes, true);
        RequireLedgerCoherence(actualBytes, actualRecovery);
        // The re-read model must equal the original with only the paragraphs replaced, apart from
        // metadata taken from the re-read.
        if (J(originalDocument with { Paragraphs = paragraphs.ToArray(), Metadata = actualRecovery.Document.Metadata }) != J(actualRecovery.Document)) throw new InvalidDataException("La rilettura non riproduce il modello canonico completo.");
        var sourceMap = frames.Select(ToSourceMap).ToArray();
        // The record count must grow by exactly the records written beyond one per frame.
        if (sourceMap.Any(entry => entry.Outputs.Sum(output => output.CharacterLength) != entry.CharacterLength) || actualRecovery.Records - original.Records != totalRecords - frames.Count) throw new InvalidDataException("Mappa finale o delta dei record non esaustivi.");
        // Counts are per text offset, so "ab", "", "cd" yields two breaks at offset 2.
        var oldBreaks = ParagraphBreaks(originalDocument); var newBreaks = ParagraphBreaks(edited);
        // Per offset, the excess of new breaks over old counts as insertions and the reverse as
        // removals; "abcd" becoming "ab", "", "cd" gives 2 inserted and 0 removed.
        int inserted = newBreaks.Sum(pair => Math.Max(0, pair.Value - oldBreaks.GetValueOrDefault(pair.Key)));
        int removed = oldBreaks.Sum(pair => Math.Max(0, pair.Value - newBreaks.GetValueOrDefault(pair.Key)));
        return new(null, actualRecovery.Document, inputFingerprint, original.SourceSha256, inserted, removed) { SourceBytes = source, ActualBytes = actualBytes, ActualRecovery = actualRecovery, SourceRecordMap = Array.AsReadOnly(sourceMap), InsertedEmptyRecords = dynamicTerminatorRecords.AsReadOnly(), AddedNativeTextRecordsTopology = checked(totalRecords - frames.Count), RewrittenParagraphHeaders = rewritten };

        // Map entry for one source record with every output piece cut from it.
        EbiblosParagraphTopologySourceMap ToSourceMap(TextFrame frame, int index) =>
            new(frame.Entry.RecordNumber, frame.Segment.ParagraphIndex, frame.Segment.CharacterOffset, frame.Run.Text.Length, contributions[index].AsReadOnly());

        // Writes one output record for frame units from offset to offset+count, plus the frame's
        // original trailer.
        void AppendFrame(TextFrame frame, int offset, int count, bool opening, string pageNumber)
        {
            // totalRecords already includes this record, so this is the final record count.
            if ((long)original.Records - frames.Count + totalRecords > 100000L) throw new InvalidDataException("Troppi record finali.");
            string[] fields = frame.Fields; string page = opening ? pageNumber : "-1"; string kind = opening ? "8" : "9";
            // The source header is reused only for a frame start whose field 2 and kind already
            // match; otherwise a header is built from fields 0, 4 and 5 with the new field 2 and
            // kind, and counted as rewritten.
            if (offset == 0 && fields[2] == page && fields[3] == kind) output.Write(source.AsSpan(frame.Entry.SourceByteOffset, frame.Header));
            else { output.Write(Encoding.UTF8.GetBytes(fields[0] + " 1 " + page + " " + kind + " " + fields[4] + " " + fields[5] + "\r\n")); rewritten++; }
            int width = fields[4] == "3" ? 4 : 2;
            // Byte slice of the requested units within the frame's payload.
            output.Write(source.AsSpan(frame.Segment.SourceByteOffset + offset * width, count * width));
            // The trailer is always taken from just after the frame's full text, whatever slice
            // was written.
            output.Write(source.AsSpan(frame.Segment.SourceByteOffset + frame.Run.Text.Length * width, fields[4] == "3" ? 6 : 2));
            if (output.Length > 33554432L) throw new InvalidDataException("Copia eBiblos oltre32MiB.");
        }
    }

    /// <summary>
    /// Shared checks for source and output recoveries; records of type -2 and paragraphs with
    /// bookmarks are outside this profile.
    /// </summary>
    private static void RequireLedgerCoherence(byte[] source, EbiblosRecoveryResult recovery)
    {
        ChildComposer.VerifyInheritedStyles(source, recovery);
        if (recovery.Ledger.Entries.Any(entry => entry.RecordType == -2) || recovery.Document.Paragraphs.Any(paragraph => paragraph.Bookmarks?.Count > 0))
            throw new InvalidDataException("Segnalibri e riferimenti derivati dai record sono fuori dal profilo topologico.");
    }

    /// <summary>
    /// Returns the formatting of the joined text as maximal intervals of equal formatting; for
    /// example, bold "ab" then bold "cd" in separate paragraphs give one interval (0, 4).
    /// </summary>
    private static List<EbiblosParagraphTopologySourceWriter.FormatInterval> CopiesInlineFormatting(DocumentContent content)
    {
        var result = new List<EbiblosParagraphTopologySourceWriter.FormatInterval>(); int cursor = 0, count = 0;
        foreach (var paragraph in content.Paragraphs)
        {
            // A null run list is accepted only for empty text; otherwise the runs must concatenate
            // exactly to the text.
            if (paragraph.Runs is null ? paragraph.Text.Length > 0 : string.Concat(paragraph.Runs.Select(run => run.Text)) != paragraph.Text)
                throw new InvalidDataException("Frammenti e testo del paragrafo incoerenti.");
            foreach (var run in paragraph.Runs ?? [])
            {
                // The run count cap of 100000 applies across the whole document.
                if (++count > 100000 || run.NoteId is not null || run.ImageId is not null || run.Link is not null || run.Formula is not null || run.TextField is not null || run.FieldBookmark is not null || run.Formatting is null) throw new InvalidDataException("Il profilo topologico conserva soltanto testo con stile esplicito, senza oggetti o collegamenti.");
                // Empty runs affect neither offsets nor intervals.
                if (run.Text.Length == 0) continue;
                if (result.Count > 0 && result[^1].Format == run.Formatting) result[^1] = result[^1] with { Length = checked(result[^1].Length + run.Text.Length) };
                else result.Add(new(cursor, run.Text.Length, run.Formatting));
                cursor = checked(cursor + run.Text.Length);
            }
        }
        return result;
    }

    /// <summary>
    /// Maps each text offset that has paragraph ends to the number of ends there; the last
    /// paragraph is skipped.
    /// </summary>
    private static Dictionary<int, int> ParagraphBreaks(DocumentContent content)
    {
        var result = new Dictionary<int, int>(); int cursor = 0;
        // The index expression runs first, so the lookup on the right already sees the advanced
        // cursor.
        for (int index = 0; index < content.Paragraphs.Count - 1; index++) result[cursor = checked(cursor + content.Paragraphs[index].Text.Length)] = checked(result.GetValueOrDefault(cursor) + 1);
        return result;
    }

    /// <summary>Rivalida il sorgente preparato contro il documento modificato prima della codifica.</summary>
    public static void RequireCurrent(DocumentContent edited, EbiblosParagraphTopologyRewriteResult prepared)
    {
        ArgumentNullException.ThrowIfNull(edited); ArgumentNullException.ThrowIfNull(prepared); DocumentModel.Validate(edited);
        if (D(edited) != prepared.InputFingerprint) throw new InvalidDataException("Il documento richiesto è cambiato dopo la preparazione.");
        // A result without source bytes comes from the delegated path, so every topology field
        // must be empty or zero and its hash and model must match the base rewrite.
        if (prepared.SourceBytes is null)
        {
            if (prepared.BaseRewrite is null || prepared.ActualBytes is not null || prepared.ActualRecovery is not null || prepared.InsertedParagraphs != 0 || prepared.RemovedParagraphs != 0 || prepared.SourceRecordMap.Count != 0 || prepared.InsertedEmptyRecords.Count != 0 || prepared.AddedNativeTextRecordsTopology != 0 || prepared.RewrittenParagraphHeaders != 0 || prepared.OriginalSha256 != prepared.BaseRewrite.OriginalSha256 || J(prepared.CanonicalDocument) != J(prepared.BaseRewrite.CanonicalDocument)) throw new InvalidDataException("Delega storica topologica alterata.");
            // Conserva la stessa QA di corpo, stile e mappa statica di quel percorso storico.
            EbiblosComposedNestedRangeFormattingSourceWriter.RequireCurrent(edited, prepared.BaseRewrite);
            return;
        }
        // Stored source bytes must hash to the recorded original digest and stay under 32 MiB.
        if (prepared.BaseRewrite is not null || prepared.SourceBytes.Length > 33554432 || H(prepared.SourceBytes) != prepared.OriginalSha256) throw new InvalidDataException("Provenienza topologica alterata.");
        // Recomputes from the stored bytes; if the delegate now succeeds, SourceBytes is null and
        // the next check rejects it.
        var current = FromEditedDocumentWithConservativeFallback(prepared.SourceBytes, edited);
        // Bytes, recovery, model, counts, the empty-record list and the map length must all match.
        if (current.SourceBytes is null || prepared.ActualBytes is null || prepared.ActualRecovery is null || !prepared.ActualBytes.AsSpan().SequenceEqual(current.Bytes) || J(prepared.ActualRecovery) != J(current.ActualRecovery) || J(prepared.CanonicalDocument) != J(current.CanonicalDocument) || prepared.InsertedParagraphs != current.InsertedParagraphs || prepared.RemovedParagraphs != current.RemovedParagraphs || prepared.AddedNativeTextRecordsTopology != current.AddedNativeTextRecordsTopology || prepared.RewrittenParagraphHeaders != current.RewrittenParagraphHeaders || prepared.SourceRecordMap.Count != current.SourceRecordMap.Count || !prepared.InsertedEmptyRecords.SequenceEqual(current.InsertedEmptyRecords)) throw new InvalidDataException("Risultato topologico preparato alterato.");
        for (int index = 0; index < prepared.SourceRecordMap.Count; index++)
        {
            var prior = prepared.SourceRecordMap[index]; var requested = current.SourceRecordMap[index];
            // Each map entry must match field by field, including its output pieces in order.
            if (prior.SourceRecordNumber != requested.SourceRecordNumber || prior.SourceParagraphIndex != requested.SourceParagraphIndex || prior.SourceCharacterOffset != requested.SourceCharacterOffset || prior.CharacterLength != requested.CharacterLength || !prior.Outputs.SequenceEqual(requested.Outputs)) throw new InvalidDataException("Mappa topologica alterata.");
        }
    }

    /// <summary>
    /// One source text record bound to its run; GlobalStart is its offset in the joined text and
    /// Header the byte length of its header line including CRLF.
    /// </summary>
    private sealed record TextFrame(EbiblosRecoveryEntry Entry, EbiblosRecoverySegment Segment, int GlobalStart, InlineSpan Run, string[] Fields, int Header);
    /// <summary>
    /// A run of equal inline formatting over the joined body text.
    /// </summary>
    private sealed record FormatInterval(int Start, int Length, InlineFormatting? Format);
}
