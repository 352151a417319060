/*
 * Holds a paginated result: the layout options, pages, translation report and warnings, plus
 * optional editorial review, context, column-table and front-only page data. Null optional parts
 * other than EditorialReview are left out of JSON.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core.Braille;

public sealed record PaginatedBraille(BrailleLayoutOptions Options, IReadOnlyList<BraillePage> Pages, BrailleReport TranslationReport, IReadOnlyList<string> Warnings)
{
    public BrailleEditorialReview? EditorialReview { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BrailleContextPlan? Contexts { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<BrailleColumnTableEvidence>? ColumnTables { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? FrontOnlySourcePages { get; init; }

    /// <summary>
    /// Every cell becomes a coordinate whose column is its 1-based index in the row, alongside its
    /// page, row, role and source line.
    /// </summary>
    public IEnumerable<BrailleCoordinate> Coordinates() => Pages.SelectMany(p => p.Rows.SelectMany(r => r.Cells.Select((c, i) => new BrailleCoordinate(p.Number, r.Number, i + 1, c, r.Role, r.SourceLine))));

    /// <summary>
    /// Each row becomes one line giving its page, row, role and columns from 1 to its length.
    /// </summary>
    public string CoordinatePreview() => string.Join(Environment.NewLine, Pages.SelectMany(p => p.Rows.Select(r => $"Pagina {p.Number}, riga {r.Number}, {r.Role}, colonne 1–{r.Cells.Length}: {r.Cells}")));
}
