/*
 * Edits the main/note/table structure of an immutable DocumentContent by building changed copies
 * with record `with` expressions, and each operation that returns a document runs
 * DocumentModel.Validate on its result before returning it. Paragraphs and Map walk the same three
 * areas in the same order and give each paragraph a (kind, container id, row, cell, index)
 * address, so an address read from Paragraphs can be matched inside Map. Edits that can make
 * content disappear pass the original and the edited document to CleanNewlyUnreferencedImages.
 * Each table edit goes through ReplaceTable, and the grid, merge and split edits also hand back a
 * change plan that the Describe methods turn into user-facing text.
 */
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Pure model transformations for editing the main/note structure.  Every operation addresses paragraph
/// objects by Core addresses and validates the complete document before returning.
/// </summary>
internal static class StructureEditingModel
{
    /// <summary>
    /// Lazily yields main paragraphs, then note paragraphs, then table-cell paragraphs from the
    /// layout anchors. The address holds the anchor's CellIndex (its position in the row), while
    /// the label shows the grid column. For example, an anchor at row 0, column 1 with ColumnSpan 2
    /// is labelled "riga 1, colonna 2, estesa fino alla colonna 3".
    /// </summary>
    internal static IEnumerable<StructureParagraph> Paragraphs(DocumentContent d)
    {
        for (int i = 0; i < d.Paragraphs.Count; i++) yield return new(new("main", "", -1, -1, i), d.Paragraphs[i], $"Paragrafo {i + 1}");
        // Null Notes and Tables are read as empty collections, so a document without them yields
        // only main paragraphs.
        foreach (var n in d.Notes ?? Array.Empty<DocumentNote>())
            for (int i = 0; i < n.Paragraphs.Count; i++)
                yield return new(new("note", n.Id, -1, -1, i), n.Paragraphs[i], $"Nota {n.Id}, paragrafo {i + 1}");
        foreach (var t in d.Tables ?? Array.Empty<DocumentTable>())
        foreach (var a in DocumentTableLayout.Analyze(t).Anchors)
                for (int i = 0; i < a.Cell.Paragraphs.Count; i++)
                    yield return new(
                        new("table", t.Id, a.RowIndex, a.CellIndex, i),
                        a.Cell.Paragraphs[i],
                        $"Tabella {t.Id}, riga {a.RowIndex + 1}, colonna {a.ColumnIndex + 1}" +
                        (a.ColumnSpan > 1 ? $", estesa fino alla colonna {a.ColumnIndex + a.ColumnSpan}" : "") +
                        (a.RowSpan > 1 ? $", estesa fino alla riga {a.RowIndex + a.RowSpan}" : "") + $", paragrafo {i + 1}");
    }

    /// <summary>
    /// Rebuilds the document with every paragraph passed through `map`, along with the address it
    /// would get in Paragraphs. Table addresses use the row index and the cell's position in its
    /// row. Null Notes or Tables stay null, and every paragraph array is replaced by a new array.
    /// </summary>
    private static DocumentContent Map(DocumentContent d,
        Func<StructureParagraphAddress, Paragraph, Paragraph> map) => d with
    {
        Paragraphs = d.Paragraphs.Select((p, i) => map(new("main", "", -1, -1, i), p)).ToArray(),
        Notes = d.Notes?.Select(n => n with
        {
            Paragraphs = n.Paragraphs.Select((p, i) => map(new("note", n.Id, -1, -1, i), p)).ToArray()
        }).ToArray(),
        Tables = d.Tables?.Select(t => t with
        {
            Rows = t.Rows.Select((r, ri) => r with
            {
                Cells = r.Cells.Select((c, ci) => c with
                {
                    Paragraphs = c.Paragraphs.Select((p, i) =>
                        map(new StructureParagraphAddress("table", t.Id, ri, ci, i), p)).ToArray()
                }).ToArray()
            }).ToArray()
        }).ToArray()
    };

    /// <summary>
    /// Applies a run-level rewrite to every paragraph; a paragraph whose Runs is null is returned
    /// unchanged.
    /// </summary>
    private static DocumentContent StripReferences(DocumentContent d,
        Func<InlineSpan, InlineSpan> map) => Map(d, (_, p) => p.Runs is null ? p : p with
        {
            Runs = p.Runs.Select(map).ToArray()
        });

