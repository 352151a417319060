/*
 * Lets callers list, select, step through, describe and replace the anchor cells of one table in a
 * DocumentContent, where spanned cells mean a grid position is mapped to the anchor that owns it
 * by DocumentTableLayout.Analyze. A selection holds the table id, the anchor's row and column, and
 * a document fingerprint. Move, Replace and the full Describe first rebuild the selection through
 * Select and reject it if the result differs, so a selection taken from an earlier copy of the
 * document fails. Replace changes only the owning cell's paragraphs in a new document, drops
 * images that lose their last reference, and validates and checks serialization of the result.
 */
using System.IO;
using System.Xml;

namespace Talbelix.Documenti.Core;

/// <summary>
/// Replaces or navigates an existing cell without changing its geometry or unrelated text.
/// </summary>
public static class DocumentTableCellEditing
{
    /// <summary>
    /// Upper bound on paragraphs in one replacement cell, checked before the caller's list is
    /// copied.
    /// </summary>
    private const int MaxParagraphs = 100000;
    /// <summary>
    /// 64 * 1024 * 1024 = 67,108,864 UTF-16 code units, summed over all paragraphs of one cell
    /// rather than applied to each paragraph.
    /// </summary>
    private const long MaxTextCodeUnits = 64L * 1024 * 1024;

    /// <summary>
    /// Null Tables or an unknown id gives ArgumentException. SingleOrDefault also throws if two
    /// tables share the id. Move treats the order of the returned anchors as reading order.
    /// </summary>
    public static IReadOnlyList<DocumentTableAnchor> Cells(DocumentContent document, string tableId)
    {
        DocumentModel.Validate(document);
        var table = document.Tables?.SingleOrDefault(item => item.Id == tableId)
            ?? throw new ArgumentException("Tabella non trovata.");
        return DocumentTableLayout.Analyze(table).Anchors;
    }

    /// <summary>
    /// Resolves a currently displayed grid position to the anchor that owns its
    /// content.
    /// </summary>
    public static DocumentTableCellSelection Select(
        DocumentContent document, string tableId, int row, int column)
    {
        DocumentModel.Validate(document);
        var table = document.Tables?.SingleOrDefault(item => item.Id == tableId)
            ?? throw new ArgumentException("Tabella non trovata.");
        var layout = DocumentTableLayout.Analyze(table);
        // Bounds are checked against the analysed grid before FindAnchor is called.
        if (row < 0 || row >= layout.RowCount || column < 0 || column >= layout.ColumnCount)
            throw new ArgumentException("Posizione della cella fuori dalla griglia.");
        // A null anchor from FindAnchor is reported as a position with no origin cell.
        var anchor = layout.FindAnchor(row, column)
            ?? throw new ArgumentException("La posizione non contiene una cella di origine nella tabella irregolare.");
        // A selection is never issued for a cell whose existing text and runs are inconsistent.
        Validate(anchor.Cell.Paragraphs);
        // Stores the anchor's own row and column, which can differ from the requested position,
        // together with a fingerprint of the whole document.
        return new DocumentTableCellSelection(tableId, anchor.RowIndex, anchor.ColumnIndex,
            DocumentContents.Fingerprint(document));
    }

    /// <summary>
    /// Selects the neighbouring anchor in reading order using the exact
    /// geometry being edited.
    /// </summary>
    public static DocumentTableCellSelection Move(
        DocumentContent document, DocumentTableCellSelection selection, int direction)
    {
        ValidateSelection(document, selection);
        if (direction is not (-1 or 1))
            throw new ArgumentException("Scegliere la cella precedente o successiva.");
        var cells = Cells(document, selection.TableId);
        // Exactly one anchor matches here, because ValidateSelection has just resolved these
        // coordinates through Select.
        var start = Enumerable.Range(0, cells.Count).Single(index
            => cells[index].RowIndex == selection.RowIndex && cells[index].ColumnIndex == selection.ColumnIndex);
        // With 5 anchors, start 4 and direction 1 gives 5, which is rejected; start 0 and
        // direction -1 gives -1, also rejected.
        var next = start + direction;
        if (next < 0 || next >= cells.Count)
            throw new ArgumentException("Non ci sono altre celle in questa direzione.");
        // Goes through Select so the new selection carries a fresh fingerprint and its cell is
        // validated.
        return Select(document, selection.TableId, cells[next].RowIndex, cells[next].ColumnIndex);
    }

