/*
 * Computes geometry for three tactile curve kinds: a cubic Bézier between (X,Y) and (X2,Y2), and a
 * full ellipse or an arc centred on (X,Y) with semi-axes Width/2 and Height/2, rotated by
 * RotationDegrees. Every public entry point calls ValidateCurve first, so the later arithmetic can
 * assume finite values within set limits. PointAt maps a parameter in [0,1] to a point, Bounds
 * combines its endpoints with interior extrema, and SvgPath writes the same geometry as SVG path
 * commands. Numbers go through FormatNumber, so the output uses invariant-culture decimals.
 */
using System.Globalization;

namespace Talbelix.Documenti.Core.Tactile;

/// <summary>
/// Curve tattili: ellisse, arco e cubica, con punti, ingombro e tracciato in formato SVG.
/// </summary>
public static class TactileCurves
{
    /// <summary>
    /// Only these three kinds carry TactileCurve data; any other kind fails validation.
    /// </summary>
    public static bool IsCurve(TactileKind kind) =>
        kind is TactileKind.CubicBezier or TactileKind.Ellipse or TactileKind.Arc;

    /// <summary>
    /// Coordinates must be within ±10000, axes 0.01–1000, stroke 0.001–20, sweep at most ±360, and
    /// rotation and start within ±360000.
    /// </summary>
    internal static void ValidateCurve(TactileElement element)
    {
        if (!IsCurve(element.Kind) || element.Curve is null)
            throw new ArgumentException("Parametri della curva mancanti o tipo non riconosciuto.");
        if (new[] { element.X, element.Y, element.X2, element.Y2, element.Width, element.Height, element.StrokeWidth }.Any(v => !double.IsFinite(v)) ||
            new[] { element.X, element.Y, element.X2, element.Y2 }.Any(v => Math.Abs(v) > 10_000) ||
            element.Width is < .01 or > 1000 || element.Height is < .01 or > 1000 ||
            element.StrokeWidth is < .001 or > 20)
            throw new ArgumentException("Assi della curva da 0,01 a mille millimetri e tratto da 0,001 a venti millimetri, con coordinate finite.");
        TactileCurve c = element.Curve;
        if (new[] { c.RotationDegrees, c.StartDegrees, c.SweepDegrees, c.ControlX1, c.ControlY1, c.ControlX2, c.ControlY2 }.Any(v => !double.IsFinite(v)) ||
            Math.Abs(c.RotationDegrees) > 360_000 || Math.Abs(c.StartDegrees) > 360_000 || Math.Abs(c.SweepDegrees) > 360 ||
            new[] { c.ControlX1, c.ControlY1, c.ControlX2, c.ControlY2 }.Any(v => Math.Abs(v) > 10_000))
            throw new ArgumentException("Angoli o punti di controllo della curva non validi o oltre i limiti.");
        // An arc with an almost zero sweep would start and end at the same point, so it is
        // rejected.
        if (element.Kind == TactileKind.Arc && Math.Abs(c.SweepDegrees) < .001)
            throw new ArgumentException("L'arco richiede un'ampiezza assoluta da 0,001 a 360 gradi, positiva in senso orario.");
    }

    /// <summary>Punto sul perimetro ruotato dell'ellisse all'angolo indicato in gradi.</summary>
    private static (double X, double Y) EllipsePoint(TactileElement e, double degrees)
    {
        // The angle is reduced modulo 360 before converting to radians, and the (x,y) offset is
        // then rotated about the centre. For example, Width 4, Height 2, rotation 90° and angle 0
        // give the offset (2,0), which turns into (X, Y+2).
        double theta = (degrees % 360) * Math.PI / 180, rotation = (e.Curve!.RotationDegrees % 360) * Math.PI / 180;
        double x = e.Width / 2 * Math.Cos(theta), y = e.Height / 2 * Math.Sin(theta);
        return (e.X + Math.Cos(rotation) * x - Math.Sin(rotation) * y, e.Y + Math.Sin(rotation) * x + Math.Cos(rotation) * y);
    }

