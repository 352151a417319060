/*
 * Enumerations for tactile shapes, function-plot parts, and raster conversion by threshold or
 * Floyd–Steinberg dithering.
 */
namespace Talbelix.Documenti.Core.Tactile;

public enum TactileKind { Point, Segment, Circle, Rectangle, Text, BrailleLabel, Ellipse, Arc, CubicBezier, FunctionPlot }
public enum TactilePlotRole { Function, AxisX, AxisY, TickX, TickY }
public enum TactileRasterMode { Threshold, FloydSteinberg }
