using System.Globalization;
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core.Tactile;

/// <summary>
/// Controlli della matrice tattile generata da immagine. Valori sono
/// preimpostazioni della stampa tattile.
/// </summary>
public sealed record TactileRasterOptions(
    int MaximumColumns = 60,
    int MaximumRows = 80,
    double PitchMm = 2.5,
    double DotDiameterMm = 1,
    int Threshold = 128,
    TactileRasterMode Mode = TactileRasterMode.Threshold,
    bool Invert = false);

/// <summary>
/// Copia immutabile e limitata dei pixel BGRA di un'immagine, con
/// orientamento e impronta della sorgente.
/// </summary>
public sealed class TactileRasterImage
{
    public TactileRasterImage(int width, int height,
        ReadOnlySpan<byte> bgra32, string sourceSha256, int orientation = 1)
    {
        ValidateDimensions(width, height);
        // checked turns an overflowing width*height*4 into an exception rather than a wrong
        // length; ValidateDimensions already caps the product at 16 million bytes.
        if (bgra32.Length != checked(width * height * 4) ||
            orientation is < 1 or > 8 ||
            !TactileRaster.IsSha256(sourceSha256))
            throw new ArgumentException(
                "Pixel BGRA, orientamento o impronta dell'immagine non validi.");
        Width = width; Height = height; Orientation = orientation;
        // The span is copied, so later changes by the caller do not alter this image.
        SourceSha256 = sourceSha256; _pixels = bgra32.ToArray();
    }

    public const int MaximumPixels = 4_000_000;

    public const int MaximumDimension = 4096;

    public static void ValidateDimensions(int width, int height)
    {
        if (width is < 1 or > MaximumDimension ||
            height is < 1 or > MaximumDimension ||
            (long)width * height > MaximumPixels)
            throw new ArgumentException(
                "Immagine oltre i limiti: lato massimo 4096 pixel e " +
                "quattro milioni di pixel complessivi.");
    }

    public int Width { get; }

    public int Height { get; }

    public int Orientation { get; }

    public string SourceSha256 { get; }

    /// <summary>
    /// Orientations 5 to 8 rotate by a quarter turn, so width and height trade places.
    /// </summary>
    public int OrientedWidth => Orientation >= 5 ? Height : Width;

    public int OrientedHeight => Orientation >= 5 ? Width : Height;

    internal double GetGrayLevel(int x, int y)
    {
        // Maps a coordinate in the displayed (oriented) image back to the stored pixel.
        // Orientations 5 to 8 swap axes, so x must stay below OrientedWidth, which is Height
        // there.
        var (sx, sy) = Orientation switch
        {
            2 => (Width - 1 - x, y), 3 => (Width - 1 - x, Height - 1 - y),
            4 => (x, Height - 1 - y), 5 => (y, x),
            6 => (y, Height - 1 - x), 7 => (Width - 1 - y, Height - 1 - x),
            8 => (Width - 1 - y, x), _ => (x, y)
        };
        // BGRA layout: offset 0 is blue, 1 green, 2 red, 3 alpha.
        var i = (sy * Width + sx) * 4;
        var alpha = _pixels[i + 3];
        // Each channel is blended over a white background by alpha, so a fully transparent pixel
        // reads as white whatever its colour bytes hold. Example: channel 0 with alpha 0 gives
        // 255.
        double C(int channel) =>
            (_pixels[i + channel] * alpha + 255 * (255 - alpha)) / 255.0;
        // Luma weights 0.299, 0.587 and 0.114 on red, green and blue; pure white gives 255, pure
        // black 0.
        return (299 * C(2) + 587 * C(1) + 114 * C(0)) / 1000;
    }

    private readonly byte[] _pixels;
}

public sealed record TactileRasterDrawing(
    string Title,
    string Description,
    string SourceSha256,
    int SourceWidth,
    int SourceHeight,
    int Orientation,
    TactileRasterOptions Options,
    IReadOnlyList<string> DotRows,
    string Format = "talbelix-raster-dots-1")
{
    /// <summary>
    /// Assumes at least one row, all rows the same length; an empty DotRows throws here.
    /// </summary>
    [JsonIgnore] public int Columns => DotRows[0].Length;

    [JsonIgnore] public int Rows => DotRows.Count;

    [JsonIgnore]
    public int DotCount => DotRows.Sum(
        row => row.Count(character => character == '1'));

    /// <summary>
    /// Il margine equivale al pitch: un rilievo adiacente al bordo non
    /// viene tagliato dalla stampante.
    /// </summary>
    [JsonIgnore] public double WidthMm => (Columns + 1) * Options.PitchMm;

    /// <summary>
    /// One pitch of margin overall, half on each side. Example: 80 rows at 2.5 mm give 202.5 mm.
    /// </summary>
    [JsonIgnore] public double HeightMm => (Rows + 1) * Options.PitchMm;

    /// <summary>
    /// The density warning fires above 65% active dots; with 60 by 80 that is more than 3120.
    /// </summary>
    public string Describe() =>
        $"{Title}. Immagine sorgente {SourceWidth} per {SourceHeight} pixel; orientamento {Orientation}. " +
        $"Matrice {Columns} colonne per {Rows} righe, {DotCount} punti attivi. " +
        $"Foglio {WidthMm.ToString("0.###", CultureInfo.CurrentCulture)} per {HeightMm.ToString("0.###", CultureInfo.CurrentCulture)} millimetri. " +
        $"Passo {Options.PitchMm}, diametro {Options.DotDiameterMm} millimetri. Soglia {Options.Threshold}. " +
        (Options.Mode == TactileRasterMode.Threshold ? "Binarizzazione a soglia. " : "Diffusione dei grigi Floyd-Steinberg. ") +
        (Options.Invert ? "Punti invertiti. " : "") +
        "Le proporzioni sono adattate alla griglia senza ritagliare l'immagine. " +
        "DPI e profili colore non determinano le misure del foglio. " +
        "Le lettere nell'immagine restano forme grafiche: nessuna trascrizione Braille o riconoscimento del testo. " +
        "Dimensioni, spaziatura e leggibilità tattile richiedono verifica fisica. " +
        (DotCount == 0 ? "Nessun punto attivo: rivedere soglia, inversione o immagine. " : "") +
        (DotCount > Columns * Rows * 0.65 ? "Matrice molto densa: semplificare il disegno prima dell'uso tattile. " : "");
}
