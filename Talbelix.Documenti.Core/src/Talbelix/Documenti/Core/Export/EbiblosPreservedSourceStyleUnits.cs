/*
 * Records a preserved style-unit value, its name and its source location.
 */
namespace Talbelix.Documenti.Core.Export;

public sealed record EbiblosPreservedSourceStyleUnits(
    int RecordNumber,
    int Value,
    string UnitName,
    int SourceByteOffset,
    int SourceByteLength);
