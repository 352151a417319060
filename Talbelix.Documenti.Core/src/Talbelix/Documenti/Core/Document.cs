/*
 * Lets a caller pick one note of a document and later replace its paragraphs, guarding against
 * concurrent edits and new dangling references. Select validates the document and checks the
 * note's runs against its text. It returns the note id with a SHA-256 of the JSON-serialized
 * document. Replace reruns Select and requires an equal selection, so the document must not change
 * between the two calls. It then accepts only note and image ids already known, drops unanchored
 * images that are no longer referenced anywhere, and validates the result.
 */
namespace Talbelix.Documenti.Core;

public sealed record DocumentNoteSelection(string NoteId, string DocumentSha256);

public static class DocumentNoteEditing
{
    /// <summary>Seleziona una nota verificando l'integrità completa del documento.</summary>
    public static DocumentNoteSelection Select(DocumentContent document, string noteId)
    {
        DocumentModel.Validate(document);
        // The `!= true` test rejects a null Notes list as well as a missing id; the Single call
        // below still throws if the id appears twice.
        if (document.Notes?.Any(candidate => candidate.Id == noteId) != true) throw new ArgumentException("Nota non trovata.", nameof(noteId));
        var selected = document.Notes.Single(candidate => candidate.Id == noteId);
        EnsureOrdinaryFormatting(selected.Paragraphs);
        return new(noteId, DocumentSha256(document));
    }

    /// <summary>Sostituisce una nota accettando solo riferimenti già presenti nel documento originale.</summary>
    public static DocumentContent Replace(
        DocumentContent document,
        DocumentNoteSelection selection,
        IReadOnlyList<Paragraph> paragraphs,
        bool endnote)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(paragraphs);
        // Records compare by value, so this passes only when both the id and the hash match; any
        // change to the document after Select changes the hash.
        if (Select(document, selection.NoteId) != selection)
            throw new InvalidDataException("Il documento è cambiato durante la modifica della nota. Riaprire la nota sulla copia attuale.");
        if (paragraphs.Count > 100000)
            throw new InvalidDataException("Troppi paragrafi nella nota.");

        var replacement = paragraphs.ToArray();
        EnsureOrdinaryFormatting(replacement);
        var original = document.Notes!.Single(candidate => candidate.Id == selection.NoteId);
        // Allowed note ids are every note id in the document plus those referenced by the old
        // note's runs, compared ordinally.
        var originalIds = document.Notes.Select(candidate => candidate.Id)
            .Concat(original.Paragraphs.SelectMany(paragraph => paragraph.EffectiveRuns)
                .Where(run => run.NoteId is not null).Select(run => run.NoteId!)).ToHashSet(StringComparer.Ordinal);
        var originalImageIds = (document.Images ?? [])
            .Select(image => image.Id)
            .Concat(original.Paragraphs.SelectMany(paragraph => paragraph.EffectiveRuns)
                .Where(run => run.ImageId is not null).Select(run => run.ImageId!))
            .ToHashSet(StringComparer.Ordinal);

        // One unknown note or image id rejects the whole replacement; the document is left
        // untouched.
        foreach (var reference in replacement.SelectMany(paragraph => paragraph.EffectiveRuns))
        {
            if ((reference.NoteId is not null && !originalIds.Contains(reference.NoteId))
                || (reference.ImageId is not null && !originalImageIds.Contains(reference.ImageId)))
                throw new InvalidDataException("La nota contiene un nuovo riferimento senza un elemento corrispondente nel documento.");
        }

        var updated = document with
        {
            Notes = document.Notes.Select(candidate => candidate.Id == selection.NoteId
                ? candidate with { Paragraphs = replacement, Endnote = endnote }
                : candidate).ToArray()
        };
        // Removed images are those referenced before the swap but not after, excluding any with a
        // non-negative AnchorParagraphIndex. For example, an image used only in the old note and
        // anchored at -1 is dropped.
        var removed = ReferencedImageIds(document);
        removed.ExceptWith(ReferencedImageIds(updated));
        removed.ExceptWith((document.Images ?? []).Where(image => image.AnchorParagraphIndex >= 0).Select(image => image.Id));
        if (removed.Count > 0)
            updated = updated with { Images = document.Images?.Where(image => !removed.Contains(image.Id)).ToArray() };
        DocumentModel.Validate(updated);
        return updated;
    }

    /// <summary>
    /// Collects image ids from runs in body paragraphs, note paragraphs and table-cell paragraphs.
    /// </summary>
    private static HashSet<string> ReferencedImageIds(DocumentContent document) =>
        document.Paragraphs.Concat(document.Notes?.SelectMany(note => note.Paragraphs) ?? [])
            .Concat(document.Tables?.SelectMany(table => table.Rows).SelectMany(row => row.Cells).SelectMany(cell => cell.Paragraphs) ?? [])
            .SelectMany(paragraph => paragraph.EffectiveRuns)
            .Where(run => run.ImageId is not null).Select(run => run.ImageId!).ToHashSet(StringComparer.Ordinal);

    private static void EnsureOrdinaryFormatting(IReadOnlyList<Paragraph> paragraphs)
    {
        // The length is summed across all paragraphs, so the 67108864 limit applies to the whole
        // note, not to each paragraph.
        long length = 0;
        foreach (var paragraph in paragraphs)
        {
            if (paragraph is null || paragraph.Text is null)
                throw new InvalidDataException("La nota contiene testo e sequenze formattate incoerenti o eccessive. Nessuna formattazione viene eliminata automaticamente.");
            length = checked(length + paragraph.Text.Length);
            // A paragraph with null Runs passes on text alone. Otherwise it may have at most
            // 100000 runs, each with non-null text, and the run texts joined must equal the
            // paragraph text exactly. The cheap length sum is tested before the string
            // concatenation.
            if (paragraph.Runs?.Count > 100000
                || length > 67108864L
                || (paragraph.Runs?.Any(run => run is null || run.Text is null) ?? false)
                || (paragraph.Runs is not null && (paragraph.Runs.Sum(run => (long)run.Text.Length) != paragraph.Text.Length
                    || string.Concat(paragraph.Runs.Select(run => run.Text)) != paragraph.Text)))
                throw new InvalidDataException("La nota contiene testo e sequenze formattate incoerenti o eccessive. Nessuna formattazione viene eliminata automaticamente.");
        }
    }

    private static string DocumentSha256(DocumentContent document)
    {
        var custom = document.Metadata?.Custom;
        // Custom metadata is copied into an ordinally sorted dictionary so that key order, and
        // therefore the hash, does not depend on the source dictionary's enumeration order.
        if (custom is not null) document = document with { Metadata = document.Metadata! with { Custom = new SortedDictionary<string, string>(custom.ToDictionary(pair => pair.Key, pair => pair.Value), StringComparer.Ordinal) } };
        var buffer = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(document);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(buffer));
    }
}

public sealed record DocumentPageText(
    string Template,
    ParagraphAlignment Alignment = ParagraphAlignment.Left,
    InlineFormatting? Formatting = null,
    bool RightToLeft = false)
{
    /// <summary>
    /// Omitted from serialized JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Paragraph>? RichParagraphs { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DocumentPageFieldReference>? RichFields { get; init; }
}
