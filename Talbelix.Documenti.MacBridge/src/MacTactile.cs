/*
 * Applies one editing command from the macOS bridge to a tactile scene and returns a JSON-ready
 * description of the result. Handle checks the submitted string properties and loads or creates
 * the scene. Before any edit it checks the caller's SHA-256 of the scene JSON, then dispatches on
 * the command to the core scene, geometry, Braille and plot services, validates the result and
 * hands it to Describe. Describe serialises the scene and hashes the JSON that the next edit must
 * echo back. It also builds the SVG, the editable values of each element through Values, spacing
 * warnings and a vertex-capped list of preview shapes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Talbelix.Documenti.Core.Tactile;
static class MacTactile
{
    /// <summary>
    /// Convert.ToHexString yields uppercase hex, and Handle compares with ordinal string equality,
    /// so a caller must send back exactly the digest Describe returned; a lowercase copy is
    /// rejected.
    /// </summary>
    static string Hash(string json) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    public static object Handle(MacTactileEdit edit)
    {
        // Missing Values count as no properties, so every lookup below falls back to its default.
        var values = edit.Values ?? new();
        // Bounds the input before any parsing: at most 50 entries, keys up to 64 characters, and
        // non-null values up to 20000 characters.
        if (values.Count > 50 || values.Any(p => p.Key.Length > 64 || p.Value == null || p.Value.Length > 20000)) throw new InvalidDataException("Proprietà tattili oltre i limiti.");
        // One whitelist serves every command, so a key valid for one kind is accepted for all.
        // "rotation" feeds both curve rotation and plot rotation.
        var known = new HashSet<string>("name text x y x2 y2 width height radius stroke rotation start sweep controlX1 controlY1 controlX2 controlY2 expression xMin xMax yMin yMax axes ticks tickStep tolerance diameter dotPitch cellPitch clearance title description sheetWidth sheetHeight translateX translateY scale pivotX pivotY scaleStroke sides tickLength".Split(' '), StringComparer.Ordinal);
        if (values.Keys.Any(k => !known.Contains(k))) throw new InvalidDataException("Proprietà tattile sconosciuta.");
        Guid? id = null;
        // An id must parse and must not be the all-zero Guid. With no id, put creates a new
        // element, and remove and rectangle-sides fail.
        if (edit.ElementId != null){if (!Guid.TryParse(edit.ElementId,out var parsed)||parsed==Guid.Empty) throw new InvalidDataException("Identificativo elemento non valido.");id=parsed;}
        TactileScene scene;
        if (edit.Command == "new") scene = TactileScene.Empty;
        else{
            var json = edit.SceneJson ?? throw new InvalidDataException("Scena assente.");
            if (json.Length > TactileSceneService.MaximumJsonLength) throw new InvalidDataException("Scena oltre quattro milioni di caratteri.");
            // Every command except open (and new, which skips this branch) needs the hash of the
            // exact JSON the caller last received. A missing ExpectedSha256 never matches, so a
            // stale or concurrently changed scene is refused before it is edited.
            if (edit.Command != "open" && edit.ExpectedSha256 != Hash(json)) throw new InvalidDataException("La scena è cambiata: ripeti l’operazione.");
            scene = TactileSceneService.FromJson(json);
        }
        // Every editing command also applies any title, description, sheetWidth or sheetHeight
        // values it carries, so sheet metadata can change alongside a put or transform.
        if (edit.Command != "new" && edit.Command != "open") scene = scene with { Title = Text("title", scene.Title), Description = Text("description", scene.Description), WidthMm = Number("sheetWidth", scene.WidthMm), HeightMm = Number("sheetHeight", scene.HeightMm) };
        switch (edit.Command)
        {
        case "metadata": scene = scene with { Title = Text("title", scene.Title), Description = Text("description", scene.Description), WidthMm = Number("sheetWidth", scene.WidthMm), HeightMm = Number("sheetHeight", scene.HeightMm) }; break;
        case "put":
            // The name match is case-sensitive. IsDefined rejects numeric strings such as "99"
            // that TryParse would accept but that name no member.
            if (!Enum.TryParse<TactileKind>(edit.Kind, false, out var kind) || !Enum.IsDefined(kind)) throw new InvalidDataException("Tipo di elemento sconosciuto.");
            Guid existing = default;
            if (id is {} requested) { existing = requested; if (!scene.Elements.Any(e => e.Id == existing)) throw new InvalidDataException("Elemento da modificare assente."); }
            // old is found only when the stored element has the same kind. If the kind changes,
            // every field falls back to its default, but the id is still reused below, so the
            // element is replaced in place.
            var old = scene.Elements.FirstOrDefault(e => id is {} q && e.Id == q && e.Kind == kind);
            var x = Number("x", old?.X ?? 20); var y = Number("y", old?.Y ?? 20); var name = Text("name", old?.Name ?? "Nuovo elemento");
            double elementWidth = Number("width", old?.Width ?? 20), elementHeight = Number("height", old?.Height ?? 20), stroke = Number("stroke", old?.StrokeWidth ?? .5);
            TactileElement element;
            if (kind == TactileKind.BrailleLabel)
            {
                // Metrics are dot diameter, dot pitch, cell pitch and clearance, in that order,
                // each overridable by its key.
                var metrics = old?.Braille?.Metrics ?? new TactileBrailleMetrics(1.5, 2.5, 6, 3);
                metrics = new(Number("diameter", metrics.DotDiameterMm), Number("dotPitch", metrics.DotPitchMm), Number("cellPitch", metrics.CellPitchMm), Number("clearance", metrics.ClearanceMm));
                var text = Text("text", old?.Text ?? "");
                // Retranslation happens only when the text or the metrics change; a rename or a
                // move reuses the stored dots with the new name and position.
                element = old is { Braille: {} oldLabel } && text == old.Text && metrics == oldLabel.Metrics
                    ? old with { Name = name, X = x, Y = y }
                    : TactileBrailleLabels.Translate(name, text, x, y, MacBraille.Configuration(), metrics);
                // For an existing label, the end point, size, radius and stroke come from the
                // stored element, not from the submitted values.
                if (old is not null) element = element with { X2 = old.X2, Y2 = old.Y2, Width = old.Width, Height = old.Height, Radius = old.Radius, StrokeWidth = old.StrokeWidth };
            }
            else if (kind == TactileKind.FunctionPlot)
            {
                // Default plot: y = x over −5..5 on both axes, with axes and ticks on, tick step 1
                // and tolerance 0.5 mm.
                var oldOptions = old?.Plot?.Options ?? new("x",-5,5,-5,5,true,true,1,.5);
                var options = new TactilePlotOptions(Text("expression", oldOptions.Expression),Number("xMin",oldOptions.XMin),Number("xMax",oldOptions.XMax),Number("yMin",oldOptions.YMin),Number("yMax",oldOptions.YMax),Bool("axes",oldOptions.Axes),Bool("ticks",oldOptions.Ticks),Number("tickStep",oldOptions.TickStep),Number("tolerance",oldOptions.ToleranceMm));
                double rotation=Number("rotation",old?.Plot?.RotationDegrees??0);
                // When options, size and rotation are all unchanged, the stored segments are kept
                // and only the name, position and stroke change, which avoids resampling.
                if (old?.Plot is {} oldPlot && options==oldPlot.Options && elementWidth==old.Width && elementHeight==old.Height && rotation==oldPlot.RotationDegrees)
                    element=old with { Name=name,X=x,Y=y,StrokeWidth=stroke };
                else
                {
                    element=TactileFunctionPlot.Create(name,options,x,y,elementWidth,elementHeight,stroke);
                    if (rotation != 0)
                    {
                        // Transform works on a scene, so the new plot is first put into a
                        // throwaway copy. It is rotated about its own origin (x, y), with no
                        // translation, a scale of 1 and no stroke scaling, and only the rotated
                        // element is kept.
                        var rotatedScene=TactileSceneService.Put(scene,element);
                        element=TactileGeometry.Transform(rotatedScene,new TactileTransform(0,0,1,rotation,x,y,false),element.Id).Elements.Single(e=>e.Id==element.Id);
                    }
                    if (old is not null) element=element with { X2=old.X2,Y2=old.Y2,Text=old.Text,Radius=old.Radius};
                }
            }
            else
            {
                // Defaults for the other kinds: end point (40, 40), radius 2, empty text and a
                // fresh id.
                element = new(Guid.NewGuid(),name,kind,x,y,Number("x2",old?.X2??40),Number("y2",old?.Y2??40),elementWidth,elementHeight,Number("radius",old?.Radius??2),Text("text",old?.Text??""),stroke);
                // Curves default to a 90° sweep from 0° with controls (40, 20) and (60, 80).
                if (TactileCurves.IsCurve(kind)) element = element with { Curve = new(Number("rotation",old?.Curve?.RotationDegrees??0),Number("start",old?.Curve?.StartDegrees??0),Number("sweep",old?.Curve?.SweepDegrees??90),Number("controlX1",old?.Curve?.ControlX1??40),Number("controlY1",old?.Curve?.ControlY1??20),Number("controlX2",old?.Curve?.ControlX2??60),Number("controlY2",old?.Curve?.ControlY2??80)) };
            }
            // Reapplying the requested id keeps the element's identity across a retranslation, a
            // re-creation or a change of kind.
            if (id is {} preserved) element = element with { Id = preserved };
            scene = TactileSceneService.Put(scene,element);
            break;
        case "remove": if (id is null || !scene.Elements.Any(e => e.Id == id)) throw new InvalidDataException("Seleziona un elemento da rimuovere."); scene = TactileSceneService.Remove(scene,id.Value); break;
        case "transform": scene = TactileGeometry.Transform(scene,new(Number("translateX",0),Number("translateY",0),Number("scale",1),Number("rotation",0),Number("pivotX",0),Number("pivotY",0),Bool("scaleStroke",false)),id); break;
        case "polygon":
            // sides arrives as a double, so it must be whole and within 3..64. "6" passes; "4.5"
            // and "2" throw.
            var sides = Number("sides",3); if (sides != Math.Truncate(sides) || sides < 3 || sides > 64) throw new InvalidDataException("Lati interi da3a64.");
            scene = TactileGeometry.RegularPolygon(scene,Text("name","Poligono"),Number("x",100),Number("y",100),Number("radius",30),(int)sides,Number("start",-90),Number("stroke",.5)); break;
        case "axes": scene = TactileGeometry.CartesianAxes(scene,Text("name","Assi"),Number("x",20),Number("y",20),Number("x2",180),Number("y2",260),Number("pivotX",100),Number("pivotY",140),Number("tickStep",10),Number("tickLength",2),Number("stroke",.5)); break;
        case "rectangle-sides": scene = TactileGeometry.RectangleToSegments(scene,id is {} rectangle ? rectangle : throw new InvalidDataException("Seleziona un rettangolo.")); break;
        case "new":
        case "open": break;
        default: throw new InvalidDataException("Comando tattile sconosciuto.");
        }
        // Every command's result, including open and new, passes the core validation before it is
        // described.
        TactileSceneService.Validate(scene);
        return Describe(scene);
        // A present key always wins, even with an empty string; only a missing key yields the
        // fallback.
        string Text(string key, string fallback = "") => values.GetValueOrDefault(key, fallback);
        double Number(string key, double fallback)
        {
            if (!values.TryGetValue(key, out var raw)) return fallback;
            // Only the invariant culture is used, with no thousands separators, so "1.5" and "1e3"
            // parse but "1,5" throws. NaN and infinities are rejected even though they parse.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number)) throw new InvalidDataException("Numero non valido: " + key + ". Usa il punto decimale.");
            return number;
        }
        bool Bool(string key, bool fallback)
        {
            if (!values.TryGetValue(key, out var raw)) return fallback;
            // bool.TryParse accepts "true" or "false" in any letter case; anything else throws.
            if (!bool.TryParse(raw, out var flag)) throw new InvalidDataException("Valore booleano non valido: " + key);
            return flag;
        }
    }
        /// <summary>
        /// Produces the key/value form an editor can send back unchanged. "G17" prints enough
        /// digits to parse back to the same double, and the keys are the whitelisted names.
        /// </summary>
        static Dictionary<string,string> Values(TactileElement e)
        {
            var v = new Dictionary<string,string> { ["name"]=e.Name,["text"]=e.Text}; void N(string k,double n)=>v[k]=n.ToString("G17",CultureInfo.InvariantCulture);
            N("x",e.X);N("y",e.Y);N("x2",e.X2);N("y2",e.Y2);N("width",e.Width);N("height",e.Height);N("radius",e.Radius);N("stroke",e.StrokeWidth);
            if(e.Curve is {} curve){N("rotation",curve.RotationDegrees);N("start",curve.StartDegrees);N("sweep",curve.SweepDegrees);
                N("controlX1",curve.ControlX1);N("controlY1",curve.ControlY1);N("controlX2",curve.ControlX2);N("controlY2",curve.ControlY2);}
            if(e.Braille?.Metrics is {} metrics){N("diameter",metrics.DotDiameterMm);N("dotPitch",metrics.DotPitchMm);N("cellPitch",metrics.CellPitchMm);N("clearance",metrics.ClearanceMm);}
            if(e.Plot is {} plot){var o=plot.Options;v["expression"]=o.Expression;N("xMin",o.XMin);N("xMax",o.XMax);N("yMin",o.YMin);N("yMax",o.YMax);v["axes"]=o.Axes?"true":"false";v["ticks"]=o.Ticks?"true":"false";N("tickStep",o.TickStep);N("tolerance",o.ToleranceMm);N("rotation",plot.RotationDegrees);}
            return v;
        }
        static object Describe(TactileScene scene)
        {
            // budget counts preview vertices across all elements, not per element.
            var json = TactileSceneService.ToJson(scene); var shapes = new List<MacDrawShape>(); string? geometryError=null; int budget = 0;
            try
            {
                foreach (var e in scene.Elements)
                {
                    if (e.Kind == TactileKind.BrailleLabel)
                    {
                        // Each Braille dot becomes a single-point "dot" shape carrying its own
                        // radius.
                        foreach (var dot in TactileBrailleLabels.Dots(e)) AddShape(new("dot",new[] { P(dot.X, dot.Y ) },.5,dot.Radius));
                        continue;
                    }
                    if (e.Kind == TactileKind.FunctionPlot)
                    {
                        foreach (var s in e.Plot!.Segments)
                        {
                            // Plot segments are stored in plot coordinates and mapped to sheet
                            // positions one end at a time.
                            var a=TactileFunctionPlot.Position(e,s.X1,s.Y1);
                            var b=TactileFunctionPlot.Position(e,s.X2,s.Y2);
                            AddShape(new("path",new[]{P(a.X,a.Y), P(b.X,b.Y)},e.StrokeWidth));
                        }
                    }
                    else if (TactileCurves.IsCurve(e.Kind))
                    {
                        // Each curve is sampled at 257 points, t = 0, 1/256, …, 1. With curves
                        // alone, 233 of them use 59881 vertices, and the 234th exceeds the cap.
                        var curvePoints = Enumerable.Range(0,257).Select(i=>TactileCurves.PointAt(e,i/256d)).Select(p=>P(p.X,p.Y)).ToArray();
                        AddShape(new("path",curvePoints ,e.StrokeWidth));
                    }
                    else if (e.Kind == TactileKind.Text) AddShape(new("text",new[] { P(e.X, e.Y)},.5) { Text = e.Text });
                    else if (e.Kind is TactileKind.Point or TactileKind.Circle) AddShape(new(e.Kind == TactileKind.Point ? "point" : "circle",new[] { P(e.X, e.Y) },e.StrokeWidth,e.Radius));
                    else if (e.Kind == TactileKind.Rectangle) AddShape(new("path",new[]{P(e.X,e.Y),P(e.X+e.Width,e.Y),P(e.X+e.Width,e.Y+e.Height),P(e.X,e.Y+e.Height),P(e.X,e.Y)},e.StrokeWidth));
                    else AddShape(new("path",new[] { P(e.X, e.Y), P(e.X2, e.Y2) },e.StrokeWidth));
                }
            }
            catch (InvalidDataException invalid) { geometryError = invalid.Message; shapes.Clear(); }
            var spacing = TactileBrailleSpacing.Check(scene);
            // sha256 is computed from the same JSON string that is returned, which is the value
            // the next edit must send as ExpectedSha256.
            return new { ok = true, tactile = new { scene = json, sha256 = Hash(json), title = scene.Title, description = scene.Description, widthMm = scene.WidthMm, heightMm = scene.HeightMm, format = scene.Format,
                elements = scene.Elements.Select(e => new{id=e.Id.ToString(),name=e.Name,kind=e.Kind.ToString(),summary=e.Describe(),values=Values(e)}),
                svg = Convert.ToBase64String(Encoding.UTF8.GetBytes(TactileSceneService.ToSvg(scene))),
                spacingStatus = spacing.Count == 0 ? "Nessun conflitto rilevato dal controllo geometrico delle etichette. È comunque necessaria la verifica tattile." : string.Join("\n", spacing.Select(s => s.Message)), shapes, geometryError } };
            // The check runs before the shape is added, so shapes never exceeds 60000 vertices in
            // total.
            void AddShape(MacDrawShape shape){budget+=shape.Points.Length;if(budget>60000)throw new InvalidDataException("Anteprima oltre60.000vertici; SVG e scena completa restano disponibili.");shapes.Add(shape);}
        }
    internal static MacDrawPoint P(double x, double y) => new(x, y);
}
