using System.IO;

namespace Talbelix.Documenti.Windows;

/// <summary>Local document paths the editor opens: full paths on this computer, of a supported format.</summary>
internal static class LocalDocumentPaths
{
    private static readonly string[] Extensions = [".tadoc", ".docx", ".doc", ".epub", ".html", ".htm", ".xhtml", ".rtf", ".txt", ".tex"];

    /// <summary>Refuses relative paths and network shares; the extension must be one the editor opens.</summary>
    public static bool IsSupported(string? path)
        => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && !path.StartsWith(@"\\", StringComparison.Ordinal)
           && Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>A command-line argument, possibly quoted or relative, as a supported full path.</summary>
    public static string FromArgument(string argument)
    {
        var path = Path.GetFullPath(argument.Trim().Trim('"'));
        return IsSupported(path) ? path : throw new InvalidDataException("Percorso non locale o formato non supportato: " + argument);
    }
}
