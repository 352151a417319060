/*
 * Turns a DocumentContent into a styled eBiblos byte image, then proves the result by reading it
 * back. BuildFormatted first checks every paragraph and run against a narrow profile. It gives
 * character and paragraph formattings numeric IDs in first-seen order and records each run's text,
 * style ID and link. It copies the header and text prefix out of the plain writer's output, then
 * appends a font collection, a paragraph collection and one record per run. The bytes are reread
 * with EbiblosTextRecovery and every count, text, style and bibliographic field is compared before
 * the result is returned. RequireCurrent later rechecks that neither the document nor the prepared
 * bytes have changed.
 */
namespace Talbelix.Documenti.Core.Export;

using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using Import;

public static class EbiblosFormattedDocumentWriter
{
    /// <summary>
    /// Caps both the font table, including the default at ID 0, and the paragraph table, including
    /// its four seeded alignments.
    /// </summary>
    public const int MaximumFontStyles = 512;
    /// <summary>
    /// Per-paragraph run cap; the same 20,000 also bounds the total across the document through
    /// spans.
    /// </summary>
    public const int MaximumRuns = 20_000;
    /// <summary>
    /// UTF-8 without a BOM whose fallbacks throw, so an unpaired surrogate in a written line raises
    /// instead of being replaced.
    /// </summary>
    static readonly Encoding Utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
    /// <summary>
    /// Little-endian UTF-16 without a BOM that throws on invalid input; used for run text and font
    /// names.
    /// </summary>
    static readonly Encoding Utf16 = new UnicodeEncoding(false, false, true);
    /// <summary>
    /// Equal to what Normalize returns for a null or empty run formatting, so unformatted runs
    /// resolve to style ID 0.
    /// </summary>
    static readonly InlineFormatting DefaultFont = new(false, false, false, null, 10, null, null);

    /// <summary>
    /// Public entry: only alignment may vary, and bookmarks and links are rejected.
    /// </summary>
    public static EbiblosFormattedDocumentResult Prepare(DocumentContent document)
        => BuildFormatted(document, false);

    /// <summary>
    /// includeRvr lets full paragraph formatting through, encoded by ParagraphFormatCodec.
    /// includeAnchors allows one leading bookmark per paragraph and links on runs.
    /// </summary>
    internal static EbiblosFormattedDocumentResult BuildFormatted(
        DocumentContent document, bool includeRvr, bool includeAnchors = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Paragraphs is null || document.Paragraphs.Count is < 1 or > 10_000)
            throw new InvalidDataException("Il profilo eBiblos con stili richiede da uno a diecimila paragrafi.");

