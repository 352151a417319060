/*
 * Options for OCR text cleanup, and a record linking a source line and operation to an offset in
 * the result.
 */
namespace Talbelix.Documenti.Core;

public sealed record OcrCleanupOptions(
    bool JoinWrappedLines = true,
    int MinimumLineLength = 40,
    bool Dehyphenate = false,
    bool NormalizeSpaces = false);

public sealed record OcrCleanupChange(int SourceLine, string Operation)
{
    public int ResultOffset { get; init; }
}
