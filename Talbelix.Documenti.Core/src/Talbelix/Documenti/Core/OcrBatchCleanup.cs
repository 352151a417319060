/*
 * Cleans OCR text in two steps that share the preview record. PreviewFiles reads each file as
 * strict UTF-8, hashes its bytes and runs the clean-up preview, recording an error for a failing
 * file instead of stopping. SaveReviewedCopies takes indices from that preview, checks that each
 * source still has the hash seen at preview time, and writes the cleaned text into a new
 * timestamped folder together with a JSON report.
 */
using System.Security.Cryptography;
using System.Text;

namespace Talbelix.Documenti.Core;

/// <summary>
/// Batch OCR clean-up of UTF-8 text files: previews each file without writing anything, then saves
/// only the accepted copies, in a new subfolder with a report; the originals are never changed.
/// </summary>
public static class OcrBatchCleanup
{
    public const int MaximumFiles = 500, MaximumFileBytes = 8 * 1024 * 1024;
    /// <summary>
    /// No byte-order mark is written, and invalid UTF-8 throws DecoderFallbackException instead of
    /// being replaced, so a non-text file becomes an error entry.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly System.Text.Json.JsonSerializerOptions ReportJson = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static OcrBatchPreview PreviewFiles(IReadOnlyList<string> paths, OcrCleanupOptions options, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(paths); ArgumentNullException.ThrowIfNull(options);
        if (paths.Count is < 1 or > MaximumFiles) throw new ArgumentException("Scegliere da uno a cinquecento file di testo.");
        // A failing file gets its own error and the others are still previewed.
        var files = paths.Select((path, index) =>
        {
            // Cancellation is checked before each file and is not caught, so it ends the whole
            // preview.
            cancellation.ThrowIfCancellationRequested();
            try
            {
                var info = new FileInfo(path);
                // Missing files, links and files over 8 MiB all become the same per-file error.
                if (!info.Exists || info.LinkTarget is not null || info.Length > MaximumFileBytes) throw new InvalidDataException("File assente, collegamento o oltre otto MiB.");
                var bytes = File.ReadAllBytes(info.FullName);
                // The hash of the exact bytes read is kept so SaveReviewedCopies can detect a
                // later change.
                return new OcrBatchFile(index, info.FullName, Convert.ToHexString(SHA256.HashData(bytes)), OcrTextCleanup.Preview(Utf8.GetString(bytes), options, cancellation), null);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or DecoderFallbackException)
            {
                // A failed entry keeps the path as given, an empty hash and no preview.
                return new OcrBatchFile(index, path, "", null, exception.Message);
            }
        }).ToArray();
        return new OcrBatchPreview(options, files);
    }

    public static OcrBatchSaveResult SaveReviewedCopies(OcrBatchPreview preview, IReadOnlyList<int> accepted, string destination)
    {
        ArgumentNullException.ThrowIfNull(preview); ArgumentNullException.ThrowIfNull(accepted);
        var root = new DirectoryInfo(Path.GetFullPath(destination ?? throw new ArgumentNullException(nameof(destination))));
        if (!root.Exists || root.LinkTarget is not null) throw new InvalidDataException("Cartella di destinazione non valida.");
        // Repeated indices are saved once; an index not in the preview rejects the whole call
        // before any folder is created.
        var chosen = accepted.Distinct().Select(i => preview.Files.SingleOrDefault(f => f.Index == i) ?? throw new InvalidDataException("File non presente nel lotto.")).ToArray();
        if (chosen.Length == 0 || chosen.Any(f => !f.CanAccept)) throw new InvalidDataException("Accettare soltanto file con modifiche proposte e senza errori.");
        // Each save gets its own folder named from the UTC time and eight hex digits of a new
        // GUID, so two saves in the same second do not collide.
        var directory = Directory.CreateDirectory(Path.Combine(root.FullName, "copie-ocr-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        var saved = new List<OcrBatchSavedFile>();
        foreach (var file in chosen)
        {
            // The one-based, three-digit index keeps copies of same-named sources apart: index 4
            // of "pagina.txt" gives "005-pagina-revisionato.txt".
            var output = Path.Combine(directory, $"{file.Index + 1:D3}-{Path.GetFileNameWithoutExtension(file.SourcePath)}-revisionato.txt");
            try
            {
                // The source must still be the file that was previewed.
                if (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file.SourcePath))) != file.SourceSha256) throw new InvalidDataException("Il file originale è cambiato dopo l’anteprima.");
                var bytes = Utf8.GetBytes(file.Preview!.ResultText);
                // CreateNew refuses to overwrite; a failure for one file is recorded in its entry
                // and the next file is still saved.
                using (var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(bytes);
                saved.Add(new OcrBatchSavedFile(file.Index, file.SourcePath, file.SourceSha256, output, Convert.ToHexString(SHA256.HashData(bytes)), file.Preview.Changes.Count, null));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                saved.Add(new OcrBatchSavedFile(file.Index, file.SourcePath, file.SourceSha256, "", "", 0, exception.Message));
            }
        }
        // The JSON report holds every change of every accepted file, which the dialogs show only in part.
        var report = Path.Combine(directory, "rapporto.json");
        // saved has one entry per chosen file in the same order, so Zip pairs each result with its
        // preview; failed files still list their proposed changes.
        File.WriteAllText(report, System.Text.Json.JsonSerializer.Serialize(new { preview.Options, Files = saved.Zip(chosen, (f, c) => new { f.Index, f.SourcePath, f.SourceSha256, f.OutputPath, f.OutputSha256, f.ChangeCount, f.Error, c.Preview!.Changes }) }, ReportJson), Utf8);
        return new OcrBatchSaveResult(directory, saved, report);
    }
}
