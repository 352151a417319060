/*
 * Lists and rewrites hyperlinks in a DocumentContent without changing the instance it is given.
 * Enumerate walks body paragraphs, then note paragraphs, then table cell paragraphs. It turns each
 * unbroken stretch of runs sharing one link into an occurrence that carries a SHA-256 fingerprint
 * of the whole document. Update and Remove both go through Change, which enumerates the document
 * again. Change accepts the selected occurrence only if it equals one of these current
 * occurrences, then builds a copy with the chosen runs' Link set or cleared and validates that
 * copy.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CompoundFile;

namespace Talbelix.Documenti.Core;

/// <summary>Operazione pura di modifica o rimozione dei collegamenti.</summary>
public static class DocumentLinkEditing
{
    public const int MaximumDestinationCharacters = 8192;
    public const int MaximumOccurrences = 100_000;

    /// <summary>
    /// Returns the input unchanged when it is an absolute http, https or mailto URI of at most 8192
    /// characters, without surrounding whitespace or control characters, that also passes
    /// IsValidLinkUri. http and https need a non-blank host, and mailto needs a non-blank address
    /// before any '?', so "mailto:?subject=x" throws.
    /// </summary>
    public static string ValidateDestination(string destination)
    {
        if (string.IsNullOrWhiteSpace(destination) || destination.Length > MaximumDestinationCharacters
            || destination != destination.Trim() || destination.Any(char.IsControl)
            || !Uri.TryCreate(destination, UriKind.Absolute, out Uri? uri)
            || !UriStringValidator.IsValidLinkUri(destination, uri)
            || uri.Scheme is not ("http" or "https" or "mailto")
            || (uri.Scheme is "http" or "https" && string.IsNullOrWhiteSpace(uri.Host))
            || (uri.Scheme == "mailto" && string.IsNullOrWhiteSpace(destination[(destination.IndexOf(':') + 1)..].Split('?')[0])))
        {
            throw new ArgumentException("Indicare una destinazione assoluta HTTP, HTTPS o mailto valida, senza spazi iniziali o finali né caratteri di controllo.", nameof(destination));
        }
        return destination;
    }

    /// <summary>
    /// A null or invalid destination yields false, because ValidateDestination reports every
    /// rejection as an ArgumentException.
    /// </summary>
    public static bool IsSupportedDestination(string destination)
    {
        try
        {
            ValidateDestination(destination);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static IReadOnlyList<DocumentLinkOccurrence> Enumerate(DocumentContent document)
    {
        DocumentModel.Validate(document);
        // All paragraphs are checked before any occurrence is built, so run positions are never
        // taken from runs whose joined text differs from Text; paragraphs without Runs are
        // skipped.
        foreach ((DocumentLinkAddress address, Paragraph paragraph) in Paragraphs(document))
        {
            if (paragraph.Runs is not null && string.Concat(paragraph.Runs.Select(run => run.Text)) != paragraph.Text)
            {
                throw new InvalidDataException("Le sequenze formattate non corrispondono al testo. Nessun collegamento viene modificato o dedotto da posizioni obsolete.");
            }
        }
        // Computed once and stamped on every occurrence, so any change to the document yields
        // different occurrence values.
        string fingerprint = DocumentFingerprint(document);
        List<DocumentLinkOccurrence> occurrences = [];
        foreach ((DocumentLinkAddress address, Paragraph paragraph) in Paragraphs(document))
        {
            IReadOnlyList<InlineSpan>? runs = paragraph.Runs;
            if (runs is null) continue;
            int index = 0;
            while (index < runs.Count)
            {
                string? destination = runs[index].Link;
                if (destination is null) { index++; continue; }
                int first = index;
                StringBuilder text = new();
                // Groups consecutive runs with ordinally equal links. For example, links [A, A,
                // null, A, B] give A at run 0 with count 2, A at run 3 with count 1, and B at run
                // 4 with count 1.
                while (index < runs.Count && string.Equals(runs[index].Link, destination, StringComparison.Ordinal))
                {
                    text.Append(runs[index].Text);
                    index++;
                }
                // Throws when a 100,001st occurrence would be added.
                if (occurrences.Count == MaximumOccurrences)
                {
                    throw new InvalidDataException("Troppi collegamenti per il gestore: suddividere il documento senza perdere i contenuti.");
                }
                occurrences.Add(new DocumentLinkOccurrence(address, first, index - first, destination, text.ToString(), fingerprint));
            }
        }
        return occurrences.AsReadOnly();
    }

    public static DocumentLinkEditResult Update(DocumentContent document, DocumentLinkOccurrence selected, string destination, bool allIdentical = false)
        => Change(document, selected, destination.StartsWith('#') ? DocumentInternalLinks.ValidateDestination(document, destination) : ValidateDestination(destination), allIdentical);

    public static DocumentLinkEditResult Remove(DocumentContent document, DocumentLinkOccurrence selected, bool allIdentical = false)
        => Change(document, selected, null, allIdentical);

    private static DocumentLinkEditResult Change(DocumentContent document, DocumentLinkOccurrence selected, string? destination, bool allIdentical)
    {
        ArgumentNullException.ThrowIfNull(selected);
        // Re-enumerating also re-runs validation and the fingerprint, so a selection taken from
        // another or an edited copy is not found.
        IReadOnlyList<DocumentLinkOccurrence> current = Enumerate(document);
        if (!current.Contains(selected))
        {
            throw new InvalidDataException("Il collegamento selezionato appartiene a una copia diversa o modificata. Riaprire il gestore e scegliere la posizione attuale.");
        }
        // With allIdentical, every occurrence with the same destination is chosen. Those already
        // pointing at the new destination are dropped, so an edit that changes nothing counts as
        // zero.
        DocumentLinkOccurrence[] selectedOccurrences = current
            .Where(candidate => allIdentical ? string.Equals(candidate.Destination, selected.Destination, StringComparison.Ordinal) : candidate == selected)
            .Where(candidate => !string.Equals(candidate.Destination, destination, StringComparison.Ordinal))
            .ToArray();
        if (selectedOccurrences.Length == 0)
        {
            // The input document is returned as is, with both counts at zero.
            return new DocumentLinkEditResult(document, 0, 0);
        }
        Dictionary<DocumentLinkAddress, DocumentLinkOccurrence[]> grouped = selectedOccurrences.GroupBy(candidate => candidate.Address).ToDictionary(candidate => candidate.Key, candidate => candidate.ToArray());
        Paragraph Rewrite(DocumentLinkAddress address, Paragraph paragraph)
        {
            if (!grouped.TryGetValue(address, out DocumentLinkOccurrence[]? groupedOccurrences)) return paragraph;
            // Runs is non-null here, since occurrences come only from paragraphs that have runs;
            // the array is copied so the original paragraph is left untouched.
            InlineSpan[] runs = paragraph.Runs!.ToArray();
            foreach (DocumentLinkOccurrence occurrence in groupedOccurrences)
            {
                for (int i = occurrence.FirstRun; i < occurrence.FirstRun + occurrence.RunCount; i++) runs[i] = runs[i] with { Link = destination };
            }
            return paragraph with { Runs = runs };
        }
        // Addresses are rebuilt exactly as Paragraphs builds them, so each rewritten paragraph
        // finds its group in the dictionary.
        DocumentContent changed = document with
        {
            Paragraphs = document.Paragraphs.Select((paragraph, paragraphIndex) => Rewrite(new DocumentLinkAddress(DocumentLinkScope.Body, "", paragraphIndex, -1, -1), paragraph)).ToArray(),
            Notes = document.Notes?.Select(note => note with { Paragraphs = note.Paragraphs.Select((paragraph, paragraphIndex) => Rewrite(new DocumentLinkAddress(DocumentLinkScope.Note, note.Id, paragraphIndex, -1, -1), paragraph)).ToArray() }).ToArray(),
            Tables = document.Tables?.Select(table => table with
            {
                Rows = table.Rows.Select((row, rowIndex) => row with
                {
                    Cells = row.Cells.Select((cell, cellIndex) => cell with
                    {
                        Paragraphs = cell.Paragraphs.Select((paragraph, paragraphIndex) => Rewrite(new DocumentLinkAddress(DocumentLinkScope.TableCell, table.Id, paragraphIndex, rowIndex, cellIndex), paragraph)).ToArray()
                    }).ToArray()
                }).ToArray()
            }).ToArray(),
        };
        DocumentModel.Validate(changed);
        // Reports how many occurrences and how many runs were changed.
        return new DocumentLinkEditResult(changed, selectedOccurrences.Length, selectedOccurrences.Sum(candidate => candidate.RunCount));
    }

    private static IEnumerable<(DocumentLinkAddress Address, Paragraph Paragraph)> Paragraphs(DocumentContent document)
    {
        // Body and note addresses use -1 for row and cell, and body paragraphs use "" as the owner
        // id.
        for (int i = 0; i < document.Paragraphs.Count; i++) yield return (new DocumentLinkAddress(DocumentLinkScope.Body, "", i, -1, -1), document.Paragraphs[i]);
        foreach (DocumentNote note in document.Notes ?? [])
            for (int i = 0; i < note.Paragraphs.Count; i++) yield return (new DocumentLinkAddress(DocumentLinkScope.Note, note.Id, i, -1, -1), note.Paragraphs[i]);
        foreach (DocumentTable table in document.Tables ?? [])
            for (int r = 0; r < table.Rows.Count; r++)
                for (int c = 0; c < table.Rows[r].Cells.Count; c++)
                    for (int i = 0; i < table.Rows[r].Cells[c].Paragraphs.Count; i++)
                        yield return (new DocumentLinkAddress(DocumentLinkScope.TableCell, table.Id, i, r, c), table.Rows[r].Cells[c].Paragraphs[i]);
    }

    private static string DocumentFingerprint(DocumentContent document)
    {
        IReadOnlyDictionary<string, string>? custom = document.Metadata?.Custom;
        if (custom is not null)
        {
            // Custom metadata is copied into an ordinally sorted dictionary, so the key order in
            // the source does not change the hash.
            document = document with { Metadata = document.Metadata! with { Custom = new SortedDictionary<string, string>(custom.ToDictionary(pair => pair.Key, pair => pair.Value), StringComparer.Ordinal) } };
        }
        // The JSON bytes of the whole document are hashed and returned as uppercase hex.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(document)));
    }
}
