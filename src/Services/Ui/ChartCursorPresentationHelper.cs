/*
 * Styles WPF crosshair lines and readout chips for analysis charts and builds the text shown
 * beside the cursor. The readout builders read values straight from OxyPlot models. They check
 * tagged RTA bar annotations first, then the first visible line series with a matching title, and
 * hand the interpolation to PhaseDisplayHelper. Trace labels come from whichever series has a
 * finite value at the cursor frequency. In noise-TF mode they come instead from which plot the
 * cursor is on and its height within the magnitude plot. Brushes come from application resources
 * when a key resolves, otherwise from fixed hex fallbacks.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using MineLix.Services.Analysis;
using Colors = System.Windows.Media.Colors;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace MineLix.Services.Ui;

/// <summary>Shared cursor line/readout styling for analysis charts.</summary>
public static class ChartCursorPresentationHelper
{
    /// <summary>
    /// Speed of sound in metres per millisecond, used by BuildImpulseReadout to turn arrival time
    /// into distance, e.g. 10 ms gives 3.43 m.
    /// </summary>
    private const double SoundSpeedMetersPerMs = 0.343;

    public const double FixedSeamReadoutBaseFontSize = 13.0;
    /// <summary>
    /// Used as the TextBlock font size in ApplyFixedSeamReadoutChrome.
    /// </summary>
    public const double FixedSeamReadoutFontSize = FixedSeamReadoutBaseFontSize;

    /// <summary>
    /// Display labels returned by the trace-label resolvers; they differ from the series titles
    /// matched in code ("Measured", "Coherence γ²").
    /// </summary>
    public const string TraceLabelNoiseTfMagnitude = "Noise TF Magnitude";
    public const string TraceLabelNoiseTfPhase = "Noise TF Phase";
    public const string TraceLabelCoherenceGamma2 = "Coherence";

    public const string TraceLabelRta = "RTA";
    public static void ApplyCrosshairStrokes(Line verticalLine, Line horizontalLine)
    {
        // Palette colours are OxyColor values and must be converted to WPF brushes before
        // assigning to Line.Stroke.
        var g = GalbevelThemeManager.ChartPalette;
        verticalLine.Stroke = ToBrush(g.CursorLineVertical);
        horizontalLine.Stroke = ToBrush(g.CursorLineHorizontal);
        verticalLine.StrokeThickness = 1.0;
        horizontalLine.StrokeThickness = 1.0;
        // Dash lengths are in multiples of stroke thickness, so at 1.0 this is 3 px on, 3 px off;
        // each line gets its own collection.
        verticalLine.StrokeDashArray = new DoubleCollection { 3, 3 };
        horizontalLine.StrokeDashArray = new DoubleCollection { 3, 3 };
    }

    public static void ApplyReadoutChrome(Border root, TextBlock text)
    {
        // Each hex fallback is used only when no Application exists or the resource key does not
        // resolve to a Brush.
        root.Background = ResolveBrush("CursorReadoutBackgroundBrush", "#E02B2F36");
        root.BorderBrush = ResolveBrush("CursorReadoutBorderBrush", "#FF111827");
        text.Foreground = ResolveBrush("CursorReadoutTextBrush", "#FFFFFFFF");
    }

    /// <summary>TF (noise-TF) readout — dark chip, light-green text; readable on Galbevel chart theme.</summary>
    public static void ApplyFixedSeamReadoutChrome(Border root, TextBlock text)
    {
        root.Background = ResolveBrush("NoiseTf.CursorReadoutBg", "#CC07111C");
        root.BorderBrush = ResolveBrush("NoiseTf.CursorReadoutBorder", "#30465A");
        root.BorderThickness = new Thickness(1);
        root.CornerRadius = new CornerRadius(3);
        // Padding, MinHeight and centring fix the chip size so the readout does not jump as its
        // text changes.
        root.Padding = new Thickness(8, 2, 8, 2);
        root.Margin = new Thickness(0);
        root.MinHeight = 26;
        root.VerticalAlignment = VerticalAlignment.Center;
        root.HorizontalAlignment = HorizontalAlignment.Center;
        root.SnapsToDevicePixels = true;

        text.Foreground = ResolveBrush("Safe.Brush.Good", "#FF22C55E");
        text.FontWeight = FontWeights.SemiBold;
        text.FontSize = FixedSeamReadoutFontSize;
        text.TextWrapping = TextWrapping.NoWrap;
        // NoWrap plus ellipsis keeps the chip to one line; an overlong readout is cut with "…"
        // instead of growing taller.
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.VerticalAlignment = VerticalAlignment.Center;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.Margin = new Thickness(0);
    }

    /// <summary>
    /// Example: 1250 gives "1.25 kHz", 440.4 gives "440 Hz", and 0, negatives, NaN or infinity give
    /// a dash; no culture is passed, so the current culture formats the number.
    /// </summary>
    public static string FormatFrequencyHz(double frequencyHz)
    {
        if (!double.IsFinite(frequencyHz) || frequencyHz <= 0.0)
        {
            return "—";
        }

        if (frequencyHz >= 1000.0)
        {
            return (frequencyHz / 1000.0).ToString("0.##") + " kHz";
        }

        return frequencyHz.ToString("0") + " Hz";
    }

    /// <summary>
    /// FRD magnitude or noise-TF TF plot: level from plotted trace (coherence vs amplitude vs RTA),
    /// amplitude vs coherence hint line, then trace type and signal quality.
    /// </summary>
    public static string BuildFrequencyDomainReadout(
        double frequencyHz,
        double magnitudeDb,
        PlotModel magModel,
        PlotModel? phaseModel,
        bool includePhase = true,
        string? signalQualityLabel = null,
        bool isNoiseTfMode = false,
        bool cursorOnPhasePlot = false,
        double magPlotRelativeYFromTop01 = double.NaN)
    {
        // Sections are joined with three spaces: frequency, then optional level, phase and either
        // quality or trace label.
        var builder = new System.Text.StringBuilder(96);
        builder.Append(Loc.T("ChartCursor_Freq")).Append(' ').Append(FormatFrequencyHz(frequencyHz));

        // The value read from the plot wins over the caller's magnitudeDb, which is used only when
        // no bar or visible "Measured" line yields a finite value.
        var plottedMagnitude = TryResolvePlottedMagnitudeAtFrequency(magModel, frequencyHz);
        if (!double.IsFinite(plottedMagnitude) && double.IsFinite(magnitudeDb))
        {
            plottedMagnitude = magnitudeDb;
        }

        if (double.IsFinite(plottedMagnitude))
        {
            builder.Append("   ")
                .Append(Loc.T("ChartCursor_Level"))
                .Append(' ')
                .Append(plottedMagnitude.ToString("0.0", CultureInfo.InvariantCulture))
                .Append(" dB");
        }

        if (includePhase)
        {
            // A null phaseModel or no visible "Phase" series yields NaN, so the phase section is
            // simply left out.
            var phase = TryInterpolateLineSeriesY(phaseModel, "Phase", frequencyHz);
            if (double.IsFinite(phase))
            {
                builder.Append("   ")
                    .Append(Loc.T("ChartCursor_Phase"))
                    .Append(' ')
                    .Append(phase.ToString("+0;-0;0", CultureInfo.InvariantCulture))
                    .Append("°");
            }
        }

        // Outside noise-TF mode a quality label replaces the trace label; in noise-TF mode the
        // quality label is ignored and the trace label is always attempted.
        if (!string.IsNullOrWhiteSpace(signalQualityLabel) && !isNoiseTfMode)
        {
            builder.Append("   ").Append(signalQualityLabel);
        }
        else
        {
            var traceLabel = DetectPrimaryTraceLabel(magModel, frequencyHz, isNoiseTfMode, cursorOnPhasePlot, magPlotRelativeYFromTop01);
            if (!string.IsNullOrEmpty(traceLabel))
            {
                builder.Append("   ").Append(Loc.T("ChartCursor_Trace")).Append(' ').Append(traceLabel);
            }
        }

        return builder.ToString();
    }

    /// <summary>Live RTA band cursor: band center and absolute dB.</summary>
    public static string BuildLiveRtaBandCursorReadout(
        double bandCenterHz,
        double levelDb,
        PlotModel? phaseModel = null,
        string? signalQualityLabel = null)
    {
        var builder = new System.Text.StringBuilder(128);
        builder.Append(Loc.T("ChartCursor_Freq")).Append(' ').Append(FormatFrequencyHz(bandCenterHz));
        builder.Append("   ").Append(Loc.T("ChartCursor_Level")).Append(' ');
        // The Level label is always written; an invalid or non-finite level shows "--" so the
        // readout keeps the same layout.
        if (double.IsFinite(levelDb) && LiveRtaDisplayBandLevelPolicy.IsValidDisplayBandDb(levelDb))
        {
            builder.Append(levelDb.ToString("0.0", CultureInfo.InvariantCulture)).Append(" dB");
        }
        else
        {
            builder.Append("--");
        }

        var phase = TryInterpolateLineSeriesY(phaseModel, "Phase", bandCenterHz);
        if (double.IsFinite(phase))
        {
            builder.Append("   ")
                .Append(Loc.T("ChartCursor_Phase"))
                .Append(' ')
                .Append(phase.ToString("+0;-0;0", CultureInfo.InvariantCulture))
                .Append("°");
        }

        if (!string.IsNullOrWhiteSpace(signalQualityLabel))
        {
            builder.Append("   ").Append(signalQualityLabel);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Labels here are fixed English text rather than Loc.T lookups.
    /// </summary>
    public static string BuildImpulseReadout(double timeMs, double level, double peakAbs)
    {
        var builder = new System.Text.StringBuilder(80);
        builder.Append("Time: ").Append(timeMs.ToString("0.##", CultureInfo.InvariantCulture)).Append(" ms");

        // Level becomes a percentage of peakAbs, e.g. level 0.25 with peak 0.5 gives "50.0%"; a
        // peak at or below 1e-12, or NaN, falls back to the raw level.
        if (peakAbs > 1e-12)
        {
            var percent = level / peakAbs * 100.0;
            builder.Append("   Level: ").Append(percent.ToString("0.0", CultureInfo.InvariantCulture)).Append('%');
        }
        else if (double.IsFinite(level))
        {
            builder.Append("   Level: ").Append(level.ToString("0.0", CultureInfo.InvariantCulture));
        }

        if (double.IsFinite(timeMs) && timeMs >= 0.0)
        {
            // Example: 10 ms gives 3.43 m and 11.25 ft (3.43 × 3.28084).
            var distanceMeters = timeMs * SoundSpeedMetersPerMs;
            var distanceFeet = distanceMeters * 3.28084;
            builder.Append("   Distance: ")
                .Append(distanceMeters.ToString("0.##", CultureInfo.InvariantCulture))
                .Append(" m / ")
                .Append(distanceFeet.ToString("0.##", CultureInfo.InvariantCulture))
                .Append(" ft");
        }

        return builder.ToString();
    }

    public static string BuildPhaseOnlyReadout(double frequencyHz, PlotModel? phaseModel)
    {
        var builder = new System.Text.StringBuilder(64);
        builder.Append("Freq: ").Append(FormatFrequencyHz(frequencyHz));

        var phase = TryInterpolateLineSeriesY(phaseModel, "Phase", frequencyHz);
        if (double.IsFinite(phase))
        {
            builder.Append("   Phase: ")
                .Append(phase.ToString("+0;-0;0", CultureInfo.InvariantCulture))
                .Append('°');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Uses the first visible LineSeries whose title matches ordinally, so hidden series with the
    /// same title never shadow it; returns NaN when there is no model, no match or no points.
    /// </summary>
    public static double TryInterpolateLineSeriesY(PlotModel? model, string seriesTitle, double x)
    {
        if (model is null)
        {
            return double.NaN;
        }

        LineSeries? line = null;
        foreach (var series in model.Series)
        {
            if (series is not LineSeries candidate)
            {
                continue;
            }

            if (!candidate.IsVisible)
            {
                continue;
            }

            if (string.Equals(candidate.Title, seriesTitle, StringComparison.Ordinal))
            {
                line = candidate;
                break;
            }
        }

        if (line is null || line.Points.Count == 0)
        {
            return double.NaN;
        }

        var points = line.Points;
        var count = points.Count;
        if (count == 1)
        {
            // A single point gives a value only when x equals its X exactly.
            return points[0].X != x ? double.NaN : points[0].Y;
        }

        // Points are copied into arrays because PhaseDisplayHelper interpolates over plain arrays;
        // it serves magnitude and coherence series as well as phase.
        var xs = new double[count];
        var ys = new double[count];
        for (var i = 0; i < count; i++)
        {
            xs[i] = points[i].X;
            ys[i] = points[i].Y;
        }

        return PhaseDisplayHelper.InterpolatePhaseAtFrequency(xs, ys, x);
    }

    public static double TryResolvePlottedMagnitudeAtFrequency(PlotModel? model, double frequencyHz)
    {
        if (model is null || frequencyHz <= 0.0)
        {
            return double.NaN;
        }

        // RTA bars are checked before the "Measured" line, so bar charts report the bar top
        // instead of an interpolated line value.
        var barLevel = TryLookupRtaBarLevel(model, frequencyHz);
        if (double.IsFinite(barLevel))
        {
            return barLevel;
        }

        return TryInterpolateLineSeriesY(model, "Measured", frequencyHz);
    }

    public static double TryLookupRtaBarLevel(PlotModel? model, double frequencyHz)
    {
        if (model is null || frequencyHz <= 0.0)
        {
            return double.NaN;
        }

        foreach (var annotation in model.Annotations)
        {
            if (annotation is not RectangleAnnotation rect)
            {
                continue;
            }

            // Only rectangles tagged with this exact string count as RTA bars; other rectangle
            // annotations are skipped.
            if (rect.Tag is not "__galbevel_rta_bar__")
            {
                continue;
            }

            // Bounds are inclusive, so at a shared edge between two bars the one earlier in the
            // annotation collection wins.
            if (frequencyHz >= rect.MinimumX && frequencyHz <= rect.MaximumX)
            {
                return rect.MaximumY;
            }
        }

        return double.NaN;
    }

    /// <summary>Largest absolute finite Y across visible line series, optionally limited to one title.</summary>
    public static double ComputeSeriesPeakAbs(PlotModel? model, string? seriesTitle = null)
    {
        if (model is null)
        {
            return double.NaN;
        }

        // Starting at 0 means a model with no finite points, or only zeros, ends with max 0 and
        // returns NaN below.
        double max = 0.0;
        var filterTitle = seriesTitle is not null;

        foreach (var seriesObj in model.Series)
        {
            if (seriesObj is not LineSeries line || !line.IsVisible || line.Points.Count == 0)
            {
                continue;
            }

            // A null seriesTitle disables filtering, so every visible line series contributes.
            if (filterTitle && !string.Equals(line.Title, seriesTitle!, StringComparison.Ordinal))
            {
                continue;
            }

            foreach (var pt in line.Points)
            {
                if (!double.IsFinite(pt.Y))
                {
                    continue;
                }

                var abs = Math.Abs(pt.Y);
                if (abs > max)
                {
                    max = abs;
                }
            }
        }

        if (!(max > 0.0))
        {
            return double.NaN;
        }

        return max;
    }

    /// <summary>
    /// Walks series in model order and labels the first visible line with a finite value at the
    /// frequency; "Measured" maps to RTA and the coherence title to Coherence.
    /// </summary>
    public static string? DetectPrimaryTraceLabel(
        PlotModel? model,
        double frequencyHz,
        bool isNoiseTfMode = false,
        bool cursorOnPhasePlot = false,
        double magPlotRelativeYFromTop01 = double.NaN)
    {
        if (isNoiseTfMode)
        {
            return ResolveNoiseTfTraceLabel(model, frequencyHz, cursorOnPhasePlot, magPlotRelativeYFromTop01);
        }

        if (model is null)
        {
            return null;
        }

        foreach (var seriesObj in model.Series)
        {
            if (seriesObj is not LineSeries line || !line.IsVisible || line.Points.Count == 0)
            {
                continue;
            }

            // A null title becomes empty, which never matches a null Title in the ordinal lookup,
            // so untitled series get NaN and are skipped.
            var title = line.Title ?? string.Empty;
            if (!double.IsFinite(TryInterpolateLineSeriesY(model, title, frequencyHz)))
            {
                continue;
            }

            return title switch
            {
                "Measured" => TraceLabelRta,
                "Coherence γ²" => TraceLabelCoherenceGamma2,
                _ => line.Title
            };
        }

        // Bars are consulted only after no line series produced a value.
        var barLevel = TryLookupRtaBarLevel(model, frequencyHz);
        if (double.IsFinite(barLevel))
        {
            return TraceLabelRta;
        }

        return null;
    }

    /// <summary>
    /// The axis-key test lets a coherence series with a different title count as present, though
    /// coherenceY below still needs the exact title.
    /// </summary>
    private static bool HasNoiseTfCoherenceTrace(PlotModel? magModel)
    {
        return magModel is not null && magModel.Series.OfType<LineSeries>().Any(s =>
            s.IsVisible &&
            s.Points.Count > 0 &&
            (string.Equals(s.Title, "Coherence γ²", StringComparison.Ordinal) ||
             string.Equals(s.YAxisKey, "NoiseTfCoherenceAxis", StringComparison.Ordinal)));
    }

    /// <summary>Noise-TF trace label: phase plot, magnitude, or coherence γ² near the top of the magnitude plot.</summary>
    public static string ResolveNoiseTfTraceLabel(
        PlotModel? magModel,
        double frequencyHz,
        bool cursorOnPhasePlot,
        double magPlotRelativeYFromTop01)
    {
        if (cursorOnPhasePlot)
        {
            return TraceLabelNoiseTfPhase;
        }

        var hasCoherence = HasNoiseTfCoherenceTrace(magModel);
        var coherenceY = TryInterpolateLineSeriesY(magModel, "Coherence γ²", frequencyHz);
        var magY = TryInterpolateLineSeriesY(magModel, "Measured", frequencyHz);
        // The relative Y runs from 0 at the top to 1 at the bottom; 0.2 lands in the coherence
        // band, while 0.5 or NaN does not.
        var coherenceOnLeftAxis = double.IsFinite(magPlotRelativeYFromTop01) && magPlotRelativeYFromTop01 <= 0.28;
        if (hasCoherence && double.IsFinite(coherenceY) && coherenceOnLeftAxis)
        {
            return TraceLabelCoherenceGamma2;
        }

        if (double.IsFinite(magY))
        {
            return TraceLabelNoiseTfMagnitude;
        }

        // Below the band, coherence is still chosen when the magnitude line has no value at this
        // frequency.
        if (hasCoherence && double.IsFinite(coherenceY))
        {
            return TraceLabelCoherenceGamma2;
        }

        // Falls back to the magnitude label even when no trace has a value, so the result is never
        // null.
        return TraceLabelNoiseTfMagnitude;
    }

    /// <summary>
    /// Example: anchor 100, width 80, plot 400, margin 8 gives centred 60 and maxLeft 312, so 60;
    /// anchor 20 gives -20, which clamps to 8.
    /// </summary>
    public static double ComputeHoverReadoutLeft(
        double anchorX,
        double readoutWidth,
        double plotWidth,
        double edgeMargin)
    {
        if (!double.IsFinite(anchorX) || plotWidth <= edgeMargin * 2 || readoutWidth <= 0)
        {
            return edgeMargin;
        }

        var centered = anchorX - readoutWidth * 0.5;
        // Math.Max keeps maxLeft at least edgeMargin when the readout is wider than the plot;
        // without it Math.Clamp would throw because min exceeds max.
        var maxLeft = Math.Max(edgeMargin, plotWidth - readoutWidth - edgeMargin);
        return Math.Clamp(centered, edgeMargin, maxLeft);
    }

    private static SolidColorBrush ToBrush(OxyColor color)
    {
        // Copies the alpha and RGB channels one to one, so palette transparency carries over to
        // the crosshair.
        return new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
    }

    private static Brush ResolveBrush(string key, string fallbackHex)
    {
        if (System.Windows.Application.Current?.TryFindResource(key) is Brush brush)
        {
            return brush;
        }

        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackHex));
    }
}
