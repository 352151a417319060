namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Confine di pagina già riconosciuto dal documento originale. Il paragrafo segna dove inizia
/// il contenuto della nuova pagina; <see cref="Label"/> conserva un'etichetta leggibile quando
/// disponibile.
/// </summary>
public sealed record BrailleOriginalPageStart(int Paragraph, string? Label);

/// <summary>
/// Collega un confine di pagina originale alle pagine già impaginate del trascritto Braille.
/// </summary>
/// <param name="BraillePages">
/// Indici delle pagine Braille nelle quali compare il confine.
/// </param>
public sealed record BrailleOriginalPageLocation(
    BrailleOriginalPageStart Original,
    IReadOnlyList<int> BraillePages);
