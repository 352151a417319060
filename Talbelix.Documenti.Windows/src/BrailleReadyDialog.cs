/*
 * Opens Braille that is already translated and exports copies of it without translating it again.
 * Open chooses a file for the selected encoding and passes the stream to LoadDocument or
 * LoadPefDocument; these set ImportedDocument, and ImportedPef as well for a PEF, before
 * ShowLoaded fills the page list and enables the buttons. Clear resets all of this whenever the
 * encoding changes. Exports and inspection go through Grid, which keeps a PEF's own grid and
 * refuses one with several volumes, sections or layouts, while other files are laid out on the
 * cells and rows typed in the fields.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Ready Braille: opens a BRF, Unicode-cell or PEF file without translating it again, describes its
/// pages, rows and dots and exports copies of it. A PEF keeps its original volumes, sections and
/// layout; conversions that would lose sections are refused.
/// </summary>
internal sealed class BrailleReadyDialog : Window
{
    /// <summary>
    /// The order matters: Open reads index 0 as BRF, 1 as Unicode cells and 2 as PEF.
    /// </summary>
    private static readonly string[] Encodings = ["BRF ASCII nordamericano a sei punti", "Celle Unicode UTF-8", "PEF, Portable Embosser Format"];
    private readonly LibLouisConfiguration? _configuration;
    private readonly ComboBox _encoding = new() { ItemsSource = Encodings, SelectedIndex = 0, MinWidth = 280, Margin = new Thickness(4) };
    private readonly ComboBox _page = new() { MinWidth = 160, Margin = new Thickness(4) };
    private readonly CheckBox _duplex = new() { Content = "Fronte e _retro nel file PEF", Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _cols, _rows;
    private readonly TextBox _cells = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(4) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    /// <summary>
    /// Export buttons plus the inspection button, enabled and disabled together; the PEF part
    /// button is kept apart because it needs a PEF.
    /// </summary>
    private readonly List<Button> _results = [];
    private readonly Button _part;
    /// <summary>
    /// Base of suggested save names; Open replaces it only after a load succeeds, and a direct call
    /// to LoadDocument leaves it unchanged.
    /// </summary>
    private string _name = "Braille";
    internal BrailleReadyDocument? ImportedDocument { get; private set; }
    /// <summary>
    /// When set, ImportedDocument holds this PEF's inspection view; Clear sets both to null.
    /// </summary>
    internal PefBrailleDocument? ImportedPef { get; private set; }

    /// <param name="chooseFileOnOpen">Shows the file picker as soon as the window is loaded.</param>
    public BrailleReadyDialog(LibLouisConfiguration? configuration, bool chooseFileOnOpen)
    {
        _configuration = configuration;
        DockPanel root = BrailleToolControls.Frame(this, "Braille già tradotto", 900, 700, _status, out WrapPanel actions);
        StackPanel top = new();
        ScrollViewer scroll = new() { Content = top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 220 };
        DockPanel.SetDock(scroll, Dock.Top);
        root.Children.Add(scroll);
        WrapPanel source = new();
        top.Children.Add(source);
        source.Children.Add(new Label { Content = "_Codifica:", Target = _encoding });
        AutomationProperties.SetName(_encoding, "Codifica del file Braille");
        source.Children.Add(_encoding);
        source.Button("_Apri file Braille…", (_, _) => Open()).IsDefault = true;
        WrapPanel grid = new();
        top.Children.Add(grid);
        // Default grid of 40 cells by 25 rows, used only for files that are not PEF.
        _cols = grid.Field("Celle per riga:", "40");
        _rows = grid.Field("Righe per pagina:", "25");
        grid.Children.Add(_duplex);
        WrapPanel pages = new();
        top.Children.Add(pages);
        pages.Children.Add(new Label { Content = "_Pagina:", Target = _page });
        AutomationProperties.SetName(_page, "Pagina Braille importata");
        pages.Children.Add(_page);
        Result(actions, "Esporta PEF…", "pef");
        Result(actions, "Esporta BRF…", "brf");
        Result(actions, "Esporta celle Unicode…", "unicode");
        _part = actions.Button("Estrai _volume o sezione PEF…", (_, _) => ExtractPart());
        Button inspect = actions.Button("Esamina _celle…", (_, _) => Inspect());
        // Added to the results so it is enabled only while a document is loaded.
        _results.Add(inspect);
        actions.Button("_Chiudi", (_, _) => Close()).IsCancel = true;
        root.Children.Add(new Label { Content = "Celle della pagina", Target = _cells });
        // Docks the label just added at the top, so the cells box added next fills the remaining
        // space.
        DockPanel.SetDock(root.Children[^1], Dock.Top);
        AutomationProperties.SetName(_cells, "Celle Braille e descrizione della pagina selezionata");
        root.Children.Add(_cells);
        // A new encoding discards the file read with the old one, so no export can mix the two.
        _encoding.SelectionChanged += (_, _) => Clear("Codifica cambiata: apri di nuovo il file.");
        _page.SelectionChanged += (_, _) => ShowPage();
        Clear("Scegli la codifica e apri il file. Il contenuto non viene ritradotto.");
        // Deferred to Loaded so the picker opens with the shown window as its owner.
        if (chooseFileOnOpen) Loaded += (_, _) => Open();
    }

    private void Result(Panel parent, string label, string kind) => _results.Add(parent.Button(label, (_, _) => Save(kind)));

    private void Clear(string message)
    {
        ImportedDocument = null;
        ImportedPef = null;
        _page.ItemsSource = null;
        _cells.Clear();
        foreach (Button button in _results) button.IsEnabled = false;
        _part.IsEnabled = false;
        SetGridEditable(true);
        _status.Text = message;
    }

    /// <summary>A PEF keeps its own page grid, so the manual grid fields are locked while one is open.</summary>
    private void SetGridEditable(bool editable)
    {
        _cols.IsEnabled = _rows.IsEnabled = editable;
        _duplex.IsEnabled = editable;
    }

    private void Open()
    {
        bool pef = _encoding.SelectedIndex == 2;
        var dialog = new OpenFileDialog { Title = "Apri Braille già tradotto", CheckFileExists = true, Filter = pef ? "PEF|*.pef" : _encoding.SelectedIndex == 0 ? "BRF|*.brf;*.brl;*.txt" : "Celle Unicode|*.txt" };
        // A cancelled picker leaves the current document and status untouched.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            using FileStream stream = File.OpenRead(dialog.FileName);
            if (pef) LoadPefDocument(stream);
            else LoadDocument(stream, _encoding.SelectedIndex == 0 ? BrailleReadyEncoding.NorthAmericanAscii6 : BrailleReadyEncoding.UnicodeUtf8);
            // Reached only when loading did not throw, so a failed open keeps the previous name.
            _name = Path.GetFileNameWithoutExtension(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or BraillePreparationException or ArgumentException)
        {
            _status.Text = "File non aperto; il documento precedente resta disponibile. " + ex.Message;
        }
    }

    /// <summary>The document is read in full before anything shown changes, so a failed read
    /// leaves the previous document in place.</summary>
    internal void LoadDocument(Stream stream, BrailleReadyEncoding encoding, BrailleCodTable? codTable = null)
    {
        // When a cod table is given, that reader is used and the encoding argument plays no part.
        BrailleReadyDocument document = codTable is null ? BrailleReadyImport.Read(stream, encoding, _configuration) : BrailleReadyImport.ReadCod(stream, codTable);
        // Cleared so Grid and PrepareExport treat the new document as a plain file and not as a
        // leftover PEF.
        ImportedPef = null;
        ImportedDocument = document;
        SetGridEditable(true);
        // Eight-dot content is reported here; PrepareExport refuses the BRF export for it.
        ShowLoaded(document, document.Describe() + (document.HasEightDots ? " Punti 7 e 8 conservati in Unicode e PEF; il BRF a sei punti resta disabilitato." : ""));
    }

    internal void LoadPefDocument(Stream stream)
    {
        PefBrailleDocument pef = PefBrailleImport.Read(stream);
        ImportedPef = pef;
        // The PEF's inspection view lets ShowPage and the Unicode export read pages the same way
        // as for a plain file.
        ImportedDocument = pef.Inspection();
        SetGridEditable(false);
        ShowLoaded(ImportedDocument, pef.Describe());
    }

    private void ShowLoaded(BrailleReadyDocument document, string report)
    {
        foreach (Button button in _results) button.IsEnabled = true;
        _part.IsEnabled = ImportedPef is not null;
        _page.ItemsSource = ImportedPef is { } pef
            ? pef.Pages.Select((page, index) => string.Format(CultureInfo.CurrentCulture, "Pagina {0}: volume {1}, sezione {2}", index + 1, page.Volume, page.Section)).ToArray()
            : document.Pages.Select((_, index) => string.Format(CultureInfo.CurrentCulture, "Pagina {0}", index + 1)).ToArray();
        // Setting the index raises SelectionChanged, which calls ShowPage for the first page.
        _page.SelectedIndex = document.Pages.Count > 0 ? 0 : -1;
        _status.Text = report;
    }

    /// <summary>Rows of the selected page with the dots of every distinct cell, so that the page can
    /// be read without a Braille display.</summary>
    private void ShowPage()
    {
        if (ImportedDocument is not { } document || _page.SelectedIndex < 0) { _cells.Clear(); return; }
        int index = _page.SelectedIndex;
        var text = new StringBuilder();
        text.AppendLine(ImportedPef is { } pef
            ? string.Format(CultureInfo.CurrentCulture, "Pagina {0}. Volume {1}, sezione {2}, pagina {3} della sezione; {4} celle per {5} righe.", index + 1, pef.Pages[index].Volume, pef.Pages[index].Section, pef.Pages[index].Page, pef.Pages[index].Layout.Columns, pef.Pages[index].Layout.Rows)
            : string.Format(CultureInfo.CurrentCulture, "Pagina {0}.", index + 1));
        IReadOnlyList<string> rows = document.Pages[index].Rows;
        for (int row = 0; row < rows.Count; row++) text.AppendLine(string.Format(CultureInfo.CurrentCulture, "Riga {0}: {1}", row + 1, rows[row]));
        // Keeps characters in the Braille block above the blank cell U+2800, once each and in
        // code-point order: a row "⠁⠃⠁" describes ⠁ and then ⠃.
        foreach (char cell in rows.SelectMany(row => row).Where(cell => cell is > '\u2800' and <= '\u28FF').Distinct().Order())
            text.AppendLine(cell + " " + BrailleInspector.DescribePattern(cell));
        _cells.Text = text.ToString();
    }

    /// <summary>The page grid the exports and the inspection use: the PEF's own simple grid, or the
    /// file laid out on the grid chosen in the fields.</summary>
    private PaginatedBraille Grid()
    {
        // A PEF ignores the grid fields and converts only when it fits a single simple grid.
        if (ImportedPef is { } pef)
            return pef.CanConvertToSimpleGrid ? pef.ToSimpleGrid()
                : throw new BraillePreparationException("Il PEF ha più volumi, sezioni o impaginazioni: la conversione perderebbe la struttura. Esporta la copia PEF integrale o estrai una parte.");
        BrailleReadyDocument document = ImportedDocument ?? throw new BraillePreparationException("Apri prima un file Braille.");
        // The grid fields are parsed at export time, so editing them changes the next export
        // without reopening the file.
        return BrailleReadyImport.ToGrid(document, BrailleToolControls.Integer(_cols), BrailleToolControls.Integer(_rows), _duplex.IsChecked == true);
    }

    internal byte[] PrepareExport(string kind)
    {
        BrailleReadyDocument document = ImportedDocument ?? throw new BraillePreparationException("Apri prima un file Braille.");
        switch (kind)
        {
            // The guarded case comes first: a PEF is exported as a byte copy of the original,
            // while any other file is built into a new PEF whose identifier carries the source's
            // SHA-256.
            case "pef" when ImportedPef is { } pef:
                return pef.CopyOriginalPef();
            case "pef":
                return Encoding.UTF8.GetBytes(new BrailleExportService().ToPef(Grid(), "Braille importato", "urn:talbelix:ready:" + document.SourceSha256));
            case "brf":
                if (document.HasEightDots) throw new BraillePreparationException("Il file contiene celle a otto punti: il BRF a sei punti le troncherebbe. Esporta PEF o celle Unicode.");
                PaginatedBraille grid = Grid();
                // The BRF encoding needs the LibLouis configuration; without it the export stops
                // with a message.
                return new BrailleExportService().ToBrf(grid, _configuration ?? throw new BraillePreparationException("Ripristinare il componente Braille incluso per codificare il BRF."), BraillePrinterProfile.GenericBrf(grid.Options)).Bytes;
            case "unicode":
                // Called only for its check, its result unused: a PEF that cannot become a simple
                // grid throws here, so its structure is not flattened into Unicode text.
                if (ImportedPef is not null) Grid();
                return Encoding.UTF8.GetBytes(BrailleReadyImport.ToUnicode(document));
            default:
                throw new ArgumentException("Formato non riconosciuto.");
        }
    }

    private void Save(string kind)
    {
        try
        {
            byte[] bytes = PrepareExport(kind);
            // Unicode cells are saved with the txt extension; pef and brf keep their own names.
            string extension = kind == "unicode" ? "txt" : kind;
            var dialog = new SaveFileDialog { Title = "Esporta " + kind.ToUpperInvariant(), FileName = _name + "." + extension, Filter = $"File {extension}|*.{extension}", DefaultExt = "." + extension, AddExtension = true, OverwritePrompt = true };
            if (dialog.ShowDialog(this) != true) return;
            BrailleToolControls.Save(dialog.FileName, bytes);
            _status.Text = "Copia esportata. Il file originale non è stato modificato.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = "Esportazione non riuscita: " + ex.Message; }
    }

    private void ExtractPart()
    {
        if (ImportedPef is not { } pef) return;
        try
        {
            var choice = new PefPartDialog(pef) { Owner = this };
            if (choice.ShowDialog() != true) return;
            // The part is copied before the save picker opens, so a failed extraction is reported
            // without asking for a file name.
            byte[] bytes = pef.CopyPart(choice.VolumeNumber, choice.SectionNumber);
            // Volume 2, section 3 gives "-volume2-sezione3"; with no section chosen, "-volume2".
            string suffix = choice.SectionNumber is int section ? $"-volume{choice.VolumeNumber}-sezione{section}" : $"-volume{choice.VolumeNumber}";
            var dialog = new SaveFileDialog { Title = "Salva la parte PEF", FileName = _name + suffix + ".pef", Filter = "PEF|*.pef", DefaultExt = ".pef", AddExtension = true, OverwritePrompt = true };
            if (dialog.ShowDialog(this) != true) return;
            BrailleToolControls.Save(dialog.FileName, bytes);
            _status.Text = "Parte PEF salvata con le sue pagine, impostazioni e metadati.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = "Parte non estratta: " + ex.Message; }
    }

    private void Inspect()
    {
        try
        {
            PaginatedBraille grid = Grid();
            // The selected index is clamped to the grid's page count and its page Number is
            // passed: with index 5 and three grid pages, the third page's number is used.
            new BrailleInspectionDialog(grid, null, _page.SelectedIndex >= 0 ? grid.Pages[Math.Min(_page.SelectedIndex, grid.Pages.Count - 1)].Number : null) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = ex.Message; }
    }
}