    /// <summary>
    /// Collects, with ordinal comparison, every image id referenced by an inline run in any area.
    /// </summary>
    private static HashSet<string> InlineImages(DocumentContent d) =>
        Paragraphs(d).SelectMany(p => p.Paragraph.Runs ?? Array.Empty<InlineSpan>())
            .Where(r => r.ImageId is not null).Select(r => r.ImageId!).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Removes only images whose block-anchor reference has just disappeared. Pre-existing unreferenced
    /// images remain distinguishable by safety checks and are never purged by this structure editor.
    /// </summary>
    internal static DocumentContent CleanNewlyUnreferencedImages(DocumentContent before,
        DocumentContent after)
    {
        // Ids referenced inline before the edit form the candidate set for removal; an image that
        // was never referenced before cannot be removed here.
        var prior = InlineImages(before);
        // Drops ids that are still referenced inline afterwards, and ids of images anchored to a
        // paragraph (AnchorParagraphIndex >= 0). For example, if runs referenced A and B before
        // and only A after, and image B has anchor -1, then only B is removed from Images.
        prior.ExceptWith(InlineImages(after).Union((after.Images ?? Array.Empty<DocumentImage>())
            .Where(i => i.AnchorParagraphIndex >= 0).Select(i => i.Id), StringComparer.Ordinal));
        // A null Images list stays null; only the ids left in `prior` are filtered out.
        var result = after with
        {
            Images = after.Images?
                .Where(i => !prior.Contains(i.Id)).ToArray()
        };
        DocumentModel.Validate(result);
        return result;
    }

    /// <summary>
    /// Throws when Notes is null or holds no note with this id. Runs that point at the note keep
    /// their text and only lose NoteId. The note's own paragraphs disappear, so images referenced
    /// only there are cleaned.
    /// </summary>
    internal static DocumentContent RemoveNote(DocumentContent d, string id)
    {
        if (d.Notes?.Any(n => n.Id == id) != true) throw new ArgumentException("Nota non trovata.");
        var source = d with { Notes = d.Notes.Where(n => n.Id != id).ToArray() };
        var result = StripReferences(source, r => r.NoteId == id ? r with { NoteId = null } : r);
        return CleanNewlyUnreferencedImages(d, result);
    }

    /// <summary>
    /// Replaces alt text and size only on the image with this id; any checks on the new values are
    /// left to Validate.
    /// </summary>
    internal static DocumentContent UpdateImage(DocumentContent d, string id, string alt,
        double width, double height)
    {
        if (d.Images?.Any(i => i.Id == id) != true) throw new ArgumentException("Immagine non trovata.");
        var result = d with
        {
            Images = d.Images.Select(i => i.Id == id
                ? i with { AltText = alt, Width = width, Height = height } : i).ToArray()
        };
        DocumentModel.Validate(result);
        return result;
    }

    /// <summary>
    /// Removes the image record and clears ImageId on every run that pointed at it. No orphan
    /// cleanup is needed because only the requested image goes away.
    /// </summary>
    internal static DocumentContent RemoveImage(DocumentContent d, string id)
    {
        if (d.Images?.Any(i => i.Id == id) != true) throw new ArgumentException("Immagine non trovata.");
        var source = d with { Images = d.Images.Where(i => i.Id != id).ToArray() };
        var result = StripReferences(source, r => r.ImageId == id ? r with { ImageId = null } : r);
        DocumentModel.Validate(result);
        return result;
    }

