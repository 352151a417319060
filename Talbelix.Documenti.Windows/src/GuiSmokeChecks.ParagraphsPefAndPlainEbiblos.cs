/*
 * Registers GUI smoke checks through a callback that takes a check name and an action, in four
 * groups: paragraph geometry round trips through WpfRichAdapter, paragraph split and merge
 * rewrites of eBiblos copies, PEF loading and export in BrailleReadyDialog, and writing plain
 * eBiblos documents. Each action builds its own fixture, drives WPF objects or the dialog, and
 * asserts with Require. The geometry checks share one paragraph and one basis document built per
 * call. Windows and dialogs are shown offscreen with events pumped, and closed in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;
using Paragraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Every check renders its own FlowDocument from the shared basis, so edits to WPF blocks in
    /// one check never reach another; basis is also passed to Read as the origin that unchanged
    /// values are compared against.
    /// </summary>
    private static void RunParagraphGeometryFidelityChecks(Action<string, Action> test)
    {
        // The fixture mixes negative, fractional and decimal-tab values; comparing serialized
        // forms after a round trip exposes any change to any of them.
        ParagraphFormatting geometry = new(
            ParagraphAlignment.Left,
            -12,
            1.125,
            -0.025,
            0.025,
            1.125,
            6,
            false,
            ListKind.None,
            0,
            null)
        {
            DetailedTabStops =
            [
                new ParagraphTabStop(24.375, TabStopAlignment.Decimal, TabStopLeader.Dots)
            ]
        };
        // The 13.5 run size and the bookmark give the reader inline and paragraph data to carry
        // along with the geometry.
        Core.Paragraph paragraph = new(
            "Testo",
            ParagraphStyle.Normal)
        {
            Runs = [new InlineSpan("Testo", new InlineFormatting(false, false, false, null, 13.5, null, null), null, null, null)],
            Formatting = geometry,
            Bookmarks = ["segnalibro"]
        };
        DocumentContent basis = new(
            "Geometria",
            "",
            [paragraph]);
        test("Geometria: lettura e modifica testo conservano valori originali", () =>
        {
            FlowDocument flow = WpfRichAdapter.Create(basis);
            DocumentContent read = WpfRichAdapter.Read(flow, basis, basis.Title, basis.Author);
            // Reading an untouched rendering with basis as origin must give back formatting
            // identical to the fixture.
            Require(SerializeParagraphDocument(read.Paragraphs[0].Formatting) == SerializeParagraphDocument(geometry), "Geometria originale persa.");
            ((Run)((Paragraph)flow.Blocks.FirstBlock).Inlines.OfType<Run>().Single()).Text = "Nuovo città🙂";
            read = WpfRichAdapter.Read(flow, basis, basis.Title, basis.Author);
            Require(read.Paragraphs[0].Text == "Nuovo città🙂" && SerializeParagraphDocument(read.Paragraphs[0].Formatting) == SerializeParagraphDocument(geometry),
                "Il testo altera la geometria.");
        });
        test("Geometria: modifiche reali dirette restano distinguibili", () =>
        {
            FlowDocument flow = WpfRichAdapter.Create(basis);
            Paragraph block = (Paragraph)flow.Blocks.FirstBlock;
            // 16 device-independent pixels equal 12 points (16 × 72 / 96), which is why IndentLeft
            // is expected to read back as 12.
            block.Margin = new Thickness(16, block.Margin.Top, block.Margin.Right, block.Margin.Bottom);
            // Sets line height to FontSize × 1.3 × 2; the check expects LineHeight 2, so for a
            // font size F the reader gives 2.6F / 1.3F = 2.
            block.LineHeight = block.FontSize * 1.3 * 2;
            DocumentContent read = WpfRichAdapter.Read(flow, basis, basis.Title, basis.Author);
            ParagraphFormatting? changed = read.Paragraphs[0].Formatting;
            // First-line indent was not touched, so it must still equal the fixture value while
            // the two edited properties take their new values.
            Require(changed is not null
                && changed.IndentLeft == 12
                && changed.LineHeight == 2
                && read.Paragraphs[0].Formatting!.FirstLineIndent == geometry.FirstLineIndent,
                "Modifiche reali nascoste o valori intatti alterati.");
        });
        test("Geometria: scelta esplicita uguale al limite crea nuovo modello", () =>
        {
            FlowDocument flow = WpfRichAdapter.Create(basis);
            Paragraph block = (Paragraph)flow.Blocks.FirstBlock;
            // Geometry is applied to a returned copy; reading flow again below confirms the source
            // FlowDocument still yields the original geometry.
            DocumentContent applied = WpfRichAdapter.ApplyParagraphGeometryToCopy(
                flow, basis, basis.Title, basis.Author,
                block.ContentStart, block.ContentEnd,
                new ParagraphFormatting(ParagraphAlignment.Left, 0, 0, 0, 0, 0, 5, false, ListKind.None, 0, null));
            ParagraphFormatting? value = applied.Paragraphs[0].Formatting;
            Require(value is not null
                && value.IndentLeft == 0
                && value.LineHeight == 5
                && SerializeParagraphDocument(WpfRichAdapter.Read(flow, basis, basis.Title, basis.Author).Paragraphs[0].Formatting) == SerializeParagraphDocument(geometry),
                "Applicazione esplicita persa o originale modificato.");
            // Rendering the copy and reading it with itself as origin must keep the explicit line
            // height of 5.
            Require(WpfRichAdapter.Read(WpfRichAdapter.Create(applied), applied, applied.Title, applied.Author)
                    .Paragraphs[0].Formatting!.LineHeight == 5,
                "Nuova resa perde la scelta esplicita.");
        });
        test("Geometria: selezione cella non modifica il corpo", () =>
        {
            // The one-cell table reuses the body paragraph with new text, so cell and body start
            // from the same geometry and only the targeted one may change.
            DocumentContent document = basis with
            {
                Tables =
                [
                    new DocumentTable("tab", 1, [new DocumentTableRow(
                        [new DocumentTableCell([paragraph with
                        {
                            Text = "Cella",
                            Runs = [new InlineSpan("Cella", null, null, null, null)]
                        }], 1)])], null, false)
                ]
            };
            FlowDocument flow = WpfRichAdapter.Create(document);
            // The table follows the body paragraph, so it is the last block; the cell's first
            // block supplies the selection range.
            Paragraph cell = (Paragraph)((Table)flow.Blocks.LastBlock).RowGroups[0].Rows[0].Cells[0].Blocks.FirstBlock;
            DocumentContent applied = WpfRichAdapter.ApplyParagraphGeometryToCopy(
                flow, document, document.Title, document.Author,
                cell.ContentStart, cell.ContentEnd,
                new ParagraphFormatting(ParagraphAlignment.Left, 0, 0, 0, 0, 0, .5, false, ListKind.None, 0, null));
            // The cell paragraph must get 0.5 while the body paragraph still serializes exactly as
            // the fixture.
            Require(applied.Tables![0].Rows[0].Cells[0].Paragraphs[0].Formatting!.LineHeight == .5
                && SerializeParagraphDocument(applied.Paragraphs[0].Formatting) == SerializeParagraphDocument(geometry),
                "Selezione cella/corpo confusa.");
        });
        test("Geometria: percorso note preserva origine anche cambiando testo", () =>
        {
            FlowDocument flow = WpfRichAdapter.Create(basis);
            // The mapping is captured before the text edit, and ReadNoteParagraphs resolves
            // paragraphs against it afterwards.
            var mapping = WpfRichAdapter.CaptureNoteParagraphs(flow);
            Run run = (Run)((Paragraph)flow.Blocks.FirstBlock).Inlines.OfType<Run>().Single();
            run.Text = "Nota nuova";
            var notes = WpfRichAdapter.ReadNoteParagraphs(flow, mapping);
            Require(notes[0].Text == "Nota nuova" && SerializeParagraphDocument(notes[0].Formatting) == SerializeParagraphDocument(geometry),
                "Geometria nota alterata.");
        });
        test("Geometria: modifica diretta e Undo mantengono origine", () =>
        {
            RichTextBox editor = new() { Document = WpfRichAdapter.Create(basis) };
            editor.IsUndoEnabled = true;
            // The editor is hosted in a window that is shown offscreen with events pumped, so the
            // RichTextBox is live when the edit and Undo run.
            Window window = new() { Content = editor, Width = 640, Height = 360 };
            try
            {
                PlaceOffscreen(window);
                window.Show();
                PumpEvents();
                Paragraph target = (Paragraph)editor.Document.Blocks.FirstBlock;
                // BeginChange and EndChange group the margin edit into one undo unit, so the
                // single Undo below reverts all of it.
                editor.BeginChange();
                // Only the left margin is 16; it reads back as 12 points.
                new TextRange(target.ContentStart, target.ContentEnd)
                    .ApplyPropertyValue(Block.MarginProperty, new Thickness(16, 0, 0, 0));
                editor.EndChange();
                Require(WpfRichAdapter.Read(editor.Document, basis, basis.Title, basis.Author).Paragraphs[0].Formatting!.IndentLeft == 12,
                    "Modifica margine assente.");
                Require(editor.CanUndo, "Cronologia Undo assente.");
                editor.Undo();
                Require(SerializeParagraphDocument(WpfRichAdapter.Read(editor.Document, basis, basis.Title, basis.Author).Paragraphs[0].Formatting) == SerializeParagraphDocument(geometry),
                    "Undo non ripristina la geometria originale.");
            }
            finally { window.Close(); PumpEvents(); }
        });
    }
    /// <summary>
    /// Each check parses the fixture bytes, edits the WPF blocks, reads them back against the
    /// parsed basis, prepares a rewrite, and passes the edited document and that result to
    /// RequireCurrent.
    /// </summary>
    private static void RunParagraphTopologyChecks(Action<string, Action> test)
    {
        test("Paragrafi nativi: Invio divide il corpo WPF conservando ogni carattere e stile", () =>
        {
            byte[] source = TopologyFixtureBytes();
            DocumentContent basis = EbiblosTextRecovery.FromBytes(source, true).Document;
            FlowDocument flow = WpfRichAdapter.Create(basis);
            SplitFirstParagraph(flow);
            DocumentContent edited = ReadTopologyDocument(flow, basis);
            EbiblosParagraphTopologyRewriteResult prepared =
                MainWindow.PrepareParagraphTopologyEbiblosCopyForSmokeTest(source, edited);
            EbiblosParagraphTopologySourceWriter.RequireCurrent(edited, prepared);
            // The fixture parses to three paragraphs, so one split gives four; equal concatenated
            // text shows no character was lost or added at the split point.
            Require(prepared.InsertedParagraphs == 1 && prepared.RemovedParagraphs == 0
                && prepared.CanonicalDocument.Paragraphs.Count == 4
                && string.Concat(prepared.CanonicalDocument.Paragraphs.Select(p => p.Text))
                    == string.Concat(basis.Paragraphs.Select(p => p.Text))
                && MainWindow.HasEbiblosCopyChanges(prepared),
                "La divisione dei paragrafi cambia il testo o non viene riconosciuta.");
        });
        test("Paragrafi nativi: unione dei blocchi WPF conserva testo e accessori dei font originali", () =>
        {
            byte[] source = TopologyFixtureBytes();
            DocumentContent basis = EbiblosTextRecovery.FromBytes(source, true).Document;
            FlowDocument flow = WpfRichAdapter.Create(basis);
            MergeFirstParagraphs(flow);
            DocumentContent edited = ReadTopologyDocument(flow, basis);
            EbiblosParagraphTopologyRewriteResult prepared =
                MainWindow.PrepareParagraphTopologyEbiblosCopyForSmokeTest(source, edited);
            EbiblosParagraphTopologySourceWriter.RequireCurrent(edited, prepared);
            // Merging the first two of three paragraphs leaves two, and the first must hold both
            // original texts in order.
            Require(prepared.RemovedParagraphs == 1 && prepared.InsertedParagraphs == 0
                && prepared.CanonicalDocument.Paragraphs.Count == 2
                && prepared.CanonicalDocument.Paragraphs[0].Text
                    == basis.Paragraphs[0].Text + basis.Paragraphs[1].Text
                && prepared.SourceRecordMap.Count == 4,
                "L'unione perde il flusso originale o la copertura dei record.");
        });
        test("Paragrafi nativi: richiesta successiva e percorso precedente restano vincolati", () =>
        {
            byte[] source = TopologyFixtureBytes();
            DocumentContent basis = EbiblosTextRecovery.FromBytes(source, true).Document;
            FlowDocument flow = WpfRichAdapter.Create(basis);
            SplitFirstParagraph(flow);
            DocumentContent edited = ReadTopologyDocument(flow, basis);
            EbiblosParagraphTopologyRewriteResult prepared =
                MainWindow.PrepareParagraphTopologyEbiblosCopyForSmokeTest(source, edited);
            EbiblosParagraphTopologySourceWriter.RequireCurrent(edited, prepared);

            // A result prepared for one document must be refused for a document that differs only
            // in its title.
            ExpectTopologyRejected(() => EbiblosParagraphTopologySourceWriter.RequireCurrent(
                edited with { Title = "Titolo successivo" }, prepared));
            // The composed-range path must also refuse a document whose paragraph topology has
            // changed.
            ExpectTopologyRejected(() => MainWindow.PrepareComposedRangeEbiblosCopyForSmokeTest(source, edited));
        });
    }
    /// <summary>
    /// Each check creates a dialog with no owner, loads PEF XML from a UTF-8 stream, inspects
    /// ImportedPef, the exports and the visual tree, and closes the dialog in finally.
    /// </summary>
    private static void RunPefChecks(Action<string, Action> test)
    {
        test("PEF WPF: copia integrale, metadati e impostazioni originali", () =>
        {
            // The XML holds one volume with one section of two pages, the second empty, which
            // gives Pages.Count == 2.
            BrailleReadyDialog dialog = new(null, false); const string xml = "<pef xmlns='http://www.daisy.org/ns/2008/pef' version='2008-1'><head><meta xmlns:dc='http://purl.org/dc/elements/1.1/'><dc:identifier>urn:own:gui</dc:identifier><dc:format>application/x-pef+xml</dc:format><dc:title>Prova PEF</dc:title></meta></head><body><volume cols='8' rows='4' rowgap='0' duplex='true'><section><page><row>⠁⠀⠃</row></page><page/></section></volume></body></pef>";
            try
            {
                PlaceOffscreen(dialog); dialog.Show(); PumpEvents(); using MemoryStream stream = Utf8Stream(xml);
                dialog.LoadPefDocument(stream);
                PefBrailleDocument? document = dialog.ImportedPef;
                Require(document is not null && document.Title == "Prova PEF" && dialog.ImportedPef.Pages.Count == 2, "Struttura PEF non caricata.");
                // The PEF export must equal the UTF-8 bytes of the loaded XML, byte for byte.
                Require(dialog.PrepareExport("pef").SequenceEqual(Encoding.UTF8.GetBytes(xml)), "Esportazione PEF altera i byte originali.");
                // While a PEF is loaded, every editable TextBox must be disabled.
                Require(Descendants(dialog).OfType<TextBox>().Where(t => !t.IsReadOnly).All(t => !t.IsEnabled), "Griglia PEF originale modificabile.");
                // The accessible grid text must name the volume and section the cells come from.
                Require(Descendants(dialog).OfType<TextBox>().Any(t => AutomationProperties.GetName(t).Contains("Celle Braille") && t.Text.Contains("Volume 1, sezione 1")), "Coordinate di volume e sezione non descritte.");
            }
            finally { dialog.Close(); }
        });
        test("PEF WPF: conversioni complesse disabilitate senza perdere il file", () =>
        {
            BrailleReadyDialog dialog = new(null, false);
            try
            {
                using MemoryStream stream = Utf8Stream("<pef xmlns='http://www.daisy.org/ns/2008/pef' version='2008-1'><head><meta xmlns:dc='http://purl.org/dc/elements/1.1/'><dc:identifier>urn:own:gui</dc:identifier><dc:format>application/x-pef+xml</dc:format><dc:title>Prova PEF</dc:title></meta></head><body><volume cols='8' rows='4' rowgap='0' duplex='true'><section><page><row>⠁</row></page></section><section duplex='false'><page><row>⠃</row></page></section></volume></body></pef>");
                // The second section overrides duplex; unicode and brf exports must each throw
                // BraillePreparationException rather than merge the sections.
                dialog.LoadPefDocument(stream);
                foreach (string encoding in new[] { "unicode", "brf" })
                {
                    bool rejected = false;
                    try { dialog.PrepareExport(encoding); } catch (BraillePreparationException) { rejected = true; }
                    Require(rejected, "Conversione con perdita di sezioni accettata.");
                }
                // After both refusals the full PEF export must still be available.
                Require(dialog.PrepareExport("pef").Length > 0, "La copia PEF completa non resta disponibile.");
            }
            finally { dialog.Close(); }
        });
        test("PEF WPF: apertura fallita conserva il precedente documento valido", () =>
        {
            BrailleReadyDialog dialog = new(null, false);
            try
            {
                using MemoryStream valid = Utf8Stream("<pef xmlns='http://www.daisy.org/ns/2008/pef' version='2008-1'><head><meta xmlns:dc='http://purl.org/dc/elements/1.1/'><dc:identifier>urn:own:gui</dc:identifier><dc:format>application/x-pef+xml</dc:format><dc:title>Prova PEF</dc:title></meta></head><body><volume cols='8' rows='4' rowgap='0' duplex='true'><section><page><row>⠁</row></page></section></volume></body></pef>");
                // The valid result and its export bytes are captured before the failing load, so
                // both can be compared afterwards.
                dialog.LoadPefDocument(valid); PefBrailleDocument? result = dialog.ImportedPef; byte[] export = dialog.PrepareExport("pef");
                bool rejected = false;
                // "<pef/>" has no head or body, and LoadPefDocument must refuse it.
                try { using MemoryStream invalid = Utf8Stream("<pef/>"); dialog.LoadPefDocument(invalid); }
                catch (BraillePreparationException) { rejected = true; }
                // ReferenceEquals requires the very same document instance to remain, not an equal
                // reparsed copy.
                Require(rejected
                    && ReferenceEquals(result, dialog.ImportedPef)
                    && export.SequenceEqual(dialog.PrepareExport("pef")),
                    "Il risultato valido è stato sostituito dal file non valido.");
            }
            finally { dialog.Close(); }
        });
        test("PEF WPF: cambio formato annulla il risultato e ripristina la griglia", () =>
        {
            BrailleReadyDialog dialog = new(null, false);
            try
            {
                PlaceOffscreen(dialog); dialog.Show(); PumpEvents();
                using MemoryStream valid = Utf8Stream("<pef xmlns='http://www.daisy.org/ns/2008/pef' version='2008-1'><head><meta xmlns:dc='http://purl.org/dc/elements/1.1/'><dc:identifier>urn:own:gui</dc:identifier><dc:format>application/x-pef+xml</dc:format><dc:title>Prova PEF</dc:title></meta></head><body><volume cols='8' rows='4' rowgap='0' duplex='true'><section><page><row>⠁</row></page></section></volume></body></pef>");
                dialog.LoadPefDocument(valid);
                // Picking encoding index 1 in the combo box must discard both the PEF result and
                // the document result.
                Descendants(dialog).OfType<ComboBox>().Single(c => AutomationProperties.GetName(c) == "Codifica del file Braille").SelectedIndex = 1;
                Require(dialog.ImportedPef is null && dialog.ImportedDocument is null, "Risultato del vecchio formato ancora esportabile.");
                using MemoryStream plain = Utf8Stream("⠃"); dialog.LoadDocument(plain, BrailleReadyEncoding.UnicodeUtf8);
                // Unicode export of the single loaded cell is expected to end with a newline.
                Require(dialog.ImportedPef is null && Encoding.UTF8.GetString(dialog.PrepareExport("unicode")) == "⠃\n", "Apertura Unicode dopo PEF non conserva le nuove celle.");
                // After leaving PEF, every editable grid TextBox must be enabled again.
                Require(Descendants(dialog).OfType<TextBox>().Where(t => !t.IsReadOnly).All(t => t.IsEnabled), "Griglia manuale non ripristinata.");
            }
            finally { dialog.Close(); }
        });
    }
    /// <summary>
    /// Both checks round-trip a document through WPF and pass the result to the plain eBiblos
    /// writer, which must accept plain text and refuse formatted runs.
    /// </summary>
    private static void RunPlainEbiblosChecks(Action<string, Action> test)
    {
        test("Nuovo eBiblos: documento testuale letto dall’editor", () =>
        {
            // The text mixes a non-Latin letter, a blank-line break and an emoji; the check
            // compares paragraph texts with whatever split FromText produces.
            DocumentContent basis = DocumentContent.FromText("Testo nuovo Ω\n\nFine 🙂", "Titolo", "Autrice");
            DocumentContent read = WpfRichAdapter.Read(WpfRichAdapter.Create(basis), basis, basis.Title, basis.Author);
            EbiblosPlainDocumentResult result = MainWindow.PreparePlainEbiblosForSmokeTest(read);
            Require(result.Recovery.Document.Paragraphs.Select(p => p.Text).SequenceEqual(basis.Paragraphs.Select(p => p.Text)), "Testo/paragrafi cambiati nel nuovo eBiblos.");
            // Ties the prepared result to the document it was made from.
            EbiblosPlainDocumentWriter.RequireCurrent(read, result);
        });
        test("Nuovo eBiblos: testo formattato rifiutato senza appiattimento", () =>
        {
            // One paragraph whose single run has its first InlineFormatting flag set, which the
            // failure message below calls emphasis.
            DocumentContent original = new("", "", [new("Ricco", ParagraphStyle.Normal) { Runs = [new InlineSpan("Ricco", new(true, false, false, null, null, null, null), null, null, null)] }]);
            DocumentContent read = WpfRichAdapter.Read(WpfRichAdapter.Create(original), original, "", "");
            // The check passes only if InvalidDataException is thrown; the return ends it, and
            // reaching the throw means the writer accepted the formatted run.
            try { MainWindow.PreparePlainEbiblosForSmokeTest(read); }
            catch (InvalidDataException) { return; }
            throw new Exception("Enfasi eliminata dal writer testuale.");
        });
    }
    /// <summary>
    /// Builds a new embosser profile on each call from fixed arguments, including six-dot North
    /// American BRF file encoding.
    /// </summary>
    private static EmbosserDeviceProfile JulietProfile() => new("enabling-juliet-120", 215.9, 279.4, 40, 25, 6, false, EmbosserFileEncoding.NorthAmericanBrfSixDot, false, false, false, true);
}
