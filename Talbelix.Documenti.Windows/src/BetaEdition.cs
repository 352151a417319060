namespace Talbelix.Documenti.Windows;

/// <summary>Whether this build is a released version or the public beta.</summary>
internal enum BetaEdition { Release, Public }
