namespace Talbelix.Documenti.Core;

/// <summary>Ruolo di una cella in un'unione verticale: nessuna, inizio (restart) o continuazione.</summary>
public enum TableMergeState { None, Restart, Continue }
