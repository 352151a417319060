/*
 * Computes a Word run's effective formatting by layering, in order, the document default run
 * properties, the nearest enclosing table's style chain, the paragraph style chain, the character
 * style chain and the run's own properties. Each chain is collected through basedOn links and
 * applied base-first, so derived styles override their ancestors. Results are memoised per style
 * type, style id and incoming formatting. Cyclic or overly deep chains, duplicate style
 * definitions and table conditional rules touching script, strike or language properties raise
 * data errors.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    private sealed record SpineItem(string Path, XDocument Content);

    private sealed record ChapterBody(XElement Body, IReadOnlyDictionary<string, XElement> Ids);

    private sealed partial class FormulaRecognizer
    {
        private sealed partial class StyleResolver
        {
            private RunState ApplyStyleChain(RunState formatting, string typeName, string? styleId)
            {
                if (!HasProperties)
                    return formatting;

                // An id that is absent or unknown for this style type falls back to that type's
                // default style, if one is defined.
                if (styleId is null || !styles.Contains((typeName, styleId)))
                    styleId = defaults.GetValueOrDefault(typeName);
                if (styleId is null)
                    return formatting;

                // The incoming formatting is part of the key because the same chain layered over
                // different starting formatting gives different results.
                var key = (typeName, styleId, formatting);
                if (cache.TryGetValue(key, out var resolved))
                    return resolved;

                var chain = new Stack<XElement>();
                var visited = new HashSet<string>(StringComparer.Ordinal);
                while (styleId is not null)
                {
                    // Catches loops such as A basedOn B basedOn A, and caps a chain at 256 styles.
                    if (chain.Count >= 256 || !visited.Add(styleId))
                        throw CreateDataError("una catena di stili Word ambigua");
                    var matches = styles[(typeName, styleId)].Take(2).ToArray();
                    // Only a missing basedOn target can end the walk here, since the first id was
                    // checked to exist; the styles collected so far are still applied.
                    if (matches.Length == 0)
                        break;
                    if (matches.Length != 1)
                        throw CreateDataError("una definizione di stile Word duplicata");
                    var style = matches[0];
                    if (style.Elements(WordNamespace + "tblStylePr").SelectMany(conditional => conditional.Descendants())
                        .Any(IsScriptOrStrikeProperty))
                        throw CreateDataError("una regola condizionale di tabella per apici, pedici o barrature");
                    if (style.Elements(WordNamespace + "tblStylePr").Any(
                        conditional => conditional.Descendants(WordNamespace + "lang").Any()))
                        throw new InvalidDataException("Il documento Word usa una lingua condizionale nella tabella. " +
                            "Conserva il DOCX originale oppure applica la lingua direttamente al testo in una copia.");
                    chain.Push(style);
                    styleId = (string?)style.Element(WordNamespace + "basedOn")?.Attribute(WordNamespace + "val");
                }

                // The stack yields the most basic style first, so for A basedOn B, B's rPr is
                // applied and A's then overrides it.
                foreach (var style in chain)
                    formatting = formatting.WithStyle(style.Element(WordNamespace + "rPr"), true);
                cache[key] = formatting;
                return formatting;
            }

            internal RunState ResolveParagraph(XElement run)
            {
                var formatting = default(RunState);
                if (!HasProperties)
                    return formatting;

                formatting = formatting.WithStyle(defaultProperties, false);
                // Only the nearest enclosing table contributes a table style.
                var table = run.Ancestors(WordNamespace + "tbl").FirstOrDefault();
                if (table is not null)
                    formatting = ApplyStyleChain(formatting, "table",
                        (string?)table.Element(WordNamespace + "tblPr")?.Element(WordNamespace + "tblStyle")?.Attribute(WordNamespace + "val"));

                return ApplyStyleChain(formatting, "paragraph",
                    (string?)run.Element(WordNamespace + "pPr")?.Element(WordNamespace + "pStyle")?.Attribute(WordNamespace + "val"));
            }

            internal RunState ResolveRun(RunState paragraphFormatting, XElement? runProperties)
            {
                // Direct run properties are layered after the character style so they override it.
                return ApplyStyleChain(paragraphFormatting, "character",
                    (string?)runProperties?.Element(WordNamespace + "rStyle")?.Attribute(WordNamespace + "val"))
                    .WithStyle(runProperties, false);
            }
        }
    }
}
