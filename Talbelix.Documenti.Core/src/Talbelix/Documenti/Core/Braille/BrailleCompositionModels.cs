/*
 * Builds a validated composition model and writes it to, or reads it back from, UTF-8 JSON. Create
 * is the only gate: Serialize re-runs it on the model's own values before writing, and Read runs
 * it on whatever it deserializes. A model that breaks the paginator rules or the volume-size range
 * is therefore neither saved nor loaded.
 */
using System.Text.Json;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>Creates, saves and reads back Braille composition models (UTF-8 JSON, at most 128 KiB).</summary>
public static class BrailleCompositionModels
{
    public const int MaximumBytes = 128 * 1024;

    /// <summary>Validates layout, structure and volume size with the same rules as the paginator and the volume plan.</summary>
    public static BrailleCompositionModel Create(BrailleLayoutOptions layout, BrailleStructureOptions structure, int pagesPerVolume, bool volumeFrontMatter)
    {
        BrailleStructuredPaginator.ValidateOptions(layout, structure);
        // The range is inclusive: 1 and 1000 pass, while 0 or 1001 raise the preparation
        // exception.
        if (pagesPerVolume is < 1 or > 1000) throw new BraillePreparationException("Scegli da 1 a 1000 pagine Braille per volume.");
        return new(layout, structure, pagesPerVolume, volumeFrontMatter);
    }

    public static byte[] Serialize(BrailleCompositionModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return JsonSerializer.SerializeToUtf8Bytes(Create(model.Layout, model.Structure, model.PagesPerVolume, model.VolumeFrontMatter));
    }

    public static BrailleCompositionModel Read(Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The buffer is one byte larger than the limit, so a stream longer than 128 KiB fills it
        // and is refused rather than truncated. Because throwOnEndOfStream is false, a shorter
        // stream simply returns fewer bytes.
        byte[] bytes = new byte[MaximumBytes + 1]; int length = source.ReadAtLeast(bytes, bytes.Length, false);
        if (length == 0 || length > MaximumBytes) throw new BraillePreparationException("Il modello di composizione deve avere da 1 byte a 128 KiB.");
        BrailleCompositionModel? model;
        try { model = JsonSerializer.Deserialize<BrailleCompositionModel>(bytes.AsSpan(0, length)); }
        catch (JsonException exception) { throw new BraillePreparationException("Il modello di composizione non è leggibile.", exception); }
        // A JSON literal null yields a null model, and a missing property leaves the positional
        // parameter at its default, so an absent layout or structure is caught here before Create.
        if (model?.Layout is null || model.Structure is null) throw new BraillePreparationException("Il modello di composizione è incompleto.");
        return Create(model.Layout, model.Structure, model.PagesPerVolume, model.VolumeFrontMatter);
    }
}
