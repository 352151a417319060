/*
 * Builds and edits tactile scenes as immutable records. Each geometry helper validates the
 * incoming scene, builds a new scene with added, split or moved elements, and validates that
 * result before returning it, so a call that throws leaves the caller's scene as it was.
 * Coordinates grow rightward and downward, so screen "up" is a smaller Y. TactileSceneHistory
 * stores the returned scenes as snapshots in bounded undo and redo lists.
 */
namespace Talbelix.Documenti.Core.Tactile;

/// <summary>Autoritativa: polygon primitives and deterministic Euclidean transforms.</summary>
public sealed record TactileTransform(double TranslateX = 0d, double TranslateY = 0d, double Scale = 1d, double RotationDegrees = 0d, double PivotX = 0d, double PivotY = 0d, bool ScaleStroke = false);

public static class TactileGeometry
{
    /// <summary>
    /// Runs before the range checks because comparisons with NaN are false: a NaN radius would pass
    /// both "radius &lt;= 0" and "radius &gt; 1000".
    /// </summary>
    private static void Finite(params double[] values) { if (values.Any(v => !double.IsFinite(v))) throw new ArgumentException("Le coordinate e le misure devono essere numeri finiti."); }
    /// <summary>
    /// Null, empty and whitespace names fail, as do names over 900 characters.
    /// </summary>
    private static void Label(string? name) { if (string.IsNullOrWhiteSpace(name) || name.Length > 900) throw new ArgumentException("Specificare un nome fino a novecento caratteri."); }
    /// <summary>
    /// The new elements are copied to an array once, so the count check and the concatenation see
    /// the same elements and the same ids from Guid.NewGuid. They go after the existing ones, and
    /// the total may not exceed 10000.
    /// </summary>
    private static TactileScene Append(TactileScene scene, IEnumerable<TactileElement> elements) { var added = elements.ToArray(); if (scene.Elements.Count + added.Length > 10000) throw new ArgumentException("La costruzione supera il limite di diecimila elementi."); var next = scene with { Elements = Array.AsReadOnly(scene.Elements.Concat(added).ToArray()) }; TactileSceneService.Validate(next); return next; }

    /// <summary>Crea un poligono regolare come lati separati, dal vertice superiore e in verso orario.</summary>
    public static TactileScene RegularPolygon(TactileScene scene, string name, double centerX, double centerY, double radius, int sides, double startDegrees = -90d, double strokeWidth = .5d)
    {
        TactileSceneService.Validate(scene); Label(name); Finite(centerX, centerY, radius, startDegrees, strokeWidth);
        // startDegrees is bounded here too, though the message mentions only sides and radius.
        if (sides is < 3 or > 64 || radius <= 0 || radius > 1000 || Math.Abs(startDegrees) > 360000) throw new ArgumentException("Usare da tre a sessantaquattro lati e un raggio positivo entro mille millimetri.");
        // Vertex i lies at startDegrees mod 360 plus i·360/sides. With four sides, start -90,
        // centre (50,50) and radius 10, this gives about (50,40), (60,50), (50,60), (40,50): top
        // first, then clockwise on the page.
        var vertices = Enumerable.Range(0, sides).Select(i => { var angle = (startDegrees % 360 + i * 360d / sides) * Math.PI / 180d; return (X: centerX + radius * Math.Cos(angle), Y: centerY + radius * Math.Sin(angle)); }).ToArray();
        // Side i joins vertex i to vertex i+1, and the modulo makes the last side close back to
        // vertex 0.
        return Append(scene, Enumerable.Range(0, sides).Select(i => new TactileElement(Guid.NewGuid(), $"{name}, lato {i + 1}", TactileKind.Segment, vertices[i].X, vertices[i].Y, vertices[(i + 1) % sides].X, vertices[(i + 1) % sides].Y, 20, 20, 2, "", strokeWidth)));
    }

