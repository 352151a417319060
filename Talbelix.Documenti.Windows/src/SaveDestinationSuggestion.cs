namespace Talbelix.Documenti.Windows;

/// <summary>
/// What the save dialog opens with: the file name, the 1-based filter entry and that entry's
/// default extension.
/// </summary>
internal sealed record SaveDestinationSuggestion(string FileName, int FilterIndex, string DefaultExtension);
