/*
 * Registers smoke checks through the supplied callback. Each check builds its own native eBiblos
 * fixture, loads it into a WPF rich-text editor and applies one edit. It then reads the editor
 * back into the document model. The edited content and the fixture's bytes go to a MainWindow
 * copy-preparation entry point. That entry point must leave untouched bytes unchanged, count style
 * and text edits separately, or throw InvalidDataException for edits the native segmentation or
 * the nested path does not admit.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Markup;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Each body fails by throwing and passes by returning, including the early returns inside the
    /// catch blocks.
    /// </summary>
    private static void RunNativeInlineFormattingChecks(Action<string, Action> test)
    {
        test("Formattazione eBiblos: nessuna modifica conserva byte e contatori distinti", () =>
        {
            var (nativeBytes, model) = CreateSegmentedFixture();
            var (rich, _) = CreateEditorWithMiddleRun(model);
            // This is the baseline with no edit in the editor, so the read-back model differs from
            // the fixture only if reading itself alters it.
            var result = MainWindow.PrepareInlineFormattingEbiblosCopyForSmokeTest(
                nativeBytes,
                ReadSegmentedEditor(rich, model));
            // The result fails if any of the three conditions holds: a change is reported, a font
            // style is added, or the bytes differ at any position.
            if (MainWindow.HasEbiblosCopyChanges(result)
                || result.AddedFontStyles != 0
                || !result.Bytes.SequenceEqual(nativeBytes))
                throw new Exception("La copia invariata è stata normalizzata.");
        });

        test("Formattazione eBiblos: solo grassetto raggiunge il salvataggio senza contare testo", () =>
        {
            var (nativeBytes, model) = CreateSegmentedFixture();
            var (rich, keyboardRun) = CreateEditorWithMiddleRun(model);
            // Only the middle run is changed. The first and last runs keep the fixture's
            // formatting.
            keyboardRun.FontWeight = FontWeights.Bold;
            var edited = ReadSegmentedEditor(rich, model);
            AssertInlineFormattingCopy(nativeBytes, edited, 0, 1);
            // This catches a style written to formatting that the three runs share, which would
            // also alter the neighbouring runs.
            if (edited.Paragraphs[0].Runs[0].Formatting != model.Paragraphs[0].Runs[0].Formatting
                || edited.Paragraphs[0].Runs[2].Formatting != model.Paragraphs[0].Runs[2].Formatting)
                throw new Exception("Lo stile condiviso è stato applicato ad altri frammenti.");
        });

        test("Formattazione eBiblos: font colore lingua e dimensione conservati dal Run", () =>
        {
            var (nativeBytes, model) = CreateSegmentedFixture();
            var (rich, run) = CreateEditorWithMiddleRun(model);
            // Six properties change on one run, yet the expected counts stay 0 and 1, the same as
            // for a bold-only edit.
            run.FontStyle = FontStyles.Italic;
            run.TextDecorations = TextDecorations.Underline;
            run.FontFamily = new FontFamily("Calibri");
            run.FontSize = 18;
            run.Foreground = new SolidColorBrush(Color.FromRgb(0x12, 0x34, 0x56));
            run.Language = XmlLanguage.GetLanguage("en-US");
            var edited = ReadSegmentedEditor(rich, model);
            AssertInlineFormattingCopy(nativeBytes, edited, 0, 1);
        });

        test("Formattazione eBiblos: testo e stile compongono con contatori separati", () =>
        {
            var (nativeBytes, model) = CreateSegmentedFixture();
            var (rich, run) = CreateEditorWithMiddleRun(model);
            // The emoji is a surrogate pair. The added text and the bold are checked together and
            // expect 1 and 1.
            run.Text += " testo aggiunto 😀";
            run.FontWeight = FontWeights.Bold;
            AssertInlineFormattingCopy(nativeBytes, ReadSegmentedEditor(rich, model), 1, 1);
        });

        test("Formattazione eBiblos: selezione dell'intero Run deve conservare la segmentazione", () =>
        {
            var (nativeBytes, model) = CreateSegmentedFixture();
            var (rich, run) = CreateEditorWithMiddleRun(model);
            // The range covers exactly the run's content, so applying the value should keep the
            // three runs rather than split the middle one.
            new System.Windows.Documents.TextRange(run.ContentStart, run.ContentEnd)
                .ApplyPropertyValue(System.Windows.Documents.TextElement.FontWeightProperty, FontWeights.Bold);
            AssertInlineFormattingCopy(nativeBytes, ReadSegmentedEditor(rich, model), 0, 1);
        });

        test("Formattazione eBiblos: selezione parziale che divide il Run viene rifiutata", () =>
        {
            var (nativeBytes, model) = CreateSegmentedFixture();
            var (rich, run) = CreateEditorWithMiddleRun(model);
            // Positions 2 to 5 fall inside the run, so bolding them splits it. The null-forgiving
            // operator assumes the run's text reaches offset 5.
            var start = run.ContentStart.GetPositionAtOffset(2)!;
            var end = run.ContentStart.GetPositionAtOffset(5)!;
            new System.Windows.Documents.TextRange(start, end)
                .ApplyPropertyValue(System.Windows.Documents.TextElement.FontWeightProperty, FontWeights.Bold);
            var edited = ReadSegmentedEditor(rich, model);
            // With still three runs the split did not happen, and the rejection below would prove
            // nothing.
            if (edited.Paragraphs[0].Runs.Count == 3)
                throw new Exception("La selezione non ha prodotto il caso di suddivisione atteso.");
            // Only InvalidDataException counts as a pass. Any other exception propagates and fails
            // the test.
            try
            {
                MainWindow.PrepareInlineFormattingEbiblosCopyForSmokeTest(nativeBytes, edited);
            }
            catch (InvalidDataException)
            {
                return;
            }
            throw new Exception("Suddivisione dei frammenti nativi ammessa implicitamente.");
        });

        test("Formattazione eBiblos: percorso97 conserva il rifiuto del cambio stile", () =>
        {
            var (nativeBytes, model) = CreateSegmentedFixture();
            var (rich, run) = CreateEditorWithMiddleRun(model);
            run.FontWeight = FontWeights.Bold;
            try
            {
                // The nested preparation path gets the same bold edit but must reject it.
                MainWindow.PrepareNestedEbiblosCopyForSmokeTest(
                    nativeBytes,
                    ReadSegmentedEditor(rich, model));
            }
            catch (InvalidDataException)
            {
                return;
            }
            throw new Exception("Il vecchio profilo di testo ammette formattazione nuova.");
        });
        test("Formattazione eBiblos: Run collegato mantiene destinazione e forma dell'hyperlink", () =>
        {
            // Both spans share this formatting, so the first span differs from the second only by
            // its link.
            var link = new InlineFormatting(
                false,
                false,
                false,
                null,
                10d,
                null,
                null);
            // The percent-escapes, query and fragment make the exact comparison below fail if the
            // destination is decoded or re-encoded.
            const string destinazione = "https://example.org/Citt%C3%A0?q=%20%25#voce";
            var preservedText = new DocumentContent(
                string.Empty,
                string.Empty,
                [
                    new Talbelix.Documenti.Core.Paragraph("Link uguale", ParagraphStyle.Body)
                    {
                        Runs =
                        [
                            new InlineSpan("Link", link, null, null, destinazione),
                            new InlineSpan(" uguale", link)
                        ]
                    }
                ]);
            var recovery = MainWindow.PrepareLinkedEbiblosForSmokeTest(preservedText);
            // Each Single() call requires one paragraph holding one Hyperlink with one Run. Any
            // other shape throws and fails the test.
            var rich = WpfRichAdapter.Create(recovery.Recovery.Document);
            var runCollegato = rich.Blocks.OfType<System.Windows.Documents.Paragraph>().Single()
                .Inlines.OfType<Hyperlink>().Single()
                .Inlines.OfType<Run>().Single();
            runCollegato.FontWeight = FontWeights.Bold;
            var edited = ReadSegmentedEditor(rich, recovery.Recovery.Document);
            // The recovery bytes act as the native baseline, and the bold link run expects counts
            // 0 and 1.
            AssertInlineFormattingCopy(recovery.Bytes, edited, 0, 1);
            // An ordinal comparison against the original destination string.
            if (edited.Paragraphs[0].Runs[0].Link != destinazione)
                throw new Exception("Destinazione collegata modificata.");
        });

    }
}
