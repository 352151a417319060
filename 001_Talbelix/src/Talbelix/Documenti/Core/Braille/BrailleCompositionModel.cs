namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Modello di composizione Braille: griglia della pagina, struttura, pagine per volume e fronte del volume.
/// </summary>
public sealed record BrailleCompositionModel(
    BrailleLayoutOptions Layout,
    BrailleStructureOptions Structure,
    int PagesPerVolume,
    bool VolumeFrontMatter);
