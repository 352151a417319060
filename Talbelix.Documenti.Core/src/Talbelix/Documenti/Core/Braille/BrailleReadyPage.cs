namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Una pagina Braille letta come righe di simboli.
/// </summary>
/// <param name="Rows">Righe della pagina.</param>
public sealed record BrailleReadyPage(IReadOnlyList<string> Rows);
