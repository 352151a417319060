/*
 * Builds or edits an ellipse, arc or cubic Bézier curve, and produces an updated scene once the
 * geometry has been checked. The kind selector shows the field groups for the chosen kind, and
 * every edit or kind change calls Invalidate. Prepare reads only the visible groups, puts the
 * element into the scene and computes its bounds and Braille conflicts. It stores the resulting
 * scene, not the element, in Result. Apply closes with a true result only while Result is set.
 */
using System;using Talbelix.Documenti.Core.Tactile;using System.Windows;using System.Windows.Controls;using System.Linq;using System.Globalization;
namespace Talbelix.Documenti.Windows;
sealed class TactileCurveDialog:Window
{
 readonly TactileScene _scene; readonly Guid _id; readonly ComboBox _kind;
 readonly TextBox _name,_x,_y,_width,_height,_rotation,_start,_sweep,_x2,_y2,_cx1,_cy1,_cx2,_cy2,_stroke;
 readonly StackPanel _ellipseFields,_arcFields,_cubicFields;
 readonly TextBox _report; readonly Button _apply;
 internal TactileScene? Result{get;private set;}
    internal Guid ElementId=>_id;
 /// <summary>
 /// An existing curve is edited in place (same id); otherwise a new ellipse is proposed. Every edit
 /// clears the checked result, so only a geometry checked with Controlla geometria can be applied.
 /// </summary>
 internal TactileCurveDialog(TactileScene scene,TactileElement? existing)
 {
  // c supplies the curve defaults when the element has no curve; N formats numbers in the current
  // culture.
  _scene=scene;_id=existing?.Id??Guid.NewGuid();var c=existing?.Curve??new TactileCurve();string N(double v)=>v.ToString(CultureInfo.CurrentCulture);
  Title="Curve: ellisse, arco, Bézier";Width=620;Height=720;MinWidth=450;MinHeight=420;WindowStartupLocation=WindowStartupLocation.CenterOwner;Language=System.Windows.Markup.XmlLanguage.GetLanguage("it-IT");
  var root=new DockPanel{Margin=new Thickness(12)};Content=root;var buttons=new WrapPanel();DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);
  // Cancel is marked IsCancel, so Escape also closes the dialog without a result.
  buttons.Button("_Controlla geometria",(_,_)=>Prepare());_apply=buttons.Button("_Applica curva",(_,_)=>{if(Result!=null)DialogResult=true;});_apply.IsEnabled=false;buttons.Button("_Annulla",(_,_)=>Close()).IsCancel=true;
  var body=new StackPanel();root.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  // Each item carries its TactileKind in Tag, and SelectedValuePath makes SelectedValue return
  // that kind.
  _kind=new ComboBox{SelectedValuePath="Tag",Margin=new Thickness(4)};foreach(var(label,kind)in new[]{("Ellisse",TactileKind.Ellipse),("Arco",TactileKind.Arc),("Curva di Bézier cubica",TactileKind.CubicBezier)})_kind.Items.Add(new ComboBoxItem{Content=label,Tag=kind});
  // An existing element whose kind is not a curve opens as an ellipse.
  _kind.SelectedValue=existing is not null&&TactileCurves.IsCurve(existing.Kind)?existing.Kind:TactileKind.Ellipse;System.Windows.Automation.AutomationProperties.SetName(_kind,"Tipo di curva");body.Children.Add(new Label{Content="_Tipo di curva:",Target=_kind});body.Children.Add(_kind);
  _name=body.Field("Nome della curva:",existing?.Name??"Curva");_x=body.Field("X iniziale o centro, mm:",N(existing?.X??100));_y=body.Field("Y iniziale o centro, mm:",N(existing?.Y??100));_stroke=body.Field("Spessore tratto, mm:",N(existing?.StrokeWidth??.5));
  _ellipseFields=new StackPanel();body.Children.Add(_ellipseFields);_width=_ellipseFields.Field("Larghezza, mm:",N(existing?.Width??40));_height=_ellipseFields.Field("Altezza, mm:",N(existing?.Height??20));_rotation=_ellipseFields.Field("Rotazione in gradi:",N(c.RotationDegrees));
  _arcFields=new StackPanel();body.Children.Add(_arcFields);_start=_arcFields.Field("Angolo iniziale in gradi:",N(c.StartDegrees));_sweep=_arcFields.Field("Ampiezza in gradi:",N(c.SweepDegrees));
  _cubicFields=new StackPanel();body.Children.Add(_cubicFields);_x2=_cubicFields.Field("X finale, mm:",N(existing?.X2??140));_y2=_cubicFields.Field("Y finale, mm:",N(existing?.Y2??100));_cx1=_cubicFields.Field("X primo controllo, mm:",N(c.ControlX1));_cy1=_cubicFields.Field("Y primo controllo, mm:",N(c.ControlY1));_cx2=_cubicFields.Field("X secondo controllo, mm:",N(c.ControlX2));_cy2=_cubicFields.Field("Y secondo controllo, mm:",N(c.ControlY2));
  _report=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,MinHeight=120,Margin=new Thickness(4),Text="Scegliere Controlla geometria prima di applicare la curva."};System.Windows.Automation.AutomationProperties.SetName(_report,"Rapporto sulla curva");System.Windows.Automation.AutomationProperties.SetLiveSetting(_report,System.Windows.Automation.AutomationLiveSetting.Polite);body.Children.Add(_report);
  BrailleToolControls.AnnounceTextChanges(_report);
  // UpdateFields runs once before the handlers are attached, so the first layout does not
  // invalidate anything.
  UpdateFields();_kind.SelectionChanged+=(_,_)=>{UpdateFields();Invalidate();};foreach(var box in new[]{_name,_x,_y,_width,_height,_rotation,_start,_sweep,_x2,_y2,_cx1,_cy1,_cx2,_cy2,_stroke})box.TextChanged+=(_,_)=>Invalidate();
 }
 /// <summary>
 /// The width, height and rotation group is shown for both ellipse and arc; for example, choosing
 /// Arc shows that group and the arc angles, while a cubic curve shows only its end and control
 /// points.
 /// </summary>
 void UpdateFields(){var k=(TactileKind)_kind.SelectedValue!;_ellipseFields.Visibility=k==TactileKind.CubicBezier?Visibility.Collapsed:Visibility.Visible;_arcFields.Visibility=k==TactileKind.Arc?Visibility.Visible:Visibility.Collapsed;_cubicFields.Visibility=k==TactileKind.CubicBezier?Visibility.Visible:Visibility.Collapsed;}
        void Invalidate(){Result=null;_apply.IsEnabled=false;_report.Text="Parametri modificati. Ripetere Controlla geometria prima di applicare la curva."; }
 internal void Prepare()
 {
  // Clearing first means any exception below leaves nothing to apply.
  Result=null; _apply.IsEnabled=false;
  try{
   var k=(TactileKind)_kind.SelectedValue!;
   bool cubic=k==TactileKind.CubicBezier;
   // Hidden fields are never parsed. A cubic curve gets fixed 0, 0 and 90 for rotation, start and
   // sweep. The other kinds get fixed control points 40, 20, 60 and 80, and an ellipse also gets
   // start 0 and sweep 90.
   var c=cubic?new TactileCurve(0,0,90,BrailleToolControls.Number(_cx1),BrailleToolControls.Number(_cy1),BrailleToolControls.Number(_cx2),BrailleToolControls.Number(_cy2)):new(BrailleToolControls.Number(_rotation),k==TactileKind.Arc?BrailleToolControls.Number(_start):0,k==TactileKind.Arc?BrailleToolControls.Number(_sweep):90,40,20,60,80);
   // A cubic curve takes its end point from the form and fixed 20 by 20 sizes; the other kinds
   // take width and height from the form and a fixed 20, 20 end point.
   var element=new TactileElement(_id,_name.Text,k,BrailleToolControls.Number(_x),BrailleToolControls.Number(_y),cubic?BrailleToolControls.Number(_x2):20,cubic?BrailleToolControls.Number(_y2):20,cubic?20:BrailleToolControls.Number(_width),cubic?20:BrailleToolControls.Number(_height),2,"",BrailleToolControls.Number(_stroke)){Curve=c};
   var next=TactileSceneService.Put(_scene,element);var box=TactileCurves.Bounds(element);
   // Only warnings where the curve is the other party are reported, since the check pairs Braille
   // labels with nearby elements.
   var conflicts=TactileBrailleSpacing.Check(next).Where(w=>w.OtherId==element.Id).ToArray();
        // Result and the apply button are set only after the report is written, so a failure while
        // building it leaves the dialog unapplied.
        _report.Text=element.Describe()+$"\nIngombro del centro del tratto: sinistra {box.Left:0.###}, alto {box.Top:0.###}, destra {box.Right:0.###}, basso {box.Bottom:0.###} mm. Anche lo spessore è stato verificato rispetto ai bordi.\n"+(conflicts.Length==0?"Nessun possibile conflitto Braille rilevato con l'ingombro conservativo. La leggibilità tattile richiede controllo sul supporto reale.":string.Join("\n",conflicts.Select(w=>w.Message)));Result=next;_apply.IsEnabled=true;
  }catch(Exception ex) when(ex is not OutOfMemoryException){_report.Text="Curva non applicata: "+ex.Message;}
 }
}
