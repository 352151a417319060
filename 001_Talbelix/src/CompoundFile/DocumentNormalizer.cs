using Talbelix.Documenti.Core;

namespace CompoundFile;

internal static class DocumentNormalizer
{
    /// <summary>
    /// Blank or whitespace-only fields become "" for Title and Author and null for the metadata
    /// fields. Non-blank values are kept as they are, not trimmed.
    /// </summary>
    public static DocumentContent NormalizeBibliography(DocumentContent aa)
    {
        DocumentMetadata? source = aa.Metadata;
        DocumentContent result = aa with
        {
            Title = TrimOrEmpty(aa.Title),
            Author = TrimOrEmpty(aa.Author)
        };
        result = result with { Metadata = source is null ? null : source with
        {
            Language = TrimOrNull(source.Language),
            Subject = TrimOrNull(source.Subject),
            Description = TrimOrNull(source.Description),
            Publisher = TrimOrNull(source.Publisher),
            Copyright = TrimOrNull(source.Copyright)
        } };
        return result;
    }

    internal static string TrimOrEmpty(string? aa) =>
        string.IsNullOrWhiteSpace(aa) ? "" : aa;

    internal static string? TrimOrNull(string? aa) =>
        string.IsNullOrWhiteSpace(aa) ? null : aa;
}
