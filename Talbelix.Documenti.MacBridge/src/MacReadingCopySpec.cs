/// <summary>
/// Holds reading-copy table mode and note placement, each defaulting to zero.
/// </summary>
internal sealed record MacReadingCopySpec(Talbelix.Documenti.Core.Braille.BrailleTableReadingMode Tables=0,Talbelix.Documenti.Core.Braille.BrailleNotePlacement Notes=0);
