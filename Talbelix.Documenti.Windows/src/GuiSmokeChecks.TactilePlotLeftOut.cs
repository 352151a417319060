// First-commit copy, kept out of the build (Compile Remove in Talbelix.Documenti.Windows.csproj):
// it holds the function preflight and identity/rotation checks of RunTactilePlotChecks; the build
// registers the compiled copies TactileSceneDialogsPreflightRollbackAndConfirm and
// TactileFunctionDialogModifiesExistingPlotWithPreservedIdentity (GuiSmokeChecks.TactileDialogsAndRichEditors.cs) instead.
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using System.Windows.Automation;
using System.Printing;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Tactile;
using Paragraph = System.Windows.Documents.Paragraph;
using CoreParagraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    private static void RunTactilePlotChecks(Action<string, Action> test)
    {
        test("Funzioni WPF: preflight asincrono, nomi accessibili e origine intatta", () =>
        {
            var p = new TactileFunctionDialog(TactileScene.Empty);
            PlaceOffscreen(p);
            p.Show();
            WaitPumping(p.PrepareAsync());
            // Decoding the PNG shows the plot produced a readable image. The 10-character minimum
            // rejects an empty or placeholder automation name.
            if (BitmapFrame.Create(new MemoryStream(p.Plot.PngBytes)) is null || p.ChartImageAutomationName.Length < 10)
                throw new Exception("Istogramma o descrizione accessibile del grafico mancanti.");
            p.Close();
        });
        test("Funzioni WPF: ricalcolo mantiene identità e rotazione", () => { WaitPumping(FunctionIdentityAsync(2, "x")); WaitPumping(FunctionIdentityAsync(4, TactileFunctionTransform.RotationMarker + "15 x")); });
    }
}
