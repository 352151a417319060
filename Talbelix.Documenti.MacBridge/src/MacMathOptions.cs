/// <summary>
/// A formula to transcribe: its source text and the MathInputFormat value (0 linear, 1 MathML, 2 LaTeX, 3 chemistry).
/// </summary>
internal sealed record MacMathOptions(string Source = "", int Format = 0);
