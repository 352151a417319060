namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Braille composition model: page grid, structure, pages per volume and volume front matter.
/// </summary>
public sealed record BrailleCompositionModel(
    BrailleLayoutOptions Layout,
    BrailleStructureOptions Structure,
    int PagesPerVolume,
    bool VolumeFrontMatter);
