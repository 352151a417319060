/*
 * Carries a text run's three language settings (Latin, East Asian and complex script) between the
 * document model's InlineFormatting and a WordprocessingML w:lang element, in both directions.
 * Empty strings become null on the way in, so each value is either a culture name or absent.
 */
using System.Xml.Linq;
using Talbelix.Documenti.Core;

namespace CompoundFile;

internal readonly record struct WordRunLanguages(
    string? Latin,
    string? EastAsian,
    string? ComplexScript)
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    internal bool Specified =>
        Latin is not null || EastAsian is not null || ComplexScript is not null;

    internal static WordRunLanguages FromFormatting(InlineFormatting? formatting) =>
        new(
            Normalize(formatting?.Language),
            Normalize(formatting?.EastAsianLanguage),
            Normalize(formatting?.ComplexScriptLanguage));

    internal static WordRunLanguages FromXml(XElement? properties)
    {
        // Take(2) is enough to tell "one" from "more than one" without enumerating every child; a
        // null properties element yields an empty array.
        var settings = properties?.Elements(W + "lang").Take(2).ToArray() ?? Array.Empty<XElement>();
        // default has all three values null, so Specified is false.
        if (settings.Length == 0) return default;
        if (settings.Length > 1)
            throw new InvalidDataException("Il segmento Word contiene più impostazioni di lingua. Conserva l’originale e verifica le lingue del brano.");
        return new(
            Normalize((string?)settings[0].Attribute(W + "val")),
            Normalize((string?)settings[0].Attribute(W + "eastAsia")),
            Normalize((string?)settings[0].Attribute(W + "bidi")));
    }

    /// <summary>
    /// All three values are overwritten, so a null here clears a language already present on the
    /// formatting.
    /// </summary>
    internal InlineFormatting ApplyTo(InlineFormatting formatting) =>
        formatting with
        {
            Language = Latin,
            EastAsianLanguage = EastAsian,
            ComplexScriptLanguage = ComplexScript
        };

    /// <summary>
    /// Returns null when nothing is set, so callers never emit an empty w:lang; null attribute
    /// arguments are skipped by XElement, so only present values are written.
    /// </summary>
    internal XElement? ToXml() =>
        Specified
            ? new XElement(
                W + "lang",
                Latin is null ? null : new XAttribute(W + "val", Latin),
                EastAsian is null ? null : new XAttribute(W + "eastAsia", EastAsian),
                ComplexScript is null ? null : new XAttribute(W + "bidi", ComplexScript))
            : null;

    static string? Normalize(string? culture) =>
        string.IsNullOrEmpty(culture) ? null : culture;
}
