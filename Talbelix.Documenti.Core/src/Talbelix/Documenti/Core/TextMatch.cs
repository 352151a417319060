namespace Talbelix.Documenti.Core;

/// <summary>Occorrenza di testo.</summary>
public sealed record TextMatch(int Index, int Length, string Value);
