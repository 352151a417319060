/*
 * Holds the mutable state of one recovery pass and the operations that change it. Text pieces go
 * through AppendText, which enforces run, character and paragraph limits. When embedded, it also
 * charges the shared subdocument budget, records source segments and places a pending checkpoint
 * as a bookmark. Subdocuments are either captured as framed candidates with a formatting snapshot,
 * or parsed through RecoverNested against the remaining shared budget. BuildParagraph finally
 * turns each draft into a Paragraph, resolving links and inline formatting when a style collection
 * is present.
 */
using System.Security.Cryptography;
using CompoundFile;

namespace Talbelix.Documenti.Core.Import;

public static partial class EbiblosTextRecovery
{
    private sealed class RecoveryState
    {
        public List<EbiblosRecoveryEntry> ledgerEntries;
        public byte[] data;
        public List<string> checkpointWarnings;
        /// <summary>
        /// Maps a record index to the position of its entry in ledgerEntries, so later steps can
        /// rewrite that entry in place.
        /// </summary>
        public Dictionary<int, int> ledgerRecordIndices;
        public List<ParagraphDraft> paragraphs;
        public bool recoverFormatting;
        public int recoveredPieces; public int maximumRuns, maximumCharacters, textUnits;
        public bool embedded; public SubdocumentBudget nestedObjectBudget; public int maximumParagraphs;
        public List<EbiblosRecoverySegment> recordSegments; public int currentRecordStart, records;
        /// <summary>
        /// Holds the checkpoint, its record index (used as the key into ledgerRecordIndices) and
        /// the source offset given to the bookmark segment. It is cleared by the next AppendText.
        /// </summary>
        public (RvfRecoveredCheckpoint, int, int)? pendingCheckpoint;
        public HashSet<string> bookmarks; public int recoveredBookmarks; public bool captureSubdocuments, allowNotes;
        public List<SubdocumentCandidate> subdocumentCandidates; public string? version; public int embeddedBytes;
        public StyleCollection formatting; public long inheritedStyleWork; public RvfLinkRecovery linkRecovery;
        public RvfCursor cursor; public int inertBytes;
        public SortedDictionary<int, int> omitted;
        public List<EbiblosRecoveryIssue> issues; public int recoveredLinks, unresolvedTags; public List<string> warnings; public uint xmlSize;
        public Func<int, string> ReadLimitedText;
        public Func<int, string> ReadSmallText;
        public Func<string, string> TableDescriptor;
        public Func<ReadOnlyMemory<byte>, RvfNoteChildResult> NoteChildParser;
        public Func<string, string> NoteDescriptor;
        public Func<int, string> ReadTextField;
        public Func<int, string> ReadTextBlock;

        /// <summary>
        /// Creates an entry with record index 0 and no record type, storing the SHA-256 of the
        /// covered bytes as uppercase hex. offset and length must lie within data, or AsSpan
        /// throws.
        /// </summary>
        public void AddLedgerEntry(int offset, int length, string description, EbiblosRecoveryDisposition disposition)
        { ledgerEntries.Add(new(0, offset, length, null, null, disposition, description, [], Convert.ToHexString(SHA256.HashData(data.AsSpan(offset, length))), null)); }

        /// <summary>
        /// At most 16 warnings are kept, but the ledger entry of the checkpoint's record is
        /// rewritten on every call.
        /// </summary>
        public void ReportCheckpointWarning((RvfRecoveredCheckpoint, int, int) checkpoint, string reason) { if (checkpointWarnings.Count < 16) checkpointWarnings.Add($"Checkpoint al record {checkpoint.Item2} conservato senza applicazione: {reason}"); if (ledgerRecordIndices.TryGetValue(checkpoint.Item2, out int index)) ledgerEntries[index] = ledgerEntries[index] with { Description = "Checkpoint conservato senza applicazione. " + reason }; }