        // A list index is the style ID. The key pairs a font with whether the run is a link, so
        // the same font gets a second ID once it carries a link, and that entry gets a Jump
        // record.
        var fonts = new List<(InlineFormatting Font, bool Anchor)> { (DefaultFont, false) };
        var styleIds = new Dictionary<(InlineFormatting Font, bool Anchor), int> { [(DefaultFont, false)] = 0 };
        // IDs 0 to 3 are Left, Right, Center and Justify. ParagraphPayload writes its entries in
        // that same order.
        var paragraphStyles = new List<ParagraphFormatting>([
            new(ParagraphAlignment.Left), new(ParagraphAlignment.Right),
            new(ParagraphAlignment.Center), new(ParagraphAlignment.Justify)]);
        // Styles are keyed by their JSON form with ordinal comparison, so formattings that
        // serialize alike share one ID.
        var paragraphStyleIds = paragraphStyles.Select((style, i) => (global::CompoundFile.ParagraphFormatCodec.SerializeToJson(style), i))
            .ToDictionary(x => x.Item1, x => x.i, StringComparer.Ordinal);
        var paragraphs = new List<(ParagraphFormatting Style, int StyleId,
            string? Bookmark, (string Text, int StyleId, string? Link)[] Runs)>();
        long codeUnits = 0;
        // spans counts the fragments the reader should report, with an empty paragraph counting as
        // one. tabCount sums detailed tab stops over newly added styles only.
        long spans = 0, tabCount = 0;
        // Ensures bookmark names are unique across the document; its count must equal the reread
        // bookmark count.
        var anchors = new HashSet<string>(StringComparer.Ordinal);
        int links = 0;
        foreach (var paragraph in document.Paragraphs)
        {
            if (paragraph is null || paragraph.Text is null)
                throw new InvalidDataException("Paragrafo eBiblos non valido.");
            // The total is added before comparing, so the paragraph that crosses the limit fails;
            // for example 499,990 + 20 = 500,010 throws.
            if ((codeUnits += paragraph.Text.Length) > 500_000)
                throw new InvalidDataException("Il testo eBiblos supera cinquecentomila unità UTF16.");
            if (paragraph.Style != ParagraphStyle.Normal || paragraph.SectionPageLayout is not null
                || (!includeAnchors && paragraph.Bookmarks?.Count > 0)
                || paragraph.PageBreakBefore || paragraph.HorizontalRule)
                throw new InvalidDataException(
                    "Il profilo eBiblos con stili non rappresenta titoli strutturati, segnalibri, sezioni o interruzioni.");
            string? anchorName = null;
            if (includeAnchors && paragraph.Bookmarks is { Count: > 0 })
            {
                // A paragraph with bookmarks needs exactly one, readable through
                // TryReadCheckpoint, mappable to offset 0 and not seen before; anything else
                // throws rather than dropping it.
                if (paragraph.Bookmarks.Count != 1
                    || !RvfLinkRecovery.TryReadCheckpoint("0", ["0", "0"],
                        paragraph.Bookmarks, out var anchor, out _)
                    || !anchor.CanMapToParagraphStart(0)
                    || !anchors.Add(anchor.Name))
                    throw new InvalidDataException(
                        "Il profilo eBiblos richiede un solo segnalibro valido e univoco all’inizio di ciascun paragrafo. Nessun ancoraggio viene eliminato.");
                anchorName = anchor.Name;
            }
            var style = paragraph.Formatting
                ?? new ParagraphFormatting(ParagraphAlignment.Left);
            // Without RVR, clearing alignment and tab stops must leave a plain Left formatting,
            // which catches any other property. Tab lists are tested separately, so an empty list
            // passes but a non-empty one fails.
            if (!includeRvr && (!Enum.IsDefined(style.Alignment)
                || style with
            {
                Alignment = ParagraphAlignment.Left,
                TabStops = null, DetailedTabStops = null
            } != new ParagraphFormatting(ParagraphAlignment.Left)
                || style.TabStops?.Count > 0 || style.DetailedTabStops?.Count > 0))
                throw new InvalidDataException(
                    "Il profilo eBiblos con stili ammette soltanto l’allineamento del paragrafo. Rientri, spaziature, liste, tabstop e direzione richiedono un formato ricco.");
            // Without RVR only alignment is kept, so for example a Center paragraph gets the key
            // of new(Center) and reuses ID 2.
            style = includeRvr ? global::CompoundFile.ParagraphFormatCodec.NormalizeParagraph(style)
                : new(style.Alignment);
            string styleKey = global::CompoundFile.ParagraphFormatCodec.SerializeToJson(style);
            if (!paragraphStyleIds.TryGetValue(styleKey, out int paragraphStyleId))
            {
                // If the count cap is already hit, the tab total is not updated because the
                // expression short-circuits and throws anyway.
                if (paragraphStyles.Count >= MaximumFontStyles
                    || (tabCount += style.DetailedTabStops?.Count ?? 0) > 2_048)
                    throw new InvalidDataException(
                        "Troppi stili di paragrafo o tabulazioni distinte per il profilo eBiblos.");
                paragraphStyleId = paragraphStyles.Count;
                paragraphStyles.Add(style);
                paragraphStyleIds.Add(styleKey, paragraphStyleId);
            }
            var formattedRuns = paragraph.Runs
                ?? [new(paragraph.Text, null)];
            // Null runs are rejected before Sum and Concat dereference them. The length sum is a
            // cheap first check that the runs rebuild exactly the paragraph text.
            if (formattedRuns.Count > MaximumRuns
                || (spans += Math.Max(1, formattedRuns.Count)) > 20_000
                || formattedRuns.Any(x => x is null || x.Text is null)
                || formattedRuns.Sum(x => (long)x.Text.Length) != paragraph.Text.Length
                || string.Concat(formattedRuns.Select(x => x.Text)) != paragraph.Text)
                throw new InvalidDataException(
                    "Sequenze di testo incoerenti o oltre il limite complessivo di ventimila frammenti.");
            var runs = new List<(string Text, int StyleId, string? Link)>();
            // An empty run list still writes one empty run, so the reader sees the paragraph and
            // the spans count matches.
            foreach (var run in formattedRuns.Count == 0
                ? [new InlineSpan("")] : formattedRuns)
            {
                if (run.NoteId is not null || run.ImageId is not null
                    || (!includeAnchors && run.Link is not null)
                    || run.Formula is not null || run.TextField.HasValue
                    || run.FieldBookmark is not null)
                    throw new InvalidDataException(
                        "Il profilo eBiblos con stili non rappresenta oggetti, campi, formule o collegamenti. Nessun elemento viene eliminato.");
                ValidateText(run.Text);
                // Normalize throws on unsupported sizes, names, colors or languages before any
                // link is validated.
                var key = (Normalize(run.Formatting), run.Link is not null);
                if (run.Link is not null)
                {
                    DocumentLinkEditing.ValidateDestination(run.Link);
                    ValidateText(run.Link);
                    links++;
                }
                // IDs follow first appearance: runs bold, plain, bold become 1, 0, 1, because
                // plain resolves to the default.
                if (!styleIds.TryGetValue(key, out int id))
                {
                    if (fonts.Count >= MaximumFontStyles)
                        throw new InvalidDataException(
                            "Il profilo supera cinquecentododici stili di carattere, compreso quello predefinito.");
                    id = fonts.Count;
                    fonts.Add(key);
                    styleIds.Add(key, id);
                }
                runs.Add((run.Text, id, run.Link));
            }
            paragraphs.Add((style, paragraphStyleId, anchorName, runs.ToArray()));
        }

