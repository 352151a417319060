/*
 * Maps braille device model id strings to a protocol id, a documentation reference, Italian setup
 * text and the final bytes sent to the device. Predicates sort ids into families, and ProtocolId,
 * SourceUrl, Describe and FrameForDevice each test those families in a fixed order where the first
 * match wins, so an id that belongs to several sets is decided by the earliest test.
 * FrameForDevice adds per-family trailers or wrappers to already encoded braille bytes.
 * FrameLentekTen100 and FrameCranmerLines turn page breaks into CR LF padding, and
 * StripLineTrailingSpaces reduces CR LF text to one LF-ended line per non-blank line. Everything
 * is static and stateless; the only shared data are the constants, and several framers refuse
 * output above 33,554,432 bytes with BraillePreparationException.
 */
using System.Text;

namespace Talbelix.Documenti.Core.Braille;

public static class BrailleDeviceFraming
{
    /// <summary>
    /// Model id compared by UsesControlZFooter, SourceUrl and Describe; the Describe text for this
    /// id opens with exactly the same sentences as IndexBasicV5Setup.
    /// </summary>
    public const string IndexBasicV5Id = "index-basic-d-v5";
    /// <summary>
    /// Public Italian setup text; it equals the opening of what Describe returns for
    /// IndexBasicV5Id, so a change to one should be mirrored in the other.
    /// </summary>
    public const string IndexBasicV5Setup =
        "Usa carta a modulo continuo. Nel layout attivo della Basic-D V5 controlla carta, celle e righe, solo fronte o fronte-retro, tabella legacy MIT a sei punti, margini e numerazione aggiunti dalla stampante disattivati. Scegli una modalità in ordine normale e una sola copia sulla stampante.";
    /// <summary>
    /// Fixed physical line count per sheet; FrameCranmerLines pads every page up to it, e.g. a
    /// 24-line page gets 25 - 24 = 1 CR LF pair.
    /// </summary>
    internal const int CranmerPhysicalLines = 25;
    internal const int CranmerMaximumJobBytes = 4000;
    /// <summary>
    /// Generic documentation reference returned by SourceUrl for legacy and Control-Z footer ids
    /// that no earlier, more specific test matched.
    /// </summary>
    private const string EnablingInteropGuide =
        "https://brailleblaster.org/docs/manual/manualV2_1.php#embosser-specific-recommended-values";
    /// <summary>
    /// Returned by SourceUrl only for enabling-marathon and enabling-romeo-20-40, which are tested
    /// before the generic legacy reference.
    /// </summary>
    private const string EnablingRomeoInteropGuide =
        "https://www.duxburysystems.com/documentation/dbtmac12.3/Content/embossers_and_embossing/Embossers_elt_info/ztech_Romeo.htm";
    /// <summary>
    /// Returned by SourceUrl only for enabling-brailleplace, which is tested ahead of the generic
    /// legacy reference.
    /// </summary>
    private const string EnablingBraillePlaceInterop =
        "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Enabling_BraillePlace.htm";
    // Quantum/Harpo Mountbatten USB PC commands are enclosed in curly braces.
    internal const string MountbattenUsbStart = "{PC USB ON}";
    /// <summary>
    /// Written after the trailing 0x0C in FrameForDevice, encoded as ASCII like the start marker.
    /// </summary>
    internal const string MountbattenUsbEnd = "{PC USB OFF}";
    internal const int KgsMaximumLabelBytes = 500;
    /// <summary>
    /// Sent as ASCII bytes; FrameLentekTen100 writes it at the very end of every job and, for
    /// simplex jobs, also near the start after LentekTen100Code.
    /// </summary>
    internal const string LentekTen100Reset =
        "\u001b\u001bF00";
    /// <summary>
    /// Always the first bytes of a FrameLentekTen100 job, followed by either the duplex string or
    /// the reset string.
    /// </summary>
    internal const string LentekTen100Code =
        "\x1b\x1bN";
    /// <summary>
    /// Takes the place of LentekTen100Reset in the leading sequence when FrameLentekTen100 is
    /// called with duplex set to true.
    /// </summary>
    internal const string LentekTen100Duplex =
        "\u001b\u001bF14";

    /// <summary>
    /// Ordinal, case-sensitive equality like every test here; an id in another casing matches no
    /// family and falls to the default of each dispatcher.
    /// </summary>
    internal static bool IsCranmerModifiedPerkins(string modelId)
    {
        return modelId == "cranmer-modified-perkins";
    }

    internal static bool IsTriformations(string modelId)
    {
        // Ids in this set take the vertical-tab branch of FrameForDevice before any footer logic
        // runs.
        return modelId == "triformations-led-120" ||
            modelId == "triformations-tri-170";
    }

    /// <summary>
    /// Consulted only near the end of the ProtocolId, SourceUrl and Describe chains; these ids are
    /// in no footer set, so FrameForDevice returns their bytes untouched.
    /// </summary>
    private static bool IsIndexV3(string modelId)
    {
        return modelId is
            "index-basic-d-v3" or "index-basic-s-v3" or
            "index-everest-d-v3" or "index-4x4-pro-v3" or
            "index-4waves-pro-v3";
    }


    /// <summary>
    /// All six booklet ids are also volume-finalizer ids, so FrameForDevice ends them with ESC '1';
    /// ProtocolId and Describe test this set early to give them their own entries.
    /// </summary>
    internal static bool IsBrailloBooklet(string modelId)
    {
        return modelId is
            "braillo-440-sw-series1-booklet" or "braillo-650-sf-booklet" or
            "braillo-650-sw-series1-booklet" or "braillo-650-sf2-1-booklet" or
            "braillo-650-sw2-1-booklet" or "braillo-400-cs2-1-booklet";
    }


