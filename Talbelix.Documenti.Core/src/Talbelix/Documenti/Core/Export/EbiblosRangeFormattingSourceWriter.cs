/*
 * Applies edited inline formatting to a native source by splitting text records at interval
 * boundaries, never rewriting text. If no run boundary changed,
 * FromEditedDocumentWithConservativeFallback hands the edit to the paragraph writer. Otherwise it
 * aligns paragraph properties through that writer while keeping the original runs. It then splits
 * each aligned record by the requested intervals, clones fonts for new formats and splices all
 * patches in. Finally it rereads the copy to check counters, the source map and the canonical
 * model. RequireCurrent rechecks a prepared result against the same edited document and its bytes.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using CompoundFile;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>Segmenta i record di testo nativi per applicare formattazione a intervalli senza alterare testo o destinazioni.</summary>
public static partial class EbiblosRangeFormattingSourceWriter
{
    /// <summary>
    /// Default System.Text.Json serialization; equality of these strings is the model comparison
    /// used throughout.
    /// </summary>
    private static string CanonicalJson(object value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// Uppercase hex of the SHA-256 digest.
    /// </summary>
    private static string H(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    private static string H(DocumentContent content)
    {
        // The fingerprint is taken over the document's JSON as UTF-8; RequireCurrent compares it
        // with InputFingerprint.
        var json = CanonicalJson(content);
        return H(Encoding.UTF8.GetBytes(json));
    }

    private static bool StructurallyEqual(DocumentContent original, DocumentContent edited)
    {
        // Returns true as soon as the paragraph count, a null run list or the run count differs.
        // It also returns true when a paragraph keeps its text but splits its runs differently.
        // False means every paragraph with equal text keeps the same run boundaries.
        if (original.Paragraphs.Count != edited.Paragraphs.Count) return true;
        for (var i = 0; i < original.Paragraphs.Count; i++)
        {
            var oldParagraph = original.Paragraphs[i];
            var newParagraph = edited.Paragraphs[i];
            if (oldParagraph.Runs is null || newParagraph.Runs is null ||
                oldParagraph.Runs.Count != newParagraph.Runs.Count) return true;
            // Paragraphs with changed text are skipped here, so text edits alone lead to the
            // paragraph-writer path.
            if (oldParagraph.Text != newParagraph.Text) continue;
            if (!oldParagraph.Runs.Select(r => r.Text).SequenceEqual(
                    newParagraph.Runs.Select(r => r.Text)))
                return true;
        }
        return false;
    }

    /// <summary>Delega al paragrafo se i confini dei run restano invariati; altrimenti divide i record nativi per intervalli.</summary>
    public static EbiblosRangeFormattingRewriteResult FromEditedDocumentWithConservativeFallback(
        byte[] originalBytes, DocumentContent edited)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        // 33554432 bytes is 32 MiB, the same cap passed to ByteSpliceWriter.Apply below.
        if (originalBytes.Length > 33554432)
            throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
        DocumentModel.Validate(edited);
        // Hashed before normalization, so RequireCurrent must receive the same unnormalized
        // document.
        var editedSha = H(edited);
        edited = DocumentNormalizer.NormalizeBibliography(edited);
        // Works on a copy so the caller's array is left as given.
        var sourceCopy = originalBytes.ToArray();
        var original = EbiblosTextRecovery.FromBytes(sourceCopy, true);
        // No run boundary changed, so the paragraph writer alone handles the edit and all range
        // counters are reported as zero.
        if (!StructurallyEqual(original.Document, edited))
        {
            var fallback = EbiblosParagraphFormattingSourceWriter
                .FromEditedDocumentWithConservativeFallback(sourceCopy, edited);
            return new(fallback, fallback.Recovery.Document, editedSha,
                0, 0, 0, 0);
        }
        // Revalidated after normalization; the run total, summed as long, is capped at 100000.
        DocumentModel.Validate(edited);
        if (edited.Paragraphs.Sum(p => (long)(p.Runs?.Count ?? 0)) > 100000L)
            throw new InvalidDataException("Troppi run richiesti per il profilo intervalli.");
        // From here on, text and paragraph count must match the source exactly; only formatting
        // and paragraph properties may differ.
        if (original.Document.Paragraphs.Count != edited.Paragraphs.Count ||
            original.Document.Paragraphs.Where((p, i) => p.Text != edited.Paragraphs[i].Text).Any())
            throw new InvalidDataException("La modifica di intervalli richiede testo e paragrafi invariati; nessun allineamento viene indovinato.");
        EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(sourceCopy, original.Document, true);
        VerifyPreservingProfile(sourceCopy, original);
        // Edited paragraphs carrying the source runs let the paragraph writer apply
        // paragraph-level changes while keeping native record boundaries, which the splitting
        // below relies on.
        var expectedRuns = edited.Paragraphs
            .Select((p, i) => p with {Runs = original.Document.Paragraphs[i].Runs}).ToArray();
        var alignment = EbiblosParagraphFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(
            sourceCopy, edited with {Paragraphs = expectedRuns});
        var alignedRecovery = alignment.Recovery;
        // The aligned bytes must still fit the profile, since splitting reads their records and
        // ledger.
        VerifyPreservingProfile(alignment.Bytes, alignedRecovery);
        var workingBytes = alignment.Bytes;
        // Each frame is paired in order with the next old run of its paragraph; the offset checks
        // below throw if they do not line up.
        var recordsByParagraph = IndexTextRecords(workingBytes, alignedRecovery)
            .GroupBy(w => w.Segment.ParagraphIndex).ToDictionary(g => g.Key, g => g.ToArray());
        // Single throws unless exactly one entry of type -9 with subtype 1 exists; that record
        // receives the font clones.
        var fontCollectionEntry = alignedRecovery.Ledger.Entries.Single(e => e.RecordType == -9 && e.Subtype == 1);
        var fonts = new FontCollectionRewriter(workingBytes, fontCollectionEntry);
        var edits = new List<BytePatch>();
        var sourceRecordMap = new List<EbiblosRangeSourceRecordMap>();
        var splits = 0; var addedRecords = 0; var changedRanges = 0;
        var linkedFragments = 0;
        // Runs the reread copy must show for each paragraph, built alongside the split.
        var expectedRunsByParagraph = new List<InlineSpan>[edited.Paragraphs.Count];
        for (var p = 0; p < edited.Paragraphs.Count; p++)
        {
            var oldParagraph = alignedRecovery.Document.Paragraphs[p];
            var newParagraph = edited.Paragraphs[p];
            var ranges = ContiguousFormattedRanges(newParagraph);
            // Called only for its checks on the old runs.
            ContiguousFormattedRanges(oldParagraph);
            if (!EmptyRuns(oldParagraph).SequenceEqual(EmptyRuns(newParagraph))) throw new InvalidDataException("I frammenti vuoti originali mantengono posizione, ordine, stile e destinazione.");
            // Grapheme start indices plus the text end; a record or piece edge anywhere else would
            // cut a combined character.
            var boundaries = StringInfo.ParseCombiningCharacters(oldParagraph.Text).ToHashSet();
            boundaries.Add(oldParagraph.Text.Length);
            var paragraphRecords = recordsByParagraph.GetValueOrDefault(p) ?? [];
            var offset = 0; var sourceIndex = 0; var rangeIndex = 0;
            expectedRunsByParagraph[p] = new List<InlineSpan>();
            foreach (var record in paragraphRecords)
            {
                var segment = record.Segment;
                var source = oldParagraph.Runs[sourceIndex++];
                if (segment.CharacterOffset != offset ||
                    segment.CharacterLength != source.Text.Length ||
                    oldParagraph.Text.Substring(offset, source.Text.Length) != source.Text ||
                    !boundaries.Contains(offset) ||
                    !boundaries.Contains(offset + source.Text.Length))
                    throw new InvalidDataException(
                        "Confine nativo non univoco o interno a un elemento Unicode.");
                // An empty run keeps its own record, mapped one to one and shifted by the records
                // added earlier.
                if (source.Text.Length == 0)
                {
                    sourceRecordMap.Add(new EbiblosRangeSourceRecordMap(
                        record.Entry.RecordNumber, p, offset, 0,
                        checked(record.Entry.RecordNumber + addedRecords), 1));
                    expectedRunsByParagraph[p].Add(source);
                    if (source.Link != null) linkedFragments++;
                    continue;
                }
                var pieces = new List<(int Start, int Length, InlineFormatting Format, int Font)>();
                var end = checked(offset + source.Text.Length); var cursor = offset;
                // Walks the run across the requested intervals. E.g. an old bold run "Hello" at 0
                // with intervals (0,2,italic) and (2,3,bold) gives "He" with a cloned font and
                // "llo" with the record's font. That is one split, one added record and one
                // changed range.
                while (cursor < end)
                {
                    while (rangeIndex < ranges.Count && ranges[rangeIndex].Start + ranges[rangeIndex].Length <= cursor) rangeIndex++;
                    if (rangeIndex >= ranges.Count) throw new InvalidDataException("Copertura degli intervalli richiesta incompleta.");
                    var range = ranges[rangeIndex];
                    // A link differing from the source run, or a null format on either side, is
                    // rejected.
                    if (range.Start > cursor ||
                        range.Link != source.Link ||
                        range.Format is null || source.Formatting is null)
                        throw new InvalidDataException("Destinazione modificata o stile nativo non rappresentabile nell'intervallo.");
                    var pieceEnd = Math.Min(end, range.Start + range.Length);
                    if (!boundaries.Contains(cursor) || !boundaries.Contains(pieceEnd))
                        throw new InvalidDataException("La formattazione divide un elemento Unicode composto.");
                    var text = oldParagraph.Text[cursor..pieceEnd];
                    ValidateFragment(text);
                    // An unchanged format reuses the record's font; otherwise a variant of that
                    // font is requested from the font collection rewriter.
                    var font = range.Format == source.Formatting
                        ? record.Font
                        : fonts.AddFormattingVariant(record.Font, source.Formatting, range.Format);
                    pieces.Add((cursor, pieceEnd - cursor, range.Format, font));
                    if (range.Format != source.Formatting) changedRanges++;
                    expectedRunsByParagraph[p].Add(new InlineSpan(text, range.Format, null, null, source.Link));
                    if (source.Link != null) linkedFragments++;
                    cursor = pieceEnd;
                }
                // Output records for this source start at its number shifted by all extra records
                // added before it.
                sourceRecordMap.Add(new EbiblosRangeSourceRecordMap(
                    record.Entry.RecordNumber, p, offset, source.Text.Length,
                    checked(record.Entry.RecordNumber + addedRecords), pieces.Count));
                if (pieces.Count > 1) { splits++; addedRecords = checked(addedRecords + pieces.Count - 1); }
                if ((long)alignedRecovery.Records + addedRecords > 100000L)
                    throw new InvalidDataException("La copia supera centomila record nativi.");
                // A record is rewritten only when it splits or its font changes; otherwise its
                // bytes stay untouched.
                if (pieces.Count > 1 || pieces[0].Font != record.Font)
                {
                    using var replacement = new MemoryStream();
                    for (var i = 0; i < pieces.Count; i++)
                    {
                        var piece = pieces[i];
                        if (i == 0)
                        {
                            // The first piece keeps the original header, with only the text before
                            // the first space replaced by the new font number when the font
                            // changes.
                            var header = workingBytes.AsSpan(record.Entry.SourceByteOffset, record.HeaderBytes);
                            var firstSpace = header.IndexOf((byte)' ');
                            if (piece.Font == record.Font) replacement.Write(header);
                            else
                            {
                                replacement.Write(Encoding.ASCII.GetBytes(
                                    piece.Font.ToString(CultureInfo.InvariantCulture)));
                                replacement.Write(header[firstSpace..]);
                            }
                        }
                        else
                        {
                            // Later pieces get a continuation header with field 2 "-1" and field 3
                            // "9". Fields 4 and 5 are kept, so IndexTextRecords accepts them with
                            // the same width.
                            replacement.Write(Encoding.UTF8.GetBytes(
                                piece.Font.ToString(CultureInfo.InvariantCulture) +
                                " 1 -1 9 " + record.Fields[4] + " " + record.Fields[5] + "\r\n"));
                        }
                        var unit = record.Fields[4] == "3" ? 4 : 2;
                        // Payload slice for the piece: e.g. a piece at 2 of length 3, in a run
                        // starting at 0 with 2-byte units, copies 6 bytes from 4 bytes past the
                        // payload start.
                        var relative = piece.Start - offset;
                        replacement.Write(workingBytes.AsSpan(
                            segment.SourceByteOffset + checked(relative * unit),
                            checked(piece.Length * unit)));
                        // Each piece is closed with a copy of the source record's trailing bytes
                        // after its last character.
                        var terminatorOffset = segment.SourceByteOffset +
                            checked(source.Text.Length * unit);
                        replacement.Write(workingBytes.AsSpan(terminatorOffset,
                            record.Fields[4] == "3" ? 6 : 2));
                    }
                    // The replacement covers the whole original record, header included.
                    edits.Add(new(record.Entry.SourceByteOffset,
                        record.Entry.SourceByteLength, replacement.ToArray()));
                }
                offset = end;
            }
            // Every character and every old run of the paragraph must have been consumed.
            if (offset != oldParagraph.Text.Length || sourceIndex != oldParagraph.Runs.Count)
                throw new InvalidDataException("I frammenti nativi non coprono esattamente il paragrafo.");
        }
        // Font clone patches join the record patches in one splice, and the output is capped at 32
        // MiB.
        edits.AddRange(fonts.GetPatches());
        var bytes = ByteSpliceWriter.Apply(workingBytes, edits,
            33554432);
        var recovery = EbiblosTextRecovery.FromBytes(bytes, true);
        VerifyPreservingProfile(bytes, recovery);
        EbiblosRecoveryLedgerService.Validate(recovery.Document, recovery.Ledger);
        // Each added record must appear as one more record and text fragment, and each linked
        // piece as a recovered link. Bookmarks must be unchanged.
        if (recovery.Records != alignedRecovery.Records + addedRecords ||
            recovery.TextFragments != alignedRecovery.TextFragments + addedRecords ||
            recovery.RecoveredLinks != linkedFragments ||
            recovery.RecoveredBookmarks != alignedRecovery.RecoveredBookmarks)
            throw new InvalidDataException("Contatori dei nuovi record, frammenti o destinazioni non verificati.");
        var actual = recovery.Document;
        VerifyRangeSourceRecordMap(bytes, recovery, sourceRecordMap);
        // The edited document, with the expected split runs and the reread metadata, must
        // serialize exactly like the reread copy.
        var canonicalEdited = edited with { Paragraphs = expectedRunsByParagraph.Select((paragraph, index) => edited.Paragraphs[index] with { Runs = paragraph }).ToArray(), Metadata = recovery.Document.Metadata };
        if (CanonicalJson(canonicalEdited) != CanonicalJson(actual))
            throw new InvalidDataException("La copia canonica non conserva esattamente il modello richiesto fuori dal raggruppamento dei run.");
        // Also compares merged intervals and empty runs against the edited document after
        // provenance removal.
        VerifyRangePreservation(edited, actual, true);
        // The paragraph writer's report is kept, but its text rewrite now points to the final
        // bytes, hash and recovery, with one warning added.
        var reportedRewrite = alignment.TextRewrite with
        {
            Bytes = bytes,
            ResultSha256 = recovery.SourceSha256,
            Recovery = recovery,
            Warnings = Array.AsReadOnly([
                .. alignment.Warnings,
                "Formattazione di intervalli del solo corpo Unicode: testo e destinazioni invariati, confini nativi conservati e run canonici esposti nella copia riletta. Aggiunti soltanto cloni di font e record di continuazione verificati; la segmentazione fisica dell'editor può differire dalla copia."
            ])
        };
        // The counters and the map feed RequireCurrent, which expects a map whenever any counter
        // is nonzero.
        var result = new EbiblosRangeFormattingRewriteResult(alignment with
        {
            InlineRewrite = alignment.InlineRewrite with
            {
                TextRewrite = reportedRewrite
            }
        }, actual, editedSha, splits, addedRecords, changedRanges, fonts.Added)
        {
            SourceRecordMap = Array.AsReadOnly(sourceRecordMap.ToArray())
        };
        return result;
    }

    /// <summary>Verifica che la preparazione corrisponda ancora al documento e ai byte verificati.</summary>
    public static void RequireCurrent(DocumentContent edited, EbiblosRangeFormattingRewriteResult prepared)
    {
        ArgumentNullException.ThrowIfNull(edited); ArgumentNullException.ThrowIfNull(prepared);
        // Both fingerprints must match: the unnormalized edited JSON and the stored bytes.
        if (H(edited) != prepared.InputFingerprint || H(prepared.Bytes) != prepared.ResultSha256)
            throw new InvalidDataException("La preparazione non corrisponde più al documento o ai byte verificati.");
        var verified = EbiblosTextRecovery.FromBytes(prepared.Bytes, true);
        EbiblosRecoveryLedgerService.Validate(verified.Document, verified.Ledger);
        // The reread model must equal both stored copies, so a change to either after preparation
        // fails here.
        if (CanonicalJson(verified.Document) != CanonicalJson(prepared.CanonicalDocument) ||
            CanonicalJson(verified.Document) != CanonicalJson(prepared.Recovery.Document))
            throw new InvalidDataException("Documento canonico o provenienza della preparazione modificati.");
        // A nonzero counter or a non-empty map marks a range split and demands a map. A result
        // with all counters zero and no map gets the whole-document comparison, run splits
        // included.
        var expectsMap = prepared.SourceRecordMap.Count > 0 || prepared.SplitSourceFragments != 0 ||
            prepared.AddedNativeTextRecords != 0 || prepared.ChangedFormattingRanges != 0 ||
            prepared.AddedRangeFontStyles != 0;
        if (expectsMap && prepared.SourceRecordMap.Count == 0) throw new InvalidDataException("Mappa dei record sorgenti mancante.");
        // verifyFragments follows expectsMap, so run segmentation may differ only for split
        // results.
        VerifyRangePreservation(edited, verified.Document, expectsMap);
        if (expectsMap) VerifyRangeSourceRecordMap(prepared.Bytes, verified, prepared.SourceRecordMap);
    }
}
