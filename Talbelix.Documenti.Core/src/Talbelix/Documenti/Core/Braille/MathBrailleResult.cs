namespace Talbelix.Documenti.Core.Braille;

/// <summary>Rendering result of one complete mathematical or chemical expression.</summary>
public sealed record MathBrailleResult(string Source, MathInputFormat Format, string MathMl, string UnicodeCells, string SpokenItalian, IReadOnlyList<string> Warnings)
{
    /// <summary>True when the supplied expression is covered by the bundled symbolic profile.</summary>
    public bool BrailleAvailable=>UnicodeCells.Length>0;
    /// <summary>
    /// Chemistry uses its own profile identifier; every other format reports the math profile.
    /// </summary>
    public string ProfileId=>Format==MathInputFormat.Chemistry?"it-chem-monza-subset-0.1":"it-math-monza-subset-0.2";
    /// <summary>
    /// Null whenever cells exist; otherwise the message depends on the format, and only the
    /// non-chemistry message mentions MathML.
    /// </summary>
    public string? BrailleUnavailableReason=>BrailleAvailable?null:Format==MathInputFormat.Chemistry
        ?"La formula è disponibile per la lettura. Il profilo Braille chimico incluso non ne copre la struttura."
        :"La formula è disponibile per la lettura e in MathML. Il profilo Braille italiano incluso non ne copre la struttura.";
    /// <summary>Two-dimensional rows of the rendered expression.</summary>
    public IReadOnlyList<IReadOnlyList<string>>? MatrixRows { get; init; }
    /// <summary>
    /// Init-only and internal, so it can be set only inside this assembly.
    /// </summary>
    internal string? SimpleSubscriptReading { get; init; }
}
