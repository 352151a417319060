using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Six-key Braille typing (F D S for dots 1 2 3, J K L for 4 5 6; A and Ò for 7 and 8):
/// the composed cells are inserted into the document as Unicode Braille characters.
/// </summary>
internal sealed class BrailleTypingDialog : Window
{
    private readonly BrailleChordInput _input = new();
    private readonly TextBox _cells = new() { IsReadOnly = true, FontSize = 28, MinHeight = 60, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    private readonly CheckBox _simultaneous = new() { Content = "Inserisci la cella al _rilascio di tutti i tasti", Margin = new Thickness(4) };
    private readonly CheckBox _eight = new() { Content = "Braille a _otto punti", Margin = new Thickness(4) };
    public string BrailleText => _cells.Text;

    public BrailleTypingDialog()
    {
        Title = "Scrittura Braille a sei tasti";
        Width = 640;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("it-IT");
        StackPanel root = new() { Margin = new Thickness(12) };
        Content = root;
        root.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4), Text = "Premi insieme i tasti dei punti: F D S per 1 2 3, J K L per 4 5 6, A e Ò per 7 e 8. Spazio conferma la cella o inserisce una cella vuota, Backspace cancella l'ultima cella, Esc annulla i punti in attesa, Invio inserisce le celle nel documento." });
        root.Children.Add(_simultaneous);
        root.Children.Add(_eight);
        _simultaneous.Click += (_, _) => { _input.Cancel(); _input.Mode = _simultaneous.IsChecked == true ? BrailleChordMode.Simultaneous : BrailleChordMode.AccumulateAndConfirm; Announce(); };
        _eight.Click += (_, _) => { _input.Cancel(); _input.EightDots = _eight.IsChecked == true; Announce(); };
        root.Children.Add(new Label { Content = "Celle _scritte", Target = _cells });
        AutomationProperties.SetName(_cells, "Celle Braille scritte");
        root.Children.Add(_cells);
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        BrailleToolControls.AnnounceTextChanges(_status);
        root.Children.Add(_status);
        WrapPanel actions = new();
        root.Children.Add(actions);
        actions.Button("_Inserisci nel documento", (_, _) => Accept());
        actions.Button("Annulla", (_, _) => Close()).IsCancel = true;
        _cells.PreviewKeyDown += KeyPressed;
        _cells.PreviewKeyUp += KeyReleased;
        // Releasing keys outside the field would otherwise leave them counted as held.
        _cells.LostKeyboardFocus += (_, _) => _input.ReleaseHeldKeys();
        Loaded += (_, _) => _cells.Focus();
        Announce();
    }

    private static int? Dot(KeyEventArgs e) => e.Key switch
    {
        Key.Oem3 => BrailleChordInput.DotForItalianKey("Ò"),
        >= Key.A and <= Key.Z => BrailleChordInput.DotForItalianKey(e.Key.ToString()),
        _ => null
    };

    private void KeyPressed(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        try
        {
            if (Dot(e) is int dot)
            {
                if (dot > 6 && !_input.EightDots) { _status.Text = "I punti 7 e 8 richiedono il Braille a otto punti."; return; }
                if (_input.PressDot(dot)) Announce();
                return;
            }
            switch (e.Key)
            {
                case Key.Space:
                    Append(_input.PendingMask != 0 && _input.Mode == BrailleChordMode.AccumulateAndConfirm ? _input.Confirm() : '\u2800');
                    break;
                case Key.Back:
                    if (_cells.Text.Length > 0) _cells.Text = _cells.Text[..^1];
                    Announce();
                    break;
                case Key.Escape when _input.PendingMask != 0:
                    _input.Cancel();
                    Announce();
                    break;
                case Key.Escape:
                    Close();
                    break;
                case Key.Enter:
                    Accept();
                    break;
                case Key.Tab:
                    e.Handled = false;
                    break;
            }
        }
        catch (InvalidOperationException ex) { _status.Text = ex.Message; }
    }

    private void KeyReleased(object sender, KeyEventArgs e)
    {
        if (Dot(e) is not int dot) return;
        e.Handled = true;
        if (_input.ReleaseDot(dot) is char cell) Append(cell);
    }

    private void Append(char cell)
    {
        _cells.Text += cell;
        _cells.CaretIndex = _cells.Text.Length;
        Announce();
    }

    private void Accept()
    {
        if (_input.PendingMask != 0) { _status.Text = "Conferma o annulla i punti in attesa prima di inserire le celle."; return; }
        if (_cells.Text.Length == 0) { _status.Text = "Nessuna cella scritta."; return; }
        DialogResult = true;
    }

    private void Announce()
    {
        _status.Text = $"{_input.PendingDescription}. Celle scritte: {_cells.Text.Length}.";
    }
}
