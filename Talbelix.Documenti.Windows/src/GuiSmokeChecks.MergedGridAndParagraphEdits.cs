/*
 * Registers regression checks with a caller-supplied test callback, where each check takes a title
 * and an action that throws on failure. Each check builds a small table or an eBiblos fixture,
 * runs one editing or copy-preparation step, then compares counts, texts, record numbers or byte
 * ranges against fixed expected values. The table checks go through StructureEditingModel and read
 * the resulting geometry back with DocumentTableLayout. The eBiblos checks follow one order:
 * decode the fixture, build a WPF flow from it, edit the flow, read it back into a document,
 * prepare the copy, then run the RequireCurrent guard. Several checks also assert afterwards that
 * the input model is unchanged.
 */
using System.IO;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;
using Talbelix.Documenti.Core.Export;
using Run = System.Windows.Documents.Run;
using WpfParagraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

// Isolated regression checks for the optional GUI smoke mode.
internal static partial class GuiSmokeChecks
{
    // Merged-grid editing: removal, insertion, merge and split.
    private static void RunMergedGridChecks(Action<string, Action> test)
    {
        test("Griglia unita: stessa trasformazione e anteprima delle celle rimosse", () =>
        {
            // A merged cell spanning both rows loses the removed row; the
            // cell beside it in that row is reported as removed and the
            // source model is left untouched.
            var source = DocumentContent.FromText("Corpo") with
            {
                Tables =
                [
                    new DocumentTable(
                        "tabella",
                        1,
                        [
                            new DocumentTableRow(
                            [
                                SpanningCell("Unita", 2, 2),
                                SpanningCell("Da rimuovere"),
                            ]),
                            new DocumentTableRow([SpanningCell("Destra")]),
                        ]),
                ],
            };
            // Removing row 0 leaves the merge one row shorter. The removed row's other cell is the
            // one reported in change.RemovedCells, at column index 2 because the merge covers
            // columns 0 and 1.
            var edited = StructureEditingModel.EditTableGrid(
                source, "tabella", "remove-row", 0, true, out var change);
            // FindAnchor takes row then column and returns the cell that covers that slot, whether
            // the slot is the cell's own origin or is covered by a span.
            var anchor = DocumentTableLayout.Analyze(edited.Tables[0]).FindAnchor(0, 0);
            // The last condition requires the source table to keep both rows, so the edit must
            // produce new content and leave its input alone.
            if (anchor.Cell.Paragraphs[0].Text != "Unita"
                || anchor.Cell.RowSpan != 1
                || anchor.Cell.ColumnSpan != 2
                || change.RemovedCells.Single().ColumnIndex != 2
                || change.RemovedCells.Single().Cell.Paragraphs[0].Text != "Da rimuovere"
                || source.Tables[0].Rows.Count != 2)
            {
                throw new Exception("Piano o contenuti incoerenti.");
            }
        });

        // The second row is empty because both of its slots are covered by the 2×2 merge. The new
        // column must still produce a real cell in that covered row.
        test("Griglia unita: aggiunta colonna nelle righe già coperte", () =>
        {
            // Columns keep rectangular rows; an added column is
            // an explicit empty spacer, independent of its visual merges.
            var content = DocumentContent.FromText("Corpo") with
            {
                Tables =
                [
                    new DocumentTable(
                        "tabella",
                        1,
                        [
                            new DocumentTableRow(
                            [
                                new DocumentTableCell(
                                    [new Paragraph("Unita")],
                                    ColumnSpan: 2) { RowSpan = 2 },
                            ]),
                            new DocumentTableRow([]),
                        ]),
                ],
            };

            // With index 0, add-column is expected to place the new empty cell at column 2, beside
            // the merge. In the insert-column check further down, index 0 puts the empty cell at
            // column 0 instead.
            var edited = StructureEditingModel.EditTableGrid(
                content,
                "tabella",
                "add-column",
                0,
                true);
            var layout = DocumentTableLayout.Analyze(edited.Tables[0]);
            // Reading the layout at row 1, column 0 must still find the merge, and row 1, column 2
            // must find an empty cell. So both rows, including the fully covered one, gain exactly
            // one slot: 2 columns plus 1 gives ColumnCount 3.
            if (layout.ColumnCount != 3
                || layout.RowCount != 2
                || layout.FindAnchor(1, 0).Cell.Paragraphs[0].Text != "Unita"
                || layout.FindAnchor(1, 2).Cell.Paragraphs[0].Text != string.Empty)
            {
                throw new Exception("Copertura o celle vuote incoerenti.");
            }
        });

        test("Griglia unita: inserimento riga interna estende la copertura", () =>
        {
            // Inserting a physical row inside a covered area grows the
            // merged cell by one row and adds no separate cell.
            var content = DocumentContent.FromText("Corpo") with
            {
                Tables =
                [
                    new DocumentTable(
                        "tabella",
                        1,
                        [
                            new DocumentTableRow(
                            [
                                new DocumentTableCell(
                                    [new Paragraph("Unita")],
                                    ColumnSpan: 2) { RowSpan = 2 },
                            ]),
                            new DocumentTableRow([]),
                        ]),
                ],
            };
            // Inserting at row 1 falls inside the two covered rows. The expected result has three
            // rows and still a single anchor, with one resized cell and nothing removed, so the
            // merge now spans rows 0 to 2.
            var edited = StructureEditingModel.EditTableGrid(
                content, "tabella", "insert-row", 1, true, out var change);
            var layout = DocumentTableLayout.Analyze(edited.Tables[0]);
            // Reading row 1, column 1 must return the merged text, which confirms that the
            // inserted row is covered rather than filled with its own cells.
            if (layout.RowCount != 3
                || layout.Anchors.Count != 1
                || change.ResizedCells != 1
                || change.RemovedCells.Count != 0
                || layout.FindAnchor(1, 1).Cell.Paragraphs[0].Text != "Unita")
            {
                throw new Exception("Inserimento o copertura incoerenti.");
            }
        });

        test("Griglia unita: inserimento colonna iniziale conserva sorgente", () =>
        {
            var source = DocumentContent.FromText("Corpo") with
            {
                Tables =
                [
                    new DocumentTable(
                        "tabella",
                        1,
                        [
                            new DocumentTableRow(
                            [
                                new DocumentTableCell(
                                    [new Paragraph("Originale")],
                                    ColumnSpan: 2),
                            ]),
                        ]),
                ],
            };

            // Inserting at column 0 is expected to shift the two-column cell right, so it covers
            // columns 1 and 2, and to put a new empty cell at column 0.
            var edited = StructureEditingModel.EditTableGrid(
                source,
                "tabella",
                "insert-column",
                0,
                true);
            var layout = DocumentTableLayout.Analyze(edited.Tables[0]);
            // The source row must still hold one cell afterwards. This confirms the insertion left
            // the input content untouched.
            if (layout.ColumnCount != 3
                || layout.FindAnchor(0, 0).Cell.Paragraphs[0].Text != string.Empty
                || layout.FindAnchor(0, 1).Cell.Paragraphs[0].Text != "Originale"
                || source.Tables[0].Rows[0].Cells.Count != 1)
            {
                throw new Exception("Inserimento o sorgente incoerenti.");
            }
        });

        test("Griglia: unione selettiva conserva ordine e divide senza duplicare", () =>
        {
            // The four cells of a 2×2 grid merge in reading order; splitting
            // restores four distinct cells and fills the area exactly.
            var content = DocumentContent.FromText("Corpo") with
            {
                Tables =
                [
                    new DocumentTable(
                        "tabella",
                        1,
                        [
                            new DocumentTableRow([SimpleCell("A"), SimpleCell("B")]),
                            new DocumentTableRow([SimpleCell("C"), SimpleCell("D")]),
                        ]),
                ],
            };
            // The four coordinate arguments select the whole 2×2 grid. The merge is expected to
            // gather the paragraphs of all four cells into the surviving cell in reading order: A,
            // B, C, D.
            var merged = StructureEditingModel.MergeTableCells(content, "tabella", 0, 0, 2, 2, out var mergeChange);
            // The split addresses row 1, column 1, which lies inside the merged area rather than
            // at its origin.
            var split = StructureEditingModel.SplitTableCell(
                merged, "tabella", 1, 1, out var splitChange);
            var layout = DocumentTableLayout.Analyze(split.Tables[0]);
            // Four anchors after the split, with three added empty cells, means the anchor keeps
            // the merged content and the other three slots start empty. The last condition checks
            // that the original content still has two cells in row 0.
            if (!mergeChange.Table.Rows[0].Cells[0].Paragraphs.Select(p => p.Text).SequenceEqual(["A", "B", "C", "D"])
                || splitChange.AddedEmptyCells != 3 || layout.Anchors.Count != 4
                || content.Tables[0].Rows[0].Cells.Count != 2)
            {
                throw new Exception("Contenuti o geometria incoerenti.");
            }
        });

        // DescribeCellMerge is expected to put the content policy into the preview text, which is
        // matched with an ordinal comparison, so wording and accents must match exactly.
        test("Griglia: anteprima divisione dichiara posizione dei contenuti", () =>
        {
            // In reading order the original text lands in the anchor; the
            // split preview must say so rather than promise "empty cells".
            var before = new DocumentTable(
                "t", 0,
                [new DocumentTableRow([new DocumentTableCell([new Paragraph("A")], 2)])]);
            var message = StructureEditingModel.DescribeCellMerge(
                DocumentTableCellMerge.Split(before, 0, 1));
            if (!message.Contains("soltanto nella cella in alto a sinistra", StringComparison.Ordinal))
            {
                throw new Exception("Politica dei contenuti assente.");
            }
        });
    }