    /// <summary>Verifies the UI copy against the live model before navigating or editing.</summary>
    private static void ValidateSelection(DocumentContent document, DocumentTableCellSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // Select recomputes the fingerprint, so any change to the document since the selection was
        // made gives an unequal value.
        if (Select(document, selection.TableId, selection.RowIndex, selection.ColumnIndex) != selection)
            throw new InvalidDataException(
                "Il documento è cambiato durante la modifica della cella. Riaprirla sulla copia attuale.");
    }

    /// <summary>
    /// Preserves every other row, cell, geometry and reference. Any removed
    /// private image created inside the cell is removed from the returned copy.
    /// </summary>
    public static DocumentContent Replace(
        DocumentContent document, DocumentTableCellSelection selection,
        IReadOnlyList<Paragraph> paragraphs)
    {
        ValidateSelection(document, selection);
        ArgumentNullException.ThrowIfNull(paragraphs);
        if (paragraphs.Count > MaxParagraphs) throw new InvalidDataException("Troppi paragrafi nella cella.");
        // The copy is what gets validated and stored, so later changes to the caller's list cannot
        // reach the result.
        var replacement = paragraphs.ToArray();
        Validate(replacement);
        var sourceTable = document.Tables!.Single(item => item.Id == selection.TableId);
        // FindAnchor cannot return null here, because ValidateSelection already resolved these
        // coordinates.
        var owner = DocumentTableLayout.Analyze(sourceTable).FindAnchor(
            selection.RowIndex, selection.ColumnIndex)!;
        // Allowed note and image ids are those the document lists plus those the cell already
        // references. A replacement may keep an existing reference even if its element is missing,
        // but may not add a new one.
        var originalRuns = owner.Cell.Paragraphs.SelectMany(item => item.EffectiveRuns).ToArray();
        var originalNotes = (document.Notes ?? [])
            .Select(item => item.Id).Concat(originalRuns.Where(item => item.NoteId is not null).Select(item => item.NoteId!))
            .ToHashSet(StringComparer.Ordinal);
        var originalImages = (document.Images ?? [])
            .Select(item => item.Id).Concat(originalRuns.Where(item => item.ImageId is not null).Select(item => item.ImageId!))
            .ToHashSet(StringComparer.Ordinal);
        if (replacement.SelectMany(item => item.EffectiveRuns).Any(span =>
            (span.NoteId is not null && !originalNotes.Contains(span.NoteId)) ||
            (span.ImageId is not null && !originalImages.Contains(span.ImageId))))
            throw new InvalidDataException("La cella contiene un nuovo riferimento privo dell’elemento nel documento.");
        // Only the owner's row is rebuilt, and within it only the physical cell at
        // owner.CellIndex, which is a position in the row's Cells array rather than a grid column.
        var updated = sourceTable with {
            Rows = sourceTable.Rows.Select((rowItem, rowIndex) => rowIndex != owner.RowIndex ? rowItem : rowItem with {
                Cells = rowItem.Cells.Select((cellItem, cellIndex) => cellIndex != owner.CellIndex
                    ? cellItem : cellItem with { Paragraphs = replacement }).ToArray()
            }).ToArray()
        };
        var result = document with {
            Tables = document.Tables!.Select(item => item.Id == selection.TableId ? updated : item).ToArray()
        };
        // Example: the cell referenced images A and B, and the replacement keeps only B. A is
        // removed unless it is still referenced elsewhere or has AnchorParagraphIndex >= 0.
        var removed = ReferencedImageIds(document);
        removed.ExceptWith(ReferencedImageIds(result));
        removed.ExceptWith((document.Images ?? []).Where(item => item.AnchorParagraphIndex >= 0)
            .Select(item => item.Id));
        if (removed.Count > 0)
            result = result with { Images = document.Images?.Where(item => !removed.Contains(item.Id)).ToArray() };
        // If either check throws, the caller still holds the unchanged original document.
        DocumentModel.Validate(result);
        RichDocumentFormats.VerifySerializable(result);
        return result;
    }

    /// <summary>Plain cell text used to populate an accessible selector.</summary>
    public static IReadOnlyList<string> DescribeCells(DocumentContent document, string tableId)
        => Array.AsReadOnly(Cells(document, tableId).Select(item => Describe(document, item, true)).ToArray());

    /// <summary>Describes the exact anchored cell with its complete text.</summary>
    public static string Describe(DocumentContent document, DocumentTableCellSelection selection)
    {
        ValidateSelection(document, selection);
        return Describe(document, Cells(document, selection.TableId)
            .Single(item => item.RowIndex == selection.RowIndex && item.ColumnIndex == selection.ColumnIndex), false);
    }

