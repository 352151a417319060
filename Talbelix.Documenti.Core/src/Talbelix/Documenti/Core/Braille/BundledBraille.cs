using System.Text.Json;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Braille component bundled beside the program: Braille folder with manifest.json
/// (Library, LibrarySha256, MainTable, Tables), the Liblouis library and tables/.
/// </summary>
public static class BundledBraille
{
    private sealed record Manifest(string Library, string LibrarySha256, string MainTable, Dictionary<string, string> Tables);

    /// <summary>
    /// Null when the component is absent. A manifest that cannot be read gives a configuration
    /// that refuses every use with the reason; files and digests are verified on use.
    /// </summary>
    public static LibLouisConfiguration? CreateConfiguration(string baseDirectory)
    {
        var directory = Path.Combine(Path.GetFullPath(baseDirectory), "Braille");
        var path = Path.Combine(directory, "manifest.json");
        if (!File.Exists(path)) return null;
        var tables = Path.Combine(directory, "tables");
        try
        {
            var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllBytes(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (manifest is not { Library: { } library, LibrarySha256: { } librarySha256, MainTable: { } main, Tables: { } digests }
                || Path.GetFileName(library) != library || !digests.TryGetValue(main, out var mainSha256))
                throw new JsonException("Manifest incompleto.");
            return new(Path.Combine(directory, library), librarySha256, tables, mainSha256, digests, main);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return new(path, "", tables, "", new Dictionary<string, string>())
            {
                ConfigurationError = "Il manifest del componente Braille incluso non è leggibile. Ripristinare il pacchetto completo dell'applicazione."
            };
        }
    }
}
