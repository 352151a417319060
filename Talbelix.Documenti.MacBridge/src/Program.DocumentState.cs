using Talbelix.Documenti.Core;

internal static partial class Program
{
    /// <summary>
    /// The model fingerprint that every request quotes back as ExpectedModelSha256: the library's
    /// own document fingerprint, so pagination, indexes and previews refer to the same value.
    /// </summary>
    internal static string ModelHash(DocumentContent d) => DocumentContents.Fingerprint(d);

    /// <summary>
    /// True for body paragraphs inside a managed contents or index block, which only their own
    /// commands may change.
    /// </summary>
    private static bool[] Managed(DocumentContent d)
    {
        var managed = new bool[d.Paragraphs.Count];
        void Mark(int start, int count) { for (var i = Math.Max(0, start); i < Math.Min(managed.Length, start + count); i++) managed[i] = true; }
        if (DocumentEmbeddedContents.Read(d) is { } contents) Mark(contents.StartParagraphIndex, contents.ParagraphCount);
        if (DocumentEmbeddedIndex.Read(d) is { } index) Mark(index.StartParagraphIndex, index.ParagraphCount);
        return managed;
    }

    /// <summary>
    /// Body paragraphs outside managed blocks and separators (horizontal rules), where notes,
    /// images, links, fields and formatting may be attached.
    /// </summary>
    internal static bool[] NoteAnchors(DocumentContent d)
    {
        var managed = Managed(d);
        return d.Paragraphs.Select((p, i) => !managed[i] && !p.HorizontalRule).ToArray();
    }

    /// <summary>
    /// Paragraphs whose text the paragraph panel may replace: anchors holding only plain runs, so
    /// no reference, field, formula, image, note or link is lost with the old runs.
    /// </summary>
    private static bool[] BodyEditability(DocumentContent d)
    {
        var anchors = NoteAnchors(d);
        return d.Paragraphs.Select((p, i) => anchors[i] && !p.Text.Contains('\n') && !p.Text.Contains('\r') && !HasEmptyRunFormatting(p) &&
            p.EffectiveRuns.All(s => s is { Formula: null, TextField: null, NoteId: null, ImageId: null, Link: null, FieldBookmark: null })).ToArray();
    }

    /// <summary>A note or cell is edited in the panel only when its paragraphs pass the same test as an editable document.</summary>
    private static bool NoteEditable(DocumentNote note) => Editable(new DocumentContent("", "", note.Paragraphs));

    private static bool CellEditable(DocumentTableCell cell) => Editable(new DocumentContent("", "", cell.Paragraphs));

    /// <summary>A new table is anchored to the last paragraph, which must not belong to a managed block.</summary>
    private static bool CanAppendTable(DocumentContent d) => d.Paragraphs.Count == 0 || !Managed(d)[^1];

    /// <summary>The geometry of the document's initial format, in millimetres, as the page panel shows it.</summary>
    internal static Dictionary<string, string> PageSettings(DocumentContent d)
    {
        var page = d.PageLayout ?? new DocumentPageLayout();
        return new() { ["width"] = MacTextProperties.N(page.WidthMillimeters), ["height"] = MacTextProperties.N(page.HeightMillimeters), ["landscape"] = page.Landscape ? "true" : "false", ["left"] = MacTextProperties.N(page.MarginLeft), ["right"] = MacTextProperties.N(page.MarginRight), ["top"] = MacTextProperties.N(page.MarginTop), ["bottom"] = MacTextProperties.N(page.MarginBottom), ["header"] = MacTextProperties.N(page.HeaderDistance), ["footer"] = MacTextProperties.N(page.FooterDistance) };
    }

    /// <summary>
    /// Sheet 50–550 mm, margins and header/footer distances 0–500 mm; keys not sent keep their
    /// value, and headers, footers and later sections are kept by the with copy.
    /// </summary>
    internal static DocumentContent ChangePageSettings(DocumentContent d, Dictionary<string, string> settings)
    {
        var current = PageSettings(d);
        if (settings.Any(s => !current.ContainsKey(s.Key) || s.Value is null)) throw new InvalidDataException("Impostazione pagina sconosciuta.");
        string Value(string key) => settings.GetValueOrDefault(key, current[key]);
        var page = (d.PageLayout ?? new DocumentPageLayout()) with
        {
            WidthMillimeters = MacTextProperties.Number(Value("width"), 50, 550), HeightMillimeters = MacTextProperties.Number(Value("height"), 50, 550),
            Landscape = bool.TryParse(Value("landscape"), out var landscape) ? landscape : throw new InvalidDataException("Valore vero/falso non valido."),
            MarginLeft = MacTextProperties.Number(Value("left"), 0, 500), MarginRight = MacTextProperties.Number(Value("right"), 0, 500), MarginTop = MacTextProperties.Number(Value("top"), 0, 500), MarginBottom = MacTextProperties.Number(Value("bottom"), 0, 500),
            HeaderDistance = MacTextProperties.Number(Value("header"), 0, 500), FooterDistance = MacTextProperties.Number(Value("footer"), 0, 500)
        };
        DocumentPages.Validate(page);
        var result = DocumentPages.SetLayout(d, page);
        DocumentModel.Validate(result);
        return result;
    }

