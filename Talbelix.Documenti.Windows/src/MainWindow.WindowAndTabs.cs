/*
 * Builds the main window's document tabs and editors, and adds commands for document fields,
 * update checks and a plain-text export of the active document. Each tab's Tag holds an
 * OpenDocument whose RichTextBox shows a FlowDocument built from a DocumentContent model.
 * GetContent reads the editor back into a model, and SetContent replaces it. The field and export
 * commands capture the content first, run their dialogs, then confirm that the same tab is still
 * active before changing or saving anything. Members ending in ForSmokeTest or ForChecks let
 * automated checks reach the active tab.
 */
namespace Talbelix.Documenti.Windows;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Input;
using System.Security.Cryptography;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using Talbelix.Documenti.Windows.Customization;
using Talbelix.Documenti.Windows.Media;
using WinMessageBox = System.Windows.MessageBox;

public partial class MainWindow
{
	public MainWindow()
	{
		// The XAML controls must exist before AddDocument, because it adds the first tab to
		// DocumentTabs.
		InitializeComponent();
		// The braille configuration is loaded from the application folder before the first
		// document opens.
		_brailleConfiguration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory);
		// Every window starts with one empty, untitled document, so Current is set before the
		// Initialize calls below run.
		AddDocument(DocumentContent.FromText("", "", ""));
		InitializeExtendedCommands();
		InitializeStructureEditing();
		InitializeCustomCommands();
		InitializeSessionRecovery();
		RestoreEditorPreferences();
		// Focus and the compact layout wait for Loaded, because before then the editor cannot take
		// focus and ActualWidth and ActualHeight are zero.
		Loaded += (_, _) =>
		{
			Current?.Editor.Focus();
			ShowFirstRunWelcome();
			UpdateCompactActions();
			if (AppearanceManager.LoadWarning is { } warning)
				SetStatus("Aspetto predefinito: preferenze non ripristinate. " + warning);
		};
		SizeChanged += (_, _) => UpdateCompactActions();
	}

	/// <summary>
	/// A compact window (small or with large interface text) hides the heading and the quick
	/// actions, so the editor keeps its writing space; the command search button stays visible.
	/// </summary>
	internal void UpdateCompactActions()
	{
		// Either limit is enough. For example, a 1000 by 550 window is compact because its height
		// is under 600, and an 700 by 800 window is compact because its width is under 720.
		bool compact = ActualHeight < 600 || ActualWidth < 720;
		ActionsPanel.Visibility = AppHeading.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
	}

	private void CommandSearch_Click(object sender, RoutedEventArgs e) => OpenCommandPalette();

	/// <summary>
	/// Null when no tab is selected or the selected tab carries no OpenDocument in its Tag.
	/// </summary>
	private MainWindow.OpenDocument? Current
	=> DocumentTabs.SelectedItem is TabItem { Tag: OpenDocument item } ? item : null;

	/// <summary>
	/// Lists the active document's fields, lets the user pick one and an action, then applies that
	/// action to the model through ChangeModel.
	/// </summary>
	private void ManageDocumentTextFields()
	{
		if (Current is not { } document) return;
		var source = GetContent(document);
		var fields = DocumentTextFields.Enumerate(source);
		if (fields.Count == 0) { SetStatus("Nessun campo nel documento."); document.Editor.Focus(); return; }
		// Each entry shows the field's location, its kind, any bookmark, and at most the first 120
		// characters of its cached value.
		var selector = PickStructure("Campi del documento", fields.Select(f => $"{f.Address.Description}. Campo {DocumentTextFields.Name(f.Field)}{(f.FieldBookmark is null ? "" : " " + f.FieldBookmark)}. {(f.CachedText.Length == 0 ? "Valore vuoto" : f.CachedText[..Math.Min(120, f.CachedText.Length)])}").ToArray(), "_Scegli campo");
		if (selector is null) { document.Editor.Focus(); return; }
		// The entries were built in the same order as fields, so the list index maps straight back
		// to a field.
		var selected = fields[selector.SelectedIndex];
		// The position of each entry decides the action below, so reordering this array changes
		// which operation runs.
		var action = PickStructure("Modifica campo selezionato", new[] { "Campo titolo e valore attuale", "Campo autore e valore attuale", "Campo oggetto e valore attuale", "Converti il risultato in testo ordinario", "Collega al testo di un segnalibro del corpo (REF)", "Numero della pagina corrente (PAGE)", "Totale delle pagine (NUMPAGES)", "Pagina di un segnalibro del corpo (PAGEREF)", "Formatta il campo selezionato…", "Rimuovi il formato diretto del campo" }, "_Applica in una copia");
		if (action is null) { document.Editor.Focus(); return; }
		// Entries 8 and 9 both change formatting. For entry 9, fieldFormatting stays null, which
		// removes the direct formatting.
		if (action.SelectedIndex is 8 or 9)
		{
			InlineFormatting? fieldFormatting = null;
			if (action.SelectedIndex == 8)
			{
				var dialog = new FieldFormattingDialog(DocumentTextFields.GetFormatting(source, selected)) { Owner = this };
				if (dialog.ShowDialog() != true) { document.Editor.Focus(); return; }
				fieldFormatting = dialog.Formatting;
			}
			// The field was read from this document's content. If another tab became active during
			// the dialogs, the change would land on the wrong document, so the command stops.
			if (!ReferenceEquals(Current, document)) throw new InvalidOperationException("La scheda attiva è cambiata.");
			ChangeModel(doc => DocumentTextFields.ChangeFormatting(doc, selected, fieldFormatting));
			SetStatus("Formato del campo applicato nella copia. Aggiornare campi, sommario e indici per ricalcolare le pagine.");
			return;
		}
		// Entries 5, 6 and 7 map to enum values 4, 5 and 6 by subtracting one. For example,
		// choosing entry 7 casts 6.
		if (action.SelectedIndex >= 5)
		{
			var kind = (DocumentTextField)(action.SelectedIndex - 1);
			string? bookmark = null;
			// Only the bookmark page kind also needs a target bookmark to be chosen.
			if (kind == DocumentTextField.BookmarkPage)
			{
				bookmark = PickReferenceTarget(source, document);
				if (bookmark is null) { document.Editor.Focus(); return; }
			}
			if (!ReferenceEquals(Current, document)) throw new InvalidOperationException("La scheda attiva è cambiata.");
			ChangeModel(doc => DocumentTextFields.ChangePageField(doc, selected, kind, bookmark));
			return;
		}
		if (action.SelectedIndex == 4)
		{
			var bookmark = PickReferenceTarget(source, document);
			if (bookmark is null) { document.Editor.Focus(); return; }
			if (!ReferenceEquals(Current, document)) throw new InvalidOperationException("La scheda attiva è cambiata.");
			ChangeModel(doc => DocumentTextFields.ChangeReference(doc, selected, bookmark));
			return;
		}
		if (!ReferenceEquals(Current, document)) throw new InvalidOperationException("La scheda attiva è cambiata.");
		// Entries 0 to 2 cast straight to the enum, and entry 3 passes null, which the label
		// describes as turning the result into ordinary text.
		ChangeModel(doc => DocumentTextFields.Change(doc, selected, action.SelectedIndex < 3 ? (DocumentTextField)action.SelectedIndex : null));
	}

	/// <summary>
	/// Returns the chosen bookmark name, or null when the user cancels. It throws when no suitable
	/// bookmark exists, so the caller's error handling reports it.
	/// </summary>
	private string? PickReferenceTarget(DocumentContent source, OpenDocument state)
	{
		// Bookmarks on the caret's own paragraph are left out, so a field cannot point at the
		// paragraph it sits in.
		var containing = (state.Editor.CaretPosition.Paragraph?.Tag as Talbelix.Documenti.Core.Paragraph)?.Bookmarks ?? Array.Empty<string>();
		// Targets are sorted by paragraph index, then by bookmark name with ordinal comparison, so
		// two bookmarks on the same paragraph keep a stable order.
		var targets = DocumentTextFields.ReferenceTargets(source).Where(t => !containing.Contains(t.Key, StringComparer.Ordinal)).OrderBy(t => t.Value).ThenBy(t => t.Key, StringComparer.Ordinal).ToArray();
		if (targets.Length == 0) throw new InvalidOperationException("Aggiungere un segnalibro a un altro paragrafo del corpo, con testo ordinario e senza oggetti o campi. Poi inserire il rimando.");
		// The paragraph number shown is one-based. For example, a bookmark on Paragraphs[0] is
		// listed as "Paragrafo 1", followed by at most the first 120 characters of its text.
		var dialog = PickStructure("Segnalibro di destinazione del campo", targets.Select(t => $"{t.Key}. Paragrafo {t.Value + 1}. {source.Paragraphs[t.Value].Text[..Math.Min(120, source.Paragraphs[t.Value].Text.Length)]}").ToArray(), "_Scegli segnalibro");
		if (dialog is null) return null;
		return targets[dialog.SelectedIndex].Key;
	}

	internal void InsertDocumentTextFieldForSmokeTest(DocumentTextField kind) => InsertDocumentTextFieldValue(Current ?? throw new InvalidOperationException("Nessun documento."), kind, null);

	/// <summary>
	/// ContentRendered can fire more than once, so updateStartupStarted limits the automatic check
	/// to a single run.
	/// </summary>
	internal void EnableStartupUpdateCheck() => ContentRendered += async (_, _) =>
	{
		if (updateStartupStarted) return;
		updateStartupStarted = true;
		await CheckUpdatesAsync(false);
	};

	private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
	=> await CheckUpdatesAsync(true);

	/// <summary>
	/// The manual argument decides whether failures and "already up to date" results are reported.
	/// The automatic check stays silent about both.
	/// </summary>
	private async Task CheckUpdatesAsync(bool manual)
	{
		// A check that is still running blocks a second one, whether manual or automatic. The
		// finally block clears the flag on every exit.
		if (updateCheckPending) return;
		updateCheckPending = true;
		try
		{
			Version remote;
			try { remote = await ReleaseNotice.FetchAsync(); }
			catch (Exception)
			{
				if (manual && IsVisible)
					WinMessageBox.Show(this,
						"Non riesco a verificare gli aggiornamenti. Riprova più tardi.",
						"Aggiornamenti di Syvolor", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			// An automatic result is dropped when the window is hidden or not in front, so no
			// prompt appears over another application.
			if (!IsVisible || (!manual && !IsActive)) return;
			var version = Assembly.GetExecutingAssembly().GetName().Version!;
			if (remote <= new Version(version.Major, version.Minor, version.Build))
			{
				if (manual)
					WinMessageBox.Show(this,
						"Stai usando l’ultima versione disponibile di Syvolor.",
						"Aggiornamenti di Syvolor", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			// An automatic check announces each remote version only once. The announced version is
			// stored under the current user's registry before the prompt is shown.
			if (!manual)
			{
				try
				{
					using var key = Microsoft.Win32.Registry.CurrentUser
						.OpenSubKey(@"Software\Talbelix\Syvolor");
					if (Equals(key?.GetValue("LastUpdateNotice"), remote.ToString())) return;
					using var write = Microsoft.Win32.Registry.CurrentUser
						.CreateSubKey(@"Software\Talbelix\Syvolor");
					write.SetValue("LastUpdateNotice", remote.ToString());
				}
				catch (Exception) { }
			}
			ShowUpdateLink(remote);
		}
		finally { updateCheckPending = false; }
	}

	/// <summary>
	/// Builds a small modal window in code. Only the open button closes it with a true result, and
	/// that result then starts the default browser.
	/// </summary>
	private void ShowUpdateLink(Version remote)
	{
		var prompt = new Window
		{
			Owner = this,
			Title = $"Syvolor {remote} è disponibile",
			SizeToContent = SizeToContent.WidthAndHeight,
			ResizeMode = ResizeMode.NoResize,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			ShowInTaskbar = false
		};
		var panel = new StackPanel { Margin = new Thickness(20) };
		panel.Children.Add(new TextBlock
		{
			Text = $"È disponibile Syvolor {remote}. Puoi scaricarlo da Talbelix e installarlo quando vuoi.",
			MaxWidth = 370,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 0, 0, 16)
		});
		var open = new Button { Content = "Apri la pagina di download", Margin = new Thickness(0, 0, 0, 8) };
		// "Later" is both default and cancel, so Enter and Escape both dismiss the prompt without
		// opening anything.
		var later = new Button { Content = "Più tardi", IsDefault = true, IsCancel = true };
		AutomationProperties.SetHelpText(later, $"È disponibile Syvolor {remote}. Puoi aprire la pagina di download oppure rimandare.");
		open.Click += (_, _) => { prompt.DialogResult = true; };
		panel.Children.Add(open);
		panel.Children.Add(later);
		prompt.Content = panel;
		// Focus starts on the harmless choice, so a stray key press does not open the browser.
		prompt.Loaded += (_, _) => later.Focus();
		if (prompt.ShowDialog() == true)
		{
			try
			{
				System.Diagnostics.Process.Start(
					new System.Diagnostics.ProcessStartInfo("https://downloads.example/syvolor/#scarica") { UseShellExecute = true });
			}
			catch (System.ComponentModel.Win32Exception)
			{
				WinMessageBox.Show(this,
					"Apri downloads.example/syvolor nel browser per scaricare la nuova versione.",
					"Aggiornamenti di Syvolor", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}
	}

	/// <summary>
	/// Exports the active text document as a new TXT copy after two confirmations. Every failure,
	/// except running out of memory, goes to ShowError.
	/// </summary>
	private void SaveWebelSparsha_Click(object sender, RoutedEventArgs e)
	{
		if (Current is not { } document) return;
		try
		{
			var path = document.Path;
			var extension = Path.GetExtension(path);
			// A tab without a path has a null extension, so an unsaved document is also refused
			// here.
			if (!string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException(
					"Apri il TXT originale con il testo in inglese da tradurre in Sparsha.");
			var current = GetContent(document);
			// The fingerprint is taken before any dialog. It is checked again after the save
			// dialog to catch edits made in the meantime.
			var fingerprint = DocumentContents.Fingerprint(current);
			// Cancel is the default button, so pressing Enter does not treat composed braille
			// characters as prose to translate.
			if (WinMessageBox.Show(this,
				  "Il documento contiene prosa inglese ancora da tradurre? Un BRF può sembrare testo normale. Scegli Annulla se i caratteri rappresentano punti Braille già composti.",
				  "Testo inglese per Webel BPRT", MessageBoxButton.OKCancel,
				  MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
				return;
			var prepared = WebelSparshaCopy.Prepare(current,
				new WebelSparshaSource("txt", true));
			if (WinMessageBox.Show(this, prepared.Instructions + "\n\nSalvare una nuova copia TXT?",
				"Consegna a Sparsha", MessageBoxButton.YesNo, MessageBoxImage.Information,
				MessageBoxResult.No) != MessageBoxResult.Yes) return;
			var dialog = new SaveFileDialog
			{
				Title = "Salva testo inglese per Webel BPRT tramite Sparsha",
				Filter = "Testo inglese (*.txt)|*.txt",
				FileName = "Testo-per-Webel-Sparsha.txt",
				DefaultExt = ".txt",
				AddExtension = true,
				OverwritePrompt = false
			};
			if (dialog.ShowDialog(this) != true) return;
			// The copy was prepared from the earlier content. A different tab, a renamed file or
			// edited text would make it stale, so the export stops.
			if (!ReferenceEquals(Current, document) || document.Path != path ||
				fingerprint != DocumentContents.Fingerprint(GetContent(document)))
				throw new InvalidDataException("Il documento è cambiato. Prepara di nuovo la copia.");
			// The dialog can return a name with another extension even with AddExtension set, so
			// the extension is checked again.
			if (!Path.GetExtension(dialog.FileName).Equals(".txt", StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Scegli un nome di file con estensione TXT.");
			SaveNewTranslationFile(dialog.FileName, prepared.Bytes);
			SetStatus("Copia TXT salvata. Aprila in Sparsha sulla postazione configurata per Webel BPRT.");
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			ShowError("Impossibile preparare il testo inglese per Webel BPRT.", ex);
		}
	}

	// Entry points of the --smoke-test checks into the window.
	internal RichTextBox EditorForSmokeTest => (Current ?? throw new InvalidOperationException("Nessuna scheda aperta.")).Editor;
	/// <summary>
	/// Builds the model from the active editor with GetContent, just as the commands do.
	/// </summary>
	internal DocumentContent SubdocumentContentForSmokeTest => GetContent(Current ?? throw new InvalidOperationException("Nessuna scheda aperta."));
	/// <summary>True when the active tab is an unsaved copy that must be saved under a new name, suggested as given.</summary>
	internal bool RecoveryCopyStateForSmokeTest(string suggestedFileName)
		=> Current is { Dirty: true, RequireSaveAs: true } state && state.SuggestedFileName == suggestedFileName;
	internal bool QuickFindDirtyForChecks => Current?.Dirty ?? false;
	internal void QuickFindNextForChecks(string query) { FindText.Text = query; FindNext_Click(this, new RoutedEventArgs()); }
	internal static bool SelectQuickMatchForChecks(RichTextBox editor, TextPointer start, string query) => SelectMatch(editor, start, query);
	internal void ApplyStyleForSmokeTest(ParagraphStyle style) => ApplyStyle(style);
	/// <summary>Closes the window without the save prompts, so a check never waits on a dialog.</summary>
	internal void CloseWithoutSavingForSmokeTest()
	{
		// Clearing Dirty on every tab, not only the active one, keeps any tab from asking to be
		// saved.
		foreach (var state in DocumentTabs.Items.Cast<TabItem>().Select(t => t.Tag).OfType<OpenDocument>()) state.Dirty = false;
		Close();
	}

	internal void SetDocumentForWindowsAcceptanceSmokeTest(DocumentContent content)
	{
		var document = Current ?? throw new InvalidOperationException("Nessuna scheda per la prova Windows.");
		SetContent(document, content);
	}

	/// <summary>
	/// Both command dictionaries use ordinal keys, so command names and key strings are matched
	/// case-sensitively.
	/// </summary>
	private readonly Dictionary<string, AppCommandEntry> _customCommandRegistry = new(StringComparer.Ordinal);
	private readonly Dictionary<string, string> _personalCommandKeys = new(StringComparer.Ordinal);
	private CustomCommandSettings _customCommandSettings = CustomCommandSettings.Empty;
	private readonly List<IndexReturnPoint> _indexReturnPoints = new();
	private AudioOptions _mediaAudioOptions = new(null, 0, 100, null);
	private readonly List<RecentEditorDocument> _recentDocuments = new();
	/// <summary>
	/// A weak table lets a remembered caret disappear together with its closed document.
	/// </summary>
	private readonly ConditionalWeakTable<OpenDocument, object> _restoredCarets = new();
	/// <summary>
	/// A new identifier for each window instance, so every window keeps its own recovery identity.
	/// </summary>
	private readonly Guid _recoveryId = Guid.NewGuid();
	private readonly RecoveryWriteCoordinator _recoveryWrites = new();
	private LibLouisConfiguration? _brailleConfiguration;
	/// <summary>
	/// _changingTabs is true only while AddDocument adds and selects a tab.
	/// </summary>
	private bool _changingTabs, _customCommandsInitialized, updateCheckPending, updateStartupStarted;
	// Each long operation on titles, fields, contents and indexes raises its flag; the others wait.
	private bool _chapterNumberingBusy, _embeddedIndexBusy, _embeddedContentsBusy, _textFieldsBusy, _documentUpdateBusy,
		_structuredIndexBusy, _indexRegenerationBusy, _indexNavigationBusy;
	private ToolBarTray? _personalToolBarTray;
	private ToolBar? _personalToolBar;
	private object? _speech;
	private bool _speechPaused;
	private bool _recoveryClosing;
	private System.Windows.Threading.DispatcherTimer? _recoveryTimer;
	private long _recoveryGeneration;
	private MathWorksheetWindow? _mathWorksheetWindow;
	private CancellationTokenSource? _mediaCancellation;
	private string? _preferencesError;
	// The tab each embedded contents or index operation works on, set again after every pause.
	private OpenDocument? CurrentEmbeddedContentsState { get; set; }
	private OpenDocument? CurrentEmbeddedIndexState { get; set; }
	/// <summary>True when the active tab still holds the content captured before a long operation.</summary>
	private bool CurrentSourceIsUnchanged(DocumentContent content)
		=> Current is { } state && DocumentContents.Fingerprint(GetContent(state)) == DocumentContents.Fingerprint(content);
	/// <summary>
	/// A null snapshot means there is nothing to compare, so it counts as unchanged.
	/// </summary>
	private bool HasCurrentSourceChanged(DocumentContent? snapshot) => snapshot is not null && !CurrentSourceIsUnchanged(snapshot);
	/// <summary>
	/// All formats share one filter entry, so the open dialog shows them together.
	/// </summary>
	private const string FileFilter = "Documenti (*.tadoc; *.docx; *.doc; *.epub; *.html; *.htm; *.xhtml; *.rtf; *.txt; *.tex)|*.tadoc;*.docx;*.doc;*.epub;*.html;*.htm;*.xhtml;*.rtf;*.txt;*.tex";

	/// <summary>
	/// Creates an editor and its OpenDocument state, loads the content without marking it dirty,
	/// then adds the tab and selects it.
	/// </summary>
	private OpenDocument AddDocument(DocumentContent content, string? path = null)
	{
		// Any speech in progress stops before a new tab takes focus.
		StopSpeech();
		var editor = new RichTextBox
		{
			AcceptsTab = true,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			IsDocumentEnabled = false,
			AllowDrop = false,
			IsUndoEnabled = true,
			UndoLimit = 100,
			Padding = new Thickness(18),
			Background = SystemColors.WindowBrush,
			Foreground = SystemColors.WindowTextBrush,
			FontFamily = new FontFamily("Segoe UI"),
			FontSize = 18,
			Language = XmlLanguage.GetLanguage("it-IT")
		};
		// Resource references make the brushes follow system colour changes, unlike the fixed
		// brushes set in the initializer.
		editor.SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);
		editor.SetResourceReference(ForegroundProperty, SystemColors.WindowTextBrushKey);
		// Theme brush keys for text controls are mapped to the application's document brushes in
		// every visual state.
		foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused", "TextControlBackgroundDisabled" })
			editor.Resources[key] = System.Windows.Application.Current.FindResource("Talbelix.DocumentBackground");
		foreach (var key in new[] { "TextControlForeground", "TextControlForegroundPointerOver", "TextControlForegroundFocused", "TextControlForegroundDisabled" })
			editor.Resources[key] = System.Windows.Application.Current.FindResource("Talbelix.DocumentForeground");
		AutomationProperties.SetHelpText(editor, "Editor di testo. Tab inserisce una tabulazione. F6 e Maiusc+F6 passano fra documento e comandi. Ctrl+F cerca. Alt accede ai menù. Ctrl+Alt+1 fino a 9 assegna un titolo. Ctrl+Maiusc+N assegna testo normale.");
		var tab = new TabItem { Content = editor };
		var state = new OpenDocument { Editor = editor, Tab = tab, Path = path, Title = content.Title, Author = content.Author };
		// Current is still the previously active tab at this point, so a new document inherits its
		// zoom. The very first document gets 100.
		ApplyEditorZoom(state, Current?.Zoom ?? 100);
		tab.Tag = state;
		editor.TextChanged += (_, _) =>
		{
			// SetContent raises Loading while it fills the editor, so only user edits mark the tab
			// dirty.
			if (!state.Loading)
			{
				state.Dirty = true;
				UpdateTab(state);
				UpdateStatus();
			}
		};
		editor.SelectionChanged += (_, _) => UpdateStatus();
		WpfVolumeBoundaries.Attach(editor, SetStatus);
		WpfClipboardPolicy.Attach(editor, SetStatus);
		// The content is loaded before the tab is attached, so the first UpdateTab already shows
		// the clean state.
		SetContent(state, content);
		_changingTabs = true;
		DocumentTabs.Items.Add(tab);
		DocumentTabs.SelectedItem = tab;
		_changingTabs = false;
		UpdateTab(state);
		UpdateStatus();
		editor.Focus();
		return state;
	}

	/// <summary>
	/// Sizes are in device-independent units. Body and any style not listed fall to 18. Heading9 is
	/// the largest at 30, and Heading6 to Heading8 step down by a quarter point.
	/// </summary>
	private static void StyleParagraph(System.Windows.Documents.Paragraph paragraph, ParagraphStyle style)
	{
		paragraph.FontSize = style switch
		{
			ParagraphStyle.Heading9 => 30,
			ParagraphStyle.Heading1 => 27,
			ParagraphStyle.Heading2 => 24,
			ParagraphStyle.Heading3 => 22,
			ParagraphStyle.Heading4 => 20,
			ParagraphStyle.Heading5 => 19,
			ParagraphStyle.Heading6 => 18.75,
			ParagraphStyle.Heading7 => 18.5,
			ParagraphStyle.Heading8 => 18.25,
			_ => 18
		};
		paragraph.FontWeight = style == ParagraphStyle.Body ? FontWeights.Normal : FontWeights.Bold;
		// Headings also get 12 units of space above them, while body paragraphs have none.
		paragraph.Margin = style == ParagraphStyle.Body ? new Thickness(0, 0, 0, 8) : new Thickness(0, 12, 0, 8);
	}

	private static ParagraphStyle ReadStyle(System.Windows.Documents.Paragraph paragraph)
	=> WpfRichAdapter.ReadSemanticStyle(paragraph);

	private void SetContent(OpenDocument state, DocumentContent content)
	{
		// Loading stays true for the whole replacement, and the finally block clears it even if
		// building the document throws.
		state.Loading = true;
		try
		{
			state.Model = content;
			state.Editor.Document = WpfRichAdapter.Create(content);
			state.Title = content.Title;
			state.Author = content.Author;
			// Turning undo off clears the undo stack, so the user cannot undo back past the newly
			// loaded content.
			state.Editor.IsUndoEnabled = false;
			state.Editor.IsUndoEnabled = true;
		}
		finally { state.Loading = false; }
	}

	private static DocumentContent GetContent(OpenDocument state)
	{
		// The stored model, title and author are passed along with the editor's document, so the
		// rebuilt content can keep anything the editor does not hold.
		return WpfRichAdapter.Read(state.Editor.Document, state.Model, state.Title, state.Author);
	}

	private void UpdateTab(OpenDocument state)
	{
		var name = state.Label;
		// Underscores are doubled so the header shows them literally instead of as access-key
		// markers. For example, "my_file" with changes becomes "my__file *".
		state.Tab.Header = (name.Replace("_", "__")) + (state.Dirty ? " *" : "");
		// Screen readers get the plain name plus the saved state in words, not the asterisk.
		AutomationProperties.SetName(state.Tab, name + (state.Dirty ? ", modificato e non salvato" : ", salvato"));
		AutomationProperties.SetName(state.Editor, "Testo di " + name);
		state.Tab.ToolTip = (state.Path ?? "Documento non ancora salvato") + (state.Dirty ? " — modifiche non salvate" : "");
	}
}
