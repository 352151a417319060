using System.IO;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Windows.Security;

/// <summary>
/// Reads an eBiblos source only when it is a plain local file within the size the recovery
/// accepts, and refuses the result when the file changed while it was read.
/// </summary>
internal sealed class EbiblosInputSecurity(EbiblosInputSecurity.Policy policy)
{
    /// <summary>The largest source accepted, in bytes.</summary>
    internal sealed record Policy(long MaximumBytes);

    internal static readonly Policy DefaultPolicy = new(EbiblosTextRecovery.MaximumFileBytes);

    internal T RunPrepared<T>(string path, Func<T> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        var before = Check(path);
        var result = read();
        var after = Check(path);
        // Same length and same write time before and after: the bytes read are the file's bytes.
        if (before.Length != after.Length || before.LastWriteTimeUtc != after.LastWriteTimeUtc)
            throw new InvalidDataException("Il file eBiblos è cambiato durante la lettura. Ripetere il comando.");
        return result;
    }

    private FileInfo Check(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidDataException("Scegliere un file eBiblos su un disco locale.");
        var file = new FileInfo(path);
        file.Refresh();
        if (!file.Exists || (file.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Directory | FileAttributes.Device)) != 0)
            throw new InvalidDataException("Il file eBiblos deve essere un file ordinario, non un collegamento.");
        if (file.Length > policy.MaximumBytes)
            throw new InvalidDataException("Il file eBiblos supera il limite di dimensione accettato.");
        return file;
    }
}
