/*
 * Smoke checks for how the WPF rich-text adapter and the linked eBiblos writer keep hyperlink
 * destinations, source bytes and list numbering through a round trip. Most checks build a model
 * document and turn it into a flow document with WpfRichAdapter.Create. They then edit the WPF
 * tree the way an editor user could, read it back against the unedited document, and throw when
 * the result differs from what is expected. Each check goes to the supplied test callback as a
 * name and an action. The linked-source group shares one prepared scope among its own checks.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Threading;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Hyperlink = System.Windows.Documents.Hyperlink;
using ListItem = System.Windows.Documents.ListItem;
using Run = System.Windows.Documents.Run;
using TextMarkerStyle = System.Windows.TextMarkerStyle;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Every read here passes the unedited document as the second argument, so each check tests
    /// whether an edit made in the flow wins over values kept in that document, such as the old
    /// link, the bookmark and the run formatting.
    /// </summary>
    private static void RunLinkDestinationFidelityChecks(Action<string, Action> test)
    {
        test("Destinazione: URI interno modificato prevale su vecchio Tag", () =>
        {
            var document = BookmarkedLinkDocument("#target");
            var flow = WpfRichAdapter.Create(document);
            var link = ((System.Windows.Documents.Paragraph)flow.Blocks.FirstBlock).Inlines.OfType<Hyperlink>().Single();
            // The relative URI "#changed" must come back as the run's link, not the "#target"
            // still held by the source document.
            link.NavigateUri = new Uri("#changed", UriKind.Relative);
            var read = WpfRichAdapter.Read(flow, document, document.Title, document.Author);
            if (read.Paragraphs[0].Runs[0].Link != "#changed") throw new Exception("VecchioTag ripristinato.");
        });

        test("Destinazione: URI esterno cancellato resta rimosso", () =>
        {
            var document = BookmarkedLinkDocument("https://example.org/old");
            var flow = WpfRichAdapter.Create(document);
            var link = ((System.Windows.Documents.Paragraph)flow.Blocks.FirstBlock).Inlines.OfType<Hyperlink>().Single();
            // Clearing NavigateUri counts as an explicit removal. The read must leave the link
            // null while still keeping the paragraph's "target" bookmark.
            link.NavigateUri = null;
            var read = WpfRichAdapter.Read(flow, document, document.Title, document.Author);
            if (read.Paragraphs[0].Runs[0].Link is not null || read.Paragraphs[0].Bookmarks.Single() != "target")
                throw new Exception("VecchioRun ripristina il collegamento.");
            // The linked writer must then report zero recovered links, so it does not write the
            // removed destination back.
            var saved = MainWindow.PrepareLinkedEbiblosForSmokeTest(read);
            if (saved.Recovery.RecoveredLinks != 0) throw new Exception("Destinazione rimossa riscritta.");
        });

        test("Destinazione: Run estratto da Hyperlink resta testo semplice", () =>
        {
            var document = BookmarkedLinkDocument("https://example.org/old");
            var flow = WpfRichAdapter.Create(document);
            var paragraph = (System.Windows.Documents.Paragraph)flow.Blocks.FirstBlock;
            var link = paragraph.Inlines.OfType<Hyperlink>().Single();
            var run = link.Inlines.OfType<Run>().Single();
            // Moves the run out of the hyperlink to the same spot in the paragraph and drops the
            // empty hyperlink. The read must treat the run as plain text yet keep bold, size 13.5
            // and the 24.375 left indent, so removing the link must not remove the formatting.
            link.Inlines.Remove(run);
            paragraph.Inlines.InsertBefore(link, run);
            paragraph.Inlines.Remove(link);
            var read = WpfRichAdapter.Read(flow, document, document.Title, document.Author);
            if (read.Paragraphs[0].Runs[0].Link is not null ||
                read.Paragraphs[0].Runs[0].Formatting is not { Bold: true, FontSize: 13.5 } ||
                read.Paragraphs[0].Formatting.IndentLeft != 24.375)
                throw new Exception("Rimozione persa o stile alterato.");
        });

        test("Destinazione: mailto visibile accessibile e modificabile", () =>
        {
            var document = BookmarkedLinkDocument("mailto:nome@example.org");
            var flow = WpfRichAdapter.Create(document);
            var link = ((System.Windows.Documents.Paragraph)flow.Blocks.FirstBlock).Inlines.OfType<Hyperlink>().Single();
            // A mailto link must get a non-blank automation name. The changed address must then
            // survive both the read and the writer's recovered document.
            if (string.IsNullOrWhiteSpace(System.Windows.Automation.AutomationProperties.GetName(link)))
                throw new Exception("Nome accessibile mail mancante.");
            link.NavigateUri = new Uri("mailto:altro@example.org");
            var read = WpfRichAdapter.Read(flow, document, document.Title, document.Author);
            var saved = MainWindow.PrepareLinkedEbiblosForSmokeTest(read);
            if (saved.Recovery.Document.Paragraphs[0].Runs[0].Link != "mailto:altro@example.org")
                throw new Exception("Modifica mail persa.");
        });

        test("Destinazione: Span annidato e LineBreak conservano il collegamento", () =>
        {
            var document = BookmarkedLinkDocument("https://example.org/old");
            var flow = WpfRichAdapter.Create(document);
            // Hyperlink derives from Span in WPF, so the cast exposes its Inlines. Its content is
            // replaced by a nested Span holding a run, a line break and a run.
            var outer = (System.Windows.Documents.Span)((System.Windows.Documents.Paragraph)flow.Blocks.FirstBlock).Inlines.OfType<Hyperlink>().Single();
            outer.Inlines.Clear();
            var nested = new System.Windows.Documents.Span();
            nested.Inlines.Add(new Run("Uno"));
            nested.Inlines.Add(new System.Windows.Documents.LineBreak());
            nested.Inlines.Add(new Run("Due"));
            outer.Inlines.Add(nested);
            var read = WpfRichAdapter.Read(flow, document, document.Title, document.Author);
            var paragraph = read.Paragraphs[0];
            // The check requires the text "Uno\nDue" and exactly three runs, each carrying the
            // outer link. The link context must therefore reach through the nested span and
            // through the line break.
            if (paragraph.Text != "Uno\nDue" || paragraph.Runs.Count != 3 ||
                paragraph.Runs.Any(r => r.Link != "https://example.org/old"))
                throw new Exception("Contesto collegamento annidato perso.");
        });

        test("Destinazione: cella conserva modifica senza toccare il corpo", () =>
        {
            // The with expression adds a one-cell table whose paragraph has its own link, distinct
            // from the body link.
            var document = BookmarkedLinkDocument("https://example.org/body") with
            {
                Tables = [new("tab", 1, [new([new DocumentTableCell([new Paragraph("Cella", ParagraphStyle.Normal)
                {
                    Runs = [new("Cella", null, null, null, "https://example.org/cell")]
                }], 1)])])]
            };
            var flow = WpfRichAdapter.Create(document);
            // The table is taken as the last block, after the body. Only the cell's link is
            // cleared, and the body link must be unchanged.
            var table = (System.Windows.Documents.Table)flow.Blocks.LastBlock;
            ((System.Windows.Documents.Paragraph)table.RowGroups[0].Rows[0].Cells[0].Blocks.FirstBlock).Inlines.OfType<Hyperlink>().Single().NavigateUri = null;
            var read = WpfRichAdapter.Read(flow, document, document.Title, document.Author);
            if (read.Tables[0].Rows[0].Cells[0].Paragraphs[0].Runs[0].Link is not null ||
                read.Paragraphs[0].Runs[0].Link != "https://example.org/body")
                throw new Exception("Contesto cella/corpo confuso.");
        });

        test("Destinazione: nota conserva rimozione e stile originario", () =>
        {
            var document = BookmarkedLinkDocument("https://example.org/note");
            var flow = WpfRichAdapter.Create(document);
            // Note snapshots are captured before the edit, and ReadNoteParagraphs reads the edited
            // flow against them. The removal must win, while bold, size and the bookmark must
            // survive.
            var snapshots = WpfRichAdapter.CaptureNoteParagraphs(flow);
            ((System.Windows.Documents.Paragraph)flow.Blocks.FirstBlock).Inlines.OfType<Hyperlink>().Single().NavigateUri = null;
            var read = WpfRichAdapter.ReadNoteParagraphs(flow, snapshots)[0];
            if (read.Runs[0].Link is not null || read.Runs[0].Formatting is not { Bold: true, FontSize: 13.5 } ||
                read.Bookmarks.Single() != "target")
                throw new Exception("Rimozione nota persa.");
        });

        test("Destinazione: riferimento non reso resta inerte e conservato", () =>
        {
            // A destination the adapter does not render must produce no Hyperlink in the flow, yet
            // the read must still return the original "unsupported:original" string.
            var document = BookmarkedLinkDocument("unsupported:original");
            var flow = WpfRichAdapter.Create(document);
            if (((System.Windows.Documents.Paragraph)flow.Blocks.FirstBlock).Inlines.OfType<Hyperlink>().Any() ||
                WpfRichAdapter.Read(flow, document, document.Title, document.Author).Paragraphs[0].Runs[0].Link is not "unsupported:original")
                throw new Exception("Riferimento inerte alterato.");
        });
    }

    /// <summary>
    /// Builds one document whose text ends in a surrogate-pair emoji. Its link holds percent
    /// escapes, a query and a fragment, and its paragraph and run carry detailed formatting. The
    /// document is prepared once with the linked writer, and every check registered below reuses
    /// that output.
    /// </summary>
    private static void RunLinkedSourceTextChecks(Action<string, Action> test)
    {
        var document = new DocumentContent("Copia collegata", "Autrice", [
            new("Città🙂", ParagraphStyle.Normal)
            {
                Bookmarks = ["Capitolo"],
                Formatting = new(ParagraphAlignment.Left, 24.375, 0, -6, 0, 12, 1, false, ListKind.None, 0, null) { DetailedTabStops = [
                    new(48, TabStopAlignment.Right, TabStopLeader.Dots)] },
                Runs =
                [
                    new("Città🙂",
                        new InlineFormatting(true, false, false, null, 13.5, null, "it-IT"),
                        null,
                        null,
                        "https://example.org/Citt%C3%A0?query=%20%22%25&x=1#voce")
                ]
            }
        ]);
        // The prepared Bytes act as the source, and Recovery.Document is the model recovered from
        // them.
        var prepared = EbiblosLinkedDocumentWriter.Prepare(document);
        var source = prepared.Bytes;
        // ToArray makes a separate array, so the checks can compare against the original bytes.
        var sourceCopy = source.ToArray();
        var before = prepared.Recovery.Document;
        // The checks run on one scope holding the source bytes, their independent copy and the
        // recovered document; each one prepares its copy through the editor's linked writer.
        var scope = new LinkedCopyScope { before = before, source = source, sourceCopy = sourceCopy };
        {
            // One value is longer than "Città🙂" and holds a joined emoji sequence and accented
            // letters. The other is a single letter. Together they cover the edited text growing
            // and shrinking.
            foreach (string value in new[] { "Città più lunga Ω 👩‍💻 á", "X" })
            {
                // Each value gets its own LinkedValueScope, and the method group handed to test is
                // bound to that object.
                test($"Copia eBiblos collegata: testo editor Unicode cresce o si riduce: {value}",
                    new LinkedValueScope { value = value, scope = scope }.VerifyValue);
            }
            // These registrations all use the single scope, so they compare against the same
            // source bytes and recovered document.
            test("Copia eBiblos collegata: svuotamento e nuova scrittura conservano il collegamento", scope.VerifyEmptyThenRewrite);
            test("Copia eBiblos collegata: editor invariato conserva ogni byte originale", scope.VerifyUnchangedPass);
            test("Copia eBiblos collegata: cambio destinazione resta escluso dal profilo sorgente", scope.VerifyChangedDestinationRejected);
            test("Copia eBiblos collegata: cambio carattere resta escluso dal profilo sorgente", scope.VerifyChangedFontRejected);
            test("Copia eBiblos collegata: percorso precedente conserva il rifiuto della crescita Jump", scope.VerifyLegacyApiRejectsLinks);
        }
    }

    /// <summary>
    /// Each check builds ordered items from text, an optional sequence id and an optional start
    /// number. It then compares the flow's WPF List blocks, or the reread ordinals and formatting,
    /// with expected values.
    /// </summary>
    private static void RunListNumberingChecks(Action<string, Action> test)
    {
        test("Numerazione: apertura e rilettura conservano inizio12 e identità", () =>
        {
            var document = ListDocument(OrderedListItem("Uno", "lista-a", 12), OrderedListItem("Due", "lista-a"));
            var flow = WpfRichAdapter.Create(document);
            // A start of 12 on the first item must show up as the List block's StartIndex. The
            // reread must then reproduce the document's list data.
            if (flow.Blocks.OfType<System.Windows.Documents.List>().Single().StartIndex != 12)
                throw new Exception("Inizio visuale errato.");
            AssertSameListData(document, ReadListFlow(flow, document));
        });

        test("Numerazione: due liste adiacenti restano separate", () =>
        {
            // Different sequence ids, each starting at 1, must give two List blocks rather than
            // one merged list.
            var document = ListDocument(OrderedListItem("Prima", "a", 1), OrderedListItem("Seconda", "b", 1));
            var flow = WpfRichAdapter.Create(document);
            if (flow.Blocks.OfType<System.Windows.Documents.List>().Count() != 2)
                throw new Exception("Due identità fuse.");
            AssertSameListData(document, ReadListFlow(flow, document));
        });

        test("Numerazione: riavvio esplicito crea un blocco distinto", () =>
        {
            // The same id "a" with a new start of 3 on the third item splits into two blocks,
            // whose StartIndex values must be 9 and then 3.
            var document = ListDocument(OrderedListItem("Uno", "a", 9), OrderedListItem("Due", "a"), OrderedListItem("Tre", "a", 3));
            var flow = WpfRichAdapter.Create(document);
            if (!flow.Blocks.OfType<System.Windows.Documents.List>().Select(l => l.StartIndex).SequenceEqual([9, 3]))
                throw new Exception("Riavvio perso.");
            AssertSameListData(document, ReadListFlow(flow, document));
        });

        test("Numerazione: modifica del testo conserva le due identità", () =>
        {
            var document = ListDocument(OrderedListItem("Uno", "a", 9), OrderedListItem("Due", "a"), OrderedListItem("Tre", "b", 1));
            var flow = WpfRichAdapter.Create(document);
            flow.Blocks.OfType<System.Windows.Documents.List>().First().ListItems.FirstListItem
                .Blocks.OfType<System.Windows.Documents.Paragraph>().Single().Inlines.OfType<Run>().First().Text = "Modificato";
            var read = ReadListFlow(flow, document);
            // Editing only the text must leave the numbering alone. List "a" gives 9 and 10, list
            // "b" restarts at 1, and the first paragraph keeps id "a".
            if (!ListOrdinals(read).SequenceEqual([9, 10, 1]) ||
                read.Paragraphs[0].Formatting!.ListSequenceId != "a")
                throw new Exception("Numeri cambiati dopo modifica testo.");
        });

        test("Numerazione: StartIndex modificato rientra nel modello", () =>
        {
            var document = ListDocument(OrderedListItem("Uno", "a", 9), OrderedListItem("Due", "a"));
            var flow = WpfRichAdapter.Create(document);
            // A StartIndex changed in the editor flows back into the model: the ordinals become 20
            // and 21, and the first paragraph's ListStartNumber becomes 20.
            flow.Blocks.OfType<System.Windows.Documents.List>().Single().StartIndex = 20;
            var read = ReadListFlow(flow, document);
            if (!ListOrdinals(read).SequenceEqual([20, 21]) ||
                read.Paragraphs[0].Formatting!.ListStartNumber != 20)
                throw new Exception("Inizio modificato ignorato.");
        });

        test("Numerazione: cancellare il primo elemento conserva l'inizio corrente", () =>
        {
            var document = ListDocument(OrderedListItem("Uno", "a", 9), OrderedListItem("Due", "a"));
            var flow = WpfRichAdapter.Create(document);
            var list = flow.Blocks.OfType<System.Windows.Documents.List>().Single();
            // After "Uno" is removed, the remaining item must carry ordinal and ListStartNumber 9.
            // The start moves to the new first item instead of being lost.
            list.ListItems.Remove(list.ListItems.FirstListItem);
            var read = ReadListFlow(flow, document);
            if (!ListOrdinals(read).SequenceEqual([9]) ||
                read.Paragraphs[0].Formatting!.ListStartNumber != 9)
                throw new Exception("Il primo elemento rimasto perde l'inizio.");
        });

        test("Numerazione: eliminare il primo elemento conserva inizio senza identità", () =>
        {
            // The expected ordinals are 1 for "Precedente" and the start value for "Rimasto". With
            // 9 that gives [1, 9], with "Rimasto" holding ListStartNumber 9 even though "Primo",
            // which carried the start, is gone and no sequence id exists.
            foreach (int value in new[] { 1, 9 })
            {
                var document = ListDocument(OrderedListItem("Precedente"), OrderedListItem("Primo", null, value), OrderedListItem("Rimasto"));
                var flow = WpfRichAdapter.Create(document);
                var list = flow.Blocks.OfType<System.Windows.Documents.List>().Last();
                list.ListItems.Remove(list.ListItems.FirstListItem);
                var read = ReadListFlow(flow, document);
                if (!ListOrdinals(read).SequenceEqual([1, value]) ||
                    read.Paragraphs[1].Formatting!.ListStartNumber != value)
                    throw new Exception("Ripartenza senza identità persa eliminando il primo elemento.");
            }
        });

        test("Numerazione: togliere il blocco lista rimuove anche i metadati", () =>
        {
            var document = ListDocument(OrderedListItem("Uno", "a", 9));
            var flow = WpfRichAdapter.Create(document);
            var list = flow.Blocks.OfType<System.Windows.Documents.List>().Single();
            var item = list.ListItems.FirstListItem;
            var paragraph = item.Blocks.OfType<System.Windows.Documents.Paragraph>().Single();
            // The paragraph leaves its item before it is added to the flow, because a WPF element
            // belongs to one parent at a time. As a plain block, it must read back with
            // ListKind.None and with no sequence id or start number.
            item.Blocks.Remove(paragraph);
            flow.Blocks.Remove(list);
            flow.Blocks.Add(paragraph);
            var read = ReadListFlow(flow, document);
            var formatting = read.Paragraphs[0].Formatting;
            if (formatting is null || formatting.ListKind != ListKind.None || formatting.ListSequenceId is not null || formatting.ListStartNumber is not null)
                throw new Exception("Paragrafo normale conserva metadati lista.");
        });

        test("Numerazione: nuovo blocco editor ha identità stabile e distinta", () =>
        {
            var document = ListDocument(new Paragraph("Normale", ParagraphStyle.Normal));
            var flow = WpfRichAdapter.Create(document);
            foreach (string text in new[] { "A", "B" })
            {
                // Lists created directly in the editor carry no sequence id from the model. Both
                // of these start at 4.
                var list = new System.Windows.Documents.List
                {
                    MarkerStyle = TextMarkerStyle.Decimal,
                    StartIndex = 4
                };
                list.ListItems.Add(new ListItem(new System.Windows.Documents.Paragraph(new Run(text))));
                flow.Blocks.Add(list);
            }
            var first = ReadListFlow(flow, document);
            var second = ReadListFlow(flow, document);
            // Reading the same flow twice must give equal list data, so the generated ids must be
            // stable between reads. The two blocks must still get different ids, each numbering
            // from 4.
            AssertSameListData(first, second);
            if (first.Paragraphs[1].Formatting!.ListSequenceId == first.Paragraphs[2].Formatting!.ListSequenceId ||
                !ListOrdinals(first).SequenceEqual([4, 4]))
                throw new Exception("Identità nuove instabili o fuse.");
        });

        test("Numerazione: caso storico senza proprietà mantiene JSON e sequenza", () =>
        {
            // Items with no id or start stand for older documents, and their round trip must match
            // the input.
            var document = ListDocument(OrderedListItem("Uno"), OrderedListItem("Due"));
            var read = ReadListFlow(WpfRichAdapter.Create(document), document);
            AssertSameListData(document, read);
            var json = JsonSerializer.Serialize(read);
            // The serialized text is searched for the property names, so writing them even with a
            // null value fails the check.
            if (json.Contains("ListStartNumber") || json.Contains("ListSequenceId"))
                throw new Exception("Nuove proprietà iniettate nel caso storico.");
        });

        test("Numerazione: celle preservano inizi e non contaminano il corpo", () =>
        {
            // The list with id "c" starting at 12 lives only in a table cell. The round trip must
            // keep it there and leave the body paragraph unchanged.
            var cell = new DocumentTableCell([OrderedListItem("Uno", "c", 12), OrderedListItem("Due", "c")], 1);
            var document = ListDocument(new Paragraph("Corpo", ParagraphStyle.Normal)) with
            {
                Tables = [new("t", 0, [new([cell])])]
            };
            var read = ReadListFlow(WpfRichAdapter.Create(document), document);
            AssertSameListData(document, read);
        });
    }
}
