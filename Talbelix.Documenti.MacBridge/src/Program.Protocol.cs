/*
 * Runs the engine's request loop over standard input and output. Each frame is a 4-byte
 * little-endian length followed by a JSON body. ServePipe decodes each body into a Request with
 * the camel-case, case-insensitive Json options, passes it to Handle and frames whatever it
 * returns. A failed request comes back as an Ok=false object, so the loop keeps serving. Documents
 * cross the boundary as Base64 TADOC snapshots through Snapshot and ReadSnapshot, and
 * ParseParagraphs rebuilds paragraphs from their views after checking style, alignment and run
 * text.
 */
using System.Buffers.Binary;
using System.Text.Encodings.Web;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

internal static partial class Program
{
    /// <summary>
    /// Same naming and case-insensitive reading as Json, but the relaxed encoder writes most
    /// non-ASCII text, such as accented letters, as-is rather than as escape sequences.
    /// </summary>
    private static readonly JsonSerializerOptions BatchJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    /// <summary>
    /// Reads properties regardless of case and writes them camel-cased; ServePipe uses it for every
    /// request and response frame.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
    private sealed partial record Request(string Operation, string? Format = null, string? Data = null, string? Snapshot = null, bool PreserveOriginal = false, string? Title = null, string? Author = null, ParagraphView[]? Paragraphs = null, string? ExpectedModelSha256 = null, string? TableId = null, int Row = 0, int Column = 0, int Rows = 2, int Columns = 2, int ParagraphIndex = -1, string? Command = null, string? Caption = null, bool FirstRowHeader = false, string? NoteId = null, bool Endnote = false, int OccurrenceIndex = -1, string? Destination = null, bool AllIdentical = false, string? Text = null, string? Bookmark = null, string? ImageId = null, string? AltText = null, double? Width = null, double? Height = null, Dictionary<string, string>? Properties = null, Dictionary<string, string>? PageSettings = null, MacBrailleOptions? BrailleOptions = null, MacTextReviewSpec? TextReview = null, string? OtherText = null, MacSectionEdit? SectionEdit = null, MacTextPropertyEdit? TextProperties = null, string? OcrReport = null, MacFieldEdit? FieldEdit = null, MacPhysicalPageMap? PageMap = null, MacIndexSpec? IndexSpec = null, DocumentIndexOccurrencePage[]? OccurrencePages = null, MacReadyOptions? ReadyOptions = null, MacBodyEdit? BodyEdit = null, MacMathOptions? MathOptions = null, MacTactileEdit? TactileEdit = null, MacRasterSpec? RasterSpec = null, MacPrinterSpec? PrinterSpec = null, MacAudioSpec? AudioSpec = null, MacDaisySpec? DaisySpec = null, MacEbiblosSpec? EbiblosSpec = null, MacTextTransformSpec? TransformSpec = null, MacBatchSpec? BatchSpec = null, MacChordEvent[]? ChordEvents = null, LibLouisConfiguration? RuntimeBrailleConfiguration = null, MacReadingCopySpec? ReadingCopySpec = null, string? CodTableData = null, MacBookletOptions? BookletOptions = null, int? VolumePageLimit = null, bool VolumeIncludePef = false, bool VolumeFrontMatter = false, MacPefPart? PefPart = null, MacReadyProofInput? ReadyProofInput = null, string? MusicPartId = null, int CoverSheetCount = 1, WebelSparshaSource? WebelSource = null);

    /// <summary>
    /// Converts the views in order; any invalid view throws and aborts the whole array, so no
    /// partial result is returned.
    /// </summary>
    private static Paragraph[] ParseParagraphs(ParagraphView[] values) => values.Select(p =>
    {
        // Style must lie in 0..9 and alignment in 0..3 before the casts below, because casting an
        // out-of-range int to an enum does not fail by itself.
        if (p.Style is < 0 or > 9 || p.Alignment is < 0 or > 3) throw new InvalidDataException("Stile non valido.");
        var spans = p.Runs.Select(s => new InlineSpan(s.Text, new(s.Bold, s.Italic, s.Underline, s.FontName, s.FontSize, s.Color, s.Language)))
            .ToArray();
        // Runs must cover the paragraph text exactly. Runs "Ciao " and "mondo" match the text
        // "Ciao mondo", while a missing or extra character throws.
        if (string.Concat(spans.Select(s => s.Text)) != p.Text)
            throw new InvalidDataException("Il testo degli intervalli non coincide con il paragrafo.");
        return new Paragraph(p.Text, (ParagraphStyle)p.Style) { Runs = spans, Formatting = new(Alignment: (ParagraphAlignment)p.Alignment) };
    }).ToArray();

