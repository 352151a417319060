/*
 * Validates, stores and reports eBiblos context events kept from an import, and blocks Braille
 * preparation while any remain. Every method that takes a report rebuilds its events through
 * BuildReport, which re-runs AnalyzeRecord and the count, order and size limits, so a caller's
 * report object is not used as handed in. Reports travel as JSON in the document's custom metadata
 * under MetadataKey. DeserializeReport checks exact keys before typed deserialization, and the
 * document-level check runs the nested-record check before looking at the stored report.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Core.Import;

public static partial class EbiblosContexts
{
    public const int RecordType = -1024;
    public const int Schema = 1;
    public const int MaximumEvents = 2048;
    public const int MaximumLinesPerEvent = 128;
    public const int MaximumLineCharacters = 64 * 1024;
    public const int MaximumEventBytes = 256 * 1024;
    /// <summary>
    /// Caps the summed UTF-8 size of all raw lines in one report, counted by BuildReport.
    /// </summary>
    public const int MaximumReportBytes = 1024 * 1024;
    /// <summary>
    /// Caps the UTF-8 size of the serialized JSON, both when writing and when reading.
    /// </summary>
    public const int MaximumStoredBytes = 8 * 1024 * 1024;
    public const string MetadataKey = "talbelix.source.ebiblos.context-events-v1-json";
    /// <summary>
    /// No byte-order mark, and invalid UTF-16 such as a lone surrogate throws instead of being
    /// replaced, so byte counts fail on bad text.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly JsonSerializerOptions JsonOptions = new() { MaxDepth = 16 };

    /// <summary>
    /// Each event is rebuilt from its raw fields, so flags a caller may have set are recomputed
    /// rather than copied.
    /// </summary>
    public static EbiblosContextReport BuildReport(IEnumerable<EbiblosContextEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        var copied = new List<EbiblosContextEvent>();
        // Starting at 0 and -1 means the first record number must be at least 1 and the first
        // offset at least 0.
        int previousRecord = 0, previousOffset = -1;
        long aggregateRawLineBytes = 0;
        foreach (var item in events)
        {
            // The count is checked before adding, so exactly 2048 events pass and the 2049th
            // throws.
            if (item is null || copied.Count == MaximumEvents) throw new InvalidDataException("Contesti eBiblos mancanti o oltre il limite di 2048 eventi.");
            var revalidated = AnalyzeRecord(item.RecordNumber, item.SourceByteOffset, item.Query, item.RawLines, item.SourceRecordSha256);
            // Both record number and byte offset must rise strictly, which also rejects
            // duplicates.
            if (revalidated.RecordNumber <= previousRecord || revalidated.SourceByteOffset <= previousOffset)
                throw new InvalidDataException("Contesti eBiblos duplicati o fuori dall'ordine dei record originali.");
            // Each line counts its UTF-8 bytes plus two; lines "ab" and "c" add 4 + 3 = 7.
            aggregateRawLineBytes += revalidated.RawLines.Sum(static l => (long)Utf8.GetByteCount(l) + 2);
            if (aggregateRawLineBytes > MaximumReportBytes) throw new InvalidDataException("Archivio dei contesti eBiblos oltre un MiB di dati originali.");
            copied.Add(revalidated);
            previousRecord = revalidated.RecordNumber;
            previousOffset = revalidated.SourceByteOffset;
        }
        return new EbiblosContextReport(Schema, copied.AsReadOnly());
    }

    public static string SerializeReport(EbiblosContextReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (report.Schema != Schema) throw new InvalidDataException("Versione del rapporto contesti eBiblos non supportata.");
        // Revalidate rather than serializing arbitrary caller-constructed event collections.
        var revalidated = BuildReport(report.Events);
        var stored = new StoredReport(Schema, revalidated.Events.Select(static e => new StoredEvent(
            e.RecordNumber, e.SourceByteOffset, e.Query, e.SourceRecordSha256, e.RawLines)).ToArray());
        var json = JsonSerializer.Serialize(stored, JsonOptions);
        // The limit is checked on the final JSON, so the same bound holds when DeserializeReport
        // reads it back.
        if (Utf8.GetByteCount(json) > MaximumStoredBytes) throw new InvalidDataException("Rapporto dei contesti eBiblos oltre il limite di serializzazione.");
        return json;
    }

    public static EbiblosContextReport DeserializeReport(string json)
    {
        // A UTF-16 string never encodes to fewer UTF-8 bytes than its length, so this cheap check
        // rejects oversized input before counting bytes.
        if (json is null || json.Length > MaximumStoredBytes) throw new InvalidDataException("Rapporto dei contesti eBiblos mancante o eccessivo.");
        try
        {
            if (Utf8.GetByteCount(json) > MaximumStoredBytes) throw new InvalidDataException("Rapporto dei contesti eBiblos eccessivo.");
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
            // The serializer alone would skip unknown members, so exact keys are enforced here
            // first.
            ValidateExactKeys(document.RootElement, "Schema", "Events");
            if (!document.RootElement.TryGetProperty("Events", out var storedEvents) || storedEvents.ValueKind != JsonValueKind.Array || storedEvents.GetArrayLength() > MaximumEvents)
                throw new InvalidDataException("Elenco dei contesti eBiblos mancante o eccessivo.");
            foreach (var storedEvent in storedEvents.EnumerateArray())
                ValidateExactKeys(storedEvent, "RecordNumber", "SourceByteOffset", "Query", "SourceRecordSha256", "RawLines");
            var stored = JsonSerializer.Deserialize<StoredReport>(json, JsonOptions);
            // A null result gives a null Schema, which differs from Schema and throws.
            if (stored?.Schema != Schema || stored.Events is null) throw new InvalidDataException("Versione o struttura del rapporto contesti eBiblos non supportata.");
            // The Select is lazy and runs inside BuildReport within the try, so its failures are
            // wrapped by the catch below.
            return BuildReport(stored.Events.Select(static e => e is null
                ? throw new InvalidDataException("Contesto eBiblos mancante.")
                : AnalyzeRecord(e.RecordNumber, e.SourceByteOffset, e.Query, e.RawLines ?? throw new InvalidDataException("Campi del contesto eBiblos mancanti."), e.SourceRecordSha256)));
        }
        catch (Exception ex) when (ex is JsonException or EncoderFallbackException or ArgumentException)
        {
            throw new InvalidDataException("Rapporto dei contesti eBiblos non valido: nessuna regola è stata applicata.", ex);
        }
    }

    public static string ToText(EbiblosContextReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (report.Schema != Schema) throw new InvalidDataException("Versione del rapporto contesti eBiblos non supportata.");
        var canonical = BuildReport(report.Events);
        // When the rebuilt report needs no manual review, only a fixed sentence is returned.
        if (!canonical.RequiresManualReview) return "Nessun marcatore di contesto eBiblos osservato nel flusso analizzato.";
        var text = new StringBuilder();
        // The output is one header line, then two lines per event, then a closing sentence.
        text.AppendLine($"Contesti eBiblos originali conservati: {canonical.Events.Count}. Nessun contesto originale viene applicato automaticamente.");
        foreach (var item in canonical.Events)
        {
            text.AppendLine($"Record {item.RecordNumber}, byte sorgente {item.SourceByteOffset}. {(item.HasRecognizedPayload ? "Struttura dei tre campi riconosciuta; riferimento alla tabella o al gruppo originale ancora da risolvere." : "Struttura non completamente riconosciuta; dati conservati senza interpretarli.")}");
            text.AppendLine($"Richiesta del codice di inizio: {FormatNullableBoolean(item.EntryCodeRequested)}. Richiesta del codice di fine: {FormatNullableBoolean(item.ExitCodeRequested)}. Codici effettivi e intervalli nel testo ancora da verificare.");
        }
        text.Append("Prima di produrre il Braille occorre ricostruire e verificare i contesti. La presenza dei dati originali non garantisce una traduzione fedele.");
        return text.ToString();
    }

    public static void RequireAutomaticPreparationAllowed(EbiblosContextReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (report.Schema != Schema) throw new BraillePreparationException("Versione del rapporto contesti eBiblos non supportata: rivedere l'importazione.");
        var canonical = BuildReport(report.Events);
        // Errors from BuildReport leave as InvalidDataException; only a report needing review
        // raises BraillePreparationException.
        if (canonical.RequiresManualReview) throw new BraillePreparationException($"Il documento contiene {canonical.Events.Count} contesti eBiblos originali non risolti. Ricostruire e verificare i contesti prima della preparazione Braille; nessuna tabella italiana è stata assegnata per ipotesi.");
    }

    public static void RequireNoUnresolvedContexts(EbiblosContextReport report) => RequireAutomaticPreparationAllowed(report);

    public static EbiblosContextReport? ReadFromDocument(DocumentContent document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Missing metadata, a missing Custom map or an absent key all give null, while a key
        // present with a null value throws.
        if (document.Metadata?.Custom?.TryGetValue(MetadataKey, out var json) != true) return null;
        return DeserializeReport(json ?? throw new InvalidDataException("Rapporto dei contesti eBiblos mancante."));
    }

    public static void RequireAutomaticPreparationAllowed(DocumentContent document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Nested records are a separate, document-level import condition, checked ahead of the
        // optional context report.
        EbiblosNestedRecovery.RequireAutomaticPreparationAllowed(document);
        // With no stored report, only the nested-record check above applies.
        if (document.Metadata?.Custom?.TryGetValue(MetadataKey, out var json) != true) return;
        try { RequireAutomaticPreparationAllowed(DeserializeReport(json ?? throw new InvalidDataException("Rapporto dei contesti eBiblos mancante."))); }
        catch (InvalidDataException ex) { throw new BraillePreparationException("I dati conservati dei contesti eBiblos non sono validi. Rivedere l'importazione prima di preparare il Braille. " + ex.Message); }
    }

    /// <summary>
    /// Only "0" and "-1" are recognized; any other text, null included, stays unresolved.
    /// </summary>
    internal static bool? ParseNullableBoolean(string? value) => value switch { "0" => false, "-1" => true, _ => null };
    internal static string? FormatNullableBoolean(bool? value) => value == true ? "sì" : value == false ? "no" : "non risolta";
    private static void ValidateExactKeys(JsonElement element, params string[] expected)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Oggetto del rapporto contesti eBiblos mancante.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
            if (!expected.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name)) throw new InvalidDataException("Campi del rapporto contesti eBiblos duplicati o non supportati.");
        // Since every name is known and unique, an equal count means none is missing; four of five
        // keys give 4 ≠ 5.
        if (seen.Count != expected.Length) throw new InvalidDataException("Campi obbligatori del rapporto contesti eBiblos mancanti.");
    }

    /// <summary>
    /// Property names are pinned explicitly, so the stored keys stay those that ValidateExactKeys
    /// expects.
    /// </summary>
    private sealed record StoredReport(
        [property: JsonPropertyName("Schema")] int Schema,
        [property: JsonPropertyName("Events")] IReadOnlyList<StoredEvent> Events);
    private sealed record StoredEvent(
        [property: JsonPropertyName("RecordNumber")] int RecordNumber,
        [property: JsonPropertyName("SourceByteOffset")] int SourceByteOffset,
        [property: JsonPropertyName("Query")] int Query,
        [property: JsonPropertyName("SourceRecordSha256")] string SourceRecordSha256,
        [property: JsonPropertyName("RawLines")] IReadOnlyList<string> RawLines);
}
