/*
 * Rewrites a private copy of an EBIBLOS3 source by swapping text fragments in place, without
 * touching any other byte. FromEditedDocument compares an edited DocumentContent with the document
 * recovered again from the same bytes. It turns each changed run into a patch addressed by record
 * number and fragment index, then hands the patches to Rewrite. Rewrite checks every patch against
 * the ledger, the record header and the decoded fragment, encodes the replacement in that
 * fragment's own encoding, and splices the results in source-offset order. The output is parsed
 * again, and VerifyStructuralCopy compares its structure, text and bytes before anything is
 * returned.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Rewrites a parseable source EBIBLOS3 copy by replacing bounded text payloads and leaving
/// every other persisted byte untouched. This is not a complete Biblos engine: metadata,
/// object references, save markers and unknown records are preserved unchanged.
/// </summary>
public static class EbiblosSourceWriter
{
    /// <summary>
    /// Little-endian UTF-16 with no BOM that throws on invalid data: it decodes Unicode fragments,
    /// and through GetByteCount in ValidateReplacement it rejects unpaired surrogates.
    /// </summary>
    private static readonly System.Text.UnicodeEncoding Utf16 = new(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Decodes only record header lines; because decoding is strict, a malformed byte throws
    /// instead of being silently replaced.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Replaces each addressed fragment only if its original source bytes, Unicode characters
    /// and expected text all match. Overlaps, stale patches and oversized output fail closed
    /// before returning a copied document.
    /// </summary>
    public static EbiblosSourceRewriteResult Rewrite(byte[] originalBytes, IEnumerable<EbiblosTextPatch> patches)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(patches);
        // The limit is 33,554,432 bytes, and the same cap is applied to the projected output
        // length inside the patch loop.
        if (originalBytes.Length > 32 * 1024 * 1024)
            throw new InvalidDataException("Sorgente eBiblos oltre trentadue MiB.");
        // Hashing, splicing and verification all read this private copy, so later changes to the
        // caller's array cannot shift offsets taken from the ledger.
        var source = originalBytes.ToArray();

        var recovery = EbiblosTextRecovery.FromBytes(source, recoverFormatting: true);
        // Byte offsets for records and segments come only from the ledger, so a recovery without
        // one cannot be patched.
        var ledger = recovery.Ledger ?? throw new InvalidDataException("La sorgente non dispone di un registro completo dei byte.");
        EbiblosRecoveryLedgerService.Validate(recovery.Document, ledger);
        // Only entries with a non-negative record type are text records; ToDictionary throws if
        // two entries share a record number.
        var textEntries = ledger.Entries.Where(entry => entry.RecordType is not null and >= 0)
            .ToDictionary(entry => entry.RecordNumber);
        // Caches the parsed header and text segments per record, so several patches to one record
        // parse that header only once.
        var frames = new Dictionary<int, (Frame Frame, EbiblosRecoverySegment[] Segments)>();
        var changes = new List<Change>();
        var seenFragments = new HashSet<(int Record, int Fragment)>();
        int patchCount = 0;
        // Running projection of the output size: each accepted change adds the encoded length
        // minus the length of the replaced source bytes.
        long outputLength = source.LongLength;
        foreach (var patch in patches)
        {
            // The check runs before the increment, so exactly 100,000 patches are accepted and a
            // 100,001st is rejected.
            if (patch is null || patchCount == 100_000)
                throw new InvalidDataException("Patch mancanti o oltre centomila frammenti.");
            patchCount++;
            if (patch.ExpectedSourceSha256 is not { Length: 64 } ||
                patch.ExpectedSourceSha256.Any(static ch => !Uri.IsHexDigit(ch)) ||
                !string.Equals(patch.ExpectedSourceSha256, recovery.SourceSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("La patch appartiene a una sorgente diversa o modificata: SHA-256 non corrispondente.");
            // seenFragments.Add returns false for a repeated (record, fragment) pair, so a second
            // patch to the same fragment is rejected.
            if (patch.ExpectedOriginalText is null || patch.Replacement is null || patch.FragmentIndex < 0 ||
                !seenFragments.Add((patch.RecordNumber, patch.FragmentIndex)) ||
                !textEntries.TryGetValue(patch.RecordNumber, out var entry) || entry.RecordType is null or < 0)
                throw new InvalidDataException("Patch duplicata, record non testuale o indice di frammento non valido.");
            if (!frames.TryGetValue(patch.RecordNumber, out var parsedFrame))
            {
                parsedFrame = (ParseFrame(source, entry), AllSegments(entry));
                frames.Add(patch.RecordNumber, parsedFrame);
            }
            var (frame, segments) = parsedFrame;
            // Flag bit 8 marks UTF-16 text. Query 0 means raw bytes, and query 3 (only valid with
            // Unicode) means a hex line. For example, flags 9 with query 3 passes, while flags 0
            // with query 3 is refused.
            bool unicode = (frame.Flags & 8) != 0;
            if (frame.Query != 0 && (!unicode || frame.Query != 3))
                throw new InvalidDataException("Codifica del frammento eBiblos non supportata per la riscrittura.");
            // The fragment count in the header must equal the number of text segments in the
            // ledger, so the fragment index points at the same bytes for both.
            if (segments.Length != frame.Count || patch.FragmentIndex >= segments.Length)
                throw new InvalidDataException("Numero o posizione dei frammenti non corrispondente al registro ricostruito.");
            var segment = segments[patch.FragmentIndex];
            string actual = ReadFragment(source, segment, frame.Query, unicode);
            var paragraph = recovery.Document.Paragraphs[segment.ParagraphIndex];
            // The decoded bytes, the ledger's character length, the recovered paragraph text and
            // the patch's expected text must all agree before a replacement is accepted.
            if (actual != patch.ExpectedOriginalText || actual.Length != segment.CharacterLength ||
                paragraph.Text.Substring(segment.CharacterOffset, segment.CharacterLength) != actual)
                throw new InvalidDataException("Il testo atteso della patch non coincide con il frammento originale verificato.");
            ValidateReplacement(patch.Replacement);
            // Lengths are compared in UTF-16 code units: "abc" to "xyz" passes, while "abc" to
            // "ab" is rejected.
            if (patch.Replacement.Length != actual.Length)
                throw new InvalidDataException("La riscrittura conservativa richiede esattamente lo stesso numero di unità UTF-16 del frammento originale: riferimenti e ancore non interpretati non vengono riposizionati.");
            // A replacement equal to the original still counts in patchCount but creates no
            // Change, so it does not count toward the changed-fragment total in the result.
            if (actual == patch.Replacement)
                continue;
            byte[] encoded;
            if (unicode)
            {
                // U+2029 is appended as the terminator that ReadFragment expects (bytes 29 20).
                // For example, "A" encodes as 41 00 29 20, and in hex form becomes the ASCII line
                // "41002920" plus CRLF, ten bytes in total.
                byte[] utf16 = Utf16.GetBytes(patch.Replacement + "\u2029");
                encoded = frame.Query == 0 ? utf16 : Encoding.ASCII.GetBytes(Convert.ToHexString(utf16) + "\r\n");
            }
            else
            {
                // Single-byte fragments accept only 0x20 through 0x7E, the same range that
                // ReadFragment allows when decoding.
                if (patch.Replacement.Any(ch => ch is < ' ' or > '~'))
                    throw new InvalidDataException("Il frammento originale usa una codifica a un byte: la correzione richiede caratteri ASCII stampabili.");
                encoded = Encoding.ASCII.GetBytes(patch.Replacement + "\r\n");
            }
            outputLength += encoded.Length - segment.SourceByteLength;
            // Checked before anything is written, so an oversized result fails with no output
            // produced.
            if (outputLength > 32 * 1024 * 1024)
                throw new InvalidDataException("La copia riscritta supererebbe trentadue MiB; nessun byte è stato scritto.");
            changes.Add(new Change(patch, segment, encoded));
        }

        // Sorting by source offset lets one pass detect overlaps and lets the splice loop walk the
        // source forward a single time.
        var ordered = changes.OrderBy(change => change.Segment.SourceByteOffset).ToArray();
        int previousEnd = 0;
        foreach (var change in ordered)
        {
            if (change.Segment.SourceByteOffset < previousEnd)
                throw new InvalidDataException("Intervalli sorgente delle patch sovrapposti.");
            // previousEnd is the exclusive end of the last range; checked makes an int overflow
            // throw instead of wrapping around.
            previousEnd = checked(change.Segment.SourceByteOffset + change.Segment.SourceByteLength);
        }

        // outputLength is already capped at 32 MiB, so the checked cast to int cannot overflow and
        // only sets the initial capacity.
        using var output = new MemoryStream(checked((int)outputLength));
        int cursor = 0;
        foreach (var change in ordered)
        {
            // Copies the untouched bytes between the previous change and this one, then the new
            // encoding; the cursor then moves past the whole original segment.
            output.Write(source.AsSpan(cursor, change.Segment.SourceByteOffset - cursor));
            output.Write(change.Encoded);
            cursor = change.Segment.SourceByteOffset + change.Segment.SourceByteLength;
        }
        // Copies everything after the last change, including any trailing bytes.
        output.Write(source.AsSpan(cursor));
        var rewritten = output.ToArray();
        // The rewritten bytes are recovered again with the same parser, so the checks below
        // compare two independent parses.
        var verified = EbiblosTextRecovery.FromBytes(rewritten, recoverFormatting: true);
        VerifyStructuralCopy(source, recovery, rewritten, verified, ordered);

        // The result carries the new bytes, both hashes, the number of patches received, the
        // number of fragments actually changed, the recovery of the new copy, and notes on what
        // was kept unchanged.
        return new EbiblosSourceRewriteResult(rewritten, recovery.SourceSha256, verified.SourceSha256, patchCount,
            ordered.Length, verified, new[]
            {
                "Riscrittura conservativa da sorgente EBIBLOS3: cambiano soltanto i frammenti Unicode o ASCII stampabili verificati, a lunghezza invariata; tutti gli altri byte originali sono conservati.",
                "Verifica di riapertura eseguita con il parser Talbelix. Non costituisce un oracle Biblos né una prova di compatibilità completa.",
                "Metadati, intestazioni, indici e riferimenti originali possono dipendere dal contenuto modificato: sono preservati senza ricalcolo. Conservare la sorgente e verificare la nuova copia.",
            });
    }

    /// <summary>
    /// Compares an edited <see cref="DocumentContent"/> with the original source and derives
    /// only unambiguous whole-fragment patches. Unsupported, emphasised, multi-fragment,
    /// repeated or structurally changed spans fail closed before any byte is emitted.
    /// </summary>
    public static EbiblosSourceRewriteResult FromEditedDocument(byte[] originalBytes, DocumentContent editedDocument)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(editedDocument);
        if (originalBytes.Length > 32 * 1024 * 1024)
            throw new InvalidDataException("Sorgente eBiblos oltre trentadue MiB.");
        // Dynamic fields and page sections are rejected outright, because the rewrite can only
        // swap existing fragment text.
        DocumentModel.Validate(editedDocument);
        if (DocumentTextFields.HasFields(editedDocument))
            throw new InvalidDataException("Il writer eBiblos corrente non rappresenta campi dinamici nel testo. Conservare la copia TADOC o DOCX.");
        if (DocumentSections.HasSections(editedDocument))
            throw new InvalidDataException("Il writer preservante eBiblos non scrive nuove sezioni di pagina: conservare la copia TADOC o DOCX e la sorgente originale.");
        var source = originalBytes.ToArray();
        var recovered = EbiblosTextRecovery.FromBytes(source, recoverFormatting: true);
        var baseline = recovered.Document;
        // The custom metadata key ties the edited document to these exact source bytes. Paragraph,
        // note, table and image counts must match, and the metadata must compare equal.
        if (editedDocument.Metadata?.Custom?.GetValueOrDefault("talbelix.source.sha256") != recovered.SourceSha256 ||
            editedDocument.Paragraphs.Count != baseline.Paragraphs.Count ||
            !MetadataEquals(baseline.Metadata, editedDocument.Metadata) ||
            (editedDocument.Notes?.Count ?? 0) != (baseline.Notes?.Count ?? 0) ||
            (editedDocument.Tables?.Count ?? 0) != (baseline.Tables?.Count ?? 0) ||
            (editedDocument.Images?.Count ?? 0) != (baseline.Images?.Count ?? 0))
            throw new InvalidDataException("La copia modificata non conserva identità sorgente, metadati e numero dei paragrafi richiesti dal writer preservante.");
        // Indexes text segments by (paragraph, character offset, character length). Zero-length
        // segments are dropped, and any key holding more than one segment is treated as ambiguous
        // further on.
        var segmentsByIdentity = (recovered.Ledger ?? throw new InvalidDataException("Registro sorgente non disponibile."))
            .Entries.Where(entry => entry.RecordType is not null and >= 0)
            .SelectMany(entry => AllSegments(entry).Select((segment, fragment) => (Entry: entry, Segment: segment, Fragment: fragment)))
            .Where(item => item.Segment.CharacterLength > 0)
            .GroupBy(item => (item.Segment.ParagraphIndex, item.Segment.CharacterOffset, item.Segment.CharacterLength))
            .ToDictionary(group => group.Key, group => group.ToArray());
        var paragraphs = new Paragraph[baseline.Paragraphs.Count];
        var patches = new List<EbiblosTextPatch>();
        for (int paragraphIndex = 0; paragraphIndex < baseline.Paragraphs.Count; paragraphIndex++)
        {
            var original = baseline.Paragraphs[paragraphIndex];
            var edited = editedDocument.Paragraphs[paragraphIndex];
            // Runs must keep their count, and their texts must concatenate to the paragraph text,
            // so each run's character offset can be computed the same way as in the original.
            if (original.Runs is null || edited.Runs is null || original.Runs.Count != edited.Runs.Count ||
                string.Concat(edited.Runs.Select(run => run.Text)) != edited.Text)
                throw new InvalidDataException("La modifica altera la segmentazione delle sequenze o non corrisponde al testo del paragrafo. Il writer richiede le sequenze originali.");
            var preservedRuns = new InlineSpan[original.Runs.Count];
            int runOffset = 0;
            for (int runIndex = 0; runIndex < original.Runs.Count; runIndex++)
            {
                var originalRun = original.Runs[runIndex];
                var editedRun = edited.Runs[runIndex];
                // Copies the edited run with its original text back in; record equality then fails
                // if any property other than the text changed.
                preservedRuns[runIndex] = editedRun with { Text = originalRun.Text };
                if (preservedRuns[runIndex] != originalRun)
                    throw new InvalidDataException("Sono cambiate proprietà della sequenza diverse dal testo: il writer preservante non modifica enfasi, link, note o oggetti.");
                // runOffset is the run's start in the original paragraph: for runs "ab" and "cde",
                // the second run is looked up at offset 2 with length 3.
                if (originalRun.Text != editedRun.Text)
                {
                    if (!segmentsByIdentity.TryGetValue((paragraphIndex, runOffset, originalRun.Text.Length), out var matches) || matches.Length != 1)
                        throw new InvalidDataException("Sequenza non associabile univocamente a un frammento testo originale: marcatori, TAB generati, oggetti e frammenti vuoti restano invariati.");
                    var match = matches[0];
                    // The fragment index comes from enumerating AllSegments, the same filter
                    // Rewrite uses, so both sides number fragments identically.
                    patches.Add(new EbiblosTextPatch(match.Entry.RecordNumber, match.Fragment, originalRun.Text, editedRun.Text, recovered.SourceSha256));
                }
                runOffset += originalRun.Text.Length;
            }
            // Puts the original text back into each paragraph, so the fingerprint below compares
            // everything except the edited text.
            paragraphs[paragraphIndex] = edited with { Text = original.Text, Runs = preservedRuns };
        }
        string originalFingerprint = EbiblosRecoveryLedgerService.DocumentFingerprint(editedDocument with { Paragraphs = paragraphs });
        string baselineFingerprint = EbiblosRecoveryLedgerService.DocumentFingerprint(baseline);
        if (originalFingerprint != baselineFingerprint)
            throw new InvalidDataException("Sono cambiati struttura, formattazione, oggetti o dati diversi dal solo testo dei frammenti originali. Nessuna copia eBiblos è stata prodotta.");
        // Rewrite checks every patch again, including the same-length rule and the encoding
        // limits, against a fresh recovery of the source.
        return Rewrite(source, patches);
    }

    private static bool MetadataEquals(DocumentMetadata? left, DocumentMetadata? right)
    {
        // Two null metadata objects are equal, and one null with one non-null is not.
        if (left is null || right is null) return left is null && right is null;
        if (left.Language != right.Language || left.Subject != right.Subject || left.Description != right.Description ||
            left.Publisher != right.Publisher || left.Copyright != right.Copyright)
            return false;
        // Keywords are compared in order, and null differs from an empty list.
        if (left.Keywords is null || right.Keywords is null)
        {
            if (left.Keywords is not null || right.Keywords is not null) return false;
        }
        else if (left.Keywords.Count != right.Keywords.Count || !left.Keywords.SequenceEqual(right.Keywords))
        {
            return false;
        }
        if (left.Custom is null || right.Custom is null)
            return left.Custom is null && right.Custom is null;
        // Custom entries are compared by key with equal counts, so the order of entries does not
        // matter.
        return left.Custom.Count == right.Custom.Count &&
               left.Custom.All(pair => right.Custom.TryGetValue(pair.Key, out var value) && value == pair.Value);
    }

    /// <summary>
    /// The position in this filtered sequence is the fragment index that patches and header counts
    /// refer to; source order is kept.
    /// </summary>
    private static EbiblosRecoverySegment[] AllSegments(EbiblosRecoveryEntry entry) =>
        entry.Segments.Where(segment => segment.Role == "testo" && segment.SourceByteLength > 0).ToArray();

    private static Frame ParseFrame(byte[] source, EbiblosRecoveryEntry entry)
    {
        // The header is the record's text up to the first CRLF and must start within 65,536 bytes.
        var span = source.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
        int newline = span.IndexOf("\r\n"u8);
        if (newline is < 0 or > 65_536)
            throw new InvalidDataException("Intestazione del record testo non verificata.");
        // The split yields at most six fields; fields 2 and 5 are kept but not checked.
        // NumberStyles.None rejects signs and spaces, and only the kind may carry a sign. For
        // example, the header "5 2 x 8 0 rest" gives kind 5, count 2, flags 8 and query 0, with
        // HeaderBytes 16.
        var parts = Utf8.GetString(span[..newline]).Split(' ', 6);
        if (parts.Length != 6 ||
            !int.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int kind) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int count) ||
            !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out int flags) ||
            !int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out int query) ||
            kind != entry.RecordType)
            throw new InvalidDataException("Intestazione del record testo diversa dal registro rigenerato.");
        // HeaderBytes includes the CRLF, and VerifyStructuralCopy compares exactly that many
        // leading bytes.
        return new Frame(kind, count, flags, query, newline + 2);
    }

    private static string ReadFragment(byte[] source, EbiblosRecoverySegment segment, int query, bool unicode)
    {
        var span = source.AsSpan(segment.SourceByteOffset, segment.SourceByteLength);
        if (!unicode)
        {
            // A single-byte fragment is printable ASCII followed by CRLF; the CRLF is stripped
            // from the returned text.
            if (span.Length < 2 || !span.EndsWith("\r\n"u8) || span[..^2].ContainsAnyExceptInRange((byte)32, (byte)126))
                throw new InvalidDataException("Frammento a un byte fuori dal sottoinsieme ASCII stampabile delimitato da CRLF.");
            return Encoding.ASCII.GetString(span[..^2]);
        }

        byte[] decoded;
        if (query == 0)
        {
            decoded = span.ToArray();
        }
        else
        {
            // A hex fragment must be ASCII followed by CRLF; FromHexString accepts either letter
            // case and throws on odd length or a non-hex character.
            if (span.Length < 2 || !span[^2..].SequenceEqual("\r\n"u8) || span[..^2].ContainsAnyExceptInRange((byte)0, (byte)127))
                throw new InvalidDataException("Frammento esadecimale non incorniciato come riga ASCII CRLF.");
            try { decoded = Convert.FromHexString(Encoding.ASCII.GetString(span[..^2])); }
            catch (FormatException ex) { throw new InvalidDataException("Frammento esadecimale non valido.", ex); }
        }
        // The decoded bytes must form whole UTF-16 units ending in U+2029 little-endian; the
        // terminator is left out of the returned text.
        if (decoded.Length < 2 || decoded.Length % 2 != 0 || decoded[^2] != 0x29 || decoded[^1] != 0x20)
            throw new InvalidDataException("Terminatore del frammento Unicode non verificato.");
        return Utf16.GetString(decoded, 0, decoded.Length - 2);
    }

    private static void ValidateReplacement(string text)
    {
        // U+2029 is banned because it would end the fragment early when the text is read back.
        if (text.Length > 4_000_000 || text.Contains('\u2029'))
            throw new InvalidDataException("Sostituzione troppo lunga o contenente il terminatore RVF U+2029.");
        try
        {
            // GetByteCount throws on unpaired surrogates, and VerifyXmlChars rejects characters
            // outside the XML range, such as most C0 controls other than tab, LF and CR.
            _ = Utf16.GetByteCount(text);
            XmlConvert.VerifyXmlChars(text);
        }
        catch (Exception ex) when (ex is EncoderFallbackException or XmlException)
        {
            throw new InvalidDataException("Il testo sostitutivo non è Unicode valido o contiene controlli non esportabili.", ex);
        }
    }

    private static void VerifyStructuralCopy(byte[] original, EbiblosRecoveryResult before,
        byte[] rewritten, EbiblosRecoveryResult after, IReadOnlyList<Change> changes)
    {
        // Both parses must report the same versions, record count, fragment count and paragraph
        // count.
        if (before.ContainerVersion != after.ContainerVersion || before.RvfVersion != after.RvfVersion ||
            before.Records != after.Records || before.TextFragments != after.TextFragments ||
            before.Document.Paragraphs.Count != after.Document.Paragraphs.Count)
            throw new InvalidDataException("La copia riscritta non conserva struttura e numero dei frammenti verificati.");
        // Builds the expected paragraph texts by applying each replacement to the original text,
        // in character order within each paragraph.
        var patchedText = before.Document.Paragraphs.Select(paragraph => paragraph.Text).ToArray();
        foreach (var group in changes.GroupBy(change => change.Segment.ParagraphIndex))
        {
            string paragraph = patchedText[group.Key];
            var rebuilt = new StringBuilder(paragraph.Length);
            int cursor = 0;
            foreach (var change in group.OrderBy(change => change.Segment.CharacterOffset).ThenBy(change => change.Segment.SourceByteOffset))
            {
                var segment = change.Segment;
                // Two changes whose character ranges overlap in one paragraph are rejected here,
                // even if their byte ranges did not overlap.
                if (segment.CharacterOffset < cursor)
                    throw new InvalidDataException("Le patch hanno posizioni testuali sovrapposte nella copia verificata.");
                rebuilt.Append(paragraph, cursor, segment.CharacterOffset - cursor);
                rebuilt.Append(change.Patch.Replacement);
                cursor = segment.CharacterOffset + segment.CharacterLength;
            }
            rebuilt.Append(paragraph, cursor, paragraph.Length - cursor);
            patchedText[group.Key] = rebuilt.ToString();
            // Grapheme-cluster starts must stay the same. For example, replacing a letter that
            // follows "e" with a combining accent merges two clusters into one and is rejected.
            var oldBoundaries = StringInfo.ParseCombiningCharacters(paragraph).Append(paragraph.Length);
            var newBoundaries = StringInfo.ParseCombiningCharacters(patchedText[group.Key]).Append(patchedText[group.Key].Length);
            if (!oldBoundaries.SequenceEqual(newBoundaries))
                throw new InvalidDataException("La modifica cambia i confini Unicode del paragrafo, anche fra record: ancore e intervalli originali non interpretati non possono essere riposizionati in sicurezza.");
        }
        // The text parsed from the new bytes must equal the expected texts exactly.
        if (!patchedText.SequenceEqual(after.Document.Paragraphs.Select(paragraph => paragraph.Text)))
            throw new InvalidDataException("La copia riscritta non restituisce esattamente il testo sostitutivo atteso.");

        var beforeEntries = before.Ledger!.Entries;
        var afterEntries = after.Ledger!.Entries;
        // Entries are compared by index, which relies on the ledgers listing records in the same
        // order.
        if (beforeEntries.Count != afterEntries.Count)
            throw new InvalidDataException("Numero di intervalli sorgente modificato dalla riscrittura.");

        var changedRecords = changes.Select(change => change.Patch.RecordNumber).ToHashSet();
        for (int entryIndex = 0; entryIndex < beforeEntries.Count; entryIndex++)
        {
            var left = beforeEntries[entryIndex];
            var right = afterEntries[entryIndex];
            if (left.RecordNumber != right.RecordNumber || left.RecordType != right.RecordType || left.Subtype != right.Subtype)
                throw new InvalidDataException("Identità dei record alterata dalla riscrittura.");
            var leftSource = original.AsSpan(left.SourceByteOffset, left.SourceByteLength);
            var rightSource = rewritten.AsSpan(right.SourceByteOffset, right.SourceByteLength);
            // Records without a change must match byte for byte; patched records need only an
            // identical header, since their payload bytes changed.
            if (!changedRecords.Contains(left.RecordNumber))
            {
                if (!leftSource.SequenceEqual(rightSource))
                    throw new InvalidDataException("Un intervallo esterno alle patch non è stato conservato byte per byte.");
                continue;
            }
            var leftFrame = ParseFrame(original, left);
            var rightFrame = ParseFrame(rewritten, right);
            if (!leftSource[..leftFrame.HeaderBytes].SequenceEqual(rightSource[..rightFrame.HeaderBytes]))
                throw new InvalidDataException("La riscrittura ha alterato un'intestazione originale.");
        }
    }

    /// <summary>
    /// Kind, Count, Flags and Query are header fields 0, 1, 3 and 4; HeaderBytes is the header
    /// length including its CRLF.
    /// </summary>
    private sealed record Frame(int Kind, int Count, int Flags, int Query, int HeaderBytes);
    /// <summary>
    /// Links a patch to its ledger segment and to the exact bytes that replace that segment's
    /// source range.
    /// </summary>
    private sealed record Change(EbiblosTextPatch Patch, EbiblosRecoverySegment Segment, byte[] Encoded);
}