        /// <summary>
        /// A piece with neither break flag opens a new paragraph. A piece with the page-break or
        /// line-break flag, or with subtype -1, continues the last paragraph, and a line break
        /// first appends '\n'. Annotations ignore both flags. All limits are checked before the
        /// paragraph list is touched.
        /// </summary>
        public void AppendText(string text, int subtype, int flags, bool annotation = false, int? depth = null, string? imageId = null, int? byteOffset = null, int? byteLength = null, string spanKind = "testo", string fontSize = "0", string? noteId = null)
        {
            bool pageBreak = !annotation && (subtype == -1 || (flags & 1) != 0), lineBreak = !annotation && (flags & 4) != 0;
            // The generated '\n' counts as one extra character and one extra piece. When no
            // paragraph exists yet, a break simply starts the first one. For example, a
            // 5-character line-break piece adds 6 text units and 2 pieces.
            int extra = lineBreak && paragraphs.Count > 0 ? 1 : 0;
            if (recoverFormatting) { recoveredPieces += 1 + extra; if (recoveredPieces > maximumRuns) throw new InvalidDataException("Troppi frammenti nel documento o sottodocumento."); }
            // The sum is computed as a long so it cannot overflow, which keeps textUnits at or
            // below maximumCharacters.
            if ((long)text.Length + extra > maximumCharacters - textUnits) throw new InvalidDataException("Testo recuperato oltre il limite di caratteri del documento o sottodocumento.");
            textUnits += text.Length + extra;
            // The shared budget is charged one paragraph exactly when the branch below creates a
            // new paragraph, since it uses the same condition.
            if (embedded) nestedObjectBudget.Consume(paragraphs.Count != 0 && (pageBreak || lineBreak) ? 0 : 1, recoverFormatting ? 1 + extra : 0, text.Length + extra);
            if (paragraphs.Count == 0 || (!pageBreak && !lineBreak))
            {
                if (paragraphs.Count >= maximumParagraphs) throw new InvalidDataException("Troppi paragrafi nel documento.");
                // The new paragraph takes a page break only from flag bit 2, and a negative
                // subtype means no style.
                paragraphs.Add(new((flags & 2) != 0 && !pageBreak && !annotation, subtype < 0 ? null : subtype));
            }
            else if (lineBreak)
            {
                recordSegments.Add(new(currentRecordStart, 0, paragraphs.Count - 1, paragraphs[^1].Text.Length, 1, "interruzione generata dal flag sorgente"));
                paragraphs[^1].Text.Append('\n');
                if (recoverFormatting) paragraphs[^1].Pieces.Add(new("\n", null, null, null, "0", records, currentRecordStart));
            }
            // byteOffset falls back to the record start with length 0. The segment's text offset
            // is the paragraph length before this append.
            recordSegments.Add(new(byteOffset ?? currentRecordStart, byteLength ?? 0, paragraphs.Count - 1, paragraphs[^1].Text.Length, text.Length, imageId is null ? spanKind : "immagine incorporata"));
            int offset = paragraphs[^1].Text.Length;
            paragraphs[^1].Text.Append(text);
            if (recoverFormatting) paragraphs[^1].Pieces.Add(new(text, depth, imageId, noteId, fontSize, records, currentRecordStart));
            // A pending checkpoint is consumed by the first piece appended after it, whether or
            // not it becomes a bookmark.
            if (pendingCheckpoint is { } pending)
            {
                // A bookmark is placed only for non-annotation text whose paragraph offset the
                // checkpoint accepts. HashSet.Add also rejects a name already used.
                if (!annotation && pending.Item1.CanMapToParagraphStart(offset) && bookmarks.Add(pending.Item1.Name))
                {
                    paragraphs[^1].Bookmarks.Add(pending.Item1.Name);
                    recoveredBookmarks++;
                    if (ledgerRecordIndices.TryGetValue(pending.Item2, out int index))
                        ledgerEntries[index] = ledgerEntries[index] with { Disposition = EbiblosRecoveryDisposition.PartiallyApplied, Description = "Segnalibro recuperato all'inizio esatto del paragrafo dell'elemento testuale successivo; byte originali conservati.", Segments = [new(pending.Item3, 0, paragraphs.Count - 1, 0, 0, "segnalibro di inizio paragrafo")] };
                }
                else ReportCheckpointWarning(pending, "Posizione non iniziale, nome duplicato o proprietà non rappresentabili.");
                pendingCheckpoint = null;
            }
        }

