namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Rappresenta una parte individuata nella partitura.
/// </summary>
/// <param name="Id">
/// Identificativo univoco della parte.
/// </param>
/// <param name="Name">
/// Nome testuale della parte.
/// </param>
/// <param name="Number">
/// Numero progressivo della parte.
/// </param>
public sealed record MusicXmlPart(
    string Id,
    string Name,
    int Number)
{
    /// <summary>
    /// Etichetta leggibile da mostrare nella finestra di selezione.
    /// </summary>
    public string Label => $"Parte {Number}, {Name}";
}
