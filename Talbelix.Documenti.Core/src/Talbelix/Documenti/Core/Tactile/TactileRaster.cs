/*
 * Turns a bounded BGRA bitmap into a grid of raised and flat tactile dots, and writes that grid
 * out as JSON, SVG or a tactile scene. TactileRasterImage keeps its own copy of the pixels and
 * reads them as grey levels through its orientation code. Convert averages those greys over a grid
 * sized by TactileRasterOptions and thresholds them, optionally with error diffusion. It wraps the
 * result in a TactileRasterDrawing of '0'/'1' strings. Convert, FromJson and each export or row
 * description run Validate before going on, so those paths only use rows that fit the drawing's
 * options.
 */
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
    /// <summary>
    /// Rejects a pixel buffer that is not four bytes per pixel, an orientation code outside 1 to 8,
    /// or a fingerprint that is not 64 hex digits. ToArray then copies the span, so later changes
    /// to the caller's buffer do not reach the image.
    /// </summary>
    public TactileRasterImage(int width, int height,
        ReadOnlySpan<byte> bgra32, string sourceSha256, int orientation = 1)
    {
        ValidateDimensions(width, height);
        if (bgra32.Length != checked(width * height * 4) ||
            orientation is < 1 or > 8 ||
            !TactileRaster.IsSha256(sourceSha256))
            throw new ArgumentException(
                "Pixel BGRA, orientamento o impronta dell'immagine non validi.");
        Width = width; Height = height; Orientation = orientation;
        SourceSha256 = sourceSha256; _pixels = bgra32.ToArray();
    }

    public const int MaximumPixels = 4_000_000;

    public const int MaximumDimension = 4096;

    /// <summary>
    /// Each side must lie in 1..4096 and the product, computed as a long, must be at most four
    /// million. For example 4096 by 1000 is 4,096,000 pixels and is rejected, although each side
    /// passes on its own.
    /// </summary>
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
    /// Orientation codes 5 to 8 swap the axes, so the oriented width is the stored height. Codes 2
    /// to 4 only mirror or turn the image by 180 degrees.
    /// </summary>
    public int OrientedWidth => Orientation >= 5 ? Height : Width;

    public int OrientedHeight => Orientation >= 5 ? Width : Height;

    /// <summary>
    /// x and y are oriented coordinates in 0..OrientedWidth-1 and 0..OrientedHeight-1; they are not
    /// range-checked here, and the switch maps them back to stored coordinates. For orientation 6
    /// on a 100 by 50 image, oriented (0, 0) reads stored (0, 49).
    /// </summary>
    internal double GetGrayLevel(int x, int y)
    {
        var (sx, sy) = Orientation switch
        {
            2 => (Width - 1 - x, y), 3 => (Width - 1 - x, Height - 1 - y),
            4 => (x, Height - 1 - y), 5 => (y, x),
            6 => (y, Height - 1 - x), 7 => (Width - 1 - y, Height - 1 - x),
            8 => (Width - 1 - y, x), _ => (x, y)
        };
        // Pixels are stored row-major with four bytes each in B, G, R, A order, so channel 2 is
        // red and channel 0 is blue.
        var i = (sy * Width + sx) * 4;
        var alpha = _pixels[i + 3];
        // Each channel is composited over white by alpha, so a fully transparent pixel gives 255
        // in every channel and reads as white, never as a dark dot.
        double C(int channel) =>
            (_pixels[i + channel] * alpha + 255 * (255 - alpha)) / 255.0;
        // Weights 0.299, 0.587 and 0.114 give a luma in 0..255: opaque black yields 0 and opaque
        // white yields 255.
        return (299 * C(2) + 587 * C(1) + 114 * C(0)) / 1000;
    }

    private readonly byte[] _pixels;
}

/// <summary>
/// A finished dot matrix, stored with the source's fingerprint, size and orientation and the
/// options used. Each DotRows string is one row, with '1' for a raised dot and '0' for none.
/// </summary>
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
    /// Read from the first row, so it needs at least one row; Validate requires rows of equal,
    /// non-zero length.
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
    /// With 60 columns, 30 rows and a 2.5 mm pitch, the sheet is 152.5 by 77.5 mm.
    /// </summary>
    [JsonIgnore] public double HeightMm => (Rows + 1) * Options.PitchMm;

    /// <summary>
    /// Millimetre values use the current culture's decimal separator. The two closing warnings fire
    /// when there are no dots, or when more than 65% of cells are raised, for example above 1170 of
    /// 1800 cells in a 60 by 30 grid.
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