    /// <summary>
    /// Subset of IsEnablingLegacy that Describe uses to append the sentence about complete duplex
    /// pairs.
    /// </summary>
    internal static bool IsBrailleExpressOrPlace(string modelId)
    {
        return modelId is
        "enabling-braille-express-original" or "enabling-brailleplace";
    }

    /// <summary>
    /// Every id here makes IsBlazerOrEsa721 true and so gets a form-feed trailer in FrameForDevice;
    /// five of them are also in UsesControlZFooter and get 0x1A after it.
    /// </summary>
    private static bool IsEnablingLegacy(string modelId)
    {
        return modelId is
            "enabling-braille-bookmaker" or
            "enabling-romeo-attache-pro" or
            "enabling-braille-express-100" or
            "enabling-braille-express-150" or
            "enabling-braille-express-original" or
            "enabling-brailleplace" or
            "enabling-romeo-pro-50" or
            "enabling-phoenix-gold" or
            "enabling-marathon" or
            "enabling-romeo-25" or
            "enabling-romeo-20-40" or
            "enabling-juliet-classic" or
            "enabling-phoenix-silver" or
            "enabling-juliet-pro" or
            "enabling-thomas-pro" or
            "enabling-juliet-pro-60" or
            "enabling-romeo-attache" or
            "enabling-thomas" or
            "enabling-cyclone" or
            "enabling-trident" or
            "enabling-et";
    }

    /// <summary>
    /// For these two ids FrameForDevice removes every 0x0D byte, so CR LF line ends reach the
    /// device as bare LF.
    /// </summary>
    internal static bool IsRomeoAttache(string modelId)
    {
        return modelId is "enabling-romeo-attache" or "enabling-romeo-attache-pro";
    }

    internal static bool IsPumaVii(string modelId)
    {
        return modelId is
            "brailletec-puma-vii-medium" or
            "brailletec-puma-vii-large";
    }


    internal static bool IsBtec100SingleSheet(string modelId)
    {
        return modelId is "brailletec-btec100-single-sheet";
    }

    /// <summary>
    /// Union of the VII, single-sheet and VI ids; because ProtocolId and Describe test the first
    /// two sets earlier, only the two VI ids reach the native-model branch there.
    /// </summary>
    internal static bool IsPumaNativeModel(string modelId)
    {
        return IsPumaVii(modelId) ||
            IsBtec100SingleSheet(modelId) ||
            modelId is "brailletec-puma-vi-medium" or
                "brailletec-puma-vi-large";
    }

    /// <summary>
    /// FrameForDevice wraps these ids' output between MountbattenUsbStart and MountbattenUsbEnd;
    /// ProtocolId builds their protocol by appending a suffix to the id itself.
    /// </summary>
    internal static bool IsMountbattenUsb(string modelId)
    {
        return modelId is
            "quantum-mountbatten-usb" or
            "harpo-mountbatten-writer-plus-usb";
    }

    /// <summary>
    /// All five ids share the jtr-esa-solo-nabcc protocol and, through IsBlazerOrEsa721, a trailing
    /// form feed.
    /// </summary>
    internal static bool IsJtrEsaSolo(string modelId)
    {
        return modelId is
            "jtr-esa-solo-simplex-18" or
            "jtr-esa-solo-simplex-22" or
            "jtr-esa-solo-simplex-24" or
            "jtr-esa-solo-simplex-35" or
            "jtr-esa-solo-duplex-18";
    }

    /// <summary>
    /// These ids get the modelId + "-crlf-ff" protocol and, through IsBlazerOrEsa721, a form-feed
    /// trailer.
    /// </summary>
    private static bool IsPortaThiel(string modelId)
    {
        return modelId is
            "thiel-porta-thiel" or
            "thiel-porta-thiel-interpoint" or
            "thiel-porta-thiel-blue";
    }

    /// <summary>
    /// Public label-tape test; these ids belong to no footer set, so FrameForDevice returns their
    /// bytes unchanged.
    /// </summary>
    public static bool UsesKgsLabels(string modelId)
    {
        return modelId is
            "kgs-bl-1000-label" or "kgs-bl-1000-link-label";
    }

    /// <summary>
    /// Doubles as a membership test through HasValue: null means the id is neither of the two,
    /// otherwise the value is the line count for that simplex or duplex id.
    /// </summary>
    internal static int? LentekTen100Lines(string modelId)
    {
        return modelId switch
        {
            "lentek-ten-100-simplex" => 22,
            "lentek-ten-100-duplex" => 18,
            _ => null,
        };
    }

    /// <summary>
    /// Decides needsCrLf on FrameForDevice's footer path: every id in the four explicit names or
    /// the listed predicate sets gets one 0x0C appended there, except the IsMountbattenUsb ids,
    /// which leave earlier through their own wrapper branch.
    /// </summary>
    internal static bool IsBlazerOrEsa721(string modelId)
    {
        return modelId is
                "jtr-esa721-ver95" or
                "braillo-comet" or
                "freedom-scientific-braille-blazer" or
                "freedom-scientific-blazer-inferno" ||
            IsJtrEsaSolo(modelId) || IsMountbattenUsb(modelId) ||
            LentekTen100Lines(modelId).HasValue ||
            IsPortaThiel(modelId) ||
            IsEnablingLegacy(modelId) || IsCrLfFormFeedModel(modelId);
    }

