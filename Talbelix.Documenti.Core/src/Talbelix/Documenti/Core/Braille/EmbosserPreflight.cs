namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Human-readable preflight result listing blocking errors and non-blocking warnings.
/// </summary>
public sealed record EmbosserPreflight(
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings)
{
    /// <summary>Whether this request has no blockers.</summary>
    public bool CanSubmit => Errors.Count == 0;

    /// <summary>
    /// Errors come first, then warnings, one per line with an Italian prefix; with no findings the
    /// result is an empty string.
    /// </summary>
    public string Describe() =>
        string.Join(Environment.NewLine, Errors.Select(item => "Errore: " + item)
            .Concat(Warnings.Select(item => "Avviso: " + item)));

    /// <summary>
    /// Throws with the full description, including warnings, whenever any error is present.
    /// </summary>
    public void RequireCompatible()
    {
        if (!CanSubmit)
            throw new BraillePreparationException(Describe());
    }
}
