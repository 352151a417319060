/*
 * Accessibility check results: each issue has a code, location and guidance, and Label joins
 * location and guidance after a "Da correggere." or "Da verificare." prefix.
 */
namespace Talbelix.Documenti.Core;

public sealed record DocumentAccessibilityIssue(string Code, bool NeedsCorrection, int? ParagraphIndex, string Location, string Guidance)
{
    public string Label => (NeedsCorrection ? "Da correggere. " : "Da verificare. ") + Location + ". " + Guidance;
}

public sealed record DocumentAccessibilityResult(IReadOnlyList<DocumentAccessibilityIssue> Issues, int TotalIssues);
