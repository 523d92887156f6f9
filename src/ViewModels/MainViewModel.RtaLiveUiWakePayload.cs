/*
 * Declares nested data types for the main view model. The first is a mutable bag of values
 * gathered for one live RTA UI update. Next come small immutable records that pair a display
 * option or source with a label. Last is a value snapshot of IO check and routing state. No
 * behavior is defined here, so each type means only what the code that fills and reads it makes of
 * it.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;
using System.Resources;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;

namespace MineLix.ViewModels;

// ─────────────────────────────────── MainViewModel ──────────────────────────


public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    #region RTA streaming UI
    /// <summary>
    /// Fields are public and mutable with no locking, so an instance must not be written and read
    /// at the same time.
    /// </summary>
    private sealed class RtaLiveUiWakePayload
    {
        public long SessionId;

        /// <summary>
        /// The arrays start empty rather than null, so a reader can take Length or loop over one
        /// before anything is assigned.
        /// </summary>
        public double[] Freqs = Array.Empty<double>();
        public double[] RawMags = Array.Empty<double>();
        public double[] ChartFreqs = Array.Empty<double>();
        public double[] ChartMags = Array.Empty<double>();
        public double[] ChartCoh = Array.Empty<double>();

        public LiveMeterSnapshot MeterSnap;
        /// <summary>
        /// Holds a dash placeholder until a measured line is written.
        /// </summary>
        public string SplLine = "SPL: —";
        public double SplOffsetDb;
        public LiveSignalBand MicBand;

        public bool PaintChart;
        public bool CacheHidden;
        public bool PinkMeasure;
        public bool OperatorLiveRta;
        public bool LiveRtaChartPaint;
        public bool AmbientLive;
        public bool WizardPinkCapture;
        public bool RtaVocalOnlySweep;
        public bool AllowRtaMeasuredOverwrite;
        public bool LastSweepValid;
        public bool MicCalBandUx;
        public double[] MicCal94Freq = Array.Empty<double>();
        public double[] MicCal94Band = Array.Empty<double>();
        public string? MicCalOneKhzBandLine;

        public OxyPlot.PlotModel? Plot;
        public bool OperatorLiveRtaPublished;
        public int SuccessCount;
        public string? PeakInsight;
        public string? BroadInsight;
        /// <summary>
        /// A default token never signals cancellation.
        /// </summary>
        public CancellationToken Token;
    }
    #endregion
    public sealed partial record RtaChartDisplayStyleUiItem;

    /// <summary>
    /// Records compare by value, so two items with the same Id, Label and IsEnabled are equal.
    /// </summary>
    public sealed record RtaLiveSourceUiItem(string Id, string Label, bool IsEnabled);

    public sealed record RtaDisplayLevelModeUiItem(RtaDisplayLevelMode Mode, string Label);
    public sealed record RtaDisplayLineModeUiItem(RtaDisplayLineMode Mode, string Label);
    public sealed record RtaDisplayResolutionUiItem(RtaDisplayResolution Resolution, string Label);

    #region IO routing session boundary
    /// <summary>
    /// As a readonly record struct it is copied by value, and two snapshots are equal only when all
    /// six members match.
    /// </summary>
    private readonly record struct SessionResetIoReadySnapshot(
        BetaIoCheckState CheckState,
        BetaIoCheckResult CheckResult,
        string CheckFingerprint,
        bool CheckOutputOk,
        bool RoutingApplied,
        IoRoutingSnapshot CommittedRouting);
    #endregion
}
