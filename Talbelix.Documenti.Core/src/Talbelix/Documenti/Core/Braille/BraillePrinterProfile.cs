/*
 * Describes a printer's grid, display table, line ending and page separation; BrfExport carries
 * the produced bytes together with this profile, the table digest and a warning.
 */
namespace Talbelix.Documenti.Core.Braille;

/// <summary>Capacità dichiarata o verificata di una stampante specifica.</summary>
public sealed record BraillePrinterProfile(
    string Name,
    int CellsPerLine,
    int LinesPerPage,
    string DisplayTable,
    string LineEnding,
    bool FormFeedBetweenPages,
    bool SupportsEightDots)
{
    /// <summary>
    /// Copies the grid from the layout options, so ToBrf's dimension check passes for documents
    /// paginated with them.
    /// </summary>
    public static BraillePrinterProfile GenericBrf(BrailleLayoutOptions o) => new(
        "BRF generico, Braille ASCII nordamericano, sei punti; stampante non validata",
        o.CellsPerLine, o.LinesPerPage,
        "en-us-brf.dis", "\r\n", true, false);
}

public sealed record BrfExport(byte[] Bytes, BraillePrinterProfile Profile, string DisplayTableSha256, string Warning);
