using System.IO.Compression;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed partial class AbstractNumBuilder
    {
        /// <summary>
        /// Every level starts at 1; decimal levels get a text such as "%2." for level 1, other
        /// formats take the level text from item.Item3.
        /// </summary>
        internal XElement CreateNumberingLevel(int level)
            => new(WordNamespace + "lvl", new XAttribute(WordNamespace + "ilvl", level),
                new XElement(WordNamespace + "start", new XAttribute(WordNamespace + "val", 1)), new XElement(WordNamespace + "numFmt",
                    new XAttribute(WordNamespace + "val", item.Item2)), new XElement(WordNamespace + "lvlText",
                    new XAttribute(WordNamespace + "val", item.Item2 == "decimal" ? "%" + (level + 1) + "." : item.Item3)));
    }
}
