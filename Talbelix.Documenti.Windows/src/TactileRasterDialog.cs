/*
 * Converts a still PNG or JPEG into a dot matrix, previews it and exports copies of it. OpenImage
 * decodes a file, and LoadImage stores it as the source and clears any old output. PrepareAsync
 * then converts the source on a worker thread using the current fields, and ShowDrawing publishes
 * the result to the summary, row picker, preview and result buttons. Every parameter edit goes
 * through Invalidate, which bumps a generation counter so that a conversion started earlier cannot
 * publish. LoadProject restores a saved matrix without its source image, so that matrix can be
 * exported or opened as a scene but not recalculated.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Talbelix.Documenti.Core.Tactile;
namespace Talbelix.Documenti.Windows;
/// <summary>Accessible conversion of static PNG or JPEG images into a dot matrix.</summary>
internal sealed class TactileRasterDialog : Window {
  /// <summary>
  /// These are the parameter boxes read by Options, plus the read-only summary and row-description
  /// outputs.
  /// </summary>
  private readonly TextBox _title,_description,_columns,_rows,_pitch,_diameter,_threshold,_summary,_rowText;
  private readonly ComboBox _mode,_row;
  private readonly CheckBox _invert;
  private readonly Image _image;
  private readonly TextBlock _status;
  private readonly Button _prepare;
  /// <summary>
  /// These buttons act on a finished drawing: Invalidate and PrepareAsync disable them, and
  /// ShowDrawing enables them.
  /// </summary>
  private readonly List<Button> _resultActions=new();
  /// <summary>
  /// This is the decoded image. It is null after a project is loaded, which keeps Prepare disabled.
  /// </summary>
  private TactileRasterImage? _source;
  private TactileRasterDrawing? _drawing;
  /// <summary>
  /// This is the full path of the opened image or project, which Save compares against so the
  /// opened file is not overwritten.
  /// </summary>
  private string? _originalPath;
  private CancellationTokenSource? _preparation;
  /// <summary>
  /// Invalidate, PrepareAsync and LoadProject each increment this counter; a conversion publishes
  /// only if the value it captured is still current.
  /// </summary>
  private int _generation;
  /// <summary>
  /// While this is true, Invalidate returns at once, so LoadProject can fill the fields without
  /// discarding the drawing it is restoring.
  /// </summary>
  private bool _loading;
  /// <summary>
  /// This is set on Closed so that a conversion finishing late leaves the window alone.
  /// </summary>
  private bool _closed;
  /// <summary>
  /// This is set only by the new-scene button, just before the dialog returns true.
  /// </summary>
  internal TactileScene? ResultScene { get; private set; }
  internal TactileRasterDrawing? PreparedDrawing=>_drawing;
  public TactileRasterDialog() {
    // Item order matters: Options and LoadProject convert between SelectedIndex and
    // TactileRasterMode by number.
    _mode=new(){ItemsSource=new[]{"Soglia bianco e nero","Grigi: diffusione Floyd-Steinberg"},SelectedIndex=0,MinWidth=250};
    _invert=new(){Content="In_verti punti e vuoti"}; _row=new(){MinWidth=100};
    _summary=new(){IsReadOnly=true,AcceptsReturn=true,Height=110,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    _rowText=new(){IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    _image=new(){Stretch=Stretch.Uniform,Margin=new(6)}; _status=new(){TextWrapping=TextWrapping.Wrap};
    Title="Immagini PNG e JPEG: disegno a punti"; Width=1000; Height=800; MinWidth=650; MinHeight=500;
    DockPanel root=new(){Margin=new(12)}; Content=root;
    StackPanel controls=new();
    ScrollViewer scroll=new(){Content=controls,MaxHeight=420,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
    // The options area is capped at 45% of the window height with a floor of 150, so an 800-pixel
    // window allows 360.
    DockPanel.SetDock(scroll,Dock.Top); root.Children.Add(scroll); SizeChanged+=(_,_)=>scroll.MaxHeight=Math.Max(150,ActualHeight*.45);
    controls.Children.Add(new TextBlock{Text="Converte un'immagine statica in punti, senza riconoscere testi o etichette Braille. La griglia conserva l'immagine intera e adatta le proporzioni. Misure, spaziatura e leggibilità tattile richiedono prova fisica. Il disegno non viene inviato alla stampante.",TextWrapping=TextWrapping.Wrap});
    WrapPanel file=new(); controls.Children.Add(file);
    BrailleToolControls.Button(file,"Apri _immagine PNG o JPEG…",(_,_)=>OpenImage());
    BrailleToolControls.Button(file,"Apri pr_ogetto a punti…",(_,_)=>OpenProject());
    _title=BrailleToolControls.Field(controls,"_Titolo del disegno:","Immagine a punti"); _description=BrailleToolControls.Field(controls,"_Descrizione:","Disegno a punti da rivedere prima dell'uso tattile.");
    _columns=BrailleToolControls.Field(controls,"Massimo _colonne:","60"); _rows=BrailleToolControls.Field(controls,"Massimo _righe:","80");
    // The default is written in the current culture, just as LoadProject writes the pitch back.
    _pitch=BrailleToolControls.Field(controls,"_Passo tra centri, mm:",2.5.ToString(CultureInfo.CurrentCulture));
    _diameter=BrailleToolControls.Field(controls,"Diametro del p_unto, mm:","1"); _threshold=BrailleToolControls.Field(controls,"_Soglia, da 0 a 255:","128");
    StackPanel method=new(){Orientation=Orientation.Horizontal}; method.Children.Add(new Label{Content="_Metodo dei grigi:",Target=_mode}); method.Children.Add(_mode); controls.Children.Add(method);
    AutomationProperties.SetName(_mode,"Metodo di conversione in punti"); controls.Children.Add(_invert); controls.Children.Add(_summary); AutomationProperties.SetName(_summary,"Riepilogo e limiti del disegno a punti");
    StackPanel rowPicker=new(){Orientation=Orientation.Horizontal}; rowPicker.Children.Add(new Label{Content="Riga da esp_lorare:",Target=_row}); rowPicker.Children.Add(_row); controls.Children.Add(rowPicker); AutomationProperties.SetName(_row,"Riga della matrice di punti"); _row.SelectionChanged+=(_,_)=>ShowRow();
    StackPanel footer=new(){}; DockPanel.SetDock(footer,Dock.Bottom); root.Children.Add(footer); footer.Children.Add(_status); AutomationProperties.SetLiveSetting(_status,AutomationLiveSetting.Polite);
    BrailleToolControls.AnnounceTextChanges(_status);
    WrapPanel actions=new(); footer.Children.Add(actions);
    _prepare=BrailleToolControls.Button(actions,"Pr_epara anteprima",async(_,_)=>await PrepareAsync()); _prepare.IsEnabled=false; _prepare.IsDefault=true;
    // This local helper registers each button so that Invalidate and ShowDrawing can toggle them
    // together.
    Button Result(string label,RoutedEventHandler handler) {Button b=BrailleToolControls.Button(actions,label,handler); b.IsEnabled=false; _resultActions.Add(b); return b;}
    Result("Esporta SV_G…",(_,_)=>Save("svg"));
    Result("Salv_a progetto a punti…",(_,_)=>Save("raster.json"));
    // Setting DialogResult closes the dialog; if ToScene fails, the dialog stays open and shows
    // the error in the status text.
    Result("Apri in una _nuova scena",(_,_)=>{if(_drawing is null) return; try {ResultScene=TactileRaster.ToScene(_drawing); DialogResult=true;} catch(Exception exception)when(exception is not OutOfMemoryException){_status.Text="Scena non preparata. "+exception.Message;}});
    BrailleToolControls.Button(actions,"_Chiudi",(_,_)=>Close()).IsCancel=true;
    TabControl tabs=new(); root.Children.Add(tabs); tabs.Items.Add(new TabItem{Header="Descrizione della riga",Content=_rowText}); tabs.Items.Add(new TabItem{Header="Anteprima visiva",Content=_image}); AutomationProperties.SetName(_rowText,"Descrizione dei punti e coordinate della riga"); AutomationProperties.SetName(_image,"Anteprima visiva del disegno a punti");
    // Every parameter edit invalidates the preview, except while _loading is set.
    foreach(TextBox box in new[]{_title,_description,_columns,_rows,_pitch,_diameter,_threshold}) box.TextChanged+=(_,_)=>Invalidate();
    _mode.SelectionChanged+=(_,_)=>Invalidate(); _invert.Checked+=(_,_)=>Invalidate(); _invert.Unchecked+=(_,_)=>Invalidate();
    // Closing cancels any running conversion, and the flag stops it from updating controls
    // afterwards.
    Closed+=(_,_)=>{_closed=true;_preparation?.Cancel();};
  }

  private void Invalidate() {
    if(_loading) return;
    // Both the immediate render and the background conversion must stop here:
    // changed parameters may not leave images or exports from the old graphic.
    _generation++;
    _preparation?.Cancel();
    // All visible output is cleared, so nothing derived from the old parameters can be exported.
    _drawing=null; ResultScene=null; _image.Source=null; _summary.Text=""; _row.ItemsSource=null; _rowText.Text="";
    // Prepare is enabled only when a source image exists; a reopened project cannot be
    // recalculated.
    foreach(Button button in _resultActions) button.IsEnabled=false; _prepare.IsEnabled=_source is not null;
    _status.Text=_source is null?"Per modificare i parametri ricarica l'immagine originale. Il progetto salvato contiene la matrice di punti.":"Parametri cambiati. Prepara una nuova anteprima prima di esportare.";
  }

  /// <summary>
  /// The path is normalized here for the comparison in Save. Invalidate runs first to clear old
  /// output, and its status message is then replaced by the load message.
  /// </summary>
  internal void LoadImage(TactileRasterImage image,string? path=null) {_source=image; _originalPath=path is null?null:Path.GetFullPath(path); Invalidate(); _status.Text=$"Immagine caricata: {image.Width} per {image.Height} pixel. Orientamento {image.Orientation}. Prepara l'anteprima.";}
  private void OpenImage(){OpenFileDialog dialog=new(){Title="Apri immagine per disegno a punti",Filter="Immagini statiche PNG o JPEG|*.png;*.jpg;*.jpeg",CheckFileExists=true}; if(dialog.ShowDialog(this)!=true)return; try{using FileStream stream=File.OpenRead(dialog.FileName); LoadImage(TactileImageReader.Read(stream),dialog.FileName);}catch(Exception exception)when(exception is not OutOfMemoryException){_status.Text="Immagine non caricata. "+exception.Message;}}
  /// <summary>
  /// Any exception from parsing the boxes surfaces inside PrepareAsync's try block and is shown in
  /// the status text.
  /// </summary>
  private TactileRasterOptions Options()=>new TactileRasterOptions(BrailleToolControls.Integer(_columns),BrailleToolControls.Integer(_rows),BrailleToolControls.Number(_pitch),BrailleToolControls.Number(_diameter),BrailleToolControls.Integer(_threshold),(TactileRasterMode)_mode.SelectedIndex,_invert.IsChecked==true);
  internal async Task PrepareAsync() {
    // The generation captured here identifies this run; any later edit, load or prepare makes it
    // stale.
    if(_source is null){_status.Text="Apri prima un'immagine PNG o JPEG."; return;} CancellationTokenSource? cancellation=null; int generation=++_generation; try {
      // The options, title, description and image are read on the UI thread before the await, so
      // the worker never touches controls. Any previous run is cancelled first.
      TactileRasterOptions options=Options(); string title=_title.Text,description=_description.Text; TactileRasterImage image=_source; _preparation?.Cancel(); cancellation=new CancellationTokenSource(); _preparation=cancellation; _prepare.IsEnabled=false;
      foreach(Button button in _resultActions) button.IsEnabled=false; _drawing=null; _status.Text="Preparazione della matrice di punti in corso.";
      TactileRasterDrawing drawing=await Task.Run(()=>TactileRaster.Convert(image,options,title,description,cancellation.Token));
      // After the await, the result is dropped if the window has closed or a newer generation
      // exists.
      if(_closed||generation!=_generation)return; ShowDrawing(drawing); _status.Text="Anteprima pronta. Controlla misure, densità e descrizione delle righe prima di esportare.";
    } catch(OperationCanceledException){return;}
    catch(Exception exception)when(exception is not OutOfMemoryException){if(!_closed&&generation==_generation)_status.Text="Anteprima non preparata. "+exception.Message;}
    finally {if(_preparation==cancellation)_preparation=null; cancellation?.Dispose(); if(!_closed&&generation==_generation)_prepare.IsEnabled=_source is not null;}
  }
  /// <summary>
  /// Validation runs before any field is set, so an invalid drawing changes nothing. _drawing is
  /// assigned before the row picker selects row 1, so ShowRow already sees the new matrix. The
  /// preview is drawn in millimetres: a '1' at row index i and column index j gets its centre at
  /// ((j+1)·pitch, (i+1)·pitch), so with a 2.5 mm pitch, index 0 and 2 gives (7.5, 2.5). The
  /// drawing is frozen before use as an image source.
  /// </summary>
  private void ShowDrawing(TactileRasterDrawing drawing){TactileRaster.Validate(drawing);_drawing=drawing;_summary.Text=drawing.Describe();_row.ItemsSource=Enumerable.Range(1,drawing.Rows);_row.SelectedIndex=0;DrawingGroup group=new();group.Children.Add(new GeometryDrawing(Brushes.White,null,new RectangleGeometry(new Rect(0,0,drawing.WidthMm,drawing.HeightMm))));for(int i=0;i<drawing.Rows;i++)for(int j=0;j<drawing.Columns;j++)if(drawing.DotRows[i][j]=='1')group.Children.Add(new GeometryDrawing(Brushes.Black,null,new EllipseGeometry(new Point((j+1)*drawing.Options.PitchMm,(i+1)*drawing.Options.PitchMm),drawing.Options.DotDiameterMm/2,drawing.Options.DotDiameterMm/2)));group.Freeze();_image.Source=new DrawingImage(group);foreach(Button button in _resultActions) button.IsEnabled=true;}
  /// <summary>
  /// The picker holds 1-based row numbers, so DotRows is read at i−1, while Y is i·pitch, matching
  /// the preview. With a 2.5 mm pitch, row 3 column 4 gives X 10, Y 7.5.
  /// </summary>
  private void ShowRow(){if(_drawing is not null&&_row.SelectedItem is int i){TactileRasterDrawing d=_drawing;StringBuilder b=new(TactileRaster.DescribeRow(d,i)+"\n");for(int j=0;j<d.Columns;j++)if(d.DotRows[i-1][j]=='1')b.AppendLine($"Punto colonna {j+1}: X {(j+1)*d.Options.PitchMm}, Y {i*d.Options.PitchMm} millimetri.");_rowText.Text=b.ToString();}else _rowText.Text="";}
  /// <summary>
  /// The JSON is parsed first, so a bad file leaves the dialog as it was. The running conversion is
  /// cancelled and the generation bumped so it cannot publish over the project. _loading keeps the
  /// field assignments from invalidating, and clearing _source keeps Prepare disabled.
  /// </summary>
  internal void LoadProject(string json){TactileRasterDrawing drawing=TactileRaster.FromJson(json);_preparation?.Cancel();_generation++;_loading=true;try{_source=null;_originalPath=null;_title.Text=drawing.Title;_description.Text=drawing.Description;_columns.Text=drawing.Options.MaximumColumns.ToString();_rows.Text=drawing.Options.MaximumRows.ToString();_pitch.Text=drawing.Options.PitchMm.ToString(CultureInfo.CurrentCulture);_diameter.Text=drawing.Options.DotDiameterMm.ToString(CultureInfo.CurrentCulture);_threshold.Text=drawing.Options.Threshold.ToString();_mode.SelectedIndex=(int)drawing.Options.Mode;_invert.IsChecked=drawing.Options.Invert;ShowDrawing(drawing);_prepare.IsEnabled=false;_status.Text="Matrice riaperta. Puoi esportarla o aprirla nella geometria. Per ricalcolare la soglia ricarica l'immagine originale.";}finally{_loading=false;}}
  /// <summary>
  /// Files over 1,000,000 bytes are refused, and the strict UTF-8 decoder throws on invalid bytes.
  /// The path is set only after LoadProject, which clears it.
  /// </summary>
  private void OpenProject(){OpenFileDialog dialog=new(){Title="Apri progetto a punti",Filter="Progetto a punti|*.raster.json",CheckFileExists=true};if(dialog.ShowDialog(this)!=true)return;try{if(new FileInfo(dialog.FileName).Length>1_000_000)throw new InvalidDataException("Progetto oltre un megabyte.");LoadProject(File.ReadAllText(dialog.FileName,new UTF8Encoding(false,true)));_originalPath=Path.GetFullPath(dialog.FileName);}catch(Exception exception)when(exception is not OutOfMemoryException){_status.Text="Progetto non aperto. "+exception.Message;}}
  /// <summary>
  /// The extension string serves as both filter and default name, so "raster.json" gives
  /// *.raster.json and Disegno-punti.raster.json. The text is built before the dialog opens, and a
  /// target whose full path equals the opened file, ignoring case, is rejected.
  /// </summary>
  private void Save(string kind){if(_drawing is null)return;try{string text=kind=="svg"?TactileRaster.ToSvg(_drawing):TactileRaster.ToJson(_drawing);SaveFileDialog dialog=new(){Title="Salva una copia del disegno a punti",Filter="Disegno a punti|*."+kind,DefaultExt="."+kind,AddExtension=true,FileName="Disegno-punti."+kind,OverwritePrompt=true};if(dialog.ShowDialog(this) != true)return;if(_originalPath is not null&&string.Equals(_originalPath,Path.GetFullPath(dialog.FileName),StringComparison.OrdinalIgnoreCase))throw new IOException("Scegli un nome diverso per conservare l'originale.");BrailleToolControls.Save(dialog.FileName,Encoding.UTF8.GetBytes(text));_status.Text="Copia salvata. Nessun lavoro inviato alla stampante.";}catch(Exception exception)when(exception is not OutOfMemoryException){_status.Text="Copia non salvata. "+exception.Message;}}
}
