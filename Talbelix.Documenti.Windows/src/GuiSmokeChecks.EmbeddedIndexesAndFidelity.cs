/*
 * Registers GUI smoke checks for the document's embedded analytic index, for the joint update of
 * contents and index, for percent-encoded link destinations, for font-size fidelity and for the
 * styled eBiblos writer. Each Run method hands the test delegate a label and an action, and an
 * action signals failure by throwing. Most index checks follow the same chain:
 * DocumentEmbedded*.Prepare builds a plan, MainWindow fills in real page numbers, Apply inserts
 * the block, and Read finds where it starts. Window-based checks show a MainWindow, pump events
 * after each UI step, and close it without saving in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;
using Paragraph = Talbelix.Documenti.Core.Paragraph;
using WpfParagraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    private static void RunEmbeddedIndexChecks(Action<string, Action> test)
    {
        // The second paragraph carries its own section page layout, and the check expects "beta"
        // to be numbered on page 2 while "alpha" stays on page 1.
        test("Indice inserito WPF: pagine globali delle singole occorrenze e sezioni", () =>
        {
            var source = new DocumentContent("Libro", "", new[] {
                new Paragraph("alpha alpha", ParagraphStyle.Heading1),
                new Paragraph("beta", ParagraphStyle.Heading9) {
                    SectionPageLayout = new DocumentPageLayout(210, 297, false,
                        30, 20, 20, 20, 10, 10, false, false, null, null, null, null) },
            });
            // Page numbers come from MainWindow.CompleteEmbeddedIndexPages and not from Prepare.
            // Prepare receives null for its second argument here, while JointIndexFixture passes
            // an explicit position.
            var plan = MainWindow.CompleteEmbeddedIndexPages(DocumentEmbeddedIndex.Prepare(
                source, null, EmbeddedIndexSettings()));
            var body = DocumentEmbeddedIndex.Apply(source, plan);
            var location = DocumentEmbeddedIndex.Read(body);
            // The paragraph at StartParagraphIndex is not an entry, so the first two entries are
            // read at +1 and +2. "alpha alpha" has two occurrences on the same page and is still
            // expected to show a single "pagina 1".
            if (!plan.Ready ||
                body.Paragraphs[location.StartParagraphIndex + 1].Text != "Alfa — pagina 1" ||
                body.Paragraphs[location.StartParagraphIndex + 2].Text != "Beta — pagina 2") {
                throw new Exception("Pagine reali del documento completo errate.");
            }
        });

        test("Indice inserito WPF: configurazione accessibile e spiegazione copia completa", () =>
        {
            var settings = EmbeddedIndexSettings();
            var dialog = new StructuredIndexDialog(settings, true, true);
            // Comparing the exported settings of the dialog with those of the input settings
            // checks that opening the dialog and capturing its settings changes nothing. The other
            // two conditions need a descriptive TextBlock and a ListBox that has that automation
            // name.
            if (!DocumentStructuredIndex.ExportSettings(dialog.CaptureSettings()).AsSpan()
                    .SequenceEqual(DocumentStructuredIndex.ExportSettings(settings)) ||
                !StructuredControls(dialog).OfType<TextBlock>().Any(t => t.Text.Contains("documento completo")) ||
                !StructuredControls(dialog).OfType<ListBox>().Any(l =>
                    AutomationProperties.GetName(l) == "Voci dell'indice analitico strutturato")) {
                throw new Exception("Configurazione o descrizione accessibile assente.");
            }
            dialog.Close();
        });

        test("Indice inserito WPF: copia completa, selezione occorrenza e ritorno all’indice", () =>
        {
            // The finally block closes the window without saving even when a check throws, so a
            // failed check does not leave a window open for the next one.
            var window = new MainWindow();
            try
            {
                window.Show();
                window.EditorForSmokeTest.Document = WpfRichAdapter.Create(new DocumentContent(
                    "Libro", "", new[] { new Paragraph("alpha alpha"), new Paragraph("beta") }));
                PumpEvents();
                // The first editor is kept so the check can confirm that the copy opens in a
                // different editor and that the source text is unchanged.
                var original = window.EditorForSmokeTest;
                var source = window.SubdocumentContentForSmokeTest;
                var plan = MainWindow.CompleteEmbeddedIndexPages(DocumentEmbeddedIndex.Prepare(
                    source, null, EmbeddedIndexSettings()));
                window.OpenEmbeddedIndexCopy(source, plan);
                PumpEvents();
                var location = DocumentEmbeddedIndex.Read(window.SubdocumentContentForSmokeTest);
                // OpenEmbeddedIndexCopy must swap in a new editor in recovery-copy state under
                // that file name, give it keyboard focus, and leave "alpha alpha" in the original
                // editor's document.
                if (ReferenceEquals(original, window.EditorForSmokeTest) ||
                    !window.RecoveryCopyStateForSmokeTest("documento-con-indice.tadoc") ||
                    !window.EditorForSmokeTest.IsKeyboardFocusWithin ||
                    !new TextRange(original.Document.ContentStart, original.Document.ContentEnd).Text.Contains("alpha alpha")) {
                    throw new Exception("Copia o sorgente non conservata.");
                }
                // Navigating from the first entry paragraph must select exactly one occurrence
                // ("alpha"), not the whole paragraph "alpha alpha".
                window.NavigateEmbeddedIndexForSmokeTest(location.StartParagraphIndex + 1, 1);
                if (window.EditorForSmokeTest.Selection.Text != "alpha") throw new Exception("Occorrenza non selezionata.");
                window.GoEmbeddedIndexForSmokeTest();
                var body = MainWindow.IndexBodyParagraphs(
                    window.EditorForSmokeTest.Document, window.SubdocumentContentForSmokeTest);
                // The caret's paragraph is compared by reference with the WPF paragraph that
                // IndexBodyParagraphs maps to the block's start index.
                if (!ReferenceEquals(window.EditorForSmokeTest.CaretPosition.Paragraph,
                        body[location.StartParagraphIndex])) {
                    throw new Exception("Ritorno al blocco indice errato.");
                }
            }
            finally
            {
                window.CloseWithoutSavingForSmokeTest();
                PumpEvents();
            }
        });

        test("Indice inserito WPF: marcatori restano validi dopo modifica del corpo", () =>
        {
            var source = new DocumentContent("Libro", "", new[] { new Paragraph("alpha"), new Paragraph("beta") });
            var plan = MainWindow.CompleteEmbeddedIndexPages(DocumentEmbeddedIndex.Prepare(
                source, null, EmbeddedIndexSettings()));
            var body = DocumentEmbeddedIndex.Apply(source, plan);
            var flow = WpfRichAdapter.Create(body);
            // IndexBodyParagraphs maps content paragraph indexes to WPF paragraphs, so index 0 is
            // the body paragraph "alpha" that is rewritten below.
            var bodyParagraphs = MainWindow.IndexBodyParagraphs(flow, body);
            bodyParagraphs[0].Inlines.Clear();
            bodyParagraphs[0].Inlines.Add(new Run("alpha alpha"));
            var edited = WpfRichAdapter.Read(flow, body, body.Title, body.Author);
            // Prepare gets null settings this time, and the refreshed index is built from the
            // edited document that WpfRichAdapter.Read returns.
            var content = MainWindow.CompleteEmbeddedIndexPages(
                DocumentEmbeddedIndex.Prepare(edited, null, null));
            var updated = DocumentEmbeddedIndex.Apply(edited, content);
            var location = DocumentEmbeddedIndex.Read(updated);
            // Two resolved occurrences show that the index markers follow the new second "alpha".
            // Paragraph 0 must still hold the edited body text.
            if (DocumentEmbeddedIndex.Resolve(updated, location.StartParagraphIndex + 1).Count != 2 ||
                updated.Paragraphs[0].Text != "alpha alpha") {
                throw new Exception("Marcatori o corpo aggiornato non mantenuti.");
            }
        });
    }

    /// <summary>
    /// Inserts the contents block at position 0 and then the analytic index at position 3 of that
    /// result. The checks below read the contents entries at paragraphs 1 and 2, so position 3 is
    /// the first paragraph after the contents block.
    /// </summary>
    private static DocumentContent JointIndexFixture()
    {
        var source = new DocumentContent("Libro", "", new[] {
            new Paragraph("alpha", ParagraphStyle.Heading1),
            new Paragraph("beta", ParagraphStyle.Heading9) {
                SectionPageLayout = new DocumentPageLayout(210, 297, false,
                    30, 20, 20, 20, 10, 10, false, false, null, null, null, null) },
        });
        var toc = DocumentEmbeddedContents.Apply(source,
            MainWindow.CompleteEmbeddedContentsPages(DocumentEmbeddedContents.Prepare(source, 0)));
        return DocumentEmbeddedIndex.Apply(toc,
            MainWindow.CompleteEmbeddedIndexPages(DocumentEmbeddedIndex.Prepare(
                toc, 3, EmbeddedIndexSettings())));
    }

    private static void RunEmbeddedIndexesChecks(Action<string, Action> test)
    {
        test("Indici congiunti WPF: stabilità del documento e pagine native per sezioni", () =>
        {
            var source = JointIndexFixture();
            // preview.Cycles must be at least 1. Contents entries keep the heading text ("alpha"),
            // while index entries carry the labels from the settings ("Alfa").
            var preview = MainWindow.CompleteAllEmbeddedIndexesForSmokeTest(source);
            var updated = DocumentEmbeddedIndexes.Apply(source, preview);
            var sommario = DocumentEmbeddedContents.Read(updated);
            var index = DocumentEmbeddedIndex.Read(updated);
            if (preview.Cycles < 1 ||
                updated.Paragraphs[sommario.StartParagraphIndex + 1].Text != "alpha — pagina 1" ||
                updated.Paragraphs[sommario.StartParagraphIndex + 2].Text != "beta — pagina 2" ||
                updated.Paragraphs[index.StartParagraphIndex + 1].Text != "Alfa — pagina 1" ||
                updated.Paragraphs[index.StartParagraphIndex + 2].Text != "Beta — pagina 2") {
                throw new Exception("Numeri reciproci o paginatori di sezione incoerenti.");
            }
        });

        test("Indici congiunti WPF: copia completa RequireSaveAs con focus e sorgente conservata", () =>
        {
            var window = new MainWindow();
            try
            {
                window.Show();
                // The window starts from the joint fixture, so the copy must carry both the
                // contents block and the index.
                window.SetDocumentForWindowsAcceptanceSmokeTest(JointIndexFixture());
                PumpEvents();
                var source = window.EditorForSmokeTest;
                var content = window.SubdocumentContentForSmokeTest;
                var preview = MainWindow.CompleteAllEmbeddedIndexesForSmokeTest(content);
                window.OpenAllEmbeddedIndexesCopy(content, preview);
                PumpEvents();
                if (ReferenceEquals(source, window.EditorForSmokeTest) ||
                    !window.RecoveryCopyStateForSmokeTest("documento-indici-aggiornati.tadoc") ||
                    !window.EditorForSmokeTest.IsKeyboardFocusWithin ||
                    !new TextRange(source.Document.ContentStart, source.Document.ContentEnd).Text.Contains("alpha")) {
                    throw new Exception("Copia, cronologia della sorgente o focus non mantenuti.");
                }
            }
            finally
            {
                window.CloseWithoutSavingForSmokeTest();
                PumpEvents();
            }
        });

        test("Indici congiunti WPF: comando raggiungibile nel menu", () =>
        {
            var window = new MainWindow();
            try
            {
                // The window is never shown here; the check only searches its menu items. The "==
                // true" comparison treats a null header, or a null header string, as no match.
                if (!StructuredControls(window).OfType<MenuItem>().Any(item =>
                        item.Header?.ToString()?.Contains("tutti gli indici nel documento") == true))
                {
                    throw new Exception("Comando di aggiornamento congiunto assente.");
                }
            }
            finally { window.CloseWithoutSavingForSmokeTest(); }
        });

        test("Indici congiunti WPF: nuova occorrenza nel corpo letta prima di aggiornare entrambi", () =>
        {
            var source = JointIndexFixture();
            var flow = WpfRichAdapter.Create(source);
            var paragraphs = MainWindow.IndexBodyParagraphs(flow, source);
            // ResolveHeading maps the level-1 heading "alpha" to its paragraph index in the body,
            // which skips the contents and index blocks placed before it.
            int sectionIndex = DocumentEmbeddedContents.ResolveHeading(source, 1);
            paragraphs[sectionIndex].Inlines.Clear();
            paragraphs[sectionIndex].Inlines.Add(new Run("alpha alpha"));
            var edited = WpfRichAdapter.Read(flow, source, source.Title, source.Author);
            var preview = MainWindow.CompleteAllEmbeddedIndexesForSmokeTest(edited);
            var result = DocumentEmbeddedIndexes.Apply(edited, preview);
            var location = DocumentEmbeddedIndex.Read(result);
            // Both blocks must be rebuilt from the edited body. The index entry resolves two
            // occurrences, and the contents entry at paragraph 1 now reads "alpha alpha — pagina
            // 1".
            if (DocumentEmbeddedIndex.Resolve(result, location.StartParagraphIndex + 1).Count != 2 ||
                result.Paragraphs[1].Text != "alpha alpha — pagina 1") {
                throw new Exception("Aggiornamento congiunto non considera il corpo corrente.");
            }
        });
    }


    private static void RunEncodedLinkDestinationsChecks(Action<string, Action> test)
    {
        // One destination has uppercase letters in the host and lowercase percent escapes; the
        // other uses the mailto scheme with an encoded subject. Both must survive as the exact
        // same string.
        string[] destinations = ["https://EXAMPLE.org/uno?q=%22s%c3%ac%22&x=2#voce", "mailto:nome@example.org?subject=Prova%20%C3%A0"];
        // Since C# 5 the foreach variable is fresh on each iteration, so each registered lambda
        // keeps its own destination.
        foreach (var destination in destinations) test($"Destinazioni codificate: editor e nuovo eBiblos conservano la stringa {destination}", () =>
        {
            var source = AddressDocument(destination);
            var flow = WpfRichAdapter.Create(source);
            var link = ((WpfParagraph)flow.Blocks.FirstBlock).Inlines.OfType<Hyperlink>().Single();
            // Uri.OriginalString returns the string the Uri was built from, so this catches an
            // adapter that rebuilds the link from a normalized form.
            if (link.NavigateUri.OriginalString != destination) throw new Exception("URI riscritto o non reso.");
            var edited = WpfRichAdapter.Read(flow, source, source.Title, source.Author);
            if (MainWindow.PrepareLinkedEbiblosForSmokeTest(edited).Recovery.Document.Paragraphs[0].Runs[0].Link != destination) throw new Exception("Destinazione codificata persa.");
        });
        test("Destinazioni codificate: cambio esplicito non normalizza percentuali e maiuscole", () =>
        {
            var source = AddressDocument("https://example.org/old");
            var flow = WpfRichAdapter.Create(source);
            ((WpfParagraph)flow.Blocks.FirstBlock).Inlines.OfType<Hyperlink>().Single().NavigateUri = new Uri("https://EXAMPLE.org/uno?q=%22s%c3%ac%22&x=2#voce");
            if (WpfRichAdapter.Read(flow, source, source.Title, source.Author).Paragraphs[0].Runs[0].Link != "https://EXAMPLE.org/uno?q=%22s%c3%ac%22&x=2#voce") throw new Exception("Modifica riscritta.");
        });
        test("Destinazioni codificate: testo visibile senza Link resta inerte", () =>
        {
            var source = new DocumentContent("Testo", "", new[] { new Paragraph("https://EXAMPLE.org/uno?q=%22s%c3%ac%22&x=2#voce") });
            var flow = WpfRichAdapter.Create(source);
            // A paragraph whose text only looks like a URL must produce no Hyperlink in the editor
            // and no recovered link in the eBiblos copy.
            if (((WpfParagraph)flow.Blocks.FirstBlock).Inlines.OfType<Hyperlink>().Any()) throw new Exception("Collegamento dedotto dal testo.");
            if (MainWindow.PrepareLinkedEbiblosForSmokeTest(WpfRichAdapter.Read(flow, source, source.Title, source.Author)).Recovery.RecoveredLinks != 0) throw new Exception("Collegamento dedotto dal testo.");
        });
    }

    private static void RunFontSizeFidelityChecks(Action<string, Action> test)
    {
        // The sizes include values far below and far above common point sizes, to check that none
        // is clamped.
        foreach (double size in new[] { .5, 3, 250, 1000 })
        {
            var source = new DocumentContent("Prova dimensioni", "", new[] { new Paragraph("Testo") {
                Runs = new[] { new InlineSpan("Testo", new InlineFormatting(
                    false, false, false, null, size, null, "it-IT"), null, null, null) } } });
            // The encoded bytes and their decoded document are built when the checks are
            // registered, not when they run, and both checks for a size share them.
            var bytes = EbiblosFormattedDocumentWriter.Prepare(source).Bytes;
            var decoded = EbiblosTextRecovery.FromBytes(bytes, true).Document;
            test($"Dimensione originale {size}: no-op e modifica testo", () =>
            {
                var flow = WpfRichAdapter.Create(decoded);
                var run = ((WpfParagraph)flow.Blocks.FirstBlock).Inlines.OfType<Run>().Single();
                // WPF font sizes are in device-independent units of 1/96 inch, so points are
                // multiplied by 96/72. For example, 3 pt gives 4 and 1000 pt gives about 1333.33.
                if (run.FontSize != size * 96 / 72) throw new Exception("Dimensione visiva limitata.");
                var same = WpfRichAdapter.Read(flow, decoded, decoded.Title, decoded.Author);
                // Reading back an unchanged editor must reproduce the original bytes exactly.
                if (!MainWindow.PrepareEbiblosCopyForSmokeTest(bytes, same).Bytes.AsSpan().SequenceEqual(bytes)) throw new Exception("No-op altera i byte.");
                run.Text = "Testo nuovo città🙂";
                var changed = WpfRichAdapter.Read(flow, decoded, decoded.Title, decoded.Author);
                var result = MainWindow.PrepareEbiblosCopyForSmokeTest(bytes, changed);
                // A text change that includes an accented letter and an emoji must count as
                // exactly one changed fragment and keep the decoded point size.
                if (result.ChangedFragments != 1 || result.Recovery.Document.Paragraphs[0].Runs[0].Formatting.FontSize != size) throw new Exception("Modifica testo altera la misura originale.");
            });
            test($"Dimensione originale {size}: scelta esplicita di 6punti", () =>
            {
                var flow = WpfRichAdapter.Create(decoded);
                var run = ((WpfParagraph)flow.Blocks.FirstBlock).Inlines.OfType<Run>().Single();
                // A size of 8 in WPF units is 8 × 72 / 96 = 6 points, so Read must report 6.
                // Preparing the copy must then throw InvalidDataException, and returning from the
                // catch counts as a pass.
                run.FontSize = 8;
                var changed = WpfRichAdapter.Read(flow, decoded, decoded.Title, decoded.Author);
                if (changed.Paragraphs[0].Runs[0].Formatting.FontSize != 6) throw new Exception("La scelta di6punti è stata nascosta.");
                try { MainWindow.PrepareEbiblosCopyForSmokeTest(bytes, changed); }
                catch (InvalidDataException) { return; }
                // Reaching this line means the copy was prepared without the expected
                // InvalidDataException.
                throw new Exception("Cambio misura elude il writer rigoroso.");
            });
        }
    }

    private static void RunFormattedEbiblosChecks(Action<string, Action> test)
    {
        test("Nuovo eBiblos: enfasi e allineamento dall’editor", () => {
            var source = new DocumentContent("Titolo", "Autrice",
                new[] { new Paragraph("Testo proprio") { Formatting = new(
                        ParagraphAlignment.Center, 0, 0, 0, 0, 0, 1),
                    Runs = new[] { new InlineSpan("Testo proprio", new InlineFormatting(
                        true, true, false, null, 13.5, "#123456", "it-IT"), null, null, null) } } });
            // The document goes through the editor and back before the styled writer sees it, so
            // the round trip must keep bold, italic, size, color and language along with the
            // centered alignment.
            var read = WpfRichAdapter.Read(WpfRichAdapter.Create(source), source, source.Title, source.Author);
            var result = MainWindow.PrepareStyledEbiblosForSmokeTest(read);
            var p = result.Recovery.Document.Paragraphs.Single();
            if (p.Text != "Testo proprio" || p.Formatting.Alignment != ParagraphAlignment.Center ||
                p.Runs.Single().Formatting != source.Paragraphs[0].Runs.Single().Formatting)
                throw new Exception("Stili editor non conservati nel nuovo eBiblos.");
            // RequireCurrent runs on the read document and the writer result, and any exception it
            // throws fails the check.
            EbiblosFormattedDocumentWriter.RequireCurrent(read, result);
        });
        test("Nuovo eBiblos con stili: titolo strutturato resta escluso", () => {
            // A Heading1 paragraph with empty title and author must make the styled writer throw
            // InvalidDataException; returning from the catch is the passing path.
            var source = new DocumentContent("", "", new[] { new Paragraph("Capitolo",
                ParagraphStyle.Heading1) });
            var read = WpfRichAdapter.Read(WpfRichAdapter.Create(source),
                source, "", "");
            try { MainWindow.PrepareStyledEbiblosForSmokeTest(read); }
            catch (InvalidDataException) { return; }
            throw new Exception("Titolo nativo creato senza contrattoXMLHeaders.");
        });
    }

    /// <summary>
    /// Casts each number from 1 to 9 to ParagraphStyle. For example, n = 3 gives the paragraph
    /// "Sezione 3" with style (ParagraphStyle)3.
    /// </summary>
    private static DocumentContent SampleForHeadingLevels() => new(
        "Gerarchia propria", "Talbelix",
        Enumerable.Range(1, 9).Select(n => new Paragraph(
            $"Sezione {n}", (ParagraphStyle)n)).ToArray());
}
