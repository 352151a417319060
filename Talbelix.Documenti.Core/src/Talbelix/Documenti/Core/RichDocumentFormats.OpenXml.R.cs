/*
 * Three predicates keeping their state in fields. One tests an on/off flag at a path under the
 * root. One flags element names outside an allowed set. One marks attributes removable unless they
 * declare a namespace or appear in names.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed class RootAttributeChecker
    {
        public XDocument xml = null!;

        public bool HasRootAttribute(string path) => HasOnOffFlag(xml.Root, path);
    }
    private sealed class AllowedElementFilter
    {
        public HashSet<XName> allowed = null!;

        public bool IsNotAllowedElement(XElement element) => !allowed.Contains(element.Name);
    }
    private sealed class AttributeAlias
    {
        public XName[] names = null!;

        public bool IsRemovableAttribute(XAttribute attribute) => !attribute.IsNamespaceDeclaration
            && !names.Contains(attribute.Name);
    }
}