    /// <summary>Rename the exact object addressed by UI coordinates, with no cross-area or (kind,index) search.</summary>
    internal static DocumentContent RenameBookmark(DocumentContent d, StructureParagraphAddress address,
        string oldName, string? newName)
    {
        // A null newName means the bookmark is deleted; a non-null name must contain
        // non-whitespace text and be at most 1000 characters.
        if (newName is not null && (string.IsNullOrWhiteSpace(newName) || newName.Length > 1000))
            throw new ArgumentException("Nome segnalibro vuoto o troppo lungo.");
        // Names must be unique across every paragraph in every area (ordinal). The check is
        // skipped when the name is unchanged, so re-saving the same name does not collide with
        // itself.
        if (newName is not null && newName != oldName && Paragraphs(d).Any(p =>
                p.Paragraph.Bookmarks?.Contains(newName, StringComparer.Ordinal) == true))
            throw new ArgumentException("Esiste già un segnalibro con questo nome.");
        // Set inside the Map lambda, because Map gives no other way to report whether the
        // addressed paragraph matched.
        bool found = false;
        var result = Map(d, (a, p) =>
        {
            // Only the paragraph at exactly the given address, and only if it already holds
            // oldName, is rewritten; no search by name in other paragraphs or areas.
            if (a != address || !(p.Bookmarks?.Contains(oldName, StringComparer.Ordinal) ?? false)) return p;
            found = true;
            // Each occurrence of oldName is swapped for newName, or dropped when newName is null;
            // other bookmarks keep their order.
            return p with { Bookmarks = p.Bookmarks.SelectMany(name =>
                name != oldName ? new[] { name } : newName is null ? Array.Empty<string>() :
                new[] { newName }).ToArray() };
        });
        if (!found) throw new ArgumentException("Segnalibro non trovato nella posizione selezionata.");
        // Keep intra-document jumps connected to the renamed bookmark when the old name resolves to
        // this very main paragraph and some link or field refers to it.
        if (newName is not null && newName != oldName && address.Kind == "main" &&
            DocumentInternalLinks.TryResolve(d, "#" + oldName, out int referenced) && referenced == address.Index &&
            (DocumentLinkEditing.Enumerate(d).Any(link => link.Destination == "#" + oldName) ||
             DocumentTextFields.Enumerate(d).Any(f => f.FieldBookmark == oldName)))
            result = DocumentInternalLinks.Retarget(result, oldName, newName);
        // The retarget decision above reads the original `d`, because in `result` the old name no
        // longer resolves. Validation runs after any retargeting.
        DocumentModel.Validate(result);
        return result;
    }

    /// <summary>
    /// Turning the header off also clears AdditionalHeaderRows; turning it on keeps the existing
    /// value.
    /// </summary>
    internal static DocumentContent ChangeTableProperties(DocumentContent d, string id,
        string? caption, bool header) => ReplaceTable(d, id, t => t with
        {
            Caption = caption,
            FirstRowHeader = header,
            AdditionalHeaderRows = header ? t.AdditionalHeaderRows : null
        });

    /// <summary>
    /// Removing a table drops all of its cell paragraphs, so images referenced only inside it are
    /// cleaned afterwards.
    /// </summary>
    internal static DocumentContent RemoveTable(DocumentContent d, string id)
    {
        if (d.Tables?.Any(t => t.Id == id) != true) throw new ArgumentException("Tabella non trovata.");
        var result = d with { Tables = d.Tables.Where(t => t.Id != id).ToArray() };
        return CleanNewlyUnreferencedImages(d, result);
    }

    /// <summary>
    /// Simple grid editor that works by cell position, and is used when merged cells are not
    /// allowed.
    /// </summary>
    internal static DocumentContent EditTableGrid(DocumentContent d, string id, string operation,
        int index = 0)
    {
        var result = ReplaceTable(d, id, table =>
        {
            int rows = table.Rows.Count;
            // Rejects empty tables, rows with no cells, any cell spanning more than one row or
            // column, and rows of differing length, so every row has the same number of plain
            // cells.
            if (rows == 0 || table.Rows.Any(r => r.Cells.Count == 0 ||
                r.Cells.Any(c => c.ColumnSpan != 1 || c.RowSpan != 1)) ||
                table.Rows.Select(r => r.Cells.Count).Distinct().Count() != 1)
                throw new ArgumentException("Questa operazione richiede una tabella rettangolare senza celle unite. I dati originali sono conservati.");
            // Safe to read from the first row only because the check above has proven all rows are
            // the same length.
            int columns = table.Rows[0].Cells.Count;
            if (operation == "add-row")
            {
                // A table with 100 rows cannot grow further; a table wider than 50 columns is also
                // refused.
                if (rows >= 100 || columns > 50) throw new ArgumentException("Limite di 100 righe e 50 colonne per l'editor semplice.");
                // Appends a row of one empty cell per column at the end; `index` is ignored for
                // additions.
                return table with { Rows = table.Rows.Append(new(
                    Enumerable.Range(0, columns).Select(_ => EmptyCell()).ToArray())).ToArray() };
            }
            if (operation == "remove-row")
            {
                // At least one row must remain, and `index` must be an existing zero-based row.
                if (rows <= 1 || index < 0 || index >= rows) throw new ArgumentException("Riga non valida o unica riga della tabella. Per eliminarla tutta usare Rimuovi tabella.");
                return table with { Rows = table.Rows.Where((_, r) => r != index).ToArray() };
            }
            if (operation == "add-column")
            {
                // At most 50 columns can result; a table taller than 100 rows is refused.
                if (columns >= 50 || rows > 100) throw new ArgumentException("Limite di 100 righe e 50 colonne per l'editor semplice.");
                return table with { Rows = table.Rows.Select(r => r with { Cells = r.Cells.Append(EmptyCell()).ToArray() }).ToArray() };
            }
            if (operation == "remove-column")
            {
                // At least one column must remain, and `index` must be an existing zero-based
                // column; the cell at that position is removed from every row.
                if (columns <= 1 || index < 0 || index >= columns) throw new ArgumentException("Colonna non valida o unica colonna della tabella.");
                return table with
                {
                    Rows = table.Rows.Select(r => r with
                    {
                        Cells = r.Cells.Where((_, c) => c != index).ToArray()
                    }).ToArray()
                };
            }
            throw new ArgumentException("Operazione sulla tabella sconosciuta.");
        });
        // A removed row or column may have held the only reference to an image, so newly orphaned
        // images are purged.
        return CleanNewlyUnreferencedImages(d, result);
    }

