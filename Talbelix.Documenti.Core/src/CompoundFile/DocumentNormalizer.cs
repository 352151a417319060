using Talbelix.Documenti.Core;

namespace CompoundFile;

internal static class DocumentNormalizer
{
    public static DocumentContent NormalizeBibliography(DocumentContent document)
    {
        DocumentMetadata? source = document.Metadata;
        DocumentContent result = document with
        {
            Title = EmptyIfBlank(document.Title),
            Author = EmptyIfBlank(document.Author)
        };
        result = result with { Metadata = source is null ? null : source with
        {
            Language = NullIfBlank(source.Language),
            Subject = NullIfBlank(source.Subject),
            Description = NullIfBlank(source.Description),
            Publisher = NullIfBlank(source.Publisher),
            Copyright = NullIfBlank(source.Copyright)
        } };
        return result;
    }

    /// <summary>
    /// Non-blank values come back unchanged, surrounding spaces included: " a " stays " a ", while
    /// "  " becomes "".
    /// </summary>
    internal static string EmptyIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "" : value;

    internal static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}
