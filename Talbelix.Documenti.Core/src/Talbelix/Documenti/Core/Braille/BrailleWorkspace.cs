namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Profilo del motore Liblouis che ha prodotto un output compatibile. La chiave non e'
/// una combinazione nominale: e' l'hash delle tabelle effettive che possono cambiare
/// il risultato BRF/ETX/ETD.
/// </summary>
public sealed record BrailleProjectProfile(
    string MainTableFileName,
    string MainTableSha256,
    IReadOnlyDictionary<string, string> TableSha256);

/// <summary>
/// Positional record: value equality compares every member, including TranslationProfile.
/// DeviceProfile and Contexts are skipped by System.Text.Json when null, so data without them
/// writes no such fields, and reading it back leaves both null. BrfProfileId is a plain string that
/// the shown code does not check, and the fields can be set only at construction or through a with
/// expression, never changed afterwards.
/// </summary>
public sealed record BrailleProjectData(
    DocumentContent Source,
    BrailleLayoutOptions Layout,
    BrailleStructureOptions Structure,
    BraillePrintSelection Selection,
    BrailleEditorialReview Review,
    BrailleProjectProfile TranslationProfile,
    string BrfProfileId)
{
    /// <summary>Snapshot dell'intero profilo dispositivo, quando il progetto nasce da "Prepara
    /// file da stampare". Sopravvive al riavvio; non viene mai scritto nell'export
    /// (Compatibilita' quiet by default): serve solo a mostrare e riprodurre carta/margini
    /// tra sessioni diverse. null nei progetti vecchi o nati dal semplice BRF.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public EmbosserDeviceProfile? DeviceProfile { get; init; }

    /// <summary>Contesto Unified per i punti che cambiano significato (tabelle modali come
    /// nemeth/comp1). null per proget vecchi o tabelle senza contesti: il motore emette
    /// nessun escape e il comportamento e' invariato. Serializzato nel progetto (i proget
    /// esistenti senza il campo restano identici in lettura).</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public BrailleContextPlan? Contexts { get; init; }
}

/// <summary>File di lavoro Braille (.tadb), versionato accanto ad altri progetti TalbeLix.</summary>
public sealed record BrailleWorkProject(
    int Schema,
    BrailleProjectData Data,
    string DataSha256);
