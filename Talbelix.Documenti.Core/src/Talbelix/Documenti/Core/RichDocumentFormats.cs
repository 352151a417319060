/*
 * Reads and writes TADOC packages: zip archives whose document.json entry holds an envelope made
 * of a schema version, the document model and an optional content hash. Export validates the
 * model, picks a schema version from the features the model uses, serializes it and writes that
 * single entry. Import copies the input into memory under a size limit, deserializes the envelope,
 * optionally checks the model hash against a recovery registry value, rewrites formulas,
 * validates, and rejects files whose declared version is lower than their features require.
 * LoadSnapshot reads a snapshot stored inside another package and accepts it only while a hash of
 * the package's other entries still matches. The remaining helpers handle XML bytes, hashing,
 * image extensions, numbers, URIs and colours.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
    /// <summary>
    /// XML namespace constants for WordprocessingML, XHTML, package relationships, Dublin Core,
    /// OPF, DrawingML, EPUB operations and custom document properties.
    /// </summary>
    internal static readonly XNamespace WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    internal static readonly XNamespace XhtmlNamespace = "http://www.w3.org/1999/xhtml";
    internal static readonly XNamespace RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    internal static readonly XNamespace PackageRelationshipsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    internal static readonly XNamespace DublinCoreNamespace = "http://purl.org/dc/elements/1.1/";
    internal static readonly XNamespace opfNamespace = "http://www.idpf.org/2007/opf";
    internal static readonly XNamespace DrawingMainNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
    internal static readonly XNamespace WordDrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    internal static readonly XNamespace PictureNamespace = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    internal static readonly XNamespace Epub = "http://www.idpf.org/2007/ops";
    internal static readonly XNamespace CustomProps = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
    internal static readonly XNamespace PropertyTypes = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
    /// <summary>
    /// UTF-8 without a byte order mark, so XML written by SerializeXml starts directly with its
    /// declaration.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false);
    /// <summary>JSON options of document.json (TADOC); ModelSha256 uses the default ones instead.</summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { MaxDepth = 128 };

    /// <summary>
    /// Validation runs before the archive is created, so an invalid model throws without writing
    /// any entry; leaveOpen keeps the caller's stream usable once the zip is disposed and its
    /// directory is written.
    /// </summary>
    public static void ExportTadoc(DocumentContent document, Stream output)
    {
        DocumentModel.Validate(document);
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        WriteEntry(zip, "document.json", SerializeDocumentJson(document));
    }

    public static LoadResult ImportTadoc(Stream input)
    {
        // A null expected hash turns off the recovery comparison in ReadEnvelope.
        return ReadArchive(input, expectedStoredModelSha256: null);
    }

    /// <summary>Riapre un file di recupero solo se il suo modello corrisponde a quello salvato nel registro.</summary>
    public static LoadResult ImportRecoveryTadoc(Stream input, string expectedStoredModelSha256)
    {
        // Rejecting null or empty here means a recovery import always performs the hash
        // comparison.
        ArgumentException.ThrowIfNullOrEmpty(expectedStoredModelSha256);
        return ReadArchive(input, expectedStoredModelSha256);
    }

    private static LoadResult ReadArchive(Stream input, string? expectedStoredModelSha256)
    {
        // The whole archive is copied into memory with a 32 * 1024 * 1024 = 33,554,432 byte limit
        // before the zip is opened.
        using var memory = DocumentFormats.ReadBounded(input, 32 * 1024 * 1024);
        using var zip = new ZipArchive(memory, ZipArchiveMode.Read, leaveOpen: true);
        var envelope = ReadEnvelope(DocumentFormats.GetRequiredEntry(DocumentFormats.IndexZipEntries(zip), "document.json"), out int convertedOmml, expectedStoredModelSha256);
        // ReadEnvelope has already validated the rewritten model; this call collects that model's
        // warnings for the result.
        var warnings = DocumentModel.Validate(envelope.Document).ToList();
        AddFormulaNotice(warnings, convertedOmml);
        return new LoadResult(envelope.Document, warnings);
    }

    /// <summary>Hash sul solo modello logico: salvarlo insieme non può renderlo autoreferenziale.</summary>
    public static string ModelSha256(DocumentContent document)
    {
        // Uses the default serializer options rather than JsonOptions, and hashes only the model,
        // so the value depends neither on the envelope version nor on the content hash stored
        // beside it. The output is uppercase hex.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(document)));
    }

    private static byte[] SerializeDocumentJson(DocumentContent document, string? contentHash = null)
    {
        var metadataCustom = document.Metadata?.Custom;
        bool nestedRecovery = metadataCustom is not null
            && (metadataCustom.ContainsKey("talbelix.source.ebiblos.ledger-json")
             || metadataCustom.ContainsKey("talbelix.source.ebiblos.context-events-v1-json"));
        bool nestedUnresolved = Talbelix.Documenti.Core.Import.EbiblosNestedRecovery.HasUnresolved(document);
        bool sourceCorrections = document.Tables is { } tables && tables.Any(DelegateCache.TableMergeTest ??= DelegateCache.Instance.TableHasVerticalMerge);
        // The checks run from the highest version down, so the first feature found sets the
        // version: a model with formulas and a page layout but no newer feature gets 6, and a
        // model using none of these features gets 1.
        int schemaVersion = DocumentListSequences.HasExplicitNumbering(document)
            ? 15 : DocumentTextFields.HasPageFields(document) ? 14 : DocumentTextFields.HasReferences(document) ? 13
            : DocumentTextFields.HasFields(document) ? 12 : DocumentSections.HasSections(document) ? 11 : DocumentPages.HasRichLinks(document.PageLayout) ? 10
            : DocumentPages.HasRichFields(document.PageLayout) ? 9 : DocumentPages.HasRichStories(document.PageLayout) ? 8
            : document.PageLayout?.MirrorMargins == true ? 7 : document.PageLayout is not null ? 6 : sourceCorrections ? 5
            : nestedUnresolved ? 4 : nestedRecovery ? 3 : DocumentMath.HasFormulas(document) ? 2 : 1;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Envelope(schemaVersion, document, contentHash), JsonOptions);
        // 8 * 1024 * 1024 = 8,388,608 bytes, the same limit ReadEnvelope applies when reading, so
        // anything written here fits that read limit.
        if (bytes.Length > 8 * 1024 * 1024)
            throw new InvalidDataException("Il documento JSON supera il limite di 8 MiB. Suddividere il documento o ridurre le immagini.");
        return bytes;
    }

    /// <summary>
    /// Runs the full serialization, including the size check, only for its exceptions; the bytes
    /// are discarded.
    /// </summary>
    internal static void VerifySerializable(DocumentContent document)
        => _ = SerializeDocumentJson(document);

    private static Envelope ReadEnvelope(ZipArchiveEntry entry, out int convertedOmml, string? expectedStoredModelSha256 = null)
    {
        using var source = entry.Open();
        using var memory = DocumentFormats.ReadBounded(source, 8 * 1024 * 1024);
        Envelope envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<Envelope>(memory, JsonOptions)
                ?? throw new InvalidDataException("Documento TADOC vuoto.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Documento JSON non valido.", exception);
        }

        // Only versions 1 through 15 are accepted; 0, negative and higher values are rejected.
        if (envelope.SchemaVersion is not (1 or 2 or 3 or 4 or 5 or 6 or 7 or 8 or 9 or 10 or 11 or 12 or 13 or 14 or 15))
            throw new InvalidDataException("Versione TADOC non supportata: " + envelope.SchemaVersion);
        if (envelope.Document is null)
            throw new InvalidDataException("Documento TADOC assente.");
        // Compared before the formula rewrite, so the hash is taken on the model exactly as
        // stored; case is ignored because a stored value may use lowercase hex.
        if (expectedStoredModelSha256 is not null
            && !string.Equals(ModelSha256(envelope.Document), expectedStoredModelSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Il modello recuperato non corrisponde al registro.");

        // RewriteFormulas returns a new model; the with expression keeps the declared version and
        // content hash unchanged.
        envelope = envelope with { Document = DocumentMath.RewriteFormulas(envelope.Document, out convertedOmml) };
        DocumentModel.Validate(envelope.Document);
        // Each check sets a version floor for one feature: a file declaring version 12 that
        // contains REF references passes the 15 and 14 checks and fails at the 13 check.
        if (envelope.SchemaVersion < 15 && DocumentListSequences.HasExplicitNumbering(envelope.Document))
            throw new InvalidDataException("Le identità e i numeri iniziali degli elenchi richiedono lo schema documento15.");
        if (envelope.SchemaVersion < 14 && DocumentTextFields.HasPageFields(envelope.Document))
            throw new InvalidDataException("I campi pagina nel corpo richiedono lo schema documento14.");
        if (envelope.SchemaVersion < 13 && DocumentTextFields.HasReferences(envelope.Document))
            throw new InvalidDataException("I rimandi REF richiedono lo schema documento13.");
        if (envelope.SchemaVersion < 12 && DocumentTextFields.HasFields(envelope.Document))
            throw new InvalidDataException("I campi nel testo richiedono lo schema documento12.");
        if (envelope.SchemaVersion < 11 && DocumentSections.HasSections(envelope.Document))
            throw new InvalidDataException("Le sezioni di pagina richiedono lo schema documento11.");
        if (envelope.SchemaVersion < 10 && DocumentPages.HasRichLinks(envelope.Document.PageLayout))
            throw new InvalidDataException("I collegamenti nelle testate ricche richiedono lo schema documento10.");
        if (envelope.SchemaVersion < 9 && DocumentPages.HasRichFields(envelope.Document.PageLayout))
            throw new InvalidDataException("I campi nelle testate ricche richiedono lo schema documento9.");
        if (envelope.SchemaVersion < 8 && DocumentPages.HasRichStories(envelope.Document.PageLayout))
            throw new InvalidDataException("Le testate ricche richiedono lo schema documento8.");
        if (envelope.SchemaVersion < 7 && envelope.Document.PageLayout?.MirrorMargins == true)
            throw new InvalidDataException("I margini speculari richiedono lo schema documento7.");
        if (envelope.SchemaVersion < 6 && envelope.Document.PageLayout is not null)
            throw new InvalidDataException("Le impostazioni di pagina richiedono lo schema documento6.");
        // Same table test as sourceCorrections in SerializeDocumentJson: any vertical merge needs
        // version 5.
        if (envelope.SchemaVersion < 5 && envelope.Document.Tables?.Any(DelegateCache.TableMergeTestAlt ??= DelegateCache.Instance.TableHasMergedRows) == true)
            throw new InvalidDataException("Le unioni verticali richiedono lo schema documento5; la versione dichiarata non può ignorare la struttura.");
        return envelope;
    }

    private static LoadResult? LoadSnapshot(Dictionary<string, ZipArchiveEntry> entries, string snapshotPath, List<string> warnings)
    {
        // A missing snapshot returns null without adding a warning.
        if (!entries.TryGetValue(snapshotPath, out var snapshot)) return null;
        var envelope = ReadEnvelope(snapshot, out int convertedOmml);
        // The hash covers every entry except the snapshot itself (and directory entries), so the
        // snapshot that stores it does not enter its own input. Any other entry changed by another program makes the
        // snapshot count as stale.
        string currentHash = ComputeContentHash(entries.Where(new PackageEntryFilter { snapshotPath = snapshotPath }.IsPackageFile)
            .ToDictionary(pair => pair.Key, pair => ReadEntryBytes(pair.Value)));
        // The comparison is ordinal, so the stored hash must match ComputeContentHash's uppercase
        // output exactly; a snapshot without a stored hash never matches and counts as stale.
        if (!string.Equals(envelope.ContentSha256, currentHash, StringComparison.Ordinal))
        {
            warnings.Add("Il contenuto è stato modificato da un altro programma: proprietà aggiuntive Talbelix ignorate per evitare dati obsoleti.");
            return null;
        }
        warnings.AddRange(DocumentModel.Validate(envelope.Document));
        AddFormulaNotice(warnings, convertedOmml);
        // The warnings are copied into an array; the list passed in still holds them as well.
        return new LoadResult(envelope.Document, warnings.ToArray());
    }

    private static void AddFormulaNotice(List<string> warnings, int convertedOmml)
    {
        if (convertedOmml > 0)
            warnings.Add($"Lettura delle formule aggiornata per {convertedOmml} oggetti. Le equazioni originali restano nel documento.");
    }

    private static byte[] SerializeXml(XDocument document)
    {
        using var memory = new MemoryStream();
        var settings = new System.Xml.XmlWriterSettings { Encoding = Utf8, Indent = false, CloseOutput = false };
        // The writer is disposed in its own using block so that it flushes into memory before
        // ToArray reads the bytes.
        using (var writer = System.Xml.XmlWriter.Create(memory, settings)) document.Save(writer);
        return memory.ToArray();
    }

    private static byte[] ReadEntryBytes(ZipArchiveEntry entry)
    {
        using var source = entry.Open();
        // Each entry is read under the same 8 MiB limit used for document.json.
        using var memory = DocumentFormats.ReadBounded(source, 8 * 1024 * 1024);
        return memory.ToArray();
    }

    private static void WriteEntry(ZipArchive zip, string name, byte[] bytes,
        CompressionLevel compression = CompressionLevel.Optimal)
    {
        // Matches the read limit so that a written entry can be reopened.
        if (bytes.Length > 8 * 1024 * 1024)
            throw new InvalidDataException("Il contenuto " + name + " supera 8 MiB e non potrebbe essere riaperto. Suddividere il documento prima di salvarlo.");
        using var stream = zip.CreateEntry(name, compression).Open();
        stream.Write(bytes);
    }

    private static string ComputeSha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Entries are sorted by ordinal key, so the archive order does not affect the hash. Each entry
    /// adds the name's byte count, the name, the content length and the content; the length
    /// prefixes keep boundaries apart, so entries "ab" + "c" and "a" + "bc" hash differently.
    /// BitConverter writes these lengths as 4-byte ints in machine byte order.
    /// </summary>
    private static string ComputeContentHash(IReadOnlyDictionary<string, byte[]> entries)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var pair in entries.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
        {
            var name = System.Text.Encoding.UTF8.GetBytes(pair.Key);
            hash.AppendData(BitConverter.GetBytes(name.Length));
            hash.AppendData(name);
            hash.AppendData(BitConverter.GetBytes(pair.Value.Length));
            hash.AppendData(pair.Value);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Null or any other content type throws NotSupportedException.
    /// </summary>
    private static string GetImageExtension(string? contentType) => contentType switch
    {
        "image/png" => ".png", "image/jpeg" => ".jpg", "image/gif" => ".gif", "image/bmp" => ".bmp",
        "image/tiff" => ".tif", _ => throw new NotSupportedException("Per esportare l'immagine usare PNG, JPEG, GIF, BMP o TIFF; TADOC conserva anche i dati originali."),
    };

    /// <summary>
    /// Invariant culture with up to eight decimal places and no trailing zeros: 2.0 gives "2", 1.5
    /// gives "1.5" and 0.123456789 gives "0.12345679".
    /// </summary>
    private static string FormatNumber(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, unparseable, NaN and infinite values all return the fallback; NumberStyles.Float also
    /// accepts exponents, so "1e3" gives 1000.
    /// </summary>
    private static double ParseFiniteDouble(string? value, double fallback = 0)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            && double.IsFinite(parsed) ? parsed : fallback;

    /// <summary>
    /// Only absolute URIs with the http, https or mailto scheme pass; relative strings fail
    /// TryCreate.
    /// </summary>
    private static bool IsSafeUri(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
           && uri.Scheme is "https" or "http" or "mailto";

    /// <summary>
    /// The leading '#' is optional and letter case is kept. "#FF336699" has eight digits, so the
    /// first two are dropped and the result is "336699"; "#abc" or any non-hex character gives
    /// null.
    /// </summary>
    private static string? NormalizeHexColor(string? value)
    {
        string? parsed = value?.TrimStart('#');
        if (parsed is null || parsed.Length is not (6 or 8) || parsed.Any(ch => !Uri.IsHexDigit(ch))) return null;
        return parsed.Length == 8 ? parsed[2..] : parsed;
    }
}