    /// <summary>
    /// Includes IsElotype4Series; ProtocolId gives every id here the protocol modelId + "-crlf-ff".
    /// </summary>
    private static bool IsCrLfFormFeedModel(string modelId)
    {
        return modelId is
            "freedom-scientific-versapoint-duo" or
            "atc-ohtsuki-bt5000" or
            "index-basic-blue-bar" or
            "index-advanced-legacy" or
            "vtek-mboss-1" or
            "vtek-mboss-35" or
            "lentek-ten-10" ||
            IsElotype4Series(modelId);
    }

    internal static bool IsElotype4Series(string modelId)
    {
        return modelId is "brailletec-elotype-4a" or "brailletec-elotype-4e";
    }

    /// <summary>
    /// Also part of UsesBrailloVolumeFinalizer; FrameForDevice gives these ids the three-byte ESC
    /// VT '1' trailer instead of the two-byte one.
    /// </summary>
    internal static bool IsBrailloEarlyRom(string modelId)
    {
        return modelId is "braillo-270-early-rom" or "braillo-400-early-rom";
    }

    /// <summary>
    /// Subset of UsesBrailloVolumeFinalizer; ProtocolId checks it before the wider set so these ids
    /// get their own protocol.
    /// </summary>
    public static bool UsesBrailloS2Finalizer(string modelId)
    {
        return modelId is "braillo-300-s2" or "braillo-450-s2" or "braillo-600-s2";
    }

    /// <summary>
    /// Every id here ends with ESC (0x1B) then '1' (0x31) in FrameForDevice, and this trailer takes
    /// precedence over the form-feed and Control-Z footers.
    /// </summary>
    public static bool UsesBrailloVolumeFinalizer(string modelId)
    {
        return modelId is
            "braillo-200-9705" or "braillo-200-9809" or "braillo-600-2015" or
                   "braillo-400-s-series3" or "braillo-400-sr-series3" or
                   "braillo-600-sr-series1" or "braillo-600-sr2-1" or
                   "braillo-200-series3" or "braillo-300-legacy" or
                   "braillo-400-cs2-1-sheet"
            || UsesBrailloS2Finalizer(modelId) ||
               IsBrailloBooklet(modelId) || IsBrailloEarlyRom(modelId);
    }

    /// <summary>
    /// Ids whose job ends with 0x1A; IndexBasicV5Id is matched through the constant pattern, so
    /// changing that constant changes this set too.
    /// </summary>
    public static bool UsesControlZFooter(string modelId)
    {
        return modelId is "enabling-juliet-120"
            or "index-braillebox-v5" or "index-braillebox-v4"
            or "enabling-romeo-60" or "atc-braille-print"
            or "enabling-phoenix-gold" or "enabling-brailleplace"
            or "enabling-phoenix-silver" or "enabling-cyclone"
            or "enabling-trident" or IndexBasicV5Id
            or "index-basic-d-v4" or "index-everest-d-v5"
            or "index-everest-d-v4" or "index-fanfold-d-v5";
    }

    /// <summary>
    /// Nested conditionals evaluated top to bottom, so an id in several sets gets the first
    /// matching protocol; braillo-200-9705 is also a volume-finalizer id but returns
    /// braillo-200-soft-form-feed, and enabling-brailleplace is caught before the generic legacy
    /// branch. Unlisted ids end at brf-pass-through.
    /// </summary>
    public static string ProtocolId(string modelId)
    {
        // By the IsBlazerOrEsa721 test every other member of that set has already matched, so only
        // jtr-esa721-ver95 yields jtr-esa721-ver95-nabcc; likewise the Control-Z branch is reached
        // only by ids outside IsEnablingLegacy.
        return modelId == "braillo-200-9705"
            ? "braillo-200-soft-form-feed"
            : IsBrailloEarlyRom(modelId)
                ? "braillo-270-rom-soft-form-feed"
            : IsCranmerModifiedPerkins(modelId)
                ? "cranmer-crlf-25-lines"
            : IsTriformations(modelId)
                ? "triformations-crlf-vt"
            : IsMountbattenUsb(modelId)
                ? modelId + "-single-sheet"
            : IsBrailloBooklet(modelId)
                ? "braillo-four-page-booklet"
            : IsPumaVii(modelId)
                ? "brailletec-puma-vii-native-six-dot"
            : IsBtec100SingleSheet(modelId)
                ? "brailletec-btec100-puma-transparent-single-sheet"
            : IsPumaNativeModel(modelId)
                ? "brailletec-puma-vi-native-six-dot"
            : IsRomeoAttache(modelId)
                ? "enabling-legacy-lf-ff"
            : modelId == "enabling-brailleplace"
                ? "enabling-brailleplace-crlf-ff-control-z"
            : IsEnablingLegacy(modelId)
                ? "enabling-legacy-crlf-ff"
            : IsJtrEsaSolo(modelId)
                ? "jtr-esa-solo-nabcc"
            : UsesKgsLabels(modelId)
                ? "kgs-label-tape-nabcc-lf"
            : LentekTen100Lines(modelId).HasValue
                ? "lentek-ten-100-nabcc-crlf-ff"
            : IsPortaThiel(modelId) ||
                IsCrLfFormFeedModel(modelId) ||
                (modelId is "braillo-comet"
                    or "freedom-scientific-braille-blazer"
                    or "freedom-scientific-blazer-inferno")
                ? modelId + "-crlf-ff"
            : IsBlazerOrEsa721(modelId) ? "jtr-esa721-ver95-nabcc"
            : UsesBrailloS2Finalizer(modelId) ? "braillo-s2-soft-form-feed"
            : UsesBrailloVolumeFinalizer(modelId) ? "braillo-production-soft-form-feed"
            : IsIndexV3(modelId) ? "index-v3-brf-normal"
            : UsesControlZFooter(modelId) ? "brf-control-z-footer" : "brf-pass-through";
    }

