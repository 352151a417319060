/*
 * Rewrites a nested child record stream so that its inherited text runs take on new inline
 * formatting, and returns byte patches plus maps from old to new record numbers.
 * RecoverInheritedChild first recovers the child as is. If the child lacks one or both style scope
 * records, it borrows those from the source bytes, builds a temporary child with
 * BuildChildWithRecords, and checks it with VerifyInheritedStyles. It then walks the paragraphs,
 * matching each native record to one run. Where the new formatting differs inside a run, it splits
 * that record into pieces, with a formatting variant from a FontCollectionRewriter for each
 * changed piece. The patches are applied with ByteSpliceWriter.A.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;

internal static class ChildComposer
{
    private static string Serialize(object value) =>
        System.Text.Json.JsonSerializer.Serialize(value);

    /// <summary>
    /// Output order is: the "EBIBLOS3" line, the value ByteSpliceWriter.A gives for the
    /// "&lt;Biblos/&gt;" length, that marker, the child's first line up to and including its CRLF,
    /// each record in list order, then the rest of the child. The child's own records therefore
    /// move later by the total size of the inserted records.
    /// </summary>
    internal static byte[] BuildChildWithRecords(
        byte[] child,
        IReadOnlyList<byte[]> records)
    {
        // IndexOf gives -1 when there is no CRLF, so versionEnd becomes 1 and the check below
        // rejects it. A CRLF at index 0 gives 2, which passes.
        int versionEnd = MemoryExtensions.IndexOf<byte>(
            child.AsSpan(),
            "\r\n"u8) + 2;
        if (versionEnd < 2)
        {
            throw new InvalidDataException(
                "Versione RVF del figlio assente.");
        }
#pragma warning disable IDISP004, IDISP005
        using MemoryStream stream = new();
#pragma warning restore IDISP004, IDISP005
        stream.Write("EBIBLOS3\r\n"u8);
        ReadOnlySpan<byte> header = "<Biblos/>"u8;
        stream.Write(
            ByteSpliceWriter.A(
                header.Length));
        stream.Write(header);
        stream.Write(
            child.AsSpan(0, versionEnd));
        foreach (byte[] record in records)
        {
            stream.Write(record);
        }
        stream.Write(
            child.AsSpan(versionEnd));
        return stream.ToArray();
    }

    internal static CellRangeResult RecoverInheritedChild(
        byte[] child,
        byte[] sourceBytes,
        EbiblosRecoveryLedger sourceLedger,
        FontCollectionRewriter rewriter,
        IReadOnlyList<Talbelix.Documenti.Core.Paragraph> inherited,
        IReadOnlyList<Talbelix.Documenti.Core.Paragraph> replacement)
    {
        // Children over 1 MiB (1048576 bytes) are rejected before any recovery work.
        if (child.Length > 1048576)
        {
            throw new InvalidDataException(
                "Figlio oltre un MiB.");
        }
        EbiblosRecoveryResult childResult =
            EbiblosTextRecovery.RecoverNested(
                child,
                null,
                10000,
                100000,
                500000,
                null);
        // SingleOrDefault also throws if the child has more than one scope record of the same
        // subtype.
        EbiblosRecoveryEntry? scopeOne = childResult.Ledger.Entries.SingleOrDefault(
            entry => entry.RecordType == -9 && entry.Subtype == 1);
        EbiblosRecoveryEntry? scopeTwo = childResult.Ledger.Entries.SingleOrDefault(
            entry => entry.RecordType == -9 && entry.Subtype == 2);
        // A child may carry scope 1 or scope 2 on its own, or neither, but not both.
        if (scopeOne is not null && scopeTwo is not null)
        {
            throw new InvalidDataException(
                "Lo scope locale resta di competenza del writer precedente.");
        }
        // Prepend to the original span instead of rewriting the complete child.
        List<byte[]> prefixRecords = [];
        // Each missing scope is copied byte for byte from the source at its ledger offset. Single
        // throws unless the source ledger has exactly one entry of that subtype.
        foreach (int kind in new[] { 1, 2 })
        {
            if (kind == 1 && scopeOne is null || kind == 2 && scopeTwo is null)
            {
                EbiblosRecoveryEntry scope = sourceLedger.Entries.Single(
                    entry => entry.RecordType == -9 && entry.Subtype == kind);
                prefixRecords.Add(
                    sourceBytes.AsSpan(
                        scope.SourceByteOffset, scope.SourceByteLength)
                    .ToArray());
            }
        }
        // Verify the complete temporary child, while exact source bytes for
        // its original entries are still supplied above.
        byte[] temporaryChild = BuildChildWithRecords(child, prefixRecords);
        // The temporary child must pass the profile check and recover exactly the inherited
        // paragraphs. Replacement must also have the same paragraph count, since the two lists are
        // indexed together below.
        EbiblosRecoveryResult temporaryResult = EbiblosTextRecovery.FromBytes(temporaryChild,
            true);
        VerifyInheritedStyles(temporaryChild, temporaryResult);
        if (
            Serialize(temporaryResult.Document.Paragraphs)
            != Serialize(inherited)
            || inherited.Count != replacement.Count)
        {
            throw new InvalidDataException(
                "La fotografia di stile ereditata non riproduce il figlio.");
        }
        // In the temporary child, native records sit after 23 header bytes plus the inserted
        // prefix records, and their numbers are shifted by the prefix count. These two values undo
        // both shifts so temporary entries can be matched to the child's own entries.
        int correction = 23 + prefixRecords.Sum(record => record.Length);
        int recordCorrection = prefixRecords.Count;
        Dictionary<int, EbiblosRecoveryEntry> originalEntries = childResult.Ledger.Entries
            .Where(entry => entry.RecordType >= 0)
            .ToDictionary(entry => entry.RecordNumber);

        (EbiblosRecoveryEntry Entry,
            EbiblosRecoverySegment Segment,
            string[] Header,
            int PayloadStart) MapTemporaryRecord(EbiblosRecoveryEntry temporary)
        {
            // Maps a temporary record back to the child's entry with the same bytes. It throws
            // when the number, the shifted offset or the length disagrees. The header is split
            // into at most six space-separated fields, so field 5 keeps any remaining spaces.
            // PayloadStart is the byte index just after the header's CRLF.
            int number = checked(temporary.RecordNumber - recordCorrection);
            if (!originalEntries.TryGetValue(number, out EbiblosRecoveryEntry? original)
                || original.SourceByteOffset != temporary.SourceByteOffset - correction
                || original.SourceByteLength != temporary.SourceByteLength)
            {
                throw new InvalidDataException(
                    "Il prefisso temporaneo non corrisponde ai veri record nativi.");
            }
            EbiblosRecoverySegment textSegment = temporary.Segments.Single(
                segment => segment.Role == "testo");
            Span<byte> bytes = child.AsSpan(
                original.SourceByteOffset,
                original.SourceByteLength);
            int headerEnd = MemoryExtensions.IndexOf<byte>(bytes, "\r\n"u8);
            return (original, textSegment,
                Encoding.UTF8.GetString(bytes[..headerEnd]).Split(' ', 6),
                headerEnd + 2);
        }

        // Native records are grouped by the paragraph their text segment belongs to, keeping
        // ledger order within each paragraph. A paragraph with no records gets an empty array in
        // the loop below.
        Dictionary<int,
            (EbiblosRecoveryEntry Entry,
            EbiblosRecoverySegment Segment,
            string[] Header,
            int PayloadStart)[]> recordsByParagraph =
            temporaryResult.Ledger.Entries
                .Where(entry => entry.RecordType >= 0)
                .Select(MapTemporaryRecord)
                .GroupBy(item => item.Segment.ParagraphIndex)
                .ToDictionary(
                    group => group.Key,
                    group => group.ToArray());
        // If the child owns scope 1, variants are added to a rewriter over the child itself and
        // its patches are applied here. Otherwise they go to the shared rewriter, whose growth is
        // reported as the difference from addedBefore.
        FontCollectionRewriter activeRewriter = scopeOne is null ? rewriter : new FontCollectionRewriter(
            child,
            scopeOne);
        int addedBefore = rewriter.Added;
        List<BytePatch> patches = [];
        List<EbiblosRangeSourceRecordMap> recordMaps = [];
        List<Talbelix.Documenti.Core.Paragraph> paragraphs = [];
        int splitRecords = 0;
        int extraRecords = 0;
        int restyledFragments = 0;
        for (int paragraphIndex = 0; paragraphIndex < inherited.Count; paragraphIndex++)
        {
            Talbelix.Documenti.Core.Paragraph original = inherited[paragraphIndex];
            Talbelix.Documenti.Core.Paragraph updated = replacement[paragraphIndex];
            // Only the runs may change: every other paragraph property must serialize identically
            // once Runs is set to null.
            string originalProperties = Serialize(
                original with
                {
                    Runs = null
                });
            if (originalProperties != Serialize(
                updated with
                {
                    Runs = null
                }))
            {
                throw new InvalidDataException(
                    "Il nuovo range ereditato conserva testo e proprietà del paragrafo.");
            }
            List<TextInterval> intervals = BuildIntervals(updated);
            // Called only for its checks on the original runs; the result is not used.
            BuildIntervals(original);
            if (!CollectEmptyFragments(original).SequenceEqual(
                    CollectEmptyFragments(updated)))
            {
                throw new InvalidDataException(
                    "Frammenti vuoti ereditati modificati.");
            }
            // The valid cut points are the starts of text elements plus the text length, so no run
            // or piece may end inside a surrogate pair or combining sequence.
            HashSet<int> boundaries =
                System.Globalization.StringInfo.ParseCombiningCharacters(original.Text)
                    .ToHashSet();
            boundaries.Add(original.Text.Length);
            List<Talbelix.Documenti.Core.InlineSpan> spans = [];
            int offset = 0;
            int runIndex = 0;
            int intervalIndex = 0;
            foreach ((EbiblosRecoveryEntry Entry,
                EbiblosRecoverySegment Segment,
                string[] Header,
                int PayloadStart) source in
                recordsByParagraph.GetValueOrDefault(paragraphIndex)
                    ?? Array.Empty<(
                    EbiblosRecoveryEntry Entry,
                    EbiblosRecoverySegment Segment,
                    string[] Header,
                    int PayloadStart)>())
            {
                EbiblosRecoverySegment segment = source.Segment;
                // Each native record consumes the next original run in order. Its segment must
                // start at the running offset and be exactly as long as the run.
                Talbelix.Documenti.Core.InlineSpan run = original.Runs[runIndex++];
                int runEnd = checked(offset + run.Text.Length);
                if (segment.CharacterOffset != offset
                    || segment.CharacterLength != run.Text.Length
                    || !boundaries.Contains(offset)
                    || !boundaries.Contains(runEnd))
                {
                    throw new InvalidDataException(
                        "Confine nativo ereditato non verificato.");
                }
                // An empty run keeps its record unchanged and maps to one record, renumbered by
                // the extra records added so far in this child.
                if (run.Text.Length == 0)
                {
                    recordMaps.Add(
                        new EbiblosRangeSourceRecordMap(
                            source.Entry.RecordNumber,
                            paragraphIndex,
                            offset,
                            0,
                            checked(source.Entry.RecordNumber + extraRecords),
                            1));
                    spans.Add(run);
                    continue;
                }
                List<(int Start, int Length, int Type)> pieces = [];
                int position = offset;
                // Cuts the run at every boundary between merged intervals of the updated
                // paragraph. Example: run "abcdef" at offset 0 with formatting F, and intervals
                // (0,3,F) and (3,3,G). This yields pieces (0,3, original type) and (3,3, variant
                // type for F→G), and two spans.
                while (position < runEnd)
                {
                    while (intervalIndex < intervals.Count
                        && intervals[intervalIndex].Start + intervals[intervalIndex].Length <= position)
                    {
                        intervalIndex++;
                    }
                    if (intervalIndex >= intervals.Count)
                    {
                        throw new InvalidDataException(
                            "Intervalli ereditati incompleti.");
                    }
                    TextInterval interval = intervals[intervalIndex];
                    int end = Math.Min(runEnd,
                        interval.Start + interval.Length);
                    // A piece may change only its formatting. The link must match the run, both
                    // formats must be present, and the cut must fall on a text-element boundary.
                    if (interval.Start > position
                        || interval.Link != run.Link
                        || interval.Format is null
                        || run.Formatting is null
                        || !boundaries.Contains(position)
                        || !boundaries.Contains(end))
                    {
                        throw new InvalidDataException(
                            "Destinazione, stile o confine Unicode ereditato modificati.");
                    }
                    string text = original.Text[position..end];
                    ValidateText(text);
                    pieces.Add(
                        (position,
                        end - position,
                        interval.Format == run.Formatting
                            ? source.Entry.RecordType!.Value
                            : activeRewriter.AddFormattingVariant(
                                source.Entry.RecordType!.Value,
                                run.Formatting,
                                interval.Format)));
                    spans.Add(
                        new Talbelix.Documenti.Core.InlineSpan(
                            text,
                            interval.Format,
                            null,
                            null,
                            run.Link));
                    if (interval.Format != run.Formatting)
                    {
                        restyledFragments++;
                    }
                    position = end;
                }
                // The map records the original record number, its paragraph span, its new first
                // record number and how many records it became. extraRecords is updated only
                // afterwards, so this entry uses the count from earlier records.
                recordMaps.Add(
                    new EbiblosRangeSourceRecordMap(
                        source.Entry.RecordNumber,
                        paragraphIndex,
                        offset,
                        run.Text.Length,
                        checked(source.Entry.RecordNumber + extraRecords),
                        pieces.Count));
                if (pieces.Count > 1)
                {
                    splitRecords++;
                    extraRecords = checked(extraRecords + pieces.Count - 1);
                }
                // Caps the child's original record count plus the records added by splitting at
                // 100000.
                if ((long)childResult.Records + (long)extraRecords > 100000L)
                {
                    throw new InvalidDataException(
                        "Troppi record nel figlio ereditato.");
                }
                // An unsplit run that keeps its original type needs no patch. A non-empty run
                // always produces at least one piece, so pieces[0] exists.
                if (pieces.Count <= 1
                    && pieces[0].Type == source.Entry.RecordType)
                {
                    offset = runEnd;
                    continue;
                }
                using (MemoryStream buffer = new())
                {
                    for (int pieceIndex = 0; pieceIndex < pieces.Count; pieceIndex++)
                    {
                        (int Start, int Length, int Type) piece = pieces[pieceIndex];
                        // The first piece reuses the original header, including its CRLF. If the
                        // type changed, only the leading type number before the first space is
                        // replaced.
                        if (pieceIndex == 0)
                        {
                            Span<byte> header = child.AsSpan(source.Entry.SourceByteOffset,
                                source.PayloadStart);
                            int space = MemoryExtensions.IndexOf<byte>(
                                header, 32);
                            if (piece.Type == source.Entry.RecordType)
                            {
                                buffer.Write(header);
                            }
                            else
                            {
                                buffer.Write(
                                    (ReadOnlySpan<byte>)Encoding.ASCII.GetBytes(
                                        piece.Type.ToString(
                                            System.Globalization.CultureInfo.InvariantCulture)));
                                buffer.Write(header[space..]);
                            }
                        }
                        else
                        {
                            // Later pieces get a new header built from the type, the fixed fields
                            // "1 -1 9", and the original fields 4 and 5.
                            buffer.Write(
                                Encoding.UTF8.GetBytes(
                                    piece.Type.ToString(
                                        System.Globalization.CultureInfo.InvariantCulture)
                                    + " 1 -1 9 " + source.Header[4] + " "
                                    + source.Header[5] + "\r\n"));
                        }
                        // A field-4 value of "3" means 4 bytes per character, otherwise 2.
                        // Example: a piece starting 3 characters into the run, with stride 2,
                        // copies from textStart + 6.
                        int stride = source.Header[4] == "3" ? 4 : 2;
                        int textStart = checked(segment.SourceByteOffset - correction);
                        buffer.Write(
                            child.AsSpan(textStart + (piece.Start - offset) * stride,
                                piece.Length * stride));
                        // Each piece is followed by a copy of the bytes that follow the run's
                        // text: 6 bytes when field 4 is "3", otherwise 2.
                        buffer.Write(
                            child.AsSpan(textStart + run.Text.Length * stride,
                                source.Header[4] == "3" ? 6 : 2));
                    }
                    // The whole original record is replaced in one patch by the concatenated
                    // pieces.
                    patches.Add(
                        new BytePatch(
                            source.Entry.SourceByteOffset,
                            source.Entry.SourceByteLength,
                            buffer.ToArray()));
                }
                offset = runEnd;
            }
            // Every character and every run of the paragraph must be covered by a native record.
            if (offset != original.Text.Length || runIndex != original.Runs.Count)
            {
                throw new InvalidDataException(
                    "Record ereditati non esaustivi.");
            }
            paragraphs.Add(
                updated with
                {
                    Runs = spans.ToArray()
                });
        }
        // Shared-rewriter patches are not added here, and its count is reported separately.
        if (scopeOne is not null)
        {
            patches.AddRange(
                activeRewriter.GetPatches());
        }
        return new CellRangeResult(
            ByteSpliceWriter.A(child,
                patches,
                1048576),
            patches.AsReadOnly(),
            paragraphs.AsReadOnly(),
            recordMaps.AsReadOnly(),
            splitRecords,
            extraRecords,
            restyledFragments,
            scopeOne is null ? 0 : activeRewriter.Added,
            rewriter.Added - addedBefore,
            scopeOne is not null,
            scopeTwo is not null);
    }

    /// <summary>
    /// Rejects any child whose recovered content goes beyond plain paragraphs with inline styles.
    /// That covers notes, tables, images, fields, sections, recovery issues, omitted or unresolved
    /// formatting, and non-Normal paragraph styles. It also requires the preserved-style import to
    /// count the same styles as recovery decoded.
    /// </summary>
    internal static void VerifyInheritedStyles(byte[] child, EbiblosRecoveryResult result)
    {
        Talbelix.Documenti.Core.DocumentContent document = result.Document;
        if (document.Notes?.Count > 0 || document.Tables?.Count > 0
            || document.Images?.Count > 0
            || Talbelix.Documenti.Core.DocumentTextFields.HasFields(document)
            || Talbelix.Documenti.Core.DocumentSections.HasSections(document)
            || result.Issues.Count != 0 || result.OmittedRecordTypes.Count != 0
            || result.UnresolvedTags != 0 || result.RecoveredTabs != 0
            || result.RecoveredHeadings != 0 || result.RecoveredListMarkers != 0
            || result.Contexts?.Events.Count > 0
            || result.Formatting
                is not
                {
                    OmittedProperties.Count: 0,
                    UnresolvedTextReferences: 0,
                    UnresolvedParagraphReferences: 0
                }
            || document.Paragraphs.Any(
                paragraph
                => paragraph.Style != Talbelix.Documenti.Core.ParagraphStyle.Normal
                || paragraph.PageBreakBefore || paragraph.HorizontalRule))
        {
            throw new InvalidDataException(
                "Fotografia di stile del figlio non completamente rappresentata.");
        }
        ContainerStyleCounts counts =
            BrailleColumnTablePreparation.PreservedStyleImporter.BuildPreservedStyles(
                child, result.Ledger, true, true,
                true, false, false,
                true, false);
        if (counts.Fonts != result.Formatting.TextStylesDecoded
            || counts.Paragraphs != result.Formatting.ParagraphStylesDecoded)
        {
            throw new InvalidDataException(
                "Stili ereditati non completamente verificati.");
        }
        // Each numbered text record must have a six-field header with field 1 "1" and field 4 "0"
        // or "3". Field 3 must be "8" with a non-negative count in field 2, or "9" with "-1".
        foreach (EbiblosRecoveryEntry entry in result.Ledger.Entries.Where(
            entry => entry.RecordNumber > 0))
        {
            if (entry.RecordType >= 0)
            {
                Span<byte> bytes = child.AsSpan(entry.SourceByteOffset,
                    entry.SourceByteLength);
                int headerEnd = MemoryExtensions.IndexOf<byte>(bytes,
                    "\r\n"u8);
                // A header without a CRLF, or one longer than 65536 bytes, is rejected before
                // decoding.
                if (headerEnd < 0 || headerEnd > 65536)
                {
                    throw new InvalidDataException(
                        "Header del figlio non verificato.");
                }
                string[] header =
                    Encoding.UTF8.GetString(bytes[..headerEnd]).Split(' ', 6);
                if (header.Length == 6 && header[1] == "1"
                    && (header[4] == "0" || header[4] == "3")
                    && (header[3] == "8"
                        && int.TryParse(header[2], out int count)
                        && count >= 0
                        || header[3] == "9" && header[2] == "-1"))
                {
                    continue;
                }
                throw new InvalidDataException(
                    "Solo record Unicode count1 nel range ereditato.");
            }
            int? type = entry.RecordType;
            // The two style collections are validated above by the importer.
            if (type == -9 && entry.Subtype is 1 or 2) continue;
            // Other non-text records are accepted only for these types and subtypes, and each must
            // pass VerifyInitialRecord. Anything else is rejected.
            if (type == -2
                || type == -9 && entry.Subtype is 1 or 2
                || type == -7
                || type == -9 && entry.Subtype is 3 or 4 or 7)
            {
                InitializedTextValidator.VerifyInitialRecord(child, entry);
                continue;
            }
            throw new InvalidDataException(
                "Record del figlio fuori dal profilo ereditato.");
        }
        // Its return value is not used; here the call only has to complete on the child and the
        // recovered document.
        EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(child, document, true);
    }

    /// <summary>
    /// Requires the runs to concatenate exactly to the paragraph text and forbids notes, images,
    /// formulas, fields and bookmarks. It then merges adjacent non-empty runs whose formatting and
    /// link compare equal with ==. Example: runs "ab"(F), ""(G), "cd"(F) give one interval (0,4,F),
    /// because empty runs add no interval and do not break merging.
    /// </summary>
    private static List<TextInterval> BuildIntervals(
        Talbelix.Documenti.Core.Paragraph paragraph)
    {
        if (paragraph.Runs is null
            || string.Concat(paragraph.Runs.Select(run => run.Text))
            != paragraph.Text)
        {
            throw new InvalidDataException(
                "Run ereditati incoerenti.");
        }
        List<TextInterval> intervals = [];
        int offset = 0;
        foreach (Talbelix.Documenti.Core.InlineSpan run in paragraph.Runs)
        {
            if (run is { NoteId: not null }
                or { ImageId: not null }
                or { Formula: not null }
                or { TextField: not null }
                or { FieldBookmark: not null })
            {
                throw new InvalidDataException(
                    "Oggetto non ammesso nella cella selezionata.");
            }
            ValidateText(run.Text);
            if (run.Text.Length != 0)
            {
                if (intervals.Count > 0
                    && intervals[^1].Format == run.Formatting
                    && intervals[^1].Link == run.Link)
                {
                    intervals[^1] = intervals[^1] with
                    {
                        Length = checked(intervals[^1].Length + run.Text.Length)
                    };
                }
                else
                {
                    intervals.Add(
                        new TextInterval(offset,
                            run.Text.Length,
                            run.Formatting,
                            run.Link));
                }
                offset = checked(offset + run.Text.Length);
            }
        }
        return intervals;
    }

    /// <summary>
    /// Records the offset, formatting and link of each empty run, so the original and updated
    /// paragraphs can be required to hold identical empty fragments in the same order.
    /// </summary>
    private static List<EmptyFragment> CollectEmptyFragments(
        Talbelix.Documenti.Core.Paragraph paragraph)
    {
        List<EmptyFragment> fragments = [];
        int offset = 0;
        foreach (Talbelix.Documenti.Core.InlineSpan run in paragraph.Runs)
        {
            if (run.Text.Length == 0)
            {
                fragments.Add(
                    new EmptyFragment(offset,
                        run.Formatting,
                        run.Link));
            }
            offset = checked(offset + run.Text.Length);
        }
        return fragments;
    }

    /// <summary>
    /// Set to throw on invalid input, so encoding text containing an unpaired surrogate raises
    /// EncoderFallbackException.
    /// </summary>
    private static readonly UnicodeEncoding Utf16 =
        new(false, false, true);

    /// <summary>
    /// Rejects text over 4000000 characters or containing U+2029. It also rejects unpaired
    /// surrogates (through the UTF-16 byte count) and characters not allowed in XML. Both failures
    /// are rethrown as InvalidDataException.
    /// </summary>
    private static void ValidateText(string text)
    {
        if (text.Length > 4000000
            || text.Contains('\u2029'))
        {
            throw new InvalidDataException(
                "Testo ereditato oltre limite o delimitatore nativo.");
        }
        try
        {
            Utf16.GetByteCount(text);
            System.Xml.XmlConvert.VerifyXmlChars(text);
        }
        catch (EncoderFallbackException encodingError)
        {
            throw new InvalidDataException(
                "Unicode ereditato non valido.",
                encodingError);
        }
        catch (System.Xml.XmlException xmlError)
        {
            throw new InvalidDataException(
                "Unicode ereditato non valido.",
                xmlError);
        }
    }

    /// <summary>
    /// A stretch of paragraph text, in UTF-16 code units, whose formatting and link stay constant.
    /// </summary>
    private sealed record TextInterval(
        int Start,
        int Length,
        Talbelix.Documenti.Core.InlineFormatting Format,
        string Link);

    private sealed record EmptyFragment(
        int Offset,
        Talbelix.Documenti.Core.InlineFormatting Format,
        string Link);
}