    /// <summary>
    /// Same as the overload below, with the change plan discarded.
    /// </summary>
    internal static DocumentContent EditTableGrid(DocumentContent d, string id, string operation, int index,
        bool allowMerged)
    {
        return EditTableGrid(d, id, operation, index, allowMerged, out _);
    }

    internal static DocumentContent EditTableGrid(DocumentContent d, string id, string operation, int index,
        bool allowMerged, out DocumentTableGridChange? plan)
    {
        // The plan stays null when the simple editor is used or when any step throws; it is set
        // only after the merged-grid edit has been applied, validated and cleaned.
        plan = null;
        if (!allowMerged) return EditTableGrid(d, id, operation, index);
        // SingleOrDefault also throws when more than one table has this id.
        var table = d.Tables?.SingleOrDefault(table => table.Id == id) ??
            throw new ArgumentException("Tabella non trovata.");
        var layout = DocumentTableLayout.Analyze(table);
        // Size limits use the layout's grid counts and apply only to additions and insertions;
        // removals are not limited here.
        if ((operation is "add-row" or "insert-row") && (layout.RowCount >= 100 || layout.ColumnCount > 50) ||
            (operation is "add-column" or "insert-column") &&
            (layout.ColumnCount >= 50 || layout.RowCount > 100))
            throw new ArgumentException("Limite di 100 righe e 50 colonne per l’aggiunta nell’editor semplice.");
        // The insert operations exist only on this merged-aware path; the simple editor rejects
        // them as unknown.
        var gridOperation = operation switch
        {
            "add-row" => DocumentTableGridOperation.AppendRow,
            "remove-row" => DocumentTableGridOperation.RemoveRow,
            "add-column" => DocumentTableGridOperation.AppendColumn,
            "remove-column" => DocumentTableGridOperation.RemoveColumn,
            "insert-row" => DocumentTableGridOperation.InsertRow,
            "insert-column" => DocumentTableGridOperation.InsertColumn,
            _ => throw new ArgumentException("Operazione sulla tabella sconosciuta.")
        };
        var edit = DocumentTableGrid.Edit(table, gridOperation, index);
        // ReplaceTable validates the whole document after swapping in the edited table.
        var result = ReplaceTable(d, id, _ => edit.Table);
        result = CleanNewlyUnreferencedImages(d, result);
        plan = edit;
        return result;
    }

    /// <summary>
    /// Merges a rectangle of cells given by zero-based row and column plus counts; the plan
    /// describes the source cells for DescribeCellMerge.
    /// </summary>
    internal static DocumentContent MergeTableCells(DocumentContent source, string id,
        int row, int column, int rowCount, int columnCount,
        out DocumentTableCellMergeChange plan)
    {
        var table = source.Tables?.SingleOrDefault(t => t.Id == id) ??
            throw new ArgumentException("Tabella non trovata.");
        plan = DocumentTableCellMerge.Merge(table, row, column, rowCount, columnCount);
        var result = plan.Table;
        // Validation happens in ReplaceTable; if it throws, the caller receives no document, even
        // though the plan was already assigned.
        return ReplaceTable(source, id, _ => result);
    }

