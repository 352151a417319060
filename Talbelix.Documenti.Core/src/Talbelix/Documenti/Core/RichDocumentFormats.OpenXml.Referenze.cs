/*
 * Recognises a w:r element that adds nothing beyond the first run: at most one rPr, only
 * run-content children, an rPr deep-equal to first, and no non-blank text directly under the run.
 */
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed class ParagraphFieldContext
    {
        public XElement first = null!;

        public bool IsRedundantRun(XElement element) => element.Name == WordNamespace + "r"
            && element.Elements(WordNamespace + "rPr").Count() <= 1
            && element.Elements().All(DelegateCache.Instance.IsRunContentElement) && XNode.DeepEquals(
                first, element.Element(WordNamespace + "rPr"))
            && !element.Nodes().OfType<XText>().Any(DelegateCache.Instance.IsNonBlankTrimmedText);
    }
}
