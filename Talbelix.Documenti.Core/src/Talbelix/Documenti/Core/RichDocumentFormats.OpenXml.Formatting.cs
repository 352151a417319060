/*
 * Holds a list of recorded paragraph ends with two tests: one excludes elements recorded as ends,
 * the other keeps ends whose paragraph index is at least paragraphCount.
 */
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed class ParagraphEndFilter
    {
        public List<(XElement End, int Paragraph)> ends = null!;
        public int paragraphCount;

        public bool IsOutsideEnds(XElement element) => !ends.Any(e => e.End == element);
        internal bool IsAtOrAfterParagraph((XElement End, int Paragraph) end) => end.Paragraph >= paragraphCount;
    }
}
