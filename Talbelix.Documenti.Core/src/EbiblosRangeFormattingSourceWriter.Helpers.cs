/*
 * Checks used by the range-formatting writer to accept a source and to confirm its rewritten copy.
 * IndexTextRecords parses and frames every record of non-negative type as a text record.
 * VerifyPreservingProfile rejects any source that carries more than plain body text and the
 * allowed style collections. VerifyRangeSourceRecordMap checks that a source-to-output record map
 * covers each reindexed text record exactly once. VerifyRangePreservation normalizes the
 * bibliography, strips provenance metadata, then compares the whole JSON or, with fragments,
 * paragraph properties plus merged formatting intervals and empty-run positions, so differing run
 * splits still compare equal.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Xml; using BrailleColumnTablePreparation; using CompoundFile; using Talbelix.Documenti.Core.Import; namespace Talbelix.Documenti.Core.Export;
public static partial class EbiblosRangeFormattingSourceWriter
{
    /// <summary>
    /// Little-endian, no byte-order mark, and throws on invalid input; ValidateFragment uses only
    /// GetByteCount, so an unpaired surrogate raises EncoderFallbackException.
    /// </summary>
    private static readonly UnicodeEncoding Utf16 = new UnicodeEncoding(false, false, true);

    private static DocumentMetadata? CanonicalMetadata(DocumentMetadata? metadata)
    {
        if (metadata is null) return null;
        // These keys are dropped before comparison, matched ordinally and case-sensitively, so two
        // documents that differ only in these provenance entries still match.
        var provenance = new HashSet<string>(new[] { "talbelix.source.sha256",
            "talbelix.source.ebiblos.metadata-utf8-base64",
            "talbelix.source.ebiblos.rvf-properties-json",
            "talbelix.source.ebiblos.ledger-json",
            "talbelix.source.ebiblos.ledger-sha256" }, StringComparer.Ordinal);
        // The remaining custom entries are sorted ordinally, so the serialized form does not
        // depend on dictionary order; a null Custom stays null.
        var userMetadata = metadata.Custom is null ? null :
            new SortedDictionary<string, string>(metadata.Custom
                .Where(entry => !provenance.Contains(entry.Key)).ToDictionary(
                entry => entry.Key, entry => entry.Value), StringComparer.Ordinal);
        return metadata with { Custom = userMetadata! };
    }

    private static void VerifyRangePreservation(DocumentContent original, DocumentContent edited, bool verifyFragments)
    {
        // Only the first argument is validated; both sides are normalized before any comparison,
        // so differences that normalization removes do not count.
        DocumentModel.Validate(original); original = DocumentNormalizer.NormalizeBibliography(original); edited = DocumentNormalizer.NormalizeBibliography(edited);
        if (!verifyFragments)
        {
            // Without fragment checks the whole documents, runs included, must serialize
            // identically apart from provenance metadata.
            var left = CanonicalJson(original with { Metadata = CanonicalMetadata(original.Metadata) });
            var right = CanonicalJson(edited with { Metadata = CanonicalMetadata(edited.Metadata) });
            if (left != right) throw new InvalidDataException("La copia preparata appartiene a un altro modello o a metadati diversi.");
            return;
        }
        if (original.Paragraphs.Count != edited.Paragraphs.Count) throw new InvalidDataException("Numero dei paragrafi canonici diverso.");
        // Runs are nulled so this comparison covers only document and paragraph properties; run
        // content is checked paragraph by paragraph below.
        var leftCanonical = original with { Paragraphs = original.Paragraphs.Select(p => p with { Runs = null }).ToArray(),
            Metadata = CanonicalMetadata(original.Metadata) };
        var rightCanonical = edited with { Paragraphs = edited.Paragraphs.Select(p => p with { Runs = null }).ToArray(),
            Metadata = CanonicalMetadata(edited.Metadata) };
        if (CanonicalJson(leftCanonical) != CanonicalJson(rightCanonical)) throw new InvalidDataException("Proprietà del documento, dei paragrafi o metadati canonici diversi dalla richiesta.");
        for (var i = 0; i < original.Paragraphs.Count; i++)
        {
            // Run splitting may differ: runs "ab" and "cd" both bold, and a single bold run
            // "abcd", both give the one interval (0,4,bold). Empty runs must still keep offset,
            // format and link.
            if (!ContiguousFormattedRanges(original.Paragraphs[i]).SequenceEqual(ContiguousFormattedRanges(edited.Paragraphs[i])) || !EmptyRuns(original.Paragraphs[i]).SequenceEqual(EmptyRuns(edited.Paragraphs[i])))
                throw new InvalidDataException("Equivalenza per intervalli di testo, formattazione o destinazioni non verificata.");
        }
    }

    private static void VerifyRangeSourceRecordMap(byte[] bytes, EbiblosRecoveryResult recovery, IReadOnlyList<EbiblosRangeSourceRecordMap> map)
    {
        // Rereading the frames also revalidates their framing; they are keyed by record number for
        // lookup.
        var records = IndexTextRecords(bytes, recovery).ToDictionary(x => x.Entry.RecordNumber);
        var used = new HashSet<int>(); var previous = 0;
        foreach (var item in map)
        {
            // Source record numbers must strictly increase, so the first must be positive. Each
            // item needs at least one output record, non-negative offset and length, and an
            // existing paragraph index.
            if (item.SourceRecordNumber <= previous || item.OutputRecordCount < 1 || item.CharacterOffset < 0 || item.CharacterLength < 0 || item.ParagraphIndex < 0 || item.ParagraphIndex >= recovery.Document.Paragraphs.Count) throw new InvalidDataException("Mappa sorgente-copia non ordinata o fuori intervallo.");
            previous = item.SourceRecordNumber; var offset = item.CharacterOffset;
            // Output records run consecutively from OutputFirstRecordNumber, each used once, in
            // the item's paragraph, each starting where the previous ended. E.g. offset 3 with
            // records of length 4 and 2 at 3 and 7 ends at 9, so CharacterLength must be 6.
            for (var i = 0; i < item.OutputRecordCount; i++)
            {
                var record = checked(item.OutputFirstRecordNumber + i);
                if (!used.Add(record) || !records.TryGetValue(record, out var output) || output.Segment.ParagraphIndex != item.ParagraphIndex || output.Segment.CharacterOffset != offset) throw new InvalidDataException("La mappa non individua esattamente i record canonici.");
                offset = checked(offset + output.Segment.CharacterLength);
            }
            if (offset - item.CharacterOffset != item.CharacterLength) throw new InvalidDataException("Lunghezza del testo mappato non conservata.");
        }
        // Together with the uniqueness check, this makes the map a partition of all text records.
        if (used.Count != records.Count) throw new InvalidDataException("La mappa non copre tutti i record testuali canonici.");
    }

    private static List<FormattingInterval> ContiguousFormattedRanges(Paragraph paragraph)
    {
        // Runs must exist and concatenate exactly to the paragraph text, so the offsets below are
        // positions in Text.
        if (paragraph.Runs is null || string.Concat(paragraph.Runs.Select(r => r.Text)) != paragraph.Text) throw new InvalidDataException("Run mancanti o testo incoerente.");
        var pieces = new List<FormattingInterval>(); var offset = 0;
        foreach (var span in paragraph.Runs)
        {
            if (span.NoteId != null || span.ImageId != null || span.Formula != null || span.TextField.HasValue || span.FieldBookmark != null) throw new InvalidDataException("Gli intervalli non ammettono oggetti, campi o riferimenti generati.");
            ValidateFragment(span.Text);
            // Empty runs are skipped here because EmptyRuns tracks them, so the runs on either
            // side may merge.
            if (span.Text.Length == 0) continue;
            // Adjacent runs merge when their formatting compares == and their links are equal.
            // E.g. "ab" bold, "" bold, "cd" bold and "e" italic give (0,4,bold) and (4,1,italic).
            if (pieces.Count > 0 && pieces[^1].Format == span.Formatting && pieces[^1].Link == span.Link) pieces[^1] = pieces[^1] with { Length = pieces[^1].Length + span.Text.Length };
            else pieces.Add(new FormattingInterval(offset, span.Text.Length, span.Formatting, span.Link));
            offset = checked(offset + span.Text.Length);
        }
        return pieces;
    }

    private static List<EmptyFragment> EmptyRuns(Paragraph paragraph)
    {
        var result = new List<EmptyFragment>(); var offset = 0;
        // The offset is the running text length, so runs "ab", "" and "c" record the empty run at
        // 2; null Runs yields an empty list.
        foreach (var span in paragraph.Runs ?? []) { if (span.Text.Length == 0) result.Add(new EmptyFragment(offset, span.Formatting, span.Link)); offset += span.Text.Length; }
        return result;
    }

    private static void ValidateFragment(string text)
    {
        // Text over 4,000,000 characters or containing U+2029 is rejected. The encoder rejects
        // unpaired surrogates and VerifyXmlChars rejects characters not allowed in XML; both are
        // rethrown as InvalidDataException.
        if (text.Length > 4_000_000 || text.Contains('\u2029')) throw new InvalidDataException("Testo oltre limite o delimitatore nativo non ammesso.");
        try { Utf16.GetByteCount(text); XmlConvert.VerifyXmlChars(text); }
        catch (Exception exception) when (exception is EncoderFallbackException or XmlException) { throw new InvalidDataException("Frammento Unicode non valido.", exception); }
    }

    private static void VerifyPreservingProfile(byte[] bytes, EbiblosRecoveryResult recovery)
    {
        var document = recovery.Document;
        // The source falls outside the profile if it has any of these: a note, table, image, text
        // field or section; a recovery issue; an omitted or unresolved element; a recovered tab,
        // heading or list marker; a context event; or formatting with omitted properties or
        // unresolved references.
        if (document.Notes?.Count > 0 || document.Tables?.Count > 0 || document.Images?.Count > 0 || DocumentTextFields.HasFields(document) || DocumentSections.HasSections(document) || recovery.Issues.Count > 0 || recovery.OmittedRecordTypes.Count > 0 || recovery.UnresolvedTags != 0 || recovery.RecoveredTabs != 0 || recovery.RecoveredHeadings != 0 || recovery.RecoveredListMarkers != 0 || recovery.Contexts?.Events.Count > 0 || recovery.Formatting is not { OmittedProperties.Count: 0, UnresolvedTextReferences: 0, UnresolvedParagraphReferences: 0 })
            throw new InvalidDataException("Il profilo intervalli richiede solo corpo Unicode, senza figli, oggetti o proprietà irrisolte.");
        if (document.Paragraphs.Any(p => p.Style != default || p.PageBreakBefore || p.HorizontalRule)) throw new InvalidDataException("Elementi strutturali non ammessi nel profilo intervalli.");
        EbiblosRecoveryLedgerService.Validate(document, recovery.Ledger);
        // Style collections are rebuilt from the bytes and must be present and equal to the
        // recovery's TextStylesDecoded and ParagraphStylesDecoded values.
        var verified = PreservedStyleImporter.BuildPreservedStyles(bytes, recovery.Ledger, true, true, true, false, false, true, false);
        if (verified.Fonts is not { } fontRecords || fontRecords != recovery.Formatting.TextStylesDecoded || verified.Paragraphs is not { } paragraphRecords || paragraphRecords != recovery.Formatting.ParagraphStylesDecoded)
            throw new InvalidDataException("Collezioni native esplicite e complete richieste.");
        // Negative-type records are outside IndexTextRecords. Type -2 is passed over, -7 and -9
        // with subtype 3, 4 or 7 are byte-checked, -9 with subtype 1 or 2 is allowed as is, and
        // anything else rejects the source.
        foreach (var entry in recovery.Ledger.Entries.Where(e => e.RecordType < 0))
        {
            if (entry.RecordType == -2) continue;
            if (entry.RecordType == -7 || entry.RecordType == -9 && entry.Subtype is 3 or 4 or 7)
                InitializedTextValidator.VerifyInitialRecord(bytes, entry);
            else if (!(entry.RecordType == -9 && entry.Subtype is 1 or 2))
                throw new InvalidDataException("Record non testuale fuori dal profilo intervalli.");
        }
        // Called only for its checks: any non-negative record that fails the text framing throws
        // here.
        IndexTextRecords(bytes, recovery);
    }

    private static List<RecordFrame> IndexTextRecords(byte[] bytes, EbiblosRecoveryResult recovery)
    {
        var result = new List<RecordFrame>();
        // Every record of non-negative type must be a text record: a header line ending in CRLF
        // within the first 65536 bytes, then the payload.
        foreach (var entry in recovery.Ledger.Entries.Where(e => e.RecordType >= 0))
        {
            var slice = bytes.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
            var lineEnd = slice.IndexOf("\r\n"u8);
            if (lineEnd < 0 || lineEnd > 65536) throw new InvalidDataException("Header testuale non verificato.");
            // The header is split into at most six fields, so the sixth keeps any remaining
            // spaces.
            var fields = Encoding.UTF8.GetString(slice[..lineEnd]).Split(' ', 6);
            // Accepted headers have six fields, field 1 equal to "1" and field 4 equal to "0" or
            // "3". Field 3 is then either "8" with field 2 made of digits only, or "9" with field
            // 2 equal to "-1"; the writer emits the latter form for split pieces.
            var chain = fields.Length == 6 && fields[1] == "1" &&
                ((fields[4] is "0" or "3") && fields[3] == "8" && int.TryParse(
                    fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out _)
                || fields[4] is "0" or "3" && fields[3] == "9" && fields[2] == "-1");
            if (!chain) throw new InvalidDataException("Solo record Unicode count1 con inizio8 o continuazione9/-1.");
            var textSegments = entry.Segments.Where(s => s.Role == "testo").ToArray();
            if (textSegments.Length != 1 || textSegments[0].SourceByteLength <= 0) throw new InvalidDataException("Mappa del frammento nativo non univoca.");
            var segment = textSegments[0];
            // Field 4 "3" means 4 bytes per character plus 6 trailing bytes, otherwise 2 and 2.
            // E.g. 5 characters take 12 payload bytes with "0" and 26 with "3".
            var units = fields[4] == "3" ? 4 : 2; var nullBytes = fields[4] == "3" ? 6 : 2;
            // The single text segment must start right after the CRLF and end exactly at the
            // record end, so no bytes lie outside header and payload.
            if (segment.SourceByteOffset != entry.SourceByteOffset + lineEnd + 2 ||
                segment.SourceByteLength != checked(segment.CharacterLength * units + nullBytes) ||
                lineEnd + 2 + segment.SourceByteLength != entry.SourceByteLength) throw new InvalidDataException("Dimensione e framing del payload non verificati.");
            // HeaderBytes includes the CRLF; the record type is stored as the frame's Font.
            result.Add(new(entry, segment, fields, lineEnd + 2, entry.RecordType!.Value));
        }
        return result;
    }
}
