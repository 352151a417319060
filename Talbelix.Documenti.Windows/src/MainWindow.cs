/*
 * Implements the window's editing commands: search, replace and batch replace, text tools,
 * character and paragraph formatting, bookmarks and table insertion. Most commands first collect
 * text fields through an EditorForm, then read them with Yes or Number. Some commands edit the
 * live RichTextBox selection directly. Structural commands instead build a changed DocumentContent
 * and open it as a new document through ChangeModel or ReviewRichSearch, so the source document
 * stays open unchanged.
 */
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Talbelix.Documenti.Core;
using Paragraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow : Window
{
    private async void ReplaceText()
    {
        // This is an async void method, so exceptions must be caught here and shown as a report;
        // OutOfMemoryException is excluded and propagates.
        try
        {
            var form = new EditorForm("Sostituzione ricca nel documento",
                new[]
                {
                    ("find", "Testo o espressione regolare", ""),
                    ("with", "Sostituisci con", ""),
                    ("regex", "Espressione regolare: sì oppure no", "no"),
                    ("case", "Ignora maiuscole: sì oppure no", "sì"),
                    ("whole", "Solo parole intere: sì o no", "no"),
                    ("body", "Cerca nel corpo: sì o no", "sì"),
                    ("notes", "Cerca nelle note: sì o no", "sì"),
                    ("tables", "Cerca nelle celle: sì o no", "sì")
                })
            { Owner = this };
            if (form.ShowDialog() != true) return;
            // The "case" field feeds the ignore-case flag, so the default "sì" means matching
            // ignores case unless the user answers otherwise.
            await ReviewRichSearch(new[] { new ReplacementRule(form["find"], form["with"], Yes(form["regex"]), Yes(form["case"])) }, new DocumentSearchOptions(Yes(form["body"]), Yes(form["notes"]), Yes(form["tables"]), Yes(form["whole"])), replace: true);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { ShowReport("Sostituzione non applicata", error.Message); }
    }
    /// <summary>
    /// Only "sì" or "si" count as yes, after trimming and ignoring case; " Sì " gives true, while
    /// "no", "yes" or an empty field give false.
    /// </summary>
    private static bool Yes(string value) => value.Trim().Equals("sì", StringComparison.OrdinalIgnoreCase) || value.Trim().Equals("si", StringComparison.OrdinalIgnoreCase);
    private async void FindFullDocument()
    {
        try
        {
            var form = new EditorForm("Cerca nel documento completo",
                new[]
                {
                    ("find", "Testo o espressione regolare", ""),
                    ("regex", "Espressione regolare: sì o no", "no"),
                    ("case", "Ignora maiuscole: sì o no", "sì"),
                    ("whole", "Solo parole intere: sì o no", "no"),
                    ("body", "Cerca nel corpo: sì o no", "sì"),
                    ("notes", "Cerca nelle note: sì o no", "sì"),
                    ("tables", "Cerca nelle celle: sì o no", "sì")
                })
            { Owner = this };
            if (form.ShowDialog() != true) return;
            // Search passes an empty replacement and replace: false, so ReviewRichSearch calls
            // Find with this single rule and never applies changes.
            await ReviewRichSearch(new[] { new ReplacementRule(form["find"], "", Yes(form["regex"]), Yes(form["case"])) }, new DocumentSearchOptions(Yes(form["body"]), Yes(form["notes"]), Yes(form["tables"]), Yes(form["whole"])), replace: false);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { ShowReport("Ricerca interrotta", error.Message); }
    }
    private async void BatchReplace()
    {
        try
        {
            var open = new OpenFileDialog { Title = "Regole UTF-8: una per riga, cerca e sostituzione separati da TAB", Filter = "Testo (*.txt)|*.txt" };
            if (open.ShowDialog(this) != true) return;
            // The size limit of 1,000,000 bytes is checked before any reading.
            if (new FileInfo(open.FileName).Length > 1_000_000) throw new InvalidDataException("File regole troppo grande.");
            // UTF8Encoding(false, true) throws on invalid byte sequences, and empty lines are
            // skipped. Each rule is literal and case-sensitive, so "a\tb" becomes a rule replacing
            // "a" with "b".
            var rules = File.ReadAllLines(open.FileName, new System.Text.UTF8Encoding(false, true)).Where(l => l.Length > 0).Select(line => {
                var parts = line.Split('\t');
                // A line with a second TAB yields three fields and is rejected, so neither the
                // pattern nor the replacement can contain a TAB.
                if (parts.Length != 2) throw new InvalidDataException("Ogni regola richiede due campi separati da TAB.");
                return new ReplacementRule(parts[0], parts[1], false, false);
            }).ToArray();
            // The count is checked only after the whole file has been parsed, so more than 100
            // rules are rejected even when all are valid.
            if (rules.Length > 100) throw new InvalidDataException("Massimo cento regole per anteprima.");
            var scope = new EditorForm("Ambiti delle sostituzioni in serie",
                new[]
                {
                    ("body", "Sostituisci nel corpo: sì o no", "sì"),
                    ("notes", "Sostituisci nelle note: sì o no", "sì"),
                    ("tables", "Sostituisci nelle celle: sì o no", "sì"),
                    ("whole", "Solo parole intere: sì o no", "no")
                })
            { Owner = this };
            if (scope.ShowDialog() != true) return;
            await ReviewRichSearch(rules, new DocumentSearchOptions(Yes(scope["body"]), Yes(scope["notes"]), Yes(scope["tables"]), Yes(scope["whole"])), replace: true);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { ShowReport("Sostituzioni non applicate", error.Message); }
    }
    /// <summary>
    /// Takes a snapshot of the active document and computes the preview on the thread pool. After
    /// the user accepts, the replacements are applied to a fresh copy that opens as a new tab.
    /// </summary>
    private async Task ReviewRichSearch(IReadOnlyList<ReplacementRule> rules, DocumentSearchOptions options, bool replace)
    {
        var state = Current;
        if (state is null) return;
        var before = GetContent(state);
        SetStatus("Preparazione dell'anteprima nel corpo, nelle note e nelle celle…");
        var preview = await Task.Run(() => replace ? DocumentSearch.BatchReplacePreview(before, rules, options) : DocumentSearch.Find(before, rules[0].Pattern, rules[0].RegularExpression, rules[0].IgnoreCase, options));
        // If _recoveryClosing is set, the method returns quietly without showing the review
        // dialog.
        if (_recoveryClosing) return;
        // The active tab may have changed while the preview was being built. Throwing here lets
        // the caller's catch report it instead of reviewing the wrong document.
        if (!ReferenceEquals(Current, state)) throw new InvalidOperationException("Il documento attivo è cambiato. Riaprire il comando sulla copia desiderata.");
        SetStatus($"Anteprima pronta: {preview.Occurrences.Count} corrispondenze, {preview.ChangedOccurrences} modifiche.");
        var accepted = new DocumentSearchReviewDialog(preview, replace) { Owner = this }.ShowDialog() == true;
        if (ReferenceEquals(Current, state)) state.Editor.Focus();
        // Search mode ends after the review, and so does a rejected replacement.
        if (!accepted || !replace) return;
        if (!ReferenceEquals(Current, state)) throw new InvalidOperationException("Il documento attivo è cambiato. Nessuna sostituzione applicata.");
        // Apply reads the current content again rather than the earlier snapshot.
        var changed = DocumentSearch.Apply(GetContent(state), preview);
        var next = AddDocument(changed);
        // The result is marked dirty and must be saved under a new name, and its label marks it as
        // verified replacements; the source tab is left as it was.
        next.Dirty = true;
        next.RequireSaveAs = true;
        next.LabelOverride = state.Label + " — sostituzioni verificate";
        UpdateTab(next);
        UpdateStatus();
    }
    private void SortText()
    {
        var form = new EditorForm("Ordina righe", new[] { ("desc", "Ordine decrescente: sì o no", "no"), ("unique", "Elimina duplicati: sì o no", "no") }) { Owner = this };
        // The preview call is awaited synchronously through Result, and its text is handed to
        // TransformText under the given title.
        if (form.ShowDialog() == true) TransformText(x => TextUtilities.SortLinesPreview(x, Yes(form["desc"]), Yes(form["unique"]), true).Result, "Anteprima ordinamento");
    }
    private void Statistics()
    {
        var stats = TextUtilities.Statistics(SelectedText());
        ShowReport("Statistiche", $"Parole: {stats.Words}. Righe: {stats.Lines}. Righe non vuote: {stats.NonemptyLines}. Caratteri Unicode: {stats.UnicodeScalars}. Grafemi: {stats.Graphemes}. Unità UTF-16: {stats.Utf16Units}.");
    }
    private void UnicodeReport()
    {
        // At most 1000 entries are requested, and each one is printed as "UTF-16 index: code,
        // character, category".
        var rows = TextUtilities.InspectUnicode(SelectedText(), 1000).Select(x => $"{x.Utf16Index}: {x.Code}, {x.Character}, {x.Category}");
        ShowReport("Analisi Unicode", string.Join("\r\n", rows));
    }
    private void CompareDocument()
    {
        var openFile = new OpenFileDialog { Filter = FileFilter, Title = "Seleziona il documento da confrontare" };
        if (openFile.ShowDialog(this) != true) return;
        // The chosen file is loaded and flattened to plain text. The current selection is passed
        // first and the file's text second, with a limit of 250000.
        var current = LoadEditorDocument(openFile.FileName).Document.ToPlainText();
        var rows = TextUtilities.Compare(SelectedText(), current, 250000).Select(x => $"{x.Kind}: {x.Text}");
        ShowReport("Confronto per righe", string.Join("\r\n", rows));
    }
    private void Calculator()
    {
        var form = new EditorForm("Calcolatrice locale", new[] { ("expression", "Espressione aritmetica", "(2 + 3) * 4") }) { Owner = this };
        // G17 with the invariant culture prints enough digits to round-trip the double, and always
        // uses a dot as the decimal separator.
        if (form.ShowDialog() == true) ShowReport("Risultato", ArithmeticCalculator.Evaluate(form["expression"]).ToString("G17", CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// A paragraph counts as selected when its content overlaps the selection, so an empty
    /// selection still picks the paragraph holding the caret. The validate callback runs before any
    /// edit and can throw to abort. BeginChange and EndChange group all edits into one undo unit,
    /// and finally closes the group even if an action throws.
    /// </summary>
    private void SelectedParagraphs(Action<Paragraph> action, Action<IReadOnlyList<Paragraph>>? validate = null)
    {
        var doc = Current;
        if (doc == null) return;
        var paragraphs = AllParagraphs(doc.Editor.Document.Blocks).Where(p => p.ContentEnd.CompareTo(doc.Editor.Selection.Start) >= 0 && p.ContentStart.CompareTo(doc.Editor.Selection.End) <= 0).ToArray();
        validate?.Invoke(paragraphs);
        doc.Editor.BeginChange();
        try { foreach (var p in paragraphs) action(p); }
        finally { doc.Editor.EndChange(); }
        doc.Editor.Focus();
    }
    /// <summary>
    /// Recurses depth-first into list items and table cells. Block types other than Paragraph, List
    /// and Table are skipped along with their contents.
    /// </summary>
    private static IEnumerable<Paragraph> AllParagraphs(BlockCollection blocks)
    {
        foreach (var b in blocks)
        {
            if (b is Paragraph p) yield return p;
            else if (b is List list) foreach (ListItem item in list.ListItems) foreach (var child in AllParagraphs(item.Blocks)) yield return child;
            else if (b is Table table) foreach (var row in table.RowGroups.SelectMany(g => g.Rows)) foreach (TableCell cell in row.Cells) foreach (var child in AllParagraphs(cell.Blocks)) yield return child;
        }
    }
    private static double Number(string value, double min, double max)
    {
        // Commas become dots, so "1,5" parses as 1.5 and "1.000,5" fails. NaN, infinity and values
        // outside the inclusive range throw ArgumentException.
        if (!double.TryParse(value.Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var result) || !double.IsFinite(result) || result < min || result > max) throw new ArgumentException($"Inserisci un numero compreso fra {min} e {max}.");
        return result;
    }
    private void CharacterFormat()
    {
        var doc = Current;
        if (doc == null) return;
        var form = new EditorForm("Carattere e colore", new[] { ("font", "Famiglia carattere", "Segoe UI"), ("size", "Dimensione in punti", "14"), ("color", "Colore HTML, per esempio #000000", "#000000") }) { Owner = this };
        if (!form.ShowDialog().GetValueOrDefault()) return;
        var font = new FontFamily(form["font"]);
        // Converts points to WPF device-independent units of 1/96 inch, so 14 pt becomes 14 × 96 /
        // 72 ≈ 18.67.
        var size = Number(form["size"], 6, 150) * 96.0 / 72.0;
        // BrushConverter throws if the text is not a valid color, before any property has been
        // applied to the selection.
        var brush = (Brush)new BrushConverter().ConvertFromInvariantString(form["color"])!;
        doc.Editor.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, font);
        doc.Editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
        doc.Editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
        doc.Editor.Focus();
    }
    private void ParagraphFormat()
    {
        var form = new EditorForm("Formato del paragrafo", new[] { ("left", "Rientro sinistro in millimetri", "0"), ("right", "Rientro destro in millimetri", "0"), ("first", "Rientro prima riga in millimetri", "0"), ("before", "Spazio prima in punti", "0"), ("after", "Spazio dopo in punti", "6"), ("line", "Interlinea, da 0,5 a 5", "1") }) { Owner = this };
        if (!form.ShowDialog().GetValueOrDefault()) return;
        // Converts millimetres to device-independent units: 10 mm becomes 10 × 96 / 25.4 ≈ 37.8.
        // Only the first-line indent may be negative, down to −100 mm, for a hanging indent.
        var left = Number(form["left"], 0, 150) * 96.0 / 25.4;
        var right = Number(form["right"], 0, 150) * 96.0 / 25.4;
        var first = Number(form["first"], -100, 150) * 96.0 / 25.4;
        var before = Number(form["before"], 0, 200) * 96.0 / 72.0;
        var after = Number(form["after"], 0, 200) * 96.0 / 72.0;
        var line = Number(form["line"], 0.5, 5);
        // Every field is parsed and range-checked before the document is touched, so one bad value
        // leaves nothing half-applied.
        var doc = Current;
        if (doc == null) return;
        var selected = AllParagraphs(doc.Editor.Document.Blocks).Where(p => p.ContentEnd.CompareTo(doc.Editor.Selection.Start) >= 0 && p.ContentStart.CompareTo(doc.Editor.Selection.End) <= 0).ToArray();
        // If any selected paragraph's model formatting is one that WpfParagraphGeometry reports as
        // lossy, the change goes through a model copy instead of live WPF properties.
        if (selected.Any(p => WpfParagraphGeometry.HasPresentationLoss((p.Tag as global::Talbelix.Documenti.Core.Paragraph)?.Formatting)))
        {
            var sourceModel = GetContent(doc);
            // Units are converted back to points: 10 mm ≈ 37.8 DIP ≈ 28.35 pt. This change also
            // carries Left alignment and no list kind.
            var change = new ParagraphFormatting(ParagraphAlignment.Left, left * 72.0 / 96.0, right * 72.0 / 96.0, first * 72.0 / 96.0, before * 72.0 / 96.0, after * 72.0 / 96.0, line, false, ListKind.None, 0);
            var changed = WpfRichAdapter.ApplyParagraphGeometryToCopy(doc.Editor.Document, sourceModel, sourceModel.Title, sourceModel.Author, doc.Editor.Selection.Start, doc.Editor.Selection.End, change);
            ChangeModel(_ => changed);
            return;
        }
        // Thickness takes left, top, right, bottom, so the space before and after maps to top and
        // bottom. Line height is font size × 1.3 × the multiplier; a 16 DIP font at 1.5 gives
        // 31.2.
        SelectedParagraphs(p => { p.Margin = new Thickness(left, before, right, after); p.TextIndent = first; p.LineHeight = p.FontSize * 1.3 * line; });
    }
    private void AddBookmark()
    {
        if (Current?.Editor.CaretPosition.Paragraph is not { } paragraph) return;
        var form = new EditorForm("Aggiungi segnalibro", new[] { ("name", "Nome del segnalibro", "") }) { Owner = this };
        if (form.ShowDialog() != true || string.IsNullOrWhiteSpace(form["name"])) return;
        // Anchor maps the caret to a model paragraph index. The trimmed name is appended and
        // Distinct drops a duplicate. An index past the end returns the document unchanged. The
        // result opens as a new copy through ChangeModel.
        var index = Anchor(GetContent(Current)); ChangeModel(doc => { var paragraphs = doc.Paragraphs.ToArray(); if (index >= paragraphs.Length) return doc; paragraphs[index] = paragraphs[index] with { Bookmarks = (paragraphs[index].Bookmarks ?? Array.Empty<string>()).Append(form["name"].Trim()).Distinct().ToArray() }; return doc with { Paragraphs = paragraphs }; });
    }
    private void GoBookmark()
    {
        var doc = Current;
        if (doc == null) return;
        // Pairs each bookmark name with its WPF paragraph. Paragraphs whose Tag is not a model
        // paragraph contribute nothing, and the dialog's index selects from this same array.
        var headings = AllParagraphs(doc.Editor.Document.Blocks).SelectMany(p => (p.Tag as global::Talbelix.Documenti.Core.Paragraph)?.Bookmarks.Select(b => (b, p)) ?? Array.Empty<(string, Paragraph)>()).ToArray();
        var dialog = new StructureDialog(headings.Select(x => x.Item1).ToArray()) { Owner = this }; if (dialog.ShowDialog() == true && dialog.SelectedHeading >= 0) { var target = headings[dialog.SelectedHeading].Item2; doc.Editor.CaretPosition = target.ContentStart; target.BringIntoView(); doc.Editor.Focus(); }
    }
    /// <summary>
    /// Walks the top-level blocks and counts model-tagged paragraphs and list children until it
    /// finds the one holding the caret. A table that holds the caret, or any block before it,
    /// returns the running count. With no active document it returns the paragraph count, so the
    /// new item goes at the end. The result is capped at the paragraph count. For example, a caret
    /// in the third tagged top-level paragraph gives 2.
    /// </summary>
    private int Anchor(DocumentContent doc)
    {
        var active = Current;
        if (active == null) return doc.Paragraphs.Count;
        var p = active.Editor.CaretPosition; var index = 0;
        foreach (var b in active.Editor.Document.Blocks) { if (b is Table table) { if (p.CompareTo(table.ContentEnd) > 0) continue; else return Math.Min(index, doc.Paragraphs.Count); } if (b is Paragraph paragraph && paragraph.Tag is global::Talbelix.Documenti.Core.Paragraph) { if (p.CompareTo(paragraph.ContentEnd) <= 0) return Math.Min(index, doc.Paragraphs.Count); else index++; } else if (b is List list) foreach (ListItem item in list.ListItems) foreach (var child in AllParagraphs(item.Blocks)) { if (p.CompareTo(child.ContentEnd) <= 0) return Math.Min(index, doc.Paragraphs.Count); index++; } }
        return Math.Min(index, doc.Paragraphs.Count);
    }
    /// <summary>
    /// Applies the change to a snapshot and opens the result as a new, dirty document. The previous
    /// document and its undo history stay open.
    /// </summary>
    private void ChangeModel(Func<DocumentContent, DocumentContent> change)
    {
        var previous = Current;
        if (previous == null) return;
        var original = GetContent(previous);
        var changed = change(original);
        var next = AddDocument(changed);
        next.Dirty = true;
        next.LabelOverride = previous.Label + " — copia modificata";
        UpdateTab(next);
        UpdateStatus();
        next.Editor.Focus();
        SetStatus("Modifica strutturale aperta in una nuova copia. Il documento di partenza e la sua cronologia restano disponibili.");
    }
    private void InsertTable()
    {
        var form = new EditorForm("Inserisci tabella", new[] { ("rows", "Numero righe", "2"), ("cols", "Numero colonne", "2"), ("caption", "Descrizione della tabella", "") }) { Owner = this };
        if (!form.ShowDialog().GetValueOrDefault()) return;
        // Casting truncates, so "2,7" becomes 2 rows. Rows are limited to 1–100 and columns to
        // 1–30.
        var rows = (int)Number(form["rows"], 1, 100); var cols = (int)Number(form["cols"], 1, 30);
        // Null Tables is treated as empty. The new table gets a GUID id without hyphens, is placed
        // at the caret's model index, and each cell holds one empty Normal paragraph.
        ChangeModel(doc => doc with { Tables = (doc.Tables ?? Array.Empty<DocumentTable>()).Append(new DocumentTable(Guid.NewGuid().ToString("N"), Anchor(doc), Enumerable.Range(0, rows).Select(_ => new DocumentTableRow(Enumerable.Range(0, cols).Select(_ => new DocumentTableCell(new[] { new global::Talbelix.Documenti.Core.Paragraph("", ParagraphStyle.Normal) }, 1)).ToArray())).ToArray(), form["caption"], true)).ToArray() });
    }
}
