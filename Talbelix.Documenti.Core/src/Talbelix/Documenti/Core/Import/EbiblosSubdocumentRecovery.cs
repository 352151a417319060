/*
 * Recovers subdocuments embedded in a parent source as separate exported copies, and reads back
 * the provenance each copy carries. FromBytes checks the source against an expected SHA-256 and
 * recovers the parent once. It then walks the parent's subdocument candidates, recovering each
 * nested RVF payload against one budget object shared by all candidates and a cap on total
 * exported bytes. Each candidate ends Complete, Partial (with reasons) or Inert, and expected
 * failures are recorded per candidate instead of aborting. Every stored copy gets origin JSON
 * under ProvenanceKey, which ReadOrigin parses and checks.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CompoundFile;

namespace Talbelix.Documenti.Core.Import;

/// <summary>
/// Copia isolata e verificata del sottoinsieme RVF di un sottodocumento del genitore.
/// Non propaga le intestazioni e i piè di pagina di quest'ultimo.
/// </summary>
public static class EbiblosSubdocumentRecovery
{
    public const int MaximumSubdocuments = 64;
    /// <summary>
    /// Cap on the combined size of all exported copies in one catalog: 8 * 1024 * 1024 = 8,388,608
    /// bytes.
    /// </summary>
    public const int MaximumStoredCopiesBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Metadata key for the origin JSON; FromBytes writes it into each copy and ReadOrigin reads it
    /// back.
    /// </summary>
    public const string ProvenanceKey = "talbelix.source.ebiblos.subdocument-origin-v1";

    /// <summary>
    /// Returns null when metadata, the custom dictionary or the key is absent, but throws
    /// InvalidDataException for a present yet malformed entry, so absent and corrupt provenance
    /// stay distinguishable.
    /// </summary>
    public static EbiblosSubdocumentOrigin? ReadOrigin(DocumentContent document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Metadata?.Custom?.TryGetValue(ProvenanceKey, out var json) != true) return null;
        // The 32 * 1024 limit counts UTF-16 characters and is checked before parsing, so an
        // oversized value is never deserialized.
        if (json is null || json.Length > 32 * 1024)
            throw new InvalidDataException("Provenienza del sottodocumento non valida.");
        try
        {
            // Unknown members, nulls in non-nullable properties and missing required constructor
            // parameters all fail as JsonException; nesting deeper than 8 levels is also rejected.
            var origin = JsonSerializer.Deserialize<EbiblosSubdocumentOrigin>(json,
                new JsonSerializerOptions
                {
                    MaxDepth = 8,
                    UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
                    RespectNullableAnnotations = true,
                    RespectRequiredConstructorParameters = true
                }) ?? throw new InvalidDataException("Provenienza vuota.");
            // Only schema 1 with AppliedToPageLayout false passes, matching what FromBytes writes.
            // Sums are taken in long to avoid int overflow: with offset 1,000 and length 500, the
            // embedded range must lie within 1,000–1,500, so embedded offset 1,200 with length 400
            // fails.
            if (origin.Schema != 1 || origin.AppliedToPageLayout
                || !IsSha256Hex(origin.ParentSourceSha256) || !IsSha256Hex(origin.SourceRecordSha256)
                || !IsSha256Hex(origin.EmbeddedRvfSha256)
                || origin.ParentSourceBytes is <= 0 or > 32 * 1024 * 1024
                || origin.RecordNumber is <= 0 or > 100_000
                || origin.SourceByteOffset < 0 || origin.SourceByteLength <= 0
                || (long)origin.SourceByteOffset + origin.SourceByteLength > origin.ParentSourceBytes
                || origin.EmbeddedSourceByteOffset < origin.SourceByteOffset
                || origin.EmbeddedSourceByteLength < 0
                || (long)origin.EmbeddedSourceByteOffset + origin.EmbeddedSourceByteLength
                    > (long)origin.SourceByteOffset + origin.SourceByteLength
                || origin.OriginalName is null
                || System.Text.Encoding.UTF8.GetByteCount(origin.OriginalName) > 4096)
                throw new InvalidDataException("Coordinate o identità della provenienza del sottodocumento non valide.");
            return origin;
        }
        catch (JsonException exception)
        {
            // JSON failures are rethrown as InvalidDataException, so callers handle a single
            // exception type for bad provenance.
            throw new InvalidDataException("Provenienza del sottodocumento non valida.", exception);
        }
    }

    /// <summary>
    /// The caller must already know the parent's SHA-256, and a mismatch throws before any
    /// recovery, so no copy comes from a different file.
    /// </summary>
    public static EbiblosSubdocumentCatalog FromBytes(byte[] source, string expectedParentSourceSha256)
    {
        ArgumentNullException.ThrowIfNull(source);
        // 32 MiB is 33,554,432 bytes, the same upper bound ReadOrigin enforces on
        // ParentSourceBytes.
        if (source.Length > 32 * 1024 * 1024)
            throw new InvalidDataException("Sorgente oltre trentadue MiB.");
        if (expectedParentSourceSha256 is null || expectedParentSourceSha256.Length != 64
            || expectedParentSourceSha256.Any(static c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("Impronta esplicita della sorgente non valida.");

        // Cloning before hashing means later changes to the caller's array cannot alter the bytes
        // after the hash is taken.
        source = (byte[])source.Clone();
        var actual = Convert.ToHexString(SHA256.HashData(source));
        // Case is ignored because Convert.ToHexString yields uppercase while the expected value
        // may be lowercase.
        if (!string.Equals(actual, expectedParentSourceSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "La sorgente selezionata non corrisponde all'impronta attesa: nessun sottodocumento viene recuperato da un altro file.");

        var root = EbiblosTextRecovery.RecoverWithDefaults(source);
        // The hash reported by recovery must equal the uppercase hash computed above exactly.
        if (root.SourceSha256 != actual)
            throw new InvalidDataException("Identità del file cambiata durante il recupero.");
        EbiblosRecoveryLedgerService.Validate(root.Document, root.Ledger);

        var copies = new List<EbiblosRecoveredSubdocument>();
        var warnings = new List<string>();
        // One instance, seeded from the parent's nested limits, is passed to every candidate's
        // recovery instead of a fresh allowance per candidate.
        var nestedBudget = new SubdocumentBudget(
            root.NestedBudget.Paragraphs, root.NestedBudget.Runs, root.NestedBudget.Characters);
        var copiedBytes = 0L;
        foreach (var candidate in root.SubdocumentCandidates)
        {
            var frame = candidate.Frame;
            // Candidates already flagged by the parent recovery, or lacking a frame or style
            // environment, become Inert with no bytes and are never recovered.
            if (frame is null || candidate.Environment is null || candidate.Reason is not null)
            {
                copies.Add(new EbiblosRecoveredSubdocument(
                    candidate, EbiblosSubdocumentState.Inert,
                    candidate.Reason ?? "Ambiente di stile non disponibile.", null));
                continue;
            }
            try
            {
                // The throw lands in the catch below, making the candidate Inert while the loop
                // continues with the next one.
                if (nestedBudget.RemainingParagraphs <= 0 || nestedBudget.RemainingRuns <= 0)
                    throw new InvalidDataException("Budget condiviso dei paragrafi, sequenze o caratteri dei sottodocumenti esaurito.");
                var recovered = EbiblosTextRecovery.RecoverNested(frame.EmbeddedRvf.ToArray(),
                    candidate.Environment, nestedBudget.RemainingParagraphs,
                    nestedBudget.RemainingRuns, nestedBudget.RemainingCharacters,
                    nestedBudget);
                var ledger = recovered.Ledger
                    ?? throw new InvalidDataException("Registro RVF locale assente.");
                var reasons = new List<string>();
                // Each condition below adds a reason; any reason makes the copy Partial instead of
                // Complete, and the joined reasons become its detail text.
                if (recovered.Issues.Count > 0 || recovered.OmittedRecordTypes.Count > 0)
                    reasons.Add("Alcuni oggetti originali sono marcati e non ricostruiti.");
                if (recovered.UnresolvedTags > 0
                    || ledger.Entries.Any(static entry =>
                        entry.RecordType == -2
                        && entry.Disposition != EbiblosRecoveryDisposition.PartiallyApplied))
                    reasons.Add("Collegamenti o checkpoint non rappresentati integralmente.");
                if (ledger.Entries.Any(static entry => entry.RecordNumber > 0
                        && entry.Disposition is EbiblosRecoveryDisposition.PreservedInert))
                    reasons.Add("Alcuni record originali sono conservati senza applicazione confermata.");
                if (recovered.MetadataRecovery?.PreservedProperties.Count > 0)
                    reasons.Add("Proprietà originali conservate senza applicazione.");
                if (recovered.Formatting is { } formatting)
                {
                    if (formatting.UnresolvedTextReferences + formatting.UnresolvedParagraphReferences > 0
                        || formatting.OmittedProperties.Count > 0)
                        reasons.Add("Stili o proprietà di formattazione non ricostruiti integralmente.");
                }
                // HasUnresolved is tested here, before the attach below, so the marker this method
                // adds never by itself makes a copy Partial.
                if (recovered.Contexts?.Events.Count > 0 || EbiblosNestedRecovery.HasUnresolved(recovered.Document))
                    reasons.Add("Contesti Braille o ulteriori contenuti annidati richiedono risoluzione.");
                var document = recovered.Document;
                var withheld = reasons.Count > 0;
                // Every copy ends with an unresolved marker: if none exists, one is anchored at
                // the first ledger entry with a positive record number, using -9 when its type is
                // null.
                if (!EbiblosNestedRecovery.HasUnresolved(document))
                {
                    var anchor = ledger.Entries.First(static entry => entry.RecordNumber > 0);
                    document = EbiblosNestedRecovery.Attach(document, [
                        new EbiblosNestedUnresolved(
                            anchor.RecordNumber,
                            anchor.RecordType ?? -9,
                            anchor.SourceByteOffset,
                            "Copia autonoma: regole di pagina e contesto del documento principale non applicati. " +
                            string.Join(" ", reasons))
                    ]);
                }

                // Custom metadata is copied into an ordinal sorted dictionary for a stable key
                // order, and the provenance entry replaces any value already under ProvenanceKey.
                var existingCustom = (document.Metadata ?? new DocumentMetadata()).Custom
                    ?? new Dictionary<string, string>();
                var custom = new SortedDictionary<string, string>(
                    existingCustom.ToDictionary(static pair => pair.Key, static pair => pair.Value),
                    StringComparer.Ordinal)
                {
                    [ProvenanceKey] = JsonSerializer.Serialize(new EbiblosSubdocumentOrigin(
                        1, actual, source.Length, frame.RecordNumber, frame.SourceByteOffset,
                        frame.SourceByteLength, frame.SourceSha256, frame.Name,
                        frame.EmbeddedSourceByteOffset, frame.EmbeddedSourceByteLength,
                        frame.EmbeddedSha256, false))
                };
                document = document with
                {
                    Metadata = (document.Metadata ?? new DocumentMetadata()) with { Custom = custom }
                };
                // The fingerprint is taken after provenance is set, so the ledger's document hash
                // covers the origin entry; the ledger is stored only afterwards.
                var updatedLedger = ledger with
                {
                    RecoveredDocumentSha256 = EbiblosRecoveryLedgerService.DocumentFingerprint(document)
                };
                document = EbiblosRecoveryLedgerService.StoreLedgerInDocument(document, updatedLedger);
                // Both validations run on the final document before export, so a copy failing
                // either is caught and made Inert rather than stored.
                DocumentModel.Validate(document);
                EbiblosRecoveryLedgerService.Validate(document, updatedLedger);
                using var buffer = new MemoryStream();
                RichDocumentFormats.ExportTadoc(document, buffer);
                // Comparing against the remaining allowance: with 8,000,000 bytes stored, 388,608
                // remain, so a 400,000-byte export throws and makes this candidate Inert, while
                // copiedBytes stays unchanged and a later smaller copy can still fit.
                if (buffer.Length > MaximumStoredCopiesBytes - copiedBytes)
                    throw new InvalidDataException("Budget delle copie memorizzate nel catalogo superato.");
                copiedBytes += buffer.Length;
                var detail = withheld
                    ? string.Join(" ", reasons)
                    : "Testo e attributi ricostruiti nel sottoinsieme verificato; nessuna assegnazione a pagine o varianti di intestazione.";
                // Only the first three formatting warnings are appended, keeping the detail
                // bounded.
                if (recovered.Formatting?.Warnings.Count > 0)
                    detail += " " + string.Join(" ", recovered.Formatting.Warnings.Take(3));
                copies.Add(new EbiblosRecoveredSubdocument(candidate,
                    withheld ? EbiblosSubdocumentState.Partial : EbiblosSubdocumentState.Complete,
                    detail, buffer.ToArray()));
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or NotSupportedException or OverflowException)
            {
                // Only these four exception types become Inert entries; any other exception leaves
                // the loop and aborts the whole call.
                copies.Add(new EbiblosRecoveredSubdocument(candidate, EbiblosSubdocumentState.Inert,
                    "Copia del sottodocumento non disponibile: " + ex.Message, null));
            }
        }

        // Counts parent ledger entries with type -9 and subtype 8, minus copies made: 70 such
        // entries and 64 copies give 6, which adds the extra warning; zero or less adds none.
        var omitted = root.Ledger.Entries.Count(static entry =>
            entry.RecordType == -9 && entry.Subtype == 8) - copies.Count;
        // These four warnings are added on every call, whatever happened to the candidates.
        warnings.Add("Il documento principale conserva la guardia dei sottodocumenti: recuperare una copia separata non ricostruisce intestazioni, piè di pagina o regole di pagina originali.");
        warnings.Add("Anche una copia del contenuto interamente riconosciuto conserva la guardia: il contesto del documento principale e le regole di pagina non sono ricostruiti.");
        warnings.Add("Le copie conservano il registro RVF locale e una provenienza distinta del file principale. Modifiche successive rendono obsolete le vecchie posizioni; conservare l'originale.");
        warnings.Add("Stili ereditati soltanto da fotografie verificate e limitate; cambiamenti successivi del genitore impediscono l'applicazione di uno stato obsoleto.");
        if (omitted > 0)
            warnings.Add("Sono state esaminate soltanto le prime sessantaquattro voci. Le altre rimangono inventariate nel registro principale e richiedono un ulteriore recupero.");
        return new EbiblosSubdocumentCatalog(root, copies, omitted, warnings);
    }

    /// <summary>
    /// True only for exactly 64 hex digits in either case; null or any other length gives false.
    /// </summary>
    internal static bool IsSha256Hex(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
