namespace Talbelix.Documenti.Core.Import;

/// <summary>Destinazione e modo di un collegamento RVF separatamente identificabile.</summary>
public sealed record RvfLinkResolution(
	string? Destination,
	string OriginalTag,
	bool? Jump,
	string Reason)
{
	/// <summary>
	/// A link counts as recovered only when a destination was found, whatever the jump mode.
	/// </summary>
	public bool Recovered => this.Destination is not null;
}
