/*
 * Replaces the text of edited runs in an eBiblos source, even when the new text has a different
 * length, by rewriting only the byte ranges of the Unicode text fragments that hold those runs.
 * RewriteEditedText first builds merged paragraphs that keep the old run texts but take the edited
 * run properties. EbiblosBibliographyWriter applies those non-text edits, and its output becomes
 * the baseline. VerifyAndCollectRecords parses every ledger text record of that baseline into
 * fragments, and each changed run must map to exactly one fragment. The new payloads are spliced
 * in source-offset order, then the copy is reopened and compared with the expected document, the
 * recovery counters, the formatting report and VerifyOnlyFragmentsChanged's byte-range check
 * before the result gets its warnings.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using BrailleColumnTablePreparation;
using CompoundFile;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Riscrive a lunghezza variabile il testo Unicode dei frammenti modificati,
/// preservando ogni altro byte e verificando la copia alla riapertura.
/// </summary>
public static class EbiblosVariableTextWriter
{
    /// <summary>
    /// Limit of 32 MiB (33,554,432 bytes), applied to the input and again to the running length of
    /// the rewritten copy.
    /// </summary>
    private const int MaxSourceBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Limit on the length of one replacement run text, in UTF-16 code units.
    /// </summary>
    private const int MaxFragmentCharacters = 4_000_000;

    /// <summary>
    /// Little-endian, no byte order mark, and throws on invalid data, so lone surrogates make
    /// GetBytes and GetByteCount throw instead of being replaced.
    /// </summary>
    private static readonly UnicodeEncoding Utf16 = new(false, false, true);
    /// <summary>
    /// No byte order mark, and throws on malformed UTF-8; used for the bibliographic XML and the
    /// record header lines.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Simplest profile: no style properties, and every optional profile flag stays false.
    /// </summary>
    public static EbiblosBibliographicRewriteResult FromEditedDocument(byte[] originalBytes,
        DocumentContent edited) =>
        RewriteEditedText(originalBytes, edited, false);

    /// <summary>
    /// Each allow flag widens which records VerifyAndCollectRecords accepts and which recovery
    /// checks apply; the first enabled flag, checked in the order links, lists, structure,
    /// initialization, bounded formatting, properties, also picks the profile warning.
    /// </summary>
    internal static EbiblosBibliographicRewriteResult RewriteEditedText(byte[] originalBytes,
        DocumentContent edited, bool supportsProperties,
        bool allowBoundedFormatting = false, bool allowInitialization = false,
        bool allowStructure = false, bool allowLists = false,
        bool allowInterruptions = false, bool allowLinks = false,
        bool allowBookmarks = false)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        if (originalBytes.Length > MaxSourceBytes)
            throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");

        // Works on a copy of the caller's array; only this copy is passed on.
        var source = originalBytes.ToArray();
        var recovered = EbiblosTextRecovery.FromBytes(source, true);
        var original = recovered.Document;
        DocumentModel.Validate(edited);
        // Runs are matched to ledger fragments by paragraph index, so the paragraph count has to
        // stay the same.
        if (original.Paragraphs.Count != edited.Paragraphs.Count)
            throw new InvalidDataException(
                "La copia eBiblos richiede gli stessi paragrafi originali.");

        var mergedParagraphs = new Paragraph[original.Paragraphs.Count];
        var changed = false;
        for (var p = 0; p < mergedParagraphs.Length; p++)
        {
            var oldParagraph = original.Paragraphs[p];
            var newParagraph = edited.Paragraphs[p];
            if (oldParagraph.Runs is null || newParagraph.Runs is null ||
                oldParagraph.Runs.Count != newParagraph.Runs.Count)
                throw new InvalidDataException(
                    "Conservare le sequenze originali del testo eBiblos.");
            // Run offsets are summed from run texts, so a paragraph text that differs from its
            // runs would map edits onto the wrong characters.
            if (string.Concat(newParagraph.Runs.Select(r => r.Text)) !=
                newParagraph.Text)
                throw new InvalidDataException(
                    "Testo del paragrafo e sequenze originali non corrispondono.");

            // The merged runs take the edited properties but keep the old texts. The bibliography
            // writer then sees only non-text edits and the source text bytes stay unchanged.
            var runs = new InlineSpan[oldParagraph.Runs.Count];
            for (var r = 0; r < runs.Length; r++)
            {
                // A length change in any run means the fixed-layout path can't be used.
                changed |= oldParagraph.Runs[r].Text.Length !=
                    newParagraph.Runs[r].Text.Length;
                runs[r] = newParagraph.Runs[r] with
                {
                    Text = oldParagraph.Runs[r].Text
                };
            }
            changed |= !BoundariesFor(oldParagraph.Text)
                .SequenceEqual(BoundariesFor(newParagraph.Text));
            mergedParagraphs[p] = newParagraph with
            {
                Text = oldParagraph.Text,
                Runs = runs
            };
        }
        // When no length or boundary changed and neither the lists nor the links profile is on,
        // the bibliography writer handles the whole edited document on its own.
        if (!changed && !allowLists && !allowLinks) return
            EbiblosBibliographyWriter.FromEditedDocument(source, edited);

        // The bytes and recovery produced from the merged paragraphs are the baseline ("old") for
        // the splice below and for the final comparison.
        var rewritten = EbiblosBibliographyWriter.FromEditedDocument(source,
            edited with { Paragraphs = mergedParagraphs });
        // Checks the bibliographic XML of the unmodified source, not the rewritten bytes.
        ValidateInitialBibliography(source, allowInitialization);
        var oldResult = rewritten.Recovery;
        var old = rewritten.Bytes;
        var oldLedger = oldResult.Ledger ??
            throw new InvalidDataException("Registro eBiblos mancante.");
        EbiblosRecoveryLedgerService.Validate(oldResult.Document, oldLedger);
        // The two out values are passed unchanged into the final result.
        var fragments = VerifyAndCollectRecords(old, oldLedger,
            oldResult.Formatting,
            out var preservedStyleMetadata,
            out var preservedUnits,
            supportsProperties, allowBoundedFormatting,
            allowInitialization, allowStructure, allowLists,
            allowInterruptions, allowLinks, allowBookmarks);
        // The links profile needs complete recovery of the baseline: no unresolved tags, no issues
        // and no omitted record types.
        if (allowLinks &&
            (oldResult.UnresolvedTags != 0 || oldResult.Issues.Count != 0 ||
                oldResult.OmittedRecordTypes.Count != 0))
        {
            throw new InvalidDataException(
                "Il profilo collegamenti richiede recupero completo di tag, record e ancoraggi.");
        }
        // Keyed by paragraph, character offset and character length. Fragments that share a key
        // stay grouped, so an ambiguous key is rejected below instead of being resolved
        // arbitrarily.
        var byRecord = fragments.GroupBy(f => (
            f.Segment.ParagraphIndex,
            f.Segment.CharacterOffset,
            f.Segment.CharacterLength))
            .ToDictionary(g => g.Key, g => g.ToArray());

        var changes = new List<TextChange>();
        // Starts at the baseline length and is adjusted by each replacement's size difference, so
        // the limit is enforced before any output is written.
        long targetLength = old.Length;
        for (var p = 0; p < original.Paragraphs.Count; p++)
        {
            var oldParagraph = original.Paragraphs[p];
            var newParagraph = edited.Paragraphs[p];
            EnsureCharacterSafeBoundaries(oldParagraph);
            EnsureCharacterSafeBoundaries(newParagraph);

            // Character offset of the current run inside the old paragraph; it is the second part
            // of the lookup key.
            var offset = 0;
            for (var r = 0; r < oldParagraph.Runs.Count; r++)
            {
                var oldValue = oldParagraph.Runs[r].Text;
                var newValue = newParagraph.Runs[r].Text;
                // Ordinal comparison. Runs whose text is identical keep their original bytes and
                // create no change.
                if (!string.Equals(oldValue, newValue, StringComparison.Ordinal))
                {
                    if (!byRecord.TryGetValue((p, offset, oldValue.Length),
                            out var matches) || matches.Length != 1)
                        throw new InvalidDataException(
                            "Sequenza non associabile a un solo frammento Unicode originale.");
                    ValidateText(newValue);
                    var fragment = matches[0];
                    var originalPayload = old.AsSpan(
                        fragment.Segment.SourceByteOffset,
                        fragment.Segment.SourceByteLength);
                    // Query 3 stores the fragment as ASCII hex followed by "\r\n"; those two bytes
                    // are dropped before decoding. Query 0 stores the raw UTF-16 bytes.
                    var decoded = fragment.Query != 0
                        ? Convert.FromHexString(Encoding.ASCII.GetString(
                            originalPayload[..^2]))
                        : originalPayload.ToArray();
                    // The decoded bytes must be whole UTF-16 units ending in 0x29 0x20, the
                    // little-endian form of the U+2029 delimiter, and the text before that must
                    // equal the old run text exactly.
                    if (decoded.Length < 2 || decoded.Length % 2 != 0 ||
                        decoded[^2] != 0x29 || decoded[^1] != 0x20 ||
                        Utf16.GetString(decoded, 0, decoded.Length - 2) != oldValue)
                        throw new InvalidDataException(
                            "Il framing non corrisponde al testo originale.");
                    // For example, "ab" becomes 61 00 62 00 29 20 (6 bytes). In hex form it is
                    // "610062002920\r\n", which is 14 bytes.
                    var replacement = Utf16.GetBytes(newValue + "\u2029");
                    if (fragment.Query == 3)
                        replacement = Encoding.ASCII.GetBytes(
                            Convert.ToHexString(replacement) + "\r\n");
                    // For example, a 14-byte hex fragment replaced by the hex form of "abc" (8
                    // bytes, 16 hex digits plus CRLF, 18 bytes) adds 4 bytes to the target.
                    targetLength += replacement.Length -
                        fragment.Segment.SourceByteLength;
                    if (targetLength > MaxSourceBytes)
                        throw new InvalidDataException("La nuova copia supera32MiB.");
                    changes.Add(new TextChange(fragment, newValue, replacement));
                }
                offset += oldValue.Length;
            }
        }

        // I cambiamenti provengono da segmenti del registro già validato:
        // riscrittura lineare in ordine di posizione, byte invariati altrove.
        using var output = new MemoryStream(checked((int)targetLength));
        // Read position in the baseline; bytes between changed fragments are copied unchanged.
        var sourceOffset = 0;
        // Changes are applied in ascending source offset. A fragment that starts before the
        // previous one ended means overlapping ranges, which are rejected.
        foreach (var change in changes.OrderBy(c => c.Fragment.Segment.SourceByteOffset))
        {
            var segment = change.Fragment.Segment;
            if (segment.SourceByteOffset < sourceOffset)
                throw new InvalidDataException("Frammenti sorgente sovrapposti.");
            output.Write(old.AsSpan(sourceOffset,
                segment.SourceByteOffset - sourceOffset));
            output.Write(change.Payload);
            sourceOffset = segment.SourceByteOffset + segment.SourceByteLength;
        }
        // Copies everything after the last changed fragment.
        output.Write(old.AsSpan(sourceOffset));

        var result = output.ToArray();
        // The copy is reparsed with the same recovery as the input, and its ledger must validate
        // before any comparison.
        var reopened = EbiblosTextRecovery.FromBytes(result, true);
        EbiblosRecoveryLedgerService.Validate(reopened.Document, reopened.Ledger);
        // The expected document is the edited one with the reopened metadata, so the comparison
        // below covers text, runs and structure but not regenerated metadata.
        var expectedTarget = edited with
        {
            Metadata = reopened.Document.Metadata
        };
        // Formatting reports are compared as serialized JSON, which makes the comparison
        // structural rather than by reference.
        var oldFormatting = JsonSerializer.Serialize(oldResult.Formatting);
        var newFormatting = JsonSerializer.Serialize(reopened.Formatting);
        // Besides the document, all recovery counters, container and RVF versions, and the
        // formatting report must be identical to the baseline's.
        if (JsonSerializer.Serialize(expectedTarget) !=
                JsonSerializer.Serialize(reopened.Document) ||
            oldResult.Records != reopened.Records ||
            oldResult.TextFragments != reopened.TextFragments ||
            oldResult.RecoveredTabs != reopened.RecoveredTabs ||
            oldResult.RecoveredHeadings != reopened.RecoveredHeadings ||
            oldResult.RecoveredImages != reopened.RecoveredImages ||
            oldResult.RecoveredListMarkers != reopened.RecoveredListMarkers ||
            oldResult.ContainerVersion != reopened.ContainerVersion ||
            oldResult.RvfVersion != reopened.RvfVersion ||
            oldFormatting != newFormatting)
            throw new InvalidDataException(
                "La copia non restituisce esattamente testo, sequenze e struttura autorizzati.");
        // In the links profile, link and bookmark counts must also match, and recovery of the copy
        // must again be complete.
        if (allowLinks)
        {
            if (oldResult.RecoveredLinks != reopened.RecoveredLinks ||
                oldResult.RecoveredBookmarks != reopened.RecoveredBookmarks ||
                reopened.UnresolvedTags != 0 || reopened.Issues.Count != 0 ||
                reopened.OmittedRecordTypes.Count != 0)
            {
                throw new InvalidDataException(
                    "Collegamenti, checkpoint o completezza del recupero alterati nella copia.");
            }
        }
        // Final byte-level check: outside the replaced fragments, every ledger range must be
        // identical to the baseline.
        VerifyOnlyFragmentsChanged(old, oldResult, result, reopened, changes);

        // Wraps the result with the preserved style warnings and units. Besides the source and
        // copy hashes, it records the number of text changes and the bibliographic fields changed
        // by the bibliography writer.
        return PreservedStyleUnitsSupport.AttachPreservedStyleUnits(
            PreservedStyleWarnings.WithPreservedStyleWarnings(
                new EbiblosBibliographicRewriteResult(result, recovered.SourceSha256,
                    reopened.SourceSha256, changes.Count,
                    rewritten.ChangedBibliographicFields, reopened,
                    [allowLinks
                        ? "Testo Unicode a lunghezza variabile con destinazioni esterne esplicite e checkpoint iniziali immutabili; stili, tag, ancoraggi e ogni byte estraneo ai payload modificati sono verificati e conservati."
                        : allowLists
                            ? "Testo Unicode riscritto conservando immutabili le proprietà native verificate; i dati non applicati restano espliciti nel registro e negli avvisi, senza equivalenza visiva dichiarata."
                        : allowStructure
                            ? "Testo Unicode a lunghezza variabile attorno a titoli, marcatori e immagini immutabili nel profilo strutturato verificato; interruzioni sorgente e proprietà conservate, senza scrittura generale di oggetti."
                        : allowInitialization
                            ? "Testo Unicode a lunghezza variabile con inizializzazione, stili e proprietà statiche nel profilo verificato; nessuna modifica strutturale o attivazione automatica della pagina."
                        : allowBoundedFormatting
                            ? "Testo Unicode a lunghezza variabile con caratteri, rientri, spaziature e tabulazioni verificati e conservati; geometria recuperata con l’assunzione documentata di96DPI, non certificata come resa nativa."
                        : supportsProperties
                            ? "Testo Unicode a lunghezza variabile con sole definizioni carattere e allineamento paragrafo interamente verificate; niente tag, oggetti, contesti o proprietà opache."
                            : "Testo Unicode a lunghezza variabile nel profilo semplice verificato: solo record testuali senza tag, oggetti, contesti o proprietà opache; bibliografia rappresentabile.",
                        "Intestazioni, delimitatori e intervalli estranei alle modifiche sono conservati; sorgente, posizioni e registro rigenerati e copia riletta da Talbelix.",
                        "Il profilo non costituisce un writer eBiblos generale o una verifica di riapertura nativa in Biblos. Conservare la sorgente originale."]),
                preservedStyleMetadata),
            preservedUnits);
    }

    private static IEnumerable<int> BoundariesFor(string value) =>
        StringInfo.ParseCombiningCharacters(value).Append(value.Length);

    private static void EnsureCharacterSafeBoundaries(Paragraph paragraph)
    {
        var valid = BoundariesFor(paragraph.Text).ToHashSet();
        var offset = 0;
        foreach (var run in paragraph.Runs)
        {
            if (!valid.Contains(offset))
                throw new InvalidDataException(
                    "Una sequenza attraversa un carattere Unicode composto: modifica variabile non applicabile.");
            offset += run.Text.Length;
        }
        if (offset != paragraph.Text.Length || !valid.Contains(offset))
            throw new InvalidDataException(
                "Confini delle sequenze non coerenti col paragrafo.");
    }

    /// <summary>
    /// Rejects oversized text and U+2029, which is the fragment terminator inside the payload.
    /// </summary>
    private static void ValidateText(string value)
    {
        if (value.Length > MaxFragmentCharacters ||
            value.Contains('\u2029'))
            throw new InvalidDataException(
                "Testo oltre il limite o contenente il delimitatore RVF U+2029.");
        try
        {
            // The throwing encoder makes this reject lone surrogates. VerifyXmlChars then rejects
            // characters that aren't valid XML.
            Utf16.GetByteCount(value);
            XmlConvert.VerifyXmlChars(value);
        }
        catch (Exception ex) when (ex is EncoderFallbackException or
            XmlException)
        {
            throw new InvalidDataException(
                "Testo Unicode non valido o controllo non esportabile.", ex);
        }
    }

    // XML bibliografico: nessun DTD né risoluzione esterna, UTF-8 rigoroso,
    // un'unica radice con sezioni note.
    internal static void ValidateInitialBibliography(byte[] source,
        bool allowInitialization = false, int? savedItem = null)
    {
        // A 32-bit little-endian byte count at offset 10 gives the length of the UTF-8 XML that
        // starts at offset 14. The checked cast throws on counts above int.MaxValue.
        var length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(source.AsSpan(10, 4)));
        var text = Utf8.GetString(source, 14, length);
        var input = EbiblosMetadataBuilder.OpenTextReader(text);
        // No DTD, no external resolution, and at most 2M characters of input.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 2L * 1024 * 1024
        };
        using var reader = XmlReader.Create(input, settings);
        var document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        var root = document.Root;
        // When a resume item is given, the root must hold at least one plain ItemIndex element
        // whose text equals it.
        if (savedItem is not null &&
            !root.Elements("ItemIndex").Any(MatchesResumeItem))
            throw new InvalidDataException(
                "Il punto di ripresa deve essere un indice semplice nella radice del documento.");
        var bibliography = root.Elements("Bibliography").ToArray();
        var known = new HashSet<string>(StringComparer.Ordinal)
        {
            "title", "creator", "subject", "description", "publisher",
            "copyright", "language"
        };
        // The root must be an attribute-free Biblos element, and nothing else may sit at document
        // level except whitespace text. Root children may only be whitespace or Bibliography, plus
        // allowed sections or the resume item when initialization is on. At most one Bibliography
        // is allowed.
        if (root.Name != "Biblos" || root.HasAttributes ||
            document.Nodes().Any(n => n != root && !IsWhitespaceText(n)) ||
            root.Nodes().Any(n => !IsWhitespaceText(n) && (n is not XElement e ||
                (e.Name != "Bibliography" &&
                    (!allowInitialization || !InitializedTextValidator.IsAllowedSection(e) &&
                        !MatchesResumeItem(e))))) ||
            bibliography.Length > 1)
            throw new InvalidDataException(
                "Il testo variabile richiede XML esclusivamente bibliografico, senza proprietà o riferimenti non interpretati.");
        // In the initialization profile, each root element name may appear only once.
        if (allowInitialization &&
            root.Elements().GroupBy(e => e.Name).Any(g => g.Count() > 1))
            throw new InvalidDataException(
                "Sezioni XML duplicate nel profilo iniziale.");
        // Each bibliography field must be a known name, appear once, carry no attributes and
        // contain only text nodes. For example, two title elements fail because seen.Add returns
        // false.
        foreach (var section in bibliography)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (section.HasAttributes)
                throw new InvalidDataException(
                    "Attributi bibliografici non rappresentati per il testo variabile.");
            foreach (var node in section.Nodes())
            {
                if (IsWhitespaceText(node)) continue;
                if (node is XElement e && known.Contains(e.Name.ToString()) &&
                    seen.Add(e.Name.ToString()) && !e.HasAttributes &&
                    !e.Nodes().Any(n => n is not XText))
                    continue;
                throw new InvalidDataException(
                    "Campi bibliografici sconosciuti, duplicati o strutturati: testo variabile non applicabile.");
            }
        }

        // Exact match of a single text node against the invariant-culture number. For example,
        // savedItem 42 matches <ItemIndex>42</ItemIndex> but not " 42 " or a CDATA node.
        bool MatchesResumeItem(XElement n) =>
            savedItem is int item &&
            n.Name == "ItemIndex" && !n.HasAttributes &&
            n.Nodes().Count() == 1 && n.FirstNode is XText t &&
            t.NodeType == XmlNodeType.Text &&
            t.Value == item.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Empty text also counts as whitespace.
    /// </summary>
    internal static bool IsWhitespaceText(XNode node) =>
        node is XText text && string.IsNullOrWhiteSpace(text.Value);

    /// <summary>
    /// Text-role segments that own source bytes; zero-length generated segments are skipped.
    /// </summary>
    private static bool IsTextSegment(EbiblosRecoverySegment segment) =>
        segment.Role == "testo" && segment.SourceByteLength > 0;

    /// <summary>
    /// Parses the header line of each ledger text record and checks that the record body is exactly
    /// its text fragments, laid end to end. Each fragment is returned with its record number and
    /// encoding type.
    /// </summary>
    private static List<RecordFragment> VerifyAndCollectRecords(byte[] source,
        EbiblosRecoveryLedger ledger, EbiblosFormattingReport? formatting,
        out IReadOnlyList<EbiblosPreservedSourceStyleProperty> preservedStyleMetadata,
        out EbiblosPreservedSourceStyleUnits? preservedUnits,
        bool allowProperties, bool allowBoundedFormatting,
        bool allowInitialization = false,
        bool allowStructure = false, bool allowLists = false,
        bool allowInterruptions = false, bool allowLinks = false,
        bool allowBookmarks = false)
    {
        // Style records are built only when properties are allowed; without them, every record
        // must use item number 0.
        ContainerStyleCounts? styleProfile = allowProperties
            ? PreservedStyleImporter.BuildPreservedStyles(source, ledger, allowBoundedFormatting,
                allowInitialization, allowStructure, allowLists,
                allowInterruptions, allowLinks, allowBookmarks)
            : null;
        if (allowLinks &&
            (styleProfile?.Fonts is null || styleProfile.Paragraphs is null))
            throw new InvalidDataException(
                "Il profilo collegamenti richiede collezioni iniziali carattere e paragrafo esplicite.");
        preservedStyleMetadata = styleProfile?.PreservedSourceStyleProperties ?? [];
        preservedUnits = styleProfile?.PreservedSourceStyleUnits;
        // The preserved style counts and omitted properties must agree with the formatting report,
        // so no style definition was dropped during recovery.
        if (styleProfile is not null &&
            (formatting is null ||
                (styleProfile.Fonts is int fonts && fonts != formatting.TextStylesDecoded) ||
                (styleProfile.Paragraphs is int paragraphs &&
                    paragraphs != formatting.ParagraphStylesDecoded) ||
                !PreservedStyleUnitsSupport.AllOmittedPropertiesMatch(
                    formatting.OmittedProperties, preservedStyleMetadata,
                    styleProfile.PreservedLengthOmissions)))
            throw new InvalidDataException(
                "Le definizioni di stile non sono state recuperate integralmente.");
        // An empty style record set is treated like no profile, which reinstates the item-number-0
        // rule below.
        if (styleProfile?.StyleRecords.Count == 0) styleProfile = null;
        var fragments = new List<RecordFragment>();
        // Entries with a null RecordType fail the comparison and are not parsed as text records.
        foreach (var entry in ledger.Entries.Where(e =>
            e.RecordType >= 0))
        {
            if (styleProfile?.StyleRecords.Contains(entry.RecordNumber) == true)
                continue;
            var record = source.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
            // The header ends at the first CRLF, which must lie within 65,536 bytes of the record
            // start.
            var lineEnd = record.IndexOf("\r\n"u8);
            if (lineEnd is < 0 or > 65_536)
                throw new InvalidDataException("Intestazione testo non verificata.");
            // With links, the split stops at six parts, so the sixth field keeps any spaces of an
            // encoded tag.
            var parts = (allowLinks
                ? Utf8.GetString(record[..lineEnd]).Split(' ', 6)
                : Utf8.GetString(record[..lineEnd]).Split(' '))!;
            // The header needs six fields. Field 0 is the item number and must equal RecordType;
            // without a style profile it must be the literal "0". Field 1 is the fragment count (1
            // to 100,000). Field 2 is ≥ -1. Field 3 is 8 or 9, or also 10 or 12 with structure.
            // Field 4 is 0 or 3. Field 5 is "0" unless the links profile is on.
            if (parts.Length != 6 || !int.TryParse(parts[0],
                    NumberStyles.None, CultureInfo.InvariantCulture,
                    out var itemNo) || itemNo != entry.RecordType ||
                    (styleProfile is null && (itemNo != 0 || parts[0] != "0")) ||
                    (!allowLinks && parts[5] != "0") ||
                    !(parts[3] is "8" or "9" ||
                        (allowStructure && parts[3] is "10" or "12")) ||
                    parts[4] is not ("0" or "3") ||
                    !int.TryParse(parts[1], NumberStyles.None,
                        CultureInfo.InvariantCulture, out var count) ||
                    count is < 1 or > 100_000 ||
                    !int.TryParse(parts[2], NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out var characterLength) ||
                    characterLength < -1 ||
                    (styleProfile is not null && !styleProfile.IsValidFontAndParagraph(itemNo, characterLength)))
                throw new InvalidDataException(
                    "Il testo variabile ammette soltanto record Unicode semplici, senza tag, proprietà, oggetti o contesti originali.");
            if (allowLinks)
            {
                // In the links profile, a Jump font needs a decodable, supported destination in
                // field 5; any other font must still carry "0".
                if (styleProfile!.JumpFonts.Contains(itemNo))
                {
                    var target = Import.RvfLinkRecovery.DecodeTagToken(parts[5]);
                    if (target is null ||
                        !DocumentLinkEditing.IsSupportedDestination(target))
                        throw new InvalidDataException(
                            "Jump richiede una destinazione esterna esplicita e supportata per ogni record testuale.");
                }
                else if (parts[5] != "0")
                    throw new InvalidDataException(
                        "Tag inerte o senza Jump esplicito escluso dalla modifica variabile.");
            }
            // Field 3 value 10 is accepted only with a non-negative field 2.
            if (allowStructure && parts[3] == "10" && characterLength < 0)
                throw new InvalidDataException(
                    "L’interruzione pagina richiede un nuovo paragrafo sorgente.");
            // Field 3 value 12 requires exactly one zero-byte, one-character segment with the
            // source-flag break role.
            if (allowStructure && parts[3] == "12" &&
                entry.Segments.Count(s => s.Role ==
                    "interruzione generata dal flag sorgente" &&
                    s.SourceByteLength == 0 && s.CharacterLength == 1) != 1)
                throw new InvalidDataException(
                    "Interruzione di riga sorgente non verificata.");
            var type = int.Parse(parts[4], CultureInfo.InvariantCulture);
            var segments = entry.Segments
                .Where(s => s.Role == "testo" && s.SourceByteLength > 0)
                .ToArray();
            // The first fragment must start right after the header's CRLF. For example, an entry
            // at 100 with CRLF at 10 starts its body at 112, and a 14-byte fragment then moves the
            // next expected start to 126.
            var bodyStart = entry.SourceByteOffset + lineEnd + 2;
            if (segments.Length != count) throw new InvalidDataException(
                "Numero dei frammenti non verificato.");
            foreach (var segment in segments)
            {
                if (segment.SourceByteOffset != bodyStart) throw
                    new InvalidDataException(
                        "Intervalli testuali non contigui al framing.");
                // Hex fragments must end with CRLF, which the rewrite strips and restores.
                if (type == 3 &&
                    !record.Slice(segment.SourceByteOffset +
                            segment.SourceByteLength - entry.SourceByteOffset - 2,
                        2).SequenceEqual("\r\n"u8))
                    throw new InvalidDataException(
                        "Frammento esadecimale non delimitato.");
                bodyStart = checked(bodyStart + segment.SourceByteLength);
                fragments.Add(new RecordFragment(entry.RecordNumber, type,
                    segment));
            }
            // The fragments must reach the exact end of the record, so no trailing bytes can hide
            // after them.
            if (bodyStart != entry.SourceByteOffset + entry.SourceByteLength)
                throw new InvalidDataException(
                    "Dati aggiuntivi nel record testuale.");
        }
        return [.. fragments];
    }

    /// <summary>
    /// Entries are compared pairwise by position. Unchanged entries and entries with a null
    /// RecordType must be byte-identical even if their offsets shifted. Changed entries must keep
    /// their header bytes and every fragment that wasn't replaced.
    /// </summary>
    private static void VerifyOnlyFragmentsChanged(byte[] oldBytes,
        EbiblosRecoveryResult oldResult, byte[] newBytes,
        EbiblosRecoveryResult newResult, IReadOnlyList<TextChange> changes)
    {
        var oldEntries = oldResult.Ledger.Entries;
        var newEntries = newResult.Ledger.Entries;
        var changed = changes.ToLookup(c => c.Fragment.Record);
        if (oldEntries.Count != newEntries.Count)
            throw new InvalidDataException("Intervalli sorgente alterati.");
        for (var e = 0; e < oldEntries.Count; e++)
        {
            var old = oldEntries[e];
            var updated = newEntries[e];
            if (old.RecordNumber != updated.RecordNumber ||
                old.RecordType != updated.RecordType ||
                old.Subtype != updated.Subtype)
                throw new InvalidDataException("Identità record alterata.");
            // An entry counts as changed when any TextChange names its record number.
            if (!changed.Contains(old.RecordNumber) || old.RecordType is null)
            {
                if (!oldBytes.AsSpan(old.SourceByteOffset, old.SourceByteLength)
                        .SequenceEqual(newBytes.AsSpan(updated.SourceByteOffset,
                            updated.SourceByteLength)))
                    throw new InvalidDataException(
                        "Intervallo estraneo al testo non conservato.");
                continue;
            }
            var oldSegments = old.Segments.Where(IsTextSegment).ToArray();
            var newSegments = updated.Segments.Where(IsTextSegment).ToArray();
            if (oldSegments.Length == 0 ||
                oldSegments.Length != newSegments.Length)
                throw new InvalidDataException(
                    "Numero dei frammenti modificato.");
            // The prefix is the bytes from the record start to its first text fragment, and it
            // must be identical in both copies.
            var oldPrefixLength = oldSegments[0].SourceByteOffset -
                old.SourceByteOffset;
            var newPrefixLength = newSegments[0].SourceByteOffset -
                updated.SourceByteOffset;
            if (oldSegments.Length != newSegments.Length ||
                    !oldBytes.AsSpan(old.SourceByteOffset, oldPrefixLength)
                        .SequenceEqual(newBytes.AsSpan(updated.SourceByteOffset,
                            newPrefixLength)))
                throw new InvalidDataException(
                    "Intestazione o numero dei frammenti modificati.");
            for (var i = 0; i < oldSegments.Length; i++)
            {
                // A fragment is exempt only when a change targets its old source offset.
                if (!changed[old.RecordNumber].Any(c =>
                        c.Fragment.Segment.SourceByteOffset ==
                        oldSegments[i].SourceByteOffset) &&
                    !oldBytes.AsSpan(oldSegments[i].SourceByteOffset,
                        oldSegments[i].SourceByteLength)
                        .SequenceEqual(newBytes.AsSpan(
                            newSegments[i].SourceByteOffset,
                            newSegments[i].SourceByteLength)))
                    throw new InvalidDataException(
                        "Frammento non modificato alterato.");
            }
        }
    }

    /// <summary>
    /// Query holds the header's field 4 value: 0 for raw UTF-16, 3 for hex.
    /// </summary>
    private sealed record RecordFragment(int Record, int Query,
        EbiblosRecoverySegment Segment);

    /// <summary>
    /// Payload is the replacement bytes already encoded for the fragment's Query.
    /// </summary>
    private sealed record TextChange(RecordFragment Fragment,
        string Text, byte[] Payload);
}
