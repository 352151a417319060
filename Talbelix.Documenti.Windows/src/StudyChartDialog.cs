/*
 * A window that loads tabular chart data from pasted text, a UTF-8 CSV or TSV file, or a supplied
 * document table, and hands it to Core.StudyChart.Read to build a report. The report's overview is
 * shown in full, while individual points are shown one at a time for the selected series. Every
 * load path goes through Read, which resets the dialog first, and any edit to the source text also
 * resets it, so a shown report always matches the last successful read. Navigation by buttons,
 * typed number or series change updates _selectedPoint and then calls ShowPoint. ShowPoint renders
 * the point through DescribePoint and raises a live-region event so screen readers announce it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows;

internal sealed partial class StudyChartDialog : Window
{
    private readonly TextBox _source = CreateText("Dati del grafico, intestazioni e valori", false, 165);
    private readonly TextBox _overview = CreateText("Assi, estremi e andamento dei dati", true, 180);
    private readonly TextBox _point = CreateText("Lettura del punto", true, 55);
    private readonly TextBox _index = new()
    {
        MinWidth = 70,
        Margin = new Thickness(4)
    };
    private readonly ComboBox _series = new()
    {
        MinWidth = 160,
        MaxWidth = 380,
        Margin = new Thickness(4)
    };
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(4)
    };
    private readonly Button _previous;
    private readonly Button _next;
    private readonly Button _jump;
    /// <summary>
    /// Null whenever no successful read matches the current source text; every navigation method
    /// returns early on null.
    /// </summary>
    private Core.StudyChartReport? _report;
    /// <summary>
    /// Zero-based index into the report's Points, shared by all series, so switching series keeps
    /// the same position; shown one-based in _index.
    /// </summary>
    private int _selectedPoint;

    public StudyChartDialog(IReadOnlyList<Core.DocumentTable>? tables = null)
    {
        Title = "Syvolor — Esplora dati di un grafico";
        Width = 850;
        Height = 680;
        MinWidth = 580;
        MinHeight = 490;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("it-IT");
        StackPanel panel = new() { Margin = new Thickness(16) };
        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        panel.Children.Add(new TextBlock
        {
            Text = "Incolla dati o apri un file CSV o TSV. La prima riga contiene i nomi e le unità, ad esempio Tempo (min); Temperatura (°C). La prima colonna deve contenere le ascisse. Lascia vuoto un valore mancante.",
            TextWrapping = TextWrapping.Wrap
        });
        WrapPanel fileRow = new();
        panel.Children.Add(fileRow);
        BrailleToolControls.Button(fileRow, "_Apri CSV o TSV…", (_, _) => Open());
        BrailleToolControls.Button(fileRow, "_Leggi dati", (_, _) => ReadSource());
        // The table picker appears only for a non-empty list; the button lambda captures both
        // tables and tableList and reads the selection at click time.
        if (tables is { Count: > 0 })
        {
            ComboBox tableList = new()
            {
                ItemsSource = tables.Select((t, i) =>
                    string.IsNullOrWhiteSpace(t.Caption) ? $"Tabella {i + 1}" : t.Caption).ToArray(),
                SelectedIndex = 0,
                MinWidth = 180,
                MaxWidth = 400,
                Margin = new Thickness(4)
            };
            AutomationProperties.SetName(tableList, "Tabella del documento");
            fileRow.Children.Add(tableList);
            BrailleToolControls.Button(fileRow, "Usa _tabella", (_, _) =>
            {
                if (tableList.SelectedIndex >= 0)
                {
                    Read(() => Core.StudyChart.Read(tables[tableList.SelectedIndex]));
                }
            });
        }

        panel.Children.Add(new Label { Content = "_Dati del grafico", Target = _source });
        panel.Children.Add(_source);
        panel.Children.Add(new Label { Content = "_Riepilogo", Target = _overview });
        panel.Children.Add(_overview);
        WrapPanel exploreRow = new() { Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(exploreRow);
        exploreRow.Children.Add(new Label { Content = "S_erie", Target = _series });
        exploreRow.Children.Add(_series);
        AutomationProperties.SetName(_series, "Serie del grafico");
        // A series change re-renders the current point instead of returning to the first one.
        _series.SelectionChanged += (_, _) => ShowPoint();
        // SelectPoint ignores out-of-range targets, so these buttons need no bounds checks of
        // their own.
        _previous = BrailleToolControls.Button(exploreRow, "Punto _precedente", (_, _) => SelectPoint(_selectedPoint - 1));
        _next = BrailleToolControls.Button(exploreRow, "Punto _successivo", (_, _) => SelectPoint(_selectedPoint + 1));
        exploreRow.Children.Add(new Label { Content = "Numero del punto", Target = _index });
        exploreRow.Children.Add(_index);
        AutomationProperties.SetName(_index, "Numero del punto");
        _jump = BrailleToolControls.Button(exploreRow, "_Vai al punto", (_, _) => Jump());
        // Enter in the number box jumps; marking the key handled stops its further routing.
        _index.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is not System.Windows.Input.Key.Enter)
            {
                return;
            }

            e.Handled = true;
            Jump();
        };
        panel.Children.Add(_point);
        panel.Children.Add(_status);
        AutomationProperties.SetLiveSetting(_point, AutomationLiveSetting.Polite);
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        BrailleToolControls.Button(panel, "_Chiudi", (_, _) => Close()).IsCancel = true;
        // Any edit invalidates the report, including the assignment made by Open, which then
        // re-reads through ReadSource.
        _source.TextChanged += (_, _) => Reset();
        Reset();
        Loaded += (_, _) => _source.Focus();
    }

    /// <summary>
    /// Editable boxes accept Enter as line breaks and read-only ones do not; the label becomes the
    /// automation name because these boxes are not otherwise named.
    /// </summary>
    private static TextBox CreateText(string label, bool readOnly, double height)
    {
        TextBox box = new()
        {
            IsReadOnly = readOnly,
            AcceptsReturn = !readOnly,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = height,
            Margin = new Thickness(4)
        };
        AutomationProperties.SetName(box, label);
        return box;
    }

    private void Reset()
    {
        _report = null;
        _series.ItemsSource = null;
        // Navigation stays disabled until a read yields points; previous and next are enabled only
        // later, by ShowPoint.
        _series.IsEnabled = _previous.IsEnabled = _next.IsEnabled = _jump.IsEnabled = _index.IsEnabled = false;
        _overview.Clear();
        _point.Clear();
        _index.Clear();
        SetStatus("Scegli la fonte dei dati e poi Leggi dati.");
    }

    private void ReadSource() => Read(() => Core.StudyChart.Read(_source.Text));

    /// <summary>Reads the data and shows its summary with the first point of the first series; a
    /// failed read leaves the dialog reset with the reason in the status.</summary>
    private void Read(Func<Core.StudyChartReport> read)
    {
        // Resetting before parsing means a throwing read leaves nothing of the previous report
        // behind.
        Reset();
        try
        {
            Core.StudyChartReport report = read();
            _report = report;
            _overview.Text = report.Overview;
            _selectedPoint = 0;
            _index.IsEnabled = _jump.IsEnabled = _series.IsEnabled = report.Points.Count > 0;
            _series.ItemsSource = report.Series.Select(series => series.Name).ToArray();
            // Selecting index 0 raises SelectionChanged, which runs ShowPoint and displays point
            // 1; with no series, -1 leaves the point box empty.
            _series.SelectedIndex = report.Series.Count > 0 ? 0 : -1;
            SetStatus($"Dati letti: {report.Points.Count} punti, {report.Series.Count} serie.");
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or FormatException)
        {
            SetStatus(exception.Message);
        }
    }

    private void Open()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "Apri dati del grafico",
            Filter = "Dati UTF-8 (*.csv, *.tsv, *.txt)|*.csv;*.tsv;*.txt",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        Reset();
        try
        {
            using FileStream stream = new(
                dialog.FileName,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            // The one-megabyte limit (1,048,576 bytes) is checked before allocation, so the int
            // cast below cannot overflow.
            if (stream.Length > 1024 * 1024)
            {
                throw new InvalidDataException("Il file supera un megabyte.");
            }

            byte[] bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            // After exactly Length bytes have been read, any further byte means the file grew
            // while it was open.
            if (stream.ReadByte() >= 0)
            {
                throw new InvalidDataException("Il file è cambiato durante la lettura.");
            }

            // Strict decoding throws on malformed UTF-8; DecoderFallbackException derives from
            // ArgumentException, so it is caught below. A leading byte-order mark is stripped.
            _source.Text = new System.Text.UTF8Encoding(false, true).GetString(bytes).TrimStart('\ufeff');
            ReadSource();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidDataException)
        {
            SetStatus(exception.Message);
        }
    }

    private void Jump()
    {
        if (_report == null)
        {
            return;
        }

        // NumberStyles.None rejects signs, spaces and group separators; with 12 points, "5"
        // selects index 4, while "13", "0" or "-3" give the range message.
        if (!int.TryParse(_index.Text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.CurrentCulture, out int number) || number < 1 ||
            number > _report.Points.Count)
        {
            SetStatus($"Inserisci un numero da 1 a {_report.Points.Count}.");
            return;
        }

        SelectPoint(number - 1);
    }

    private void SelectPoint(int index)
    {
        // Bounds are checked here so both button handlers and Jump can pass unchecked indexes.
        if (_report == null || index < 0 || index >= _report.Points.Count)
        {
            return;
        }

        _selectedPoint = index;
        ShowPoint();
    }

    private void ShowPoint()
    {
        // Nothing is drawn until a series is selected, because DescribePoint needs both a point
        // and a series index.
        if (_report == null || _series.SelectedIndex < 0)
        {
            return;
        }

        _index.Text = (_selectedPoint + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
        _previous.IsEnabled = _selectedPoint > 0;
        _next.IsEnabled = _selectedPoint + 1 < _report.Points.Count;
        _point.Text = _report.DescribePoint(_selectedPoint, _series.SelectedIndex);
        // The polite live setting alone does not trigger an announcement; raising the event
        // prompts assistive technology to read the new text.
        System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(_point)?
            .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void SetStatus(string message)
    {
        // Skipping an identical message avoids announcing it again, for example when an invalid
        // number is entered twice.
        if (_status.Text == message)
        {
            return;
        }

        _status.Text = message;
        System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(_status)?
            .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
