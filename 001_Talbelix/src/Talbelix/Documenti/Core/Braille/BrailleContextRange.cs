namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Intervallo di un paragrafo (numerato da 1) tradotto con il profilo ProfileId; offset e lunghezza in unità UTF-16.
/// </summary>
public sealed record BrailleContextRange(int Paragraph, int CharacterOffset, int Length, string ProfileId);
