/*
 * Translates Italian text into a six-dot Braille label, checks its spacing against the scene and
 * offers the checked label as the dialog result. The constructor checks the scene, then fills the
 * fields from an existing label or from defaults. Any field edit calls Invalidate, which clears
 * the prepared label and disables the accept button. Prepare reads the fields, translates and runs
 * the spacing check on a background task, then shows the report and enables accept. Accept copies
 * the prepared label into Result and closes the dialog with a true result.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Talbelix.Documenti.Core.Braille;
using Talbelix.Documenti.Core.Tactile;
using System.Linq;
using System.Globalization;
namespace Talbelix.Documenti.Windows;

sealed class TactileBrailleLabelDialog : Window
{
 /// <summary>
 /// _id is fixed when the dialog is built, so every new translation keeps the same id, which is the
 /// edited element's id when there is one.
 /// </summary>
 readonly TactileScene _scene; readonly Guid _id;
 readonly TextBox _name,_source,_x,_y,_diameter,_pitch,_cellPitch,_clearance,_review; readonly Button _translate,_accept; readonly TextBlock _status;
 /// <summary>
 /// Holds the last label that passed Prepare; it is null whenever a field has changed since then.
 /// </summary>
 TactileElement? _prepared;
 internal TactileElement? PreparedLabel=>_prepared;
 public TactileElement? Result{get;private set;}
    /// <summary>
    /// CanApply and SetSourceForChecks let checks drive the dialog; setting the source text raises
    /// TextChanged and so invalidates the prepared label.
    /// </summary>
    internal bool CanApply=>_accept.IsEnabled;
    internal void SetSourceForChecks(string text)=>_source.Text=text;
 public TactileBrailleLabelDialog(TactileScene scene,TactileElement? existing=null)
 {
  _review=new TextBox{IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MinHeight=140,Margin=new(6)};
  _status=new TextBlock { TextWrapping=TextWrapping.Wrap,Margin=new(6)};
  TactileSceneService.Validate(scene); _scene=scene;
  // An existing element must be a Braille label whose id is present in the scene; anything else
  // throws before the window is set up.
  if(existing!=null&&(existing.Kind!=TactileKind.BrailleLabel||!scene.Elements.Any(e=>e.Id==existing.Id)))throw new ArgumentException("Selezionare un'etichetta Braille della scena.");
  _id=existing?.Id??Guid.NewGuid();
  Title=existing==null?"Aggiungi etichetta Braille":"Modifica etichetta Braille";Width=900;Height=820;MinWidth=650;MinHeight=500;
  var root=new DockPanel{Margin=new(12)};Content=root;
  var intro=new TextBlock{Text="Testo letterario italiano a sei punti, tradotto con il componente locale verificato. L'SVG contiene punti geometrici, senza dipendere da un font Braille. X e Y indicano l'angolo superiore sinistro dell'ingombro completo. Le misure sono configurabili e sperimentali: convenzioni delle etichette e resa sul supporto richiedono revisione. Nessuna stampa viene eseguita.",TextWrapping=TextWrapping.Wrap};DockPanel.SetDock(intro,Dock.Top);root.Children.Add(intro);
  var bottom=new StackPanel();DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);
  bottom.Children.Add(_status);
        System.Windows.Automation.AutomationProperties.SetLiveSetting(_status,System.Windows.Automation.AutomationLiveSetting.Polite);
        BrailleToolControls.AnnounceTextChanges(_status);
  var buttons=new WrapPanel();bottom.Children.Add(buttons);
  // The translate button loads the bundled Braille configuration from the application base
  // directory and awaits Prepare.
  _translate=buttons.Button("_Traduci e controlla",async(_,_)=>await Prepare(BundledBraille.CreateConfiguration(AppContext.BaseDirectory)));
        // Accept does nothing until a label has been prepared, and it starts disabled.
        _accept=buttons.Button("_Aggiungi alla scena",(_,_)=>{if(_prepared!=null){Result=_prepared;DialogResult=true;}});_accept.IsEnabled=false;if(existing!=null)_accept.Content="_Applica alla scena";
  buttons.Button("_Annulla",(_,_)=>Close());
  string N(double v)=>v.ToString(CultureInfo.CurrentCulture);
  var fields=new StackPanel();var scroll=new ScrollViewer{Content=fields,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};root.Children.Add(scroll);
  // Without an existing label the defaults, in field order, are a 1.5 mm dot diameter, 2.5 mm dot
  // pitch, 6 mm cell pitch and 3 mm clearance.
  var m=existing?.Braille?.Metrics??new(1.5,2.5,6,3);
  _name=fields.Field("Nome dell'etichetta:",existing?.Name??"Etichetta Braille");_source=fields.Field("Testo da tradurre:",existing?.Text??"abc");_source.MaxLength=120;_x=fields.Field("X inizio, mm:",N(existing?.X??15));_y=fields.Field("Y inizio, mm:",N(existing?.Y??15));
  _diameter=fields.Field("Diametro punti, mm:",N(m.DotDiameterMm));_pitch=fields.Field("Passo punti, mm:",N(m.DotPitchMm));_cellPitch=fields.Field("Passo celle, mm:",N(m.CellPitchMm));_clearance=fields.Field("Rispetto, mm:",N(m.ClearanceMm));
        fields.Children.Add(new TextBlock{Text="Anteprima, punti e controllo delle distanze",TextWrapping=TextWrapping.Wrap,Margin=new(6)});fields.Children.Add(_review);System.Windows.Automation.AutomationProperties.SetName(_review,"Etichetta Braille: testo originale, celle, punti, misure, provenienza e distanze");
        foreach(var row in fields.Children.OfType<StackPanel>())foreach(var l in row.Children.OfType<Label>())if(l.Content is string s)l.Content=new TextBlock{Text=s,TextWrapping=TextWrapping.Wrap,MaxWidth=190};
        // Handlers are attached after the fields get their initial text, so filling the form does
        // not count as an edit.
        foreach(var field in Fields)field.TextChanged+=(_,_)=>Invalidate();
        _status.Text="Tradurre e controllare prima di aggiungere l'etichetta. La scena resta invariata fino all'applicazione.";
 }
 /// <summary>
 /// The read-only review box is left out: it is output, and disabling it or listening to it would
 /// serve no purpose.
 /// </summary>
 TextBox[] Fields=>new[]{_name,_source,_x,_y,_diameter,_pitch,_cellPitch,_clearance};
 void Invalidate(){_prepared=null;_accept.IsEnabled=false;_review.Text="Dati modificati: tradurre e controllare nuovamente prima dell'applicazione.";}
    internal Task PrepareForChecks(LibLouisConfiguration configuration) => Prepare(configuration);
    /// <summary>
    /// Calls Invalidate first so that a failed run leaves nothing to apply. All field values are
    /// read on the UI thread before Task.Run, because WPF controls cannot be read from the worker.
    /// </summary>
    async Task Prepare(LibLouisConfiguration configuration)
 {
  Invalidate();
  try
  {
   if(configuration==null)throw new ArgumentException("Componente Braille locale mancante. Ripristinare il pacchetto completo dell'applicazione.");
   var name=_name.Text;var source=_source.Text;
   double x=BrailleToolControls.Number(_x),y=BrailleToolControls.Number(_y);
   var metrics=new TactileBrailleMetrics(BrailleToolControls.Number(_diameter),BrailleToolControls.Number(_pitch),BrailleToolControls.Number(_cellPitch),BrailleToolControls.Number(_clearance));
   foreach(var field in Fields)field.IsEnabled=false;_translate.IsEnabled=false;_status.Text="Traduzione e controllo in corso.";
   // The with-expression replaces the id from translation with _id, so the label replaces, rather
   // than duplicates, the edited one when put into the scene.
   var result=await Task.Run(()=>{var label=TactileBrailleLabels.Translate(name,source,x,y,configuration,metrics)with{Id=_id};
    // The check runs on a scene that already contains the label, and only warnings where the label
    // is on either side are kept.
    var warnings=TactileBrailleSpacing.Check(TactileSceneService.Put(_scene,label)).Where(w=>w.LabelId==label.Id||w.OtherId==label.Id).ToArray();return (label,warnings);});
   // If the window was closed while the task ran, the result is dropped; the finally block still
   // runs.
   if(!IsLoaded)
    return;
   _prepared=result.label;
   // The review lists the label description, the translator's own warnings and then either the
   // spacing warnings or a note that none were found.
   _review.Text=TactileBrailleLabels.Describe(_prepared,true)+"\n\n"+string.Join("\n",_prepared.Braille!.Report.Warnings)+"\n\n"+(result.warnings.Length==0?"Nessun conflitto geometrico rilevato dal controllo conservativo. La leggibilità tattile resta da collaudare.":string.Join("\n",result.warnings.Select(w=>w.Message)));
   _review.CaretIndex=0;_accept.IsEnabled=true;_status.Text=result.warnings.Length==0?"Etichetta pronta per la revisione e l'applicazione.":$"Etichetta preparata con {result.warnings.Length} avvisi di distanza. Rivedere le posizioni prima dell'uso tattile.";
  }
  catch(Exception ex) when(ex is not OutOfMemoryException){_prepared=null;_accept.IsEnabled=false;_review.Text="Nessuna etichetta applicata. "+ex.Message;_status.Text="Traduzione o posizione non valida: la scena è conservata.";}
  finally{foreach(var field in Fields)field.IsEnabled=true;_translate.IsEnabled=true;}
 }
}
