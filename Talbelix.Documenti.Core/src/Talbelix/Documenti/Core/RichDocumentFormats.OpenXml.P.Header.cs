/*
 * Checks a page-setup element against a set of allowed child names. It also reports which
 * attribute names, looked up in the Word namespace, are missing on the stored size and margin
 * elements.
 */
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed class PageSetupFilter
    {
        public HashSet<XName> allowed = null!;
        public XElement size = null!;
        public XElement margins = null!;

        public bool IsDisallowedElement(XElement element) => !allowed.Contains(element.Name);
        public bool IsMissingSizeAttribute(string name) => size.Attribute(WordNamespace + name) == null;
        public bool IsMissingMarginAttribute(string name) => margins.Attribute(WordNamespace + name) == null;
    }
}
