/*
 * Turns an already verified BRF export into a package for an external embossing or
 * tactile-printing workflow chosen from a fixed catalog of device models. Prepare finds the model
 * whose Id equals the profile's ModelId and rejects paper, duplex, grid or page counts outside
 * that model's limits and stock. It then prepares the print job and, for UsesOncePef models,
 * writes and rereads a PEF. The private constructor derives the model-specific extra file (a BSE,
 * a UTF-8 BRL, a single-page ASCII text or one PNG per page), picks the entry file and workflow
 * link, and assembles the instructions text and JSON report. The Id is a SHA-256 over the catalog
 * revision, model, profile, job id, workflow and derived hashes; RequireCurrent rebuilds a handoff
 * from fresh inputs and compares Id and report, while ZipBytes writes the package files, report
 * and instructions into an archive whose bytes depend only on the instance.
 */
using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talbelix.Documenti.Core.Braille;

public sealed partial class EmbosserBrfHandoff
{
    /// <summary>
    /// Serialized as catalogRevision into both the Id hash and the report, so changing this string
    /// alone gives every model a new Id and makes RequireCurrent reject each handoff prepared under
    /// the previous value, even when no catalog entry changed.
    /// </summary>
    public const string CatalogRevision = "manufacturer-brf-handoff-2026-11-22-v26";
    /// <summary>
    /// Used as the Id of one Models entry and as a constant pattern in the procedure switch, which
    /// gives that model nipponBmp320CInstructions before the general NipponBrlStock case is tested;
    /// both places read this constant, so changing the literal keeps them in step.
    /// </summary>
    const string NipponBmp320CId = "nippon-bmp-320c-brl";
    /// <summary>
    /// The only catalog entry that sets RtfcStock uses this Id, so selecting it makes the
    /// constructor write the UTF-8 BRL built from the plan's cells and choose RtfcPrint as the
    /// workflow link.
    /// </summary>
    public const string ElotypeRtfcId = "brailletec-elotype5-rtfc";
    /// <summary>
    /// Workflow link for every BesStock model; the workflow switch tests BesStock first, so no
    /// later pattern can replace it for those models.
    /// </summary>
    const string BesImportManual = "https://ttools.co.jp/product/eyes/BES/manual/bes/4shoh.htm#4_1";
    /// <summary>
    /// Appended at the end of rtfcInstructions only; it is not the workflow link, which is
    /// RtfcPrint.
    /// </summary>
    const string RtfcUnicode = "https://www.rtfc.eu/rtfc0002.html";
    /// <summary>
    /// Workflow link for RtfcStock models, printed after the producer procedure label in the
    /// instructions and stored as the manufacturer field of the report.
    /// </summary>
    const string RtfcPrint = "https://www.rtfc.de/handbuch/handb121.html";
    /// <summary>
    /// Matched by constant patterns in three switches: the workflow switch, where it shares
    /// IndexFw3Formats with IndexFanFoldPlusFileId, and the procedure and device settings switches,
    /// where it has its own texts. It also sets monoLiteUsesIndexManual, which the report carries
    /// apart from indexManual.
    /// </summary>
    public const string IndexMonoLiteId = "index-monolite-file";
    /// <summary>
    /// The constructor counts this Id with the IndexGeometryId models for the indexManual flag,
    /// even though its entry sets no IndexGeometryId; its procedure and device settings patterns
    /// come before the IndexGeometryId case, so it gets its own texts.
    /// </summary>
    const string IndexFanFoldPlusFileId = "index-fanfold-plus-v5-file";
    /// <summary>
    /// ManualUrl of the IndexMonoLiteId entry, printed on the model manual line; the workflow line
    /// for that model shows IndexFw3Formats instead.
    /// </summary>
    public const string IndexMonoLiteManual =
        "https://downloads.indexbraille.com/Manuals/Index%20MonoLite/English/Getting%20started%20-%20Index%20MonoLite%20-%20English%20-%20Type-1367%20-%20FW3.pdf";
    /// <summary>
    /// Workflow link shared by IndexMonoLiteId and IndexFanFoldPlusFileId, chosen before the
    /// IndexGeometryId case, so those two models never get IndexV5ManualUrl as their workflow.
    /// </summary>
    const string IndexFw3Formats =
        "https://downloads.indexbraille.com/Manuals/Index%20Braille%20Embosser/English/User%20manual%20V5%20-%20English%20-%20April%20-%202026.pdf";
    /// <summary>
    /// Fallback workflow link, used when a model matches none of the workflow switch patterns; in
    /// the current Models list that covers the plain BRF entries, including those with
    /// SupportsTigerBox or UsesLegacyTigerStock.
    /// </summary>
    public const string WorkflowUrl = "https://support.viewplus.com/kb/faq.php?id=279";
    /// <summary>
    /// Appended to tigerBoxInstructions and written as tigerBoxManualUrl in the report, in both
    /// cases only when the model sets SupportsTigerBox; otherwise the report field is null.
    /// </summary>
    public const string TigerBoxManualUrl = "https://viewplus.com/downloads/docs/manuals/VPTigerBoxUserManual_2021Jun.pdf";
    /// <summary>
    /// Used both as the ManualUrl of the four entries with an IndexGeometryId and as their workflow
    /// link, so both link lines in their instructions show the same address.
    /// </summary>
    public const string IndexV5ManualUrl = "https://www.indexbraille.com/getmedia/e55379d2-40c5-4948-bf3a-cde9e5537a80/V5-manual-eng-2020-Feb.pdf";
    /// <summary>
    /// ManualUrl of the MbCommStock entry and also its workflow link, so that model's two link
    /// lines repeat the same address.
    /// </summary>
    public const string MountbattenLearningManual =
        "https://mountbattenbrailler.com/Docs/userguides/Mountbatten%20LS%20User%20Guide%20v2.0.pdf";
    /// <summary>
    /// Workflow link for models with UsesBrailleBlaster; the single such entry in Models passes a
    /// separate user guide as its ManualUrl.
    /// </summary>
    public const string PageBlasterFaq = "https://www.aph.org/pageblaster-faqs/";
    /// <summary>
    /// Interpolated only into brailleBlasterInstructions, for the driver route.
    /// </summary>
    public const string BrailleBlasterManualUrl = "https://www.brailleblaster.org/docs/manual/manualV2.php";
    /// <summary>
    /// Workflow link for UsesTigerDesigner models; the workflow switch reaches it only after the
    /// BesStock, RtfcStock, Index id, IndexGeometryId, MbCommStock and UsesBrailleBlaster patterns
    /// have failed.
    /// </summary>
    public const string TigerDesignerManualUrl = "https://viewplus.com/downloads/docs/manuals/VPTSS8UserManual_2022Jun.pdf";
    /// <summary>
    /// Workflow link for every UsesOncePef model.
    /// </summary>
    public const string OnceWorkflowUrl = "https://cti.once.es/noticias/disponible-la-actualizacion-de-ebrai-a-la-version-2.7";
    /// <summary>
    /// Appended to oncePefInstructions, and stored as oncePefFormatUrl in the report only when a
    /// PEF exists; for other models that field is null.
    /// </summary>
    public const string OncePefFormatUrl =
        "https://cti-repos.once.es/cti/biblioteca/Software/EBRAI/Actualizacion_de_EBRAI_a_la_version_2.0.pdf";
    /// <summary>
    /// Workflow link for models that set DuxburyModel, reached only when no earlier pattern in the
    /// workflow switch matches.
    /// </summary>
    public const string DuxburyBrfImportUrl = "https://duxburysystems.com/documentation/dbtmac12.7/Content/miscellaneous/brf_files.htm";
    /// <summary>
    /// Workflow link for NipponBrlStock models; it is tested after DuxburyModel, so a model setting
    /// both would get DuxburyBrfImportUrl.
    /// </summary>
    public const string NipponBrlWorkflowUrl = "https://www.nippontelesoft.com/menu/pri_007.html";
    /// <summary>
    /// ManualUrl shared by the nippon-dog-basic32-plus-8-brl and nippon-dog-basic32-plus-10-brl
    /// entries, the same two ids the procedure switch sends to nipponDogInstructions.
    /// </summary>
    const string NipponBasicPlusManual =
        "https://nippontelesoft.com/pdffile/dogb%2Bmanual.pdf";
    /// <summary>
    /// ManualUrl shared by the nippon-dog-multi-super-v2-brl and nippon-dog-basic32-v2-brl entries.
    /// </summary>
    const string NipponDogSeriesManual =
        "https://www.nippontelesoft.com/pdffile/manual_Dog-Multi-super-ADF-BasicCKB-eng.pdf";
    /// <summary>
    /// Passed as ManualUrl for tactplus-easytactix-thermal-png; because the workflow switch maps
    /// ThermalPngStock to model.ManualUrl, this address is also that model's workflow link.
    /// </summary>
    const string TactPlusThermalWorkflow =
        "https://www.kanematsu.co.jp/en/press/20190708_002272.html";
    /// <summary>
    /// ManualUrl and, by the same ThermalPngStock rule, workflow link of the
    /// zychem-swell-form-thermal-png entry.
    /// </summary>
    const string SwellFormWorkflow =
        "https://americanthermoform.com/product/swell-form-graphics-machine/";
    /// <summary>
    /// ManualUrl and workflow link of the zychem-swell-form-pro-thermal-png entry, through the
    /// ThermalPngStock case of the workflow switch.
    /// </summary>
    const string SwellFormProWorkflow =
        "https://americanthermoform.com/product/swell-form-pro-machine/";
    /// <summary>
    /// ManualUrl and workflow link of the humanware-piaf-thermal-png entry.
    /// </summary>
    const string PiafWorkflow = "https://store.humanware.com/hus/piaf-picture-in-a-flash-tactile-graphic-maker.html";
    /// <summary>
    /// ManualUrl and workflow link of the repro-tronics-tie-thermal-png entry, which also has its
    /// own paragraph in thermalInstructions.
    /// </summary>
    const string ReproTronicsWorkflow =
        "https://www.dinf.ne.jp/doc/english/Us_Eu/conf/csun_97/csun97_106.html";
    /// <summary>
    /// Used only by the konicaminolta-ymt-a3-thermal-png entry; the other konicaminolta entries
    /// pass their own addresses.
    /// </summary>
    const string KonicaMinoltaWorkflow =
        "https://www.konicaminolta.com/jp-ja/newsroom/2007/pdf/0606_01.pdf";
    /// <summary>
    /// Paper feed text shared by all five konicaminolta thermal entries, printed in the
    /// instructions header after the model name and revision.
    /// </summary>
    const string KonicaMinoltaCapsulePaper =
        "A4 a microcapsule Matsumoto, solo fronte";
    /// <summary>
    /// Appended only to the ThermalPngStock device settings text.
    /// </summary>
    const string ThermalBrailleGuide =
        "https://www.brailleauthority.org/sites/default/files/tg/Tactile%20Graphics%20Standards%20and%20Guidelines%202022_a11y.pdf";
    /// <summary>
    /// Paper feed text for all five UsesOncePef entries.
    /// </summary>
    const string OncePaperDescription =
        "Modulo continuo di larghezza 8,5 o 11,5 pollici";
    /// <summary>
    /// Used both in the UsesOncePef device settings and in the exception Prepare throws when no
    /// OncePaperSizes entry fits, so it has to list the same six stocks as that array: 215.9 mm
    /// wide with 254, 279.4 or 304.8 mm, and 292.1 mm wide with 279.4, 304.8 or 330.2 mm.
    /// </summary>
    const string OnceStockHelp =
        "Usare un formato documentato: 215,9 × 254, 279,4 o 304,8 mm; " +
        "292,1 × 279,4, 304,8 o 330,2 mm.";
    /// <summary>
    /// These are the six documented EBrai stocks: width and height in mm, then cells and lines. The
    /// two widths are 8.5 and 11.5 inches, and lines grow with height from 22 to 30.
    /// </summary>
    static readonly (double Width, double Height, int Cells, int Lines)[] OncePaperSizes =
    [
        (215.9, 254, 32, 22),
        (215.9, 279.4, 32, 25),
        (215.9, 304.8, 32, 28),
        (292.1, 279.4, 40, 25),
        (292.1, 304.8, 40, 28),
        (292.1, 330.2, 40, 30),
    ];
    /// <summary>
    /// Interpolated at the end of tigerDesignerInstructions.
    /// </summary>
    const string EmFusePaperUrl = "https://support.viewplus.com/kb/faq.php?id=195";
    /// <summary>
    /// ManualUrl shared by the viewplus-cub-usb and viewplus-cub-jr-usb entries.
    /// </summary>
    const string DesktopUsbManual =
        "https://viewplus.com/downloads/docs/manuals/VPCubJrCubMaxUSB_UM_EN_20160613.pdf";
    /// <summary>
    /// ManualUrl shared by the viewplus-elite-inkconnect and viewplus-premier-inkconnect entries.
    /// </summary>
    const string InkConnectSheet = "https://viewplus.com/product/color-inkconnect/";
    /// <summary>
    /// ManualUrl of the three entries that set UsesLegacyTigerStock; none of them matches a
    /// workflow pattern, so their workflow line shows WorkflowUrl.
    /// </summary>
    const string TigerLegacyManual =
        "https://viewplus.com/downloads/docs/manuals/VPTSS7UserManual_2021Dec.pdf";
    /// <summary>
    /// Appended at the end of tigerInstructions, so it appears only for UsesLegacyTigerStock
    /// models.
    /// </summary>
    const string TigerLegacyExample = "https://iceb.org/publications/ipabraille/";

    /// <summary>
    /// BRF bytes of the prepared job. ZipBytes always stores them as Documento.brf, and for
    /// NipponBrlStock models also as Documento.brl; the BES and MbCommStock conversions read from
    /// them, while the RTFC file and the PNG pages are built from the plan pages instead.
    /// </summary>
    readonly byte[] payload;
    /// <summary>
    /// Set only for UsesOncePef models, after TaggedAsPef has reread it and matched it with the
    /// plan; null for every other model.
    /// </summary>
    readonly byte[]? pef;
    /// <summary>
    /// ASCII page text, non-null only for MbCommStock models and never empty, because a page with
    /// no cells throws during construction.
    /// </summary>
    readonly byte[]? mbCommText;
    /// <summary>
    /// UTF-8 text with BOM built from the plan rows, non-null only for RtfcStock models.
    /// </summary>
    readonly byte[]? rtfcBrl;
    /// <summary>
    /// BSE bytes from TaggedAsBase, non-null only for BesStock models.
    /// </summary>
    readonly byte[]? besFile;
    /// <summary>
    /// One tuple per plan page in page order for ThermalPngStock models, empty for every other
    /// model. Hash is Hex of Bytes and FileName depends only on the position, so reordering pages
    /// changes names and hashes together.
    /// </summary>
    readonly (string FileName, int PageNumber, byte[] Bytes, string Hash)[] thermalPages;
    /// <summary>
    /// Indented JSON report, serialized once at the end of the constructor; JsonReport and ZipBytes
    /// both return this same string.
    /// </summary>
    readonly string report;

