/*
 * Turns a MacIndexSpec, whose Mode string picks the operation, into calls on the Core contents,
 * analytical, structured, chapter numbering and report regeneration services. Plan checks a
 * request against a document and returns an anonymous summary holding the source hash, a changed
 * flag and any occurrences found. Copy then builds the rewritten document and its description.
 * Contents with pages, analytical and structured modes need a MacPhysicalPageMap whose
 * SourceModelSha256 equals the same hash, and the last two also need the page of each occurrence.
 * Embedded modes and report regeneration follow their own paths in both methods.
 */
using System.IO.Compression;
using System.Text.Json;
using Talbelix.Documenti.Core;

/// <summary>
/// The defaults describe a contents request over heading levels 1 to 9 with page numbers.
/// Definitions holds structured entries as tab-separated lines, and ReportSnapshot holds the Base64
/// report that ReadReport imports.
/// </summary>
internal sealed record MacIndexSpec(string Mode = "contents", string Title = "Sommario", int MinimumLevel = 1, int MaximumLevel = 9, bool IncludePages = true, string[]? Terms = null, bool WholeWords = true, bool IgnoreCase = true, string Definitions = "", int StartNumber = 1, bool AllowSkippedLevels = false, bool ExistingNumbersAreText = false, bool TrailingDot = false, bool ResetAfterHigherHeading = true, int ReportParagraphIndex = 1, int InsertionIndex = -1, int ParagraphCount = 1, string? ReportSnapshot = null);

internal static class MacIndexes
{
    internal static DocumentContentsOptions Contents(MacIndexSpec s) => new(s.Title, s.MinimumLevel, s.MaximumLevel, s.IncludePages);

    internal static DocumentAnalyticalIndexOptions Options(MacIndexSpec s) => new(s.Title, s.WholeWords, s.IgnoreCase);

    internal static ChapterNumberingOptions Chapters(MacIndexSpec s) => new(s.MinimumLevel, s.MaximumLevel, s.StartNumber, s.AllowSkippedLevels, s.ExistingNumbersAreText, s.TrailingDot, s.ResetAfterHigherHeading);

    internal static DocumentStructuredIndexSettings Settings(MacIndexSpec s)
    {
        // The limit counts UTF-16 characters and is checked before any splitting.
        if (s.Definitions.Length > 65536) throw new InvalidDataException("Definizioni oltre64KiB.");
        var entries = new List<DocumentIndexEntryDefinition>();
        // CRLF and lone CR both become LF, so any line ending splits entries. Empty lines are
        // skipped, but a line of spaces is not empty and fails the column check.
        foreach (var line in s.Definitions.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(l => l.Length > 0))
        {
            var parts = line.Split('\t');
            // Empty columns still count, so "a\tA\t\t\t" splits into five parts and is accepted.
            if (parts.Length != 5) throw new InvalidDataException("Ogni voce richiede cinque colonne TAB: identificatore, etichetta, ricerca, genitore, rimando.");
            // The identifier and label are trimmed and kept even when empty. Search, parent and
            // cross-reference pass through Value, so blanks become null.
            entries.Add(new(parts[0].Trim(), parts[1].Trim(), Value(parts[2]), Value(parts[3]), Value(parts[4])));
            // The check runs after Add, so it throws on the first entry beyond MaximumEntries.
            if (entries.Count > DocumentStructuredIndex.MaximumEntries) throw new InvalidDataException("Massimo cento voci strutturate.");
        }
        return DocumentStructuredIndex.ValidateSettings(new(1, Options(s), entries));
    }

    private static DocumentContent ReadReport(MacIndexSpec s)
    {
        // A missing snapshot throws before any decoding. Text that is not Base64 fails in Convert.
        var raw = Convert.FromBase64String(s.ReportSnapshot ?? throw new InvalidDataException("Scegli un rapporto aperto da rigenerare."));
        using var ms = new MemoryStream(raw, false);
        return RichDocumentFormats.ImportTadoc(ms).Document;
    }

    /// <summary>
    /// Only analytical and structured modes search for occurrences. The other known modes yield
    /// null, and an unknown mode throws.
    /// </summary>
    private static DocumentAnalyticalIndexPlan? Search(DocumentContent d, MacIndexSpec s) => s.Mode switch
    {
        "analytical" => DocumentAnalyticalIndex.Find(d, s.Terms ?? Array.Empty<string>(), Options(s)),
        "structured" => DocumentStructuredIndex.Find(d, Settings(s)).SearchPlan,
        "contents" or "chapters" or "remove-chapters" => null,
        _ => throw new InvalidDataException("Operazione indice non riconosciuta.")
    };

