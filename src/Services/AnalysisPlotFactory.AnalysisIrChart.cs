/*
 * Builds and refreshes the OxyPlot charts of the sweep analysis view: an ETC chart for the delay
 * finder and an impulse response chart. CreateAnalysisIrChartModel sets up two linear axes, three
 * line series and four scatter series, each marked with a tag string. UpdateAnalysisIrChart finds
 * those series again by tag, clears them and the IR annotations, and refills them from a snapshot,
 * so it expects a model built by that method or one with the same tags. IR traces are drawn in
 * milliseconds relative to a reference sample, and each is divided by one shared display scale so
 * that all of them fit the fixed −1 to 1 amplitude axis. UpdateDelayFinderEtcChart works on the
 * first line series of its model and tags its delay marker so that the next call can remove it.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.Services;

/// <summary>
/// §2.10 — OxyPlot model factories for the Sweep Analysis inspection area (FR / Phase / IR / delay).
/// Live spreadsheet-style curves continue to use <see cref="LivePlotFactory"/>.
/// </summary>
public static partial class AnalysisPlotFactory
{
    /// <summary>
    /// Updates the Delay Finder ETC chart (time vs dB, magnitude peak at t = 0) — Position Delay tab.
    /// </summary>
    public static void UpdateDelayFinderEtcChart(
        PlotModel model,
        IReadOnlyList<double> timeMs,
        IReadOnlyList<double> levelDb,
        double measuredDelayMarkerMs)
    {
        // Only the first LineSeries is used. If the model has none, the method returns at once, so
        // an old marker is not removed and the plot is not invalidated.
        if (model.Series.OfType<LineSeries>().FirstOrDefault() is not { } line1)
        {
            return;
        }

        // The loop runs backward so that RemoveAt does not shift annotations that have not been
        // checked yet. Only the tagged delay marker is removed, which stops markers from piling up
        // over repeated calls while other annotations stay.
        for (int i = model.Annotations.Count - 1; i >= 0; i--)
        {
            if (Equals(model.Annotations[i].Tag, TagDelayFinderPeakMarker))
            {
                model.Annotations.RemoveAt(i);
            }
        }

        // The points are cleared before the input is checked, so bad input leaves an empty trace
        // instead of the previous sweep's curve.
        line1.Points.Clear();
        // Null, empty or different-length lists give an empty chart. The axis range stays as it
        // was.
        if (timeMs == null || levelDb == null || timeMs.Count == 0 || timeMs.Count != levelDb.Count)
        {
            model.InvalidatePlot(true);
            return;
        }

        for (int i = 0; i < timeMs.Count; i++)
        {
            line1.Points.Add(new DataPoint(timeMs[i], levelDb[i]));
        }

        // A NaN or infinite marker time skips the vertical delay line, so callers can pass NaN
        // when no delay was measured.
        if (double.IsFinite(measuredDelayMarkerMs))
        {
            model.Annotations.Add(new LineAnnotation
            {
                Tag = TagDelayFinderPeakMarker,
                Type = LineAnnotationType.Vertical,
                X = measuredDelayMarkerMs,
                Color = OxyColor.FromArgb(220, 255, 184, 77),
                LineStyle = LineStyle.Solid,
                StrokeThickness = 1.5,
                Text = "delay",
                TextColor = OxyColor.FromArgb(220, 255, 232, 184),
            });
        }

        // The bottom axis maximum is 5% past the latest time, with a floor of 20 ms. For example,
        // a max of 100 ms gives 105, and a max of 10 ms gives 20 rather than 10.5. The minimum is
        // left as it is.
        if (model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Bottom) is { } bottom && timeMs.Count > 0)
        {
            double maxT = timeMs.Max();
            bottom.Maximum = Math.Max(20.0, maxT * 1.05);
        }

        model.InvalidatePlot(true);
    }

    /// <summary>
    /// IR chart: raw IR, gated IR, polarity (acausal direct at t = 0), peaks, onset markers.
    /// Empty sweeps show an empty time-domain scaffold.
    /// </summary>
    public static PlotModel CreateAnalysisIrChartModel()
    {
        // Colours and margins come from the class's shared theme values. The title here is also
        // what the update method restores when there is no data.
        var plotModel = new PlotModel
        {
            Title = "Impulse Response",
            TitleColor = LabelMuted,
            PlotMargins = new OxyThickness(52, 18, 14, 42),
            Background = PlotChrome,
            PlotAreaBackground = PlotFace,
            PlotAreaBorderThickness = new OxyThickness(1),
            PlotAreaBorderColor = PlotBorder,
            TextColor = LabelBright,
            DefaultFont = "Segoe UI Semibold",
            DefaultFontSize = 11,
            IsLegendVisible = true,
        };

        // This time window is only the starting view. UpdateAnalysisIrChart overwrites the
        // minimum, maximum and title on each successful refresh.
        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Minimum = -0.75,
            Maximum = 2.5,
            Title = "Time (ms) — polarity direct = 0",
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
        });

        // Labels snap to the ends and to zero. For example, 0.5 shows "50%", −0.995 shows "−100%"
        // and 0.004 shows "0%". The update method applies the same formatter again.
        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Minimum = -1.0,
            Maximum = 1.0,
            Title = "Amplitude",
            LabelFormatter = v => v <= -0.99 ? "−100%" : v >= 0.99 ? "+100%" : Math.Abs(v) <= 0.01 ? "0%" : $"{v * 100.0:0}%",
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
        });

        // The update method finds every series by its Tag string and its series type, so changing
        // either one breaks the lookup. The raw and polarity lines are required; without them the
        // update method draws nothing.
        plotModel.Series.Add(new LineSeries
        {
            Tag = TagSeriesIrRaw,
            Title = SeriesIrRawNativeTitle,
            Color = OxyColor.FromRgb(34, 168, 255),
            StrokeThickness = 1.2,
            MarkerType = MarkerType.None,
        });

        // The gated trace is optional for the update method, which skips it when no series with
        // this tag is found.
        plotModel.Series.Add(new LineSeries
        {
            Tag = TagSeriesIrGated,
            Title = SeriesIrGatedTitle,
            Color = OxyColor.FromArgb(160, 154, 163, 178),
            StrokeThickness = 1.0,
            LineStyle = LineStyle.Dash,
            MarkerType = MarkerType.None,
        });

        plotModel.Series.Add(new LineSeries
        {
            Tag = TagSeriesIrPolarity,
            Title = SeriesIrPolarityTitle,
            Color = GalbevelThemeManager.ChartPalette.TraceMeasured,
            StrokeThickness = 2.4,
            MarkerType = MarkerType.None,
        });

        // Each of the four scatter series gets at most one point per update, at the matching peak
        // sample index of the snapshot.
        plotModel.Series.Add(new ScatterSeries
        {
            Tag = TagScatterSigned,
            Title = "SIGNED PEAK",
            MarkerType = MarkerType.Circle,
            MarkerSize = 6,
            MarkerFill = OxyColor.FromRgb(0, 230, 118),
            MarkerStroke = OxyColors.White,
            MarkerStrokeThickness = 1,
        });

        plotModel.Series.Add(new ScatterSeries
        {
            Tag = TagScatterOpposite,
            Title = "OPPOSITE PEAK",
            MarkerType = MarkerType.Diamond,
            MarkerSize = 5,
            MarkerFill = OxyColor.FromRgb(255, 23, 68),
            MarkerStroke = OxyColors.White,
            MarkerStrokeThickness = 1,
        });

        plotModel.Series.Add(new ScatterSeries
        {
            Tag = TagScatterPositive,
            Title = "+ peak",
            MarkerType = MarkerType.Triangle,
            MarkerSize = 4,
            MarkerFill = OxyColor.FromArgb(180, 0, 230, 118),
            MarkerStroke = OxyColors.White,
            MarkerStrokeThickness = 0.5,
        });

        plotModel.Series.Add(new ScatterSeries
        {
            Tag = TagScatterNegative,
            Title = "− peak",
            MarkerType = MarkerType.Triangle,
            MarkerSize = 4,
            MarkerFill = OxyColor.FromArgb(180, 255, 23, 68),
            MarkerStroke = OxyColors.White,
            MarkerStrokeThickness = 0.5,
        });

        return plotModel;
    }

    /// <summary>
    /// Refreshes IR chart series from a built snapshot. Null or invalid snapshots show empty chart with the
    /// section title. Does not run FFT or IR extraction.
    /// </summary>
    public static ContiguousIrSeriesBuilder.SeriesBuildResult UpdateAnalysisIrChart(
        PlotModel? model,
        SweepIrPolarityChartSnapshot? snapshot,
        bool showPolarityOverlay,
        AnalysisChartLayoutHelper.IrChartViewportPreset viewport)
    {
        // This default result has zero points, a sample range of −1, NaN spacing and scale 1. It
        // is returned on every early exit, so callers can tell that nothing was built.
        ContiguousIrSeriesBuilder.SeriesBuildResult buildResult = new()
        {
            PointCount = 0,
            StartSample = -1,
            EndSample = -1,
            AdjacentXSpacingMs = double.NaN,
            DisplayScale = 1.0,
            SourceChecksum = 0,
        };
        if (model == null)
        {
            return buildResult;
        }

        LineSeries? rawLine = FindIrLine(model, TagSeriesIrRaw);
        LineSeries? gatedLine = FindIrLine(model, TagSeriesIrGated);
        LineSeries? polarityLine = FindIrLine(model, TagSeriesIrPolarity);
        ScatterSeries? signedScatter = FindIrScatter(model, TagScatterSigned);
        ScatterSeries? oppositeScatter = FindIrScatter(model, TagScatterOpposite);
        ScatterSeries? positiveScatter = FindIrScatter(model, TagScatterPositive);
        ScatterSeries? negativeScatter = FindIrScatter(model, TagScatterNegative);
        // The raw and polarity lines must exist. The other series are optional and handled with
        // null checks below.
        if (rawLine == null || polarityLine == null)
        {
            return buildResult;
        }

        // Everything is cleared before the snapshot is checked, so data from an earlier sweep
        // never survives a failed or empty update.
        rawLine.Points.Clear();
        gatedLine?.Points.Clear();
        polarityLine.Points.Clear();
        signedScatter?.Points.Clear();
        oppositeScatter?.Points.Clear();
        positiveScatter?.Points.Clear();
        negativeScatter?.Points.Clear();
        ClearIrAnnotations(model);

        // A missing snapshot, no data, a sample rate that is not positive or an empty polarity IR
        // resets the title and leaves an empty chart.
        if (snapshot == null || !snapshot.HasData || snapshot.SampleRateHz <= 0.0 || snapshot.PolarityBandLimitedIr.Length == 0)
        {
            model.Title = "Impulse Response";
            model.InvalidatePlot(true);
            return buildResult;
        }

        // When the band IDs do not match, no traces are drawn. The error message becomes the title
        // and also sits on a red horizontal line at y = 0.
        if (!snapshot.BandIdsSynchronized)
        {
            model.Title = snapshot.BandSyncErrorMessage;
            model.Annotations.Add(new LineAnnotation
            {
                Tag = TagIrSyncError,
                Type = LineAnnotationType.Horizontal,
                Y = 0.0,
                Color = OxyColor.FromRgb(255, 23, 68),
                StrokeThickness = 2.0,
                Text = snapshot.BandSyncErrorMessage,
                TextColor = OxyColor.FromRgb(255, 23, 68),
            });
            model.InvalidatePlot(true);
            return buildResult;
        }

        // A non-negative DisplayReferenceSample wins; otherwise the polarity direct arrival sample
        // is used. Every x value below is milliseconds relative to this sample, which is why the
        // "POLARITY DIRECT" marker sits at x = 0.
        int refSample = snapshot.DisplayReferenceSample >= 0 ? snapshot.DisplayReferenceSample : snapshot.PolarityDirectArrivalSample;

        // The presets give a fixed window. Full replaces it with the span from sample 0 to the
        // last sample of the polarity IR, both made relative to the reference sample.
        var (viewLoMs, viewHiMs) = AnalysisChartLayoutHelper.ResolveIrViewport(viewport);
        if (viewport == AnalysisChartLayoutHelper.IrChartViewportPreset.Full)
        {
            viewLoMs = SweepIrPolarityChartSnapshotBuilder.SampleToRelativeMs(0, refSample, snapshot.SampleRateHz);
            viewHiMs = SweepIrPolarityChartSnapshotBuilder.SampleToRelativeMs(
                Math.Max(0, snapshot.PolarityBandLimitedIr.Length - 1),
                refSample,
                snapshot.SampleRateHz);
        }

        // One scale is worked out from the polarity IR over the visible window and used for the
        // raw trace, the gated trace and the peak points as well. This keeps them all comparable
        // on the fixed −1 to 1 axis.
        double displayScale = ContiguousIrSeriesBuilder.ResolveSharedDisplayScale(
            snapshot.PolarityBandLimitedIr,
            refSample,
            snapshot.SampleRateHz,
            viewLoMs,
            viewHiMs);

        // Only this polarity build result is returned to the caller. The raw and gated build
        // results are thrown away.
        ContiguousIrSeriesBuilder.SeriesBuildResult polarityBuildResult = ContiguousIrSeriesBuilder.BuildContiguousIrSeries(
            polarityLine,
            snapshot.PolarityBandLimitedIr,
            refSample,
            snapshot.SampleRateHz,
            viewLoMs,
            viewHiMs,
            displayScale);
        buildResult = polarityBuildResult;

        // With the overlay off, the polarity trace is still built, so the returned result stays
        // valid, but it is hidden.
        polarityLine.IsVisible = showPolarityOverlay;
        // The legend shows the selected band label when there is one, and the default polarity
        // title otherwise.
        polarityLine.Title = string.IsNullOrWhiteSpace(snapshot.SelectedPolarityBandLabel)
            ? SeriesIrPolarityTitle
            : $"Polarity IR ({snapshot.SelectedPolarityBandLabel})";

        // The raw trace is shown and built only when the snapshot holds raw IR samples.
        rawLine.IsVisible = snapshot.RawIrFromNativeComplexH.Length > 0;
        if (rawLine.IsVisible)
        {
            _ = ContiguousIrSeriesBuilder.BuildContiguousIrSeries(
                rawLine,
                snapshot.RawIrFromNativeComplexH,
                refSample,
                snapshot.SampleRateHz,
                viewLoMs,
                viewHiMs,
                displayScale);
        }

        // The gated trace follows the same rule, and only when the model has a gated series.
        if (gatedLine != null)
        {
            gatedLine.IsVisible = snapshot.DisplayGatedIr.Length > 0;
            if (gatedLine.IsVisible)
            {
                _ = ContiguousIrSeriesBuilder.BuildContiguousIrSeries(
                    gatedLine,
                    snapshot.DisplayGatedIr,
                    refSample,
                    snapshot.SampleRateHz,
                    viewLoMs,
                    viewHiMs,
                    displayScale);
            }
        }

        // All four peak scatters follow the overlay flag. Their points are only added further
        // down, when the overlay is on.
        if (signedScatter != null)
        {
            signedScatter.IsVisible = showPolarityOverlay;
        }

        if (oppositeScatter != null)
        {
            oppositeScatter.IsVisible = showPolarityOverlay;
        }

        if (positiveScatter != null)
        {
            positiveScatter.IsVisible = showPolarityOverlay;
        }

        if (negativeScatter != null)
        {
            negativeScatter.IsVisible = showPolarityOverlay;
        }

        // The zero line and the polarity-direct marker at x = 0 are added on every successful
        // update. They are cleared again at the start of the next one.
        model.Annotations.Add(new LineAnnotation
        {
            Tag = TagIrZeroLine,
            Type = LineAnnotationType.Horizontal,
            Y = 0.0,
            Color = GalbevelThemeManager.ChartPalette.ZeroLine,
            LineStyle = LineStyle.Solid,
            StrokeThickness = 1.5,
        });

        model.Annotations.Add(new LineAnnotation
        {
            Tag = TagIrPolarityDirect,
            Type = LineAnnotationType.Vertical,
            X = 0.0,
            Color = OxyColor.FromArgb(220, 0, 255, 136),
            LineStyle = LineStyle.Solid,
            StrokeThickness = 1.5,
            Text = "POLARITY DIRECT",
            TextColor = LabelMuted,
        });

        double rawDirectMs = SweepIrPolarityChartSnapshotBuilder.SampleToRelativeMs(
            snapshot.RawDirectArrivalSample,
            refSample,
            snapshot.SampleRateHz);
        // The raw direct marker is drawn only when it is finite and more than 1e-6 ms away from
        // zero. This avoids a second line on top of the polarity-direct marker.
        if (double.IsFinite(rawDirectMs) && Math.Abs(rawDirectMs) > 1e-6)
        {
            model.Annotations.Add(new LineAnnotation
            {
                Tag = TagIrRawDirect,
                Type = LineAnnotationType.Vertical,
                X = rawDirectMs,
                Color = OxyColor.FromArgb(180, 34, 168, 255),
                LineStyle = LineStyle.Dot,
                StrokeThickness = 1.2,
                Text = $"RAW DIRECT {rawDirectMs:0.000} ms",
                TextColor = LabelMuted,
            });
        }

        // The onset window and peak markers appear only with the polarity overlay. Each onset edge
        // is drawn on its own as long as its time is finite.
        if (showPolarityOverlay)
        {
            double onsetStartMs = SweepIrPolarityChartSnapshotBuilder.SampleToRelativeMs(
                snapshot.OnsetWindowStartSample,
                refSample,
                snapshot.SampleRateHz);
            double onsetEndMs = SweepIrPolarityChartSnapshotBuilder.SampleToRelativeMs(
                snapshot.OnsetWindowEndSample,
                refSample,
                snapshot.SampleRateHz);
            if (double.IsFinite(onsetStartMs))
            {
                model.Annotations.Add(new LineAnnotation
                {
                    Tag = TagIrOnsetStart,
                    Type = LineAnnotationType.Vertical,
                    X = onsetStartMs,
                    Color = OxyColor.FromArgb(180, 245, 197, 66),
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1.0,
                    Text = "ONSET START",
                    TextColor = LabelMuted,
                });
            }

            if (double.IsFinite(onsetEndMs))
            {
                model.Annotations.Add(new LineAnnotation
                {
                    Tag = TagIrOnsetEnd,
                    Type = LineAnnotationType.Vertical,
                    X = onsetEndMs,
                    Color = OxyColor.FromArgb(180, 245, 197, 66),
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1.0,
                    Text = "ONSET END",
                    TextColor = LabelMuted,
                });
            }

            // A peak index outside the polarity IR, for example −1, means no point is drawn. The y
            // value is divided by the same display scale as the trace, so the marker sits on the
            // curve.
            if (signedScatter != null && snapshot.SignedPeakSampleIndex >= 0 && snapshot.SignedPeakSampleIndex < snapshot.PolarityBandLimitedIr.Length)
            {
                double xs = SweepIrPolarityChartSnapshotBuilder.SampleToRelativeMs(
                    snapshot.SignedPeakSampleIndex,
                    refSample,
                    snapshot.SampleRateHz);
                double ys = snapshot.PolarityBandLimitedIr[snapshot.SignedPeakSampleIndex] / displayScale;
                signedScatter.Points.Add(new ScatterPoint(xs, ys));
            }

            // The opposite peak follows the same bounds check and scaling as the signed peak.
            if (oppositeScatter != null && snapshot.OppositePeakSampleIndex >= 0 && snapshot.OppositePeakSampleIndex < snapshot.PolarityBandLimitedIr.Length)
            {
                double xo = SweepIrPolarityChartSnapshotBuilder.SampleToRelativeMs(
                    snapshot.OppositePeakSampleIndex,
                    refSample,
                    snapshot.SampleRateHz);
                double yo = snapshot.PolarityBandLimitedIr[snapshot.OppositePeakSampleIndex] / displayScale;
                oppositeScatter.Points.Add(new ScatterPoint(xo, yo));
            }

            // The positive and negative peaks use the same pattern. Each is read from the polarity
            // IR, not from the raw or gated trace.
            if (positiveScatter != null && snapshot.PositivePeakSampleIndex >= 0 && snapshot.PositivePeakSampleIndex < snapshot.PolarityBandLimitedIr.Length)
            {
                double xp = SweepIrPolarityChartSnapshotBuilder.SampleToRelativeMs(
                    snapshot.PositivePeakSampleIndex,
                    refSample,
                    snapshot.SampleRateHz);
                positiveScatter.Points.Add(new ScatterPoint(
                    xp,
                    snapshot.PolarityBandLimitedIr[snapshot.PositivePeakSampleIndex] / displayScale));
            }

            if (negativeScatter != null && snapshot.NegativePeakSampleIndex >= 0 && snapshot.NegativePeakSampleIndex < snapshot.PolarityBandLimitedIr.Length)
            {
                double xn = SweepIrPolarityChartSnapshotBuilder.SampleToRelativeMs(
                    snapshot.NegativePeakSampleIndex,
                    refSample,
                    snapshot.SampleRateHz);
                negativeScatter.Points.Add(new ScatterPoint(
                    xn,
                    snapshot.PolarityBandLimitedIr[snapshot.NegativePeakSampleIndex] / displayScale));
            }
        }

        // The axes are found by their position. A model without them still gets its series filled,
        // but the view range is not applied.
        LinearAxis? xAxis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        LinearAxis? yAxis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (xAxis != null)
        {
            // The x axis is set to the resolved window, so the visible range matches the window
            // used to pick the display scale.
            xAxis.Minimum = viewLoMs;
            xAxis.Maximum = viewHiMs;
            xAxis.Title = "Time (ms)";
        }

        if (yAxis != null)
        {
            // The y range and formatter are set again on each call so that amplitudes divided by
            // the display scale keep the ±100% meaning.
            yAxis.Minimum = -1.0;
            yAxis.Maximum = 1.0;
            yAxis.Title = "Amplitude";
            yAxis.LabelFormatter = v => v <= -0.99 ? "−100%" : v >= 0.99 ? "+100%" : Math.Abs(v) <= 0.01 ? "0%" : $"{v * 100.0:0}%";
        }

        // With the overlay on, a non-blank snapshot ChartTitle is used; otherwise the title is
        // built from the band labels. With the overlay off, a fixed raw-versus-gated title is
        // shown.
        model.Title = showPolarityOverlay
            ? string.IsNullOrWhiteSpace(snapshot.ChartTitle)
                ? $"IR Polarity — {snapshot.SelectedPolarityBandLabel} ({snapshot.SelectedBandRangeLabel})"
                : snapshot.ChartTitle
            : "Impulse Response — Raw (native H) vs Gated";
        model.InvalidatePlot(true);
        return buildResult;
    }

    private static LineSeries? FindIrLine(PlotModel model, string tag)
    {
        // Tag is read as a string, so a tag of any other type never matches. The first series with
        // an equal tag wins.
        return model.Series.OfType<LineSeries>().FirstOrDefault(s => Equals(s.Tag as string, tag));
    }

    private static ScatterSeries? FindIrScatter(PlotModel model, string tag)
    {
        // Works the same way as FindIrLine, but for scatter series.
        return model.Series.OfType<ScatterSeries>().FirstOrDefault(s => Equals(s.Tag as string, tag));
    }
}
