/*
 * Resolves per-user data paths under the local application data folder and runs a one-time import
 * from a legacy folder next to the destination. The import never deletes or replaces data.
 * ImportLegacy checks the root and a marker file, then refuses reparse points. It copies a fixed
 * set of settings files and the recovery tree, and writes the marker last so an interrupted import
 * is retried on the next call. CopyDirectory recurses through CopyMissing, which adds only files
 * the destination does not already have.
 */
#nullable enable
using System;
using System.IO;

namespace Talbelix.Documenti.Windows;

/// <summary>Stores per-user application data outside roaming profiles and OneDrive document folders.</summary>
internal static class UserDataDirectory
{
    /// <summary>
    /// The name is appended to the fixed subfolder as given, with no validation.
    /// </summary>
    public static string FilePath(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Syvolor", name);

    /// <summary>Copies missing settings/recovery data from earlier versions once, never deleting either store.</summary>
    public static void ImportLegacy(string localRoot)
    {
        // A blank, relative or UNC-style root (starting with two backslashes) is rejected before
        // any file system access.
        if (string.IsNullOrWhiteSpace(localRoot) || !Path.IsPathFullyQualified(localRoot)
            || localRoot.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new IOException("La cartella locale di Syvolor non è disponibile.");
        }
        var legacy = Path.Combine(localRoot, "TalbelixDocumenti");
        var destination = Path.Combine(localRoot, "Syvolor");
        var marker = Path.Combine(destination, "legacy-import-v1.txt");
        // Does nothing when the marker records a finished import or when there is no legacy folder
        // to read.
        if (File.Exists(marker) || !Directory.Exists(legacy))
        {
            return;
        }
        // The root, the legacy folder and any existing destination are checked before anything is
        // created, so a junction or symbolic link at these levels stops the import with an
        // IOException.
        RejectLink(localRoot);
        RejectLink(legacy);
        if (Directory.Exists(destination))
        {
            RejectLink(destination);
        }
        Directory.CreateDirectory(destination);
        // Only these four top-level files are imported; each is skipped when missing at the source
        // or already present at the destination.
        foreach (var name in new[] { "appearance.json", "preferences.json", "commands.json", "welcome-v1.txt" })
        {
            CopyMissing(Path.Combine(legacy, name), Path.Combine(destination, name));
        }
        var oldRecovery = Path.Combine(legacy, "Recupero-sessioni");
        if (Directory.Exists(oldRecovery))
        {
            CopyDirectory(oldRecovery, Path.Combine(destination, "Recupero-sessioni"));
        }
        // The marker is created only after every copy above succeeded. CreateNew throws rather
        // than overwrite a marker that appeared in the meantime.
        using var createdMarker = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var writer = new StreamWriter(createdMarker);
        writer.Write("Syvolor: impostazioni e recuperi precedenti importati senza eliminare o sovrascrivere gli originali.");
    }

    /// <summary>
    /// Copies files before subfolders. It re-checks the source and any existing destination at
    /// every level, so a linked subfolder anywhere in the tree aborts with an IOException. Files
    /// copied before the abort stay in place.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        RejectLink(source);
        if (Directory.Exists(destination))
        {
            RejectLink(destination);
        }
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            CopyMissing(file, Path.Combine(destination, Path.GetFileName(file)));
        }
        foreach (var child in Directory.EnumerateDirectories(source))
        {
            CopyDirectory(child, Path.Combine(destination, Path.GetFileName(child)));
        }
    }

    /// <summary>Publishes a source snapshot atomically and never overwrites a destination made after the existence check.</summary>
    private static void CopyMissing(string source, string destination)
    {
        // A source that does not exist is skipped silently.
        if (!File.Exists(source))
        {
            return;
        }
        RejectLink(source);
        // An existing destination wins: it is checked for links and then left untouched.
        if (File.Exists(destination))
        {
            RejectLink(destination);
            return;
        }
        // Copying to a unique sibling name and then moving with overwrite false publishes the
        // whole file in one step. If the destination appeared after the check above, Move throws
        // instead of replacing it.
        var temporary = destination + ".syvolor-import-" + Guid.NewGuid().ToString("N");
        try
        {
            File.Copy(source, temporary, overwrite: false);
            File.Move(temporary, destination, overwrite: false);
        }
        finally
        {
            // After a successful move the temporary name no longer exists. After any failure the
            // partial temporary is deleted and the exception still propagates.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// GetAttributes works for both files and directories and throws when the path is missing. Any
    /// reparse point is refused, not only symbolic links.
    /// </summary>
    private static void RejectLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("L’importazione delle impostazioni precedenti richiede cartelle e file locali senza collegamenti.");
        }
    }
}
