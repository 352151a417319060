using System.Text;

namespace Talbelix.Documenti.Core.Import;

public static partial class EbiblosContexts
{
    /// <summary>Keys of the three fields of a context control: table (or group) "tbl", entry code "pnt", exit code "pxt".</summary>
    private static readonly string[] KnownKeys = ["tbl", "pnt", "pxt"];

    /// <summary>
    /// Rebuilds one context event from its raw lines only: limits, "key=value" fields, and the table
    /// token and code requests when exactly the three known fields are present.
    /// </summary>
    internal static EbiblosContextEvent AnalyzeRecord(int recordNumber, int sourceByteOffset, int query, IReadOnlyList<string> rawLines, string sourceRecordSha256)
    {
        if (recordNumber < 1 || sourceByteOffset < 0 || rawLines is null || rawLines.Count > MaximumLinesPerEvent
            || sourceRecordSha256 is not { Length: 64 } || !sourceRecordSha256.All(Uri.IsHexDigit) || rawLines.Any(static line => line is null || line.Length > MaximumLineCharacters || line.Contains('\r') || line.Contains('\n')))
            throw new InvalidDataException("Contesto eBiblos fuori dai limiti o con campi non validi.");
        if (rawLines.Sum(static line => (long)Utf8.GetByteCount(line) + 2) > MaximumEventBytes) throw new InvalidDataException("Contesto eBiblos oltre il limite di dati originali.");
        var fields = new List<EbiblosContextField>(); var warnings = new List<string>();
        foreach (var line in rawLines)
        {
            var separator = line.IndexOf('=');
            var key = separator < 0 ? line : line[..separator];
            fields.Add(new(key, separator < 0 ? "" : line[(separator + 1)..], separator > 0 && KnownKeys.Contains(key, StringComparer.Ordinal)));
        }
        var recognized = fields.Count == KnownKeys.Length && fields.Select(static f => f.Key).Order(StringComparer.Ordinal).SequenceEqual(KnownKeys.Order(StringComparer.Ordinal)) && fields.All(static f => f.RecognizedKey);
        if (!recognized) warnings.Add("Campi del contesto non riconosciuti: conservati senza interpretazione.");
        string Value(string key) => fields.FirstOrDefault(f => f.Key == key)?.RawValue ?? "";
        return new EbiblosContextEvent(recordNumber, sourceByteOffset, query, sourceRecordSha256.ToUpperInvariant(), rawLines.ToArray(), fields.AsReadOnly(),
            recognized ? Value("tbl") : "", recognized ? ParseNullableBoolean(Value("pnt")) : null, recognized ? ParseNullableBoolean(Value("pxt")) : null,
            recognized, warnings.AsReadOnly());
    }
}
