using System.IO;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Keeps the save dialog's filter and the file name's extension in agreement, and recognises one
/// destination under its different spellings.
/// </summary>
internal static class SaveDestinationPolicy
{
    // The entries follow the save dialog's filter, whose FilterIndex starts at 1.
    private static readonly (SaveDestinationFormat Format, string[] Extensions)[] Formats =
    [
        (new(1, "Talbelix aperto", ".tadoc"), [".tadoc"]),
        (new(2, "Word", ".docx"), [".docx"]),
        (new(3, "Libro EPUB", ".epub"), [".epub"]),
        (new(4, "HTML o XHTML", ".html"), [".html", ".htm", ".xhtml"]),
        (new(5, "Rich Text", ".rtf"), [".rtf"]),
        (new(6, "Testo UTF-8", ".txt"), [".txt"])
    ];

    public static SaveDestinationFormat FormatForFilter(int filterIndex)
        => filterIndex >= 1 && filterIndex <= Formats.Length ? Formats[filterIndex - 1].Format
            : throw new ArgumentOutOfRangeException(nameof(filterIndex), "Tipo di file non riconosciuto.");

    /// <summary>A name with a known extension opens on its own filter; any other name gets TADOC added.</summary>
    public static SaveDestinationSuggestion Initial(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        foreach (var (format, extensions) in Formats)
            if (extensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                return new(fileName, format.FilterIndex, format.Extension);
        return new(Path.ChangeExtension(fileName, ".tadoc"), 1, ".tadoc");
    }

    public static bool Matches(string fileName, int filterIndex)
        => Formats[FormatForFilter(filterIndex).FilterIndex - 1].Extensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase);

    /// <summary>The chosen name with the extension of the chosen filter, e.g. "note.txt" under Word gives "note.docx".</summary>
    public static string ReconcilePath(string fileName, int filterIndex)
        => Matches(fileName, filterIndex) ? fileName : Path.ChangeExtension(fileName, FormatForFilter(filterIndex).Extension);

    public static string CanonicalPath(string path) => Path.GetFullPath(path);

    /// <summary>
    /// The index of the first open document saved at the same file, compared after
    /// canonicalisation and without letter case; the excepted index is skipped; -1 when none.
    /// </summary>
    public static int FindConflictIndex(string path, IReadOnlyList<string?> openPaths, int exceptIndex)
    {
        var canonical = CanonicalPath(path);
        for (var index = 0; index < openPaths.Count; index++)
            if (index != exceptIndex && openPaths[index] is { } open &&
                string.Equals(CanonicalPath(open), canonical, StringComparison.OrdinalIgnoreCase))
                return index;
        return -1;
    }
}
