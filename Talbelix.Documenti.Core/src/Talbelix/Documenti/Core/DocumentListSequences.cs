/*
 * Assigns list numbering to a sequence of paragraphs in order. Unidentified list items use
 * per-level run and counter arrays for nine nesting levels, which reset at non-list paragraphs and
 * at requested break indices. Items with a sequence identity use a dictionary keyed by identity
 * and level that survives those resets. Both paths draw run ids from one shared counter. The
 * DocumentContent overload passes table and anchored-image indices as breaks, and
 * HasExplicitNumbering reports whether any body, note or table-cell paragraph sets a start number
 * or identity.
 */
namespace Talbelix.Documenti.Core;

public static class DocumentListSequences
{
    public static IReadOnlyList<DocumentListPosition> Plan(IReadOnlyList<Paragraph> paragraphs,
        IEnumerable<int>? breakBefore = null)
    {
        ArgumentNullException.ThrowIfNull(paragraphs);
        if (paragraphs.Count > 100_000)
            throw new InvalidDataException("Troppi paragrafi per la numerazione degli elenchi.");
        var breaks = new HashSet<int>();
        // A break index may equal paragraphs.Count, one past the last paragraph. Duplicates
        // collapse in the set.
        foreach (var breakIndex in breakBefore ?? [])
        {
            if (breakIndex < 0 || breakIndex > paragraphs.Count || breaks.Count > 100_000)
                throw new InvalidDataException("Interruzione di elenco fuori dal documento.");
            breaks.Add(breakIndex);
        }

        var result = new DocumentListPosition[paragraphs.Count];
        // These arrays are indexed by level 0 to 8. A zero in numbers means no open run at that
        // level, and nextNumbers holds the last counter value handed out.
        var numbers = new int[9];
        var nextNumbers = new int[9];
        var levelKinds = new ListKind[9];
        // Shared by identified and unidentified runs, so every new run gets a distinct id.
        var identifiedItemCount = 0;
        var identifiedPositions = new Dictionary<(string Identity, int Level), (int Number, int Next)>();
        var identityKinds = new Dictionary<string, ListKind>(StringComparer.Ordinal);
        for (var index = 0; index < paragraphs.Count; index++)
        {
            var paragraph = paragraphs[index]
                            ?? throw new InvalidDataException("Paragrafo di elenco mancante.");
            DocumentListSequences.ValidateListFormatting(paragraph.Formatting);
            var kind = paragraph.Formatting?.ListKind ?? ListKind.None;
            var level = paragraph.Formatting?.ListLevel ?? 0;
            if (!Enum.IsDefined(kind) || level is < 0 or > 8)
                throw new InvalidDataException("Tipo o livello di elenco non valido.");
            // Clears only the unidentified runs; entries in identifiedPositions are kept across
            // breaks and non-list paragraphs.
            if (breaks.Contains(index) || kind == ListKind.None)
            {
                Array.Clear(numbers);
                Array.Clear(nextNumbers);
                Array.Clear(levelKinds);
            }

            if (kind == ListKind.None) continue;
            var identity = paragraph.Formatting?.ListSequenceId;
            if (identity is not null)
            {
                if (identityKinds.TryGetValue(identity, out var existingKind) && existingKind != kind)
                    throw new InvalidDataException(
                        "Un'identità di elenco non può cambiare tipo nello stesso contenitore.");
                identityKinds[identity] = kind;
                // A subordinate level between the two items must start its own run.
                for (var deeper = level + 1; deeper < 9; deeper++)
                    identifiedPositions.Remove((identity, deeper));
                var key = (identity, level);
                var startNumber = paragraph.Formatting!.ListStartNumber;
                var hasPrevious = identifiedPositions.TryGetValue(key, out var previous);
                // Continuing an identity at the same level reuses its run id. An explicit start
                // number always opens a new id, even if an entry exists.
                var number = hasPrevious && startNumber is null
                    ? previous.Number
                    : ++identifiedItemCount;
                if (hasPrevious && startNumber is null && previous.Next == int.MaxValue)
                    throw new InvalidDataException("La numerazione supera il massimo intero positivo.");
                // For example, previous Next 3 with no start number gives 4, while start number 10
                // gives 10.
                var next = startNumber ?? (hasPrevious ? previous.Next + 1 : 1);

                identifiedPositions[key] = (number, next);
                result[index] = new DocumentListPosition(number, kind, level, next);
                // Ensures an unidentified list following an identified item starts a new run.
                Array.Clear(numbers);
                Array.Clear(nextNumbers);
                Array.Clear(levelKinds);
                continue;
            }

            var startAt = paragraph.Formatting?.ListStartNumber;
            // Start 5 stores 4, so the increment at the end gives this item 5. Setting levelKinds
            // here makes the check below skip this item.
            if (startAt is { } start)
            {
                numbers[level] = ++identifiedItemCount;
                nextNumbers[level] = start - 1;
                levelKinds[level] = kind;
            }
            // A change of kind at a level also opens a run. For example, a bullet item after
            // numbered items at level 0 gets a new id and counter 1.
            if (numbers[level] == 0 || levelKinds[level] != kind)
            {
                numbers[level] = ++identifiedItemCount;
                nextNumbers[level] = 0;
                levelKinds[level] = kind;
            }

            // Clearing deeper levels makes a later return to a deeper level start a fresh run.
            Array.Clear(numbers, level + 1, 8 - level);
            Array.Clear(nextNumbers, level + 1, 8 - level);
            Array.Clear(levelKinds, level + 1, 8 - level);
            // Checked before the increment below so the counter cannot wrap.
            if (nextNumbers[level] == int.MaxValue)
                throw new InvalidDataException("La numerazione supera il massimo intero positivo.");
            result[index] = new DocumentListPosition(numbers[level], kind, level, ++nextNumbers[level]);
        }

        return Array.AsReadOnly(result);
    }

