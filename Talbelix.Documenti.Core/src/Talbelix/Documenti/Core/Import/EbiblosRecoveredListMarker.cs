namespace Talbelix.Documenti.Core.Import;

/// <summary>Un marcatore di elenco ripristinato come testo invariabile nel documento corrente.</summary>
public sealed record EbiblosRecoveredListMarker(int RecordNumber, int SourceByteOffset, int ParagraphIndex, int CharacterOffset, string Text)
{
    /// <summary>
    /// These indices are optional and stay null when the source gave no style, level or base style
    /// for the marker.
    /// </summary>
    public int? SourceStyleIndex { get; init; }
    public int? SourceLevel { get; init; }
    public int? SourceBaseStyleIndex { get; init; }
}
