/*
 * Searches, and optionally replaces, text in body paragraphs, note paragraphs and table-cell
 * paragraphs, and returns a preview that holds a SHA-256 hash of the input and the rewritten copy.
 * Preview compiles each rule into a non-backtracking regex and runs the rules in order. Each rule
 * scans the result left by the previous one. Matches are filtered by grapheme boundaries, whole
 * words and covered objects, and the survivors become splices that Apply(Paragraph, ...) turns
 * into new runs. Apply(DocumentContent, ...) recomputes the hash of the caller's document and
 * returns the copy only if it still matches. Size, count and wall-clock limits throw before any
 * result is returned.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talbelix.Documenti.Core;

/// <summary>Ricerca e sostituzione di testo con esiti per paragrafo e limiti anti-degenerazione.</summary>
public static class DocumentSearch
{
    /// <summary>
    /// The cap covers all rules and paragraphs together, and it counts matches that are later
    /// skipped as well.
    /// </summary>
    public const int MaximumOccurrences = 10_000;
    public const int MaximumRules = 100;
    /// <summary>
    /// Runs are counted over the whole document, and a paragraph with no Runs list counts as one
    /// run.
    /// </summary>
    public const int MaximumRuns = 200_000;
    /// <summary>
    /// Passed to every compiled Regex so that a single match attempt cannot run unbounded.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// A single Stopwatch spans the whole Preview call, so this is a total budget rather than a
    /// per-rule budget.
    /// </summary>
    private static readonly TimeSpan WorkTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Cerca testo del corpo, di note e tabelle senza sostituire il contenuto.</summary>
    public static DocumentSearchPreview Find(
        DocumentContent document, string pattern,
        bool regularExpression = false, bool ignoreCase = false,
        DocumentSearchOptions? options = null) =>
        Preview(document, [new ReplacementRule(pattern, "", regularExpression, ignoreCase)],
            options ?? new(true, true, true, false), false);

    /// <summary>Costruisce una copia atomica del documento; la copia aggiorna anche stile e testo grezzo.</summary>
    public static DocumentSearchPreview ReplacePreview(
        DocumentContent document, ReplacementRule rule,
        DocumentSearchOptions? options = null) =>
        Preview(document, [rule], options ?? new(true, true, true, false), true);

    /// <summary>Costruisce una copia atomica applicando più regole in ordine sui paragrafi originali.</summary>
    public static DocumentSearchPreview BatchReplacePreview(
        DocumentContent document, IReadOnlyList<ReplacementRule> rules,
        DocumentSearchOptions? options = null) =>
        Preview(document, rules, options ?? new(true, true, true, false), true);

    /// <summary>Applica una sostituzione solo se il documento corrente coincide con quello dell'anteprima.</summary>
    public static DocumentContent Apply(DocumentContent current, DocumentSearchPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // Validation comes before hashing so that a degenerate document is rejected before it is
        // serialized.
        ValidateDegenerate(current);
        if (DocumentHash(current) != preview.DocumentSha256)
            throw new InvalidDataException(
                "Il documento è cambiato dopo l'anteprima. Ripetere la ricerca sulla copia attuale.");
        DocumentContent result = preview.CreateCopy();
        // The returned document is checked against the model rules once more.
        DocumentModel.Validate(result);
        return result;
    }

    private static DocumentSearchPreview Preview(
        DocumentContent document, IReadOnlyList<ReplacementRule> rules,
        DocumentSearchOptions options, bool replace)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(options);
        // An empty rule list is accepted: the result is then the input document, with no
        // occurrences.
        if (rules.Count > MaximumRules) throw new ArgumentException("Massimo cento regole per anteprima.");
        if (!options.Body && !options.Notes && !options.Tables)
            throw new ArgumentException("Selezionare almeno un ambito di ricerca.");
        var compiled = new List<(Regex Regex, ReplacementRule Rule)>();
        foreach (ReplacementRule rule in rules)
        {
            // A replacement may be empty, which deletes the match; Find relies on this by passing
            // an empty replacement.
            if (rule is null || string.IsNullOrEmpty(rule.Pattern) || rule.Pattern.Length > 4096 ||
                rule.Replacement is null || rule.Replacement.Length > 4096)
                throw new ArgumentException("Ricerca vuota oppure regola oltre 4096 caratteri.");
            // Unpaired surrogates are rejected before compilation, for both the pattern and the
            // replacement.
            AssertScalars(rule.Pattern);
            AssertScalars(rule.Replacement);
            // Plain-text rules are escaped, so their characters match literally. Only regex rules
            // later expand substitutions such as $1 through Match.Result.
            compiled.Add((new Regex(rule.RegularExpression ? rule.Pattern : Regex.Escape(rule.Pattern),
                RegexOptions.NonBacktracking | (rule.IgnoreCase ? RegexOptions.IgnoreCase : 0), MatchTimeout), rule));
        }
        ValidateDegenerate(document);
        string originalHash = DocumentHash(document);
        // Starts as the input and is replaced after each rule that edits something, so later rules
        // see earlier replacements.
        DocumentContent? result = document;
        var occurrences = new List<DocumentTextOccurrence>();
        int matched = 0;
        int skippedOverlaps = 0;
        int totalMatches = 0;
        var watch = Stopwatch.StartNew();
        for (int ruleIndex = 0; ruleIndex < compiled.Count; ruleIndex++)
        {
            (Regex regex, ReplacementRule rule) = compiled[ruleIndex];
            var edits = new Dictionary<DocumentTextAddress, Paragraph>();
            // Summed over every scope, including unselected ones. It is then adjusted by each
            // splice's length change to enforce the two-million limit.
            long resultLength = Addressable(result).Sum(item => (long)item.Paragraph.Text.Length);
            foreach ((DocumentTextAddress address, Paragraph paragraph) in Addressable(result))
            {
                Checkpoint(ref watch);
                // Any scope that is neither Body nor Note is treated as a table scope.
                if ((address.Scope == DocumentTextScope.Body && !options.Body) ||
                    (address.Scope == DocumentTextScope.Note && !options.Notes) ||
                    (address.Scope != DocumentTextScope.Body && address.Scope != DocumentTextScope.Note && !options.Tables)) continue;
                // These stay null until a match in this paragraph needs them, so paragraphs
                // without matches cost only the regex scan.
                HashSet<int>? boundaries = null;
                List<TextRunSpan>? layout = null;
                int[]? atomicBoundaries = null;
                TextRunSpan[]? styledRuns = null;
                var splices = new List<TextSplice>();
                // The index only moves forward, because Regex.Matches yields non-overlapping
                // matches from left to right.
                int run = 0;
                foreach (Match match in regex.Matches(paragraph.Text))
                {
                    Checkpoint(ref watch);
                    // The counter is incremented before any filtering, so rejected matches also
                    // use up the limit.
                    if (++totalMatches > MaximumOccurrences)
                        throw new InvalidDataException("Oltre diecimila corrispondenze complessive: restringere la ricerca.");
                    var actualBoundaries = boundaries ??= Boundaries(paragraph.Text);
                    if (!actualBoundaries.Contains(match.Index) || !actualBoundaries.Contains(match.Index + match.Length))
                    { skippedOverlaps++; continue; }
                    // Matches rejected by the whole-word test are neither recorded nor counted as
                    // skipped.
                    if (options.WholeWords && (!WordBoundary(paragraph.Text, match.Index) ||
                        !WordBoundary(paragraph.Text, match.Index + match.Length))) continue;
                    if (layout is null)
                    {
                        // Each effective run is mapped to its half-open offsets, and invalid
                        // collects the end offset of each image or note run. For runs "ab", note
                        // "x", "cd" the layout is (0,2),(2,3),(3,5) and invalid is {3}.
                        layout = new List<TextRunSpan>(); int cursor = 0; var invalid = new List<int>();
                        foreach (InlineSpan item in paragraph.EffectiveRuns)
                        {
                            layout.Add(new TextRunSpan(cursor, cursor + item.Text.Length, item));
                            cursor += item.Text.Length;
                            if (item.ImageId is not null || item.NoteId is not null) invalid.Add(cursor);
                        }
                        // The cursor never decreases, so the array is already ascending, as the
                        // binary search in CoveredObjectReason requires. Distinct drops repeats
                        // left by zero-length object runs.
                        atomicBoundaries = invalid.Distinct().ToArray();
                        // Only non-empty formula or field runs are kept, ordered by start offset.
                        styledRuns = layout.Where(item => item.End > item.Start && (item.Run.Formula is not null ||
                            item.Run.TextField.HasValue)).ToArray();
                    }
                    string? blocker = CoveredObjectReason(match.Index, match.Length, atomicBoundaries!, styledRuns!);
                    // When searching without replacing, the recorded replacement is the matched
                    // text itself.
                    string replacement = replace ? (rule.RegularExpression ? match.Result(rule.Replacement) : rule.Replacement) : match.Value;
                    // A regex substitution such as repeated $0 can grow past the limit even though
                    // the rule text itself is within it.
                    if (replacement.Length > 4096 && replace) throw new InvalidDataException("Una sostituzione espansa supera 4096 caratteri.");
                    AssertScalars(replacement);
                    // Every surviving match is recorded, with a 1-based rule number and whether it
                    // can be replaced.
                    occurrences.Add(new(address, ruleIndex + 1, match.Index, match.Length, match.Value, replacement, blocker is null, blocker));
                    // A blocked match, or a replacement identical to the match, produces no splice
                    // and is not added to matched.
                    if (replace && blocker is null && replacement != match.Value)
                    {
                        resultLength += replacement.Length - match.Length;
                        if (resultLength > 2_000_000L)
                            throw new InvalidDataException("Risultato oltre due milioni di unità UTF-16.");
                        while (run < layout.Count - 1 && layout[run].End <= match.Index) run++;
                        TextRunSpan first = layout[run];
                        // For an insertion at the very end of the paragraph, the inserted text
                        // takes its attributes from the last non-empty plain run, not from a
                        // trailing formula, field or empty run.
                        if (match.Length == 0 && match.Index == paragraph.Text.Length)
                            first = layout.LastOrDefault(item => item.End > item.Start && item.Run.Formula is null &&
                                !item.Run.TextField.HasValue) ?? first;
                        // Text replacing the start of a formula or field run gets no formatting
                        // and no link.
                        InlineFormatting? formatting = first.Run.Formula is not null || first.Run.TextField.HasValue ? null : first.Run.Formatting;
                        string? link = first.Run.Formula is not null || first.Run.TextField.HasValue ? null : first.Run.Link;
                        // The link is kept only if every non-empty run the match touches carries
                        // the same link; otherwise it is dropped.
                        if (match.Length > 0)
                            for (int overlap = run; overlap < layout.Count && layout[overlap].Start < match.Index + match.Length; overlap++)
                                if (layout[overlap].End > match.Index && layout[overlap].Start < layout[overlap].End && layout[overlap].Run.Link != link)
                                { link = null; break; }
                        splices.Add(new(match.Index, match.Length, replacement, formatting, link));
                        matched++;
                    }
                }
                // Splices are in ascending, non-overlapping order, which is what Apply(Paragraph,
                // ...) needs to copy the runs in a single pass.
                if (splices.Count > 0) edits.Add(address, Apply(paragraph, splices));
            }
            // Paragraphs without edits are passed through unchanged; the whole document is rebuilt
            // once per rule.
            if (edits.Count > 0) result = WithParagraphs(result, (address, paragraph) => edits.GetValueOrDefault(address, paragraph));
            // Revalidating after each rule means the next rule starts from a document that is
            // within the limits again.
            ValidateDegenerate(result);
            Checkpoint(ref watch);
        }
        // The preview carries the hash of the input, not of the result, so Apply can compare it
        // with the caller's current document.
        return new(originalHash, result, occurrences, matched, skippedOverlaps);
    }

    /// <summary>
    /// Returns a user-facing reason when the match range cuts into an image, a note reference, a
    /// field or a formula; returns null otherwise.
    /// </summary>
    private static string? CoveredObjectReason(int start, int length, int[] invalid, TextRunSpan[] styled)
    {
        int end = start + length;
        // Finds the first object end offset strictly after start. An exact hit moves one place on,
        // so a match beginning right after an object is allowed. With invalid {3}, start 1 and end
        // 5, the entry 3 < 5 blocks the match.
        int found = Array.BinarySearch(invalid, start);
        found = found >= 0 ? found + 1 : ~found;
        if (length > 0 && found < invalid.Length && invalid[found] < end)
            return "La corrispondenza attraversa un'immagine o un rimando.";
        // A lower-bound search for the first styled run that ends after start.
        int low = 0;
        int high = styled.Length;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (styled[middle].End <= start) low = middle + 1; else high = middle;
        }
        // An empty match is blocked only strictly inside a styled run. With a run at (4,7), an
        // insertion at 4 passes and one at 5 is blocked.
        if (low < styled.Length && (length == 0 ? styled[low].Start < start : styled[low].Start < end))
            return styled[low].Run.TextField.HasValue ? "Il testo appartiene a un campo del documento: usare il gestore campi." : "Il testo appartiene a una formula conservata come oggetto.";
        return null;
    }

    /// <summary>
    /// Rebuilds the runs by alternately copying untouched stretches and inserting replacement runs,
    /// then checks that objects still sit on grapheme boundaries.
    /// </summary>
    private static Paragraph Apply(Paragraph paragraph, List<TextSplice> splices)
    {
        IReadOnlyList<InlineSpan> input = paragraph.EffectiveRuns;
        List<InlineSpan> output = new();
        int runIndex = 0, offset = 0, position = 0;
        foreach (TextSplice splice in splices)
        {
            // Copies the runs up to the splice start, then skips the matched range.
            Copy(splice.Start, true, ref runIndex, ref offset, ref position, input, output);
            // An empty replacement adds no run, so the match is simply deleted.
            if (splice.Replacement.Length > 0) Add(new(splice.Replacement, splice.Formatting, null, null, splice.Link), output);
            Copy(splice.Start + splice.Length, false, ref runIndex, ref offset, ref position, input, output);
        }
        // Copies whatever follows the last splice.
        Copy(paragraph.Text.Length, true, ref runIndex, ref offset, ref position, input, output);
        string text = string.Concat(output.Select(item => item.Text));
        // Nessun modificatore Unicode diventa base stampabile, cifra o segno di una formula.
        HashSet<int> valid = Boundaries(text); int outputOffset = 0;
        foreach (InlineSpan item in output)
        {
            if (item.Formula is not null || item.TextField.HasValue)
            {
                // A formula or field run must begin and end on grapheme boundaries of the new
                // text. This fails, for instance, if the run would start with a combining mark
                // joined to a preceding replacement letter.
                if (!valid.Contains(outputOffset) || !valid.Contains(outputOffset + item.Text.Length))
                    throw new InvalidDataException("La sostituzione unisce un grafema a una formula. Scegliere un testo che lasci distinti gli oggetti.");
            }
            outputOffset += item.Text.Length;
            // The end offset of each note or image run must remain a cluster boundary.
            if ((item.NoteId is not null || item.ImageId is not null) && !valid.Contains(outputOffset))
                throw new InvalidDataException("La sostituzione unisce un grafema attraverso un rimando o un'immagine. Scegliere un testo che lasci distinti gli oggetti.");
        }
        // Paragraphs stored without runs keep Runs null, and only their Text changes.
        return paragraph with { Text = text, Runs = paragraph.Runs is null ? null : output.ToArray() };
    }

    /// <summary>
    /// Returns the start offset of every text element plus the text length; for an empty string the
    /// set is {0}.
    /// </summary>
    private static HashSet<int> Boundaries(string text) => StringInfo.ParseCombiningCharacters(text).Append(text.Length).ToHashSet();

    /// <summary>
    /// An offset counts as a boundary unless there is a word character on both sides, so both ends
    /// of the text always qualify. Inside "concatenate", "cat" fails because "n" precedes it and
    /// "e" follows it.
    /// </summary>
    private static bool WordBoundary(string text, int offset)
    {
        bool before = offset > 0 && Rune.DecodeLastFromUtf16(text.AsSpan(0, offset), out Rune beforeRune, out _) == OperationStatus.Done && IsWordRune(beforeRune);
        bool after = offset < text.Length && Rune.DecodeFromUtf16(text.AsSpan(offset), out Rune afterRune, out _) == OperationStatus.Done && IsWordRune(afterRune);
        return !before || !after;
    }

    /// <summary>
    /// Letters, combining marks, digits and other numbers, and connector punctuation such as the
    /// underscore count as word characters.
    /// </summary>
    internal static bool IsWordRune(Rune rune) => Rune.GetUnicodeCategory(rune) switch
    { UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter or
      UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter or UnicodeCategory.NonSpacingMark or
      UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark or UnicodeCategory.DecimalDigitNumber or
      UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber or
      UnicodeCategory.ConnectorPunctuation => true, _ => false };

    private static void AssertScalars(string text)
    {
        // Advances one scalar at a time; an unpaired surrogate makes the decode return a status
        // other than Done.
        for (int offset = 0; offset < text.Length;)
        {
            if (Rune.DecodeFromUtf16(text.AsSpan(offset), out _, out int width) != OperationStatus.Done)
                throw new InvalidDataException("Testo con una coppia UTF-16 incompleta. Nessuna sostituzione applicata.");
            offset += width;
        }
    }

    /// <summary>Rifiuta documenti degenerati prima di calcolarne identità o ricerca.</summary>
    private static void ValidateDegenerate(DocumentContent document)
    {
        DocumentModel.Validate(document);
        long length = 0, runs = 0;
        int paragraphs = 0;
        foreach ((_, Paragraph paragraph) in Addressable(document))
        {
            // The limits accumulate across all scopes, so many small notes and tables can exceed
            // them together.
            if (++paragraphs > 100_000 ||
                (length += paragraph.Text.Length) > 2_000_000L ||
                (runs += paragraph.Runs?.Count ?? 1L) > MaximumRuns)
                throw new InvalidDataException(
                    "Documento oltre i limiti della ricerca ricca: due milioni di unità UTF-16, centomila paragrafi e duecentomila sequenze.");
            AssertScalars(paragraph.Text);
            if (paragraph.Runs is not null)
            {
                // Lengths are compared first as a cheap check. The concatenation then checks that
                // the runs spell out exactly Text, and a mismatch is rejected rather than
                // repaired.
                if (paragraph.Runs.Sum(run => (long)run.Text.Length) != paragraph.Text.Length ||
                    string.Concat(paragraph.Runs.Select(run => run.Text)) != paragraph.Text)
                    throw new InvalidDataException("Testo e sequenze formattate incoerenti. Nessun contenuto viene appiattito automaticamente.");
            }
            foreach (InlineSpan run in paragraph.Runs ?? []) AssertScalars(run.Text);
        }
    }

    /// <summary>
    /// Yields body paragraphs, then note paragraphs, then table-cell paragraphs in the layout
    /// analysis anchor order. Non-table addresses use -1 for row, cell and column.
    /// </summary>
    private static IEnumerable<(DocumentTextAddress Address, Paragraph Paragraph)> Addressable(DocumentContent document)
    {
        for (int index = 0; index < document.Paragraphs.Count; index++)
            yield return (new(DocumentTextScope.Body, "", index, -1, -1, -1), document.Paragraphs[index]);
        foreach (DocumentNote note in document.Notes ?? [])
            for (int index = 0; index < note.Paragraphs.Count; index++)
                yield return (new(DocumentTextScope.Note, note.Id, index, -1, -1, -1), note.Paragraphs[index]);
        foreach (DocumentTable table in document.Tables ?? [])
            foreach (DocumentTableAnchor cell in DocumentTableLayout.Analyze(table).Anchors)
                for (int index = 0; index < cell.Cell.Paragraphs.Count; index++)
                    yield return (new(DocumentTextScope.TableCell, table.Id, index,
                        cell.RowIndex, cell.CellIndex, cell.ColumnIndex), cell.Cell.Paragraphs[index]);
    }

    /// <summary>
    /// Must build the same addresses as Addressable, so that the edit lookup in Preview finds every
    /// changed paragraph.
    /// </summary>
    private static DocumentContent WithParagraphs(DocumentContent document,
        Func<DocumentTextAddress, Paragraph, Paragraph> edit) => document with
    {
        Paragraphs = document.Paragraphs.Select((paragraph, index) => edit(new(DocumentTextScope.Body, "", index, -1, -1, -1), paragraph)).ToArray(),
        Notes = document.Notes?.Select(note => note with
        {
            Paragraphs = note.Paragraphs.Select((paragraph, index) => edit(new(DocumentTextScope.Note, note.Id, index, -1, -1, -1), paragraph)).ToArray()
        }).ToArray(),
        Tables = document.Tables?.Select(table =>
        {
            // Supplies the column index for each row and cell pair from the same layout analysis
            // that Addressable uses.
            Dictionary<(int Row, int Cell), int> columns =
                DocumentTableLayout.Analyze(table).Anchors.ToDictionary(item => (item.RowIndex, item.CellIndex), item => item.ColumnIndex);
            return table with { Rows = table.Rows.Select((row, rowIndex) => row with
            {
                Cells = row.Cells.Select((cell, cellIndex) => cell with
                {
                    Paragraphs = cell.Paragraphs.Select((paragraph, index) => edit(new(DocumentTextScope.TableCell,
                        table.Id, index, rowIndex, cellIndex, columns[(rowIndex, cellIndex)]), paragraph)).ToArray()
                }).ToArray()
            }).ToArray() };
        }).ToArray()
    };

    private static string DocumentHash(DocumentContent document)
    {
        // Custom metadata is copied into an ordinally sorted dictionary, so the order of its
        // entries does not change the hash.
        if (document.Metadata?.Custom is { } custom)
            document = document with
            {
                Metadata = document.Metadata with
                {
                    Custom = new SortedDictionary<string, string>(custom.ToDictionary(entry => entry.Key, entry => entry.Value),
                        StringComparer.Ordinal)
                }
            };
        // Hashes the default JSON serialization and returns uppercase hexadecimal, which Apply
        // compares by exact string equality.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(document)));
    }

    /// <summary>
    /// Start and Length are offsets in the paragraph text before any splice of the same rule is
    /// applied.
    /// </summary>
    private sealed record TextSplice(int Start, int Length, string Replacement, InlineFormatting? Formatting, string? Link);
    /// <summary>
    /// End is exclusive.
    /// </summary>
    private sealed record TextRunSpan(int Start, int End, InlineSpan Run);

    private static void Checkpoint(ref Stopwatch watch)
    {
        // Throws as soon as the shared elapsed time passes WorkTimeout, wherever the check is
        // placed.
        if (watch.Elapsed > WorkTimeout) throw new InvalidDataException("Ricerca oltre dieci secondi: restringere le regole o gli ambiti.");
    }

    private static void Add(InlineSpan run, List<InlineSpan> output)
    {
        // Caps the number of output runs per paragraph rebuild at one hundred thousand.
        if (output.Count == 100_000)
            throw new InvalidDataException("Troppe sequenze dopo la sostituzione.");
        output.Add(run);
    }
    /// <summary>
    /// Walks the input runs until position reaches limit. With keep set, the text is copied: an
    /// intact run is reused whole, and a partial piece becomes a substring. Otherwise the text is
    /// dropped.
    /// </summary>
    private static void Copy(int limit, bool keep, ref int runIndex, ref int offset, ref int position,
        IReadOnlyList<InlineSpan> input, List<InlineSpan> output)
    {
        while (runIndex < input.Count)
        {
            InlineSpan run = input[runIndex];
            // Empty runs are emitted even when keep is false, and before the limit test, so
            // zero-length runs at a splice point come before the inserted text.
            if (run.Text.Length == 0) { Add(run, output); runIndex++; continue; }
            if (position == limit) break;
            // For run "hello" at offset 0, position 0 and limit 3, count is 3, "hel" is copied,
            // and the next call resumes at offset 3.
            int count = Math.Min(limit - position, run.Text.Length - offset);
            bool complete = offset + count == run.Text.Length;
            if (keep)
            {
                if (offset == 0 && complete) Add(run, output);
                else Add(run with { Text = run.Text.Substring(offset, count),
                    NoteId = complete ? run.NoteId : null, ImageId = complete ? run.ImageId : null }, output);
            }
            else if (complete && (run.NoteId is not null || run.ImageId is not null))
                Add(run with { Text = "" }, output);
            offset += count; position += count;
            // The offset inside a run resets only once the run has been fully consumed.
            if (complete) { runIndex++; offset = 0; }
        }
    }
}
