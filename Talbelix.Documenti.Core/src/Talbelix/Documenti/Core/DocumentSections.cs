/*
 * Treats a section break as a paragraph, other than the first, that carries a SectionPageLayout.
 * The first section uses the document's PageLayout or a built-in default layout. Ranges and
 * LayoutAt derive section extents and layouts from the paragraph list. ValidateSectionStarts and
 * ValidateSectionPages enforce position, consistency and size limits. Edits are two-step: Preview
 * builds a changed copy held as JSON with a human-readable description, and Apply returns that
 * copy only if the current document still has the fingerprint taken at preview time.
 */
using System.Text.Json;

namespace Talbelix.Documenti.Core;

/// <summary>
/// EndParagraphIndex is exclusive: it is the index of the next break, or the paragraph count for
/// the last section.
/// </summary>
public sealed record DocumentSectionRange(int StartParagraphIndex, int EndParagraphIndex, DocumentPageLayout Layout);

/// <summary>Copia puramente elettronica della struttura che sarà promossa, lasciando il documento corrente invariato; fino a64MiB.</summary>
public sealed class DocumentSectionPreview
{
    /// <summary>
    /// The result is kept as serialized UTF-8 JSON, so each CreateCopy call deserializes a new
    /// object that is independent of the others. The limit of 67108864 bytes is 64 MiB.
    /// </summary>
    private readonly byte[] _result;
    public string DocumentSha256 { get; }
    public string Description { get; }
    internal DocumentSectionPreview(DocumentContent source, DocumentContent result, string description)
    {
        // The source fingerprint is captured at construction; Apply compares it against the
        // document as it is when the edit is applied.
        DocumentSha256 = DocumentContents.Fingerprint(source); Description = description; _result = JsonSerializer.SerializeToUtf8Bytes(result);
        if (_result.Length > 67108864) throw new InvalidDataException("Anteprima delle sezioni oltre64MiB: suddividere il documento.");
    }
    /// <summary>Ricostruisce una copia completamente autonoma per eventuale applicazione con conferma umana.</summary>
    public DocumentContent CreateCopy() => JsonSerializer.Deserialize<DocumentContent>(_result) ?? throw new InvalidDataException("Anteprima delle sezioni non leggibile.");
}