    /// <summary>Crea due assi cartesiani elementari con origine esplicita e tacche esplicite.</summary>
    public static TactileScene CartesianAxes(TactileScene scene, string name, double left, double top, double right, double bottom, double originX, double originY, double tickSpacing = 10d, double tickLength = 2d, double strokeWidth = .5d)
    {
        TactileSceneService.Validate(scene); Label(name); Finite(left, top, right, bottom, originX, originY, tickSpacing, tickLength, strokeWidth);
        // The axis box must lie on the page, and the origin must be strictly inside it.
        if (left < 0 || top < 0 || right > scene.WidthMm || bottom > scene.HeightMm || !(left < originX && originX < right && top < originY && originY < bottom) || tickSpacing is < 1 or > 1000 || tickLength is <= 0 or > 100) throw new ArgumentException("L'origine deve trovarsi dentro i limiti degli assi. Passo tacche da uno a mille millimetri, lunghezza positiva entro cento.");
        var elements = new List<TactileElement>();
        void Segment(string suffix, double x1, double y1, double x2, double y2) => elements.Add(new(Guid.NewGuid(), $"{name}, {suffix}", TactileKind.Segment, x1, y1, x2, y2, 20, 20, 2, "", strokeWidth));
        // The X axis runs through originY and the Y axis through originX, each spanning the whole
        // box.
        Segment("asse X, positivo verso destra", left, originY, right, originY); Segment("asse Y, positivo verso l'alto", originX, top, originX, bottom);
        // Ticks sit at integer multiples of the spacing from the origin that fall inside the box.
        // With left 10, right 90, origin 30 and spacing 10, the indices run from ceil(-2) = -2 to
        // floor(6) = 6.
        var minX = (int)Math.Ceiling((left - originX) / tickSpacing);    var maxX = (int)Math.Floor((right - originX) / tickSpacing);
        // Y indices count upward, so bottom gives the lower index. With top 10, bottom 90, origin
        // 60 and spacing 10, they run from -3 to 5.
        var minY = (int)Math.Ceiling((originY - bottom) / tickSpacing);  var maxY = (int)Math.Floor((originY - top) / tickSpacing);
        // The long casts keep the sum of both spans from overflowing int.
        if ((long)maxX - minX + (long)maxY - minY > 4000) throw new ArgumentException("Troppi riferimenti sugli assi.");
        // Index 0 is skipped because it is the crossing point. Each tick is centred on its axis,
        // half its length on each side.
        for (var i = minX; i <= maxX; i++) if (i != 0) Segment($"tacca X {i}", originX + i * tickSpacing, originY - tickLength / 2, originX + i * tickSpacing, originY + tickLength / 2);
        for (var i = minY; i <= maxY; i++) if (i != 0) Segment($"tacca Y {i}", originX - tickLength / 2, originY - i * tickSpacing, originX + tickLength / 2, originY - i * tickSpacing);
        return Append(scene, elements);
    }

    /// <summary>Trasforma un rettangolo in quattro lati autonomi con i medesimi quattro vertici.</summary>
    public static TactileScene RectangleToSegments(TactileScene scene, Guid id)
    {
        TactileSceneService.Validate(scene);
        // If two elements shared the id, SingleOrDefault would throw InvalidOperationException
        // rather than this ArgumentException.
        var element = scene.Elements.SingleOrDefault(e => e.Id == id) ?? throw new ArgumentException("Selezionare un elemento esistente.");
        if (element.Kind != TactileKind.Rectangle) throw new ArgumentException("Selezionare un rettangolo da convertire in quattro lati.");
        // The corners start at (X,Y), move along Width, then Height, then back, so consecutive
        // pairs form the four sides.
        var vertices = new[] { (element.X,element.Y), (element.X+element.Width,element.Y), (element.X+element.Width,element.Y+element.Height), (element.X,element.Y+element.Height) };
        // Il primo lato conserva l'identità del rettangolo; l'operazione crea tre nuovi elementi.
        if (scene.Elements.Count > 9997) throw new ArgumentException("La conversione supera il limite di elementi.");
        // 9997 is the limit because the swap grows the scene by three. Names over 980 characters
        // are replaced by a generic label instead of being extended. The stroke width is carried
        // over.
        var segments = Enumerable.Range(0,4).Select(i => new TactileElement(i == 0 ? id : Guid.NewGuid(), element.Name.Length <= 980 ? $"{element.Name}, lato {i+1}" : $"Lato {i+1} del rettangolo", TactileKind.Segment, vertices[i].Item1, vertices[i].Item2, vertices[(i+1)%4].Item1, vertices[(i+1)%4].Item2, 20,20,2,"", element.StrokeWidth));
        // The four segments take the rectangle's place in the list, so the order of every other
        // element is kept.
        var next = scene with {Elements = Array.AsReadOnly(scene.Elements.SelectMany(e => e.Id == id ? segments : [e]).ToArray())};
        TactileSceneService.Validate(next); return next;
    }