    /// <summary>
    /// Same first-match order as ProtocolId, returning a documentation reference or null for ids
    /// outside every set. The last branch looks the id up in EmbosserProfiles.Models with First, so
    /// an id in those sets that has no matching profile throws InvalidOperationException rather
    /// than returning null.
    /// </summary>
    public static string? SourceUrl(string modelId)
    {
        // enabling-marathon and enabling-romeo-20-40 are also legacy ids, so their specific
        // reference must stay ahead of the generic legacy test.
        return modelId == "atc-braille-print"
            ? "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/ATC_Braille_a_Print.htm"
            : modelId == "braillo-comet"
                ? "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/ztech_Braillo_Comet.htm"
                : modelId == IndexBasicV5Id
                ? "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Index_Basic-D.htm"
                : IsIndexV3(modelId)
                    ? "https://www.indexbraille.com/getmedia/bc289303-877b-40c1-9f65-493684d6976b/Manual-Basic-V3-eng.pdf"
                : modelId == "enabling-brailleplace"
                    ? EnablingBraillePlaceInterop
                    : modelId is "enabling-marathon" or "enabling-romeo-20-40"
                        ? EnablingRomeoInteropGuide
                        : IsEnablingLegacy(modelId) || UsesControlZFooter(modelId)
                            ? EnablingInteropGuide
                        : IsBtec100SingleSheet(modelId)
                            ? "https://www.duxburysystems.com/documentation/dbt12.6/embossers_and_embossing/Embossers_elt_info/Brailletec_BTec_100.htm"
                            : UsesKgsLabels(modelId) || UsesBrailloVolumeFinalizer(modelId) ||
                                IsBlazerOrEsa721(modelId) ||
                                IsPumaNativeModel(modelId) ||
                                IsCranmerModifiedPerkins(modelId) ||
                                IsTriformations(modelId)
                                ? EmbosserProfiles.Models.First(
                                    candidate => candidate.Id == modelId).SourceUrl
                                : null;
    }

