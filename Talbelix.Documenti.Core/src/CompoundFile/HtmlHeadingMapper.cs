/*
 * Maps HTML elements to paragraph styles and back. Reading, a role of heading with a valid
 * aria-level wins over the tag name. Writing, levels one to six become h tags, and deeper levels
 * become a div that carries the role and level as attributes, so ParagraphStyleOf can read them
 * back.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Talbelix.Documenti.Core;

namespace CompoundFile;

internal static class HtmlHeadingMapper
{
    /// <summary>
    /// The role attribute is split on whitespace, so a role list such as "banner heading" counts;
    /// the match is case-sensitive, and a missing attribute gives no tokens.
    /// </summary>
    public static bool HasHeadingRole(XElement element) => (
        (string?)element.Attribute("role") ?? ""
    ).Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries).Contains("heading", System.StringComparer.Ordinal);

    public static bool IsParagraphLike(XElement element) =>
        element.Name.LocalName is "p" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "pre" ||
        HasHeadingRole(element);

    public static ParagraphStyle ParagraphStyleOf(XElement element)
    {
        string local = element.Name.LocalName;
        // NumberStyles.None rejects signs and surrounding spaces, so a level like " 3" or "+3"
        // falls through to the tag check. A heading role with a missing or out-of-range level also
        // falls through, so <h2 role="heading" aria-level="12"> still yields level 2.
        if (HasHeadingRole(element) &&
            int.TryParse((string?)element.Attribute("aria-level"),
                NumberStyles.None, CultureInfo.InvariantCulture, out int level) &&
            level is >= 1 and <= 9)
            return (ParagraphStyle)level;
        if (local.Length == 2 && local[0] == 'h' && local[1] is >= '1' and <= '6')
            return (ParagraphStyle)(local[1] - '0');
        return ParagraphStyle.Normal;
    }

    /// <summary>
    /// Only styles above Heading6 map to "div", and StyleAttributes supplies their level so the
    /// heading survives a round trip.
    /// </summary>
    public static string StyleToTagName(ParagraphStyle style) => style == ParagraphStyle.Normal
        ? "p"
        : style <= ParagraphStyle.Heading6 ? "h" + ((int)style).ToString() : "div";

    public static IEnumerable<XAttribute> StyleAttributes(ParagraphStyle style)
    {
        if (style > ParagraphStyle.Heading6)
        {
            yield return new XAttribute("role", "heading");
            yield return new XAttribute("aria-level", (int)style);
        }
    }
}
