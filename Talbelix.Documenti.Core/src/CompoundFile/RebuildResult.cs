namespace CompoundFile;

/// <summary>Rebuilt child RVF with the same-length patches that reproduce it from the original child.</summary>
internal sealed record RebuildResult(byte[] Bytes, IReadOnlyList<BytePatch> Patches, int ChangedFragments);
