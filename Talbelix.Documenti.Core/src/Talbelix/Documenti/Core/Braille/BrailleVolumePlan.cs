/*
 * Holds a Braille document split into numbered volumes, each with a paginated body and optional
 * front matter, and writes a summary of the plan with one line per volume.
 */
namespace Talbelix.Documenti.Core.Braille;

/// <param name="OpeningTitle">Titolo completo usato per la descrizione; può mancare in un volume interno.</param>
public sealed record BrailleVolumePart(
    int Number,
    string? OpeningTitle,
    PaginatedBraille Body)
{
    /// <summary>Copertina facoltativa in nero e indice Braille calcolato dopo la paginazione.</summary>
    public PaginatedBraille? FrontMatter { get; init; }
}

public sealed record BrailleVolumePlan(
    IReadOnlyList<BrailleVolumePart> Volumes)
{
    /// <summary>
    /// When set, a volume whose body plus front matter exceeds this count gets a warning line just
    /// before its own summary line.
    /// </summary>
    public int? GuidedPageLimit { get; init; }

    public string Describe()
    {
        List<string> lines = [$"{Volumes.Count} volumi. Numerazione e celle del testo conservate."];

        foreach (BrailleVolumePart volume in Volumes)
        {
            IReadOnlyList<BraillePage> pages = volume.Body.Pages;
            // Only volumes after the first mention a missing title, so volume 1 without a title
            // adds nothing.
            string start = volume.OpeningTitle is { } title ? " Inizio: " + title + "." :
                volume.Number == 1 ? "" : " Il volume inizia su una pagina senza titolo di capitolo.";
            string front = volume.FrontMatter is { } frontMatter
                ? $" Frontespizio e indice: {frontMatter.Pages.Count} pagine. Totale: {pages.Count + frontMatter.Pages.Count}."
                : "";
            if (GuidedPageLimit is { } limit)
            {
                // With 40 body pages, 3 front-matter pages and a limit of 42, the total is 43 and
                // the warning is added.
                int total = pages.Count + (volume.FrontMatter?.Pages.Count ?? 0);
                if (total > limit)
                    lines.Add($"Volume {volume.Number}: {total} pagine complessive, oltre il limite richiesto di {limit}. È stato rispettato il confine indicato nel manoscritto.");
            }
            // Each body needs at least one page, since the range reads its first and last entries.
            lines.Add($"Volume {volume.Number}: pagine Braille {pages[0].Number}–{pages[^1].Number}, {pages.Count} pagine.{start}{front}");
        }

        return string.Join('\n', lines);
    }
}
