/*
 * Links one numbered, hash-identified embedded record of a parent source to its reconstructed page
 * story and text.
 */
namespace Talbelix.Documenti.Core.Import;

public sealed record EbiblosPageStoryAssignment(
    int Schema,
    string ParentSourceSha256,
    int RecordNumber,
    string RecordSha256,
    string EmbeddedRvfSha256,
    string OriginalName,
    ReconstructedPageStory Destination,
    string LiteralText);
