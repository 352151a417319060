namespace Talbelix.Documenti.Core;

/// <summary>Durable list identity.</summary>
public sealed record DocumentListPosition(int SequenceId, ListKind Kind, int Level, int Ordinal);