        /// <summary>
        /// Does nothing when capture or notes are off, or when 64 candidates already exist.
        /// Otherwise it always adds a candidate carrying either a frame with a formatting snapshot,
        /// or a reason. The hash is taken before framing, so a failed frame still has one.
        /// </summary>
        public void CaptureSubdocument(int kind, int recordOffset, int dataLength)
        {
            if (!captureSubdocuments || !allowNotes || subdocumentCandidates.Count >= 64) return;
            RvfSubdocumentFrame? frame = null; FormattingLinkSnapshot? environment = null; string? reason = null;
            var source = data.AsMemory(recordOffset, dataLength);
            var sourceSha256 = Convert.ToHexString(SHA256.HashData(source.Span));
            try
            {
                // The frame limit is 1 MiB, but never more than what remains of 4 MiB across all
                // captures. For example, after 3.5 MiB have been used the limit is 0.5 MiB.
                frame = RvfSubdocumentRecovery.Frame(kind, recordOffset, source, version, Math.Min(1048576, 4 * 1048576 - embeddedBytes));
                // The length is halved when Query is 0. The result is added to the running total
                // even if the candidate is then rejected.
                var embeddedLength = frame.EmbeddedSourceByteLength / (frame.Query == 0 ? 2 : 1);
                embeddedBytes += embeddedLength;
                // Each snapshot costs twice the style definition count against
                // MaximumNestedCharacters. With 1,000 definitions it takes 2,000 of the 500,000.
                var requested = 2L * formatting.StyleDefinitionCount;
                if (requested > MaximumNestedCharacters - inheritedStyleWork) reason = "Budget complessivo delle fotografie di stile dei sottodocumenti superato.";
                else if (embeddedLength == 0) reason = "Il sottodocumento ha payload vuoto: nessun RVF o paragrafo fittizio viene creato.";
                else { inheritedStyleWork += requested; environment = FormattingLinkSnapshot.Create(formatting, linkRecovery); }
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or NotSupportedException) { reason = "Trasporto del sottodocumento non ricostruito: " + ex.Message; }
            // Only InvalidDataException, ArgumentException and NotSupportedException become a
            // reason. Any other exception propagates, and no candidate is added.
            subdocumentCandidates.Add(new(kind, recordOffset, dataLength, sourceSha256, frame, environment, reason));
        }

        /// <summary>
        /// Fails fast when the shared budget has no paragraphs or runs left. It then parses the
        /// child with the remaining allowances and passes the same budget object along, so every
        /// nesting level draws from one pool. The result is marked incomplete on unresolved tags,
        /// issues, omitted types, preserved metadata, unresolved formatting references, or
        /// record-type -2 entries that are not partially applied. Metadata is dropped.
        /// </summary>
        public RvfNoteChildResult ParseEmbeddedDocument(ReadOnlyMemory<byte> child, FormattingLinkSnapshot? environment = null)
        {
            if (nestedObjectBudget.RemainingParagraphs <= 0 || nestedObjectBudget.RemainingRuns <= 0) throw new InvalidDataException("Budget globale dei paragrafi o frammenti dei sottodocumenti superato.");
            var parsed = RecoverNested(child.ToArray(), environment, nestedObjectBudget.RemainingParagraphs, nestedObjectBudget.RemainingRuns, nestedObjectBudget.RemainingCharacters, nestedObjectBudget);
            var dependencies = (parsed.Contexts?.Events.Count ?? 0) > 0 || EbiblosNestedRecovery.HasUnresolved(parsed.Document);
            var incomplete = parsed.UnresolvedTags > 0
                || parsed.Ledger.Entries.Any(entry => entry.RecordType == -2 && entry.Disposition != EbiblosRecoveryDisposition.PartiallyApplied)
                || parsed.Issues.Count > 0 || parsed.OmittedRecordTypes.Count > 0
                || parsed.MetadataRecovery?.PreservedProperties.Count > 0
                || (parsed.Formatting is { } report && (report.UnresolvedTextReferences + report.UnresolvedParagraphReferences > 0 || report.OmittedProperties.Count > 0));
            return new(parsed.Document with { Metadata = null }, parsed.Formatting?.Warnings ?? Array.Empty<string>(), incomplete, dependencies);
        }

