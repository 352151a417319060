namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Braille contexts chosen by the user, bound to the document by the SourceSha256 fingerprint (schema 1).
/// </summary>
public sealed record BrailleContextPlan(int Schema, string SourceSha256, IReadOnlyList<BrailleContextRange> Ranges);
