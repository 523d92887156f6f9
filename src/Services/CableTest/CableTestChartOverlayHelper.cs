/*
 * Draws cable-test transfer curves, and optionally raw capture curves, as extra line series on the
 * magnitude and phase plots. Each overlay series carries one of four tag strings, and removal
 * deletes only series with those tags. Apply always removes existing overlays first, so repeated
 * calls replace the curves instead of stacking them. Points with non-finite values are skipped,
 * and a series that ends up empty is not added.
 */
using OxyPlot;
using OxyPlot.Series;

namespace MineLix.Services.CableTest;

/// <summary>Cable test transfer overlays (and optional raw debug captures) on magnitude/phase charts.</summary>
public static class CableTestChartOverlayHelper
{
    /// <summary>
    /// These tags identify overlay series for RemoveFromModel; other series on the plots are left
    /// untouched.
    /// </summary>
    public const string TagMagnitude = "cabletest|mag_transfer";
    public const string TagPhase = "cabletest|phase_transfer";
    public const string TagRawMagnitude = "cabletest|mag_raw_debug";
    public const string TagRawPhase = "cabletest|phase_raw_debug";

    public const string SeriesTitleMagnitude = "Cable Mag";
    public const string SeriesTitlePhase = "Cable Phase";
    public const string SeriesTitleRawMagnitude = "Cable Raw Capture";
    public const string SeriesTitleRawPhase = "Cable Raw Phase";

    /// <summary>
    /// Colors are alpha, red, green, blue; the raw debug colors use lower alpha so they sit behind
    /// the main overlays.
    /// </summary>
    private static readonly OxyColor CableMagColor = OxyColor.FromArgb(230, 0, 212, 255);
    private static readonly OxyColor CablePhaseColor = OxyColor.FromArgb(210, 120, 200, 255);
    private static readonly OxyColor RawMagColor = OxyColor.FromArgb(120, 255, 180, 80);
    private static readonly OxyColor RawPhaseColor = OxyColor.FromArgb(100, 255, 200, 120);

    public static void Remove(PlotModel? magnitudePlot, PlotModel? phasePlot)
    {
        RemoveFromModel(magnitudePlot);
        RemoveFromModel(phasePlot);
    }

    public static void Apply(
        PlotModel? magnitudePlot,
        PlotModel? phasePlot,
        double[] magnitudeFreqHz,
        double[] magnitudeDb,
        double[] phaseFreqHz,
        double[]? phaseDegrees,
        bool showRawDebug = false,
        double[]? rawMagnitudeFreqHz = null,
        double[]? rawMagnitudeDb = null,
        double[]? rawPhaseFreqHz = null,
        double[]? rawPhaseDegrees = null)
    {
        Remove(magnitudePlot, phasePlot);
        // Without usable magnitude data nothing is drawn at all, including phase; the earlier
        // Remove has still cleared old overlays.
        if (magnitudePlot == null || magnitudeFreqHz.Length == 0 || magnitudeDb.Length == 0)
            return;

        AddFreqDbSeries(magnitudePlot, magnitudeFreqHz, magnitudeDb, TagMagnitude, SeriesTitleMagnitude, CableMagColor, 1.6);
        // Phase is drawn only when frequency and degree arrays have equal length. Magnitude arrays
        // of unequal length are cut to the shorter one in AddFreqDbSeries.
        if (phasePlot != null && phaseFreqHz is { Length: > 0 } && phaseDegrees is { Length: > 0 }
            && phaseFreqHz.Length == phaseDegrees.Length)
        {
            AddPhaseSeries(phasePlot, phaseFreqHz, phaseDegrees, TagPhase, SeriesTitlePhase, CablePhaseColor, 1.35);
        }

        if (!showRawDebug)
            return;

        if (rawMagnitudeFreqHz is { Length: > 0 } && rawMagnitudeDb is { Length: > 0 })
            AddFreqDbSeries(magnitudePlot, rawMagnitudeFreqHz, rawMagnitudeDb, TagRawMagnitude, SeriesTitleRawMagnitude, RawMagColor, thickness: 1.0);
        if (phasePlot != null && rawPhaseFreqHz is { Length: > 0 } && rawPhaseDegrees is { Length: > 0 }
            && rawPhaseFreqHz.Length == rawPhaseDegrees.Length)
        {
            AddPhaseSeries(phasePlot, rawPhaseFreqHz, rawPhaseDegrees, TagRawPhase, SeriesTitleRawPhase, RawPhaseColor, thickness: 1.0);
        }
    }

    private static void RemoveFromModel(PlotModel? model)
    {
        if (model == null)
            return;
        // The loop walks backward so RemoveAt does not shift series that have not been checked
        // yet.
        for (var i = model.Series.Count - 1; i >= 0; i--)
        {
            if (model.Series[i] is not LineSeries line || line.Tag is not string tag)
                continue;
            if (tag is TagMagnitude or TagPhase or TagRawMagnitude or TagRawPhase)
                model.Series.RemoveAt(i);
        }

        // The legend is refreshed after removal because it may have listed a removed phase series.
        AnalysisPhaseLegendHelper.RefreshSingleItemLegend(model);
        model.InvalidatePlot(true);
    }

    private static void AddFreqDbSeries(
        PlotModel model,
        double[] freq,
        double[] db,
        string tag,
        string title,
        OxyColor color,
        double thickness)
    {
        var series = new LineSeries
        {
            Title = title,
            Tag = tag,
            Color = color,
            StrokeThickness = thickness,
            LineStyle = LineStyle.Solid,
            MarkerType = MarkerType.None,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            TrackerFormatString = title + "\n{X:0} Hz\n{Y:0.00} dB"
        };
        // Pairs are taken by index up to the shorter array, and a pair is dropped if either value
        // is NaN or infinite.
        for (var i = 0; i < freq.Length && i < db.Length; i++)
        {
            if (double.IsFinite(freq[i]) && double.IsFinite(db[i]))
                series.Points.Add(new DataPoint(freq[i], db[i]));
        }

        if (series.Points.Count == 0)
            return;
        model.Series.Add(series);
        model.InvalidatePlot(true);
    }

    private static void AddPhaseSeries(
        PlotModel model,
        double[] freq,
        double[] phaseDeg,
        string tag,
        string title,
        OxyColor color,
        double thickness)
    {
        var series = new LineSeries
        {
            Title = title,
            Tag = tag,
            Color = color,
            StrokeThickness = thickness,
            LineStyle = LineStyle.Solid,
            MarkerType = MarkerType.None,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            RenderInLegend = false,
            TrackerFormatString = title + "\n{X:0} Hz\n{Y:+0.0;-0.0;0.0}°"
        };
        for (var i = 0; i < freq.Length && i < phaseDeg.Length; i++)
        {
            if (double.IsFinite(freq[i]) && double.IsFinite(phaseDeg[i]))
                series.Points.Add(new DataPoint(freq[i], phaseDeg[i]));
        }

        if (series.Points.Count == 0)
            return;
        model.Series.Add(series);
        // Phase overlays are left out of the legend, then the legend is rebuilt with the new
        // series present.
        AnalysisPhaseLegendHelper.RefreshSingleItemLegend(model);
        model.InvalidatePlot(true);
    }
}
