/*
 * Holds a fixed catalogue of embosser models and checks user-declared device profiles and
 * paginated documents against it. Each model has paper bounds, optional fixed paper sizes, cell
 * and line limits, and duplex flags. Validate looks up a profile's ModelId in Models and throws on
 * the first paper, grid, dot, encoding or duplex setting the entry does not allow. Check runs
 * Validate inside a guard, then collects every further blocker and notice for a RAW send,
 * including per-model byte limits and page-pairing rules, and reports problems instead of
 * throwing. Calibration also runs Validate, but lets failures propagate, and builds a one- or
 * two-page pattern of borders and cells sized to the profile's grid.
 */
using System.Linq;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Dictionary of embossing devices based only on public catalogs or user manuals.
/// It contains no proprietary driver or branded firmware; anyone who is
/// authorised to reserve a physical printer begins from the manual of the same
/// device and verifies the geometry with an actual print proof.
/// </summary>
public static class EmbosserProfiles
{
    /// <summary>
    /// Source references passed as the reference string of several Models entries so that one value
    /// serves every entry that shares it. The internal ones can also be read elsewhere in the
    /// assembly; the private ones are used only here.
    /// </summary>
    internal const string IndexV3Manual = "https://www.indexbraille.com/getmedia/bc289303-877b-40c1-9f65-493684d6976b/Manual-Basic-V3-eng.pdf";
    private const string IndexV4Manual = "https://www.indexbraille.com/getmedia/d9bed4d5-b318-4df6-9377-c4eb22ffedb0/User-manual-V4-eng-1_5_4_BL.pdf?ext=.pdf";
    private const string EnablingLegacyCatalogue = "https://www.bie.edu/sites/default/files/documents/idc-008233.pdf";
    private const string EtcManual = "https://www.humanware.com/wp-content/uploads/2024/11/2024-09-18-Manual-Juliet-120-Romeo-60_EN.pdf";
    private const string BrailloEarlyManual = "https://braillo.com/wp-content/uploads/2017/09/B400-Braille-Printer-Manual-1991.pdf";
    private const string BrailloCs2Manual = "https://braillo.com/wp-content/uploads/2026/09/Manual-B400-CS2.1-September-2026.pdf";
    private const string PumaViManual = "https://en.brailletec.de/wp-content/uploads/sites/2/2019/11/Manual-Puma6_e.pdf";
    private const string PumaViiManual = "https://en.brailletec.de/wp-content/uploads/sites/2/2019/12/PUMA-VII-Manual-min03122019.pdf";
    internal const string LentekTen100Manual = "https://lentek.jp/TEN100/document/T100Ctl_C.pdf";
    private const string JtrSoloManual = "https://www.jtr-tenji.co.jp/products/Solo/solo.pdf";
    private const string PortaThielManual = "https://www.brailletec.de/wp-content/uploads/2018/11/bda_porta.pdf";
    /// <summary>
    /// Single fixed size of 215.9 × 279.4 mm shared by many entries. It uses the two-argument form,
    /// so it carries no per-size ceiling of its own; Validate's ?? then takes the model's cell and
    /// line maximum when that is the case.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> EnablingLegacyLetter =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(215.9, 279.4) });
    /// <summary>
    /// Single wide size reused by entries whose cell range tops out at 39 or 40. Because the list
    /// is fixed, Validate ignores the numeric bounds for these models and only accepts a declared
    /// paper within 0.5 mm of this size.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> LegacyWideElevenInchPaper =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(292.1, 279.4) });
    /// <summary>
    /// Single face size shared by both entries that use it. Its 292 mm width and the 292.1 mm used
    /// elsewhere both pass the same 0.5 mm match, since the gap is only 0.1 mm.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> BrailloCs2Face =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(292, 279.4) });
    /// <summary>
    /// Four sizes, each with its own cell and line ceiling. Validate uses the ceiling of whichever
    /// size matches the declared paper. For example, 292.1 × 304.8 allows 40 cells and 28 lines,
    /// while 215.9 × 279.4 allows only 32 cells and 25 lines, even on the same model.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> BrailloEarlyPaper =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(215.9, 279.4, 32, 25), new EmbosserPaperSize(292.1, 279.4, 40, 25),
            new EmbosserPaperSize(215.9, 304.8, 32, 28), new EmbosserPaperSize(292.1, 304.8, 40, 28) });
    /// <summary>
    /// Single size whose width and height equal the owning entries' bounds. The match against this
    /// list, not the bounds, decides whether a declared paper is accepted.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> IndexV3TractorPaper =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(279.4, 304.8) });
    /// <summary>
    /// Single portrait size; a profile declaring it rotated as 297 × 210 mm fails the match,
    /// because widths are compared only with widths.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> A4PortraitPaper =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(210, 297) });
    /// <summary>
    /// Single size for one entry whose bounds repeat it; its line ceiling comes from the entry,
    /// since this size has none.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> IndexV3FourByFourPaper =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(297, 420) });
    /// <summary>
    /// One plate size shared by four entries that differ only in their cell and line maxima. The
    /// medium entries allow 40 cells and 31 lines, the large ones 36 cells and 28 lines.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> PumaStandardPlate =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(285, 340) });
    /// <summary>
    /// Two sizes with per-size limits: 203.2 × 254 mm allows 32 cells and 21 lines, and 254 × 279.4
    /// mm allows 40 cells and 23 lines, both below the owning model's 40-cell maximum.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> Jtr721Paper =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(203.2, 254, 32, 21), new EmbosserPaperSize(254, 279.4, 40, 23) });
    /// <summary>
    /// Single size with no per-size limit, used by one entry whose bounds equal it.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> LentekTen10Paper =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(191, 258) });
    /// <summary>
    /// Single size shared by entries in two families; each entry supplies its own line ceiling,
    /// from 17 to 34 lines.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> JtrSoloPaper =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(203.2, 254) });
    /// <summary>
    /// Five sizes with per-size ceilings. The owning model allows up to 200 cells and sets no line
    /// maximum in its entry, so these values are what actually limit the grid. For example, 215.9 ×
    /// 254 mm caps a profile at 32 cells and 22 lines.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> CometPaper =
        Array.AsReadOnly(new[]
        {
            new EmbosserPaperSize(215.9, 254, 32, 22),
            new EmbosserPaperSize(215.9, 279.4, 32, 25),
            new EmbosserPaperSize(292.1, 279.4, 40, 25),
            new EmbosserPaperSize(215.9, 304.8, 32, 28),
            new EmbosserPaperSize(292.1, 304.8, 40, 28)
        });
    /// <summary>
    /// Same five widths and heights as CometPaper, except that the 215.9 × 254 mm size allows 23
    /// lines instead of 22. The two entries that use it rely on these ceilings because their own
    /// cell maximum is 200.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> PortaThielPaper =
        Array.AsReadOnly(new[]
        {
            new EmbosserPaperSize(215.9, 254, 32, 23),
            new EmbosserPaperSize(215.9, 279.4, 32, 25),
            new EmbosserPaperSize(292.1, 279.4, 40, 25),
            new EmbosserPaperSize(215.9, 304.8, 32, 28),
            new EmbosserPaperSize(292.1, 304.8, 40, 28)
        });
    /// <summary>
    /// Three widths at one height, with no per-size limits. A profile declaring 240 × 279.4 mm
    /// matches the middle size, while 255 mm wide matches none and fails.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> PortaThielBluePaper =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(210, 279.4), new EmbosserPaperSize(240, 279.4), new EmbosserPaperSize(270, 279.4) });
    /// <summary>
    /// The second size is 279.4 mm wide by 292.1 mm tall. A profile that declares it as 292.1 ×
    /// 279.4 does not match, and the error asks to keep the orientation stated by the profile.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> InfernoPaper =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(215.9, 279.4, 32, 25), new EmbosserPaperSize(279.4, 292.1, 40, 25) });
    /// <summary>
    /// Five sizes with no per-size limits. The list is also the base that BrailleBoxV5Paper
    /// extends.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> BrailleBoxV4Paper =
        Array.AsReadOnly(new[]
        {
            new EmbosserPaperSize(210, 297), new EmbosserPaperSize(297, 420),
            new EmbosserPaperSize(215.9, 279.4), new EmbosserPaperSize(292.1, 279.4),
            new EmbosserPaperSize(279.4, 431.8)
        });
    /// <summary>
    /// Append and ToArray build a new array from the V4 list plus 250 × 353 mm, so the V5 list has
    /// six sizes and the V4 list keeps its five.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> BrailleBoxV5Paper =
        Array.AsReadOnly(BrailleBoxV4Paper.Append(new EmbosserPaperSize(250, 353)).ToArray());
    /// <summary>
    /// A strip 260 mm wide and 13 mm tall. The label models that use it also get special byte
    /// counting in Check and a one-row sample in Calibration.
    /// </summary>
    static readonly IReadOnlyList<EmbosserPaperSize> KgsLabelTape =
        Array.AsReadOnly(new[] { new EmbosserPaperSize(260, 13) });
    /// <summary>
    /// Validate finds entries with FirstOrDefault on Id, so if two entries shared an Id only the
    /// first would ever be used. Each entry gives, in order: Id, description, width bounds and
    /// height bounds in mm, a source reference, duplex support, and minimum and maximum cells per
    /// line. Fixed sizes, maximum lines per page and RequiresDuplex may follow. For example, 279.4,
    /// 279.4, 304.8, 304.8 on the first tractor entries equal its single fixed size. Entries with a
    /// fixed list skip the range check.
    /// </summary>
    public static IReadOnlyList<EmbosserModel> Models { get; } = Array.AsReadOnly(new[]
    {
        new EmbosserModel("manual", "Dispositivo da configurare manualmente, non collaudato",
            25, 1000, 25, 1000, "", true, 4, 200),
        new EmbosserModel("index-basic-d-v5", "Index Basic-D V5, carta a modulo continuo",
            89, 325, 25, 431, "https://indexbraille.com/product/basic-d-v5/", true, 4, 200),
        new EmbosserModel("index-everest-d-v5", "Index Everest-D V5, profilo documentale non collaudato",
            130, 297, 120, 762, "https://indexbraille.com/product/everest-d-v5/", true, 4, 200),
        new EmbosserModel("index-basic-d-v3", "Index Basic-D V3, modulo continuo 11 × 12 pollici",
            279.4, 279.4, 304.8, 304.8, IndexV3Manual, true, 4, 42, IndexV3TractorPaper, MaximumLinesPerPage: 28),
        new EmbosserModel("index-basic-s-v3", "Index Basic-S V3, modulo continuo 11 × 12 pollici, solo fronte",
            279.4, 279.4, 304.8, 304.8, IndexV3Manual, false, 4, 42, IndexV3TractorPaper, MaximumLinesPerPage: 28),
        new EmbosserModel("index-everest-d-v3", "Index Everest-D V3, fogli A4",
            210, 210, 297, 297, IndexV3Manual, true, 4, 35, A4PortraitPaper, MaximumLinesPerPage: 29),
        new EmbosserModel("index-4x4-pro-v3", "Index 4X4 PRO V3, fogli A3 in ordine normale",
            297, 297, 420, 420, IndexV3Manual, true, 4, 35, IndexV3FourByFourPaper, MaximumLinesPerPage: 29),
        new EmbosserModel("index-4waves-pro-v3", "Index 4Waves PRO V3, modulo continuo 11 × 12 pollici",
            279.4, 279.4, 304.8, 304.8, IndexV3Manual, true, 4, 42, IndexV3TractorPaper, MaximumLinesPerPage: 28),
        new EmbosserModel("index-basic-d-v4", "Index Basic-D V4, carta a modulo continuo",
            120, 330, 25.4, 431.8, IndexV4Manual, true, 4, 200),
        new EmbosserModel("index-everest-d-v4", "Index Everest-D V4, fogli singoli",
            130, 297, 120, 590, IndexV4Manual, true, 4, 200),
        new EmbosserModel("index-braillebox-v4", "Index BrailleBox V4, formati carta fissi",
            210, 297, 279.4, 431.8, IndexV4Manual, true, 4, 200, BrailleBoxV4Paper),
        new EmbosserModel("index-braillebox-v5", "Index BrailleBox V5, formati carta fissi",
            210, 297, 279.4, 431.8, "https://indexbraille.com/product/braillebox-v5/", true, 4, 200, BrailleBoxV5Paper),
        new EmbosserModel("index-fanfold-d-v5", "Index FanFold-D V5, carta a modulo continuo",
            127, 325.12, 203.2, 304.8, "https://indexbraille.com/product/fanfold-d-v5/", true, 4, 200),
        new EmbosserModel("atc-braille-print", "ATC Braille & Print, solo fronte Braille",
            130, 297, 120, 590,
            "https://www.indexbraille.com/getmedia/52fa8358-9f5d-4ae4-99c7-0442978f94a9/Catalogue-2011-print.pdf",
            false, 4, 200),
        new EmbosserModel("enabling-juliet-120", "Juliet 120, carta a modulo continuo — profilo documentale",
            101.6, 317.5, 0, 609.6, EtcManual, true, 4, 200),
        new EmbosserModel("enabling-romeo-60", "Romeo 60, carta a modulo continuo, solo fronte",
            101.6, 317.5, 0, 609.6, EtcManual, false, 4, 200),
        new EmbosserModel("enabling-braille-bookmaker", "Enabling Braille BookMaker, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4, EnablingLegacyCatalogue, true, 4, 30, EnablingLegacyLetter,
            MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-braille-express-original", "Enabling Braille Express originale, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Braille_Express.htm",
            true, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-braille-express-100", "Enabling Braille Express 100, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Braille_Express-100.htm",
            true, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-braille-express-150", "Enabling Braille Express 150, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4, EnablingLegacyCatalogue, true, 4, 30, EnablingLegacyLetter,
            MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-brailleplace", "Enabling BraillePlace, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://manualzz.com/doc/11527446/enabling-technologies-brailleplace-braille-embosser-user-...",
            true, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-juliet-classic", "Enabling Juliet Classic, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Juliet_Classic.htm",
            true, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-juliet-pro", "Enabling Juliet Pro, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Juliet_Pro.htm",
            true, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-juliet-pro-60", "Enabling Juliet Pro 60, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Juliet_Pro_60.htm",
            true, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-thomas", "Enabling Thomas, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4, EnablingLegacyCatalogue, false, 4, 30, EnablingLegacyLetter,
            MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-thomas-pro", "Enabling Thomas Pro, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4, EnablingLegacyCatalogue, false, 4, 30, EnablingLegacyLetter,
            MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-romeo-25", "Enabling Romeo 25, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4, EnablingLegacyCatalogue, false, 4, 30, EnablingLegacyLetter,
            MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-romeo-20-40", "Enabling Romeo 20/40, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Romeo_20_40.htm",
            false, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-marathon", "Enabling Marathon, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://manualzz.com/doc/9653417/enabling-technologies-marathon-braille-embosser-user-s-ma...",
            false, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-romeo-pro-50", "Enabling Romeo Pro 50, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4, EnablingLegacyCatalogue, false, 4, 30, EnablingLegacyLetter,
            MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-romeo-attache", "Enabling Romeo Attaché, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4, EnablingLegacyCatalogue, false, 4, 30, EnablingLegacyLetter,
            MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-romeo-attache-pro", "Enabling Romeo Attaché Pro, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4, EnablingLegacyCatalogue, false, 4, 30, EnablingLegacyLetter,
            MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-phoenix-gold", "Enabling Phoenix Gold, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Phoenix_Gold.htm",
            false, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-phoenix-silver", "Enabling Phoenix Silver, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Phoenix_Silver.htm",
            false, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-cyclone", "Enabling Cyclone, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Cyclone.htm",
            false, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-trident", "Enabling Trident, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Trident.htm",
            true, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("enabling-et", "Enabling E.T., Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_E.T..htm",
            true, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("freedom-scientific-versapoint-duo", "Freedom Scientific VersaPoint Duo, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://support.freedomscientific.com/Content/Documents/Manuals/Legacy/VersaPointDocs/VersaPointDuo_UserMan.pdf",
            true, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("brailletec-elotype-4a", "Blista Brailletec Elotype 4A, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://en.brailletec.de/wp-content/uploads/sites/2/2019/12/ElotypeManualEngl.pdf",
            false, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("brailletec-elotype-4e", "Blista Brailletec Elotype 4E, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4, "https://brailletec.de/wp-content/uploads/2026/03/ElotypeHandbuch.pdf",
            false, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("atc-ohtsuki-bt5000", "ATC Ohtsuki BT-5000, modulo continuo con fori indice",
            292.1, 292.1, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbtmac12.3/Content/embossers_and_embossing/Embossers_elt_info/ztech_Ohtsuki.htm",
            false, 4, 40, LegacyWideElevenInchPaper, MaximumLinesPerPage: 24),
        new EmbosserModel("cranmer-modified-perkins", "Cranmer Modified Perkins, fogli singoli a caricamento manuale",
            292.1, 292.1, 279.4, 279.4,
            "https://www.duxburysystems.org/downloads/library/history/bex_interface.pdf#page=52",
            false, 4, 40, LegacyWideElevenInchPaper, MaximumLinesPerPage: 25),
        new EmbosserModel("index-basic-blue-bar", "Index Basic Blue Bar, modulo continuo da 11,5 × 11 pollici",
            292.1, 292.1, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/ztech_Blue_Bar.htm",
            false, 4, 40, LegacyWideElevenInchPaper, MaximumLinesPerPage: 24),
        new EmbosserModel("quantum-mountbatten-usb", "Quantum Mountbatten USB, un foglio Letter",
            215.9, 215.9, 279.4, 279.4,
            "https://www.humanware.com/wp-content/uploads/2024/11/Duxbury_and_MB.pdf",
            false, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22),
        new EmbosserModel("index-advanced-legacy", "Index Advanced storico, testo Braille, modulo continuo",
            292.1, 292.1, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Index_Advanced.htm",
            false, 4, 39, LegacyWideElevenInchPaper, MaximumLinesPerPage: 24),
        new EmbosserModel("vtek-mboss-1", "VisualTEK MBOSS-1, modulo continuo, solo fronte",
            292.1, 292.1, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/ztech_MBOSS1.htm",
            false, 4, 39, LegacyWideElevenInchPaper, MaximumLinesPerPage: 24),
        new EmbosserModel("vtek-mboss-35", "VisualTEK MBOSS-35, seriale, modulo continuo, solo fronte",
            292.1, 292.1, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/ztech_MBOSS35.htm",
            false, 4, 39, LegacyWideElevenInchPaper, MaximumLinesPerPage: 24),
        new EmbosserModel("brailletec-btec100-single-sheet", "Blista Brailletec BTec 100, un foglio A4 verticale",
            210, 210, 297, 297,
            "https://www.brailletec.de/wp-content/uploads/2018/11/BTecUSB_d.pdf",
            false, 4, 32, A4PortraitPaper, MaximumLinesPerPage: 27),
        new EmbosserModel("braillo-270-early-rom", "Braillo 270, ROM 01–16, modulo continuo",
            215.9, 292.1, 279.4, 304.8, BrailloEarlyManual, true, 27, 40, BrailloEarlyPaper, MaximumLinesPerPage: 28),
        new EmbosserModel("braillo-400-early-rom", "Braillo 400, protocollo ROM 270 del manuale 1991",
            215.9, 292.1, 279.4, 304.8, BrailloEarlyManual, true, 27, 40, BrailloEarlyPaper, MaximumLinesPerPage: 28),
        new EmbosserModel("braillo-200-9705", "Braillo 200, manuale rev. 9705, carta a modulo continuo",
            140, 330, 101.6, 355.6,
            "https://braillo.com/wp-content/uploads/2017/09/B200-Braille-Printer-Manual-1997.pdf",
            true, 10, 42),
        new EmbosserModel("braillo-200-9809", "Braillo 200, manuale rev. 9809, carta a modulo continuo",
            140, 330, 101.6, 355.6,
            "https://braillo.com/wp-content/uploads/2017/09/B200-Braille-Printer-Manual-1998.pdf",
            true, 10, 42),
        new EmbosserModel("braillo-600-2015", "Braillo 600, manuale 2015, carta a modulo continuo",
            140, 330, 101.6, 355.6,
            "https://braillo.com/wp-content/uploads/2017/09/B600-Braille-Printer-Manual-2015.pdf",
            true, 10, 42),
        new EmbosserModel("braillo-200-series3", "Braillo 200 serie 3, carta a modulo continuo",
            140, 330, 101.6, 355.6,
            "https://braillo.com/wp-content/uploads/2017/09/B200-Braille-Printer-Manual-2007.pdf",
            true, 10, 42),
        new EmbosserModel("braillo-300-legacy", "Braillo 300, generazione precedente a S2, carta a modulo continuo",
            140, 330, 101.6, 355.6,
            "https://braillo.com/wp-content/uploads/2017/09/B300-Braille-Printer-Manual-2016.pdf",
            true, 10, 42),
        new EmbosserModel("braillo-600-sr-series1", "Braillo 600 SR serie 1, carta in bobina",
            140, 330, 101.6, 355.6,
            "https://braillo.com/wp-content/uploads/2016/04/Braillo-Manual-B600-SR.pdf",
            true, 10, 42),
        new EmbosserModel("braillo-400-s-series3", "Braillo 400 S, serie 3, carta a modulo continuo",
            140, 330, 101.6, 355.6,
            "https://braillo.com/wp-content/uploads/2017/09/B400-Braille-Printer-Manual-2004.pdf",
            true, 10, 42),
        new EmbosserModel("braillo-400-sr-series3", "Braillo 400 SR, serie 3, carta in bobina",
            140, 330, 101.6, 355.6,
            "https://braillo.com/wp-content/uploads/2017/09/B400-Braille-Printer-SR-Manual-2008.pdf",
            true, 10, 42),
        new EmbosserModel("braillo-600-sr2-1", "Braillo 600 SR2.1, carta in bobina",
            260, 330, 101.6, 355.6,
            "https://braillo.com/wp-content/uploads/2024/01/Manual-B600-SR2.1-January-2024.pdf",
            true, 10, 42),
        new EmbosserModel("braillo-440-sw-series1-booklet", "Braillo 440 SW serie 1, fascicolo a quattro facciate",
            210, 292, 260, 330,
            "https://braillo.com/wp-content/uploads/2017/09/B440-Braille-Printer-SW-Manual-2009-sm.pdf",
            true, 10, 44, MaximumLinesPerPage: 30, RequiresDuplex: true),
        new EmbosserModel("braillo-650-sf-booklet", "Braillo 650 SF, fascicolo a quattro facciate",
            208.5, 292, 260, 330,
            "https://braillo.com/wp-content/uploads/2016/04/Braillo-Manual-B650-SF.pdf",
            true, 10, 44, MaximumLinesPerPage: 30, RequiresDuplex: true),
        new EmbosserModel("braillo-650-sw-series1-booklet", "Braillo 650 SW serie 1, fascicolo a quattro facciate",
            208.5, 292, 260, 330,
            "https://braillo.com/wp-content/uploads/2017/09/B650-Braille-Printer-SW-Manual-2015.pdf",
            true, 10, 44, MaximumLinesPerPage: 30, RequiresDuplex: true),
        new EmbosserModel("braillo-650-sf2-1-booklet", "Braillo 650 SF2.1, fascicolo a quattro facciate",
            208.5, 292, 260, 330, "https://braillo.com/wp-content/uploads/2021/04/Braillo-650-SF2-Embosser-Manual-SF2.1.pdf",
            true, 10, 44, MaximumLinesPerPage: 30, RequiresDuplex: true),
        new EmbosserModel("braillo-650-sw2-1-booklet", "Braillo 650 SW2.1, fascicolo a quattro facciate",
            208.5, 292, 260, 330,
            "https://braillo.com/wp-content/uploads/2024/01/Manual-B650-SW2.1-January-2024.pdf",
            true, 10, 44, MaximumLinesPerPage: 30, RequiresDuplex: true),
        new EmbosserModel("braillo-400-cs2-1-sheet", "Braillo 400 CS2.1, foglio singolo senza imposizione",
            292, 292, 279.4, 279.4, BrailloCs2Manual, true, 10, 40, BrailloCs2Face, 25),
        new EmbosserModel("braillo-400-cs2-1-booklet", "Braillo 400 CS2.1, fascicolo a quattro facciate",
            292, 292, 279.4, 279.4, BrailloCs2Manual, true, 10, 40, BrailloCs2Face, 25, true),
        new EmbosserModel("brailletec-puma-vi-medium", "Brailletec PUMA VI, matrice 285 × 340 mm, passo medio",
            285, 285, 340, 340, PumaViManual, false, 4, 40, PumaStandardPlate, MaximumLinesPerPage: 31),
        new EmbosserModel("brailletec-puma-vi-large", "Brailletec PUMA VI, matrice 285 × 340 mm, passo grande",
            285, 285, 340, 340, PumaViManual, false, 4, 36, PumaStandardPlate, MaximumLinesPerPage: 28),
        new EmbosserModel("brailletec-puma-vii-medium", "Brailletec PUMA VII, matrice 285 × 340 mm, passo medio",
            285, 285, 340, 340, PumaViiManual, false, 4, 40, PumaStandardPlate, MaximumLinesPerPage: 31),
        new EmbosserModel("brailletec-puma-vii-large", "Brailletec PUMA VII, matrice 285 × 340 mm, passo grande",
            285, 285, 340, 340, PumaViiManual, false, 4, 36, PumaStandardPlate, MaximumLinesPerPage: 28),
        new EmbosserModel("jtr-esa721-ver95", "JTR ESA721 Ver. 95, modulo continuo, solo fronte",
            203.2, 254, 254, 279.4,
            "https://www.jtr-tenji.co.jp/products/ESA721_Ver95/ESA721_Ver95manual.pdf",
            false, 4, 40, Jtr721Paper, MaximumLinesPerPage: 23),
        new EmbosserModel("jtr-esa-solo-simplex-18", "JTR ESA Solo, solo fronte, modalità 18 righe",
            203.2, 203.2, 254, 254,
            JtrSoloManual, false, 4, 32, JtrSoloPaper, MaximumLinesPerPage: 17),
        new EmbosserModel("jtr-esa-solo-simplex-22", "JTR ESA Solo, solo fronte, modalità 22 righe",
            203.2, 203.2, 254, 254,
            JtrSoloManual, false, 4, 32, JtrSoloPaper, MaximumLinesPerPage: 21),
        new EmbosserModel("jtr-esa-solo-simplex-24", "JTR ESA Solo, solo fronte, modalità 24 righe",
            203.2, 203.2, 254, 254,
            JtrSoloManual, false, 4, 32, JtrSoloPaper, MaximumLinesPerPage: 23),
        new EmbosserModel("jtr-esa-solo-simplex-35", "JTR ESA Solo, solo fronte, modalità 35 righe",
            203.2, 203.2, 254, 254,
            JtrSoloManual, false, 4, 32, JtrSoloPaper, MaximumLinesPerPage: 34),
        new EmbosserModel("jtr-esa-solo-duplex-18", "JTR ESA Solo, fronte e retro, modalità 18 righe",
            203.2, 203.2, 254, 254,
            JtrSoloManual, true, 4, 32, JtrSoloPaper,
            MaximumLinesPerPage: 17, RequiresDuplex: true),
        new EmbosserModel("braillo-comet", "Braillo Comet, modulo continuo, solo fronte",
            215.9, 292.1, 254, 304.8,
            "https://www.duxburysystems.com/documentation/dbtmac12.5/Content/embossers_and_embossing/embossers_elt_info/braillo_comet.htm",
            false, 4, 200, CometPaper),
        new EmbosserModel("freedom-scientific-braille-blazer", "Freedom Scientific Braille Blazer, Letter a modulo continuo",
            215.9, 215.9, 279.4, 279.4,
            "https://support.freedomscientific.com/Content/Documents/Manuals/Legacy/BrailleBlazerDocs/440102-001BrailleBlazer.pdf",
            false, 4, 34, EnablingLegacyLetter, MaximumLinesPerPage: 25),
        new EmbosserModel("thiel-porta-thiel", "Thiel Porta-Thiel, solo fronte",
            215.9, 292.1, 254, 304.8, PortaThielManual, false, 10, 200, PortaThielPaper),
        new EmbosserModel("thiel-porta-thiel-interpoint", "Thiel Porta-Thiel Interpoint",
            215.9, 292.1, 254, 304.8, PortaThielManual, true, 10, 200, PortaThielPaper),
        new EmbosserModel("thiel-porta-thiel-blue", "Thiel Porta-Thiel Blue, solo fronte",
            210, 270, 279.4, 279.4,
            "https://cti-repos.once.es/cti/biblioteca/Anotadores%2C%20Lineas%20Braille%20e%20Impresoras/Portathiel%20Blue/Manual_de_usuario_PORTA-THIEL_BLUE.pdf",
            false, 10, 32, PortaThielBluePaper, MaximumLinesPerPage: 25),
        new EmbosserModel("freedom-scientific-blazer-inferno", "Freedom Scientific Blazer Inferno, modulo continuo",
            215.9, 279.4, 279.4, 292.1,
            "https://support.freedomscientific.com/Content/Documents/Manuals/Legacy/BlazerInfernoDocs/BlazerInferno_UserMan.pdf",
            false, 4, 200, InfernoPaper),
        new EmbosserModel("braillo-300-s2", "Braillo 300 S2.1, carta a modulo continuo",
            140, 330, 101.6, 355.6,
            "https://braillo.com/wp-content/uploads/2024/01/Manual-B300-S2.1-January-2024.pdf",
            true, 10, 42),
        new EmbosserModel("braillo-450-s2", "Braillo 450 S2.1, carta a modulo continuo",
            140, 330, 101.6, 355.6,
            "https://braillo.com/wp-content/uploads/2024/01/Manual-B450-S2.1-January-2024.pdf",
            true, 10, 42),
        new EmbosserModel("braillo-600-s2", "Braillo 600 S2.1, carta a modulo continuo",
            140, 330, 101.6, 355.6,
            "https://braillo.com/wp-content/uploads/2024/01/Manual-B600-S2.1-January-2024.pdf",
            true, 10, 42),
        new EmbosserModel("triformations-led-120", "Triformations LED-120, seriale e solo fronte",
            292.1, 292.1, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Triformations_LED-120.htm",
            false, 40, 40, LegacyWideElevenInchPaper, MaximumLinesPerPage: 24),
        new EmbosserModel("triformations-tri-170", "Triformations TRI-170, seriale e solo fronte",
            292.1, 292.1, 279.4, 279.4,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Triformations_TRI-170.htm",
            false, 40, 40, LegacyWideElevenInchPaper, MaximumLinesPerPage: 24),
        new EmbosserModel("kgs-bl-1000-label", "KGS BL-1000, etichette su nastro da 13 mm",
            260, 260, 13, 13, "https://www.kgs-jpn.co.jp/wp/wp-content/uploads/2022/05/BL1000manual_Rev12.pdf",
            false, 4, 40, KgsLabelTape),
        new EmbosserModel("kgs-bl-1000-link-label", "KGS BL-1000 LINK, etichette su nastro da 13 mm",
            260, 260, 13, 13, "https://www.kgs-jpn.co.jp/wp/wp-content/uploads/2022/01/BL-1000_LINK_manual_Rev11.pdf",
            false, 4, 40, KgsLabelTape),
        new EmbosserModel("lentek-ten-10", "Lentek TEN-10, fogli singoli 191 × 258 mm",
            191, 191, 258, 258, "https://lentek.jp/document/TEN10manual.pdf",
            false, 4, 32, LentekTen10Paper, MaximumLinesPerPage: 21),
        new EmbosserModel("lentek-ten-100-simplex", "Lentek TEN-100, modulo 8 × 10 pollici, solo fronte",
            203.2, 203.2, 254, 254, LentekTen100Manual,
            false, 4, 32, JtrSoloPaper, MaximumLinesPerPage: 22),
        new EmbosserModel("lentek-ten-100-duplex", "Lentek TEN-100, modulo 8 × 10 pollici, fronte e retro",
            203.2, 203.2, 254, 254, LentekTen100Manual, true, 4, 32, JtrSoloPaper,
            MaximumLinesPerPage: 18, RequiresDuplex: true),
        new EmbosserModel("harpo-mountbatten-writer-plus-usb", "Harpo Mountbatten Writer+ USB, un foglio Letter",
            215.9, 215.9, 279.4, 279.4, "https://mountbattenbrailler.com/Docs/userguides/Duxbury_and_MB.pdf",
            false, 4, 30, EnablingLegacyLetter, MaximumLinesPerPage: 22)
    });

    /// <summary>
    /// Throws on the first rule a profile breaks, in a fixed order: model lookup, paper, generic
    /// grid, fixed-size match, model grid, then duplex. It returns normally only when all of them
    /// pass. Check turns the thrown message into a single blocker, and Calibration calls it before
    /// building any page.
    /// </summary>
    public static void Validate(EmbosserDeviceProfile profile)
    {
        // A null profile throws here, before the lookup would dereference it.
        ArgumentNullException.ThrowIfNull(profile);
        // The Id comparison is exact and case-sensitive. An unknown id stops here, so every later
        // line can use model without a null check.
        var model = Models.FirstOrDefault(candidate => candidate.Id == profile.ModelId) ??
            throw new BraillePreparationException("Modello di stampante non riconosciuto.");
        // NaN, infinities and non-positive sizes are rejected for every model. The min/max range
        // applies only when the model has no fixed list. For example, a 20 × 300 mm profile on the
        // first entry fails because 20 is below its 25 mm minimum width.
        if (!Double.IsFinite(profile.PaperWidthMm) || !Double.IsFinite(profile.PaperHeightMm) ||
            profile.PaperWidthMm <= 0 || profile.PaperHeightMm <= 0 ||
            (model.FixedPaperSizes is null &&
            (profile.PaperWidthMm < model.MinimumWidthMm || profile.PaperWidthMm > model.MaximumWidthMm ||
            profile.PaperHeightMm < model.MinimumHeightMm || profile.PaperHeightMm > model.MaximumHeightMm)))
            throw new BraillePreparationException(
                $"Carta fuori dai limiti documentati del modello: larghezza {model.MinimumWidthMm}–{model.MaximumWidthMm} mm, " +
                $"{(model.MinimumHeightMm > 0
                    ? $"altezza {model.MinimumHeightMm}–{model.MaximumHeightMm} mm."
                    : $"altezza positiva, fino a {model.MaximumHeightMm} mm nel menu del dispositivo.")} Non viene ruotata automaticamente.");
        // Model-independent limits come before the per-model ones: 4 to 200 cells, 3 to 100 lines,
        // 6 or 8 dots, and an Encoding that is a named enum member. An integer cast into the enum
        // outside its members fails IsDefined.
        if (profile.CellsPerLine < 4 || profile.CellsPerLine > 200 ||
            profile.LinesPerPage < 3 || profile.LinesPerPage > 100 ||
            profile.DeviceDots is not (6 or 8) ||
            !Enum.IsDefined(profile.Encoding))
            throw new BraillePreparationException("Griglia, numero di punti o codifica del dispositivo non validi.");
        // Takes the first fixed size within 0.5 mm on both axes. For example, 216 × 279 matches
        // 215.9 × 279.4 because both differences are 0.1. The result is null when the model has no
        // fixed list or nothing matches.
        var selectedPaper = model.FixedPaperSizes?.FirstOrDefault(size =>
            Math.Abs(size.WidthMm - profile.PaperWidthMm) <= 0.5 &&
            Math.Abs(size.HeightMm - profile.PaperHeightMm) <= 0.5);
        // Only models with a fixed list can fail here. The message joins every accepted size as
        // width × height so the user can pick one.
        if (model.FixedPaperSizes is not null && selectedPaper is null)
            throw new BraillePreparationException("Formato carta fisso non riconosciuto per il modello. Scegliere " +
                String.Join(", ", model.FixedPaperSizes.Select(d => $"{d.WidthMm} × {d.HeightMm} mm")) +
                ". Riportare larghezza e altezza nell'orientamento dichiarato dal profilo.");
        // A matched size's own ceilings override the model's when present. For example, on the
        // four-size list, 215.9 × 279.4 yields 32 cells and 25 lines even though the model allows
        // 40 cells and 28 lines.
        int maximumWidth = selectedPaper?.MaximumCellsPerLine ?? model.MaximumCellsPerLine;
        int maximumHeight = selectedPaper?.MaximumLinesPerPage ?? model.MaximumLinesPerPage;
        // Cells are checked against both the model's minimum and the chosen ceiling. Two entries
        // give 40 as both minimum and maximum, so only exactly 40 cells pass for them.
        if (profile.CellsPerLine < model.MinimumCellsPerLine || profile.CellsPerLine > maximumWidth)
            throw new BraillePreparationException(
                $"Il profilo del modello consente da {model.MinimumCellsPerLine} a {maximumWidth} celle per riga con il formato scelto.");
        // Lines have no per-model minimum; their only lower bound is the generic 3 checked above.
        if (profile.LinesPerPage > maximumHeight)
            throw new BraillePreparationException($"Il profilo del modello consente fino a {maximumHeight} righe per pagina.");
        // Models flagged RequiresDuplex demand a duplex profile. The message is chosen by exact Id
        // for two of them, and every other such model gets the booklet message.
        if (model.RequiresDuplex && !profile.Duplex)
            throw new BraillePreparationException(
                profile.ModelId == "jtr-esa-solo-duplex-18"
                ? "Il profilo JTR ESA Solo selezionato richiede un piano fronte e retro."
                : profile.ModelId == "lentek-ten-100-duplex"
                    ? "Il profilo Lentek TEN-100 selezionato richiede un piano fronte e retro."
                    : "Il fascicolo Braillo a quattro facciate richiede il fronte e retro.");
        // The reverse rule: a duplex profile on a model without duplex support fails.
        if (profile.Duplex && !model.SupportsDuplex)
            throw new BraillePreparationException("Il modello supporta il rilievo solo fronte. Preparare un piano solo fronte.");
    }

    /// <summary>
    /// Checks whether a document can be sent as declared. This is a pessimistic pre-flight:
    /// it cannot invent device settings, failed-job memory or manual interventions, which
    /// therefore remain the user's temporary confirmation.
    /// Layout, table, mode and controls must coincide with the settings active on the
    /// device: the program does not resize, translate or reformat the task.
    /// </summary>
    public static EmbosserPreflight Check(PaginatedBraille document, EmbosserDeviceProfile? profile)
    {
        // This call is outside any try, so anything ValidateDocument throws leaves Check as an
        // exception rather than becoming a blocker.
        BrailleExportService.ValidateDocument(document);
        // Blockers mean the job must not be sent; notices are advice only. Every return path hands
        // back both lists, and the notice list always starts with the two entries below.
        var blockers = new List<string>();
        // The second notice is model-specific text from BrailleDeviceFraming.Describe when a
        // profile exists, and a generic reminder when it is null.
        var notices = new List<string>
        {
            "Profilo non collaudato da Talbelix su hardware fisico. I valori di griglia e le impostazioni sono dichiarati dall'utente, non rilevati dal dispositivo.",
            profile is not null ? BrailleDeviceFraming.Describe(profile.ModelId) :
                "Carta, griglia, tabella e modalità devono corrispondere alle impostazioni attive sulla stampante."
        };
        // Without a profile none of the later checks can run, so Check returns with just this one
        // blocker.
        if (profile is null)
        {
            blockers.Add("Scegliere e confermare il profilo del dispositivo prima dell'invio RAW.");
            return new(blockers.AsReadOnly(), notices.AsReadOnly());
        }
        // Only ArgumentException, including its null subclass, and BraillePreparationException
        // become a blocker; any other exception propagates. Check returns at once after a failed
        // Validate, because every later check assumes a known model and an accepted grid.
        try { Validate(profile); }
        catch (Exception exception) when (exception is ArgumentException or BraillePreparationException)
        {
            blockers.Add(exception.Message);
            return new(blockers.AsReadOnly(), notices.AsReadOnly());
        }
        // From here on, checks add to the list instead of returning, so the caller sees every
        // remaining problem in one pass.
        if (!profile.ConfigurationConfirmed)
            blockers.Add("Le impostazioni attive sul dispositivo non sono state confermate.");
        // Any difference between the preview grid and the device grid blocks; nothing is rescaled.
        // For example, a 40 × 25 preview against a declared 32 × 25 device is blocked.
        if (document.Options.CellsPerLine != profile.CellsPerLine || document.Options.LinesPerPage != profile.LinesPerPage)
            blockers.Add($"Anteprima {document.Options.CellsPerLine} celle × {document.Options.LinesPerPage} righe; dispositivo dichiarato {profile.CellsPerLine} × {profile.LinesPerPage}. Modificare esplicitamente i parametri e rigenerare l'anteprima; nessun ridimensionamento automatico.");
        // The expected encoding depends only on the model. Profiles matched by IsPumaNativeModel
        // need the native six-dot encoding, and all others need the North American six-dot BRF
        // encoding.
        bool is86Device = BrailleDeviceFraming.IsPumaNativeModel(profile.ModelId);
        var expectedEncoding = is86Device ? EmbosserFileEncoding.PumaNativeSixDot : EmbosserFileEncoding.NorthAmericanBrfSixDot;
        // When the encoding is wrong, the message is chosen by model, with one model id getting
        // its own wording.
        if (profile.Encoding != expectedEncoding)
            blockers.Add(is86Device
                ? "Seleziona la codifica nativa PUMA a sei punti per questo profilo."
                : profile.ModelId == "index-basic-d-v5"
                    ? "Scegli Braille ASCII nordamericano a sei punti in Syvolor e conferma la tabella legacy MIT sul pannello Index. La lingua della trascrizione in Syvolor è indipendente."
                    : "Confermare Braille ASCII nordamericano a sei punti come tabella del dispositivo; la lingua italiana di trascrizione è un'impostazione distinta.");
        // Checked apart from the encoding, so a profile declared with 8 dots blocks even when its
        // encoding is right.
        if (profile.DeviceDots != 6)
            blockers.Add("Questo invio BRF usa sei punti: il dispositivo è dichiarato a otto punti.");
        // Scans every cell of every row of every page. Any character above U+283F, the last
        // six-dot pattern, needs dot 7 or 8 and blocks the job.
        if (document.Pages.SelectMany(page => page.Rows).Any(row => row.Cells.Any(cell => cell > '⠿')))
            blockers.Add("Il documento contiene punti 7 o 8 non rappresentabili nel percorso BRF a sei punti.");
        // The document's duplex option and the profile's duplex flag must be equal in both
        // directions.
        if (profile.Duplex != document.Options.Duplex)
            blockers.Add("Fronte/retro del documento e modalità dichiarata del dispositivo non corrispondono.");
        // ValidateFrontOnlyPlan returns a message or null, and is told whether the model is a
        // booklet model; only a non-null message becomes a blocker.
        var frontOnlyProblem = BraillePrintPlanBuilder.ValidateFrontOnlyPlan(document, BrailleDeviceFraming.IsBrailloBooklet(profile.ModelId));
        if (frontOnlyProblem is not null)
            blockers.Add(frontOnlyProblem);
        // A front-only source only adds a notice about the device's blank-page and booklet
        // settings.
        if (document.FrontOnlySourcePages is not null)
            notices.Add("Mantieni la modalità fronte-retro sul dispositivo e disattiva la soppressione delle pagine bianche e l’imposizione a fascicolo.");
        // Two single-sheet profiles accept exactly one page per job; any other count, including
        // zero, blocks.
        if (BrailleDeviceFraming.IsBtec100SingleSheet(profile.ModelId) && document.Pages.Count != 1)
            blockers.Add("Il profilo BTec 100 prepara un solo foglio per lavoro. Seleziona una pagina, attendi l’uscita e prepara la successiva.");
        if (BrailleDeviceFraming.IsMountbattenUsb(profile.ModelId) && document.Pages.Count != 1)
            blockers.Add("Il profilo Mountbatten USB prepara un solo foglio per lavoro. Attendi la fine e carica il successivo prima di inviare un’altra pagina.");
        if (BrailleDeviceFraming.IsCranmerModifiedPerkins(profile.ModelId))
        {
            // The byte estimate per page is cells × lines + 50. For example, 40 × 25 + 50 = 1050,
            // so three pages (3150) pass and four (4200) exceed 4000. The long cast keeps pages ×
            // bytes from overflowing int.
            int rowBytes = profile.CellsPerLine * profile.LinesPerPage + 50;
            if ((long)document.Pages.Count * rowBytes > 4_000L)
                blockers.Add("Il lavoro supera il limite prudenziale di 4.000 byte del Cranmer. Prepara intervalli più brevi.");
        }
        if (BrailleDeviceFraming.UsesKgsLabels(profile.ModelId))
        {
            // Trailing blank cells (U+2800) are trimmed from each row. A row left empty adds 0;
            // any other row adds its trimmed length plus 1. For example, "⠁⠃⠀⠀" adds 3, and a row
            // of blanks adds nothing.
            long cells = document.Pages.SelectMany(page => page.Rows)
                .Select(row => { int length = row.Cells.AsSpan().TrimEnd('⠀').Length; return length == 0 ? 0L : length + 1L; })
                .Sum();
            // The else makes the two outcomes exclusive: an empty job reports only that it has
            // nothing to emboss, and only a non-empty job can exceed 500.
            if (cells == 0)
                blockers.Add("Il piano non contiene righe con punti Braille da imprimere sulle etichette.");
            else if (cells > 500)
                blockers.Add("Il lavoro per il nastro KGS supera 500 byte. Seleziona meno etichette per ogni invio.");
        }
        // This model is matched by exact Id; each page costs (cells + 2) × lines + 1 bytes. With
        // 32 cells and 21 lines that is 715 bytes, so 44 pages (31460) pass and 45 (32175) exceed
        // 32000.
        if (profile.ModelId == "lentek-ten-10" &&
            (long)document.Pages.Count * ((profile.CellsPerLine + 2) * profile.LinesPerPage + 1) > 32_000L)
            blockers.Add("La Lentek TEN-10 accetta al massimo 32.000 byte per invio. Prepara intervalli più brevi.");
        // This duplex profile needs an even page count. Every back page, meaning each odd 0-based
        // index, must also have a blank first row.
        if (profile.ModelId == "lentek-ten-100-duplex")
        {
            if (document.Pages.Count % 2 != 0)
                blockers.Add("La Lentek TEN-100 richiede coppie complete fronte e retro. Aggiungi un retro vuoto all’ultima facciata.");
            // Only Rows[0] of each back page is read, so back pages with later rows filled still
            // pass.
            if (document.Pages.Where((_, index) => index % 2 != 0).Any(page => page.Rows[0].Cells.Any(cell => cell != '⠀')))
                blockers.Add("La Lentek TEN-100 salta la prima riga del retro. Lasciala vuota nel piano prima di inviare.");
        }
        // Applies to every duplex profile; IsDuplexPairSequence decides whether the pages still
        // form front/back pairs.
        if (profile.Duplex && !BraillePrintPlanBuilder.IsDuplexPairSequence(document.Pages))
            blockers.Add("Il piano fronte/retro non conserva coppie pagina dispari e successiva pari. Selezione, ordine o copie alterano l'accoppiamento; ricomporre esplicitamente il piano prima dell'invio.");
        // Copy separator pages never block; they only add a notice.
        if (document.Pages.Any(page => page.IsCopySeparator))
            notices.Add("Mantieni attive le facciate bianche sul dispositivo affinché ogni copia inizi su un foglio nuovo.");
        // This and the following odd-count rules apply only to duplex profiles of the named
        // models. Each needs a complete last front/back pair, so 7 pages blocks and 8 passes.
        if (profile.Duplex && profile.ModelId == "thiel-porta-thiel-interpoint" &&
            document.Pages.Count % 2 != 0)
            blockers.Add("Il profilo Porta-Thiel Interpoint richiede coppie complete. Lasciare un retro vuoto per l’ultima facciata dispari.");
        // Same odd-count rule, keyed on a single exact Id.
        if (profile.Duplex && profile.ModelId == "freedom-scientific-versapoint-duo" &&
            document.Pages.Count % 2 != 0)
            blockers.Add("La VersaPoint Duo può trattenere un’ultima facciata senza retro. Aggiungere un retro vuoto per chiudere la coppia.");
        // Same odd-count rule, for every model matched by IsBrailleExpressOrPlace.
        if (profile.Duplex && BrailleDeviceFraming.IsBrailleExpressOrPlace(profile.ModelId) && document.Pages.Count % 2 != 0)
            blockers.Add("Per questo profilo Enabling il fronte e retro richiede coppie complete. Aggiungi un retro vuoto all’ultima facciata.");
        // Blocks when any row contains a fixed three-cell sequence as an ordinal substring; the
        // cells are reported, never changed.
        if (BrailleDeviceFraming.IsElotype4Series(profile.ModelId) && document.Pages.Any(page => page.Rows.Any(row =>
            row.Cells.Contains("⠈⠈⠬", StringComparison.Ordinal))))
            blockers.Add("Elotype riserva alla configurazione una sequenza presente nel documento. Syvolor blocca l’invio di questa pagina senza modificare le celle.");
        // Same odd-count rule for models matched by IsBrailloEarlyRom.
        if (profile.Duplex && BrailleDeviceFraming.IsBrailloEarlyRom(profile.ModelId) && document.Pages.Count % 2 != 0)
            blockers.Add("Il profilo Braillo con ROM storica richiede coppie complete. Inserire un retro vuoto prima di inviare l’ultima facciata.");
        // Applies to the sheet entry only; its booklet twin requires duplex and is handled by the
        // booklet block below.
        if (profile.Duplex && profile.ModelId == "braillo-400-cs2-1-sheet" && document.Pages.Count % 2 != 0)
            blockers.Add("La Braillo 400 CS2.1 senza imposizione richiede coppie complete. Inserisci un retro bianco per completare l’ultimo foglio.");
        // Booklet models allow at most 396 pages. Their page numbers must also run consecutively
        // from the first page.
        if (BrailleDeviceFraming.IsBrailloBooklet(profile.ModelId))
        {
            if (document.Pages.Count > 396)
                blockers.Add("I fascicoli Braillo supportano fino a 99 fogli (396 facciate). Prepara volumi separati.");
            // Page i must be numbered first.Number + i, and the long cast keeps the sum from
            // overflowing. For example, pages numbered 5, 6, 8 fail at index 2, which expects 7. A
            // second copy that restarts numbering also fails.
            if (document.Pages.Where((page, index) => page.Number != (long)document.Pages[0].Number + index).Any())
                blockers.Add("Per il fascicolo prepara una copia di un intervallo consecutivo nell'ordine originale. Le copie vanno inviate come volumi separati.");
        }
        // The byte formula is the same as above, against 131072 bytes. For example, 32 cells and
        // 34 lines give 34 × 34 + 1 = 1157 bytes per page, so 113 pages (130741) pass and 114
        // (131898) fail.
        if (BrailleDeviceFraming.IsJtrEsaSolo(profile.ModelId))
        {
            if ((long)document.Pages.Count * ((profile.CellsPerLine + 2) * profile.LinesPerPage + 1) > 131_072L)
                blockers.Add("Il lavoro supera il buffer di 128 KiB della JTR ESA Solo. Preparare intervalli di pagine più brevi.");
            // In duplex these profiles add the same even-count and blank first back row rules as
            // the duplex profile checked earlier.
            if (profile.Duplex)
            {
                if (document.Pages.Count % 2 != 0)
                    blockers.Add("La JTR ESA Solo richiede coppie complete fronte e retro. Inserire un retro vuoto per chiudere un numero dispari di facciate.");
                if (document.Pages.Where((_, index) => index % 2 != 0).Any(page => page.Rows[0].Cells.Any(cell => cell != '⠀')))
                    blockers.Add("La JTR ESA Solo salta la prima riga del retro. Lasciarla vuota nel piano, ad esempio con un margine superiore di una riga.");
            }
        }
        // The three device-behaviour flags each block on their own, so a profile with all three
        // set collects three blockers.
        if (profile.DeviceAddsMargins)
            blockers.Add("Il dispositivo aggiunge margini alle righe già impaginate: disattivare i margini aggiuntivi o ricomporre esplicitamente il documento.");
        if (profile.DeviceAddsPageNumbers)
            blockers.Add("Il dispositivo aggiunge numeri di pagina: il lavoro inviato contiene già tutte le righe previste. Disattivare la numerazione aggiuntiva.");
        if (profile.DeviceTranslatesText)
            blockers.Add("La traduzione interna del dispositivo deve essere disattivata per ricevere celle già trascritte.");
        // The results are read-only wrappers over the lists built above.
        return new(blockers.AsReadOnly(), notices.AsReadOnly());
    }

    /// <summary>
    /// Builds a contour page for alignment before real output.
    /// Only Braille cells are used: no printable text or human example.
    /// Print one sheet before the main document and adjust with a ruler.
    /// </summary>
    public static PaginatedBraille Calibration(EmbosserDeviceProfile profile)
    {
        // Unlike in Check, a failing Validate is not caught here, so an invalid profile throws to
        // the caller.
        Validate(profile);
        var width = profile.CellsPerLine; var height = profile.LinesPerPage;
        // The 12 × 12 minimum guarantees the pattern fits. With 12 cells, each interior row holds
        // 10 pattern cells, so the 64 cells end at row 8, above the bottom border at row 11.
        if (width < 12 || height < 12)
            throw new BraillePreparationException("La pagina di controllo richiede almeno 12 celle e 12 righe.");
        // A jagged grid of height rows, each holding width blank cells, that the loops below
        // overwrite in place.
        var characters = Enumerable.Range(0, height).Select(_ => Enumerable.Repeat('⠀', width).ToArray()).ToArray();
        // Full cells fill the top and bottom rows, including the corners.
        for (int column = 0; column < width; column++) { characters[0][column] = '⠿'; characters[^1][column] = '⠿'; }
        // Full cells fill the first and last column of each middle row; the corners were already
        // set by the loop above.
        for (int row = 1; row < height - 1; row++) { characters[row][0] = '⠿'; characters[row][^1] = '⠿'; }
        // Cell index runs 0 to 63 as U+2800 + index, placed at row 2 + index / (width - 2) and
        // column 1 + index % (width - 2). For example, with width 40 each row holds 38 cells, so
        // index 63 lands at row 3, column 26.
        for (int index = 0; index < 64; index++)
            characters[2 + index / (width - 2)][1 + index % (width - 2)] = (char)(0x2800 + index);
        // Uses the profile's own width, height and duplex flag, so the calibration document
        // matches the device profile it was built from.
        var options = new BrailleLayoutOptions(width, height, 0, 0, 0, 0, "", false, profile.Duplex, 1);
        var report = new BrailleReport("Celle di controllo generate, nessuna trascrizione linguistica",
            0, "", "sei-punti-calibrazione", [], height, width, []);
        // Rows are numbered from 1 and all carry the same label.
        var rows = characters.Select((row, index) => new BrailleRow(index + 1, new string(row), "controllo fisico",
            null, 0, 0)).ToArray();
        // Label models return here with a single page, even when the profile is duplex.
        if (BrailleDeviceFraming.UsesKgsLabels(profile.ModelId))
        {
            // The eight-cell sample is padded with blanks to the full width. Every other row is
            // then blanked, which discards the border and the pattern.
            rows[0] = rows[0] with { Cells = "⠁⠂⠄⠈⠐⠠⠀⠿".PadRight(width, '⠀') };
            for (int index = 1; index < rows.Length; index++) rows[index] = rows[index] with { Cells = new('⠀', width) };
            return new(options, [new(1, rows)], report, [
                "Etichetta campione con i sei punti separati, uno spazio e una cella completa. Dopo il rilievo, taglia il nastro e verifica tutti i punti."]);
        }
        // The front page is numbered 1; a back page, if any, is numbered 2.
        var pages = new List<BraillePage> { new(1, rows) };
        var calibrationNotices = new List<string>
        {
            "Bordo a sei punti sui quattro lati; dalla terza riga, entro il bordo, celle da U+2800 a U+283F in ordine. Non è un testo né un collaudo già effettuato. Controllare corrispondenza dei punti, bordi, spazi e foglio; nessun invio automatico."
        };
        // Only duplex profiles can get a second page. Duplex profiles outside the three branches
        // below still get the front page alone.
        if (profile.Duplex)
        {
            // Clone copies only the array of row references. Replacing reverse[0] through with
            // makes a new row, so the front keeps its top border while the back's top row is
            // blank.
            if (BrailleDeviceFraming.IsJtrEsaSolo(profile.ModelId) || profile.ModelId == "lentek-ten-100-duplex")
            {
                var reverse = (BrailleRow[])rows.Clone();
                reverse[0] = reverse[0] with { Cells = new('⠀', width) };
                pages.Add(new(2, reverse));
                calibrationNotices.Add("La prima riga del retro resta vuota perché questo modello non la imprime. Il resto del campione ripete il fronte.");
            }
            else if (profile.Duplex && profile.ModelId == "index-basic-d-v5")
            {
                // The cell changed is column 1 of row height - 2, which is blank in the base
                // pattern because the pattern ends by row 8 and height is at least 12. Insert then
                // Remove replaces just that one character. The front row is reassigned after the
                // clone, so the back keeps its own version.
                var reverse = (BrailleRow[])rows.Clone();
                int diagnosticRow = height - 2;
                reverse[diagnosticRow] = reverse[diagnosticRow] with { Cells = reverse[diagnosticRow].Cells.Insert(1, "⠃").Remove(2, 1) };
                rows[diagnosticRow] = rows[diagnosticRow] with { Cells = rows[diagnosticRow].Cells.Insert(1, "⠁").Remove(2, 1) };
                pages.Add(new(2, reverse));
                calibrationNotices.Add("Un foglio fronte-retro. Nella penultima riga, seconda cella, il fronte ha il punto 1 e il retro i punti 1 e 2.");
            }
            else if (profile.Duplex && (profile.ModelId is "thiel-porta-thiel-interpoint" or "freedom-scientific-versapoint-duo" or "braillo-400-cs2-1-sheet" ||
                BrailleDeviceFraming.IsBrailleExpressOrPlace(profile.ModelId) || BrailleDeviceFraming.IsBrailloEarlyRom(profile.ModelId)))
                pages.Add(new(2, (BrailleRow[])rows.Clone()));
        }
        // Converts both lists to arrays for the returned document.
        return new(options, pages.ToArray(), report, calibrationNotices.ToArray());
    }
}
