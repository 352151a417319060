using System.Collections.Immutable;

namespace Talbelix.Documenti.Core.Tactile
{
    /// <summary>
    /// Opzioni per il grafico tattile di una funzione cartesiana.
    /// </summary>
    /// <param name="Expression">Espressione nella variabile x.</param>
    /// <param name="XMin">Limite sinistro del dominio logico.</param>
    /// <param name="XMax">Limite destro del dominio logico.</param>
    /// <param name="YMin">Limite inferiore del codominio logico.</param>
    /// <param name="YMax">Limite superiore del codominio logico.</param>
    /// <param name="Axes">Abilita gli assi principali.</param>
    /// <param name="Ticks">Abilita le sottodivisioni sugli assi.</param>
    /// <param name="TickStep">Passo tra tacche sugli assi in unità logiche.</param>
    /// <param name="ToleranceMm">Tolleranza in millimetri.</param>
    public sealed record TactilePlotOptions(string Expression, double XMin = -5, double XMax = 5, double YMin = -5, double YMax = 5, bool Axes = true, bool Ticks = true, double TickStep = 1, double ToleranceMm = 0.5);

    /// <summary>
    /// Segmento rettilineo del grafico.
    /// </summary>
    /// <param name="X1">Coordinata X iniziale in millimetri, relativa al canvas.</param>
    /// <param name="Y1">Coordinata Y iniziale in millimetri, relativa al canvas.</param>
    /// <param name="X2">Coordinata X finale in millimetri, relativa al canvas.</param>
    /// <param name="Y2">Coordinata Y finale in millimetri, relativa al canvas.</param>
    /// <param name="Role">Ruolo del segmento.</param>
    /// <param name="Value">Valore di tick per sottodivisioni; non significativo per funzione e asse.</param>
    public sealed record TactilePlotSegment(double X1, double Y1, double X2, double Y2, TactilePlotRole Role = TactilePlotRole.Function, double Value = 0);

    /// <summary>
    /// Risultato del calcolo del grafico.
    /// </summary>
    /// <param name="Options">Opzioni usate per ottenere il risultato.</param>
    /// <param name="BaseWidthMm">Larghezza usata nel calcolo.</param>
    /// <param name="BaseHeightMm">Altezza usata nel calcolo.</param>
    /// <param name="Segments">Segmenti del grafico.</param>
    /// <param name="Warnings">Avvisi non bloccanti emessi durante il calcolo.</param>
    /// <param name="OmittedIntervals">Numero di intervalli omessi.</param>
    /// <param name="OutsideIntervals">Numero di intervalli fuori dall'area del grafico.</param>
    /// <param name="IntervalVisits">Numero di intervalli visitati.</param>
    /// <param name="DataSha256">Hash SHA-256 dei dati.</param>
    /// <param name="Engine">Identificativo dell'algoritmo.</param>
    /// <param name="RotationDegrees">Angolo di rotazione in gradi.</param>
    public sealed record TactilePlotData(TactilePlotOptions Options, double BaseWidthMm, double BaseHeightMm, ImmutableArray<TactilePlotSegment> Segments, ImmutableArray<string> Warnings, int OmittedIntervals, int OutsideIntervals, int IntervalVisits, string DataSha256, string Engine = "function-plot-1", double RotationDegrees = 0);
}