    /// <summary>
    /// Checks that inserting or removing a paragraph in the middle of an eBiblos document keeps the
    /// untouched trailing records byte for byte. They also check that the prepared result is
    /// refused once the edited document or its prefix no longer matches.
    /// </summary>
    private static void RunMiddleParagraphChecks(Action<string, Action> test)
    {
        test("Paragrafi interni: il nuovo blocco WPF sposta il suffisso senza cambiarne i byte", () =>
        {
            var importSource = EbiblosFormattedFixture();
            var document = EbiblosTextRecovery.FromBytes(
                importSource, true).Document;
            var flow = WpfRichAdapter.Create(document);
            // The inserted text mixes accented letters with a character outside the Basic
            // Multilingual Plane. This means the new native record must carry multi-byte text.
            InsertParagraph(flow, document, 1, "Centro città á 😀");
            var edited = ReadInsertedFlow(flow, document);

            var result = MainWindow.PrepareMiddleParagraphEbiblosCopyForSmokeTest(importSource, edited);
            // RequireCurrent must accept the pair it was prepared from. The third check in this
            // group shows it refusing a later edit.
            EbiblosMiddleParagraphSourceWriter.RequireCurrent(edited, result);

            // Source record 5 lies after the insertion point, so one inserted native text record
            // shifts it to output record 5 + 1 = 6.
            var preserved = result.PreservedRecords.Single(p => p.SourceRecordNumber == 5);
            // The bytes from each suffix offset to the end of its buffer must be identical, so
            // everything after the edited area is copied without change.
            var sourceSuffix = importSource.AsSpan(result.PreservedSuffixSourceOffset);
            var outputSuffix = result.Bytes.AsSpan(result.PreservedSuffixOutputOffset);
            if (result.MiddleInsertedParagraphs != 1
                || result.OperationStartParagraph != 1
                || result.InsertedNativeTextRecords != 1
                || preserved.OutputRecordNumber != 6
                || !sourceSuffix.SequenceEqual(outputSuffix)
                || !MainWindow.HasEbiblosCopyChanges(result))
            {
                throw new Exception("Suffisso o posizione del paragrafo aggiunto non conservati.");
            }
        });

        // Removing the first WPF block is expected to drop exactly two native text records.
        test("Paragrafi interni: rimuovere il primo blocco WPF elimina esattamente i suoi due record nativi", () =>
        {
            var importSource = EbiblosFormattedFixture();
            var document = EbiblosTextRecovery.FromBytes(
                importSource, true).Document;
            var flow = WpfRichAdapter.Create(document);
            flow.Blocks.Remove(flow.Blocks.FirstBlock);
            var edited = ReadInsertedFlow(flow, document);

            var result = MainWindow.PrepareMiddleParagraphEbiblosCopyForSmokeTest(importSource, edited);
            EbiblosMiddleParagraphSourceWriter.RequireCurrent(edited, result);

            // With two records removed, source record 5 becomes output record 5 − 2 = 3. The old
            // second paragraph must now come first in the canonical document.
            var preserved = result.PreservedRecords.Single(p => p.SourceRecordNumber == 5);
            if (result.MiddleRemovedParagraphs != 1
                || result.RemovedNativeTextRecords != 2
                || result.OperationStartParagraph != 0
                || preserved.OutputRecordNumber != 3
                || result.CanonicalDocument.Paragraphs[0].Text != document.Paragraphs[1].Text)
            {
                throw new Exception("Il taglio iniziale perde la corrispondenza dei record del suffisso.");
            }
        });

        // Both rejections reuse one flow. The prefix edit is applied on top of the earlier change
        // to the inserted paragraph.
        test("Paragrafi interni: la modifica successiva e il prefisso alterato bloccano il risultato preparato", () =>
        {
            var importSource = EbiblosFormattedFixture();
            var document = EbiblosTextRecovery.FromBytes(
                importSource, true).Document;
            var flow = WpfRichAdapter.Create(document);
            InsertParagraph(flow, document, 1, "Centro");
            var prepared = ReadInsertedFlow(flow, document);
            var result = MainWindow.PrepareMiddleParagraphEbiblosCopyForSmokeTest(importSource, prepared);
            EbiblosMiddleParagraphSourceWriter.RequireCurrent(prepared, result);

            // Block 1 is the paragraph inserted above. Changing its text after preparation makes
            // the prepared result no longer match the document read afterwards.
            flow.Blocks.OfType<WpfParagraph>().ElementAt(1).Inlines.OfType<Run>().First().Text =
                "Centro successivo";
            var later = ReadInsertedFlow(flow, document);
            ExpectStaleOperationRejected(() =>
                EbiblosMiddleParagraphSourceWriter.RequireCurrent(later, result));

            // Changing the first paragraph alters content before the insertion point. Here
            // preparation itself, not just the later guard, is expected to reject the document.
            flow.Blocks.OfType<WpfParagraph>().First().Inlines.OfType<Run>().First().Text =
                "Prefisso cambiato";
            var prefixChanged = ReadInsertedFlow(flow, document);
            ExpectStaleOperationRejected(() =>
                MainWindow.PrepareMiddleParagraphEbiblosCopyForSmokeTest(importSource, prefixChanged));
        });
    }