/// <summary>Modella un nuovo inizio di sezione come un paragrafo con impostazioni di pagina: il testo e gli oggetti restano invariati.</summary>
public static class DocumentSections
{
    public const int MaximumSections = 128;
    public const int MaximumTotalStoryCharacters = 262144;
    public const int MaximumTotalRichRuns = 16384;
    /// <summary>
    /// A null paragraph list or null entries count as having no sections rather than throwing.
    /// </summary>
    public static bool HasSections(DocumentContent source) { ArgumentNullException.ThrowIfNull(source); return source.Paragraphs?.Any(static paragraph => paragraph?.SectionPageLayout is not null) == true; }
    internal static void ValidateSectionPages(IEnumerable<DocumentPageLayout> layouts)
    {
        DocumentPageLayout? reference = null; var sections = 0; long characters = 0; long rich = 0;
        foreach (var layout in layouts) { if (++sections > MaximumSections) throw new InvalidDataException("Documento oltre128sezioni di pagina."); DocumentPages.Validate(layout);
            // The first layout enumerated becomes the reference. Every later section must match
            // its mirror-margin and even-page settings.
            reference ??= layout; if (layout.MirrorMargins != reference.MirrorMargins || layout.DifferentEvenPages != reference.DifferentEvenPages) throw new InvalidDataException("Margini speculari e varianti pari sono impostazioni dell'intero documento: usare gli stessi valori in tutte le sezioni.");
            // The character and run totals accumulate across all sections, not per section. A
            // story without rich paragraphs counts its Template length as characters and
            // contributes zero runs.
            foreach (var story in DocumentPages.Stories(layout).Where(static story => story is not null)) { characters += story.RichParagraphs?.Sum(static paragraph => (long)paragraph.Text.Length) ?? story.Template.Length; rich += story.RichParagraphs?.Sum(static paragraph => (long)paragraph.EffectiveRuns.Count) ?? 0;
                if (characters > MaximumTotalStoryCharacters || rich > MaximumTotalRichRuns) throw new InvalidDataException("Testate delle sezioni oltre il budget complessivo di caratteri o segmenti."); }
        }
    }
    internal static void ValidateSectionStarts(DocumentContent source)
    {
        // Ranges and LayoutAt start scanning at paragraph 1, so a layout on paragraph 0 would be
        // ignored. It is rejected here instead.
        if (source.Paragraphs.Count > 0 && source.Paragraphs[0].SectionPageLayout is not null) throw new InvalidDataException("La prima sezione usa le impostazioni di pagina del documento; un nuovo inizio richiede un paragrafo successivo.");
        // The document layout, or the default, is listed first. It therefore counts toward the
        // 128-section limit and becomes the reference for the mirror and even-page checks.
        ValidateSectionPages(new[] { source.PageLayout ?? new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10, false, false, null, null, null, null, null, null) }.Concat(source.Paragraphs.Where(static paragraph => paragraph.SectionPageLayout is not null).Select(static paragraph => paragraph.SectionPageLayout!)));
    }
    public static IReadOnlyList<DocumentSectionRange> Ranges(DocumentContent source)
    {
        DocumentModel.Validate(source); var result = new List<DocumentSectionRange>(); var start = 0; var current = source.PageLayout ?? new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10, false, false, null, null, null, null, null, null);
        // Example: five paragraphs with breaks at 2 and 4 give ranges [0,2), [2,4) and [4,5), each
        // paired with the layout in force before its break.
        for (var index = 1; index < source.Paragraphs.Count; index++) { var layout = source.Paragraphs[index].SectionPageLayout; if (layout is null) continue; result.Add(new(start, index, current)); start = index; current = layout; }
        // The final range is always added, so an empty paragraph list still yields one range [0,0)
        // with the document layout.
        result.Add(new(start, source.Paragraphs.Count, current)); return result.AsReadOnly();
    }
    public static DocumentPageLayout LayoutAt(DocumentContent source, int paragraphIndex)
    { DocumentModel.Validate(source); if (paragraphIndex < 0 || paragraphIndex >= source.Paragraphs.Count) throw new ArgumentOutOfRangeException(nameof(paragraphIndex)); var result = source.PageLayout ?? new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10, false, false, null, null, null, null, null, null); for (var index = 1; index <= paragraphIndex; index++) { var layout = source.Paragraphs[index].SectionPageLayout; if (layout is not null) result = layout; } return result; }
    public static IReadOnlyList<string> DescribeLayout(DocumentPageLayout layout) => DescribeLayoutParagraphs(layout).Select(static paragraph => paragraph.Text).ToArray();

    /// <summary>Anteprima testuale del formato, dei margini e delle testate della sezione.</summary>
    internal static IReadOnlyList<Paragraph> DescribeLayoutParagraphs(DocumentPageLayout layout)
    {
        DocumentPages.Validate(layout);
        // The first paragraph summarises size and margins, and the reading paragraphs for the
        // layout follow it.
        return [new Paragraph($"Formato della sezione: {FormatMillimetres(layout.PhysicalWidth)} per {FormatMillimetres(layout.PhysicalHeight)} millimetri. Margini sinistro, superiore, destro, inferiore: {FormatMillimetres(layout.MarginLeft)}, {FormatMillimetres(layout.MarginTop)}, {FormatMillimetres(layout.MarginRight)}, {FormatMillimetres(layout.MarginBottom)} millimetri.", ParagraphStyle.Normal), .. DocumentPages.BuildReadingParagraphs(layout)];
    }
    public static DocumentSectionPreview Preview(DocumentContent source, int paragraphIndex, DocumentPageLayout? layout)
    {
        // Index 0 is refused because the first section always takes the document-level layout.
        DocumentModel.Validate(source); if (paragraphIndex < 1 || paragraphIndex >= source.Paragraphs.Count) throw new ArgumentOutOfRangeException(nameof(paragraphIndex), "Scegliere un paragrafo del corpo successivo al primo.");
        // The paragraph array is copied before the change, so the source keeps its paragraphs. A
        // null layout removes the break at that paragraph.
        var updated = source.Paragraphs.ToArray(); updated[paragraphIndex] = updated[paragraphIndex] with { SectionPageLayout = layout };
        var result = source with { Paragraphs = updated }; DocumentModel.Validate(result);
        // The description reports the paragraph number 1-based, so index 2 appears as paragraph 3.
        var description = $"{(layout is null ? "Rimozione dell'inizio di sezione" : "Nuova sezione su pagina successiva")} prima del paragrafo {paragraphIndex + 1}.\n{(layout is null ? "Il paragrafo continua nella sezione precedente.\n" : string.Join("\n", DescribeLayout(layout)) + "\n")}Testo, oggetti e altre sezioni restano conservati. La modifica si applica a una nuova copia. Le pagine e gli indici della sorgente diventano obsoleti e vanno ricalcolati.";
        return new(source, result, description);
    }
    public static DocumentContent Apply(DocumentContent current, DocumentSectionPreview preview)
    {
        // A fingerprint mismatch means the document changed after the preview was built, so the
        // stored copy would overwrite those changes.
        ArgumentNullException.ThrowIfNull(preview); if (DocumentContents.Fingerprint(current) != preview.DocumentSha256) throw new InvalidDataException("Il documento è cambiato dopo l'anteprima delle sezioni: ripetere la modifica.");
        // The deserialized copy is validated again before it is returned to the caller.
        var result = preview.CreateCopy(); DocumentModel.Validate(result); return result;
    }

    internal static DocumentContent WithFirstSectionLayout(DocumentContent source, DocumentPageLayout? layout)
    {
        // When sections exist, each section layout takes its mirror-margin and even-page values
        // from the new first layout, keeping the consistency rule of ValidateSectionPages. With a
        // null layout, these values come from the default while PageLayout itself becomes null.
        DocumentModel.Validate(source); if (layout is not null) DocumentPages.Validate(layout); var first = layout ?? new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10, false, false, null, null, null, null, null, null); IReadOnlyList<Paragraph> paragraphs = HasSections(source) ? source.Paragraphs.Select(paragraph => paragraph.SectionPageLayout is { } sectionLayout ? paragraph with { SectionPageLayout = sectionLayout with { MirrorMargins = first.MirrorMargins, DifferentEvenPages = first.DifferentEvenPages } } : paragraph).ToArray() : source.Paragraphs;
        var result = source with { PageLayout = layout, Paragraphs = paragraphs }; DocumentModel.Validate(result); return result;
    }
    /// <summary>
    /// Up to two decimals in invariant culture: 210 gives "210", and 20.456 gives "20.46".
    /// </summary>
    internal static string FormatMillimetres(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
