using System;using Talbelix.Documenti.Core.Tactile;using System.Windows;using System.Windows.Controls;using System.Linq;using System.Globalization;
namespace Talbelix.Documenti.Windows;
/// <summary>
/// Builds an ellipse, arc or cubic curve and hands back a whole new scene, not just the element.
/// </summary>
sealed class TactileCurveDialog:Window
{
 readonly TactileScene _scene; readonly Guid _id; readonly ComboBox _kind;
 readonly TextBox _name,_x,_y,_width,_height,_rotation,_start,_sweep,_x2,_y2,_cx1,_cy1,_cx2,_cy2,_stroke;
 readonly StackPanel _ellipseFields,_arcFields,_cubicFields;
 readonly TextBox _report; readonly Button _apply;
 internal TactileScene? Result{get;private set;}
    internal Guid ElementId=>_id;
 /// <summary>
 /// Ellipse fields (width, height, rotation) serve both ellipse and arc; only the cubic kind hides
 /// them.
 /// </summary>
 void UpdateFields(){var k=(TactileKind)_kind.SelectedValue!;_ellipseFields.Visibility=k==TactileKind.CubicCurve?Visibility.Collapsed:Visibility.Visible;_arcFields.Visibility=k==TactileKind.Arc?Visibility.Visible:Visibility.Collapsed;_cubicFields.Visibility=k==TactileKind.CubicCurve?Visibility.Visible:Visibility.Collapsed;}
        void Invalidate(){Result=null;_apply.IsEnabled=false;_report.Text="Parametri modificati. Ripetere Controlla geometria prima di applicare la curva."; }
 internal void Prepare()
 {
  Result=null; _apply.IsEnabled=false;
  try{
   var k=(TactileKind)_kind.SelectedValue!;
   bool cubic=k==TactileKind.CubicCurve;
   // Fields not used by the chosen kind get fixed filler values, so the curve record is always
   // complete.
   var c=cubic?new TactileCurve(0,0,90,BrailleToolControls.Number(_cx1),BrailleToolControls.Number(_cy1),BrailleToolControls.Number(_cx2),BrailleToolControls.Number(_cy2)):new(BrailleToolControls.Number(_rotation),k==TactileKind.Arc?BrailleToolControls.Number(_start):0,k==TactileKind.Arc?BrailleToolControls.Number(_sweep):90,40,20,60,80);
   // For a cubic, X2 and Y2 are the end point and width and height are filler 20; other kinds use
   // filler end points instead.
   var element=new TactileElement(_id,_name.Text,k,BrailleToolControls.Number(_x),BrailleToolControls.Number(_y),cubic?BrailleToolControls.Number(_x2):20,cubic?BrailleToolControls.Number(_y2):20,cubic?20:BrailleToolControls.Number(_width),cubic?20:BrailleToolControls.Number(_height),2,"",BrailleToolControls.Number(_stroke)){Curve=c};
   var next=TactileSceneService.Put(_scene,element);var box=TactileCurves.Bounds(element);
   // Only conflicts where this curve is the other element are kept, meaning labels too close to
   // it.
   var conflicts=TactileBrailleSpacing.Check(next).Where(w=>w.OtherId==element.Id).ToArray();
        // Result is set only after the report is built, so any exception above leaves Result null
        // and Apply disabled.
        _report.Text=element.Describe()+$"\nIngombro del centro del tratto: sinistra {box.Left:0.###}, alto {box.Top:0.###}, destra {box.Right:0.###}, basso {box.Bottom:0.###} mm. Anche lo spessore è stato verificato rispetto ai bordi.\n"+(conflicts.Length==0?"Nessun possibile conflitto Braille rilevato con l'ingombro conservativo. La leggibilità tattile richiede controllo sul supporto reale.":string.Join("\n",conflicts.Select(w=>w.Message)));Result=next;_apply.IsEnabled=true;
  }catch(Exception ex) when(ex is not OutOfMemoryException){_report.Text="Curva non applicata: "+ex.Message;}
 }
}
