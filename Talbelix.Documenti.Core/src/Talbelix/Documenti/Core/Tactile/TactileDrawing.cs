/*
 * Models a tactile drawing as a page-sized scene holding a list of geometric elements, each able
 * to produce an Italian spoken description of itself. An element carries shared coordinates and
 * sizes in millimetres, and optionally Braille, curve or plot data that only some kinds read.
 * Describe joins a common prefix (name, kind label, start point) with a kind-specific detail
 * sentence.
 */
using System;
using System.Collections.Generic;

namespace Talbelix.Documenti.Core.Tactile
{
    /// <summary>
    /// Unset geometry falls back to the defaults here, so a new Point gets radius 2 and a new
    /// Rectangle is 20 by 20 mm.
    /// </summary>
    public sealed record TactileElement(Guid Id, string Name, TactileKind Kind, double X, double Y, double X2 = 20, double Y2 = 20, double Width = 20, double Height = 20, double Radius = 2, string Text = "", double StrokeWidth = 0.5)
    {
        /// <summary>
        /// Any enum value not listed, such as an integer cast to TactileKind, gets the generic
        /// unknown label instead of throwing.
        /// </summary>
        public static string KindLabel(TactileKind kind) => kind switch
        {
            TactileKind.Point => "Punto",
            TactileKind.Segment => "Segmento",
            TactileKind.Circle => "Cerchio",
            TactileKind.Rectangle => "Rettangolo",
            TactileKind.Text => "Testo",
            TactileKind.BrailleLabel => "Etichetta Braille",
            TactileKind.Ellipse => "Ellisse",
            TactileKind.Arc => "Arco ellittico",
            TactileKind.CubicBezier => "Curva di Bézier cubica",
            TactileKind.FunctionPlot => "Grafico di funzione",
            _ => "Tipo sconosciuto"
        };

        public string Describe()
        {
            var prefix = $"{Name}. {KindLabel(Kind)}. X {X}, Y {Y} millimetri. ";
            // Detail reads only the fields that matter for each kind; Point and Circle share the
            // radius text. If Braille, Curve or Plot is null, the `?.` access gives null and
            // interpolation prints nothing, e.g. "Rotazione  gradi". Kinds with no case get an
            // empty detail.
            var detail = Kind switch
            {
                TactileKind.Segment => $"Fine X {X2}, Y {Y2}.",
                TactileKind.Point or TactileKind.Circle => $"Raggio {Radius}.",
                TactileKind.Rectangle => $"Larghezza {Width}, altezza {Height}.",
                TactileKind.Text => "Etichetta visiva: " + Text + ". Da trascrivere separatamente per il Braille.",
                TactileKind.BrailleLabel => $"Testo: {Text}. {Braille?.Cells.Length} celle a sei punti. Misure fisiche conservate; controllo tattile necessario.",
                TactileKind.Ellipse => $"Assi completi {Width} e {Height} mm. Rotazione {Curve?.RotationDegrees} gradi in senso orario.",
                TactileKind.Arc => $"Assi completi {Width} e {Height} mm. Rotazione {Curve?.RotationDegrees} gradi. Inizio parametrico {Curve?.StartDegrees} gradi, ampiezza {Curve?.SweepDegrees} gradi; positiva in senso orario.",
                TactileKind.CubicBezier => $"Fine X {X2}, Y {Y2}. Controllo uno X {Curve?.ControlX1}, Y {Curve?.ControlY1}; controllo due X {Curve?.ControlX2}, Y {Curve?.ControlY2}.",
                TactileKind.FunctionPlot => $"Formula {Plot?.Options.Expression}. X da {Plot?.Options.XMin} a {Plot?.Options.XMax}; Y da {Plot?.Options.YMin} a {Plot?.Options.YMax}. Finestra {Width} per {Height} mm. {Plot?.Segments.Length} tratti, {Plot?.OmittedIntervals} intervalli non rappresentati. Rotazione {Plot?.RotationDegrees} gradi. Tolleranza base {Plot?.Options.ToleranceMm} mm, prima delle trasformazioni.",
                _ => ""
            };
            return prefix + detail;
        }

        /// <summary>
        /// These attachments are left out of the JSON when null, so elements that don't use them
        /// serialize without them.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public TactileBrailleLabel? Braille { get; init; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public TactileCurve? Curve { get; init; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public TactilePlotData? Plot { get; init; }
    }

    public sealed record TactileScene(string Title, string Description, double WidthMm, double HeightMm, IReadOnlyList<TactileElement> Elements, string Format = "talbelix-tactile-1")
    {
        /// <summary>
        /// A fresh instance each access: 200 by 280 mm, no elements, default format tag.
        /// </summary>
        public static TactileScene Empty => new("Nuovo disegno", "Disegno geometrico da verificare per l'uso tattile.", 200, 280, Array.Empty<TactileElement>(), "talbelix-tactile-1");
    }
}
