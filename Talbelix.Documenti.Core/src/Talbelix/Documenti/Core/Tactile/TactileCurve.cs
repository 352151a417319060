namespace Talbelix.Documenti.Core.Tactile;

/// <summary>Dati di una curva: ellisse, arco o Bezier cubica.</summary>
public sealed record TactileCurve(double RotationDegrees = 0, double StartDegrees = 0,
    double SweepDegrees = 90, double ControlX1 = 40, double ControlY1 = 20, double ControlX2 = 60, double ControlY2 = 80);
