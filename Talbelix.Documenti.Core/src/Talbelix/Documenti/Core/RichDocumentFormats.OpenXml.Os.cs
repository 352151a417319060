/*
 * Predicates over WordprocessingML elements, each comparing against values stored in fields
 * beforehand. ContentPlacement accepts an element whose name belongs to an enabled group.
 * NameMatcher compares a name attribute ignoring case. HeaderReferenceMatcher matches w:type
 * exactly.
 */
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed class ContentPlacement
    {
        public bool block;
        public bool row;
        public bool cell;
        public bool inline;

        /// <summary>
        /// The flags combine. With block and inline both set, p, tbl, r and the other inline names
        /// all pass. With every flag false, nothing passes.
        /// </summary>
        internal bool IsSupportedElement(XElement element)
            => block && (element.Name == WordNamespace + "p" || element.Name == WordNamespace + "tbl")
                || row && element.Name == WordNamespace + "tr"
                || cell && element.Name == WordNamespace + "tc"
                || inline && (element.Name == WordNamespace + "r" || element.Name == WordNamespace + "hyperlink"
                    || element.Name == WordNamespace + "fldSimple" || element.Name == WordNamespace + "bookmarkStart"
                    || element.Name == WordNamespace + "bookmarkEnd" || element.Name == WordNamespace + "proofErr"
                    || element.Name == WordNamespace + "ins" || element.Name == WordNamespace + "del"
                    || element.Name == DocumentMath.OfficeMath + "oMath");
        internal bool IsUnsupportedElement(XElement element) => !IsSupportedElement(element);
    }
    private sealed class NameMatcher
    {
        public string name = null!;

        internal bool MatchesName(XElement element)
            => string.Equals((string?)element.Attribute("name"), name, StringComparison.OrdinalIgnoreCase);
    }
    private sealed class HeaderReferenceMatcher
    {
        public string variant = null!;

        public bool HasVariantType(XElement element) => (string?)element.Attribute(WordNamespace + "type")
            == variant;
    }
}
