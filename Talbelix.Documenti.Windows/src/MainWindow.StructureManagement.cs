/*
 * Adds table and bookmark editing, Braille tab preparation and document text fields to the main
 * window. Each action reads the active document, takes a content snapshot with GetContent, and
 * lets the user pick a target and an action with PickStructure. Table and bookmark edits build a
 * new content value through the editing models and pass it, with a review summary, to
 * CommitStructure. Field insertion writes an inline element at the caret. Field refresh either
 * hands off to the derived-content refresh or runs synchronously, and page fields are stabilised
 * on a worker thread; the busy flags stop two of these computations from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Threading.Tasks;
using System.Text.Json;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow
{
    /// <summary>
    /// The action index follows the label order: 0 properties, 1 and 3 append, 2 and 4 remove, 5
    /// table, 6 and 7 insert, 8 merge, 9 split, 10 one cell, 11 consecutive cells. Typed positions
    /// are 1-based and reduced by one; for example, row 3 becomes index 2. For inserts, the hint
    /// allows the count plus one, so a table with 4 rows accepts 5, meaning append at the end. The
    /// consecutive editor rereads the content after checking the active document is unchanged. It
    /// counts changed cells by comparing serialized paragraphs by index, which assumes the cell
    /// order and geometry stay the same.
    /// </summary>
    private void ManageStructureTables() { var state = Current; if (state is null) return; DocumentContent source = GetContent(state); var tables = (source.Tables ?? Array.Empty<DocumentTable>()).ToArray(); var dialog = PickStructure("Gestisci tabelle", tables.Select(table => { var layout = DocumentTableLayout.Analyze(table); return $"{table.Id}. {table.Caption}. {layout.RowCount} righe, {layout.ColumnCount} colonne fisiche, {layout.Anchors.Count} celle di origine." + (layout.HasVerticalSpans ? " Le modifiche della griglia conservano il contenuto delle celle unite che mantengono righe o colonne dopo la modifica." : ""); }).ToArray(), "_Descrizione e intestazione", "Aggiungi _riga in fondo", "Rimuovi r_iga…", "Aggiungi _colonna a destra", "Rimuovi c_olonna…", "Rimuovi _tabella", "Inserisci riga _prima di…", "Inserisci colonna pri_ma di…", "_Unisci rettangolo di celle…", "_Dividi cella unita…", "Modifica _contenuto delle celle…", "Modifica celle con navigazione _consecutiva…"); if (dialog is null) return; DocumentTable table = tables[dialog.SelectedIndex]; DocumentContent updated; string reviewSummary; if (dialog.ActionIndex == 0) { var editor = new EditorForm("Proprietà tabella", ("caption", "Descrizione", table.Caption ?? ""), ("header", "Prima riga di intestazione: sì o no", table.FirstRowHeader ? "sì" : "no")) { Owner = this }; if (editor.ShowDialog() != true) return; updated = StructureEditingModel.ChangeTableProperties(source, table.Id, editor["caption"], Yes(editor["header"])); reviewSummary = "Nuova descrizione: " + editor["caption"] + ". Prima riga di intestazione: " + editor["header"] + "."; } else if (dialog.ActionIndex == 5) { updated = StructureEditingModel.RemoveTable(source, table.Id); reviewSummary = "La tabella e tutte le sue celle saranno rimosse dalla copia.\n" + string.Join("\n", DocumentTableLayout.Analyze(table).Anchors.Select(anchor => $"Riga {anchor.RowIndex + 1}, colonna {anchor.ColumnIndex + 1}" + (anchor.ColumnSpan > 1 ? $", estesa fino alla colonna {anchor.ColumnIndex + anchor.ColumnSpan}" : "") + (anchor.RowSpan > 1 ? $", estesa fino alla riga {anchor.RowIndex + anchor.RowSpan}" : "") + ": " + string.Join(" ", anchor.Cell.Paragraphs.Select(p => p.Text)))); } else if (dialog.ActionIndex == 10) { var cells = DocumentTableCellEditing.Cells(source, table.Id); var cellDialog = PickStructure("Celle della tabella " + table.Id, DocumentTableCellEditing.DescribeCells(source, table.Id).ToArray(), "_Modifica testo e formattazione"); if (cellDialog is null) return; var anchor = cells[cellDialog.SelectedIndex]; var selection = DocumentTableCellEditing.Select(source, table.Id, anchor.RowIndex, anchor.ColumnIndex); var richDialog = new RichTableCellEditorDialog(source, selection, false) { Owner = this }; if (richDialog.ShowDialog() != true) return; updated = DocumentTableCellEditing.Replace(source, selection, richDialog.Paragraphs); reviewSummary = "CELLA DI ORIGINE\n" + DocumentTableCellEditing.Describe(source, selection) + "\n\nNUOVO CONTENUTO\n" + string.Join("\n", richDialog.Paragraphs.Select(paragraph => paragraph.Text)) + "\nLa geometria e le altre celle restano invariate. Formattazione, formule e oggetti rimasti nell’editor sono conservati nella copia."; } else if (dialog.ActionIndex == 11) { var cells = DocumentTableCellEditing.Cells(source, table.Id); var cellDialog = PickStructure("Cella iniziale della tabella " + table.Id, DocumentTableCellEditing.DescribeCells(source, table.Id).ToArray(), "_Modifica celle consecutive"); if (cellDialog is null) return; var anchor = cells[cellDialog.SelectedIndex]; var selection = DocumentTableCellEditing.Select(source, table.Id, anchor.RowIndex, anchor.ColumnIndex); var consecutive = new RichTableCellEditorDialog(source, selection, true) { Owner = this }; if (consecutive.ShowDialog() != true) return; if (!ReferenceEquals(Current, state)) throw new InvalidOperationException("Il documento attivo è cambiato. Nessuna modifica alle celle applicata."); updated = consecutive.ReadEditedDocument(GetContent(state)); DocumentTableAnchor[] changedCells = DocumentTableCellEditing.Cells(updated, table.Id).Where((cell, index) => JsonSerializer.Serialize(cell.Cell.Paragraphs) != JsonSerializer.Serialize(cells[index].Cell.Paragraphs)).ToArray(); reviewSummary = $"Tabella {table.Id}. Celle modificate: {changedCells.Length}.\n" + string.Join("\n", changedCells.Select(cell => $"Riga {cell.RowIndex + 1}, colonna {cell.ColumnIndex + 1}.")) + "\nLe modifiche alle celle vengono applicate insieme. La geometria e le altre celle restano invariate; il documento originale resta aperto."; } else if (dialog.ActionIndex is 8 or 9) { bool splitRequested = dialog.ActionIndex == 9; var fields = new List<(string, string, string)> { ("row", "Riga della cella, a partire da 1", "1"), ("column", "Colonna fisica, a partire da 1", "1") }; if (!splitRequested) { fields.Add(("rows", "Numero di righe da unire", "1")); fields.Add(("columns", "Numero di colonne da unire", "2")); } var form = new EditorForm(splitRequested ? "Dividi cella unita" : "Unisci rettangolo di celle", fields.ToArray()) { Owner = this }; int Positive(string key) { if (!int.TryParse(form[key], out var value) || value < 1) throw new ArgumentException("Specificare numeri interi positivi."); return value; } if (form.ShowDialog() != true) return; DocumentTableCellMergeChange split; if (splitRequested) updated = StructureEditingModel.SplitTableCell(source, table.Id, Positive("row") - 1, Positive("column") - 1, out split); else updated = StructureEditingModel.MergeTableCells(source, table.Id, Positive("row") - 1, Positive("column") - 1, Positive("rows"), Positive("columns"), out split); reviewSummary = "Tabella " + table.Id + ". " + StructureEditingModel.DescribeCellMerge(split) + "\n\nCelle di origine\n" + string.Join("\n", split.Sources.Select(anchor => $"Riga {anchor.RowIndex + 1}, colonna {anchor.ColumnIndex + 1}: " + string.Join("\n", anchor.Cell.Paragraphs.Select(p => p.Text)))); } else { string operation = dialog.ActionIndex switch { 1 => "add-row", 2 => "remove-row", 3 => "add-column", 4 => "remove-column", 6 => "insert-row", 7 => "insert-column", _ => throw new ArgumentException("Operazione sulla tabella sconosciuta.") }; int index = 0; if (dialog.ActionIndex is 2 or 4 or 6 or 7) { bool inserts = dialog.ActionIndex is 6 or 7; bool rows = dialog.ActionIndex is 2 or 6; var shape = DocumentTableLayout.Analyze(table); int maximum = (rows ? shape.RowCount : shape.ColumnCount) + (inserts ? 1 : 0); string hint = (rows ? "Numero della riga" : "Numero della colonna") + ", a partire da 1" + (inserts ? $". Inserire prima di questa posizione; {maximum} aggiunge in fondo." : "."); var editor = new EditorForm(inserts ? "Scegli posizione di inserimento" : "Scegli elemento da rimuovere", ("index", hint, "1")) { Owner = this }; if (editor.ShowDialog() != true) return; if (!int.TryParse(editor["index"], out index) || index < 1) throw new ArgumentException("Specificare un numero intero positivo."); index--; } updated = StructureEditingModel.EditTableGrid(source, table.Id, operation, index, true, out var change); if (change is null) throw new InvalidDataException("Il piano della modifica non è disponibile; sorgente conservata."); reviewSummary = $"Tabella {table.Id}. Operazione: {dialog.ActionLabel}. " + (dialog.ActionIndex is 2 or 4 ? $"Indice originale: {index + 1}. Il contenuto delle celle rimosse non compare nella copia." : "Le nuove celle sono vuote. Le celle esistenti restano in ordine."); if (dialog.ActionIndex is 6 or 7) { reviewSummary = $"Tabella {table.Id}. Operazione: {dialog.ActionLabel}. Posizione scelta: {index + 1}. Le celle unite che attraversano il punto di inserimento si estendono conservando i contenuti una sola volta; le altre nuove posizioni sono vuote. Celle estese: {change.ResizedCells}. Ancoraggi spostati: {change.MovedCells}. L’impostazione della prima riga d’intestazione resta invariata."; } if (dialog.ActionIndex is 2 or 4) { reviewSummary += " Le celle unite ridotte conservano il contenuto nell’area rimasta. L’impostazione della prima riga d’intestazione resta invariata."; reviewSummary += "\n\nContenuto delle celle eliminate interamente\n" + StructureEditingModel.DescribeRemovedGridCells(source, change); } } CommitStructure("Verifica modifica tabella", source, updated, reviewSummary); }

    /// <summary>
    /// Each bookmark name is paired with its paragraph, so a paragraph with two bookmarks appears
    /// twice in the list. Renaming trims the typed name. The remove action leaves newName null, and
    /// RenameBookmark receives that null; the review text describes this as removal from that
    /// paragraph only.
    /// </summary>
    private void ManageStructureBookmarks() { var state = Current; if (state is null) return; DocumentContent source = GetContent(state); var paragraphs = StructureEditingModel.Paragraphs(source).SelectMany(p => (p.Paragraph.Bookmarks ?? Array.Empty<string>()).Select(name => (p, name))).ToArray(); var dialog = PickStructure("Gestisci segnalibri", paragraphs.Select(e => $"{e.name}. {e.p.Description}. {e.p.Paragraph.Text}").ToArray(), "_Rinomina", "_Rimuovi"); if (dialog is null) return; var selected = paragraphs[dialog.SelectedIndex]; string? newName = null; if (dialog.ActionIndex == 0) { var editor = new EditorForm("Rinomina segnalibro", ("name", "Nuovo nome", selected.name)) { Owner = this }; if (editor.ShowDialog() != true) return; newName = editor["name"].Trim(); } var updated = StructureEditingModel.RenameBookmark(source, selected.p.Address, selected.name, newName); CommitStructure("Verifica modifica segnalibro", source, updated, selected.p.Description + ".\nSegnalibro precedente: " + selected.name + ".\n" + (newName is null ? "Il segnalibro viene rimosso solo da questo paragrafo; il testo resta invariato." : "Nuovo nome: " + newName + ". Il testo resta invariato.")); }

    /// <summary>
    /// Walks the logical tree depth-first in pre-order, yielding each child before its own
    /// descendants. Recursion depth equals the depth of the tree.
    /// </summary>
    private static IEnumerable<DependencyObject> StructureDescendants(DependencyObject value) { foreach (var child in LogicalTreeHelper.GetChildren(value).OfType<DependencyObject>()) { yield return child; foreach (var descendant in StructureDescendants(child)) yield return descendant; } }
    /// <summary>
    /// The copy opens only when ShowDialog returns true, the dialog reports Accepted, and a preview
    /// exists. Any other outcome leaves the original untouched. Every exception except
    /// OutOfMemoryException is reported instead of propagated.
    /// </summary>
    private void PrepareTabsForBraille() { var state = Current; if (state is null) return; try { var dialog = new BrailleTabPreparationDialog(GetContent(state)) { Owner = this }; if (dialog.ShowDialog() == true && dialog.Accepted && dialog.Preview is not null) OpenTabPreparedCopy(dialog.Preview, state.Label); } catch (Exception ex) when (ex is not OutOfMemoryException) { ShowError("Preparazione delle tabulazioni interrotta. Il documento originale è conservato.", ex); } }

    /// <summary>
    /// The preview opens as a new document with no file path. RequireSaveAs and Dirty mark it as an
    /// unsaved copy, and the suggested name is used for the first save. The label override is set
    /// before UpdateTab so the tab shows the copy suffix.
    /// </summary>
    internal void OpenTabPreparedCopy(Talbelix.Documenti.Core.Braille.TabularTextPreview preview, string label) { var opened = AddDocument(preview.Document, null); opened.RequireSaveAs = true; opened.SuggestedFileName = "tabulazioni-preparate.tadoc"; opened.Dirty = true; opened.LabelOverride = label + " — copia con campi separati"; UpdateTab(opened); UpdateStatus(); opened.Editor.Focus(); SetStatus("Copia con campi separati aperta, non salvata. Controllare il testo prima di preparare il Braille; la geometria delle colonne richiede revisione."); }

    private void InsertDocumentTextField()
    {
        var state = Current; if (state is null) return;
        // Fields are inserted only at a collapsed caret inside a paragraph; a selection or a caret
        // outside paragraph content is rejected.
        if (!state.Editor.Selection.IsEmpty || state.Editor.CaretPosition.Paragraph is null) throw new InvalidOperationException("Posizionare il cursore nel testo senza selezione per inserire il campo.");
        FrameworkContentElement? nested = state.Editor.CaretPosition.Parent as FrameworkContentElement;
        // Climbs from the caret's parent through every content ancestor, so a Hyperlink at any
        // nesting depth blocks insertion.
        while (nested is not null) { if (nested is Hyperlink) throw new InvalidOperationException("Inserire il campo fuori dal collegamento."); nested = nested.Parent as FrameworkContentElement; }
        // The fingerprint is taken before any dialog opens, so edits made or documents switched
        // while dialogs are showing can be detected afterwards.
        var source = GetContent(state); var fingerprint = DocumentContents.Fingerprint(source);
        var dialog = PickStructure("Inserisci un campo del documento", ["Titolo del documento", "Autore del documento", "Oggetto del documento", "Testo di un segnalibro del corpo (REF)", "Numero della pagina corrente (PAGE)", "Totale delle pagine fisiche (NUMPAGES)", "Pagina di un segnalibro del corpo (PAGEREF)"], "_Inserisci campo");
        if (dialog is null) { state.Editor.Focus(); return; }
        // Repeated after the picker, because the picker is modal but the active document or its
        // content could still differ from the snapshot.
        if (!ReferenceEquals(Current, state) || DocumentContents.Fingerprint(GetContent(state)) != fingerprint) throw new InvalidOperationException("Il documento è cambiato: ripetere l’inserimento.");
        string? bookmark = null;
        // Entries 3 and 6, REF and PAGEREF, need a target bookmark; cancelling that choice returns
        // focus to the editor without inserting.
        if (dialog.SelectedIndex is 3 or 6) { bookmark = PickReferenceTarget(source, state); if (bookmark is null) { state.Editor.Focus(); return; } }
        // Checked again because the bookmark picker is a second window during which the document
        // could change.
        if (!ReferenceEquals(Current, state) || DocumentContents.Fingerprint(GetContent(state)) != fingerprint) throw new InvalidOperationException("Il documento è cambiato: ripetere l’inserimento.");
        // The picker index is cast directly to DocumentTextField, so the list order must match the
        // enum's numeric values; for example, entry 4 becomes value 4.
        InsertDocumentTextFieldValue(state, (DocumentTextField)dialog.SelectedIndex, bookmark);
    }

    private void InsertDocumentTextFieldValue(OpenDocument state, DocumentTextField kind, string? bookmark = null)
    {
        // Page fields are refused inside table cells. The walk starts at the caret paragraph's
        // parent and follows content parents until none remain.
        if (DocumentTextFields.IsPageField(kind))
        {
            FrameworkContentElement? possibleCell = ((FrameworkContentElement?)state.Editor.CaretPosition.Paragraph)?.Parent as FrameworkContentElement;
            while (possibleCell is not null)
            {
                if (possibleCell is TableCell) throw new InvalidOperationException("I campi pagina sono supportati nel corpo, fuori da celle e note.");
                possibleCell = possibleCell.Parent as FrameworkContentElement;
            }
        }
        // Page fields, bookmark-text references and plain metadata fields each use their own
        // factory. A reference without a bookmark throws before the editor is touched.
        var field = DocumentTextFields.IsPageField(kind) ? DocumentTextFields.CreatePageField(GetContent(state), kind, bookmark, null) : kind == DocumentTextField.BookmarkText ? DocumentTextFields.CreateReference(GetContent(state), bookmark ?? throw new InvalidOperationException("Scegliere il segnalibro."), null) : DocumentTextFields.Create(GetContent(state), kind, null);
        // Grouping the insertion between BeginChange and EndChange makes it a single change unit
        // in the editor. The finally block closes the group even when creating the inline fails.
        state.Editor.BeginChange();
        // Moving the caret to the element's end lets typing continue after the field instead of
        // inside or before it.
        try { var element = WpfRichAdapter.CreateTextFieldInline(field, state.Editor.CaretPosition); state.Editor.CaretPosition = element.ElementEnd; } finally { state.Editor.EndChange(); }
        // Inserted values are not kept current automatically; the status text asks for an explicit
        // refresh after edits.
        state.Editor.Focus(); SetStatus("Campo " + DocumentTextFields.Name(kind) + " inserito. Aggiornare esplicitamente dopo modifiche al testo, ai metadati o all’impaginazione.");
    }

    /// <summary>
    /// async void, so every failure after the await must be caught here. The catch covers the whole
    /// body except the early index check.
    /// </summary>
    private async void RefreshDocumentTextFields()
    {
        // Any of the three busy flags blocks a new refresh, so field, contents and index
        // computations never run together through this path.
        if (_textFieldsBusy || _embeddedContentsBusy || _embeddedIndexBusy) { SetStatus("Attendere il calcolo in corso."); return; }
        var state = Current; if (state is null) return;
        // Documents with managed indexes are refreshed entirely by the derived-content path, and
        // this method returns without touching the flag.
        try { if (DocumentDerivedContent.HasManagedIndexes(GetContent(state))) { RefreshDocumentDerivedContent(); return; } }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ShowError("Campi non aggiornati. Verificare la configurazione degli indici.", ex); return; }
        // The flag is set before the try block, so the finally block clears it on every exit,
        // including the early returns.
        _textFieldsBusy = true;
        try
        {
            var source = GetContent(state);
            if (!DocumentTextFields.HasFields(source)) { SetStatus("Nessun campo nel documento."); state.Editor.Focus(); return; }
            // Without page fields there is no pagination to compute, so the refresh runs
            // synchronously through ChangeModel.
            if (!DocumentTextFields.HasPageFields(source))
            {
            ChangeModel(DocumentTextFields.Refresh);
            return;
            }
            string fingerprint = DocumentContents.Fingerprint(source); int pass = 0;
            // Stabilisation runs on the thread pool using the snapshot taken before the await,
            // with CaptureTextFieldPagination supplied as the pagination callback.
            var result = await Task.Run(() => DocumentTextFields.StabilizePageFields(source, CaptureTextFieldPagination));
            // The window may have closed during the await; in that case the result is dropped.
            if (!IsLoaded) return;
            // The stabilised content replaces the model as a whole, ignoring the current value
            // passed to the lambda.
            ChangeModel(_ => result);
            SetStatus("Campi aggiornati con pagine fisiche stabili nella nuova copia.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { if (IsLoaded) ShowError("Campi non aggiornati. La sorgente è conservata.", ex); }
        finally { _textFieldsBusy = false; }
    }
}
