/*
 * Turns a document's embedded contents block into links. Each contents row after the first is
 * matched by its bookmark name to the paragraph that carries that bookmark. Rows without a match
 * stay as text and are counted in a warning. When validation fails, the method returns a result
 * with no links and one explanatory warning instead of throwing.
 */
namespace Talbelix.Documenti.Core;
public sealed record DocumentContentsLink(int ParagraphIndex, int TargetParagraphIndex, string TargetBookmark);
public sealed record DocumentContentsLinkProjection(bool HasManagedContents, IReadOnlyList<DocumentContentsLink> Links, IReadOnlyList<string> Warnings);
public static class DocumentContentsLinks
{
    public static DocumentContentsLinkProjection Preview(DocumentContent document)
    {
        ArgumentNullException.ThrowIfNull(document);
        try {
            var location = DocumentEmbeddedContents.Read(document);
            if (location is null) return new(false, Array.AsReadOnly(Array.Empty<DocumentContentsLink>()), Array.AsReadOnly(Array.Empty<string>()));
            // Row 0 is skipped here and in the loop below, so only rows from 1 on become links.
            var requested = location.State.Rows.Skip(1).Select(static row => row.Target).ToHashSet(StringComparer.Ordinal);
            // Only bookmarks named by some row are kept. If two paragraphs carry the same
            // requested bookmark, ToDictionary throws ArgumentException, which the catch below
            // turns into the unverifiable result.
            var targets = document.Paragraphs.SelectMany((paragraph, index) => (paragraph.Bookmarks ?? []).Where(requested.Contains).Select(bookmark => (bookmark, index))).ToDictionary(static x => x.bookmark, static x => x.index, StringComparer.Ordinal);
            var links = new List<DocumentContentsLink>(); var removed = 0;
            for (var row = 1; row < location.ParagraphCount; row++) {
                var target = location.State.Rows[row].Target;
                // Row r sits at paragraph StartParagraphIndex + r: with the block starting at 5,
                // row 3 links paragraph 8 to its target.
                if (targets.TryGetValue(target, out var targetParagraph)) links.Add(new(location.StartParagraphIndex + row, targetParagraph, target));
                else removed++;
            }
            var warnings = new List<string>();
            if (removed > 0) warnings.Add("Sommario: " + removed + " destinazioni rimosse. Le relative voci sono conservate come testo; aggiornare il sommario per riallinearle ai titoli.");
            if (location.State.Options.IncludePageNumbers) warnings.Add("Le pagine del sommario corrispondono all’ultimo aggiornamento nel programma. Il lettore di destinazione può impaginare diversamente; i collegamenti puntano ai titoli.");
            return new(true, links.AsReadOnly(), warnings.AsReadOnly());
        } catch (Exception exception) when (exception is InvalidDataException or ArgumentException or InvalidOperationException) {
            // Only these three exception types are converted, and any other exception propagates.
            // HasManagedContents is true even when Read itself threw, and the exception message is
            // appended to the warning.
            return new(true, Array.AsReadOnly(Array.Empty<DocumentContentsLink>()), Array.AsReadOnly(new[] { "Sommario non verificabile: testo attuale conservato, collegamenti interni non generati. Aggiornare o rimuovere il sommario nella copia TADOC originale. " + exception.Message }));
        }
    }
}
