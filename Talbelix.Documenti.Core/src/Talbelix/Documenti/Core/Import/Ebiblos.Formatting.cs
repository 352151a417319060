/*
 * An immutable record of counts, omitted properties and warnings for a formatting import; the
 * init-only properties add layout counts after construction.
 */
using System.Buffers.Binary;

namespace Talbelix.Documenti.Core.Import;

/// <summary>Diagnostics prodotti dal percorso additivo di formattazione Ebiblos.</summary>
public sealed record EbiblosFormattingReport(
    int TextStylesDecoded,
    int ParagraphStylesDecoded,
    int FormattedTextFragments,
    int UnresolvedTextReferences,
    int UnresolvedParagraphReferences,
    IReadOnlyList<string> OmittedProperties,
    IReadOnlyList<string> Warnings)
{
    public int ParagraphLayoutStyles { get; init; }
    public int TabStopsDecoded { get; init; }
    /// <summary>
    /// Stays "not-applied" unless an object initializer sets it.
    /// </summary>
    public string LayoutLengthMode { get; init; } = "not-applied";
}
