/*
 * Holds what Windows reports for one print queue and derives from it whether raw Braille data may
 * be sent directly. RAW support counts as Unknown when no data types are listed, and CanUseRaw
 * still allows that case. CanUseRaw refuses only virtual drivers, queues with no RAW among their
 * listed types, and queues classed as file output. Describe turns the same derived values into
 * Italian lines for the user.
 */
namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Diagnosi sintetica di una coda Windows.
/// </summary>
public sealed record BrailleQueueDiagnostic(
    string QueueName,
    string DriverName,
    string PortName,
    string PrintProcessor,
    string DefaultDataType,
    IReadOnlyList<string> SupportedDataTypes,
    uint Status,
    uint Jobs,
    int? DataTypeQueryError = null)
{
    /// <summary>
    /// Driver names are matched after trimming and ignoring case.
    /// </summary>
    private static readonly string[] VirtualDrivers = ["microsoft print to pdf", "microsoft xps document writer", "microsoft shared fax driver"];

    /// <summary>
    /// Stato di compatibilità dedotto dai dati Windows.
    /// </summary>
    public BrailleRawSupport RawSupport => SupportedDataTypes is { Count: > 0 }
        ? SupportedDataTypes.Any(type => type.Equals("RAW", StringComparison.OrdinalIgnoreCase))
            ? BrailleRawSupport.Supported
            : BrailleRawSupport.NotSupported
        : BrailleRawSupport.Unknown;

    /// <summary>
    /// Indica una stampante virtuale non valida per punti in rilievo.
    /// </summary>
    public bool IsVirtualPrinter => VirtualDrivers.Contains(DriverName.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Indica se l’invio diretto è possibile senza dichiarazioni incompatibili.
    /// </summary>
    public bool CanUseRaw => !IsVirtualPrinter && RawSupport != BrailleRawSupport.NotSupported && ConnectionKind != "file";

    /// <summary>
    /// Tipo di collegamento determinato dalle porte configurate.
    /// </summary>
    public string ConnectionKind
    {
        get
        {
            // Each comma-separated port is classified by its prefix, ignoring case, and repeated
            // kinds collapse. For example, "USB001,USB002" gives "USB", while "USB001,COM1" gives
            // "porte miste".
            var kinds = PortName.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(port =>
                    port.StartsWith("file:", StringComparison.OrdinalIgnoreCase) || port.Equals("PORTPROMPT:", StringComparison.OrdinalIgnoreCase) ? "file" :
                    port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ? "USB" :
                    port.StartsWith("LPT", StringComparison.OrdinalIgnoreCase) ? "parallela" :
                    port.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ? "seriale" :
                    port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) || port.Contains("://", StringComparison.Ordinal) ? "rete" :
                    "non determinato")
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // Any file port outweighs all the others. A port string that is empty or holds only
            // commas gives "non determinato".
            return kinds.Contains("file", StringComparer.Ordinal) ? "file" : kinds.Length switch { 0 => "non determinato", 1 => kinds[0], _ => "porte miste" };
        }
    }

    /// <summary>
    /// Descrizione breve della diagnosi.
    /// </summary>
    public string Describe()
    {
        // The first four lines are always present; the fourth is chosen by the RAW support state.
        var lines = new List<string>
        {
            "Driver: " + DriverName,
            "Collegamento della coda: " + ConnectionKind,
            "Formato predefinito: " + DefaultDataType,
            RawSupport switch
            {
                BrailleRawSupport.Supported => "Il processore di stampa dichiara di accettare il formato RAW usato da Syvolor.",
                BrailleRawSupport.NotSupported => "Il processore di stampa non dichiara il formato RAW. Scegli una coda configurata con il driver e il percorso indicati dal produttore; puoi conservare il piano esportando il BRF.",
                _ => "I formati accettati non sono stati determinati. Questo dato non dimostra un’incompatibilità: puoi proseguire con il profilo verificato sulla stampante."
            }
        };
        // The virtual-printer warning takes precedence, so a virtual queue never also gets the
        // file-port warning.
        if (IsVirtualPrinter) lines.Add("Questa coda produce un file o un fax e non stampa punti Braille in rilievo. Scegli la coda della stampante Braille.");
        else if (ConnectionKind == "file") lines.Add("Questa coda può usare una porta di uscita su file. Scegli una coda collegata alla stampante Braille oppure esporta il BRF e conserva il piano.");
        // The status flags are tested independently, so several warnings can appear together.
        if ((Status & 0x00000001) != 0) lines.Add("Windows segnala la coda sospesa: controllala prima dell’invio.");
        if ((Status & 0x00000080) != 0) lines.Add("Windows segnala la stampante non in linea: controlla collegamento e stato del dispositivo.");
        if ((Status & 0x00000010) != 0) lines.Add("Windows segnala carta esaurita.");
        if ((Status & 0x00000002) != 0) lines.Add("Windows segnala un errore della coda o della stampante.");
        if (Jobs > 0) lines.Add($"Lavori già presenti nella coda: {Jobs}. Controllali per evitare copie ripetute.");
        // This closing caveat is always appended, whatever the status.
        lines.Add("Questi dati provengono dalla coda Windows e possono essere incompleti o non aggiornati. Non verificano i punti sulla carta né le impostazioni attive del dispositivo.");
        // The lines are joined with the platform newline.
        return string.Join(Environment.NewLine, lines);
    }
}
