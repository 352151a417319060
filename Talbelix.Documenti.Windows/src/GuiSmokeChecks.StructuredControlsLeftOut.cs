// First-commit copy, kept out of the build (Compile Remove in Talbelix.Documenti.Windows.csproj):
// it holds the second copy of StructuredControls; the build uses the copy in GuiSmokeChecks.FieldsBodyAndContentControls.cs.
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Walks the logical tree depth first, starting with the root itself, so it also reaches
    /// elements the visual tree has not built yet.
    /// </summary>
    private static IEnumerable<DependencyObject> StructuredControls(DependencyObject root)
    {
        yield return root; foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        foreach (var item in StructuredControls(child)) yield return item;
    }
}
