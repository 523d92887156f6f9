/*
 * Builds and refreshes the impulse-analysis panel from a snapshot supplied by a host delegate. The
 * panel has a normalized impulse chart, an ETC level chart, readout texts and a reflection peak
 * list. The constructor builds both plot models once, each with two fixed-range axes and a single
 * LineSeries, then fills them. Every later refresh reuses those models, clearing and refilling
 * their points and annotations rather than replacing them. SelectedMode picks which of three
 * panels is visible through three derived bool properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services.Impulse;
using OxyLineAnnotation = OxyPlot.Annotations.LineAnnotation;
using OxyLineAnnotationType = OxyPlot.Annotations.LineAnnotationType;

namespace MineLix.ViewModels;

public sealed partial class ImpulseAnalysisViewModel : ObservableObject
{
    /// <summary>
    /// Called on every refresh to get the current snapshot; the constructor rejects null so
    /// refreshes never need to check it.
    /// </summary>
    private readonly Func<ImpulseAnalysisSnapshot> _capture;

    /// <summary>
    /// Each value is paired with one Show*Page property, so a new value needs its own property and
    /// a notification in OnSelectedModeChanged.
    /// </summary>
    public enum PanelMode
    {
        ImpulseIr,
        EtcReflection,
        ReflectionSim,
    }

    [ObservableProperty]
    private PanelMode _selectedMode = PanelMode.ImpulseIr;

    /// <summary>
    /// Getter-only, so bindings keep one instance; RefreshFromHost clears and re-adds items instead
    /// of replacing the collection.
    /// </summary>
    public ObservableCollection<ImpulseReflectionPeak> ReflectionPeaks { get; } = new();

    [ObservableProperty]
    private string _statusNote = "";

    [ObservableProperty]
    private string _sourceLabel = "";

    /// <summary>
    /// The dash is the placeholder RefreshFromHost writes whenever the snapshot value is NaN or
    /// infinite.
    /// </summary>
    [ObservableProperty]
    private string _peakTimeText = "—";

    [ObservableProperty]
    private string _candidateDelayText = "—";

    [ObservableProperty]
    private string _disclaimer =
        "Minh họa tương đối từ thời gian phản xạ — không phải định vị không gian tuyệt đối.";

    public ImpulseAnalysisViewModel(Func<ImpulseAnalysisSnapshot> capture)
    {
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        ImpulsePlot = CreateImpulsePlot("Xung IR");
        EtcPlot = CreateEtcPlot("ETC / Phản xạ");
        // Must come after both plots are created, because the Apply methods read ImpulsePlot and
        // EtcPlot.
        RefreshFromHost();
    }

    public PlotModel ImpulsePlot { get; }
    public PlotModel EtcPlot { get; }

    public bool ShowImpulsePage => SelectedMode == PanelMode.ImpulseIr;
    public bool ShowEtcPage => SelectedMode == PanelMode.EtcReflection;
    public bool ShowSimPage => SelectedMode == PanelMode.ReflectionSim;

    /// <summary>
    /// The Show*Page properties are computed, so the generated setter raises no change for them;
    /// all three are raised because one turns on and another turns off.
    /// </summary>
    partial void OnSelectedModeChanged(PanelMode value)
    {
        OnPropertyChanged(nameof(ShowImpulsePage));
        OnPropertyChanged(nameof(ShowEtcPage));
        OnPropertyChanged(nameof(ShowSimPage));
    }

    [RelayCommand]
    private void ShowImpulseIr() => SelectedMode = PanelMode.ImpulseIr;

    [RelayCommand]
    private void ShowEtcReflection() => SelectedMode = PanelMode.EtcReflection;

    [RelayCommand]
    private void ShowReflectionSim() => SelectedMode = PanelMode.ReflectionSim;

    [RelayCommand]
    private void Refresh() => RefreshFromHost();

    [RelayCommand]
    private void ResetImpulseZoom()
    {
        // Reset returns each axis to its configured Minimum/Maximum, undoing user zoom and pan;
        // InvalidatePlot(false) redraws without re-reading data since no points changed.
        foreach (var axis in ImpulsePlot.Axes)
            axis.Reset();
        ImpulsePlot.InvalidatePlot(false);
    }

    [RelayCommand]
    private void ResetEtcZoom()
    {
        foreach (var axis in EtcPlot.Axes)
            axis.Reset();
        EtcPlot.InvalidatePlot(false);
    }

    public void RefreshFromHost()
    {
        var snap = _capture();
        SourceLabel = snap.SourceLabel;
        StatusNote = snap.DataNote;
        // For example, 12.345 shows as "12.35 ms" and 12 as "12 ms", while NaN shows "—".
        PeakTimeText = double.IsFinite(snap.PeakTimeMs) ? $"{snap.PeakTimeMs:0.##} ms" : "—";
        CandidateDelayText = double.IsFinite(snap.CandidateDelayMs)
            ? $"{snap.CandidateDelayMs:0.##} ms"
            : "—";

        // ApplyEtcSeries runs ReflectionPeaks' analysis again, so Analyze runs twice per refresh.
        ApplyImpulseSeries(snap);
        ApplyEtcSeries(snap);

        ReflectionPeaks.Clear();
        foreach (var p in ReflectionAnalysisService.Analyze(snap))
            ReflectionPeaks.Add(p);
    }

    private void ApplyImpulseSeries(ImpulseAnalysisSnapshot snap)
    {
        // Both Create methods add one LineSeries, so this returns early only if that series was
        // removed from the model.
        var line = ImpulsePlot.Series.OfType<LineSeries>().FirstOrDefault();
        if (line is null)
            return;

        line.Points.Clear();
        ImpulsePlot.Annotations.Clear();

        if (snap.HasRealImpulseData)
        {
            // Using the shorter length keeps mismatched arrays from going out of range; extra
            // samples in the longer array are dropped.
            var n = Math.Min(snap.TimeMs.Length, snap.AmplitudeNormalized.Length);
            for (var i = 0; i < n; i++)
                line.Points.Add(new DataPoint(snap.TimeMs[i], snap.AmplitudeNormalized[i]));
        }

        // Markers are drawn even when HasRealImpulseData is false, leaving marker lines over an
        // empty curve.
        if (double.IsFinite(snap.PeakTimeMs))
        {
            ImpulsePlot.Annotations.Add(new OxyLineAnnotation
            {
                Type = OxyLineAnnotationType.Vertical,
                X = snap.PeakTimeMs,
                Color = OxyColor.FromRgb(50, 215, 75),
                StrokeThickness = 1.4,
                Text = "Peak",
                TextColor = OxyColor.FromRgb(50, 215, 75),
            });
        }

        if (double.IsFinite(snap.CandidateDelayMs))
        {
            ImpulsePlot.Annotations.Add(new OxyLineAnnotation
            {
                Type = OxyLineAnnotationType.Vertical,
                X = snap.CandidateDelayMs,
                Color = OxyColor.FromRgb(31, 168, 255),
                StrokeThickness = 1.2,
                LineStyle = OxyPlot.LineStyle.Dash,
                Text = "Candidate",
                TextColor = OxyColor.FromRgb(31, 168, 255),
            });
        }

        // Passing true makes OxyPlot re-read the changed points before redrawing.
        ImpulsePlot.InvalidatePlot(true);
    }

    private void ApplyEtcSeries(ImpulseAnalysisSnapshot snap)
    {
        var line = EtcPlot.Series.OfType<LineSeries>().FirstOrDefault();
        if (line is null)
            return;

        line.Points.Clear();
        EtcPlot.Annotations.Clear();

        foreach (var p in ImpulseSnapshotService.BuildEtc(snap))
            line.Points.Add(new DataPoint(p.TimeMs, p.LevelDb));

        var peaks = ReflectionAnalysisService.Analyze(snap);
        // Only the first six peaks in Analyze's order get markers, while the list shows all of
        // them. The direct peak is green, solid and labelled "Direct"; the others are yellow,
        // dotted and labelled R plus their rank.
        foreach (var peak in peaks.Take(6))
        {
            EtcPlot.Annotations.Add(new OxyLineAnnotation
            {
                Type = OxyLineAnnotationType.Vertical,
                X = peak.TimeMs,
                Color = peak.IsDirect
                    ? OxyColor.FromRgb(50, 215, 75)
                    : OxyColor.FromRgb(232, 232, 92),
                StrokeThickness = peak.IsDirect ? 1.4 : 1.0,
                LineStyle = peak.IsDirect ? OxyPlot.LineStyle.Solid : OxyPlot.LineStyle.Dot,
                Text = peak.IsDirect ? "Direct" : $"R{peak.Rank}",
                TextColor = OxyColors.LightGray,
            });
        }

        EtcPlot.InvalidatePlot(true);
    }

    private static PlotModel CreateImpulsePlot(string title)
    {
        var plot = new PlotModel
        {
            Title = title,
            Background = OxyColor.FromRgb(7, 11, 17),
            PlotAreaBackground = OxyColor.FromRgb(7, 11, 17),
            TextColor = OxyColor.FromRgb(201, 214, 232),
            TitleColor = OxyColor.FromRgb(170, 184, 204),
        };

        // A fixed 0–80 ms window stops autoscaling, so later samples are off-screen until the user
        // pans.
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Title = "Time (ms)",
            Minimum = 0,
            Maximum = 80,
            MajorGridlineStyle = OxyPlot.LineStyle.Solid,
            MajorGridlineColor = OxyColor.FromRgb(42, 52, 68),
        });
        // The ±1.05 range leaves a little headroom above a normalized peak of ±1.
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = "Amplitude (norm)",
            Minimum = -1.05,
            Maximum = 1.05,
            MajorGridlineStyle = OxyPlot.LineStyle.Solid,
            MajorGridlineColor = OxyColor.FromRgb(42, 52, 68),
        });

        var line = new LineSeries
        {
            Color = OxyColor.FromRgb(50, 215, 75),
            StrokeThickness = 1.3,
        };
        // In OxyPlot's tracker, {1} and {3} are the axis titles and {2} and {4} are the X and Y
        // values, so a hover reads "Time (ms): 3.5 ms" then "Amplitude (norm): 0.812".
        line.TrackerFormatString = "{1}: {2:0.##} ms\n{3}: {4:0.000}";
        plot.Series.Add(line);
        return plot;
    }

    private static PlotModel CreateEtcPlot(string title)
    {
        var plot = new PlotModel
        {
            Title = title,
            Background = OxyColor.FromRgb(7, 11, 17),
            PlotAreaBackground = OxyColor.FromRgb(7, 11, 17),
            TextColor = OxyColor.FromRgb(201, 214, 232),
            TitleColor = OxyColor.FromRgb(170, 184, 204),
        };

        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Title = "Time (ms)",
            Minimum = 0,
            Maximum = 80,
            MajorGridlineStyle = OxyPlot.LineStyle.Solid,
            MajorGridlineColor = OxyColor.FromRgb(42, 52, 68),
        });
        // Levels are relative decibels shown from −48 up to +3 dB; anything below −48 is clipped
        // at the bottom edge.
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = "Level (dB rel)",
            Minimum = -48,
            Maximum = 3,
            MajorGridlineStyle = OxyPlot.LineStyle.Solid,
            MajorGridlineColor = OxyColor.FromRgb(42, 52, 68),
        });

        var line = new LineSeries
        {
            Color = OxyColor.FromRgb(31, 168, 255),
            StrokeThickness = 1.3,
        };
        // Uses the same placeholders as the impulse tracker, with the level rounded to one decimal
        // and suffixed "dB".
        line.TrackerFormatString = "{1}: {2:0.##} ms\n{3}: {4:0.0} dB";
        plot.Series.Add(line);
        return plot;
    }
}