    /// <summary>
    /// Catalog searched by Prepare in list order with FirstOrDefault on Id, so if two entries
    /// shared an Id only the first could be reached. Which optional member an entry sets (a stock,
    /// DuxburyModel, IndexGeometryId or a Uses flag) decides the workflow, extra file and
    /// instructions the constructor builds. BesStock and RtfcStock are assigned in object
    /// initializers, the other stocks through named constructor arguments. The whole record is
    /// serialized into the Id, so editing any field of an entry changes that model's Id.
    /// </summary>
    public static IReadOnlyList<EmbosserFileModel> Models { get; } =
    [
        new("viewplus-delta-manual-2020may", "ViewPlus Delta", "Manuale maggio 2020",
            176, 305, "Fogli singoli", true,
            "https://viewplus.com/downloads/docs/manuals/VPDeltaUserManual_2020May.pdf",
            true, false),
        new("viewplus-columbia-manual-2018jun",
            "ViewPlus Columbia, generazione del manuale 2018",
            "Manuale giugno 2018", 176, 292,
            "Modulo continuo posteriore", true,
            "https://viewplus.com/downloads/docs/manuals/VPColumbiaUserManual_2018Jun.pdf",
            true, false),
        new("viewplus-delta-generation2", "ViewPlus Delta 2",
            "Generazione 2 Power-Dot, larghezza 7–12 pollici",
            177.8, 304.8, "Fogli singoli", true,
            "https://viewplus.com/product/vp-delta-2/", true, false),
        new("viewplus-columbia-generation2", "ViewPlus Columbia 2",
            "Generazione 2 Power-Dot, larghezza 7–12 pollici",
            177.8, 304.8, "Modulo continuo", true,
            "https://viewplus.com/product/vp-columbia-2/", true, false),
        new("viewplus-elite-manual-2021may", "ViewPlus Elite",
            "Manuale maggio 2021; larghezza 4–12 pollici",
            101.6, 304.8, "Modulo continuo anteriore", true,
            "https://viewplus.com/downloads/docs/manuals/VPElitePremierUserManual_2021May.pdf",
            true, false),
        new("viewplus-premier-manual-2021may", "ViewPlus Premier",
            "Manuale maggio 2021, VPTT1010-00",
            101.6, 304.8, "Modulo continuo anteriore", true,
            "https://viewplus.com/downloads/docs/manuals/VPElitePremierUserManual_2021May.pdf",
            true, false),
        new("viewplus-embraille-25sn", "ViewPlus EmBraille",
            "Manuale agosto 2020, generazione 25SN",
            77, 216, "Modulo continuo o fogli singoli", false,
            "https://viewplus.com/downloads/docs/manuals/VPEmBrailleUserManual_2020Aug.pdf",
            true, false),
        new("viewplus-rogue-sheet-2022jan", "ViewPlus Rogue Sheet",
            "Manuale gennaio 2022",
            176, 305, "Fogli singoli", false,
            "https://viewplus.com/downloads/docs/manuals/VPRogueUserManual_2022Jan.pdf",
            false, false),
        new("viewplus-rogue-trac-2022jan", "ViewPlus Rogue Trac",
            "Manuale gennaio 2022",
            176, 305, "Modulo continuo posteriore", false,
            "https://viewplus.com/downloads/docs/manuals/VPRogueUserManual_2022Jan.pdf",
            false, false),
        new("viewplus-spotdot", "ViewPlus SpotDot",
            "Scheda ViewPlus; modalità solo rilievo",
            110, 216, "Fogli singoli", false,
            "https://viewplus.com/embosser-overview/", true, true),
        new("viewplus-emprint", "ViewPlus Emprint",
            "Manuale ViewPlus 2016, generazione documentata come precedente "
            + "denominazione di SpotDot",
            210, 215.9, "Fogli singoli A4, Letter o Legal", false,
            "https://viewplus.com/downloads/docs/manuals/VPSpotDotUserManual_2016Jun.pdf",
            false, true),
        new("viewplus-emfuse", "ViewPlus EmFuse Color Braille Station",
            "Scheda ViewPlus VPTT1124-00, modalità solo rilievo",
            102, 327.66,
            "Fogli singoli caricati in orizzontale nel vassoio", true,
            "https://viewplus.com/product/vp-emfuse/", false, true,
            UsesTigerDesigner: true),
        new("viewplus-max-usb", "ViewPlus Max USB",
            "Generazione USB, manuale giugno 2016", 101.6, 355,
            "Modulo continuo o fogli singoli", false,
            "https://viewplus.com/product/vp-max/", true, false),
        new("viewplus-cub-usb", "ViewPlus Cub USB",
            "Manuale USB 2016, 080804, larghezze A4 e Letter",
            210, 216, "Modulo continuo o fogli singoli", false,
            DesktopUsbManual, true, false),
        new("viewplus-cub-jr-usb", "ViewPlus Cub Jr. USB",
            "Manuale USB 2016, 040802, larghezze A4 e Letter",
            210, 216, "Modulo continuo o fogli singoli", false,
            DesktopUsbManual, true, false),
        new("viewplus-elite-inkconnect", "ViewPlus Elite con InkConnect",
            "Scheda InkConnect, consegna solo rilievo",
            101.6, 304.8, "Modulo continuo", false,
            InkConnectSheet, false, true),
        new("viewplus-premier-inkconnect", "ViewPlus Premier con InkConnect",
            "Scheda InkConnect, consegna solo rilievo",
            101.6, 304.8, "Modulo continuo", false,
            InkConnectSheet, false, true),
        new("irie-braillebuddy", "IRIE Braille Buddy",
            "Scheda IRIE-AT e Tiger Software Suite",
            77, 216, "Modulo continuo o fogli singoli", false,
            "https://irie-at.com/product/irie-braille-buddy/", false, false),
        new("irie-brailletrac-120", "IRIE BrailleTrac 120",
            "Scheda IRIE-AT e Tiger Software Suite",
            176, 292, "Modulo continuo", true,
            "https://irie-at.com/product/brailletrac-120/", false, false),
        new("irie-braillesheet-120", "IRIE BrailleSheet 120",
            "Scheda IRIE-AT e Tiger Software Suite",
            176, 292, "Fogli singoli", true,
            "https://irie-at.com/product/braillesheet-120/", false, false),
        new("aph-pixblaster-tiger", "APH PixBlaster",
            "Guida del produttore e Tiger Software Suite",
            176, 305, "Modulo continuo", true,
            "https://www.aph.org/product/pixblaster/", false, false),
        new("aph-pageblaster-brf", "APH PageBlaster via rete o BrailleBlaster",
            "Manuale APH 1-08075-00",
            101.6, 317.5, "Modulo continuo a trattore", true,
            "https://media.aph.org/app/uploads/2020/07/PageBlaster-User-Guide-accessible.pdf",
            false, false, UsesBrailleBlaster: true, MaximumHeightMm: 609.6),
        new(IndexMonoLiteId, "Index MonoLite tramite BRF",
            "Index MonoLite tipo 1367, firmware 3",
            50, 219, "Fogli singoli", false, IndexMonoLiteManual,
            false, false, MaximumHeightMm: 590,
            MinimumHeightMm: 80),
        new("index-basic-d-v5-file", "Index Basic-D V5 via BrailleApp o USB",
            "Manuale Index V5, febbraio 2020", 89, 325, "Modulo continuo", true,
            IndexV5ManualUrl, false, false,
            IndexGeometryId: "index-basic-d-v5"),
        new("index-everest-d-v5-file", "Index Everest-D V5 via BrailleApp o USB",
            "Manuale Index V5, febbraio 2020", 130, 297,
            "Fogli singoli", true, IndexV5ManualUrl, false, false,
            IndexGeometryId: "index-everest-d-v5"),
        new("index-braillebox-v5-file", "Index BrailleBox V5 via BrailleApp o USB",
            "Manuale Index V5, febbraio 2020", 210, 297,
            "Fogli singoli con formati fissi", true, IndexV5ManualUrl, false, false,
            IndexGeometryId: "index-braillebox-v5"),
        new("index-fanfold-d-v5-file", "Index FanFold-D V5 via BrailleApp o USB",
            "Manuale Index V5, febbraio 2020", 127, 325.12, "Modulo continuo", true,
            IndexV5ManualUrl, false, false,
            IndexGeometryId: "index-fanfold-d-v5"),
        new(IndexFanFoldPlusFileId, "Index FanFold+ V5 tramite file BRF",
            "Index FanFold+ tipo 1366, firmware 3",
            127, 325.12, "Modulo continuo a trattori", true,
            "https://indexbraille.com/product/fanfold-plus/", false, false,
            MinimumHeightMm: 203.2, MaximumHeightMm: 304.8),
        new("viewplus-tiger-advantage", "ViewPlus Tiger Advantage",
            "Tiger Designer 7, flusso per Tiger da 20 DPI",
            292.1, 292.1, "Modulo continuo 11,5 × 11 pollici", false,
            TigerLegacyManual, false, false,
            MaximumHeightMm: 279.4,
            UsesLegacyTigerStock: true),
        new("viewplus-tiger-pro", "ViewPlus Tiger Pro (Professional)",
            "Tiger Designer 7, flusso per Tiger da 20 DPI",
            292.1, 292.1, "Modulo continuo 11,5 × 11 pollici", false,
            TigerLegacyManual, false, false,
            MaximumHeightMm: 279.4,
            UsesLegacyTigerStock: true),
        new("viewplus-tiger-pro-ink", "ViewPlus Tiger Pro Ink",
            "Tiger Designer 7, modalità solo rilievo",
            292.1, 292.1, "Modulo continuo 11,5 × 11 pollici", false,
            TigerLegacyManual, false, true,
            MaximumHeightMm: 279.4,
            UsesLegacyTigerStock: true),
        new("once-bax10-pef", "ONCE/Thiel Bax 10 via EBrai",
            "Profilo EBrai 2.7", 215.9, 292.1, OncePaperDescription, true,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Thiel_Bax_10.htm",
            false, false,
            UsesOncePef: true),
        new("once-beta-x3-pef", "ONCE/Thiel Beta X3 via EBrai",
            "Profilo EBrai 2.7", 215.9, 292.1,
            OncePaperDescription, false, "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Thiel_Beta_X3.htm",
            false, false,
            UsesOncePef: true),
        new("once-impacto600-pef", "ONCE/Thiel Impacto 600 via EBrai",
            "Profilo EBrai 2.7", 215.9, 292.1,
            OncePaperDescription, true, "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Thiel_Impacto_600.htm",
            false, false,
            UsesOncePef: true),
        new("once-impacto-texto-pef", "ONCE Impacto Texto via EBrai",
            "Profilo EBrai 2.7", 215.9, 292.1,
            OncePaperDescription, true,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Thiel_Texto.htm",
            false, false,
            UsesOncePef: true),
        new("once-impacto-advanced-pef", "ONCE/Thiel Impacto Advanced via EBrai",
            "Profilo EBrai 2.7", 215.9, 292.1,
            OncePaperDescription, true, "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Thiel_Impacto_Advanced.htm",
            false, false,
            UsesOncePef: true),
        new("electronic-brailler-cosmo-dbt", "eBrailler Cosmo via BRF e Duxbury", "Manuale Cosmo 1.6",
            215.9, 215.9, "Foglio Letter singolo, caricamento manuale", false,
            "https://www.duxburysystems.com/documentation/cosmo/cosmo.htm",
            false, false, DuxburyModel: "eBrailler Cosmo",
            DuxburyStock: new EmbosserPaperSize(215.9, 279.4, 30, 22)),
        new("harpo-mountbatten-tutor-dbt", "Harpo Mountbatten Brailler Tutor via BRF e Duxbury", "Manuale Tutor 1.1",
            215.9, 215.9, "Fogli Letter singoli", false,
            "https://mountbattenbrailler.com/Docs/userguides/MBTutorUserManual.pdf",
            false, false, DuxburyModel: "Quantum Mountbatten",
            DuxburyStock: new EmbosserPaperSize(215.9, 279.4, 30, 22)),
        new("tactplus-easytactix-dbt", "TactPlus EasyTactix via BRF e Duxbury",
            "TactPlus, driver Windows EasyTactix", 210, 210,
            "Fogli termici A4 verticali", false,
            "https://www.tactplusprinter.com/printer-specifications",
            false, false, DuxburyModel: "TactPlus EasyTactix",
            DuxburyStock: new EmbosserPaperSize(210, 297, 30, 22)),
        new("atc-dot-and-print-dbt", "ATC Dot & Print via BRF e Duxbury",
            "Profilo DBT ATC Dot & Print", 292.1, 292.1,
            "Carta da 11,5 × 11 pollici, modalità solo Braille", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/ATC_Dot_a_Print.htm",
            false, false, DuxburyModel: "ATC Dot & Print",
            DuxburyStock: new EmbosserPaperSize(292.1, 279.4, 40, 20)),
        new("braillo-30-dbt", "Braillo 30 via BRF e Duxbury", "Profilo DBT Braillo 30",
            292.1, 292.1, "Carta da 11,5 × 11 pollici", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/braillo_30.htm",
            false, false, DuxburyModel: "Braillo 30",
            DuxburyStock: new EmbosserPaperSize(292.1, 279.4, 40, 25)),
        new("braillo-40-50-dbt", "Braillo 40/50 via BRF e Duxbury", "Profilo DBT Braillo 40/50",
            292.1, 292.1, "Carta da 11,5 × 11 pollici", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/braillo_40_50.htm",
            false, false, DuxburyModel: "Braillo 40/50",
            DuxburyStock: new EmbosserPaperSize(292.1, 279.4, 40, 25)),
        new("interpoint-elekul-03-dbt", "Interpoint Elekul 03 via BRF e Duxbury",
            "Profilo DBT Interpoint NV Elekul 03", 292.1, 292.1,
            "Carta da 11,5 × 11 pollici, seriale RS-232", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Interpoint_NV_Elekul_03.htm",
            false, false, DuxburyModel: "Interpoint NV Elekul 03",
            DuxburyStock: new EmbosserPaperSize(292.1, 279.4, 40, 25)),
        new("enabling-romeo-attache-2-dbt",
            "Enabling Romeo Attaché seconda edizione via BRF e Duxbury",
            "Profilo DBT Romeo Attache (2nd Edition)", 215.9, 215.9,
            "Letter a modulo continuo, solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Romeo_Attache_2nd_Edition.htm",
            false, false, DuxburyModel: "Enabling Romeo Attache (2nd Edition)",
            DuxburyStock: new EmbosserPaperSize(215.9, 279.4, 30, 25)),
        new("enabling-romeo-attache-pro-2-dbt",
            "Enabling Romeo Attaché Pro seconda edizione via BRF e Duxbury",
            "Profilo DBT Romeo Attache Pro (2nd Edition)", 215.9, 215.9,
            "Letter a modulo continuo, solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Romeo_Attache_Pro_2nd_Edition.htm",
            false, false, DuxburyModel: "Enabling Romeo Attache Pro (2nd Edition)",
            DuxburyStock: new EmbosserPaperSize(215.9, 279.4, 30, 25)),
        new("enabling-ped-30-dbt", "Enabling PED-30, lastra regolare via BRF e Duxbury",
            "Profilo DBT Enabling PED-30", 292.1, 292.1,
            "Lastra regolare da 11,5 × 11 pollici, solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_PED-30.htm",
            false, false, DuxburyModel: "Enabling PED-30",
            DuxburyStock: new EmbosserPaperSize(292.1, 279.4, 40, 25)),
        new("enabling-romeo-pro-le-narrow-dbt",
            "Enabling Romeo Pro LE Narrow, etichette via BRF e Duxbury",
            "Profilo DBT Romeo Pro LE Narrow", 279.4, 279.4,
            "Supporto largo 11 pollici, etichette alte 3,5 pollici", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Romeo_Pro_LE_Narrow.htm",
            false, false, DuxburyModel: "Enabling Romeo Pro LE Narrow",
            DuxburyStock: new EmbosserPaperSize(279.4, 88.9, 24, 8)),
        new("enabling-romeo-pro-le-wide-dbt",
            "Enabling Romeo Pro LE Wide, etichette via BRF e Duxbury",
            "Profilo DBT Romeo Pro LE Wide", 279.4, 279.4,
            "Supporto largo 11 pollici, etichette alte 3,5 pollici", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_Romeo_Pro_LE_Wide.htm",
            false, false, DuxburyModel: "Enabling Romeo Pro LE Wide",
            DuxburyStock: new EmbosserPaperSize(279.4, 88.9, 40, 8)),
        new("nippon-gemini-small-spacing-dbt",
            "Nippon Gemini, interlinea ridotta via BRF e Duxbury",
            "Profilo DBT Gemini small spacing", 254, 254,
            "Modulo continuo da 10 × 11 pollici, solo Braille e solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Nippon_Gemini_small_spacing.htm",
            false, false, DuxburyModel: "Nippon Gemini (small spacing)",
            DuxburyStock: new EmbosserPaperSize(254, 279.4, 32, 24)),
        new("nippon-bmp-320-dbt",
            "Nippon Telesoft BMP-320 via BRF e Duxbury",
            "Profilo DBT BMP-320", 215.9, 215.9,
            "Supporto da 8,5 × 10 pollici, solo Braille e solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Nippon_Telesoft_BMP-320.htm",
            false, false, DuxburyModel: "Nippon Telesoft BMP-320",
            DuxburyStock: new EmbosserPaperSize(215.9, 254, 32, 20)),
        new("nippon-bpw-32-dbt",
            "Nippon Telesoft BPW-32 via BRF e Duxbury",
            "Profilo DBT BPW-32", 215.9, 215.9,
            "Supporto da 8,5 × 10 pollici, solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Nippon_Telesoft_BPW-32.htm",
            false, false, DuxburyModel: "Nippon Telesoft BPW-32",
            DuxburyStock: new EmbosserPaperSize(215.9, 254, 32, 20)),
        new("nippon-gemini-dbt", "Nippon Telesoft Gemini via BRF e Duxbury",
            "Profilo DBT Gemini", 254, 254,
            "Modulo continuo da 10 × 11 pollici, solo Braille e solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Nippon_Telesoft_Gemini.htm",
            false, false, DuxburyModel: "Nippon Telesoft Gemini",
            DuxburyStock: new EmbosserPaperSize(254, 279.4, 32, 20)),
        new("nippon-super-gemini-dbt", "Nippon Telesoft Super Gemini via BRF e Duxbury",
            "Profilo DBT Super Gemini", 254, 254,
            "Modulo continuo da 10 × 11 pollici, interlinea standard, solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Nippon_Telesoft_Super_Gemini.htm",
            false, false, DuxburyModel: "Nippon Telesoft Super Gemini",
            DuxburyStock: new EmbosserPaperSize(254, 279.4, 32, 20)),
        new("nippon-dog-pro-dbt",
            "Nippon Telesoft DOG-Pro / Gemini Super2 via BRF e Duxbury",
            "Profilo DBT DOG-Pro / Gemini Super2", 254, 254,
            "Modulo continuo da 10 × 11 pollici, solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Nippon_Telesoft_dog-pro.htm",
            false, false, DuxburyModel: "Nippon Telesoft DOG-Pro / Gemini Super2",
            DuxburyStock: new EmbosserPaperSize(254, 279.4, 32, 20)),
        new("nippon-tp-32-dbt",
            "Nippon Telesoft TP-32 via BRF e Duxbury",
            "Profilo DBT TP-32", 215.9, 215.9,
            "Supporto da 8,5 × 10 pollici, solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Nippon_Telesoft_TP-32.htm",
            false, false, DuxburyModel: "Nippon Telesoft TP-32",
            DuxburyStock: new EmbosserPaperSize(215.9, 254, 32, 20)),
        new("nippon-super-gemini-small-spacing-dbt",
            "Nippon Super Gemini, interlinea ridotta via BRF e Duxbury",
            "Profilo DBT Super Gemini small spacing", 254, 254,
            "Modulo continuo da 10 × 11 pollici, solo Braille e solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.7/Content/embossers_and_embossing/Embossers_elt_info/Nippon_Super_Gemini_small_spacing.htm",
            false, false, DuxburyModel: "Nippon Super Gemini (small spacing)",
            DuxburyStock: new EmbosserPaperSize(254, 279.4, 32, 24)),
        new("triformations-personal-brailler-dbt",
            "Triformations Personal Brailler via BRF e Duxbury",
            "Profilo DBT Personal Brailler", 215.9, 215.9,
            "Letter continuo, solo fronte, seriale", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Triformations_Personal_Brailler.htm",
            false, false, DuxburyModel: "Triformation Personal Brailler",
            DuxburyStock: new EmbosserPaperSize(215.9, 279.4, 32, 25)),
        new("triformations-ted-600-dbt",
            "Triformations TED-600 via BRF e Duxbury",
            "Profilo DBT TED-600", 292.1, 292.1,
            "Modulo da 11,5 × 11 pollici, consegna solo fronte, seriale", false,
            "https://www.duxburysystems.com/documentation/dbtmac12.5/Content/embossers_and_embossing/embossers_elt_info/triformations_ted-600.htm",
            false, false, DuxburyModel: "Triformation TED-600",
            DuxburyStock: new EmbosserPaperSize(292.1, 279.4, 40, 25)),
        new("jtr-esa300-pro-dbt",
            "JTR ESA-300 Pro via BRF e Duxbury",
            "Profilo DBT ESA-300 Pro", 254, 254,
            "Modulo da 10 × 11 pollici, solo fronte, seriale", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/JTR_Corporation_ESA-300_Pro.htm",
            false, false, DuxburyModel: "JTR Corporation ESA-300 Pro",
            DuxburyStock: new EmbosserPaperSize(254, 279.4, 38, 24)),
        new("jtr-esa600-pro-dbt",
            "JTR ESA-600 Pro via BRF e Duxbury",
            "Profilo DBT ESA-600 Pro", 254, 254,
            "Modulo da 10 × 11 pollici, consegna solo fronte, seriale", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/JTR_Corporation_ESA-600_Pro.htm",
            false, false, DuxburyModel: "JTR Corporation ESA-600 Pro",
            DuxburyStock: new EmbosserPaperSize(254, 279.4, 38, 24)),
        new("pulse-data-paragon-dbt",
            "Pulse Data Paragon via BRF e Duxbury",
            "Profilo DBT Pulse Data Paragon", 292.1, 292.1,
            "Modulo da 11,5 × 11 pollici, solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Pulse_Data_Paragon.htm",
            false, false, DuxburyModel: "Pulse Data Paragon",
            DuxburyStock: new EmbosserPaperSize(292.1, 279.4, 40, 25)),
        new("resus-dbt", "RESUS via BRF e Duxbury", "Profilo DBT RESUS", 292.1, 292.1,
            "Modulo da 11,5 × 11 pollici, consegna solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/RESUS.htm",
            false, false, DuxburyModel: "RESUS",
            DuxburyStock: new EmbosserPaperSize(292.1, 279.4, 40, 25)),
        new("freedom-scientific-versapoint-dbt",
            "TeleSensory VersaPoint originale via BRF e Duxbury",
            "Profilo DBT Freedom Scientific VersaPoint", 215.9, 215.9,
            "Modulo continuo Letter, solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Freedom_Scientific_VersaPoint.htm",
            false, false, DuxburyModel: "Freedom Scientific VersaPoint",
            DuxburyStock: new EmbosserPaperSize(215.9, 279.4, 32, 25)),
        new("interpoint-elekul-55-dbt",
            "Interpoint Elekul 55 via BRF, Duxbury e Print55",
            "Profilo DBT Interpoint NV Elekul 55", 292.1, 292.1,
            "Pagine singole da 11,5 × 11 pollici da bobina, solo fronte", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Interpoint_NV_Elekul_55.htm",
            false, false, DuxburyModel: "Interpoint NV Elekul 55",
            DuxburyStock: new EmbosserPaperSize(292.1, 279.4, 40, 25)),
        new("jtr-esa2000-dbt", "JTR ESA-2000 via BRF e Duxbury", "Profilo DBT ESA-2000",
            254, 254, "Modulo da 10 × 11 pollici, consegna solo fronte, seriale", false,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/JTR_Corporation_ESA-2000.htm",
            false, false, DuxburyModel: "JTR Corporation ESA-2000",
            DuxburyStock: new EmbosserPaperSize(254, 279.4, 38, 24)),
        new("jtr-esa919-dbt",
            "JTR ESA-919, coppie fronte e retro via BRF e Duxbury",
            "Profilo DBT ESA-919, manuale JTR",
            203.2, 203.2, "Modulo fisico da 8 × 10 pollici, seriale e fronte e retro", true,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/JTR_Corporation_ESA-919.htm",
            false, false, DuxburyModel: "JTR Corporation ESA-919",
            DuxburyStock: new EmbosserPaperSize(203.2, 254, 30, 17),
            DuxburySheetPages: 2),
        new("braillo-440-sf-dbt",
            "Braillo 440 SF, fascicolo via BRF e Duxbury",
            "Profilo DBT Braillo 440 SF, DoublePage",
            292.1, 292.1, "Facciata 11,5 × 11 pollici; foglio fisico 23 × 11 pollici", true,
            "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/braillo_440_SF.htm",
            false, false, DuxburyModel: "Braillo 440 SF",
            DuxburyStock: new EmbosserPaperSize(292.1, 279.4, 40, 25),
            DuxburySheetPages: 4),
        new("harpo-mountbatten-whisperer-writer-dbt",
            "Harpo Mountbatten Braille Whisperer Writer via BRF e Duxbury",
            "Guida Harpo per i modelli classici", 215.9, 215.9,
            "Un foglio Letter caricato manualmente, solo fronte", false,
            "https://mountbattenbrailler.com/legary-mbs/",
            false, false, DuxburyModel: "Quantum Mountbatten",
            DuxburyStock: new EmbosserPaperSize(215.9, 279.4, 30, 22),
            ConsecutiveLines: true),
        new("harpo-mountbatten-learning-system-dbt",
            "Harpo Mountbatten Learning System via BRF e Duxbury",
            "Manuale MB-LS v2", 215.9, 215.9,
            "Un foglio Letter caricato manualmente, solo fronte", false,
            "https://www.humanware.com/wp-content/uploads/2024/11/Mountbatten-LS-User-Guide-v2.0.pdf",
            false, false, DuxburyModel: "Quantum Mountbatten",
            DuxburyStock: new EmbosserPaperSize(215.9, 279.4, 30, 22),
            ConsecutiveLines: true),
        new("harpo-mountbatten-learning-system-mbcomm",
            "Harpo Mountbatten Learning System via MB-Comm",
            "Manuale Harpo MB-LS v2, sezioni 39–40, 58–59 e 104–105",
            215.9, 215.9, "Un foglio Letter caricato manualmente, solo fronte", false,
            MountbattenLearningManual, false, false,
            ConsecutiveLines: true,
            MbCommStock: new EmbosserPaperSize(215.9, 279.4, 30, 22)),
        new(NipponBmp320CId,
            "Nippon Telesoft BMP-320C via BRL",
            "BMP-320C, profilo MBDE su carta ordinaria",
            203.2, 203.2, "Modulo continuo forato di carta ordinaria da 8 × 10 pollici", false,
            "https://www.nippontelesoft.com/faq/q_pri_003.html",
            false, false, ConsecutiveLines: true,
            NipponBrlStock: new EmbosserPaperSize(203.2, 254, 32, 18)),
        new("nippon-dog-multi-super-v2-brl",
            "Nippon DOG-Multi Super V2 via BRL",
            "Manuale Nippon gennaio 2024",
            279.4, 279.4, "Modulo continuo da 11 × 11,5 pollici", false,
            NipponDogSeriesManual, false, true,
            NipponBrlStock: new EmbosserPaperSize(279.4, 292.1, 32, 22),
            ConsecutiveLines: true),
        new("nippon-dog-multi-adf-brl",
            "Nippon DOG-Multi ADF via BRL",
            "Multi Braille Document Editor e scheda ADF",
            210, 210, "Alimentatore per fogli singoli A4", false,
            "https://www.nippontelesoft.com/menu_eng/pri_004.html",
            false, true,
            NipponBrlStock: new EmbosserPaperSize(210, 297, 30, 20),
            ConsecutiveLines: true),
        new("nippon-dog-basic32-plus-8-brl",
            "Nippon DOG-Basic32 Plus via BRL, modulo 8 × 10 pollici",
            "DOG-Basic32+, manuale novembre 2002, capitoli 1 e 8",
            203.2, 203.2, "Modulo continuo con fori su entrambi i lati, 8 × 10 pollici", false,
            NipponBasicPlusManual, false, false,
            NipponBrlStock: new EmbosserPaperSize(203.2, 254, 32, 22),
            ConsecutiveLines: true),
        new("nippon-dog-basic32-plus-10-brl",
            "Nippon DOG-Basic32 Plus via BRL, modulo 10 × 11 pollici",
            "DOG-Basic32+, manuale novembre 2002, capitoli 1 e 8",
            254, 254, "Modulo continuo con fori su entrambi i lati, 10 × 11 pollici", false,
            NipponBasicPlusManual, false, false,
            NipponBrlStock: new EmbosserPaperSize(254, 279.4, 32, 24),
            ConsecutiveLines: true),
        new("nippon-dog-basic32-v2-brl",
            "Nippon DOG-Basic32 V2 via BRL",
            "Manuale Nippon gennaio 2024",
            279.4, 279.4, "Modulo continuo da 11 × 11,5 pollici", false,
            NipponDogSeriesManual, false, true,
            NipponBrlStock: new EmbosserPaperSize(279.4, 292.1, 32, 22),
            ConsecutiveLines: true),
        new("nippon-dog-pro32w-brl",
            "Nippon DOG-Pro32W via BRL",
            "Manuale Nippon DOG-Pro32W",
            254, 254, "Modulo continuo da 10 × 11 pollici", false,
            "https://www.nippontelesoft.com/pdffile/DOGP_manual.pdf", false, true,
            NipponBrlStock: new EmbosserPaperSize(254, 279.4, 32, 22),
            ConsecutiveLines: true),
        new("tactplus-easytactix-thermal-png",
            "TactPlus EasyTactix via PNG termico", "Driver EasyTactix, manuale TactPlus",
            210, 210, "A4 termica originale TactPlus, solo fronte", false,
            TactPlusThermalWorkflow, false, false,
            ThermalPngStock: new EmbosserPaperSize(210, 297, 30, 22)),
        new("zychem-swell-form-thermal-png",
            "Zychem Swell Form via PNG su carta a microcapsule",
            "Swell Touch, sviluppo termico manuale",
            210, 210, "A4 Swell Touch, solo fronte", false,
            SwellFormWorkflow, false, false,
            ThermalPngStock: new EmbosserPaperSize(210, 297, 30, 22)),
        new("zychem-swell-form-pro-thermal-png",
            "Zychem Swell Form Pro via PNG su carta a microcapsule",
            "Swell Touch, sviluppo termico a nastro",
            210, 210, "A4 Swell Touch, solo fronte", false,
            SwellFormProWorkflow, false, false,
            ThermalPngStock: new EmbosserPaperSize(210, 297, 30, 22)),
        new("humanware-piaf-thermal-png",
            "HumanWare PIAF via PNG su carta a microcapsule",
            "Pictures in a Flash, sviluppo termico manuale",
            215.9, 215.9,
            "Letter Tangible Magic o carta a microcapsule prevista dal manuale, solo fronte", false,
            PiafWorkflow, false, false,
            ThermalPngStock: new EmbosserPaperSize(215.9, 279.4, 30, 22)),
        new("repro-tronics-tie-thermal-png",
            "Repro-Tronics Tactile Image Enhancer via PNG",
            "Flexi-Paper, sviluppo termico manuale",
            215.9, 215.9, "Letter Flexi-Paper, solo fronte", false,
            ReproTronicsWorkflow, false, false,
            ThermalPngStock: new EmbosserPaperSize(215.9, 279.4, 30, 22)),
        new("konicaminolta-ymt-a3-thermal-png",
            "Konica Minolta PartnerVision bizhub 360 e YMT-A3 via PNG",
            "Sistema 立体コピー, scheda Konica Minolta",
            210, 210, KonicaMinoltaCapsulePaper, false,
            KonicaMinoltaWorkflow, false, false,
            ThermalPngStock: new EmbosserPaperSize(210, 297, 30, 22)),
        new("konicaminolta-361-thermal-png",
            "Konica Minolta PartnerVision bizhub 361 e YMT-A3E via PNG",
            "Scheda Konica Minolta", 210, 210, KonicaMinoltaCapsulePaper, false,
            "https://www.konicaminolta.jp/business/products/copiers/partner/bizhub_361/pdf/partner_vision_361.pdf",
            false, false,
            ThermalPngStock: new EmbosserPaperSize(210, 297, 30, 22)),
        new("konicaminolta-c224e-thermal-png",
            "Konica Minolta PartnerVision bizhub C224e e YMT-A3E via PNG",
            "Scheda Konica Minolta", 210, 210, KonicaMinoltaCapsulePaper, false,
            "https://www.konicaminolta.jp/business/products/copiers/partner/bizhub_c224e/spec.html",
            false, false,
            ThermalPngStock: new EmbosserPaperSize(210, 297, 30, 22)),
        new("konicaminolta-c250i-thermal-png",
            "Konica Minolta PartnerVision bizhub C250 i e YMT-A3E via PNG",
            "Scheda Konica Minolta", 210, 210, KonicaMinoltaCapsulePaper, false,
            "https://www.konicaminolta.jp/business/products/copiers/partner/bizhub_c250i/index.html",
            false, false,
            ThermalPngStock: new EmbosserPaperSize(210, 297, 30, 22)),
        new("jtr-esa600g-bes",
            "JTR ESA600G tramite BES, modulo 8 × 10 pollici",
            "BES 7 o successivo e specifiche ESA600G, griglia standard",
            203.2, 203.2, "Modulo continuo 8 × 10 pollici", true,
            "https://www.mhlw.go.jp/bunya/shougaihoken/cyousajigyou/jiritsushienkiki/H23/S20/20report.pdf",
            false, false, MaximumHeightMm: 254, MinimumHeightMm: 254)
        {
            BesStock = new EmbosserPaperSize(203.2, 254, 32, 18)
        },
        new("jtr-esa600g-bes-40",
            "JTR ESA600G tramite BES, modulo 10 × 11 pollici",
            "BES 7 o successivo, layout a 40 celle della ESA600G",
            254, 254, "Modulo continuo 10 × 11 pollici", true,
            "https://ttools.co.jp/news/2020/20200915.html",
            false, false, MaximumHeightMm: 279.4, MinimumHeightMm: 279.4)
        {
            BesStock = new EmbosserPaperSize(254, 279.4, 40, 20)
        },
        new("jtr-esa300x2-bes",
            "JTR ESA300x2 tramite BES",
            "Techno Tools BES e manuale JTR ESA300x2, capitolo 3",
            203.2, 203.2, "Modulo continuo 8 × 10 pollici", true,
            "https://www.jtr-tenji.co.jp/products/ESA300X2/300X2.pdf",
            false, false, MaximumHeightMm: 254, MinimumHeightMm: 254)
        {
            BesStock = new EmbosserPaperSize(203.2, 254, 32, 18)
        },
        new("jtr-esa2000l-bes",
            "JTR ESA2000L tramite BES",
            "BES e specifiche della Japan Braille Promotion Association",
            254, 254, "Modulo continuo 10 × 11 pollici per punti grandi", true,
            "https://tenjifukyu.jp/activity/l-size/",
            false, false, MaximumHeightMm: 279.4, MinimumHeightMm: 279.4)
        {
            BesStock = new EmbosserPaperSize(254, 279.4, 32, 18)
        },
        new("jtr-new-esa721-bes",
            "JTR New ESA721 tramite BES",
            "BES, profilo New ESA721 e modulo standard giapponese",
            203.2, 203.2, "Modulo continuo 8 × 10 pollici, fronte e retro in due passaggi", true,
            "https://ttools.co.jp/product/eyes/BES/index.html",
            false, false, MaximumHeightMm: 254, MinimumHeightMm: 254)
        {
            BesStock = new EmbosserPaperSize(203.2, 254, 32, 18)
        },
        new(ElotypeRtfcId, "Blista Brailletec Elotype 5 via RTFC 10",
            "Manuale Elotype 5, sezioni 5 e 6",
            210, 210, "Foglio A4 singolo, inserito a sinistra", false,
            "https://brailletec.de/wp-content/uploads/2026/03/Elotype5Handbuch2019.pdf",
            false, false, MaximumHeightMm: 297, MinimumHeightMm: 297)
        {
            RtfcStock = new EmbosserPaperSize(210, 297, 30, 27)
        },
        new("konicaminolta-c251i-thermal-png",
            "Konica Minolta PartnerVision bizhub C251 i e YMT-A3F via PNG",
            "Scheda Konica Minolta", 210, 210, KonicaMinoltaCapsulePaper, false,
            "https://www.konicaminolta.jp/business/products/copiers/partner/bizhub_c251i/spec.html",
            false, false,
            ThermalPngStock: new EmbosserPaperSize(210, 297, 30, 22))
    ];

