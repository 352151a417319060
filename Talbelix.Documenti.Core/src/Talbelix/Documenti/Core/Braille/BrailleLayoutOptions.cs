namespace Talbelix.Documenti.Core.Braille;

/// <summary>Immutable output dimensions, header, page numbering and duplex settings.</summary>
public sealed record BrailleLayoutOptions(
    int CellsPerLine = 40,
    int LinesPerPage = 25,
    int LeftMargin = 1,
    int RightMargin = 1,
    int TopMargin = 0,
    int BottomMargin = 0,
    string Header = "",
    bool PageNumbers = true,
    bool Duplex = false,
    int FirstPageNumber = 1);