    /// <summary>
    /// Returns Italian setup guidance chosen by a first-match chain; the two 400 CS2.1 ids are
    /// tested before IsBrailloBooklet and UsesBrailloVolumeFinalizer so they get their own text,
    /// and unlisted ids get the generic pass-through sentence.
    /// </summary>
    public static string Describe(string modelId)
    {
        // The legacy branch joins a base text with optional parts: LF wording for the two attache
        // ids and CRLF otherwise, a Control-Z note, a duplex-pair note and at most one per-model
        // note; enabling-brailleplace gets all three optional parts. The IsBlazerOrEsa721 branch
        // is reached only by jtr-esa721-ver95.
        return modelId == "braillo-400-cs2-1-sheet"
            ? "Braillo 400 CS2.1: usa fogli singoli da 292 × 279,4 mm, dal lato di avanzamento al lato trasversale. Sul pannello seleziona Booklet off, pagina 1 in alto e solo fronte o interpunto secondo il piano. Conferma griglia, misura del foglio e tabella nordamericana a sei punti. Il PRN chiude il volume con ESC 1. La macchina può avanzare un foglio bianco tra due volumi."
            : modelId == "braillo-400-cs2-1-booklet"
                ? "Braillo 400 CS2.1: usa fogli da 584 × 279,4 mm e inserisci le dimensioni della singola facciata da 292 × 279,4 mm. Sul pannello seleziona Booklet e interpunto, pagina 1 in alto, griglia corrispondente e tabella nordamericana a sei punti. Il PRN ordina le facciate, dichiara i fogli con ESC P e chiude con ESC 1. Verifica la piega su un foglio campione."
            : IsBrailloBooklet(modelId)
                ? "Conferma sul Braillo il formato 4 pagine e il fronte e retro. Inserisci la larghezza di una facciata, metà della lunghezza del foglio tagliato, e l’altezza, pari alla larghezza della bobina. Il PRN impone un fascicolo e dichiara i fogli con ESC P; ESC 1 chiude il volume. Controlla verso e piega con un foglio. Nessun reset."
            : IsTriformations(modelId)
                ? "Triformations LED-120 e TRI-170: conferma coda RAW seriale, tabella Braille ASCII nordamericana, modulo 11,5 × 11 pollici e solo fronte. Allinea la griglia a 40 celle per riga senza ritorno a capo aggiunto. Usa al massimo 24 righe sulle 25 fisiche. Il PRN chiude ogni pagina con Control-K (0x0B)."
            : IsPumaVii(modelId)
                ? "PUMA VII: conferma il formato attivo, il passo e la modalità solo fronte. Salva il PRN binario, copialo nella cartella principale della chiavetta USB e selezionalo dalla voce Altre sorgenti del pannello della PUMA. Controlla anteprima e compatibilità del formato sul pannello prima di incidere. Per il collegamento seriale occorre una coda già configurata a 9600, 8 bit, nessuna parità, 1 stop, con XON/XOFF."
            : IsBtec100SingleSheet(modelId)
                ? "BTec 100: usa un foglio A4 verticale, una coda RAW su seriale o sulla porta virtuale USB prevista dal produttore e la codifica nativa PUMA a sei punti. Allinea la griglia al formato attivo. Il PRN binario chiude il singolo foglio con 0x83. Attendi che il foglio esca prima di preparare e inviare la pagina successiva."
            : modelId == "harpo-mountbatten-writer-plus-usb"
                ? "Harpo Mountbatten Writer+: usa un foglio Letter e la porta USB virtuale con coda RAW a 115200 baud, 8 bit, nessuna parità, 1 stop e RTS/CTS. Conferma l’accettazione dei comandi PC USB tra graffe, tabella NABCC a sei punti, traduzione e ritorno automatico a capo disattivati. Attendi la fine del foglio prima di prepararne un altro."
            : IsMountbattenUsb(modelId)
                ? "Quantum Mountbatten USB: usa il profilo soltanto se la revisione riconosce i comandi PC USB con parentesi graffe singole. Usa un solo foglio Letter e la porta USB virtuale in coda RAW, 115200 baud, 8 bit, nessuna parità, 1 stop e controllo di flusso hardware. Conferma tabella nordamericana, sei punti, griglia e ricezione senza riformattazione. Attendi la fine del foglio prima di caricare il successivo."
            : IsPumaNativeModel(modelId)
                ? "PUMA VI: conferma il formato attivo con lo stesso numero di celle e righe e il passo del profilo. Configura il trasporto seriale 9600, 8 bit, nessuna parità, 1 stop, con XON/XOFF. Il PRN usa la codifica a sei punti della matrice, mentre il BRF resta portabile."
            : IsEnablingLegacy(modelId)
                ? "In Syvolor indica la griglia del documento. Sul dispositivo imposta una o due righe in più della griglia del documento e verifica che non anticipi il salto pagina. Usa il modulo continuo Letter, la tabella BRF e una coda RAW della revisione esatta. "
                    + (IsRomeoAttache(modelId)
                        ? "Il file del dispositivo usa LF, con salto esplicito per pagina."
                        : "Il file del dispositivo usa CRLF, con salto esplicito per pagina.")
                    + (UsesControlZFooter(modelId)
                        ? " Il lavoro termina anche con Control-Z."
                        : "")
                    + (IsBrailleExpressOrPlace(modelId)
                        ? " In fronte e retro usa coppie complete, con un retro vuoto se necessario."
                        : "")
                    + (modelId == "enabling-cyclone" || modelId == "enabling-trident"
                        ? " Usa la coda USB o di rete configurata e controlla l’inizio del modulo sul pannello. Se usi una coda di rete, segui la procedura del modello."
                        : modelId == "enabling-phoenix-silver"
                            ? " Per una coda seriale verifica 9600 baud e controllo di flusso hardware nella configurazione del modello."
                            : modelId == "enabling-brailleplace"
                                ? " Imposta il passo Regular, la ricezione di CR e LF e il banco 1 per il solo fronte. Conferma le impostazioni seriali o parallele."
                                : modelId is "enabling-braille-express-original" or "enabling-marathon" or "enabling-romeo-20-40"
                                    ? " Conferma Braille computer USA a sei punti, disattiva il ritorno automatico a capo e allinea l’inizio del modulo. Controlla porta e parametri di flusso sul dispositivo."
                                    : "")
            : IsJtrEsaSolo(modelId)
                ? "JTR ESA Solo: conferma modalità, numero di righe e tabella NABCC sulla stampante. Usa una coda seriale già configurata a 9600, 8 bit, nessuna parità, 1 stop e XON/XOFF. Su USB o Bluetooth serve la porta seriale prevista dal sistema. Il PRN chiude ogni facciata con FF, lascia una riga fisica libera a fondo pagina e rispetta il limite di 128 KiB. Per il fronte e retro, fissa sul dispositivo la modalità 18 righe e usa coppie complete con la prima riga del retro vuota."
            : modelId == "braillo-comet"
                ? "Braillo Comet: conferma carta a trattore con la lunghezza attiva corrispondente, testo verticale a sei punti, CR e LF, tabella nordamericana e avanzamento pagina automatico spento. Usa la coda seriale a 9600, 8 bit, nessuna parità, 1 stop, o la coda parallela configurata. Il PRN chiude anche l’ultimo foglio con FF."
            : modelId == "freedom-scientific-braille-blazer"
                ? "Braille Blazer: usa Letter a trattore e il set U.S. ASCII a sei punti. Nel menu imposta margini sinistro e superiore a zero, destro a 34 e righe per pagina a zero. Disattiva ritorno automatico a capo, Auto Linefeed e rilievo dei caratteri di controllo. Il PRN usa CRLF e il salto pagina esplicito, anche sull’ultima pagina."
            : modelId == "freedom-scientific-blazer-inferno"
                ? "Blazer Inferno: usa modulo continuo, modalità verticale e U.S. ASCII a sei punti. Conferma margini sinistro e superiore a zero, destro adatto alla carta, e righe per pagina a zero. Disattiva ritorno a capo automatico, Auto Linefeed e rilievo dei caratteri di controllo. Il PRN comprende il salto pagina finale."
            : modelId == "freedom-scientific-versapoint-duo"
                ? "VersaPoint Duo: usa modulo continuo Letter con sensore carta attivo e inizio del modulo impostato. Seleziona ASCII USA, Braille computer a sei punti, Auto Linefeed e ritorno a capo automatico disattivati. Imposta una riga fisica in più del lavoro e lascia che il salto pagina sia comandato dal PRN. Imposta sul pannello solo fronte o Interpoint come nel piano. Nel fronte/retro usa coppie complete."
            : modelId == "atc-ohtsuki-bt5000"
                ? "Ohtsuki BT-5000: usa il modulo continuo da 11,5 × 11 pollici con i fori indice del modello e seleziona solo Braille, input ASCII USA a sei punti, interlinea normale e Auto Linefeed disattivato. Lascia almeno una riga fisica libera e usa una coda RAW e un cavo compatibili. Il PRN usa CRLF e chiude anche l’ultima pagina con FF."
            : modelId == "index-basic-blue-bar"
                ? "Index Basic Blue Bar: usa modulo continuo da 11,5 × 11 pollici, solo fronte, modalità Normal e tabella Braille ASCII nordamericana verificata. Disattiva la riformattazione e il Line Feed automatico, conferma origine e lunghezza del modulo. Per la seriale usa 9600 baud, 8 bit, nessuna parità, 1 stop e controllo di flusso hardware come nella guida. Il PRN chiude anche l’ultima pagina con FF."
            : modelId == "index-advanced-legacy"
                ? "Index Advanced storico: usa la porta seriale, modalità Normal e tabella Braille ASCII nordamericana a sei punti. Conferma l’origine del modulo continuo da 11,5 × 11 pollici, la lunghezza attiva, il Line Feed automatico disattivato e i parametri seriali della guida Index. Il profilo invia testo Braille solo fronte con FF sull’ultima pagina."
            : modelId == "vtek-mboss-1"
                ? "MBOSS-1: verifica quale connettore ha l’hardware attivo, seriale o parallelo. Per la variante seriale usa il cavo con adattatore null modem della guida. Conferma Braille ASCII USA a sei punti, griglia attiva, modalità solo fronte e Auto Linefeed spento. Usa modulo continuo da 11,5 × 11 pollici. Ogni pagina termina con FF."
            : modelId == "vtek-mboss-35"
                ? "MBOSS-35: usa cavo seriale diritto e valori 9600 baud, 8 bit, nessuna parità, 1 stop. Conferma Braille ASCII USA a sei punti, stesse impostazioni di flusso sulla coda e sul dispositivo, solo fronte e Auto Linefeed spento. Usa modulo continuo da 11,5 × 11 pollici con FF esplicito anche sull’ultima pagina."
            : IsCranmerModifiedPerkins(modelId)
                ? "Cranmer Modified Perkins: imposta la ricezione seriale Braille ASCII a sei punti con Auto Linefeed disattivato e lunghezza attiva di 25 righe. Usa fogli singoli larghi 11,5 e alti 11 pollici. Il PRN porta ogni foglio a 25 righe senza inviare FF. Al segnale, carica un foglio e premi spazio con i punti 4 e 5 per riprendere. Usa cavo e controllo di flusso adatti alla revisione."
            : UsesKgsLabels(modelId)
                ? "KGS BL-1000: usa nastro da 13 mm, coda seriale configurata a 9600 baud, 8N1, XON/XOFF. La misura 260 × 13 mm è il riferimento di Syvolor per il nastro. Ogni riga non vuota diventa un’etichetta, senza spazi finali. Quando il nastro si ferma, taglia l’etichetta e premi SET per proseguire. Mantieni una sola connessione attiva e invia gruppi fino a 500 byte."
            : modelId == "lentek-ten-10"
                ? "Lentek TEN-10: usa un foglio da 191 × 258 mm, orientato con 258 mm nel senso dell’avanzamento. Seleziona NABCC, interlinea solo fronte 1 e margine sinistro aggiuntivo zero. Usa la coda seriale 9600, 8N1, XON/XOFF o la porta parallela prevista. Carica il foglio seguente dopo l’uscita e premi Start. Limite di 32.000 byte per lavoro."
            : LentekTen100Lines(modelId).HasValue
                ? "Lentek TEN-100: usa modulo continuo 8 × 10 pollici e la coda seriale 9600, 8N1, XON/XOFF. Parti dall’inizio del foglio con la coda vuota. Il PRN seleziona NABCC e l’interlinea, invia FF dopo ogni facciata e ripristina la modalità predefinita del modello a fine lavoro. In fronte e retro la prima riga del retro deve restare vuota."
            : IsElotype4Series(modelId)
                ? "Elotype 4A/4E: usa il trattore con modulo continuo Letter, lunghezza attiva 11 pollici e modalità stampante a sei punti. Seleziona la tabella American, regola margini e spaziatura, allinea la prima riga e lascia una riga in più rispetto al lavoro. Usa una coda seriale configurata a 9600 baud, 8 bit, nessuna parità, 1 stop e controllo di flusso hardware. Il PRN usa CRLF e FF anche sull’ultima pagina."
            : IsPortaThiel(modelId)
                ? "Porta-Thiel: imposta sul pannello modalità ASCII a sei punti, tabella MIT e accettazione dei comandi di salto pagina. Controlla carta, margini e griglia e usa la coda seriale o parallela già configurata. Il PRN usa CRLF e FF anche sull’ultima pagina."
                    + (modelId == "thiel-porta-thiel-interpoint"
                        ? " Conferma la modalità fronte o fronte/retro e, per il fronte/retro, usa coppie complete."
                        : "")
            : IsBlazerOrEsa721(modelId)
                ? "JTR ESA721 Ver. 95: usa la tabella NABCC e un collegamento seriale configurato per la revisione, con controllo di flusso XON/XOFF. Sulla stampante conferma la modalità normale CR per stampare e LF per avanzare. Il file chiude l’ultima pagina con FF. La griglia lascia almeno una riga libera prima del salto pagina."
            : IsBrailloEarlyRom(modelId)
                ? "Braillo con ROM 270: conferma la revisione indicata, il modulo continuo, l’ordine normale, pagina 1 in alto, sei punti, tabella nordamericana e interlinea normale. Riserva una riga fisica e lascia spazio nella griglia attiva. Usa la coda seriale configurata con gli stessi parametri e il controllo di flusso del dispositivo. Il PRN chiude il volume con ESC VT 1 e può avanzare un foglio bianco. Nel fronte/retro usa coppie complete."
            : UsesBrailloVolumeFinalizer(modelId)
                ? "Il lavoro Braillo termina con il comando di fine volume ESC 1 documentato dal produttore. Può avanzare almeno un foglio bianco tra volumi. Non viene inviato alcun reset; carta, griglia e tabella devono corrispondere alle impostazioni attive."
            : IsIndexV3(modelId)
                ? "Sul modello Index V3 seleziona tabella Index predefinita (MIT), ordine normale, riformattazione e numerazione disattivate. Il lavoro conserva le interruzioni BRF e usa il ritardo di fine file del dispositivo, da 5 a 25 secondi. Attendi prima di verificare il lavoro sulla coda."
            : modelId == IndexBasicV5Id
                ? "Usa carta a modulo continuo. Nel layout attivo della Basic-D V5 controlla carta, celle e righe, solo fronte o fronte-retro, tabella legacy MIT a sei punti, margini e numerazione aggiunti dalla stampante disattivati. Scegli una modalità in ordine normale e una sola copia sulla stampante. Prova prima un solo foglio con la coda Index. Se la coda non consegna il lavoro, controlla che sia vuota e salva il BRF verificato. Aprilo nella sezione Stampa dell’interfaccia web Index o dalla chiavetta inserita nella stampante. Il finale Control-Z serve alla coda, mentre il BRF per il dispositivo usa il normale formato di scambio."
            : UsesControlZFooter(modelId)
                ? "Il lavoro termina con il segnale di fine testo Control-Z previsto per questo modello. Non aggiunge un salto pagina finale e non cambia carta, griglia o tabella attive sul dispositivo."
                : "Le celle BRF sono inviate senza comandi proprietari di configurazione. Carta, griglia e tabella devono corrispondere alle impostazioni attive sul dispositivo.";
    }

