/*
 * Counts, preserved sections and properties, and warnings produced by an eBiblos metadata import.
 */
namespace Talbelix.Documenti.Core.Import;

public sealed record EbiblosMetadataReport(int BibliographicFieldsApplied, int SourceXmlBytes, IReadOnlyList<string> PreservedOnlySections, IReadOnlyList<EbiblosPreservedProperty> PreservedProperties, IReadOnlyList<string> Warnings);
