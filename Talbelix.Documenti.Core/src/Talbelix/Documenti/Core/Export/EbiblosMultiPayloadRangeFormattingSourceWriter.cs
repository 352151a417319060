/*
 * Prepares a rewrite of a native source whose text records may carry several Unicode payloads, so
 * that range formatting from an edited document can be applied, and re-verifies such a prepared
 * result later. The entry method first delegates to EbiblosRangeFormattingSourceWriter and takes
 * the multi-payload path only if that throws InvalidDataException. On that path it recovers and
 * profiles the source, applies non-formatting edits through EbiblosNestedSourceTextWriter, splits
 * each multi-payload record into one record per payload with byte patches, and then runs the range
 * writer on the split bytes. It builds a map from each source payload to the consecutive canonical
 * records that cover its characters. RequireCurrent re-derives that map and the counters from the
 * source ledger and a fresh recovery of the result bytes. Failed checks throw
 * InvalidDataException, and the profile admits only plain paragraphs without notes, tables,
 * images, fields, sections or paragraph styles.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrailleColumnTablePreparation;
using CompoundFile;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Ponte conservativo tra la formattazione intervallo e un documento sorgente
/// nativo contenente payload multipli legittimi. Il writer generico rifiuta i
/// record multipli; qui si preparano solo casi completamenteverificati.
/// </summary>
public static class EbiblosMultiPayloadRangeFormattingSourceWriter
{
    /// <summary>
    /// Metadata keys that carry the source's provenance: they are dropped before documents are
    /// compared, copied from the recovered split bytes into the edited metadata before the range
    /// pass, and in RequireCurrent must equal the originally recovered values.
    /// </summary>
    private static readonly string[] Provenance =
    [
        "talbelix.source.sha256",
        "talbelix.source.ebiblos.metadata-utf8-base64",
        "talbelix.source.ebiblos.rvf-properties-json",
        "talbelix.source.ebiblos.ledger-json",
        "talbelix.source.ebiblos.ledger-sha256"
    ];

    /// <summary>
    /// One text payload of a native text record, as produced by MapPayloads. Index is its position
    /// inside the record (0 for the first), Fields holds the six header tokens, HeaderBytes counts
    /// the header including its CRLF, and NormalizedRecord is the record number after earlier
    /// records are split; e.g. the second payload of record 4, after one earlier two-payload
    /// record, gets 4 + 1 + 1 = 6.
    /// </summary>
    private sealed record MultiPayloadRecord(
        EbiblosRecoveryEntry Entry,
        int Index,
        EbiblosRecoverySegment Segment,
        string[] Fields,
        int HeaderBytes,
        int NormalizedRecord);

    /// <summary>
    /// Strict UTF-8 without BOM: invalid bytes in a header throw on decoding instead of being
    /// replaced with U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Returns either the plain range writer's result wrapped with zero counters, or a split,
    /// range-formatted rewrite with its payload map; on the split path the result passes
    /// RequireCurrent before it is returned.
    /// </summary>
    public static EbiblosMultiPayloadRangeFormattingRewriteResult
        FromEditedDocumentWithConservativeFallback(byte[] originalBytes, DocumentContent edited)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        // 33554432 bytes is 32 MiB, the same ceiling later passed to ByteSpliceWriter.Apply.
        if (originalBytes.Length > 33554432)
            throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
        DocumentModel.Validate(edited);
        // Works on a private copy, so later changes to the caller's array cannot alter the bytes
        // being verified.
        byte[] source = originalBytes.ToArray();
        // Taken before bibliography normalization, so it identifies the caller's document exactly
        // as passed; RequireCurrent recomputes it from that same object.
        string editedFingerprint = Fingerprint(edited);

        // Kept because edited is replaced by its normalized form below, and the final
        // RequireCurrent must see the caller's object.
        DocumentContent originalEdited = edited;
        try
        {
            // Single-payload sources are handled entirely by the existing range writer. Only an
            // InvalidDataException from it opens the multi-payload path; any other exception
            // propagates.
            EbiblosRangeFormattingRewriteResult single =
                EbiblosRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source,
                    edited);
            return new(single, single.CanonicalDocument, editedFingerprint, single.OriginalSha256, 0, 0)
            {
                RangeInput = edited
            };
        }
        catch (InvalidDataException)
        {
        }
        edited = DocumentNormalizer.NormalizeBibliography(edited);

        EbiblosRecoveryResult recovery = EbiblosTextRecovery.FromBytes(source, true);
        // Rejects the source unless it fits the plain-paragraph profile, before any payload is
        // mapped for use.
        VerifySemantics(source, recovery);
        List<MultiPayloadRecord> payloads = MapPayloads(source, recovery);
        // Each record with two or more payloads contributes exactly one Index 1 entry, so this
        // counts the records that will be split.
        int expandedRecords = payloads.Count(static p => p.Index == 1);
        if (expandedRecords == 0)
            throw new InvalidDataException(
                "Nessun record multipayload ammesso: resta valido il contratto del writer precedente.");
        if (recovery.Document.Paragraphs.Count != edited.Paragraphs.Count ||
            recovery.Document.Paragraphs.Where((p, i) => p.Text != edited.Paragraphs[i].Text).Any())
            throw new InvalidDataException(
                "La formattazione multipayload conserva testo e paragrafi originali.");
        // The run total is summed as long, so the 100000 cap cannot be bypassed by int overflow.
        if (edited.Paragraphs.Sum(static p => (long)(p.Runs?.Count ?? 0)) > 100000L)
            throw new InvalidDataException("Troppi run richiesti nel documento multipayload.");
        // The edited document with each paragraph's runs and paragraph formatting taken from the
        // source, so the nested writer below receives source formatting together with the other
        // edits.
        DocumentContent sourceFormatted = edited with
        {
            Paragraphs = edited.Paragraphs.Select((p, i) => p with
            {
                Runs = recovery.Document.Paragraphs[i].Runs,
                Formatting = recovery.Document.Paragraphs[i].Formatting
            }).ToArray()
        };
        EbiblosBibliographicRewriteResult bibliographic =
            EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(source, sourceFormatted, true);
        // SameExceptFormatting still compares merged run formatting and links, so a match means
        // nothing changed; the range writer then runs on the original source with the recovered
        // document.
        if (SameExceptFormatting(edited, recovery.Document, false))
        {
            EbiblosRangeFormattingRewriteResult unchanged =
                EbiblosRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source,
                    recovery.Document);
            return new(unchanged, unchanged.CanonicalDocument, editedFingerprint, recovery.SourceSha256, 0, 0)
            {
                RangeInput = recovery.Document,
                SourceRecovery = recovery
            };
        }
        // From here on, all work uses the bytes produced by the bibliographic pass and their
        // recovery.
        EbiblosRecoveryResult normalizedRecovery = bibliographic.Recovery;
        VerifySemantics(bibliographic.Bytes, normalizedRecovery);
        List<MultiPayloadRecord> normalizedPayloads = MapPayloads(bibliographic.Bytes, normalizedRecovery);
        // Positional comparison: the bibliographic pass may change field content but must leave
        // every payload with the same record, index, paragraph and character span.
        if (!SamePayloads(payloads, normalizedPayloads))
            throw new InvalidDataException(
                "La fase bibliografica ha alterato identità o posizione dei payload.");
        // Extra records created by splitting equal payloads minus records; e.g. records with 1, 3
        // and 2 payloads give 6 - 3 = 3.
        int added = checked(payloads.Count - payloads.Count(static p => p.Index == 0));
        if ((long)normalizedRecovery.Records + added > 100000L)
            throw new InvalidDataException("L'espansione supera centomila record nativi.");
        // Ogni gruppo viene sostituito tutto o niente.
        List<BytePatch> replacements = [];
        foreach (IGrouping<int, MultiPayloadRecord> record in normalizedPayloads
                     .GroupBy(static p => p.Entry.RecordNumber))
        {
            MultiPayloadRecord first = record.First();
            // Single-payload records keep their bytes; only groups of two or more payloads become
            // a patch, all or nothing.
            if (record.Count() == 1) continue;
            using MemoryStream output = new();
            foreach (MultiPayloadRecord item in record)
            {
                // The first payload reuses its source header bytes, CRLF included, with only the
                // second token, the payload count, rewritten.
                if (item.Index == 0)
                {
                    ReadOnlySpan<byte> r = bibliographic.Bytes.AsSpan(item.Entry.SourceByteOffset, item.HeaderBytes);
                    // firstSpace is the index just past the first space and secondSpace the index
                    // of the next space, so the prefix ends with a space and the tail starts with
                    // one; e.g. "12 3 0 8 0 x\r\n" becomes "12 1 0 8 0 x\r\n".
                    int firstSpace = r.IndexOf((byte)' ') + 1;
                    int secondSpace = r[firstSpace..].IndexOf((byte)' ') + firstSpace;
                    // A missing first space makes firstSpace 0; a missing second space makes
                    // secondSpace equal firstSpace - 1.
                    if (firstSpace <= 0 || secondSpace < firstSpace)
                        throw new InvalidDataException("Token count del record multipayload non verificato.");
                    // Il conteggio dei frammenti diventa 1; gli altri campi
                    // dell'header restano quelli dichiarati dal sorgente.
                    output.Write(r[..firstSpace]);
                    output.WriteByte((byte)'1');
                    output.Write(r[secondSpace..]);
                }
                else
                {
                    // Later payloads get a built header: the same record type, count 1, the first
                    // payload's third token, start marker 8, the width token and the untouched
                    // remainder. MapPayloads only admits 8 in the fourth token for records with
                    // more than one payload, so this matches the source.
                    string header = item.Fields[0] + " 1 " + item.Fields[2] + " 8 " + item.Fields[4] + " " +
                                    item.Fields[5] + "\r\n";
                    output.Write(Utf8.GetBytes(header));
                }
                // Payload bytes are copied unchanged, so each new record is a header followed by
                // exactly one framed segment.
                output.Write(bibliographic.Bytes.AsSpan(item.Segment.SourceByteOffset, item.Segment.SourceByteLength));
            }
            // The patch replaces the whole original entry with the concatenated single-payload
            // records.
            replacements.Add(new BytePatch(first.Entry.SourceByteOffset,
                first.Entry.SourceByteLength, output.ToArray()));
        }
        byte[] decomposed = ByteSpliceWriter.Apply(bibliographic.Bytes, replacements, 33554432);
        EbiblosRecoveryResult decomposedRecovery = EbiblosTextRecovery.FromBytes(decomposed, true);
        VerifySemantics(decomposed, decomposedRecovery);
        // The split may only add records. Fragments, links, bookmarks, versions and the document
        // with runs compared exactly must be unchanged, and the record count must grow by exactly
        // added.
        if (decomposedRecovery.Records != normalizedRecovery.Records + added ||
            decomposedRecovery.TextFragments != normalizedRecovery.TextFragments ||
            decomposedRecovery.RecoveredLinks != normalizedRecovery.RecoveredLinks ||
            decomposedRecovery.RecoveredBookmarks != normalizedRecovery.RecoveredBookmarks ||
            decomposedRecovery.ContainerVersion != normalizedRecovery.ContainerVersion ||
            decomposedRecovery.RvfVersion != normalizedRecovery.RvfVersion ||
            !SameExceptFormatting(normalizedRecovery.Document, decomposedRecovery.Document, true))
            throw new InvalidDataException(
                "La decomposizione non conserva esattamente modello, versioni e contatori semantici.");

        // The range writer receives the provenance values recovered from the split bytes it
        // rewrites; all other metadata comes from the edited document.
        DocumentContent outputEdited = edited with
        {
            Metadata = CloneProvenance(edited.Metadata, decomposedRecovery.Document.Metadata)
        };
        EbiblosRangeFormattingRewriteResult range =
            EbiblosRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(decomposed,
                outputEdited);
        // Field changes made by the bibliographic pass are added to the range writer's own
        // ChangedBibliographicFields in the nested text rewrite; checked arithmetic throws on
        // overflow.
        if (bibliographic.ChangedBibliographicFields != 0)
            range = range with
            {
                BaseRewrite = range.BaseRewrite with
                {
                    InlineRewrite = range.BaseRewrite.InlineRewrite with
                    {
                        TextRewrite = range.TextRewrite with
                        {
                            ChangedBibliographicFields = checked(range.ChangedBibliographicFields +
                                                                 bibliographic.ChangedBibliographicFields)
                        }
                    }
                }
            };
        // After the range pass, no record may still carry more than one payload.
        List<MultiPayloadRecord> targetPayloads = MapPayloads(range.Bytes, range.Recovery);
        if (targetPayloads.Any(static p => p.Index != 0))
            throw new InvalidDataException("Il writer intervalli ha lasciato un record multipayload.");
        // Each source payload consumes the next canonical records on the same paragraph whose
        // spans are contiguous and add up to its length; e.g. a payload at offset 10 with length
        // 8, followed by records of lengths 3 and 5, gets count 2 and ends at 18.
        List<EbiblosMultiPayloadSourceMap> map = new(payloads.Count);
        int target = 0;
        foreach (MultiPayloadRecord sourcePayload in payloads)
        {
            int first = target;
            int characterOffset = sourcePayload.Segment.CharacterOffset;
            int expected = sourcePayload.Segment.CharacterLength;
            // The do-while consumes at least one record, so a zero-length payload still maps to
            // exactly one canonical record.
            do
            {
                if (target >= targetPayloads.Count)
                    throw new InvalidDataException("Record canonici mancanti per un payload sorgente.");
                MultiPayloadRecord t = targetPayloads[target++];
                if (t.Segment.ParagraphIndex != sourcePayload.Segment.ParagraphIndex ||
                    t.Segment.CharacterOffset != characterOffset)
                    throw new InvalidDataException(
                        "Ordine o coordinate dei payload canonici non corrispondenti.");
                characterOffset = checked(characterOffset + t.Segment.CharacterLength);
            } while (characterOffset - sourcePayload.Segment.CharacterOffset < expected);
            // Overshoot means a canonical record straddles two source payloads, which a count of
            // whole records cannot express.
            if (characterOffset - sourcePayload.Segment.CharacterOffset != expected)
                throw new InvalidDataException("Un record canonico supera il confine del payload sorgente.");
            map.Add(new EbiblosMultiPayloadSourceMap(
                sourcePayload.Entry.RecordNumber, sourcePayload.Index, sourcePayload.Segment.ParagraphIndex,
                sourcePayload.Segment.CharacterOffset, sourcePayload.Segment.CharacterLength,
                targetPayloads[first].Entry.RecordNumber, target - first));
        }
        // Every canonical record must belong to some source payload.
        if (target != targetPayloads.Count)
            throw new InvalidDataException("Record canonici non coperti dalla mappa multipayload.");

        EbiblosMultiPayloadRangeFormattingRewriteResult result =
            new(range, range.CanonicalDocument, editedFingerprint, recovery.SourceSha256,
                expandedRecords, added)
            {
                PayloadMap = Array.AsReadOnly(map.ToArray()),
                RangeInput = outputEdited,
                SourceRecovery = recovery
            };
        // Runs the same verification a caller can run later, against the caller's unnormalized
        // document.
        RequireCurrent(originalEdited, result);
        return result;
    }

    /// <summary>
    /// Checks that a prepared result belongs to this edited document and that its bytes, canonical
    /// document, payload map and counters agree. The map is re-derived from the recorded source
    /// ledger and a fresh recovery of the result bytes, and any mismatch throws
    /// InvalidDataException.
    /// </summary>
    public static void RequireCurrent(DocumentContent edited,
        EbiblosMultiPayloadRangeFormattingRewriteResult prepared)
    {
        ArgumentNullException.ThrowIfNull(edited);
        ArgumentNullException.ThrowIfNull(prepared);
        // Binds the preparation to this exact request: SHA-256 of the document's JSON, SHA-256 of
        // the result bytes, and identical JSON for both canonical documents.
        if (prepared.RangeInput is null ||
            !string.Equals(Fingerprint(edited), prepared.InputFingerprint, StringComparison.Ordinal) ||
            !string.Equals(Fingerprint(prepared.Bytes), prepared.ResultSha256, StringComparison.Ordinal) ||
            !string.Equals(Json(prepared.CanonicalDocument), Json(prepared.RangeRewrite.CanonicalDocument),
                StringComparison.Ordinal))
            throw new InvalidDataException(
                "Preparazione multipayload modificata o appartenente a un altro documento.");
        EbiblosRangeFormattingSourceWriter.RequireCurrent(prepared.RangeInput, prepared.RangeRewrite);
        // The canonical result and the range input may differ from the request only in provenance
        // metadata, bibliography normalization and how adjacent equal runs are split.
        if (!SameExceptFormatting(edited, prepared.CanonicalDocument) ||
            !SameExceptFormatting(edited, prepared.RangeInput))
            throw new InvalidDataException(
                "Il ponte di provenienza multipayload altera proprietà, destinazioni o formattazione della richiesta.");
        // An empty map marks the delegated path without splitting, which must carry zero counters
        // and identical original and normalized hashes.
        if (prepared.PayloadMap.Count == 0)
        {
            if (prepared.ExpandedSourceRecords != 0 || prepared.AddedNormalizationRecords != 0 ||
                prepared.OriginalSha256 != prepared.NormalizedSourceSha256)
                throw new InvalidDataException(
                    "Contatori o sorgente della delega senza decomposizione incoerenti.");
            return;
        }
        EbiblosRecoveryResult? original = prepared.SourceRecovery;
        if (original is null || original.Ledger is null ||
            original.SourceSha256 != prepared.OriginalSha256)
            throw new InvalidDataException("Provenienza originale multipayload mancante.");
        EbiblosRecoveryLedgerService.Validate(original.Document, original.Ledger);
        // Each provenance key must hold the same value in the request and the original recovery,
        // or be absent from both.
        foreach (string key in Provenance)
            if (edited.Metadata?.Custom?.GetValueOrDefault(key) !=
                original.Document.Metadata?.Custom?.GetValueOrDefault(key))
                throw new InvalidDataException(
                    "La richiesta non conserva la provenienza della sorgente originale.");
        // Rebuilds the source payload list from the ledger in entry and segment order, numbering
        // text segments within each entry; this is the same order MapPayloads used when PayloadMap
        // was built.
        var sourcePayloads = original.Ledger.Entries.Where(static e => e.RecordType >= 0)
            .SelectMany(e => e.Segments.Where(static s => s.Role == "testo")
                .Select((s, i) => (Entry: e, Segment: s, Payload: i))).ToArray();
        if (sourcePayloads.Length != prepared.PayloadMap.Count)
            throw new InvalidDataException("Mappa multipayload incompleta.");
        // The result bytes are recovered again rather than reusing stored recovery data.
        EbiblosRecoveryResult replacement = EbiblosTextRecovery.FromBytes(prepared.Bytes, true);
        VerifySemantics(prepared.Bytes, replacement);
        List<MultiPayloadRecord> targetPayloads = MapPayloads(prepared.Bytes, replacement);
        if (targetPayloads.Any(static p => p.Index != 0))
            throw new InvalidDataException("La copia canonica contiene ancora record multipayload.");
        // ToDictionary throws ArgumentException on a duplicate record number.
        Dictionary<int, MultiPayloadRecord> byNumber = targetPayloads.ToDictionary(static p => p.Entry.RecordNumber);
        HashSet<int> consumed = [];
        int added = 0, expanded = 0, canonicalPosition = 0;
        // A non-empty range map must have one entry per source payload; entries are compared by
        // position below.
        if (prepared.RangeRewrite.SourceRecordMap.Count > 0 &&
            prepared.RangeRewrite.SourceRecordMap.Count != sourcePayloads.Length)
            throw new InvalidDataException(
                "Cardinalità della mappa intervalli diversa dai payload originali.");
        for (int source = 0; source < sourcePayloads.Length; source++)
        {
            var payload = sourcePayloads[source];
            EbiblosMultiPayloadSourceMap item = prepared.PayloadMap[source];
            if (item.SourceRecordNumber != payload.Entry.RecordNumber ||
                item.SourcePayloadIndex != payload.Payload ||
                item.ParagraphIndex != payload.Segment.ParagraphIndex ||
                item.CharacterOffset != payload.Segment.CharacterOffset ||
                item.CharacterLength != payload.Segment.CharacterLength ||
                item.OutputRecordCount < 1)
                throw new InvalidDataException(
                    "Mappa multipayload diversa dai frammenti della sorgente verificata.");
            // Every payload after the first counts as an added record, and each Index 1 marks one
            // split record.
            if (payload.Payload > 0) added++;
            if (payload.Payload == 1) expanded++;
            // With a range map, both maps must agree entry by entry; without one, each payload
            // must map to exactly one canonical record.
            if (prepared.RangeRewrite.SourceRecordMap.Count > 0)
            {
                var split = prepared.RangeRewrite.SourceRecordMap[source];
                if (split.OutputFirstRecordNumber != item.OutputFirstRecordNumber ||
                    split.OutputRecordCount != item.OutputRecordCount ||
                    split.ParagraphIndex != item.ParagraphIndex ||
                    split.CharacterOffset != item.CharacterOffset ||
                    split.CharacterLength != item.CharacterLength)
                    throw new InvalidDataException(
                        "La mappa multipayload non compone esattamente la mappa intervalli.");
            }
            else if (item.OutputRecordCount != 1)
                throw new InvalidDataException(
                    "Mappa della normalizzazione senza intervalli incoerente.");
            // Walks canonical records in order. Each must sit at the next position, be numbered
            // OutputFirstRecordNumber + k, be used only once, stay on the payload's paragraph and
            // start where the previous one ended.
            int offset = item.CharacterOffset;
            for (int output = 0; output < item.OutputRecordCount; output++)
            {
                int record = checked(item.OutputFirstRecordNumber + output);
                // The short-circuit order matters: the position is checked before indexing, and
                // target is read only after TryGetValue has succeeded.
                if (canonicalPosition >= targetPayloads.Count ||
                    targetPayloads[canonicalPosition++].Entry.RecordNumber != record ||
                    !consumed.Add(record) || !byNumber.TryGetValue(record, out MultiPayloadRecord? target) ||
                    target.Segment.ParagraphIndex != item.ParagraphIndex ||
                    target.Segment.CharacterOffset != offset)
                    throw new InvalidDataException(
                        "Copertura dei record canonici multipayload duplicata o incompleta.");
                offset = checked(offset + target.Segment.CharacterLength);
            }
            // The covered characters must add up exactly to the original payload length.
            if (offset - item.CharacterOffset != item.CharacterLength)
                throw new InvalidDataException("Lunghezza del payload originale non conservata.");
        }
        // Final totals: every canonical record is covered once, the counters equal what the ledger
        // implies, and native record and fragment counts equal the original plus the result's
        // declared additions.
        if (consumed.Count != byNumber.Count || expanded != prepared.ExpandedSourceRecords ||
            added != prepared.AddedNormalizationRecords ||
            replacement.Records !=
            original.Records + prepared.TotalAddedNativeTextRecords ||
            replacement.TextFragments !=
            original.TextFragments + prepared.AddedNativeTextRecords)
            throw new InvalidDataException(
                "Contatori strutturali multipayload o copertura finale non veritieri.");
    }

    /// <summary>
    /// Removes provenance keys and rebuilds Custom as an ordinal sorted dictionary, so the
    /// serialized JSON depends neither on key insertion order nor on provenance values.
    /// </summary>
    private static DocumentMetadata? NormalizeMetadata(DocumentMetadata? metadata)
    {
        return metadata is null
            ? null
            : metadata with
            {
                Custom = metadata.Custom is null
                    ? null
                    : new SortedDictionary<string, string>(metadata.Custom
                            .Where(static x => !Provenance.Contains(x.Key, StringComparer.Ordinal))
                            .ToDictionary(static x => x.Key, static x => x.Value, StringComparer.Ordinal),
                        StringComparer.Ordinal)
            };
    }

    /// <summary>
    /// Returns metadata with every provenance key set to the source's value, or removed when the
    /// source lacks it; other custom keys are kept, and both arguments must be non-null.
    /// </summary>
    private static DocumentMetadata? CloneProvenance(DocumentMetadata? metadata,
        DocumentMetadata? sourceMetadata)
    {
        if (metadata is null || sourceMetadata is null)
            throw new InvalidDataException("Metadati di provenienza multipayload mancanti.");
        SortedDictionary<string, string> custom = new(
            (metadata.Custom ?? new Dictionary<string, string>()).ToDictionary(static x => x.Key,
                static x => x.Value, StringComparer.Ordinal), StringComparer.Ordinal);
        foreach (string key in Provenance)
        {
            custom.Remove(key);
            if (sourceMetadata.Custom?.TryGetValue(key, out string? value) == true) custom[key] = value;
        }
        return metadata with { Custom = custom };
    }

    /// <summary>
    /// Compares two documents after bibliography normalization, ignoring provenance. With exactRuns
    /// the runs are part of the JSON; otherwise they are compared as merged intervals plus
    /// zero-length markers. Splitting a run into adjacent pieces with equal formatting and link
    /// still counts as equal, but a formatting change does not.
    /// </summary>
    private static bool SameExceptFormatting(DocumentContent expected, DocumentContent actual,
        bool exactRuns = false)
    {
        DocumentModel.Validate(expected);
        DocumentModel.Validate(actual);
        expected = DocumentNormalizer.NormalizeBibliography(expected);
        actual = DocumentNormalizer.NormalizeBibliography(actual);
        if (expected.Paragraphs.Count != actual.Paragraphs.Count) return false;
        // Runs are nulled unless exactRuns, so the JSON covers paragraph text, the other paragraph
        // properties and metadata.
        DocumentContent?
            normalizedExpected = expected with
            {
                Paragraphs = expected.Paragraphs.Select(p => p with { Runs = exactRuns ? p.Runs : null })
                    .ToArray(),
                Metadata = NormalizeMetadata(expected.Metadata)
            };
        DocumentContent? normalizedActual = actual with
        {
            Paragraphs = actual.Paragraphs.Select(p => p with { Runs = exactRuns ? p.Runs : null })
                .ToArray(),
            Metadata = NormalizeMetadata(actual.Metadata)
        };
        if (!string.Equals(Json(normalizedExpected), Json(normalizedActual), StringComparison.Ordinal))
            return false;
        if (exactRuns) return true;
        for (int i = 0; i < expected.Paragraphs.Count; i++)
        {
            List<TextInterval> expectedRuns = ContentRuns(expected.Paragraphs[i]);
            List<TextInterval> actualRuns = ContentRuns(actual.Paragraphs[i]);
            if (!expectedRuns.SequenceEqual(actualRuns))
                return false;
            // Gli elementi vuoti non occupano testo, ma devono restare puntuali.
            List<EmptyRunMarker> expectedEmpty = EmptyOnlyRunProjection(expected.Paragraphs[i]);
            List<EmptyRunMarker> actualEmpty = EmptyOnlyRunProjection(actual.Paragraphs[i]);
            if (!expectedEmpty.SequenceEqual(actualEmpty)) return false;
        }
        return true;
    }

    /// <summary>Confronta solo i run non vuoti; gli elementi zero-length hanno un
    /// canale separato per non confonderli con una proiezione vuota del testo.</summary>
    private static List<TextInterval> ContentRuns(Paragraph paragraph)
    {
        // Runs must exist and concatenate to the paragraph text; e.g. runs "ab" bold, "" italic
        // and "cd" bold give one interval (0, 4, bold) here, plus an italic empty marker at offset
        // 2 from EmptyOnlyRunProjection.
        if (paragraph.Runs is null || string.Concat(paragraph.Runs.Select(static r => r.Text)) != paragraph.Text)
            throw new InvalidDataException("Run multipayload assenti o incoerenti.");
        List<TextInterval> result = [];
        int offset = 0;
        foreach (InlineSpan run in paragraph.Runs)
        {
            // Images, notes, formulas, text fields and field bookmarks are outside the profile and
            // throw instead of returning false.
            if (run.ImageId is not null || run.NoteId is not null || run.Formula is not null ||
                run.TextField.HasValue || run.FieldBookmark is not null)
                throw new InvalidDataException("Oggetti o riferimenti generati non ammessi.");
            if (run.Text.Length > 0)
            {
                // Zero-length runs are skipped without breaking a merge, so equal neighbours
                // around them join into one interval.
                if (result.Count > 0 && result[^1].Formatting == run.Formatting &&
                    result[^1].Link == run.Link)
                    result[^1] = result[^1] with { Length = checked(result[^1].Length + run.Text.Length) };
                else
                    result.Add(new(offset, run.Text.Length, run.Formatting, run.Link));
                offset = checked(offset + run.Text.Length);
            }
        }
        return result;
    }

    /// <summary>
    /// Offset, formatting and link of one zero-length run.
    /// </summary>
    private sealed record EmptyRunMarker(int Offset, InlineFormatting Formatting, string? Link);

    /// <summary>Campiona, nell'ordine in cui compaiono, gli elementi di formattazione
    /// con lunghezza nulla. Questa lista viene confrontata in aggiunta ai run ordinari.</summary>
    private static List<EmptyRunMarker> EmptyOnlyRunProjection(Paragraph p)
    {
        List<EmptyRunMarker> result = [];
        int offset = 0;
        // Runs is non-null here because SameExceptFormatting calls ContentRuns first, and that
        // throws when runs are missing.
        foreach (InlineSpan r in p.Runs!)
        {
            if (r.Text.Length == 0) result.Add(new(offset, r.Formatting, r.Link));
            offset = checked(offset + r.Text.Length);
        }
        return result;
    }

    /// <summary>
    /// Pairs payloads by position and compares record number, payload index, paragraph and
    /// character span; byte offsets and headers are not compared.
    /// </summary>
    private static bool SamePayloads(IReadOnlyList<MultiPayloadRecord> expected,
        IReadOnlyList<MultiPayloadRecord> actual)
    {
        if (expected.Count != actual.Count) return false;
        for (int i = 0; i < expected.Count; i++)
        {
            if (expected[i].Entry.RecordNumber != actual[i].Entry.RecordNumber ||
                expected[i].Index != actual[i].Index ||
                expected[i].Segment.ParagraphIndex != actual[i].Segment.ParagraphIndex ||
                expected[i].Segment.CharacterOffset != actual[i].Segment.CharacterOffset ||
                expected[i].Segment.CharacterLength != actual[i].Segment.CharacterLength)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts only recoveries with plain paragraph text: no notes, tables, images, fields,
    /// sections, issues, omitted or unresolved elements, tabs, headings, list markers, context
    /// events or paragraph styles, and a formatting report with nothing omitted. A null Formatting
    /// report also fails the property pattern.
    /// </summary>
    private static void VerifySemantics(byte[] bytes, EbiblosRecoveryResult recovery)
    {
        EbiblosFormattingReport? formatting = recovery.Formatting;
        if (recovery.Document.Notes?.Count > 0 || recovery.Document.Tables?.Count > 0 ||
            recovery.Document.Images?.Count > 0 || DocumentTextFields.HasFields(recovery.Document) ||
            DocumentSections.HasSections(recovery.Document) || recovery.Issues.Count != 0 ||
            recovery.OmittedRecordTypes.Count != 0 || recovery.UnresolvedTags != 0 ||
            recovery.RecoveredTabs != 0 || recovery.RecoveredHeadings != 0 ||
            recovery.RecoveredListMarkers != 0 || recovery.Contexts?.Events.Count > 0 ||
            formatting is not
            {
                OmittedProperties.Count: 0, UnresolvedTextReferences: 0, UnresolvedParagraphReferences: 0
            } ||
            recovery.Document.Paragraphs.Any(static p => p.Style != default || p.PageBreakBefore || p.HorizontalRule))
            throw new InvalidDataException(
                "Il profilo multipayload richiede solo corpo Unicode completamente rappresentato.");
        // The ledger, style collections and non-text records are then checked against the raw
        // bytes.
        EbiblosRecoveryLedgerService.Validate(recovery.Document, recovery.Ledger!);
        ContainerStyleCounts canonical = PreservedStyleImporter.BuildPreservedStyles(bytes, recovery.Ledger!,
            true, true, true, false, false, true, false);
        // The rebuilt font and paragraph style counts must be present and equal the decoded counts
        // in the report.
        if (canonical.Fonts is null || canonical.Paragraphs is null ||
            canonical.Fonts != formatting.TextStylesDecoded ||
            canonical.Paragraphs != formatting.ParagraphStylesDecoded)
            throw new InvalidDataException("Collezioni font e paragrafo complete richieste.");
        // Non-text records: type -7, and type -9 with subtype 3, 4 or 7, are verified by
        // InitializedTextValidator; type -9 with subtype 1 or 2 is accepted as is; every other
        // type is rejected.
        foreach (EbiblosRecoveryEntry entry in recovery.Ledger!.Entries
                     .Where(static x => x.RecordType < 0))
        {
            if (entry.RecordType == -7 || (entry.RecordType == -9 && entry.Subtype is 3 or 4 or 7))
                InitializedTextValidator.VerifyInitialRecord(bytes, entry);
            else if (!(entry.RecordType == -9 && entry.Subtype is 1 or 2))
                throw new InvalidDataException(
                    "Record non testuale fuori dal profilo multipayload.");
        }
        // Called for its framing checks only; the mapped list is discarded.
        MapPayloads(bytes, recovery);
    }

    /// <summary>
    /// Lists each text segment of each text record (RecordType &gt;= 0) in ledger order, after
    /// checking the record's header and that its segments tile the record bytes exactly.
    /// </summary>
    private static List<MultiPayloadRecord> MapPayloads(byte[] bytes, EbiblosRecoveryResult recovery)
    {
        List<MultiPayloadRecord> result = [];
        int recordDelta = 0;
        foreach (EbiblosRecoveryEntry entry in recovery.Ledger!.Entries.Where(static x =>
                     x.RecordType >= 0))
        {
            ReadOnlySpan<byte> header =
                bytes.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
            // The header ends at the first CRLF inside the entry and may be at most 65536 bytes
            // long.
            int headerEnd = header.IndexOf("\r\n"u8);
            if (headerEnd < 0 || headerEnd > 65536)
                throw new InvalidDataException("Header multipayload non verificato.");
            // A split limit of 6 keeps any further spaces inside the last field.
            string[] fields = Utf8.GetString(header[..headerEnd]).Split(' ', 6);
            // Token 0 must be the ledger's record type, token 1 the payload count in 1..100000,
            // and token 4 either 0 or 3. Then either token 3 is 8 with an unsigned integer in
            // token 2, or the record has one payload with 9 and -1. NumberStyles.None rejects
            // signs, spaces and separators.
            if (fields.Length != 6 ||
                !int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture,
                    out int headerRecordType) ||
                headerRecordType != entry.RecordType || !int.TryParse(fields[1],
                    NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count is < 1 or > 100000 ||
                !((fields[4] is "0" or "3") &&
                  (fields[3] == "8" &&
                   int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out _) ||
                   count == 1 && fields[3] == "9" && fields[2] == "-1")))
                throw new InvalidDataException(
                    "Solo payload Unicode con inizio8/para esplicito o singole continuazioni9/-1.");
            EbiblosRecoverySegment[] segments = entry.Segments.Where(static s => s.Role == "testo").ToArray();
            // A record must consist only of "testo" segments, exactly one per declared payload.
            if (segments.Length != count || entry.Segments.Any(static s => s.Role != "testo"))
                throw new InvalidDataException("Numero o ruolo dei frammenti multipayload non verificato.");
            // The first payload starts right after the header's CRLF.
            int offset = checked(entry.SourceByteOffset + headerEnd + 2);
            int previousParagraph = -1;
            for (int i = 0; i < count; i++)
            {
                EbiblosRecoverySegment segment = segments[i];
                // Token 4 selects the framing: with 3, each character takes 4 bytes plus a 6-byte
                // suffix; otherwise 2 bytes plus 2. E.g. 5 characters take 12 bytes, or 26 with 3.
                int width = fields[4] == "3" ? 4 : 2;
                int suffix = fields[4] == "3" ? 6 : 2;
                // Each segment must start where the previous one ended and lie within its
                // paragraph's text, checked by subtraction so the sum cannot overflow. Every
                // payload after the first must start at offset 0 of the next paragraph, so a
                // multi-payload record spans consecutive paragraphs.
                if (segment.SourceByteOffset != offset ||
                    segment.SourceByteLength != checked(segment.CharacterLength * width + suffix) ||
                    segment.ParagraphIndex < 0 || segment.ParagraphIndex >= recovery.Document.Paragraphs.Count ||
                    segment.CharacterOffset < 0 || segment.CharacterLength < 0 ||
                    segment.CharacterOffset > recovery.Document.Paragraphs[segment.ParagraphIndex].Text.Length -
                    segment.CharacterLength ||
                    (i > 0 && (segment.ParagraphIndex != previousParagraph + 1 || segment.CharacterOffset != 0)))
                    throw new InvalidDataException(
                        "Framing, posizione o confine di paragrafo dei payload non verificato.");
                result.Add(new(entry, i, segment, fields, headerEnd + 2,
                    checked(entry.RecordNumber + recordDelta + i)));
                offset = checked(offset + segment.SourceByteLength);
                previousParagraph = segment.ParagraphIndex;
            }
            // No bytes may remain after the last payload.
            if (offset != entry.SourceByteOffset + entry.SourceByteLength)
                throw new InvalidDataException("Byte residui nel record multipayload.");
            // recordDelta accumulates the extra records that splitting creates, shifting
            // NormalizedRecord for later entries; the running total is capped at 100000.
            recordDelta = checked(recordDelta + count - 1);
            if ((long)recovery.Records + recordDelta > 100000L)
                throw new InvalidDataException("L'espansione multipayload supera il limite dei record.");
        }
        return result;
    }

    /// <summary>
    /// Default System.Text.Json serialization; fingerprints and equality checks compare its output
    /// ordinally.
    /// </summary>
    private static string Json(object value)
    {
        return JsonSerializer.Serialize(value);
    }

    /// <summary>
    /// Uppercase hexadecimal SHA-256 of the bytes.
    /// </summary>
    private static string Fingerprint(byte[] d)
    {
        return Convert.ToHexString(SHA256.HashData(d));
    }

    /// <summary>
    /// SHA-256 of the document's UTF-8 JSON, used as the input fingerprint.
    /// </summary>
    private static string Fingerprint(DocumentContent d)
    {
        return Fingerprint(Utf8.GetBytes(Json(d)));
    }

    /// <summary>
    /// A merged stretch of non-empty runs sharing formatting and link, given as an offset and
    /// length within the paragraph text.
    /// </summary>
    private sealed record TextInterval(int Offset, int Length, InlineFormatting Formatting, string? Link);
}
