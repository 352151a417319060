/*
 * Validates header and footer layouts, converts plain templates into rich single-paragraph
 * stories, and fills page-number and page-count markers for a given page. Validate checks sheet
 * geometry and then each of the six stories: rich ones go through ValidateRich, plain ones through
 * length, alignment, XML-character and formatting checks. ValidateRich checks each run's
 * formatting by passing it back into Validate inside a synthetic A4 layout. Tokens splits a
 * template into literals and "{pagina}"/"{pagine}" fields; Expand and ToRichStory build on it.
 * ResolveForSection picks the variant for a page and expands it, and BuildReadingParagraphs
 * produces labelled descriptions of every non-empty story.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using CompoundFile;
namespace Talbelix.Documenti.Core;

/// <summary>Validation, token parsing and expansion for page stories.</summary>
public static class DocumentPages
{
    /// <summary>
    /// Caps a plain template's length, and also the summed Text length of all paragraphs in one
    /// rich story.
    /// </summary>
    public const int MaximumTemplateCharacters = 4096;
    /// <summary>
    /// Exclusive upper bound for page indexes and inclusive bound for page counts in every range
    /// check below.
    /// </summary>
    public const int MaximumPageCount = 100000;
    public const int MaximumRichParagraphs = 128;
    /// <summary>
    /// Caps runs per paragraph, the running total of runs across a whole rich story, and the number
    /// of field references.
    /// </summary>
    public const int MaximumRichRuns = 1024;
    public const int MaximumRichLinkCharacters = 4096;
    /// <summary>
    /// Limit on the summed length of all link destinations in one rich story, counted across
    /// paragraphs.
    /// </summary>
    public const int MaximumRichLinkTotalCharacters = 65536;

    /// <summary>
    /// Mirroring swaps left and right only for odd zero-based indexes, which are the 2nd, 4th…
    /// pages. For example, left 30 and right 20 with pageIndex 1 give left 20 and right 30.
    /// </summary>
    public static DocumentPageMargins Margins(DocumentPageLayout layout, int pageIndex)
    {
        Validate(layout);
        if (pageIndex < 0 || pageIndex >= MaximumPageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        var mirrored = layout.MirrorMargins && pageIndex % 2 == 1;
        return new(
            mirrored ? layout.MarginRight : layout.MarginLeft,
            mirrored ? layout.MarginLeft : layout.MarginRight,
            layout.MarginTop,
            layout.MarginBottom);
    }

    /// <summary>
    /// Returns nothing on success and throws InvalidDataException on the first rule that fails;
    /// null stories are allowed.
    /// </summary>
    public static void Validate(DocumentPageLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // NaN, infinity and negatives fail first. The body check uses PhysicalWidth/PhysicalHeight
        // rather than the raw sizes. For example, PhysicalWidth 210 with side margins 100 and 95
        // leaves 15, which is below 20 and rejected.
        var invalidGeometry = new[]
                    {
                        layout.WidthMillimeters,
                        layout.HeightMillimeters,
                        layout.MarginLeft,
                        layout.MarginTop,
                        layout.MarginRight,
                        layout.MarginBottom,
                        layout.HeaderDistance,
                        layout.FooterDistance
                    }.Any(static value => !double.IsFinite(value) || value < 0)
                    || layout.WidthMillimeters is < 50 or > 550
                    || layout.HeightMillimeters is < 50 or > 550
                    || layout.PhysicalWidth - layout.MarginLeft - layout.MarginRight < 20
                    || layout.PhysicalHeight - layout.MarginTop - layout.MarginBottom < 20
                    || layout.HeaderDistance > layout.MarginTop
                    || layout.FooterDistance > layout.MarginBottom;
        if (invalidGeometry)
            throw new InvalidDataException("Formato o margini di pagina non validi: foglio da 50 a 550 mm, corpo di almeno 20 mm e testate entro i margini.");
        foreach (var text in Stories(layout))
        {
            if (text is null) continue;
            // Rich stories skip every plain-template check here; ValidateRich instead requires
            // their plain fields to hold defaults.
            if (text.RichParagraphs is not null)
            {
                ValidateRich(text);
                continue;
            }
            // Field references only make sense with rich paragraphs, so a plain story carrying
            // them is rejected.
            if (text.RichFields is not null)
                throw new InvalidDataException("I campi per segmento richiedono una testata ricca.");
            // Undefined enum values and Justify are both refused, leaving left, center and right.
            if (text.Template is null || text.Template.Length > MaximumTemplateCharacters
                || !Enum.IsDefined(text.Alignment)
                || text.Alignment == ParagraphAlignment.Justify)
                throw new InvalidDataException("Testata non valida o oltre 4096 caratteri; usare allineamento sinistro, centrale o destro.");
            // VerifyXmlChars throws XmlException for characters XML cannot hold; it is rethrown as
            // the same InvalidDataException type as the other checks.
            try { XmlConvert.VerifyXmlChars(text.Template); }
            catch (XmlException ex) { throw new InvalidDataException("Testata con caratteri Unicode non validi.", ex); }
            if (text.Formatting is { } formatting)
            {
                // Size must be finite, 6–72 and a whole number of half points: 10.5 gives 21 and
                // passes, while 10.3 gives 20.6 and fails. Font names allow only letters, digits
                // and " -_.,()". Colour is six hex digits, with an optional leading '#' making
                // seven.
                var invalidFormatting = formatting.FontSize is { } size
                        && (!double.IsFinite(size) || size is < 6 or > 72)
                    || formatting.FontSize is { } halfPoints
                        && Math.Abs(halfPoints * 2 - Math.Round(halfPoints * 2)) > 0.00001
                    || formatting.FontName?.Length > 256
                        || formatting.FontName is not null && string.IsNullOrWhiteSpace(formatting.FontName)
                        || formatting.FontName?.Any(character => !char.IsLetterOrDigit(character)
                            && !" -_.,()".Contains(character)) == true
                        || formatting.Language?.Length > 100
                    || formatting.Color is not null
                    && ((formatting.Color.StartsWith('#') ? formatting.Color.Length != 7 : formatting.Color.Length != 6)
                        || formatting.Color.TrimStart('#').Any(static character => !Uri.IsHexDigit(character)));
                if (invalidFormatting)
                    throw new InvalidDataException("Carattere, colore o dimensione della testata non validi (6–72 punti).");
                // Language is only length-checked above, so both strings also get the XML
                // character check.
                foreach (var property in new[] { formatting.FontName, formatting.Language })
                    if (property is not null)
                        try { XmlConvert.VerifyXmlChars(property); }
                        catch (XmlException ex) { throw new InvalidDataException("Proprietà della testata non valida.", ex); }
            }
        }
    }

    public static bool HasRichStories(DocumentPageLayout? layout)
        => layout is not null && Stories(layout).Any(static story => story?.RichParagraphs is not null);

    /// <summary>
    /// Combines the per-link length cap with DocumentLinkEditing.IsSupportedDestination.
    /// </summary>
    internal static bool IsSafeLinkTarget(string destination)
        => destination.Length <= MaximumRichLinkCharacters
        && DocumentLinkEditing.IsSupportedDestination(destination);

    /// <summary>
    /// Looks through EffectiveRuns of every rich paragraph without validating the layout first.
    /// </summary>
    public static bool HasRichLinks(DocumentPageLayout? layout)
        => layout is not null && Stories(layout).Any(static story => story?.RichParagraphs?.Any(static paragraph =>
            paragraph.EffectiveRuns.Any(static run => run.Link is not null)) == true);

    public static bool HasRichFields(DocumentPageLayout? layout)
        => layout is not null && Stories(layout).Any(static story => story?.RichFields is not null);

    /// <summary>
    /// Field markers remain literal here, so a rich run "{pagina}" appears as that text, not as a
    /// number.
    /// </summary>
    public static string PlainText(DocumentPageText story)
        => story.RichParagraphs is { } paragraphs
            ? string.Join("\n", paragraphs.Select(static paragraph => paragraph.Text))
            : story.Template;

    public static DocumentPageText FromRichParagraphs(IReadOnlyList<Paragraph> paragraphs)
        => FromRichParagraphs(paragraphs, null);

    /// <summary>
    /// Builds the story with exactly the empty template, Left alignment, null formatting and no
    /// right-to-left that ValidateRich demands. Invalid input therefore throws instead of
    /// returning.
    /// </summary>
    public static DocumentPageText FromRichParagraphs(
        IReadOnlyList<Paragraph> paragraphs, IReadOnlyList<DocumentPageFieldReference>? fields)
    {
        ArgumentNullException.ThrowIfNull(paragraphs);
        var story = new DocumentPageText(
            "", ParagraphAlignment.Left, null, false)
        { RichParagraphs = paragraphs, RichFields = fields };
        ValidateRich(story);
        return story;
    }

    /// <summary>
    /// Replaces each field run's text with the 1-based page number or the count, then rebuilds Text
    /// from the runs so both stay consistent. Example: runs "Pagina ", "{pagina}", " di ",
    /// "{pagine}" with fields at (0,1) and (0,3), pageIndex 2 and pageCount 9 give "Pagina 3 di 9".
    /// </summary>
    public static IReadOnlyList<Paragraph> ResolveRichParagraphs(
        DocumentPageText story, int pageIndex, int pageCount)
    {
        ArgumentNullException.ThrowIfNull(story);
        if (story.RichParagraphs is not { } paragraphs)
            throw new InvalidDataException("La testata non contiene paragrafi ricchi.");
        ValidateRich(story);
        if (pageCount is < 1 or > MaximumPageCount || pageIndex < 0 || pageIndex >= pageCount)
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        // Without fields, the caller's own list is returned unchanged.
        if (story.RichFields is not { Count: > 0 } fields) return paragraphs;
        // ToDictionary would throw on duplicate keys, but ValidateRich has already rejected
        // duplicate positions.
        var fieldMap = fields.ToDictionary(static field => (field.ParagraphIndex, field.RunIndex));
        return [.. paragraphs.Select((paragraph, paragraphIndex) =>
        {
            var runs = paragraph.EffectiveRuns.Select((run, runIndex) =>
                fieldMap.TryGetValue((paragraphIndex, runIndex), out var field)
                    ? run with { Text = (field.Field == DocumentPageField.PageNumber
                        ? pageIndex + 1 : pageCount).ToString(CultureInfo.InvariantCulture) }
                    : run).ToArray();
            return paragraph with
            {
                Text = string.Concat(runs.Select(static run => run.Text)),
                Runs = runs
            };
        })];
    }

    /// <summary>
    /// The story is validated as the header of a fixed 210×297 layout with 20 mm margins, whose
    /// geometry passes, so only the story itself is checked. Each token becomes one span, and
    /// fields keep their marker text with a reference at paragraph 0. For example, "Pag. {pagina}"
    /// gives spans "Pag. " and "{pagina}" with field (0,1). Escaped "{{" arrives as a plain "{".
    /// </summary>
    public static DocumentPageText ToRichStory(DocumentPageText story)
    {
        ArgumentNullException.ThrowIfNull(story);
        Validate(new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10,
            false, false, story, null, null, null, null, null));
        if (story.RichParagraphs is not null) return story;
        var spans = new List<InlineSpan>();
        var fields = new List<DocumentPageFieldReference>();
        foreach (var token in Tokens(story.Template))
        {
            var text = token.Field is { } field
                ? field == DocumentPageField.PageNumber ? "{pagina}" : "{pagine}"
                : token.Text;
            if (token.Field is { } fieldKind)
                fields.Add(new DocumentPageFieldReference(0, spans.Count, fieldKind));
            spans.Add(new InlineSpan(text, story.Formatting, null, null, null));
        }
        // An empty template still yields one empty run, so the paragraph has a run to carry the
        // formatting.
        if (spans.Count == 0) spans.Add(new InlineSpan("", story.Formatting, null, null, null));
        var paragraph = new Paragraph(
            string.Concat(spans.Select(static span => span.Text)), ParagraphStyle.Normal)
        {
            Runs = [.. spans],
            Formatting = new ParagraphFormatting(
                story.Alignment, 0, 0, 0, 0, 0, 1, story.RightToLeft)
        };
        // Passes null rather than an empty list, because ValidateRich rejects a non-null field
        // list with no entries.
        return FromRichParagraphs([paragraph], fields.Count == 0 ? null : [.. fields]);
    }

    /// <summary>
    /// Callers must make sure RichParagraphs is non-null before calling this method.
    /// </summary>
    private static void ValidateRich(DocumentPageText story)
    {
        if (story.Template != "" || story.Alignment != ParagraphAlignment.Left
            || story.Formatting is not null || story.RightToLeft)
            throw new InvalidDataException("Una testata ricca usa soltanto i propri paragrafi: testo uniforme e proprietà globali devono essere vuoti.");
        var paragraphs = story.RichParagraphs!;
        if (paragraphs.Count is < 1 or > MaximumRichParagraphs)
            throw new InvalidDataException("La testata ricca richiede da uno a128paragrafi.");
        // Running totals across all paragraphs, for characters, runs and link-destination length.
        var text = 0;
        var runs = 0;
        var linkText = 0;
        foreach (var paragraph in paragraphs)
        {
            // The character total grows before it is compared, so the limit applies to the whole
            // story. The runs, when given, must concatenate exactly to Text; the length sum is
            // checked first.
            if (paragraph is null || paragraph.Text is null
                || (text += paragraph.Text.Length) > MaximumTemplateCharacters
                || paragraph.Style != ParagraphStyle.Normal
                || paragraph.SectionPageLayout is not null
                || paragraph.PageBreakBefore || paragraph.HorizontalRule
                || paragraph.Bookmarks?.Count > 0
                || paragraph.Runs is { } paragraphRuns && (paragraphRuns.Count > MaximumRichRuns
                    || paragraphRuns.Any(static span => span is null || span.Text is null)
                    || paragraphRuns.Sum(static span => (long)span.Text.Length) != paragraph.Text.Length
                    || string.Concat(paragraphRuns.Select(static span => span.Text)) != paragraph.Text))
                throw new InvalidDataException("Testo, segmenti o struttura della testata ricca non validi.");
            // A paragraph with no formatting is checked as left-aligned with default spacing.
            var paragraphFormatting = paragraph.Formatting
                ?? new ParagraphFormatting(ParagraphAlignment.Left, 0, 0, 0, 0, 0, 1);
            if (!Enum.IsDefined(paragraphFormatting.Alignment)
                || paragraphFormatting.Alignment == ParagraphAlignment.Justify
                || paragraphFormatting.IndentLeft != 0 || paragraphFormatting.IndentRight != 0
                || paragraphFormatting.FirstLineIndent != 0 || paragraphFormatting.SpaceBefore != 0
                || paragraphFormatting.SpaceAfter != 0 || paragraphFormatting.LineHeight != 1
                || paragraphFormatting.ListKind != ListKind.None
                || paragraphFormatting.ListLevel != 0
                || paragraphFormatting.ListStartNumber is not null
                || paragraphFormatting.ListSequenceId is not null
                || paragraphFormatting.TabStops?.Count > 0
                || paragraphFormatting.DetailedTabStops?.Count > 0)
                throw new InvalidDataException("La testata ricca corrente supporta allineamento e direzione per paragrafo, senza liste, rientri o spaziature personalizzate.");
            if (paragraph.Runs?.Count > MaximumRichRuns) throw new InvalidDataException("Troppi segmenti nella testata ricca.");
            foreach (var span in paragraph.EffectiveRuns)
            {
                // The counter is not reset per paragraph, so a story holds at most 1024 runs in
                // total. Notes, images, formulas, text fields and field bookmarks cannot appear in
                // a header.
                if (++runs > MaximumRichRuns
                    || span.NoteId is not null || span.ImageId is not null || span.Formula is not null
                    || span.TextField is not null || span.FieldBookmark is not null)
                    throw new InvalidDataException("Troppi segmenti o oggetti non rappresentabili nella testata ricca.");
                if (span.Link is { } destination)
                {
                    // A link needs visible text, and every destination adds to the story-wide
                    // total.
                    if (!IsSafeLinkTarget(destination) || span.Text.Length == 0
                        || (linkText += destination.Length) > MaximumRichLinkTotalCharacters)
                        throw new InvalidDataException("Collegamento della testata non valido: usare http, https o mailto, con testo e destinazioni entro i limiti.");
                }
                // Reuses the plain checks on each run by wrapping its text and formatting as a
                // plain header. That covers run length, XML characters and font, colour and size
                // rules, and the recursion ends because that story is plain.
                Validate(new DocumentPageLayout(210, 297, false, 20, 20, 20, 20, 10, 10,
                    false, false, new DocumentPageText(
                        span.Text, ParagraphAlignment.Left, span.Formatting, false), null, null, null, null, null));
            }
        }
        if (story.RichFields is { } fields)
        {
            // A non-null list must hold between 1 and 1024 references.
            if (fields.Count is < 1 or > MaximumRichRuns)
                throw new InvalidDataException("Elenco dei campi ricchi vuoto o oltre il limite.");
            var positions = new HashSet<(int, int)>();
            foreach (var field in fields)
            {
                // Each reference must point to an existing run, and HashSet.Add returning false
                // catches a second reference to the same position.
                if (field is null || !Enum.IsDefined(field.Field)
                    || field.ParagraphIndex < 0 || field.ParagraphIndex >= paragraphs.Count
                    || field.RunIndex < 0 || field.RunIndex >= paragraphs[field.ParagraphIndex].EffectiveRuns.Count
                    || !positions.Add((field.ParagraphIndex, field.RunIndex)))
                    throw new InvalidDataException("Posizione, tipo o unicità del campo ricco non validi.");
                if (paragraphs[field.ParagraphIndex].EffectiveRuns[field.RunIndex].Link is not null)
                    throw new InvalidDataException("Il campo pagina deve essere distinto dal segmento con collegamento.");
                // The run must hold exactly its marker, so PlainText and ResolveRichParagraphs
                // agree on which text is a field.
                if (paragraphs[field.ParagraphIndex].EffectiveRuns[field.RunIndex].Text
                    != (field.Field == DocumentPageField.PageNumber ? "{pagina}" : "{pagine}"))
                    throw new InvalidDataException("Il segmento associato al campo deve contenere soltanto il relativo marcatore.");
            }
        }
    }

    /// <summary>
    /// The order matters: BuildReadingParagraphs picks labels and inactive checks by position (0–1
    /// general, 2–3 first page, 4–5 even pages).
    /// </summary>
    public static IReadOnlyList<DocumentPageText?> Stories(DocumentPageLayout p)
        => [p.Header, p.Footer, p.FirstHeader, p.FirstFooter, p.EvenHeader, p.EvenFooter];

    /// <summary>
    /// Scans left to right, checking the escapes before the markers, so "{{pagina}" yields the
    /// literal "{pagina}". A lone brace stays literal, and both markers are eight characters long,
    /// which explains the i += 8. Field tokens carry empty text.
    /// </summary>
    public static IReadOnlyList<DocumentPageToken> Tokens(string template)
    {
        ArgumentNullException.ThrowIfNull(template);
        if (template.Length > MaximumTemplateCharacters) throw new InvalidDataException("Testata oltre 4096 caratteri.");
        var result = new List<DocumentPageToken>();
        var literal = new StringBuilder();
        // Emits the collected literal as one token and clears it; an empty builder adds nothing,
        // so an empty template gives an empty list.
        static void Flush(ref StringBuilder l, ref List<DocumentPageToken> r)
        {
            if (l.Length == 0) return;
            r.Add(new(l.ToString())); l.Clear();
        }
        for (var i = 0; i < template.Length;)
        {
            if (template.AsSpan(i).StartsWith("{{")) { literal.Append('{'); i += 2; continue; }
            if (template.AsSpan(i).StartsWith("}}")) { literal.Append('}'); i += 2; continue; }
            var token = template.AsSpan(i).StartsWith("{pagina}")
                ? DocumentPageField.PageNumber
                : template.AsSpan(i).StartsWith("{pagine}")
                    ? DocumentPageField.PageCount
                    : (DocumentPageField?)null;
            if (token is { } field) { Flush(ref literal, ref result); result.Add(new("", field)); i += 8; }
            else literal.Append(template[i++]);
        }
        Flush(ref literal, ref result);
        return result.AsReadOnly();
    }

    /// <summary>
    /// Only the page range is checked here; the template length limit comes from Tokens. For
    /// example, "{pagina}/{pagine}" with pageIndex 0 and pageCount 5 gives "1/5".
    /// </summary>
    public static string Expand(string template, int pageIndex, int pageCount)
    {
        if (pageCount is < 1 or > MaximumPageCount || pageIndex < 0 || pageIndex >= pageCount)
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        return string.Concat(Tokens(template).Select(t => t.Field switch
        {
            DocumentPageField.PageNumber => (pageIndex + 1).ToString(CultureInfo.InvariantCulture),
            DocumentPageField.PageCount => pageCount.ToString(CultureInfo.InvariantCulture),
            _ => t.Text
        }));
    }

    /// <summary>
    /// Uses the page as its own section index, so the first-page variant applies only at pageIndex
    /// 0.
    /// </summary>
    public static ResolvedPageText Resolve(DocumentPageLayout layout, int pageIndex, int pageCount)
        => ResolveForSection(layout, pageIndex, pageCount, pageIndex);

    public static ResolvedPageText ResolveForSection(
        DocumentPageLayout layout, int pageIndex, int pageCount, int sectionPageIndex)
    {
        Validate(layout);
        if (pageCount is < 1 or > MaximumPageCount || pageIndex < 0 || pageIndex >= pageCount)
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        // The section's page index cannot exceed the page's absolute index.
        if (sectionPageIndex < 0 || sectionPageIndex > pageIndex)
            throw new ArgumentOutOfRangeException(nameof(sectionPageIndex));
        // The first-page variant takes priority over the even one. Evenness uses the absolute
        // page, so with DifferentEvenPages set, pageIndex 1 (page 2) picks EvenHeader. A null
        // variant gives "" and does not fall back to the general story.
        var firstPage = layout.DifferentFirstPage && sectionPageIndex == 0;
        var evenPage = layout.DifferentEvenPages && (pageIndex + 1) % 2 == 0;
        var header = firstPage ? layout.FirstHeader : evenPage ? layout.EvenHeader : layout.Header;
        var footer = firstPage ? layout.FirstFooter : evenPage ? layout.EvenFooter : layout.Footer;
        // Rich stories are resolved and their paragraphs joined with "\n"; plain ones go through
        // Expand.
        return new(
            header,
            footer,
            header is null ? ""
                : header.RichParagraphs is { } headerParagraphs
                    ? string.Join("\n", ResolveRichParagraphs(header, pageIndex, pageCount).Select(static paragraph => paragraph.Text))
                    : Expand(header.Template, pageIndex, pageCount),
            footer is null ? ""
                : footer.RichParagraphs is { } footerParagraphs
                    ? string.Join("\n", ResolveRichParagraphs(footer, pageIndex, pageCount).Select(static paragraph => paragraph.Text))
                    : Expand(footer.Template, pageIndex, pageCount));
    }

    public static IReadOnlyList<string> ReadingDescriptions(DocumentPageLayout layout)
        => [.. BuildReadingParagraphs(layout).Select(static paragraph => paragraph.Text)];

    /// <summary>
    /// Produces one paragraph per non-empty story, made of a label followed by the content, with
    /// fields shown as bracketed labels and link destinations spelled out.
    /// </summary>
    internal static IReadOnlyList<Paragraph> BuildReadingParagraphs(DocumentPageLayout layout)
    {
        Validate(layout);
        var result = new List<Paragraph>();
        var labels = new[]
        {
            "Intestazione generale", "Piè di pagina generale", "Intestazione prima pagina", "Piè di pagina prima pagina",
            "Intestazione pagine pari", "Piè di pagina pagine pari"
        };
        var stories = Stories(layout);
        for (var index = 0; index < stories.Count; index++)
        {
            var story = stories[index];
            // A rich story whose paragraphs all have empty text is skipped as well.
            if (story is null || string.IsNullOrEmpty(PlainText(story))) continue;
            // The first-page stories are inactive without DifferentFirstPage, and the even-page
            // ones without DifferentEvenPages.
            var inactive = (index >= 2 && index <= 3 && !layout.DifferentFirstPage)
                || (index >= 4 && !layout.DifferentEvenPages);
            var spans = new List<InlineSpan>
            {
                new(labels[index] + (inactive ? " (variante inattiva)" : "") + ": ")
            };
            if (story.RichParagraphs is { } paragraphs)
            {
                var fields = (story.RichFields ?? Array.Empty<DocumentPageFieldReference>())
                    .ToDictionary(static reference => (reference.ParagraphIndex, reference.RunIndex));
                for (var paragraphIndex = 0; paragraphIndex < paragraphs.Count; paragraphIndex++)
                {
                    // Paragraph breaks become "\n" inside the single description paragraph.
                    if (paragraphIndex > 0) Add("\n", null, ref spans);
                    var runs = paragraphs[paragraphIndex].EffectiveRuns;
                    for (var runIndex = 0; runIndex < runs.Count; runIndex++)
                    {
                        var run = runs[runIndex];
                        if (fields.TryGetValue((paragraphIndex, runIndex), out var field))
                            Add(FieldLabel(field.Field), null, ref spans);
                        else Add(run.Text, run.Formatting, ref spans);
                        // The destination follows the run's text, as " [Collegamento: …]".
                        if (run.Link is { } destination) Add($" [Collegamento: {destination}]", null, ref spans);
                    }
                }
            }
            else foreach (var token in Tokens(story.Template))
                    if (token.Field is { } field) Add(FieldLabel(field), null, ref spans);
                    else Add(token.Text, story.Formatting, ref spans);
            var paragraph = new Paragraph(string.Concat(spans.Select(static span => span.Text)), ParagraphStyle.Normal);
            // Runs are attached only when Add kept some formatting; otherwise the paragraph holds
            // text alone.
            result.Add(spans.Any(static span => span.Formatting is not null) ? paragraph with { Runs = spans } : paragraph);
        }
        return result;
    }

    /// <summary>
    /// Delegates to DocumentSections.WithFirstSectionLayout without calling Validate here.
    /// </summary>
    public static DocumentContent SetLayout(DocumentContent source, DocumentPageLayout layout)
        => DocumentSections.WithFirstSectionLayout(source, layout);

    internal static string FieldLabel(DocumentPageField field) => field == DocumentPageField.PageNumber
        ? "[numero di pagina]" : "[totale delle pagine]";

    /// <summary>
    /// Keeps only what WordRunLanguages.FromFormatting reports. When nothing is Specified the span
    /// gets null formatting; otherwise ApplyTo fills a fresh formatting whose flags are false and
    /// values null.
    /// </summary>
    private static void Add(string text, InlineFormatting? format, ref List<InlineSpan> spans)
    {
        var effective = WordRunLanguages.FromFormatting(format);
        spans.Add(new(text, effective.Specified
            ? effective.ApplyTo(new InlineFormatting(false, false, false, null, null, null, null))
            : null));
    }
}
