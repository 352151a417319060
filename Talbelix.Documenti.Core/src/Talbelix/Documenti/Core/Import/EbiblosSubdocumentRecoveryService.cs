using System.Security.Cryptography;

namespace Talbelix.Documenti.Core.Import;

/// <summary>Reads the sub-document catalogue of an eBiblos file, bound to the digest of the bytes read.</summary>
public static class EbiblosSubdocumentRecoveryService
{
    public static EbiblosSubdocumentCatalog Catalog(string path)
    {
        var bytes = File.ReadAllBytes(path);
        return EbiblosSubdocumentRecovery.FromBytes(bytes, Convert.ToHexString(SHA256.HashData(bytes)));
    }
}
