/*
 * Records and classes hold the settings for building a table of contents, per-paragraph page
 * numbers, the computed entries and a preview of the generated result. DocumentContentsPreview
 * keeps the generated DocumentContent only as UTF-8 JSON, so a caller cannot change the stored
 * preview through any object it receives.
 */
using System.Text.Json;

namespace Talbelix.Documenti.Core;

public sealed record DocumentContentsOptions(
    string Title = "Sommario",
    int MinimumLevel = 1,
    int MaximumLevel = 9,
    bool IncludePageNumbers = true);

public sealed record DocumentParagraphPage(int ParagraphIndex, int PageNumber);

public sealed record DocumentContentsEntry(
    int ParagraphIndex,
    int Level,
    string Text,
    int? PageNumber);

public sealed class DocumentPaginationSnapshot
{
    public string DocumentSha256 { get; }
    public int PageCount { get; }
    public IReadOnlyList<DocumentParagraphPage> ParagraphPages { get; }

    internal DocumentPaginationSnapshot(string documentSha256, int pageCount, DocumentParagraphPage[] paragraphPages)
    {
        DocumentSha256 = documentSha256;
        PageCount = pageCount;
        // Array.AsReadOnly wraps the passed array without copying it, so later writes to that
        // array show through ParagraphPages.
        ParagraphPages = Array.AsReadOnly(paragraphPages);
    }
}

public sealed class DocumentContentsPreview
{
    private readonly byte[] _result;
    public string DocumentSha256 { get; }
    public IReadOnlyList<DocumentContentsEntry> Entries { get; }
    public int SkippedEmptyHeadings { get; }
    public int? SourcePageCount { get; }
    public string Description { get; }

    internal DocumentContentsPreview(
        string sha,
        DocumentContent result,
        List<DocumentContentsEntry> entries,
        int emptyHeadings,
        int? sourcePages,
        string description)
    {
        DocumentSha256 = sha;
        // AsReadOnly wraps the list rather than copying it, so the caller's list must not change
        // afterwards.
        Entries = entries.AsReadOnly();
        SkippedEmptyHeadings = emptyHeadings;
        SourcePageCount = sourcePages;
        Description = description;
        // The whole result is serialized before its size is checked, so the limit applies to the
        // JSON bytes (16 × 1024 × 1024 = 16,777,216), not to any count of entries.
        _result = JsonSerializer.SerializeToUtf8Bytes(result);
        const int MaxBytes = 16 * 1024 * 1024;
        if (_result.Length > MaxBytes)
            throw new InvalidDataException("Sommario oltre16MiB: ridurre i livelli o suddividere il documento.");
    }

    /// <summary>
    /// Every call deserializes the stored bytes into a new, independent DocumentContent. A payload
    /// that reads back as JSON null throws instead of returning null.
    /// </summary>
    public DocumentContent CreateCopy() =>
        JsonSerializer.Deserialize<DocumentContent>(_result)
        ?? throw new InvalidDataException("Anteprima del sommario non leggibile.");
}
