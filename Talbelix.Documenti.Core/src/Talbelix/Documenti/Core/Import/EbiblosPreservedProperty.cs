/*
 * Holds one preserved eBiblos property: its record position, subtype, parameters and optional
 * binary data.
 */
namespace Talbelix.Documenti.Core.Import;

public sealed record EbiblosPreservedProperty(int RecordNumber, int SourceByteOffset, int Subtype, IReadOnlyList<string> Parameters, string? BinaryBase64 = null, string? BinarySha256 = null);
