/*
 * Prints and previews the current document, checks page-number fields against the printed layout,
 * edits paragraph tab stops, keeps editor preferences and recent documents, and loads documents by
 * file extension. Printing paginates the current content and verifies its PAGE fields through
 * CaptureTextFieldPagination and a fingerprint comparison. It then either shows a preview window
 * or checks the printer's sheet and printable area before printing. Preferences live in
 * _recentDocuments: RestoreEditorPreferences fills the list from preferences.json,
 * RememberInMemory updates entries, and PersistEditorPreferences writes them back.
 * RememberDocument restores a caret once per open document and calls both of the last two.
 */
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Runtime;
using System.Text;
using Talbelix.Documenti.Core;
using WpfApp = System.Windows.Application;


namespace Talbelix.Documenti.Windows;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// With preview true, this shows a modal window and returns without printing. Otherwise every
    /// check below throws InvalidDataException to the caller before anything reaches the printer.
    /// </summary>
    private void PrintDocument(bool preview)
    {
        var state = Current;
        if (state is null)
        {
            return;
        }

        DocumentContent content = GetContent(state);
        var pages = CreatePagePaginator(content);
        // Runs before both preview and print, so stale PAGE field values stop either path with an
        // exception.
        VerifyPrintedPageFieldCache(content, pages);
        IReadOnlyList<PageRenderContext> sections = RenderContexts(pages);
        // The first section's layout describes a single-section preview and presets the print
        // ticket.
        DocumentPageLayout first = sections[0].Paginator.LayoutSnapshot;
        if (preview)
        {
            // With several sections, each block is labelled with its 1-based index and first
            // physical page; a second section with PageOffset 4 reads "Sezione 2. Prima pagina
            // fisica 5.".
            var description = sections.Count == 1
                ? DescribePage(first)
                : string.Join("\n\n", sections.Select((c, i) =>
                    $"Sezione {i + 1}. Prima pagina fisica {c.PageOffset + 1}. Pagine {c.Paginator.PageCount}.\n" +
                    DescribePage(c.Paginator.LayoutSnapshot)));
            var panel = new System.Windows.Controls.DockPanel();
            // The summary is capped at 180 units with auto scrolling so the viewer keeps most of
            // the window. It lists resolved header and footer text for at most the first three
            // pages; Math.Min covers documents with fewer pages.
            var summary = new System.Windows.Controls.TextBox
            {
                IsReadOnly = true,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxHeight = 180,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Text = description + $"\nPagine calcolate: {pages.PageCount}.\n" +
                    string.Join("\n", Enumerable.Range(0, Math.Min(3, pages.PageCount)).Select(i =>
                    {
                        ResolvedPageText text = ResolvePrintedPageText(pages, i);
                        return $"Pagina {i + 1}. Intestazione: {text.HeaderText}. Piè di pagina: {text.FooterText}.";
                    }))
            };
            System.Windows.Automation.AutomationProperties.SetName(summary, "Pagina, sezioni e testate dell'anteprima di stampa");
            // Docking the summary on top before adding the viewer leaves the last child, the
            // viewer, to fill the remaining space.
            System.Windows.Controls.DockPanel.SetDock(summary, System.Windows.Controls.Dock.Top);
            panel.Children.Add(summary);
            panel.Children.Add(new System.Windows.Controls.DocumentViewer { Document = new PagePaginatorSource(pages) });
            var window = new System.Windows.Window { Owner = this, Title = "Anteprima stampa del documento", Width = 950, Height = 720, Content = panel };
            window.ShowDialog();
            return;
        }

        // One print job gets a single sheet setting, so documents whose sections differ in sheet
        // or orientation are refused rather than scaled to the first sheet.
        if (!HasUniformPrintMedia(pages))
        {
            throw new InvalidDataException("Questo documento usa fogli o orientamenti diversi fra le sezioni. L'anteprima e il DOCX li conservano; per il lavoro di stampa misto usare l'esportazione DOCX. Nessuna pagina viene adattata al primo foglio.");
        }

        var dialog = new System.Windows.Controls.PrintDialog();
        // The dialog may have no ticket; one is created so sheet size and orientation can be
        // preset from the first section.
        dialog.PrintTicket ??= new System.Printing.PrintTicket();
        dialog.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(Dip(first.WidthMillimeters), Dip(first.HeightMillimeters));
        dialog.PrintTicket.PageOrientation = first.Landscape ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var selected = dialog.PrintTicket?.PageMediaSize;
        var landscape = dialog.PrintTicket?.PageOrientation == System.Printing.PageOrientation.Landscape;
        // A missing width or height rejects the job. In landscape the ticket's height is compared
        // with the layout's physical width and its width with the physical height, each within 1
        // unit.
        if (selected?.Width is not { } width || selected.Height is not { } height ||
            Math.Abs((landscape ? height : width) - Dip(first.PhysicalWidth)) > 1 ||
            Math.Abs((landscape ? width : height) - Dip(first.PhysicalHeight)) > 1)
        {
            throw new InvalidDataException("La stampante ha selezionato un foglio diverso da quello del documento. Correggere le impostazioni prima di stampare.");
        }

        // The printable area is asked for the ticket the user confirmed; a missing queue or
        // capabilities gives null and stops printing.
        System.Printing.PageImageableArea? rawArea = dialog.PrintQueue?.GetPrintCapabilities(dialog.PrintTicket)?.PageImageableArea;
        if (rawArea is null)
        {
            throw new InvalidDataException("La stampante non fornisce i limiti stampabili necessari alla verifica.");
        }
        var area = rawArea;
        // Each section is checked separately. The top edge is the header distance when any of the
        // section's first three pages has header text, else the top margin. The bottom edge is the
        // physical height minus the footer distance or bottom margin.
        foreach (var context in sections)
        {
            DocumentPageLayout l = context.Paginator.LayoutSnapshot;
            ResolvedPageText[] texts = [.. Enumerable.Range(0, Math.Min(3, context.Paginator.PageCount)).Select(context.Paginator.ResolvePageText)];
            var top = Dip(texts.Any(s => s.HeaderText.Length > 0) ? l.HeaderDistance : l.MarginTop);
            var bottom = Dip(l.PhysicalHeight - (texts.Any(s => s.FooterText.Length > 0) ? l.FooterDistance : l.MarginBottom));
            // Margins are taken for the first two physical pages of the section, addressed by
            // PageOffset + i. Each edge gets 0.5 unit of slack: with OriginWidth 12, a left margin
            // of 11.6 passes and 11.4 fails.
            if (Enumerable.Range(0, Math.Min(2, context.Paginator.PageCount))
                .Select(i => DocumentPages.Margins(l, context.PageOffset + i))
                .Any(m => Dip(m.Left) < area.OriginWidth - .5 ||
                    Dip(l.PhysicalWidth - m.Right) > area.OriginWidth + area.ExtentWidth + .5) ||
                top < area.OriginHeight - .5 || bottom > area.OriginHeight + area.ExtentHeight + .5)
            {
                throw new InvalidDataException("Margini o testate di una sezione oltre l'area stampabile. Aumentare i margini o le distanze dai bordi.");
            }
        }

        // The tab label becomes the print job description.
        dialog.PrintDocument(pages, state.Label);
    }

    /// <summary>
    /// Builds a fresh paginator for callers that have none.
    /// </summary>
    internal static DocumentTextFieldPagination CaptureTextFieldPagination(DocumentContent source)
        => CaptureTextFieldPagination(source, CreatePagePaginator(source));

    /// <summary>
    /// Maps each body paragraph to the printed page of its start, then each PAGE field run to the
    /// page where its WPF container lands. The results go to DocumentTextFields.CapturePageFields.
    /// </summary>
    private static DocumentTextFieldPagination CaptureTextFieldPagination(DocumentContent source, System.Windows.Documents.DocumentPaginator pages)
    {
        PrintParagraphLocation[] bodyLocations = PrintBodyLocations(source, pages);
        // One start entry per location, keyed by its index in bodyLocations.
        DocumentParagraphPage[] starts = [.. bodyLocations.Select((p, i) => new DocumentParagraphPage(i, PrintPageNumber(p, p.Paragraph.ContentStart)))];
        var pageFields = new List<DocumentTextFieldPage>();
        for (var paragraph = 0; paragraph < source.Paragraphs.Count; paragraph++)
        {
            (InlineSpan Run, int Character)[] fields = [.. source.Paragraphs[paragraph].EffectiveRuns.Select((r, i) => (Run: r, Character: i)).Where(x => x.Run.TextField == DocumentTextField.PageNumber)];
            if (fields.Length == 0)
            {
                continue;
            }

            // bodyLocations is indexed by model paragraph index, so PrintBodyLocations must return
            // one location per paragraph in model order.
            PrintParagraphLocation location = bodyLocations[paragraph];
            // Containers are matched through the model run stored in Tag; their count and order
            // must equal the PAGE runs in EffectiveRuns.
            System.Windows.Documents.InlineUIContainer[] containers = [.. location.Paragraph.Inlines.OfType<System.Windows.Documents.InlineUIContainer>().Where(c => c.Tag is InlineSpan { TextField: DocumentTextField.PageNumber })];
            if (containers.Length != fields.Length)
            {
                throw new InvalidDataException("Oggetti PAGE nella pagina non corrispondenti al modello.");
            }
            for (var index = 0; index < fields.Length; index++)
            {
                // Reference identity, not equal content, proves the container was built from this
                // exact run.
                if (!ReferenceEquals(containers[index].Tag, fields[index].Run))
                {
                    throw new InvalidDataException("Identità dell’oggetto PAGE non verificata.");
                }
                // The Character value stored is the run's index in EffectiveRuns.
                pageFields.Add(new DocumentTextFieldPage(paragraph, fields[index].Character, PrintPageNumber(location, containers[index].ContentStart)));
            }
        }
        return DocumentTextFields.CapturePageFields(source, pages.PageCount, starts, pageFields);
    }

    /// <summary>
    /// Returns at once when the content has no page fields. Otherwise it refreshes a copy with the
    /// computed pagination; any fingerprint difference means the stored field values do not match
    /// this layout.
    /// </summary>
    internal static void VerifyPrintedPageFieldCache(DocumentContent source, System.Windows.Documents.DocumentPaginator? pages = null)
    {
        if (!DocumentTextFields.HasPageFields(source))
        {
            return;
        }
        DocumentTextFieldPagination pagination = pages is null ? CaptureTextFieldPagination(source) : CaptureTextFieldPagination(source, pages);
        if (DocumentContents.Fingerprint(DocumentTextFields.RefreshPaginated(source, pagination)) !=
            DocumentContents.Fingerprint(source))
        {
            throw new InvalidDataException("I campi pagina nel corpo richiedono un aggiornamento prima dell’anteprima o della stampa. Usare Aggiorna campi del documento e lavorare nella copia aggiornata.");
        }
    }

    /// <summary>
    /// Edits tab stops for the paragraph at the selection start and applies them across the
    /// selection from start to end.
    /// </summary>
    private void EditParagraphTabStops()
    {
        var state = Current;
        var paragraph = state?.Editor.Selection.Start.Paragraph;
        if (state is null || paragraph is null)
        {
            return;
        }

        try
        {
            DocumentContent content = GetContent(state);
            var sourceFingerprint = DocumentContents.Fingerprint(content);
            // A paragraph not tagged with a model Paragraph starts from left-aligned default
            // formatting.
            var formatting = (paragraph.Tag as Paragraph)?.Formatting ??
                new ParagraphFormatting(ParagraphAlignment.Left, 0, 0, 0, 0, 0, 1, false, ListKind.None, 0, null);
            var dialog = new ParagraphTabStopsDialog(DocumentTabStops.Effective(formatting)) { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // The dialog is modal, but the active tab or its content may differ afterwards. Both
            // are rechecked so stops are never applied to content the dialog did not start from.
            if (!ReferenceEquals(Current, state) ||
                DocumentContents.Fingerprint(GetContent(state)) != sourceFingerprint)
            {
                throw new InvalidDataException("Il documento è cambiato. Riaprire il comando Tabulazioni.");
            }

            DocumentContent edited = WpfParagraphTabStopEditing.Apply(
                state.Editor.Document, content, state.Editor.Selection.Start, state.Editor.Selection.End, dialog.Stops);
            // An edit that leaves the fingerprint unchanged is not recorded as a model change.
            if (DocumentContents.Fingerprint(edited) != sourceFingerprint)
            {
                ChangeModel(_ => edited);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // OutOfMemoryException is excluded from the catch; other failures leave the model
            // untouched and show a message.
            ShowError("Tabulazioni non applicate. Il documento originale è conservato.", error);
        }
    }

    private static string PreferencesPath => UserDataDirectory.FilePath("preferences.json");

    /// <summary>
    /// A missing file is not an error. Files over 1,000,000 bytes are rejected before reading, and
    /// only version 1 with a non-null list is accepted.
    /// </summary>
    private void RestoreEditorPreferences()
    {
        try
        {
            var path = PreferencesPath;
            if (!System.IO.File.Exists(path))
            {
                return;
            }
            if (new System.IO.FileInfo(path).Length > 1_000_000)
            {
                throw new InvalidDataException("Preferenze oltre il limite di un megabyte.");
            }
            EditorPreferences? preferences = System.Text.Json.JsonSerializer.Deserialize<EditorPreferences>(System.IO.File.ReadAllText(path));
            if (preferences?.Version != 1 || preferences.Recent is null)
            {
                throw new InvalidDataException("Formato preferenze non riconosciuto.");
            }

            // The list is cleared only after the file has passed validation, so a rejected file
            // leaves the previous entries in place.
            _recentDocuments.Clear();
            // Take(20) runs before filtering, so unsupported paths, carets outside 0 to 10,000,000
            // and case-insensitive duplicates can leave fewer than 20 entries.
            foreach (RecentEditorDocument entry in preferences.Recent.Take(20))
            {
                if (!LocalDocumentPaths.IsSupported(entry.Path))
                {
                    continue;
                }
                var caret = entry.CaretOffset;
                if (caret is < 0 or > 10_000_000 ||
                    _recentDocuments.Any(x => string.Equals(x.Path, entry.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                _recentDocuments.Add(entry);
            }
            var current = Current;
            if (current is not null)
            {
                // Zoom is applied only to the current document; RememberDocument then merges it
                // into the freshly loaded list.
                ApplyEditorZoom(current, preferences.Zoom);
                UpdateStatus();
                if (current.Path is not null)
                {
                    RememberDocument(current);
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // The message is kept for the recent-documents menu as well as the status bar.
            _preferencesError = error.Message;
            SetStatus($"Preferenze non ripristinate: {error.Message}");
        }
    }

    /// <summary>
    /// Refreshes the entries of every open tab with a path without reordering them. It then writes
    /// version 1, the current zoom or 100, and at most 20 recent entries as indented JSON.
    /// </summary>
    private void PersistEditorPreferences()
    {
        try
        {
            foreach (System.Windows.Controls.TabItem tab in DocumentTabs.Items)
            {
                if (tab.Tag is OpenDocument state && state.Path is not null)
                {
                    RememberInMemory(state, moveToFront: false);
                }
            }
            var path = PreferencesPath;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new EditorPreferences(
                1,
                Current?.Zoom ?? 100,
                _recentDocuments.Take(20).ToArray()),
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            BrailleToolControls.Save(path, bytes);
            // A successful save clears any earlier preferences error shown in the menu.
            _preferencesError = null;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _preferencesError = error.Message;
            SetStatus($"Preferenze non salvate: {error.Message}");
        }
    }

    /// <summary>
    /// _restoredCarets marks documents already handled, so caret restoration and the
    /// SelectionChanged hook happen once per OpenDocument. Later calls only refresh the entry and
    /// save.
    /// </summary>
    private void RememberDocument(OpenDocument state)
    {
        if (state.Path is null || !LocalDocumentPaths.IsSupported(state.Path))
        {
            return;
        }
        try
        {
            if (!_restoredCarets.TryGetValue(state, out _))
            {
                _restoredCarets.Add(state, new object());
                // Conservativo: lo stesso percorso può essere sostituito con contenuto diverso tra due letture.
                var saved = _recentDocuments.FirstOrDefault(x => string.Equals(
                    x.Path, Path.GetFullPath(state.Path), StringComparison.OrdinalIgnoreCase));
                // The caret is restored only when both file length and last write ticks equal the
                // saved values.
                var info = new FileInfo(state.Path);
                if (saved is not null && info.Exists && info.Length == saved.Length &&
                    info.LastWriteTimeUtc.Ticks == saved.LastWriteUtcTicks)
                {
                    // The saved offset is clamped to the current content length; a saved 5000 in a
                    // document of 3200 positions lands at 3200.
                    var length = state.Editor.Document.ContentStart.GetOffsetToPosition(state.Editor.Document.ContentEnd);
                    var restored = state.Editor.Document.ContentStart.GetPositionAtOffset(
                        Math.Clamp(saved.CaretOffset, 0, length), System.Windows.Documents.LogicalDirection.Forward);
                    if (restored is not null)
                    {
                        state.Editor.CaretPosition = restored;
                        state.Editor.Selection.Select(restored, restored);
                    }
                }
                // Keeps the entry's caret offset current on every selection change, capped at
                // 10,000,000, in memory only; it reaches disk at the next persist.
                state.Editor.SelectionChanged += (_, _) =>
                {
                    if (state.Path is null)
                    {
                        return;
                    }
                    var i = _recentDocuments.FindIndex(x => string.Equals(
                        x.Path, state.Path, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0)
                    {
                        var offset = Math.Clamp(state.Editor.Document.ContentStart.GetOffsetToPosition(state.Editor.CaretPosition), 0, 10_000_000);
                        _recentDocuments[i] = _recentDocuments[i] with { CaretOffset = offset };
                    }
                };
            }
            // Moves the entry to the front and writes preferences immediately.
            RememberInMemory(state);
            PersistEditorPreferences();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _preferencesError = error.Message;
            SetStatus($"Posizione di lettura non memorizzata: {error.Message}");
        }
    }

    /// <summary>
    /// Entries are keyed by full path, compared case-insensitively, and nothing is recorded when
    /// the file no longer exists.
    /// </summary>
    private void RememberInMemory(OpenDocument state, bool moveToFront = true)
    {
        if (state.Path is null || !LocalDocumentPaths.IsSupported(state.Path))
        {
            return;
        }
        var path = Path.GetFullPath(state.Path);
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return;
        }
        var caret = Math.Clamp(state.Editor.Document.ContentStart.GetOffsetToPosition(state.Editor.CaretPosition), 0, 10_000_000);
        var current = _recentDocuments.FindIndex(x => string.Equals(
            x.Path, path, StringComparison.OrdinalIgnoreCase));
        if (current >= 0)
        {
            _recentDocuments.RemoveAt(current);
        }
        // Existing entries are removed and reinserted: at the front, at their old index when
        // moveToFront is false, or at the end when new. An entry at index 3 with moveToFront false
        // returns to index 3.
        var insertAt = moveToFront ? 0 : current >= 0 ? Math.Min(current, _recentDocuments.Count) : _recentDocuments.Count;
        _recentDocuments.Insert(insertAt, new RecentEditorDocument(path, caret, info.Length, info.LastWriteTimeUtc.Ticks));
        // Trimming after insertion drops the oldest entries from the end, keeping 20.
        if (_recentDocuments.Count > 20)
        {
            _recentDocuments.RemoveRange(20, _recentDocuments.Count - 20);
        }
    }

    private System.Windows.Controls.MenuItem CreateRecentDocumentsMenu()
    {
        var menu = new System.Windows.Controls.MenuItem { Header = "Documenti _recenti" };
        // The submenu is rebuilt on each opening, after remembering the current document, so its
        // position and caret are saved first.
        menu.SubmenuOpened += (_, _) =>
        {
            if (Current is { } currentDocument)
            {
                RememberDocument(currentDocument);
            }
            menu.Items.Clear();
            // Iterating a copy keeps later changes to the list from disturbing this loop.
            foreach (RecentEditorDocument recent in _recentDocuments.ToArray())
            {
                // Underscores are doubled so WPF shows them literally instead of as access-key
                // markers.
                var item = new System.Windows.Controls.MenuItem
                {
                    Header = recent.Path.Replace("_", "__"),
                    ToolTip = "Apri il documento locale. La posizione viene ripristinata se il file non è cambiato."
                };
                item.Click += (_, _) =>
                {
                    try
                    {
                        // A document already open is brought to its tab instead of being opened a
                        // second time.
                        OpenDocument? existing = FindOpenDocument(recent.Path);
                        if (existing is not null)
                        {
                            DocumentTabs.SelectedItem = existing.Tab;
                            existing.Editor.Focus();
                        }
                        else
                        {
                            OpenLocalDocument(recent.Path);
                        }
                    }
                    catch (Exception error) when (error is not OutOfMemoryException)
                    {
                        ShowError("Documento recente non aperto.", error);
                    }
                };
                menu.Items.Add(item);
            }
            if (menu.Items.Count == 0)
            {
                // An empty list shows a disabled placeholder; any preferences error is appended as
                // another disabled item.
                menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "Nessun documento recente", IsEnabled = false });
            }
            if (_preferencesError is not null)
            {
                menu.Items.Add(new System.Windows.Controls.MenuItem
                {
                    Header = $"Errore preferenze: {_preferencesError.Replace("_", "__")}",
                    IsEnabled = false
                });
            }
        };
        return menu;
    }

    /// <summary>
    /// Chooses a loader by case-insensitive extension. For .doc, format and decoding errors become
    /// LegacyWordOpenException while other failures propagate unchanged.
    /// </summary>
    private LoadResult LoadEditorDocument(string path)
    {
        var extension = Path.GetExtension(path);
        LoadResult result;
        if (extension.Equals(".doc", StringComparison.OrdinalIgnoreCase))
        {
            try { result = DocumentFormats.Load(path); }
            catch (Exception error) when (error is InvalidDataException or NotSupportedException or DecoderFallbackException)
            { throw new LegacyWordOpenException(error); }
        }
        else if (extension.Equals(".rtf", StringComparison.OrdinalIgnoreCase))
        {
            var fileInfo = new FileInfo(path);
            // RTF is capped at 8,388,608 bytes, eight mebibytes, before any parsing.
            if (fileInfo.Length > 8_388_608)
            {
                throw new InvalidDataException("RTF oltre il limite di otto megabyte.");
            }
            // A detached RichTextBox with document interaction disabled parses the RTF.
            // WpfRichAdapter.Read then converts it against empty base content, and the result is
            // validated before use.
            var rich = new System.Windows.Controls.RichTextBox { IsDocumentEnabled = false };
            using (var read = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                new System.Windows.Documents.TextRange(rich.Document.ContentStart, rich.Document.ContentEnd)
                    .Load(read, System.Windows.DataFormats.Rtf);
            }
            var imported = WpfRichAdapter.Read(rich.Document, DocumentContent.FromText(
                "", "", ""), "", "");
            DocumentModel.Validate(imported);
            // The import is returned with two warnings about constructs lost in RTF conversion.
            result = new(imported,
            [
                "RTF importato con il lettore Windows in un documento isolato. I costrutti non supportati, formati e sezioni di pagina, testate, immagini incorporate, note e metadati possono essere persi. Verificare il risultato e conservare il file originale.",
                "TADOC conserva le proprietà del modello Talbelix; RTF non garantisce la stessa conservazione."
            ]);
        }
        else
        {
            // Every other extension goes straight to DocumentFormats.Load.
            result = DocumentFormats.Load(path);
        }
        return result;
    }
}