    /// <summary>
    /// Treats 0x0C as the page break in the encoded braille and adds per-family framing along one
    /// of three paths: vertical-tab rewrite, USB wrapper, or footer. When no footer applies, the
    /// same array is returned, not a copy.
    /// </summary>
    internal static byte[] FrameForDevice(byte[] braille, string modelId)
    {
        // Each 0x0C becomes 0x0B and one more 0x0B is appended, so every page including the last
        // ends with a vertical tab; e.g. 41 0C 42 becomes 41 0B 42 0B.
        if (IsTriformations(modelId))
        {
            // The output is one byte longer, so an input of 33,554,431 bytes yields exactly
            // 33,554,432.
            if (braille.Length >= 33_554_432)
            {
                throw new BraillePreparationException(
                    "Il lavoro supera il limite di byte con il salto pagina finale.");
            }
            var verticalTabbed = new byte[braille.Length + 1];
            for (var index = 0; index < braille.Length; index++)
            {
                verticalTabbed[index] = braille[index] == 0x0c ? (byte)0x0b : braille[index];
            }
            verticalTabbed[^1] = 0x0b;
            return verticalTabbed;
        }

        // The output is the start marker, the braille unchanged, one 0x0C, then the end marker.
        if (IsMountbattenUsb(modelId))
        {
            // These bytes only fix the offset where the braille copy begins; the marker itself is
            // encoded again straight into the output array.
            var model = Encoding.ASCII.GetBytes(MountbattenUsbStart);
            var wrapped = new byte[model.Length + braille.Length + 1 +
                Encoding.ASCII.GetByteCount(MountbattenUsbEnd)];
            Encoding.ASCII.GetBytes(MountbattenUsbStart.AsSpan(), wrapped);
            braille.CopyTo(wrapped, model.Length);
            // offset is the slot for the single form feed; the end marker fills the rest of the
            // array exactly.
            var offset = model.Length + braille.Length;
            wrapped[offset] = 0x0c;
            Encoding.ASCII.GetBytes(MountbattenUsbEnd.AsSpan(),
                wrapped.AsSpan(offset + 1));
            return wrapped;
        }

        // The flags are independent, so an id can be both a form-feed and a Control-Z model, e.g.
        // enabling-phoenix-gold, which then gets 0C followed by 1A.
        var needsCrLf = IsBlazerOrEsa721(modelId);
        var needsControlZ = UsesControlZFooter(modelId);
        var needsBraillo600Finale = UsesBrailloVolumeFinalizer(modelId);
        var needsBraillo270Finale = IsBrailloEarlyRom(modelId);
        // The volume finalizer overrides the other two flags with 2 bytes (ESC '1') or, for
        // early-ROM ids, 3 bytes (ESC VT '1'); otherwise one byte per flag, giving 0 to 2.
        var footerByteCount = needsBraillo600Finale
            ? (needsBraillo270Finale ? 3 : 2)
            : (needsCrLf ? 1 : 0) + (needsControlZ ? 1 : 0);
        // The caller's own array is returned, so later changes to it also show in the result.
        if (footerByteCount == 0)
            return braille;

        // For the two attache ids every 0x0D is dropped; lineFeedCount counts those bytes, so a
        // 10-byte input holding two CR LF pairs shrinks to 8 bytes before the trailer.
        var convertsLegacyLineFeed = IsRomeoAttache(modelId);
        var lineFeedCount = convertsLegacyLineFeed
            ? braille.Count(static value => value == 0x0d)
            : 0;
        var brailleLength = braille.Length - lineFeedCount;
        // Keeps the framed length, braille plus trailer, at most 33,554,432 bytes.
        if (brailleLength > 33_554_432 - footerByteCount)
        {
            throw new BraillePreparationException(
                "Il lavoro supera il limite di byte con il segnale di chiusura del modello.");
        }
        var framed = new byte[brailleLength + footerByteCount];
        var position = 0;
        // position ends at brailleLength because exactly lineFeedCount bytes are skipped.
        if (convertsLegacyLineFeed)
        {
            foreach (var value in braille)
            {
                if (value != 0x0d) framed[position++] = value;
            }
        }
        else
        {
            braille.CopyTo(framed, 0);
            position = brailleLength;
        }
        // ESC comes first and early-ROM ids insert VT before '1'; position is not advanced after
        // the last byte because that byte fills the array.
        if (needsBraillo600Finale)
        {
            framed[position++] = 0x1b;
            if (needsBraillo270Finale) framed[position++] = 0x0b;
            framed[position] = 0x31;
        }
        else
        {
            // Form feed goes before Control-Z when both apply, matching the two bytes counted in
            // footerByteCount.
            if (needsCrLf) framed[position++] = 0x0c;
            if (needsControlZ) framed[position] = 0x1a;
        }
        return framed;
    }