/// <summary>
/// Conversion of an image into a matrix of tactile dots, with JSON project, SVG and scene.
/// The dot of column j and row i (from zero) stands at ((j+1)·pitch, (i+1)·pitch) millimetres.
/// </summary>
public static class TactileRaster
{
    public const int MaximumJsonLength = 1_000_000;
    /// <summary>
    /// Indented output with enum members written by name, shared by ToJson and FromJson so that
    /// Mode round-trips as text.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Accepts exactly 64 characters, all hex digits in either case; null fails the pattern.
    /// </summary>
    public static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static void ValidateOptions(TactileRasterOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Keeping the diameter below the pitch stops neighbouring dot circles from touching.
        // Enum.IsDefined rejects integer values cast to TactileRasterMode that name no member.
        if (options.MaximumColumns is < 1 or > 200 || options.MaximumRows is < 1 or > 200 || !double.IsFinite(options.PitchMm) || !double.IsFinite(options.DotDiameterMm) ||
            options.PitchMm is < 1.5 or > 10 || options.DotDiameterMm is < .5 or > 3 || options.DotDiameterMm >= options.PitchMm || options.Threshold is < 1 or > 255 || !Enum.IsDefined(options.Mode))
            throw new ArgumentException("Matrice da 1 a 200 colonne e righe; passo da 1,5 a 10 mm; diametro da 0,5 a 3 mm e minore del passo; soglia da 1 a 255.");
    }

