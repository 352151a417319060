/*
 * Records, for each source record, how its context boundary maps into a recovered copy, and a
 * report that groups these boundaries with hashes of both documents.
 */
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core.Import;

public sealed record RvfContextBoundary(
    int RecordNumber,
    int SourceByteOffset,
    RvfContextBoundaryStatus Status,
    int? ParagraphIndex,
    int? CharacterOffset,
    int? LeftRecordNumber,
    int? RightRecordNumber,
    string? Reason)
{
    /// <summary>
    /// JsonIgnore keeps derived values like this one out of serialized output.
    /// </summary>
    [JsonIgnore]
    public bool IsMapped => Status == RvfContextBoundaryStatus.MappedInRecoveredCopy;
}

public sealed record RvfContextBoundaryReport(
    int Schema,
    string SourceSha256,
    string RecoveredDocumentSha256,
    IReadOnlyList<RvfContextBoundary> Boundaries)
{
    [JsonIgnore]
    public int MappedCount => Boundaries.Count(b => b.IsMapped);

    [JsonIgnore]
    public int UnresolvedCount => Boundaries.Count - MappedCount;

    [JsonIgnore]
    public bool CanActivateBraille => false;
}
