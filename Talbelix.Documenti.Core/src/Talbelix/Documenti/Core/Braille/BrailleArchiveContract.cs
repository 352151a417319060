/*
 * Manifest records: a version, a page list, and a size and SHA-256 text for two files.
 */
namespace Talbelix.Documenti.Core.Braille;

public sealed record BrailleArchiveFile(long Size, string Sha256);

public sealed record BrailleArchiveManifest(
    int Version,
    IReadOnlyList<int> Pages,
    BrailleArchiveFile Pef,
    BrailleArchiveFile Proof);
