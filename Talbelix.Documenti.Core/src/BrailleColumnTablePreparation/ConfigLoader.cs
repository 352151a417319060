/*
 * Reads a JSON override file into a LibLouisConfiguration. It returns null when the file or its
 * directory is absent, and throws BraillePreparationException for any malformed content. Load
 * reads at most 64 KiB plus one byte, skips a UTF-8 byte order mark, and parses with depth 16 and
 * no comments or trailing commas. It then accepts only a fixed set of property names, each once.
 * The helpers Digest, File, Absolute and ReadString each validate one value and throw through
 * Invalid. The main table must also appear, with the same digest, in the tableSha256 manifest.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using Talbelix.Documenti.Core.Braille;

namespace BrailleColumnTablePreparation;

/// <summary>
/// Legge e valida <c>override.json</c> con profondità bassa e manifest tabelle esplicito.
/// </summary>
internal static class ConfigLoader
{
    /// <summary>
    /// Size cap in bytes (65536), checked both against the stream length and against the bytes
    /// actually read.
    /// </summary>
    private const int MaximumBytes = 64 * 1024;

    internal static LibLouisConfiguration? Load(string path)
    {
        FileStream input;
        try
        {
            input = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }

        using (input)
        {
            if (input.Length > MaximumBytes)
                throw Invalid("Il file supera 64 KiB.");
            // The extra byte means that a file which grows past the cap after the Length check
            // still fills beyond MaximumBytes and is rejected by the next check.
            byte[] data = new byte[MaximumBytes + 1];
            int total = 0;
            while (total < data.Length)
            {
                int read = input.Read(data, total, data.Length - total);
                if (read == 0) break;
                total += read;
            }
            if (total > MaximumBytes) throw Invalid("Il file supera 64 KiB.");
            // Skips the three-byte UTF-8 byte order mark (EF BB BF) so that parsing starts at the
            // JSON text itself.
            int position = total >= 3 && data[0] == 239 && data[1] == 187 &&
                data[2] == 191 ? 3 : 0;

            try
            {
                using JsonDocument document = JsonDocument.Parse(
                    data.AsMemory(position, total - position), new JsonDocumentOptions
                    {
                        MaxDepth = 16,
                        AllowTrailingCommas = false,
                        CommentHandling = JsonCommentHandling.Disallow
                    });
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    throw Invalid("La radice JSON deve essere un oggetto.");
                var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                foreach (JsonProperty property in root.EnumerateObject())
                {
                    if (property.Name is not ("schema" or "libraryPath" or
                        "tableSha256" or "librarySha256" or "tablesDirectory" or
                        "mainTableSha256" or "mainTableFileName"))
                        throw Invalid("Proprietà sconosciuta nella configurazione.");
                    // TryAdd fails when a name occurs a second time in the root object, so
                    // repeated properties are refused instead of one silently winning.
                    if (!values.TryAdd(property.Name, property.Value))
                        throw Invalid("Proprietà duplicata nella configurazione.");
                }
                if (ReadString("schema", values) != "talbelix-liblouis-override-v1")
                    throw Invalid("Schema della configurazione non supportato.");
                string library = Absolute(ReadString("libraryPath", values));
                string librarySha256 = Digest(ReadString("librarySha256", values));
                string tablesDirectory = Absolute(ReadString("tablesDirectory", values));
                string mainTableFileName = File(ReadString("mainTableFileName", values));
                string mainTableSha256 = Digest(ReadString("mainTableSha256", values));
                if (!values.TryGetValue("tableSha256", out JsonElement table) ||
                    table.ValueKind != JsonValueKind.Object)
                    throw Invalid("Il manifest tableSha256 deve essere un oggetto.");
                var manifest = new Dictionary<string, string>(StringComparer.Ordinal);
                // Names are compared ignoring case, so "a.ctb" and "A.CTB" count as duplicates,
                // while the manifest keys keep their ordinal spelling.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (JsonProperty tableProperty in table.EnumerateObject())
                {
                    string name = File(tableProperty.Name);
                    // The count is checked before Add, so at most 1024 entries are accepted and
                    // the 1025th throws.
                    if (manifest.Count >= 1024 || !names.Add(name))
                        throw Invalid(
                            "Troppi file o nomi duplicati nel manifest delle tabelle.");
                    if (tableProperty.Value.ValueKind != JsonValueKind.String)
                        throw Invalid("Ogni tabella richiede un digest testuale.");
                    manifest.Add(name, Digest(tableProperty.Value.GetString()!));
                }
                // The name lookup is ordinal but the digest comparison ignores case, so upper-case
                // and lower-case spellings of the same hex digest match.
                if (!manifest.TryGetValue(mainTableFileName, out string? mainDigest) ||
                    !string.Equals(mainDigest, mainTableSha256,
                        StringComparison.OrdinalIgnoreCase))
                    throw Invalid("La tabella principale deve comparire con lo stesso digest nel manifest.");
                return new LibLouisConfiguration(library, librarySha256,
                    tablesDirectory, mainTableSha256,
                    new ReadOnlyDictionary<string, string>(manifest),
                    mainTableFileName);
            }
            catch (JsonException exception)
            {
                // Syntax errors, comments, trailing commas and nesting deeper than 16 surface from
                // Parse as JsonException and are wrapped here with the original as inner
                // exception.
                throw new BraillePreparationException(
                    "Il JSON di override.json non è valido o supera la profondità 16.",
                    exception);
            }
        }
    }

    private static string Digest(string value)
    {
        // Upper-case and lower-case hex are both accepted, and the value is returned unchanged
        // rather than normalised.
        if (value.Length != 64 || value.Any(character => !Uri.IsHexDigit(character)))
            throw Invalid("Ogni digest SHA256 deve contenere 64 cifre esadecimali.");
        return value;
    }

    private static string File(string value)
    {
        // Only ASCII letters, digits, dot, hyphen and underscore pass, so path separators and
        // drive colons cannot appear; "." and ".." pass the character test and are therefore
        // refused explicitly.
        if (string.IsNullOrWhiteSpace(value) || value is "." or ".." ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                character is not '.' and not '-' and not '_'))
            throw Invalid("I nomi delle tabelle devono essere semplici nomi di file senza directory.");
        return value;
    }

    private static string Absolute(string value)
    {
        // NUL characters, over-long, relative, UNC (leading double backslash) and URL-like values
        // are refused before GetFullPath normalises the rest, for example collapsing ".."
        // segments.
        if (value.Length > 32767 || value.IndexOf('\0') >= 0 ||
            !Path.IsPathFullyQualified(value) ||
            value.StartsWith(@"\\", StringComparison.Ordinal) ||
            value.Contains("://", StringComparison.Ordinal))
            throw Invalid("Usare un percorso locale assoluto per libreria e directory delle tabelle.");
        return Path.GetFullPath(value);
    }

    private static BraillePreparationException Invalid(string message) => new(message);

    private static string ReadString(string property,
        IReadOnlyDictionary<string, JsonElement> properties)
    {
        // Missing, non-string, empty and whitespace-only values all produce the same error, which
        // names the property.
        if (!properties.TryGetValue(property, out JsonElement element) ||
            element.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(element.GetString()))
            throw Invalid("Proprietà obbligatoria assente o non testuale: " + property + ".");
        return element.GetString()!;
    }
}
