/*
 * Registers GUI smoke checks through a caller-supplied `test(name, body)` delegate; each body
 * signals failure by throwing. The bibliographic checks follow one pipeline. They build an Ebiblos
 * fixture, edit the bibliographic form, change the WPF `FlowDocument`, read both back into a
 * `DocumentContent`, and prepare a copy through `MainWindow`. `RequireCurrent` then ties that
 * document to the prepared receipt, and the checks assert its change counts. The Braille checks
 * open `AdvancedBrailleDialog` or `BrailleContextsDialog` on a fresh document or a stored project,
 * sometimes show it off screen and toggle a checkbox found by automation id, then compare preview
 * options with the captured project. Each dialog is closed in a `finally` block so a failed check
 * leaves no window open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Documents;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

static partial class GuiSmokeChecks
{
    /// <summary>
    /// Registers three checks on how empty bibliographic strings travel from the form, through
    /// readback, into the canonical document of a prepared copy.
    /// </summary>
    static void RunBibliographicEmptyValuesChecks(
        Action<string, Action> test)
    {
        // Empty fields stay distinct from absent metadata and from whitespace.
        test("Bibliografia vuota: Argomento cancellato e parola in grassetto conservano la richiesta del modulo", () =>
        {
            (byte[] sourceBytes, DocumentContent sourceDocument) = FormatReplacementEbiblosFixture(false);
            // The form and the `FlowDocument` are built separately from the same source. `Read`
            // then merges the form fields with the edited flow into one document.
            EditorForm form = BibliographicDialog(sourceDocument);
            Set(form, "Argomento", "");
            FlowDocument flow = WpfRichAdapter.Create(sourceDocument);
            // The `false`/`true` flag matches the one passed to `FormatReplacementEbiblosFixture`.
            // The multi-payload checks use `true` for both, the single-payload check uses `false`
            // for both.
            ApplyBoldToWords(flow, false);
            DocumentContent document = Read(flow, sourceDocument, form);
            // Readback must keep the raw empty string for the subject and leave the untouched
            // title and author equal to the source.
            if (document.Metadata.Subject != "" ||
                document.Title != sourceDocument.Title ||
                document.Author != sourceDocument.Author)
                throw new Exception("Il modulo o il readback WPF ha cambiato la richiesta bibliografica grezza.");

            EbiblosRangeFormattingRewriteResult prepared =
                MainWindow.PrepareRangeFormattingEbiblosCopyForSmokeTest(
                    sourceBytes,
                    document);
            // Binds the document just read to this receipt. The third check in this method shows
            // that a later, different document is refused by the same call.
            EbiblosRangeFormattingSourceWriter.RequireCurrent(document, prepared);
            // Canonicalisation turns the emptied subject into `null`, meaning absent, while the
            // raw document still holds `""`. Exactly one bibliographic field (subject) and one
            // formatting range (the bold words) must count as changed, and the copy must report
            // changes.
            if (prepared.CanonicalDocument.Metadata.Subject != null ||
                prepared.ChangedBibliographicFields != 1 ||
                prepared.ChangedFormattingRanges != 1 ||
                !MainWindow.HasEbiblosCopyChanges(prepared))
                throw new Exception("Cancellazione dell'argomento e selezione in grassetto non conservate.");
        });

        // Empties three fields at once over the multi-paragraph fixture and checks that they
        // compose with the multi-paragraph bold selection in one copy.
        test("Bibliografia vuota: titolo autore e argomento cancellati si compongono con la selezione multiparagrafo", () =>
        {
            (byte[] sourceBytes, DocumentContent sourceDocument) = FormatReplacementEbiblosFixture(true);
            EditorForm form = BibliographicDialog(sourceDocument);
            // Three spaces, not an empty string, so the check can tell raw readback from canonical
            // output.
            Set(form, "Titolo", "   ");
            Set(form, "Autore", "");
            Set(form, "Argomento", "");
            FlowDocument flow = WpfRichAdapter.Create(sourceDocument);
            ApplyBoldToWords(flow, true);
            DocumentContent document = Read(flow, sourceDocument, form);
            // Readback is raw: the title stays "   " and the author and subject stay "".
            if (document.Title != "   " || document.Author != "" ||
                document.Metadata.Subject != "")
                throw new Exception("Il readback deve conservare le stringhe grezze del modulo.");

            EbiblosMultiPayloadRangeFormattingRewriteResult prepared =
                MainWindow.PrepareMultiPayloadEbiblosCopyForSmokeTest(
                    sourceBytes,
                    document);
            EbiblosMultiPayloadRangeFormattingSourceWriter.RequireCurrent(document, prepared);
            // Canonical rules shown by this check: a whitespace title ("   ") becomes "", an empty
            // author stays "", and an empty subject becomes `null`. That makes three changed
            // fields, one expanded source record, one formatting range, and the two source
            // paragraphs kept distinct.
            if (prepared.CanonicalDocument.Title != "" ||
                prepared.CanonicalDocument.Author != "" ||
                prepared.CanonicalDocument.Metadata.Subject != null ||
                prepared.ChangedBibliographicFields != 3 ||
                prepared.ExpandedSourceRecords != 1 ||
                prepared.ChangedFormattingRanges != 1 ||
                prepared.CanonicalDocument.Paragraphs.Count != 2)
                throw new Exception("Campi cancellati o paragrafi distinti non conservati.");
        });

        // Shows that a receipt belongs to the exact raw form input it was prepared from, even when
        // two inputs differ only as "" versus " ".
        test("Bibliografia vuota: Argomento cambia da vuoto a spazi dopo la preparazione e blocca la copia", () =>
        {
            (byte[] sourceBytes, DocumentContent sourceDocument) = FormatReplacementEbiblosFixture(true);
            EditorForm form = BibliographicDialog(sourceDocument);
            Set(form, "Argomento", "");
            FlowDocument flow = WpfRichAdapter.Create(sourceDocument);
            ApplyBoldToWords(flow, true);
            // `prepared` is the document captured at preparation time. The same form and flow are
            // read again below after one more edit.
            DocumentContent prepared =
                Read(flow, sourceDocument, form);
            EbiblosMultiPayloadRangeFormattingRewriteResult preparedReceipt =
                MainWindow.PrepareMultiPayloadEbiblosCopyForSmokeTest(sourceBytes, prepared);
            EbiblosMultiPayloadRangeFormattingSourceWriter.RequireCurrent(
                prepared,
                preparedReceipt);

            // Only the subject changes, from "" to a single space. The flow is reused untouched.
            Set(form, "Argomento", " ");
            DocumentContent later = Read(flow, sourceDocument, form);
            // Both documents must keep their raw values. If readback trimmed " " to "", the
            // rejection below could not be told apart from a real match.
            if (later.Metadata.Subject != " " || prepared.Metadata.Subject != "")
                throw new Exception("Il modulo non conserva la differenza grezza fra stringa vuota e spazio.");

            // The receipt from the "" subject must not validate a document whose subject is " ",
            // even though canonicalisation might treat both as blank.
            Rejected(() =>
                EbiblosMultiPayloadRangeFormattingSourceWriter.RequireCurrent(
                    later,
                    preparedReceipt));
        });
    }

    /// <summary>
    /// Registers checks where bibliographic metadata and a paragraph insertion or removal are
    /// written into one Ebiblos copy by the splice writer.
    /// </summary>
    static void RunBibliographicSpliceChecks(Action<string, Action> test)
    {
        // Native metadata and a physical paragraph-boundary change share one copy.
        test("Bibliografia e inserimento: il modulo e il nuovo blocco WPF si compongono nella stessa copia", () =>
        {
            byte[] bytes = HybridSectionSplitSource();
            // Recovers the editable document from the fixture bytes. The `true` argument is passed
            // unchanged to every recovery call in this method.
            DocumentContent source = EbiblosTextRecovery.FromBytes(bytes, true).Document;
            EditorForm form = TitleAndSubjectDialog(source);
            SetTitleOrSubject(form, "Titolo", "Titolo composto Ω");
            SetTitleOrSubject(form, "Argomento", "Argomento composto");
            FlowDocument flow = WpfRichAdapter.Create(source);
            // Adds one paragraph to the flow. The result below is expected to count it as one
            // middle-inserted paragraph.
            InsertEditedParagraph(flow, source);
            DocumentContent document = ReadTitleAndSubject(flow, source, form);
            EbiblosBibliographicParagraphSpliceRewriteResult prepared =
                MainWindow.PrepareBibliographicSpliceEbiblosCopyForSmokeTest(bytes, document);
            EbiblosBibliographicParagraphSpliceSourceWriter.RequireCurrent(document, prepared);
            // Two stages must be visible. The splice runs on the metadata-rewritten base
            // (`SpliceSourceSha256` equals `PreparedBaseSha256`), and that base differs from the
            // original bytes. Two changed fields are expected (title and subject), and the
            // canonical title must equal the form's `title` entry.
            if (prepared.ChangedBibliographicFields != 2 ||
                prepared.MiddleInsertedParagraphs != 1 ||
                prepared.SpliceSourceSha256 != prepared.PreparedBaseSha256 ||
                prepared.PreparedBaseSha256 == prepared.OriginalSha256 ||
                prepared.CanonicalDocument.Title != form["title"] ||
                !MainWindow.HasEbiblosCopyChanges(prepared))
                throw new Exception("Bibliografia e inserimento non conservano i due stadi reali.");
        });

        // Clears the title and deletes the first block, then checks that the rest of the document
        // survives the splice.
        test("Bibliografia e rimozione: titolo cancellato e primo blocco eliminato preservano il suffisso", () =>
        {
            byte[] bytes = HybridSectionSplitSource();
            DocumentContent source = EbiblosTextRecovery.FromBytes(bytes, true).Document;
            EditorForm form = TitleAndSubjectDialog(source);
            SetTitleOrSubject(form, "Titolo", "");
            FlowDocument flow = WpfRichAdapter.Create(source);
            // Removes the first block directly from the WPF flow, as an editor deletion would,
            // before readback.
            flow.Blocks.Remove(flow.Blocks.FirstBlock);
            DocumentContent document = ReadTitleAndSubject(flow, source, form);
            EbiblosBibliographicParagraphSpliceRewriteResult prepared =
                MainWindow.PrepareBibliographicSpliceEbiblosCopyForSmokeTest(bytes, document);
            EbiblosBibliographicParagraphSpliceSourceWriter.RequireCurrent(document, prepared);
            // Deleting one paragraph is expected to drop two native text records. The new first
            // paragraph must carry exactly the text of the source's second paragraph, so the
            // suffix is kept byte for byte as text.
            if (document.Title != "" ||
                prepared.CanonicalDocument.Title != "" ||
                prepared.ChangedBibliographicFields != 1 ||
                prepared.MiddleRemovedParagraphs != 1 ||
                prepared.RemovedNativeTextRecords != 2 ||
                prepared.CanonicalDocument.Paragraphs[0].Text !=
                    source.Paragraphs[1].Text)
                throw new Exception("Titolo cancellato o suffisso nativo non conservati.");
        });

        // Repeats the ""-versus-" " rule for the splice writer, and also checks that the
        // paragraph-only path refuses a document that carries bibliographic changes.
        test("Bibliografia e splice: vuoto e spazio dopo la preparazione restano richieste distinte", () =>
        {
            byte[] bytes = HybridSectionSplitSource();
            DocumentContent source =
                EbiblosTextRecovery.FromBytes(bytes, true).Document;
            EditorForm form = TitleAndSubjectDialog(source);
            SetTitleOrSubject(form, "Titolo", "Altro titolo");
            SetTitleOrSubject(form, "Argomento", "");
            FlowDocument flow = WpfRichAdapter.Create(source);
            InsertEditedParagraph(flow, source);
            DocumentContent prepared =
                ReadTitleAndSubject(flow, source, form);
            EbiblosBibliographicParagraphSpliceRewriteResult preparedReceipt =
                MainWindow.PrepareBibliographicSpliceEbiblosCopyForSmokeTest(
                    bytes,
                    prepared);
            EbiblosBibliographicParagraphSpliceSourceWriter.RequireCurrent(
                prepared,
                preparedReceipt);

            // Same flow, only the subject field edited after the receipt was produced.
            SetTitleOrSubject(form, "Argomento", " ");
            DocumentContent later = ReadTitleAndSubject(flow, source, form);
            // Both documents must keep raw form values. If either were normalised early, the
            // rejection below would say nothing.
            if (prepared.Metadata.Subject != "" ||
                later.Metadata.Subject != " ")
                throw new Exception("Input grezzo del modulo normalizzato prematuramente.");
            // The splice receipt prepared from the "" subject must refuse the later " " document.
            ExpectInvalidData(() =>
                EbiblosBibliographicParagraphSpliceSourceWriter.RequireCurrent(
                    later,
                    preparedReceipt));
            // `prepared` changes the title and subject as well as inserting a paragraph. The check
            // expects the middle-paragraph-only preparation to refuse it rather than drop the
            // metadata change.
            ExpectInvalidData(() =>
                MainWindow.PrepareMiddleParagraphEbiblosCopyForSmokeTest(
                    bytes,
                    prepared));
        });
    }

    /// <summary>
    /// Registers checks on the parallel-tables structure option of `AdvancedBrailleDialog`, for a
    /// table document, a stored project and a plain text document.
    /// </summary>
    static void RunBrailleColumnChecks(Action<string, Action> test)
    {
        test("Colonne Braille: percorso semplice mantiene tabelle e attiva l’opzione condivisa", () =>
        {
            DocumentContent source = CreateColumnsDocument();
            // The one-argument `CanPrepareSource` must accept the column fixture. The horizontal
            // merge checks show a case that needs the extra argument.
            if (!BrailleColumnTables.CanPrepareSource(source))
                throw new Exception("Sorgente semplice non riconosciuta.");
            // `SkipClosePromptForChecks` lets `Close` in the `finally` block run without a prompt.
            // Every dialog in this file sets it, except the contexts dialogs.
            var dialog = new AdvancedBrailleDialog(source, CreateColumnsConfiguration())
                { SkipClosePromptForChecks = true };
            try
            {
                // Opening on a preparable table document must switch `ParallelTables` on in both
                // the preview options and the captured project, keep the single table, and still
                // count as unmodified.
                if (!dialog.ReadStructureOptionsForChecks().ParallelTables.GetValueOrDefault() ||
                    !dialog.CaptureProject().Data.Structure.ParallelTables.GetValueOrDefault() ||
                    dialog.CaptureProject().Data.Source.Tables?.Count != 1 ||
                    dialog.ProjectIsDirty)
                    throw new Exception("Tabella persa o opzione incoerente.");
            }
            finally { dialog.Close(); }
        });

        // Reopens a stored project, then drives the accessible checkbox to show that turning the
        // option off invalidates preparation and turning it on again restores it.
        test("Colonne Braille: progetto riaperto e controllo accessibile invalida la preparazione", () =>
        {
            // Builds the stored project with `ParallelTables` already on. The layout, print and
            // structure arguments are the same literals used by every stored-project check in this
            // file.
            var stored = BrailleWorkProjects.Create(CreateColumnsDocument(),
                new BrailleLayoutOptions(40,25,1,1,0,0,"",true,false,1),
                new BrailleStructureOptions(2,2,true,true,true){ParallelTables=true},
                new BraillePrintSelection("",BraillePageParity.All,false,1,true),null,
                CreateColumnsConfiguration(),null,null);
            var dialog = new AdvancedBrailleDialog(stored,CreateColumnsConfiguration())
                { SkipClosePromptForChecks = true };
            try
            {
                // A project that already holds the option must reopen as unmodified and with the
                // option read back on.
                if (dialog.ProjectIsDirty || !dialog.ReadStructureOptionsForChecks().ParallelTables.GetValueOrDefault())
                    throw new Exception("Riapertura incoerente.");
                // The dialog is shown off screen and events are pumped so its visual tree exists
                // for the search below.
                PlaceOffscreen(dialog);
                dialog.Show();
                PumpEvents();
                // Opening every expander before pumping again makes controls inside collapsed
                // sections reachable by the descendant search.
                foreach (var expander in Descendants(dialog).OfType<Expander>()) expander.IsExpanded = true;
                PumpEvents();
                // `Single` fails the check if no checkbox, or more than one, carries this
                // automation id.
                var check = Descendants(dialog).OfType<CheckBox>().Single(item =>
                    AutomationProperties.GetAutomationId(item) == "BrailleParallelTables");
                if (string.IsNullOrWhiteSpace(AutomationProperties.GetName(check)))
                    throw new Exception("Nome accessibile assente.");
                check.IsChecked = false;
                // Setting `IsChecked` from code does not raise WPF's `Click` event, so the event
                // is raised by hand to act as a user click would.
                check.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Unchecking must mark the project dirty and leave `ParallelTables` with no value
                // at all, rather than `false`.
                if (!dialog.ProjectIsDirty || dialog.ReadStructureOptionsForChecks().ParallelTables.HasValue)
                    throw new Exception("Anteprima non invalidata.");
                // The generic `Exception` thrown inside this `try` is not a
                // `BraillePreparationException`, so it escapes the empty `catch` and fails the
                // check. Only the expected refusal is swallowed.
                try
                {
                    dialog.CaptureProject();
                    throw new Exception("Progetto con tabelle e profilo disattivo accettato.");
                }
                catch (BraillePreparationException)
                {
                }
                // Turning the option back on must let capture succeed again, still holding the
                // single table.
                check.IsChecked = true;
                check.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (dialog.CaptureProject().Data.Source.Tables?.Count != 1)
                    throw new Exception("Riattivazione perde la tabella.");
            }
            finally { dialog.Close(); }
        });

        // A document without tables must not gain a `ParallelTables` value in either the preview
        // or the captured project.
        test("Colonne Braille: nessuna nuova opzione implicita per documento ordinario", () =>
        {
            var source = DocumentContent.FromText("Testo", "", "");
            var dialog = new AdvancedBrailleDialog(source, CreateColumnsConfiguration())
                { SkipClosePromptForChecks = true };
            try
            {
                if (dialog.ReadStructureOptionsForChecks().ParallelTables.HasValue ||
                    dialog.CaptureProject().Data.Structure.ParallelTables.HasValue)
                    throw new Exception("Nuova opzione implicita senza tabelle.");
            }
            finally { dialog.Close(); }
        });
    }

    /// <summary>
    /// Registers checks on `BrailleContextsDialog`: accessible fields, closing without applying,
    /// overlap refusal, and two scenarios delegated to named methods.
    /// </summary>
    static void RunBrailleContextChecks(Action<string, Action> test)
    {
        test("Contesti WPF: campi accessibili e chiusura senza applicazione", () =>
        {
            var source = DocumentContent.FromText("Prima x+1 dopo", "", "");
            // The two `null` arguments open the dialog with no initial contexts. The overlap check
            // below passes an initial set in the second position.
            var dialog = new BrailleContextsDialog(source, null, null);
            try
            {
                PlaceOffscreen(dialog);
                dialog.Show();
                PumpEvents();
                // Every text box needs an accessible name. A dialog that has only been shown must
                // be neither accepted nor holding a plan.
                if (Descendants(dialog).OfType<TextBox>().Any(t =>
                        string.IsNullOrWhiteSpace(AutomationProperties.GetName(t))) ||
                    dialog.Accepted || dialog.Plan != null)
                    throw new Exception("Campi non nominati o proposta già applicata.");
            }
            finally { dialog.Close(); }
            // Checked after `Close` in the `finally` block, so closing the window must neither
            // accept nor alter the source paragraph.
            if (dialog.Accepted || source.Paragraphs[0].Text != "Prima x+1 dopo")
                throw new Exception("La chiusura ha applicato cambiamenti.");
        });

        // The named method is wrapped in an `Action` so it registers the same way as the inline
        // lambdas.
        test("Contesti WPF: aggiunta matematica e applicazione esplicita", new Action(ContextsDialogWaitsForApply));

        test("Contesti WPF: sovrapposizione respinta e rimozione senza perdita del testo", () =>
        {
            var source = DocumentContent.FromText("x+1", "", "");
            // The dialog starts with one context range built from these arguments. The identifier
            // string is passed through unchanged.
            var initial = BrailleContexts.Create(source, new[]
            {
                new BrailleContextRange(1, 0, 3, "it-math-linear-6")
            });
            var dialog = new BrailleContextsDialog(source, initial, null);
            try
            {
                PlaceOffscreen(dialog);
                dialog.Show();
                PumpEvents();
                // Labels include the underscore access-key marker, so `ClickButton` is given the
                // exact content text.
                ClickButton(dialog, "A_ggiungi intervallo");
                ListBox rows = Descendants(dialog).OfType<ListBox>().Single();
                // With the initial range already listed, the add click must leave exactly one row,
                // meaning the overlapping new range was refused.
                if (rows.Items.Count != 1)
                    throw new Exception("Sovrapposizione accettata.");
                rows.SelectedIndex = 0;
                ClickButton(dialog, "_Rimuovi intervallo selezionato");
                ClickButton(dialog, "_Applica alla preparazione");
                // After removing the only range and applying, the dialog is accepted with no plan,
                // and the paragraph text "x+1" is untouched.
                if (!dialog.Accepted || dialog.Plan != null ||
                    source.Paragraphs[0].Text != "x+1")
                    throw new Exception("Rimozione non conservativa.");
            }
            finally { dialog.Close(); }
        });

        // Reopening the advanced dialog with contexts is checked by a separate named method.
        test("Contesti WPF: riapertura nel progetto della preparazione", new Action(AdvancedDialogOpensWithContextsClean));
    }

    /// <summary>
    /// Registers checks on the horizontal table merge option, whose source geometry needs a
    /// different preparation profile than plain columns.
    /// </summary>
    static void RunBrailleHorizontalMergeChecks(Action<string, Action> test)
    {
        test("Unioni orizzontali Braille: sorgente mantiene geometria e scelta coerente", () =>
        {
            DocumentContent source = CreateHorizontalMergeDocument();
            // The merge fixture must be refused by the one-argument `CanPrepareSource` and
            // accepted when `true` is passed. The geometry is only preparable under that extra
            // flag.
            if (BrailleColumnTables.CanPrepareSource(source) ||
                !BrailleColumnTables.CanPrepareSource(source, true))
                throw new Exception("Selezione del profilo geometrico errata.");
            var dialog = new AdvancedBrailleDialog(source, CreateHorizontalMergeConfiguration())
                { SkipClosePromptForChecks = true };
            try
            {
                // The option must start on in preview and project. The first cell of the first row
                // must keep its column span of 2, and the project must be unmodified. `Tables!`
                // asserts that the captured source has tables.
                if (!dialog.ReadStructureOptionsForChecks()
                        .HorizontalTableMerges.GetValueOrDefault() ||
                    !dialog.CaptureProject().Data.Structure
                        .HorizontalTableMerges.GetValueOrDefault() ||
                    dialog.CaptureProject().Data.Source.Tables![0]
                        .Rows[0].Cells[0].ColumnSpan != 2 ||
                    dialog.ProjectIsDirty)
                    throw new Exception("Scelta o geometria perse.");
            }
            finally { dialog.Close(); }
        });

        // A stored project with both `ParallelTables` and `HorizontalTableMerges` on must reopen
        // unchanged and still report the merge option.
        test("Unioni orizzontali Braille: progetto riaperto conserva opzione senza modifica implicita", () =>
        {
            var stored = BrailleWorkProjects.Create(CreateHorizontalMergeDocument(),
                new BrailleLayoutOptions(40,25,1,1,0,0,"",true,false,1),
                new BrailleStructureOptions(2,2,true,true,true)
                    { ParallelTables = true, HorizontalTableMerges = true },
                new BraillePrintSelection("",BraillePageParity.All,false,1,true),null,
                CreateHorizontalMergeConfiguration(),null,null);
            var dialog = new AdvancedBrailleDialog(stored, CreateHorizontalMergeConfiguration())
                { SkipClosePromptForChecks = true };
            try
            {
                if (dialog.ProjectIsDirty ||
                    !dialog.ReadStructureOptionsForChecks()
                        .HorizontalTableMerges.GetValueOrDefault() ||
                    !dialog.CaptureProject().Data.Structure
                        .HorizontalTableMerges.GetValueOrDefault())
                    throw new Exception("Riapertura incoerente.");
            }
            finally { dialog.Close(); }
        });

        // Follows the parallel-tables checkbox pattern for `BrailleHorizontalMerges`: switching it
        // off must be refused at capture while merged cells remain.
        test("Unioni orizzontali Braille: controllo accessibile invalida e rifiuta perdita della struttura", () =>
        {
            var dialog = new AdvancedBrailleDialog(CreateHorizontalMergeDocument(),
                CreateHorizontalMergeConfiguration()) { SkipClosePromptForChecks = true };
            try
            {
                PlaceOffscreen(dialog);
                dialog.Show();
                PumpEvents();
                foreach (var expander in Descendants(dialog).OfType<Expander>())
                    expander.IsExpanded = true;
                PumpEvents();
                var check = Descendants(dialog).OfType<CheckBox>().Single(item =>
                    AutomationProperties.GetAutomationId(item) ==
                        "BrailleHorizontalMerges");
                if (string.IsNullOrWhiteSpace(
                        AutomationProperties.GetName(check)))
                    throw new Exception("Nome accessibile assente.");
                check.IsChecked = false;
                check.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // As with parallel tables, turning the option off must mark the project dirty and
                // clear the value rather than store `false`.
                if (!dialog.ProjectIsDirty ||
                    dialog.ReadStructureOptionsForChecks()
                        .HorizontalTableMerges.HasValue)
                    throw new Exception("Modifica non applicata.");
                // Capturing while merged geometry exists but the option is off must raise
                // `BraillePreparationException`. Any other outcome escapes as the generic failure.
                try
                {
                    dialog.CaptureProject();
                    throw new Exception("Geometria non ammessa salvata senza opzione.");
                }
                catch (BraillePreparationException)
                {
                }
                check.IsChecked = true;
                check.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (!dialog.CaptureProject().Data.Structure
                        .HorizontalTableMerges.GetValueOrDefault())
                    throw new Exception("Riattivazione non conservata.");
            }
            finally { dialog.Close(); }
        });
    }

    /// <summary>
    /// Registers checks that repeated table headers are only ever an explicit choice: absent by
    /// default, restored from a project, and removed again when unchecked.
    /// </summary>
    static void RunBrailleRepeatedHeaderChecks(Action<string, Action> test)
    {
        test("Intestazioni Braille ripetute: scelta iniziale esplicita e assente dal progetto ordinario", () =>
        {
            var dialog = new AdvancedBrailleDialog(
                CreateRepeatedHeaderDocument(), CreateRepeatedHeaderConfiguration())
                { SkipClosePromptForChecks = true };
            try
            {
                // Unlike parallel tables, a new dialog on a table document must not set
                // `RepeatTableHeaders` at all.
                if (dialog.ReadStructureOptionsForChecks().RepeatTableHeaders.HasValue ||
                    dialog.CaptureProject().Data.Structure.RepeatTableHeaders.HasValue)
                    throw new Exception("Ripetizione attivata implicitamente.");
            }
            finally { dialog.Close(); }
        });

        // The stored project sets `RepeatTableHeaders` together with `ParallelTables`, and
        // reopening must keep it without marking the project modified.
        test("Intestazioni Braille ripetute: progetto ripristina scelta condivisa senza modifica implicita", () =>
        {
            var stored = BrailleWorkProjects.Create(
                CreateRepeatedHeaderDocument(),
                new BrailleLayoutOptions(40,25,1,1,0,0,"",true,false,1),
                new BrailleStructureOptions(2,2,true,true,true)
                    { ParallelTables = true, RepeatTableHeaders = true },
                new BraillePrintSelection("",BraillePageParity.All,false,1,true),null,
                CreateRepeatedHeaderConfiguration(),null,null);
            var dialog = new AdvancedBrailleDialog(stored, CreateRepeatedHeaderConfiguration())
                { SkipClosePromptForChecks = true };
            try
            {
                if (dialog.ProjectIsDirty ||
                    !dialog.ReadStructureOptionsForChecks()
                        .RepeatTableHeaders.GetValueOrDefault() ||
                    !dialog.CaptureProject().Data.Structure
                        .RepeatTableHeaders.GetValueOrDefault())
                    throw new Exception("Preferenza persa o riapertura modificata.");
            }
            finally { dialog.Close(); }
        });

        test("Intestazioni Braille ripetute: controllo nominato e cambiamento invalida la preparazione", () =>
        {
            var dialog = new AdvancedBrailleDialog(
                CreateRepeatedHeaderDocument(), CreateRepeatedHeaderConfiguration())
                { SkipClosePromptForChecks = true };
            try
            {
                PlaceOffscreen(dialog);
                dialog.Show();
                PumpEvents();
                foreach (var expander in Descendants(dialog).OfType<Expander>())
                    expander.IsExpanded = true;
                PumpEvents();
                var check = Descendants(dialog).OfType<CheckBox>().Single(item =>
                    AutomationProperties.GetAutomationId(item) ==
                        "RepeatBrailleTableHeaders");
                if (string.IsNullOrWhiteSpace(AutomationProperties.GetName(check)))
                    throw new Exception("Nome accessibile assente.");
                // Here the checkbox starts unchecked, so it is turned on first. Preview and
                // captured project must then agree that the option is on.
                check.IsChecked = true;
                check.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (!dialog.ProjectIsDirty ||
                    !dialog.ReadStructureOptionsForChecks().RepeatTableHeaders.GetValueOrDefault() ||
                    !dialog.CaptureProject().Data.Structure.RepeatTableHeaders.GetValueOrDefault())
                    throw new Exception("Modifica non conservata fra anteprima e progetto.");
                check.IsChecked = false;
                check.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Unchecking must remove the value from the captured project entirely rather than
                // store `false`.
                if (dialog.CaptureProject().Data.Structure.RepeatTableHeaders.HasValue)
                    throw new Exception("Disattivazione non conservata.");
            }
            finally { dialog.Close(); }
        });
    }

    /// <summary>
    /// Registers row-continuation checks: the explicit choice on a table document, restore from a
    /// stored project, and a disabled control when there are no tables.
    /// </summary>
    static void RunBrailleTableContinuationChecks(Action<string, Action> test)
    {
        test("Continuazione righe: scelta esplicita accessibile e ripristino progetto", () =>
        {
            var dialog = new AdvancedBrailleDialog(
                CreateRowContinuationDocument(), CreateRowContinuationConfiguration())
                { SkipClosePromptForChecks = true };
            try
            {
                // The checkbox is looked up without showing the dialog. It must start unchecked
                // and enabled, and carry an accessible name.
                CheckBox check = FindRowContinuationCheckBox(dialog);
                if (check.IsChecked.GetValueOrDefault() || !check.IsEnabled ||
                    string.IsNullOrWhiteSpace(AutomationProperties.GetName(check)))
                    throw new Exception("Scelta iniziale o accessibilità incoerenti.");
                // Checking it and raising `Click` must mark the project dirty and put
                // `TableRowContinuation` on in the capture.
                check.IsChecked = true;
                check.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (!dialog.ProjectIsDirty ||
                    !dialog.CaptureProject().Data.Structure.TableRowContinuation.GetValueOrDefault())
                    throw new Exception("Scelta persa.");
            }
            finally { dialog.Close(); }

            // The first dialog is already closed. A second one is opened on a stored project that
            // has the option on, to check the restore path separately.
            var stored = BrailleWorkProjects.Create(CreateRowContinuationDocument(),
                new BrailleLayoutOptions(40,25,1,1,0,0,"",true,false,1),
                new BrailleStructureOptions(2,2,true,true,true)
                    { ParallelTables = true, TableRowContinuation = true },
                new BraillePrintSelection("",BraillePageParity.All,false,1,true),null,
                CreateRowContinuationConfiguration(),null,null);
            var reopened = new AdvancedBrailleDialog(stored, CreateRowContinuationConfiguration())
                { SkipClosePromptForChecks = true };
            try
            {
                // The reopened dialog must show the box checked and capture the option on, without
                // being marked modified.
                if (reopened.ProjectIsDirty ||
                    !FindRowContinuationCheckBox(reopened).IsChecked.GetValueOrDefault() ||
                    !reopened.CaptureProject().Data.Structure.TableRowContinuation.GetValueOrDefault())
                    throw new Exception("Ripristino incoerente.");
            }
            finally { reopened.Close(); }
        });

        test("Continuazione righe: disabilitata senza tabelle", () =>
        {
            var dialog = new AdvancedBrailleDialog(
                DocumentContent.FromText("Testo", "", ""), CreateRowContinuationConfiguration())
                { SkipClosePromptForChecks = true };
            try
            {
                // Without tables the checkbox must be disabled and the preview must hold no
                // `TableRowContinuation` value.
                if (FindRowContinuationCheckBox(dialog).IsEnabled ||
                    dialog.ReadStructureOptionsForChecks().TableRowContinuation.HasValue)
                    throw new Exception("Scelta attiva senza tabelle.");
            }
            finally { dialog.Close(); }
        });
    }

}
