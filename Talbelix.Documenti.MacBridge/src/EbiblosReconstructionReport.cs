using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;

/// <summary>
/// What one eBiblos reconstruction applied to the open parent, read from the library's own record:
/// Apply appends the explicit assignments to the parent's provenance (EbiblosPageStoryReconstruction.ReadAssignments),
/// one for a manual choice and one per recognized name, so story and applied length come from the
/// assignments this Apply added. The library takes whole sub-documents by choice or exact name, reads
/// no evidence from body pages or blocks and leaves the body runs as they are, so those counts stay 0
/// and page and block indexes -1; a geometry reconstruction assigns no story (-1).
/// </summary>
internal sealed record EbiblosReconstructionReport(string Provider, string Strategy, int Status, int Confidence, int PageIndex, int BodyBlockIndex, int UsedEvidenceLengthUnits, int AppliedLengthUnits, int Story, int Estimate, int RebaselineRuns, int ArchivedOriginalRuns, string Message, string Description)
{
    public static EbiblosReconstructionReport From(DocumentContent before, DocumentContent applied, string strategy)
    {
        var added = strategy == "geometry" ? [] : EbiblosPageStoryReconstruction.ReadAssignments(applied).Skip(EbiblosPageStoryReconstruction.ReadAssignments(before).Count).ToArray();
        return new("eBiblos", strategy, 1, 0, -1, -1, 0, added.Sum(a => a.LiteralText.Length), added.Length == 0 ? -1 : (int)added[^1].Destination, 0, 0, 0, "Ricostruzione applicata alla copia principale aperta; l’originale resta separato.", "");
    }
}