    public static object Plan(DocumentContent d, string hash, MacIndexSpec s)
    {
        // Embedded modes are tested first, so they are only validated here and report no change.
        if (MacEmbeddedIndexes.IsMode(s.Mode)) { MacEmbeddedIndexes.Validate(d, s); return new { sourceSha256 = hash, changed = false, occurrences = Array.Empty<DocumentIndexOccurrence>(), note = "Misurazione nativa del documento completo durante l’aggiornamento congiunto." }; }
        if (s.Mode == "regenerate-report") { DocumentIndexRegeneration.Begin(d, ReadReport(s)); return new { sourceSha256 = hash, changed = false, occurrences = Array.Empty<DocumentIndexOccurrence>(), note = "Rigenerazione dalla nuova sorgente con le impostazioni del rapporto aperto." }; }
        var plan = Search(d, s);
        // With page numbers off and no snapshot, Preview just checks the contents request before
        // any page map exists. Its result is discarded.
        if (s.Mode == "contents") DocumentContents.Preview(d, Contents(s) with { IncludePageNumbers = false }, null);
        if (s.Mode == "chapters") DocumentChapterNumbering.Prepare(d, Chapters(s));
        if (s.Mode == "remove-chapters") DocumentChapterNumbering.Remove(d);
        // The changed flag is true exactly when Copy will need page data. For example, contents
        // without pages and both chapter modes give false.
        return new { sourceSha256 = hash, changed = s.Mode is "analytical" or "structured" || s.Mode == "contents" && s.IncludePages, occurrences = plan?.Occurrences ?? Array.Empty<DocumentIndexOccurrence>(), note = "L’indice si riferisce al corpo del documento sorgente. La pagina di ciascuna occorrenza viene misurata sul testo nativo, anche quando un paragrafo attraversa più pagine." };
    }

    public static (DocumentContent Document, string Description) Copy(DocumentContent d, string hash, MacIndexSpec s, MacPhysicalPageMap? map, DocumentIndexOccurrencePage[]? occurrencePages)
    {
        // This is a local function, so the map check runs only in modes that call it. A map built
        // for a different hash is rejected.
        DocumentPaginationSnapshot Pages() => map is not null && map.SourceModelSha256 == hash ? DocumentContents.CapturePagination(d, map.PageCount, map.Paragraphs) : throw new InvalidDataException("Calcolare una mappa del documento corrente prima dell’indice.");
        // Pages() is called only for its map check, and its snapshot is discarded.
        DocumentAnalyticalPagination Terms(DocumentAnalyticalIndexPlan plan) { Pages(); return DocumentAnalyticalIndex.CapturePagination(d, plan, map!.PageCount, occurrencePages ?? throw new InvalidDataException("Pagine delle singole occorrenze assenti.")); }
        if (MacEmbeddedIndexes.IsMode(s.Mode)) return MacEmbeddedIndexes.Copy(d, s);
        if (s.Mode == "regenerate-report")
        {
            // Measurements are disposed when this block exits. Their asynchronous calls are waited
            // on synchronously.
            using var measurements = new MacNativeMeasurements();
            var recipe = DocumentIndexRegeneration.Begin(d, ReadReport(s));
            // Pages are measured only for a contents report with page numbers, and are null
            // otherwise.
            var pages = recipe.Recipe.Kind == DocumentIndexReportKind.Contents && recipe.Recipe.ContentsOptions.IncludePageNumbers ? measurements.Contents(d).GetAwaiter().GetResult() : null;
            var plan = recipe.AnalyticalPlan;
            var terms = plan is null ? null : measurements.Analytical(d, plan).GetAwaiter().GetResult();
            var preview = DocumentIndexRegeneration.Preview(d, recipe, pages, terms);
            return (DocumentIndexRegeneration.Apply(d, preview), preview.Description);
        }
        return s.Mode switch
        {
            "contents" => ApplyContents(d, Contents(s), s.IncludePages ? Pages() : null),
            "analytical" => ApplyAnalytical(d, Search(d, s)!, Terms),
            "structured" => ApplyStructured(d, DocumentStructuredIndex.Find(d, Settings(s)), Terms),
            "chapters" => ApplyChapters(d, DocumentChapterNumbering.Prepare(d, Chapters(s))),
            "remove-chapters" => ApplyChapters(d, DocumentChapterNumbering.Remove(d)),
            _ => throw new InvalidDataException("Operazione indice non riconosciuta.")
        };
    }

    /// <summary>
    /// Each Apply helper builds a preview first, then applies it and returns the preview's
    /// description.
    /// </summary>
    private static (DocumentContent Document, string Description) ApplyContents(DocumentContent d, DocumentContentsOptions o, DocumentPaginationSnapshot? p) { var preview = DocumentContents.Preview(d, o, p); return (DocumentContents.Apply(d, preview), preview.Description); }
    private static (DocumentContent Document, string Description) ApplyAnalytical(DocumentContent d, DocumentAnalyticalIndexPlan plan, Func<DocumentAnalyticalIndexPlan, DocumentAnalyticalPagination> terms) { var preview = DocumentAnalyticalIndex.Preview(d, plan, terms(plan)); return (DocumentAnalyticalIndex.Apply(d, preview), preview.Description); }
    private static (DocumentContent Document, string Description) ApplyStructured(DocumentContent d, DocumentStructuredIndexPlan plan, Func<DocumentAnalyticalIndexPlan, DocumentAnalyticalPagination> terms) { var preview = DocumentStructuredIndex.Preview(d, plan, terms(plan.SearchPlan)); return (DocumentStructuredIndex.Apply(d, preview), preview.Description); }
    private static (DocumentContent Document, string Description) ApplyChapters(DocumentContent d, ChapterNumberingPreview preview) => (DocumentChapterNumbering.Apply(d, preview), preview.Description);
    /// <summary>
    /// Blank or whitespace input gives null, and anything else is trimmed, so "  x " becomes "x".
    /// </summary>
    internal static string? Value(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
