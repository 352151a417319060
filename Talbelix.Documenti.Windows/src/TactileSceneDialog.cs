/*
 * Hosts a keyboard-driven editor for a tactile drawing scene. The left side lists the scene's
 * elements, the right side holds a form of scene and element properties, and buttons open
 * specialised dialogs, apply edits, step through undo history, and read or write JSON and SVG.
 * Edits are committed through CommitGeometryResult, which pushes the new scene into the history,
 * reads the current state back and calls SyncScene to refill the form and list. Undo, redo and
 * opening a file instead move or replace the history and then call SyncScene. Three flags
 * coordinate the form: _loading silences change handlers while code fills fields,
 * _propertiesPending marks element fields typed but not yet applied, and _dirty records whether
 * the scene differs from the last JSON saved or loaded.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Talbelix.Documenti.Core.Tactile;
using static Talbelix.Documenti.Windows.BrailleToolControls;
namespace Talbelix.Documenti.Windows;
/// <summary>
/// The constructor builds the whole layout in code. Callers can read the current scene and dirty
/// state through SceneSnapshot and SceneIsDirty, and can turn off the close prompt.
/// </summary>
internal sealed class TactileSceneDialog : Window
{
    /// <summary>
    /// The scene shown in the form. It is read back from _history.Current after every commit, undo
    /// and redo, and set from the new history on load.
    /// </summary>
    private TactileScene _scene = TactileScene.Empty;
    private readonly ListBox _list = new() { MinWidth = 260, Margin = new Thickness(5) };
    /// <summary>
    /// Lists every TactileKind but disables function plots, Braille labels and curves, because
    /// these carry Plot, Braille or Curve data that the form cannot create. TryApplyElement also
    /// rejects them unless the element with the same id already holds that data.
    /// </summary>
    private readonly ComboBox _kind = new()
    {
        ItemsSource = Enum.GetValues<TactileKind>().Select(k => new ComboBoxItem { Content = TactileElement.KindLabel(k), Tag = k, IsEnabled = k != TactileKind.FunctionPlot && k != TactileKind.BrailleLabel && !TactileCurves.IsCurve(k) }).ToArray(),
        SelectedValuePath = "Tag",
        SelectedIndex = 0,
        MinWidth = 150
    };
    /// <summary>
    /// Text fields for the scene-level values (title, description, page size) and for the selected
    /// element. Numbers are written back into them in the current culture.
    /// </summary>
    private readonly TextBox _title, _description, _pageWidth, _pageHeight, _name, _x, _y, _x2, _y2, _width, _height, _radius, _text, _stroke;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Id of the element the form is editing, or null when the form describes a new element.
    /// SyncScene drops the id when it is no longer in the scene.
    /// </summary>
    private Guid? _editing;
    /// <summary>
    /// _dirty means unsaved changes, _propertiesPending means unapplied element fields, and
    /// _loading means code is filling controls, so change handlers must ignore the events.
    /// </summary>
    private bool _dirty, _propertiesPending, _loading;
    /// <summary>
    /// Undo/redo history, seeded with the empty scene. LoadScene replaces it with a fresh one.
    /// </summary>
    private TactileSceneHistory _history = new(TactileScene.Empty);
    /// <summary>
    /// JSON of the last scene saved or loaded. SyncScene compares the current scene's JSON against
    /// it to recompute _dirty.
    /// </summary>
    private string _savedScene = TactileSceneService.ToJson(TactileScene.Empty);
    private readonly Button _undo, _redo;
    internal bool SkipClosePromptForChecks { get; set; }
    internal TactileScene SceneSnapshot => _scene;
    internal bool SceneIsDirty => _dirty;
    public TactileSceneDialog()
    {
        Title = "Disegno geometrico accessibile, scene JSON e SVG";
        Width = 1050; Height = 850; MinWidth = 740; MinHeight = 500;
        var panel = new DockPanel { Margin = new Thickness(12) }; Content = panel;
        var help = new TextBlock { Text = "Disegno tramite lista e proprietà, utilizzabile " +
            "da tastiera. Coordinate in millimetri. Grafico di funzione prepara y=f(x) con intervalli, assi e rapporto delle " +
            "porzioni omesse. Curve aggiunge o modifica ellissi, archi e curve di Bézier; Etichetta Braille traduce il testo in punti " +
            "geometrici. Le etichette testuali restano visive. Spaziatura, dimensione dei punti e leggibilità tattile richiedono verifica " +
            "su supporto reale. Nessuna stampa viene eseguita.", TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(help, Dock.Top); panel.Children.Add(help);
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(bottom);
        bottom.Children.Add(_status);
        // A polite live region lets screen readers announce each status message without
        // interrupting current speech.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        BrailleToolControls.AnnounceTextChanges(_status);
        var buttons = new WrapPanel();
        bottom.Children.Add(buttons);
        BrailleToolControls.Button(buttons, "Etichetta Braille…", (_, _) => EditBrailleLabel());
        BrailleToolControls.Button(buttons, "Controlla distanze Braille",
            (_, _) => CheckBrailleSpacing());
        BrailleToolControls.Button(buttons, "Costruzioni geometriche…", (_, _) => Construct());
        BrailleToolControls.Button(buttons, "Curve: ellisse, arco, Bézier…", (_, _) => EditCurve());
        BrailleToolControls.Button(buttons, "Grafico di funzione…", (_, _) => EditFunction());
        BrailleToolControls.Button(buttons, "Trasforma elementi…", (_, _) => Transform());
        BrailleToolControls.Button(buttons, "Converti rettangolo in lati", (_, _) => ConvertRectangle());
        _undo = BrailleToolControls.Button(buttons, "Ann_ulla operazione", (_, _) => MoveHistory(false));
        _redo = BrailleToolControls.Button(buttons, "Ri_peti operazione", (_, _) => MoveHistory(true));
        // Both buttons stay disabled until SyncScene reads CanUndo and CanRedo from the history.
        _undo.IsEnabled = _redo.IsEnabled = false;
        BrailleToolControls.Button(buttons, "_Nuovo elemento", (_, _) => NewElement());
        BrailleToolControls.Button(buttons, "_Applica proprietà", (_, _) => ApplyElement());
        BrailleToolControls.Button(buttons, "_Rimuovi elemento", (_, _) => Remove());
        BrailleToolControls.Button(buttons, "_Apri scena JSON…", (_, _) => OpenScene());
        BrailleToolControls.Button(buttons, "_Salva scena JSON…", (_, _) => SaveScene(false));
        BrailleToolControls.Button(buttons, "Esporta S_VG…", (_, _) => SaveScene(true));
        BrailleToolControls.Button(buttons, "_Chiudi", (_, _) => Close());

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        panel.Children.Add(grid);
        grid.Children.Add(_list);
        AutomationProperties.SetName(_list, "Elementi della scena. Selezionare per leggere e modificare le proprietà");

        var form = new StackPanel();
        var scroll = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);
        _title = BrailleToolControls.Field(form, "Titolo della _scena:", _scene.Title);
        _description = BrailleToolControls.Field(form, "Descrizione accessibile:", _scene.Description);
        _pageWidth = BrailleToolControls.Field(form, "Larghezza foglio, mm:", "200");
        _pageHeight = BrailleToolControls.Field(form, "Altezza foglio, mm:", "280");
        var typeRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        typeRow.Children.Add(new Label { Content = "_Tipo di elemento:", Target = _kind, Width = 210 });
        typeRow.Children.Add(_kind);
        form.Children.Add(typeRow);
        _name = BrailleToolControls.Field(form, "Nome dell'_elemento:", "Punto");
        _x = BrailleToolControls.Field(form, "X iniziale o centro, mm:", "30");
        _y = BrailleToolControls.Field(form, "Y iniziale o centro, mm:", "30");
        _x2 = BrailleToolControls.Field(form, "X finale segmento, mm:", "60");
        _y2 = BrailleToolControls.Field(form, "Y finale segmento, mm:", "60");
        _width = BrailleToolControls.Field(form, "Larghezza rettangolo, mm:", "20");
        _height = BrailleToolControls.Field(form, "Altezza rettangolo, mm:", "20");
        _radius = BrailleToolControls.Field(form, "Raggio punto o cerchio, mm:", "2");
        _stroke = BrailleToolControls.Field(form, "Spessore tratto, mm:", (0.5).ToString(CultureInfo.CurrentCulture));
        _text = BrailleToolControls.Field(form, "Etichetta testuale visiva:", "");
        // Labels with an underscore keep their string content so the access key still works. Other
        // labels are wrapped in a TextBlock limited to 190 units, so long captions wrap instead of
        // widening the row.
        static void UseReadableTactileLabel(Label label)
        {
            if (label.Content is not string text || text.Contains('_')) return;
            label.Content = new TextBlock
            { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 190 };
        }
        // Only labels inside StackPanel rows placed directly in the form are visited.
        foreach (var row in form.Children.OfType<StackPanel>())
            foreach (var label in row.Children.OfType<Label>()) UseReadableTactileLabel(label);
        // Scene-level fields mark the scene dirty but not pending, since SceneWithProperties picks
        // them up at the next commit. Changes made while _loading is set come from code and are
        // ignored.
        foreach (var box in new[] { _title, _description, _pageWidth, _pageHeight })
            box.TextChanged += (_, _) => { if (!_loading) { _dirty = true; _undo.IsEnabled = true; } };
        // Element fields and the kind box set _propertiesPending. That makes dialogs and undo/redo
        // refuse to run, and makes saving ask first.
        foreach (var box in new[] { _name, _x, _y, _x2, _y2, _width, _height, _radius, _stroke, _text })
            box.TextChanged += (_, _) => { if (!_loading) { _dirty = true; _propertiesPending = true; } };
        _kind.SelectionChanged += (_, _) => { if (!_loading) { _dirty = true; _propertiesPending = true; } };
        // LoadSelected returns early while _loading is set, so programmatic list changes do not
        // reload the form.
        _list.SelectionChanged += (_, _) => LoadSelected();
        Closing += (_, e) =>
        {
            // Closing is cancelled unless the user confirms, but only when the scene is dirty and
            // the prompt has not been switched off.
            if (_dirty && !SkipClosePromptForChecks &&
                MessageBox.Show(this, "Sono presenti proprietà o modifiche non salvate. Chiudere senza salvarle?",
                "Scena modificata", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                e.Cancel = true;
        };
        // Ctrl+Z and Ctrl+Y drive scene history only when the key comes from outside a TextBox, so
        // text boxes keep their own undo. Ctrl combined with any other modifier is ignored.
        PreviewKeyDown += (_, e) =>
        {
            if (e.OriginalSource is TextBox || Keyboard.Modifiers != ModifierKeys.Control) return;
            if (e.Key is Key.Z or Key.Y) { MoveHistory(e.Key == Key.Y); e.Handled = true; }
        };
        _status.Text = "Scena vuota. Impostare proprietà e premere Applica proprietà per aggiungere un elemento.";
    }
    /// <summary>
    /// Copies the current scene with title, description and page size taken from the form, then
    /// passes the copy to TactileSceneService.Validate. _scene itself is untouched, so the caller
    /// decides whether to commit. Example: page fields 200 and 280 give WidthMm 200 and HeightMm
    /// 280 on the copy.
    /// </summary>
    private TactileScene SceneWithProperties()
    {
        var updated = _scene with
        {
            Title = _title.Text, Description = _description.Text,
            WidthMm = Number(_pageWidth), HeightMm = Number(_pageHeight)
        };
        TactileSceneService.Validate(updated);
        return updated;
    }
    /// <summary>
    /// Records the scene-level fields as a history step and keeps the current element selected.
    /// </summary>
    private void CommitSceneProperties() => CommitGeometryResult(SceneWithProperties(), _editing);
    /// <summary>Carica una scena senza modificare il file salvato.</summary>
    internal void LoadScene(TactileScene scene)
    {
        // A new history rooted at this scene means undo cannot return to the previously open
        // scene. The scene's JSON becomes the saved baseline.
        var history = new TactileSceneHistory(scene);
        var saved = TactileSceneService.ToJson(history.Current);
        _history = history; _scene = history.Current; _savedScene = saved;
        SyncScene(null);
        _dirty = false;
    }

    /// <summary>Applica un risultato procedurale alla scena corrente.</summary>
    internal void CommitGeometryResult(TactileScene scene, Guid? selected = null)
    {
        // The current state is read back from the history rather than taken from the argument.
        _history.Apply(scene);
        _scene = _history.Current;
        SyncScene(selected);
    }

    private void SyncScene(Guid? selected)
    {
        // Keeps the requested selection only if that id survives in the new scene. For example,
        // after undoing an element's creation the form falls back to no selection.
        _editing = selected is { } id && _scene.Elements.Any(e => e.Id == id) ? id : null;
        // While _loading is set, refilling fields and the list cannot mark the scene dirty or
        // pending. The finally block clears the flag even if refilling throws.
        _loading = true;
        try
        {
            _propertiesPending = false;
            _title.Text = _scene.Title;
            _description.Text = _scene.Description;
            _pageWidth.Text = _scene.WidthMm.ToString(CultureInfo.CurrentCulture);
            _pageHeight.Text = _scene.HeightMm.ToString(CultureInfo.CurrentCulture);
            Refresh();
        }
        finally { _loading = false; }

        // Runs after _loading is cleared, because LoadSelected returns at once while the flag is
        // set. It fills the element fields from the kept selection.
        if (_editing is not null) LoadSelected();
        // Dirty is recomputed from JSON rather than tracked. After saving, adding one element and
        // undoing it, the JSON matches _savedScene again and _dirty becomes false.
        _dirty = TactileSceneService.ToJson(_scene) != _savedScene;
        _undo.IsEnabled = _history.CanUndo;
        _redo.IsEnabled = _history.CanRedo;
    }

    /// <summary>
    /// Throws while element fields hold unapplied edits. Callers catch the exception and show its
    /// message in the status line, leaving the typed values untouched.
    /// </summary>
    private void RequireAppliedElement()
    {
        if (_propertiesPending)
            throw new ArgumentException(
                "Prima applicare le proprietà dell'elemento. I valori inseriti sono conservati.");
    }

    /// <summary>Aggiunge o sostituisce l'etichetta in una transazione annullabile.</summary>
    internal void PutBrailleLabel(TactileElement label)
    {
        RequireAppliedElement();
        TactileBrailleLabels.Validate(label);
        // The label is put into a copy carrying the scene-level fields and then becomes the
        // selected element.
        CommitGeometryResult(TactileSceneService.Put(SceneWithProperties(), label), label.Id);
        _status.Text = "Etichetta Braille aggiunta o aggiornata. È possibile annullare " +
            "l'operazione; salvare JSON per conservare celle e provenienza.";
    }

    private void EditBrailleLabel()
    {
        try
        {
            RequireAppliedElement();
            var scene = SceneWithProperties();
            // An existing label is passed to the dialog only when the selected element is a
            // Braille label. Otherwise the dialog starts a new label.
            var existing = _editing is { } id
                ? scene.Elements.FirstOrDefault(e => e.Id == id && e.Kind == TactileKind.BrailleLabel)
                : null;
            var dialog = new TactileBrailleLabelDialog(scene, existing) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result is { } label) PutBrailleLabel(label);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _status.Text = "Etichetta non applicata: " + ex.Message; }
    }

    private void CheckBrailleSpacing()
    {
        try
        {
            RequireAppliedElement();
            // Checks the scene including unapplied scene-level fields, without committing them.
            var warnings = TactileBrailleSpacing.Check(SceneWithProperties());
            var window = new Window
            {
                Owner = this, Title = "Distanze delle etichette Braille",
                Width = 800, Height = 600
            };
            // A read-only, scrollable TextBox shows the report, with warnings separated by blank
            // lines.
            var text = new TextBox
            {
                Text = warnings.Count == 0
                    ? "Nessun conflitto rilevato. Il controllo conservativo non certifica la leggibilità sul supporto reale."
                    : string.Join("\n\n", warnings.Select(w => w.Message)),
                IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(12)
            };
            AutomationProperties.SetName(text, "Rapporto delle distanze e dei possibili conflitti delle etichette Braille");
            window.Content = text;
            window.ShowDialog();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _status.Text = "Controllo non completato: " + ex.Message; }
    }

    private void Construct()
    {
        try
        {
            RequireAppliedElement();
            var dialog = new TactileConstructionDialog(SceneWithProperties()) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result is { } scene)
            {
                // Committed without a selection id, so SyncScene leaves no element selected.
                CommitGeometryResult(scene);
                _status.Text = $"Costruzione aggiunta. {scene.Elements.Count} elementi nella scena. È possibile annullare l'operazione.";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _status.Text = "Costruzione non applicata: " + ex.Message; }
    }

    private void EditFunction()
    {
        try
        {
            RequireAppliedElement();
            var scene = SceneWithProperties();
            var existing = _editing is { } id
                ? scene.Elements.FirstOrDefault(e => e.Id == id && e.Kind == TactileKind.FunctionPlot)
                : null;
            var dialog = new TactileFunctionDialog(scene, existing) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result is { } result)
            {
                // The dialog reports which element it created or updated, and that element becomes
                // the selection.
                CommitGeometryResult(result, dialog.ElementId);
                _status.Text = "Grafico applicato. Formula e parametri sono conservati nella scena4; l'operazione può essere annullata.";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _status.Text = "Grafico non applicato: " + ex.Message; }
    }

    private void EditCurve()
    {
        try
        {
            RequireAppliedElement();
            var scene = SceneWithProperties();
            var existing = _editing is { } id
                ? scene.Elements.FirstOrDefault(e => e.Id == id && TactileCurves.IsCurve(e.Kind))
                : null;
            var dialog = new TactileCurveDialog(scene, existing) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result is { } result)
            {
                CommitGeometryResult(result, dialog.ElementId);
                _status.Text = "Curva applicata. L'operazione può essere annullata; salvare la scena JSON3 per conservarne i parametri.";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _status.Text = "Curva non applicata: " + ex.Message; }
    }

    private void Transform()
    {
        try
        {
            RequireAppliedElement();
            // The transform dialog receives the current selection, which may be null.
            var dialog = new TactileTransformDialog(SceneWithProperties(), _editing) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result is { } scene)
            {
                CommitGeometryResult(scene, _editing);
                _status.Text = "Trasformazione applicata. Controllare le coordinate; è possibile annullare l'operazione.";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _status.Text = "Trasformazione non applicata: " + ex.Message; }
    }

    private void ConvertRectangle()
    {
        try
        {
            RequireAppliedElement();
            // Without a selected element nothing is converted, and the message appears in the
            // status line.
            if (_editing is not { } id) throw new ArgumentException("Selezionare un rettangolo.");
            // The id is passed as the selection request. SyncScene drops it if the id no longer
            // exists after the conversion.
            CommitGeometryResult(TactileGeometry.RectangleToSegments(SceneWithProperties(), id), id);
            _status.Text = "Rettangolo convertito in quattro segmenti indipendenti. La conversione può essere annullata.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _status.Text = "Conversione non applicata: " + ex.Message; }
    }

    private void MoveHistory(bool redo)
    {
        try
        {
            RequireAppliedElement();
            // Scene-level fields are committed first. Otherwise SyncScene would overwrite them
            // with the title and page size of the state being moved to.
            CommitSceneProperties();
            // When Undo or Redo returns false, nothing is refreshed or announced.
            if (redo ? _history.Redo() : _history.Undo())
            {
                _scene = _history.Current; SyncScene(_editing);
                _status.Text = redo ? "Operazione ripetuta." : "Operazione annullata.";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _status.Text = "Cronologia invariata: " + ex.Message; }
    }

    /// <summary>
    /// Builds an element from the form, reusing the edited id or a new Guid, and puts it into a
    /// copy of the scene that also carries the scene-level fields. Errors show a warning box and
    /// return false instead of throwing, so SaveScene can stop when applying fails.
    /// </summary>
    private bool TryApplyElement()
    {
        try
        {
            var updated = SceneWithProperties();
            var element = new TactileElement(_editing ?? Guid.NewGuid(), _name.Text,
                (TactileKind)_kind.SelectedValue!, Number(_x), Number(_y), Number(_x2), Number(_y2),
                Number(_width), Number(_height), Number(_radius), _text.Text, Number(_stroke));
            // A Braille label keeps the cells of the stored element. If the text changed, those
            // cells would no longer match, so the label must be retranslated in the Braille
            // dialog.
            if (element.Kind == TactileKind.BrailleLabel)
            {
                var existing = _scene.Elements.FirstOrDefault(e =>
                    e.Id == element.Id && e.Kind == TactileKind.BrailleLabel);
                if (existing is null || existing.Text != element.Text)
                    throw new ArgumentException("Usare Etichetta Braille per creare l'etichetta o tradurre nuovamente il testo modificato.");
                element = element with { Braille = existing.Braille };
            }
            // A curve must already exist under this id with the same kind, so changing an
            // element's kind to a curve here is rejected. The stored curve parameters are carried
            // over.
            if (TactileCurves.IsCurve(element.Kind))
            {
                var existing = _scene.Elements.FirstOrDefault(e =>
                    e.Id == element.Id && e.Kind == element.Kind);
                if (existing?.Curve is null)
                    throw new ArgumentException("Usare Curve per creare un'ellisse, un arco o una curva di Bézier.");
                element = element with { Curve = existing.Curve };
            }
            // A plot keeps its stored formula data, and only an existing plot with this id can be
            // edited here.
            if (element.Kind == TactileKind.FunctionPlot)
            {
                var existing = _scene.Elements.FirstOrDefault(e =>
                    e.Id == element.Id && e.Kind == TactileKind.FunctionPlot);
                if (existing?.Plot is null)
                    throw new ArgumentException("Usare Grafico di funzione per generare formula e geometria.");
                element = element with { Plot = existing.Plot };
            }
            // Put adds the element or replaces the one with the same id. Then the element becomes
            // the selection.
            CommitGeometryResult(TactileSceneService.Put(updated, element), element.Id);
            _status.Text = element.Describe() + " Proprietà applicate alla scena. Salvare JSON per conservarle.";
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Proprietà non applicate", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
    private void ApplyElement() => TryApplyElement();
    /// <summary>
    /// True when nothing is pending or the user agrees to drop the pending values.
    /// </summary>
    private bool DiscardPending() => !_propertiesPending || MessageBox.Show(this,
        "Ci sono proprietà dell'elemento non applicate. Abbandonarle?", "Proprietà in sospeso",
        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    private void NewElement()
    {
        if (!DiscardPending()) return;
        _propertiesPending = false;
        _editing = null;
        // Clearing the list selection fires LoadSelected, which returns at once because no item is
        // selected.
        _list.SelectedIndex = -1;
        // A kind that needs a dedicated dialog is switched back to Point under _loading, so the
        // switch does not mark the form pending.
        if (_kind.SelectedValue is TactileKind k && (k is TactileKind.FunctionPlot or TactileKind.BrailleLabel || TactileCurves.IsCurve(k)))
        {
            _loading = true;
            try { _kind.SelectedValue = TactileKind.Point; }
            finally { _loading = false; }
        }
        _name.Text = "Nuovo elemento";
        _name.Focus();
        _status.Text = "Nuovo elemento da aggiungere con Applica proprietà.";
    }
    /// <summary>
    /// Rebuilds the list from the scene and reselects the item whose Tag equals _editing. With
    /// _editing null no Guid matches, and the list ends with no selection.
    /// </summary>
    private void Refresh()
    {
        var id = _editing;
        _list.ItemsSource = _scene.Elements.Select(e => new ListBoxItem { Content = e.Describe(), Tag = e.Id }).ToArray();
        _list.SelectedItem = _list.Items.Cast<ListBoxItem>().FirstOrDefault(i => (Guid)i.Tag == id);
    }
    private void LoadSelected()
    {
        if (_loading || _list.SelectedItem is not ListBoxItem item) return;
        // If the user keeps the pending values, the previous item is reselected under _loading so
        // this handler does not run again. The form keeps the unapplied values.
        if (!DiscardPending()) { _loading = true; try { _list.SelectedItem = _list.Items.Cast<ListBoxItem>().FirstOrDefault(i => (Guid)i.Tag == _editing); } finally { _loading = false; } return; }
        // First throws if the id is missing. The list is built from the same _scene, so every
        // item's id should be present.
        var e = _scene.Elements.First(x => x.Id == (Guid)item.Tag);
        string N(double value) => value.ToString(CultureInfo.CurrentCulture);
        _editing = e.Id; _loading = true;
        try
        {
            _name.Text = e.Name; _kind.SelectedValue = e.Kind; _x.Text = N(e.X); _y.Text = N(e.Y);
            _x2.Text = N(e.X2); _y2.Text = N(e.Y2); _width.Text = N(e.Width); _height.Text = N(e.Height);
            _radius.Text = N(e.Radius); _text.Text = e.Text; _stroke.Text = N(e.StrokeWidth);
        }
        finally { _loading = false; _propertiesPending = false; }
        _status.Text = e.Describe();
    }
    private void Remove()
    {
        // Without a selected element there is nothing to remove.
        if (_editing is not { } id) return;
        if (MessageBox.Show(this, "Rimuovere l'elemento selezionato dalla scena?", "Rimozione elemento",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // Removal is computed on a copy carrying the scene-level fields, so those edits are
            // committed in the same step.
            var updated = TactileSceneService.Remove(SceneWithProperties(), id);
            // Selection is cleared before the commit because the removed id cannot be reselected.
            _editing = null;
            CommitGeometryResult(updated);
            _status.Text = "Elemento rimosso. È possibile annullare la rimozione.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _status.Text = "Rimozione non applicata: " + ex.Message; }
    }
    private void OpenScene()
    {
        // Opening replaces the scene, so unsaved changes are confirmed first. Cancelling the
        // prompt or the file dialog leaves the scene unchanged.
        if (_dirty && MessageBox.Show(this, "Aprire un'altra scena e abbandonare le modifiche non salvate?",
            "Apri scena", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var dialog = new OpenFileDialog { Filter = "Scena Talbelix (*.json)|*.json", Title = "Apri scena geometrica" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Files longer than 4,000,000 bytes are refused before their text is read.
            if (new FileInfo(dialog.FileName).Length > 4_000_000)
                throw new ArgumentException("File scena troppo grande.");
            var scene = TactileSceneService.FromJson(File.ReadAllText(dialog.FileName));
            // LoadScene starts a fresh history, so undo cannot return to the scene that was open
            // before.
            LoadScene(scene);
            _status.Text = $"Scena aperta: {scene.Elements.Count} elementi. Cronologia nuova.";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Apertura scena interrotta", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private void SaveScene(bool svg)
    {
        try
        {
            // Unapplied element fields are offered for applying first. Declining, or an apply that
            // fails, ends the save without writing.
            if (_propertiesPending)
            {
                if (MessageBox.Show(this, "Applicare le proprietà dell'elemento prima di salvare?",
                    "Proprietà in sospeso", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes
                    || !TryApplyElement()) return;
            }
            // Scene-level fields become a history step, so both the written file and the new
            // baseline include them.
            CommitSceneProperties();
            if (svg)
            {
                // SVG export checks Braille label spacing and asks before exporting when any
                // warning is found.
                var spacing = TactileBrailleSpacing.Check(_scene);
                if (spacing.Count > 0 && MessageBox.Show(this,
                        $"Il controllo rileva {spacing.Count} avvisi di distanza o ingombro. Usare Controlla distanze Braille per leggere il rapporto. Esportare comunque la copia SVG da revisionare?",
                        "Avvisi delle etichette Braille", MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            }
            // La convalida è completata prima di mostrare il salvataggio.
            var kind = svg ? "svg" : "json";
            var content = svg ? TactileSceneService.ToSvg(_scene) : TactileSceneService.ToJson(_scene);
            // Default name and filter follow the chosen format. OverwritePrompt asks before an
            // existing file is replaced.
            var dialog = new SaveFileDialog
            {
                Title = svg ? "Esporta SVG descritto" : "Salva scena JSON",
                Filter = $"File {kind}|*.{kind}", FileName = $"Disegno.{kind}",
                DefaultExt = "." + kind, AddExtension = true, OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) != true) return;
            // The text is passed to Save as UTF-8 bytes.
            Save(dialog.FileName, Encoding.UTF8.GetBytes(content));
            // Only a JSON save moves the saved baseline. An SVG export leaves _dirty unchanged,
            // because OpenScene reads only JSON.
            if (!svg) { _savedScene = TactileSceneService.ToJson(_scene); _dirty = false; }
            _status.Text = "File salvato. Le proprietà dell'elemento vengono incluse soltanto dopo Applica proprietà. Nessuna stampa eseguita.";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Salvataggio interrotto", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
