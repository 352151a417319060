/*
 * Packs an editor session into one ZIP archive and reads it back: a JSON manifest named
 * session.json plus one member per document, named documents/NN.tadoc. Export checks the session
 * and rewrites each document's TADOC bytes into a single-entry form with a fixed timestamp. It
 * records a SHA-256 hex digest per member and enforces per-document, cumulative expanded and
 * whole-archive size caps. Import and Inspect both go through Parse, which checks the manifest's
 * exact field set, entry names and declared sizes before any document is read. Import then buffers
 * each member under a cap, verifies its digest, re-measures it and hands it to
 * RichDocumentFormats.ImportTadoc, while Inspect reads only the manifest.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talbelix.Documenti.Core;

/// <summary>
/// Disk format: one ZIP per editor session — manifest plus each open document
/// as its own ".tadoc" member.
/// </summary>
public static class DocumentSessionFormat
{
    public const int MaximumDocuments = 32;
    public const int MaximumArchiveBytes = 40 * 1024 * 1024;
    /// <summary>
    /// Summed over all documents of a session, on both export and import, using the uncompressed
    /// length of each member's inner document.json as returned by MeasureBound.
    /// </summary>
    public const int MaximumExpandedDocumentBytes = 32 * 1024 * 1024;   // cumulative

    /// <summary>
    /// Caps the byte size of one .tadoc member as stored in the session, itself a ZIP; ParseCore
    /// checks the declared entry length against it and Read stops buffering past it, before
    /// hashing.
    /// </summary>
    private const int MaximumDocumentArchiveBytes = 9 * 1024 * 1024;    // exact-member cap before reading
    private const int MaximumManifestBytes = 1 * 1024 * 1024;

    public static byte[] Export(EditorSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(session.Documents);
        // These bounds match those ParseCore enforces on import, so an exported session is not
        // refused on reading for identity, generation, count or active index.
        if (session.Id == Guid.Empty || session.Generation < 1
            || session.Documents.Count < 1 || session.Documents.Count > MaximumDocuments
            || session.ActiveDocumentIndex < 0 || session.ActiveDocumentIndex >= session.Documents.Count) {
            throw new InvalidDataException("Identità, generazione o numero di documenti della sessione non valido.");
        }
        var members = new List<(string Entry, byte[] Bytes)>();
        var items = new List<DocumentRecord>();
        var expandedTotal = 0L;
        foreach (var sd in session.Documents) {
            if (sd is null || sd.Document is null) {
                throw new InvalidDataException("Documento di sessione assente.");
            }
            ValidatePersistedFields(sd.OriginalPath, sd.Label, sd.CaretOffset, sd.Zoom);
            using var buffer = new MemoryStream();
            RichDocumentFormats.ExportTadoc(sd.Document, buffer);
            // The digest recorded below is taken over these normalized bytes, which are exactly
            // what gets written to the member, so Import's hash comparison sees the same bytes.
            var bytes = NormalizeDocument(buffer.ToArray());
            // MeasureBound also rejects a member over 9 MiB or whose inner entry exceeds 8 MiB, so
            // export fails on a document that import would refuse.
            expandedTotal += MeasureBound(bytes);
            if (expandedTotal > MaximumExpandedDocumentBytes) {
                throw new InvalidDataException(
                    "La sessione supera 32 MiB di documenti espansi. Salvare copie separate.");
            }
            // Names are positional with two digits, from 01 up to 32; ParseCore requires this
            // exact sequence, so the third document must be documents/03.tadoc.
            var entry = $"documents/{members.Count + 1:D2}.tadoc";
            members.Add((entry, bytes));
            items.Add(new DocumentRecord(entry, Convert.ToHexString(SHA256.HashData(bytes)),
                sd.OriginalPath, sd.Label, sd.CaretOffset, sd.Zoom, sd.WasDirty));
        }
        using var archive = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the ZipArchive is disposed; disposal is
        // what finishes writing the archive, so the size check and ToArray come after this block.
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, leaveOpen: true)) {
            var manifest = zip.CreateEntry("session.json");
            // A constant timestamp keeps the archive bytes independent of the time of export.
            manifest.LastWriteTime = Epoch;
            using (var stream = manifest.Open())
            using (var writer = new Utf8JsonWriter(stream)) {
                writer.WriteStartObject();
                writer.WriteNumber("schema", 1);
                writer.WriteString("id", session.Id.ToString("D"));
                writer.WriteNumber("generation", session.Generation);
                // Written in the round-trip "O" format with invariant culture, the same format
                // ParseCore demands with TryParseExact.
                writer.WriteString("savedUtc", session.SavedUtc.ToUniversalTime()
                    .ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteNumber("active", session.ActiveDocumentIndex);
                writer.WriteStartArray("documents");
                foreach (var item in items) {
                    writer.WriteStartObject();
                    writer.WriteString("entry", item.Entry);
                    writer.WriteString("sha256", item.Sha256);
                    writer.WriteString("originalPath", item.OriginalPath);
                    writer.WriteString("label", item.Label);
                    writer.WriteNumber("caret", item.CaretOffset);
                    writer.WriteNumber("zoom", item.Zoom);
                    writer.WriteBoolean("dirty", item.WasDirty);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            foreach (var m in members) {
                var entry = zip.CreateEntry(m.Entry, CompressionLevel.Optimal);
                entry.LastWriteTime = Epoch;
                using var stream = entry.Open();
                stream.Write(m.Bytes);
            }
        }
        // Checked only after the ZipArchive is disposed, when the written length is final.
        if (archive.Length > MaximumArchiveBytes) {
            throw new InvalidDataException("Archivio di sessione oltre 40 MiB.");
        }
        return archive.ToArray();
    }

    public static EditorSession Import(Stream source)
    {
        // The whole input is copied into memory under the 40 MiB cap, so an oversized stream fails
        // while being read.
        using var copy = Read(source, MaximumArchiveBytes);
        using var zip = new ZipArchive(copy, ZipArchiveMode.Read);
        var parsed = Parse(zip);
        var sessionDocs = new List<SessionDocument>();
        var expandedTotal = 0L;
        foreach (var item in parsed.Items) {
            // ParseCore has already thrown if an entry named in the manifest is absent, so
            // GetEntry returns an entry here.
            using var memberStream = zip.GetEntry(item.Entry)!.Open();
            using var memberCopy = Read(memberStream, MaximumDocumentArchiveBytes);
            var bytes = memberCopy.ToArray();
            // Compared ignoring case because ParseCore accepts either hex case while
            // Convert.ToHexString produces uppercase.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), item.Sha256, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Impronta del documento di sessione non corrispondente: " + item.Entry);
            }
            // The running total adds each document's uncompressed document.json length; for
            // example 20 MiB followed by 13 MiB gives 33 MiB and fails on the second document.
            expandedTotal += MeasureBound(bytes);
            if (expandedTotal > MaximumExpandedDocumentBytes) {
                throw new InvalidDataException("La sessione supera 32 MiB di documenti espansi.");
            }
            using var memberInput = new MemoryStream(bytes, writable: false);
            var content = RichDocumentFormats.ImportTadoc(memberInput).Document;
            sessionDocs.Add(new SessionDocument(
                content, item.OriginalPath, item.Label,
                item.CaretOffset, item.Zoom, item.WasDirty));
        }
        return new EditorSession(parsed.Id, parsed.Generation, parsed.SavedUtc,
            parsed.ActiveIndex, sessionDocs.AsReadOnly());
    }

    /// <summary>
    /// Checks the file length before opening it and returns only manifest-derived facts plus the
    /// full path; document members are located but neither read nor hashed.
    /// </summary>
    public static RecoverySessionInfo Inspect(string path)
    {
        var info = new FileInfo(path);
        if (info.Length > MaximumArchiveBytes) {
            throw new InvalidDataException("Archivio di sessione oltre 40 MiB.");
        }
        // FileShare.Delete lets other processes delete or rename the file while it is open here.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        var parsed = Parse(zip);
        return new RecoverySessionInfo(parsed.Id, parsed.Generation, parsed.SavedUtc,
            parsed.Items.Count, Path.GetFullPath(path));
    }

    private static DateTimeOffset Epoch
        => new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Copies only the document.json entry of the exported TADOC into a fresh archive with Optimal
    /// compression and the fixed timestamp; other entries of the input are not carried over.
    /// </summary>
    private static byte[] NormalizeDocument(byte[] bytes)
    {
        using var input = new MemoryStream(bytes, writable: false);
        using var zip = new ZipArchive(input, ZipArchiveMode.Read);
        using var output = new MemoryStream();
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true)) {
            var entry = archive.CreateEntry("document.json", CompressionLevel.Optimal);
            entry.LastWriteTime = Epoch;
            using var source = zip.GetEntry("document.json")!.Open();
            using var destination = entry.Open();
            source.CopyTo(destination);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Returns the uncompressed length declared for the single inner entry; for example a 2 MiB
    /// member whose document.json expands to 6 MiB yields 6 MiB, while one expanding past 8 MiB is
    /// rejected.
    /// </summary>
    private static long MeasureBound(byte[] bytes)
    {
        if (bytes.Length > MaximumDocumentArchiveBytes) {
            throw new InvalidDataException("Documento di sessione oltre 9 MiB.");
        }
        using var input = new MemoryStream(bytes, writable: false);
        using var zip = new ZipArchive(input, ZipArchiveMode.Read);
        // Exactly one entry, named document.json, is accepted.
        if (zip.Entries.Count != 1 || zip.Entries[0].FullName != "document.json"
            || zip.Entries[0].Length > 8 * 1024 * 1024) {
            throw new InvalidDataException("Il documento della sessione non è un TADOC canonico entro 8 MiB.");
        }
        return zip.Entries[0].Length;
    }

    // Manifest parsing converts json and format failures to InvalidDataException.
    private static SessionManifest Parse(ZipArchive zip)
    {
        try {
            return ParseCore(zip);
        } catch (Exception exception) when (exception is JsonException or InvalidOperationException
            or FormatException or OverflowException) {
            throw new InvalidDataException("Manifest della sessione non valido: " + exception.Message, exception);
        }
    }

    private static SessionManifest ParseCore(ZipArchive zip)
    {
        // Requires the manifest plus 1 to 32 documents, and refuses names repeated under ordinal
        // comparison, since GetEntry would return only one of them.
        if (zip.Entries.Count < 2 || zip.Entries.Count > MaximumDocuments + 1
            || zip.Entries.GroupBy(e => e.FullName, StringComparer.Ordinal).Any(g => g.Count() != 1)) {
            throw new InvalidDataException("Voci di sessione duplicate o numero di file non valido.");
        }
        var sessionEntry = zip.GetEntry("session.json");
        if (sessionEntry is null) {
            throw new InvalidDataException("Manifest della sessione assente.");
        }
        // This uses the declared size; Read below enforces the same cap on the bytes actually
        // decompressed.
        if (sessionEntry.Length > MaximumManifestBytes) {
            throw new InvalidDataException("Manifest della sessione oltre un MiB.");
        }
        using var manifestStream = sessionEntry.Open();
        using var manifestCopy = Read(manifestStream, MaximumManifestBytes);
        using var document = JsonDocument.Parse(manifestCopy, new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        // RequireFields demands exactly these six names at the root, no more and no fewer.
        RequireFields(root, "schema", "id", "generation", "savedUtc", "active", "documents");
        if (root.GetProperty("schema").GetInt32() != 1
            || !Guid.TryParseExact(root.GetProperty("id").GetString(), "D", out var id) || id == Guid.Empty
            || root.GetProperty("generation").GetInt64() < 1
            || !DateTimeOffset.TryParseExact(root.GetProperty("savedUtc").GetString(), "O",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var savedUtc)) {
            throw new InvalidDataException("Versione o identità di sessione non valida.");
        }
        var documents = root.GetProperty("documents");
        // An empty array or more than 32 documents is refused.
        if (documents.ValueKind != JsonValueKind.Array || documents.GetArrayLength() is < 1 or > MaximumDocuments) {
            throw new InvalidDataException("Numero documenti della sessione non valido.");
        }
        var items = new List<DocumentRecord>();
        var cumulative = 0L;
        foreach (var element in documents.EnumerateArray()) {
            RequireFields(element, "entry", "sha256", "originalPath", "label", "caret", "zoom", "dirty");
            var entry = element.GetProperty("entry").GetString();
            var sha = element.GetProperty("sha256").GetString();
            // Entry names must follow list position, and the digest must be 64 hex characters of
            // either case.
            if (entry != $"documents/{items.Count + 1:D2}.tadoc" || sha is null
                || sha.Length != 64 || sha.Any(c => !Uri.IsHexDigit(c))) {
                throw new InvalidDataException("Nome o hash del documento di sessione non valido.");
            }
            var dataEntry = zip.GetEntry(entry!) ?? throw new InvalidDataException("Documento di sessione mancante.");
            // Each member's declared length must be within 9 MiB, and the running sum within 40
            // MiB; the sum is updated inside the condition.
            if (dataEntry.Length > MaximumDocumentArchiveBytes || (cumulative += dataEntry.Length) > MaximumArchiveBytes) {
                throw new InvalidDataException("Dimensioni documenti di sessione eccessive.");
            }
            var documentPath = element.GetProperty("originalPath").GetString();
            var label = element.GetProperty("label").GetString();
            var caret = element.GetProperty("caret").GetInt32();
            var docZoom = element.GetProperty("zoom").GetInt32();
            ValidatePersistedFields(documentPath, label, caret, docZoom);
            items.Add(new DocumentRecord(entry!, sha, documentPath, label, caret, docZoom,
                element.GetProperty("dirty").GetBoolean()));
        }
        // Checked after the loop because it depends on items.Count; the entry count equality also
        // rejects any ZIP entry not listed in the manifest.
        var active = root.GetProperty("active").GetInt32();
        if (active < 0 || active >= items.Count || zip.Entries.Count != items.Count + 1) {
            throw new InvalidDataException("Scheda attiva o voci aggiuntive della sessione non valide.");
        }
        return new SessionManifest(id, root.GetProperty("generation").GetInt64(), savedUtc.ToUniversalTime(), active, items.AsReadOnly());
    }

    /// <summary>
    /// Count equal, no duplicates and no unknown names together mean every required name is present
    /// once; an object with "id" twice and "schema" missing fails the distinct check.
    /// </summary>
    private static void RequireFields(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object) {
            throw new InvalidDataException("Oggetto del manifest di sessione non valido.");
        }
        var found = element.EnumerateObject().Select(p => p.Name).ToArray();
        if (found.Length != names.Length || found.Distinct(StringComparer.Ordinal).Count() != found.Length
            || found.Except(names, StringComparer.Ordinal).Any()) {
            throw new InvalidDataException("Campi di sessione duplicati, mancanti o non riconosciuti.");
        }
    }

    /// <summary>
    /// A null path or label passes; caret must lie in 0 to 10,000,000 and zoom in 50 to 300, both
    /// inclusive.
    /// </summary>
    private static void ValidatePersistedFields(string? originalPath, string? label, int caret, int zoom)
    {
        if (originalPath?.Length > 32767 || label?.Length > 1000
            || caret is < 0 or > 10_000_000 || zoom is < 50 or > 300) {
            throw new InvalidDataException("Posizione, zoom o nome di sessione fuori intervallo.");
        }
    }

    /// <summary>
    /// Copies in 80 KiB chunks and throws as soon as the total would exceed the maximum, so input
    /// of exactly the maximum is accepted; the returned stream is rewound and owned by the caller,
    /// and disposed here on failure.
    /// </summary>
    private static MemoryStream Read(Stream source, int maximum)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[80 * 1024];
        try {
            int read;
            while ((read = source.Read(chunk, 0, chunk.Length)) > 0) {
                if (buffer.Length + read > maximum) {
                    throw new InvalidDataException("Dati della sessione oltre il limite consentito.");
                }
                buffer.Write(chunk, 0, read);
            }
            buffer.Position = 0;
            return buffer;
        } catch {
            buffer.Dispose();
            throw;
        }
    }

    private sealed record DocumentRecord(string Entry, string Sha256, string? OriginalPath, string? Label,
        int CaretOffset, int Zoom, bool WasDirty);

    private sealed record SessionManifest(Guid Id, long Generation, DateTimeOffset SavedUtc,
        int ActiveIndex, IReadOnlyList<DocumentRecord> Items);
}
