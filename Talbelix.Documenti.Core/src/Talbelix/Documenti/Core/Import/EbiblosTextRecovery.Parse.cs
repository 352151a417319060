/*
 * Turns an eBiblos byte array, optionally wrapped in a container with XML metadata, into a
 * DocumentContent and an EbiblosRecoveryResult report. FromBytes copies and hashes the input,
 * checks the container header and metadata, then reads the RVF version line and walks the records
 * one at a time through a cursor held in a shared RecoveryState. Each record's kind picks a
 * branch: text fragments, tabs, list markers, headings, images, notes and tables feed the
 * paragraph list, while properties, subdocuments, checkpoints and Braille contexts are kept as
 * preserved data. After the loop it assembles and validates the document, then builds a byte
 * ledger and stores it in the document before returning counts and warnings.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using CompoundFile;

namespace Talbelix.Documenti.Core.Import;

public static partial class EbiblosTextRecovery
{
    /// <summary>
    /// Accepts only the two version lines "-8 1 3 1" and "-8 1 3 2"; the non-backtracking engine
    /// and one-second timeout bound the cost of matching an untrusted line.
    /// </summary>
    private static readonly Regex VersionLine = new(@"^-8 1 3 [12]$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Query 3 keeps the UTF-16LE fragment and its U+2029 terminator as one line of hexadecimal
    /// digits, four per code unit.
    /// </summary>
    private static string HexFragment(string hex)
    {
        // The length must be whole code units and end in the terminator, so "41002920" passes:
        // eight digits, ending in "2920".
        if (hex.Length % 4 != 0 || !hex.EndsWith("2920", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Frammento Unicode esadecimale RVF non delimitato.");
        byte[] bytes;
        // Non-hex digits make Convert.FromHexString throw FormatException, which is rewrapped so
        // callers see only InvalidDataException.
        try { bytes = Convert.FromHexString(hex); }
        catch (FormatException exception) { throw new InvalidDataException("Frammento Unicode esadecimale RVF non valido.", exception); }
        // Drops the last two bytes, the terminator: for "41002920" the bytes 41 00 29 20 decode to
        // "A".
        var text = Utf16.GetString(bytes, 0, bytes.Length - 2);
        // A separator anywhere before the terminator means the line held more than one fragment,
        // so it is refused.
        if (text.Contains('\u2029')) throw new InvalidDataException("Frammento Unicode esadecimale RVF con separatore interno.");
        return text;
    }

    /// <summary>Matches one RVF record header: type, strings, paragraph, flags, query, tag and rest (group 6).</summary>
    internal static Match MatchHeader(string line) => Header.Match(line);

    /// <summary>
    /// One defensive pass over the source. A container starts with "EBIBLOS3", a four-byte
    /// metadata length and the metadata XML; the RVF part starts with its version line and is read
    /// record by record, never resynchronising after a header it cannot delimit. Every byte lands
    /// in exactly one ledger entry; records that are not rebuilt leave a visible marker.
    /// </summary>
    private static EbiblosRecoveryResult FromBytes(byte[] data, bool recoverFormatting, bool embedded, bool container,
        FormattingLinkSnapshot? inherited, int maximumParagraphs, int maximumRuns, int maximumCharacters,
        bool captureSubdocuments, SubdocumentBudget? sharedBudget)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The size check comes before the copy below, so oversized input is rejected without being
        // duplicated.
        if (data.Length > MaximumFileBytes) throw new InvalidDataException("Archivio eBiblos oltre il limite di trentadue megabyte.");
        // Works on a private copy so that later changes to the caller's array cannot alter the
        // bytes that were hashed, parsed and referenced by ledger offsets.
        data = data.ToArray();
        // The upper-case hex digest of the whole input identifies the source in the ledger, the
        // nested metadata and the result.
        var sha = Convert.ToHexString(SHA256.HashData(data));
        // The state shares one budget across nested passes when one is handed in. Notes and tables
        // are allowed only at top level, and formatting starts from the inherited snapshot or an
        // empty collection.
        var state = new RecoveryState
        {
            data = data, ledgerEntries = [], checkpointWarnings = [], ledgerRecordIndices = [], paragraphs = [],
            recoverFormatting = recoverFormatting, maximumRuns = maximumRuns, maximumCharacters = maximumCharacters,
            embedded = embedded, nestedObjectBudget = sharedBudget ?? new SubdocumentBudget(), maximumParagraphs = maximumParagraphs,
            recordSegments = [], bookmarks = new HashSet<string>(StringComparer.Ordinal), captureSubdocuments = captureSubdocuments,
            allowNotes = !embedded, subdocumentCandidates = [], omitted = [], issues = [], warnings = [],
            formatting = recoverFormatting ? inherited?.GetFormattingSnapshot() ?? new StyleCollection() : null,
            linkRecovery = inherited?.GetLinksSnapshot() ?? new RvfLinkRecovery(),
        };
        // Stay null and empty for bare RVF input, which later selects the nested metadata branch.
        XDocument? xml = null; byte[] xmlBytes = [];
        var start = 0;
        if (container)
        {
            // Fourteen bytes is the smallest container: ten for "EBIBLOS3\r\n" and four for the
            // metadata length.
            if (data.Length < 14 || !data.AsSpan(0, 10).SequenceEqual("EBIBLOS3\r\n"u8)) throw new InvalidDataException("Intestazione eBiblos assente o non supportata.");
            // The length is unsigned, so a huge value cannot turn negative before the limit checks
            // below.
            var size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(10, 4));
            // Refuses empty metadata and any length that runs past the data, so the cast to int
            // and the slice below stay in range.
            if (size == 0 || size > MaximumXmlBytes || size > data.Length - 14) throw new InvalidDataException("Metadati eBiblos assenti, troncati o oltre il limite.");
            state.xmlSize = size;
            // Copies the metadata so the XML bytes can be kept for the metadata builder
            // independently of the span.
            xmlBytes = data.AsSpan(14, (int)size).ToArray();
            try
            {
                // Prohibits DTDs, resolves no external entities and caps the character count,
                // keeping metadata parsing bounded.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumXmlBytes };
                using var reader = XmlReader.Create(EbiblosMetadataBuilder.OpenTextReader(Utf8.GetString(xmlBytes)), settings);
                xml = XDocument.Load(reader, LoadOptions.SetLineInfo);
            }
            catch (Exception exception) when (exception is XmlException or System.Text.DecoderFallbackException) { throw new InvalidDataException("Metadati XML eBiblos non validi.", exception); }
            // The first two ledger entries cover bytes 0 to 14 plus the metadata length, so every
            // container byte before the RVF is accounted for.
            state.AddLedgerEntry(0, 14, "Intestazione del contenitore eBiblos e lunghezza dei metadati.", EbiblosRecoveryDisposition.Applied);
            state.AddLedgerEntry(14, (int)size, "Metadati XML eBiblos: campi bibliografici riconosciuti applicati, XML originale conservato.", EbiblosRecoveryDisposition.PartiallyApplied);
            // With 200 bytes of metadata the RVF part starts at 14 + 200 = 214.
            start = 14 + (int)size;
        }
        // The cursor starts after the container, or at 0 when no container header is expected.
        state.cursor = new RvfCursor(data, start);
        var version = state.cursor.ReadAsciiLine();
        if (!VersionLine.IsMatch(version)) throw new InvalidDataException("Versione RVF assente o non supportata.");
        state.version = version;
        // The entry spans from the RVF start up to the cursor after the version line, so the
        // line's terminator is covered as well.
        state.AddLedgerEntry(start, state.cursor.Position - start, "Versione RVF " + version + ".", EbiblosRecoveryDisposition.Applied);

        // Unresolved items collect only subdocument records of a top-level pass and are attached
        // to the document at the end.
        var textFragments = 0; var unresolved = new List<EbiblosNestedUnresolved>();
        var contexts = new List<EbiblosContextEvent>(); var notes = new List<DocumentNote>(); var tables = new List<DocumentTable>();
        // Only container input has metadata to apply; bare RVF gets fixed nested metadata later.
        var metadata = xml is null ? null : new EbiblosMetadataBuilder(xml, xmlBytes);
        // The list style collection read from property records determines how later list marker
        // records are numbered.
        var lists = new ListStyleRecovery(); var markers = new List<EbiblosRecoveredListMarker>(); var images = new List<DocumentImage>(); int tabs = 0, headings = 0;
        while (!state.cursor.End)
        {
            // Checked before the increment, so at most MaximumRecords records are read.
            if (state.records >= MaximumRecords) throw new InvalidDataException("Troppi record RVF nel documento.");
            var context = new RecordContext { Recovery = state, recordOffset = state.cursor.Position };
            // Record numbers are therefore 1-based, and the segment list is emptied so segments
            // never carry over from one record to the next.
            state.records++; state.currentRecordStart = context.recordOffset; state.recordSegments.Clear();
            context.match = Header.Match(state.cursor.ReadUtf8Line(65536));
            // There is no attempt to skip ahead to a later header, so one undelimited record stops
            // the pass.
            if (!context.match.Success) throw new InvalidDataException($"Intestazione del record RVF {state.records} non riconosciuta: nessuna risincronizzazione viene tentata.");
            // Parameters come from numbered groups of the header match: kind, string count,
            // paragraph style, flags and text encoding query.
            context.kind = context.ReadIntParameter(1); var strings = context.ReadIntParameter(2);
            context.para = context.ReadIntParameter(3); context.flags = context.ReadIntParameter(4); context.query = context.ReadIntParameter(5);
            var tag = context.match.Groups["tag"].Value;
            // Text needs at least one fragment; markers such as tabs, list markers and the background
            // carry no strings at all.
            if (strings < (context.kind >= 0 ? 1 : 0) || strings > 64) throw new InvalidDataException("Numero di stringhe del record RVF oltre i limiti.");
            // Non-negative kinds are text and need one to 64 fragments; negative kinds allow zero
            // to 64 strings.
            if (context.kind >= 0)
            {
                // Text records: the type is the text style, the paragraph field the paragraph style.
                for (var index = 0; index < strings; index++)
                {
                    // Keeps the fragment's start so its exact byte span can be passed with the
                    // text.
                    var payload = state.cursor.Position;
                    var text = context.query switch
                    {
                        0 => state.cursor.ReadUtf16Fragment(),
                        1 => state.cursor.ReadAsciiLine(),
                        2 => state.cursor.ReadUtf8Line(MaximumTextUnits),
                        3 => HexFragment(state.cursor.ReadAsciiLine()),
                        _ => throw new InvalidDataException("Codifica del testo RVF non supportata.")
                    };
                    // Only the first fragment carries the record's flags, so they apply once per
                    // record rather than once per fragment.
                    state.AppendText(text, context.para, index == 0 ? context.flags : 0, false, context.kind, null, payload, state.cursor.Position - payload, "testo", tag);
                    textFragments++;
                }
                context.disposition = EbiblosRecoveryDisposition.Applied;
                context.recordDescription = "Testo recuperato con le sue interruzioni sorgente.";
            }
            else
            {
                // Other records: strings - 1 lines, then the payload (binary block for query 2,
                // one more line otherwise).
                var lines = new List<string>();
                var body = state.cursor.Position;
                // With strings == 0 the bound is -1 and no lines are read.
                for (var index = 0; index < strings - 1; index++) lines.Add(state.cursor.ReadUtf8Line(65536));
                // Query 2 stores the last string as a binary block; otherwise the payload stays
                // empty.
                byte[] payload = strings > 0 && context.query == 2 ? state.cursor.ReadBinaryObject() : [];
                // A null last line therefore means either no strings or a binary payload, which
                // the branches below use to choose between byte and hex readers.
                string? last = strings == 0 || context.query == 2 ? null : state.cursor.ReadUtf8Line(MaximumTextUnits);
                if (last is not null) lines.Add(last);
                // The length counts from the header start, so the record hash and subdocument span
                // include the header line.
                var recordLength = state.cursor.Position - context.recordOffset;
                // A view over the copied data from after the header to the record end, with no
                // further copy.
                var bodyBytes = data.AsMemory(body, state.cursor.Position - body);
                // Group 6 holds the rest of the header; subtype, list marker source and checkpoint
                // fields are read from it.
                var rest = context.match.Groups[6].Success ? context.match.Groups[6].Value : "";
                // NumberStyles.None accepts digits only, so a sign, spaces or an empty rest do not
                // yield a subtype.
                if (context.kind == -9 && int.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out var subtype))
                {
                    context.propertySubtype = subtype;
                    // The list collection is read only when formatting is being recovered.
                    if (subtype == 4 && state.formatting is not null)
                    {
                        // List collection: the numbering of later list markers comes from it.
                        try { if (last is null) lists.RecoverFromBytes(payload); else lists.RecoverFromHex(last); }
                        catch (InvalidDataException exception) { lists.MarkGloballyUncertain(); if (state.warnings.Count < 128) state.warnings.Add("Collezione degli elenchi non recuperata: " + exception.Message); }
                        context.disposition = EbiblosRecoveryDisposition.PartiallyApplied;
                        context.recordDescription = "Collezione degli elenchi applicata ai marcatori riconosciuti.";
                    }
                    else if (subtype is 1 or 2)
                    {
                        if (state.formatting is { } formatting)
                        {
                            // Subtype 1 loads character styles and also feeds link recovery.
                            // Subtype 2 loads paragraph styles and rebuilds paragraph formatting
                            // straight away.
                            if (last is null) formatting.LoadStyles(subtype, payload); else formatting.LoadStylesFromHex(subtype, last);
                            if (subtype == 1) { if (last is null) state.linkRecovery.ReadTextStyles(payload); else state.linkRecovery.ReadHexTextStyles(last); }
                            else formatting.BuildParagraphs();
                        }
                        context.disposition = EbiblosRecoveryDisposition.PartiallyApplied;
                        context.recordDescription = subtype == 1 ? "Collezione degli stili di carattere applicata ai frammenti." : "Collezione degli stili di paragrafo applicata ai paragrafi.";
                    }
                    else if (subtype == 8)
                    {
                        // The record's full span is captured so that a catalog can later recover
                        // an independent copy from the same bytes.
                        state.CaptureSubdocument(state.records, context.recordOffset, recordLength);
                        // Only the top-level document records the gap; inside an embedded pass the
                        // capture alone is kept.
                        if (!embedded) unresolved.Add(new(state.records, -9, context.recordOffset, "Sottodocumento originale non ricostruito nel documento principale: recuperarne una copia indipendente."));
                        context.disposition = EbiblosRecoveryDisposition.PreservedInert;
                        context.recordDescription = "Sottodocumento originale conservato; copia indipendente recuperabile dal catalogo.";
                    }
                    else
                    {
                        // Other subtypes keep their lines, plus the binary payload when there was
                        // no text line; without metadata they are not recorded anywhere else.
                        metadata?.AddPreservedProperty(state.records, context.recordOffset, subtype, lines.ToArray(), last is null ? payload : null);
                        context.disposition = EbiblosRecoveryDisposition.PreservedInert;
                        context.recordDescription = $"Proprietà RVF (sottotipo {subtype}) conservata senza applicazione.";
                    }
                }
                else if (context.kind == -7 && strings == 0)
                {
                    context.disposition = EbiblosRecoveryDisposition.PreservedInert;
                    context.recordDescription = "Sfondo del documento conservato senza applicazione.";
                }
                else if (context.kind == -12 && strings == 0)
                {
                    // An original tab becomes one generated TAB character with no source bytes.
                    state.AppendText("\t", context.para, context.flags, false, null, null, null, 0, "tabulazione");
                    tabs++;
                    context.disposition = EbiblosRecoveryDisposition.PartiallyApplied;
                    context.recordDescription = "Tabulazione originale resa come carattere TAB.";
                }
                else if (context.kind == -11 && strings == 0 && state.formatting is not null && lists.TryRecoverMarker(rest, true, true, out var prefix, out var markerReason) && prefix.Length > 0)
                {
                    state.AppendText(prefix, context.para, context.flags, false, null, null, null, 0, "testo");
                    // The marker's position is where the prefix starts: appending "1. " to "Intro
                    // " gives length 9, so the offset is 9 - 3 = 6 in the last paragraph.
                    markers.Add(new(state.records, context.recordOffset, state.paragraphs.Count - 1, state.paragraphs[^1].Text.Length - prefix.Length, prefix)
                    { SourceStyleIndex = lists.LastRecoveredSource?.Item1, SourceLevel = lists.LastRecoveredSource?.Item2, SourceBaseStyleIndex = lists.LastRecoveredSource?.Item3 });
                    context.disposition = EbiblosRecoveryDisposition.PartiallyApplied;
                    context.recordDescription = "Marcatore di elenco ricostruito dalla collezione degli elenchi.";
                }
                else if (context.kind == -1027 && strings == 5 && CompoundFile.RvfImageParser.TryParseHeader(lines.ToArray(), out var level))
                {
                    // A semantic heading opens its paragraph, which takes the heading level.
                    state.AppendText("", context.para, context.flags, false, null, null, null, 0, "titolo semantico");
                    state.paragraphs[^1].Heading = (ParagraphStyle)level;
                    headings++;
                    context.disposition = EbiblosRecoveryDisposition.PartiallyApplied;
                    context.recordDescription = $"Titolo semantico di livello {level} applicato al paragrafo.";
                }
                else if (context.kind == -3 && strings >= 3 && CompoundFile.RvfImageParser.TryCreateImage(lines.ToArray(), last is null ? payload : Convert.FromHexString(last), version, images.Count + 1, out var image, out var imageReason) && image is not null)
                {
                    images.Add(image);
                    // The image is placed as an empty text append that carries only its
                    // identifier.
                    state.AppendText("", context.para, context.flags, false, null, image.Id, null, 0);
                    context.disposition = EbiblosRecoveryDisposition.PartiallyApplied;
                    context.recordDescription = "Immagine incorporata recuperata.";
                }
                else if (context.kind == -2)
                {
                    // A checkpoint waits for the next text: it becomes a bookmark only at the exact
                    // start of that paragraph, otherwise it is reported and kept as original data.
                    if (state.pendingCheckpoint is { } previous) { state.ReportCheckpointWarning(previous, "Seguito da un altro checkpoint prima del testo."); state.pendingCheckpoint = null; }
                    if (RvfLinkRecovery.TryReadCheckpoint(tag, rest.Split(' '), lines, out var checkpoint, out var reason) && checkpoint is not null)
                        state.pendingCheckpoint = (checkpoint, state.records, context.recordOffset);
                    else if (state.checkpointWarnings.Count < 16) state.checkpointWarnings.Add($"Checkpoint al record {state.records} conservato senza applicazione: {reason}");
                    context.disposition = EbiblosRecoveryDisposition.PreservedInert;
                    context.recordDescription = "Checkpoint originale conservato.";
                }
                else if (context.kind == EbiblosContexts.RecordType)
                {
                    // Braille contexts are recorded as events and never applied; the text around
                    // them stays contiguous so their boundaries can be mapped later.
                    contexts.Add(EbiblosContexts.AnalyzeRecord(state.records, context.recordOffset, context.query, lines,
                        Convert.ToHexString(SHA256.HashData(data.AsSpan(context.recordOffset, recordLength)))));
                    context.disposition = EbiblosRecoveryDisposition.PreservedInert;
                    context.recordDescription = "Contesto Braille originale conservato: da ricostruire prima della preparazione Braille.";
                }
                else if (context.kind is RvfNoteRecovery.Footnote or RvfNoteRecovery.Endnote && state.allowNotes)
                {
                    // The note frame is parsed from the body bytes after the header, with their
                    // absolute offset.
                    var frame = RvfNoteRecovery.Frame(context.kind, strings, context.para, context.flags, context.query, bodyBytes, version, body, tag, rest);
                    // A frame that does not consume exactly the record body would leave bytes
                    // unaccounted for, so it is refused.
                    if (frame.ConsumedBytes != bodyBytes.Length) throw new InvalidDataException("Nota RVF non delimitata dal proprio record.");
                    // The embedded RVF is parsed as a child document in the context of this
                    // record.
                    var child = new NoteChildContext { recordContext = context }.ParseChild(frame.EmbeddedRvf);
                    // Identifiers use the record number, for example "ebiblos-note-12", which
                    // links the note to its reference in the text.
                    var id = "ebiblos-note-" + state.records.ToString(CultureInfo.InvariantCulture);
                    notes.Add(new DocumentNote(id, child.Document?.Paragraphs ?? [new Paragraph("")], context.kind == RvfNoteRecovery.Endnote));
                    // The note reference carries the record offset with zero length, marking the
                    // point in the text where the note was called.
                    state.AppendText("", context.para, context.flags, false, frame.Parameters.TextStyle, null, context.recordOffset, 0, "richiamo di nota", "0", id);
                    // Child warnings are added only up to a total of 128, and Math.Max keeps the
                    // Take count from going negative.
                    state.warnings.AddRange(child.Warnings.Take(Math.Max(0, 128 - state.warnings.Count)));
                    // Unsupported content or unresolved contexts in the note make the record only
                    // partially applied.
                    context.disposition = child.HasUnsupportedContent || child.HasUnresolvedContexts ? EbiblosRecoveryDisposition.PartiallyApplied : EbiblosRecoveryDisposition.Applied;
                    context.recordDescription = state.DescribeNote(frame.Parameters.ItemName ?? "");
                }
                else if (context.kind == RvfTableRecovery.RecordType && state.allowNotes)
                {
                    // As with notes, table records are decoded only in a top-level pass; in an
                    // embedded pass they fall through to the unrecovered marker.
                    var decoded = RvfTableRecovery.Decode(RvfTableRecovery.Frame(context.kind, strings, context.para, context.flags, context.query, bodyBytes, version, body, tag, rest));
                    var environment = new NoteChildContext { recordContext = context };
                    var incomplete = false;
                    // Cells are picked per row by their row index, and the nested Select runs
                    // lazily until the ToArray calls.
                    var rows = Enumerable.Range(0, decoded.RowCount).Select(row => new DocumentTableRow(decoded.Cells.Where(cell => cell.Row == row).Select(cell =>
                    {
                        // Cell children draw on the same four MiB of embedded bytes as the subdocuments.
                        state.embeddedBytes = checked(state.embeddedBytes + (int)context.GetCellLength(cell));
                        // The limit is 4 × 1048576 = 4194304 bytes, summed over all cells of every
                        // table in this pass.
                        if (state.embeddedBytes > 4 * 1048576) throw new InvalidDataException("Documenti annidati delle celle oltre quattro MiB complessivi.");
                        var child = cell.HasEmbeddedData ? environment.ParseChild(cell.EmbeddedRvf) : null;
                        // One incomplete cell child makes the whole table partially applied.
                        incomplete |= child is { HasUnsupportedContent: true } or { HasUnresolvedContexts: true };
                        // A cell without embedded data still gets one empty paragraph, so no cell
                        // is empty.
                        return new DocumentTableCell(child?.Document?.Paragraphs ?? [new Paragraph("")], cell.ColumnSpan) { RowSpan = cell.RowSpan };
                    }).ToArray())).ToArray();
                    // The table is anchored at the current paragraph count, meaning the position
                    // after the paragraphs recovered so far.
                    tables.Add(new DocumentTable("ebiblos-table-" + state.records.ToString(CultureInfo.InvariantCulture), state.paragraphs.Count, rows));
                    context.disposition = incomplete ? EbiblosRecoveryDisposition.PartiallyApplied : EbiblosRecoveryDisposition.Applied;
                    context.recordDescription = state.DescribeTable($"{decoded.RowCount} righe, {decoded.ColumnCount} colonne.");
                }
                else context.AddUnrecoveredMarker($"Record RVF di tipo {context.kind} non ricostruito.");
            }
            // Each branch has set a disposition and description, or added an unrecovered marker,
            // before this single commit per record.
            context.Commit();
        }

        // A checkpoint still waiting at the end of input is reported rather than silently dropped.
        if (state.pendingCheckpoint is { } unapplied) state.ReportCheckpointWarning(unapplied, "Nessun testo successivo.");
        // A final formatting rebuild after all style records have been read.
        state.formatting?.BuildParagraphs();
        var paragraphs = state.paragraphs.Select(state.BuildParagraph).ToList();
        // Guarantees at least one paragraph even when the source had no text records.
        if (paragraphs.Count == 0) paragraphs.Add(new Paragraph(""));
        EbiblosMetadataReport? metadataReport = null;
        DocumentContent document;
        if (xml is not null)
        {
            // Container input takes title, creator and metadata from the XML builder, bound to the
            // source digest.
            var built = metadata!.BuildMetadata(sha, recoverFormatting);
            metadataReport = built.Report;
            document = new DocumentContent(built.Title, built.Creator, paragraphs) { Metadata = built.Metadata };
        }
        else document = new DocumentContent("", "", paragraphs)
        {
            Metadata = new DocumentMetadata("it") { Custom = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["talbelix.recovery"] = "ebiblos-nested", ["talbelix.source.sha256"] = sha } }
        };
        // Empty collections become null instead of empty arrays.
        document = document with { Notes = notes.Count == 0 ? null : notes.ToArray(), Tables = tables.Count == 0 ? null : tables.ToArray(), Images = images.Count == 0 ? null : images.ToArray() };
        var contextReport = contexts.Count == 0 ? null : EbiblosContexts.BuildReport(contexts);
        if (contextReport is not null)
            document = document with { Metadata = document.Metadata! with { Custom = new SortedDictionary<string, string>(document.Metadata.Custom!.ToDictionary(static x => x.Key, static x => x.Value), StringComparer.Ordinal) { [EbiblosContexts.MetadataKey] = EbiblosContexts.SerializeReport(contextReport) } } };
        if (unresolved.Count > 0) document = EbiblosNestedRecovery.Attach(document, unresolved);
        // Validation runs before the ledger is built, so the fingerprint is taken from a validated
        // document.
        DocumentModel.Validate(document);
        // Schema 1. The covered byte total is the sum of entry lengths, and the fingerprint
        // describes the document before the ledger is stored in it.
        var ledger = new EbiblosRecoveryLedger(1, sha, data.Length, state.ledgerEntries.Sum(static entry => entry.SourceByteLength),
            EbiblosRecoveryLedgerService.DocumentFingerprint(document), state.ledgerEntries.ToArray(),
            xml is null ? [] : EbiblosRecoveryLedgerService.BuildXmlInventory(xml, document));
        document = EbiblosRecoveryLedgerService.StoreLedgerInDocument(document, ledger);
        // Warnings are ordered as general ones, then checkpoint ones, then metadata ones.
        var warnings = state.warnings.Concat(state.checkpointWarnings).Concat(metadataReport?.Warnings ?? []).ToArray();
        var formattingReport = state.formatting?.CreateReport();
        // The container label is "EBIBLOS3" only for container input, and the omitted counts are
        // copied into a sorted dictionary.
        return new EbiblosRecoveryResult(document, sha, data.Length, container ? "EBIBLOS3" : "", version, state.records, textFragments,
            new SortedDictionary<int, int>(state.omitted), warnings)
        {
            Formatting = formattingReport, MetadataRecovery = metadataReport, Ledger = ledger, Issues = state.issues.ToArray(), Contexts = contextReport,
            RecoveredNotes = notes.Count, RecoveredTabs = tabs, RecoveredHeadings = headings, RecoveredImages = images.Count, RecoveredListMarkers = markers.Count, ListMarkers = markers.ToArray(), RecoveredTables = tables.Count, RecoveredTableCells = tables.Sum(static t => t.Rows.Sum(static r => r.Cells.Count)),
            RecoveredLinks = state.recoveredLinks, UnresolvedTags = state.unresolvedTags, RecoveredBookmarks = state.recoveredBookmarks,
            NestedBudget = new(state.embeddedBytes, state.nestedObjectBudget.ParagraphsUsed, state.nestedObjectBudget.RunsUsed, state.nestedObjectBudget.CharactersUsed, state.inheritedStyleWork),
            SubdocumentCandidates = state.subdocumentCandidates.ToArray()
        };
    }
}
