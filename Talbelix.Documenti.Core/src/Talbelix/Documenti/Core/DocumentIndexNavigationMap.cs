/*
 * Records mapping index report paragraphs to optional source paragraphs and query indices, plus a
 * map carrying schema, SHA-256 hashes, search flags and queries.
 */
namespace Talbelix.Documenti.Core;

public sealed record DocumentIndexTarget(
    int ReportParagraphIndex,
    int? SourceParagraphIndex = null,
    IReadOnlyList<int>? QueryIndices = null);

public sealed record DocumentIndexNavigationMap(
    int Schema,
    string SourceSha256,
    string ReportShapeSha256,
    bool WholeWords,
    bool IgnoreCase,
    IReadOnlyList<string> Queries,
    IReadOnlyList<DocumentIndexTarget> Targets);