        /// <summary>
        /// Peeks through a second cursor, so the main position does not move. It returns true at
        /// end of data. Otherwise the line must match Header with groups 1 and 3 not negative,
        /// group 2 positive, and group 4 having bits 1 and 4 clear (2 passes, 4 fails). A line
        /// without CRLF throws instead of returning false.
        /// </summary>
        public bool IsValidRecordHeader() => cursor.End || Header.Match(new RvfCursor(data, cursor.Position).ReadUtf8Line(65536)) is { Success: true } match && int.TryParse(match.Groups[1].Value, out int offset) && offset >= 0 && int.TryParse(match.Groups[2].Value, out int length) && length > 0 && int.TryParse(match.Groups[3].Value, out int forward) && forward >= 0 && int.TryParse(match.Groups[4].Value, out int next) && (next & 5) == 0;
        /// <summary>
        /// These readers ignore length: each reads to the next CRLF, capped at 65536 bytes, or at 8
        /// MiB for ReadLargeText.
        /// </summary>
        public string ReadTextValue(int length) => cursor.ReadUtf8Line(65536);
        public string ReadTextToken(int length) => cursor.ReadUtf8Line(65536);
        public string DescribeTable(string description) => "Tabella al record " + records + ": " + description;
        public RvfNoteChildResult ParseNoteChild(ReadOnlyMemory<byte> child) => ParseEmbeddedDocument(child, null);
        public string DescribeNote(string description) => "Nota al record " + records + ": " + description;
        public string ReadTextBody(int length) => cursor.ReadUtf8Line(65536);
        public string ReadLargeText(int length) => cursor.ReadUtf8Line(8388608);
        public bool IsStyleSnapshotStale(FormattingLinkSnapshot snapshot) => !snapshot.MatchesCurrent(formatting, linkRecovery);
        public bool IsFormattingNotApplied(int fontIndex) => !formatting.IsFontIndexValid(fontIndex);
        /// <summary>
        /// Runs are built only when a style collection exists. Each piece's depth and font size
        /// resolve its link, and unresolved tags are counted, with at most 128 warnings kept.
        /// </summary>
        public Paragraph BuildParagraph(ParagraphDraft draft)
        {
            var runs = new List<InlineSpan>();
            if (formatting != null)
                foreach ((string, int?, string?, string?, string, int, int) piece in draft.Pieces)
                {
                    var link = linkRecovery.Resolve(piece.Item2, piece.Item5);
                    if (link.Recovered) recoveredLinks++;
                    else if (link.OriginalTag is { Length: > 0 }) { unresolvedTags++; if (warnings.Count < 128) warnings.Add($"Tag al record {piece.Item6} conservato senza collegamento attivo. {link.Reason}"); }
                    runs.Add(new(piece.Item1, formatting.GetInlineFormatting(piece.Item2), piece.Item4, piece.Item3, link.Destination));
                }
            return new(draft.Text.ToString(), draft.Heading)
            {
                PageBreakBefore = draft.PageBreak, Formatting = formatting?.GetParagraphFormatting(draft.Style),
                Bookmarks = draft.Bookmarks.Count == 0 ? null : draft.Bookmarks.AsReadOnly(),
                Runs = formatting == null ? null : runs.ToArray(),
            };
        }
        /// <summary>
        /// Matches only the entry covering exactly xmlSize bytes starting at offset 14.
        /// </summary>
        public bool IsEmbeddedNoteEntry(EbiblosRecoveryEntry entry) => entry.SourceByteOffset == 14 && entry.SourceByteLength == xmlSize;
    }
}
