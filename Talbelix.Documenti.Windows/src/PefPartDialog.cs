using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

internal sealed class PefPartDialog : Window
{
    /// <summary>
    /// One-based volume number; with no selection this yields 0.
    /// </summary>
    internal int VolumeNumber => _volumes.SelectedIndex + 1;
    /// <summary>
    /// Index 0 of the section list is the whole-volume entry, so it and no selection both give
    /// null; index n is section n, so the number is already one-based.
    /// </summary>
    internal int? SectionNumber => _sections.SelectedIndex <= 0 ? null : _sections.SelectedIndex;
    private readonly ComboBox _volumes = new() { MinWidth = 280 };
    private readonly ComboBox _sections = new() { MinWidth = 280 };

    internal PefPartDialog(PefBrailleDocument document)
    {
        Title = "Scegli il volume o la sezione PEF";
        SizeToContent = SizeToContent.Height;
        Width = 550;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(16) };
        Content = root;
        root.Children.Add(new TextBlock
        {
            Text = "La copia conserva le pagine, le impostazioni di impaginazione e i metadati della parte scelta.",
            TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(new Label { Content = "_Volume:", Target = _volumes });
        root.Children.Add(_volumes);
        root.Children.Add(new Label { Content = "_Sezione:", Target = _sections });
        root.Children.Add(_sections);
        AutomationProperties.SetName(_volumes, "Volume da estrarre");
        AutomationProperties.SetName(_sections, "Sezione da estrarre o volume intero");
        _volumes.ItemsSource = document.Volumes.Select((volume, index) =>
            $"Volume {index + 1}, {volume.Sections.Count} sezioni, {volume.Sections.Sum(section => section.Pages.Count)} pagine");
        // Refills the section list for the chosen volume and always resets to the whole-volume
        // entry, so a section index from an earlier volume never carries over.
        _volumes.SelectionChanged += (_, _) =>
        {
            // Guards the lookup below, which would throw if the selection were cleared.
            if (_volumes.SelectedIndex < 0) return;
            var volume = document.Volumes[_volumes.SelectedIndex];
            _sections.ItemsSource = new[] { "Tutte le sezioni del volume" }.Concat(volume.Sections.Select((section, index) =>
                $"Sezione {index + 1}, {section.Pages.Count} pagine, {section.Layout.Columns} celle per {section.Layout.Rows} righe"));
            _sections.SelectedIndex = 0;
        };
        // Set after the handler is attached so the section list is filled for the first volume;
        // with no volumes the index stays -1 and the section list stays empty.
        _volumes.SelectedIndex = 0;
        var actions = new WrapPanel();
        root.Children.Add(actions);
        BrailleToolControls.Button(actions, "_Continua al salvataggio…", (_, _) => DialogResult = true).IsDefault = true;
        BrailleToolControls.Button(actions, "_Annulla", (_, _) => DialogResult = false).IsCancel = true;
        // Focus moves to the volume list once the window is shown, so keyboard users start on the
        // first choice.
        Loaded += (_, _) => _volumes.Focus();
    }
}
