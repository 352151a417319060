/*
 * Smoke checks that drive real WPF windows, dialogs and flow documents against the core document
 * model. They cover three areas: tactile function-plot dialogs, appending or removing tail
 * paragraphs in an Ebiblos source copy without disturbing the original bytes, and document text
 * fields (title, author, REF and page fields). Each Run method registers named cases through the
 * supplied callback. A case signals failure by throwing. Most cases build content, map it into a
 * FlowDocument with WpfRichAdapter.Create, then read it back or prepare output and compare the
 * result with the starting model.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using System.Windows.Automation;
using System.Printing;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Tactile;
using Paragraph = System.Windows.Documents.Paragraph;
using CoreParagraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// The Italian strings are the case names passed to the test callback. Every body throws
    /// Exception when an expectation fails.
    /// </summary>
    private static void RunTactilePlotChecks(Action<string, Action> test)
    {
        test("Funzioni WPF: preflight asincrono, nomi accessibili e origine intatta", TactileSceneDialogsPreflightRollbackAndConfirm);
        // The dialog is prepared with its starting formula before the formula is changed. The
        // check requires that editing the formula clears both Result and CanApply, so a plot
        // computed for the previous formula cannot be applied.
        test("Funzioni WPF: modificare la formula invalida il grafico pronto", () =>
        {
            var p = new TactileFunctionDialog(TactileScene.Empty);
            try { PlaceOffscreen(p); p.Show(); WaitForTask(p.PrepareAsync()); p.SetFormulaForChecks("x^2"); if (p.Result is not null || p.CanApply) throw new Exception("Risultato obsoleto applicabile."); } finally { p.Close(); }
        });
        test("Funzioni WPF: formula non ammessa lascia la scena invariata", () =>
        {
            // The scene passed to the dialog is kept in a local so the check can confirm that a
            // rejected formula leaves its element count at zero.
            var scene = TactileScene.Empty; var p = new TactileFunctionDialog(scene);
            try { PlaceOffscreen(p); p.Show(); p.SetFormulaForChecks("System.IO.File(x)"); WaitForTask(p.PrepareAsync()); if (p.Result is not null || p.CanApply || scene.Elements.Count != 0) throw new Exception("Formula invalida applicata."); } finally { p.Close(); }
        });
        test("Funzioni WPF: chiusura durante il calcolo impedisce risultati tardivi", () =>
        {
            // This case has no try/finally because closing the window mid-computation is the
            // scenario itself.
            var p = new TactileFunctionDialog(TactileScene.Empty); PlaceOffscreen(p); p.Show(); p.SetFormulaForChecks("sin(1000000000*x)");
            // The task starts before Close and is awaited after it. This covers a computation that
            // completes after the window has gone, and Result must still be null.
            var task = p.PrepareAsync(); p.Close(); WaitForTask(task); if (p.Result is not null) throw new Exception("Risultato restituito dopo chiusura.");
        });
        test("Funzioni WPF: ricalcolo mantiene identità e rotazione", TactileFunctionDialogModifiesExistingPlotWithPreservedIdentity);
        test("Funzioni WPF: comando dedicato protegge creazione generica", () =>
        {
            // SkipClosePromptForChecks lets the finally block close the dialog without a prompt
            // blocking the check.
            var d = new TactileSceneDialog { SkipClosePromptForChecks = true };
            // Single() also throws if the dialog has more or fewer than one ComboBox. The
            // FunctionPlot kind must be present but disabled, and a button whose text matches
            // "Grafico di funzione…" ordinally, including the ellipsis character, must exist.
            try { PlaceOffscreen(d); d.Show(); PumpEvents(); if (Descendants(d).OfType<ComboBox>().Single().Items.Cast<ComboBoxItem>().Single(i => (TactileKind)i.Tag == TactileKind.FunctionPlot).IsEnabled || !Descendants(d).OfType<Button>().Any(b => "Grafico di funzione…".Equals(b.Content?.ToString(), StringComparison.Ordinal))) throw new Exception("Comando o protezione mancanti."); } finally { d.Close(); }
        });
    }

    private static void RunTailParagraphChecks(Action<string, Action> test)
    {
        // These cases share the same pipeline: fixture bytes, recovered document, FlowDocument
        // edit, read back, prepared copy, and RequireCurrent confirming the prepared copy matches
        // the edited document.
        test("Paragrafi finali: un blocco WPF aggiunto conserva ogni byte della fonte", () =>
        {
            var original = FinalRequestFixtureBytes();
            var document = Talbelix.Documenti.Core.Import.EbiblosTextRecovery.FromBytes(original, true).Document;
            var flow = WpfRichAdapter.Create(document);
            AppendParagraphWithText(flow, document, "Coda città á 😀");
            var edited = ReadFinalRequestDocument(flow, document);
            var prepared = MainWindow.PrepareTailParagraphEbiblosCopyForSmokeTest(original, edited);
            Talbelix.Documenti.Core.Export.EbiblosTailParagraphSourceWriter.RequireCurrent(edited, prepared);
            // PreservedPrefixBytes must equal the whole original length, and the span comparison
            // proves the original bytes appear unchanged at the front. The appended text mixes
            // accented letters and a surrogate-pair emoji so the round trip covers non-ASCII
            // encoding.
            if (prepared.AppendedParagraphs != 1 || prepared.AppendedNativeTextRecords != 1 || prepared.PreservedPrefixBytes != original.Length ||
                !prepared.Bytes.AsSpan(0, original.Length).SequenceEqual(original) || prepared.CanonicalDocument.Paragraphs[^1].Text != "Coda città á 😀" ||
                !MainWindow.HasEbiblosCopyChanges(prepared)) throw new Exception("L'aggiunta WPF non conserva il prefisso originale verificato.");
        });
        test("Paragrafi finali: rimuovere l'ultimo blocco WPF conserva i paragrafi precedenti", () =>
        {
            var original = FinalRequestFixtureBytes();
            var document = Talbelix.Documenti.Core.Import.EbiblosTextRecovery.FromBytes(original, true).Document;
            // Only the last FlowDocument block is removed. The check then expects two canonical
            // paragraphs and a removed record whose zero-based SourceParagraphIndex is 2, meaning
            // the removal maps to the final native paragraph.
            var flow = WpfRichAdapter.Create(document); flow.Blocks.Remove(flow.Blocks.LastBlock);
            var edited = ReadFinalRequestDocument(flow, document);
            var prepared = MainWindow.PrepareTailParagraphEbiblosCopyForSmokeTest(original, edited);
            Talbelix.Documenti.Core.Export.EbiblosTailParagraphSourceWriter.RequireCurrent(edited, prepared);
            if (prepared.RemovedTailParagraphs != 1 || prepared.RemovedNativeTextRecords != 1 ||
                prepared.CanonicalDocument.Paragraphs.Count != 2 || prepared.CanonicalDocument.Paragraphs[0].Text != document.Paragraphs[0].Text ||
                prepared.RemovedRecords.Single().SourceParagraphIndex != 2) throw new Exception("La rimozione non corrisponde al solo ultimo paragrafo nativo.");
        });
        test("Paragrafi finali: la richiesta successiva e la modifica del prefisso bloccano la copia", () =>
        {
            var original = FinalRequestFixtureBytes();
            var document = Talbelix.Documenti.Core.Import.EbiblosTextRecovery.FromBytes(original, true).Document;
            var flow = WpfRichAdapter.Create(document);
            AppendParagraphWithText(flow, document, "Coda");
            var edited = ReadFinalRequestDocument(flow, document);
            var prepared = MainWindow.PrepareTailParagraphEbiblosCopyForSmokeTest(original, edited);
            Talbelix.Documenti.Core.Export.EbiblosTailParagraphSourceWriter.RequireCurrent(edited, prepared);
            // Editing the appended run after preparation makes the prepared copy stale.
            // RequireCurrent must reject the later document, so an outdated preparation cannot be
            // written.
            flow.Blocks.OfType<Paragraph>().Last().Inlines.OfType<Run>().First().Text = "Coda successiva";
            var later = ReadFinalRequestDocument(flow, document);
            ExpectFinalRequestRejected(() => Talbelix.Documenti.Core.Export.EbiblosTailParagraphSourceWriter.RequireCurrent(later, prepared));
            // Changing the first paragraph alters content inside the preserved prefix. Here the
            // preparation step itself must refuse, not just the later currency check.
            flow.Blocks.OfType<Paragraph>().First().Inlines.OfType<Run>().First().Text = "Prefisso cambiato";
            var changed = ReadFinalRequestDocument(flow, document);
            ExpectFinalRequestRejected(() => MainWindow.PrepareTailParagraphEbiblosCopyForSmokeTest(original, changed));
        });
    }

    private static void RunTextFieldChecks(Action<string, Action> test)
    {
        test("Campi WPF: oggetto riconoscibile e modello preservato", () =>
        {
            // A title field with bold formatting becomes the only run of a single paragraph, whose
            // text is the field's own text.
            var d = DocumentContent.FromText("", "Titolo 🙂", "");
            var f = DocumentTextFields.Create(d, DocumentTextField.Title, new InlineFormatting(Bold: true));
            d = d with { Paragraphs = [new CoreParagraph(f.Text, ParagraphStyle.Normal) { Runs = [f] }] };
            var flow = WpfRichAdapter.Create(d);
            // The field is expected to render as an InlineUIContainer hosting a TextBlock. Its
            // automation name must announce the field, and its inner Run must carry the bold
            // weight.
            var label = ((InlineUIContainer)flow.Blocks.OfType<Paragraph>().Single().Inlines.OfType<InlineUIContainer>().Single()).Child as TextBlock;
            if (label is null ||
                !AutomationProperties.GetName(label).Contains("Campo titolo", StringComparison.Ordinal) ||
                ((Run)label.Inlines.OfType<Run>().Single()).FontWeight != FontWeights.Bold)
                throw new Exception("Etichetta o enfasi campo mancanti.");
            // Reading the flow back must yield a run equal to the original field, so the WPF label
            // does not turn the field into plain text.
            var same = WpfRichAdapter.Read(flow, d, d.Title, d.Author, null).Paragraphs.Single().EffectiveRuns.Single();
            if (same != f) throw new Exception("Identità del campo persa.");
        });
        test("Campi WPF: inserimento al cursore e annullamento", () =>
        {
            var w = new MainWindow();
            try
            {
                w.Show(); w.EditorForSmokeTest.Document = WpfRichAdapter.Create(DocumentContent.FromText("prima dopo"));
                var p = w.EditorForSmokeTest.Document.Blocks.OfType<Paragraph>().First();
                // GetPositionAtOffset counts element edges as well as characters, so offset 4 is a
                // symbol offset from the paragraph's content start, not a plain character index
                // into "prima dopo".
                w.EditorForSmokeTest.CaretPosition = p.ContentStart.GetPositionAtOffset(4);
                w.InsertDocumentTextFieldForSmokeTest(DocumentTextField.Title); PumpEvents();
                // Exactly one field must exist after insertion, and keyboard focus must have
                // returned to the editor.
                if (DocumentTextFields.Enumerate(w.SubdocumentContentForSmokeTest).Count != 1 || !w.EditorForSmokeTest.IsKeyboardFocusWithin)
                    throw new Exception("Inserimento o focus mancanti.");
                // A single Undo must remove the field, so the insertion has to be recorded as one
                // undoable editor change.
                w.EditorForSmokeTest.Undo(); if (DocumentTextFields.HasFields(w.SubdocumentContentForSmokeTest)) throw new Exception("Undo non ha rimosso il campo.");
            }
            finally { w.CloseWithoutSavingForSmokeTest(); PumpEvents(); }
        });
        test("Campi WPF: REF conserva segnalibro e nome accessibile", () =>
        {
            var d = DocumentContent.FromText("Destinazione");
            // The bookmark is placed on the first paragraph so the REF created next has an
            // existing target.
            d = d with { Paragraphs = [d.Paragraphs[0] with { Bookmarks = ["capitolo"] }] };
            var f = DocumentTextFields.CreateReference(d, "capitolo", new InlineFormatting(Bold: true));
            d = d with { Paragraphs = d.Paragraphs.Append(new CoreParagraph(f.Text, ParagraphStyle.Normal) { Runs = [f] }).ToArray() };
            var flow = WpfRichAdapter.Create(d);
            var c = (InlineUIContainer)flow.Blocks.OfType<Paragraph>().Last().Inlines.OfType<InlineUIContainer>().Single();
            // The accessible name of the REF host must include the bookmark name so screen readers
            // announce the destination.
            if (!AutomationProperties.GetName(c.Child).Contains("capitolo", StringComparison.Ordinal)) throw new Exception("Destinazione REF non annunciata.");
            var same = WpfRichAdapter.Read(flow, d, d.Title, d.Author, null).Paragraphs.Last().EffectiveRuns.Single();
            if (same != f) throw new Exception("REF perso nel modello.");
        });
        test("Campi pagina WPF: posizione esatta, sezioni e convergenza", () =>
        {
            var d = DocumentContent.FromText("Prima\nLungo\nDestinazione");
            d = d with
            {
                Paragraphs =
                [
                    d.Paragraphs[0],
                    d.Paragraphs[1],
                    d.Paragraphs[2] with { Bookmarks = ["destinazione"], PageBreakBefore = true }
                ]
            };
            // 900 copies of a 37-character sentence give 33,300 characters. That pushes the PAGE
            // field, which follows the body text, onto a later page than the one where its
            // paragraph starts.
            string body = string.Concat(Enumerable.Repeat("Testo lungo per occupare più pagine. ", 900));
            InlineSpan page = DocumentTextFields.CreatePageField(d, DocumentTextField.PageNumber);
            InlineSpan total = DocumentTextFields.CreatePageField(d, DocumentTextField.PageCount);
            InlineSpan reference = DocumentTextFields.CreatePageField(d, DocumentTextField.BookmarkPage, "destinazione");
            InlineSpan[] runs =
            [
                new(body), page, new(" / "), total, new(". Vedi "), reference
            ];
            d = d with
            {
                Paragraphs =
                [
                    d.Paragraphs[0],
                    new(string.Concat(runs.Select(r => r.Text)), ParagraphStyle.Normal)
                    {
                        // The paragraph carries its own section page layout, so pagination has to
                        // honour a section change as well as the page break on the third
                        // paragraph.
                        Runs = runs,
                        SectionPageLayout = new DocumentPageLayout(210, 297, false, 30, 20, 30, 20,
                            10, 10, false, false, null, null, null, null, null, null)
                    },
                    d.Paragraphs[2]
                ]
            };
            // The serialized model is kept so the end of the case can prove stabilization returned
            // a new document and left d unchanged.
            string source = System.Text.Json.JsonSerializer.Serialize(d);

            var seed = MainWindow.CaptureTextFieldPagination(d);
            // The first capture must place the PAGE field after its paragraph's starting page, and
            // that paragraph must not start on page 1.
            if (seed.FieldPages.Single().PageNumber <= seed.Paragraphs.ParagraphPages[1].PageNumber ||
                seed.Paragraphs.ParagraphPages[1].PageNumber < 2)
                throw new Exception("PAGE assegnato all’inizio del paragrafo o offset di sezione ignorato.");

            // Stabilization is given the pagination capture function and the argument 8. A fresh
            // capture of its result is then compared with every cached value.
            var stable = DocumentTextFields.StabilizePageFields(d, MainWindow.CaptureTextFieldPagination, 8);
            var opened = MainWindow.CaptureTextFieldPagination(stable);
            var occ = DocumentTextFields.Enumerate(stable);
            // Enumerate returns the fields in document order: PAGE, total page count, then the
            // bookmark page. Each cached text must equal the invariant-culture number from the
            // re-captured layout, and the bookmark page must match the page of paragraph 2, which
            // holds "destinazione".
            if (occ[0].CachedText != opened.FieldPages.Single().PageNumber.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) ||
                occ[1].CachedText != opened.Paragraphs.PageCount.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) ||
                occ[2].CachedText != opened.Paragraphs.ParagraphPages[2].PageNumber.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) ||
                System.Text.Json.JsonSerializer.Serialize(d) != source)
                throw new Exception("Valori non stabili o sorgente modificata.");
        });
        test("Campi pagina WPF: oggetto vuoto conserva tipo e nome", () =>
        {
            var d = DocumentContent.FromText("");
            var f = DocumentTextFields.CreatePageField(d, DocumentTextField.PageNumber);
            // Here the paragraph text is empty even though it holds a page field, to check that an
            // empty cached value does not drop the field.
            d = d with { Paragraphs = [new CoreParagraph("", ParagraphStyle.Normal) { Runs = [f] }] };
            var flow = WpfRichAdapter.Create(d);
            var host = (InlineUIContainer)flow.Blocks.OfType<Paragraph>().Single().Inlines.OfType<InlineUIContainer>().Single();
            if (!AutomationProperties.GetName(host.Child).Contains("numero di pagina", StringComparison.Ordinal) ||
                WpfRichAdapter.Read(flow, d, d.Title, d.Author, null).Paragraphs[0].EffectiveRuns[0] != f)
                throw new Exception("Campo pagina vuoto o nome accessibile persi.");
        });
        test("Campi pagina WPF: stampa con cache obsoleta bloccata prima del dialogo", () =>
        {
            var d = DocumentContent.FromText("");
            d = d with { Paragraphs = [new CoreParagraph("", ParagraphStyle.Normal) { Runs = [DocumentTextFields.CreatePageField(d, DocumentTextField.PageCount)] }] };
            bool blocked = false;
            // A page-count field that was never stabilized has no valid cache, so the print check
            // must throw InvalidDataException. Other exception types are not caught and would fail
            // the case.
            try { MainWindow.VerifyPrintedPageFieldCache(d, null); }
            catch (InvalidDataException) { blocked = true; }
            if (!blocked) throw new Exception("Cache non aggiornata ammessa alla stampa.");
            // After stabilization the same check must pass. Any exception here fails the case.
            MainWindow.VerifyPrintedPageFieldCache(DocumentTextFields.StabilizePageFields(d, MainWindow.CaptureTextFieldPagination, 8), null);
        });
        test("Campi WPF: valore vuoto conserva oggetto e testo originale", () =>
        {
            var d = DocumentContent.FromText("");
            // The author field is created from a document made with empty text, so its value is
            // expected to be empty.
            var f = DocumentTextFields.Create(d, DocumentTextField.Author);
            d = d with { Paragraphs = [new CoreParagraph("", ParagraphStyle.Normal) { Runs = [f] }] };
            var flow = WpfRichAdapter.Create(d);
            var read = WpfRichAdapter.Read(flow, d, d.Title, d.Author, null);
            // An empty author value must still read back as a run tagged Author, with empty
            // paragraph text rather than a removed or converted run.
            if (read.Paragraphs.Single().Text != "" || read.Paragraphs.Single().EffectiveRuns.Single().TextField != DocumentTextField.Author)
                throw new Exception("Campo vuoto trasformato o eliminato.");
        });
    }
}
