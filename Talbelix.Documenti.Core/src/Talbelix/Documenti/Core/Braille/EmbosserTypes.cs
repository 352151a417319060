using System.Collections.Generic;
using System.Text;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>Descrizione completa della macchina e della sua configurazione di impaginazione.</summary>
public sealed record EmbosserDeviceProfile(
    string ModelId, double PaperWidthMm, double PaperHeightMm, int CellsPerLine, int LinesPerPage,
    int DeviceDots = 6, bool Duplex = false, EmbosserFileEncoding Encoding = EmbosserFileEncoding.Unconfirmed,
    /// <summary>Confermato quando il profilo macchina esplicita già margini e colonna di rilegatura.</summary>
    bool DeviceAddsMargins = false,
    /// <summary>Confermato quando la macchina stampa il numero pagina fuori dall'area Braille utilizzabile.</summary>
    bool DeviceAddsPageNumbers = false,
    /// <summary>Per i driver testo puro: la macchina converte il testo (localizzazione/GB1) prima dello stampatore.</summary>
    bool DeviceTranslatesText = false,
    bool ConfigurationConfirmed = false);

/// <summary>
/// One supported paper format; null cell or line maximum means this size sets no own limit beyond
/// the model's general bounds.
/// </summary>
public sealed record EmbosserPaperSize(double WidthMm, double HeightMm, int? MaximumCellsPerLine = null, int? MaximumLinesPerPage = null);

/// <summary>
/// Per-model limits: sizes in millimetres, cells and lines with inclusive bounds. Null
/// FixedPaperSizes means any size within the width and height ranges; RequiresDuplex forces
/// double-sided jobs.
/// </summary>
public sealed record EmbosserModel(string Id, string Name, double MinimumWidthMm, double MaximumWidthMm, double MinimumHeightMm,
    double MaximumHeightMm, string SourceUrl, bool SupportsDuplex = true, int MinimumCellsPerLine = 4,
    int MaximumCellsPerLine = 200, IReadOnlyList<EmbosserPaperSize>? FixedPaperSizes = null,
    int MaximumLinesPerPage = 100, bool RequiresDuplex = false);