    /// <summary>Keeps the selector compact while the full description remains complete.</summary>
    private static string Describe(
        DocumentContent document, DocumentTableAnchor anchor, bool compact)
    {
        var paragraphs = anchor.Cell.Paragraphs;
        var spans = paragraphs.SelectMany(item => item.EffectiveRuns);
        var value = $"Riga {anchor.RowIndex + 1}, colonna {anchor.ColumnIndex + 1}; estensione {anchor.RowSpan} righe e {anchor.ColumnSpan} colonne; {paragraphs.Count} paragrafi. " +
            (compact
            ? paragraphs.Count > 0 ? Abbreviate(paragraphs[0].Text) : "Cella vuota."
            : string.Join("\n", paragraphs.Select(item => item.Text)));
        // The compact form lists at most 3 distinct images, with abbreviated alt text, and shows
        // the id when an image has no entry or no alt text.
        foreach (var id in spans.Where(item => item.ImageId is not null).Select(item => item.ImageId!).Distinct(StringComparer.Ordinal).Take(compact ? 3 : int.MaxValue))
            value += "\nImmagine: " + (compact ? Abbreviate(document.Images?.FirstOrDefault(item => item.Id == id)?.AltText ?? id)
                : document.Images?.FirstOrDefault(item => item.Id == id)?.AltText ?? id);
        // Note references follow the same 3-item cap in compact form. The full form lists them
        // all.
        foreach (var id in spans.Where(item => item.NoteId is not null).Select(item => item.NoteId!).Distinct(StringComparer.Ordinal).Take(compact ? 3 : int.MaxValue))
            value += "\nRimando alla nota: " + id;
        return value;
    }

    /// <summary>
    /// Collects image ids from body paragraphs, note paragraphs and every table cell, so an image
    /// referenced outside the edited cell is not counted as removed.
    /// </summary>
    private static HashSet<string> ReferencedImageIds(DocumentContent document)
        => document.Paragraphs.Concat((document.Notes ?? []).SelectMany(item => item.Paragraphs))
            .Concat((document.Tables ?? []).SelectMany(item => item.Rows).SelectMany(item => item.Cells)
                .SelectMany(item => item.Paragraphs)).SelectMany(item => item.EffectiveRuns)
            .Where(item => item.ImageId is not null).Select(item => item.ImageId!).ToHashSet(StringComparer.Ordinal);

    private static void Validate(IReadOnlyList<Paragraph> paragraphs)
    {
        // Running total across all paragraphs, compared with MaxTextCodeUnits after each paragraph
        // is added.
        long units = 0;
        // Runs may be null. When present, no run may be null, and the run texts must add up to
        // Text in length and concatenate to it exactly. The length sum is checked before the
        // costlier concatenation.
        foreach (var paragraph in paragraphs)
        {
            // Validate before calling Text or Runs on malformed model data.
            if (paragraph is null || paragraph.Text is null || paragraph.Runs?.Count > 100000 ||
                (units += paragraph.Text.Length) > MaxTextCodeUnits ||
                (paragraph.Runs is not null &&
                (paragraph.Runs.Any(run => run is null || run.Text is null) ||
                paragraph.Runs.Sum(run => (long)run.Text.Length) != paragraph.Text.Length ||
                string.Concat(paragraph.Runs.Select(run => run.Text)) != paragraph.Text)))
                throw new InvalidDataException(
                    "Testo e sequenze formattate della cella incoerenti o eccessivi. Nessuna formattazione viene eliminata automaticamente.");
            // VerifyXmlChars throws on characters that XML does not allow, for example U+0000, and
            // the exception is rethrown as InvalidDataException.
            try { XmlConvert.VerifyXmlChars(paragraph.Text); }
            catch (XmlException exception) { throw new InvalidDataException("La cella contiene Unicode non esportabile.", exception); }
        }
    }

    internal static string Abbreviate(string value)
    {
        // Taking 161 runes shows whether more than 160 exist without enumerating the whole string,
        // and counting runes keeps surrogate pairs together. A 200-rune string becomes its first
        // 160 runes plus "…".
        var all = value.EnumerateRunes().Take(161).ToArray();
        return string.Concat(all.Take(160).Select(item => item.ToString())) + (all.Length > 160 ? "…" : "");
    }
}
