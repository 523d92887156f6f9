/*
 * A read-only record of what a plotted coherence series holds and how the OxyPlot line is
 * configured, for inspecting how it renders.
 */
using OxyPlot;

namespace MineLix.Services.Ui;

public readonly record struct NoiseTfCoherenceRenderDiagnostics(
    int PointCount,
    int FiniteCount,
    double MinY,
    double MaxY,
    double FirstFrequencyHz,
    double LastFrequencyHz,
    bool SeriesAttached,
    bool AxisAttached,
    bool IsVisible,
    string YAxisKey,
    string XAxisKey,
    double StrokeThickness,
    LineStyle LineStyle,
    OxyColor Color,
    bool PlotModelMatch);
