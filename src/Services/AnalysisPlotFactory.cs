/*
 * Builds and maintains the OxyPlot models behind the frequency-response analysis charts: a base-10
 * log frequency axis, a dB axis, a hidden right-hand phase axis and a set of named line series.
 * Series titles and annotation tags are public string constants because the methods here, and
 * their callers, find series by comparing titles and axis keys rather than by holding references.
 * CreateModel builds the default chart with placeholder measured and simulated curves, and later
 * calls restyle, hide, add or reorder coherence series or adjust the stacked magnitude/phase
 * borders. Colors are read from the active theme palette at each call, and coherence snapshots are
 * handed to a separate γ² axis overlay while the older dB-mapped coherence traces are emptied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.Services;

public static partial class AnalysisPlotFactory
{
    /// <summary>
    /// Titles act as lookup keys. The coherence and phase predicates and EnsureCoherenceSeries
    /// match on these exact strings, so changing a value changes which series those lookups find.
    /// </summary>
    public const string SeriesMeasuredTitle = "Measured";
    public const string SeriesRtaBandMarkerTitle = "RTA band markers";
    public const string SeriesCoherenceTitle = "Coherence";

    /// <summary>Noise/TF internal √coherence — isolated axis/series, may overlay without RTA·EQ·Coherence dB mapping.</summary>
    public const string SeriesNoiseTfCoherenceTitle = "Coherence γ²";
    /// <summary>
    /// Any series whose YAxisKey equals this key counts as a Noise/TF coherence series, whatever
    /// its title.
    /// </summary>
    public const string NoiseTfCoherenceAxisKey = "NoiseTfCoherenceAxis";
    public const string MagnitudeFrequencyAxisKey = "__galbevel_magnitude_freq__";
    /// <summary>
    /// This has the same text as SeriesNoiseTfCoherenceTitle. IsNoiseTfCoherenceSeries therefore
    /// claims a series with this title before any legacy handling in EnsureCoherenceSeries or
    /// HideLegacyDbMappedCoherenceSeries can reach it.
    /// </summary>
    private const string LegacyCoherenceSeriesTitle = "Coherence γ²";
    private const string LegacyCoherenceSeriesTitle01 = "Coherence (0–1)";
    public const string SeriesTargetTitle = "Target";
    public const string SeriesSimulatedTitle = "Simulated";
    public const string SeriesManualEqCombinedTitle = "Manual EQ";
    public const string SeriesManualEqNodesTitle = "Manual EQ nodes";
    public const string SeriesManualEqSelectedNodeTitle = "Manual EQ (selected)";
    public const string SeriesPredictedResponseTitle = "Predicted Response";
    public const string SeriesEqCorrectionTitle = "EQ Correction";
    public const string SeriesRoomAverageTitle = "Room Average";
    public const string SeriesRoomEqSnapshotATitle = "Snapshot A";
    public const string SeriesRoomEqSnapshotBTitle = "Snapshot B";
    public const string SeriesMeasuredRawTitle = "Measured (raw)";
    public const string SeriesMeasuredSolverTitle = "Measured (solver grid)";
    public const string SeriesDiagnosticPreviewTitle = "Preview · Untrusted";
    public const string SeriesSweepPhaseTitle = "Phase";
    public const string SeriesTfFineResidualTitle = "Fine residual";
    /// <summary>Right-hand axis for Sweep phase (−180…+180°). Never mapped onto the dB magnitude grid.</summary>
    public const string PhaseAxisKey = "__galbevel_phase_axis__";
    /// <summary>Shared logarithmic frequency axis for the stacked magnitude (top) + phase (bottom) charts.</summary>
    public const string AnalysisPhaseChartFreqAxisKey = "__galbevel_analysis_phase_freq__";
    public const string TagHfReliabilityOverlay = "__galbevel_hf_reliability__";
    public const string TagHfNyquistOverlay = "__galbevel_hf_nyquist__";
    /// <summary>
    /// These are the starting limits of the dB axis in CreateModel. With MajorStep 6 they give
    /// major gridlines at −24, −18 … +24.
    /// </summary>
    public const double DefaultDbAxisMin = -24.0;
    public const double DefaultDbAxisMax = 24.0;
    public const string MicCalModeSubtitle =
        "Mic Cal mode — live 1 kHz reference (RTA + SPL meter; not sweep response).";
    public const string TagMicCalOneKhzMarker = "__mic_cal_1khz__";
    public const string TagCoherenceStatusLabel = "__coherence_status_label__";
    public const string PhaseToolsMagnitudeLineTitle = "Magnitude";
    public const string PhaseToolsRelativeMagnitudeLineTitle = "Relative";
    /// <summary>
    /// This default span, 31.5 Hz to 20 kHz, sets the frequency axis limits and the ends of the
    /// 180-point placeholder grid in CreateModel.
    /// </summary>
    public const double DefaultFreqAxisMin = 31.5;
    public const double DefaultFreqAxisMax = 20000.0;
    public const string TagPhaseRegionOverlay = "phase_region_overlay";
    public const string SeriesPhaseFirPredictedTitle = "After FIR / Predicted";
    public const string SeriesPhaseFirVerifiedAfterTitle = "Verified After";
    public const string SeriesPhaseTargetZeroTitle = "Target 0°";
    public const string TagPhaseFirPreviewWatermark = "phase_fir_preview_watermark";
    public const string RtaRelativeAxisTitle = "Relative Level (dB)";
    public const string RtaAbsoluteAxisTitle = "RTA Level (dBFS/band)";
    /// <summary>Pure-zero reference for Absolute (whole-scale) RTA mode.</summary>
    public const string TagRtaZeroDbLine = "__galbevel_rta_zero_db__";
    public const string TagDelayFinderPeakMarker = "delay_finder_peak_marker";
    public const string SeriesIrRawNativeTitle = "Raw IR (native H)";
    public const string SeriesIrGatedTitle = "Gated IR";
    public const string SeriesIrPolarityTitle = "Polarity IR";
    public const string TagSeriesIrRaw = "series_ir_raw";
    public const string TagSeriesIrGated = "series_ir_gated";
    public const string TagSeriesIrPolarity = "series_ir_polarity";
    public const string TagScatterSigned = "scatter_ir_signed";
    public const string TagScatterOpposite = "scatter_ir_opposite";
    public const string TagScatterPositive = "scatter_ir_positive";
    public const string TagScatterNegative = "scatter_ir_negative";
    private const string TagIrZeroLine = "ir_zero_line";
    private const string TagIrDirectArrival = "ir_direct_arrival";
    private const string TagIrRawDirect = "ir_raw_direct";
    private const string TagIrPolarityDirect = "ir_polarity_direct";
    private const string TagIrOnsetStart = "ir_onset_start";
    private const string TagIrOnsetEnd = "ir_onset_end";
    private const string TagIrSignedPeak = "ir_signed_peak";
    private const string TagIrOppositePeak = "ir_opposite_peak";
    private const string TagIrPositivePeak = "ir_positive_peak";
    private const string TagIrNegativePeak = "ir_negative_peak";
    private const string TagIrSyncError = "ir_sync_error";

    /// <summary>
    /// The alpha byte comes first, matching the argument order of OxyColor.FromArgb.
    /// </summary>
    static OxyColor Ca(byte a, byte r, byte g, byte b) => OxyColor.FromArgb(a, r, g, b);
    static OxyColor C(byte r, byte g, byte b) => OxyColor.FromRgb(r, g, b);

    // Theme-driven shadow helpers — read the active ChartPalette at call time so every
    // existing OxyPlot series coloring site picks up theme changes without restructuring.
    static OxyColor PlotFace        => GalbevelThemeManager.ChartPalette.PlotFace;
    /// <summary>
    /// These getters read the palette on every access. Code that styles a series after a theme
    /// change gets the new colors, but a color already assigned to a model or series keeps its
    /// value until it is assigned again.
    /// </summary>
    static OxyColor PlotChrome      => GalbevelThemeManager.ChartPalette.PlotChrome;
    static OxyColor PlotBorder      => GalbevelThemeManager.ChartPalette.PlotBorder;
    static OxyColor LabelBright     => GalbevelThemeManager.ChartPalette.LabelBright;
    static OxyColor LabelMuted      => GalbevelThemeManager.ChartPalette.LabelMuted;
    static OxyColor GridMajor       => GalbevelThemeManager.ChartPalette.GridMajor;
    static OxyColor GridMinor       => GalbevelThemeManager.ChartPalette.GridMinor;
    /// <summary>
    /// These are separate palette entries for the RTA view, read in the same way as the general
    /// chart colors above.
    /// </summary>
    static OxyColor RtaSmaartPlotFace => GalbevelThemeManager.ChartPalette.RtaPlotFace;
    static OxyColor RtaSmaartPlotBorder => GalbevelThemeManager.ChartPalette.RtaPlotBorder;
    static OxyColor RtaSmaartGrid => GalbevelThemeManager.ChartPalette.RtaGrid;
    static OxyColor RtaSmaartLabel => GalbevelThemeManager.ChartPalette.RtaLabel;

    /// <summary>Magnitude border depends on whether the phase row is visible:
    /// phase row hidden — top edge only; phase row visible — no border.</summary>
    static OxyThickness ResolveStackedMagnitudePlotAreaBorder(bool phaseRowVisible)
    {
        // OxyThickness takes left, top, right, bottom. (0,1,0,0) therefore draws only a 1-unit top
        // edge when the phase row is hidden.
        if (!phaseRowVisible)
            return new OxyThickness(0, 1, 0, 0);
        return new OxyThickness(0, 0, 0, 0);
    }

    /// <summary>
    /// Each side is compared with a 0.001 tolerance, so tiny floating differences do not count as a
    /// change and cause no reassignment.
    /// </summary>
    static bool PlotBorderThicknessEquals(OxyThickness a, OxyThickness b) =>
        Math.Abs(a.Left - b.Left) < 0.001
        && Math.Abs(a.Top - b.Top) < 0.001
        && Math.Abs(a.Right - b.Right) < 0.001
        && Math.Abs(a.Bottom - b.Bottom) < 0.001;

    /// <summary>
    /// Margins use the same per-side tolerance as border thickness.
    /// </summary>
    static bool PlotMarginsEquals(OxyThickness a, OxyThickness b) => PlotBorderThicknessEquals(a, b);

    /// <summary>Applies the stacked phase border and the magnitude border for the phase row's visibility; returns whether anything changed.</summary>
    public static bool ApplyStackedAnalysisChartSeam(PlotModel phaseModel, PlotModel magnitudeModel, bool phaseRowVisible)
    {
        // The result is true if either model's border was reassigned, so the caller can tell
        // whether a redraw is needed. A null model is skipped and contributes nothing.
        var changed = false;
        if (phaseModel != null && !PlotBorderThicknessEquals(phaseModel.PlotAreaBorderThickness, StackedPhasePlotAreaBorder))
        {
            phaseModel.PlotAreaBorderThickness = StackedPhasePlotAreaBorder;
            changed = true;
        }

        if (magnitudeModel != null)
        {
            // Example: phaseRowVisible false gives (0,1,0,0), and true gives a zero border. The
            // value is written only when the current border differs by 0.001 or more on some side.
            var mag = ResolveStackedMagnitudePlotAreaBorder(phaseRowVisible);
            if (!PlotBorderThicknessEquals(magnitudeModel.PlotAreaBorderThickness, mag))
            {
                magnitudeModel.PlotAreaBorderThickness = mag;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Builds a complete magnitude chart in a fixed order: three axes, legend, series. Only
    /// Measured and Coherence start visible or invisible as set below, and the target curve comes
    /// from targetCurves on the same 180-point span as the placeholder curves.
    /// </summary>
    public static PlotModel CreateModel(
        TargetCurveService targetCurves,
        TargetCurvePreset initialPreset = TargetCurvePreset.Flat)
    {
        // The plot margins are fixed at left 58, top 12, right 14, bottom 46. The model legend is
        // off even though a Legend object is added below.
        var model = new PlotModel
        {
            PlotMargins = new OxyThickness(58, 12, 14, 46),
            Background = PlotChrome,
            PlotAreaBackground = PlotFace,
            PlotAreaBorderThickness = new OxyThickness(1),
            PlotAreaBorderColor = PlotBorder,
            TextColor = LabelBright,
            TitleColor = LabelMuted,
            IsLegendVisible = false,
            DefaultFont = "Segoe UI Semibold",
            DefaultFontSize = 12,
        };
        model.EdgeRenderingMode = EdgeRenderingMode.PreferSharpness;

        // Bottom log axis. Its key lets other code bind series to it or find it; a minimum of 31.5
        // is valid because a log axis needs positive limits.
        var x = new IsoPreferredFrequencyLogAxis
        {
            Key = MagnitudeFrequencyAxisKey,
            Position = AxisPosition.Bottom,
            Minimum = DefaultFreqAxisMin,
            Maximum = DefaultFreqAxisMax,
            Base = 10,
            Title = "Frequency (Hz)",
            TitleColor = LabelMuted,
            TitleFontSize = 11,
            TickStyle = TickStyle.Inside,
            AxislineColor = PlotBorder,
            AxislineThickness = 1.0,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
            MajorGridlineThickness = 1.0,
            MinorGridlineThickness = 0.85,
        };
        // Tick labels go through FormatFrequencyAxisLabel instead of the axis's default number
        // format.
        x.LabelFormatter = FormatFrequencyAxisLabel;
        x.FontSize = 11;
        x.TicklineColor = GalbevelThemeManager.ChartPalette.TickLine;
        x.ExtraGridlineColor = GridMajor;
        x.EdgeRenderingMode = EdgeRenderingMode.PreferSharpness;

        // This dB axis has no key, so series without a YAxisKey bind to it as the default vertical
        // axis.
        var y = new LinearAxis
        {
            Position = AxisPosition.Left,
            Minimum = DefaultDbAxisMin,
            Maximum = DefaultDbAxisMax,
            Title = "Level (dB)",
            TitleColor = LabelMuted,
            TitleFontSize = 11,
            TickStyle = TickStyle.Inside,
            AxislineColor = PlotBorder,
            AxislineThickness = 1.0,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
            MajorGridlineThickness = 1.0,
            MinorGridlineThickness = 0.85,
            MajorStep = 6,
            MinorStep = 3,
        };
        y.FontSize = 11;
        y.TicklineColor = GalbevelThemeManager.ChartPalette.TickLine;
        y.EdgeRenderingMode = EdgeRenderingMode.PreferSharpness;

        // Right-hand phase axis for ±180°. With MajorStep 45 it labels −180, −135 … +180. It draws
        // no gridlines, so it adds nothing on top of the dB grid.
        var phaseAxis = new LinearAxis
        {
            Key = PhaseAxisKey,
            Position = AxisPosition.Right,
            Minimum = -180,
            Maximum = 180,
            Title = "Phase (deg)",
            TitleColor = LabelMuted,
            TitleFontSize = 11,
            TickStyle = TickStyle.Inside,
            AxislineColor = PlotBorder,
            AxislineThickness = 1.0,
            MajorGridlineStyle = LineStyle.None,
            MinorGridlineStyle = LineStyle.None,
            MajorStep = 45,
            MinorStep = 15,
        };
        phaseAxis.FontSize = 11;
        phaseAxis.TicklineColor = GalbevelThemeManager.ChartPalette.TickLine;
        phaseAxis.EdgeRenderingMode = EdgeRenderingMode.PreferSharpness;
        // The axis starts hidden; series bound to PhaseAxisKey still map their degrees onto it.
        phaseAxis.IsAxisVisible = false;

        model.Axes.Add(x);
        model.Axes.Add(y);
        model.Axes.Add(phaseAxis);
        // The fixed range is applied only after the axes are added to the model, with "Init"
        // passed as the reason tag.
        AudioChartAxisRangeHelper.ApplyFixedRange(x, "Init");

        model.Legends.Add(new Legend
        {
            LegendPosition = LegendPosition.TopRight,
            LegendPlacement = LegendPlacement.Inside,
            LegendOrientation = LegendOrientation.Vertical,
            LegendBackground = GalbevelThemeManager.ChartPalette.LegendBackground,
            LegendBorder = PlotBorder,
        });

        // These are 180 log-spaced frequencies from 31.5 Hz to 20 kHz, shared by the measured and
        // simulated placeholder curves.
        var grid = LogSpace(DefaultFreqAxisMin, DefaultFreqAxisMax, 180).ToList();
        var targetSpectrum = targetCurves.BuildLogSpaced(initialPreset, DefaultFreqAxisMin, DefaultFreqAxisMax, 180);

        var targetS = new LineSeries
        {
            Title = SeriesTargetTitle,
            Color = GalbevelThemeManager.ChartPalette.TraceTarget,
            StrokeThickness = 1.25,
            LineStyle = LineStyle.Solid,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            TrackerFormatString = "Target\n{X:0} Hz\n{Y:0.00} dB"
        };
        // The loop runs over FrequenciesHz.Length and indexes MagnitudeDb with the same index, so
        // both arrays must be at least that long.
        for (var i = 0; i < targetSpectrum.FrequenciesHz.Length; i++)
            targetS.Points.Add(new DataPoint(targetSpectrum.FrequenciesHz[i], targetSpectrum.MagnitudeDb[i]));
        // The target starts hidden and stays out of the legend until other code shows it.
        targetS.IsVisible = false;
        targetS.RenderInLegend = false;

        var measuredS = new LineSeries
        {
            Title = SeriesMeasuredTitle,
            Color = GalbevelThemeManager.ChartPalette.TraceMeasured,
            StrokeThickness = 2.25,
            LineStyle = LineStyle.Solid,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            TrackerFormatString = "Measured\n{X:0} Hz\n{Y:0.00} dB"
        };
        foreach (var f in grid)
        {
            // The placeholder curve is a slow sine in log frequency, plus a 2.8 dB bump centred on
            // 315 Hz, minus a 1.1 dB dip centred on 2800 Hz. At 315 Hz: 1.2·sin(2.498·2.1) ≈
            // −1.03, the bump gives 2.8 and the dip about −0.18, so the point is about +1.59 dB.
            var y1 = 1.2 * Math.Sin(Math.Log10(f) * 2.1)
                     + 2.8 * Math.Exp(-Math.Pow(Math.Log10(f / 315.0), 2) / 0.35)
                     - 1.1 * Math.Exp(-Math.Pow(Math.Log10(f / 2800.0), 2) / 0.5);
            measuredS.Points.Add(new DataPoint(f, y1));
        }

        var coherenceS = new LineSeries
        {
            Title = SeriesCoherenceTitle,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
        };
        // The coherence trace starts with no points and hidden. The shared style sets its color,
        // dash and tracker text.
        ApplyCoherenceSeriesStyle(coherenceS);

        var measuredRawS = new LineSeries
        {
            Title = SeriesMeasuredRawTitle,
            Color = C(0x6B, 0xC4, 0xFF),
            StrokeThickness = 1.5,
            LineStyle = LineStyle.Dash,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            TrackerFormatString = "Measured (raw)\n{X:0} Hz\n{Y:0.00} dB"
        };

        var measuredSolverS = new LineSeries
        {
            Title = SeriesMeasuredSolverTitle,
            Color = C(0xC8, 0xA0, 0xFF),
            StrokeThickness = 1.35,
            LineStyle = LineStyle.Dash,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            TrackerFormatString = "Measured (solver grid)\n{X:0} Hz\n{Y:0.00} dB"
        };

        // YAxisKey binds this series to the right-hand ±180° axis, so phase degrees are never
        // drawn against the dB scale.
        var phaseS = new LineSeries
        {
            Title = SeriesSweepPhaseTitle,
            Color = GalbevelThemeManager.ChartPalette.TracePhase,
            StrokeThickness = 1.6,
            LineStyle = LineStyle.Solid,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            YAxisKey = PhaseAxisKey,
            TrackerFormatString = "Phase\n{X:0} Hz\n{Y:+0.0;-0.0;0.0}°"
        };

        var simS = new LineSeries
        {
            Title = SeriesSimulatedTitle,
            Color = C(0xFF, 0xB8, 0x4D),
            StrokeThickness = 1.75,
            LineStyle = LineStyle.Solid,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            TrackerFormatString = "Simulated\n{X:0} Hz\n{Y:0.00} dB"
        };
        foreach (var f in grid)
        {
            // This is the same sine as Measured, with the 315 Hz bump cut to 0.9 dB and no 2800 Hz
            // dip. At 315 Hz it gives about −1.03 + 0.9 ≈ −0.13 dB.
            var v = 1.2 * Math.Sin(Math.Log10(f) * 2.1)
                    + 0.9 * Math.Exp(-Math.Pow(Math.Log10(f / 315.0), 2) / 0.35);
            simS.Points.Add(new DataPoint(f, v));
        }

        simS.IsVisible = false;
        simS.RenderInLegend = false;

        // The alpha byte 0xDC makes this dashed preview slightly translucent.
        var diagPreviewS = new LineSeries
        {
            Title = SeriesDiagnosticPreviewTitle,
            Color = Ca(0xDC, 0xFF, 0xB0, 0x20),
            StrokeThickness = 2.0,
            LineStyle = LineStyle.Dash,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            TrackerFormatString = "Preview (untrusted)\n{X:0} Hz\n{Y:0.00} dB\nNot for EQ/export"
        };

        // The order added here is the order OxyPlot paints in, with later series on top.
        // EnsureCoherenceSeries also looks for Measured by position to place a new coherence
        // series.
        model.Series.Add(measuredS);
        model.Series.Add(coherenceS);
        model.Series.Add(measuredRawS);
        model.Series.Add(measuredSolverS);
        model.Series.Add(phaseS);
        model.Series.Add(targetS);
        model.Series.Add(simS);
        model.Series.Add(diagPreviewS);
        // The Manual EQ series are ensured only after all the series above have been added.
        EnsureManualEqSeries(model);
        return model;
    }

    /// <summary>Map internal √coherence gamma ∈ [0,1] to visual-only dB for the unified coherence trace.</summary>
    public static double Gamma2ToDisplayDb(double gamma2)
    {
        // NaN and ±infinity return NaN rather than being clamped to the range.
        if (!double.IsFinite(gamma2))
            return double.NaN;
        // Input is clamped to [0,1] and then mapped linearly onto −18…0 dB. Example: 1 gives 0 dB,
        // 0.5 gives −9 dB, 0 gives −18 dB, and 1.3 is clamped to 1 and gives 0 dB.
        var g = Math.Clamp(gamma2, 0.0, 1.0);
        return -18.0 + 18.0 * g;
    }

    static bool IsCoherenceDisplaySeries(LineSeries s)
    {
        // This matches the current title, either legacy title (the literal equals
        // LegacyCoherenceSeriesTitle) or any series bound to the Noise/TF coherence axis.
        return s.Title == SeriesCoherenceTitle
            || s.Title == LegacyCoherenceSeriesTitle
            || s.Title == "Coherence γ²"
            || s.Title == LegacyCoherenceSeriesTitle01
            || string.Equals(s.YAxisKey, NoiseTfCoherenceAxisKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// A series counts as Noise/TF coherence by title or by axis binding, so a series with a
    /// different title is still caught if it uses that axis.
    /// </summary>
    static bool IsNoiseTfCoherenceSeries(LineSeries s) =>
        s.Title == SeriesNoiseTfCoherenceTitle
        || string.Equals(s.YAxisKey, NoiseTfCoherenceAxisKey, StringComparison.Ordinal);

    static bool IsPhaseDisplaySeries(LineSeries s) => s.Title == SeriesSweepPhaseTitle;

    static void ApplyCoherenceSeriesStyle(LineSeries ls)
    {
        // This overwrites any previous styling in place, so applying it again to the same series
        // gives the same result.
        ls.Color = GalbevelThemeManager.ChartPalette.TraceCoherence;
        ls.StrokeThickness = 1.55;
        ls.LineStyle = LineStyle.Dash;
        ls.RenderInLegend = true;
        ls.TrackerFormatString =
            "Coherence (γ²)\n{X:0} Hz\n{Y:0.1} dB visual\n(γ²=1→0 dB, γ²=0→−18 dB — not SPL)";
    }

    /// <summary>Coherence must paint above RTA/sweep traces.</summary>
    static void BringCoherenceSeriesToFront(PlotModel model, LineSeries series)
    {
        // Nothing happens if the series is not in the model or is already last. Otherwise it is
        // removed and appended, so it paints after every other series.
        var idx = model.Series.IndexOf(series);
        if (idx < 0 || idx == model.Series.Count - 1)
            return;
        model.Series.RemoveAt(idx);
        model.Series.Add(series);
    }

    public static void EnsureCoherenceSeries(PlotModel model)
    {
        // The first pass upgrades the first series with a legacy title that is not a Noise/TF
        // coherence series. It renames and restyles that series and moves it to the front.
        foreach (var ls in model.Series.OfType<LineSeries>())
        {
            if (IsNoiseTfCoherenceSeries(ls))
                continue;
            if (ls.Title != LegacyCoherenceSeriesTitle && ls.Title != LegacyCoherenceSeriesTitle01)
                continue;

            ls.Title = SeriesCoherenceTitle;
            ApplyCoherenceSeriesStyle(ls);
            BringCoherenceSeriesToFront(model, ls);
            // Returning here matters because BringCoherenceSeriesToFront has just changed
            // model.Series, the collection being enumerated.
            return;
        }

        // Once a current-titled or 0–1-titled series exists, no second coherence series is
        // created.
        if (model.Series.OfType<LineSeries>().Any(s => s.Title == SeriesCoherenceTitle || s.Title == LegacyCoherenceSeriesTitle01))
            return;

        // Place just after Measured.
        var insertIdx = 0;
        // If no Measured series exists, insertIdx stays 0 and the new series is inserted first.
        for (var i = 0; i < model.Series.Count; i++)
        {
            if (model.Series[i] is LineSeries { Title: SeriesMeasuredTitle })
            {
                insertIdx = i + 1;
                break;
            }
        }

        var series = new LineSeries
        {
            Title = SeriesCoherenceTitle,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
        };
        ApplyCoherenceSeriesStyle(series);
        // Right after insertion the series is moved to the end, so in the final order it paints
        // over every other series.
        model.Series.Insert(insertIdx, series);
        BringCoherenceSeriesToFront(model, series);
    }

    public static void ApplyCoherenceGamma2Snapshot(
        PlotModel model,
        IReadOnlyList<double>? frequenciesHz,
        IReadOnlyList<double>? magnitudeCoherenceGamma2,
        bool adjustDbAxisToFit = true,
        bool deferPlotInvalidation = false)
    {
        // The status annotation is cleared and the legacy dB-mapped traces are emptied before new
        // data is applied. This keeps only the γ² overlay showing coherence.
        ClearCoherenceStatusAnnotation(model);
        HideLegacyDbMappedCoherenceSeries(model);

        // Data counts as valid only when both lists are non-empty and have equal counts. Example:
        // 100 frequencies with 99 values passes nulls and false, which leaves the overlay without
        // data.
        var valid = frequenciesHz is { Count: > 0 }
                    && magnitudeCoherenceGamma2 is { Count: > 0 }
                    && frequenciesHz.Count == magnitudeCoherenceGamma2.Count;
        // Invalidation inside the overlay call is always deferred, so at most one redraw happens,
        // at the end, after the dB axis has been fitted.
        ApplyNoiseTfCoherenceOverlay(
            model,
            valid ? frequenciesHz : null,
            valid ? magnitudeCoherenceGamma2 : null,
            valid,
            deferPlotInvalidation: true);

        // The dB axis can be refitted to every line series after the overlay update. Pass false to
        // keep the current limits.
        if (adjustDbAxisToFit)
            AdjustDbAxisToAllLineSeries(model);
        // A true deferPlotInvalidation leaves the redraw to the caller, which can then batch
        // several updates into one.
        if (!deferPlotInvalidation)
            model.InvalidatePlot(updateData: true);
    }

    static void HideLegacyDbMappedCoherenceSeries(PlotModel model)
    {
        foreach (var ls in model.Series.OfType<LineSeries>().Where(s =>
                     !IsNoiseTfCoherenceSeries(s)
                     && (s.Title == SeriesCoherenceTitle
                         || s.Title == LegacyCoherenceSeriesTitle
                         || s.Title == LegacyCoherenceSeriesTitle01)))
        {
            // Points are cleared, and the counter recorded, only when the series actually held
            // points. Every matching series is hidden either way.
            if (ls.Points.Count > 0)
            {
                ls.Points.Clear();
                UiPerformanceCounters.RecordSeriesPointClear();
            }

            ls.IsVisible = false;
        }
    }

    /// <summary>Isolated linear Y axis for Noise/TF γ².</summary>
    public static void EnsureNoiseTfCoherenceAxis(PlotModel model)
    {
        // An existing axis with this key is reconfigured instead of being added again, so repeated
        // calls leave exactly one coherence axis in the model.
        EnsureMagnitudeFrequencyAxisKey(model);
        var axis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a =>
            string.Equals(a.Key, NoiseTfCoherenceAxisKey, StringComparison.Ordinal));
        if (axis != null)
        {
            ConfigureNoiseTfCoherenceAxis(axis);
            return;
        }

        var created = new LinearAxis { Key = NoiseTfCoherenceAxisKey };
        ConfigureNoiseTfCoherenceAxis(created);
        model.Axes.Add(created);
    }
}
