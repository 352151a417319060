namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Range of a paragraph (numbered from 1) translated with the ProfileId profile; offset and length in UTF-16 units.
/// </summary>
public sealed record BrailleContextRange(int Paragraph, int CharacterOffset, int Length, string ProfileId);
