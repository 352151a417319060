namespace Talbelix.Documenti.Core;

/// <summary>
/// Internal "#bookmark" links: a bookmark is portable (DOCX, HTML, EPUB) when it starts with
/// an ASCII letter, goes on with letters, digits or underscores and is at most 40 characters, the limit
/// of Word names. A destination resolves only if the name stands on a single body paragraph.
/// </summary>
public static class DocumentInternalLinks
{
    public const int MaximumBookmarkCharacters = 40;

    public static bool IsPortableBookmark(string? name)
        => name is { Length: > 0 and <= MaximumBookmarkCharacters } && char.IsAsciiLetter(name[0]) && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>Portable body bookmarks that occur only once, with the index of their paragraph.</summary>
    public static IReadOnlyDictionary<string, int> Targets(DocumentContent document)
        => document.Paragraphs.SelectMany((paragraph, index) => (paragraph.Bookmarks ?? []).Where(IsPortableBookmark).Distinct(StringComparer.Ordinal).Select(name => (name, index)))
            .GroupBy(x => x.name, StringComparer.Ordinal).Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single().index, StringComparer.Ordinal);

    public static bool TryGetBookmark(string? link, out string bookmark)
    {
        bookmark = link is { Length: > 1 } && link[0] == '#' ? link[1..] : "";
        return IsPortableBookmark(bookmark);
    }

    public static bool TryResolve(DocumentContent document, string? link, out int paragraphIndex)
    {
        paragraphIndex = -1;
        return TryGetBookmark(link, out var bookmark) && Targets(document).TryGetValue(bookmark, out paragraphIndex);
    }

    public static int Resolve(DocumentContent document, DocumentLinkOccurrence link)
        => TryResolve(document, link.Destination, out var index) ? index
            : throw new InvalidDataException("Destinazione interna mancante, ambigua o non portabile: " + link.Destination + ".");

    /// <summary>Returns the "#name" destination if it resolves a unique bookmark of the document.</summary>
    public static string ValidateDestination(DocumentContent document, string destination)
        => TryResolve(document, destination, out _) ? destination
            : throw new ArgumentException("Scegliere un segnalibro esistente, unico e portabile del documento come destinazione interna.", nameof(destination));

    /// <summary>A warning for the document's "#..." links that do not find a unique destination.</summary>
    public static IEnumerable<string> Warnings(DocumentContent document)
    {
        var targets = Targets(document);
        var broken = AllParagraphs(document).SelectMany(p => p.EffectiveRuns).Where(run => run.Link is { } link && link.StartsWith('#'))
            .Count(run => !TryGetBookmark(run.Link, out var name) || !targets.ContainsKey(name));
        if (broken > 0) yield return $"Collegamenti interni con destinazione mancante, ambigua o non portabile: {broken}. Il testo resta, verificare i rimandi.";
    }

    /// <summary>Renames the destination of links and fields from one bookmark to another.</summary>
    public static DocumentContent Retarget(DocumentContent document, string oldName, string newName)
    {
        if (!IsPortableBookmark(newName)) throw new ArgumentException("Nome di segnalibro non portabile.", nameof(newName));
        Paragraph Rewrite(Paragraph paragraph) => paragraph.Runs is null ? paragraph : paragraph with
        {
            Runs = paragraph.Runs.Select(run => run with
            {
                Link = run.Link == "#" + oldName ? "#" + newName : run.Link,
                FieldBookmark = run.FieldBookmark == oldName ? newName : run.FieldBookmark,
            }).ToArray()
        };
        return document with
        {
            Paragraphs = document.Paragraphs.Select(Rewrite).ToArray(),
            Notes = document.Notes?.Select(note => note with { Paragraphs = note.Paragraphs.Select(Rewrite).ToArray() }).ToArray(),
            Tables = document.Tables?.Select(table => table with { Rows = table.Rows.Select(row => row with { Cells = row.Cells.Select(cell => cell with { Paragraphs = cell.Paragraphs.Select(Rewrite).ToArray() }).ToArray() }).ToArray() }).ToArray(),
        };
    }

    private static IEnumerable<Paragraph> AllParagraphs(DocumentContent document)
        => document.Paragraphs.Concat((document.Notes ?? []).SelectMany(note => note.Paragraphs))
            .Concat((document.Tables ?? []).SelectMany(table => table.Rows).SelectMany(row => row.Cells).SelectMany(cell => cell.Paragraphs));
}
