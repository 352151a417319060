/*
 * Reviews a document's structure for accessibility problems and returns a capped, sorted list of
 * issues plus the exact total. Review checks headings first, then LaTeX figure placeholders,
 * images, tables and links. Along the way it maps each note and image to the first body paragraph
 * that refers to it, so that issues inside notes and tables can point to a paragraph. At the end
 * every index is clamped into the paragraph range, issues that need correction come first, and the
 * list is cut to MaximumListedIssues.
 */
namespace Talbelix.Documenti.Core;

/// <summary>Revisione deterministica dell’accessibilità strutturale del documento.</summary>
public static class DocumentAccessibility
{
    /// <summary>Numero massimo di elementi restituiti all’interfaccia. Il conteggio complessivo resta esatto.</summary>
    public const int MaximumListedIssues = 500;

    /// <summary>Esamina titoli, descrizioni, tabelle e collegamenti.</summary>
    public static DocumentAccessibilityResult Review(DocumentContent document)
    {
        var links = DocumentLinkEditing.Enumerate(document);
        var paragraphs = document.Paragraphs;
        var issues = new List<DocumentAccessibilityIssue>();
        static IEnumerable<InlineSpan> RunsOf(Paragraph b)
        {
            return b.EffectiveRuns;
        }
        // Turns a null or negative index into null, also when there are no paragraphs, and caps
        // larger values at the last paragraph: with 10 paragraphs, 12 becomes 9.
        int? Clamp(int? explicitIndex)
        {
            return paragraphs.Count == 0 || explicitIndex is null or < 0 ? null :
                Math.Min(explicitIndex.Value, paragraphs.Count - 1);
        }
        // Only non-empty headings update this, so an empty heading does not break the level
        // sequence of the ones around it.
        var previousLevel = 0;
        for (var paragraph = 0; paragraph < paragraphs.Count; paragraph++)
        {
            var item = paragraphs[paragraph];
            var level = (int)item.Style;
            if (level == 0) continue;
            var location = $"Paragrafo {paragraph + 1}, titolo di livello {level}";
            if (string.IsNullOrWhiteSpace(item.Text))
                issues.Add(new DocumentAccessibilityIssue("heading-empty", true, paragraph, location,
                    "Scrivi il titolo oppure applica lo stile normale."));
            else
            {
                // A heading may go up any number of levels but may go down only one at a time:
                // levels 1 then 3 are flagged, while 3 then 1 are not; a first heading at level 2
                // gets the message about starting at level 1.
                if (level > previousLevel + 1)
                {
                    var explanation = previousLevel == 0
                        ? "La struttura comincia al livello 1."
                        : $"Dopo il livello {previousLevel} verifica il livello {previousLevel + 1}.";
                    issues.Add(new DocumentAccessibilityIssue("heading-level", false, paragraph, location,
                        explanation + " Controlla la gerarchia nel contesto."));
                }
                previousLevel = level;
            }
        }
        var allIssues = new List<DocumentAccessibilityIssue>(issues);
        for (var paragraph = 0; paragraph < paragraphs.Count; paragraph++)
        {
            var text = paragraphs[paragraph].Text;
            if (text.StartsWith("[Figura LaTeX ", StringComparison.Ordinal) &&
                text.Contains("Descrizione dell’immagine assente.", StringComparison.Ordinal))
                allIssues.Add(new DocumentAccessibilityIssue("tex-figure-description", false, paragraph,
                    $"Figura LaTeX al paragrafo {paragraph + 1}",
                    "Il testo riporta il riferimento e l’eventuale didascalia. Aggiungi una descrizione verificata dell’immagine se contiene informazioni necessarie."));
        }
        var images = document.Images is null
            ? Array.Empty<DocumentImage>()
            : document.Images;
        // Both maps keep the first paragraph that refers to an id, because TryAdd ignores later
        // references.
        var mainReferences = new Dictionary<string, int>(StringComparer.Ordinal);
        var imageReferences = new Dictionary<string, int>(StringComparer.Ordinal);
        void CollectMain(IEnumerable<Paragraph> container, int paragraph, bool includeNotes)
        {
            foreach (var run in container.SelectMany(RunsOf))
            {
                if (includeNotes && run.NoteId is { } note) mainReferences.TryAdd(note, paragraph);
                if (run.ImageId is { } image) imageReferences.TryAdd(image, paragraph);
            }
        }
        // Body paragraphs must be collected before tables and notes, so that body positions win
        // and notes can be found in mainReferences.
        for (var paragraph = 0; paragraph < paragraphs.Count; paragraph++)
            CollectMain(new[] { paragraphs[paragraph] }, paragraph, true);
        // ToDictionary throws if two tables share an Id.
        var tables = (document.Tables is { } sourceTables ? sourceTables : Array.Empty<DocumentTable>()).ToDictionary(item => item.Id, StringComparer.Ordinal);
        foreach (var table in tables.Values)
            CollectMain(table.Rows.SelectMany(row => row.Cells).SelectMany(cell => cell.Paragraphs),
                table.AnchorParagraphIndex, true);
        // Notes never referenced from the body or a table are skipped. Their paragraphs are
        // scanned only for images (includeNotes is false), so a note cited inside another note
        // gets no position.
        foreach (var note in document.Notes is { } sourceNotes ? sourceNotes : Array.Empty<DocumentNote>())
            if (mainReferences.TryGetValue(note.Id, out var paragraph))
                CollectMain(note.Paragraphs, paragraph, false);
        for (var image = 0; image < images.Count; image++)
        {
            var item = images[image];
            if (string.IsNullOrWhiteSpace(item.AltText))
            {
                // Falls back to the image's own anchor when no run shows it. The anchor is capped
                // at the last paragraph, and a negative anchor gives null.
                var paragraph = imageReferences.TryGetValue(item.Id, out var referenced)
                    ? referenced
                    : item.AnchorParagraphIndex < 0 ? null : (int?)Math.Min(item.AnchorParagraphIndex, paragraphs.Count - 1);
                allIssues.Add(new DocumentAccessibilityIssue("image-description", false, paragraph, $"Immagine {image + 1}",
                    "La descrizione è vuota. Se l’immagine comunica informazioni, aggiungi un testo alternativo. Per un’immagine decorativa verifica che la descrizione vuota sia intenzionale."));
            }
        }
        foreach (var table in tables.Values)
            if (!table.FirstRowHeader && table.Rows.Count >= 2)
                allIssues.Add(new DocumentAccessibilityIssue("table-header", false, table.AnchorParagraphIndex,
                    "Tabella " + table.Id, "Se la prima riga identifica le colonne, impostala come intestazione. Verifica come leggere ciascuna cella con il contesto della colonna."));
        // Link texts are trimmed and grouped without regard to case, and a label is flagged only
        // when its group has at least two different destinations: "Qui" to #a and "qui " to #b are
        // both marked.
        var duplicateLabels = links.Where(item => !string.IsNullOrWhiteSpace(item.Text))
            .GroupBy(item => item.Text.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Select(item => item.Destination).Distinct(StringComparer.Ordinal).Skip(1).Any())
            .Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var bookmarks = DocumentInternalLinks.Targets(document);
        foreach (var item in links)
        {
            // A link in a table cell takes the table's anchor paragraph, and a link in a note
            // takes the paragraph that first cites the note.
            var paragraph = item.Address.Scope switch
            {
                DocumentLinkScope.Body => (int?)item.Address.ParagraphIndex,
                DocumentLinkScope.TableCell => tables[item.Address.OwnerId].AnchorParagraphIndex,
                DocumentLinkScope.Note => mainReferences.TryGetValue(item.Address.OwnerId, out var owner) ? owner : null,
                _ => null
            };
            if (string.IsNullOrWhiteSpace(item.Text))
                allIssues.Add(new DocumentAccessibilityIssue("link-empty", true, paragraph,
                    item.Address.Description, "Il collegamento è senza testo. Aggiungi un nome che descriva la destinazione."));
            else if (duplicateLabels.Contains(item.Text.Trim()))
                allIssues.Add(new DocumentAccessibilityIssue("link-label", false, paragraph,
                    item.Address.Description, "Lo stesso testo compare su collegamenti con destinazioni diverse. Controlla che siano distinguibili fuori contesto."));
            // Only destinations starting with '#' are checked. The name must parse as a bookmark
            // and appear among the document's targets.
            if (item.Destination.StartsWith('#'))
            {
                if (!DocumentInternalLinks.TryGetBookmark(item.Destination, out var name) || !bookmarks.ContainsKey(name))
                    allIssues.Add(new DocumentAccessibilityIssue("link-target", true, paragraph,
                        item.Address.Description, "Il rimando interno non raggiunge un segnalibro univoco nel corpo. Verifica la destinazione."));
            }
        }
        // Clamping happens after all issues are gathered, so issues from every check are treated
        // alike. Sorting by NeedsCorrection descending puts true first, and issues without a
        // paragraph go last. OrderBy is stable, so ties keep the order in which the checks added
        // them.
        var clamped = allIssues.Select(issue => issue with { ParagraphIndex = Clamp(issue.ParagraphIndex) })
            .OrderByDescending(issue => issue.NeedsCorrection).ThenBy(issue => issue.ParagraphIndex ?? int.MaxValue)
            .Take(MaximumListedIssues).ToArray();
        // The count comes from the full list, so it stays exact even when more than 500 issues
        // were cut.
        return new DocumentAccessibilityResult(clamped, allIssues.Count);
    }
}
