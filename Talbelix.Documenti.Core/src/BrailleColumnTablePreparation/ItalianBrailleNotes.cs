/*
 * Prepares short notes for braille output that places notes at the start of a page. ValidateNotes
 * must run first: it rejects content this layout cannot handle and makes sure each note has
 * exactly one empty reference run in the body. Only then can BuildNoteNumbers look up every
 * referenced id without failing. During translation, AppendDelimiter puts a placeholder where each
 * reference sits. ReplaceDelimiters later swaps each placeholder for its note's label and records
 * where that label ended up. PaginateNote lays out each note's text in one or two braille rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

namespace BrailleColumnTablePreparation;

internal sealed record NotePosition(int Line, int Cell, IReadOnlyList<BrailleRow> Rows);

internal static class NoteBraille
{
    /// <summary>
    /// Fixed placeholder sequence. Body text, note text and labels that contain it are rejected, so
    /// every occurrence in a translation comes from AppendDelimiter.
    /// </summary>
    private const string Delimiter = "⠿⠹⠯⠿⠯⠹⠿";
    internal static void ValidateNotes(DocumentContent content)
    {
        // When Tables is null, the lifted comparison is false, so only a non-empty table list is
        // rejected.
        if (content.Tables?.Count > 0)
            throw new BraillePreparationException("Le note Italbra a inizio facciata richiedono un manoscritto senza tabelle.");
        IReadOnlyList<DocumentNote> notes = content.Notes ?? Array.Empty<DocumentNote>();
        foreach (DocumentNote note in notes)
        {
            // Endnotes, notes without a label and notes with more than one paragraph are not
            // allowed.
            if (note.Endnote || note.OriginalLabel is null ||
                note.Paragraphs.Count != 1 ||
                note.OriginalLabel.Contains(Delimiter, StringComparison.Ordinal))
                throw InvalidNote();
            Paragraph p = note.Paragraphs[0];
            if (p is null || string.IsNullOrWhiteSpace(p.Text) ||
                p.Style != ParagraphStyle.Body || p.PageBreakBefore || p.HorizontalRule ||
                ((p.Bookmarks?.Count ?? 0) > 0) ||
                (p.Formatting?.ListKind is not null and not ListKind.None) ||
                p.Text.Contains('\r') || p.Text.Contains('\n') ||
                p.Text.Contains(Delimiter, StringComparison.Ordinal) ||
                p.EffectiveRuns.Any(r => r is not null && (r.NoteId is not null || r.ImageId is not null || r.Link is not null || r.Formula is not null || r.TextField is not null)))
                throw InvalidNote();
        }
        // The set starts with every note id, and each reference removes its own id. A second
        // reference to the same note, or a reference to an unknown id, fails Remove. Any ids left
        // at the end belong to notes that are never referenced.
        HashSet<string> noteUses = notes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        foreach (Paragraph paragraph in content.Paragraphs)
        {
            if (paragraph.Text.Contains(Delimiter, StringComparison.Ordinal))
                throw new BraillePreparationException("Una sequenza Braille del testo coincide con un delimitatore di composizione delle note.");
            foreach (InlineSpan run in paragraph.EffectiveRuns)
            {
                if (run.NoteId == null)
                    continue;
                if (run.Text.Length > 0 || !noteUses.Remove(run.NoteId))
                    throw new BraillePreparationException("Ogni nota Italbra deve avere un solo richiamo coerente nel corpo.");
            }
        }
        if (noteUses.Count > 0)
            throw new BraillePreparationException("Una nota Italbra non ha un richiamo nel corpo. Correggi il documento prima di ristampare.");

        static BraillePreparationException InvalidNote() => new(
            "Il progetto a inizio facciata ammette solo note Italbra brevi e numerate, in un paragrafo senza altri oggetti.");
    }
    internal static IReadOnlyDictionary<string, string> BuildNoteNumbers(DocumentContent content)
    {
        // Uses is built in body reference order, so the numbering below follows reading order.
        Dictionary<string, DocumentNote> byId = content.Notes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        DocumentNote[] uses = content.Paragraphs.SelectMany(p => p.EffectiveRuns)
            .Where(r => r.NoteId is not null).Select(r => byId[r.NoteId!]).ToArray();
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        // Notes keep their OriginalNumber. When several referenced notes share one, each gets a
        // suffix in reference order: two notes numbered "3" become "3/1" and "3/2".
        foreach (var group in uses.Where(n => n.OriginalNumber is not null).GroupBy(n => n.OriginalNumber!, StringComparer.Ordinal))
        {
            bool collide = group.Skip(1).Any();
            int repeated = 0;
            foreach (DocumentNote note in group)
                result.Add(note.Id, collide ? $"{group.Key}/{++repeated}" : group.Key);
        }
        HashSet<string> used = result.Values.ToHashSet(StringComparer.Ordinal);
        int next = 1;
        // Marked notes get sequential numbers starting from 1, skipping any label already taken.
        // If "1" and "2" are already used, the first marked note gets "3". A note with neither a
        // number nor a mark gets no entry.
        foreach (DocumentNote note in uses.Where(n => n.OriginalMark is not null))
        {
            string candidate;
            do { candidate = (next++).ToString(System.Globalization.CultureInfo.InvariantCulture); } while (!used.Add(candidate));
            result.Add(note.Id, candidate);
        }
        return result;
    }
    internal static void AppendDelimiter(StringBuilder translation, string bodyText, int bodyIndex)
    {
        // The placeholder is separated by a space from preceding non-whitespace text, and from a
        // following letter or digit in the body.
        if (translation.Length > 0 && !char.IsWhiteSpace(translation[^1]))
            translation.Append(' ');
        translation.Append(Delimiter);
        if (bodyIndex < bodyText.Length && char.IsLetterOrDigit(bodyText[bodyIndex]))
            translation.Append(' ');
    }
    internal static (string Text, IReadOnlyList<NotePosition> Positions) ReplaceDelimiters(
        string translation, int line, IReadOnlyList<string> ids, int firstId,
        IReadOnlyDictionary<string, (string Label, IReadOnlyList<BrailleRow> Rows)> notes)
    {
        int input = 0; StringBuilder building = new(translation.Length); List<NotePosition> positions = new();
        while (true)
        {
            int found = translation.IndexOf(Delimiter, input, StringComparison.Ordinal);
            if (found < 0) break;
            building.Append(translation, input, found - input);
            // The nth placeholder found in this call maps to ids[firstId + n].
            int id = firstId + positions.Count;
            if (id >= ids.Count) throw new BraillePreparationException("La traduzione contiene un delimitatore Italbra fuori posizione.");
            var note = notes[ids[id]]; building.Append(note.Label);
            // Cell is the zero-based index of the label's last character in the rebuilt line.
            positions.Add(new NotePosition(line, building.Length - 1, note.Rows));
            input = found + Delimiter.Length;
        }
        building.Append(translation, input, translation.Length - input);
        return (building.ToString(), positions);
    }
    internal static IReadOnlyList<BrailleRow> PaginateNote(string text, string label, BrailleReport report, BrailleLayoutOptions layout)
    {
        BraillePreview preview = new(text, report);
        try
        {
            // Three lines per page with no margins, header or page numbers, so the pages hold only
            // the note text. Rows with a null SourceLine are dropped, and the rest are relabelled
            // for this note.
            IReadOnlyList<BraillePage> pages = BraillePaginator.Paginate(preview, layout with
            {
                LinesPerPage = 3, TopMargin = 0, BottomMargin = 0, Header = "", PageNumbers = false,
                FirstPageNumber = 1
            }, "", null).Pages;
            BrailleRow[] rows = pages.SelectMany(p => p.Rows).Where(r => r.SourceLine != null)
                .Select(r => new BrailleRow(0, r.Cells, $"nota Italbra {label}", null, 0, 0)).ToArray();
            // Only one or two rows are accepted. Zero rows, or more than two, fall through to the
            // length error, while a failure inside the paginator is reported as a width problem.
            if (rows.Length is 1 or 2) return rows;
        }
        catch (BraillePreparationException)
        {
            throw new BraillePreparationException(
                $"La nota Italbra {label} non entra nella larghezza utile. Rivedi il testo o amplia la pagina.");
        }
        throw new BraillePreparationException(
            $"La nota Italbra {label} supera due righe Braille con la griglia scelta. Rivedi il testo o amplia la pagina.");
    }
}
