namespace CompoundFile;

/// <summary>
/// One byte edit: <see cref="Length"/> bytes at <see cref="Offset"/> are replaced by
/// <see cref="Replacement"/> (a zero length inserts, an empty replacement removes).
/// </summary>
public sealed record BytePatch(int Offset, int Length, byte[] Replacement);
