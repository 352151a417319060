/*
 * Smoke checks for the document GUI, each of which throws as soon as an expectation fails. One
 * check sends a numbered list placed inside a table cell through WpfRichAdapter and back. Others
 * drive the rich cell editor dialog across the anchored cells of the "consecutive" table, testing
 * navigation limits, staged edits, UI Automation text and a changed source. The linked Ebiblos
 * copy checks test that link, bookmark, character formatting and the source bytes survive a text
 * edit, and that edits to the destination or font, or use of the older API, are refused. The scope
 * classes take their inputs through public fields, which must be set before any Verify method
 * runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Automation.Peers;
namespace Talbelix.Documenti.Windows
{
    internal static partial class GuiSmokeChecks
    {
        /// <summary>
        /// Holds the UI Automation text provider, so later reads keep querying the same provider
        /// after the dialog switches cells.
        /// </summary>
        private struct TextProviderCapture
        {
            public System.Windows.Automation.Provider.ITextProvider provider;
        }
        /// <summary>Whole text of the captured provider, read again at each call.</summary>
        private static string ProviderText(ref TextProviderCapture capture) => capture.provider.DocumentRange.GetText(-1);
        private struct ForegroundCapture
        {
            public System.Windows.Media.Color foreground;
        }
        private sealed partial class EditorialReviewChecks
        {
            /// <summary>
            /// Needs a source with exactly one table of one row group, one row and one cell,
            /// because each Single() call throws otherwise.
            /// </summary>
            internal void VerifyListInsideCell()
            {
                System.Windows.Documents.FlowDocument document = WpfRichAdapter.Create(source);
                System.Windows.Documents.TableCell firstCell = document.Blocks.OfType<System.Windows.Documents.Table>().Single().RowGroups.Single().Rows.Single().Cells.Single();
                // Clearing the cell first means the reread cell can only hold the two list
                // paragraphs, which the ordered comparison below relies on.
                firstCell.Blocks.Clear();
                // The list is wrapped in a Section, so the check also covers a list that is not a
                // direct child of the cell.
                System.Windows.Documents.Section loneSection = new System.Windows.Documents.Section
                {
                    Blocks =
                {
                    new System.Windows.Documents.List
                    {
                        // A Decimal marker is what the reread must report as ListKind.Numbered.
                        MarkerStyle = System.Windows.TextMarkerStyle.Decimal,
                        ListItems =
                        {
                            new System.Windows.Documents.ListItem(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("Prima voce nella cella"))),
                            new System.Windows.Documents.ListItem(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("Seconda voce nella cella")))
                    }
                }
            }
        };
        firstCell.Blocks.Add(loneSection);
        Talbelix.Documenti.Core.DocumentContent reread = WpfRichAdapter.Read(document, source, source.Title, source.Author);
        var listedCell = reread.Tables.Single().Rows.Single().Cells.Single();
        Require(listedCell.Paragraphs.Select(p => p.Text).SequenceEqual(["Prima voce nella cella", "Seconda voce nella cella"]),
            "Contenuto dell'elenco nella cella perso o riordinato.");
        // A paragraph with null Formatting fails the check. Level 0 is required even though the
        // list sits inside a Section, so the wrapper must not count as nesting.
        Require(listedCell.Paragraphs.All(static p => p.Formatting is not null && p.Formatting.ListKind is Talbelix.Documenti.Core.ListKind.Numbered
            && p.Formatting.ListLevel == 0),
            "Semantica numerata dell'elenco nella cella persa.");
            }
        }
        private sealed class RasterDialogScope
        {
            public TactileRasterDialog dialog;
            /// <summary>
            /// Finds exactly one button whose content string matches, including the underscore
            /// access-key marker, and raises Click on it directly. A button with null Content
            /// compares as not equal, and Single throws if no button or several buttons match.
            /// </summary>
            internal void ClickOpenInNewScene() => Descendants(dialog).OfType<System.Windows.Controls.Button>()
            .Single(b => Equals(b.Content?.ToString(), "Apri in una _nuova scena")).RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }
        private sealed class CellEditorScope
        {
            public Talbelix.Documenti.Core.DocumentContent source;
            /// <summary>
            /// Each call builds a new dialog, which is why every check below closes its own dialog
            /// in a finally block.
            /// </summary>
            internal RichTableCellEditorDialog CreateDialog() => new RichTableCellEditorDialog(source,
        Talbelix.Documenti.Core.DocumentTableCellEditing.Select(source, "consecutive", 1, 1), true);
            internal void VerifyNavigation()
            {
        var dialog = CreateDialog();
                try
                {
                    // The table has three anchored cells. On the first one, Previous must be
                    // disabled and Next enabled.
                    if (CellEditorButton(dialog, "RichCellPrevious").IsEnabled || !CellEditorButton(dialog, "RichCellNext").IsEnabled
            || !dialog.Title.Contains("Cella 1 di 3", StringComparison.Ordinal))
                        throw new Exception("Prima cella o bordi errati.");
                    dialog.MoveCell(1);
                    // One step forward must land on row 1, column 3, not row 1, column 2, so
                    // positions covered by the first cell's 2×2 span are skipped. The empty cell
                    // must read as zero paragraphs, not as one empty paragraph.
                    if (!System.Windows.Automation.AutomationProperties.GetName(CellEditor(dialog)).Contains("Riga 1, colonna 3", StringComparison.Ordinal)
                        || dialog.ReadParagraphs().Count != 0 || !CellEditorButton(dialog, "RichCellPrevious").IsEnabled)
                        throw new Exception("Posizione coperta duplicata o cella vuota normalizzata.");
                    dialog.MoveCell(1);
                    // The third anchor, at row 2, column 3, is the last one, so Next must be
                    // disabled there.
                    if (CellEditorButton(dialog, "RichCellNext").IsEnabled || !dialog.Title.Contains("Riga 2, colonna 3", StringComparison.Ordinal)
                        || dialog.ReadParagraphs()[0].Text != "Terza")
                        throw new Exception("Ultimo ancoraggio o limite errato.");
                    // Going back must leave the empty middle cell with no paragraphs after it has
                    // been visited.
                    dialog.MoveCell(-1);
                    if (dialog.ReadParagraphs().Count != 0)
                        throw new Exception("Cella vuota persa tornando indietro.");
                }
                finally { dialog.Close(); }
            }
            /// <summary>
            /// The JSON snapshot of the source is compared at the end to prove that staging never
            /// writes into the source.
            /// </summary>
            internal void VerifyStagedEdits()
            {
        string before = ToJson(source);
                var dialog = CreateDialog();
                try
                {
                    ((System.Windows.Documents.Paragraph)CellEditor(dialog).Document.Blocks.FirstBlock).Inlines.OfType<System.Windows.Documents.Run>().First().Text = "Nuova ";
                    // Moving away from the first cell stages its edit. The second move reaches the
                    // third cell, which is edited next.
                    dialog.MoveCell(1);
                    dialog.MoveCell(1);
                    ((System.Windows.Documents.Paragraph)CellEditor(dialog).Document.Blocks.FirstBlock).Inlines.OfType<System.Windows.Documents.Run>().First().Text = "Terza nuova";
                    // Only the text of the first run was changed. The expected result "Nuova
                    // cella" shows that the later runs were kept: the first run keeps size 18 and
                    // stays not bold, the second keeps its link, the bookmark survives, and the
                    // 2×2 span is unchanged.
                    var edited = dialog.ReadEditedDocument(source);
                    var anchors = Talbelix.Documenti.Core.DocumentTableCellEditing.Cells(edited, "consecutive");
                    var changed = anchors[0].Cell.Paragraphs[0];
                    if (!(changed.Text == "Nuova cella" && changed.EffectiveRuns[0].Formatting?.FontSize is 18d
                        && changed.EffectiveRuns[0].Formatting?.Bold != true && changed.EffectiveRuns[1].Link == "https://example.org/cella"
                        && changed.Bookmarks?.Single() == "cella-originale" && anchors[0].RowSpan == 2 && anchors[0].ColumnSpan == 2
                        && anchors[1].Cell.Paragraphs.Count == 0 && anchors[2].Cell.Paragraphs[0].Text == "Terza nuova"
                        && ToJson(source) == before))
                        throw new Exception("Staging modifica fonte formato o geometria.");
                    // Going back two cells must show the staged text again, with the untouched
                    // second paragraph still in place.
                    dialog.MoveCell(-1);
                    dialog.MoveCell(-1);
                    if (dialog.ReadParagraphs()[0].Text != "Nuova cella" || dialog.ReadParagraphs()[1].Text != "Intatto")
                        throw new Exception("Modifica staged persa tornando alla cella.");
                }
                finally { dialog.Close(); }
        // Il rifiuto del dialogo non propaga mai testo, segnalibri o geometria locale nella sorgente.
                if (ToJson(dialog.ReadEditedDocument(source)) != before || ToJson(source) != before)
                    throw new Exception("Annullamento conserva modifiche locali o altera sorgente.");
            }
            internal void VerifyAutomationText()
            {
        var dialog = CreateDialog();
                try
                {
                    // The dialog must be shown and events pumped before an automation peer and
                    // text pattern can be taken from the editor.
                    PlaceOffscreen(dialog); dialog.Show(); PumpEvents();
                    // The provider is captured once and reused. The later checks therefore prove
                    // that one editor box serves every cell and that the provider follows its
                    // current content.
                    TextProviderCapture capture;
                    var box = CellEditor(dialog);
                    var peer = UIElementAutomationPeer.CreatePeerForElement(box) ?? throw new Exception("Peer UIA mancante.");
                    capture.provider = peer.GetPattern(PatternInterface.Text) as System.Windows.Automation.Provider.ITextProvider
                        ?? throw new Exception("Provider testo mancante.");
                    if (!ProviderText(ref capture).Contains("Prima cella", StringComparison.Ordinal))
                        throw new Exception("Testo iniziale UIA errato.");
                    // The "!" leaves a pending edit in the first cell. After the move, the second
                    // cell must read as blank, and CanUndo must be false so undo history does not
                    // carry over between cells.
                    box.AppendText("!"); dialog.MoveCell(1); PumpEvents();
                    if (!string.IsNullOrWhiteSpace(ProviderText(ref capture)) || box.CanUndo)
                        throw new Exception("UIA legge la cella precedente o undo attraversa le celle.");
                    box.AppendText("Seconda"); PumpEvents();
                    // An exact match is required, so the provider must report the freshly typed
                    // text with nothing left over from the earlier cell.
                    if (ProviderText(ref capture) != "Seconda")
                        throw new Exception("UIA non legge la modifica della cella vuota.");
                    dialog.MoveCell(1); PumpEvents();
                    // The undo history must be cleared again on entering the third cell, even
                    // though the second cell was edited.
                    if (ProviderText(ref capture) != "Terza" || box.CanUndo)
                        throw new Exception("Testo UIA o undo errati nella terza cella.");
                    dialog.MoveCell(-1); PumpEvents();
                    // Returning to the second cell must show the staged "Seconda" both through UI
                    // Automation and in the dialog's model.
                    if (ProviderText(ref capture) != "Seconda" || dialog.ReadParagraphs().Single().Text != "Seconda")
                        throw new Exception("Ritorno alla cella modificata non coerente fra UIA e modello.");
                }
                finally { dialog.Close(); }
            }
            internal void VerifyChangedSourceRejected()
            {
        var dialog = CreateDialog();
                try
                {
                    ((System.Windows.Documents.Paragraph)CellEditor(dialog).Document.Blocks.FirstBlock).Inlines.OfType<System.Windows.Documents.Run>().First().Text = "Modifica ";
                    dialog.MoveCell(1);
                    bool changedSource = false;
                    try
                    {
                        // The with expression builds a changed copy, so the original source object
                        // itself is untouched. The dialog must refuse the copy with
                        // InvalidDataException.
                        dialog.ReadEditedDocument(source with { Title = "Fonte cambiata" });
                    }
                    catch (InvalidDataException) { changedSource = true; }
                    if (!changedSource
                        || Talbelix.Documenti.Core.DocumentTableCellEditing.Cells(source, "consecutive")[0].Cell.Paragraphs[0].Text != "Prima cella")
                        throw new Exception("Fonte cambiata accettata o originale modificato.");
                    // After the refusal, reading against the original source must still return the
                    // staged edit.
                    if (Talbelix.Documenti.Core.DocumentTableCellEditing.Cells(dialog.ReadEditedDocument(source), "consecutive")[0].Cell.Paragraphs[0].Text != "Modifica cella")
                        throw new Exception("Rifiuto distrugge la copia locale valida.");
                }
                finally { dialog.Close(); }
            }
        }
        private struct NameCapture
        {
            public string name;
        }
        private struct FieldsCapture
        {
            public System.Windows.Controls.TextBox[] fields;
        }
        private sealed class LinkedValueScope
        {
            public string value;
            public GuiSmokeChecks.LinkedCopyScope scope;
            /// <summary>
            /// Sets the link's text to value, which may be any string chosen by the caller. It then
            /// requires everything else to be preserved and exactly one changed fragment to be
            /// reported.
            /// </summary>
            internal void VerifyValue()
            {
                // Item1 of the flow is the document passed to Read, Item2 is the hyperlink, and
                // Item3 carries the link text and font weight that the checks change.
                var writable = HyperlinkFlow(scope.before);
                writable.Item3.Text = value;
                var document = WpfRichAdapter.Read(writable.Item1, scope.before, scope.before.Title, scope.before.Author);
                var prepared = MainWindow.PrepareLinkedEbiblosCopyForSmokeTest(scope.source, document);
                scope.RequirePreserved(prepared, value);
                if (prepared.ChangedFragments != 1)
                    throw new Exception("Frammento modificato non individuato.");
            }
        }
        private sealed class LinkedCopyScope
        {
            public Talbelix.Documenti.Core.DocumentContent before;
            /// <summary>
            /// The source bytes given to each prepare call. sourceCopy is compared with them after
            /// every call to show that the array was not modified.
            /// </summary>
            public byte[] source;
            public byte[] sourceCopy;
            /// <summary>
            /// The recovery document must hold exactly one paragraph with exactly one run.
            /// Paragraph formatting is compared through its JSON serialization, so any change in
            /// any property fails.
            /// </summary>
            internal void RequirePreserved(Talbelix.Documenti.Core.Export.EbiblosBibliographicRewriteResult result, string text)
            {
        var copied = result.Recovery.Document;
        var copiedParagraph = copied.Paragraphs.Single();
        var copiedRun = copiedParagraph.Runs.Single();
        // If the run's Formatting is null, the Bold test is already true and the OR stops there,
        // so the later Formatting accesses never run on null.
        if (copiedParagraph.Text != text || copiedRun.Text != text
            || copiedRun.Link != "https://example.org/Citt%C3%A0?query=%20%22%25&x=1#voce"
            || copiedParagraph.Bookmarks.Single() != "Capitolo"
            || copiedRun.Formatting?.Bold != true || copiedRun.Formatting.FontSize != 13.5d
            || copiedRun.Formatting.Language != "it-IT"
            || System.Text.Json.JsonSerializer.Serialize(copiedParagraph.Formatting)
                != System.Text.Json.JsonSerializer.Serialize(before.Paragraphs[0].Formatting)
            || !source.SequenceEqual(sourceCopy))
            throw new Exception("La copia ha perso testo, collegamento, segnalibro, carattere, geometria o immutabilità della sorgente.");
            }
            internal void VerifyEmptyThenRewrite()
            {
                // An empty link text must still keep the link, bookmark and formatting.
                var emptyLinked = HyperlinkFlow(before);
                emptyLinked.Item3.Text = "";
                var emptyDocument = WpfRichAdapter.Read(emptyLinked.Item1, before, before.Title, before.Author);
                var emptyCopy = MainWindow.PrepareLinkedEbiblosCopyForSmokeTest(source, emptyDocument);
                RequirePreserved(emptyCopy, "");
                // The output of the empty pass becomes the input of a second pass, so a copy can
                // itself be rewritten. The emoji adds text outside the Basic Multilingual Plane.
                var editedDocument = emptyCopy.Recovery.Document;
                var editedLinked = HyperlinkFlow(editedDocument);
                editedLinked.Item3.Text = "Nuova scrittura 😀";
                var editedSource = WpfRichAdapter.Read(editedLinked.Item1, editedDocument, editedDocument.Title, editedDocument.Author);
                // The second pass runs on emptyCopy.Bytes. The source comparison inside
                // RequirePreserved still concerns the original array.
                RequirePreserved(MainWindow.PrepareLinkedEbiblosCopyForSmokeTest(emptyCopy.Bytes, editedSource), "Nuova scrittura 😀");
            }
            /// <summary>
            /// A pass with no edits must return bytes identical to the source and report zero
            /// changed fragments.
            /// </summary>
            internal void VerifyUnchangedPass()
            {
        var acceptedDocument = WpfRichAdapter.Read(HyperlinkFlow(before).Item1, before, before.Title, before.Author);
        var prepared = MainWindow.PrepareLinkedEbiblosCopyForSmokeTest(source, acceptedDocument);
        RequirePreserved(prepared, before.Paragraphs[0].Text);
        if (!prepared.Bytes.SequenceEqual(source) || prepared.ChangedFragments != 0)
            throw new Exception("Il passaggio invariato ha modificato la sorgente.");
            }
            internal void VerifyChangedDestinationRejected()
            {
                var changedText = HyperlinkFlow(before);
                changedText.Item3.Text = "Testo modificato più lungo";
                // Only the destination differs from a plain text edit, so the refusal is
                // attributed to the changed link target.
                changedText.Item2.NavigateUri = new Uri("https://example.org/destinazione-diversa");
                var rewrittenDocument = WpfRichAdapter.Read(changedText.Item1, before, before.Title, before.Author);
                bool rejected = false;
                try
                {
                    MainWindow.PrepareLinkedEbiblosCopyForSmokeTest(source, rewrittenDocument);
                }
                catch (InvalidDataException)
                {
                    rejected = true;
                    // Even when the call fails, the source array must be left unchanged.
                    if (!source.SequenceEqual(sourceCopy)) throw new Exception("Rifiuto ha alterato la sorgente.");
                }
                if (!rejected) throw new Exception("Destinazione mutata accettata nel profilo di solo testo.");
            }
            internal void VerifyChangedFontRejected()
            {
                var rewritten = HyperlinkFlow(before);
                rewritten.Item3.Text = "Testo modificato più lungo";
                // The run was originally bold, as RequirePreserved expects. Setting Normal weight
                // is therefore a character change that must be refused even though the text
                // changed too.
                rewritten.Item3.FontWeight = System.Windows.FontWeights.Normal;
                var rewrittenDocument = WpfRichAdapter.Read(rewritten.Item1, before, before.Title, before.Author);
                bool rejected = false;
                try
                {
                    MainWindow.PrepareLinkedEbiblosCopyForSmokeTest(source, rewrittenDocument);
                }
                catch (InvalidDataException)
                {
                    rejected = true;
                    if (!source.SequenceEqual(sourceCopy)) throw new Exception("Rifiuto ha alterato la sorgente.");
                }
                if (!rejected) throw new Exception("Carattere mutato accettato nel profilo di solo testo.");
            }
            internal void VerifyLegacyApiRejectsLinks()
            {
                var unsafeEdit = HyperlinkFlow(before);
                unsafeEdit.Item3.Text = "Testo collegato allungato Ω";
                var unsafeDocument = WpfRichAdapter.Read(unsafeEdit.Item1, before, before.Title, before.Author);
                // The older entry point must throw InvalidDataException for an edit to linked
                // text. Getting that exception ends the check early, and any other outcome falls
                // through to the failure below.
                try { MainWindow.PrepareEbiblosCopyForSmokeTest(source, unsafeDocument); }
                catch (InvalidDataException) { return; }
                throw new Exception("La vecchia API ha acquisito l’ammissione dei collegamenti.");
            }
        }
    }
}
