using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;

namespace CompoundFile;

/// <summary>
/// Rewritten table-cell child: bytes, child-relative patches, expected paragraphs, record map,
/// split/added/restyled counts, styles appended to the local or parent collection, and whether the
/// child carries its own font and paragraph collections.
/// </summary>
internal sealed record CellRangeResult(
    byte[] Bytes,
    IReadOnlyList<BytePatch> Patches,
    IReadOnlyList<Paragraph> Paragraphs,
    IReadOnlyList<EbiblosRangeSourceRecordMap> Map,
    int Split,
    int Added,
    int Changed,
    int AddedLocal,
    int AddedParent,
    bool LocalFont,
    bool LocalParagraph);
