/*
 * Smoke checks for two areas: clipboard copy, cut and paste in the rich editor, and the combined
 * update of fields, contents and indexes. Each check is handed to the test callback as a name and
 * a body, and each body fails through Check or by throwing an exception. The clipboard checks
 * build editors or DataObjects and pass them to WpfClipboardPolicy with a consent callback. The
 * check then looks at the format that comes back and at whether consent was requested. The
 * derived-content checks share DerivedContentFixture, which puts page fields into the contents
 * heading before the update runs through MainWindow and DocumentDerivedContent.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Media;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Each body builds its own editors, so the checks share no objects. The only state carried
    /// between them is whatever the policy keeps across copies, and the revocation check depends on
    /// that state.
    /// </summary>
    private static void RunDailyClipboardChecks(Action<string, Action> test)
    {
        test("Appunti quotidiani: testo formattato e link interni alla sessione conservati", () =>
        {
            var editor = CreateLinkedSelectionEditor();
            // The consent callback throws, so this check passes only if an authentic internal copy
            // is accepted without asking for consent, and XAML must then be the chosen format.
            Check(WpfClipboardPolicy.TryPreparePaste(CopyPlainSelection(editor), _ => throw new InvalidOperationException("Consenso richiesto per dati interni esatti."),
                    out var data, out var selectedFormat), "Copia autentica rifiutata.");
            Check(selectedFormat == DataFormats.Xaml && data is not null, "Il contenuto interno viene degradato a testo.");

            // The pasted XAML is loaded into an empty FlowDocument and read back through
            // WpfRichAdapter against empty base content. The bold, italic and link checks
            // therefore look at model runs, not at WPF elements.
            var restore = new FlowDocument();
            var restored = new TextRange(restore.ContentStart, restore.ContentEnd);
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes((string)data!.GetData(DataFormats.Xaml)!)))
            {
                restored.Load(stream, DataFormats.Xaml);
                var document = WpfRichAdapter.Read(restore, DocumentContent.FromText("", "", ""), "", "");
                Check(document.Paragraphs.SelectMany(p => p.EffectiveRuns).Any(r => r.Text.Contains("Testo", StringComparison.Ordinal)
                    && r.Formatting?.Bold == true), "Grassetto perso nel trasferimento interno.");
                Check(document.Paragraphs.SelectMany(p => p.EffectiveRuns).Any(r => r.Link == "https://example.org/documento"
                    && r.Formatting?.Italic == true), "Link o corsivo persi nel trasferimento interno.");
                // The source editor must still have IsDocumentEnabled off after the copy and
                // paste, so the transfer must not turn on link navigation there.
                Check(!editor.IsDocumentEnabled, "Il trasferimento abilita la navigazione del documento.");
            }
        });

        test("Appunti quotidiani: marchio copiato e XAML alterato non autorizzano markup esterno", () =>
        {
            var authentic = CopyPlainSelection(CreateLinkedSelectionEditor());
            // The forgery copies every format from an authentic copy except XAML, then puts
            // different markup in its place. A policy that trusted only the copied marker formats
            // would accept it.
            var forged = new DataObject();
            foreach (var name in authentic.GetFormats(false).Where(name => name != DataFormats.Xaml))
                forged.SetData(name, authentic.GetData(name, false)!, false);
            forged.SetData(DataFormats.Xaml, "<ObjectDataProvider xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" />", false);

            var prompted = 0;
            // With consent refused, the paste must fail. The prompted counter must reach exactly
            // 1, which proves consent was asked for once before any conversion happened.
            Check(!WpfClipboardPolicy.TryPreparePaste(forged, _ => { prompted++; return false; }, out _, out _),
                "Il solo marchio autentica un payload modificato.");
            Check(prompted == 1, "Conversione esterna senza consenso.");
            // With consent granted, the result must be downgraded to Unicode text, and data must
            // contain no format other than that one.
            Check(WpfClipboardPolicy.TryPreparePaste(forged, _ => true, out var data, out var format) && format == DataFormats.UnicodeText,
                "Il consenso consente qualcosa oltre il solo testo.");
            Check(data!.GetFormats(false).All(f => f == DataFormats.UnicodeText), "Il dato convertito include markup non verificato.");
        });

        test("Appunti quotidiani: rich esterno annullato conserva selezione e documento", () =>
        {
            var editor = CreateLinkedSelectionEditor();
            var selectedText = editor.Selection.Text;
            // External data offers both plain text and RTF, and the paste event asks for RTF. The
            // consent callback always refuses.
            var external = new DataObject();
            external.SetData(DataFormats.UnicodeText, "esterno", false);
            external.SetData(DataFormats.Rtf, @"{\rtf1 esterno}", false);
            var warnings = new List<string>();
            WpfClipboardPolicy.Attach(editor, warnings.Add, _ => false);
            var pasteEvent = new DataObjectPastingEventArgs(external, false, DataFormats.Rtf);
            // The attached handler must cancel the paste command and leave the selected text
            // unchanged. It must also report exactly one warning rather than quietly falling back
            // to plain text.
            editor.RaiseEvent(pasteEvent);
            Check(pasteEvent.CommandCancelled && editor.Selection.Text == selectedText,
                "Annullare Incolla modifica il documento o consente la degradazione.");
            Check(warnings.Count == 1, "Annullamento non comunicato.");
            // Plain external text needs no consent, because the callback throws and any prompt
            // would fail this check.
            Check(WpfClipboardPolicy.TryPreparePaste(new DataObject(DataFormats.UnicodeText, "testo semplice"),
                    _ => throw new InvalidOperationException("Consenso per testo puro."), out var pure, out var pureFormat)
                && pureFormat == DataFormats.UnicodeText, "Testo esterno semplice bloccato.");
        });

        test("Appunti quotidiani: taglia oggetti e segnalibri viene fermato prima della rimozione", () =>
        {
            var paragraph = new System.Windows.Documents.Paragraph(new Run("prima"));
            // The embedded UI element carries an InlineSpan tag with the id "n1". The failure
            // message treats this as a note reference, which must make the selection non-simple.
            paragraph.Inlines.Add(new InlineUIContainer(new TextBlock { Text = "[nota]" })
            { Tag = new InlineSpan("", null, "n1", null, null) });
            paragraph.Inlines.Add(new Run("dopo"));
            var editor = new RichTextBox { Document = new FlowDocument(paragraph), IsDocumentEnabled = false };
            editor.SelectAll();
            Check(!WpfClipboardPolicy.IsSimpleSelection(editor, out var fields),
                "Riferimento nota ritenuto trasferibile senza semantica.");
            var selectedText = editor.Selection.Text;
            var warnings = new List<string>();
            // The consent callback throws, so a cut that tried to downgrade the object would fail
            // the check here instead of removing the content.
            WpfClipboardPolicy.Attach(editor, warnings.Add, _ => throw new InvalidOperationException("Taglia non deve degradare oggetti."));
            // Cut must be stopped before anything is removed: the selected text and the single
            // InlineUIContainer must survive, and one warning must be reported.
            ApplicationCommands.Cut.Execute(null, editor);
            Check(editor.Selection.Text == selectedText
                && paragraph.Inlines.OfType<InlineUIContainer>().Count() == 1, "Taglia rimuove l’oggetto non trasferibile.");
            Check(warnings.Count == 1, "Taglia interrotto senza indicazione.");

            // This paragraph's model tag carries a bookmark, which on its own must also make the
            // selection non-simple.
            var bookmark = new System.Windows.Documents.Paragraph(new Run("Segnalibro"))
            { Tag = new Core.Paragraph("Segnalibro", ParagraphStyle.Normal)
                { Bookmarks = new[] { "destinazione" } } };
            var bookmarked = new RichTextBox { Document = new FlowDocument(bookmark) };
            bookmarked.SelectAll();
            Check(!WpfClipboardPolicy.IsSimpleSelection(bookmarked, out fields),
                "Il segnalibro viene trasferito come semplice aspetto.");
        });

        test("Appunti quotidiani: una nuova copia revoca il precedente payload della sessione", () =>
        {
            // Two separate copies are made in order. The second must invalidate the first copy's
            // token, and the second must still paste as XAML even though consent is refused.
            // Swapping the two copies would reverse which paste is expected to fail.
            var first = CopyPlainSelection(CreateLinkedSelectionEditor());
            var second = CopyPlainSelection(CreateLinkedSelectionEditor());
            Check(!WpfClipboardPolicy.TryPreparePaste(first, _ => false, out _, out _),
                "Vecchio token della sessione ancora autorizzato.");
            Check(WpfClipboardPolicy.TryPreparePaste(second, _ => false, out _, out var format)
                && format == DataFormats.Xaml, "Nuovo token non valido.");
            // Every format of the second copy is reused except the plain text, which is replaced.
            // A token bound only to the XAML would wrongly authenticate this data.
            var changedText = new DataObject();
            foreach (var name in second.GetFormats(false).Where(name => name != DataFormats.UnicodeText))
                changedText.SetData(name, second.GetData(name, false)!, false);
            changedText.SetData(DataFormats.UnicodeText, "testo alterato", false);
            Check(!WpfClipboardPolicy.TryPreparePaste(changedText, _ => false, out _, out _),
                "Testo diverso autenticato dal solo XAML.");
        });

        test("Appunti quotidiani: titoli semantici esclusi dal trasferimento soltanto visivo", () =>
        {
            // For each paragraph style other than Normal, a one-paragraph document must be refused
            // as a simple selection with a reason that mentions "titoli".
            foreach (var style in Enum.GetValues<ParagraphStyle>().Where(s => s != ParagraphStyle.Normal))
            {
                var content = new DocumentContent("", "",
                    new[] { new Core.Paragraph("Capitolo", style) });
                var editor = new RichTextBox { Document = WpfRichAdapter.Create(content), IsDocumentEnabled = false };
                editor.SelectAll();
                Check(!WpfClipboardPolicy.IsSimpleSelection(editor, out var reason)
                    && reason.Contains("titoli", StringComparison.Ordinal),
                    $"Il titolo {style} viene trasferito come semplice aspetto.");
                var data = new DataObject(DataFormats.UnicodeText, editor.Selection.Text);
                // RegisterCopy must return false for a heading, so no simple-transfer token is
                // issued for it.
                Check(!WpfClipboardPolicy.RegisterCopy(editor, data),
                    "Il titolo riceve un token di trasferimento semplice.");
            }
        });

        test("Editor quotidiano: stile assegnato a tutte le voci e celle selezionate", () =>
        {
            // The window is created outside the try block, so finally closes it without saving
            // even when a check fails. The same pattern is used in the later window checks.
            var window = new MainWindow();
            try
            {
                var editor = window.EditorForSmokeTest;
                var first = new System.Windows.Documents.Paragraph(new Run("voce uno"));
                var second = new System.Windows.Documents.Paragraph(new Run("voce due"));
                var list = new System.Windows.Documents.List();
                list.ListItems.Add(new ListItem(first));
                list.ListItems.Add(new ListItem(second));
                var cell = new System.Windows.Documents.Paragraph(new Run("cella"));
                var row = new TableRow();
                row.Cells.Add(new TableCell(cell));
                var group = new TableRowGroup();
                group.Rows.Add(row);
                var table = new Table();
                table.RowGroups.Add(group);
                // The document holds a two-item list and a one-cell table, so SelectAll covers
                // list items and table cells together.
                editor.Document = new FlowDocument();
                editor.Document.Blocks.Add(list);
                editor.Document.Blocks.Add(table);
                editor.SelectAll();
                window.ApplyStyleForSmokeTest(ParagraphStyle.Heading2);
                // Each of the three paragraphs, read back through ReadSemanticStyle, must be
                // Heading2. A style applied only to top-level blocks would miss all of them.
                Check(new System.Windows.Documents.Paragraph[] { first, second, cell }.All(
                    p => WpfRichAdapter.ReadSemanticStyle(p) == ParagraphStyle.Heading2),
                    "Le voci o le celle selezionate sono state ignorate.");
            }
            finally { window.CloseWithoutSavingForSmokeTest(); }
        });
    }

    /// <summary>
    /// The fixture is the joint-index fixture with one change. The heading that the paragraph after
    /// the embedded contents start resolves to is rewritten to hold a page-number field and a
    /// page-count field.
    /// </summary>
    private static DocumentContent DerivedContentFixture()
    {
        var source = JointIndexFixture();
        var contents = DocumentEmbeddedContents.Read(source);
        var contentsHeading = DocumentEmbeddedContents.ResolveHeading(
            source, contents.StartParagraphIndex + 1);
        // ToArray gives a separate array, so replacing the heading below leaves the source's
        // paragraph list untouched.
        var paragraphs = source.Paragraphs.ToArray();
        var heading = paragraphs[contentsHeading];
        var page = DocumentTextFields.CreatePageField(source, DocumentTextField.PageNumber);
        var pages = DocumentTextFields.CreatePageField(source, DocumentTextField.PageCount);
        var parts = new[]
        {
            new InlineSpan("alpha ", null),
            page,
            new InlineSpan(" / ", null),
            pages
        };
        // Text is rebuilt by joining the run texts, for example "alpha " + page field text + " / "
        // + count field text, so that Text always matches Runs.
        paragraphs[contentsHeading] = heading with
        {
            Text = string.Concat(parts.Select(r => r.Text)),
            Runs = parts
        };
        // A new record is returned with the modified array. The combined update then has exactly
        // two fields to refresh.
        return source with { Paragraphs = paragraphs };
    }

    private static void RunDerivedContentChecks(Action<string, Action> test)
    {
        test("Aggiornamento completo WPF: campi e indici stabili con sezioni", () =>
        {
            var source = DerivedContentFixture();
            // The source is serialized before the update, so the final comparison shows that
            // neither the preview nor Apply changed the input document.
            var sourceJson = JsonSerializer.Serialize(source);
            var preview = MainWindow.CompleteDerivedContentForSmokeTest(source);
            var updated = DocumentDerivedContent.Apply(source, preview);
            MainWindow.VerifyPrintedPageFieldCache(updated);
            var pages = MainWindow.CaptureTextFieldPagination(updated);
            var occurrences = DocumentTextFields.Enumerate(updated);
            var contents = DocumentEmbeddedContents.Read(updated);
            var contentsHeading = DocumentEmbeddedContents.ResolveHeading(
                updated, contents.StartParagraphIndex + 1);
            // The expected results are: exactly the fixture's two fields, both contents and
            // analytical index present, and the page-count cache equal to the paginated page count
            // in invariant digits. The first contents entry must also start with the heading text
            // followed by " — pagina ".
            if (preview.FieldCount != 2 || !preview.HasContents || !preview.HasAnalyticalIndex
                || occurrences.Single(f => f.Field == DocumentTextField.PageCount).CachedText !=
                   pages.Paragraphs.PageCount.ToString(CultureInfo.InvariantCulture)
                || !updated.Paragraphs[contents.StartParagraphIndex + 1].Text
                    .StartsWith(updated.Paragraphs[contentsHeading].Text + " — pagina ")
                || JsonSerializer.Serialize(source) != sourceJson)
                throw new Exception("Campi, sommario o sorgente incoerenti.");

            // Running the full update again on the applied result must settle in one cycle and
            // produce a copy whose JSON matches updated. Once applied, the update must change
            // nothing further.
            var second = MainWindow.CompleteDerivedContentForSmokeTest(updated);
            if (second.Cycles != 1 || JsonSerializer.Serialize(second.CreateCopy())
                != JsonSerializer.Serialize(updated))
                throw new Exception("Risultato non stabilizzato dopo il ciclo completo.");
        });

        test("Aggiornamento completo WPF: copia da salvare e focus preservato", () =>
        {
            var window = new MainWindow();
            try
            {
                window.Show();
                window.SetDocumentForWindowsAcceptanceSmokeTest(DerivedContentFixture());
                // Events are pumped after showing the window and after opening the copy, so queued
                // dispatcher work finishes before the editor and focus are inspected.
                PumpEvents();
                var oldEditor = window.EditorForSmokeTest;
                var content = window.SubdocumentContentForSmokeTest;
                var preview = MainWindow.CompleteDerivedContentForSmokeTest(content);
                window.OpenDerivedContentCopy(content, preview);
                PumpEvents();
                // Opening the copy must replace the editor instance, report the recovery copy
                // state for the updated file name and put keyboard focus in the new editor. The
                // old editor must still contain the unchanged "alpha" text.
                if (ReferenceEquals(oldEditor, window.EditorForSmokeTest)
                    || !window.RecoveryCopyStateForSmokeTest("documento-campi-indici-aggiornati.tadoc")
                    || !window.EditorForSmokeTest.IsKeyboardFocusWithin
                    || !new TextRange(oldEditor.Document.ContentStart,
                        oldEditor.Document.ContentEnd).Text.Contains("alpha"))
                    throw new Exception("Copia, sorgente o focus mancanti.");
            }
            finally
            {
                window.CloseWithoutSavingForSmokeTest();
                // Pumping after closing lets the closed window's queued work run before the next
                // check starts.
                PumpEvents();
            }
        });

        test("Aggiornamento completo WPF: comando raggiungibile nel menu", () =>
        {
            var window = new MainWindow();
            try
            {
                // The command counts as reachable if any menu item among the window's structured
                // controls has a header containing the full command text.
                if (!StructuredControls(window).OfType<MenuItem>().Any(m =>
                    m.Header?.ToString()?.Contains("Aggiorna campi, sommario e indici") == true))
                    throw new Exception("Comando congiunto non presente.");
            }
            finally { window.CloseWithoutSavingForSmokeTest(); }
        });
    }
}
