/*
 * Checks a TPF0 stream's size and signature, then has a DelphiReader parse one root component from
 * a private copy. Any bytes left after that root reject the stream. The result carries the copy's
 * length and an uppercase hex SHA-256 of those same bytes.
 */
using System.Security.Cryptography;
using CompoundFile;

namespace Talbelix.Documenti.Core.Import;

/// <summary>
/// Decodes a Delphi TPF0 component stream into its root component node.
/// </summary>
public static class DelphiComponentData
{
    /// <summary>
    /// The limit is 8 * 1024 * 1024 = 8,388,608 bytes, and ParseDocument enforces it before
    /// copying.
    /// </summary>
    public const int MaximumBytes = 8 * 1024 * 1024;
    public const int MaximumStringBytes = 1024 * 1024;
    public const int MaximumDepth = 32;
    public const int MaximumNodes = 100_000;

    /// <summary>
    /// The public path passes a null registry, so no per-property reader delegates are supplied.
    /// </summary>
    public static DelphiComponentDocument Read(byte[] data) => ParseDocument(data, null);

    internal static DelphiComponentDocument ParseDocument(byte[] data, ReaderRegistry? schema)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length is < 8 or > MaximumBytes
            || !data.AsSpan(0, 4).SequenceEqual("TPF0"u8))
        {
            throw new InvalidDataException("Flusso Delphi TPF0 assente, troncato o oltre otto MiB.");
        }
        // The parse and the hash both use this copy, so later writes to the caller's array cannot
        // change the nodes or the digest.
        var owned = data.ToArray();
        var reader = new DelphiReader(owned, schema);
        var root = reader.ReadComponent();
        if (reader.Position != owned.Length)
        {
            throw new InvalidDataException("Dati inattesi dopo il componente radice Delphi; nessuna risincronizzazione ipotizzata.");
        }
        return new DelphiComponentDocument("TPF0", root, owned.Length,
            Convert.ToHexString(SHA256.HashData(owned)));
    }
}
