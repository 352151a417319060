// First-commit copy, kept out of the build (Compile Remove in Talbelix.Documenti.Windows.csproj):
// it holds the subdocument-copy check of RunEbiblosSubdocumentsChecks; the build registers the
// compiled copy RecoveredSubdocumentOpensSeparately (GuiSmokeChecks.BrailleDialogsAndCopies.cs) instead.
using Talbelix.Documenti.Core;
using System.IO;
using System.Windows;

namespace Talbelix.Documenti.Windows;
internal static partial class GuiSmokeChecks
{
    private static void RunEbiblosSubdocumentsChecks(Action<string, Action> test)
    {
        // Writes a fixture parent into a unique temporary folder and builds a catalog bound to
        // that file's SHA-256 as uppercase hex. The copy must land at the catalog's suggested
        // path, report the parent hash and size, and reopen as an eBiblos structure with the same
        // parent hash.
        test("Sottodocumenti WPF: copia separata conserva provenienza e guard senza toccare il parent", async () =>
        {
            string folder = Path.Combine(Path.GetTempPath(), "talbelix-subdoc-copy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string parent = Path.Combine(folder, "ebiblos-libro.tadoc");
            byte[] bytes = WorkspaceFileFixture();
            await File.WriteAllBytesAsync(parent, bytes);
            var catalog = Talbelix.Documenti.Core.Import.EbiblosSubdocumentRecovery.FromBytes(
                SubdocumentEmptyCatalogFixture(), System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)));
            try
            {
                (string path, string source, long length) = MainWindow.ProtectSubdocumentCopyForSmokeTest(catalog, parent);
                DocumentContent reopened = await DocumentFormats.ReadAndConvertAsync(path);
                // The path comparison ignores case, as Windows paths do. The returned length must
                // equal the size on disk of the catalog's parent source file.
                if (!string.Equals(path, catalog.SuggestedOutputPath, StringComparison.OrdinalIgnoreCase)
                    || source != catalog.ParentSourceSha256
                    || length != new FileInfo(catalog.ParentSourcePath).Length
                    || reopened.DataStructure.Kind != DocumentDataStructureKind.Ebiblos
                    || reopened.DataStructure.ParentSourceSha256 != source)
                    throw new Exception("Copia sottodocumento non protetta correttamente.");
            }
            finally { Directory.Delete(folder, recursive: true); }
        });
    }
}