    private static Dictionary<string, string> Properties(DocumentContent d) => new()
    {
        ["title"] = d.Title, ["author"] = d.Author, ["language"] = d.Metadata?.Language ?? "it", ["subject"] = d.Metadata?.Subject ?? "",
        ["description"] = d.Metadata?.Description ?? "", ["publisher"] = d.Metadata?.Publisher ?? "", ["copyright"] = d.Metadata?.Copyright ?? "",
        ["keywords"] = string.Join("; ", d.Metadata?.Keywords ?? [])
    };

    /// <summary>
    /// Title, author and the public metadata; custom (private) metadata is kept. Values are one
    /// line of at most 4096 characters that XML can hold.
    /// </summary>
    private static DocumentContent ChangeProperties(DocumentContent d, Dictionary<string, string> properties)
    {
        var current = Properties(d);
        if (properties.Any(p => !current.ContainsKey(p.Key) || p.Value is null || p.Value.Length > 4096 || p.Value.IndexOfAny(['\r', '\n']) >= 0)) throw new InvalidDataException("Proprietà sconosciuta o oltre i limiti.");
        foreach (var value in properties.Values) System.Xml.XmlConvert.VerifyXmlChars(value);
        string Value(string key) => properties.GetValueOrDefault(key, current[key]);
        string? Optional(string key) => Value(key).Trim() is { Length: > 0 } text ? text : null;
        var metadata = (d.Metadata ?? new DocumentMetadata()) with
        {
            Language = Optional("language") ?? "it", Subject = Optional("subject"), Description = Optional("description"), Publisher = Optional("publisher"), Copyright = Optional("copyright"),
            Keywords = Value("keywords").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } keywords ? keywords : null
        };
        var result = d with { Title = Value("title"), Author = Value("author"), Metadata = metadata };
        DocumentModel.Validate(result);
        return result;
    }

    private static ParagraphView View(Paragraph p) => new(p.Text, (int)p.Style, (int)(p.Formatting?.Alignment ?? ParagraphAlignment.Left),
        p.EffectiveRuns.Select(r => new MacStoryRun(r.Text, r.Formatting?.Bold ?? false, r.Formatting?.Italic ?? false, r.Formatting?.Underline ?? false, r.Formatting?.FontName, r.Formatting?.FontSize, r.Formatting?.Color, r.Formatting?.Language, r.Link)).ToArray());

    /// <summary>
    /// The reply for every operation that yields a document: its snapshot and fingerprint, the
    /// editor paragraphs and the views each panel works on, with the warnings of the operation.
    /// </summary>
    private static object Describe(DocumentContent d, IEnumerable<string> warnings)
    {
        DocumentModel.Validate(d);
        return new
        {
            ok = true,
            document = new
            {
                title = d.Title, author = d.Author, snapshot = Snapshot(d), modelSha256 = ModelHash(d), editable = Editable(d),
                warnings = warnings.ToArray(),
                paragraphs = d.Paragraphs.Select(View).ToArray(),
                pageSettings = PageSettings(d), properties = Properties(d),
                noteAnchors = NoteAnchors(d), bodyEditable = BodyEditability(d),
                body = MacBodyEditing.TryView(d), formulas = MacBodyEditing.FormulaAnchors(d),
                sections = MacSections.Views(d), textProperties = MacTextProperties.Views(d), fields = MacFields.Views(d),
                notes = (d.Notes ?? []).Select(n => new { id = n.Id, endnote = n.Endnote, editable = NoteEditable(n), paragraphs = n.Paragraphs.Select(View).ToArray() }).ToArray(),
                tables = (d.Tables ?? []).Select(t => new { id = t.Id, anchorParagraphIndex = t.AnchorParagraphIndex, caption = t.Caption, firstRowHeader = t.FirstRowHeader,
                    cells = DocumentTableCellEditing.Cells(d, t.Id).Select(a => new { row = a.RowIndex, column = a.ColumnIndex, editable = CellEditable(a.Cell), paragraphs = a.Cell.Paragraphs.Select(View).ToArray() }).ToArray() }).ToArray(),
                images = (d.Images ?? []).Select(i => new { id = i.Id, mediaType = i.MediaType, altText = i.AltText, width = i.Width, height = i.Height, anchorParagraphIndex = i.AnchorParagraphIndex }).ToArray(),
                links = DocumentLinkEditing.Enumerate(d).Select((l, i) => new { index = i, location = l.Address.Description, destination = l.Destination, text = l.Text }).ToArray(),
                bookmarks = DocumentInternalLinks.Targets(d).Keys.ToArray()
            }
        };
    }
}
