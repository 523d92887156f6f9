/*
 * Builds a time-averaged noise spectrum for one Auto EQ wizard step from live analyzer frames,
 * then grades it. Begin arms a capture with a request and a capture profile. Each pushed frame is
 * checked against the profile's grid, updates the peak, RMS and clipping meters, and, once warmup
 * and the level gates pass, goes into the RtaMeasureAccumulator with a trusted duration measured
 * from wall-clock time. TryBuildLivePreviewFrame reads that state for display. Finalize packs the
 * averages and counters into metrics for AutoEqNoiseMeasurementGate.Evaluate and then ends the
 * capture; Cancel ends it without an evaluation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MineLix.Models.AutoEq;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis.AutoEq;

public sealed class AutoEqNoiseMeasurementService
{
    /// <summary>Rolling frame history for discontinuity scoring.</summary>
    private const int StabilityHistoryMaxFrames = 32;

    /// <summary>
    /// Holds the averaged spectrum and the TrustedSeconds total. RejectGridMismatchWithoutReset is
    /// set while a capture is active and cleared by Cancel and Finalize.
    /// </summary>
    private readonly RtaMeasureAccumulator _accumulator = new();
    /// <summary>
    /// Median dB of each accepted frame, oldest first, capped at StabilityHistoryMaxFrames entries;
    /// the only input to ComputeNoiseStabilityScore.
    /// </summary>
    private readonly List<double> _frameMediansDb = new();
    /// <summary>
    /// Frame counters for diagnostics; replaced with a fresh instance by Begin, so counts cover a
    /// single capture.
    /// </summary>
    private AutoEqCaptureFrameStats _stats = new();
    /// <summary>
    /// Trusted duration credited for the first frame and for burst frames; updated by
    /// ConfigureFrameHop and not reset by Begin.
    /// </summary>
    private double _frameHopSeconds = 0.05;

    private MineLix.Models.AutoEq.AutoEqNoiseCaptureRequest? _activeRequest;
    private AutoEqCaptureProfile? _captureProfile;
    /// <summary>
    /// Starts at negative infinity so the first finite peak reading always replaces it.
    /// </summary>
    private double _peakDbFs = double.NegativeInfinity;
    /// <summary>
    /// Sum of per-frame RMS as linear amplitude, with the count below; the aggregate is a linear
    /// mean converted back to dB, not a mean of dB values.
    /// </summary>
    private double _sumRmsLinear;
    private int _rmsSampleCount;
    private bool _clippingDetected;
    private int _acceptedFrameCount;
    /// <summary>
    /// Warmup in IsWarmupComplete is measured from this moment, which Begin sets.
    /// </summary>
    private DateTime _captureStartedUtc;
    /// <summary>
    /// Until this is true, frames only update the meters and counters; nothing reaches the
    /// accumulator from TryPushDspFrame.
    /// </summary>
    private bool _captureAcceptedStarted;
    /// <summary>
    /// Counts grid-valid frames since Begin or Cancel; strict grids need
    /// ConsecutiveGridMatchFramesRequired of them before warmup is checked.
    /// </summary>
    private int _consecutiveGridMatchFrames;
    /// <summary>Minimum seconds after IsCapturing before frames count — skips stale DSP cache from prior presets.</summary>
    public const double MeasurementWarmupSeconds = 1.5;

    /// <summary>Offline unit tests only: skip <see cref="MeasurementWarmupSeconds"/>.</summary>
    internal bool BypassMeasurementWarmup { get; set; }

    private const int ConsecutiveGridMatchFramesRequired = 2;
    /// <summary>
    /// Taken from the profile in Begin, then recomputed from the actual frame grid when acceptance
    /// starts and written to the log.
    /// </summary>
    private long _lockedGridHash;
    /// <summary>
    /// Stopwatch ticks of the last frame credited with time; 0 means none yet, so the next delta is
    /// the plain hop.
    /// </summary>
    private long _lastValidFrameTimestampTicks;
    /// <summary>
    /// Environment.TickCount64 milliseconds of the last stats log line, used to throttle
    /// LogCaptureStatsIfDue.
    /// </summary>
    private long _lastStatsLogMs;
    private int _gridDropLogCount;
    /// <summary>
    /// Caps the time credited to one frame, so a 2 s stall between frames adds only 0.5 s.
    /// </summary>
    private const double MaxTrustedDeltaSeconds = 0.5;
    private const int StatsLogIntervalMs = 1000;
    /// <summary>
    /// Grid drops are logged on the 1st, 10th, 20th and so on.
    /// </summary>
    private const int GridDropLogEveryN = 10;

    /// <summary>
    /// Minimum finite bins for a raw-frame preview, and the threshold that files a gate rejection
    /// under NoSpectrum instead of Unstable.
    /// </summary>
    internal const int LivePreviewMinPointCount = 16;
    /// <summary>
    /// The preview switches to the accumulator average once it holds at least this much trusted
    /// time.
    /// </summary>
    internal const double AccumulatedPreviewMinSeconds = 2.0;

    public bool ClippingDetected => _clippingDetected;
    public bool HasAcceptedFrames => _acceptedFrameCount > 0;

    /// <summary>
    /// DSP cache can still hold grid data from measurement/trim while Auto EQ restarts capture.
    /// Ignore frames until warmup elapses so old preset frames do not skew the trusted average.
    /// </summary>
    public bool IsWarmupComplete
    {
        get
        {
            if (_activeRequest is null)
            {
                return false;
            }

            if (BypassMeasurementWarmup)
            {
                return true;
            }

            // BypassMeasurementWarmup skips this wall-clock check; only Cancel clears it, Begin
            // does not.
            return (DateTime.UtcNow - _captureStartedUtc).TotalSeconds
                >= MeasurementWarmupSeconds;
        }
    }
    public bool IsCapturing => _activeRequest is not null;
    /// <summary>True once accepted capture has started (after warmup on strict grids).</summary>
    public bool IsCaptureAcceptedStarted => _captureAcceptedStarted;
    public AutoEqWizardStep? ActiveStep => _activeRequest?.Step;
    public AutoEqCaptureProfile? CaptureProfile => _captureProfile;
    public AutoEqCaptureFrameStats CaptureStats => _stats.Clone();
    /// <summary>
    /// 15 s and 30 s are only fallbacks reported while no capture is active.
    /// </summary>
    public double TargetAverageSeconds => _activeRequest?.AverageSeconds ?? 15.0;
    public double MaxWallClockSeconds => _activeRequest?.MaxWallClockSeconds ?? 30.0;
    /// <summary>
    /// The 1e-06 tolerance lets a total that lands a rounding error below the target still count as
    /// met.
    /// </summary>
    public bool IsAcceptedTargetMet =>
        _activeRequest is not null
        && _accumulator.TrustedSeconds + 1e-06 >= _activeRequest.AverageSeconds;
    public double TrustedSeconds => _accumulator.TrustedSeconds;
    public double AggregateRmsDbFs => ComputeAggregateRmsDbFs();
    public double CapturePeakDbFs => _peakDbFs;
    public double LiveStabilityScore => ComputeNoiseStabilityScore();
    /// <summary>
    /// Depends on accepted frames, the aggregate RMS and the latched clipping flag, so it can
    /// change as frames arrive.
    /// </summary>
    public bool PinkNoiseDetectedDuringCapture =>
        AutoEqPinkNoiseLevelGate.CanCountPinkNoiseDetected(HasAcceptedFrames, ComputeAggregateRmsDbFs(), _clippingDetected);

    /// <summary>
    /// Drops any previous capture's averages, meters, counters and stability history. The frame hop
    /// and BypassMeasurementWarmup are left unchanged.
    /// </summary>
    public void Begin(
        MineLix.Models.AutoEq.AutoEqNoiseCaptureRequest request,
        AutoEqCaptureProfile captureProfile)
    {
        _activeRequest = request;
        _captureProfile = captureProfile;
        _lockedGridHash = captureProfile.GridHash;
        _accumulator.Reset();
        // Set right after Reset so the new capture starts with grid mismatches refused by the
        // accumulator.
        _accumulator.RejectGridMismatchWithoutReset = true;
        _frameMediansDb.Clear();
        _peakDbFs = double.NegativeInfinity;
        _sumRmsLinear = 0;
        _rmsSampleCount = 0;
        _clippingDetected = false;
        _acceptedFrameCount = 0;
        _captureAcceptedStarted = false;
        _consecutiveGridMatchFrames = 0;
        _lastValidFrameTimestampTicks = 0;
        _lastStatsLogMs = Environment.TickCount64;
        _gridDropLogCount = 0;
        _stats = new AutoEqCaptureFrameStats();
        // The warmup clock starts only after all state is reset.
        _captureStartedUtc = DateTime.UtcNow;
    }

    /// <summary>Offline tests only.</summary>
    public void Begin(MineLix.Models.AutoEq.AutoEqNoiseCaptureRequest request)
    {
        Begin(
            request,
            AutoEqCaptureProfile.CreateLegacyTestProfile(48, 48000.0));
    }

    /// <summary>
    /// Logs final stats, then drops the request so later pushes are refused. Peak, RMS and clipping
    /// values stay readable until the next Begin.
    /// </summary>
    public void Cancel()
    {
        LogCaptureStatsIfDue(force: true);
        _activeRequest = null;
        _captureProfile = null;
        _accumulator.Reset();
        _accumulator.RejectGridMismatchWithoutReset = false;
        _frameMediansDb.Clear();
        _captureAcceptedStarted = false;
        _consecutiveGridMatchFrames = 0;
        BypassMeasurementWarmup = false;
    }

    /// <summary>
    /// The accumulator always receives the current hop, even when the argument is ignored.
    /// </summary>
    public void ConfigureFrameHop(double hopSeconds)
    {
        // Ignore non-positive or non-finite hops and keep the current one.
        if (hopSeconds > 0 && double.IsFinite(hopSeconds))
        {
            _frameHopSeconds = hopSeconds;
        }

        _accumulator.SetFrameHopSeconds(_frameHopSeconds);
    }

    /// <summary>
    /// Counted only for diagnostics; it does not affect acceptance.
    /// </summary>
    public void NotifyUiFrameRendered() => _stats.UiFrames++;

    /// <summary>
    /// Strict means an FFT size of 16384 or more; 8192 is loose, 16384 and 32768 are strict.
    /// </summary>
    private bool IsStrictCaptureGrid => _captureProfile is { FftSize: >= 16384 };

    /// <summary>
    /// Steps run in a fixed order: active check, grid check, meters, acceptance start, hop, level
    /// gates, accumulator push, median history. The returned outcome tells which step stopped the
    /// frame, and each stop increments one drop counter.
    /// </summary>
    public AutoEqCapturePushOutcome TryPushDspFrame(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> magnitudeDb,
        double micDbfs,
        float micPeak,
        int fftSize,
        double sampleRateHz)
    {
        if (_activeRequest is null || _captureProfile is null)
        {
            return AutoEqCapturePushOutcome.Rejected;
        }

        _stats.DspFrames++;

        if (!AutoEqCaptureGridGate.TryValidateFrame(_captureProfile, frequencyHz, fftSize, out var dropReason))
        {
            _stats.DroppedGrid++;
            MaybeLogGridDrop(dropReason, frequencyHz.Count, _captureProfile.ExpectedInputBins);
            return AutoEqCapturePushOutcome.GridDropped;
        }

        // Meters are updated before warmup and the level gates, so peak, RMS and clipping reflect
        // every grid-valid frame, including ones later rejected.
        _consecutiveGridMatchFrames++;
        var live = AutoEqLevelTelemetryHelper.NormalizeLiveMicLevels(micDbfs, micPeak);
        var micRms = live.RmsLive;
        var peakDbFs = live.PeakLive;
        TrackMeter(micRms, peakDbFs, micPeak);

        if (!_captureAcceptedStarted)
        {
            if (IsStrictCaptureGrid)
            {
                // On a strict grid the first grid-valid frame after Begin always returns
                // WarmupPending.
                if (_consecutiveGridMatchFrames < ConsecutiveGridMatchFramesRequired)
                {
                    _stats.DroppedWarmup++;
                    return AutoEqCapturePushOutcome.WarmupPending;
                }

                if (!IsWarmupComplete)
                {
                    _stats.DroppedWarmup++;
                    return AutoEqCapturePushOutcome.WarmupPending;
                }

                // Discards anything accumulated before acceptance. The frame that starts
                // acceptance is not itself averaged and counts as a warmup drop, so averaging
                // begins with the next frame.
                _accumulator.Reset();
                _accumulator.RejectGridMismatchWithoutReset = true;
                _frameMediansDb.Clear();
                _acceptedFrameCount = 0;
                _lastValidFrameTimestampTicks = 0;
                _captureAcceptedStarted = true;
                _lockedGridHash = AutoEqCaptureProfile.ComputeGridHash(sampleRateHz, fftSize, frequencyHz);
                ZenveTecDiag.Log(
                    $"[AutoEQ] AutoEQ_CAPTURE_STARTED gridHash={_lockedGridHash} fft={fftSize} " +
                    $"sampleRate={sampleRateHz:0} bins={frequencyHz.Count}");
                _stats.DroppedWarmup++;
                return AutoEqCapturePushOutcome.WarmupPending;
            }
            else
            {
                // Loose profile: accept immediately.
                _captureAcceptedStarted = true;
                // On a loose grid this same frame continues to the gates and can be accumulated.
                _lockedGridHash = AutoEqCaptureProfile.ComputeGridHash(sampleRateHz, fftSize, frequencyHz);
            }
        }

        // Strict grids hop by half an FFT; otherwise keep the configured hop.
        var hopSeconds = sampleRateHz > 0 && IsStrictCaptureGrid
            ? (fftSize * 0.5) / sampleRateHz
            : _frameHopSeconds > 0 ? _frameHopSeconds : 0.05;

        // Runs on every frame, so the accumulator always uses the hop of the latest grid.
        ConfigureFrameHop(hopSeconds);

        if (!TryAcceptFrameGates(magnitudeDb, micRms, peakDbFs, micPeak, out var gateReject))
        {
            if (gateReject == FrameRejectKind.NoSpectrum)
            {
                _stats.DroppedNoSpectrum++;
            }
            else
            {
                _stats.DroppedUnstable++;
            }
            return AutoEqCapturePushOutcome.Rejected;
        }

        // Called only after the gates pass, so the clock spans gaps between gate-passing frames.
        // The timestamp advances even if the push below fails.
        var trustedDelta = ComputeTrustedDeltaSeconds();
        // A frame the accumulator refuses is counted as a grid drop, like a failed grid check.
        if (!_accumulator.PushFrameWithTrustedDelta(frequencyHz, magnitudeDb, trustedDelta))
        {
            _stats.DroppedGrid++;
            return AutoEqCapturePushOutcome.GridDropped;
        }

        _acceptedFrameCount++;
        _stats.ValidFrames++;
        // Logs when trusted time exists but this frame has fewer than StabilityHistoryMaxFrames
        // (32) finite bins.
        if (_accumulator.TrustedSeconds > 1e-9
            && !HasEnoughFinitePoints(magnitudeDb, StabilityHistoryMaxFrames))
        {
            AutoEqLevelTelemetryHelper.LogAcceptedWithoutSpectrum(_accumulator.TrustedSeconds);
        }

        // Frames with no finite bins give NaN and stay out of the stability history.
        var medianDb = ComputeMedianDb(magnitudeDb);
        if (double.IsFinite(medianDb))
        {
            _frameMediansDb.Add(medianDb);
            // Dropping the oldest entry keeps only the latest 32 medians.
            if (_frameMediansDb.Count > StabilityHistoryMaxFrames)
            {
                _frameMediansDb.RemoveAt(0);
            }
        }

        LogCaptureStatsIfDue(false);
        return AutoEqCapturePushOutcome.Accepted;
    }

    /// <summary>
    /// Returns true only for Accepted; WarmupPending, GridDropped and Rejected all map to false.
    /// The 16384 and 48000 fallbacks are used only when there is no profile, and then
    /// TryPushDspFrame rejects the frame anyway.
    /// </summary>
    public bool TryPushFrame(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> magnitudeDb,
        double micDbfs,
        float micPeak)
    {
        var profile = _captureProfile;
        var fft = profile?.FftSize ?? 16384;
        var sampleRate = profile?.SampleRateHz ?? 48000.0;
        var outcome = TryPushDspFrame(
            frequencyHz,
            magnitudeDb,
            micDbfs,
            micPeak,
            fft,
            sampleRate);
        return outcome == AutoEqCapturePushOutcome.Accepted;
    }

    /// <summary>
    /// Band-power path with no grid check, no warmup wait, no frame counters and no median history,
    /// so these frames do not feed the stability score.
    /// </summary>
    public bool TryPushPowerFrame(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> bandPower,
        double micDbfs,
        float micPeak)
    {
        if (_activeRequest is null)
        {
            return false;
        }

        var normalized = AutoEqLevelTelemetryHelper.NormalizeLiveMicLevels(micDbfs, micPeak);
        var micRms = normalized.RmsLive;
        var peakDbFs = normalized.PeakLive;
        var micBand = LiveSignalClassifier.ClassifyCold(micRms, micPeak);
        TrackMeter(micRms, peakDbFs, micPeak);

        if (!IsFrameMicLevelAcceptable(micBand, micRms))
        {
            return false;
        }

        if (!AutoEqPinkNoiseLevelGate.CanAcceptFrame(micRms, peakDbFs, _clippingDetected, bandPower))
        {
            return false;
        }

        // Lets the log below fire only when this frame actually added trusted time.
        var previousTrusted = _accumulator.TrustedSeconds;
        var trustedDelta = ComputeTrustedDeltaSeconds();
        if (!_accumulator.PushPowerFrameWithTrustedDelta(frequencyHz, bandPower, trustedDelta))
        {
            return false;
        }

        _acceptedFrameCount++;
        if (_accumulator.TrustedSeconds > previousTrusted + 1e-9
            && !HasEnoughFinitePoints(bandPower, StabilityHistoryMaxFrames))
        {
            AutoEqLevelTelemetryHelper.LogAcceptedWithoutSpectrum(_accumulator.TrustedSeconds);
        }

        return true;
    }

    public double GetProgressPercent()
    {
        if (_activeRequest is null)
        {
            return 0;
        }

        // The 0.5 s floor guards the division; for example, 6 s trusted of 15 s required gives
        // 40%, and a 0 s request uses 0.5 s.
        var requiredSeconds = Math.Max(0.5, _activeRequest.AverageSeconds);
        return Math.Clamp(100.0 * _accumulator.TrustedSeconds / requiredSeconds, 0.0, 100.0);
    }

    public bool TryBuildLivePreviewFrame(
        out AutoEqLiveMeasurementFrame? frame,
        IReadOnlyList<double>? latestRawFrequencyHz = null,
        IReadOnlyList<double>? latestRawMagnitudeDb = null)
    {
        frame = null;
        var request = _activeRequest;
        if (request is null)
        {
            return false;
        }

        double[] frequencies;
        double[] rawMagnitudes;
        int averagedFrames;
        double acceptedSeconds;
        var isAccumulatedAverage = false;

        // First choice: the accumulator average, once acceptance has started and it holds at least
        // 2 s.
        if (_captureAcceptedStarted
            && _accumulator.TryGetBestEffortAverage(
                out frequencies,
                out rawMagnitudes,
                out averagedFrames,
                out acceptedSeconds)
            && acceptedSeconds + 1e-9 >= AccumulatedPreviewMinSeconds)
        {
            isAccumulatedAverage = true;
        }
        else if (latestRawFrequencyHz is { Count: > 0 } latestFreq
                 && latestRawMagnitudeDb is { Count: > 0 } latestMag
                 && latestFreq.Count == latestMag.Count
                 && _captureProfile is not null
                 && _captureProfile.MatchesFrame(latestFreq, _captureProfile.FftSize)
                 && HasEnoughFinitePoints(latestMag, LivePreviewMinPointCount))
        {
            frequencies = new double[latestFreq.Count];
            rawMagnitudes = new double[latestMag.Count];
            for (var i = 0; i < latestFreq.Count; i++)
            {
                frequencies[i] = latestFreq[i];
                rawMagnitudes[i] = latestMag[i];
            }

            acceptedSeconds = _accumulator.TrustedSeconds;
            averagedFrames = _acceptedFrameCount;
        }
        else if (!_accumulator.TryGetBestEffortAverage(
                     out frequencies,
                     out rawMagnitudes,
                     out averagedFrames,
                     out acceptedSeconds))
        {
            if (_accumulator.TrustedSeconds > 1e-9)
            {
                AutoEqLevelTelemetryHelper.LogAcceptedWithoutSpectrum(_accumulator.TrustedSeconds);
            }

            return false;
        }

        var rms = ComputeAggregateRmsDbFs();
        var pink = PinkNoiseDetectedDuringCapture;
        var previewHalfWidth = OctaveSmoothingHelper.ResolveHalfWidthOct(request.Smoothing);
        // A half-width of 0 means no smoothing; the clone keeps SmoothedMagnitudeDb from sharing
        // an array with CurrentMagnitudeDb.
        var smoothed = previewHalfWidth > 0
            ? MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(frequencies, rawMagnitudes, previewHalfWidth)
            : (double[])rawMagnitudes.Clone();
        frame = new AutoEqLiveMeasurementFrame
        {
            Step = request.Step,
            FrequencyHz = frequencies,
            CurrentMagnitudeDb = rawMagnitudes,
            SmoothedMagnitudeDb = smoothed,
            AcceptedSeconds = acceptedSeconds,
            RequiredSeconds = request.AverageSeconds,
            RmsDbFs = rms,
            PeakDbFs = _peakDbFs,
            LevelSource = AutoEqLevelSourceKind.Aggregate,
            StabilityScore = ComputeNoiseStabilityScore(),
            PinkNoiseDetected = pink,
            IsWarmingAverage = !isAccumulatedAverage
                               && acceptedSeconds + 1e-9 < AccumulatedPreviewMinSeconds,
            MicLevelDuringMeasurement = AutoEqWizardMicLevelHelper.MapLiveCaptureStatus(
                isCapturing: true,
                pinkNoiseDetected: pink,
                rmsDbFs: rms,
                peakDbFs: _peakDbFs,
                clippingDetected: _clippingDetected),
        };
        return true;
    }

    /// <summary>
    /// Any step other than Center, Left or Right is evaluated as near-field by Finalize.
    /// </summary>
    private static bool IsFarFieldStep(AutoEqWizardStep step) =>
        step is AutoEqWizardStep.Center or AutoEqWizardStep.Left or AutoEqWizardStep.Right;

    /// <summary>
    /// Without an active request, returns a DeviceOrRouteMissing failure. Otherwise it evaluates
    /// the capture, and the finally block ends it even if evaluation throws. Meters and counters
    /// are read before that.
    /// </summary>
    public AutoEqNoiseCaptureEvaluation Finalize(LiveSignalBand micBand)
    {
        LogCaptureStatsIfDue(force: true);
        var request = _activeRequest;
        if (request is null)
        {
            return new AutoEqNoiseCaptureEvaluation
            {
                Outcome = AutoEqNoiseCaptureOutcome.Fail,
                FailReason = MineLix.Models.AutoEq.AutoEqMeasurementFailReason.DeviceOrRouteMissing,
                Summary = AutoEqMeasurementFailMessageHelper.BuildSummary(
                    MineLix.Models.AutoEq.AutoEqMeasurementFailReason.DeviceOrRouteMissing),
                Detail = "Capture was not started.",
            };
        }

        try
        {
            var captureStats = _stats.Clone();
            var nearField = !IsFarFieldStep(request.Step);
            var aggregateRms = ComputeAggregateRmsDbFs();
            var pinkDetected = AutoEqPinkNoiseLevelGate.CanCountPinkNoiseDetected(
                HasAcceptedFrames,
                aggregateRms,
                _clippingDetected);

            double[] frequencies;
            double[] rawMagnitudes;
            int averagedFrames;
            double acceptedSeconds;
            // Tries the full average for the requested duration first; if that fails, it falls
            // back to the best-effort average, whose result is not checked.
            if (!_accumulator.TryGetAverage(
                    out frequencies,
                    out rawMagnitudes,
                    out averagedFrames,
                    out acceptedSeconds,
                    request.AverageSeconds,
                    8))
            {
                _accumulator.TryGetBestEffortAverage(
                    out frequencies,
                    out rawMagnitudes,
                    out averagedFrames,
                    out acceptedSeconds);
            }

            var evalHalfWidth = OctaveSmoothingHelper.ResolveHalfWidthOct(request.Smoothing);
            // Smooths only when there are bins, matching lengths and a positive half-width;
            // otherwise it returns a raw copy or an empty array.
            var smoothedMagnitudes = frequencies.Length > 0 && rawMagnitudes.Length == frequencies.Length
                && evalHalfWidth > 0
                ? MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(frequencies, rawMagnitudes, evalHalfWidth)
                : rawMagnitudes.Length > 0 ? (double[])rawMagnitudes.Clone() : Array.Empty<double>();

            ZenveTecDiag.Log(
                $"[AutoEQ] capture_finalize acceptedSeconds={acceptedSeconds:F2} validFrames={captureStats.ValidFrames} " +
                $"droppedGrid={captureStats.DroppedGrid} droppedNoSpectrum={captureStats.DroppedNoSpectrum} " +
                $"droppedUnstable={captureStats.DroppedUnstable} dspFrames={captureStats.DspFrames} uiFrames={captureStats.UiFrames}");

            var metrics = new AutoEqMeasurementCaptureMetrics(
                HasAcceptedFrames,
                pinkDetected,
                _clippingDetected,
                micBand,
                ComputeAggregateRmsDbFs(),
                _peakDbFs,
                ComputeNoiseStabilityScore(),
                acceptedSeconds,
                request.AverageSeconds,
                averagedFrames,
                frequencies,
                rawMagnitudes,
                smoothedMagnitudes,
                captureStats.DspFrames,
                captureStats.ValidFrames,
                captureStats.DroppedGrid,
                captureStats.DroppedNoSpectrum,
                captureStats.DroppedUnstable + captureStats.DroppedWarmup);
            return AutoEqNoiseMeasurementGate.Evaluate(
                request,
                metrics,
                nearField);
        }
        finally
        {
            _activeRequest = null;
            _captureProfile = null;
            _accumulator.RejectGridMismatchWithoutReset = false;
        }
    }

    /// <summary>
    /// The reject kind defaults to Unstable, which also covers mic-level failures. A pink-noise
    /// gate failure becomes NoSpectrum only when the frame has fewer than 16 finite bins.
    /// </summary>
    private bool TryAcceptFrameGates(
        IReadOnlyList<double> magnitudeDb,
        double rmsDbFs,
        double peakDbFs,
        float micPeak,
        out FrameRejectKind rejectKind)
    {
        rejectKind = FrameRejectKind.Unstable;
        if (!IsFrameMicLevelAcceptable(LiveSignalClassifier.ClassifyCold(rmsDbFs, micPeak), rmsDbFs))
        {
            return false;
        }

        if (!AutoEqPinkNoiseLevelGate.CanAcceptFrame(rmsDbFs, peakDbFs, _clippingDetected, magnitudeDb))
        {
            rejectKind = HasEnoughFinitePoints(magnitudeDb, LivePreviewMinPointCount)
                ? FrameRejectKind.Unstable
                : FrameRejectKind.NoSpectrum;
            return false;
        }

        return true;
    }

    /// <summary>
    /// With a 0.05 s hop: the first call gives 0.05; a raw gap of 0.01 s (below 0.0125) gives 0.05;
    /// 0.02 s gives 0.02; 0.8 s gives 0.5. A zero or negative gap also gives the hop.
    /// </summary>
    private double ComputeTrustedDeltaSeconds()
    {
        var now = Stopwatch.GetTimestamp();
        if (_lastValidFrameTimestampTicks <= 0)
        {
            _lastValidFrameTimestampTicks = now;
            return _frameHopSeconds;
        }

        var rawDeltaSeconds = (now - _lastValidFrameTimestampTicks) / (double)Stopwatch.Frequency;
        _lastValidFrameTimestampTicks = now;

        if (!double.IsFinite(rawDeltaSeconds) || rawDeltaSeconds <= 0)
        {
            return _frameHopSeconds;
        }

        // Treat sub-hop deltas as one canonical frame so accepted time tracks wall clock,
        // not the rate at which frames arrive in bursts.
        if (rawDeltaSeconds < _frameHopSeconds * 0.25)
        {
            return _frameHopSeconds;
        }

        return Math.Min(rawDeltaSeconds, MaxTrustedDeltaSeconds);
    }

    private void MaybeLogGridDrop(string reason, int inputBins, int expectedBins)
    {
        // The counter covers the whole capture, so the pattern restarts only after Begin.
        _gridDropLogCount++;
        if (_gridDropLogCount == 1 || _gridDropLogCount % GridDropLogEveryN == 0)
        {
            AutoEqCaptureGridGate.LogFrameDropped(reason, inputBins, expectedBins);
        }
    }

    private void LogCaptureStatsIfDue(bool force)
    {
        var now = Environment.TickCount64;
        // Passing force bypasses the one-second throttle; Cancel and Finalize use this to always
        // emit a final line.
        if (!force && now - _lastStatsLogMs < StatsLogIntervalMs)
        {
            return;
        }

        _lastStatsLogMs = now;
        ZenveTecDiag.Log(
            $"[AutoEQ] AutoEQ_CAPTURE_STATS dspFrames={_stats.DspFrames} validFrames={_stats.ValidFrames} " +
            $"droppedGrid={_stats.DroppedGrid} acceptedSeconds={_accumulator.TrustedSeconds:F1} uiFrames={_stats.UiFrames}");
    }

    /// <summary>
    /// Clipping latches on a linear peak of 0.985 or more, or on a Clip classification, and stays
    /// set until Begin. RMS is summed as linear amplitude; for example, -20 dBFS adds 0.1.
    /// </summary>
    private void TrackMeter(double rmsDbFs, double peakDbFs, float peakLinearForClip)
    {
        if (peakLinearForClip >= 0.985f)
        {
            _clippingDetected = true;
        }

        if (LiveSignalClassifier.ClassifyCold(rmsDbFs, peakLinearForClip) == LiveSignalBand.Clip)
        {
            _clippingDetected = true;
        }

        if (double.IsFinite(rmsDbFs))
        {
            var rmsLinear = Math.Pow(10.0, rmsDbFs / 20.0);
            if (rmsLinear > 0 && double.IsFinite(rmsLinear))
            {
                _sumRmsLinear += rmsLinear;
                _rmsSampleCount++;
            }
        }

        if (double.IsFinite(peakDbFs) && peakDbFs > _peakDbFs)
        {
            _peakDbFs = peakDbFs;
        }
    }

    /// <summary>
    /// Returns negative infinity with no samples or a near-zero mean. For example, frames at -20
    /// and -40 dBFS give a linear mean of (0.1 + 0.01) / 2 = 0.055, which is about -25.2 dBFS.
    /// </summary>
    private double ComputeAggregateRmsDbFs()
    {
        if (_rmsSampleCount <= 0)
        {
            return double.NegativeInfinity;
        }

        const double rmsLinearZeroEpsilon = 1e-20;
        var meanRmsLinear = _sumRmsLinear / _rmsSampleCount;
        if (!(meanRmsLinear > rmsLinearZeroEpsilon))
        {
            return double.NegativeInfinity;
        }

        return 20.0 * Math.Log10(meanRmsLinear);
    }

    /// <summary>
    /// Score measurement consistency across frames (0-100, higher is more stable).
    /// </summary>
    /// <remarks>
    /// <para>
    /// Frame count is capped at <see cref="StabilityHistoryMaxFrames"/> to bound memory and keep
    /// the score sensitive to recent stability rather than the entire capture history.
    /// </para>
    /// </remarks>
    private double ComputeNoiseStabilityScore()
    {
        // With fewer than 4 medians the score is 0.
        if (_frameMediansDb.Count < 4)
        {
            return 0;
        }

        var mean = _frameMediansDb.Average();
        var variance = 0.0;
        foreach (var x in _frameMediansDb)
        {
            var d = x - mean;
            variance += d * d;
        }

        // Population variance over the stored medians. For example, medians -40, -42, -40, -42
        // have a mean of -41 and a std of 1 dB, giving a score of 70.
        variance /= _frameMediansDb.Count;
        var stdDb = Math.Sqrt(variance);
        // Scale to ~0-100: 0 dB std = stable, ≥3.3 dB std = clamped to 0.
        return Math.Clamp(100.0 - (stdDb * 30.0), 0.0, 100.0);
    }

    /// <summary>
    /// NoSignal and Clip are always rejected; Low passes only above -52 dBFS, so Low at -50 passes
    /// and Low at -55 fails.
    /// </summary>
    private static bool IsFrameMicLevelAcceptable(LiveSignalBand micBand, double micDbfs) =>
        (micBand is not LiveSignalBand.NoSignal and not LiveSignalBand.Clip)
        && (micBand != LiveSignalBand.Low || (double.IsFinite(micDbfs) && micDbfs > -52.0));

    /// <summary>
    /// Stops counting as soon as minCount finite values have been seen.
    /// </summary>
    private static bool HasEnoughFinitePoints(IReadOnlyList<double> magnitudeDb, int minCount)
    {
        var count = 0;
        for (var i = 0; i < magnitudeDb.Count; i++)
        {
            if (double.IsFinite(magnitudeDb[i]))
            {
                count++;
                if (count >= minCount)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Ignores non-finite bins; for example, [-3, NaN, -1, -2, -5] sorts to [-5, -3, -2, -1],
    /// giving (-3 + -2) / 2 = -2.5.
    /// </summary>
    private static double ComputeMedianDb(IReadOnlyList<double> magnitudeDb)
    {
        var values = new List<double>();
        for (var i = 0; i < magnitudeDb.Count; i++)
        {
            if (double.IsFinite(magnitudeDb[i]))
            {
                values.Add(magnitudeDb[i]);
            }
        }

        if (values.Count == 0)
        {
            return double.NaN;
        }

        values.Sort();
        var m = values.Count / 2;
        return values.Count % 2 == 1 ? values[m] : (values[m - 1] + values[m]) * 0.5;
    }

    private enum FrameRejectKind
    {
        Unstable = 0,
        /// <summary>Mic level OK but fewer than <see cref="LivePreviewMinPointCount"/> finite spectrum bins.</summary>
        NoSpectrum = 1,
    }
}