    /// <summary>Trasforma la scena o il solo elemento selezionato; le etichette Braille mantengono misure fisiche e orientamento di tastura.</summary>
    public static TactileScene Transform(TactileScene scene, TactileTransform transform, Guid? elementId = null)
    {
        TactileSceneService.Validate(scene); ArgumentNullException.ThrowIfNull(transform); Finite(transform.TranslateX,transform.TranslateY,transform.Scale,transform.RotationDegrees,transform.PivotX,transform.PivotY);
        if (transform.Scale is < .01 or > 100 || Math.Abs(transform.RotationDegrees) > 360000) throw new ArgumentException("Fattore di scala da 0,01 a cento; angolo entro trecentosessantamila gradi.");
        // A null elementId transforms the whole scene.
        if (elementId is { } id && !scene.Elements.Any(e => e.Id == id)) throw new ArgumentException("L'elemento da trasformare non esiste.");
        // The remainder keeps the sign, so -450 becomes -90 and 720 becomes 0. A full turn
        // therefore counts as no rotation in the label checks below.
        var angle = transform.RotationDegrees % 360d;
        var radians = angle * Math.PI / 180d;
        // Snapping makes right-angle turns exact; cos(90°) is about 6e-17 in double and becomes 0.
        // This keeps axis-aligned edges exactly aligned.
        var cos=SnapToUnit(Math.Cos(radians)); var sin=SnapToUnit(Math.Sin(radians));
        (double X, double Y) P(double x, double y)
        {
            // Scaling and rotation act about the pivot, and translation comes last. With pivot
            // (0,0), scale 2, 90 degrees and translation (1,0), the point (3,0) becomes (6,0),
            // then (0,6), then (1,6), a clockwise turn on the page.
            x = (x - transform.PivotX) * transform.Scale; y = (y - transform.PivotY) * transform.Scale;
            return (transform.PivotX + cos * x - sin * y + transform.TranslateX, transform.PivotY + sin * x + cos * y + transform.TranslateY);
        }
        TactileElement Map(TactileElement e)
        {
            // Unselected elements pass through unchanged.
            if (elementId is { } only && e.Id != only) return e;
            // In a whole-scene transform, a single Braille label makes any rotation or scaling
            // throw before a new scene is built.
            if (e.Kind == TactileKind.BrailleLabel && (angle != 0 || transform.Scale != 1)) throw new ArgumentException("Le etichette Braille mantengono orientamento e misure fisiche: è disponibile solo lo spostamento. Trasformare separatamente gli altri elementi.");
            if (e.Kind == TactileKind.Text && angle != 0) throw new ArgumentException("Le etichette visive non supportano la rotazione. Trasformare soltanto gli elementi geometrici selezionati.");
            // An axis-aligned record cannot hold a tilted shape, so 180 degrees passes and 45
            // fails.
            if (e.Kind == TactileKind.Rectangle && Math.Abs(angle/90d - Math.Round(angle/90d)) > 1e-10) throw new ArgumentException("Per ruotare liberamente il rettangolo convertirlo prima in quattro lati. La scena è rimasta intatta.");
            // Every kind moves its anchor (X,Y). The stroke scales only when ScaleStroke is set.
            var p=P(e.X,e.Y); var stroke=e.StrokeWidth*(transform.ScaleStroke?transform.Scale:1);
            var common=e with {X=p.X,Y=p.Y,StrokeWidth=stroke};
            // Ellipses, arcs and plots add the angle to their own rotation. Béziers map both ends
            // and both control points. Kinds not listed, such as text, only move their anchor.
            return e.Kind switch
            {
                TactileKind.Segment => common with { X2 = P(e.X2,e.Y2).X, Y2 = P(e.X2,e.Y2).Y },
                TactileKind.Point or TactileKind.Circle => common with { Radius = e.Radius * transform.Scale },
                TactileKind.Ellipse or TactileKind.Arc => common with { Width=e.Width*transform.Scale, Height=e.Height*transform.Scale, Curve = e.Curve with { RotationDegrees=(e.Curve.RotationDegrees+angle)%360 } },
                TactileKind.CubicBezier => common with { X2=P(e.X2,e.Y2).X,Y2=P(e.X2,e.Y2).Y, Curve=e.Curve with {ControlX1=P(e.Curve.ControlX1,e.Curve.ControlY1).X,ControlY1=P(e.Curve.ControlX1,e.Curve.ControlY1).Y,ControlX2=P(e.Curve.ControlX2,e.Curve.ControlY2).X,ControlY2=P(e.Curve.ControlX2,e.Curve.ControlY2).Y} },
                TactileKind.FunctionPlot => common with { Width=e.Width*transform.Scale, Height=e.Height*transform.Scale, Plot=e.Plot with {RotationDegrees=(e.Plot.RotationDegrees+angle)%360} },
                TactileKind.Rectangle => MapRectangle(common,e,P),
                _ => common
            };
        }
        TactileElement MapRectangle(TactileElement common,TactileElement e,Func<double,double,(double X,double Y)> p)
        {
            // This takes the bounding box of the mapped corners, which equals the turned rectangle
            // at multiples of 90 degrees. A 4×2 rectangle at the origin turned 90 degrees about
            // (0,0) has corners (0,0), (0,4), (-2,4), (-2,0), giving X -2, Y 0, width 2 and height
            // 4.
            var pts=new[]{p(e.X,e.Y),p(e.X+e.Width,e.Y),p(e.X+e.Width,e.Y+e.Height),p(e.X,e.Y+e.Height)};
            var minX=pts.Min(v=>v.X); var minY=pts.Min(v=>v.Y);
            return common with {X=minX,Y=minY,Width=pts.Max(v=>v.X)-minX,Height=pts.Max(v=>v.Y)-minY};
        }
        var next=scene with {Elements=Array.AsReadOnly(scene.Elements.Select(Map).ToArray())};
        TactileSceneService.Validate(next);return next;
    }

