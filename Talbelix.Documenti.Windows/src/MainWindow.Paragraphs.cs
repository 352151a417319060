/*
 * Registers GUI smoke checks through a caller-supplied callback that takes a check name and a
 * body, where a body fails by throwing. Most checks build a fresh fixture of source bytes plus
 * parsed document, project it into a WPF flow document with WpfRichAdapter.Create, and edit that
 * flow or apply a tab-stop or geometry command to it. They then read it back with
 * ReadParagraphEditor or ReadRangeEditor and hand the original bytes and the edited document to a
 * MainWindow preparation method. Results are checked through counters, byte equality,
 * per-paragraph serialization, or an expected InvalidDataException, and no state is shared between
 * checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;

using Paragraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Paragraph-level checks: the fixture has at least three body paragraphs, and edits target
    /// index 1 so that indices 0 and 2 can act as untouched neighbours.
    /// </summary>
    private static void RunNativeParagraphFormattingChecks(
        Action<string, Action> test)
    {
        // A read-back with no edits must produce no reported changes, add zero paragraph styles
        // and return bytes identical to the source, so opening and saving alone never rewrites the
        // file.
        test("Paragrafi nativi: apertura invariata conserva byte e tutti i contatori",
            () =>
            {
                var source = CreateParagraphFormattingFixture(tabs: false);
                var flow = WpfRichAdapter.Create(source.Document);
                var copy = MainWindow.PrepareParagraphFormattingEbiblosCopyForSmokeTest(
                    source.Bytes,
                    ReadParagraphEditor(flow, source.Document));
                // Any one of the three conditions fails the check; the byte comparison catches
                // normalisation that the change counters might not report.
                if (MainWindow.HasEbiblosCopyChanges(copy)
                    || copy.AddedParagraphStyles != 0
                    || !copy.Bytes.AsSpan().SequenceEqual(source.Bytes))
                    throw new Exception("La copia invariata viene normalizzata.");
            });
        test("Paragrafi nativi: allineamento del solo paragrafo centrale", () =>
        {
            var source = CreateParagraphFormattingFixture(tabs: false);
            var flow = WpfRichAdapter.Create(source.Document);
            // Only the middle paragraph's alignment changes, through the WPF property, as a user
            // edit would.
            flow.Blocks.OfType<Paragraph>().ElementAt(1).TextAlignment =
                TextAlignment.Right;
            var edited = ReadParagraphEditor(flow, source.Document);
            AssertParagraphFormattingCopy(source.Bytes, edited, 0, 0);
            // Serialized neighbours must match the source exactly, so a style shared with
            // paragraph 1 must not be altered in place, which would leak the new alignment to
            // paragraphs 0 and 2.
            if (SerializeParagraphDocument(edited.Paragraphs[0])
                != SerializeParagraphDocument(source.Document.Paragraphs[0])
                || SerializeParagraphDocument(edited.Paragraphs[2])
                != SerializeParagraphDocument(source.Document.Paragraphs[2]))
                throw new Exception("Stile condiviso cambiato negli altri paragrafi.");
        });
        test("Paragrafi nativi: rientri e spaziature dalla selezione editor", () =>
        {
            var source = CreateParagraphFormattingFixture(tabs: false);
            var flow = WpfRichAdapter.Create(source.Document);
            var paragraph = flow.Blocks.OfType<Paragraph>().ElementAt(1);
            // Applies explicit geometry to the middle paragraph's content range through the
            // adapter command instead of WPF properties, passing title and author through
            // unchanged.
            var content = WpfRichAdapter.ApplyParagraphGeometryToCopy(
                flow,
                source.Document,
                source.Document.Title,
                source.Document.Author,
                paragraph.ContentStart,
                paragraph.ContentEnd,
                new ParagraphFormatting(
                    ParagraphAlignment.Left,
                    36d,
                    12d,
                    -6d,
                    3d,
                    9d,
                    1d,
                    false,
                    ListKind.None,
                    0,
                    null));
            AssertParagraphFormattingCopy(source.Bytes, content, 0, 0);
        });
        test("Paragrafi nativi: azzeramento esplicito della geometria", () =>
        {
            var source = CreateParagraphFormattingFixture(tabs: false);
            var flow = WpfRichAdapter.Create(source.Document);
            var paragraph = flow.Blocks.OfType<Paragraph>().ElementAt(1);
            // Zero margin and zero first-line indent are set explicitly, so the copy must accept a
            // geometry reset and not treat zero as "unset".
            paragraph.Margin = new Thickness(0);
            paragraph.TextIndent = 0;
            var edited = ReadParagraphEditor(flow, source.Document);
            AssertParagraphFormattingCopy(source.Bytes, edited, 0, 0);
        });
        test("Tabulazioni: comando applica posizioni allineamento e riempimento alla selezione",
            () =>
            {
                var source = CreateParagraphFormattingFixture(tabs: false);
                var flow = WpfRichAdapter.Create(source.Document);
                var paragraph = flow.Blocks.OfType<Paragraph>().ElementAt(1);
                // Two stops: one at position 0 with no leader, and a centred dotted stop at 72, to
                // exercise alignment and leader together.
                var tabs = new[]
                {
                    new ParagraphTabStop(0, TabStopAlignment.Left, TabStopLeader.None),
                    new ParagraphTabStop(
                        72, TabStopAlignment.Center, TabStopLeader.Dots)
                };
                var content = WpfParagraphTabStopEditing.Apply(
                    flow,
                    source.Document,
                    paragraph.ContentStart,
                    paragraph.ContentEnd,
                    tabs);
                AssertParagraphFormattingCopy(source.Bytes, content, 0, 0);
                // Re-projecting the result through a fresh adapter and reading it back must
                // serialize identically, which proves the tab stops survive the adapter in both
                // directions; paragraph 0 must also stay untouched.
                var readback = ReadParagraphEditor(
                    WpfRichAdapter.Create(content), content);
                if (SerializeParagraphDocument(readback) != SerializeParagraphDocument(content)
                    || SerializeParagraphDocument(content.Paragraphs[0])
                    != SerializeParagraphDocument(source.Document.Paragraphs[0]))
                    throw new Exception("Tabulazioni o selezione perse nell'adapter.");
            });
        test("Tabulazioni: svuotare rimuove entrambi i metadati dal solo paragrafo scelto",
            () =>
            {
                // The tabs: true fixture gives paragraph 0 detailed tab stops, which the final
                // condition relies on.
                var source = CreateParagraphFormattingFixture(tabs: true);
                var flow = WpfRichAdapter.Create(source.Document);
                var paragraph = flow.Blocks.OfType<Paragraph>().ElementAt(1);
                var edited = WpfParagraphTabStopEditing.Apply(
                    flow,
                    source.Document,
                    paragraph.ContentStart,
                    paragraph.ContentEnd,
                    Array.Empty<ParagraphTabStop>());
                AssertParagraphFormattingCopy(source.Bytes, edited, 0, 0);
                var formatting = edited.Paragraphs[1].Formatting;
                // Clearing must leave Formatting present but both TabStops and DetailedTabStops
                // null on paragraph 1, while paragraph 0 keeps DetailedTabStops, so the clear is
                // complete and local.
                if (formatting is null
                    || formatting.TabStops is not null
                    || formatting.DetailedTabStops is not null
                    || edited.Paragraphs[0].Formatting
                        .DetailedTabStops is null)
                    throw new Exception("Azzeramento non locale o incompleto.");
            });
        test("Tabulazioni: bozza ordinata indipendente e posizioni duplicate rifiutate",
            () =>
            {
                var original = new[]
                {
                    new ParagraphTabStop(
                        72, TabStopAlignment.Left, TabStopLeader.None)
                };
                // Index -1 is used here to insert. Inserting 36 into [72] must yield a new
                // two-item list ordered [36, 72], and the original array must still hold only 72,
                // so Put returns a fresh draft and leaves its input as it was.
                var inserted = WpfParagraphTabStopEditing.Put(
                    original, -1,
                    new ParagraphTabStop(
                        36, TabStopAlignment.Left, TabStopLeader.None));
                if (original.Length != 1 || original[0].Position != 72
                    || inserted.Count != 2 || inserted[0].Position != 36)
                    throw new Exception("La bozza muta gli input o perde l'ordine.");
                try
                {
                    // Inserting a second stop at 36 must throw InvalidDataException; the plain
                    // Exception below is not caught by that handler, so it escapes and fails the
                    // check if Put accepts the duplicate.
                    WpfParagraphTabStopEditing.Put(
                        inserted, -1,
                        new ParagraphTabStop(
                            36, TabStopAlignment.Left, TabStopLeader.None));
                    throw new Exception("Posizioni duplicate ammesse.");
                }
                catch (InvalidDataException) { }
            });
        test("Tabulazioni: selezione della cella conserva il corpo", () =>
        {
            var source = CreateParagraphFormattingFixture(tabs: false);
            // A one-row, one-cell table whose cell holds the body's first paragraph, so a
            // selection inside the cell shares content with a body paragraph.
            var table = new DocumentTable(
                "tabella-prova", 1,
                new[]
                {
                    new DocumentTableRow(new[]
                    {
                        new DocumentTableCell(
                            new[] { source.Document.Paragraphs[0] }, 1)
                    })
                },
                null,
                false);
            // Record with-expression: a copy of the document that differs only in its Tables.
            var withTable = source.Document with
            {
                Tables = new[] { table }
            };
            var flow = WpfRichAdapter.Create(withTable);
            // Single() requires exactly one table in the flow and exactly one paragraph in its
            // first cell; otherwise it throws and the check fails.
            var paragraph = flow.Blocks.OfType<Table>().Single()
                .RowGroups[0].Rows[0].Cells[0].Blocks
                .OfType<Paragraph>().Single();
            var content = WpfParagraphTabStopEditing.Apply(
                flow,
                withTable,
                paragraph.ContentStart,
                paragraph.ContentEnd,
                new[]
                {
                    new ParagraphTabStop(
                        48d, TabStopAlignment.Left, TabStopLeader.None)
                });
            // Body paragraphs must serialize unchanged while the cell paragraph gains exactly one
            // stop at 48; a null TabStops throws there and also fails the check.
            if (SerializeParagraphDocument(content.Paragraphs)
                    != SerializeParagraphDocument(withTable.Paragraphs)
                || content.Tables[0].Rows[0].Cells[0].Paragraphs[0].Formatting
                    .TabStops!.Single() != 48)
                throw new Exception("La selezione delle celle cambia il corpo.");
        });
        test("Paragrafi nativi: testo font e paragrafo compongono con contatori distinti",
            () =>
            {
                var source = CreateParagraphFormattingFixture(tabs: false);
                var flow = WpfRichAdapter.Create(source.Document);
                var paragraph = flow.Blocks.OfType<Paragraph>().ElementAt(1);
                // Combines a paragraph alignment change with text and font edits in the same
                // paragraph, so the two expected counts become 1 and 1 instead of 0 and 0.
                paragraph.TextAlignment = TextAlignment.Justify;
                var run = paragraph.Inlines.OfType<Run>().First();
                // Appended text includes an accented letter and an emoji stored as a UTF-16
                // surrogate pair, so text encoding and length handling are exercised alongside
                // formatting.
                run.Text += " città 😀";
                run.FontWeight = System.Windows.FontWeights.Bold;
                var edited = ReadParagraphEditor(flow, source.Document);
                AssertParagraphFormattingCopy(source.Bytes, edited, 1, 1);
            });
        test("Paragrafi nativi: percorso98 conserva il rifiuto dell'allineamento modificato",
            () =>
            {
                var source = CreateParagraphFormattingFixture(tabs: false);
                var flow = WpfRichAdapter.Create(source.Document);
                flow.Blocks.OfType<Paragraph>().ElementAt(1).TextAlignment =
                    TextAlignment.Left;
                var edited = ReadParagraphEditor(flow, source.Document);
                try
                {
                    // The inline-formatting preparation must still reject a modified alignment
                    // with InvalidDataException; if it returns, the plain Exception fails the
                    // check.
                    MainWindow.PrepareInlineFormattingEbiblosCopyForSmokeTest(
                        source.Bytes, edited);
                    throw new Exception(
                        "Il vecchio percorso ha ampliato l'ammissione.");
                }
                catch (InvalidDataException) { }
            });
    }

    /// <summary>
    /// Range-level checks on a single-paragraph fixture, optionally hyperlinked, where bolding the
    /// middle word splits one source fragment.
    /// </summary>
    private static void RunNativeRangeFormattingChecks(Action<string, Action> test)
    {
        test("Intervalli nativi: parola in grassetto diventa tre record senza cambiare testo",
            () =>
            {
                var source = CreateRangeFixture(linked: false);
                // Snapshot of the source bytes, taken so that the check can later detect any
                // in-place mutation of source.Bytes by the preparation.
                var bytes = source.Bytes.ToArray();
                var flow = WpfRichAdapter.Create(source.Document);
                var paragraph = SingleParagraph(flow);
                BoldMiddleWord(paragraph);
                var edited = ReadRangeEditor(flow, source.Document);
                var rewrite = MainWindow.PrepareRangeFormattingEbiblosCopyForSmokeTest(
                    source.Bytes, edited);
                // Splitting one fragment around a word gives three records, so two are added: one
                // split fragment, one changed range and zero changed fragments. The paragraph text
                // must stay the same, and the input bytes must match the snapshot.
                if (rewrite.ChangedFormattingRanges != 1
                    || rewrite.SplitSourceFragments != 1
                    || rewrite.AddedNativeTextRecords != 2
                    || rewrite.ChangedFragments != 0
                    || !MainWindow.HasEbiblosCopyChanges(rewrite)
                    || rewrite.CanonicalDocument.Paragraphs[0].Text
                        != source.Document.Paragraphs[0].Text
                    || !source.Bytes.AsSpan().SequenceEqual(bytes))
                    throw new Exception(
                        "Testo o contatori degli intervalli errati.");
                // Revalidates the prepared result against the edited document; the later checks
                // show it throws InvalidDataException when either the document or the prepared
                // bytes have changed.
                EbiblosRangeFormattingSourceWriter.RequireCurrent(
                    edited, rewrite);
            });
        test("Intervalli nativi: suddivisione di un hyperlink conserva destinazione esatta",
            () =>
            {
                var source = CreateRangeFixture(linked: true);
                var flow = WpfRichAdapter.Create(source.Document);
                var paragraph = SingleParagraph(flow);
                BoldMiddleWord(paragraph);
                var rewrite = MainWindow.PrepareRangeFormattingEbiblosCopyForSmokeTest(
                    source.Bytes,
                    ReadRangeEditor(flow, source.Document));
                // Every run produced by the split must keep the first run's exact link, and
                // recovery must report three links, one per piece of the split.
                var expected = source.Document.Paragraphs[0].Runs[0].Link;
                if (rewrite.CanonicalDocument.Paragraphs[0].Runs.Any(
                        r => r.Link != expected)
                    || rewrite.Recovery.RecoveredLinks != 3)
                    throw new Exception(
                        "Destinazione del collegamento persa durante il taglio.");
            });
        test("Intervalli nativi: allineamento e bibliografia si compongono con la selezione",
            () =>
            {
                var source = CreateRangeFixture(linked: false);
                var flow = WpfRichAdapter.Create(source.Document);
                var paragraph = SingleParagraph(flow);
                paragraph.TextAlignment = TextAlignment.Center;
                BoldMiddleWord(paragraph);
                // A title edit is added on top of the alignment and bold edits, so three
                // independent kinds of change must each be counted once in the same rewrite.
                var edited = ReadRangeEditor(flow, source.Document) with
                {
                    Title = "Titolo aggiornato"
                };
                var rewrite = MainWindow.PrepareRangeFormattingEbiblosCopyForSmokeTest(
                    source.Bytes, edited);
                if (rewrite.ChangedParagraphs != 1
                    || rewrite.ChangedBibliographicFields != 1
                    || rewrite.ChangedFormattingRanges != 1
                    || rewrite.CanonicalDocument.Title != edited.Title
                    || rewrite.CanonicalDocument.Paragraphs[0].Formatting
                        .Alignment != ParagraphAlignment.Center)
                    throw new Exception(
                        "Le modifiche indipendenti non compongono.");
            });
        test("Intervalli nativi: solo raggruppamento senza modifiche conserva i byte",
            () =>
            {
                var source = CreateRangeFixture(linked: false);
                var paragraph = source.Document.Paragraphs[0];
                var run = paragraph.Runs[0];
                // Builds a document in which the single run is split into two runs that copy all
                // of its attributes, without using the adapter, to model regrouping with no real
                // formatting change.
                var split = source.Document with
                {
                    Paragraphs = new[]
                    {
                        paragraph with
                        {
                            Runs = new[]
                            {
                                run with { Text = "prima " },
                                run with { Text = "parola dopo" }
                            }
                        }
                    }
                };
                var rewrite = MainWindow.PrepareRangeFormattingEbiblosCopyForSmokeTest(
                    source.Bytes, split);
                // Regrouping alone must report no changes, split nothing, add no records and
                // return the source bytes unchanged, so the file does not grow.
                if (MainWindow.HasEbiblosCopyChanges(rewrite)
                    || rewrite.SplitSourceFragments != 0
                    || rewrite.AddedNativeTextRecords != 0
                    || !rewrite.Bytes.AsSpan().SequenceEqual(source.Bytes))
                    throw new Exception(
                        "Suddivisione fisica innocua causa crescita del file.");
            });
        test("Intervalli nativi: testo cambiato insieme alla segmentazione viene rifiutato",
            () =>
            {
                var source = CreateRangeFixture(linked: false);
                var flow = WpfRichAdapter.Create(source.Document);
                BoldMiddleWord(SingleParagraph(flow));
                // Adding a run after the bold split changes the text as well as the segmentation;
                // preparation must reject that combination.
                SingleParagraph(flow).Inlines.Add(new Run("!"));
                ExpectInvalidData(() =>
                    MainWindow.PrepareRangeFormattingEbiblosCopyForSmokeTest(
                        source.Bytes,
                        ReadRangeEditor(flow, source.Document)));
            });
        test("Intervalli nativi: input cambiato dopo la preparazione blocca il salvataggio",
            () =>
            {
                var source = CreateRangeFixture(linked: false);
                var flow = WpfRichAdapter.Create(source.Document);
                var paragraph = SingleParagraph(flow);
                BoldMiddleWord(paragraph);
                var edited = ReadRangeEditor(flow, source.Document);
                var result = MainWindow.PrepareRangeFormattingEbiblosCopyForSmokeTest(
                    source.Bytes, edited);
                // A document that differs after preparation, here only in its title, must block
                // the save through RequireCurrent.
                ExpectInvalidData(() =>
                    EbiblosRangeFormattingSourceWriter.RequireCurrent(
                        edited with { Title = "Altro" }, result));
            });
        test("Intervalli nativi: byte della preparazione modificati vengono rifiutati",
            () =>
            {
                var source = CreateRangeFixture(linked: false);
                var flow = WpfRichAdapter.Create(source.Document);
                var paragraph = SingleParagraph(flow);
                BoldMiddleWord(paragraph);
                var edited = ReadRangeEditor(flow, source.Document);
                var result = MainWindow.PrepareRangeFormattingEbiblosCopyForSmokeTest(
                    source.Bytes, edited);
                // Flips the lowest bit of the last prepared byte in place, so the result no longer
                // matches what preparation produced and RequireCurrent must reject it.
                result.Bytes[^1] ^= 1;
                ExpectInvalidData(() =>
                    EbiblosRangeFormattingSourceWriter.RequireCurrent(
                        edited, result));
            });
        test("Intervalli nativi: il percorso99 conserva il rifiuto del nuovo raggruppamento",
            () =>
            {
                var source = CreateRangeFixture(linked: false);
                var flow = WpfRichAdapter.Create(source.Document);
                var paragraph = SingleParagraph(flow);
                BoldMiddleWord(paragraph);
                var edited = ReadRangeEditor(flow, source.Document);
                // The paragraph-formatting preparation must still reject the new range regrouping
                // instead of accepting it as a paragraph edit.
                ExpectInvalidData(() =>
                    MainWindow.PrepareParagraphFormattingEbiblosCopyForSmokeTest(
                        source.Bytes,
                        edited));
            });
    }
}
