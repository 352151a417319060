/*
 * Starts the WPF application and manages the look of its interface. A "--smoke-test" command line
 * skips the legacy data import and starts appearance handling in isolated mode, so no preference
 * file is read or written. It then runs GUI checks and shuts down with their exit code. Otherwise
 * legacy data is imported, preferences are loaded from appearance.json, the main window is shown
 * and any arguments are opened as documents. AppearanceManager installs implicit styles bound to
 * dynamic resources, so Apply only has to change resource values, and AppearanceDialog passes the
 * user's choices to SaveAndApply.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Talbelix.Documenti.Windows;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Accepts exactly two arguments, or four with "--filter" third, and the first must be
        // "--smoke-test". For example "--smoke-test X --filter Y" passes X as the check and Y as
        // the filter, while three arguments start the normal application.
        var smokeCommand = (e.Args.Length == 2 ||
                            (e.Args.Length == 4 && e.Args[2] == "--filter")) &&
                           e.Args[0] == "--smoke-test";
        // The import failure is kept and not shown yet, because the warning needs the main window
        // as its owner. Only IO and access errors are caught here; any other exception propagates
        // out of startup.
        Exception? importError = null;
        if (!smokeCommand)
        {
            try
            {
                UserDataDirectory.ImportLegacy(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                importError = ex;
            }
        }

        // Called before any window is constructed, in both modes, so the main window is created
        // after the implicit styles and font-size resources exist.
        AppearanceManager.Initialize(smokeCommand);
        if (smokeCommand)
        {
            Talbelix.Documenti.Windows.MainWindow.SuppressWelcomeForChecks = true;
            // With explicit shutdown, closing windows opened during the checks cannot end the
            // application before Shutdown receives the checks' exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var exitCode = GuiSmokeChecks.Run(
                e.Args[1],
                e.Args.Length == 4 ? e.Args[3] : null);
            Shutdown(exitCode);
            return;
        }

        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        mainWindow.EnableStartupUpdateCheck();
        mainWindow.Show();
        if (e.Args.Length != 0)
        {
            mainWindow.OpenStartupDocuments(e.Args);
        }

        if (importError is not null)
        {
            MessageBox.Show(mainWindow,
                "Le impostazioni precedenti sono conservate nella cartella originale. L’importazione in Syvolor non è completa: " +
                importError.Message, "Syvolor — impostazioni precedenti",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

/// <summary>
/// The defaults are values that Validate accepts, so new() is always a valid starting point.
/// </summary>
internal sealed record AppearancePreferences(
    int Version = 1,
    string Theme = "System",
    int TextSize = 16);

internal static class AppearanceManager
{
    /// <summary>
    /// Every style built in Initialize binds FontSize to this key dynamically, so assigning a new
    /// value in Apply resizes all those controls.
    /// </summary>
    internal const string FontSizeKey = "Talbelix.InterfaceFontSize";
    /// <summary>
    /// Remembered from Initialize; when set, SaveAndApply only applies the values and skips writing
    /// the file.
    /// </summary>
    private static bool _isolated;
    /// <summary>
    /// Keeps a repeated Initialize from adding a second handler to the static SystemParameters
    /// event.
    /// </summary>
    private static bool _contrastSubscribed;
    /// <summary>
    /// Holds the message of a failed load and is cleared only after a successful SaveAndApply.
    /// </summary>
    public static string? LoadWarning { get; private set; }

    private static string SettingsPath =>
        UserDataDirectory.FilePath("appearance.json");

    /// <summary>
    /// Whitelist check: a TextSize of 18 or a Theme of "Blue" throws InvalidDataException. It
    /// returns the same instance, so it can wrap the deserialized value directly.
    /// </summary>
    public static AppearancePreferences Validate(AppearancePreferences value)
    {
        if (value.Version != 1 ||
            value.Theme is not ("System" or "Light" or "Dark") ||
            value.TextSize is not (16 or 20 or 24 or 28))
        {
            throw new InvalidDataException("Preferenze di visualizzazione non riconosciute.");
        }

        return value;
    }

    public static void Initialize(bool isolated)
    {
        _isolated = isolated;
        var app = Application.Current;
        foreach (var type in new[]
        {
            typeof(Window), typeof(Button), typeof(TextBox), typeof(ComboBox),
            typeof(ComboBoxItem), typeof(CheckBox), typeof(RadioButton),
            typeof(ListBox), typeof(ListBoxItem), typeof(Menu), typeof(MenuItem),
            typeof(TabControl), typeof(TabItem), typeof(TreeView), typeof(TreeViewItem),
            typeof(GroupBox), typeof(Label), typeof(StatusBar), typeof(Expander)
        })
        {
            // Uses the style already found for the type as BasedOn, so these setters are layered
            // over the existing look instead of replacing it.
            var style = new Style(type, app.TryFindResource(type) as Style);
            style.Setters.Add(new Setter(Control.FontSizeProperty,
                new DynamicResourceExtension(FontSizeKey)));
            if (type != typeof(Window))
            {
                style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty,
                    new DynamicResourceExtension("Talbelix.KeyboardFocus")));
            }
            if (type == typeof(Window))
            {
                style.Setters.Add(new Setter(Control.FontFamilyProperty,
                    new FontFamily("Segoe UI Variable Text, Segoe UI, Arial")));
                style.Setters.Add(new Setter(Control.BackgroundProperty,
                    new DynamicResourceExtension("WindowBackground")));
                style.Setters.Add(new Setter(Control.ForegroundProperty,
                    new DynamicResourceExtension("WindowForeground")));
            }
            if (type == typeof(Button))
            {
                style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 40d));
                style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 8, 12, 8)));
                style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4)));
            }
            if (type == typeof(TextBox))
            {
                style.Setters.Add(new Setter(Control.BackgroundProperty,
                    new DynamicResourceExtension("TextControlBackground")));
                style.Setters.Add(new Setter(Control.ForegroundProperty,
                    new DynamicResourceExtension("TextControlForeground")));
                style.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty,
                    new DynamicResourceExtension("TextControlForeground")));
                style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 36d));
                style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
            }
            // Storing the style under the type key makes it the implicit style for every element
            // of that type.
            app.Resources[type] = style;
        }

        if (!_contrastSubscribed)
        {
            SystemParameters.StaticPropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SystemParameters.HighContrast))
                {
                    // Invoke runs the brush update on the application's dispatcher, which owns the
                    // resource dictionary.
                    app.Dispatcher.Invoke(ApplyPrimaryContrast);
                }
            };
            _contrastSubscribed = true;
        }
        // Defaults remain when isolated, when the file is missing, or when loading fails.
        var loaded = new AppearancePreferences();
        if (!isolated)
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    // The 4 KiB limit is checked before the file is read. An oversized file
                    // throws, the catch below records the warning, and the defaults are applied.
                    if (new FileInfo(SettingsPath).Length > 4 * 1024)
                    {
                        throw new InvalidDataException("Preferenze di visualizzazione troppo grandi.");
                    }

                    // A file containing the JSON literal null deserializes to null and is turned
                    // into an error; out-of-range values are rejected by Validate.
                    loaded = Validate(System.Text.Json.JsonSerializer.Deserialize<AppearancePreferences>(
                        File.ReadAllText(SettingsPath))
                        ?? throw new InvalidDataException("Preferenze vuote."));
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                LoadWarning = ex.Message;
            }
        }

        Apply(loaded);
    }

    /// <summary>
    /// Validates first, so an invalid value is never applied. If Apply or the write throws, the
    /// previous preferences are re-applied and the exception is rethrown to the caller.
    /// </summary>
    public static void SaveAndApply(AppearancePreferences value)
    {
        Validate(value);
        // Captured before Apply changes Current, so the rollback restores what was showing before.
        var previous = Current;
        try
        {
            Apply(value);
            if (!_isolated)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                BrailleToolControls.Save(SettingsPath,
                    System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value));
            }
        }
        catch
        {
            Apply(previous);
            throw;
        }

        LoadWarning = null;
    }

    private static void ApplyPrimaryContrast()
    {
        var app = Application.Current;
        // Under high contrast the system highlight brushes are used; otherwise a fixed blue
        // background with white text.
        app.Resources["Talbelix.PrimaryBackground"] = SystemParameters.HighContrast
            ? SystemColors.HighlightBrush
            : new SolidColorBrush(Color.FromRgb(0x1f, 0x5e, 0xb7));
        app.Resources["Talbelix.PrimaryForeground"] = SystemParameters.HighContrast
            ? SystemColors.HighlightTextBrush
            : Brushes.White;
    }

    /// <summary>
    /// Validates again because it is public. The theme maps to a ThemeMode, with any other accepted
    /// value meaning System. The size goes to the app's own key and two further font-size keys. If
    /// Validate throws, nothing is changed.
    /// </summary>
    public static void Apply(AppearancePreferences value)
    {
        Validate(value);
        var app = Application.Current;
        app.ThemeMode = value.Theme switch
        {
            "Dark" => ThemeMode.Dark,
            "Light" => ThemeMode.Light,
            _ => ThemeMode.System
        };
        app.Resources[FontSizeKey] = (double)value.TextSize;
        app.Resources["ControlContentThemeFontSize"] = (double)value.TextSize;
        app.Resources["ContentControlFontSize"] = (double)value.TextSize;
        ApplyPrimaryContrast();
        // Current is updated only after the resources, so it describes what is actually applied.
        Current = value;
        // Each open MainWindow recomputes its compact actions after the new size and theme are in
        // place.
        foreach (var window in app.Windows.OfType<MainWindow>()) window.UpdateCompactActions();
    }

    /// <summary>
    /// Holds the defaults until Initialize or SaveAndApply applies something else.
    /// </summary>
    public static AppearancePreferences Current { get;
        private set; } = new();
}

internal sealed class AppearanceDialog : Window
{
    /// <summary>
    /// Items carry the stored value in Tag: strings for the theme, ints for the size. The apply
    /// handler reads them back from there.
    /// </summary>
    private readonly ComboBox _theme = new() { MinWidth = 180, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox _size = new() { MinWidth = 180, HorizontalAlignment = HorizontalAlignment.Stretch };

    public AppearanceDialog()
    {
        Title = "Aspetto e leggibilità";
        Width = 660;
        Height = 520;
        MinWidth = 420;
        MinHeight = 330;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var cancel = new Button { Content = "_Annulla", IsCancel = true };
        cancel.Click += (_, _) => Close();
        actions.Children.Add(cancel);
        var apply = new Button { Content = "_Applica", IsDefault = true };
        actions.Children.Add(apply);

        var panel = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        panel.Children.Add(new TextBlock
        {
            Text = "Scegli come leggere e usare l'interfaccia", FontSize = 24, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16)
        });
        panel.Children.Add(new Label
        {
            Content = new AccessText { Text = "_Tema dell'interfaccia", TextWrapping = TextWrapping.Wrap },
            Target = _theme
        });
        panel.Children.Add(_theme);
        _theme.Items.Add(new ComboBoxItem { Content = "Come Windows", Tag = "System" });
        _theme.Items.Add(new ComboBoxItem { Content = "Chiaro", Tag = "Light" });
        _theme.Items.Add(new ComboBoxItem { Content = "Scuro", Tag = "Dark" });
        // Maps the current theme to an item index: "Light" gives 1, "Dark" gives 2, and "System"
        // gives 0.
        _theme.SelectedIndex = AppearanceManager.Current.Theme switch { "Light" => 1, "Dark" => 2, _ => 0 };
        AutomationProperties.SetName(_theme, "Tema dell'interfaccia");

        panel.Children.Add(new Label
        {
            Content = new AccessText { Text = "_Dimensione del testo nei controlli", TextWrapping = TextWrapping.Wrap },
            Target = _size, Margin = new Thickness(0, 12, 0, 0)
        });
        panel.Children.Add(_size);
        foreach (var (size, label) in new[] { (16, "Standard"), (20, "Grande"), (24, "Molto grande"), (28, "Massimo") })
        {
            _size.Items.Add(new ComboBoxItem { Content = label, Tag = size });
        }
        // Current is always validated, so the size is found in the list; for example 24 selects
        // index 2, "Molto grande".
        _size.SelectedIndex = Array.IndexOf([16, 20, 24, 28], AppearanceManager.Current.TextSize);
        AutomationProperties.SetName(_size, "Dimensione del testo nei controlli");

        var example = new TextBlock
        {
            Text = "Apri un documento. Prepara il Braille. Esporta una copia.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 12), Focusable = true
        };
        AutomationProperties.SetName(example, "Esempio di leggibilità");
        panel.Children.Add(example);
        // Previews the chosen size on the sample text; the pattern ignores an empty selection.
        void UpdateExample()
        {
            if (_size.SelectedItem is ComboBoxItem { Tag: int size }) example.FontSize = size;
        }
        _size.SelectionChanged += (_, _) => UpdateExample();
        UpdateExample();

        panel.Children.Add(new TextBlock
        {
            Text = "I temi a contrasto elevato si scelgono nelle impostazioni Accessibilità di Windows e hanno precedenza sul tema chiaro o scuro. Il documento mantiene i colori di lavoro di Windows; il tema non riscrive i colori salvati nei file. Lo zoom del documento resta separato dalla dimensione dei comandi.",
            TextWrapping = TextWrapping.Wrap
        });
        // Focusable and announced assertively, so moving focus to it on failure makes screen
        // readers read the error at once.
        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Focusable = true
        };
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
        BrailleToolControls.AnnounceTextChanges(error);
        panel.Children.Add(error);
        // Builds Version 1 preferences from the selected tags. On success, setting DialogResult
        // closes the dialog. On failure the dialog stays open and shows the error, and
        // SaveAndApply has already restored the previous appearance.
        apply.Click += (_, _) =>
        {
            try
            {
                AppearanceManager.SaveAndApply(new AppearancePreferences(1,
                    (string)((ComboBoxItem)_theme.SelectedItem).Tag,
                    (int)((ComboBoxItem)_size.SelectedItem).Tag));
                DialogResult = true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                error.Text = "Preferenze non applicate: " + ex.Message;
                error.Focus();
            }
        };
        Loaded += (_, _) => _theme.Focus();
        // Handled in the preview phase, so Escape closes the dialog even when a focused control,
        // such as an open combo box, would otherwise consume the key.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
    }
}
