/*
 * Lets the user enter a formula y=f(x), its axis ranges and its placement on the sheet, then
 * builds a tactile function plot and a candidate scene off the UI thread. The constructor builds
 * the form and wires every field and checkbox to Invalidate, so any edit discards a prepared
 * result. PrepareAsync reads the fields, computes the plot, puts it into the scene and checks
 * Braille spacing, then fills the report and enables accept. A generation counter and a
 * cancellation source, shared by Invalidate, PrepareAsync and the Closed handler, let only the
 * latest run write to the UI.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Linq;
namespace Talbelix.Documenti.Windows;
/// <summary>
/// Result is non-null only after a successful preparation that is still current, and CanApply
/// mirrors this through the accept button.
/// </summary>
internal sealed class TactileFunctionDialog:Window{readonly Talbelix.Documenti.Core.Tactile.TactileScene _scene; readonly Guid _id; readonly double _rotation; readonly TextBox _name,_formula,_xmin,_xmax,_ymin,_ymax,_x,_y,_width,_height,_tick,_tolerance,_stroke; readonly CheckBox _axes,_ticks; readonly TextBox _review; readonly TextBlock _status; readonly Button _prepare,_accept; CancellationTokenSource? _cancellation; int _generation; bool _closed; internal Talbelix.Documenti.Core.Tactile.TactileScene? Result{get;private set;} internal Guid ElementId=>_id; internal bool CanApply=>_accept.IsEnabled;
 /// <summary>
 /// Setting the text fires TextChanged, so this also invalidates any prepared result.
 /// </summary>
 internal void SetFormulaForChecks(string expression){_formula.Text=expression;}
public TactileFunctionDialog(Talbelix.Documenti.Core.Tactile.TactileScene scene,
Talbelix.Documenti.Core.Tactile.TactileElement? existing=null)
{
 _axes=new CheckBox{Content="Mostra gli assi dello zero",Margin=new Thickness(6)};
 _ticks=new CheckBox{Content="Aggiungi tacche senza numeri Braille",Margin=new Thickness(6)};
 _review=new TextBox{IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MinHeight=120,MaxHeight=230,Margin=new Thickness(4)};
 _status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4)};
_scene=new Talbelix.Documenti.Core.Tactile.TactileSceneHistory(scene).Current;
 // An element to edit must be a function plot contained in the given scene; otherwise construction
 // throws.
 if(existing is not null&&(existing.Kind!=Talbelix.Documenti.Core.Tactile.TactileKind.FunctionPlot||!scene.Elements.Contains(existing)))
  throw new ArgumentException("Selezionare un grafico appartenente alla scena.");
// Editing keeps the element's Id so the prepared plot carries the same identity, while a new plot
// gets a fresh Guid. Rotation is not editable here and is copied unchanged onto each prepared
// plot.
_id=existing?.Id??Guid.NewGuid();
// With no existing plot, the form starts from y=2x+1 on -5..5 for both axes, with axes and ticks
// on, tick step 1 and tolerance 0.5 mm.
_rotation=existing?.Plot?.RotationDegrees??0;var o=existing?.Plot?.Options??
new Talbelix.Documenti.Core.Tactile.TactilePlotOptions(
"y=2x+1",-5,5,-5,5,true,true,1,.5);Title=existing is null?"Disegna una funzione cartesiana":"Modifica il grafico di funzione";
Width=900;Height=900;MinWidth=600;MinHeight=500;
var root=new DockPanel{Margin=new Thickness(16)};Content=root;
var help=new TextBlock{Text="Formula in x, per esempio y=2x+1, x^2, sin(x) o 1/(x-1). "+
"Operazioni + - * / ^, parentesi; sin, cos, tan in radianti, sqrt, abs, exp, ln, log10; "+
"costanti pi ed e. È ammesso 2x; scrivere 1/(2x) quando tutto 2x è il denominatore. Numeri con punto o virgola decimale. Il controllo prepara il grafico e il rapporto prima dell'applicazione; nessuna stampa viene inviata.",
TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};
DockPanel.SetDock(help,Dock.Top);root.Children.Add(help);
var footer=new StackPanel{};DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
// A polite live setting lets screen readers announce status changes without interrupting speech.
footer.Children.Add(_status);AutomationProperties.SetLiveSetting(_status,AutomationLiveSetting.Polite);
BrailleToolControls.AnnounceTextChanges(_status);
footer.Children.Add(_review);AutomationProperties.SetName(_review,"Rapporto del grafico: formula, intervalli, approssimazione, porzioni omesse e distanze Braille");var actions=new WrapPanel{};footer.Children.Add(actions);
_prepare=BrailleToolControls.Button(actions,"_Controlla grafico",async(_,_)=>await PrepareAsync());
// Accept sets DialogResult only when Result exists; it starts disabled and only a successful
// PrepareAsync enables it.
_accept=BrailleToolControls.Button(actions,existing is null?"_Aggiungi grafico":"_Applica grafico",(_,_)=>{if(Result is not null)DialogResult=true;});
_accept.IsEnabled=false;
// IsCancel makes Escape trigger this button.
BrailleToolControls.Button(actions,"_Annulla",(_,_)=>Close()).IsCancel=true;
// Values are shown in the current culture, consistent with the help text allowing a comma or a
// point as decimal separator.
string N(double n)=>n.ToString(System.Globalization.CultureInfo.CurrentCulture);
var panel=new StackPanel();root.Children.Add(new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
_name=BrailleToolControls.Field(panel,"Nome del grafico:",existing?.Name??"Funzione cartesiana");
_formula=BrailleToolControls.Field(panel,"Formula y=f(x):",o.Expression);_formula.MaxLength=512;
_xmin=BrailleToolControls.Field(panel,"X minimo:",N(o.XMin));
_xmax=BrailleToolControls.Field(panel,"X massimo:",N(o.XMax));
_ymin=BrailleToolControls.Field(panel,"Y minimo:",N(o.YMin));
_ymax=BrailleToolControls.Field(panel,"Y massimo:",N(o.YMax));
// A new plot defaults to 20 mm from the left and top, a 160 by 200 mm window and a 0.5 mm stroke.
_x=BrailleToolControls.Field(panel,"Posizione X sul foglio, mm:",N(existing?.X??20));
_y=BrailleToolControls.Field(panel,"Posizione Y sul foglio, mm:",N(existing?.Y??20));
_width=BrailleToolControls.Field(panel,"Larghezza finestra, mm:",N(existing?.Width??160));
_height=BrailleToolControls.Field(panel,"Altezza finestra, mm:",N(existing?.Height??200));
_stroke=BrailleToolControls.Field(panel,"Spessore tratto, mm:",N(existing?.StrokeWidth??.5));
_axes.IsChecked=o.Axes;_ticks.IsChecked=o.Ticks;panel.Children.Add(_axes);panel.Children.Add(_ticks);
_tick=BrailleToolControls.Field(panel,"Passo matematico delle tacche:",N(o.TickStep));
_tolerance=BrailleToolControls.Field(panel,"Tolleranza del calcolo, mm:",N(o.ToleranceMm));
// Label strings in each StackPanel row become wrapping TextBlocks at most 190 units wide, so long
// labels wrap instead of widening the form.
foreach(var row in panel.Children.OfType<StackPanel>())foreach(var l in row.Children.OfType<Label>())if(l.Content is string t)l.Content=new TextBlock{Text=t,TextWrapping=TextWrapping.Wrap,MaxWidth=190};
// Handlers are attached only after every field has its initial value, so filling the form does not
// count as an edit.
foreach(var f in Fields)f.TextChanged+=(_,_)=>Invalidate();
_axes.Checked+=(_,_)=>Invalidate();_axes.Unchecked+=(_,_)=>Invalidate();_ticks.Checked+=(_,_)=>Invalidate();_ticks.Unchecked+=(_,_)=>Invalidate();
// Closing bumps the generation and cancels, so a run still computing finds its revision stale and
// leaves the UI alone.
Closed+=(_,_)=>{_closed=true;_generation++;_cancellation?.Cancel();};
_status.Text="Inserire formula e intervalli, poi Controlla grafico. La scena resta invariata fino ad Applica.";
Loaded+=(_,_)=>_formula.Focus();
}
TextBox[] Fields=>[_name,_formula,_xmin,_xmax,_ymin,_ymax,_x,_y,_width,_height,_tick,_tolerance,_stroke];
/// <summary>
/// Bumping _generation marks any running preparation as stale, cancelling stops its work, and
/// clearing Result with accept disabled prevents applying a scene built from old values.
/// </summary>
void Invalidate(){_generation++;_cancellation?.Cancel();Result=null;_accept.IsEnabled=false;_prepare.IsEnabled=true;_status.Text="Parametri modificati: ricalcolare il grafico prima di applicarlo.";}
/// <summary>
/// Starts with Invalidate so this run owns a fresh revision. Example: _generation goes from 3 to 4
/// and revision is 4; an edit during the computation makes it 5 and cancels the token, so the run
/// with revision 4 returns without writing. Parse errors from Number are thrown here and reach the
/// general catch.
/// </summary>
internal async Task PrepareAsync(){Invalidate();var revision=_generation;var cancellation=new CancellationTokenSource();_cancellation=cancellation;_prepare.IsEnabled=false;try{var options=new Talbelix.Documenti.Core.Tactile.TactilePlotOptions(
 _formula.Text,BrailleToolControls.Number(_xmin),
 BrailleToolControls.Number(_xmax),
 BrailleToolControls.Number(_ymin),
 BrailleToolControls.Number(_ymax),
 _axes.IsChecked==true,_ticks.IsChecked==true,
 BrailleToolControls.Number(_tick),
 BrailleToolControls.Number(_tolerance));var name=_name.Text;
var x=BrailleToolControls.Number(_x);
var y=BrailleToolControls.Number(_y);
var width=BrailleToolControls.Number(_width);
var height=BrailleToolControls.Number(_height);
var stroke=BrailleToolControls.Number(_stroke);
_status.Text="Calcolo del grafico e controllo degli intervalli in corso. "+
"Modificare un parametro annulla il risultato in preparazione.";
// On the thread pool, builds the plot with the dialog's Id and rotation, puts it into the scene,
// serializes the new scene so a serialization failure fails the preparation, and keeps only
// spacing warnings whose OtherId is this plot. The token goes to both Task.Run and Create, so
// cancelling before or during the build ends in OperationCanceledException.
var prepared=await Task.Run(()=>{var plot=Talbelix.Documenti.Core.Tactile.TactileFunctionPlot.Create(name,options,x,y,width,height,stroke,cancellation.Token)with{Id=_id};plot=plot with{Plot=plot.Plot with{RotationDegrees=_rotation}};var next=Talbelix.Documenti.Core.Tactile.TactileSceneService.Put(_scene,plot);Talbelix.Documenti.Core.Tactile.TactileSceneService.ToJson(next);return (plot,next,Talbelix.Documenti.Core.Tactile.TactileBrailleSpacing.Check(next).Where(w=>w.OtherId==_id).ToArray());},cancellation.Token);
// A closed dialog or a newer revision discards this result.
if(_closed||revision!=_generation)return;var plotData=prepared.plot.Plot!;
_review.Text=prepared.plot.Describe()+"\n\n"+string.Join("\n\n",plotData.Warnings)+"\n\n"+
 (prepared.Item3.Length==0?"Nessun possibile conflitto Braille rilevato sui segmenti. "+
 "La leggibilità al tatto richiede revisione.":
 string.Join("\n",prepared.Item3.Select(w=>w.Message)));
// The caret moves to the start so reading begins at the top of the report.
_review.CaretIndex=0;Result=prepared.next;_accept.IsEnabled=true;
// OmittedIntervals above zero selects the warning status. In the handlers below, a cancelled or
// failed run writes to the UI only if still current, and a failure clears Result and shows the
// message in the report. The finally block disposes this run's source and clears _cancellation
// only when no newer run has replaced it.
_status.Text=plotData.OmittedIntervals>0?"Grafico preparato con intervalli omessi: leggere il rapporto prima dell'applicazione.":"Grafico preparato. Controllare formula, intervalli e rapporto prima dell'applicazione.";}
catch(OperationCanceledException){if(!_closed&&revision==_generation)_status.Text="Calcolo annullato. Nessuna modifica alla scena.";}
catch(Exception ex) when(ex is not OutOfMemoryException){if(!_closed&&revision==_generation){Result=null;_accept.IsEnabled=false;_review.Text="Grafico non applicato: "+ex.Message;_status.Text="Controllo non completato: correggere i parametri e riprovare.";}}
finally{if(!_closed&&revision==_generation)_prepare.IsEnabled=true;cancellation.Dispose();if(ReferenceEquals(_cancellation,cancellation))_cancellation=null;}}
}
