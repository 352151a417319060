/*
 * Holds a parsed PEF braille file as its original bytes, their SHA-256 hex digest, volumes,
 * metadata and warnings, plus a flat page list numbered from one. Callers can copy the whole file
 * or one volume or section, or view pages as Unicode rows through Inspection. When
 * CanConvertToSimpleGrid holds, ToSimpleGrid turns those rows into a paginated grid. Describe
 * builds its summary from the same checks.
 */
namespace Talbelix.Documenti.Core.Braille;

public sealed class PefBrailleDocument
{
    private readonly byte[] _source;
    public string SourceSha256 { get; }
    public IReadOnlyList<PefVolume> Volumes { get; }
    public IReadOnlyList<PefMetadata> Metadata { get; }
    public IReadOnlyList<string> Warnings { get; }
    public IReadOnlyList<PefPageLocation> Pages { get; }
    public string Title => Metadata.FirstOrDefault(item => item.Namespace == "http://purl.org/dc/elements/1.1/" && item.Name == "title")?.Value ?? "";

    internal PefBrailleDocument(byte[] source, IReadOnlyList<PefVolume> volumes, IReadOnlyList<PefMetadata> metadata, IReadOnlyList<string> warnings)
    {
        _source = source;
        SourceSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(source));
        Volumes = volumes;
        Metadata = metadata;
        Warnings = warnings;
        // Pages are flattened in volume, section, page order, with one added to each zero-based
        // index: the second page of volume 2's first section becomes (2, 1, 2), carrying that
        // section's layout.
        Pages = Array.AsReadOnly(volumes.SelectMany((volume, volumeIndex) => volume.Sections.SelectMany((section, sectionIndex) => section.Pages.Select((page, pageIndex) => new PefPageLocation(volumeIndex + 1, sectionIndex + 1, pageIndex + 1, section.Layout, page)))).ToArray());
    }

    /// <summary>
    /// A clone is returned so callers cannot alter the stored bytes behind SourceSha256.
    /// </summary>
    public byte[] CopyOriginalPef() => (byte[])_source.Clone();
    public byte[] CopyPart(int volumeNumber, int? sectionNumber = null)
    {
        if (volumeNumber < 1 || volumeNumber > Volumes.Count) throw new BraillePreparationException("Scegli un volume presente nel PEF.");
        var volume = Volumes[volumeNumber - 1];
        if (sectionNumber is { } selectedSection
            && (selectedSection < 1 || selectedSection > volume.Sections.Count))
        {
            throw new BraillePreparationException("Scegli una sezione presente nel volume.");
        }
        // With one volume and no section chosen, or only one section, the part equals the whole
        // file, so the original bytes are copied instead of extracted.
        return Volumes.Count == 1
            && (sectionNumber is null || volume.Sections.Count == 1)
            ? CopyOriginalPef()
            : PefBrailleImport.ExtractPart(_source, volumeNumber, sectionNumber);
    }

    /// <summary>
    /// The long cast keeps pages times columns times rows from overflowing int before it is
    /// compared with 2,000,000 cells.
    /// </summary>
    public bool CanConvertToSimpleGrid => Volumes.Count == 1
        && Volumes[0].Sections.Count == 1
        && Pages.All(page => page.Content.RowGap == 0 && page.Content.Rows.All(row => row.RowGap == 0))
        && Pages.Sum(page => Math.Max(1, page.Content.Rows.Count)) <= 100_000
        && Volumes[0].Sections[0].Layout is { Columns: >= 4 and <= 200, Rows: >= 3 and <= 100, RowGap: 0 }
        && (long)Pages.Count * Volumes[0].Sections[0].Layout.Columns * Volumes[0].Sections[0].Layout.Rows <= 2_000_000;

    public BrailleReadyDocument Inspection()
    {
        // An empty page becomes one empty row, so every page has a row for the row-length Max
        // below.
        var pages = Pages.Select(page => new BrailleReadyPage(Array.AsReadOnly(page.Content.Rows.Count == 0 ? [""] : page.Content.Rows.Select(row => row.Cells).ToArray()))).ToArray();
        var report = new BrailleReport("non utilizzata: celle PEF originali", 0, "", "PEF Unicode originale", [], pages.Sum(page => page.Rows.Count), pages.Max(page => page.Rows.Max(row => row.Length)), []);
        return new BrailleReadyDocument(BrailleReadyEncoding.UnicodeUtf8, SourceSha256, Array.AsReadOnly(pages), report, Warnings);
    }

    public PaginatedBraille ToSimpleGrid()
    {
        if (!CanConvertToSimpleGrid) throw new BraillePreparationException("La conversione semplificata richiede un solo volume e una sola sezione, interlinea zero e una griglia supportata. Esportare una copia PEF per conservare tutte le impostazioni.");
        var layout = Volumes[0].Sections[0].Layout;
        // The grid uses the section's own columns, rows and duplex setting.
        return BrailleReadyImport.ToGrid(Inspection(), layout.Columns, layout.Rows, layout.Duplex);
    }

    public string Describe() => $"{(Title.Length == 0 ? "" : Title + ". ")}PEF: {Volumes.Count} volumi, {Volumes.Sum(v => v.Sections.Count)} sezioni, {Pages.Count} pagine. Celle originali, pagine vuote, dimensioni, interlinea e fronte-retro conservati nella copia PEF. Ogni sezione inizia su un nuovo foglio. " + (CanConvertToSimpleGrid ? "Disponibile anche la conversione in una griglia semplice. " : "La conversione semplificata Unicode o BRF è disabilitata per evitare perdite di impaginazione. ") + string.Join(" ", Warnings);
}
