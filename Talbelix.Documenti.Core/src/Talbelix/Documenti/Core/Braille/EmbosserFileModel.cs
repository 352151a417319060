/*
 * Holds one embosser's description as an immutable record that System.Text.Json can read and
 * write. It carries required identity, width limits in millimetres, feed and duplex fields, plus
 * optional flags and per-format paper stocks.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// The first eight parameters are required, and every later one has a default, so callers may leave
/// them out. Value equality compares all parameters and both init-only properties below.
/// </summary>
public sealed record EmbosserFileModel(
    string              Id,
    string              Name,
    string              Revision,
    double              MinimumWidthMm,
    double              MaximumWidthMm,
    string              PaperFeed,
    bool                SupportsDuplex,
    string              ManualUrl,
    bool                SupportsTigerBox              = false,
    bool                EmbossOnly                    = false,
    string?             IndexGeometryId               = null,
    bool                UsesBrailleBlaster            = false,
    double?             MaximumHeightMm               = null,
    bool                UsesTigerDesigner             = false,
    bool                UsesOncePef                   = false,
    bool                UsesLegacyTigerStock          = false,
    string?             DuxburyModel                  = null,
    EmbosserPaperSize?  DuxburyStock                  = null,
    int?                DuxburySheetPages             = null,
    EmbosserPaperSize?  NipponBrlStock                = null,
    bool                ConsecutiveLines              = false,
    EmbosserPaperSize?  ThermalPngStock               = null,
    double?             MinimumHeightMm               = null,
    EmbosserPaperSize?  MbCommStock                   = null)
{
    /// <summary>
    /// This can be set only by an object initializer or by deserialization, not through the
    /// constructor. It is left out of written JSON while null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EmbosserPaperSize? RtfcStock { get; init; }

    /// <summary>
    /// It follows the same rule as RtfcStock: it is init-only and omitted from written JSON while
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EmbosserPaperSize? BesStock { get; init; }
}
