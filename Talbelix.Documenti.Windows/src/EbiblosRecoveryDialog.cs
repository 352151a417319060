/*
 * Shows the outcome of an eBiblos recovery and lets the user accept or cancel opening the
 * recovered copy. The constructor builds four tabs: a summary, a capped text preview, a navigable
 * list of unrecovered issues, and a ledger tab from CreateLedgerTab. CreatePreview joins
 * paragraphs with Environment.NewLine, and TryPreviewSelection rebuilds the same joined offsets to
 * turn ledger segments into preview selections, so the two must change together. Several places
 * call RequireValidLedger independently and treat InvalidDataException as an invalid ledger,
 * turning off position navigation. Accepted turns true only through the open button.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Windows;

/// <summary>Explicit review of additive resilient eBiblos recovery diagnostics.</summary>
internal sealed class EbiblosRecoveryDialog : Window {
    /// <summary>
    /// Cap on the preview's document text, in UTF-16 code units. The truncation notice
    /// CreatePreview appends does not count toward it.
    /// </summary>
    public const int MaximumPreviewUnits = 200000;
    /// <summary>
    /// Only the open button sets this, together with DialogResult. Cancel or closing the window
    /// leaves it false.
    /// </summary>
    public bool Accepted { get; private set; }

    public EbiblosRecoveryDialog(EbiblosRecoveryResult recovery) {
        Title = "Recupero eBiblos sperimentale — copia indipendente";
        Width = 950; Height = 750; MinWidth = 650; MinHeight = 450;

        DockPanel root = new() { Margin = new Thickness(12) };
        Content = root;
        // The header is docked at the bottom and added first. The tabs, added last, then fill the
        // remaining space because DockPanel fills its last child.
        StackPanel header = new(); DockPanel.SetDock(header, Dock.Bottom);
        root.Children.Add(header);
        header.Children.Add(new TextBlock {
            Text = "Apri copia recuperata crea un nuovo documento non salvato. Occorre controllare il testo e i marcatori degli elementi mancanti prima di usarlo o trascriverlo in Braille. Il file eBiblos originale viene conservato.",
            TextWrapping = TextWrapping.Wrap,
        });
        WrapPanel actions = new(); header.Children.Add(actions);
        // Setting DialogResult closes a window shown with ShowDialog. Accepted is set first, so
        // callers can read it after ShowDialog returns.
        BrailleToolControls.Button(actions, "_Apri copia recuperata", (_, _) => { Accepted = true; DialogResult = true; });
        BrailleToolControls.Button(actions, "_Annulla", (_, _) => Close());

        // Warnings are separated by blank lines and placed at the end of the summary text.
        string manual = string.Join("\n\n", recovery.Warnings);
        // When Formatting is null, the summary starts with the text-only recovery sentence instead
        // of the style counts.
        string formatting = recovery.Formatting is { } f
            ? $"Formattazione di base: {f.TextStylesDecoded} stili carattere e {f.ParagraphStylesDecoded} stili paragrafo decodificati; {f.FormattedTextFragments} frammenti associati; {f.ParagraphLayoutStyles} stili con rientri o spaziature non nulle. "
            : "Recupero di solo testo. ";
        // LedgerSummary runs its own ledger validation, so a broken ledger appears here as a
        // message instead of an exception.
        string summary = $"{formatting} {recovery.Document.Paragraphs.Count} paragrafi; {recovery.TextFragments} frammenti; {recovery.Records} record attraversati; {recovery.RecoveredTabs} tabulazioni, {recovery.RecoveredHeadings} titoli e {recovery.RecoveredImages} immagini recuperati. Marcatori elenco recuperati come testo: {recovery.RecoveredListMarkers}. Collegamenti: {recovery.RecoveredLinks}; segnalibri: {recovery.RecoveredBookmarks}; note editabili: {recovery.RecoveredNotes}; tabelle: {recovery.RecoveredTables}, celle anchor: {recovery.RecoveredTableCells}. {recovery.ContainerVersion}; corpo {recovery.RvfVersion}. SHA-256 sorgente: {recovery.SourceSha256}.\n\nI titoli e le immagini recuperati conservano la struttura modificabile disponibile. I marcatori elenco sono testo fisso: la numerazione non si aggiorna automaticamente. Il registro distingue ciò che è applicato alla copia dai dati soltanto conservati e dalle perdite.\n\n{LedgerSummary(recovery)}\n\n{manual}";
        TabControl tabs = new(); root.Children.Add(tabs);
        tabs.Items.Add(new TabItem { Header = "Esito e limiti", Content = ReadOnly(summary, "Esito, identificazione sorgente e limiti del recupero eBiblos") });
        (string preview, int previewLength, bool previewTruncated) = CreatePreview(recovery);
        tabs.Items.Add(new TabItem { Header = "Anteprima testo", Content = ReadOnly(preview, "Anteprima del testo recuperato, con marcatori degli elementi mancanti") });

        DockPanel issues = new();
        WrapPanel issueActions = new(); DockPanel.SetDock(issueActions, Dock.Top); issues.Children.Add(issueActions);
        // The list is bound straight to recovery.Issues. The navigation bounds and the detail
        // lookup also index into that collection.
        ListBox list = new() { Margin = new Thickness(6), MaxHeight = 230, ItemsSource = recovery.Issues };
        // Turning off horizontal scrolling and stretching each item container makes the wrapping
        // TextBlock template wrap at the list width.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        Style itemStyle = new(typeof(ListBoxItem));
        itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
        list.ItemContainerStyle = itemStyle;
        FrameworkElementFactory description = new(typeof(TextBlock));
        description.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(EbiblosRecoveryIssue.Description)));
        description.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        list.ItemTemplate = new DataTemplate { VisualTree = description };
        AutomationProperties.SetName(list, "Elementi eBiblos non recuperati, ordinati come nel documento");
        // Previous and next only move the selection. The SelectionChanged handler then refreshes
        // button states and the detail.
        Button previous = BrailleToolControls.Button(issueActions, "_Precedente", (_, _) => { if (list.SelectedIndex > 0) list.SelectedIndex--; });
        Button next = BrailleToolControls.Button(issueActions, "_Successivo", (_, _) => { if (list.SelectedIndex < recovery.Issues.Count - 1) list.SelectedIndex++; });
        BrailleToolControls.Button(issueActions, "_Salva rapporto TXT", (_, _) => SaveReport(recovery));
        // This initial text is replaced straight away by the RefreshIssue call at the end of the
        // setup.
        TextBox detail = ReadOnly(recovery.Issues.Count == 0
            ? "Nessun oggetto visibile omesso dal parser. Consultare comunque Esito e limiti: formattazione e impostazioni non supportate possono richiedere revisione."
            : "Seleziona un elemento per leggere la posizione e il testo circostante.",
            "Posizione e contesto dell'elemento eBiblos da verificare");
        DockPanel.SetDock(list, Dock.Top);
        issues.Children.Add(list); issues.Children.Add(detail);
        // Stays null when there is no ledger or when it validates. Otherwise it holds the
        // validation message for display when no issues exist.
        string? invalidReview = null;
        if (recovery.Ledger is not null) {
            try { EbiblosRecoveryReview.RequireValidLedger(recovery); }
            catch (InvalidDataException error) { invalidReview = error.Message; }
        }
        void RefreshIssue() {
            previous.IsEnabled = list.SelectedIndex > 0;
            // Next stays disabled while nothing is selected (index -1), so it cannot jump to the
            // first item on its own.
            next.IsEnabled = list.SelectedIndex >= 0 && list.SelectedIndex < list.Items.Count - 1;
            // With no issues, the detail shows the ledger validation error if there is one.
            // Otherwise it shows the no-ledger message when the ledger is missing, or the
            // no-omissions message when it is present. With issues but nothing selected, the
            // first issue is described.
            detail.Text = recovery.Issues.Count == 0 ? invalidReview ?? (recovery.Ledger is null ? "Registro di recupero non disponibile per questa copia." : "Nessun oggetto visibile omesso dal parser. Consultare comunque Esito e limiti: formattazione e impostazioni non supportate possono richiedere revisione.") : recovery.Issues[list.SelectedIndex >= 0 ? list.SelectedIndex : 0].DescribeState(recovery);
            // Resets the caret so the text box shows the new text from its start and not from the
            // previous caret position.
            detail.CaretIndex = 0;
            if (list.SelectedItem is not null) list.ScrollIntoView(list.SelectedItem);
        }
        list.SelectionChanged += (_, _) => RefreshIssue();
        // Setting index 0 raises SelectionChanged, which runs RefreshIssue. With no issues the
        // index stays -1, so the explicit call below is what fills the detail and disables both
        // buttons.
        list.SelectedIndex = recovery.Issues.Count > 0 ? 0 : -1;
        RefreshIssue();
        tabs.Items.Add(new TabItem { Header = "Elementi da verificare", Content = issues });
        tabs.Items.Add(new TabItem {
            Header = "Registro di recupero",
            Content = CreateLedgerTab(recovery, preview),
        });
    }

    /// <summary>Creates the bounded text preview of the recovered document.</summary>
    internal static (string Text, int DisplayedLength, bool Truncated) CreatePreview(EbiblosRecoveryResult recovery) {
        // Paragraphs are joined with Environment.NewLine and no trailing separator.
        // TryPreviewSelection reproduces this layout when it computes offsets.
        StringBuilder builder = new();
        bool truncated = false;
        for (int i = 0; i < recovery.Document.Paragraphs.Count; i++) {
            string paragraph = recovery.Document.Paragraphs[i].Text;
            string separator = i == 0 ? string.Empty : Environment.NewLine;
            // Space left under the cap before this paragraph. Example with a two-unit newline:
            // builder at 199998 and a 10-unit paragraph gives available 2; 2 + 10 exceeds 2, so
            // both separator units go in, take becomes 0, and the loop stops as truncated.
            int available = MaximumPreviewUnits - builder.Length;
            // A paragraph that exactly fills the remaining space is not truncation. Only overflow
            // enters this branch, so a document ending exactly at the cap reports Truncated false.
            if (separator.Length + paragraph.Length > available) {
                // Only the part of the separator that fits is appended, so with one unit left just
                // the first newline character is written.
                builder.Append(separator.AsSpan(0, Math.Min(separator.Length, available)));
                available = MaximumPreviewUnits - builder.Length;
                int take = Math.Min(paragraph.Length, available);
                // Drops the last kept unit if it would split a surrogate pair. The preview can
                // therefore end one unit below the cap.
                if (take > 0 && take < paragraph.Length && char.IsHighSurrogate(paragraph[take - 1])
                    && char.IsLowSurrogate(paragraph[take])) {
                    take--;
                }
                builder.Append(paragraph.AsSpan(0, take));
                truncated = true;
                break;
            }
            builder.Append(separator).Append(paragraph);
        }
        // The length is taken before the notice is appended, so DisplayedLength counts only
        // document text. TryPreviewSelection compares against it.
        int length = builder.Length;
        if (truncated) {
            builder.Append(Environment.NewLine
                + "[Anteprima limitata ai primi duecentomila caratteri. Apri copia recuperata conserva tutto il testo recuperato.]");
        }
        return (builder.ToString(), length, truncated);
    }

    /// <summary>Maps an entry source segment to the same text positions used by the recovery preview.</summary>
    internal static bool TryPreviewSelection(EbiblosRecoveryResult recovery, EbiblosRecoveryEntry entry,
        int segmentIndex, out int start, out int length) {
        // Both outputs are zeroed first, so every false return leaves start and length at 0.
        start = length = 0;
        try {
            // The entry must belong to the validated ledger, and the segment index must be in
            // range. A validation failure throws InvalidDataException, which the catch below turns
            // into false.
            if (!EbiblosRecoveryReview.RequireValidLedger(recovery).Entries.Contains(entry)
                || segmentIndex < 0 || segmentIndex >= entry.Segments.Count) {
                return false;
            }
            EbiblosRecoverySegment segment = entry.Segments[segmentIndex];
            string text = recovery.Document.Paragraphs[segment.ParagraphIndex].Text;
            // The segment's range within its own paragraph, before it is widened to whole
            // surrogate pairs.
            int first = segment.CharacterOffset, end = first + segment.CharacterLength;
            // If the range starts on the low half of a pair, the start moves back one unit.
            // Example: text[4] high and text[5] low with offset 5 gives first 4.
            if (first > 0 && first < text.Length && char.IsLowSurrogate(text[first]) && char.IsHighSurrogate(text[first - 1])) first--;
            // If the range ends between a high and a low surrogate, the end moves forward one unit
            // so the selection covers the whole pair.
            if (end > 0 && end < text.Length && char.IsHighSurrogate(text[end - 1]) && char.IsLowSurrogate(text[end])) end++;
            // A long holds the running offset, so summing many paragraph lengths cannot overflow
            // int before the range check.
            long preview = first;
            // Adds each earlier paragraph's length plus one newline, as CreatePreview does.
            // Example: lengths 3 and 4, a two-unit newline, and offset 1 in the second paragraph
            // give 3 + 2 + 1 = 6.
            for (int paragraph = 0; paragraph < segment.ParagraphIndex; paragraph++) {
                preview += recovery.Document.Paragraphs[paragraph].Text.Length + Environment.NewLine.Length;
            }
            // The preview is rebuilt on every call to get the displayed length and truncation
            // state. This makes each call proportional to the document size.
            var previewState = CreatePreview(recovery);
            int selectedLength = end - first;
            // Rejects a start past the displayed text or a selection running beyond it. Example:
            // displayed 200000, start 199990 and length 20 fail because 20 > 10. When truncated, a
            // start exactly at the end is also rejected.
            if (preview > previewState.DisplayedLength || selectedLength > previewState.DisplayedLength - preview ||
                previewState.Truncated && preview >= previewState.DisplayedLength) {
                return false;
            }
            start = (int)preview;
            length = selectedLength;
            return true;
        }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// Builds the ledger tab. If validation fails it returns early with only the header line and an
    /// error box, so no list, filter or jump controls exist.
    /// </summary>
    private System.Windows.FrameworkElement CreateLedgerTab(EbiblosRecoveryResult recovery,
        string previewText) {
        DockPanel root = new();
        StackPanel controls = new(); DockPanel.SetDock(controls, Dock.Top); root.Children.Add(controls);
        TextBlock verification = new() {
            Text = "Registro di recupero della copia indipendente.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(6),
        };
        AutomationProperties.SetName(verification, "Esito della verifica del registro eBiblos");
        controls.Children.Add(verification);
        EbiblosRecoveryLedger ledger;
        try { ledger = EbiblosRecoveryReview.RequireValidLedger(recovery); }
        catch (InvalidDataException error) {
            root.Children.Add(ReadOnly("Nessuna posizione del registro viene applicata. " + error.Message,
                "Registro eBiblos non verificato; posizioni disattivate"));
            return root;
        }
        // Replaces the placeholder header only after validation succeeds. The failure path keeps
        // the generic sentence.
        verification.Text = $"Registro verificato: {ledger.ConsumedBytes} byte su {ledger.SourceBytes}; {ledger.Entries.Count} blocchi sorgente e {ledger.XmlEntries.Count} elementi XML. SHA-256 sorgente: {ledger.SourceSha256}. {(ledger.HasUnresolvedContexts ? "Contesti originali inerti da verificare; preparazione Braille automatica sospesa." : "Nessun contesto originale registrato.")}";
        WrapPanel filterRow = new() { Margin = new Thickness(6) }; controls.Children.Add(filterRow);
        ComboBox filter = new() { MinWidth = 250, Margin = new Thickness(4) };
        Label filterLabel = new() { Content = "_Filtra il registro", Target = filter };
        filterRow.Children.Add(filterLabel); filterRow.Children.Add(filter);
        AutomationProperties.SetName(filter, "Filtro del registro di recupero eBiblos");
        AutomationProperties.SetAutomationId(filter, "EbiblosLedgerFilter");
        // The position of each filter name is the index matched by the switch in RefreshFilter, so
        // the two lists must be reordered together.
        foreach (string name in new[] { "Tutti gli elementi", "Applicati alla copia", "Applicati in parte",
            "Conservati inerti", "Perdite e non risolti", "Contesti originali" }) {
            filter.Items.Add(name);
        }
        WrapPanel actions = new(); controls.Children.Add(actions);
        ListBox list = new() { Margin = new Thickness(6), MaxHeight = 190 };
        AutomationProperties.SetName(list, "Registro di recupero eBiblos, blocchi sorgente ed elementi XML");
        AutomationProperties.SetAutomationId(list, "EbiblosLedgerEntries");
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        Style listItemStyle = new(typeof(ListBoxItem));
        listItemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,
            System.Windows.HorizontalAlignment.Stretch));
        list.ItemContainerStyle = listItemStyle;
        FrameworkElementFactory text = new(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(LedgerItem.Description)));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        list.ItemTemplate = new DataTemplate { VisualTree = text };
        Button previous = BrailleToolControls.Button(actions, "_Precedente nel registro", (_, _) => {
            if (list.SelectedIndex > 0) list.SelectedIndex--;
        });
        Button next = BrailleToolControls.Button(actions, "_Successivo nel registro", (_, _) => {
            // Unlike the issues tab, this guard also checks for index -1, so next does nothing
            // when nothing is selected.
            if (list.SelectedIndex >= 0 && list.SelectedIndex < list.Items.Count - 1) list.SelectedIndex++;
        });
        BrailleToolControls.Button(actions, "Salva _registro TXT", (_, _) => SaveReport(recovery));
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) };
        controls.Children.Add(status);
        AutomationProperties.SetName(status, "Numero di elementi del registro nel filtro corrente");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        BrailleToolControls.AnnounceTextChanges(status);
        TextBox detail = ReadOnly("Seleziona un elemento del registro.", "Stato, provenienza e posizioni dell'elemento del registro eBiblos");
        AutomationProperties.SetAutomationId(detail, "EbiblosLedgerDetail");
        AutomationProperties.SetLiveSetting(detail, AutomationLiveSetting.Polite);
        BrailleToolControls.AnnounceTextChanges(detail);
        // Entries here are added in segment order starting from index 0. The selected index is
        // therefore used directly as the segment index for TryPreviewSelection.
        ComboBox destinations = new() { MinWidth = 250, Margin = new Thickness(4) };
        AutomationProperties.SetName(destinations, "Posizioni recuperate associate all'elemento selezionato");
        AutomationProperties.SetAutomationId(destinations, "EbiblosLedgerDestinations");
        actions.Children.Add(destinations);
        TextBox preview = ReadOnly(previewText, "Anteprima di destinazione del registro eBiblos");
        AutomationProperties.SetAutomationId(preview, "EbiblosLedgerPreview");
        // Jumps only for source-block items with a mappable segment. XML items have no Entry and
        // do nothing.
        Button jump = BrailleToolControls.Button(actions, "Vai alla _posizione recuperata", (_, _) => {
            if (list.SelectedItem is LedgerItem { Entry: { } entry } &&
                TryPreviewSelection(recovery, entry, destinations.SelectedIndex, out int start, out int length)) {
                // The selection is applied only if the displayed text still matches a freshly
                // built preview, because the offsets refer to that exact string.
                if (preview.Text != CreatePreview(recovery).Text) {
                    detail.Text = "L'anteprima non corrisponde alla copia verificata. Nessuna posizione viene selezionata.";
                    return;
                }
                preview.Focus();
                preview.Select(start, length);
                // Scrolls to the line holding the selection start, since Select alone does not
                // bring it into view.
                preview.ScrollToLine(preview.GetLineIndexFromCharacterIndex(start));
            }
        });
        AutomationProperties.SetAutomationId(jump, "EbiblosLedgerJump");
        // Three equal star rows give the list, the detail and the preview a third of the height
        // each.
        Grid splitter = new();
        for (int index = 0; index < 3; index++) splitter.RowDefinitions.Add(new RowDefinition {
            Height = new GridLength(1, GridUnitType.Star),
        });
        splitter.Children.Add(list);
        Grid.SetRow(detail, 1); splitter.Children.Add(detail);
        Grid.SetRow(preview, 2); splitter.Children.Add(preview);
        root.Children.Add(splitter);
        // Source blocks come first, then XML entries. Each item has exactly one of Entry or
        // XmlEntry, and LedgerItem relies on this.
        LedgerItem[] all = ledger.Entries.Select(e => new LedgerItem(Entry: e, XmlEntry: null))
            .Concat(ledger.XmlEntries.Select(e => new LedgerItem(Entry: null, XmlEntry: e))).ToArray();
        void RefreshFilter() {
        // Index 4 covers PartiallyApplied as well as Omitted and Unresolved, so it overlaps filter
        // 2. Index 0, and -1 with nothing chosen, show everything.
        LedgerItem[] visible = all.Where(item => filter.SelectedIndex switch {
            1 => item.Disposition == EbiblosRecoveryDisposition.Applied,
            2 => item.Disposition == EbiblosRecoveryDisposition.PartiallyApplied,
            3 => item.Disposition == EbiblosRecoveryDisposition.PreservedInert,
            4 => item.Disposition is EbiblosRecoveryDisposition.PartiallyApplied or EbiblosRecoveryDisposition.Omitted
                or EbiblosRecoveryDisposition.Unresolved,
            5 => item.IsContext,
            _ => true,
        }).ToArray();
        list.ItemsSource = visible;
        // Selects the first visible item. With an empty result nothing is selected, and
        // RefreshSelection then shows the no-match message.
        list.SelectedIndex = visible.Length == 0 ? -1 : 0;
        status.Text = $"Elementi visualizzati: {visible.Length} su {all.Length}. " +
            (filter.SelectedIndex == 5
                ? "I contesti originali restano inerti e richiedono verifica prima del Braille."
                : "I blocchi sorgente e i singoli elementi XML sono conteggi distinti.");
        RefreshSelection();
        }
        void RefreshJump() {
            jump.IsEnabled = list.SelectedItem is LedgerItem { Entry: { } selectedEntry } &&
                TryPreviewSelection(recovery, selectedEntry, destinations.SelectedIndex, out _, out _);
        }
        void RefreshSelection() {
            previous.IsEnabled = list.SelectedIndex > 0;
            next.IsEnabled = list.SelectedIndex >= 0 && list.SelectedIndex < list.Items.Count - 1;
            // Clearing can raise SelectionChanged on the destinations box, which re-runs
            // RefreshJump before the new positions are added.
            destinations.Items.Clear();
            if (list.SelectedItem is LedgerItem { Entry: { } selected } item) {
                detail.Text = EbiblosRecoveryReview.DescribeLedgerEntry(recovery, selected);
                // Only the first 128 segments are listed. Positions are shown one-based, and the
                // length is the raw length before surrogate widening.
                foreach (EbiblosRecoverySegment segment in selected.Segments.Take(128)) {
                    destinations.Items.Add($"Paragrafo {segment.ParagraphIndex + 1}, posizione " +
                        $"{segment.CharacterOffset + 1}, lunghezza {segment.CharacterLength}");
                }
                destinations.SelectedIndex = destinations.Items.Count > 0 ? 0 : -1;
                if (selected.Segments.Count > 128) detail.Text +=
                    "\nLa scelta rapida mostra le prime 128 posizioni. Il rapporto TXT conserva tutte le posizioni associate.";
                // Flags an entry whose first listed position cannot be shown, for example one that
                // lies past the truncated end of the preview.
                if (selected.Segments.Count > 0 && !TryPreviewSelection(recovery, selected, destinations.SelectedIndex,
                        out _, out _)) detail.Text += "\nLa posizione selezionata è oltre il limite dell'anteprima. Il testo completo resta nella copia recuperata.";
            } else if (list.SelectedItem is LedgerItem { XmlEntry: { } xml } xmlItem) {
                // XML items get a description built here. They have no segments, so the
                // destinations list stays empty and disabled.
                detail.Text = EbiblosRecoveryReview.DescribeDisposition(xml.Disposition) + ". XML " + xml.Path +
                    ", nome " + xml.Name + ", riga " + xml.Line + ", colonna " + xml.Column + ". " +
                    xml.Description + "\nNessuna posizione testuale ricostruita per questo elemento XML.";
            } else detail.Text = "Nessun elemento del registro corrisponde al filtro selezionato.";
            detail.CaretIndex = 0; if (list.SelectedItem is not null) list.ScrollIntoView(list.SelectedItem);
            destinations.IsEnabled = destinations.Items.Count > 0;
            // Run last so the jump button reflects the newly filled destinations and selection.
            RefreshJump();
        }
        list.SelectionChanged += (_, _) => RefreshSelection();
        destinations.SelectionChanged += (_, _) => RefreshJump();
        // The handler is attached before the index is set, so setting 0 already runs
        // RefreshFilter. The explicit call then runs it again with the same result.
        filter.SelectionChanged += (_, _) => RefreshFilter();
        filter.SelectedIndex = 0;
        RefreshFilter();
        return root;
    }

    /// <summary>Ledger entry with optional XML component context.</summary>
    private sealed record LedgerItem(EbiblosRecoveryEntry? Entry, EbiblosXmlLedgerEntry? XmlEntry) {
        /// <summary>
        /// Falls back to the XML entry when Entry is null. The null-forgiving operator depends on
        /// one of the two always being set.
        /// </summary>
        public EbiblosRecoveryDisposition Disposition =>
            Entry?.Disposition ?? XmlEntry!.Disposition;
        /// <summary>
        /// XML items never count as original contexts, so filter 5 shows only source blocks.
        /// </summary>
        public bool IsContext => Entry?.IsContext == true;
        /// <summary>
        /// The list text is built from the disposition name followed by the record number and
        /// description for source blocks, or the XML path and description for XML items.
        /// </summary>
        public string Description => EbiblosRecoveryReview.DescribeDisposition(Disposition)
            + ". " + (Entry is { } e ? $"Record {e.RecordNumber}. {e.Description}" : "XML " + XmlEntry!.Path + ". " + XmlEntry.Description);
    }
    private void SaveReport(EbiblosRecoveryResult recovery) {
        Microsoft.Win32.SaveFileDialog dialog = new() {
            Title = "Salva il rapporto di recupero", Filter = "Rapporto di testo UTF-8|*.txt",
            DefaultExt = ".txt", AddExtension = true, FileName = "Rapporto-recupero-eBiblos.txt",
        };
        // A cancelled or closed dialog returns without writing anything.
        if (dialog.ShowDialog(this) != true) return;
        try {
            // AddExtension does not stop a user-typed different extension, so any name not ending
            // in .txt is rejected, reusing the error path below.
            if (!string.Equals(Path.GetExtension(dialog.FileName), ".txt", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Il rapporto va salvato in un nuovo file TXT.");
            // The report is encoded as UTF-8 without a byte order mark.
            BrailleToolControls.Save(dialog.FileName, new UTF8Encoding(false).GetBytes(EbiblosRecoveryReview.ToText(recovery)));
        }
        catch (Exception error) when (error is not OutOfMemoryException) {
            System.Windows.MessageBox.Show(this, "Rapporto non salvato. " + error.Message,
                "Recupero eBiblos", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Builds the multi-line read-only boxes used throughout, wrapping text and scrolling as
    /// needed. The name argument becomes the automation name.
    /// </summary>
    private static TextBox ReadOnly(string text, string name) {
        TextBox result = new() { Text = text, IsReadOnly = true, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(6) };
        AutomationProperties.SetName(result, name); return result;
    }

    /// <summary>
    /// The summary text for the first tab. A missing ledger and an invalid ledger produce different
    /// messages, and neither throws.
    /// </summary>
    private static string LedgerSummary(EbiblosRecoveryResult recovery) {
        if (recovery.Ledger is null) {
            return "Registro di recupero non disponibile per questa copia. La copertura dei byte non è verificata.";
        }
        try {
            EbiblosRecoveryLedger ledger = EbiblosRecoveryReview.RequireValidLedger(recovery);
            // Lists every disposition value, including zero counts. Example: three applied blocks
            // and no applied XML entries give the applied label followed by "3 blocchi sorgente e
            // 0 elementi XML".
            var byState = Enum.GetValues<EbiblosRecoveryDisposition>().Select(state => EbiblosRecoveryReview.DescribeDisposition(state) + ": "
                + ledger.Entries.Count(e => e.Disposition == state) + " blocchi sorgente e "
                + ledger.XmlEntries.Count(e => e.Disposition == state) + " elementi XML");
            return $"Registro verificato: {ledger.ConsumedBytes} byte su {ledger.SourceBytes}, senza intervalli scoperti. SHA-256 sorgente: {ledger.SourceSha256}. " +
                string.Join(". ", byState) + ". " +
                (ledger.HasUnresolvedContexts
                    ? "Sono presenti contesti eBiblos originali inerti. Tabella, effetti dei flag e confini nel testo sono da verificare. Preparazione Braille automatica sospesa."
                    : "Nessun contesto eBiblos originale presente nel registro.");
        }
        catch (InvalidDataException error) {
            // A validation failure is reported as text, so opening the dialog still works with an
            // invalid ledger.
            return "Registro non verificato; navigazione alle posizioni disattivata. " + error.Message;
        }
    }
}
