/*
 * Builds a tactile Cartesian plot element from a formula, checks stored plot data, and turns it
 * into SVG. Create validates the inputs, adds optional axes and ticks, then splits the X window
 * into 32 seed intervals. Sample bisects each interval until its vertical spread fits the
 * tolerance in millimetres, and AddOutside clips each chord to the Y window. The local helpers
 * share the segment list, the visit, omitted and outside counters, and the merge flag. The result
 * gets a SHA-256 fingerprint that Validate recomputes. Position maps normalized coordinates
 * through scale and rotation, and ComputeBounds and BuildSvgElement are built on it.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core.Tactile;

/// <summary>Grafico numerico Cartesiano di una funzione campionata a tratti rettilinei.</summary>
public static class TactileFunctionPlot
{
    /// <summary>
    /// Cap on stored segments, enforced by Add while building and again by Validate.
    /// </summary>
    public const int MaximumSegments = 4096;
    /// <summary>
    /// Counts every Sample call, recursive ones included, over all 32 seeds together.
    /// </summary>
    public const int MaximumIntervalVisits = 60000;
    /// <summary>
    /// Bisection depth limit; Validate also uses it as the maximum number of warnings.
    /// </summary>
    const int MaximumDepth = 16;

    public static void ValidateOptions(TactilePlotOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The parsed formula is discarded here; the call only checks the expression.
        TactileFormula.Parse(options.Expression);
        // Example: XMin 2 and XMax 2 fail because the width must be at least 0.000001, and a
        // tolerance of 3 mm fails the 0.05 to 2 range.
        if (new[] { options.XMin, options.XMax, options.YMin, options.YMax, options.TickStep, options.ToleranceMm }.Any(value => !double.IsFinite(value)) ||
            new[] { options.XMin, options.XMax, options.YMin, options.YMax }.Any(value => Math.Abs(value) > 1000000) ||
            options.XMax - options.XMin < 0.000001 || options.YMax - options.YMin < 0.000001 ||
            options.TickStep is < 0.000001 or > 1000000 || options.ToleranceMm is < 0.05 or > 2)
            throw new ArgumentException("Intervalli crescenti entro un milione, ampiezza minima 0,000001; passo tacche da 0,000001 a un milione e tolleranza da 0,05 a 2 mm.");
    }

    /// <summary>
    /// The hash leaves out DataSha256 itself and RotationDegrees, so a record can be hashed before
    /// its hash is set and can be rotated without becoming invalid.
    /// </summary>
    static string Fingerprint(TactilePlotData data) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
    {
        data.Options, data.BaseWidthMm, data.BaseHeightMm, data.Segments, data.Warnings,
        data.OmittedIntervals, data.OutsideIntervals, data.IntervalVisits, data.Engine
    })));

    public static TactileElement Create(string name, TactilePlotOptions options, double x, double y, double width = 160, double height = 200,
        double strokeWidth = 0.5, CancellationToken cancellationToken = default)
    {
        ValidateOptions(options);
        if (string.IsNullOrWhiteSpace(name) || name.Length > 900 || new[] { x, y, width, height, strokeWidth }.Any(value => !double.IsFinite(value)) ||
            width < 10 || width > 1000 || height < 10 || height > 1000 || strokeWidth < 0.01 || strokeWidth > 20)
            throw new ArgumentException("Nome fino a 900 caratteri, dimensioni del grafico da 10 a 1000 mm e tratto da 0,01 a 20 mm.");
        // Parsed again here because the parsed result is needed for evaluation.
        var formula = TactileFormula.Parse(options.Expression);
        var segments = new List<TactilePlotSegment>();
        // merge is true only while the last Function segment may be extended; every gap, omission
        // or clipped-away piece resets it.
        var visits = 0; var omitted = 0; var outside = 0; var merge = false;
        if (options.Axes)
        {
            // Axes span the whole normalized width or height at the zero line, and are drawn only
            // when zero lies inside the window.
            if (options.YMin <= 0 && options.YMax >= 0) Add(new TactilePlotSegment(0, Y(0), 1, Y(0), TactilePlotRole.AxisX, 0));
            if (options.XMin <= 0 && options.XMax >= 0) Add(new TactilePlotSegment(X(0), 0, X(0), 1, TactilePlotRole.AxisY, 0));
            if (options.Ticks) { AddTicks(options.XMin, options.XMax, true); AddTicks(options.YMin, options.YMax, false); }
        }
        // Example: a window from -4 to 4 gives 32 seeds, each 0.25 wide, before any bisection.
        const int seedSegments = 32;
        for (var i = 0; i < seedSegments; i++)
            Sample(options.XMin + (options.XMax - options.XMin) * i / seedSegments, options.XMin + (options.XMax - options.XMin) * (i + 1) / seedSegments, 0);
        if (!segments.Any(segment => segment.Role == TactilePlotRole.Function))
            throw new ArgumentException("Nessun tratto della funzione rappresentabile nella finestra scelta. Controllare dominio, formula e intervalli.");
        var notices = ImmutableArray.CreateBuilder<string>();
        notices.Add("Grafico numerico approssimato: dettagli più piccoli del tratto o della tolleranza richiedono revisione. Nessuna verifica tattile o stampa eseguita.");
        if (options.Axes && (options.XMin > 0 || options.XMax < 0 || options.YMin > 0 || options.YMax < 0))
            notices.Add("Uno o entrambi gli assi dello zero sono esterni alla finestra: sono disegnate soltanto le parti degli assi presenti nell'intervallo scelto.");
        if (options.Axes && options.Ticks) notices.Add("Le tacche non includono numeri Braille automatici: usare Etichetta Braille per aggiungere le diciture necessarie.");
        if (omitted > 0) notices.Add($"Intervalli non rappresentati o con dominio non risolto: {omitted}. Nessun segmento li attraversa. Il conteggio riguarda intervalli, non il numero di discontinuità.");
        if (outside > 0) notices.Add($"Intervalli fuori dalla finestra Y: {outside}. Il grafico mostra solo la porzione compresa nella finestra dichiarata.");
        // Rotation starts at 0 and the hash is left empty here, then filled on the next line.
        var data = new TactilePlotData(options, width, height, [.. segments], notices.ToImmutable(), omitted, outside, visits, "", "function-plot-1", 0);
        data = data with { DataSha256 = Fingerprint(data) };
        // Running Validate on the new element applies the same checks that loaded data must pass,
        // including the fingerprint match.
        var element = new TactileElement(Guid.NewGuid(), name, TactileKind.FunctionPlot, x, y, 20, 20, width, height, 2, "", strokeWidth) { Plot = data };
        Validate(element); return element;

        // Y is inverted so larger values sit nearer the top. Example: with a Y window from -2 to
        // 2, Y(1) = 0.25 and Y(-2) = 1.
        double X(double value) => (value - options.XMin) / (options.XMax - options.XMin);
        double Y(double value) => (options.YMax - value) / (options.YMax - options.YMin);
        void Add(TactilePlotSegment segment)
        {
            // Throws instead of truncating, so a caller never gets a partial plot.
            if (segments.Count >= MaximumSegments)
                throw new ArgumentException("Il grafico supera 4096 tratti: ridurre l'intervallo o aumentare la tolleranza. Nessun risultato parziale applicato.");
            segments.Add(segment);
        }
        void AddTicks(double start, double end, bool horizontal)
        {
            // Ticks sit on the opposite zero axis, so none are drawn when that axis is outside the
            // window.
            if (horizontal && options.YMin > 0 || horizontal && options.YMax < 0 || !horizontal && options.XMin > 0 || !horizontal && options.XMax < 0) return;
            const int maximumTicks = 500;
            // Indexes of the step multiples inside the range. Example: start -3.5, end 2.2, step 1
            // gives first -3 and last 2.
            var first = (long)Math.Ceiling(start / options.TickStep);
            var last = (long)Math.Floor(end / options.TickStep);
            if (last - first > maximumTicks) throw new ArgumentException("Troppe tacche sul grafico: aumentare il passo. Massimo 501 posizioni per asse.");
            for (var index = first; index <= last; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Index 0 is the origin, where the two axes cross.
                if (index == 0) continue;
                var value = index * options.TickStep;
                // Guards against index times step rounding to just outside the range.
                if (value < start || value > end) continue;
                // Since height is in millimetres, 1.0 / height is 1 mm in normalized units, so
                // each tick reaches 1 mm either side of the axis, clamped to the frame.
                if (horizontal && options.YMin <= 0 && options.YMax >= 0) Add(new(X(value), Math.Max(0, Y(0) - 1.0 / height), X(value), Math.Min(1, Y(0) + 1.0 / height), TactilePlotRole.TickX, value));
                if (!horizontal && options.XMin <= 0 && options.XMax >= 0) Add(new(Math.Max(0, X(0) - 1.0 / width), Y(value), Math.Min(1, X(0) + 1.0 / width), Y(value), TactilePlotRole.TickY, value));
            }
        }
        // Clips the chord from (x1, y1) to (x2, y2) to the Y window using a parameter from 0 to 1
        // along it. Example: y1 0, y2 4 and a window from 1 to 2 give parameters 0.25 and 0.5, so
        // only that quarter of the chord is kept.
        void AddOutside(double x1, double x2, double y1, double y2)
        {
            var inverse = y2 - y1; var enterY = 0.0; var exitY = 1.0;
            // A flat chord is either wholly inside the window or wholly counted as outside.
            if (inverse == 0) { if (y1 < options.YMin || y1 > options.YMax) { outside++; merge = false; return; } }
            else
            {
                var first = (options.YMin - y1) / inverse; var second = (options.YMax - y1) / inverse;
                enterY = Math.Max(0, Math.Min(first, second)); exitY = Math.Min(1, Math.Max(first, second));
                if (enterY >= exitY) { outside++; merge = false; return; }
            }
            var part = new TactilePlotSegment(Math.Clamp(X(x1 + (x2 - x1) * enterY), 0, 1), Math.Clamp(Y(y1 + inverse * enterY), 0, 1), Math.Clamp(X(x1 + (x2 - x1) * exitY), 0, 1), Math.Clamp(Y(y1 + inverse * exitY), 0, 1), TactilePlotRole.Function, 0);
            // Zero-length pieces are dropped and also stop merging.
            if (part.X1 == part.X2 && part.Y1 == part.Y2) { merge = false; return; }
            // The new piece extends the previous one when both are Function pieces, they touch
            // exactly, they point the same way (positive dot product) and they are collinear
            // (cross product tiny relative to their lengths). This saves segment budget.
            if (merge && segments.Count > 0 && segments[^1] is { Role: TactilePlotRole.Function } last && last.X2 == part.X1 && last.Y2 == part.Y1)
            {
                var x = last.X2 - last.X1; var y = last.Y2 - last.Y1; var nextX = part.X2 - part.X1; var nextY = part.Y2 - part.Y1;
                var magnitude = Math.Sqrt((x * x + y * y) * (nextX * nextX + nextY * nextY));
                if (magnitude > 0 && x * nextX + y * nextY > 0 && Math.Abs(x * nextY - y * nextX) <= magnitude * 1.0E-9) { segments[^1] = last with { X2 = part.X2, Y2 = part.Y2 }; return; }
            }
            Add(part); merge = true;
        }
        void Sample(double start, double end, int depth)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (++visits > MaximumIntervalVisits) throw new ArgumentException("Limite di 60000 intervalli raggiunto: semplificare la formula o restringere il grafico. Nessun risultato parziale applicato.");
            var bounds = formula.EvaluateInterval(start, end);
            // An undefined interval leaves a gap: no segment crosses it.
            if (bounds.Kind == TactileFormula.IntervalKind.Undefined) { omitted++; merge = false; return; }
            if (bounds.Kind is TactileFormula.IntervalKind.Valid)
            {
                // Only a Valid bound can be judged wholly outside the window; any other
                // non-Undefined kind falls through to bisection.
                if (bounds.High < options.YMin || bounds.Low > options.YMax) { outside++; merge = false; return; }
            }
            // Non-short-circuit & makes both endpoints always evaluate, so both out values are
            // assigned.
            var endpointsEvaluated = formula.TryEvaluate(start, out var low) & formula.TryEvaluate(end, out var high);
            // The vertical extent of the interval bound and both endpoint values, converted to
            // millimetres. Example: a spread of 0.1 in a Y window 10 units tall at 200 mm height
            // gives 2 mm. A non-Valid bound or a failed endpoint gives infinity, which forces
            // bisection.
            var screenError = bounds.Kind == TactileFormula.IntervalKind.Valid && endpointsEvaluated
                ? (Math.Max(bounds.High, Math.Max(low, high)) - Math.Min(bounds.Low, Math.Min(low, high))) / (options.YMax - options.YMin) * height : double.PositiveInfinity;
            if (bounds.Kind == TactileFormula.IntervalKind.Valid && endpointsEvaluated && screenError <= options.ToleranceMm)
            {
                AddOutside(start, end, low, high); return;
            }
            var middle = start + (end - start) / 2;
            // Stops at depth 16 (a seed split into 65536 parts) or when the midpoint can no longer
            // be told apart from an endpoint in floating point. The interval is then counted as
            // omitted.
            if (depth >= MaximumDepth || middle == start || middle == end) { omitted++; merge = false; return; }
            Sample(start, middle, depth + 1); Sample(middle, end, depth + 1);
        }
    }

    public static void Validate(TactileElement element)
    {
        if (element.Kind != TactileKind.FunctionPlot || element.Plot is not { Engine: "function-plot-1" } data) throw new ArgumentException("Dati del grafico mancanti o versione non supportata.");
        ValidateOptions(data.Options);
        // The width and height scale factors against the base size must agree to a relative 1e-10,
        // so only uniform resizing passes.
        if (new[] { element.X, element.Y, element.Width, element.Height, element.StrokeWidth, data.BaseWidthMm, data.BaseHeightMm, data.RotationDegrees }.Any(value => !double.IsFinite(value)) ||
            element.Width is < 0.1 or > 1000 || element.Height is < 0.1 or > 1000 || element.StrokeWidth is < 0.01 or > 20 ||
            data.BaseWidthMm is < 10 or > 1000 || data.BaseHeightMm is < 10 or > 1000 || Math.Abs(data.RotationDegrees) > 360000 ||
            Math.Abs(element.Width / data.BaseWidthMm - element.Height / data.BaseHeightMm) > 1e-10 * Math.Max(1, element.Width / data.BaseWidthMm) ||
            data.Segments.IsDefault || data.Segments.Length is > MaximumSegments or 0 ||
            data.Warnings.IsDefault || data.Warnings.Length > MaximumDepth || data.Warnings.Any(w => w is null || w.Length > 2000) ||
            data.IntervalVisits is < 1 or > MaximumIntervalVisits || data.OmittedIntervals < 0 || data.OutsideIntervals < 0 ||
            data.OmittedIntervals > data.IntervalVisits || data.OutsideIntervals > data.IntervalVisits)
            throw new ArgumentException("Geometria o rapporto del grafico oltre i limiti; usare il comando Grafico di funzione per ricalcolarlo.");
        // Every segment must have a known role and finite coordinates inside the unit square.
        foreach (var segment in data.Segments)
            if (segment is null || !Enum.IsDefined(segment.Role) || new[] { segment.X1, segment.Y1, segment.X2, segment.Y2, segment.Value }.Any(value => !double.IsFinite(value)) ||
                segment.X1 is < 0 or > 1 || segment.Y1 is < 0 or > 1 || segment.X2 is < 0 or > 1 || segment.Y2 is < 0 or > 1 || Math.Abs(segment.Value) > 1000000)
                throw new ArgumentException("Tratto del grafico non valido o fuori dalla finestra normalizzata.");
        // Any change to options, segments, counters or warnings without recomputing the hash fails
        // here.
        if (!data.Segments.Any(segment => segment.Role == TactilePlotRole.Function) || data.DataSha256 is not { Length: 64 } || Fingerprint(data) != data.DataSha256)
            throw new ArgumentException("L'impronta dei parametri e del grafico non corrisponde. Ricalcolare la funzione; nessun dato eseguito.");
    }

    /// <summary>
    /// Scales the normalized point by the element size, then rotates it about the element origin
    /// (X, Y). Example: at 90 degrees, (1, 0) maps to (X, Y + Width).
    /// </summary>
    public static (double X, double Y) Position(TactileElement element, double x, double y)
    {
        if (element.Plot is null || new[] { element.X, element.Y, element.Width, element.Height, element.Plot.RotationDegrees, x, y }.Any(value => !double.IsFinite(value)) || x is < 0 or > 1 || y is < 0 or > 1)
            throw new ArgumentException("Coordinate normalizzate del grafico non valide.");
        var radians = element.Plot.RotationDegrees % 360 * Math.PI / 180; var u = x * element.Width; var v = y * element.Height;
        return (element.X + Math.Cos(radians) * u - Math.Sin(radians) * v, element.Y + Math.Sin(radians) * u + Math.Cos(radians) * v);
    }

    internal static TactileBounds ComputeBounds(TactileElement element)
    {
        // Bounding box of the four rotated corners, which is larger than the unrotated box when
        // the plot is turned.
        var points = new[] { Position(element, 0, 0), Position(element, 1, 0), Position(element, 1, 1), Position(element, 0, 1) };
        return new(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }

    internal static XElement BuildSvgElement(TactileElement element)
    {
        XNamespace ns = "http://www.w3.org/2000/svg";
        // Assumes Plot is set, as Validate requires.
        var data = element.Plot!;
        var group = new XElement(ns + "g", new XAttribute("data-function", data.Options.Expression), new XAttribute("data-plot-cache-sha256", data.DataSha256), new XAttribute("stroke-linecap", "butt"),
            new XElement(ns + "metadata", JsonSerializer.Serialize(new
            {
                data.Options, data.OmittedIntervals, data.OutsideIntervals, data.IntervalVisits, data.BaseWidthMm, data.BaseHeightMm, data.RotationDegrees, data.Warnings,
                geometry = new { element.X, element.Y, element.Width, element.Height, element.StrokeWidth }
            })));
        // One path per role, with each segment written as its own M/L subpath and no joins between
        // them.
        foreach (var roleSegments in data.Segments.GroupBy(segment => segment.Role))
        {
            // The default arm covers TickY, the only role left.
            var label = roleSegments.Key switch { TactilePlotRole.Function => "Funzione " + data.Options.Expression, TactilePlotRole.AxisX => "Asse X positivo verso destra", TactilePlotRole.AxisY => "Asse Y positivo verso l'alto", TactilePlotRole.TickX => "Tacche sull'asse X", _ => "Tacche sull'asse Y" };
            var path = string.Join(" ", roleSegments.Select(segment =>
            {
                var from = Position(element, segment.X1, segment.Y1); var to = Position(element, segment.X2, segment.Y2);
                return $"M {FormatNumber(from.X)} {FormatNumber(from.Y)} L {FormatNumber(to.X)} {FormatNumber(to.Y)}";
            }));
            group.Add(new XElement(ns + "path", new XAttribute("d", path), new XAttribute("role", "img"), new XAttribute("aria-label", label), new XElement(ns + "title", label)));
        }
        return group;
    }
    /// <summary>
    /// Uses invariant culture and up to nine decimals without trailing zeros. Example: 12.5 becomes
    /// "12.5".
    /// </summary>
    internal static string FormatNumber(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);
}
