namespace Talbelix.Documenti.Core.Import;

/// <summary>A named property of a Delphi component or collection item, with its exact byte span.</summary>
public sealed record DelphiDataProperty(string Name, DelphiDataValue Value, int SourceByteOffset, int SourceByteLength);