    /// <summary>
    /// 64 uppercase hex characters from Hex over the serialized identity object; the same inputs
    /// and catalog give the same Id, which is one of the two values RequireCurrent compares.
    /// </summary>
    public string Id { get; }
    /// <summary>
    /// Taken from the prepared job and printed in the instructions as the hash of Documento.brf;
    /// for NipponBrlStock models it also stands for Documento.brl, which holds the same bytes.
    /// </summary>
    public string Sha256 { get; }
    /// <summary>
    /// Taken from the prepared job; TaggedAsPef also embeds it in the PEF identifier, after the
    /// urn:sha256 prefix.
    /// </summary>
    public string DocumentSha256 { get; }
    /// <summary>
    /// Instructions text built once in the constructor, written to ISTRUZIONI.txt and embedded as
    /// the report's instructions field.
    /// </summary>
    public string Instructions { get; }
    /// <summary>
    /// The catalog entry whose Id equals the profile's ModelId; ZipBytes reads its NipponBrlStock
    /// to decide whether to add the extra .brl copy.
    /// </summary>
    public EmbosserFileModel Model { get; }
    /// <summary>
    /// The profile given to Prepare; its paper size, grid and duplex flag fill the instructions
    /// header, and it is serialized into both the Id and the report.
    /// </summary>
    public EmbosserDeviceProfile Target { get; }
    /// <summary>
    /// Length of the BRF payload; this is the size printed for Documento.brf and the last fallback
    /// of entryBytes in the report.
    /// </summary>
    public int ByteCount => payload.Length;
    /// <summary>
    /// The arrays are copied on each access so callers cannot change the bytes behind Sha256 and
    /// the report.
    /// </summary>
    public byte[] Bytes => (byte[])payload.Clone();
    /// <summary>
    /// Null unless the model sets UsesOncePef; otherwise a new copy of the reread PEF on each
    /// access, like Bytes.
    /// </summary>
    public byte[]? OncePefBytes => pef is null ? null : (byte[])pef.Clone();

