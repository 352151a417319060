// First-commit copy, kept out of the build (Compile Remove in Talbelix.Documenti.Windows.csproj):
// it holds the second copies of MergeFirstParagraphs and Require; the build uses the copies in
// GuiSmokeChecks.EditHelpers.cs.
using System.Linq;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    internal static void MergeFirstParagraphs(System.Windows.Documents.FlowDocument flow)
    {
        var paragraphs = flow.Blocks.OfType<System.Windows.Documents.Paragraph>().Take(2).ToArray();
        var first = paragraphs[0];
        var second = paragraphs[1];
        // Inlines are moved one at a time, removed from the second paragraph before being added to
        // the first, since an inline can belong to only one parent. The now-empty second paragraph
        // is then removed. At least two paragraphs are required.
        while (second.Inlines.FirstInline is { } inline)
        {
            second.Inlines.Remove(inline);
            first.Inlines.Add(inline);
        }

        flow.Blocks.Remove(second);
    }

    internal static void Require(bool value, string text)
    {
        if (!value)
        {
            throw new System.InvalidOperationException(text);
        }
    }
}
