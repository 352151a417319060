/*
 * Rewrites an EBIBLOS3 source in place when the edit touches only its paragraph text and the
 * metadata holds a root ItemIndex resume point. TryProtectedEmptyFrame checks the header and the
 * metadata, checks that the body is plain single-segment records sharing one formatting, and
 * checks that nothing but the paragraphs differs. ComputeReflowEdit then classifies the edit and
 * moves the resume index. Finally the file is rebuilt from the source bytes with new records,
 * re-read, and compared against the requested paragraphs. The result record beside it only
 * forwards the counters of the nested inline and text rewrite results.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export
{
    /// <summary>
    /// Result of a paragraph-formatting rewrite that stores two paragraph counters of its own and
    /// wraps the inline rewrite result.
    /// </summary>
    public sealed record EbiblosParagraphFormattingRewriteResult(
        EbiblosInlineFormattingRewriteResult InlineRewrite,
        int ChangedParagraphs,
        int AddedParagraphStyles)
    {
        /// <summary>
        /// The members below only read through InlineRewrite, mostly via its TextRewrite, so bytes,
        /// hashes, recovery and warnings always match the nested results.
        /// </summary>
        public EbiblosBibliographicRewriteResult TextRewrite => InlineRewrite.TextRewrite;
        public byte[] Bytes => TextRewrite.Bytes;
        public string OriginalSha256 => TextRewrite.OriginalSha256;
        public string ResultSha256 => TextRewrite.ResultSha256;
        public int ChangedFragments => TextRewrite.ChangedFragments;
        public int ChangedBibliographicFields => TextRewrite.ChangedBibliographicFields;
        public int ChangedFormattingFragments => InlineRewrite.ChangedFormattingFragments;
        public int AddedFontStyles => InlineRewrite.AddedFontStyles;
        public EbiblosRecoveryResult Recovery => TextRewrite.Recovery;
        public IReadOnlyList<string> Warnings => TextRewrite.Warnings;
    }
}

namespace CompoundFile
{
    internal static class RewriteHelpers
    {
        /// <summary>
        /// Little-endian UTF-16 with no byte-order mark, created to throw on invalid input such as
        /// lone surrogates instead of replacing them.
        /// </summary>
        private static readonly UnicodeEncoding Utf16 = new(false, false, true);

        private static string FormatInvariant(int value) => value.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Produces the ASCII line "0 N 0 8 0 0" ending in CR LF; with 1 it is the exact prefix
        /// every accepted body record must start with and every rewritten record gets.
        /// </summary>
        private static byte[] BuildRecordHeader(int recordNumber) => Encoding.ASCII.GetBytes("0 " + FormatInvariant(recordNumber) + " 0 8 0 0\r\n");
        /// <summary>
        /// Both sides of a comparison go through the same bibliography normalization before JSON
        /// serialization, so differences that normalization removes do not count as changes.
        /// </summary>
        private static string SerializeNormalized(DocumentContent content) => JsonSerializer.Serialize(DocumentNormalizer.NormalizeBibliography(content));
        /// <summary>
        /// Every rejection adds the same Italian advice to save under a different format, so
        /// callers can show the message unchanged.
        /// </summary>
        private static InvalidDataException Rejected(string message) => new(message + " Per conservare la modifica, scegli Salva con nome e il formato Syvolor (.tadoc).");
        /// <summary>
        /// In-place paragraph edit of a source whose metadata keeps a protected resume point (one
        /// root ItemIndex): the body must be plain one-fragment Unicode records in the first style;
        /// paragraphs are changed, inserted, removed, split or merged, and the resume point follows
        /// its paragraph. Without an ItemIndex null lets the caller go on with the other profiles.
        /// </summary>
        internal static Talbelix.Documenti.Core.Export.EbiblosUniformBodyRewriteResult? TryProtectedEmptyFrame(byte[] source, EbiblosRecoveryResult recovery, DocumentContent edited, string inputFingerprint)
        {
            // The layout is a 10-byte signature, a 4-byte little-endian metadata length at offset
            // 10, and the metadata XML from offset 14; anything shorter or with another signature
            // is not this profile.
            if (source.Length < 14 || !source.AsSpan(0, 10).SequenceEqual("EBIBLOS3\r\n"u8)) return null;
            // An overlong declared length is clamped to the bytes actually present, so the span
            // below never runs past the source.
            int size = checked((int)Math.Min(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(source.AsSpan(10, 4)), (uint)(source.Length - 14)));
            ReadOnlySpan<byte> xml = source.AsSpan(14, size);
            // This is only a cheap raw-byte test; the precise rule of one attribute-free ItemIndex
            // directly under the root is enforced by FindItemIndexOffset, which throws rather than
            // returning null.
            if (xml.IndexOf("<ItemIndex"u8) < 0) return null;
            int itemOffset = FindItemIndexOffset(xml) + "<ItemIndex>".Length;
            int digits = xml[itemOffset..].IndexOf("</ItemIndex>"u8);
            // NumberStyles.None accepts digits only, with no sign or whitespace, and an empty
            // value or one that overflows int also fails here.
            if (digits <= 0 || !int.TryParse(Encoding.ASCII.GetString(xml.Slice(itemOffset, digits)), NumberStyles.None, CultureInfo.InvariantCulture, out int resume)) { throw Rejected("Il punto di ripresa deve essere un unico indice semplice nella radice del documento."); }
            DocumentContent body = recovery.Document;
            // On an empty body every index fails this check, which also keeps the later read of
            // Paragraphs[0] in range.
            if (resume >= body.Paragraphs.Count) { throw Rejected("Il punto di ripresa non indica un paragrafo del documento."); }
            // Only the paragraphs may differ; everything else, provenance included, stays the source's.
            if (SerializeNormalized(edited with { Paragraphs = body.Paragraphs }) != SerializeNormalized(body)) { throw Rejected("La modifica con punto di ripresa conserva tutte le altre proprietà del documento."); }
            // Only ledger entries with a record type count; body records start at the first
            // non-negative type, and the source bytes before it are copied verbatim later.
            EbiblosRecoveryEntry[] records = recovery.Ledger.Entries.Where(static entry => entry.RecordType is not null).ToArray();
            int first = Array.FindIndex(records, static entry => entry.RecordType >= 0);
            // The first run's formatting becomes the single allowed style; it is null if the first
            // paragraph has no runs, and then only unformatted runs pass.
            InlineFormatting? format = body.Paragraphs[0].Runs?.FirstOrDefault()?.Formatting;
            // Requires one body record per paragraph, each starting with the type-1 header and
            // holding exactly one "testo" segment that starts at character 0, maps to its own
            // paragraph index and spans the paragraph's full text.
            if (first < 0 || records.Skip(first).Count() != body.Paragraphs.Count || records.Skip(first).Select((entry, index) => (entry, index)).Any(item =>
                    !source.AsSpan(item.entry.SourceByteOffset, item.entry.SourceByteLength).StartsWith(BuildRecordHeader(1))
                    || item.entry.Segments.Count != 1 || item.entry.Segments[0] is not { Role: "testo", CharacterOffset: 0 } segment || segment.ParagraphIndex != item.index
                    || segment.CharacterLength != body.Paragraphs[item.index].Text.Length)
                || body.Paragraphs.Any(paragraph => paragraph.Runs is null || paragraph.Runs.Any(run => run.Formatting != format || run.NoteId is not null || run.ImageId is not null || run.Link is not null)))
            { throw Rejected("Il punto di ripresa è verificabile soltanto su un corpo di record Unicode semplici nello stile iniziale."); }
            foreach (Paragraph paragraph in edited.Paragraphs)
            {
                // Each edited paragraph must be covered exactly by its runs, keep the single
                // style, carry no objects or U+2029 (that is the record terminator), and match the
                // first source paragraph in every paragraph-level property.
                if (paragraph.Text.Contains('\u2029') || paragraph.Runs is null || string.Concat(paragraph.Runs.Select(static run => run.Text)) != paragraph.Text
                    || paragraph.Runs.Any(run => run.Formatting != format || run.NoteId is not null || run.ImageId is not null || run.Link is not null || run.Formula is not null || run.TextField is not null)
                    || JsonSerializer.Serialize(paragraph with { Text = "", Runs = null }) != JsonSerializer.Serialize(body.Paragraphs[0] with { Text = "", Runs = null }))
                { throw Rejected("I paragrafi modificati conservano lo stile unico e non contengono oggetti o separatori nativi."); }
                // The count itself is discarded; the call only makes the strict encoder throw on
                // text that the rewrite below could not encode.
                Utf16.GetByteCount(paragraph.Text);
            }
            // Throws for unchanged text or for edits whose position or resume handling is
            // ambiguous, so nothing is written for those.
            PackedChangeRecord change = ComputeReflowEdit(body.Paragraphs, edited.Paragraphs, resume);
            int firstStart = records[first].SourceByteOffset;
            // Only the digits between the ItemIndex tags change, so the new metadata length is the
            // old size minus the old digit count plus the new one.
            byte[] index = Encoding.ASCII.GetBytes(FormatInvariant(change.OutputItem));
            using MemoryStream output = new();
            output.Write(source.AsSpan(0, 10));
            output.Write(BinaryFraming.Prefix(size - digits + index.Length));
            output.Write(xml[..itemOffset]); output.Write(index); output.Write(xml[(itemOffset + digits)..]);
            // Keeps whatever lies between the end of the metadata and the first body record
            // byte-for-byte.
            output.Write(source.AsSpan(14 + size, firstStart - 14 - size));
            // Each paragraph becomes a type-1 header followed by its UTF-16 text terminated by
            // U+2029, matching the form the body was required to have.
            foreach (Paragraph paragraph in edited.Paragraphs) { output.Write(BuildRecordHeader(1)); output.Write(Utf16.GetBytes(paragraph.Text + "\u2029")); }
            byte[] actual = output.ToArray();
            // The 32 MiB limit is checked on the finished bytes, so it includes the metadata and
            // the copied prefix.
            if (actual.Length > 32 * 1024 * 1024) { throw Rejected("La copia supera trentadue MiB."); }
            EbiblosRecoveryResult actualRecovery = EbiblosTextRecovery.FromBytes(actual, true);
            // A round-trip check: the new bytes are parsed again and must yield exactly the edited
            // paragraph texts in order.
            if (!actualRecovery.Document.Paragraphs.Select(static paragraph => paragraph.Text).SequenceEqual(edited.Paragraphs.Select(static paragraph => paragraph.Text))) { throw Rejected("La copia riletta non riproduce i paragrafi richiesti."); }
            return new Talbelix.Documenti.Core.Export.EbiblosUniformBodyRewriteResult(null, actualRecovery.Document, inputFingerprint, recovery.SourceSha256,
                body.Paragraphs.Count, edited.Paragraphs.Count, body.Paragraphs.Count, edited.Paragraphs.Count,
                body.Paragraphs.Sum(static paragraph => paragraph.Text.Length), edited.Paragraphs.Sum(static paragraph => paragraph.Text.Length))
            { PackedChange = change, SourceBytes = source, ActualBytes = actual, ActualRecovery = actualRecovery };
        }
        /// <summary>
        /// Returns the UTF-8 byte offset of the '&lt;' of the one ItemIndex element that sits
        /// directly under the root; a second one, an absent one, or one written with attributes or
        /// as empty-element syntax is rejected.
        /// </summary>
        private static int FindItemIndexOffset(ReadOnlySpan<byte> data)
        {
            string xml = Encoding.UTF8.GetString(data);
            using StringReader textReader = EbiblosMetadataBuilder.OpenTextReader(xml);
            // DTDs are refused, external resolution is off, and documents are capped at 2,097,152
            // characters.
            XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2097152 };
            using XmlReader reader = XmlReader.Create(textReader, settings);
            int offset = -1;
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element || reader.Depth != 1 || reader.Name != "ItemIndex" || reader.NamespaceURI.Length != 0)
                {
                    continue;
                }

                if (offset >= 0)
                {
                    throw Rejected("Il punto di ripresa deve essere un unico indice semplice nella radice del documento.");
                }
                IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                int lineStart = xml.StartsWith('\uFEFF') ? 1 : 0;
                // Converts the reader's 1-based line number to a string offset; CR LF counts as
                // one break, and a lone CR or LF each ends a line.
                for (int line = 1; line < lineInfo.LineNumber; line++)
                {
                    int breakIndex = xml.AsSpan(lineStart).IndexOfAny('\r', '\n');
                    if (breakIndex < 0)
                    {
                        throw Rejected("Il punto di ripresa deve essere un unico indice semplice nella radice del documento.");
                    }
                    lineStart += breakIndex + 1;
                    if (xml[lineStart - 1] == '\r' && lineStart < xml.Length && xml[lineStart] == '\n')
                    {
                        lineStart++;
                    }
                }
                int elementStart = lineStart + lineInfo.LinePosition - 2;
                if ((uint)elementStart >= (uint)xml.Length || !xml.AsSpan(elementStart).StartsWith("<ItemIndex>", StringComparison.Ordinal))
                {
                    throw Rejected("Il punto di ripresa deve essere un unico indice semplice nella radice del documento.");
                }
                // Counting the UTF-8 bytes of the preceding characters turns the character index
                // into an offset in the raw metadata bytes.
                offset = Encoding.UTF8.GetByteCount(xml.AsSpan(0, elementStart));
            }
            if (offset < 0)
            {
                throw Rejected("Il punto di ripresa deve essere un unico indice semplice nella radice del documento.");
            }
            return offset;
        }
        /// <summary>
        /// Classifies the edit as same-count changes, a single split or merge after the resume
        /// paragraph, or one contiguous insertion or removal, and computes where the resume index
        /// ends up.
        /// </summary>
        private static PackedChangeRecord ComputeReflowEdit(IReadOnlyList<Paragraph> original, IReadOnlyList<Paragraph> edited, int resumeIndex)
        {
            int delta = edited.Count - original.Count;
            int prefix = 0, common = Math.Min(original.Count, edited.Count);
            // Leading paragraphs with identical text; for ["A","B","C"] against ["A","X","C"] this
            // gives 1.
            for (; prefix < common && original[prefix].Text == edited[prefix].Text; prefix++) { }
            if (delta == 0)
            {
                if (prefix == common) { throw Rejected("Il testo dei paragrafi è invariato."); }
                int changedCount = 1, lastChanged = prefix;
                for (int index = prefix + 1; index < common; index++) if (original[index].Text != edited[index].Text) { changedCount++; lastChanged = index; }
                // With several changed paragraphs the resume paragraph must be untouched, and if
                // it lies between the first and last change its text must be unique on both sides.
                if (changedCount > 1)
                {
                    string saved = original[resumeIndex].Text;
                    if (edited[resumeIndex].Text != saved) { throw Rejected("Il testo del punto di ripresa è cambiato insieme ad altri paragrafi."); }
                    if (prefix < resumeIndex && resumeIndex < lastChanged && (original.Count(el => el.Text == saved) != 1 || edited.Count(el => el.Text == saved) != 1))
                    {
                        throw Rejected("Fra i paragrafi modificati, il testo del punto di ripresa compare più volte.");
                    }
                }
                return new(resumeIndex, resumeIndex, prefix, changedCount, 0, 0, 0);
            }
            int suffix = 0;
            for (; suffix < common && original[original.Count - 1 - suffix].Text == edited[edited.Count - 1 - suffix].Text; suffix++) { }
            // Exactly one paragraph of the shorter list is unmatched and it comes after the resume
            // point; for example ["A","BC","D"] to ["A","B","C","D"] gives delta 1, prefix 1,
            // suffix 1 and common 3.
            if (prefix > resumeIndex && prefix + suffix == common - 1)
            {
                if (delta > 0) { VerifySplitOrMerge(original[prefix].Text, edited, prefix, delta + 1); }
                else { VerifySplitOrMerge(edited[prefix].Text, original, prefix, 1 - delta); }
                return new(resumeIndex, resumeIndex, prefix, 1, Math.Max(0, delta), Math.Max(0, -delta), 0);
            }
            // The shorter list must be split exactly into the equal prefix and the equal suffix;
            // repeated texts that make the two overlap, such as ["A","A"] to ["A","A","A"], are
            // refused.
            if (prefix + suffix != common) { throw Rejected("La posizione dei paragrafi inseriti o rimossi non è univoca."); }
            int newResumeIndex = resumeIndex;
            // Index 0 never shifts. An insertion or removal at or before the resume paragraph
            // moves it by delta: with resume 1 in ["A","B","C"], inserting "X" after "A" gives
            // prefix 1 and a new index of 2, which still points at "B".
            if (resumeIndex > 0 && prefix <= resumeIndex)
            {
                if (delta < 0 && resumeIndex < prefix - delta) { throw Rejected("La modifica eliminerebbe il paragrafo a cui punta la posizione di ripresa."); }
                newResumeIndex = resumeIndex + delta;
                if (newResumeIndex == 0) { throw Rejected("La modifica convertirebbe il punto di ripresa esplicito nel valore riservato alla cronologia."); }
            }
            return new(resumeIndex, newResumeIndex, prefix, 0, Math.Max(0, delta), Math.Max(0, -delta), 0);
        }
        /// <summary>
        /// Requires parts start to start+count-1 to concatenate exactly to whole, with non-empty
        /// first and last parts and every internal boundary on a text-element start.
        /// </summary>
        private static void VerifySplitOrMerge(string whole, IReadOnlyList<Paragraph> parts, int start, int count)
        {
            // Text-element starts are sorted ascending, so a negative BinarySearch result means a
            // boundary that falls inside a surrogate pair or a combining sequence.
            int[] elementStarts = StringInfo.ParseCombiningCharacters(whole);
            int position = 0;
            for (int index = start; index < start + count; index++)
            {
                string part = parts[index].Text;
                if ((part.Length == 0 && (index == start || index == start + count - 1))
                    || !whole.AsSpan(position).StartsWith(part, StringComparison.Ordinal)
                    || (position > 0 && Array.BinarySearch(elementStarts, position) < 0))
                {
                    throw Rejected("La divisione o fusione deve conservare tutto il testo, con testo agli estremi e confini tra caratteri completi.");
                }
                position += part.Length;
            }
            // All parts may match as prefixes and still leave text over, for example "ab" split
            // into just "a"; this final length check rejects that.
            if (position != whole.Length) { throw Rejected("La divisione o fusione deve conservare tutti i caratteri del paragrafo."); }
        }
    }
}