    /// <summary>
    /// Values within 1e-12 of 0, 1 or -1 become exactly that value; 0.9999999999999999 becomes 1.
    /// </summary>
    internal static double SnapToUnit(double v) => Math.Abs(v) < 1e-12 ? 0 : Math.Abs(Math.Abs(v)-1) < 1e-12 ? Math.Sign(v) : v;
}

/// <summary>Stack annullabile e ripetibile; cambiare pagina o venire ripristinati non crea stati spuri.</summary>
public sealed class TactileSceneHistory
{
    /// <summary>
    /// Past this count, the oldest undo state is dropped.
    /// </summary>
    public const int MaximumUndoStates = 32;
    public TactileScene Current { get; private set; }
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    private readonly List<TactileScene> _undo = [], _redo = [];
    public TactileSceneHistory(TactileScene initial) => Current = Clone(initial);
    /// <summary>
    /// ToJson runs and its output is discarded, so anything it throws keeps the scene out of
    /// history. Only the element list gets a fresh array; the elements themselves are shared.
    /// </summary>
    private static TactileScene Clone(TactileScene scene) { TactileSceneService.ToJson(scene); return scene with { Elements = Array.AsReadOnly(scene.Elements.ToArray()) }; }
    /// <summary>
    /// Members outside this list are not compared, so a change only there is not treated as a new
    /// state.
    /// </summary>
    private static bool SameVisibleState(TactileScene a,TactileScene b) => a.Title==b.Title && a.Description==b.Description && a.Format==b.Format && a.WidthMm==b.WidthMm && a.HeightMm==b.HeightMm && a.Elements.SequenceEqual(b.Elements);
    public bool Apply(TactileScene next)
    {
        // An unchanged scene returns false, pushes nothing and keeps the redo list.
        var clone = Clone(next); if (SameVisibleState(Current, clone)) return false;
        // A new edit clears the redo branch.
        _undo.Add(Current); if (_undo.Count > MaximumUndoStates) _undo.RemoveAt(0); Current = clone; _redo.Clear(); return true;
    }
    /// <summary>
    /// Undo and Redo swap Current with the newest entry of the other list, so Undo followed by Redo
    /// restores the same snapshot.
    /// </summary>
    public bool Undo() { if (!CanUndo) return false; _redo.Add(Current); Current = _undo[^1]; _undo.RemoveAt(_undo.Count - 1); return true; }
    public bool Redo() { if (!CanRedo) return false; _undo.Add(Current); Current = _redo[^1]; _redo.RemoveAt(_redo.Count - 1); return true; }
}
