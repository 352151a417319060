/*
 * Keeps tactile scenes consistent. Validate checks format, sheet size, each element and the
 * Braille totals; every public method validates its input scene or the scene it reads, and Put and
 * Remove validate the scene they build as well. Put raises the format number to what the elements
 * need, while Remove keeps it. Kind-specific checks and drawing go to the Braille, curve and
 * function-plot helpers.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core.Tactile;

/// <summary>
/// Validation, editing and saving of tactile scenes. Every operation builds a new
/// scene and validates it in full: on error the starting scene stays intact.
/// </summary>
public static class TactileSceneService
{
    public const int MaximumElements = 10000, MaximumJsonLength = 4_000_000;
    /// <summary>
    /// Enums are written by name, so a scene file stores kinds as text.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Format 1 holds plain geometry; 2 adds Braille labels, 3 curves and 4 function plots. A scene
    /// is written in the lowest format that can hold its elements, and never goes down.
    /// </summary>
    static int Needed(TactileElement e) => e.Kind switch { TactileKind.BrailleLabel => 2, TactileKind.Ellipse or TactileKind.Arc or TactileKind.CubicBezier => 3, TactileKind.FunctionPlot => 4, _ => 1 };
    /// <summary>
    /// Accepts only "talbelix-tactile-" followed by one digit from 1 to 4, 18 characters in all:
    /// "talbelix-tactile-3" gives 3, while "talbelix-tactile-10" or null gives 0, which Validate
    /// rejects.
    /// </summary>
    static int Version(string? format) => format is { Length: 18 } && format.StartsWith("talbelix-tactile-", StringComparison.Ordinal) && format[^1] is >= '1' and <= '4' ? format[^1] - '0' : 0;

    public static void Validate(TactileScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        var version = Version(scene.Format);
        if (version == 0) throw new ArgumentException("Formato della scena tattile non supportato.");
        Text(scene.Title, 1000, "Titolo"); Text(scene.Description, 4000, "Descrizione");
        // Width and height must be finite and from 1 to 1000 mm; NaN fails IsFinite before the
        // range checks.
        if (!double.IsFinite(scene.WidthMm) || !double.IsFinite(scene.HeightMm) || scene.WidthMm is < 1 or > 1000 || scene.HeightMm is < 1 or > 1000)
            throw new ArgumentException("Il foglio deve misurare da uno a mille millimetri per lato.");
        // A null element list is rejected with the same message as one over the limit.
        if (scene.Elements is null || scene.Elements.Count > MaximumElements) throw new ArgumentException("La scena supera il limite di diecimila elementi.");
        var ids = new HashSet<Guid>();
        int labels = 0, cells = 0;
        foreach (var e in scene.Elements)
        {
            // Ids must be non-empty and unique within the scene; HashSet.Add returning false marks
            // a repeat.
            if (e is null || e.Id == Guid.Empty || !ids.Add(e.Id)) throw new ArgumentException("Elemento senza identificativo o ripetuto nella scena.");
            ValidateElement(e);
            // An element whose kind needs a higher format than the scene declares is refused; Put
            // avoids this by raising the format first.
            if (Needed(e) > version) throw new ArgumentException($"L'elemento «{e.Name}» richiede un formato di scena più recente di {scene.Format}.");
            if (e.Kind != TactileKind.BrailleLabel) continue;
            // Braille is not null here because ValidateElement requires it for this kind.
            labels++; cells += e.Braille!.Cells.Length;
            var b = TactileBrailleLabels.Bounds(e);
            // The label's bounds must lie on the sheet, which runs from 0,0 to its width and
            // height.
            if (b.Left < 0 || b.Top < 0 || b.Right > scene.WidthMm || b.Bottom > scene.HeightMm)
                throw new ArgumentException($"L'etichetta Braille «{e.Name}» supera i bordi del foglio. Spostarla o ridurre il testo.");
        }
        // Totals are checked after the loop, across all labels of the scene.
        if (labels > TactileBrailleLabels.MaximumLabels || cells > TactileBrailleLabels.MaximumSceneCells)
            throw new ArgumentException("Troppe etichette Braille: al massimo duecento etichette e diecimila celle per scena.");
    }

    static void Text(string? value, int limit, string what)
    {
        // Null is rejected, so every checked text, an element's Text included, must at least be
        // empty.
        if (value is null || value.Length > limit) throw new ArgumentException($"{what} assente o oltre {limit} caratteri.");
        // Characters not allowed in XML would make the SVG export fail, so they are refused here.
        try { XmlConvert.VerifyXmlChars(value); }
        catch (XmlException error) { throw new ArgumentException($"{what} con caratteri non esportabili in SVG.", error); }
    }

    static void ValidateElement(TactileElement e)
    {
        if (!Enum.IsDefined(e.Kind)) throw new ArgumentException("Tipo di elemento sconosciuto.");
        if (string.IsNullOrWhiteSpace(e.Name)) throw new ArgumentException("Ogni elemento richiede un nome.");
        Text(e.Name, 1000, "Nome dell'elemento"); Text(e.Text, 1000, "Testo dell'elemento");
        // All eight numbers must be finite; only the four positions are limited to ±10,000 mm,
        // while the sizes get their own ranges below.
        if (new[] { e.X, e.Y, e.X2, e.Y2, e.Width, e.Height, e.Radius, e.StrokeWidth }.Any(v => !double.IsFinite(v)) || new[] { e.X, e.Y, e.X2, e.Y2 }.Any(v => Math.Abs(v) > 10_000))
            throw new ArgumentException($"Coordinate non valide per «{e.Name}»: usare numeri finiti entro diecimila millimetri.");
        // Each payload must be present exactly when the kind needs it: Braille only for labels,
        // Curve only for curve kinds, Plot only for plots.
        if ((e.Braille is not null) != (e.Kind == TactileKind.BrailleLabel) || (e.Curve is not null) != TactileCurves.IsCurve(e.Kind) || (e.Plot is not null) != (e.Kind == TactileKind.FunctionPlot))
            throw new ArgumentException($"Dati di «{e.Name}» non corrispondenti al tipo {TactileElement.KindLabel(e.Kind)}.");
        // Labels, plots and curves are checked by their helpers and return early, so the stroke
        // and size rules below apply only to the other kinds.
        switch (e.Kind)
        {
            case TactileKind.BrailleLabel: TactileBrailleLabels.Validate(e); return;
            case TactileKind.FunctionPlot: TactileFunctionPlot.Validate(e); return;
            case var k when TactileCurves.IsCurve(k): TactileCurves.ValidateCurve(e); return;
        }
        // A circle with stroke 0.5 and radius 3 passes; a radius of 0 or a stroke of 25 fails.
        if (e.StrokeWidth is < .001 or > 20) throw new ArgumentException($"Tratto di «{e.Name}» da 0,001 a venti millimetri.");
        if (e.Kind is TactileKind.Point or TactileKind.Circle && e.Radius is <= 0 or > 1000) throw new ArgumentException($"Raggio di «{e.Name}» positivo ed entro mille millimetri.");
        if (e.Kind == TactileKind.Rectangle && (e.Width is <= 0 or > 10_000 || e.Height is <= 0 or > 10_000)) throw new ArgumentException($"Larghezza e altezza di «{e.Name}» positive ed entro diecimila millimetri.");
    }

    /// <summary>Adds the element or replaces, in the same position, the one with the same Id.</summary>
    public static TactileScene Put(TactileScene scene, TactileElement element)
    {
        Validate(scene); ArgumentNullException.ThrowIfNull(element); ValidateElement(element);
        var replaced = scene.Elements.Any(e => e.Id == element.Id);
        // A replacement keeps the element's position, so drawing order is unchanged; a new element
        // is appended last.
        var elements = replaced ? scene.Elements.Select(e => e.Id == element.Id ? element : e).ToArray() : scene.Elements.Append(element).ToArray();
        // The format only rises: a format-2 scene given an ellipse becomes format 3, and replacing
        // that ellipse with a segment leaves it at 3.
        var version = Math.Max(Version(scene.Format), elements.Select(Needed).DefaultIfEmpty(1).Max());
        var next = scene with { Elements = Array.AsReadOnly(elements), Format = "talbelix-tactile-" + version };
        // The whole new scene is checked again, which catches labels off the sheet and the
        // scene-wide totals.
        Validate(next); return next;
    }

    public static TactileScene Remove(TactileScene scene, Guid id)
    {
        Validate(scene);
        if (!scene.Elements.Any(e => e.Id == id)) throw new ArgumentException("L'elemento da rimuovere non esiste.");
        // The format is left as it was, even if the removed element was the only one that needed
        // it.
        var next = scene with { Elements = Array.AsReadOnly(scene.Elements.Where(e => e.Id != id).ToArray()) };
        Validate(next); return next;
    }

    public static string ToJson(TactileScene scene) { Validate(scene); return JsonSerializer.Serialize(scene, Json); }

    public static TactileScene FromJson(string json)
    {
        // Length is checked before parsing, so oversized input is never deserialized.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumJsonLength) throw new ArgumentException("Scena assente o oltre quattro milioni di caratteri.");
        TactileScene? scene;
        try { scene = JsonSerializer.Deserialize<TactileScene>(json, Json); }
        catch (JsonException error) { throw new ArgumentException("Scena tattile non leggibile: " + error.Message, error); }
        if (scene is null) throw new ArgumentException("Scena tattile assente.");
        // Elements are copied into a read-only array, so the returned scene does not share the
        // list the serializer built; a missing list is rejected.
        scene = scene with { Elements = Array.AsReadOnly((scene.Elements ?? throw new ArgumentException("Elementi della scena assenti.")).ToArray()) };
        Validate(scene); return scene;
    }

    /// <summary>SVG in millimetres with title, description and one description for each element.</summary>
    public static string ToSvg(TactileScene scene)
    {
        Validate(scene);
        XNamespace ns = "http://www.w3.org/2000/svg";
        string N(double v) => TactileCurves.FormatNumber(v);
        // The viewBox uses the same numbers as the size in mm, so one SVG user unit is one
        // millimetre and element coordinates are written unchanged.
        var root = new XElement(ns + "svg", new XAttribute("width", N(scene.WidthMm) + "mm"), new XAttribute("height", N(scene.HeightMm) + "mm"),
            new XAttribute("viewBox", $"0 0 {N(scene.WidthMm)} {N(scene.HeightMm)}"), new XAttribute("role", "img"), new XAttribute("aria-label", scene.Title),
            new XAttribute("data-format", scene.Format), new XElement(ns + "title", scene.Title), new XElement(ns + "desc", scene.Description));
        foreach (var e in scene.Elements)
        {
            // Outline attributes for circles, segments, rectangles, curves and plots; points, text
            // and Braille dots are drawn filled instead.
            var stroke = new object[] { new XAttribute("fill", "none"), new XAttribute("stroke", "black"), new XAttribute("stroke-width", N(e.StrokeWidth)) };
            // Kinds not listed fall to the last arm and are drawn as a path from
            // TactileCurves.SvgPath; the text size of 5 means 5 mm.
            XElement shape = e.Kind switch
            {
                TactileKind.Point => new(ns + "circle", new XAttribute("cx", N(e.X)), new XAttribute("cy", N(e.Y)), new XAttribute("r", N(e.Radius)), new XAttribute("fill", "black")),
                TactileKind.Circle => new(ns + "circle", new XAttribute("cx", N(e.X)), new XAttribute("cy", N(e.Y)), new XAttribute("r", N(e.Radius)), stroke),
                TactileKind.Segment => new(ns + "line", new XAttribute("x1", N(e.X)), new XAttribute("y1", N(e.Y)), new XAttribute("x2", N(e.X2)), new XAttribute("y2", N(e.Y2)), stroke),
                TactileKind.Rectangle => new(ns + "rect", new XAttribute("x", N(e.X)), new XAttribute("y", N(e.Y)), new XAttribute("width", N(e.Width)), new XAttribute("height", N(e.Height)), stroke),
                TactileKind.Text => new(ns + "text", new XAttribute("x", N(e.X)), new XAttribute("y", N(e.Y)), new XAttribute("font-size", "5"), e.Text),
                TactileKind.BrailleLabel => new(ns + "g", new XAttribute("data-braille", e.Braille!.Cells), new XAttribute("fill", "black"),
                    TactileBrailleLabels.Dots(e).Select(d => new XElement(ns + "circle", new XAttribute("cx", N(d.X)), new XAttribute("cy", N(d.Y)), new XAttribute("r", N(d.Radius))))),
                TactileKind.FunctionPlot => TactileFunctionPlot.BuildSvgElement(e),
                _ => new(ns + "path", new XAttribute("d", TactileCurves.SvgPath(e)), stroke)
            };
            // The plot element comes from its helper, so its outline attributes are added here.
            if (e.Kind == TactileKind.FunctionPlot) shape.Add(stroke);
            // The id starts with a letter, since an XML id may not begin with a digit, as the hex
            // form of a GUID can.
            shape.Add(new XAttribute("id", "e" + e.Id.ToString("N")), new XAttribute("aria-label", e.Name));
            // The element's own description becomes a title placed as its first child.
            shape.AddFirst(new XElement(ns + "title", e.Describe()));
            root.Add(shape);
        }
        // XDocument is built only for its declaration text; root.ToString() gives the markup
        // without one.
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root).Declaration + "\n" + root.ToString();
    }
}
