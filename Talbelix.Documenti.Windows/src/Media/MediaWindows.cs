/*
 * Provides three WPF dialogs for media features: one edits speech voice, rate, volume and a
 * pronunciation dictionary, one shows the progress of a cancellable operation, and one picks an
 * installed OCR language. Each window builds its controls in code and gives them automation names
 * for screen readers. The audio dialog passes dictionary rules to
 * SapiAudioService.ApplyPronunciations on a sample phrase before accepting, importing or exporting
 * them, so any exception thrown there is shown as an error instead. The progress dialog shares a
 * CancellationTokenSource with its caller, which must call Finish to close it. The records at the
 * end carry voice, rule and option data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows.Media;

internal sealed class AudioSettingsDialog : Window
{
    private readonly ComboBox _voices;
    private readonly TextBox _rate = new();
    private readonly TextBox _volume = new();
    private readonly TextBox _dictionary = new();
    /// <summary>
    /// Stays null unless Confirm passes every check, because it is assigned just before
    /// DialogResult closes the window.
    /// </summary>
    public AudioOptions Result { get; private set; }
    public AudioSettingsDialog(IReadOnlyList<SpeechVoiceInfo> voices, AudioOptions options)
    {
        Title = "Voce, velocità, volume e pronunce";
        Width = 700;
        Height = 650;
        MinWidth = 500;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16) };
        var buttons = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        DockPanel.SetDock(buttons, Dock.Bottom);
        var ok = new Button { Content = "_Conferma", IsDefault = true };
        ok.Click += (_, _) => Confirm();
        buttons.Children.Add(ok);
        buttons.Children.Add(new Button { Content = "A_nnulla", IsCancel = true });
        root.Children.Add(buttons);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Sono disponibili le voci installate nel computer. Le licenze delle voci di terzi possono limitare la distribuzione dell’audio. Impostazioni valide per questa sessione; puoi salvare e ricaricare il dizionario.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });

        _voices = new ComboBox { ItemsSource = voices, DisplayMemberPath = nameof(SpeechVoiceInfo.Name), MinHeight = 32 };
        // Picks the voice whose Id matches options.VoiceId and falls back to the first voice when
        // none matches or VoiceId is null. With an empty list nothing is selected, and Confirm
        // then reports that no voice is available.
        _voices.SelectedItem = voices.FirstOrDefault(v => v.Id == options.VoiceId) ?? voices.FirstOrDefault();
        AddField(stack, "_Voce Windows:", _voices, "Voce Windows installata");
        // Rate and volume are shown as plain integer text; Confirm parses them back and
        // range-checks them.
        _rate.Text = options.Rate.ToString(CultureInfo.InvariantCulture);
        AddField(stack, "Ve_locità, da -10 a 10; zero è normale:", _rate, "Velocità della voce da meno dieci a dieci");
        _volume.Text = options.Volume.ToString(CultureInfo.InvariantCulture);
        AddField(stack, "V_olume, da 0 a 100:", _volume, "Volume della voce da zero a cento");
        _dictionary.AcceptsReturn = true;
        _dictionary.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _dictionary.TextWrapping = TextWrapping.Wrap;
        _dictionary.Height = 220;
        // Each rule becomes one "Written=Spoken" line, the same form ParseDictionary reads back. A
        // null Pronunciations list gives an empty box.
        _dictionary.Text = string.Join(Environment.NewLine, (options.Pronunciations ?? Array.Empty<PronunciationRule>())
            .Select(r => r.Written + "=" + r.Spoken));
        AddField(stack, "_Dizionario, una regola per riga: parola=pronuncia:", _dictionary, "Dizionario delle pronunce, una parola uguale pronuncia per riga");
        stack.Children.Add(new TextBlock
        {
            Text = "Le regole sostituiscono parole intere solo nella voce. Il testo del documento resta invariato. Non sono simboli fonetici.",
            TextWrapping = TextWrapping.Wrap
        });
        var dictionaryActions = new WrapPanel();
        var load = new Button { Content = "_Importa dizionario…" };
        load.Click += (_, _) => LoadDictionary();
        var save = new Button { Content = "_Esporta dizionario…" };
        save.Click += (_, _) => SaveDictionary();
        dictionaryActions.Children.Add(load);
        dictionaryActions.Children.Add(save);
        stack.Children.Add(dictionaryActions);
        root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        Loaded += (_, _) => _voices.Focus();
    }
    /// <summary>
    /// Setting Target ties the underscore access key in the label to the control, so Alt plus that
    /// letter moves focus there.
    /// </summary>
    private static void AddField(Panel panel, string label, Control control, string name)
    {
        panel.Children.Add(new Label { Content = label, Target = control });
        AutomationProperties.SetName(control, name);
        panel.Children.Add(control);
    }
    /// <summary>
    /// Removes carriage returns, skips blank lines and splits each line at its first '=', so the
    /// spoken part may itself contain '='. For example, "NATO = nato" yields Written "NATO" and
    /// Spoken "nato".
    /// </summary>
    private IReadOnlyList<PronunciationRule> ParseDictionary()
    {
        var rules = new List<PronunciationRule>();
        foreach (var raw in _dictionary.Text.Replace("\r", "").Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            var i = raw.IndexOf('=');
            // i < 0 means there is no '=', i == 0 means the written part is empty, and a trailing
            // '=' means the spoken part is empty. Any of these aborts the whole parse.
            if (i <= 0 || i == raw.Length - 1) { throw new InvalidDataException("Ogni regola deve avere la forma parola=pronuncia, con entrambi i campi compilati."); }
            rules.Add(new PronunciationRule(raw[..i].Trim(), raw[(i + 1)..].Trim()));
        }
        // The result is discarded; the call only lets any exception from the service propagate, so
        // rules it rejects are never returned.
        SapiAudioService.ApplyPronunciations("Verifica delle regole", new AudioOptions(Pronunciations: rules));
        return rules;
    }
    /// <summary>
    /// Checks run in order: voice, rate, volume, then dictionary. The first failure is shown in a
    /// message box and the dialog stays open with the user's input intact.
    /// </summary>
    private void Confirm()
    {
        try
        {
            if (_voices.SelectedItem is not SpeechVoiceInfo voice) { throw new InvalidOperationException("Nessuna voce installata disponibile."); }
            // TryParse fails on empty or non-integer text such as "1.5". Text like "12" parses but
            // is then rejected by the range check.
            if (!int.TryParse(_rate.Text, out var rate) || rate is < -10 or > 10) { throw new InvalidDataException("La velocità deve essere un intero da -10 a 10."); }
            if (!int.TryParse(_volume.Text, out var volume) || volume is < 0 or > 100) { throw new InvalidDataException("Il volume deve essere un intero da 0 a 100."); }
            Result = new AudioOptions(voice.Id, rate, volume, ParseDictionary());
            DialogResult = true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { Error(exception); }
    }
    /// <summary>
    /// Replaces the text box only after the file has been size-checked, deserialized and passed
    /// through ApplyPronunciations. On any error the earlier text stays unchanged.
    /// </summary>
    private void LoadDictionary()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Carica dizionario pronunce", Filter = "Dizionario JSON (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true) { return; }
        try
        {
            // The limit is 1024 * 1024 = 1,048,576 bytes, checked before the file is read into
            // memory.
            if (new FileInfo(dialog.FileName).Length > 1024 * 1024) { throw new InvalidDataException("Dizionario oltre un megabyte."); }
            // A JSON null literal deserializes to null and is reported as an empty dictionary.
            var rules = System.Text.Json.JsonSerializer.Deserialize<PronunciationRule[]>(File.ReadAllText(dialog.FileName)) ?? throw new InvalidDataException("Dizionario JSON vuoto.");
            SapiAudioService.ApplyPronunciations("Verifica", new AudioOptions(Pronunciations: rules));
            _dictionary.Text = string.Join(Environment.NewLine, rules.Select(r => r.Written + "=" + r.Spoken));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { Error(exception); }
    }
    /// <summary>
    /// Parses the box first, so invalid rules are reported before the save dialog appears.
    /// </summary>
    private void SaveDictionary()
    {
        try
        {
            var rules = ParseDictionary();
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Salva dizionario pronunce",
                Filter = "Dizionario JSON (*.json)|*.json",
                FileName = "Pronunce.json",
                AddExtension = true,
                DefaultExt = ".json",
                OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) != true) { return; }
            // The temporary file is placed in the target's own directory, so the following move
            // stays on the same volume.
            var temporary = Path.Combine(Path.GetDirectoryName(dialog.FileName)!, ".talbelix-pronunce-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // Writes UTF-8 without a byte-order mark.
                File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(rules, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
                // Overwrite is allowed here because OverwritePrompt has already asked the user.
                File.Move(temporary, dialog.FileName, true);
            }
            finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { Error(exception); }
    }
    private void Error(Exception ex) => MessageBox.Show(this, ex.Message, "Impostazioni voce", MessageBoxButton.OK, MessageBoxImage.Error);
}

/// <summary>
/// The caller owns the CancellationTokenSource and the operation. It calls Report to update the
/// text and Finish to close the window, because every other close attempt is refused.
/// </summary>
internal sealed class MediaProgressDialog : Window
{
    private readonly CancellationTokenSource _cancellation;
    private readonly TextBlock _status;
    /// <summary>
    /// Set only by Finish; it is the one state in which OnClosing lets the window close.
    /// </summary>
    private bool _finished;

    public MediaProgressDialog(string title, CancellationTokenSource cancellation)
    {
        _cancellation = cancellation;
        Title = title;
        Width = 560;
        Height = 220;
        MinWidth = 400;
        MinHeight = 200;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var stack = new StackPanel { Margin = new Thickness(18) };
        _status = new TextBlock { Text = "Preparazione in corso.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) };
        // A polite live setting lets screen readers announce each new status without interrupting
        // speech already in progress.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        BrailleToolControls.AnnounceTextChanges(_status);
        stack.Children.Add(_status);
        var cancel = new Button { Content = "_Annulla operazione", HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // Only requests cancellation and disables the button so repeat clicks do nothing. The
        // window stays open until the caller sees the token and calls Finish.
        cancel.Click += (_, _) =>
        {
            _cancellation.Cancel();
            _status.Text = "Annullamento richiesto. Attendo l’arresto del componente locale.";
            cancel.IsEnabled = false;
        };
        stack.Children.Add(cancel);
        Content = stack;
        Closing += OnClosing;
        Loaded += (_, _) => cancel.Focus();
    }
    public void Report(string text) => _status.Text = text;
    public void Finish()
    {
        _finished = true;
        Close();
    }
    /// <summary>
    /// A close from the title bar or Alt+F4 is cancelled and turned into a cancellation request
    /// with the same message as the button.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_finished) { return; }
        e.Cancel = true;
        _cancellation.Cancel();
        _status.Text = "Annullamento richiesto. Attendo l’arresto del componente locale.";
    }
}

internal sealed class MediaChoiceDialog : Window
{
    private readonly ComboBox _choice;
    /// <summary>
    /// Returns the Tag of the chosen language, or null when nothing is selected.
    /// </summary>
    public string? SelectedValue => (_choice.SelectedItem as OcrLanguageInfo)?.Tag;
    public MediaChoiceDialog(IReadOnlyList<OcrLanguageInfo> languages)
    {
        Title = "Lingua del riconoscimento OCR";
        Width = 600;
        Height = 260;
        MinWidth = 400;
        MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(new TextBlock { Text = "Scegli la lingua installata in Windows. OCR locale su immagini e PDF fino a cento pagine. Errori e ordine di lettura vanno controllati prima di usare il testo.", TextWrapping = TextWrapping.Wrap });
        _choice = new ComboBox
        {
            ItemsSource = languages,
            DisplayMemberPath = nameof(OcrLanguageInfo.Name),
            MinHeight = 32,
            Margin = new Thickness(0, 12, 0, 12)
        };
        // Prefers the first tag starting with "it" in any case, such as "it-IT", and otherwise
        // takes the first language. With an empty list nothing is selected.
        _choice.SelectedItem = languages.FirstOrDefault(l => l.Tag.StartsWith("it", StringComparison.OrdinalIgnoreCase))
            ?? languages.FirstOrDefault();
        AutomationProperties.SetName(_choice, "Lingua OCR installata");
        stack.Children.Add(_choice);
        var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // Disabled when no language is installed. The click handler also closes the dialog only
        // when a language is selected.
        var ok = new Button { Content = "_Riconosci", IsDefault = true, IsEnabled = languages.Count > 0 };
        ok.Click += (_, _) => { if (SelectedValue is not null) { DialogResult = true; } };
        actions.Children.Add(ok);
        actions.Children.Add(new Button { Content = "_Annulla", IsCancel = true });
        stack.Children.Add(actions);
        Content = stack;
        Loaded += (_, _) => _choice.Focus();
    }
}
public sealed record SpeechVoiceInfo(string Id, string Name);
public sealed record PronunciationRule(string Written, string Spoken);
/// <summary>
/// In AudioSettingsDialog, a null VoiceId selects the first installed voice. Rate 0 is the normal
/// speed and Volume 100 is the top of the accepted 0 to 100 range.
/// </summary>
public sealed record AudioOptions(string? VoiceId = null, int Rate = 0, int Volume = 100, IReadOnlyList<PronunciationRule>? Pronunciations = null);