    // Cross-payload range formatting through the GUI: the formatted
    // content goes through the multi-payload copy preparation.
    private static void RunMultiPayloadFormattingChecks(Action<string, Action> test)
    {
        // Bolding one word of the middle paragraph must keep all three paragraphs with their
        // original texts. The expected counters are one expanded source record, two normalization
        // records and two native text records. The expected total of 4 equals the two kinds of
        // added records summed.
        test("Paragrafi multipli eBiblos: selezione nel paragrafo centrale conserva tutti i paragrafi", () =>
        {
            var (bytes, document) = CollapsedEbiblosFixture();
            var flow = WpfRichAdapter.Create(document);
            BoldSecondParagraphWord(flow);

            var edited = ReadBoldFlow(flow, document);
            var result = MainWindow.PrepareMultiPayloadEbiblosCopyForSmokeTest(bytes, edited);

            if (!MainWindow.HasEbiblosCopyChanges(result)
                || result.CanonicalDocument.Paragraphs.Count != 3
                || !result.CanonicalDocument.Paragraphs.Select(p => p.Text)
                    .SequenceEqual(document.Paragraphs.Select(p => p.Text))
                || result.ExpandedSourceRecords != 1
                || result.AddedNormalizationRecords != 2
                || result.AddedNativeTextRecords != 2
                || result.TotalAddedNativeTextRecords != 4)
            {
                throw new Exception(
                    "Paragrafi o contatori distinti non conservati.");
            }

            // The recalculation guard accepts exactly this source/result pair.
            EbiblosMultiPayloadRangeFormattingSourceWriter.RequireCurrent(
                edited, result);
        });

        // Reading the flow back without any edit must yield no changes. The output bytes must
        // equal the input and no source record may be expanded.
        test("Paragrafi multipli eBiblos: nessuna modifica conserva il file originale", () =>
        {
            var (bytes, document) = CollapsedEbiblosFixture();
            var flow = WpfRichAdapter.Create(document);
            // The no-edit round trip still goes through ReadBoldFlow, so any difference introduced
            // by reading would show up as a change here.
            var edited = ReadBoldFlow(flow, document);

            var result = MainWindow.PrepareMultiPayloadEbiblosCopyForSmokeTest(bytes, edited);

            if (MainWindow.HasEbiblosCopyChanges(result)
                || !result.Bytes.AsSpan().SequenceEqual(bytes)
                || result.ExpandedSourceRecords != 0)
            {
                throw new Exception("Nessuna modifica deve conservare i byte.");
            }
        });

        // The with-expression copies the edited document and alters only its title. The guard is
        // expected to reject even this difference.
        test("Paragrafi multipli eBiblos: il controllo attuale rifiuta input successivo diverso", () =>
        {
            var (bytes, document) = CollapsedEbiblosFixture();
            var flow = WpfRichAdapter.Create(document);
            BoldSecondParagraphWord(flow);
            var edited = ReadBoldFlow(flow, document);
            var result = MainWindow.PrepareMultiPayloadEbiblosCopyForSmokeTest(bytes, edited);

            ExpectModifiedPreparationRejected(() =>
                EbiblosMultiPayloadRangeFormattingSourceWriter.RequireCurrent(
                    edited with { Title = "Altro" }, result));
        });

        test("Paragrafi multipli eBiblos: il controllo attuale rifiuta byte successivi diversi", () =>
        {
            var (bytes, document) = CollapsedEbiblosFixture();
            var flow = WpfRichAdapter.Create(document);
            BoldSecondParagraphWord(flow);
            var edited = ReadBoldFlow(flow, document);
            var result = MainWindow.PrepareMultiPayloadEbiblosCopyForSmokeTest(bytes, edited);

            // Flips the lowest bit of the final byte taken from result.Bytes. The guard is then
            // called with the unchanged edited document and is still expected to reject the pair.
            var alteredBytes = result.Bytes;
            alteredBytes[^1] ^= 0x01;

            ExpectModifiedPreparationRejected(() =>
                EbiblosMultiPayloadRangeFormattingSourceWriter.RequireCurrent(
                    edited, result));
        });

        // Uses the same bold edit as the multi-payload checks, but sends it through the
        // single-range preparation, which is expected to reject it.
        test("Paragrafi multipli eBiblos: il percorso101 conserva il rifiuto del nuovo intervento", () =>
        {
            // The single-range formatting path still refuses a
            // multi-payload edit.
            var (bytes, document) = CollapsedEbiblosFixture();
            var flow = WpfRichAdapter.Create(document);
            BoldSecondParagraphWord(flow);

            ExpectModifiedPreparationRejected(() =>
                MainWindow.PrepareRangeFormattingEbiblosCopyForSmokeTest(
                    bytes, ReadBoldFlow(flow, document)));
        });
    }
}
