/*
 * Keeps the real-time analyser state for one monitored capture channel: a run flag, a user
 * visibility flag, and a lock-guarded cache of the latest band centres and levels. Call Start
 * first; TryProcess returns false while the processor is stopped. Each block passed to TryProcess
 * is checked, handed to the FFT analysis for this channel, reduced to bands by the owned band
 * processor, and copied into the cache. Readers take snapshots through the TryCopy methods, either
 * as fresh clones or copied into buffers they reuse, so the writer and readers never share an
 * array.
 */
using System;
using OxyPlot;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Spl;

/// <summary>
/// Owns one RTA band processor bound to a single capture channel.
/// </summary>
public sealed class MultiInputRtaProcessor
{
    /// <summary>
    /// Set by the first cached frame and never cleared afterwards, so readers still get the last
    /// bands after Stop or ResetBands.
    /// </summary>
    private bool _hasLatest;
    public Guid Id { get; }
    public string DisplayName { get; set; }
    public int InputChannelIndex { get; set; }
    public OxyColor TraceColor { get; set; }
    /// <summary>Processing state; distinct from <see cref="UserTraceVisible"/>.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>True while running and the user has the trace visible.</summary>
    public bool IsRtaTraceVisible => IsRunning && UserTraceVisible;

    /// <summary>
    /// Starts true, but IsRtaTraceVisible stays false until Start because IsRunning is still false.
    /// </summary>
    public bool UserTraceVisible { get; private set; } = true;

    private readonly LiveRtaSpectrumRenderProcessor _bandProcessor = new();
    /// <summary>
    /// Guards both cache arrays and _hasLatest together, so a reader never pairs centres from one
    /// frame with levels from another.
    /// </summary>
    private readonly object _latestGate = new();
    private double[] _latestCenterHz = Array.Empty<double>();
    private double[] _latestAbsoluteDbfs = Array.Empty<double>();

    /// <summary>
    /// Identity, name and channel come from the definition; the trace colour is supplied
    /// separately.
    /// </summary>
    public MultiInputRtaProcessor(SplMonitorDefinition def, OxyColor color)
    {
        Id = def.Id;
        DisplayName = def.DisplayName;
        InputChannelIndex = def.InputChannelIndex;
        TraceColor = color;
    }

    public void Start()
    {
        IsRunning = true;
        UserTraceVisible = true;
    }

    /// <summary>
    /// Stopping also hides the trace, and a later Start shows it again whatever SetUserTraceVisible
    /// last set.
    /// </summary>
    public void Stop()
    {
        IsRunning = false;
        UserTraceVisible = false;
    }

    public void SetUserTraceVisible(bool visible)
    {
        UserTraceVisible = visible;
    }

    /// <summary>
    /// Clears only the band processor's internal state; the cached latest bands remain readable.
    /// </summary>
    public void ResetBands() => _bandProcessor.Reset();

    public bool TryProcess(
        ReadOnlySpan<float> interleaved,
        int channels,
        FftAnalyzer analyzer,
        RtaDisplayResolution bandResolution,
        int averageDepth)
    {
        if (!IsRunning)
            return false;

        // The channel index must lie in [0, channels); with 2 channels, index 2 is rejected.
        if (channels < 1 || InputChannelIndex < 0 || InputChannelIndex >= channels)
            return false;
        // Requires one full FFT frame for every channel; for example, FftSize 4096 with 2 channels
        // needs at least 8192 interleaved samples.
        if (interleaved.Length < analyzer.FftSize * channels)
            return false;

        RtaAnalyzeResult result = FftRtaQueueExample.TryAnalyzeMicChannelInterleaved(
            interleaved,
            analyzer,
            channels,
            InputChannelIndex,
            FftSmoothingMode.None);

        if (result.Status != RtaAnalyzeStatus.Ok || result.Spectrum is null)
            return false;

        double[] fft = result.Spectrum.FrequenciesHz;
        double[] mag = result.Spectrum.MagnitudeDb;
        // An empty spectrum, or frequency and magnitude arrays of different lengths, is rejected
        // before band mapping.
        if (fft.Length == 0 || fft.Length != mag.Length)
            return false;

        // Half the sample rate, so 48000 Hz gives 24000 Hz.
        double nyquist = analyzer.SampleRate * 0.5;
        // Peak hold and max hold are off, so only the averaged band levels are used and the two
        // hold outputs are discarded.
        if (!_bandProcessor.TryProcessFftFrame(
                fft,
                mag,
                bandResolution,
                analyzer.SampleRate,
                analyzer.FftSize,
                nyquist,
                averageDepth,
                peakHoldEnabled: false,
                maxHoldEnabled: false,
                out double[] centerHz,
                out double[] bandDb,
                out _,
                out _))
            return false;

        lock (_latestGate)
        {
            // Reallocates only when the band count changes, such as after a resolution switch;
            // otherwise the cache is overwritten in place.
            if (_latestCenterHz.Length != centerHz.Length)
            {
                _latestCenterHz = new double[centerHz.Length];
                _latestAbsoluteDbfs = new double[centerHz.Length];
            }

            Array.Copy(centerHz, _latestCenterHz, centerHz.Length);
            Array.Copy(bandDb, _latestAbsoluteDbfs, bandDb.Length);
            _hasLatest = true;
        }

        return true;
    }

    /// <summary>
    /// Returns clones that the caller owns outright. Before the first frame it returns empty arrays
    /// and false.
    /// </summary>
    public bool TryCopyLatestAbsoluteDbfs(out double[] centerHz, out double[] absoluteDbfs)
    {
        lock (_latestGate)
        {
            if (!_hasLatest || _latestCenterHz.Length == 0)
            {
                centerHz = Array.Empty<double>();
                absoluteDbfs = Array.Empty<double>();
                return false;
            }

            centerHz = (double[])_latestCenterHz.Clone();
            absoluteDbfs = (double[])_latestAbsoluteDbfs.Clone();
            return true;
        }
    }

    /// <summary>
    /// Copies the latest band cache into caller-owned buffers, reallocating only when the length changes.
    /// </summary>
    public bool TryCopyLatestAbsoluteDbfsInto(ref double[] centerHz, ref double[] absoluteDbfs)
    {
        lock (_latestGate)
        {
            if (!_hasLatest || _latestCenterHz.Length == 0)
                return false;

            // The caller must pass non-null arrays, because their lengths are read. A buffer is
            // replaced only on a length mismatch. On a false return both buffers are left
            // untouched.
            if (centerHz.Length != _latestCenterHz.Length)
                centerHz = new double[_latestCenterHz.Length];
            if (absoluteDbfs.Length != _latestAbsoluteDbfs.Length)
                absoluteDbfs = new double[_latestAbsoluteDbfs.Length];

            Array.Copy(_latestCenterHz, centerHz, _latestCenterHz.Length);
            Array.Copy(_latestAbsoluteDbfs, absoluteDbfs, _latestAbsoluteDbfs.Length);
            return true;
        }
    }

    /// <summary>
    /// These two methods are aliases for the absolute-dBFS copy methods above.
    /// </summary>
    public bool TryCopyLatest(out double[] centerHz, out double[] levelDb) =>
        TryCopyLatestAbsoluteDbfs(out centerHz, out levelDb);

    public bool TryCopyLatestInto(ref double[] centerHz, ref double[] levelDb) =>
        TryCopyLatestAbsoluteDbfsInto(ref centerHz, ref levelDb);
}