    /// <summary>
    /// True only for an empty paragraph whose runs carry non-default formatting, which plain text
    /// could not keep.
    /// </summary>
    private static bool HasEmptyRunFormatting(Paragraph p) =>
        p.Text.Length == 0 && p.Runs is { } runs && runs.Any(r => r.Formatting is { } f && f != new InlineFormatting());

    /// <summary>
    /// True only for plain paragraphs. The document must have no tables, images, notes or custom
    /// metadata; a null count and a zero count both pass. Each paragraph must be single-line, with
    /// no section layout, bookmarks, page break, rule, formatting beyond alignment, or runs holding
    /// formulas, fields, notes, images, links or field bookmarks.
    /// </summary>
    private static bool Editable(DocumentContent d) => d.Tables?.Count is not > 0 && d.Images?.Count is not > 0 && d.Notes?.Count is not > 0 && d.Metadata?.Custom?.Count is not > 0 &&
        d.Paragraphs.All(p => !p.Text.Contains('\n') && !p.Text.Contains('\r') && !HasEmptyRunFormatting(p) && p.SectionPageLayout is null &&
            p.Bookmarks?.Count is not > 0 && !p.PageBreakBefore && !p.HorizontalRule &&
            (p.Formatting is null || p.Formatting == new ParagraphFormatting(p.Formatting.Alignment)) &&
            p.EffectiveRuns.All(s => s is { Formula: null, TextField: null, NoteId: null, ImageId: null, Link: null, FieldBookmark: null }));

    internal static string Snapshot(DocumentContent d)
    {
        using var stream = new MemoryStream(); RichDocumentFormats.ExportTadoc(d, stream);
        // The cap is 32 × 1024 × 1024 = 33,554,432 bytes of TADOC, checked before Base64 encoding,
        // which grows the text by about a third.
        if (stream.Length > 32 * 1024 * 1024)
            throw new InvalidDataException("Il risultato supera32MiB e non potrebbe essere riaperto. Revisione non applicata.");
        return Convert.ToBase64String(stream.ToArray());
    }
    /// <summary>
    /// Inverse of Snapshot; malformed Base64 throws before any import is attempted.
    /// </summary>
    private static DocumentContent ReadSnapshot(string data)
    {
        using var stream = new MemoryStream(Convert.FromBase64String(data), false);
        return RichDocumentFormats.ImportTadoc(stream).Document;
    }
    /// <summary>
    /// Returns 0 when input ends cleanly between frames and 1 after a framing or stream error; an
    /// error while handling one request does not end the loop.
    /// </summary>
    private static int ServePipe()
    {
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        try
        {
            var head = new byte[4];
            while (true)
            {
                // Reading one byte first tells a clean end of input, where no frame has started,
                // apart from a truncated header, which ReadExactly reports as an error.
                int first = input.ReadByte();
                if (first < 0) return 0;
                head[0] = (byte)first;
                input.ReadExactly(head.AsSpan(1));
                int length = BinaryPrimitives.ReadInt32LittleEndian(head);
                // A zero, negative or oversized length ends the session, since the stream can no
                // longer be realigned to frame boundaries.
                if (length < 1 || length > Limit) throw new InvalidDataException("Frame del motore fuori limite.");
                var payload = new byte[length]; input.ReadExactly(payload);
                // A JSON null body becomes an error. Any exception here except out-of-memory is
                // sent back as Ok=false, and the next frame is read.
                try { Write(Handle(JsonSerializer.Deserialize<Request>(payload, Json) ?? throw new InvalidDataException("Richiesta assente."))); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { Write(new { Ok = false, Error = exception.Message }); }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The IOException is swallowed if output is already broken, leaving the exit code as
            // the only failure signal.
            try { Write(new { Ok = false, Error = exception.Message }); } catch (IOException) { }
            return 1;
        }

        // Writes the length header and then the body, and flushes so the reader gets each response
        // at once.
        void Write(object response)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(response, Json);
            // An oversized response is replaced by a short error, so no frame exceeds the same
            // limit that is applied to input.
            if (payload.Length > Limit) payload = JsonSerializer.SerializeToUtf8Bytes(new { Ok = false, Error = "Risposta del motore oltre64MiB." }, Json);
            Span<byte> head = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(head, payload.Length);
            output.Write(head); output.Write(payload); output.Flush();
        }
    }

    /// <summary>
    /// Cuts text to 200,000 UTF-16 units and appends a note. If unit 199,999 is a high surrogate,
    /// the cut moves back to 199,999 units so that a surrogate pair is never split. Shorter text is
    /// returned unchanged.
    /// </summary>
    internal static string PreviewText(string t) => t.Length > 200_000 ? t[..(char.IsHighSurrogate(t[199_999]) ? 199_999 : 200_000)] + "\n[Anteprima limitata a200000 unità. Il piano conserva il testo completo.]" : t;
}
