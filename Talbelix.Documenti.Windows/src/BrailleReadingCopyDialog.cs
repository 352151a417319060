/*
 * Displays a WPF preview of a linear Braille reading copy built by BrailleReadingCopies.Prepare,
 * and lets the user choose table reading and note placement before accepting the copy or exporting
 * a JSON report. Changing either combo box marks the preview stale and disables accept and save
 * until Rebuild succeeds with the new options. A failed rebuild keeps them disabled and shows the
 * error in place of the preview. ShowPreview fills the summary, the capped result text, the origin
 * map and the warnings from the current Preview. Members ending in ForChecks expose the same state
 * and actions so that automated checks can drive the dialog.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using Microsoft.Win32;

namespace Talbelix.Documenti.Windows;

internal sealed class BrailleReadingCopyDialog : Window
{
    private readonly DocumentContent _source;
    private readonly ComboBox _tables = new();
    private readonly ComboBox _notes = new();
    private readonly TextBox _result;
    private readonly TextBox _origins;
    private readonly TextBox _warnings;
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _accept;
    private readonly Button _save;
    /// <summary>
    /// Starts true because the constructor already builds a preview that is valid.
    /// </summary>
    private bool _valid = true;

    /// <summary>
    /// Measured in UTF-16 chars of the plain text, not in Braille cells or paragraphs.
    /// </summary>
    internal const int PreviewLimit = 200_000;

    /// <summary>
    /// Replaced only by a successful rebuild; after a failure it still holds the previous preview,
    /// but _valid stays false, so that preview can't be accepted or saved.
    /// </summary>
    public BrailleReadingCopyPreview Preview { get; private set; }
    /// <summary>
    /// Both the flag and the button state must allow acceptance.
    /// </summary>
    internal bool CanAcceptForChecks => _valid && _accept.IsEnabled;
    internal string DisplayedTextForChecks { get; private set; } = "";
    /// <summary>
    /// Setting a different value raises SelectionChanged and invalidates the preview, so
    /// RebuildForChecks has to follow before acceptance is possible again.
    /// </summary>
    internal void ChooseOptionsForChecks(BrailleTableReadingMode tables, BrailleNotePlacement notes)
    {
        _tables.SelectedValue = tables;
        _notes.SelectedValue = notes;
    }

    internal void RebuildForChecks() => Rebuild();

    public BrailleReadingCopyDialog(DocumentContent source)
    {
        _source = source;
        // Uses the Prepare overload without options for the first preview.
        Preview = BrailleReadingCopies.Prepare(source);
        Title = "Verifica copia Braille con note, tabelle e formule";
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("it-IT");
        Width = 1000;
        Height = 830;
        MinWidth = 650;
        MinHeight = 500;
        DockPanel root = new() { Margin = new Thickness(12) };
        Content = root;
        StackPanel top = new();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(_summary);
        // Each item's Tag holds the enum value; with SelectedValuePath set to Tag, SelectedValue
        // is the enum that Rebuild casts.
        AddOption("Lettura delle _tabelle:", _tables,
            new[]
            {
                new ComboBoxItem { Content = "Coordinate di righe e colonne", Tag = BrailleTableReadingMode.Coordinates },
                new ComboBoxItem { Content = "Ripeti intestazioni accanto ai valori", Tag = BrailleTableReadingMode.RepeatColumnHeaders },
            },
            "BrailleCopyTableMode", top);
        AddOption("Posizione delle _note:", _notes,
            new[]
            {
                new ComboBoxItem { Content = "Raccolte alla fine del documento", Tag = BrailleNotePlacement.DocumentEnd },
                new ComboBoxItem { Content = "Dopo il primo blocco che le richiama", Tag = BrailleNotePlacement.AfterSourceBlock },
            },
            "BrailleCopyNotePlacement", top);
        WrapPanel actions = new();
        top.Children.Add(actions);
        BrailleToolControls.Button(actions, "_Ricalcola anteprima",
            (_, _) => Rebuild());
        StackPanel bottom = new();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        bottom.Children.Add(_status);
        // An assertive live region, so screen readers announce status changes such as invalidation
        // or failure immediately.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Assertive);
        BrailleToolControls.AnnounceTextChanges(_status);
        WrapPanel accept = new();
        bottom.Children.Add(accept);
        _accept = BrailleToolControls.Button(accept, "_Crea copia da rivedere",
            (_, _) => { if (_valid) DialogResult = true; });
        AutomationProperties.SetAutomationId(_accept, "AcceptBrailleReadingCopy");
        _save = BrailleToolControls.Button(accept, "_Salva rapporto completo…",
            (_, _) =>
            {
                try
                {
                    // A stale or failed preview is never exported.
                    if (!_valid) return;
                    // Property names of the anonymous object become the JSON keys; Preview.Options
                    // keeps its member name, Options.
                    byte[] report = JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        version = 2,
                        Preview.Options,
                        tables = Preview.Tables,
                        notes = Preview.Notes,
                        imageDescriptions = Preview.ImageDescriptions,
                        formulas = Preview.Formulas,
                        origins = Preview.Origins,
                        warnings = Preview.Warnings,
                    }, new JsonSerializerOptions { WriteIndented = true });
                    // The limit is 16 MiB (16 × 1024 × 1024) and is checked after serialisation;
                    // the exception is shown through the catch below and nothing is written.
                    if (report.Length > 16_777_216)
                        throw new InvalidOperationException(
                            "Rapporto oltre sedici megabyte: suddividere il documento prima di esportarlo.");
                    SaveFileDialog dialog = new()
                    {
                        Title = "Salva rapporto copia Braille",
                        Filter = "Rapporto JSON|*.json",
                        FileName = "Copia-Braille-rapporto.json",
                        DefaultExt = ".json",
                        AddExtension = true,
                        OverwritePrompt = true,
                    };
                    if (dialog.ShowDialog(this) == true)
                        BrailleToolControls.Save(dialog.FileName, report);
                }
                catch (Exception ex)
                {
                    // Every failure, including a failure while writing the file, becomes a message
                    // box, and the dialog stays open.
                    MessageBox.Show(this, ex.Message, "Rapporto non salvato");
                }
            });
        Button cancel = BrailleToolControls.Button(accept, "_Annulla", (_, _) => DialogResult = false);
        // IsCancel lets Escape close the dialog with DialogResult false.
        cancel.IsCancel = true;
        AutomationProperties.SetAutomationId(cancel, "CancelBrailleReadingCopy");
        TextBox Box(string name)
        {
            TextBox box = new()
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            AutomationProperties.SetName(box, name);
            return box;
        }
        // Read-only multi-line boxes; the accessible names describe each pane to screen readers
        // because the boxes have no visible labels.
        _result = Box("Anteprima in ordine di lettura; le formule sono descritte e conservate come oggetti nella copia");
        _origins = Box("Mappa fra paragrafi della copia e strutture originali");
        _warnings = Box("Avvisi completi della copia Braille");
        TabControl tabs = new();
        root.Children.Add(tabs);
        tabs.Items.Add(new TabItem { Header = "_Risultato della copia", Content = _result });
        tabs.Items.Add(new TabItem { Header = "_Provenienza dei paragrafi", Content = _origins });
        tabs.Items.Add(new TabItem { Header = "_Limiti e avvisi", Content = _warnings });
        ShowPreview();
        // Subscribed only after AddOption has set SelectedIndex to 0, so the initial selections
        // don't mark the constructor's preview as stale.
        _tables.SelectionChanged += Changed;
        _notes.SelectionChanged += Changed;
        Loaded += (_, _) => _result.Focus();
    }

    private void Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Any option change blocks accept and save until a rebuild succeeds.
        _valid = false;
        _accept.IsEnabled = false;
        _save.IsEnabled = false;
        _status.Text = "Opzioni modificate: ricalcolare e verificare l'anteprima prima di creare la copia o salvare il rapporto.";
    }

    private void Rebuild()
    {
        // Disabled before trying, so an exception leaves everything disabled.
        _valid = false;
        _accept.IsEnabled = false;
        _save.IsEnabled = false;
        try
        {
            BrailleReadingCopyOptions options = new(
                (BrailleTableReadingMode)_tables.SelectedValue,
                (BrailleNotePlacement)_notes.SelectedValue);
            BrailleReadingCopyPreview replacement = BrailleReadingCopies.Prepare(_source, options);
            Preview = replacement;
            ShowPreview();
            _valid = true;
            _accept.IsEnabled = true;
            _save.IsEnabled = true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The catch takes every exception except OutOfMemoryException; the panes show the
            // error instead of a stale preview, and the status tells the user that no copy was
            // made.
            _result.Text = "Anteprima non disponibile: " + ex.Message;
            DisplayedTextForChecks = _result.Text;
            _origins.Clear();
            _warnings.Clear();
            _status.Text = "Nessuna copia creata. Correggere le opzioni o annullare; l'originale resta disponibile.";
        }
    }

    private void ShowPreview()
    {
        _summary.Text =
            $"Copia da verificare. Paragrafi: {Preview.Document.Paragraphs.Count}. Tabelle: {Preview.Tables}. "
            + $"Note: {Preview.Notes}. Formule conservate: {Preview.Formulas}. L'originale resta separato. "
            + "Le opzioni preparano una lettura lineare; convenzioni e limiti sono nella scheda Limiti e avvisi.";
        string text = Preview.Document.ToPlainText();
        int visibleLength = Math.Min(text.Length, PreviewLimit);
        // Steps back one char if the cut would leave a lone high surrogate: with a limit of 200000
        // and a high surrogate at index 199999, only 199999 chars are shown.
        if (visibleLength > 0 && visibleLength < text.Length && char.IsHighSurrogate(text[visibleLength - 1]))
            visibleLength--;
        DisplayedTextForChecks = text[..visibleLength]
            + (visibleLength < text.Length
                ? "\r\nAnteprima limitata ai primi duecentomila caratteri. La copia da aprire conserva tutto il risultato ammesso."
                : "");
        _result.Text = DisplayedTextForChecks;
        // Only the first 3000 origin entries are listed, to keep the text box responsive; the note
        // below tells the user that the copy itself is complete.
        string origins = string.Join(Environment.NewLine, Preview.Origins
            .Take(3000)
            .Select(o => $"Paragrafo copia {o.ResultParagraph}: {o.SourceLocation}"));
        if (Preview.Origins.Count > 3000)
            origins += "\r\nMappa visualizzata limitata ai primi tremila paragrafi. Nessun contenuto è escluso dalla copia completa.";
        _origins.Text = origins;
        // Warnings are shown in full, with no cap.
        _warnings.Text = string.Join(Environment.NewLine, Preview.Warnings);
        _status.Text = "Anteprima aggiornata. Rivedere risultato e avvisi prima di creare la copia.";
    }

    private static void AddOption(
        string label,
        ComboBox box,
        IEnumerable<ComboBoxItem> items,
        string id,
        StackPanel parent)
    {
        WrapPanel row = new() { Margin = new Thickness(0, 4, 0, 4) };
        parent.Children.Add(row);
        row.Children.Add(new Label { Content = label, Target = box });
        box.ItemsSource = items;
        // Makes SelectedValue return each item's Tag, the enum value.
        box.SelectedValuePath = "Tag";
        box.SelectedIndex = 0;
        box.MinWidth = 200;
        row.Children.Add(box);
        // Drops the underscore access-key marker so screen readers don't read it aloud.
        AutomationProperties.SetName(box, label.Replace("_", ""));
        AutomationProperties.SetAutomationId(box, id);
    }
}
