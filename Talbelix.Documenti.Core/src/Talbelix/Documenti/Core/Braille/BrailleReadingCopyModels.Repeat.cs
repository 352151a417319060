namespace Talbelix.Documenti.Core.Braille;

public enum BrailleNotePlacement { DocumentEnd, AfterSourceBlock }
public enum BrailleTableReadingMode { Coordinates, RepeatColumnHeaders }

public sealed record class BrailleReadingCopyOptions
{
    /// <summary>Create copy options.</summary>
    public BrailleReadingCopyOptions(BrailleTableReadingMode tables, BrailleNotePlacement notes) => (Tables, Notes) = (tables, notes);

    public BrailleTableReadingMode Tables { get; init; }
    public BrailleNotePlacement Notes { get; init; }
}

/// <summary>Obligatory validation and warnings generated while preparing a copy.</summary>
public sealed class BrailleReadingCopyPreview
{
    /// <summary>Create preview from an unchanged source and a distinct reading copy.</summary>
    public BrailleReadingCopyPreview(DocumentContent source, DocumentContent copy, IReadOnlyList<BrailleCopyOrigin> origins, IReadOnlyList<string> warnings, int tables, int notes, int images, int formulas) =>
        (Source, Copy, Origins, Warnings, Tables, Notes, Images, Formulas) = (source, copy, origins, warnings, tables, notes, images, formulas);

    public DocumentContent Source { get; }

    /// <summary>New document dedicated to reading conversion.</summary>
    public DocumentContent Copy { get; }

    /// <summary>Provenance is stored outside the public legacy document model.</summary>
    public IReadOnlyList<BrailleCopyOrigin> Origins { get; }

    public IReadOnlyList<string> Warnings { get; }
    public int Tables { get; }
    public BrailleReadingCopyOptions Options { get; init; } = new(BrailleTableReadingMode.Coordinates, BrailleNotePlacement.DocumentEnd);
    public int Notes { get; }
    public int Images { get; }
    public int Formulas { get; }
}
