/// <summary>
/// Request parameter records for text-transform and batch operations; every property has a default,
/// so omitted fields fall back to sort or prepare mode.
/// </summary>
internal sealed record MacTextTransformSpec(string Mode = "sort", bool Selection = false, int Start = 0, int Length = 0, bool Descending = false, bool RemoveDuplicates = false, int Separator = 0);
internal sealed record MacBatchSpec(string Mode = "prepare", string[]? Paths = null, Talbelix.Documenti.Core.OcrCleanupOptions? Options = null, string? RootDirectory = null, string? PlanPath = null, string? PlanSha256 = null, int SelectedIndex = 0, int[]? AcceptedIndices = null, string? Destination = null);
