namespace Talbelix.Documenti.Windows;

/// <summary>The edition shown in the window title, taken from the public version label.</summary>
internal static class BetaBanner
{
    public static BetaEdition ActiveEdition => ProductIdentity.PublicVersion.Contains("beta", StringComparison.OrdinalIgnoreCase) ? BetaEdition.Public : BetaEdition.Release;
}
