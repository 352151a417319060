using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;

/// <summary>
/// What one eBiblos reconstruction applied to the open parent: the library applies it and keeps
/// the explicit assignments in the parent's provenance (EbiblosPageStoryReconstruction.ReadAssignments).
/// The library measures no evidence for explicit or geometry reconstructions, so those counts stay 0
/// and page and block indexes -1 (not measured).
/// </summary>
internal sealed record EbiblosReconstructionReport(string Provider, string Strategy, int Status, int Confidence, int PageIndex, int BodyBlockIndex, int UsedEvidenceLengthUnits, int AppliedLengthUnits, int Story, int Estimate, int RebaselineRuns, int ArchivedOriginalRuns, string Message, string Description)
{
    public static EbiblosReconstructionReport From(DocumentContent applied, string strategy)
    {
        var last = strategy == "geometry" ? null : EbiblosPageStoryReconstruction.ReadAssignments(applied).LastOrDefault();
        return new("eBiblos", strategy, 1, 0, -1, -1, 0, last?.LiteralText.Length ?? 0, (int)(last?.Destination ?? 0), 0, 0, 0, "Ricostruzione applicata alla copia principale aperta; l’originale resta separato.", "");
    }
}