    /// <summary>
    /// Prepare calls this constructor after every catalog check has passed. It derives the extra
    /// files first, because entry, Id and the instructions all read them, then builds the texts,
    /// and finally the report, which embeds Instructions and so has to come last. oncePef is
    /// expected to be verified already; the constructor does not check it again.
    /// </summary>
    EmbosserBrfHandoff(
        PreparedBraillePrintJob export,
        EmbosserDeviceProfile target,
        EmbosserFileModel model,
        byte[]? oncePef,
        PaginatedBraille document)
    {
        // Prepare has already run these bytes through PreparedBraillePrintJob.Prepare, so no
        // further check is made on them here.
        payload = export.Bytes;
        // Sha256 and DocumentSha256 are taken from the job rather than recomputed, so they
        // describe the bytes and plan the job validated.
        Sha256 = export.Sha256;
        DocumentSha256 = export.DocumentSha256;
        pef = oncePef;
        // Computed once and reused for the Id, the extra-file line, entrySha256 and the report, so
        // all four show the same value; without a PEF it stays null and the Id serializes it as
        // null.
        var pefSha256 = pef is null ? null : Hex(pef);
        Target = target;
        // Model and Target are serialized into the Id and the report, so any property of either
        // record, even one shown nowhere in the instructions, affects the identity.
        Model = model;
        // Index V5 geometry models and FanFold+ are reported as using the Index manual. MonoLite
        // is tracked as a separate flag.
        var fileSetUsesIndexManual = model.IndexGeometryId is not null ||
                                     model.Id == IndexFanFoldPlusFileId;
        // True only for IndexMonoLiteId; with fileSetUsesIndexManual it sets
        // directTransmissionSupported in the report, which is therefore true for this model,
        // IndexFanFoldPlusFileId and every IndexGeometryId model.
        var monoLiteUsesIndexManual = model.Id == IndexMonoLiteId;
        // Used by the verification note, the consignment label and the report kind, where it is
        // tested before NipponBrlStock; the procedure and device settings switches use the
        // DuxburyModel pattern instead.
        var fileSetUsesDuxbury = model.DuxburyModel is not null;
        // Prepare admits this stock only with exactly one plan page, so the payload text handled
        // here stands for that single page.
        if (model.MbCommStock is not null)
        {
            // MB-Comm receives a single page as ASCII text. Rows are split on CRLF and trailing
            // spaces are dropped so that blank areas at the end of a line are not sent.
            var lines = System.Text.Encoding.ASCII.GetString(payload)
                .Split("\r\n", StringSplitOptions.None)
                .Select(static line => line.TrimEnd(' '))
                .ToArray();
            // Only trailing blank rows are cut. Blank rows between content rows stay so the
            // vertical layout is kept.
            var lastContent = Array.FindLastIndex(lines, static line => line.Length > 0);
            // A page with no raised cell would produce an empty file, so it is refused instead of
            // being written.
            if (lastContent < 0) throw new BraillePreparationException(
                "La facciata per MB-Comm è vuota. Scegli una pagina con " +
                "almeno una cella in rilievo.");
            // Rows are joined with CRLF and no terminator follows the last kept row.
            mbCommText = System.Text.Encoding.ASCII.GetBytes(
                string.Join("\r\n", lines, 0, lastContent + 1));
        }
        // The file is built from document.Pages rather than from the payload, so it and the BRF
        // agree only because both come from the same plan.
        if (model.RtfcStock is not null)
        {
            // Disposed at the end of the branch, after ToArray; leaveOpen on the writer keeps it
            // readable once the writer itself has been disposed.
            using var rtfcStream = new MemoryStream();
            // RTFC reads this file as UTF-8 with a BOM. throwOnInvalidBytes makes an unpaired
            // surrogate in the cell text fail here instead of being replaced silently.
            using (var writer = new StreamWriter(rtfcStream, new System.Text.UTF8Encoding(
                encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true),
                leaveOpen: true))
            {
                // Example with two pages whose rows are a, b and c, d: the bytes are the BOM, a,
                // CRLF, b, form feed, c, CRLF, d, with nothing after d.
                for (var page = 0; page < document.Pages.Count; page++)
                {
                    // A form feed is written only between pages, never after the last one, and no
                    // CRLF comes before it.
                    if (page > 0) writer.Write('\f');
                    // Rows are written in stored order, blank rows included, so each page keeps
                    // its vertical layout; unlike the MbCommStock text, nothing trims trailing
                    // spaces here.
                    var rows = document.Pages[page].Rows;
                    for (var row = 0; row < rows.Count; row++)
                    {
                        // CRLF is written only between rows, so a page's last row is followed
                        // directly by the form feed or the end of the file.
                        if (row > 0) writer.Write("\r\n");
                        // Cells are written as stored in the plan, so the Unicode braille
                        // characters go straight into the file.
                        writer.Write(rows[row].Cells);
                    }
                }
            }

            // Read after the writer's using block has ended, because disposing the writer flushes
            // its buffered text and the BOM into the stream; reading earlier could return a short
            // or empty array.
            rtfcBrl = rtfcStream.ToArray();
        }
        // export.PageCount counts copies too, as the instructions header states, so copies also
        // have to pair into front and back sides for TaggedAsBase to accept them.
        if (model.BesStock is not null)
            besFile = TaggedAsBase(payload, export.PageCount, target);
        // These flags are reused by the entry, extra-file, verification, consignment and report
        // chains; isNipponBrl also turns off carriageReturnBetweenLines in the report.
        var isNipponBrl = model.NipponBrlStock is not null;
        // isThermal guards every read of thermalPages[0] in the later chains.
        var isThermal = model.ThermalPngStock is not null;
        var thermalStock = model.ThermalPngStock;
        // Each page becomes one PNG, named from a 1-based index padded to three digits
        // ("Braille-001.png"). The printed page number is stored separately because it can differ
        // from the file order.
        thermalPages = thermalStock is null ? [] : [.. document.Pages.Select((page, index) =>
        {
            // Each page is rendered against the model's ThermalPngStock, so the image size follows
            // the stock, which Prepare has already matched to the profile's paper within 0.5 mm.
            var png = global::BrailleColumnTablePreparation.PngDotRenderer.Png(page, thermalStock);
            // The twelfth page, for example, becomes Braille-012.png; Hex(png) hashes the rendered
            // bytes, and the Id and the report list these hashes in this same order.
            return (string.Create(CultureInfo.InvariantCulture, $"Braille-{index + 1:D3}.png"),
                page.Number, png, Hex(png));
        })];
        // The order of this chain sets which file the report names as the entry. It must match the
        // order used for the consignment label, the extra-file line and entrySha256 further down.
        var entry = besFile is not null ? "Documento.bse" :
                    rtfcBrl is not null ? "Documento.brl" :
                    mbCommText is not null ? "Pagina.txt" :
                    isThermal ? thermalPages[0].FileName :
                    pef is not null ? "Documento.pef" : isNipponBrl ?
                    "Documento.brl" : "Documento.brf";
        // The first matching pattern wins. Because BES and RTFC come before the Index and
        // ThermalPngStock checks, a model that sets more than one of these takes the earlier
        // workflow.
        var workflow = model switch
        {
            { BesStock: not null } => BesImportManual,
            { RtfcStock: not null } => RtfcPrint,
            { Id: IndexMonoLiteId or IndexFanFoldPlusFileId } => IndexFw3Formats,
            { IndexGeometryId: not null } => IndexV5ManualUrl,
            { MbCommStock: not null } => MountbattenLearningManual,
            { UsesBrailleBlaster: true } => PageBlasterFaq,
            { UsesTigerDesigner: true } => TigerDesignerManualUrl,
            { UsesOncePef: true } => OnceWorkflowUrl,
            { DuxburyModel: not null } => DuxburyBrfImportUrl,
            { NipponBrlStock: not null } => NipponBrlWorkflowUrl,
            { ThermalPngStock: not null } => model.ManualUrl,
            _ => WorkflowUrl
        };
        // The identity is a SHA-256 hash of the serialized model, profile, job id, workflow and
        // extra hashes. Any catalog change, including CatalogRevision, changes the Id, and
        // RequireCurrent depends on that.
        Id = Hex(JsonSerializer.SerializeToUtf8Bytes(new
        {
            catalogRevision = CatalogRevision,
            model,
            target,
            preparedJobId = export.Id,
            workflow,
            pefSha256,
            thermalPngSha256 = thermalPages.Select(static page => page.Hash)
        }));
        // Starts with a line feed so it forms its own line after the procedure text, and is empty
        // for models without SupportsTigerBox, leaving their instructions unchanged.
        var tigerBoxInstructions = model.SupportsTigerBox
            ? "\nSu Mac o Windows, se la stampante è collegata a un Tiger Box compatibile, " +
              "aprire la pagina Home del Tiger Box nella rete locale. Verificare il modello " +
              "visualizzato, selezionare Documento.brf nella sezione di scelta file per il " +
              "rilievo e controllare le impostazioni Legacy prima di confermare. Il file è " +
              "già tradotto e impaginato. Scegliere una sola copia e mantenere ordine e " +
              "griglia del piano. Procedura ViewPlus: " + TigerBoxManualUrl
            : "";
        // Starts with a space because it is appended straight after deviceSettings on the same
        // line; empty unless the model sets EmbossOnly.
        var embossOnlyInstructions = model.EmbossOnly
            ? " Impostare Solo rilievo (Emboss Only) nel driver: il pacchetto BRF " +
              "contiene solo le celle Braille."
            : "";
        // This nested conditional chooses a note for each Duxbury model id. It is used only in the
        // DuxburyModel branch of deviceSettings, and any other id falls through to the generic
        // check.
        var duxburyModelNote = model.Id == "electronic-brailler-cosmo-dbt"
            ? "Usare la porta Cosmo BrailleWriter del driver dedicato e caricare i fogli " +
              "singolarmente come da manuale."
            : model.Id == "harpo-mountbatten-tutor-dbt"
                ? "Per il Tutor, scegliere la porta USB virtuale a 115200 baud " +
                  "e controllo di flusso Nessuno, come indicato da Harpo."
            : model.Id == "tactplus-easytactix-dbt"
                ? "Selezionare il driver EasyTactix e usare esclusivamente " +
                  "carta termica A4 prescritta dal produttore."
                : model.Id == "atc-dot-and-print-dbt"
                    ? "Usare il modello Dot & Print in modalità solo Braille. " +
                      "Per il collegamento seriale, il profilo indica 19200 baud."
                    : model.Id is "braillo-30-dbt" or "braillo-40-50-dbt"
                        ? "Verificare formato, collegamento e tabella Braille " +
                          "residente sulle impostazioni del proprio modello."
            : model.Id == "interpoint-elekul-03-dbt"
                ? "Usare il profilo Elekul 03 con porta seriale a 4800 baud e " +
                  "controllo di flusso software. Far corrispondere " +
                  "l’impostazione di codifica del profilo alla modalità della stampante."
            : model.Id is "enabling-romeo-attache-2-dbt" or "enabling-romeo-attache-pro-2-dbt"
                ? "Selezionare la seconda edizione del modello esatto. " +
                  "Confermare la posizione di inizio modulo, la porta e la " +
                  "tabella nordamericana a sei punti."
            : model.Id == "enabling-ped-30-dbt"
                ? "In Duxbury selezionare la lastra regolare da 11,5 × 11 pollici " +
                  "e una sola facciata. Verificare il collegamento seriale e " +
                  "caricare ogni lastra alle richieste del programma. Se l’impianto " +
                  "usa la lastra con scostamento National Braille Press, serve " +
                  "una configurazione diversa."
            : model.Id is "enabling-romeo-pro-le-narrow-dbt" or "enabling-romeo-pro-le-wide-dbt"
                ? "Attivare la modalità etichette, selezionare il formato 3,50 " +
                  "pollici in Duxbury e regolare l’inizio modulo sul dispositivo. " +
                  "Misurare l’area utile effettiva dell’etichetta e usare una " +
                  "griglia che vi stia. Stampare una sola etichetta campione."
            : model.Id is "nippon-gemini-small-spacing-dbt" or "nippon-super-gemini-small-spacing-dbt"
                ? "Usare il profilo con interlinea ridotta per il modello " +
                  "esatto. Impostare solo Braille e una sola facciata, con il " +
                  "formato 10 × 11 pollici."
            : model.Id is "nippon-super-gemini-dbt" or "nippon-gemini-dbt" or "nippon-dog-pro-dbt"
                ? "Usare il profilo del modello effettivo e il modulo 10 × 11 pollici. " +
                  "Confermare solo Braille e una sola facciata. Su USB selezionare " +
                  "il driver o la porta virtuale prevista per la revisione."
            : model.Id is "nippon-bpw-32-dbt" or "nippon-bmp-320-dbt" or "nippon-tp-32-dbt"
                ? "Selezionare il modello esatto, confermare il supporto 8,5 × 10 pollici, " +
                  "la tabella a sei punti e la modalità solo fronte senza inchiostro."
            : model.Id == "triformations-personal-brailler-dbt"
                ? "Verificare il collegamento seriale del Personal Brailler, " +
                  "selezionare il modulo Letter e la tabella a sei punti."
            : model.Id == "triformations-ted-600-dbt"
                ? "Selezionare la porta seriale e il profilo TED-600. Per questo " +
                  "file disattivare il fronte e retro in Duxbury e sul dispositivo."
            : model.Id is "jtr-esa300-pro-dbt" or "jtr-esa600-pro-dbt"
                ? "Verificare la revisione Pro sulla targhetta, usare il " +
                  "collegamento seriale e selezionare il Braille nordamericano " +
                  "a sei punti. Per questo file usare una sola facciata."
            : model.Id is "pulse-data-paragon-dbt" or "resus-dbt"
                ? "Confermare il modello esatto, il modulo da 11,5 × 11 pollici " +
                  "e la tabella a sei punti. Usare una sola facciata con il " +
                  "collegamento già configurato."
            : model.Id == "freedom-scientific-versapoint-dbt"
                ? "Scegliere la VersaPoint originale, distinta dalla Duo. Confermare " +
                  "modulo Letter e tabella North American English. Se si usa la porta " +
                  "seriale, verificare il profilo a sette bit."
            : model.Id == "interpoint-elekul-55-dbt"
                ? "In Duxbury scegliere Scrivi su file (Write to File) e il formato " +
                  "a pagine singole da 11,5 × 11 pollici. Il comando di stampa di " +
                  "Duxbury produce il file .ebf. Aprire quel file con Print55 " +
                  "configurato per la Elekul 55. Syvolor prepara il BRF; la " +
                  "generazione EBF e il collegamento seriale sono a carico dei " +
                  "programmi esterni. Procedura Elekul 55: " +
                  "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/ztech_Elekul_55.htm"
            : model.Id == "jtr-esa919-dbt"
                ? "Caricare il modulo fisico JTR da 8 × 10 pollici. In Duxbury " +
                  "il formato è nominato 8,5 × 10: usare i limiti del riepilogo " +
                  "per conservare la stessa griglia sui due lati. Il retro del " +
                  "modulo fisico ammette 17 righe. Confermare seriale NABCC a " +
                  "9600 baud, 8 bit, 1 stop e XON/XOFF. Manuale JTR: " +
                  "https://www.jtr-tenji.co.jp/products/ESA919/ESA9191.pdf"
            : model.Id == "jtr-esa2000-dbt"
                ? "Verificare il modello ESA-2000, la porta seriale e il " +
                  "Braille nordamericano. Usare il formato 10 × 11 pollici e " +
                  "una sola facciata."
            : model.Id == "braillo-440-sf-dbt"
                ? "Conservare le pagine in ordine di lettura. In Duxbury impostare " +
                  "DoublePage, fronte e retro e foglio fisico da 23 × 11 pollici. " +
                  "Affidare a Duxbury l’imposizione a quattro facciate per foglio. " +
                  "Verificare posizione delle facciate, verso della piega e " +
                  "cucitura su un fascicolo campione."
            : model.Id == "harpo-mountbatten-whisperer-writer-dbt"
                ? "Caricare un solo foglio Letter e verificare la porta USB virtuale " +
                  "del modello Writer. Configurare Duxbury secondo la guida Harpo per " +
                  "i modelli classici e controllare che tutte le celle del campione " +
                  "vengano impresse. Guida: https://mountbattenbrailler.com/Docs/userguides/Duxbury_and_MB.pdf"
            : model.Id == "harpo-mountbatten-learning-system-dbt"
                ? "Usare la coda Generic/Text Only configurata per MB-LS, " +
                  "scegliere Quantum Mountbatten in Duxbury e caricare un solo " +
                  "foglio Letter. Il manuale MB-LS indica 115200 baud su USB oppure " +
                  "9600 su RS-232 con controllo hardware."
            : "Verificare il modello esatto, il collegamento e le impostazioni della stampante.";
        // Fallback device settings, used only when no device settings pattern matches; in the
        // current Models list that means the plain BRF entries, including the UsesLegacyTigerStock
        // ones.
        var legacyInstructions =
            "Prima dell’invio verificare le impostazioni Legacy nel " +
            "programma del produttore: carta e alimentazione corrette, " +
            "modalità Text, sei punti e tabella corrispondente al " +
            "Braille ASCII nordamericano. Il documento contiene già " +
            "margini e numeri di pagina: disattivare margini e " +
            "numerazione aggiuntivi, ulteriore traduzione e ritorno " +
            "automatico a capo; mantenere griglia e fronte/retro uguali " +
            "al riepilogo. Verificare prima una pagina campione: " +
            "impostazioni Legacy diverse possono cambiare i punti o " +
            "l’impaginazione.";
        // Built for every model, like the other procedure texts, but used only when BesStock is
        // set. The grid comes from the profile, so a 32 by 18 profile reads 32 celle per 18 righe.
        // The first conditional adds a sentence only for jtr-esa600g-bes-40; the second always
        // adds one, the manual odd-then-even passes for jtr-new-esa721-bes and automatic duplex
        // for every other model.
        var besInstructions =
            $"Estrai Documento.bse e aprilo in BES sul PC Windows collegato " +
            $"alla stampante. Se BES chiede quale layout usare, scegli File " +
            $"(ファイル) per conservare le celle originali. In Impostazioni " +
            $"seleziona il modello esatto, la sua porta e {target.CellsPerLine} celle per " +
            $"{target.LinesPerPage} righe. Scegli stampa Braille, tutto il documento e una " +
            $"copia. " +
            $"{(model.Id == "jtr-esa600g-bes-40" ? "Per le 40 celle seleziona ESA600G e il formato carta libero (自由) nelle impostazioni di BES. " : "")}" +
            $"{(model.Id == "jtr-new-esa721-bes" ? "Usa il fronte/retro manuale di BES: stampa le pagine dispari, riposiziona il modulo secondo il manuale e stampa le pari." : "Usa il fronte/retro automatico della stampante.")}";
        // Fixed text for RtfcStock models; only RtfcUnicode is interpolated, and the file it names
        // is the rtfcBrl built above.
        var rtfcInstructions =
            "Estrai Documento.brl. Sul PC Windows con RTFC 10 o successivo e " +
            "driver ELO5 funzionante, configura in RTFC Elotype 5 e la porta " +
            "della macchina. In Esplora file usa il comando Stampa associato " +
            "a RTFC sul BRL già composto. Scegli una copia, solo fronte e " +
            "pausa prima di ogni pagina per i fogli A4. Usa il salto pagina " +
            "senza cambio riga. Dopo il segnale di ricezione, avvia dal " +
            "comando di stampa della Elotype o da F2 sulla sua tastiera USB. " +
            $"Supporto Unicode: {RtfcUnicode}";
        // Konica text needs both isThermal and the konicaminolta- prefix, two other ids have their
        // own paragraphs, and any other model gets the generic thermal text. The procedure switch
        // reads this value only for models with ThermalPngStock, so the generic branch reached by
        // non-thermal ids never appears in the output.
        var thermalInstructions =
            isThermal && model.Id.StartsWith("konicaminolta-", StringComparison.Ordinal)
            ? "Stampa i PNG al 100% e in nero al carbonio. Usa questo " +
              "originale per copiare a dimensione reale sul lato previsto " +
              "della carta A4 a microcapsule nel PartnerVision, in " +
              "monocromia. Passa i fogli nel modello YMT indicato dal " +
              "profilo. Verifica il rilievo sulla prima pagina prima " +
              "della tiratura."
            : model.Id == "tactplus-easytactix-thermal-png"
                ? "Apri i PNG in ordine e usa il driver EasyTactix su Windows " +
                  "in modalità grafica, con il supporto A4 originale TactPlus. " +
                  "I punti sono già disegnati in nero e il driver non deve " +
                  "tradurre il testo. Stampa a dimensione reale, senza " +
                  "adattamento né ritaglio. Verifica la prima pagina prima " +
                  "di elaborare le successive."
                    : model.Id == "repro-tronics-tie-thermal-png"
                      ? "Stampa i PNG in ordine, al 100% e in nero al carbonio. " +
                        "Trasferisci ciascuna facciata su Flexi-Paper Letter " +
                        "come indicato nella guida, poi passa il foglio nel " +
                        "Tactile Image Enhancer. Verifica il rilievo sulla " +
                        "prima pagina prima di elaborare le successive."
                      : "Stampa i PNG in ordine a dimensione reale, in nero al " +
                        "carbonio, senza adattamento né ritaglio. Segui il " +
                        "manuale per il trasferimento sul solo lato previsto " +
                        "della carta a microcapsule e per lo sviluppo nella " +
                        "macchina. Verifica a tatto la prima pagina, inclusi " +
                        "spaziatura e rilievo, prima della tiratura.";
        // Chosen by the procedure switch only for NipponBmp320CId, before the general
        // NipponBrlStock case; it points to the grid in the summary instead of interpolating it.
        var nipponBmp320CInstructions =
            "Estrai Documento.brl e aprilo come Braille già trascritto in Multi " +
            "Braille Document Editor (MBDEdit) su Windows. Controlla la sigla " +
            "BMP-320C sulla targhetta della stampante. Carica il modulo continuo forato " +
            "di carta ordinaria. Verifica che il formato rilevato sia 8 × 10 " +
            "pollici. Nell’editor scegli la vista documento. In Strumenti, Imposta pagina, usa le celle per " +
            "riga e le righe per pagina indicate nel riepilogo. Disattiva la numerazione " +
            "della prima riga. Verifica le celle centrali e l’ultima riga del " +
            "documento prima della stampa. Nel menu File scegli Stampa Braille, " +
            "seleziona BMP-320 come modello, solo Braille, solo fronte e una copia. Usa il " +
            "driver configurato oppure la porta COM già associata al collegamento seriale.";
        // Chosen for the two nippon-dog-basic32-plus ids, which also set NipponBrlStock and would
        // otherwise get nipponBrlInstructions; only the pattern order in the procedure switch
        // gives them this text.
        var nipponDogInstructions =
            "Estrai Documento.brl e aprilo come Braille già trascritto in Multi " +
            "Braille Document Editor (MBDEdit) su Windows. Verifica sulla targhetta che la " +
            "macchina sia DOG-Basic32+. Per MBDE il manuale prevede il formato nuovo (New). " +
            "Eventuali selettori fisici vanno impostati a stampante spenta. Nel menu " +
            "File di MBDE apri Stampa Braille e scegli DOG-Basic32, solo Braille, solo fronte " +
            "e una copia. Nei dettagli imposta larghezza e lunghezza in pollici come nel " +
            "riepilogo e interlinea piccola (小) per usare tutte le righe. Usa il " +
            "modulo continuo con fori su entrambi i lati. Seleziona il driver " +
            "configurato oppure, nella modalità di uscita diretta di MBDE, la porta " +
            "corrispondente: LPT per la parallela, COM per la seriale, COM virtuale per " +
            "USB se disponibile. Con RS-232C il manuale richiede il controllo di flusso, " +
            "per esempio XON/XOFF. Confronta le celle e i margini in " +
            "anteprima e stampa la singola facciata.";
        // Generic text for NipponBrlStock models without a dedicated pattern in the procedure
        // switch; the Documento.brl it names is the BRF payload stored under a second name by
        // ZipBytes.
        var nipponBrlInstructions =
            "Estrarre Documento.brl. Su Windows aprire il BRL come documento Braille già " +
            "trascritto in Multi Braille Document Editor di Nippon Telesoft. Scegliere il " +
            "modello esatto, solo Braille, solo fronte e una copia. Impostare manualmente " +
            "carta e griglia come nel riepilogo, usando la porta già configurata. " +
            "Confrontare le celle e le righe " +
            "nell’anteprima del programma prima di stampare il campione.";
        // Used only for IndexMonoLiteId, whose procedure pattern is tested before the
        // IndexGeometryId case.
        var indexMonoLiteInstructions =
            "Estrai Documento.brf. Apri la sezione Stampa " +
            "dell’interfaccia Index sulla rete locale o tramite il collegamento " +
            "USB predisposto da Index. Puoi anche selezionare il BRF da una " +
            "chiavetta inserita nella MonoLite. Scegli un solo esemplare, " +
            "conserva ordine e interruzioni e controlla il primo foglio.";
        // Used only for IndexFanFoldPlusFileId, which also has a dedicated device settings case.
        var indexFanFoldPlusInstructions =
            "Controlla nell’anteprima di Syvolor l’inizio, l’ultima riga e le " +
            "eventuali facciate bianche. Estrai Documento.brf. Da Mac o Windows " +
            "apri l’indirizzo della FanFold+ sulla rete locale e scegli il file " +
            "nella sezione Stampa. In alternativa copialo su una chiavetta USB e " +
            "selezionalo dal pannello della stampante. Mantieni l’estensione .brf, " +
            "scegli una copia e verifica il primo foglio prima della tiratura.";
        // Procedure for IndexGeometryId models, which excludes the two Index ids matched just
        // before.
        var indexDirectInstructions =
            "Estrarre il file Documento.brf. In rete locale aprire " +
            "BrailleApp all’indirizzo mostrato dalla stampante, " +
            "selezionare la funzione di stampa, scegliere il BRF e " +
            "confermare una sola copia. In alternativa copiare " +
            "Documento.brf su una chiavetta USB e dalla stampante usare " +
            "Stampa, Stampa da memoria USB, selezionare il file e " +
            "confermare. Il file BRF usa la tabella MIT Legacy. Le " +
            "copie del piano sono già nel file.";
        // Procedure for MbCommStock models; the Pagina.txt it names is always in the package for
        // them, because the constructor either sets mbCommText or throws.
        var mbCommInstructions =
            "Estrai Pagina.txt. Sul PC Windows apri MB-Comm, collega la " +
            "Mountbatten Learning System da Device e attendi la conferma " +
            "della connessione. Carica un solo foglio Letter. Verifica " +
            "modalità ASCII Braille (NABCC, grado zero), traduzione in " +
            "avanti disattivata e margini, spaziatura e griglia " +
            "corrispondenti al piano. Nel menu File scegli Emboss File on " +
            "Mountbatten, seleziona Pagina.txt e conferma una sola volta. " +
            "Il file contiene già le celle. In caso di lettere perse durante " +
            "il trasferimento USB, Harpo indica Safe USB transfer nelle " +
            "impostazioni di connessione.";
        // Procedure for UsesBrailleBlaster models; BrailleBlasterManualUrl is the only
        // interpolated value.
        var brailleBlasterInstructions =
            $"Estrai Documento.brf. Se PageBlaster è in rete, apri dal browser del " +
            "Mac o del PC l’indirizzo IP della stampante, scegli il BRF " +
            "nella sua interfaccia di stampa e imposta una copia. Mantieni la tabella " +
            "per il Braille ASCII nordamericano e il layout del piano. " +
            $"Per il collegamento tramite driver consulta {BrailleBlasterManualUrl}. " +
            "In BrailleBlaster " +
            "verificare la coda e il profilo APH PageBlaster con il driver previsto " +
            "per il sistema. Aprire Documento.brf e, dall’anteprima Braille, " +
            "scegliere File, Emboss. Inviare una sola copia. Il file contiene già " +
            "punti Braille, impaginazione e copie. Mantenere il percorso " +
            "per BRF già tradotti, senza usare " +
            "Direct-Braille per tradurre di nuovo il testo.";
        // Procedure for UsesTigerDesigner models; EmFusePaperUrl is the only value inserted.
        var tigerDesignerInstructions =
            $"Estrarre Documento.brf. Sul PC con il driver EmFuse installato aprire il file in Tiger Designer e scegliere la tabella per " +
            $"Braille ASCII nordamericano nella finestra di importazione. Controllare che " +
            $"l’anteprima conservi celle e pagine del BRF e salvare il lavoro come TDSX per " +
            $"EmFuse. Da File, Print selezionare EmFuse, una sola copia e il fronte/retro " +
            $"previsto dal piano. Caricare il foglio in orizzontale nel vassoio come " +
            $"indica ViewPlus, anche quando l’impaginazione del documento è " +
            $"verticale. Guida al caricamento: {EmFusePaperUrl}";
        // Procedure for UsesOncePef models. The Documento.pef it names exists for them, because
        // Prepare always passes a reread PEF when UsesOncePef is set, and the line feed before the
        // format link puts that link on its own line.
        var oncePefInstructions =
            "Su Windows, configurare la coda generica di solo testo collegata " +
            "alla stampante e scegliere il modello indicato in EBrai 2.7 o " +
            "successivo. Estrarre Documento.pef e aprirlo come documento " +
            "Braille già impaginato. Scegliere Archivo, Imprimir e la " +
            "stampante del modello. Il PEF contiene le celle Unicode, la " +
            "griglia, l’ordine e le copie del piano. Impostare una sola " +
            "copia in EBrai. Documento.brf è una copia di scambio: per " +
            "questa procedura usare Documento.pef.\n" +
            $"Supporto del formato PEF: {OncePefFormatUrl}";
        // Procedure for DuxburyModel models; the DuxburyModel string is quoted into the text, and
        // for a model without one it would read as an empty name, but the switch selects this text
        // only when DuxburyModel is set.
        var duxburyInstructions =
            $"Sul PC Windows con Duxbury Braille Translator e collegamento già configurato, " +
            $"scegliere il modello \"{model.DuxburyModel}\". Prima di aprire " +
            $"Documento.brf, impostare l’importazione del Braille formattato " +
            $"senza interpretazione (Read formatted braille without " +
            $"interpretation). Usare la stessa griglia del riepilogo sia " +
            $"nell’importazione sia nel profilo di stampa. Aprire Documento.brf " +
            $"come Braille già tradotto, controllare celle e salti nell’anteprima, " +
            $"quindi usare il comando di stampa Braille per una sola copia.";
        // Fallback procedure when no pattern above matches; in the current Models list that covers
        // the plain BRF entries, including the UsesLegacyTigerStock ones, which also get
        // tigerInstructions.
        var tigerViewerInstructions =
            "Estrarre tutti i file del pacchetto in una cartella. Sul PC con il " +
            "driver ufficiale del modello e Tiger Viewer installati, selezionare " +
            "Documento.brf in Esplora file e scegliere Send to printer… dal menu " +
            "contestuale di Tiger Viewer. Scegliere il modello esatto e UNA copia: " +
            "eventuali copie e ordine delle pagine sono già compresi nel BRF. " +
            "Confermare Print dopo il controllo delle impostazioni. Talbelix " +
            "non apre programmi e non invia dati alla stampante.";
        // Starts with a space and is appended after deviceSettings and embossOnlyInstructions on
        // the same line; empty unless UsesLegacyTigerStock is set.
        var tigerInstructions = model.UsesLegacyTigerStock
            ? " Sul PC deve essere già disponibile un driver Windows funzionante " +
              "per questo modello storico. Usare Tiger Viewer oppure aprire il " +
              "BRF in Tiger Designer 7 con impostazione di importazione per " +
              "Braille ASCII nordamericano. Controllare in anteprima la griglia " +
              "e selezionare il modello esatto prima di stampare solo fronte. " +
              "Guida ICEB ai modelli Tiger storici: " + TigerLegacyExample
            : "";
        // Order matters here. The two named thermal ids are also caught by the ThermalPngStock
        // pattern, NipponBmp320CId and the DOG-Basic32+ ids must be checked before the general
        // NipponBrlStock case, and MonoLite and FanFold+ must be checked before the
        // IndexGeometryId case.
        var procedure = model switch
        {
            { BesStock: not null } => besInstructions,
            { RtfcStock: not null } => rtfcInstructions,
            { Id: "tactplus-easytactix-thermal-png" or "repro-tronics-tie-thermal-png" } or
                { ThermalPngStock: not null } => thermalInstructions,
            { Id: NipponBmp320CId } => nipponBmp320CInstructions,
            { Id: "nippon-dog-basic32-plus-8-brl" or "nippon-dog-basic32-plus-10-brl" } => nipponDogInstructions,
            { NipponBrlStock: not null } => nipponBrlInstructions,
            { Id: IndexMonoLiteId } => indexMonoLiteInstructions,
            { Id: IndexFanFoldPlusFileId } => indexFanFoldPlusInstructions,
            { IndexGeometryId: not null } => indexDirectInstructions,
            { MbCommStock: not null } => mbCommInstructions,
            { UsesBrailleBlaster: true } => brailleBlasterInstructions,
            { UsesTigerDesigner: true } => tigerDesignerInstructions,
            { UsesOncePef: true } => oncePefInstructions,
            { DuxburyModel: not null } => duxburyInstructions,
            _ => tigerViewerInstructions
        };
        // Here ThermalPngStock is tested before BesStock and RtfcStock, the reverse of the
        // procedure switch. This only matters if a model sets more than one of these stocks.
        var deviceSettings = model switch
        {
            { Id: IndexMonoLiteId } =>
                "Usa fogli singoli da 50 a 219 mm di larghezza e da 80 a 590 mm di " +
                "lunghezza, con il layout attivo corrispondente, solo fronte e tabella " +
                "legacy compatibile con il BRF a sei punti. Il file contiene già " +
                "margini, interruzioni e copie.",
            { Id: IndexFanFoldPlusFileId } =>
                "Carica il modulo continuo a trattori. Nel layout attivo seleziona la " +
                "tabella legacy MIT (Braille ASCII nordamericano a sei punti); quella " +
                "tabella associa ciascun carattere del BRF ai suoi punti. Premi HELP + " +
                "MENU per ascoltare le celle per riga e le righe per pagina del layout " +
                "attivo e confrontale con il riepilogo di Syvolor. Il file è già " +
                "trascritto. Conserva griglia, margini, fronte o fronte e retro come da " +
                "piano, con numerazione aggiuntiva disattivata e senza una seconda " +
                "traduzione letteraria.",
            { IndexGeometryId: not null } =>
                "Controllare il layout attivo della stampante: carta, griglia, fronte e " +
                "retro e modalità per un file già impaginato. Conservare la tabella MIT " +
                "Legacy. Il piano contiene già margini, numerazione e copie.",
            { UsesBrailleBlaster: true } =>
                "Verificare formato della carta a trattore, larghezza della griglia, " +
                "numero di righe e fronte/retro. Se il profilo usa una tabella Legacy, " +
                "selezionare quella corrispondente al Braille ASCII nordamericano. " +
                "Evitare altra numerazione o margini e verificare una pagina campione.",
            { UsesTigerDesigner: true } =>
                "Nel file importato, verificare griglia, dimensioni, spaziatura, bordi e " +
                "salti pagina. Riprodurre i margini del piano senza aggiungerne altri. Se " +
                "la griglia cambia in anteprima, correggere le impostazioni di " +
                "importazione prima di stampare una pagina campione.",
            { UsesOncePef: true } =>
                "Confrontare carta, celle e righe, interlinea e fronte/retro con " +
                "l’anteprima di EBrai. Conservare le celle, i salti e i margini del " +
                "piano, soprattutto la prima e l’ultima pagina. Stampare prima un " +
                "campione. " + OnceStockHelp,
            { DuxburyModel: not null } =>
                "Mantenere celle, margini, pagine e copie del BRF. Verificare il " +
                "risultato su un supporto campione. " + duxburyModelNote,
            { ThermalPngStock: not null } =>
                "Ogni PNG contiene una facciata con punti neri a 300 dpi, senza font. " +
                "Mantieni l’ordine dei nomi e stampa al 100%. I punti misurano 1,2 mm " +
                "prima dello sviluppo. Dimensione e rilievo finali dipendono dal " +
                "supporto e dal calore. Raccomandazioni: " + ThermalBrailleGuide,
            { BesStock: not null } =>
                "Il BSE contiene le celle già tradotte. Mantieni il layout del file, i " +
                "margini e le facciate bianche. Disattiva nuova numerazione e " +
                "traduzione. Controlla la posizione della prima e dell’ultima riga del " +
                "primo foglio prima della tiratura.",
            { RtfcStock: not null } =>
                "Il BRL contiene direttamente i punti Unicode a sei punti in UTF-8 con " +
                "BOM. Mantieni la griglia del riepilogo e prepara in RTFC la porta e la " +
                "codifica dispositivo secondo il manuale Elotype. Per questo percorso " +
                "inserisci il foglio A4 a sinistra e verifica una pagina prima della " +
                "tiratura.",
            { MbCommStock: not null } =>
                "Pagina.txt usa celle NABCC a sei punti. Le righe hanno terminatori " +
                "CRLF, senza comandi di traduzione. Conserva gli spazi iniziali e le " +
                "righe vuote interne. Le zone bianche a fine riga e a fondo pagina " +
                "restano libere sul foglio.",
            { NipponBrlStock: not null } =>
                "Il BRL contiene una sola facciata in NABCC a sei punti e non memorizza " +
                "il formato della carta. Usa la griglia indicata, senza nuova " +
                "traduzione, ridistribuzione del testo, numerazione automatica o " +
                "stampa a inchiostro.",
            _ => legacyInstructions
        };
        // For Nippon BRL the extra file is the BRF payload itself, so its size and hash repeat the
        // BRF figures.
        var extraFile =
            besFile is not null
                ? $"File Documento.bse: {besFile.Length} byte. SHA256 {Hex(besFile)}." :
            rtfcBrl is not null
                ? $"File Documento.brl: {rtfcBrl.Length} byte. SHA256 {Hex(rtfcBrl)}." :
            mbCommText is not null
                ? $"File Pagina.txt: {mbCommText.Length} byte. SHA256 {Hex(mbCommText)}." :
            isNipponBrl
                ? $"File Documento.brl: {ByteCount} byte. SHA256 {Sha256}." :
            pef is not null
                ? $"File Documento.pef: {pef.Length} byte. SHA256 {pefSha256}." :
            isThermal
                ? $"{thermalPages.Length} immagini. Primo file: {entry}. Il rapporto riporta tutti gli hash PNG."
                : "";
        // Picks the closing verification sentence. Its order differs from the entry chain: the PEF
        // case comes before the thermal case here and after it there, and fileSetUsesDuxbury comes
        // after isNipponBrl here but before it in the consignment label. The BES sentence
        // interpolates the profile's LinesPerPage, for example 18 for an 18-line profile.
        var verificationNote =
            besFile is not null
                ? $"Il BSE registra il numero di facciate e la griglia nella " +
                  $"testata BASE. Ogni facciata occupa esattamente " +
                  $"{target.LinesPerPage} righe e la prima riga del retro è vuota."
                : rtfcBrl is not null
                    ? "Il BRL riproduce le celle del piano verificato, con CRLF " +
                      "fra righe e FF fra pagine."
                    : pef is not null
                        ? "Il PEF è stato riletto da Syvolor per controllare " +
                          "celle, griglia, salti e fronte/retro. Il profilo " +
                          "limita la consegna ai formati documentati indicati."
                    : isThermal
                        ? "I PNG sono ricavati dalle celle del piano BRF " +
                          "verificato, conservando pagine e punti."
                    : isNipponBrl
                        ? "Syvolor ha verificato ogni cella della facciata. " +
                          "Il file BRL conserva quelle celle in ASCII NABCC " +
                          "con terminatori CRLF."
                    : fileSetUsesDuxbury
                        ? "Syvolor ha verificato il formato, la griglia e " +
                          "le celle del BRF. La procedura esterna richiede di " +
                          "mantenere la stessa impaginazione."
                        : "Sono verificati tutti i byte BRF rispetto alle celle del piano. " +
                          "Il profilo applica i limiti di larghezza e fronte/retro riportati per il " +
                          "percorso scelto; lunghezza carta, capacità effettiva di righe e celle, " +
                          "spaziatura e tabella residente richiedono verifica nella configurazione " +
                          "del produttore.";
        // The label follows the same order as the entry and report kinds. Here Duxbury takes
        // precedence over Nippon BRL, while the entry chain never reaches the Duxbury case.
        var consignment =
            besFile is not null ? "BASE BSE A BES" :
            rtfcBrl is not null ? "BRAILLE UNICODE A RTFC" :
            mbCommText is not null ? "PAGINA BRAILLE A MB-COMM" :
            isThermal ? "PNG PER RILIEVO TERMICO" :
            pef is not null ? "PEF A EBRAI" :
            fileSetUsesDuxbury ? "BRF A DUXBURY" : isNipponBrl ? "BRL A MULTI BRAILLE DOCUMENT EDITOR" : "BRF AL PROGRAMMA DEL PRODUTTORE";
        // Invariant culture keeps millimetre values with a dot (215.9), whatever the culture of
        // the machine.
        Instructions = string.Create(CultureInfo.InvariantCulture,
            $"CONSEGNA {consignment}" +
            $"\n\n{model.Name}. {model.Revision}. {model.PaperFeed}." +
            $"\n{(model.DuxburySheetPages == 4 ? "Facciata logica dichiarata" : "Carta dichiarata")}: " +
            $"{target.PaperWidthMm} per {target.PaperHeightMm} mm. " +
            $"Griglia: {target.CellsPerLine} celle per {target.LinesPerPage} righe. " +
            $"{(target.Duplex ? "Fronte e retro" : "Solo fronte")}. " +
            $"{export.PageCount} pagine nel piano, copie comprese." +
            $"\nFile Documento.brf: {ByteCount} byte. SHA256 {Sha256}. " +
            $"Identità consegna {Id}.\n{extraFile}" +
            $"\n\n{procedure}{tigerBoxInstructions}" +
            $"\n\n{deviceSettings}{embossOnlyInstructions}{tigerInstructions}" +
            $"{(document.FrontOnlySourcePages is null ? "" : " Mantieni la modalità fronte-retro sul dispositivo e disattiva la soppressione delle pagine bianche e l’imposizione a fascicolo.")}" +
            $"\n{(document.Pages.Any(static page => page.IsCopySeparator) ? "Mantieni attive le facciate bianche sul dispositivo affinché ogni copia inizi su un foglio nuovo." : "")}" +
            $"\n\n{verificationNote}" +
            $" Nessun modello è stato collaudato fisicamente. Il pacchetto non abilita l’invio RAW da Syvolor.\n\n" +
            $"Procedura del produttore: {workflow}\nManuale del modello: {model.ManualUrl}");
        // The report embeds the full instructions text. Any wording change alters the JSON
        // compared by RequireCurrent, even when Id stays the same.
        report = JsonSerializer.Serialize(new
        {
            kind = "talbelix-embosser-file-handoff-v1",
            id = Id,
            catalogRevision = CatalogRevision,
            consignmentKind = besFile is not null ? "external-bes-base" :
                rtfcBrl is not null ? "external-rtfc-unicode-brl" :
                mbCommText is not null ? "external-mbcomm-txt" :
                isThermal ? "external-thermal-png" :
                pef is not null ? "external-once-pef" : fileSetUsesDuxbury ? "external-dbt-brf" :
                isNipponBrl ? "external-nippon-brl" : "external-manufacturer-brf",
            model,
            profile = target,
            sha256 = Sha256,
            sizeBytes = ByteCount,
            documentSha256 = DocumentSha256,
            preparedJobId = export.Id,
            classification = "Existing six-dot BRF byte validator with a generic manual grid; no target-device equivalence inferred",
            pageCount = export.PageCount,
            alreadyPaginated = true,
            pagesPerGeneratedSheet = 1,
            lineBreak = "\r\n",
            carriageReturnBetweenLines = besFile is null && !isNipponBrl && mbCommText is null,
            pageBreakAfterFinalPage = false,
            pageFeedUsed = true,
            directTransmissionSupported = fileSetUsesIndexManual || monoLiteUsesIndexManual,
            requiresHardwareVerification = model.MaximumHeightMm.HasValue || model.DuxburyStock is not null ||
                                           isNipponBrl || isThermal || mbCommText is not null,
            requiresOncePef = false,
            usesCopyAndSheetSeparationPages = false,
            manufacturer = workflow,
            indexManual = fileSetUsesIndexManual,
            indexMonoLiteManual = monoLiteUsesIndexManual,
            usesBrailleBlaster = model.UsesBrailleBlaster,
            usesTigerDesigner = model.UsesTigerDesigner,
            entry,
            entrySha256 = besFile is not null ? Hex(besFile) :
                rtfcBrl is not null ? Hex(rtfcBrl) :
                mbCommText is not null ? Hex(mbCommText) :
                isThermal ? thermalPages[0].Hash : pefSha256 ?? Sha256,
            entryBytes = besFile?.Length ?? rtfcBrl?.Length ?? mbCommText?.Length ??
                (isThermal ? thermalPages[0].Bytes.Length : pef?.Length ?? ByteCount),
            thermalPngFiles = isThermal ? thermalPages.Select(static page => new {
                name = page.FileName,
                page = page.PageNumber,
                bytes = page.Bytes.Length,
                pngSha256 = page.Hash
            }) : null,
            oncePefFormatUrl = pef is null ? null : OncePefFormatUrl,
            matchesPreparedPrintPlan = besFile is not null || rtfcBrl is not null ||
                                       pef is not null || model.UsesLegacyTigerStock ||
                                       model.DuxburyStock is not null || isNipponBrl || isThermal || mbCommText is not null,
            tigerBoxManualUrl = model.SupportsTigerBox ? TigerBoxManualUrl : null,
            reportsDigitalPresenceOnly = false,
            reportsPaperState = false,
            reportsEventCount = false,
            selectsInternalTableIfApplicable = false,
            frontOnlySourcePages = document.FrontOnlySourcePages,
            instructions = Instructions
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The report is built once in the constructor and returned unchanged.
    /// </summary>
    public string JsonReport() => report;

    /// <summary>
    /// Rewrites the padded BRF as a BSE file: an ASCII header line, then exactly LinesPerPage
    /// trimmed rows per page, with the form feeds between pages dropped. pages comes from the job
    /// and the grid from the profile, so the BRF layout must match that grid exactly. Example: 2
    /// pages of 32 cells by 18 lines read 2 × 18 × 34 + 1 = 1225 BRF bytes, and the output starts
    /// with a 514-byte header.
    /// </summary>
    static byte[] TaggedAsBase(byte[] brf, int pages,
        EmbosserDeviceProfile profile)
    {
        // BASE stores the page count in four digits and BES prints in front/back pairs, so more
        // than 9999 pages or an odd count is rejected before any byte is written.
        if (pages > 9999 || pages % 2 != 0)
            throw new BraillePreparationException(
                "BASE richiede un numero di facciate a quattro cifre. Per questo " +
                "percorso preparale in coppie fronte/retro, aggiungendo una " +
                "facciata bianca dopo l’ultima dispari.");
        // Holds the whole BSE and is disposed when the method returns, after ToArray has copied
        // its contents.
        using var stream = new MemoryStream();
        // The header is 504 spaces, then four digits of page count, two of cells per line and two
        // of lines per page, then CRLF. For example, 12 pages of 32 cells by 18 lines gives
        // "00123218" after the spaces. The D2 formats assume cells and lines stay below 100.
        var metadata = new string(' ', 504) + string.Create(CultureInfo.InvariantCulture,
            $"{pages:D4}{profile.CellsPerLine:D2}{profile.LinesPerPage:D2}\r\n");
        // The header holds only spaces, digits and CRLF, so ASCII writes one byte per character
        // and the header is 514 bytes as long as cells and lines stay below 100.
        stream.Write(System.Text.Encoding.ASCII.GetBytes(metadata));
        // This is the read offset into the BRF bytes. It assumes the composer wrote every row
        // padded to exactly CellsPerLine cells plus CRLF, with one form feed byte between pages.
        var source = 0;
        // Walks the page count given by the caller rather than the form feeds found in the BRF, so
        // bytes after the last expected row are never read.
        for (var page = 0; page < pages; page++)
        {
            // One byte is skipped before each page after the first, for the form feed between
            // pages.
            if (page > 0) source++; // Separatore FF del composer BRF.
            // Every page emits exactly LinesPerPage rows, blank rows included, so the BSE keeps
            // the page grid even when the last rows of a page are empty.
            for (var row = 0; row < profile.LinesPerPage; row++)
            {
                // The slice always takes a full row width and drops only trailing spaces, so
                // leading spaces and blank interior rows are kept. A BRF shorter than pages ×
                // lines × (cells + 2) bytes makes AsSpan throw.
                var cells = brf.AsSpan(source, profile.CellsPerLine).TrimEnd((byte)' ');
                // Nel fronte/retro BES la prima riga del retro viene saltata.
                if (page % 2 == 1 && row == 0 && !cells.IsEmpty)
                    throw new BraillePreparationException(
                        $"La prima riga della facciata {page + 1} contiene celle " +
                        "che il fronte/retro BES salterebbe. Sposta il contenuto " +
                        "nella seconda riga oppure prepara il piano con retri bianchi.");
                // Rows are written trimmed, so the BSE can be shorter than the source BRF while
                // keeping exactly LinesPerPage rows per page.
                stream.Write(cells);
                // Every row gets CRLF, the last row of the last page included, so the output
                // always ends with CRLF.
                stream.Write("\r\n"u8);
                // This step moves past the cells and the CRLF. With 32 cells, each row advances 34
                // bytes, and each new page adds one more byte for the form feed.
                source += profile.CellsPerLine + 2;
            }
        }
        // Reached only after every page has passed the back-side first-row check, so a thrown
        // exception produces no partial file.
        return stream.ToArray();
    }

    /// <summary>
    /// The PEF is read back and compared page by page with the plan: one volume, one section, the
    /// expected grid and duplex, zero row gaps, and identical cells. Any mismatch throws instead of
    /// letting an unchecked file be handed off.
    /// </summary>
    static byte[] TaggedAsPef(
        PreparedBraillePrintJob export,
        PaginatedBraille document)
    {
        // The PEF is generated from the plan, not from the BRF, with a fixed title, an identifier
        // built from the document hash and the language tag it; Encoding.UTF8.GetBytes adds no
        // BOM, so the bytes start directly with the text.
        var pef = System.Text.Encoding.UTF8.GetBytes(new BrailleExportService().ToPef(
            document, "Documento Braille", "urn:sha256:" + export.DocumentSha256, "it"));
        // A read-only stream over the same array the method returns, so the check reads exactly
        // the bytes that will be packaged.
        using var stream = new MemoryStream(pef, writable: false);
        // The result of this reread, not the generator's own data, is what the comparison below
        // checks.
        var reread = PefBrailleImport.Read(stream);
        // The 0 passed to PefLayout is the row gap, so a reread layout is equal only when it is
        // single-spaced.
        var expected = new PefLayout(export.CellsPerLine, export.LinesPerPage, 0,
            export.DeviceProfile.Duplex);
        // Counts are compared before Zip, because Zip stops at the shorter sequence and would
        // otherwise let extra or missing pages pass. Each reread page must equal expected in
        // layout, have zero page and row gaps, and carry the same row cell strings, in the same
        // order, as the plan page.
        if (reread.Volumes.Count != 1
            || reread.Volumes[0].Sections.Count != 1
            || reread.Pages.Count != document.Pages.Count
            || !reread.Pages.Zip(document.Pages).All(pair =>
                pair.First.Layout == expected
                && pair.First.Content.RowGap == 0
                && pair.First.Content.Rows.All(static row => row.RowGap == 0)
                && pair.First.Content.Rows.Select(static row => row.Cells)
                    .SequenceEqual(pair.Second.Rows.Select(static row => row.Cells))))
            throw new BraillePreparationException(
                "Il PEF per EBrai non corrisponde al piano Braille verificato.");
        // Returns the generated bytes themselves, the same ones the check just read.
        return pef;
    }

    /// <summary>
    /// Prepares the handoff for the catalog model named by the profile. The paper must lie in the
    /// model's documented range, match its stock (one of the EBrai stocks for ONCE) within half a
    /// millimetre with a grid inside it, and duplex needs a model that supports it. The BRF is then
    /// checked cell for cell against the plan as for a direct job, without the printer preflight.
    /// </summary>
    public static EmbosserBrfHandoff Prepare(BrfExport export, EmbosserDeviceProfile target, PaginatedBraille document)
    {
        // The null checks come first, so a null input fails with ArgumentNullException before any
        // catalog lookup.
        ArgumentNullException.ThrowIfNull(export);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(document);
        // Lookup uses exact, case-sensitive string equality on the catalog Id; a ModelId not in
        // Models throws instead of falling back to a generic model.
        var model = Models.FirstOrDefault(candidate => candidate.Id == target.ModelId) ??
            throw new BraillePreparationException("Modello non presente nel catalogo dei file per le stampanti.");
        // Width may go 0.5 mm past either end of the model's range and height 0.5 mm below the
        // minimum, but the maximum height is compared without that margin; a missing minimum
        // counts as 0 and a missing maximum as no limit. Example for jtr-esa600g-bes, with minimum
        // and maximum height 254: 253.6 mm passes, while 254.1 mm fails.
        if (target.PaperWidthMm < model.MinimumWidthMm - 0.5 || target.PaperWidthMm > model.MaximumWidthMm + 0.5 ||
            target.PaperHeightMm < (model.MinimumHeightMm ?? 0) - 0.5 || target.PaperHeightMm > (model.MaximumHeightMm ?? double.MaxValue))
            throw new BraillePreparationException($"Carta fuori dai limiti documentati per {model.Name}.");
        // Only duplex profiles are tested here; a front-only profile is accepted for any model.
        if (target.Duplex && !model.SupportsDuplex)
            throw new BraillePreparationException("Il modello scelto riceve soltanto piani solo fronte.");
        // Shared by the stock and UsesOncePef checks: paper must lie within 0.5 mm in both
        // directions, and the plan's grid from document.Options, not the profile's, must not
        // exceed the stock, a null limit meaning no limit. Example with a 215.9 × 279.4 stock of
        // 30 by 22: a 216.3 × 279.0 profile with a 30 by 22 grid fits, while 32 cells per line
        // does not.
        bool Fits(double width, double height, int? cells, int? lines) =>
            Math.Abs(target.PaperWidthMm - width) <= 0.5 && Math.Abs(target.PaperHeightMm - height) <= 0.5 &&
            document.Options.CellsPerLine <= (cells ?? int.MaxValue) && document.Options.LinesPerPage <= (lines ?? int.MaxValue);
        // The first non-null stock in this order is the one checked; in the current Models list
        // each entry sets at most one of them, so the order would only matter for an entry that
        // set two.
        var stock = model.DuxburyStock ?? model.NipponBrlStock ?? model.ThermalPngStock ?? model.MbCommStock ?? model.RtfcStock ?? model.BesStock;
        // Models without any of these stocks skip this test and rely on the range test above, and
        // on the OncePaperSizes test when UsesOncePef is set.
        if (stock is not null && !Fits(stock.WidthMm, stock.HeightMm, stock.MaximumCellsPerLine, stock.MaximumLinesPerPage))
            throw new BraillePreparationException($"Per {model.Name} usa carta da {stock.WidthMm} × {stock.HeightMm} mm con una griglia che vi rientri.");
        // UsesOncePef models must match one of the six OncePaperSizes under the same Fits rule;
        // for example 215.9 × 279.4 with 32 by 25 matches the second stock, while 32 by 26 matches
        // none and throws.
        if (model.UsesOncePef && !OncePaperSizes.Any(size => Fits(size.Width, size.Height, size.Cells, size.Lines)))
            throw new BraillePreparationException("Carta o griglia non documentate per EBrai. " + OnceStockHelp);
        // MbCommStock models take exactly one page, so a plan with no pages is refused here just
        // like one with several.
        if (model.MbCommStock is not null && document.Pages.Count != 1)
            throw new BraillePreparationException("MB-Comm riceve una sola facciata: scegli una pagina.");
        // Tested before any rendering, so a plan over the renderer's page limit fails before any
        // PNG is produced; a plan of exactly MaxPages pages passes.
        if (model.ThermalPngStock is not null && document.Pages.Count > global::BrailleColumnTablePreparation.PngDotRenderer.MaxPages)
            throw new BraillePreparationException($"Il supporto termico riceve al massimo {(global::BrailleColumnTablePreparation.PngDotRenderer.MaxPages)} facciate per pacchetto.");
        // Runs only after every catalog check, so a profile the catalog rejects never reaches BRF
        // preparation.
        var job = PreparedBraillePrintJob.Prepare(export, target, document, false);
        // TaggedAsPef receives the prepared job rather than the raw export, so the expected PEF
        // grid and duplex come from the job and its device profile.
        return new EmbosserBrfHandoff(job, target, model, model.UsesOncePef ? TaggedAsPef(job, document) : null, document);
    }

    /// <summary>Riprepara i byte da nuovi oggetti derivati dal piano già verificato.</summary>
    public static void RequireCurrent(EmbosserBrfHandoff handoff,
        BrfExport export, EmbosserDeviceProfile target, PaginatedBraille document)
    {
        // This rebuilds the handoff from the current inputs. Equal Id and equal report mean the
        // plan, profile, catalog and all derived file hashes are unchanged.
        ArgumentNullException.ThrowIfNull(handoff);
        // Prepare runs the full checks again, so inputs that are no longer valid throw their own
        // exception here before the comparison is reached.
        var current = Prepare(export, target, document);
        // Both values are compared because the report includes fields that are not in the Id, such
        // as the instructions and the page count.
        if (handoff.Id != current.Id
            || handoff.JsonReport() != current.JsonReport())
            throw new BraillePreparationException(
                "Il piano o il modello sono cambiati dopo la preparazione " +
                "della consegna Braille.");
    }

    /// <summary>
    /// Every call writes a fresh archive. The entry order, Fastest compression and a fixed
    /// timestamp keep the output the same for the same inputs.
    /// </summary>
    public byte[] ZipBytes()
    {
        // Outlives the archive: the archive has to be disposed first to write its central
        // directory, and only after that is ToArray read.
        using var output = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed at the end of
        // this block.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Documento.brf is always the first entry, for every model, even when the report names
            // another file as the entry.
            Add("Documento.brf", payload);
            // For Nippon models the same BRF bytes are stored again under the .brl name.
            if (Model.NipponBrlStock is not null) Add("Documento.brl", payload);
            // The extra files follow in a fixed order, so two calls on the same instance produce
            // the same entry sequence.
            if (mbCommText is not null) Add("Pagina.txt", mbCommText);
            if (besFile is not null) Add("Documento.bse", besFile);
            // A model with both RtfcStock and NipponBrlStock would add two entries named
            // Documento.brl. The catalog entries shown here set at most one of the two.
            if (rtfcBrl is not null) Add("Documento.brl", rtfcBrl);
            // The PEF is added after the other extras, and the BRF stays in the package as well,
            // which the PEF instructions present as an exchange copy.
            if (pef is not null) Add("Documento.pef", pef);
            // PNG pages go in thermalPages order, which is plan order, each under its numbered
            // name.
            foreach (var page in thermalPages) Add(page.FileName, page.Bytes);
            // The report and the instructions come last; both are encoded with
            // Encoding.UTF8.GetBytes, which writes no BOM.
            Add("Rapporto.json", System.Text.Encoding.UTF8.GetBytes(report));
            Add("ISTRUZIONI.txt", System.Text.Encoding.UTF8.GetBytes(Instructions));

            // Writes one entry completely and closes its stream before returning; in Create mode
            // ZipArchive allows only one entry stream open at a time, so each following
            // CreateEntry relies on this.
            void Add(string name, byte[] bytes)
            {
                // Names are stored as given, with no folder, so extracting the archive puts every
                // file in one directory.
                var entry = zip.CreateEntry(name, CompressionLevel.Fastest);
                // A fixed 1980-01-01 timestamp is the earliest date ZIP can store. It keeps the
                // archive bytes from depending on the clock.
                entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
                // Disposing this stream at the end of Add finishes the entry before the next one
                // starts.
                using var stream = entry.Open();
                stream.Write(bytes);
            }
        }
        // Read after the using block, once the archive has written its central directory;
        // MemoryStream.ToArray returns a new array, so each call gives the caller its own bytes.
        return output.ToArray();
    }

    /// <summary>
    /// This is SHA-256 of the bytes as uppercase hex, 64 characters long. It is used both for file
    /// hashes and for the handoff Id.
    /// </summary>
    static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}
