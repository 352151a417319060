namespace Talbelix.Documenti.Core.Import;

/// <summary>Riferimento separatamente identificabile di un collegamento RVF.</summary>
public sealed record RvfRecoveredCheckpoint(string? Name, string? Tag, int FirstFlag, int SecondFlag)
{
	/// <summary>
	/// A checkpoint maps to a paragraph start only at offset zero with no tag and both flags zero.
	/// </summary>
	public bool CanMapToParagraphStart(int characterOffset) => characterOffset == 0 && this.Tag is null && this.FirstFlag == 0 && this.SecondFlag == 0;
}
