/*
 * Nested helper classes capture the state of one MainWindow operation (index regeneration, chapter
 * numbering, contents rebuilding, field refresh, structural review, printing, menu registration)
 * and expose methods that are passed as callbacks to the Core document services. Most of them
 * record the window, the active OpenDocument and a fingerprint or snapshot of its content. Their
 * Check methods compare that record against the live tab and throw if anything moved. The
 * pagination callbacks marshal onto the window's Dispatcher and run Check there before capturing
 * pagination, so each capture is made against the document that was validated at that moment.
 */
using System.IO;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Windows.Customization;
using Paragraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fields must be assigned before Prepare is called. Primary and Analytical are passed to
    /// PrepareAsync as delegates, so the core service decides when pages are measured, and each
    /// measurement is re-validated.
    /// </summary>
    private sealed class IndexRegenerationCandidate
    {
        public MainWindow? Window;
        public OpenDocument? State;
        public string Sha = "";
        public DocumentContent? Source;
        public void Check()
        {
            // Throws if the window was closed, another document became current, or the current
            // content no longer fingerprints to Sha. Any of these aborts the whole preparation.
            if (!Window!.IsLoaded || !ReferenceEquals(Window.Current, State) || DocumentContents.Fingerprint(GetContent(State!)) != Sha)
                throw new InvalidDataException("La sorgente è cambiata: ripetere l’aggiornamento di tutti gli indici.");
        }
        public Task<EmbeddedIndexesPreview> Prepare() =>
            DocumentEmbeddedIndexes.PrepareAsync(Source!, Primary, Analytical);
        /// <summary>
        /// Check runs inside the dispatched lambda, on the UI thread, so the comparison reflects
        /// the state at capture time rather than at queueing time.
        /// </summary>
        public Task<DocumentPaginationSnapshot> Primary(DocumentContent candidate) =>
            Window!.Dispatcher.InvokeAsync(() =>
            {
                Check();
                Window.SetStatus("Ricalcolo delle pagine del sommario nel documento completo.");
                return CaptureContentsPagination(candidate);
            }).Task;
        public Task<DocumentAnalyticalPagination> Analytical(DocumentContent candidate, DocumentAnalyticalIndexPlan plan) =>
            Window!.Dispatcher.InvokeAsync(() =>
            {
                Check();
                Window.SetStatus("Ricalcolo delle singole occorrenze dell’indice nel documento completo.");
                return CaptureAnalyticalIndexPagination(candidate, plan);
            }).Task;
    }

    /// <summary>
    /// Pair is suited to a projection such as Select; it tags one fixed paragraph with each name
    /// and requires Paragraph to be set first.
    /// </summary>
    private sealed class ParagraphNamePair
    {
        public Paragraph? Paragraph;
        public (string, Paragraph) Pair(string name) => (name, Paragraph!);
    }

    private sealed class ReportStateFilter
    {
        public OpenDocument? ReportState;
        public MainWindow? Window;
        /// <summary>
        /// Identity is by reference, so another open tab with identical content still counts as
        /// other.
        /// </summary>
        public bool IsOther(OpenDocument s) => !ReferenceEquals(s, ReportState);
    }

    private sealed class ReportIndexCandidate
    {
        public DocumentContent? Report;
        public (OpenDocument State, DocumentContent Source)[]? Candidates;
        public (string, string[]) Identities;
        public DocumentIndexNavigationMap? OriginalMap;
        public DocumentContent? Source;
        public (OpenDocument State, DocumentContent Source) Chosen;
        public DocumentIndexRegenerationPlan? Plan;
        public ReportStateFilter? Filter;
        /// <summary>
        /// Fingerprints are produced in Candidates order, so Identities.Item2[i] always describes
        /// Candidates[i]; RegenerationChoiceLabel relies on this alignment.
        /// </summary>
        public (string, string[]) RegenerationIdentity() =>
            (DocumentContents.Fingerprint(Report!),
            Candidates!.Select(candidate => DocumentContents.Fingerprint(candidate.Source)).ToArray());
        /// <summary>
        /// Needs Identities and OriginalMap already filled. The index is zero-based and shown
        /// one-based, so candidate 0 reads "Sorgente 1."
        /// </summary>
        public string RegenerationChoiceLabel((OpenDocument State, DocumentContent Source) candidate, int index)
        {
            string original = Identities.Item2[index] == OriginalMap!.SourceSha256 ?
                "Identica alla sorgente originale." : "Copia diversa o modificata: l’indice verrà ricalcolato su questa sorgente.";
            return $"Sorgente {index + 1}. {candidate.State.Label}. {candidate.State.DisplayName}. " + original;
        }
        public DocumentIndexRegenerationPlan RegenerationPlan() =>
            DocumentIndexRegeneration.Begin(Source!, Report!);
        /// <summary>
        /// Validates five things: the report tab is still current, both the report and the chosen
        /// source tabs are still open, the report still matches Identities.Item1, and the chosen
        /// source still matches the fingerprint the plan was built from.
        /// </summary>
        public void CheckRegeneration()
        {
            MainWindow window = Filter!.Window!;
            if (!ReferenceEquals(window.Current, Filter.ReportState) ||
                !window.DocumentTabs.Items.Contains(Filter.ReportState!.Tab) ||
                !window.DocumentTabs.Items.Contains(Chosen.State.Tab) ||
                DocumentContents.Fingerprint(GetContent(Filter.ReportState)) != Identities.Item1 ||
                DocumentContents.Fingerprint(GetContent(Chosen.State)) != Plan!.DocumentSha256)
                throw new InvalidDataException("Indice, sorgente o scheda cambiati durante la rigenerazione: ripetere il comando.");
        }
    }

    /// <summary>
    /// Describes one section of a paragraph range so that tables and images can be moved into a
    /// document that starts at paragraph zero.
    /// </summary>
    private sealed class SectionSlice
    {
        public DocumentSectionRange Range;
        public bool Last;
        /// <summary>
        /// The range is half-open, except that the last section also owns its end index. For range
        /// 10..20, anchor 20 belongs here only when Last is true; otherwise it falls to the next
        /// section.
        /// </summary>
        public bool Contains(int anchor) =>
            anchor >= Range.StartParagraphIndex && (anchor < Range.EndParagraphIndex || Last && anchor == Range.EndParagraphIndex);
        public bool ContainsTable(DocumentTable table) => Contains(table.AnchorParagraphIndex);
        /// <summary>
        /// Rebases without checking containment; for range start 10, anchor 15 becomes 5. Pair it
        /// with ContainsTable.
        /// </summary>
        public DocumentTable ShiftTable(DocumentTable table) =>
            table with { AnchorParagraphIndex = table.AnchorParagraphIndex - Range.StartParagraphIndex };
        /// <summary>
        /// Negative anchors are left as they are. Anchored images inside the slice are rebased, so
        /// anchor 12 becomes 2 for start 10. Images outside it get -1, so anchor 25 with range
        /// 10..20 becomes -1.
        /// </summary>
        public DocumentImage ShiftImage(DocumentImage image)
        {
            if (image.AnchorParagraphIndex >= 0)
                return image with { AnchorParagraphIndex = Contains(image.AnchorParagraphIndex) ? image.AnchorParagraphIndex - Range.StartParagraphIndex : -1 };
            return image;
        }
    }

    private sealed class PageFieldPosition
    {
        public int ParagraphIndex;
        public int RunIndex;
        /// <summary>
        /// Both predicates match a field reference by exact paragraph and run index.
        /// </summary>
        public bool Matches(DocumentPageFieldReference field) =>
            field.ParagraphIndex == ParagraphIndex && field.RunIndex == RunIndex;
        public bool MatchesReplaced(DocumentPageFieldReference field) =>
            field.ParagraphIndex == ParagraphIndex && field.RunIndex == RunIndex;
    }

    private sealed class PrintPreviewCandidate
    {
        public DocumentPaginator? Paginator;
        public PageImageableArea? Area;
        /// <summary>
        /// Header and footer are resolved per paginator page, so the description shows what that
        /// page would actually print.
        /// </summary>
        public string PageDescription(int index)
        {
            ResolvedPageText text = ResolvePrintedPageText(Paginator!, index);
            return $"Pagina {index + 1}. Intestazione: {text.HeaderText}. Piè di pagina: {text.FooterText}.";
        }
    }

    private sealed class PrintMarginCandidate
    {
        public PageRenderContext Context;
        public DocumentPageLayout PageLayout;
        public PrintPreviewCandidate? Print;
        /// <summary>
        /// The page number passed to DocumentPages is offset by Context.PageOffset, so local index
        /// 0 is looked up as page PageOffset of the layout.
        /// </summary>
        public DocumentPageMargins Margins(int index) =>
            DocumentPages.Margins(PageLayout, Context.PageOffset + index);
        /// <summary>
        /// Margins are converted to DIPs and compared against the printer's imageable area with a
        /// half-DIP tolerance. Only horizontal edges are tested. With OriginWidth 20, a left edge
        /// of 19.6 passes and 19.4 is flagged.
        /// </summary>
        public bool OutsideImageableArea(DocumentPageMargins margins) =>
            Dip(margins.Left) < Print!.Area!.OriginWidth - 0.5 ||
            Dip(PageLayout.PhysicalWidth - margins.Right) > Print.Area.OriginWidth + Print.Area.ExtentWidth + 0.5;
    }

    private sealed class StructureMenuBuilder
    {
        public MainWindow? Window;
        public MenuItem? Manage;
        /// <summary>
        /// Any exception except OutOfMemoryException is caught inside the Click handler and
        /// reported through ShowError, so a failed structural edit does not escape the WPF event.
        /// Manage must be set before Add.
        /// </summary>
        public void Add(string label, Action action)
        {
            MenuItem item = new() { Header = label };
            item.Click += (_, _) =>
            {
                try
                {
                    action();
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    Window!.ShowError("Modifica strutturale non applicata.", ex);
                }
            };
            Manage!.Items.Add(item);
        }
    }

    private sealed class StructureReviewCandidate
    {
        public MainWindow? Window;
        public OpenDocument? State;
        public string? Snapshot;
        public DocumentContent? After;
        public void Check()
        {
            // Compares full JSON serializations rather than fingerprints, so any serialized
            // difference since the snapshot aborts the review.
            if (!ReferenceEquals(Window!.Current, State) || JsonSerializer.Serialize(GetContent(State!)) != Snapshot)
                throw new InvalidOperationException("Il documento è cambiato durante la revisione. Riaprire il comando sulla copia attuale; nessuna modifica strutturale applicata.");
        }
        /// <summary>
        /// True when After has no image list at all, or none with the same Id; the comparison with
        /// true handles a null Images.
        /// </summary>
        public bool IsRemovedImage(DocumentImage image) =>
            After!.Images?.Any(other => other.Id == image.Id) != true;
        /// <summary>
        /// The current content is ignored; the reviewed result replaces it wholesale.
        /// </summary>
        public DocumentContent ReplaceWithAfter(DocumentContent current) => After!;
    }

    private sealed class TextFieldRefreshCandidate
    {
        public MainWindow? Window;
        public OpenDocument? State;
        public string? Sha;
        public DocumentContent? Source;
        public int Pass;
        public DocumentContent? Result;
        public void Check()
        {
            if (!Window!.IsLoaded || !ReferenceEquals(Window.Current, State) || DocumentContents.Fingerprint(GetContent(State!)) != Sha)
                throw new InvalidDataException("Il documento è cambiato: ripetere l’aggiornamento dei campi.");
        }
        /// <summary>
        /// The pass limit of 8 matches the "di 8" shown in the status line. Pass counts each
        /// pagination request made by the stabilizer.
        /// </summary>
        public DocumentContent Stabilize() =>
            DocumentTextFields.StabilizePageFields(Source!, Paginate, 8);
        /// <summary>
        /// Unlike the other callbacks, this one blocks the calling thread until the UI thread has
        /// run the capture at Background priority, and returns the pagination directly rather than
        /// a Task.
        /// </summary>
        public DocumentTextFieldPagination Paginate(DocumentContent candidate) =>
            Window!.Dispatcher.InvokeAsync(() =>
            {
                Check();
                Window.SetStatus($"Calcolo delle pagine per i campi. Passaggio {++Pass} di 8.");
                return CaptureTextFieldPagination(candidate);
            }, DispatcherPriority.Background).Task.GetAwaiter().GetResult();
        /// <summary>
        /// Applies Result only if the document being committed still fingerprints to Sha; the
        /// passed content is otherwise discarded. Result must be set before Commit.
        /// </summary>
        public DocumentContent Commit(DocumentContent document)
        {
            if (DocumentContents.Fingerprint(document) != Sha)
                throw new InvalidDataException("Sorgente modificata: campi non applicati.");
            return Result!;
        }
    }

    private sealed class ChapterNumberCandidate
    {
        public bool Remove;
        public MainWindow? Window;
        public OpenDocument? State;
        public DocumentContent? Source;
        public ChapterNumberingOptions Options;
        public ChapterNumberingPreview Preview;
        /// <summary>
        /// Remove chooses between stripping numbering and applying Options; both start from Source.
        /// </summary>
        public ChapterNumberingPreview Prepare() =>
            Remove ? DocumentChapterNumbering.Remove(Source!) : DocumentChapterNumbering.Prepare(Source!, Options);
        public void Check()
        {
            // Compares against Preview.SourceSha256, so Preview must be assigned before
            // RefreshIndexes triggers any callback.
            if (!Window!.IsLoaded || !ReferenceEquals(Window.Current, State) || DocumentContents.Fingerprint(GetContent(State!)) != Preview.SourceSha256)
                throw new InvalidDataException("La sorgente è cambiata: ripetere la numerazione dei capitoli.");
        }
        public Task<ChapterNumberingPreview> RefreshIndexes() =>
            DocumentChapterNumbering.RefreshIndexesAsync(Preview, Primary, Analytical);
        public Task<DocumentPaginationSnapshot> Primary(DocumentContent candidate) =>
            Window!.Dispatcher.InvokeAsync(() =>
            {
                Check();
                Window.SetStatus("Ricalcolo sommario per i titoli numerati.");
                return CaptureContentsPagination(candidate);
            }).Task;
        public Task<DocumentAnalyticalPagination> Analytical(DocumentContent candidate, DocumentAnalyticalIndexPlan plan) =>
            Window!.Dispatcher.InvokeAsync(() =>
            {
                Check();
                Window.SetStatus("Ricalcolo indice analitico per i titoli numerati.");
                return CaptureAnalyticalIndexPagination(candidate, plan);
            }).Task;
    }

    private sealed class ContentsReplacementCandidate
    {
        public MainWindow? Window;
        public OpenDocument? State;
        public string? Sha;
        public DocumentContent? Source;
        public (int, int) Range;
        public DocumentContentsOptions Options;
        public void Check()
        {
            if (!Window!.IsLoaded || !ReferenceEquals(Window.Current, State) || DocumentContents.Fingerprint(GetContent(State!)) != Sha)
                throw new InvalidDataException("La sorgente è cambiata: ripetere la selezione e la ricostruzione.");
        }
        /// <summary>
        /// Range.Item1 and Range.Item2 are passed as the two range bounds. All three callbacks run
        /// at Background priority and call Check first.
        /// </summary>
        public Task<DocumentContentsReplacementPreview> Prepare() =>
            DocumentContentsReplacement.PrepareAsync(Source!, Range.Item1, Range.Item2, Options, TextFields, Contents, Analytical);
        public Task<DocumentTextFieldPagination> TextFields(DocumentContent document) =>
            Window!.Dispatcher.InvokeAsync(() =>
            {
                Check();
                return CaptureTextFieldPagination(document);
            }, DispatcherPriority.Background).Task;
        public Task<DocumentPaginationSnapshot> Contents(DocumentContent document) =>
            Window!.Dispatcher.InvokeAsync(() =>
            {
                Check();
                return CaptureContentsPagination(document);
            }, DispatcherPriority.Background).Task;
        public Task<DocumentAnalyticalPagination> Analytical(DocumentContent document, DocumentAnalyticalIndexPlan plan) =>
            Window!.Dispatcher.InvokeAsync(() =>
            {
                Check();
                return CaptureAnalyticalIndexPagination(document, plan);
            }, DispatcherPriority.Background).Task;
    }

    private sealed class CommandMenuRegistration
    {
        public MainWindow? Window;
        public MenuItem? Palette;
        public MenuItem? Customize;
        public void OnPalette(object sender, RoutedEventArgs e) => Window!.OpenCommandPalette();
        public void OnCustomize(object sender, RoutedEventArgs e) => Window!.OpenCommandCustomization();
        /// <summary>
        /// Walks the menu tree recursively. Items whose cleaned header is empty, or is "Documenti
        /// recenti" in any case, are skipped along with their whole submenu. Only leaf items are
        /// registered, with an id joined by "/" and a label joined by ", ". A path ["A","B"] gives
        /// id "A/B" and label "A, B".
        /// </summary>
        public void Register(ItemCollection items, IReadOnlyList<string> path)
        {
            foreach (MenuItem item in items.OfType<MenuItem>())
            {
                string header = CustomCommandRules.CleanHeader(item.Header);
                if (header.Length != 0 && !header.Equals("Documenti recenti", StringComparison.OrdinalIgnoreCase))
                {
                    // Append yields a new sequence, so the incoming path stays unchanged for
                    // sibling items.
                    string[] itemPath = path.Append(header).ToArray();
                    if (item.Items.Count > 0)
                        Register(item.Items, itemPath);
                    else if (Window!._customCommandRegistry.Count < 512)
                    {
                        string id = string.Join("/", itemPath);
                        // The palette and customization items, and anything under a top-level
                        // "Aiuto" menu, are marked pinned.
                        bool pinned = ReferenceEquals(item, Palette) || ReferenceEquals(item, Customize) || itemPath[0].Equals("Aiuto", StringComparison.OrdinalIgnoreCase);
                        // TryAdd keeps the first item when two leaves produce the same id.
                        Window._customCommandRegistry.TryAdd(id, new AppCommandEntry(id, string.Join(", ", itemPath), item, pinned));
                    }
                }
            }
        }
    }

    private sealed partial class ReportIndexesCandidate
    {
        public MainWindow? Window;
        public OpenDocument? State;
        public string? Sha;
        public DocumentContent? Source;
        /// <summary>
        /// Same guard as the other candidates: an unloaded window, a switched tab or changed
        /// content throws and stops the combined field and index update.
        /// </summary>
        public void Check()
        {
            if (!Window!.IsLoaded || !ReferenceEquals(Window.Current, State) || DocumentContents.Fingerprint(GetContent(State!)) != Sha)
                throw new InvalidDataException("Il documento è cambiato: ripetere l’aggiornamento di campi e indici.");
        }
    }
}