        DocumentModel.Validate(document);
        // The plain writer runs on a copy reduced to bare Normal paragraphs; its bytes provide the
        // header and bibliographic block reused below.
        var plain = EbiblosPlainDocumentWriter.Prepare(document with
        {
            Paragraphs = document.Paragraphs
                .Select(x => new Paragraph(x.Text, ParagraphStyle.Normal)).ToArray()
        });
        // The little-endian count at offset 10 is taken as the length of the block starting at
        // offset 14. That block must be followed exactly by the spacer line, or the layout is not
        // the expected one. With a count of 100, afterPlain is 14 + 100 + 10 = 124.
        int textLength = BinaryPrimitives.ReadInt32LittleEndian(
            plain.Bytes.AsSpan(10, 4));
        byte[] spacer = Utf8.GetBytes("-8 1 3 2\r\n");
        int afterPlain = checked(14 + textLength + spacer.Length);
        if (!plain.Bytes.AsSpan(14 + textLength, spacer.Length).SequenceEqual(spacer))
            throw new InvalidDataException("Intestazione RVF di base diversa dal profilo verificato.");
        using var output = new MemoryStream();
        output.Write(plain.Bytes.AsSpan(0, afterPlain));
        WriteHead(1, FontPayload(fonts), output);
        // Family 1 holds fonts and family 2 holds paragraphs. Without RVR the fixed four-alignment
        // payload is written, and the reread ParagraphStylesDecoded check must still match
        // paragraphStyles.Count.
        WriteHead(2, includeRvr ? global::CompoundFile.ParagraphFormatCodec.EncodeParagraphs(paragraphStyles)
            : ParagraphPayload(), output);
        foreach (var paragraph in paragraphs)
        {
            int paragraphStyleId = paragraph.StyleId;
            // The bookmark line goes ahead of the paragraph's first run record.
            if (paragraph.Bookmark is not null)
            {
                Write("-2 1 0 0 0 0 0 0\r\n" + paragraph.Bookmark + "\r\n",
                    output);
            }
            for (int run = 0; run < paragraph.Runs.Length; run++)
            {
                var entry = paragraph.Runs[run];
                // Only the first run carries the paragraph style ID and 8; later runs carry -1 and
                // 9. For paragraph style 2 with run IDs 1 and 0, the lines begin "1 1 2 8 0" and
                // "0 1 -1 9 0".
                Write($"{entry.StyleId} 1 {(run == 0 ? paragraphStyleId : -1)} {(run == 0 ? 8 : 9)} 0 {RvfLinkRecovery.EncodeTagToken(entry.Link)}\r\n", output);
                output.Write(Utf16.GetBytes(entry.Text));
                // A fixed two-byte trailer follows each run's text.
                output.Write([0x29, 0x20]);
            }
        }
        // Output is capped at 32 MiB (33,554,432 bytes).
        if (output.Length > 33_554_432)
            throw new InvalidDataException("Documento eBiblos oltre il limite del formato.");
        byte[] bytes = output.ToArray();
        // The reread must match in every count: paragraphs, fragments, links, bookmarks and both
        // style tables. It must also report no issues, unresolved references or omitted items.
        var reread = EbiblosTextRecovery.FromBytes(bytes, true);
        if (reread.Document.Paragraphs.Count != paragraphs.Count
            || reread.TextFragments != spans
            || reread.Issues.Count != 0
            || reread.RecoveredLinks != links
            || reread.RecoveredBookmarks != anchors.Count
            || reread.UnresolvedTags != 0
            || reread.OmittedRecordTypes.Count != 0
            || reread.Formatting is not { } rereadFormatting
            || rereadFormatting.UnresolvedTextReferences != 0
            || rereadFormatting.UnresolvedParagraphReferences != 0
            || rereadFormatting.OmittedProperties.Count != 0
            || rereadFormatting.TextStylesDecoded != fonts.Count
            || rereadFormatting.ParagraphStylesDecoded != paragraphStyles.Count)
            throw new InvalidDataException(
                "La rilettura degli stili eBiblos non supera la verifica completa.");
        for (int i = 0; i < paragraphs.Count; i++)
        {
            var actual = reread.Document.Paragraphs[i];
            var expected = paragraphs[i];
            // Paragraphs are compared by text against the source, by formatting JSON against the
            // stored style, and by run count and bookmark list.
            if (actual.Text != document.Paragraphs[i].Text
                || actual.Style != ParagraphStyle.Normal
                || global::CompoundFile.ParagraphFormatCodec.SerializeToJson(actual.Formatting ?? new(ParagraphAlignment.Left)) != global::CompoundFile.ParagraphFormatCodec.SerializeToJson(expected.Style)
                || actual.Runs?.Count != expected.Runs.Length
                || !(actual.Bookmarks ?? []).SequenceEqual(
                    expected.Bookmark is null ? [] : [expected.Bookmark]))
                throw new InvalidDataException(
                    "Paragrafo eBiblos riletto non equivalente.");
            for (int run = 0; run < expected.Runs.Length; run++)
                if (actual.Runs[run].Text != expected.Runs[run].Text
                    // The reader leaves the omitted default size unset; it stands for 10 points.
                    || (actual.Runs[run].Formatting is { } font ? font with { FontSize = font.FontSize ?? 10 } : null) != fonts[expected.Runs[run].StyleId].Font
                    || actual.Runs[run].Link != expected.Runs[run].Link)
                    throw new InvalidDataException("Testo o font eBiblos riletto non equivalente.");
        }
        // Title and author are compared with the source document; the other fields are compared
        // with what the plain writer's own reread produced.
        var metadata = reread.Document.Metadata;
        var source = plain.Recovery.Document.Metadata;
        if (reread.Document.Title != document.Title
            || reread.Document.Author != document.Author
            || metadata?.Language != source?.Language
            || metadata?.Subject != source?.Subject
            || metadata?.Description != source?.Description
            || metadata?.Publisher != source?.Publisher
            || metadata?.Copyright != source?.Copyright)
            throw new InvalidDataException(
                "Bibliografia eBiblos riletta non equivalente.");
        EbiblosRecoveryLedgerService.Validate(reread.Document, reread.Ledger);
        // Holds the bytes, the input fingerprint for RequireCurrent, the hex SHA-256 of the bytes,
        // counts from the plain writer, the font count and the reread.
        return new(
            bytes, DocumentContents.Fingerprint(document),
            Convert.ToHexString(SHA256.HashData(bytes)),
            paragraphs.Count, plain.TextUnits, plain.BibliographicFields,
            fonts.Count, reread);
    }

    /// <summary>
    /// Call before saving: it recomputes the document fingerprint and the byte hash. It throws if
    /// either differs from the prepared values or the bytes are null, and the null check comes
    /// before hashing.
    /// </summary>
    public static void RequireCurrent(
        DocumentContent document, EbiblosFormattedDocumentResult prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        if (DocumentContents.Fingerprint(document) != prepared.InputFingerprint
            || prepared.Bytes is null
            || Convert.ToHexString(SHA256.HashData(prepared.Bytes)) != prepared.ResultSha256)
            throw new InvalidDataException(
                "Il documento o la copia preparata sono cambiati. Ripetere la preparazione prima di salvare.");
    }

    /// <summary>
    /// Makes the size explicit, so a null size and 10 give the same style key. Sizes must be
    /// finite, above 0, at most 1000 and in half points: 10.5 passes because 21 is whole, and 10.25
    /// fails because 20.5 is not.
    /// </summary>
    static InlineFormatting Normalize(InlineFormatting? value)
    {
        value ??= new(false, false, false, null, null, null, null);
        double size = value.FontSize ?? 10;
        if (!double.IsFinite(size) || size <= 0 || size > 1000
            || size * 2 != Math.Truncate(size * 2))
            throw new InvalidDataException(
                "Il profilo eBiblos richiede dimensioni positive a mezzi punti, fino a mille punti.");
        string? fontName = value.FontName;
        if (fontName is not null)
        {
            // Names must be 1 to 200 UTF-16 units and not whitespace only.
            if (fontName.Length is < 1 or > 200 || string.IsNullOrWhiteSpace(fontName))
                throw new InvalidDataException(
                    "Nome del carattere vuoto o oltre duecento unità.");
            ValidateText(fontName);
        }
        string? color = value.Color;
        // Only uppercase #RRGGBB passes; "#ff8000" is rejected.
        if (color is not null && !Regex.IsMatch(
            color, "^#[0-9A-F]{6}$", RegexOptions.CultureInvariant))
            throw new InvalidDataException(
                "Colore eBiblos richiesto nel formato canonico #RRGGBB maiuscolo.");
        string? language = value.Language;
        if (language is not null)
            try
            {
                var culture = CultureInfo.GetCultureInfo(language);
                // FontPayload stores only the LCID, so the name must match a culture
                // case-insensitively and its LCID must map back to that same name. The canonical
                // casing is kept, for example "it-it" becomes "it-IT".
                if (culture.Name.Length == 0
                    || !string.Equals(culture.Name, language, StringComparison.OrdinalIgnoreCase)
                    || culture.LCID is < 1 or > ushort.MaxValue
                    || CultureInfo.GetCultureInfo(culture.LCID).Name != culture.Name)
                    throw new InvalidDataException(
                        "Lingua del testo non rappresentabile da un LCID esatto.");
                language = culture.Name;
            }
            catch (CultureNotFoundException ex)
            {
                throw new InvalidDataException(
                    "Lingua del testo non riconosciuta.", ex);
            }
        return value with { FontSize = size, Language = language };
    }

    /// <summary>
    /// Writes one entry per font in ID order, with each property as a length-prefixed name record
    /// followed by its value.
    /// </summary>
    static byte[] FontPayload(
        IEnumerable<(InlineFormatting Font, bool Anchor)> fonts)
    {
        using var output = new MemoryStream();
        output.WriteByte(14);
        Span<byte> buffer = stackalloc byte[4];
        foreach (var (font, anchor) in fonts)
        {
            output.WriteByte(1);
            if (anchor)
            {
                Record("Jump", output);
                output.WriteByte(9);
            }
            if (font.FontName is string fontName)
            {
                Record("FontName", output);
                output.WriteByte(0x12);
                // The length is counted in UTF-16 units; "Arial" writes 5, then 10 bytes.
                BinaryPrimitives.WriteInt32LittleEndian(buffer, fontName.Length);
                output.Write(buffer);
                output.Write(Utf16.GetBytes(fontName));
            }
            // Style flags are written as name records and closed by a zero byte.
            if (font.Bold || font.Italic || font.Underline)
            {
                Record("Style", output);
                output.WriteByte(0x0B);
                if (font.Bold) Record("fsBold", output);
                if (font.Italic) Record("fsItalic", output);
                if (font.Underline) Record("fsUnderline", output);
                output.WriteByte(0);
            }
            // Size 10 is omitted; other sizes are stored in half points, so 10.5 gives 21, which
            // is exact because Normalize allows only half points.
            if ((font.FontSize ?? 10) != 10)
                Number("SizeDouble", checked((int)Math.Truncate((font.FontSize ?? 10) * 2)), output);
            if (font.Color is string color)
            {
                int rgb = int.Parse(color.AsSpan(1), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture);
                // Swaps the red and blue bytes: "#FF8000" parses to 0xFF8000 and is stored as
                // 0x0080FF.
                Number("Color", ((rgb & 0x0000FF) << 16) | (rgb & 0x00FF00) | ((rgb >> 16) & 0x0000FF),
                    output);
            }
            if (font.Language is string language)
                Number("Language", CultureInfo.GetCultureInfo(language).LCID, output);
            output.WriteByte(0);
        }
        output.WriteByte(0);
        return output.ToArray();
    }

    /// <summary>
    /// Writes the four seeded alignments in ID order. The 0x09 byte equals the length of
    /// "Alignment", the same layout Record produces.
    /// </summary>
    static byte[] ParagraphPayload()
    {
        using var output = new MemoryStream();
        output.WriteByte(14);
        foreach (string name in new[] { "rvaLeft", "rvaRight", "rvaCenter", "rvaJustify" })
        {
            output.WriteByte(1);
            output.WriteByte(0x09);
            output.Write(Encoding.ASCII.GetBytes("Alignment"));
            output.WriteByte(7);
            output.WriteByte(checked((byte)name.Length));
            output.Write(Encoding.ASCII.GetBytes(name));
            output.WriteByte(0);
        }
        output.WriteByte(0);
        return output.ToArray();
    }

    /// <summary>
    /// Rejects characters XML does not allow, such as most control characters and unpaired
    /// surrogates, and rethrows as InvalidDataException.
    /// </summary>
    static void ValidateText(string value)
    {
        try { XmlConvert.VerifyXmlChars(value); }
        catch (XmlException ex)
        {
            throw new InvalidDataException(
                "Unicode del testo o del carattere non esportabile.", ex);
        }
    }

    static void Write(string text, MemoryStream output)
        => output.Write(Utf8.GetBytes(text));

    /// <summary>
    /// Writes a header line naming the family, a BodyStyle line, then the payload's 32-bit
    /// little-endian length and the payload itself, up to 2 MiB.
    /// </summary>
    static void WriteHead(int family, byte[] payload, MemoryStream output)
    {
        if (payload.Length > 0x200000)
            throw new InvalidDataException(
                "Collezione di stile oltre il limite del profilo.");
        Write($"-9 2 0 0 2 0 {family}\r\nBodyStyle\r\n", output);
        Span<byte> size = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(size, payload.Length);
        output.Write(size);
        output.Write(payload);
    }

    /// <summary>
    /// One length byte, then ASCII; the checked cast throws for names over 255 characters.
    /// </summary>
    static void Record(string name, MemoryStream output)
    { output.WriteByte(checked((byte)name.Length)); output.Write(Encoding.ASCII.GetBytes(name)); }

    /// <summary>
    /// Numeric properties share this layout: the name record, a fixed marker byte, then four
    /// little-endian bytes, so SizeDouble 21 ends in 15 00 00 00.
    /// </summary>
    static void Number(string name, int value, MemoryStream output)
    {
        Record(name, output);
        output.WriteByte(4);
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        output.Write(buffer);
    }
}
