/*
 * Packs a source document, its Braille options, editorial review, optional contexts and the
 * digests of the translation tables into a schema-1 project. DataSha256 is a hash of the
 * serialized data. Create validates and fingerprints; Serialize and Read both pass through Verify,
 * which recomputes the hash and repeats the option, review and context checks, so a project
 * altered after saving is refused on both sides. RequireMatchingProfile is a separate call that
 * ties a loaded project to the tables now configured.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>Creates, saves and reads back Braille work projects (.tadb, schema 1, at most 16 MiB).</summary>
public static class BrailleWorkProjects
{
    public const int MaximumBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Checks options, review and contexts against the source; the translation profile records the
    /// verified tables of the configuration, and DataSha256 the serialized data.
    /// </summary>
    public static BrailleWorkProject Create(DocumentContent source, BrailleLayoutOptions layout, BrailleStructureOptions structure,
        BraillePrintSelection selection, BrailleEditorialReview? review, LibLouisConfiguration configuration,
        EmbosserDeviceProfile? device = null, BrailleContextPlan? contexts = null)
    {
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(selection); ArgumentNullException.ThrowIfNull(configuration);
        BrailleStructuredPaginator.ValidateOptions(layout, structure);
        // Without a review, an empty one is built from the source, so the review validation and
        // the saved data both have a review to work with.
        review ??= BrailleEditorialReviewService.Create(source, []);
        BrailleEditorialReviewService.Validate(source, review);
        if (contexts is not null) BrailleContexts.Validate(source, contexts, review);
        // Digests are upper-cased and keys are sorted ordinally, so the same tables give the same
        // serialized profile, and thus the same fingerprint, whatever the case or order in the
        // configuration.
        var tables = new SortedDictionary<string, string>(configuration.TableSha256.ToDictionary(e => e.Key, e => e.Value.ToUpperInvariant()), StringComparer.Ordinal);
        var profile = new BrailleProjectProfile(configuration.MainTableFileName, configuration.MainTableSha256.ToUpperInvariant(), tables);
        var data = new BrailleProjectData(source, layout, structure, selection, review, profile, BrailleExportService.BrfDisplayTable) { DeviceProfile = device, Contexts = contexts };
        // The fingerprint covers the data only; the schema number and the digest itself sit
        // outside it.
        return new(1, data, Fingerprint(data));
    }

    public static byte[] Serialize(BrailleWorkProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        Verify(project);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(project);
        if (bytes.Length > MaximumBytes) throw new BraillePreparationException("Progetto Braille oltre 16 MiB.");
        return bytes;
    }

    public static BrailleWorkProject Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Reads up to one byte past the limit: a stream longer than 16 MiB fills the whole buffer
        // and is refused rather than silently cut short.
        byte[] bytes = new byte[MaximumBytes + 1]; int length = stream.ReadAtLeast(bytes, bytes.Length, false);
        if (length == 0 || length > MaximumBytes) throw new BraillePreparationException("Il progetto Braille deve avere da 1 byte a 16 MiB.");
        BrailleWorkProject? project;
        try { project = JsonSerializer.Deserialize<BrailleWorkProject>(bytes.AsSpan(0, length)); }
        catch (JsonException exception) { throw new BraillePreparationException("Il progetto Braille non è leggibile.", exception); }
        Verify(project ?? throw new BraillePreparationException("Il progetto Braille è vuoto."));
        return project;
    }

    public static BrailleWorkProject Load(string path)
    {
        using var stream = File.OpenRead(path);
        return Read(stream);
    }

    /// <summary>The project opens only with the same main table and the same table digests it was prepared with.</summary>
    public static void RequireMatchingProfile(BrailleWorkProject project, LibLouisConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(project); ArgumentNullException.ThrowIfNull(configuration);
        var saved = project.Data.TranslationProfile;
        // The main table file name must match exactly, but digests compare without regard to case.
        // The count check plus the lookup for each key means both table sets must hold the same
        // names with the same digests.
        if (saved.MainTableFileName != configuration.MainTableFileName
            || !string.Equals(saved.MainTableSha256, configuration.MainTableSha256, StringComparison.OrdinalIgnoreCase)
            || saved.TableSha256.Count != configuration.TableSha256.Count
            || saved.TableSha256.Any(e => !configuration.TableSha256.TryGetValue(e.Key, out var digest) || !string.Equals(digest, e.Value, StringComparison.OrdinalIgnoreCase)))
            throw new BraillePreparationException("Il progetto Braille è stato preparato con tabelle diverse da quelle configurate. Aprirlo con lo stesso componente Braille o ripetere la preparazione.");
    }

    private static void Verify(BrailleWorkProject project)
    {
        // The null checks run before Fingerprint serializes Data. The digest is recomputed by
        // serializing the deserialized data again, so it matches only when that data gives back
        // the same JSON bytes that Create hashed.
        if (project.Schema != 1 || project.Data?.Source is null || project.Data.TranslationProfile?.TableSha256 is null
            || !string.Equals(project.DataSha256, Fingerprint(project.Data), StringComparison.OrdinalIgnoreCase))
            throw new BraillePreparationException("Progetto Braille non valido, di versione non supportata o modificato dopo il salvataggio.");
        var data = project.Data;
        BrailleStructuredPaginator.ValidateOptions(data.Layout, data.Structure);
        BrailleEditorialReviewService.Validate(data.Source, data.Review);
        if (data.Contexts is not null) BrailleContexts.Validate(data.Source, data.Contexts, data.Review);
    }

    /// <summary>
    /// Produces upper-case hexadecimal SHA-256 of the default JSON serialization; Verify and the
    /// stored value are compared case-insensitively.
    /// </summary>
    private static string Fingerprint(BrailleProjectData data) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(data)));
}
