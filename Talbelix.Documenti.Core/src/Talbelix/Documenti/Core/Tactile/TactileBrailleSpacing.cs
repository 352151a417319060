/*
 * Checks every Braille label in a tactile scene against the page edges and against each other
 * element, and returns a list of spacing warnings capped at 1000 entries. Check validates the
 * scene first. It then computes curve bounding boxes and function-plot segments in page
 * coordinates once, before the loops. For each label it tests the label's bounds against every
 * other element with the local geometry helpers. The tolerance is the label's clearance plus half
 * the other element's stroke width.
 */
namespace Talbelix.Documenti.Core.Tactile;

/// <summary>Controllo delle distanze tra etichette Braille e altri elementi visivi.</summary>
public static class TactileBrailleSpacing
{
    public static IReadOnlyList<TactileSpacingWarning> Check(TactileScene scene)
    {
        TactileSceneService.Validate(scene);
        var result = new List<TactileSpacingWarning>();
        // Warn stops adding once 1000 warnings are held. The cap checks later overwrite the last
        // entry with the truncation notice.
        void Warn(TactileElement e, Guid? other, string text)
        {
            if (result.Count < 1000) result.Add(new(e.Id, other, text));
        }
        // Inclusive overlap test, with the left box widened by the margin on all sides, so boxes
        // that only touch still count as overlapping.
        bool Rectangles(TactileBounds left, TactileBounds right, double margin) =>
            left.Left - margin <= right.Right && left.Right + margin >= right.Left && left.Top - margin <= right.Bottom && left.Bottom + margin >= right.Top;
        // Gives zero when the point lies inside the rectangle. For example, point (0,0) against a
        // rectangle with Left 3 and Top 4 gives dx 3, dy 4 and a distance of 5.
        static double Distance(double x, double y, TactileBounds rectangle)
        {
            var dx = Math.Max(Math.Max(rectangle.Left - x, 0), x - rectangle.Right);
            var dy = Math.Max(Math.Max(rectangle.Top - y, 0), y - rectangle.Bottom);
            return Math.Sqrt(dx * dx + dy * dy);
        }
        // Used for circles: if even the farthest corner of the label is nearer than the radius
        // minus the margin, the label sits inside the circle, clear of its outline.
        static double FarthestCorner(double x, double y, TactileBounds rectangle) => new[]
        {
            (rectangle.Left, rectangle.Top), (rectangle.Right, rectangle.Top), (rectangle.Left, rectangle.Bottom), (rectangle.Right, rectangle.Bottom)
        }.Max(p => Math.Sqrt((p.Item1 - x) * (p.Item1 - x) + (p.Item2 - y) * (p.Item2 - y)));
        // Clips the segment against the margin-widened box. Enter and exit are positions along the
        // segment, from 0 at (x1,y1) to 1 at (x2,y2), narrowed edge by edge.
        static bool SegmentTouches(double x1, double y1, double x2, double y2, TactileBounds bounds, double margin)
        {
            var left = bounds.Left - margin;
            var right = bounds.Right + margin;
            var top = bounds.Top - margin;
            var bottom = bounds.Bottom + margin;
            var dx = x2 - x1;
            var dy = y2 - y1;
            var enter = 0d;
            var exit = 1d;
            static bool Clip(double p, double q, ref double a1, ref double a2)
            {
                // A zero p means the segment runs parallel to this edge, so it can only be inside
                // if q is not negative.
                if (p == 0) return q >= 0;
                var r = q / p;
                if (p < 0)
                {
                    if (r > a2) return false;
                    a1 = Math.Max(a1, r);
                }
                else
                {
                    if (r < a1) return false;
                    a2 = Math.Min(a2, r);
                }
                return true;
            }
            // The segment touches the box only if all four edges leave a non-empty interval.
            return Clip(-dx, x1 - left, ref enter, ref exit) && Clip(dx, right - x1, ref enter, ref exit)
                && Clip(-dy, y1 - top, ref enter, ref exit) && Clip(dy, bottom - y1, ref enter, ref exit)
                && enter <= exit;
        }
        var braille = scene.Elements.Where(e => e.Kind == TactileKind.BrailleLabel).ToArray();
        // ToDictionary throws if two elements of the same group share an Id.
        var curves = scene.Elements.Where(e => TactileCurves.IsCurve(e.Kind)).ToDictionary(e => e.Id, TactileCurves.Bounds);
        var plots = scene.Elements.Where(e => e.Kind == TactileKind.FunctionPlot)
            .ToDictionary(e => e.Id, e => e.Plot.Segments.Select(s => (TactileFunctionPlot.Position(e, s.X1, s.Y1), TactileFunctionPlot.Position(e, s.X2, s.Y2))).ToArray());
        foreach (var label in braille)
        {
            var b = TactileBrailleLabels.Bounds(label);
            var margin = label.Braille.Metrics.ClearanceMm;
            // The label's own clearance also serves as the minimum distance to each side of the
            // scene.
            if (b.Left < margin || b.Top < margin || scene.WidthMm - b.Right < margin || scene.HeightMm - b.Bottom < margin)
                Warn(label, null, $"Etichetta «{label.Name}» troppo vicina al bordo per il margine di rispetto scelto.");
            foreach (var other in scene.Elements)
            {
                // Checked before each pair so the list never passes 1000 entries. The early return
                // also skips the note about text labels.
                if (result.Count >= 1000)
                {
                    result[^1] = new(braille[0].Id, null, "Rapporto limitato ai primi mille avvisi. Ridurre i conflitti e ripetere il controllo.");
                    return result.AsReadOnly();
                }
                if (other.Id == label.Id) continue;
                bool overlaps;
                if (other.Kind == TactileKind.BrailleLabel)
                {
                    // Each pair of labels is tested once, only from the label whose Id sorts
                    // first.
                    if (label.Id.CompareTo(other.Id) >= 0) continue;
                    var ob = TactileBrailleLabels.Bounds(other);
                    // Uses the larger of the two clearances. The comparisons are strict, so a gap
                    // exactly equal to the margin raises no warning here.
                    var margin2 = Math.Max(margin, other.Braille.Metrics.ClearanceMm);
                    overlaps = b.Left - margin2 < ob.Right && b.Right + margin2 > ob.Left && b.Top - margin2 < ob.Bottom && b.Bottom + margin2 > ob.Top;
                }
                else
                {
                    // Half the stroke lies outside the geometric outline. For example, a clearance
                    // of 3 and a stroke of 1 give 3.5.
                    var margin3 = margin + other.StrokeWidth / 2d;
                    // Rectangles are tested as four edges, so a label well inside one passes.
                    // Curves use only their bounding box, which can over-report.
                    overlaps = other.Kind switch
                    {
                        TactileKind.Point => Distance(other.X, other.Y, b) <= other.Radius + margin3,
                        TactileKind.Circle => Distance(other.X, other.Y, b) <= other.Radius + margin3 && FarthestCorner(other.X, other.Y, b) >= other.Radius - margin3,
                        TactileKind.Segment => SegmentTouches(other.X, other.Y, other.X2, other.Y2, b, margin3),
                        TactileKind.Rectangle => SegmentTouches(other.X, other.Y, other.X + other.Width, other.Y, b, margin3)
                            || SegmentTouches(other.X + other.Width, other.Y, other.X + other.Width, other.Y + other.Height, b, margin3)
                            || SegmentTouches(other.X + other.Width, other.Y + other.Height, other.X, other.Y + other.Height, b, margin3)
                            || SegmentTouches(other.X, other.Y + other.Height, other.X, other.Y, b, margin3),
                        TactileKind.Ellipse or TactileKind.Arc or TactileKind.CubicBezier => Rectangles(b, curves[other.Id], margin3),
                        TactileKind.FunctionPlot => plots[other.Id].Any(s => SegmentTouches(s.Item1.Item1, s.Item1.Item2, s.Item2.Item1, s.Item2.Item2, b, margin3)),
                        _ => false
                    };
                }
                if (overlaps)
                    Warn(label, other.Id, $"Possibile sovrapposizione o distanza insufficiente tra «{label.Name}» e «{other.Name}». Controllare la posizione e il margine di rispetto.{(TactileCurves.IsCurve(other.Kind) ? " Per la curva è usato l'ingombro rettangolare conservativo: l'avviso può includere spazi liberi e richiede revisione." : "")}");
            }
        }
        // Adds a single note per run, attached to the first label.
        if (braille.Length > 0 && scene.Elements.Any(e => e.Kind == TactileKind.Text))
            Warn(braille[0], null, "Le etichette visive dipendono dal font: il controllo delle distanze non ne calcola l'ingombro. Rivederle separatamente.");
        // Covers the case where the loops finish with exactly 1000 entries.
        if (result.Count >= 1000) result[^1] = new(braille[0].Id, null, "Rapporto limitato ai primi mille avvisi. Ridurre i conflitti e ripetere il controllo.");
        return result.AsReadOnly();
    }
}
