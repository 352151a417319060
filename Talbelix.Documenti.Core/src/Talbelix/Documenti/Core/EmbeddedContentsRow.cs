namespace Talbelix.Documenti.Core;

/// <summary>Riga interna di un sommario vincolato al documento nel quale è incorporato.</summary>
public sealed record EmbeddedContentsRow(
    string Marker,
    string Target);