    internal static void ValidateListFormatting(ParagraphFormatting? formatting)
    {
        if (formatting is null) return;
        // A start number is accepted only on numbered lists and only when it is at least 1.
        if (formatting.ListStartNumber is { } start &&
            (start < 1 || formatting.ListKind != ListKind.Numbered))
            throw new InvalidDataException(
                "Il numero iniziale richiede un elenco numerato e un intero positivo.");
        // An identity must be 1 to 128 characters from ASCII letters, digits, '-', '.' and '_',
        // and cannot sit on a paragraph whose kind is None.
        if (formatting.ListSequenceId is { } identity && (
                formatting.ListKind == ListKind.None ||
                identity.Length is < 1 or > 128 ||
                identity.Any(static c => !(c is >= 'a' and <= 'z' or >= 'A' and <= 'Z'
                                             or >= '0' and <= '9' or '-' or '.' or '_'))))
            throw new InvalidDataException(
                "Identità di elenco non valida: usare fino a128lettere ASCII, cifre, punto, trattino o underscore.");
    }

    public static bool HasExplicitNumbering(DocumentContent document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A null Notes or Tables collection counts as empty; the check stops at the first matching
        // paragraph.
        return document.Paragraphs
            .Concat((document.Notes ?? []).SelectMany(static note => note.Paragraphs))
            .Concat((document.Tables ?? []).SelectMany(static table => table.Rows)
                .SelectMany(static row => row.Cells).SelectMany(static cell => cell.Paragraphs))
            .Any(static paragraph => paragraph.Formatting?.ListStartNumber is not null ||
                                     paragraph.Formatting?.ListSequenceId is not null);
    }

    /// <summary>Numera gli elenchi del corpo, interrompendoli in corrispondenza di tabelle e immagini ancorate.</summary>
    public static IReadOnlyList<DocumentListPosition> Plan(DocumentContent document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Images with a negative anchor are skipped, but every table anchor is passed on, so an
        // out-of-range table anchor makes the list overload throw.
        return DocumentListSequences.Plan(document.Paragraphs,
            (document.Tables ?? []).Select(static table => table.AnchorParagraphIndex)
            .Concat((document.Images ?? []).Where(static image => image.AnchorParagraphIndex >= 0)
            .Select(static image => image.AnchorParagraphIndex)));
    }
}
