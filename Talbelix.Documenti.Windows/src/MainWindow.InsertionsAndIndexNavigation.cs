/*
 * Inserts images, notes, Unicode characters and links into the current editor, builds a table of
 * contents of the headings as a new document tab, and takes the user from an index entry to the
 * exact matching text in an open source document. Images and notes change the model through
 * ChangeModel with a function that returns a new document record. Characters and links are written
 * straight into the editor selection. Index navigation first checks every rendered paragraph
 * against the model text with IndexTextSegments, so text is selected only when the editor and the
 * model agree character for character. The slow steps run on background tasks; after each await
 * the code checks that the window is still loaded and the report tab is still current, and
 * _indexNavigationBusy blocks a second run meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using Talbelix.Documenti.Core;
using Paragraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow : Window
{
    private void InsertImage()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Immagine locale",
            Filter = "Immagini PNG e JPEG|*.png;*.jpg;*.jpeg"
        };
        if (dialog.ShowDialog(this) != true) return;
        // The size is read from disk before the bytes are loaded, and the limit is 8 × 1024 × 1024
        // = 8,388,608 bytes; the exception is left to the caller.
        if (new FileInfo(dialog.FileName).Length > 8L * 1024 * 1024)
        {
            throw new InvalidDataException("Immagine oltre 8 MiB.");
        }
        EditorForm form = new("Descrizione accessibile immagine", ("alt", "Testo alternativo", ""), ("width", "Larghezza in pixel", "320"), ("height", "Altezza in pixel", "240")) { Owner = this };
        if (form.ShowDialog() != true) return;
        // The MIME type comes from the extension alone: ".PNG" or ".png" gives image/png and any
        // other chosen file gives image/jpeg. The width and height texts go through Number with
        // the bounds 1 and 1500.
        DocumentImage image = new(Guid.NewGuid().ToString("N"), Path.GetExtension(dialog.FileName).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg", File.ReadAllBytes(dialog.FileName), form["alt"], Number(form["width"], 1, 1500), Number(form["height"], 1, 1500), -1);
        // The anchor paragraph is computed inside the change function from the document being
        // changed, and it replaces the -1 given above; a null Images list counts as empty.
        ChangeModel(doc => doc with { Images = (doc.Images ?? Array.Empty<DocumentImage>()).Append(image with { AnchorParagraphIndex = Anchor(doc) }).ToArray() });
    }

    private void InsertNote()
    {
        EditorForm dialog = new("Inserisci nota", ("text", "Testo della nota", ""), ("end", "Nota finale: sì o no", "no")) { Owner = this };
        if (dialog.ShowDialog() != true || Current is not { } state) return;
        // The anchor index is taken from the content before the change, so the change function
        // must check it again against the paragraphs it receives.
        int index = Anchor(GetContent(state));
        ChangeModel(
            doc =>
            {
                // The note id is "n" followed by 32 hex digits. The same id links the empty inline
                // span in the paragraph to the DocumentNote entry.
                string id = "n" + Guid.NewGuid().ToString("N");
                Core.Paragraph[] paragraphs = doc.Paragraphs.ToArray();
                // If the document has fewer paragraphs than the anchor index, it is returned
                // unchanged and neither the marker nor the note is added.
                if (index >= paragraphs.Length) return doc;
                Core.Paragraph ownerParagraph = paragraphs[index];
                // The marker has empty text, so it adds no characters to the paragraph text. It is
                // appended after the existing runs.
                paragraphs[index] = ownerParagraph with
                {
                    Runs = ownerParagraph.EffectiveRuns.Append(new InlineSpan("", NoteId: id)).ToArray()
                };
                return doc with
                {
                    Paragraphs = paragraphs,
                    Notes = (doc.Notes ?? Array.Empty<DocumentNote>())
                    .Append(new DocumentNote(id, new[] { new Core.Paragraph(dialog["text"]) }, Yes(dialog["end"]))).ToArray()
                };
            });
    }
    private void CreateContents()
    {
        if (Current is not { } state) return;
        DocumentContent source = GetContent(state);
        DocumentContentsDialog options = new(null, false) { Owner = this };
        if (options.ShowDialog() != true) return;
        DocumentContentsOptions request = options.Capture();
        // Pagination is measured only when page numbers are requested, because it needs a full
        // page layout of the source.
        DocumentPaginationSnapshot? pages = request.IncludePageNumbers ? CaptureContentsPagination(source) : null;
        DocumentContentsPreview preview = DocumentContents.Preview(source, request, pages);
        EditorReview review = new("Verifica sommario dei titoli", preview.Description, true) { Owner = this };
        if (review.ShowDialog() != true)
        {
            SetStatus("Creazione del sommario annullata. La sorgente resta aperta.");
            return;
        }
        // The review dialog is modal, but the user may have switched tabs before it opened.
        // Without this check the copy would be built from the wrong document.
        if (!ReferenceEquals(Current, state))
        {
            throw new InvalidOperationException("La scheda sorgente è cambiata: riaprire il sommario sul documento corrente.");
        }
        // The content is read again from the tab rather than reusing source, so the copy reflects
        // the tab at the moment of confirmation.
        OpenContentsCopy(GetContent(state), preview);
    }

    internal void OpenContentsCopy(DocumentContent source, DocumentContentsPreview preview)
    {
        // The source tab is never modified; the table of contents exists only in this new tab.
        MainWindow.OpenDocument state = AddDocument(DocumentContents.Apply(source, preview), null);
        // RequireSaveAs, the suggested name and Dirty together make the copy ask for a file name
        // and count as unsaved until it is saved.
        state.RequireSaveAs = true;
        state.SuggestedFileName = "sommario-titoli.tadoc";
        state.Dirty = true;
        UpdateTab(state);
        UpdateStatus();
        state.Editor.Focus();
        SetStatus("Sommario aperto in una nuova copia. Rigenerarlo dalla sorgente dopo modifiche ai titoli o all'impaginazione.");
    }

    internal static DocumentPaginationSnapshot CaptureContentsPagination(DocumentContent source)
    {
        DocumentPaginator paginator = CreatePagePaginator(source);
        PrintParagraphLocation[] sourceBody = PrintBodyLocations(source, paginator);
        // Each body paragraph's page is its block's page offset plus the zero-based inner page
        // number plus one. For example, offset 2 and inner page 0 give page 3. The checked block
        // throws on overflow instead of wrapping.
        return DocumentContents.CapturePagination(source, paginator.PageCount, sourceBody.Select((location, index) =>
            new DocumentParagraphPage(index, checked(location.PageOffset + location.Inner.GetPageNumber(location.Paragraph.ContentStart) + 1))).ToArray());
    }

    /// <summary>
    /// Pages every occurrence of an index plan on the printed pages of the source: the occurrence's
    /// UTF-16 offset is found in the rendered paragraph and its page read from the paginator.
    /// </summary>
    internal static DocumentAnalyticalPagination CaptureAnalyticalIndexPagination(DocumentContent source, DocumentAnalyticalIndexPlan plan)
    {
        DocumentPaginator paginator = CreatePagePaginator(source);
        PrintParagraphLocation[] body = PrintBodyLocations(source, paginator);
        DocumentIndexOccurrencePage[] pages = plan.Occurrences.Select((occurrence, index) =>
        {
            // body is indexed by the model paragraph index, which PrintBodyLocations is relied on
            // to line up with source.Paragraphs.
            PrintParagraphLocation location = body[occurrence.ParagraphIndex];
            // An occurrence inside an object or a break has no position of its own and is refused.
            IndexTextSegment segment = IndexTextSegments(location.Paragraph, source.Paragraphs[occurrence.ParagraphIndex]).FirstOrDefault(s =>
                s.Run is not null && s.Start <= occurrence.Utf16Index && s.Start + s.Length > occurrence.Utf16Index)
                ?? throw new InvalidDataException("Occorrenza dell’indice dentro un oggetto protetto: rigenerare l’indice.");
            // The offset inside the run is the occurrence offset minus the run's start. For
            // example, a run starting at 10 and an occurrence at 14 give offset 4 from the run's
            // content start.
            TextPointer pointer = segment.Run.ContentStart.GetPositionAtOffset(occurrence.Utf16Index - segment.Start, LogicalDirection.Forward)
                ?? throw new InvalidDataException("Posizione dell’occorrenza non rappresentabile nell’editor.");
            return new DocumentIndexOccurrencePage(index, PrintPageNumber(location, pointer));
        }).ToArray();
        return DocumentAnalyticalIndex.CapturePagination(source, plan, paginator.PageCount, pages);
    }

    /// <summary>
    /// The rendered paragraph as pieces of the model text: each Run with its UTF-16 start, and
    /// every other inline (field, formula, note, image, line break) with its model length and no
    /// Run. Text that does not match the model is refused.
    /// </summary>
    private static IReadOnlyList<IndexTextSegment> IndexTextSegments(Paragraph paragraph, Core.Paragraph source)
    {
        var segments = new List<IndexTextSegment>();
        // offset advances in model UTF-16 units across the whole paragraph, including nested
        // spans.
        int offset = 0;
        void Walk(InlineCollection inlines)
        {
            foreach (Inline inline in inlines)
            {
                // A Run counts its own text, a LineBreak counts 1, and an embedded object tagged
                // with an InlineSpan counts its model text. A Span gets -1 only to mark it for
                // recursion, and any other inline counts 0.
                int length = inline switch { Run run => run.Text.Length, LineBreak => 1, InlineUIContainer { Tag: InlineSpan model } => model.Text.Length, Span => -1, _ => 0 };
                // Spans, hyperlinks included, are walked recursively and never added themselves,
                // so only leaf inlines become segments.
                if (inline is Span span) { Walk(span.Inlines); continue; }
                // The first test stops the comparison from reading past the model text. For
                // example, with source "abc", offset 2 and run "cd", the test 2 > 3 - 2 throws
                // before CompareOrdinal runs.
                if (inline is Run text && (offset > source.Text.Length - length || string.CompareOrdinal(source.Text, offset, text.Text, 0, length) != 0))
                    throw new InvalidDataException("Testo dell’editor diverso dalla sorgente: rigenerare l’indice.");
                // Non-Run inlines are added with a null Run, and callers use that to refuse
                // positions inside them.
                segments.Add(new IndexTextSegment(offset, length, inline as Run));
                offset += length;
            }
        }
        Walk(paragraph.Inlines);
        // Every run can match and still fall short of the model, for example when trailing text is
        // missing in the editor; this total check catches that case.
        if (offset != source.Text.Length) throw new InvalidDataException("Testo dell’editor diverso dalla sorgente: rigenerare l’indice.");
        return segments;
    }

    private void InsertUnicode()
    {
        EditorForm dialog = new("Inserisci carattere Unicode", ("code", "Valore esadecimale, per esempio 00E8", "")) { Owner = this };
        if (dialog.ShowDialog() != true || Current is not { } state) return;
        // An optional "U+" prefix is removed in any case before the hex parse. For example,
        // "U+00E8" and "00e8" both give 232. Text that is not hex throws FormatException.
        int code = int.Parse(dialog["code"].Replace("U+", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // ConvertFromUtf32 throws for surrogate values 0xD800 to 0xDFFF and for values above
        // 0x10FFFF. Code points above 0xFFFF are inserted as a surrogate pair.
        state.Editor.Selection.Text = char.ConvertFromUtf32(code);
        state.Editor.Focus();
    }

    private void InsertLink()
    {
        EditorForm dialog = new("Inserisci collegamento", ("label", "Testo del collegamento", ""), ("uri", "URL HTTP o HTTPS", "https://")) { Owner = this };
        if (dialog.ShowDialog() != true || Current is not { } state) return;
        // Only absolute http and https URIs are accepted; relative paths and other schemes throw.
        if (!Uri.TryCreate(dialog["uri"], UriKind.Absolute, out Uri? uri) ||
            uri.Scheme is not ("http" or "https"))
        {
            throw new ArgumentException("Indica un URL HTTP o HTTPS valido.");
        }
        // Setting the selection text replaces the selection with the label, and the selection then
        // covers the inserted text.
        state.Editor.Selection.Text = dialog["label"];
        TextRange selection = state.Editor.Selection;
        // Building a Hyperlink from two TextPointers wraps that range in the document. The Tag
        // holds the model span with the label and the absolute URI.
        Hyperlink link = new(selection.Start, selection.End) { NavigateUri = uri, Tag = new InlineSpan(dialog["label"], Link: uri.AbsoluteUri) };
        state.Editor.Focus();
    }
    private async void NavigateIndexSource()
    {
        // The method is async void, so the flag is the only thing that stops a second click while
        // a search is waiting.
        if (_indexNavigationBusy)
        {
            SetStatus("La ricerca della destinazione è già in corso.");
            return;
        }
        OpenDocument? reportState = Current;
        if (reportState is null) return;
        _indexNavigationBusy = true;
        try
        {
            DocumentContent report = GetContent(reportState);
            Paragraph[] flow = IndexBodyParagraphs(reportState.Editor.Document, report);
            // If the caret is not in a top-level paragraph, IndexOf returns -1, and the target
            // check below then fails.
            int reportIndex = Array.IndexOf(flow, reportState.Editor.CaretPosition.Paragraph);
            DocumentIndexNavigationMap map = DocumentIndexNavigation.Read(report);
            if (!map.Targets.Any(t => t.ReportParagraphIndex == reportIndex))
            {
                throw new InvalidDataException("Posizionarsi su una voce dell’indice, dopo il titolo del rapporto.");
            }

            (OpenDocument State, DocumentContent Content)[] candidates = DocumentTabs.Items.OfType<TabItem>().Select(t => t.Tag).OfType<OpenDocument>()
                .Where(s => !ReferenceEquals(s, reportState)).Select(s => (s, GetContent(s))).ToArray();
            SetStatus("Ricerca della sorgente aperta per la voce dell’indice.");
            (OpenDocument State, DocumentContent Content)[] sources = await Task.Run(() =>
                candidates.Where(c => DocumentContents.Fingerprint(c.Content) == map.SourceSha256).ToArray());
            // After each await the window may have closed; the command then ends silently without
            // touching the UI.
            if (!IsLoaded) return;
            if (!ReferenceEquals(Current, reportState))
            {
                throw new InvalidDataException("La scheda dell’indice è cambiata: ripetere il comando.");
            }
            if (sources.Length == 0)
            {
                throw new InvalidDataException("La sorgente esatta non è aperta. Aprire la copia originale oppure rigenerare l’indice dalla sorgente modificata.");
            }
            // With one matching copy no dialog is shown and index 0 is used.
            int sourceChoice = 0;
            if (sources.Length > 1)
            {
                IndexDestinationDialog choice = new("Scegli la copia sorgente", sources.Select((c, i) => $"Copia {i + 1}. {c.State.Label}. {c.State.DisplayName}").ToArray(), "_Vai alla sorgente") { Owner = this };
                if (choice.ShowDialog() != true)
                {
                    SetStatus("Navigazione dell’indice annullata.");
                    return;
                }
                sourceChoice = choice.SelectedIndex;
            }
            (OpenDocument State, DocumentContent Content) selected = sources[sourceChoice];
            IReadOnlyList<DocumentIndexLocation> locations = await Task.Run(() =>
                DocumentIndexNavigation.Resolve(report, reportIndex, selected.Content));
            if (!IsLoaded) return;
            if (!ReferenceEquals(Current, reportState))
            {
                throw new InvalidDataException("La scheda dell’indice è cambiata: ripetere il comando.");
            }
            int occurrence = 0;
            // Context texts are built only when the entry has more than one occurrence, so the
            // user can tell them apart.
            if (locations.Count > 1)
            {
                IReadOnlyList<string> contexts = await Task.Run(() => DocumentIndexContext.Describe(selected.Content, locations));
                if (!IsLoaded) return;
                if (!ReferenceEquals(Current, reportState))
                {
                    throw new InvalidDataException("La scheda dell’indice è cambiata durante la preparazione dei contesti: ripetere il comando.");
                }
                IndexDestinationDialog choice = new("Scegli l’occorrenza nella sorgente", contexts, "_Vai alla sorgente") { Owner = this };
                if (choice.ShowDialog() != true)
                {
                    SetStatus("Navigazione dell’indice annullata.");
                    return;
                }
                occurrence = choice.SelectedIndex;
            }
            // The dialogs let the user edit or close tabs, so everything is checked again just
            // before the jump: both tabs must still be open, the report must be current, its shape
            // hash and navigation metadata must be unchanged, and the source fingerprint must
            // still match.
            DocumentContent currentReport = GetContent(reportState);
            DocumentIndexNavigationMap currentMap = DocumentIndexNavigation.Read(currentReport);
            if (!DocumentTabs.Items.Contains(reportState.Tab) ||
                !DocumentTabs.Items.Contains(selected.State.Tab) ||
                !ReferenceEquals(Current, reportState) ||
                currentMap.ReportShapeSha256 != map.ReportShapeSha256 ||
                currentReport.Metadata?.Custom?["talbelix.index-navigation.v1"] !=
                report.Metadata!.Custom!["talbelix.index-navigation.v1"] ||
                DocumentContents.Fingerprint(GetContent(selected.State)) != map.SourceSha256)
            {
                throw new InvalidDataException("Indice, scheda o sorgente cambiati durante la scelta: ripetere dalla copia corrente.");
            }
            NavigateFromIndex(reportState, reportIndex, report, selected.State, GetContent(selected.State), locations[occurrence]);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (IsLoaded)
            {
                MessageBox.Show(this, ex.Message, "Navigazione dell’indice");
                SetStatus("Destinazione non raggiunta. " + ex.Message);
            }
        }
        finally { _indexNavigationBusy = false; }
    }

    private void SelectIndexDestination(OpenDocument state, DocumentContent current, DocumentIndexLocation location)
    {
        Paragraph[] bodyParagraphs = IndexBodyParagraphs(state.Editor.Document, current);
        // A zero-length location marks a heading and becomes a caret at the start of the
        // paragraph; otherwise the range must match the text exactly.
        TextRange destination = IndexLocationRange(bodyParagraphs[location.ParagraphIndex], current.Paragraphs[location.ParagraphIndex], location);
        // The tab is selected before the editor gets focus and a selection, so the selection is
        // made in the visible editor.
        DocumentTabs.SelectedItem = state.Tab;
        state.Editor.Focus();
        state.Editor.Selection.Select(destination.Start, destination.End);
        bodyParagraphs[location.ParagraphIndex].BringIntoView();
        SetStatus("Sorgente raggiunta. Paragrafo " + (location.ParagraphIndex + 1) +
            ". " + (location.Length == 0 ? "Titolo." : "Occorrenza selezionata: " + location.Text));
    }

    internal void NavigateIndexForSmokeTest(DocumentContent report, int reportParagraphIndex,
        int sourceTabIndex, int occurrenceIndex = 0)
    {
        OpenDocument state = Current ?? throw new InvalidOperationException("Nessuna scheda indice.");
        // The source tab is taken by position and the report is passed in. No fingerprint check or
        // choice dialog is involved, and the occurrence is picked by index.
        OpenDocument source = (OpenDocument)((TabItem)DocumentTabs.Items[sourceTabIndex]).Tag;
        DocumentContent target = GetContent(source);
        IReadOnlyList<DocumentIndexLocation> locations =
            DocumentIndexNavigation.Resolve(report, reportParagraphIndex, target);
        NavigateFromIndex(state, reportParagraphIndex, report, source, target, locations[occurrenceIndex]);
    }

    internal static Paragraph[] IndexBodyParagraphs(FlowDocument flow, DocumentContent model)
    {
        // Only top-level Paragraph blocks are counted, and their count must equal the model's
        // paragraph count.
        Paragraph[] paragraphs = flow.Blocks.OfType<Paragraph>().ToArray();
        if (paragraphs.Length != model.Paragraphs.Count)
        {
            throw new InvalidDataException("Paragrafi dell’editor diversi dalla sorgente corrente.");
        }
        for (int i = 0; i < paragraphs.Length; i++)
        {
            // The segments are built only for their checks: any paragraph whose text differs from
            // the model throws here.
            IndexTextSegments(paragraphs[i], model.Paragraphs[i]);
        }
        return paragraphs;
    }

    internal static TextRange IndexLocationRange(
        Paragraph paragraph, Core.Paragraph source, DocumentIndexLocation location)
    {
        // The bound is written as Utf16Index > Length - location.Length so the sum cannot
        // overflow. For example, with 10 characters, index 8 and length 3, 8 > 7 throws.
        if (location.Utf16Index < 0 || location.Length < 0 ||
            location.Utf16Index > source.Text.Length - location.Length)
        {
            throw new InvalidDataException("Posizione fuori dal paragrafo corrente.");
        }
        if (location.Length == 0)
        {
            return new TextRange(paragraph.ContentStart, paragraph.ContentStart);
        }
        if (source.Text.Substring(location.Utf16Index, location.Length) != location.Text)
        {
            throw new InvalidDataException("Testo della destinazione diverso dalla sorgente.");
        }

        IReadOnlyList<IndexTextSegment> segments = IndexTextSegments(paragraph, source);
        int endOffset = location.Utf16Index + location.Length;
        // The start segment contains the first character. The end segment is matched with an
        // inclusive end so that a location ending exactly at a run boundary still finds that run.
        IndexTextSegment? first = segments.FirstOrDefault(s =>
            s.Start <= location.Utf16Index && s.Start + s.Length > location.Utf16Index);
        // For example, with runs [0,5) and [5,9) and a location at 3 with length 4, the end offset
        // is 7. The first segment is [0,5) at offset 3 and the last is [5,9) at offset 2.
        IndexTextSegment? last = segments.LastOrDefault(s =>
            s.Start < endOffset && s.Start + s.Length >= endOffset);
        if (first?.Run is null || last?.Run is null)
        {
            throw new InvalidDataException("Destinazione dentro un oggetto protetto o un’interruzione: rigenerare l’indice.");
        }
        TextPointer? start = first.Run.ContentStart.GetPositionAtOffset(
            location.Utf16Index - first.Start, LogicalDirection.Forward);
        // The end pointer leans backward, so it stays attached to the last run rather than the
        // next element.
        TextPointer? end = last.Run.ContentStart.GetPositionAtOffset(
            endOffset - last.Start, LogicalDirection.Backward);
        if (start is null || end is null)
        {
            throw new InvalidDataException("Posizione testuale non rappresentabile nell’editor.");
        }
        TextRange result = new(start, end);
        // Both ends can lie in runs while an object or break sits between them. The range text
        // would then differ from the target, so no approximate selection is returned.
        if (result.Text != location.Text)
        {
            throw new InvalidDataException("Selezione dell’editor diversa dalla destinazione: nessun salto approssimato.");
        }
        return result;
    }
}
