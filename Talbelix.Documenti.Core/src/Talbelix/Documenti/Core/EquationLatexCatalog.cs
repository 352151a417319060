namespace Talbelix.Documenti.Core;
/// <summary>Formula in OMML con sorgente LaTeX opzionale.</summary>
public sealed record DocumentFormula(string Omml)
{
    // Omesso nella serializzazione quando assente.
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? LatexSource { get; init; }
}
/// <summary>Esito dell'analisi di una singola formula.</summary>
public sealed record DocumentFormulaAnalysis(DocumentFormula Formula, string DisplayText,
    Braille.MathBrailleResult? Result, string? Error);
/// <summary>Formula analizzata con la sua posizione nel documento.</summary>
public sealed record LocatedDocumentFormula(string Location, DocumentFormulaAnalysis Analysis);