    /// <summary>
    /// Turns CR LF text into one LF-ended line per non-blank line, with trailing 0x20 removed and
    /// page breaks dropped. Every line, including the last, is expected to end in CR LF, because
    /// the byte just before each LF is cut off as the CR. Example: 41 42 20 20 0D 0A 0C 43 0D 0A
    /// becomes 41 42 0A 43 0A.
    /// </summary>
    internal static byte[] StripLineTrailingSpaces(
        ReadOnlySpan<byte> braille)
    {
        using var output = new MemoryStream();
        while (!braille.IsEmpty)
        {
            var lineFeed = braille.IndexOf((byte)0x0a);
            var line = braille[..(lineFeed - 1)];
            braille = braille[(lineFeed + 1)..];
            // A form feed right after a line end is skipped, so page breaks vanish and the next
            // page's first line is read as usual.
            if (!braille.IsEmpty && braille[0] == 0x0c)
                braille = braille[1..];
            line = line.TrimEnd((byte)0x20);
            // Lines that were empty or held only spaces produce no output at all, not even an
            // empty line.
            if (line.IsEmpty) continue;
            output.Write(line);
            output.WriteByte(0x0a);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Writes the leading command bytes, then the braille with each page break replaced by a padded
    /// page end, then a padded page end for the last page, then LentekTen100Reset. The array is
    /// sized up front from the arguments and filled by position.
    /// </summary>
    internal static byte[] FrameLentekTen100(
        byte[] paddedBraille,
        int sourcePhysicalLines,
        int pageWidth,
        int pagePadding,
        bool duplex)
    {

        // Written at offset 0, ahead of the braille: LentekTen100Code followed by the duplex or
        // reset string, as ASCII.
        var footer = Encoding.ASCII.GetBytes(
            LentekTen100Code + (duplex ? LentekTen100Duplex : LentekTen100Reset));
        var reset = Encoding.ASCII.GetBytes(LentekTen100Reset);
        // Used as the number of CR LF pairs written before each form feed; e.g. pagePadding 42 and
        // pageWidth 40 give 2, so each page ends 0D 0A 0D 0A 0C.
        var horizontalPadding = pagePadding - pageWidth;
        // Computed in long so large line counts cannot overflow int before the comparison with the
        // cap.
        var expectedLength = paddedBraille.LongLength +
            (long)sourcePhysicalLines * horizontalPadding * 2 +
            footer.Length + reset.Length + 1;
        if (expectedLength > 33_554_432)
            throw new BraillePreparationException(
                "Il lavoro supera il limite di byte con le righe di completamento TEN-100.");
        var framed = new byte[(int)expectedLength];
        footer.CopyTo(framed, 0);
        var position = footer.Length;
        // An input 0x0C is not copied; AppendLentekEmbosserPage writes the padding pairs and a new
        // 0x0C in its place.
        foreach (var value in paddedBraille)
        {
            if (value == 0x0c)
            {
                AppendLentekEmbosserPage();
            }
            else
            {
                framed[position++] = value;
            }
        }
        // The last page has no 0x0C in the input, so it is closed here and the reset string
        // follows right after it.
        AppendLentekEmbosserPage();
        reset.CopyTo(framed, position);
        return framed;

        // Local function sharing framed and position with the enclosing method, so every call
        // advances the same write cursor.
        void AppendLentekEmbosserPage()
        {
            for (var row = 0; row < horizontalPadding; row++)
            {
                framed[position++] = 0x0d;
                framed[position++] = 0x0a;
            }
            framed[position++] = 0x0c;
        }
    }

    /// <summary>
    /// Replaces page breaks with CR LF padding so that each sheet reaches CranmerPhysicalLines
    /// lines, and sends no form feed at all. paddedBraille is expected to hold exactly sourcePages
    /// - 1 form feeds, one between each pair of pages, so the computed length is filled exactly.
    /// </summary>
    internal static byte[] FrameCranmerLines(
        byte[] paddedBraille,
        int sourcePages,
        int sourceLinesPerPage)
    {
        // E.g. 22 lines per page gives 3 padding pairs; 2 pages in an input of length N with one
        // 0x0C give N - 1 + 2 * 3 * 2 = N + 11 bytes.
        var padding = CranmerPhysicalLines - sourceLinesPerPage;
        var expectedLength = paddedBraille.Length - (sourcePages - 1) +
            sourcePages * padding * 2;
        var framed = new byte[expectedLength];
        var offset = 0;
        foreach (var value in paddedBraille)
        {
            if (value == 0x0c)
            {
                AppendCarriageReturns();
            }
            else
            {
                framed[offset++] = value;
            }
        }
        // Pads the final page, which has no trailing 0x0C in the input.
        AppendCarriageReturns();
        return framed;

        // Shares framed and offset with the loop and writes padding CR LF pairs only.
        void AppendCarriageReturns()
        {
            for (var row = 0; row < padding; row++)
            {
                framed[offset++] = 0x0d;
                framed[offset++] = 0x0a;
            }
        }
    }
}
