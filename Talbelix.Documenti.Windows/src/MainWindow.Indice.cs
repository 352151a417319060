/*
 * Part of the main window that regenerates an open index report from another open source tab,
 * keeps a back-stack of index entries the user jumped from, and inserts, follows, edits and
 * removes links, plus the session voice settings. Index regeneration works off UI-thread
 * snapshots. After every await or modal dialog it checks that the active tab and the content
 * objects are still the ones it started with, and aborts otherwise. Return points hold the report
 * tab weakly, together with hashes of the report shape and the navigation map, so a later return
 * can detect that the index changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Windows.Media;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Async void UI command: every failure is turned into a message box and status text by the
    /// catch below, so nothing escapes to the dispatcher. The busy flag blocks a second run while
    /// the awaits are in flight.
    /// </summary>
    private async void RegenerateIndex()
    {
        if (_indexRegenerationBusy)
        {
            SetStatus("Una rigenerazione dell’indice è già in corso.");
            return;
        }
        // Nothing to do without an active tab; this return still happens before the busy flag is
        // set.
        if (Current is not { } reportState)
        {
            return;
        }
        _indexRegenerationBusy = true;
        try
        {
            var report = GetContent(reportState);
            // The recipe is not kept here, so this call only matters for its exceptions: a report
            // without a readable recipe ends in the catch before any source is touched.
            DocumentIndexRegeneration.ReadRecipe(report);
            var originalMap = DocumentIndexNavigation.Read(report);
            // Candidates are all other open tabs whose content is not itself a generated report,
            // in tab order. Their positions are the indices used by the chooser and by the
            // identities array.
            var candidates = DocumentTabs.Items.OfType<TabItem>().Select(t => t.Tag).OfType<OpenDocument>()
                .Where(s => s != reportState).Select(s => (State: s, Content: GetContent(s)))
                .Where(c => !DocumentIndexRegeneration.IsGeneratedReport(c.Content)).ToArray();
            if (candidates.Length == 0)
            {
                throw new InvalidDataException("Aprire la sorgente aggiornata in una scheda, quindi tornare sull’indice da rigenerare.");
            }
            SetStatus("Preparazione delle sorgenti aperte per rigenerare l’indice.");
            // Hashing every candidate source runs on a worker thread. The Identities array lines
            // up one-to-one with candidates and is later indexed by selectedIndex.
            var identities = await Task.Run(() =>
            {
                var digests = candidates.Select(c => DocumentIndexRegeneration.SourceIdentityDigest(c.Content)).ToArray();
                return (Fingerprint: DocumentContents.Fingerprint(report), Identities: digests);
            });
            // The window may have closed during the await; in that case the command ends silently
            // without touching tabs or dialogs.
            if (!IsLoaded)
            {
                return;
            }
            if (!ReferenceEquals(Current, reportState))
            {
                throw new InvalidDataException("La scheda dell’indice è cambiata: ripetere il comando.");
            }
            // With exactly one candidate no dialog is shown and index 0 is used. With several, the
            // list shows each tab's label and display name.
            var selectedIndex = 0;
            if (candidates.Length > 1)
            {
                var chooser = new IndexDestinationDialog("Scegli la sorgente per rigenerare l’indice",
                    candidates.Select((c, i) => c.State.Label + ". " + c.State.DisplayName).ToArray(), "_Usa questa sorgente")
                {
                    Owner = this
                };
                if (chooser.ShowDialog() != true)
                {
                    SetStatus("Rigenerazione dell’indice annullata.");
                    return;
                }
                selectedIndex = chooser.SelectedIndex;
            }
            var chosen = candidates[selectedIndex];
            var source = chosen.Content;
            // Validation and planning run off the UI thread on the captured report and source
            // objects, not on the live editors.
            var plan = await Task.Run(() =>
            {
                DocumentIndexRegeneration.Validate(source, report);
                return DocumentIndexRegeneration.PlanFor(report, source);
            });
            if (!IsLoaded)
            {
                return;
            }
            // Content identity is checked by reference against the objects read before the awaits,
            // so a different content instance from either tab aborts rather than applying a plan
            // built from stale text.
            if (!ReferenceEquals(Current, reportState) || !ReferenceEquals(GetContent(reportState), report)
                || !ReferenceEquals(GetContent(chosen.State), source))
            {
                throw new InvalidDataException("Il rapporto o la sorgente aperta è cambiata durante l’analisi: ripetere la rigenerazione.");
            }
            // Pagination is captured on the UI thread. For a contents index it is captured only
            // when the recipe asks for page numbers; for any other kind the analytical plan is
            // always paginated, and AnalyticalPlan is assumed non-null there.
            DocumentPaginationSnapshot? originalContents = null;
            DocumentAnalyticalPagination? originalAnalytical = null;
            if (plan.Recipe.Kind == DocumentIndexReportKind.Contents)
            {
                if (plan.Recipe.ContentsOptions.IncludePageNumbers)
                {
                    originalContents = CaptureContentsPagination(source);
                }
            }
            else
            {
                originalAnalytical = CaptureAnalyticalIndexPagination(source, plan.AnalyticalPlan!);
            }
            var preview = DocumentIndexRegeneration.Preview(source, plan, originalContents, originalAnalytical);
            // Compares the chosen source's digest with the source hash stored in the report's
            // navigation map, so the review can tell the user whether the source is byte-identical
            // to the one the index was built from.
            var siblingChange = identities.Identities[selectedIndex] == originalMap.SourceSha256
                ? "Copia identica alla sorgente originale."
                : "Sorgente diversa o modificata: tutte le voci e le pagine sono ricalcolate.";
            var review = new EditorReview("Verifica indice rigenerato",
                "Sorgente scelta: " + chosen.State.Label + ". " + chosen.State.DisplayName + ".\n"
                + siblingChange + "\n\n" + preview.Description,
                true)
            {
                Owner = this
            };
            // Declining the review leaves both the old index and the source open and unchanged.
            if (review.ShowDialog() != true)
            {
                SetStatus("Rigenerazione dell’indice annullata. Vecchio indice e sorgente rimangono aperti.");
                return;
            }
            // The review dialog is modal but the tabs may still change under it, so the same three
            // reference checks are repeated before applying.
            if (!ReferenceEquals(Current, reportState) || !ReferenceEquals(GetContent(reportState), report)
                || !ReferenceEquals(GetContent(chosen.State), source))
            {
                throw new InvalidDataException("Il documento da rigenerare è cambiato durante la verifica: ripetere la rigenerazione.");
            }
            // By the check just above, this content is the same instance as source, the one the
            // preview was built from.
            OpenRegeneratedIndexCopy(GetContent(chosen.State), preview);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Errors that arrive after the window has closed are swallowed instead of showing a
            // message box with no owner.
            if (IsLoaded)
            {
                MessageBox.Show(this, ex.Message, "Indice non rigenerato");
                SetStatus("Indice non rigenerato. " + ex.Message);
            }
        }
        finally
        {
            // Reset in finally so that any early return or exception re-enables the command.
            _indexRegenerationBusy = false;
        }
    }

    /// <summary>
    /// Always opens the result as a new tab; the source and the old index stay as they are. The
    /// copy is marked dirty and must go through Save As, under a file name chosen by report kind,
    /// so it can never silently overwrite an existing file.
    /// </summary>
    internal void OpenRegeneratedIndexCopy(DocumentContent source, DocumentIndexRegenerationPreview preview)
    {
        var state = AddDocument(DocumentIndexRegeneration.Apply(source, preview));
        state.RequireSaveAs = true;
        // Contents and Analytical kinds get their own names; every other kind falls back to the
        // structured-index name.
        state.SuggestedFileName = preview.Kind == DocumentIndexReportKind.Contents ? "sommario-titoli.tadoc"
            : preview.Kind == DocumentIndexReportKind.Analytical ? "indice-analitico.tadoc"
            : "indice-strutturato.tadoc";
        state.Dirty = true;
        UpdateTab(state);
        UpdateStatus();
        state.Editor.Focus();
        SetStatus("Indice rigenerato in una nuova copia. La sorgente e il vecchio indice rimangono aperti.");
    }

    /// <summary>
    /// Test hook: reads the content behind the tab at the given position; it throws if the index is
    /// out of range or the tag is not an OpenDocument.
    /// </summary>
    internal DocumentContent IndexSourceContentForSmokeTest(int tabIndex)
    {
        return GetContent((OpenDocument)((TabItem)DocumentTabs.Items[tabIndex]).Tag);
    }

    /// <summary>
    /// Hashes the raw JSON text stored under the navigation key as UTF-8 and returns the SHA-256 as
    /// uppercase hex. Any edit to that stored text, even whitespace, changes the digest.
    /// </summary>
    private static string IndexMapDigest(DocumentContent report)
    {
        var json = report.Metadata.Custom["talbelix.index-navigation.v1"];
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Refuses entries that are not a verified target in the report's map. The report tab is held
    /// through a weak reference, so the back-stack does not keep a closed tab alive. The shape and
    /// map hashes are stored so that TryReturnToIndex can reject a changed report.
    /// </summary>
    private static IndexReturnPoint CaptureIndexReturnPoint(OpenDocument state, int paragraphIndex, DocumentContent report)
    {
        var map = DocumentIndexNavigation.Read(report);
        if (!map.Targets.Any(t => t.ReportParagraphIndex == paragraphIndex))
        {
            throw new InvalidDataException("La voce dell’indice non ha una destinazione verificata.");
        }
        return new IndexReturnPoint(new WeakReference<OpenDocument>(state), paragraphIndex, map.ReportShapeSha256, IndexMapDigest(report));
    }

    /// <summary>
    /// Keeps the back-stack at most 32 deep. An entry equal to the top one (same live tab,
    /// paragraph and both hashes) is dropped, so repeated jumps from one entry need only one
    /// return.
    /// </summary>
    private void RememberIndexReturnPoint(IndexReturnPoint point)
    {
        if (_indexReturnPoints.Count > 0)
        {
            var last = _indexReturnPoints[^1];
            if (last.Report.TryGetTarget(out var state) && point.Report.TryGetTarget(out var newState)
                && ReferenceEquals(state, newState) && last.ParagraphIndex == point.ParagraphIndex
                && last.ShapeSha256 == point.ShapeSha256 && last.MapSha256 == point.MapSha256)
            {
                return;
            }
        }
        // When full, the oldest entry at position 0 is discarded; for example a 33rd distinct jump
        // removes the first one recorded.
        if (_indexReturnPoints.Count == 32)
        {
            _indexReturnPoints.RemoveAt(0);
        }
        _indexReturnPoints.Add(point);
    }

    private void NavigateFromIndex(OpenDocument reportState, int reportParagraphIndex, DocumentContent report,
        OpenDocument sourceState, DocumentContent source, DocumentIndexLocation location)
    {
        // Everything required for the back action is captured before source-tab selection/scrolling can alter the report.
        var point = CaptureIndexReturnPoint(reportState, reportParagraphIndex, report);
        SelectIndexDestination(sourceState, source, location);
        // The point is pushed only after the jump succeeded, so a failed selection leaves no
        // return entry behind.
        RememberIndexReturnPoint(point);
    }

    private void ReturnToIndex()
    {
        // The status shows the message whether the return worked or not; the boolean only matters
        // to callers of TryReturnToIndex.
        SetStatus(TryReturnToIndex(out var message) ? message : message);
    }

    internal bool TryReturnToIndex(out string message)
    {
        if (_indexReturnPoints.Count == 0)
        {
            message = "Nessuna voce indice precedente da ripristinare.";
            return false;
        }

        // The entry is popped before validation, so a stale or invalid return point is discarded
        // on failure rather than retried.
        var point = _indexReturnPoints[^1];
        _indexReturnPoints.RemoveAt(_indexReturnPoints.Count - 1);
        try
        {
            // The tab must still be alive and still be among the open tabs; a closed index is
            // never reopened from disk.
            if (!point.Report.TryGetTarget(out var state) || !DocumentTabs.Items.Contains(state.Tab))
            {
                throw new InvalidDataException("L’indice precedente è stato chiuso. Nessun file viene riaperto automaticamente.");
            }
            var report = GetContent(state);
            var map = DocumentIndexNavigation.Read(report);
            // Either a changed report shape or changed map text invalidates the stored paragraph
            // index.
            if (map.ReportShapeSha256 != point.ShapeSha256 || IndexMapDigest(report) != point.MapSha256)
            {
                throw new InvalidDataException("La voce o la configurazione dell’indice precedente è cambiata: rigenerare l’indice.");
            }
            // Range check against the editor's body paragraphs. The status text then reads
            // report.Paragraphs at the same index, relying on the two lists lining up.
            var paragraphs = IndexBodyParagraphs(state.Editor.Document, report);
            if (point.ParagraphIndex < 0 || point.ParagraphIndex >= paragraphs.Length)
            {
                throw new InvalidDataException("Voce precedente fuori dal rapporto corrente.");
            }
            var target = paragraphs[point.ParagraphIndex];
            DocumentTabs.SelectedItem = state.Tab;
            state.Editor.Focus();
            // Collapses the selection to the start of the entry so the caret lands on it without
            // selecting text.
            state.Editor.Selection.Select(target.ContentStart, target.ContentStart);
            target.BringIntoView();
            message = "Voce indice ripristinata. " + report.Paragraphs[point.ParagraphIndex].Text;
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            message = "Ritorno all’indice non eseguito. " + ex.Message;
            return false;
        }
    }

    internal int IndexReturnCountForSmokeTest => _indexReturnPoints.Count;

    internal void RememberCurrentIndexForSmokeTest(int paragraphIndex)
    {
        // Test hook: records a return point for the active tab as if the user had jumped from that
        // paragraph; it throws if none is open or the paragraph is not a verified target.
        var state = Current ?? throw new InvalidOperationException("Nessuna scheda.");
        RememberIndexReturnPoint(CaptureIndexReturnPoint(state, paragraphIndex, GetContent(state)));
    }

    /// <summary>
    /// Test hook that closes the report tab behind the newest return point. It clears Dirty and
    /// selects that tab first, because CloseTab_Click acts on the selected tab.
    /// </summary>
    internal void CloseLastIndexForSmokeTest()
    {
        if (_indexReturnPoints.Count == 0 || !_indexReturnPoints[^1].Report.TryGetTarget(out var state))
        {
            throw new InvalidOperationException("Nessun indice precedente.");
        }
        state.Dirty = false;
        DocumentTabs.SelectedItem = state.Tab;
        CloseTab_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Wraps the current selection in a Hyperlink to a body bookmark. The selection must be
    /// non-empty and lie within a single paragraph. It must not sit inside a link or contain links
    /// or embedded objects.
    /// </summary>
    private void InsertInternalLink()
    {
        if (Current is not { } state)
        {
            return;
        }
        var start = state.Editor.Selection.Start;
        var end = state.Editor.Selection.End;
        if (start.CompareTo(end) >= 0 || start.Paragraph is null || !ReferenceEquals(start.Paragraph, end.Paragraph))
        {
            throw new ArgumentException("Selezionare il testo del rimando all'interno di un solo paragrafo.");
        }
        // Walks up the logical parents from the selection start; the walk stops at the first
        // parent that is not a FrameworkContentElement.
        for (DependencyObject? ancestor = start.Parent; ancestor is not null; ancestor = (ancestor as FrameworkContentElement)?.Parent)
        {
            if (ancestor is Hyperlink)
            {
                throw new ArgumentException("La selezione è già in un collegamento: usare Gestisci collegamenti.");
            }
        }
        // Steps through every element start inside the selection. Any nested Hyperlink or
        // InlineUIContainer rejects the command, since wrapping would nest links or objects.
        for (var position = start; position is not null && position.CompareTo(end) < 0;
            position = position.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementStart
                && position.GetAdjacentElement(LogicalDirection.Forward) is Hyperlink or InlineUIContainer)
            {
                throw new ArgumentException("Il rimando selezionato comprende un collegamento o un oggetto. Selezionare soltanto testo formattato.");
            }
        }
        var source = GetContent(state);
        var fingerprint = DocumentContents.Fingerprint(source);
        // Bookmarks with the ta_toc_ and ta_idx_ prefixes are excluded from the choices.
        var targets = DocumentInternalLinks.Targets(source)
            .Where(pair => !pair.Key.StartsWith("ta_toc_", StringComparison.Ordinal)
                && !pair.Key.StartsWith("ta_idx_", StringComparison.Ordinal)).ToArray();
        if (targets.Length == 0)
        {
            throw new ArgumentException("Aggiungere prima un segnalibro univoco nel corpo, con nome portabile di massimo40caratteri.");
        }
        // Each choice shows the bookmark name, a 1-based paragraph number and at most the first
        // 100 characters of that paragraph.
        var picker = PickStructure("Destinazione del collegamento interno",
            targets.Select(pair => pair.Key + ". Paragrafo " + (pair.Value + 1)
                + ". " + source.Paragraphs[pair.Value].Text[..Math.Min(100, source.Paragraphs[pair.Value].Text.Length)]).ToArray(),
            "_Collega il testo selezionato");
        if (picker is null)
        {
            return;
        }
        // The fingerprint taken before the picker must still match, otherwise the bookmark list
        // and the selection pointers could refer to a different document.
        if (!ReferenceEquals(Current, state) || DocumentContents.Fingerprint(GetContent(state)) != fingerprint)
        {
            throw new InvalidOperationException("Il documento è cambiato: ripetere la selezione e scegliere la destinazione attuale.");
        }
        var destination = DocumentInternalLinks.ValidateDestination(source, "#" + targets[picker.SelectedIndex].Key);
        // The Hyperlink constructor moves the text between start and end into the new link. The
        // InlineSpan tag carries the validated destination.
        var link = new Hyperlink(start, end)
        {
            NavigateUri = new Uri(destination, UriKind.Relative)
        };
        link.Tag = new InlineSpan("", null, null, null, destination);
        // Marking RequestNavigate handled keeps a click from opening the relative URI; following
        // the link goes through NavigateInternalLink.
        link.RequestNavigate += (_, e) => e.Handled = true;
        // The automation name drops the leading '#' from the destination.
        AutomationProperties.SetName(link, "Collegamento interno a " + destination[1..]);
        state.Editor.Focus();
        SetStatus("Collegamento interno inserito. Per raggiungerlo usare Vai alla destinazione di un collegamento interno.");
    }

    private void NavigateInternalLink()
    {
        if (Current is not { } state)
        {
            return;
        }
        var source = GetContent(state);
        // Only destinations starting with '#' count as internal; the list is capped at 10000
        // entries.
        var links = DocumentLinkEditing.Enumerate(source).Where(link => link.Destination.StartsWith('#')).ToArray();
        if (links.Length == 0)
        {
            throw new ArgumentException("Il documento non contiene collegamenti interni persistenti.");
        }
        if (links.Length > 10000)
        {
            throw new ArgumentException("Troppi rimandi per questo elenco: suddividere il documento o usare i segnalibri.");
        }
        var targets = DocumentInternalLinks.Targets(source);
        // Entries whose bookmark cannot be parsed or is not among the current targets are labelled
        // in the list, but they stay selectable.
        var picker = PickStructure("Destinazione di un collegamento interno", links.Select(link =>
            link.Address.Description + ". " + link.Text[..Math.Min(100, link.Text.Length)] + ". " + link.Destination
            + (DocumentInternalLinks.TryGetBookmark(link.Destination, out var name) && targets.ContainsKey(name) ? "" : ". Destinazione mancante, ambigua o non portabile.")).ToArray(), "_Vai alla destinazione");
        if (picker is null)
        {
            return;
        }
        if (!ReferenceEquals(Current, state))
        {
            throw new InvalidOperationException("La scheda attiva è cambiata: ripetere la scelta.");
        }
        NavigateInternalLinkTo(state, GetContent(state), links[picker.SelectedIndex]);
    }

    private void NavigateInternalLinkTo(OpenDocument state, DocumentContent source, DocumentLinkOccurrence link)
    {
        // Resolve maps the link to a body paragraph index, which is used directly against the
        // editor's paragraphs. Resolution failures surface as exceptions to the caller.
        var index = DocumentInternalLinks.Resolve(source, link);
        var paragraphs = IndexBodyParagraphs(state.Editor.Document, source);
        state.Editor.CaretPosition = paragraphs[index].ContentStart;
        paragraphs[index].BringIntoView();
        state.Editor.Focus();
        SetStatus("Destinazione interna raggiunta: " + link.Destination[1..] + ". Paragrafo " + (index + 1) + ".");
    }

    internal void NavigateInternalLinkForSmokeTest(int occurrenceIndex)
    {
        var state = Current ?? throw new InvalidOperationException("Nessun documento aperto.");
        var source = GetContent(state);
        // Test hook: picks the n-th internal link in enumeration order, which is the order the
        // picker list uses.
        var link = DocumentLinkEditing.Enumerate(source).Where(link => link.Destination.StartsWith('#')).ElementAt(occurrenceIndex);
        NavigateInternalLinkTo(state, source, link);
    }

    /// <summary>
    /// Lists every link with up to four actions. Action 0 edits the selected destination, 1 removes
    /// that link, 2 edits all links with the identical destination text, and 3 removes all of them.
    /// The change is built on a copy and goes through CommitStructure for review.
    /// </summary>
    private void ManageStructureLinks()
    {
        if (Current is not { } state)
        {
            return;
        }
        var source = GetContent(state);
        var links = DocumentLinkEditing.Enumerate(source);
        var internalTargets = DocumentInternalLinks.Targets(source);
        var picker = PickStructure("Gestisci collegamenti", links.Select(link =>
        {
            // Trims the shown text to 120 chars without splitting a surrogate pair. For example,
            // if chars 119 and 120 form one pair, only 119 are kept, and the ellipsis marks the
            // cut.
            var textLength = Math.Min(120, link.Text.Length);
            if (textLength > 0 && textLength < link.Text.Length && char.IsHighSurrogate(link.Text[textLength - 1])
                && char.IsLowSurrogate(link.Text[textLength]))
            {
                textLength--;
            }
            var text = link.Text.Length == 0 ? "Oggetto senza testo" : link.Text[..textLength]
                + (textLength < link.Text.Length ? "…" : "");
            return link.Address.Description + ". " + text + ". Destinazione: " + link.Destination
                + (DocumentLinkEditing.IsSupportedDestination(link.Destination)
                    || DocumentInternalLinks.TryGetBookmark(link.Destination, out var name) && internalTargets.ContainsKey(name)
                        ? "" : ". Destinazione non valida o interna non risolta: correggere o rimuovere il collegamento.");
        }).ToArray(),
            "_Modifica questa destinazione…", "_Rimuovi questo collegamento",
            "Modifica tutte le destinazioni _identiche…", "Rimuovi tutti i collegamenti _identici");
        if (picker is null)
        {
            return;
        }
        var occurrence = links[picker.SelectedIndex];
        var identical = picker.ActionIndex >= 2;
        var remove = picker.ActionIndex is 1 or 3;
        string? destination = null;
        if (!remove)
        {
            var input = new EditorForm("Modifica destinazione collegamento", ("destination", "Destinazione HTTP, HTTPS, mailto oppure #segnalibro", occurrence.Destination))
            {
                Owner = this
            };
            if (input.ShowDialog() != true)
            {
                return;
            }
            // A '#' destination is checked against this document's bookmarks; anything else goes
            // through the general link validator.
            destination = input["destination"].StartsWith('#')
                ? DocumentInternalLinks.ValidateDestination(source, input["destination"])
                : DocumentLinkEditing.ValidateDestination(input["destination"]);
        }
        if (!ReferenceEquals(Current, state))
        {
            ShowReport("Collegamento non modificato", "La scheda attiva è cambiata. Riaprire il gestore nella copia da modificare e scegliere nuovamente il collegamento.");
            return;
        }
        // The edit is applied to the content read now, using the occurrence found in the earlier
        // enumeration.
        var latest = GetContent(state);
        var result = remove ? DocumentLinkEditing.Remove(latest, occurrence, identical)
            : DocumentLinkEditing.Update(latest, occurrence, destination!, identical);
        // Zero changed occurrences means the new destination matches the old one, so no copy is
        // created.
        if (result.ChangedOccurrences == 0)
        {
            ShowReport("Collegamenti invariati", "La destinazione indicata coincide con quella già presente. Nessuna copia è stata creata.");
            return;
        }
        var report = occurrence.Address.Description + ".\nTesto associato: "
            + (occurrence.Text.Length == 0 ? "Oggetto senza testo" : occurrence.Text)
            + "\nDestinazione precedente: " + occurrence.Destination + "\n"
            + (remove ? "Il collegamento viene rimosso; il testo e gli oggetti associati restano presenti." : "Nuova destinazione: " + destination)
            + $"\nOccorrenze da modificare: {result.ChangedOccurrences}. "
            + (identical ? "Sono coinvolte le destinazioni testualmente identiche in corpo, note e celle. Nessuna equivalenza fra URL diversi viene dedotta." : "Viene modificata soltanto l'occorrenza selezionata, comprese le sue variazioni di enfasi.")
            + "\nTesto, enfasi, formule, rimandi, immagini e metadati restano conservati. Nessuna destinazione viene aperta o contattata. Le vecchie posizioni del registro eBiblos restano riferite alla copia originale.";
        // The report text describes how many occurrences change and whether identical destinations
        // elsewhere are included; CommitStructure shows it with the before and after documents.
        CommitStructure(remove ? "Verifica rimozione collegamenti nella copia" : "Verifica modifica collegamenti nella copia", latest, result.Document, report);
    }

    /// <summary>
    /// Applies the current session options to an existing speech object, which is typed only as
    /// object here.
    /// </summary>
    private void ConfigureLiveSpeech(object voice)
    {
        SapiAudioService.Configure(voice, _mediaAudioOptions);
    }

    /// <summary>
    /// Pronunciation substitutions from the session options are applied to text before it is
    /// spoken.
    /// </summary>
    private string PrepareSpokenText(string text)
    {
        return SapiAudioService.ApplyPronunciations(text, _mediaAudioOptions);
    }
    /// <summary>
    /// No-op when no media operation has created a cancellation source.
    /// </summary>
    private void CancelMediaOperation() => _mediaCancellation?.Cancel();
    private async void MediaSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Voices are fetched asynchronously; an empty list is reported as an error instead of
            // opening an empty dialog.
            var voices = await SapiAudioService.GetVoicesAsync();
            if (voices.Count == 0)
            {
                throw new InvalidOperationException("Windows non espone voci SAPI installate. Installa una voce supportata dalle impostazioni vocali di Windows e riapri questa finestra.");
            }
            var dialog = new AudioSettingsDialog(voices, _mediaAudioOptions) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result is { } options)
            {
                // Speech is stopped before options are replaced, then a live speech object is
                // reconfigured so the next utterance uses the new voice.
                StopSpeech();
                _mediaAudioOptions = options;
                if (_speech is not null)
                {
                    ConfigureLiveSpeech(_speech);
                }
                SetStatus("Impostazioni voce e pronunce aggiornate per questa sessione.");
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ShowError("Impostazioni voce non disponibili.", ex); }
        // Focus returns to the active editor whether the dialog was accepted, cancelled or failed.
        Current?.Editor.Focus();
    }
}
