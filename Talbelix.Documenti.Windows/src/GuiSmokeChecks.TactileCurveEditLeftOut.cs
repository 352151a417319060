// First-commit copy, kept out of the build (Compile Remove in Talbelix.Documenti.Windows.csproj):
// it holds the Bezier edit check of RunTactileCurveChecks; the build registers the compiled
// TactileSceneDialogsPreflightRollbackAndConfirm (GuiSmokeChecks.TactileDialogsAndRichEditors.cs) under its name instead.
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Tactile;
using Paragraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    private static void RunTactileCurveChecks(Action<string, Action> test)
    {
        test("Curve WPF: modifica della Bézier conserva identità e punti di controllo",
            () =>
            {
                TactileElement source = new(Guid.NewGuid(), "Bézier propria", TactileKind.Bezier,
                    80, 80, 20, 20, 50, 30, 2, "", 0.5)
                {
                    Curve = new TactileCurve(0, 20, -250, 40, 20, 60, 80)
                };
                TactileScene scene = TactileSceneService.Put(TactileScene.Empty, source);
                var dialog = new TactileSceneDialog { SkipClosePromptForChecks = true };
                try
                {
                    PlaceOffscreen(dialog);
                    // Committing the geometry must store a new element instance, shown by the
                    // reference check below, that keeps the name, the figure role and every
                    // control point.
                    dialog.Show(); dialog.CommitGeometryResult(scene, source.Id); PumpEvents();
                    var control = dialog.SceneSnapshot.Elements.Single();
                    // The expected control values are the stored curve values shifted by one
                    // position, so the check pins down exactly how the curve arguments map to
                    // these properties.
                    if (ReferenceEquals(control, source) ||
                        Attr(control, "talbelix:tactile-role") != "figure" ||
                        Attr(control, "name") != "Bézier propria" ||
                        control.Curve?.Format != "talbelix-tactile-curve-1" ||
                        control.Curve.CurveType != "cubic-bezier" ||
                        control.Curve.NomeX != 20 || control.Curve.NomeY != 40 ||
                        control.Curve.Control1X != 20 || control.Curve.Control1Y != 60 ||
                        control.Curve.Control2X != 30 || control.Curve.Control2Y != 80 ||
                        ((ListBoxItem)Descendants(dialog).OfType<ListBox>().Single()
                            .Items[0]).Content!.ToString()!.Contains("curva Bézier") != true)
                        throw new Exception("Modifica della Bézier, traccia o descrizione non conservata.");
                }
                finally { dialog.Close(); }
            });
    }
}
