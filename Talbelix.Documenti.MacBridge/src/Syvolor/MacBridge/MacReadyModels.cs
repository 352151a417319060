namespace Talbelix.Documenti.MacBridge;

/// <summary>
/// Options sent to a macOS ready engine: page geometry, duplex, page range,
/// parity, ordering, copies and collation for a BRF build.
/// </summary>
internal sealed record MacReadyOptions(
    int CellsPerLine = 40,
    int LinesPerPage = 25,
    bool Duplex = false,
    string PageRange = "",
    int Parity = 0,
    bool ReverseOrder = false,
    int Copies = 1,
    bool Collate = true);

/// <summary>
/// Options for a macOS booklet build: page geometry, signature size,
/// optional sheet number and optional PEF output.
/// </summary>
internal sealed record MacBookletOptions(
    int CellsPerLine = 40,
    int LinesPerPage = 25,
    int PagesPerSignature = 0,
    int? SheetNumber = null,
    bool IncludePef = false);

/// <summary>
/// A normalized BRF split part, identified by volume and optional section.
/// </summary>
internal sealed record MacPefPart(int Volume, int? Section);

/// <summary>
/// The proofing inputs needed to check one macOS BRF part: a legend,
/// the encoding and the expected page count.
/// </summary>
internal sealed record MacReadyProofInput(string Legend, int Encoding, int ExpectedPages);
