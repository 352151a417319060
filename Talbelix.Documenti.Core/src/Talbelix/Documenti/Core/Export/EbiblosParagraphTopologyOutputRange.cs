namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Output range of a source text record in the topology profile.
/// </summary>
/// <param name="OutputRecordNumber">Output record number.</param>
/// <param name="ParagraphIndex">Output paragraph index.</param>
/// <param name="CharacterOffset">Character offset in the output paragraph.</param>
/// <param name="CharacterLength">Character length.</param>
public sealed record EbiblosParagraphTopologyOutputRange(
    int OutputRecordNumber,
    int ParagraphIndex,
    int CharacterOffset,
    int CharacterLength);
