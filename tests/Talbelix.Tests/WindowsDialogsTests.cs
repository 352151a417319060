/*
 * Calls the OCR batch clean-up library directly: it previews a set of text files, then saves
 * revised copies for the chosen indexes. Each test's temporary folder is removed in a finally
 * block.
 */
using Talbelix.Documenti.Core;
using Xunit;

namespace Talbelix.Tests;

/// <summary>
/// Library jobs behind Windows dialogs that the Mac engine cannot run here: the OCR batch clean-up
/// (the engine's txt-batch needs macOS), as OcrBatchCleanupDialog drives it.
/// </summary>
public class WindowsDialogsTests
{
    /// <summary>
    /// A hard line break inside one sentence, which the clean-up is expected to join with a space.
    /// </summary>
    const string Wrapped = "Una riga di prosa abbastanza lunga da essere spezzata dal riconoscimento\ncontinua qui il testo.";

    /// <summary>
    /// A unique folder per test, so tests never share files.
    /// </summary>
    static string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "talbelix-ocr-batch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void OcrBatchSavesOnlyTheAcceptedRevisedCopies()
    {
        string folder = Folder();
        try
        {
            string first = Path.Combine(folder, "primo.txt"), second = Path.Combine(folder, "secondo.txt");
            File.WriteAllText(first, Wrapped);
            File.WriteAllText(second, Wrapped);
            OcrBatchPreview preview = OcrBatchCleanup.PreviewFiles([first, second], new OcrCleanupOptions(true, 40, false, false));
            Assert.All(preview.Files, file => Assert.True(file.CanAccept));
            // Only index 0 is saved, so the second previewed file gets no copy.
            OcrBatchSaveResult result = OcrBatchCleanup.SaveReviewedCopies(preview, [0], folder);
            OcrBatchSavedFile saved = Assert.Single(result.Files);
            Assert.Null(saved.Error);
            // The saved copy has the line break replaced by a single space.
            Assert.Equal("Una riga di prosa abbastanza lunga da essere spezzata dal riconoscimento continua qui il testo.", File.ReadAllText(saved.OutputPath));
            Assert.Single(Directory.GetFiles(result.Directory, "*-revisionato.txt"));
            // The source file is left untouched, and the output goes to a separate -revisionato
            // copy.
            Assert.Equal(Wrapped, File.ReadAllText(first));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void OcrBatchRefusesASourceChangedAfterThePreview()
    {
        string folder = Folder();
        try
        {
            string path = Path.Combine(folder, "libro.txt");
            File.WriteAllText(path, Wrapped);
            OcrBatchPreview preview = OcrBatchCleanup.PreviewFiles([path], new OcrCleanupOptions(true, 40, false, false));
            // Changing the source after the preview must block its save.
            File.WriteAllText(path, Wrapped + " Aggiunta.");
            OcrBatchSavedFile saved = Assert.Single(OcrBatchCleanup.SaveReviewedCopies(preview, [0], folder).Files);
            // The failure is reported per file in Error rather than thrown.
            Assert.NotNull(saved.Error);
            Assert.Empty(Directory.GetFiles(folder, "*-revisionato.txt", SearchOption.AllDirectories));
            // An index outside the preview throws InvalidDataException instead.
            Assert.Throws<InvalidDataException>(() => OcrBatchCleanup.SaveReviewedCopies(preview, [5], folder));
        }
        finally { Directory.Delete(folder, true); }
    }
}
