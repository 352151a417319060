/*
 * Smoke checks for the WPF editor: heading levels, index context labels, index navigation and
 * index regeneration. Each Run method passes named actions to the test callback, and every action
 * throws an Exception with an Italian message on the first mismatch. Many checks round-trip core
 * DocumentContent through WpfRichAdapter.Create and Read and compare the two sides. Checks that
 * open a window show it, call PumpEvents so pending UI work runs before reading state, and close
 * it in a finally block, so a failing check does not leave the window open.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Automation;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using Talbelix.Documenti.Core.Import;
using Paragraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks {
	private static void RunHeadingLevelChecks(Action<string, Action> test)
	{
	// The SequenceEqual fails on any change in paragraph count or order as well as style. The
	// font-size condition covers every WPF paragraph, body text included, so any paragraph
	// rendered below 18 fails.
	test("Titoli WPF: nove livelli conservati senza ridurre il testo normale", () => {
		var source = SampleForHeadingLevels();
		var document = WpfRichAdapter.Create(source);
		var editor = new RichTextBox { Document = document };
		var window = new Window { Content = editor };
		try {
			PlaceOffscreen(window);
			window.Show();
			// Lets the shown window process queued work before the document is read back.
			PumpEvents();
			var converted = WpfRichAdapter.Read(document, source, "", "", null);
			if (!converted.Paragraphs.Select(p => p.Style).SequenceEqual(
				source.Paragraphs.Select(p => p.Style)) || document.Blocks.OfType<System.Windows.Documents.Paragraph>().Any(p => p.FontSize < 18))
				throw new Exception("Livelli persi o titoli troppo piccoli.");
		} finally {
			window.Close();
		}
	});

	test("Titoli applicativi WPF: menu7..9 e annulla/ripeti reali", () => {
	// Each level gets a fresh MainWindow, so undo history from one level cannot satisfy the
	// CanUndo check for the next.
	foreach (var level in new[] { 7, 8, 9 })
	{
	Console.Error.WriteLine("HeadingQA begin " + level);
		var window = new MainWindow();
		try {
			PlaceOffscreen(window);
			window.Show();
			PumpEvents();
			Console.Error.WriteLine("HeadingQA shown " + level);
			// Single throws if no menu item, or more than one, has both the level string as Tag
			// and the header "Titolo _N", where the underscore is WPF's access-key marker.
			var item = Descendants(window).OfType<MenuItem>().Single(m =>
				m.Tag as string == level.ToString() && m.Header?.ToString() == "Titolo _" + level);
			Console.Error.WriteLine("HeadingQA menu found " + level);
			// Raises the routed Click event directly instead of simulating input.
			item.RaiseEvent(new System.Windows.RoutedEventArgs(MenuItem.ClickEvent));
			Console.Error.WriteLine("HeadingQA clicked " + level);
			PumpEvents();
			var editor = window.EditorForSmokeTest;
			var paragraph = editor.Document.Blocks.OfType<System.Windows.Documents.Paragraph>().First();
			// The cast makes the check rely on each heading style's numeric value equalling its
			// level, for example 7 for Heading7.
			if ((int)WpfRichAdapter.ReadSemanticStyle(paragraph) != level || !editor.CanUndo)
				throw new Exception("Menu non applica titolo o non registra undo.");
			Console.Error.WriteLine("HeadingQA before undo " + level);
			editor.Undo();
			PumpEvents();
			// After undo the paragraph must be back to the style whose value is 0.
			if (WpfRichAdapter.ReadSemanticStyle(paragraph) != 0)
				throw new Exception("Annulla lascia il nuovo livello.");
			Console.Error.WriteLine("HeadingQA before redo " + level);
			editor.Redo();
			PumpEvents();
			if ((int)WpfRichAdapter.ReadSemanticStyle(paragraph) != level)
				throw new Exception("Ripeti perde il titolo.");
		} finally {
			Console.Error.WriteLine("HeadingQA closing " + level);
			// Closes without saving so the edited document does not leave the window waiting.
			window.CloseWithoutSavingForSmokeTest();
			Console.Error.WriteLine("HeadingQA closed " + level);
		}
	}
	});

	test("Titoli eBiblos WPF: livello9 recuperato e conservato nell'editor", () => {
		var raw = EbiblosObjectsFixture();
		// The search is on raw ASCII bytes. In "hlv=2", offset+4 points at the digit, after 'h',
		// 'l', 'v' and '='. Overwriting it turns the marker into "hlv=9" without changing the
		// fixture's length.
		var offset = raw.AsSpan().IndexOf("hlv=2"u8);
		if (offset < 0) throw new Exception("Fixture non trovata.");
		raw[offset + 4] = (byte)'9';
		var recovered = EbiblosTextRecovery.FromBytes(raw, true);
		var document = WpfRichAdapter.Create(recovered.Document);
		var readBack = WpfRichAdapter.Read(document, recovered.Document, "", "", null);
		// Exactly one recovered heading is required, and it must still be Heading9 after the WPF
		// round trip.
		if (recovered.RecoveredHeadings != 1
			|| readBack.Paragraphs[0].Style != ParagraphStyle.Heading9)
			throw new Exception("Titolo profondo non recuperato o perso nell'editor.");
	});

	test("Titoli WPF: traduzione con DLLWindows conserva tutti i livelli", () => {
		var source = SampleForHeadingLevels();
		var configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory);
		var options = new BrailleLayoutOptions(40, 25, 0, 0, 0, 0, "", false, false, 1);
		var pages = new BrailleStructuredDocumentService().PreparePaginated(source, configuration,
			options, new BrailleStructureOptions(2, 2, true, true, true),
			null, null).Pages;
		// Distinct counts source paragraphs, not rows, so a heading that wraps across several
		// "titolo" rows or pages counts once. Nine means one for each sample heading level.
		var headingRows = pages.SelectMany(p => p.Rows)
			.Where(r => r.Role == "titolo")
			.Select(r => r.SourceParagraph)
			.Distinct()
			.Count();
		if (headingRows != 9) throw new Exception("Alcuni titoli persi nella trascrizione Windows.");
	});
}

	private static void RunIndexContextChecks(Action<string, Action> test)
	{
	// Offset 501 is the 'b' of "braille": 500 'x' characters, then a space at index 500. The label
	// must stay within 640 characters yet keep the match and the two-unit emoji that follows it.
	test("Contesti indice WPF: etichette Unicode limitate e selettore accessibile", () => {
		IReadOnlyList<string> labels = DocumentIndexContext.Describe(
			DocumentContent.FromText(new string('x', 500) + " braille 😀 fine", "", ""),
			new[] { new DocumentIndexLocation(0, 501, 7, "braille") });
		// The title passed here must come back as the ListBox's automation name.
		var dialog = new IndexDestinationDialog("Scegli l’occorrenza nella sorgente", labels, "_Vai alla sorgente");
		var list = StructuredControls(dialog).OfType<ListBox>().Single();
		if (AutomationProperties.GetName(list) != "Scegli l’occorrenza nella sorgente"
			|| list.Items.Count != 1 || list.Items[0] is not string label
			|| label != labels[0] || label.Length > 640
			|| !label.Contains("braille") || !label.Contains("😀") || dialog.SelectedIndex != 0)
			throw new Exception("Contesto limitato o nome accessibile non conservato nel selettore.");
		dialog.Close();
	});
	}

	private static void RunIndexNavigationChecks(Action<string, Action> test)
	{
	// "braille" starts at UTF-16 index 4: é takes one unit, 😀 takes two and the space one. The
	// runs split the word as "br" in a plain Run and "aille" inside a link, so the returned range
	// must cross into the Hyperlink.
	test("Navigazione indice WPF: selezione UTF16 fra Run e Hyperlink con Unicode", () => {
		const string text = "é😀 braille fine";
		var paragraph = new Paragraph(text, ParagraphStyle.Normal) { Runs = [
			new InlineSpan("é😀 br"), new InlineSpan("aille", Link: "https://example.org"),
			new InlineSpan(" fine")] };
		var content = new DocumentContent("Libro", "",
			new[] { paragraph });
		var converted = WpfRichAdapter.Create(content);
		var found = new DocumentIndexLocation(0, 4, 7, "braille");
		// IndexBodyParagraphs must map the single source paragraph to exactly one WPF paragraph.
		if (MainWindow.IndexLocationRange(
				MainWindow.IndexBodyParagraphs(converted, content).Single(), paragraph, found).Text != "braille")
			throw new Exception("Selezione UTF16 o attraversamento hyperlink non corretto.");
	});

	// The WPF LineBreak stands for the '\n' in the source text. "prima" occupies indices 0 to 4
	// and '\n' is at 5, so "braille" starts at 6.
	test("Navigazione indice WPF: paragrafi nuovi e interruzioni senza includere celle", () => {
		var converted = new FlowDocument();
		var bodyParagraph = new System.Windows.Documents.Paragraph();
		bodyParagraph.Inlines.Add(new Run("prima"));
		bodyParagraph.Inlines.Add(new LineBreak());
		bodyParagraph.Inlines.Add(new Run("braille"));
		converted.Blocks.Add(bodyParagraph);
		var table = new Table();
		var group = new TableRowGroup();
		var row = new TableRow();
		row.Cells.Add(new TableCell(new System.Windows.Documents.Paragraph(new Run("cella"))));
		group.Rows.Add(row);
		table.RowGroups.Add(group);
		converted.Blocks.Add(table);
		var source = new Paragraph("prima\nbraille", ParagraphStyle.Normal);
		var content = new DocumentContent("Libro", "", [source]);
		// A length of 1 means the paragraph inside the table cell is not counted as a body
		// paragraph, even though it follows the body in Blocks.
		if (MainWindow.IndexBodyParagraphs(converted, content).Length != 1
			|| MainWindow.IndexLocationRange(bodyParagraph, source,
				new DocumentIndexLocation(0, 6, 7, "braille")).Text != "braille")
			throw new Exception("Interruzione o paragrafo senza Tag non mappato.");
	});

	test("Navigazione indice WPF: selettore leggibile e scelta iniziale", () => {
		var dialog = new IndexDestinationDialog("Scegli l’occorrenza nella sorgente",
			new[] { "Occorrenza1. Paragrafo2. braille", "Occorrenza2. Paragrafo5. braille" }, "_Vai alla sorgente");
		var list = StructuredControls(dialog).OfType<ListBox>().Single();
		if (AutomationProperties.GetName(list) != "Scegli l’occorrenza nella sorgente"
			|| dialog.SelectedIndex != 0)
			throw new Exception("Nome accessibile o scelta iniziale assente.");
		// Changing the ListBox selection must be reflected in the dialog's SelectedIndex.
		list.SelectedIndex = 1;
		if (dialog.SelectedIndex != 1)
			throw new Exception("Scelta non conservata.");
		dialog.Close();
	});

	// Builds an analytical index for "braille" over a text with two occurrences, opens it as a
	// copy, then navigates back to the source. A second navigation after the source is edited must
	// be rejected.
	test("Navigazione indice WPF: sorgente esatta selezionata e modifiche rifiutate", () => {
		var window = new MainWindow();
		try {
			window.Show();
			var content = DocumentContent.FromText("braille voce braille", "", "");
			window.SetDocumentForWindowsAcceptanceSmokeTest(content);
			PumpEvents();
			RichTextBox editor = window.EditorForSmokeTest;
			DocumentContent subdocument = window.SubdocumentContentForSmokeTest;
			DocumentAnalyticalIndexPlan plan =
				DocumentAnalyticalIndex.Find(subdocument, ["braille"], null);
			DocumentAnalyticalPagination pagination =
				MainWindow.CaptureAnalyticalIndexPagination(subdocument, plan);
			DocumentAnalyticalIndexPreview preview =
				DocumentAnalyticalIndex.Preview(subdocument, plan, pagination);
			// Opening the copy switches the active editor, so the pending index is read from
			// SubdocumentContentForSmokeTest after this call.
			window.OpenAnalyticalIndexCopy(subdocument, preview);
			PumpEvents();
			var pendingIndex = window.SubdocumentContentForSmokeTest;
			window.NavigateIndexForSmokeTest(pendingIndex, 1, 0, 1);
			PumpEvents();
			// The same RichTextBox instance must be active again, holding the second "braille" as
			// its selection and keyboard focus.
			if (!ReferenceEquals(editor, window.EditorForSmokeTest)
				|| editor.Selection.Text != "braille" || !editor.IsKeyboardFocusWithin)
				throw new Exception($"Scheda sorgente, seconda occorrenza o focus non corretti. Sorgente attiva={ReferenceEquals(editor, window.EditorForSmokeTest)}; selezione=\"{editor?.Selection.Text}\"; focus={editor?.IsKeyboardFocusWithin}; elemento focus={System.Windows.Input.Keyboard.FocusedElement?.GetType().FullName}.");
			// Editing the source after the index was built makes the index stale. Only
			// InvalidDataException counts as a rejection; any other exception escapes and fails
			// the check.
			editor.Selection.Text = "changed";
			bool rejected = false;
			try {
				window.NavigateIndexForSmokeTest(pendingIndex, 1, 0, 0);
			} catch (InvalidDataException) {
				rejected = true;
			}
			if (!rejected)
				throw new Exception("Sorgente modificata accettata con indice obsoleto.");
		} finally {
			window.CloseWithoutSavingForSmokeTest();
			PumpEvents();
		}
	});
	}

	private static void RunIndexRegenerationChecks(Action<string, Action> test)
	{
	// The source has a single Heading1. A Heading9 is appended with its own section page layout,
	// and regeneration must list it on page 2 using freshly captured pagination.
	test("Rigenerazione WPF: nuovi titoli e pagine NextPage ricalcolate", () => {
		var original = new DocumentContent("Libro", "", [
			new("Primo", ParagraphStyle.Heading1)]);
		// Pagination is captured before the edit and again after it, so each preview sees its own
		// page numbers.
		var beforePagination = MainWindow.CaptureContentsPagination(original);
		var preview = DocumentContents.Preview(original, new(
			"Sommario", 1, 9, true), beforePagination);
		DocumentContent oldContents = preview.CreateCopy();
		DocumentContent edited = original with { Paragraphs = original.Paragraphs.Append(
			new Paragraph("Nuovo", ParagraphStyle.Heading9) {
				SectionPageLayout = new DocumentPageLayout(210, 297, false, 30, 20, 20, 20,
					10, 10, false, false)
			}).ToArray() };
		var plan = DocumentIndexRegeneration.Begin(edited, oldContents);
		DocumentPaginationSnapshot afterPagination = MainWindow.CaptureContentsPagination(edited);
		DocumentIndexRegenerationPreview newPreview =
			DocumentIndexRegeneration.Preview(edited, plan, afterPagination);
		// ParagraphIndex 1 is the appended "Nuovo" paragraph, right after "Primo" at index 0.
		if (newPreview.CreateCopy().Paragraphs.Last().Text != "Nuovo — pagina 2"
			|| DocumentIndexNavigation.Resolve(newPreview.CreateCopy(), 2, edited)
				.Single().ParagraphIndex != 1)
			throw new Exception("Nuovo titolo o nuova pagina non ricalcolati.");
	});

	// "voce" is absent from the old source but appears twice in the edited text. Regeneration must
	// keep the old term list and now find both occurrences.
	test("Rigenerazione WPF: termini assenti diventano nuove occorrenze", () => {
		var original = DocumentContent.FromText("braille", "", "");
		var oldPlan = DocumentAnalyticalIndex.Find(original, ["braille", "voce"]);
		var oldPreview = DocumentAnalyticalIndex.Preview(original, oldPlan,
			MainWindow.CaptureAnalyticalIndexPagination(original, oldPlan));
		DocumentContent oldIndex = oldPreview.CreateCopy();
		var edited = DocumentContent.FromText("voce braille voce", "", "");
		var plan = DocumentIndexRegeneration.Begin(edited, oldIndex);
		// Null is passed for the contents pagination, and only the analytical pagination for the
		// edited text is supplied.
		DocumentIndexRegenerationPreview newPreview = DocumentIndexRegeneration.Preview(
			edited, plan, null, MainWindow.CaptureAnalyticalIndexPagination(edited, plan.AnalyticalPlan));
		if (newPreview.CreateCopy().Paragraphs.Count != 3
			|| DocumentIndexNavigation.Resolve(newPreview.CreateCopy(), 2, edited).Count != 2)
			throw new Exception("Termine precedentemente assente non recuperato.");
	});

	// The button's accessible name must be the action text without its access-key underscore.
	test("Rigenerazione WPF: selettore sorgente usa azione accessibile", () => {
		var dialog = new IndexDestinationDialog(
			"Scegli la sorgente per rigenerare l’indice", ["Libro aggiornato"], "_Usa questa sorgente");
		if (!StructuredControls(dialog).OfType<Button>().Any(b =>
				AutomationProperties.GetName(b) == "Usa questa sorgente") || dialog.SelectedIndex != 0)
			throw new Exception("Azione o scelta sorgente non accessibili.");
		dialog.Close();
	});

	// Three editors take part: the source, the first contents copy and the regenerated copy. The
	// check edits the source after the first copy is open, regenerates, and then verifies that the
	// copies stayed separate.
	test("Rigenerazione WPF: nuova copia conserva vecchio indice e sorgente con focus", () => {
		var window = new MainWindow();
		try {
			window.Show();
			window.EditorForSmokeTest.Document = WpfRichAdapter.Create(new DocumentContent("Libro", "", [
				new("Primo", ParagraphStyle.Heading1)]));
			PumpEvents();
			RichTextBox source = window.EditorForSmokeTest;
			DocumentContent original = window.IndexSourceContentForSmokeTest(0);
			var oldPreview = DocumentContents.Preview(original, new("Sommario", 1, 9, false));
			window.OpenContentsCopy(original, oldPreview);
			PumpEvents();
			RichTextBox oldIndex = window.EditorForSmokeTest;
			DocumentContent oldContents = window.SubdocumentContentForSmokeTest;
			// Saves the old index text so the check can show that regeneration left the old copy
			// untouched.
			string oldText = new TextRange(oldIndex.Document.ContentStart, oldIndex.Document.ContentEnd).Text;
			source.Document = WpfRichAdapter.Create(original with { Paragraphs = original.Paragraphs.Append(
				new Paragraph("Aggiunto", ParagraphStyle.Heading2)).ToArray() });
			DocumentContent edited = window.IndexSourceContentForSmokeTest(0);
			var plan = DocumentIndexRegeneration.Begin(edited, oldContents);
			DocumentIndexRegenerationPreview newPreview =
				DocumentIndexRegeneration.Preview(edited, plan);
			window.OpenRegeneratedIndexCopy(edited, newPreview);
			PumpEvents();
			// The object casts force reference comparisons: the regenerated copy must be a third
			// editor, distinct from both the source and the old index, and it must hold keyboard
			// focus.
			if ((object)oldIndex == (object)window.EditorForSmokeTest || (object)source == (object)window.EditorForSmokeTest
				|| new TextRange(oldIndex.Document.ContentStart, oldIndex.Document.ContentEnd).Text != oldText
				|| !new TextRange(source.Document.ContentStart, source.Document.ContentEnd).Text.Contains("Aggiunto")
				|| !window.RecoveryCopyStateForSmokeTest("sommario-titoli.tadoc")
				|| !window.EditorForSmokeTest.IsKeyboardFocusWithin)
				throw new Exception("Copia separata, conservazione o focus non rispettati.");
		} finally {
			window.CloseWithoutSavingForSmokeTest();
			PumpEvents();
		}
	});
	}
}
