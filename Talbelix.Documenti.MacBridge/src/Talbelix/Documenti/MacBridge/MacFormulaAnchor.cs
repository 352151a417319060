namespace Talbelix.Documenti.MacBridge;

/// <summary>
/// Editor-only placeholder for an ODT formula fragment. The full
/// fragment is retained by <see cref="MacOdtFragment"/>; this small
/// view model is what AppKit observes after native text edits.
/// </summary>
internal sealed record MacFormulaAnchor(int Start, int Length, string Text);
