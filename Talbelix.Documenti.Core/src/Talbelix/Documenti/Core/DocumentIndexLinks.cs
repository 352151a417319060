/*
 * Turns an embedded analytical index into internal hyperlinks. Preview reads the index rows and
 * checks each row's text against its entry definition. It then collects character ranges: each
 * label links to the paragraph of its entry's first current occurrence, and each trailing
 * "vedi"/"vedi anche" path links to the referenced entry's own row in the index. It gives every
 * destination paragraph a unique bookmark name and returns links, targets and warnings.
 * ApplyIndexLinks takes that projection, adds the bookmarks and splits paragraph runs so the
 * linked ranges carry "#bookmark" links.
 */
using System.Collections.ObjectModel;
using System.Globalization;

namespace Talbelix.Documenti.Core;

public static class DocumentIndexLinks
{
    /// <summary>
    /// Wraps the collections in read-only views without copying them.
    /// </summary>
    private static DocumentIndexLinkProjection CreateProjection(
        bool hasIndex, List<DocumentIndexLink> links, Dictionary<int, string> targets, List<string> warnings
    ) => new(hasIndex, links.AsReadOnly(), new ReadOnlyDictionary<int, string>(targets), warnings.AsReadOnly());

    public static DocumentIndexLinkProjection Preview(DocumentContent document)
    {
        ArgumentNullException.ThrowIfNull(document);
        try
        {
            EmbeddedIndexLocation? location = DocumentEmbeddedIndex.Read(document);
            if (location is null)
            {
                // No embedded index yields hasIndex false with no links, targets or warnings.
                return CreateProjection(false, [], [], []);
            }
            // Duplicate entry ids make ToDictionary throw ArgumentException, which the catch below
            // turns into a warning-only projection.
            Dictionary<string, DocumentIndexEntryDefinition> definitions = location.State
                .Settings.Entries.ToDictionary(
                    definition => definition.Id, StringComparer.Ordinal
                );
            // Row 0 is skipped, so row k lives at StartParagraphIndex + k; with a start of 40,
            // Rows[1] maps to paragraph 41. This is the paragraph a "vedi" link to that entry
            // points at.
            Dictionary<string, int> firstIndices = location.State
                .Rows.Skip(1)
                .Select((row, offset) => (row.EntryId, location.StartParagraphIndex + offset + 1))
                .ToDictionary(row => row.EntryId, row => row.Item2, StringComparer.Ordinal);

            IReadOnlyDictionary<int, IReadOnlyList<DocumentIndexLocation>> locations = DocumentEmbeddedIndex.MapEntryDestinations(
                document, location
            );
            // Follows ParentId up to the root, then reverses, so a child "Fori" under "Roma"
            // yields "Roma, Fori".
            string BuildEntryPath(string id)
            {
                List<string> parts = [];
                while (true)
                {
                    DocumentIndexEntryDefinition d = definitions[id];
                    parts.Add(d.Label);
                    if (d.ParentId is null)
                    {
                        break;
                    }
                    id = d.ParentId;
                }
                parts.Reverse();
                return string.Join(", ", parts);
            }
            List<(int Paragraph, int Start, int Length, int FirstParagraph, bool See)> ranges = [];
            int pageUnknown = 0;
            // Uses the same row-to-paragraph mapping as firstIndices, starting at 1 to skip the
            // first row.
            for (int index = 1; index < location.ParagraphCount; index++)
            {
                int paragraph = location.StartParagraphIndex + index;
                DocumentIndexEntryDefinition definition = definitions[location.State.Rows[index].EntryId];
                string text = document.Paragraphs[paragraph].Text;
                // The row text must be the label alone or the label followed by " — "; anything
                // else aborts the whole preview via the catch.
                if (!text.StartsWith(definition.Label, StringComparison.Ordinal)
                || text.Length > definition.Label.Length && !text.AsSpan(definition.Label.Length).StartsWith(
                    " — ", StringComparison.Ordinal
                ))
                {
                    throw new InvalidDataException(
                        "Etichetta dell’indice diversa dalla definizione: aggiornare l’indice prima di esportare i rimandi."
                    );
                }
                // The label range starts at offset 0 and points at the first recorded occurrence;
                // entries with no occurrences stay unlinked and are only counted.
                if (locations[paragraph].Count > 0)
                {
                    ranges.Add((paragraph, 0, definition.Label.Length, locations[paragraph][0].ParagraphIndex, false));
                }
                else
                {
                    pageUnknown++;
                }
                // A cross-reference is linked only when the referenced entry has its own row; a
                // null SearchText selects "vedi ", otherwise "vedi anche ".
                if (definition.ReferenceId is not null && firstIndices.TryGetValue(
                    definition.ReferenceId, out int first
                ))
                {
                    string path = BuildEntryPath(definition.ReferenceId);
                    string reference = " — " + (definition.SearchText is null ? "vedi " : "vedi anche ") + path;
                    if (!text.EndsWith(reference, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(
                            "Rimando dell’indice diverso dalla definizione: nessun collegamento dedotto dal solo testo."
                        );
                    }
                    // Only the path is linked, placed at the end of the text; with a length-30
                    // text and the 10-character path "Roma, Fori", Start is 20.
                    ranges.Add((paragraph, text.Length - path.Length, path.Length, first, true));
                }
            }

            // Gathers every existing bookmark from body paragraphs, notes and table cells,
            // case-insensitively, so generated names cannot collide with them.
            HashSet<string> taken = document.Paragraphs.Concat(
                (document.Notes ?? []).SelectMany(note => note.Paragraphs)
            ).Concat((document.Tables ?? []).SelectMany(table => table.Rows).SelectMany(
                row => row.Cells
            ).SelectMany(cell => cell.Paragraphs)).SelectMany(
                paragraph => paragraph.Bookmarks ?? []
            ).ToHashSet(StringComparer.OrdinalIgnoreCase);
            Dictionary<int, string> targets = [];
            // Creates one bookmark per distinct destination, in ascending paragraph order, so
            // suffix numbering is deterministic.
            foreach (int paragraph in ranges.Select(
                range => range.FirstParagraph
            ).Distinct().Order())
            {
                // Paragraph 42 gives "TaIndexTarget000042"; if that is taken, "_1", "_2" and so on
                // are tried. Adding to taken also keeps generated names distinct from each other.
                string raw = "TaIndexTarget" + paragraph.ToString("D6", CultureInfo.InvariantCulture);
                string name = raw;
                int ordinal = 0;
                while (!taken.Add(name))
                {
                    name = raw + "_" + (++ordinal).ToString(CultureInfo.InvariantCulture);
                }
                if (!DocumentInternalLinks.IsPortableBookmark(name))
                {
                    throw new InvalidDataException("Destinazione tecnica dell’indice fuori dal profilo portabile.");
                }
                targets.Add(paragraph, name);
            }
            List<DocumentIndexLink> links = ranges.Select(
                range => new DocumentIndexLink(
                    range.Paragraph, range.Start, range.Length, range.FirstParagraph,
                    targets[range.FirstParagraph], range.See
                )
            ).ToList();
            List<string> warnings = [];
            if (links.Count > 0)
            {
                warnings.Add(
                    "Indice analitico: le etichette collegano il paragrafo della prima occorrenza attuale; i rimandi vedi e vedi anche collegano la voce indicata. I numeri di pagina restano quelli dell’ultimo aggiornamento e non sono collegamenti a singole pagine."
                );
            }
            if (pageUnknown > 0)
            {
                warnings.Add(
                    "Indice analitico: " + pageUnknown.ToString(
                        CultureInfo.InvariantCulture
                    ) + " voci senza occorrenze attuali, conservate come testo senza collegamento alla sorgente. Aggiornare l’indice."
                );
            }
            return CreateProjection(true, links, targets, warnings);
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or InvalidOperationException)
        {
            return CreateProjection(true, [], [], ["Indice analitico non verificabile: testo attuale conservato, rimandi portabili non generati. " + exception.Message]);
        }
    }

    /// <summary>
    /// Reruns Preview and returns the input unchanged when there are no links, including when
    /// Preview fell back to warnings.
    /// </summary>
    internal static DocumentContent ApplyIndexLinks(DocumentContent b)
    {
        DocumentIndexLinkProjection projection = Preview(b);
        if (projection.Links.Count is 0)
        {
            return b;
        }
        // Links are sorted by start within each paragraph, so the slices below come out in text
        // order.
        Dictionary<int, DocumentIndexLink[]> groups = projection.Links.GroupBy(
            link => link.ParagraphIndex
        ).ToDictionary(
            group => group.Key, group => group.OrderBy(link => link.Utf16Index).ToArray()
        );
        Paragraph[] paragraphs = b.Paragraphs.Select(
            (paragraph, index) => {
                // Targets are keyed by body paragraph index, and the bookmark is appended to any
                // existing ones.
                if (projection.Targets.TryGetValue(index, out string? target))
                {
                    paragraph = paragraph with
                    {
                        Bookmarks = (paragraph.Bookmarks ?? []).Append(target).ToArray()
                    };
                }
                if (!groups.TryGetValue(index, out DocumentIndexLink[]? ranges))
                {
                    return paragraph;
                }
                List<InlineSpan> runs = [];
                int start = 0;
                // Tracks each run's UTF-16 offset and slices paragraph.Text, so the run texts are
                // expected to concatenate to the paragraph text.
                foreach (InlineSpan span in paragraph.EffectiveRuns)
                {
                    int end = start + span.Text.Length;
                    int cut = start;
                    foreach (DocumentIndexLink range in ranges)
                    {
                        // Intersects the link with the current run; a link spanning two runs
                        // becomes two linked pieces, each keeping its run's formatting. For a run
                        // 0..15 and a link 0..10, this emits linked 0..10, then plain 10..15.
                        int left = Math.Max(start, range.Utf16Index);
                        int right = Math.Min(end, range.Utf16Index + range.Length);
                        if (left < right)
                        {
                            // Emits the unlinked gap between the previous cut and this link with
                            // the run's original formatting.
                            if (cut < left)
                            {
                                runs.Add(
                                    span with
                                    {
                                        Text = paragraph.Text[cut..left]
                                    }
                                );
                            }
                            runs.Add(
                                span with
                                {
                                    Text = paragraph.Text[left..right],
                                    Link = "#" + range.TargetBookmark
                                }
                            );
                            cut = right;
                        }
                    }
                    // Emits whatever follows the last link inside this run.
                    if (cut < end)
                    {
                        runs.Add(
                            span with
                            {
                                Text = paragraph.Text[cut..end]
                            }
                        );
                    }
                    start = end;
                }
                return paragraph with
                {
                    Runs = runs.ToArray()
                };
            }
        ).ToArray();
        return b with
        {
            Paragraphs = paragraphs
        };
    }
}
