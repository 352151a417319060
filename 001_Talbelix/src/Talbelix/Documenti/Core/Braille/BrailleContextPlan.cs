namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Contesti Braille scelti dall'utente, legati al documento dall'impronta SourceSha256 (schema 1).
/// </summary>
public sealed record BrailleContextPlan(int Schema, string SourceSha256, IReadOnlyList<BrailleContextRange> Ranges);
