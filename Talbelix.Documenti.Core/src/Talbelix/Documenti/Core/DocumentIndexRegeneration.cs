/*
 * Rebuilds a separately generated contents, analytical or structured index from its source, using
 * the settings stored in the report's custom metadata. ReadRecipe recognises the report kind and
 * turns its metadata into a recipe. Begin checks both documents and, for the two index kinds,
 * finds the occurrences in the source. Preview then builds the report from the plan and page data,
 * and Apply returns a validated copy of it. Each step after Begin compares the source fingerprint
 * with the one recorded at planning, so a source edited in between is refused.
 */
namespace Talbelix.Documenti.Core;

/// <summary>
/// Regenerates an independent report (contents, analytical or structured index) from a source,
/// with the settings kept in the open report: title, levels, terms, search options.
/// </summary>
public static class DocumentIndexRegeneration
{
    /// <summary>
    /// Metadata keys naming the report kind; each must hold the exact value tested below.
    /// </summary>
    private const string ContentsKind = "talbelix.contents.kind", AnalyticalKind = "talbelix.analytical-index.kind", StructuredKind = "talbelix.structured-index.kind";

    /// <summary>
    /// Returns null when there is no metadata, no custom map, or no such key.
    /// </summary>
    private static string? Custom(DocumentContent document, string key)
        => document.Metadata?.Custom is { } custom && custom.TryGetValue(key, out var value) ? value : null;

    /// <summary>True for a report generated as contents or index, which is not a source to be indexed.</summary>
    public static bool IsGeneratedReport(DocumentContent document)
        => Custom(document, ContentsKind) == "independent-heading-report" || Custom(document, AnalyticalKind) == "independent-term-report"
            || Custom(document, StructuredKind) == "independent-hierarchical-report";

    /// <summary>Fingerprint by which reports recognise their own source.</summary>
    public static string SourceIdentityDigest(DocumentContent source) => DocumentContents.Fingerprint(source);

    /// <summary>
    /// Kinds are tested in the order contents, structured, analytical; the first match decides, and
    /// a document matching none throws.
    /// </summary>
    public static DocumentIndexRecipe ReadRecipe(DocumentContent report)
    {
        if (Custom(report, ContentsKind) == "independent-heading-report")
        {
            // Levels are stored as "minimum-maximum": "2-4" gives 2 and 4, while a missing entry
            // or "2" splits into a single part and throws.
            var levels = (Custom(report, "talbelix.contents.levels") ?? "").Split('-');
            if (levels.Length != 2 || !int.TryParse(levels[0], out var minimum) || !int.TryParse(levels[1], out var maximum))
                throw new InvalidDataException("Livelli del sommario non leggibili: rigenerare dalla sorgente con nuove impostazioni.");
            // Page numbers are on unless page-basis is absent or "none"; the levels are not
            // range-checked here.
            return new(DocumentIndexReportKind.Contents, new DocumentContentsOptions(report.Title, minimum, maximum, Custom(report, "talbelix.contents.page-basis") is not (null or "none")));
        }
        if (Custom(report, StructuredKind) == "independent-hierarchical-report")
            return new(DocumentIndexReportKind.Structured, StructuredSettings: DocumentStructuredIndex.ReadSettings(report) ?? throw new InvalidDataException("Impostazioni dell’indice strutturato assenti."));
        if (Custom(report, AnalyticalKind) == "independent-term-report")
        {
            // The analytical report's word and case options and its search terms come from its
            // navigation map; the title comes from the report.
            var map = DocumentIndexNavigation.Read(report);
            return new(DocumentIndexReportKind.Analytical, AnalyticalOptions: new DocumentAnalyticalIndexOptions(report.Title, map.WholeWords, map.IgnoreCase), Terms: map.Queries);
        }
        throw new InvalidDataException("Il documento aperto non è un sommario o un indice generato: nessuna impostazione da rigenerare.");
    }

    /// <summary>Checks that the report can be regenerated and that the source is not itself a report.</summary>
    public static void Validate(DocumentContent source, DocumentContent report)
    {
        // A report given as the source is refused before the report's own settings are read.
        if (IsGeneratedReport(source)) throw new InvalidDataException("Scegliere come sorgente il documento completo, non un altro indice.");
        ReadRecipe(report);
    }

    /// <summary>
    /// ReadRecipe runs inside Validate and again below. Contents plans carry no precomputed result,
    /// since Preview builds them from the pagination; analytical and structured plans find their
    /// occurrences now.
    /// </summary>
    public static DocumentIndexRegenerationPlan Begin(DocumentContent source, DocumentContent report)
    {
        Validate(source, report);
        var recipe = ReadRecipe(report);
        return recipe.Kind switch
        {
            DocumentIndexReportKind.Contents => new(DocumentContents.Fingerprint(source), recipe, null, null),
            DocumentIndexReportKind.Analytical => new(DocumentContents.Fingerprint(source), recipe, DocumentAnalyticalIndex.Find(source, recipe.Terms!, recipe.AnalyticalOptions), null),
            _ => new(DocumentContents.Fingerprint(source), recipe, null, DocumentStructuredIndex.Find(source, recipe.StructuredSettings!)),
        };
    }

    /// <summary>
    /// Same as Begin, with the arguments taken in report-then-source order.
    /// </summary>
    public static DocumentIndexRegenerationPlan PlanFor(DocumentContent report, DocumentContent source) => Begin(source, report);

    public static DocumentIndexRegenerationPreview Preview(DocumentContent source, DocumentIndexRegenerationPlan plan, DocumentPaginationSnapshot? pages = null, DocumentAnalyticalPagination? terms = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Refuses a source that has changed since Begin.
        if (DocumentContents.Fingerprint(source) != plan.DocumentSha256) throw new InvalidDataException("La sorgente è cambiata dopo la pianificazione: ripetere la rigenerazione.");
        switch (plan.Recipe.Kind)
        {
            case DocumentIndexReportKind.Contents:
                // Pages may be null for contents, whereas the two index kinds need occurrence
                // pages and throw without them.
                var contents = DocumentContents.Preview(source, plan.Recipe.ContentsOptions, pages);
                return new(plan.DocumentSha256, plan.Recipe.Kind, contents.CreateCopy(), contents.Description);
            case DocumentIndexReportKind.Analytical:
                var analytical = DocumentAnalyticalIndex.Preview(source, plan.AnalyticalPlan!, terms ?? throw new InvalidDataException("Pagine delle occorrenze assenti."));
                return new(plan.DocumentSha256, plan.Recipe.Kind, analytical.CreateCopy(), analytical.Description);
            default:
                var structured = DocumentStructuredIndex.Preview(source, plan.StructuredPlan!, terms ?? throw new InvalidDataException("Pagine delle occorrenze assenti."));
                return new(plan.DocumentSha256, plan.Recipe.Kind, structured.CreateCopy(), structured.Description);
        }
    }

    public static DocumentContent Apply(DocumentContent source, DocumentIndexRegenerationPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        if (DocumentContents.Fingerprint(source) != preview.DocumentSha256) throw new InvalidDataException("La sorgente è cambiata dopo l’anteprima: ripetere la rigenerazione.");
        // The preview's copy is validated before it is returned.
        var result = preview.CreateCopy(); DocumentModel.Validate(result); return result;
    }
}