    /// <summary>
    /// Splits the merged cell at the given position back into single cells, through the same plan
    /// type as merging.
    /// </summary>
    internal static DocumentContent SplitTableCell(DocumentContent source, string id,
        int row, int column, out DocumentTableCellMergeChange plan)
    {
        var table = source.Tables?.SingleOrDefault(t => t.Id == id) ??
            throw new ArgumentException("Tabella non trovata.");
        plan = DocumentTableCellMerge.Split(table, row, column);
        var result = plan.Table;
        return ReplaceTable(source, id, _ => result);
    }

    /// <summary>
    /// Builds the confirmation text for a merge or split; the first source cell gives the position
    /// that the split message reports, shown 1-based.
    /// </summary>
    internal static string DescribeCellMerge(DocumentTableCellMergeChange plan)
    {
        var origin = plan.Sources[0];
        if (plan.Split)
            return $"La cella con origine alla riga {origin.RowIndex + 1}, colonna {origin.ColumnIndex + 1} viene divisa. Tutti i suoi paragrafi e oggetti restano soltanto nella cella in alto a sinistra; le altre {plan.AddedEmptyCells} celle sono vuote. Le dimensioni della tabella e l’impostazione della prima riga d’intestazione restano invariate.";
        return $"Unione di {plan.Sources.Count} celle di origine complete. Tutti i paragrafi e oggetti vengono conservati nella cella risultante, nell’ordine delle righe e poi delle colonne, comprese le righe vuote. La struttura delle celle originarie viene sostituita dall’unica cella unita. Le dimensioni della tabella e l’impostazione della prima riga d’intestazione restano invariate.";
    }

    /// <summary>
    /// Builds one block per cell that the grid edit removes entirely, listing its text, images,
    /// note references, links and bookmarks so the user can see what will be lost. Blocks are
    /// separated by newlines.
    /// </summary>
    internal static string DescribeRemovedGridCells(DocumentContent source, DocumentTableGridChange plan)
    {
        if (plan.RemovedCells.Count == 0) return "Nessuna cella eliminata interamente.";
        return string.Join("\n", plan.RemovedCells.Select(anchor =>
        {
            var paragraphs = anchor.Cell.Paragraphs;
            // Runs are gathered from every paragraph of the cell once and reused for the image,
            // note and link listings.
            var runs = paragraphs.SelectMany(paragraph => paragraph.EffectiveRuns).ToArray();
            string text = $"Riga originale {anchor.RowIndex + 1}, colonna originale {anchor.ColumnIndex + 1}: " +
                string.Join("\n", paragraphs.Select(paragraph => paragraph.Text));
            foreach (string id in runs.Select(run => run.ImageId)
                .Where(id => id is not null).Distinct(StringComparer.Ordinal)!)
            {
                var image = source.Images?.FirstOrDefault(image => image.Id == id);
                // Falls back to the image id when the image record is missing or its alt text is
                // blank.
                text += "\nImmagine: " + (string.IsNullOrWhiteSpace(image?.AltText) ? id : image!.AltText);
            }
            foreach (string id in runs.Select(run => run.NoteId)
                .Where(id => id is not null).Distinct(StringComparer.Ordinal)!)
                text += $"\nRimando alla nota: {id}";
            foreach (string link in runs.Select(run => run.Link)
                .Where(link => !string.IsNullOrEmpty(link)).Distinct(StringComparer.Ordinal)!)
                text += $"\nCollegamento: {link}";
            var bookmarks = paragraphs.SelectMany(paragraph => paragraph.Bookmarks ?? Array.Empty<string>())
                .ToArray();
            // Bookmarks are listed in paragraph order without removing duplicates, unlike the ids
            // and links above.
            if (bookmarks.Length != 0) text += "\nSegnalibri: " + string.Join(", ", bookmarks);
            return text;
        }));
    }

    /// <summary>
    /// A new cell holding one empty paragraph, used to fill rows and columns added by the simple
    /// editor.
    /// </summary>
    private static DocumentTableCell EmptyCell() => new(new[] { new Paragraph(string.Empty) }, 1);

    /// <summary>
    /// Applies `change` to the table with this id and validates the result; throws when Tables is
    /// null or holds no matching id.
    /// </summary>
    private static DocumentContent ReplaceTable(DocumentContent d, string id,
        Func<DocumentTable, DocumentTable> change)
    {
        if (d.Tables?.Any(t => t.Id == id) != true) throw new ArgumentException("Tabella non trovata.");
        var result = d with { Tables = d.Tables.Select(t => t.Id == id ? change(t) : t).ToArray() };
        DocumentModel.Validate(result);
        return result;
    }
}
