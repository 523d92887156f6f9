/*
 * Keeps one OxyPlot line series per monitor for a multi-mic RTA overlay, found by a string tag
 * built from the monitor's Guid. The monitor series can share one keyed right-hand axis.
 * EnsureSeries first prepares the axis for the display mode and then updates or creates the
 * monitor's series. Series bind to the axis only in modes that use it, and otherwise fall back to
 * the default axis. Later calls such as SetVisible, UpdateInPlace and Remove locate the series
 * through Find or the same tag comparison, and RemoveAll clears all overlay series and the shared
 * axis.
 */
using System;
using System.Collections.Generic;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Services.Spl;

namespace MineLix.Services.Analysis;

/// <summary>
/// Manages per-monitor MultiMic RTA overlay series and their shared display axis on a plot.
/// </summary>
public static class MultiMicRtaOverlayHelper
{
    public const string TagPrefix = "multimicrta|";
    public const string AxisKey = "MultiMicRtaAxis";

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens, so tags compare reliably
    /// with ordinal equality.
    /// </summary>
    public static string SeriesTag(Guid monitorId) => $"{TagPrefix}{monitorId:N}";

    /// <summary>
    /// The mode parameter has no effect on the title.
    /// </summary>
    public static string LegendTitle(string displayName, MultiMicRtaDisplayMode mode) => displayName;

    private static bool UsesOverlayAxis(MultiMicRtaDisplayMode mode)
        => mode is MultiMicRtaDisplayMode.AbsoluteDbfs or MultiMicRtaDisplayMode.RelativeCommon;

    /// <summary>
    /// In modes that do not use the overlay axis, an existing axis is hidden rather than removed,
    /// and none is created.
    /// </summary>
    public static void EnsureDisplayAxis(PlotModel model, MultiMicRtaDisplayMode mode)
    {
        var (minimum, maximum) = MultiMicRtaDisplayPolicy.AxisRange(mode);
        var title = MultiMicRtaDisplayPolicy.AxisTitle(mode);
        var usesAxis = UsesOverlayAxis(mode);

        LinearAxis? axis = null;
        for (var i = 0; i < model.Axes.Count; i++)
        {
            if (model.Axes[i] is LinearAxis linear &&
                string.Equals(linear.Key, AxisKey, StringComparison.Ordinal))
            {
                axis = linear;
                break;
            }
        }

        if (!usesAxis)
        {
            if (axis != null)
                axis.IsAxisVisible = false;
            return;
        }

        // The axis is created at most once and found again later by its key.
        if (axis == null)
        {
            axis = new LinearAxis
            {
                Key = AxisKey,
                Position = AxisPosition.Right,
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                TickStyle = TickStyle.Outside,
                FontSize = 10d
            };
            model.Axes.Add(axis);
        }

        axis.IsAxisVisible = true;
        axis.Title = title;
        axis.Minimum = minimum;
        axis.Maximum = maximum;
        // Each call resets the range, title and full-height position from the display policy.
        axis.StartPosition = 0d;
        axis.EndPosition = 1d;
    }

    public static LineSeries EnsureSeries(
        PlotModel model,
        Guid monitorId,
        string displayName,
        OxyColor color,
        MultiMicRtaDisplayMode mode)
    {
        EnsureDisplayAxis(model, mode);
        var tag = SeriesTag(monitorId);
        var title = LegendTitle(displayName, mode);
        var usesAxis = UsesOverlayAxis(mode);
        // The tracker text shows the legend title, frequency with no decimals and level with two
        // decimals.
        var trackerFormat = title + "\n{X:0} Hz\n{Y:0.00} dB";

        for (var i = 0; i < model.Series.Count; i++)
        {
            // An existing series keeps its data and visibility. Only its title, colour, axis
            // binding and tracker format are refreshed.
            if (model.Series[i] is LineSeries existing &&
                existing.Tag is string existingTag &&
                string.Equals(existingTag, tag, StringComparison.Ordinal))
            {
                existing.Title = title;
                existing.Color = color;
                existing.YAxisKey = usesAxis ? AxisKey : null;
                existing.TrackerFormatString = trackerFormat;
                return existing;
            }
        }

        // A new series starts hidden and appears only after SetVisible.
        var series = new LineSeries
        {
            Title = title,
            Tag = tag,
            Color = color,
            StrokeThickness = 1.25,
            LineStyle = LineStyle.Solid,
            MarkerType = MarkerType.None,
            EdgeRenderingMode = EdgeRenderingMode.PreferSpeed,
            IsVisible = false,
            YAxisKey = usesAxis ? AxisKey : null,
            TrackerFormatString = trackerFormat
        };
        model.Series.Add(series);
        return series;
    }

    /// <summary>
    /// Callers that pass no mode get AbsoluteDbfs, which binds the series to the overlay axis.
    /// </summary>
    public static LineSeries EnsureSeries(PlotModel model, Guid monitorId, string displayName, OxyColor color)
        => EnsureSeries(model, monitorId, displayName, color, MultiMicRtaDisplayMode.AbsoluteDbfs);

    public static void SetVisible(PlotModel model, Guid monitorId, bool visible)
    {
        var series = Find(model, monitorId);
        if (series != null)
            series.IsVisible = visible;
    }

    public static void UpdateInPlace(
        PlotModel model,
        Guid monitorId,
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> levelDb)
    {
        // An unknown monitor is a silent no-op, so the series must already exist from
        // EnsureSeries.
        var series = Find(model, monitorId);
        if (series == null)
            return;

        LiveRtaLinePlotHelper.UpdateSeriesInPlace(series, freqHz, levelDb);
    }

    public static void Remove(PlotModel model, Guid monitorId)
    {
        var tag = SeriesTag(monitorId);
        // Walking backwards keeps indices valid while removing, and removes every series with this
        // tag, not just the first.
        for (var i = model.Series.Count - 1; i >= 0; i--)
        {
            if (model.Series[i] is LineSeries series &&
                series.Tag is string seriesTag &&
                string.Equals(seriesTag, tag, StringComparison.Ordinal))
            {
                model.Series.RemoveAt(i);
            }
        }
    }

    public static void RemoveAll(PlotModel model)
    {
        for (var i = model.Series.Count - 1; i >= 0; i--)
        {
            if (model.Series[i] is LineSeries series &&
                series.Tag is string seriesTag &&
                seriesTag.StartsWith(TagPrefix, StringComparison.Ordinal))
            {
                model.Series.RemoveAt(i);
            }
        }

        for (var i = model.Axes.Count - 1; i >= 0; i--)
        {
            if (model.Axes[i] is LinearAxis axis &&
                string.Equals(axis.Key, AxisKey, StringComparison.Ordinal))
            {
                model.Axes.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Returns the first series with a matching tag, or null if none exists.
    /// </summary>
    public static LineSeries? Find(PlotModel model, Guid monitorId)
    {
        var tag = SeriesTag(monitorId);
        for (var i = 0; i < model.Series.Count; i++)
        {
            if (model.Series[i] is LineSeries series &&
                series.Tag is string seriesTag &&
                string.Equals(seriesTag, tag, StringComparison.Ordinal))
            {
                return series;
            }
        }

        return null;
    }
}