    /// <summary>
    /// The grid keeps the oriented image's proportions inside MaximumColumns by MaximumRows; each
    /// cell takes the mean grey of the pixels it covers. A dot is raised where the grey is below
    /// the threshold (dark), or above it with Invert.
    /// </summary>
    public static TactileRasterDrawing Convert(TactileRasterImage image, TactileRasterOptions options, string title, string description, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image); ValidateOptions(options);
        int width = image.OrientedWidth, height = image.OrientedHeight;
        // The smaller ratio wins, so the grid keeps the oriented aspect ratio. A 1000 by 500 image
        // with 60 by 80 limits gets scale 0.06 and a 60 by 30 grid.
        var scale = Math.Min((double)options.MaximumColumns / width, (double)options.MaximumRows / height);
        // Clamp keeps at least one cell on each axis. A 1 by 4096 image gets scale about 0.0195,
        // so 1 times that rounds to 0 columns, which is raised to 1.
        int columns = Math.Clamp((int)Math.Round(width * scale), 1, options.MaximumColumns), rows = Math.Clamp((int)Math.Round(height * scale), 1, options.MaximumRows);
        var grey = new double[rows, columns];
        for (var i = 0; i < rows; i++)
        {
            // Cancellation is checked once per grid row, not per pixel.
            cancellationToken.ThrowIfCancellationRequested();
            // Integer division in long arithmetic splits the image into cell bounds. Max(y0 + 1)
            // keeps at least one pixel per cell when the grid is larger than the image, so the
            // mean's divisor is never zero.
            int y0 = (int)((long)i * height / rows), y1 = Math.Max(y0 + 1, (int)((long)(i + 1) * height / rows));
            for (var j = 0; j < columns; j++)
            {
                // Small images repeat pixels across cells: with a 10-pixel width over 60 columns,
                // columns 0 to 5 all read pixel 0.
                int x0 = (int)((long)j * width / columns), x1 = Math.Max(x0 + 1, (int)((long)(j + 1) * width / columns));
                double sum = 0;
                for (var y = y0; y < y1; y++) for (var x = x0; x < x1; x++) sum += image.GetGrayLevel(x, y);
                grey[i, j] = sum / ((y1 - y0) * (x1 - x0));
            }
        }
        var dotRows = new string[rows];
        for (var i = 0; i < rows; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = new char[columns];
            for (var j = 0; j < columns; j++)
            {
                // A grey exactly equal to the threshold counts as light. In Floyd-Steinberg mode
                // the value already includes error pushed from earlier cells, which is why cells
                // must be visited row by row, left to right.
                var value = grey[i, j]; var dark = value < options.Threshold;
                if (options.Mode == TactileRasterMode.FloydSteinberg)
                {
                    // The quantisation error goes 7/16 right, 3/16 below left, 5/16 below, 1/16 below right.
                    var error = value - (dark ? 0 : 255);
                    // The error is the gap to the chosen level, 0 or 255. A cell at 100 with
                    // threshold 128 is dark, its error is 100, and the cell to the right gains
                    // 43.75.
                    if (j + 1 < columns) grey[i, j + 1] += error * 7 / 16;
                    // Shares that would fall outside the grid at the edges are dropped, not passed
                    // on to other cells.
                    if (i + 1 < rows) { if (j > 0) grey[i + 1, j - 1] += error * 3 / 16; grey[i + 1, j] += error * 5 / 16; if (j + 1 < columns) grey[i + 1, j + 1] += error / 16; }
                }
                // Invert flips the test: without it a dot is raised where the cell is dark, with
                // it where the cell is light.
                row[j] = dark != options.Invert ? '1' : '0';
            }
            dotRows[i] = new string(row);
        }
        // The drawing records the stored source size, not the oriented one, together with the
        // orientation code.
        var drawing = new TactileRasterDrawing(title, description, image.SourceSha256, image.Width, image.Height, image.Orientation, options, Array.AsReadOnly(dotRows));
        Validate(drawing); return drawing;
    }

    /// <summary>
    /// Checks a drawing from any source, including JSON: the format tag, text lengths, options,
    /// source size, fingerprint, orientation, and a rectangular 0/1 matrix.
    /// </summary>
    public static void Validate(TactileRasterDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        if (drawing.Format != "talbelix-raster-dots-1") throw new ArgumentException("Formato del progetto a punti non supportato.");
        if (string.IsNullOrWhiteSpace(drawing.Title) || drawing.Title.Length > 1000 || drawing.Description is null || drawing.Description.Length > 4000)
            throw new ArgumentException("Titolo da uno a mille caratteri e descrizione fino a quattromila.");
        // Title and description become SVG text, so characters XML cannot hold are rejected here
        // rather than during export.
        try { System.Xml.XmlConvert.VerifyXmlChars(drawing.Title + drawing.Description); }
        catch (System.Xml.XmlException error) { throw new ArgumentException("Titolo o descrizione con caratteri non esportabili in SVG.", error); }
        ValidateOptions(drawing.Options);
        TactileRasterImage.ValidateDimensions(drawing.SourceWidth, drawing.SourceHeight);
        if (!IsSha256(drawing.SourceSha256) || drawing.Orientation is < 1 or > 8) throw new ArgumentException("Impronta o orientamento dell'immagine sorgente non validi.");
        // The matrix may be smaller than the option limits, so a grid from Convert passes, but one
        // wider than MaximumColumns or taller than MaximumRows fails.
        if (drawing.DotRows is not { Count: > 0 } rows || rows.Count > drawing.Options.MaximumRows || rows[0] is not { Length: > 0 } first || first.Length > drawing.Options.MaximumColumns ||
            rows.Any(row => row is null || row.Length != first.Length || row.Any(c => c is not ('0' or '1'))))
            throw new ArgumentException("Matrice di punti non valida: righe di pari lunghezza con soli 0 e 1, entro i limiti delle opzioni.");
    }

    /// <summary>
    /// row is 1-based, as are the reported columns. Y is row times pitch, which matches the centre
    /// (i + 1) times pitch for zero-based i, so row 3 at a 2.5 mm pitch reports 7.5.
    /// </summary>
    public static string DescribeRow(TactileRasterDrawing drawing, int row)
    {
        Validate(drawing);
        if (row < 1 || row > drawing.Rows) throw new ArgumentOutOfRangeException(nameof(row), "Riga inesistente nella matrice di punti.");
        var active = Enumerable.Range(1, drawing.Columns).Where(c => drawing.DotRows[row - 1][c - 1] == '1').ToArray();
        return $"Riga {row} di {drawing.Rows}, Y {(row * drawing.Options.PitchMm).ToString("0.###", CultureInfo.CurrentCulture)} millimetri: " +
            (active.Length == 0 ? "nessun punto attivo." : $"{active.Length} punti attivi su {drawing.Columns}, colonne {string.Join(", ", active)}.");
    }

    /// <summary>
    /// Computed properties carry JsonIgnore, so only the stored fields are written.
    /// </summary>
    public static string ToJson(TactileRasterDrawing drawing) { Validate(drawing); return System.Text.Json.JsonSerializer.Serialize(drawing, Json); }

    public static TactileRasterDrawing FromJson(string json)
    {
        // The size limit is checked before parsing, which bounds the work the deserializer does.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumJsonLength) throw new ArgumentException("Progetto a punti assente o oltre un milione di caratteri.");
        TactileRasterDrawing? drawing;
        try { drawing = System.Text.Json.JsonSerializer.Deserialize<TactileRasterDrawing>(json, Json); }
        catch (System.Text.Json.JsonException error) { throw new ArgumentException("Progetto a punti non leggibile: " + error.Message, error); }
        // A literal null document, or one missing DotRows or Options, is rejected here with
        // ArgumentException before Validate would use them.
        if (drawing?.DotRows is null || drawing.Options is null) throw new ArgumentException("Progetto a punti incompleto.");
        // Rebuilds DotRows as a read-only copy, so the drawing does not keep the collection the
        // deserializer produced.
        drawing = drawing with { DotRows = Array.AsReadOnly(drawing.DotRows.ToArray()) };
        Validate(drawing); return drawing;
    }

    public static string ToSvg(TactileRasterDrawing drawing)
    {
        Validate(drawing);
        System.Xml.Linq.XNamespace ns = "http://www.w3.org/2000/svg";
        string N(double v) => TactileCurves.FormatNumber(v);
        // Width and height are given in millimetres, with a viewBox of the same numbers. One user
        // unit is therefore one millimetre, and circle centres are written directly in
        // millimetres.
        var root = new System.Xml.Linq.XElement(ns + "svg", new System.Xml.Linq.XAttribute("width", N(drawing.WidthMm) + "mm"), new System.Xml.Linq.XAttribute("height", N(drawing.HeightMm) + "mm"),
            new System.Xml.Linq.XAttribute("viewBox", $"0 0 {N(drawing.WidthMm)} {N(drawing.HeightMm)}"), new System.Xml.Linq.XAttribute("role", "img"), new System.Xml.Linq.XAttribute("aria-label", drawing.Title),
            new System.Xml.Linq.XElement(ns + "title", drawing.Title), new System.Xml.Linq.XElement(ns + "desc", drawing.Description + " " + drawing.Describe()),
            new System.Xml.Linq.XElement(ns + "rect", new System.Xml.Linq.XAttribute("width", N(drawing.WidthMm)), new System.Xml.Linq.XAttribute("height", N(drawing.HeightMm)), new System.Xml.Linq.XAttribute("fill", "white")));
        for (var i = 0; i < drawing.Rows; i++)
            for (var j = 0; j < drawing.Columns; j++)
                if (drawing.DotRows[i][j] == '1')
                    root.Add(new System.Xml.Linq.XElement(ns + "circle", new System.Xml.Linq.XAttribute("cx", N((j + 1) * drawing.Options.PitchMm)), new System.Xml.Linq.XAttribute("cy", N((i + 1) * drawing.Options.PitchMm)), new System.Xml.Linq.XAttribute("r", N(drawing.Options.DotDiameterMm / 2)), new System.Xml.Linq.XAttribute("fill", "black")));
        // The string form of XElement carries no XML declaration, so one is prepended.
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root;
    }

    /// <summary>Each raised dot becomes a Point element of a new scene with the sheet's measurements.</summary>
    public static TactileScene ToScene(TactileRasterDrawing drawing)
    {
        Validate(drawing);
        var elements = new List<TactileElement>();
        // Each dot keeps the SVG centre and radius, gets a fresh Guid and a label with its 1-based
        // row and column.
        for (var i = 0; i < drawing.Rows; i++)
            for (var j = 0; j < drawing.Columns; j++)
                if (drawing.DotRows[i][j] == '1')
                    elements.Add(new TactileElement(Guid.NewGuid(), $"Punto riga {i + 1}, colonna {j + 1}", TactileKind.Point, (j + 1) * drawing.Options.PitchMm, (i + 1) * drawing.Options.PitchMm, 20, 20, 20, 20, drawing.Options.DotDiameterMm / 2, "", .5));
        var scene = new TactileScene(drawing.Title, drawing.Description, drawing.WidthMm, drawing.HeightMm, Array.AsReadOnly(elements.ToArray()));
        // The scene is checked by the scene service before it is returned.
        TactileSceneService.Validate(scene); return scene;
    }
}