    /// <summary>Punto su una cubica o sul perimetro ruotato dell'ellisse/dell'arco.</summary>
    public static (double X, double Y) PointAt(TactileElement e, double t)
    {
        ValidateCurve(e);
        // For an ellipse, t goes through a full turn, so t=0 and t=1 give the same point. For an
        // arc, t=0.5 with Start 30 and Sweep 60 lands on 60°.
        if (!double.IsFinite(t) || t is < 0 or > 1) throw new ArgumentException("Il parametro della curva deve essere compreso tra zero e uno.");
        TactileCurve c = e.Curve!;
        return e.Kind == TactileKind.CubicBezier
            ? (EvaluateCubicBezier(e.X, c.ControlX1, c.ControlX2, e.X2, t), EvaluateCubicBezier(e.Y, c.ControlY1, c.ControlY2, e.Y2, t))
            : EllipsePoint(e, e.Kind == TactileKind.Ellipse ? 360 * t : c.StartDegrees + c.SweepDegrees * t);
    }

    public static TactileBounds Bounds(TactileElement e)
    {
        ValidateCurve(e);
        TactileCurve c = e.Curve!;
        // Only the endpoints are always included; the bounding box also needs any interior turning
        // points.
        var points = new List<(double X, double Y)> { PointAt(e, 0), PointAt(e, 1) };
        if (e.Kind == TactileKind.CubicBezier)
        {
            // Parameters where the derivative of either axis is zero give that axis's interior
            // extremes. Roots outside (0,1) lie beyond the segment, and repeated roots only add a
            // duplicate point.
            foreach (double d in CubicRoots(e.X, c.ControlX1, c.ControlX2, e.X2).Concat(CubicRoots(e.Y, c.ControlY1, c.ControlY2, e.Y2)))
                if (d is > 0 and < 1) points.Add(PointAt(e, d));
        }
        else
        {
            // Estremi del perimetro ruotato dell'ellisse, tra le quattro soluzioni di tangente.
            double r = (c.RotationDegrees % 360) * Math.PI / 180;
            double rx = e.Width / 2, ry = e.Height / 2;
            // Setting dx/dθ to zero gives tanθ = −ry·sin r / (rx·cos r), which is angle a. Setting
            // dy/dθ to zero gives tanθ = ry·cos r / (rx·sin r), which is angle b.
            double a = Math.Atan2(-ry * Math.Sin(r), rx * Math.Cos(r)) * 180 / Math.PI;
            double b = Math.Atan2(ry * Math.Cos(r), rx * Math.Sin(r)) * 180 / Math.PI;
            // Each solution is paired with its point 180° away, which is the opposite extreme. For
            // an arc, a candidate is kept only if its offset from Start, measured in the sweep
            // direction, lies within the sweep.
            foreach (double candidate in new[] { a, a + 180, b, b + 180 })
                if (InArc(candidate)) points.Add(EllipsePoint(e, candidate));
        }
        if (points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y))) throw new ArgumentException("Ingombro della curva non finito.");
        // The bounds are built from min X, min Y, max X, max Y, in that order.
        return new(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));

        // Vero quando un angolo della tangente nulla cade dentro il settore.
        bool InArc(double degrees) =>
            e.Kind == TactileKind.Ellipse || Math.Abs(c.SweepDegrees) == 360 ||
            NormalizeDegrees(c.SweepDegrees > 0 ? degrees - c.StartDegrees : c.StartDegrees - degrees) <= Math.Abs(c.SweepDegrees) + 1.0E-10;
    }

    public static string SvgPath(TactileElement e)
    {
        ValidateCurve(e);
        TactileCurve c = e.Curve!;
        (double X, double Y) start = PointAt(e, 0);
        string commands = $"M {FormatNumber(start.X)} {FormatNumber(start.Y)}";
        if (e.Kind == TactileKind.CubicBezier)
            return commands + $" C {FormatNumber(c.ControlX1)} {FormatNumber(c.ControlY1)} {FormatNumber(c.ControlX2)} {FormatNumber(c.ControlY2)} {FormatNumber(e.X2)} {FormatNumber(e.Y2)}";
        // An SVG arc whose end point equals its start draws nothing, so a full 360° sweep is split
        // into two half-turns through the opposite point.
        double sweep = e.Kind == TactileKind.Ellipse ? 360 : c.SweepDegrees;
        if (Math.Abs(sweep) == 360)
        {
            (double X, double Y) middle = e.Kind == TactileKind.Ellipse ? EllipsePoint(e, 180) : EllipsePoint(e, c.StartDegrees + sweep / 2);
            // Only the ellipse is closed with Z; a 360° arc stays an open path.
            return commands + Arc(middle, sweep / 2) + Arc(start, sweep / 2) + (e.Kind == TactileKind.Ellipse ? " Z" : "");
        }
        return commands + Arc(PointAt(e, 1), sweep);

        // The large-arc flag is set for sweeps over 180° and the sweep flag for positive sweeps.
        // The rotation is reduced modulo 360, the same way EllipsePoint reduces it.
        string Arc((double X, double Y) point, double arcSweep)
            => $" A {FormatNumber(e.Width / 2)} {FormatNumber(e.Height / 2)} {FormatNumber(c.RotationDegrees % 360)} {(Math.Abs(arcSweep) > 180 ? 1 : 0)} {(arcSweep > 0 ? 1 : 0)} {FormatNumber(point.X)} {FormatNumber(point.Y)}";
    }

    /// <summary>Valori di Bernstein lungo un asse della cubica.</summary>
    internal static double EvaluateCubicBezier(double p0, double p1, double p2, double p3, double t)
    {
        double inverse = 1 - t;
        // At t=0.5 the weights are 0.125, 0.375, 0.375 and 0.125.
        return inverse * inverse * inverse * p0 + 3 * inverse * inverse * t * p1 + 3 * inverse * t * t * p2 + t * t * t * p3;
    }

    /// <summary>
    /// Yields the parameters where the derivative of the one-axis cubic is zero, not where the
    /// cubic itself is zero. The values are not clamped to [0,1].
    /// </summary>
    internal static IEnumerable<double> CubicRoots(double p0, double p1, double p2, double p3)
    {
        // These are the coefficients of B'(t)/3 = a·t² + b·t + c. Dividing by the largest of them
        // keeps the 1e-14 thresholds relative to the curve's size. An axis whose four values are
        // all equal yields nothing.
        double a = -p0 + 3 * p1 - 3 * p2 + p3, b = 2 * (p0 - 2 * p1 + p2), c = p1 - p0;
        double scale = Math.Max(Math.Abs(a), Math.Max(Math.Abs(b), Math.Abs(c)));
        if (scale == 0) yield break;
        a /= scale; b /= scale; c /= scale;
        // When a is negligible the equation is linear. For example, 0,1,1,0 gives a=0, b=−1, c=0.5
        // after scaling, so the root is t=0.5.
        if (Math.Abs(a) < 1e-14)
        {
            if (Math.Abs(b) >= 1e-14) yield return -c / b;
            yield break;
        }
        double d = b * b - 4 * a * c;
        if (d < 0) yield break;
        // This stable quadratic form avoids cancellation: the roots are r/a and c/r.
        double r = -0.5 * (b + Math.CopySign(Math.Sqrt(d), b));
        // r is zero only when b and the discriminant are both zero, which leaves a double root at
        // −b/(2a).
        if (r == 0)
        {
            yield return -b / (2 * a);
            yield break;
        }
        yield return r / a;
        yield return c / r;
    }

    /// <summary>Angolo normalizzato nell'intervallo zero-360.</summary>
    internal static double NormalizeDegrees(double degrees) => (degrees % 360 + 360) % 360;

    /// <summary>
    /// Magnitudes under 5e-10 would round away at nine decimals anyway, so mapping them to 0 first
    /// makes them print as plain 0.
    /// </summary>
    internal static string FormatNumber(double value) => ((Math.Abs(value) < .0000000005 ? 0 : value).ToString("0.#########", CultureInfo.InvariantCulture));
}
