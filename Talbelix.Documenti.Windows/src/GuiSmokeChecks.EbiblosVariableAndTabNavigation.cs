/*
 * Checks the application path for saving eBiblos copies and how the editor handles Tab and F6. The
 * eBiblos checks recover a document from bytes, edit it, and pass it through
 * MainWindow.PrepareEbiblosCopyForSmokeTest. One case expects counted changes, the other expects
 * an InvalidDataException. The editor checks open a real MainWindow offscreen. They insert a tab,
 * follow it through the document model, TADOC, DOCX and undo/redo, then move workspace focus with
 * F6 and Shift+F6. Each window is closed without saving in a finally block.
 */
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Paragraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;
internal static partial class GuiSmokeChecks
{
    private static void RunEbiblosVariableChecks(Action<string, Action> test)
    {
        test("Salvataggio eBiblos: testo di lunghezza diversa e bibliografia insieme", () =>
        {
            // The second argument to FromBytes is true in both eBiblos checks.
            byte[] original = BibliographyFixture();
            DocumentContent source = Core.Import.EbiblosTextRecovery.FromBytes(original, true).Document;
            Paragraph paragraph = source.Paragraphs[0];
            InlineSpan[] spans = [.. paragraph.Runs];
            // The new text has a different length from the original and ends in a surrogate pair.
            // The title change below also makes the rewrite touch one bibliographic field.
            spans[0] = spans[0] with { Text = "Corpo ampliato \U0001F600" };
            // Text is set to the edited first span's text and Runs to the edited array, so the
            // paragraph text and its spans agree.
            DocumentContent edited = source with
            {
                Title = "Titolo ampliato",
                Paragraphs = [paragraph with { Text = spans[0].Text, Runs = spans }]
            };
            Core.Export.EbiblosBibliographicRewriteResult rewrite = MainWindow.PrepareEbiblosCopyForSmokeTest(original, edited);
            // Exactly one changed fragment and one changed bibliographic field are expected.
            // Recovering the rewritten bytes must return the new title and paragraph text.
            if (rewrite.ChangedFragments != 1 || rewrite.ChangedBibliographicFields != 1
                || rewrite.Recovery.Document.Title != edited.Title
                || rewrite.Recovery.Document.Paragraphs[0].Text != edited.Paragraphs[0].Text)
                throw new Exception("Il salvataggio applicativo non conserva testo variabile e bibliografia.");
        });
        test("Salvataggio eBiblos: testo variabile rifiuta XML opaco", () =>
        {
            // Builds a minimal input by hand: a header line, a 4-byte little-endian XML length,
            // the XML itself, two numeric lines, and UTF-16LE text ended by U+2029.
            byte[] xml = System.Text.Encoding.UTF8.GetBytes("<Biblos><Range start='1'/></Biblos>");
            // The length prefix is the UTF-8 byte count of the XML, written as a little-endian
            // Int32.
            var xmlLength = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(xmlLength, xml.Length);
            byte[] original = [.. System.Text.Encoding.UTF8.GetBytes("EBIBLOS3\r\n"), .. xmlLength, .. xml,
                .. System.Text.Encoding.UTF8.GetBytes("-8 1 3 2\r\n0 1 0 8 0 0\r\n"),
                .. System.Text.Encoding.Unicode.GetBytes("Prima" + '\u2029')];
            DocumentContent source = Core.Import.EbiblosTextRecovery.FromBytes(original, true).Document;
            Paragraph paragraph = source.Paragraphs[0];
            InlineSpan[] spans = [.. paragraph.Runs];
            // Lengthening the text is what this input must refuse.
            spans[0] = spans[0] with { Text = "Testo piu lungo" };
            // Only InvalidDataException counts as success and returns early. Any other exception
            // leaves the lambda and fails the check. Returning without an exception reaches the
            // throw below.
            try
            {
                MainWindow.PrepareEbiblosCopyForSmokeTest(original, source with
                {
                    Paragraphs = [paragraph with { Text = spans[0].Text, Runs = spans }]
                });
            }
            catch (InvalidDataException) { return; }
            throw new Exception("Il percorso applicativo ha ammesso un riferimento XML opaco.");
        });
    }
    private static void RunEditorTabNavigationChecks(Action<string, Action> test)
    {
        test("Tab editor: diagnosi stampa distingue il profilo dall'errore Windows senza inviare byte", () =>
        {
            // DescribeRawPrintFailure returns a pair: Item1 must differ between the two kinds of
            // failure, and Item2 carries the readable text.
            var profile = AdvancedBrailleDialog.DescribeRawPrintFailure(
                new BraillePreparationException("Griglia non corrispondente."));
            var raw = AdvancedBrailleDialog.DescribeRawPrintFailure(
                new Win32Exception(1801, "Apertura stampante non riuscita."));
            // The Win32 text must keep the numeric code, the given message, and the system message
            // for code 1801 that Win32Exception builds from the code alone.
            if (profile.Item1 == raw.Item1 || !profile.Item2.Contains("Griglia non corrispondente.")
                || !raw.Item2.Contains("1801") || !raw.Item2.Contains("Apertura stampante non riuscita.")
                || !raw.Item2.Contains(new Win32Exception(1801).Message))
                throw new Exception("La diagnosi nasconde il codice Windows o confonde il profilo con la comunicazione.");
        });
        test("Tab editor: tabulazione scritta, annullabile e conservata nel modello", () =>
        {
            var window = new MainWindow();
            try
            {
                PlaceOffscreen(window); window.Show(); PumpEvents();
                RichTextBox editor = window.EditorForSmokeTest;
                // One run "PrimaDopo" replaces the document. Offset 5 puts the caret after
                // "Prima", so the tab should land between the two words.
                editor.Document = new FlowDocument(new System.Windows.Documents.Paragraph(new Run("PrimaDopo")));
                TextPointer start = ((System.Windows.Documents.Paragraph)editor.Document.Blocks.FirstBlock)
                    .Inlines.OfType<Run>().Single().ContentStart;
                editor.CaretPosition = start.GetPositionAtOffset(5);
                editor.Focus(); Keyboard.Focus(editor); PumpEvents();
                // AcceptsTab must be true and TabForward executable; otherwise Tab would move
                // focus out of the editor.
                if (!editor.AcceptsTab || !EditingCommands.TabForward.CanExecute(null, editor))
                    throw new Exception("Tab viene ancora usato per uscire dall'editor.");
                EditingCommands.TabForward.Execute(null, editor); PumpEvents();
                // The text is captured here so the redo check below can compare it exactly.
                // Removing the tabs must leave "PrimaDopo" whole.
                string text = new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text;
                if (!text.Contains('\t') || !text.Replace("\t", "").Contains("PrimaDopo"))
                    throw new Exception("Il comando Tab non inserisce la tabulazione nel documento: "
                        + System.Text.Json.JsonSerializer.Serialize(text));
                // The editor content is read into the core model, with an empty document as the
                // base.
                DocumentContent tabbed = WpfRichAdapter.Read(
                    editor.Document, DocumentContent.FromText("", "", ""), "", "", null);
                if (!tabbed.Paragraphs.Any(p => p.Text.Contains('\t')))
                    throw new Exception("La tabulazione sparisce nel modello del documento.");
                using (var tadoc = new MemoryStream())
                {
                    // Position is reset to 0 after export because the import reads the same stream
                    // from where the writer stopped.
                    RichDocumentFormats.ExportTadoc(tabbed, tadoc); tadoc.Position = 0;
                    if (!RichDocumentFormats.ImportTadoc(tadoc).Document.Paragraphs.Any(p => p.Text.Contains('\t')))
                        throw new Exception("Il salvataggio TADOC perde la tabulazione scritta.");
                }
                using (var docx = new MemoryStream())
                {
                    DocumentFormats.ExportDocx(tabbed, docx); docx.Position = 0;
                    if (!DocumentFormats.ImportDocx(docx).Document.Paragraphs.Any(p => p.Text.Contains('\t')))
                        throw new Exception("Il salvataggio DOCX perde la tabulazione scritta.");
                }
                // Undo must remove the tab, and Redo must restore exactly the text captured after
                // the insert.
                editor.Undo(); PumpEvents();
                if (new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text.Contains('\t'))
                    throw new Exception("Annulla non elimina la tabulazione appena scritta.");
                editor.Redo(); PumpEvents();
                if (new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text != text)
                    throw new Exception("Ripeti non ripristina il testo con tabulazione.");
                // The editor's automation help text must name F6 as the way out.
                if (!AutomationProperties.GetHelpText(editor).Contains("F6"))
                    throw new Exception("Il comando per uscire dall'editor non è esposto all'accessibilità.");
            }
            finally { window.CloseWithoutSavingForSmokeTest(); PumpEvents(); }
        });
        test("Tab editor: F6 esce dal documento e Maiusc+F6 vi ritorna senza cambiare il testo", () =>
        {
            var window = new MainWindow();
            try
            {
                PlaceOffscreen(window); window.Height = 800; window.Show(); PumpEvents();
                RichTextBox editor = window.EditorForSmokeTest;
                string before = new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text;
                editor.Focus(); Keyboard.Focus(editor); PumpEvents();
                // false moves forward to the main commands, where a Button must get focus; true
                // moves back to the editor.
                window.MoveWorkspaceFocus(false); PumpEvents();
                if (FocusManager.GetFocusedElement(window) is not Button)
                    throw new Exception("F6 non raggiunge i comandi principali.");
                window.MoveWorkspaceFocus(true); PumpEvents();
                if (!ReferenceEquals(FocusManager.GetFocusedElement(window), editor))
                    throw new Exception("Maiusc+F6 non riporta al documento.");
                // With ActionsPanel collapsed, forward focus must still leave the editor and reach
                // a MenuItem.
                Descendants(window).OfType<FrameworkElement>().Single(x => x.Name == "ActionsPanel")
                    .Visibility = Visibility.Collapsed;
                window.MoveWorkspaceFocus(false); PumpEvents();
                if (Keyboard.FocusedElement is not MenuItem)
                    throw new Exception("F6 resta intrappolato quando le azioni principali sono nascoste.");
                window.MoveWorkspaceFocus(true); PumpEvents();
                // The round trip must end on the same editor with the text unchanged from before.
                if (!ReferenceEquals(FocusManager.GetFocusedElement(window), editor)
                    || new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text != before)
                    throw new Exception("Il ritorno all'editor cambia il documento o fallisce.");
            }
            finally { window.CloseWithoutSavingForSmokeTest(); PumpEvents(); }
        });
    }
}
