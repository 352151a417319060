using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

/// <summary>
/// Formula transcription and the review of the formulas a document holds, with the national
/// translator of the library.
/// </summary>
internal static class MacMath
{
    public static object Translate(MacMathOptions options)
    {
        var result = ItalianMathBraille.Translate(options.Source ?? "", (MathInputFormat)options.Format);
        return new { ok = true, math = new { result.Source, format = (int)result.Format, result.MathMl, result.UnicodeCells, result.SpokenItalian, result.Warnings, result.BrailleAvailable, result.ProfileId, unavailableReason = result.BrailleUnavailableReason, result.MatrixRows } };
    }

    /// <summary>
    /// Lists every formula of body, tables and notes with its reading, cells or the reason it was
    /// not transcribed; the original OMML (or LaTeX) stays as it is.
    /// </summary>
    public static object Inspect(DocumentContent model, string hash) => new
    {
        ok = true,
        formulas = new
        {
            modelSha256 = hash,
            items = DocumentMath.Find(model).Select((f, i) => new { index = i, location = f.Location, text = f.Analysis.DisplayText, spoken = f.Analysis.Result?.SpokenItalian, cells = f.Analysis.Result?.UnicodeCells, mathMl = f.Analysis.Result?.MathMl, warnings = f.Analysis.Result?.Warnings, error = f.Analysis.Error, original = f.Analysis.Formula.LatexSource ?? f.Analysis.Formula.Omml }).ToArray()
        }
    };
}
