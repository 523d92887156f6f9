/*
 * Part of MainViewModel holding a fixed set of property names, a shared muted brush, a frequency
 * table, and helpers that stream a 1 kHz sine tone into the audio engine's playback queue. Each
 * tone helper fills a reusable mono buffer, expands it to the output channel count, converts it to
 * playback bytes for the given WaveFormat and enqueues it. The preflight variant shapes each chunk
 * with a ramp envelope and counts frames in a shared field so it stops at a set length, while the
 * calibration variant runs with no length limit. The file also declares small state types used by
 * ASIO reconciliation, cable-test sweeps, live meters, HF checks, FIR verification and RTA view
 * pickers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using NAudio.Wave;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Lookups use ordinal comparison, so they are exact and case-sensitive; each entry is a plain
    /// string, so renaming a property means editing its string here too.
    /// </summary>
    private static readonly HashSet<string> AppSettingsPersistedPropertyNames = new(StringComparer.Ordinal)
    {
        "SelectedMicDeviceId",
        "SelectedOutputDeviceId",
        "SelectedSampleRate",
        "SelectedBuffer",
        "SweepReferenceSelectionIndex",
        "SweepMicInputChannelIndex",
        "WasapiOutputChannelIndex",
        "WasapiRefInputChannelIndex",
        "SelectedWeighting",
        "SelectedTimeWeighting",
        "SplOffsetDb",
        "SplReferenceSplInput",
        "SplWorkflowCalibrated",
        "SelectedSignalType",
        "MeasureDurationValue",
        "MeasureLevelDbfs",
        "UseHiResSweep",
        "SelectedSweepQuality",
        "MonitorLevel",
        "AveragingCount",
        "SelectedSmoothing",
        "SelectedRtaDisplayResolution",
        "SelectedRtaDisplayLevelMode",
        "SelectedRtaDisplayLineMode",
        "SelectedRtaAnalysisProfile",
        "SelectedTargetPreset",
        "SelectedAnalysisModeItem",
        "SelectedGalbevelLockedTargetModeItem",
        "SelectedGalbevelSpeakerModelItem",
        "GalbevelLockedCustomTargetFilePath",
        "SelectedVocalTargetProfileItem",
        "MaxBands",
        "MaxBoostDb",
        "MaxCutDb",
        "MaxQ",
        "PreferCutPeaks",
        "CurrentWizardStep",
        "IsMeasurementSetupExpanded",
        "IsEqControlPanelExpanded",
        "IsWorkspaceDashboardExpanded",
        "IsNextStepPanelExpanded",
        "IsStatusBarExpertMode",
        "SelectedInspectorTabIndex",
        "ShowRawMeasuredOverlay",
        "ShowSolverMeasuredOverlay",
        "ShowTargetReferenceCurve",
        "ShowGalbevelLockedAdvancedOverlays",
        "SelectedAudioBackendName",
        "SelectedMeasurementSetupKind",
        "SelectedAsioDriverName",
        "AsioExcitationOutputChannelIndex",
        "AsioReferenceOutputChannelIndex",
        "AsioRefInputChannelIndex",
        "AsioMicInputChannelIndex",
        "SelectedUpdateChannelName",
        "CalibrationMicFile",
    };

    private static readonly Brush PerformanceHudMutedBrush = CreateFrozenBrush("#9AA3B2");

    /// <summary>
    /// Ascending octave steps from 31.5 Hz to 16 kHz, with 20 kHz appended as a final point that
    /// breaks the doubling pattern.
    /// </summary>
    private static readonly double[] PinkRtaFallbackFloorFreqHz =
    {
        31.5, 63.0, 125.0, 250.0, 500.0, 1000.0, 2000.0, 4000.0, 8000.0, 16000.0, 20000.0,
    };

    /// <summary>
    /// Builds one chunk of the preflight tone per call; phase is passed by ref so consecutive
    /// chunks continue the sine without a discontinuity.
    /// </summary>
    private void TryEnqueueAutoEqPreflightChunkIfNeeded(
        int sr,
        int ch,
        long totalSamples,
        ref double phase,
        float peak,
        float[] mono,
        WaveFormat wf,
        int chunkFrames)
    {
        // Once the frame counter reaches totalSamples nothing more is generated, so calls after
        // the tone has ended do nothing.
        if (_autoEqPreflightToneSampleIndex >= totalSamples)
        {
            return;
        }

        SignalGeneratorService.FillSineMonoSegment(1000.0, sr, ref phase, peak, mono.AsSpan());
        // The envelope uses the current sample index against totalSamples, which lets the ramps
        // fall at the very start and end of the whole tone rather than inside each chunk.
        SignalGeneratorService.ApplyToneRampEnvelope(mono.AsSpan(), _autoEqPreflightToneSampleIndex, sr, totalSamples, AutoEqPreflightRampMs);
        byte[] playbackBytes = SignalGeneratorService.InterleavedFloatToPlaybackBytes(ExpandMonoToInterleavedCal(mono, ch), wf, out _);
        _audioEngine.EnqueuePlayback(playbackBytes);
        // Advanced only after the chunk is queued; with chunkFrames 480 and totalSamples 48000,
        // 100 calls enqueue audio and later calls stop at the check above.
        Interlocked.Add(ref _autoEqPreflightToneSampleIndex, chunkFrames);
    }

    /// <summary>
    /// Converts a linear amplitude to decibels, so 1.0 gives 0 dBFS and 0.5 gives about -6.02 dBFS;
    /// values at or below 1e-12, including zero and negatives, return -120 instead of taking the
    /// log of zero.
    /// </summary>
    internal static double LinearFsToDbfs(double lin)
        => lin > 1e-12 ? 20 * Math.Log10(lin) : -120;

    /// <summary>
    /// Unlike the preflight chunk, this applies no envelope or length limit, giving a continuous
    /// tone at CalTonePeakLevel.
    /// </summary>
    private void SendCalToneChunk(int sr, int ch, float[] mono, WaveFormat wf)
    {
        // _calTonePhase is a shared field updated by ref, so the lock keeps concurrent callers
        // from interleaving phase updates; the conversion and enqueue run outside it.
        lock (_calTonePhaseLock)
        {
            SignalGeneratorService.FillSineMonoSegment(1000.0, sr, ref _calTonePhase, CalTonePeakLevel, mono.AsSpan());
        }

        byte[] playbackBytes = SignalGeneratorService.InterleavedFloatToPlaybackBytes(ExpandMonoToInterleavedCal(mono, ch), wf, out _);
        _audioEngine.EnqueuePlayback(playbackBytes);
    }

    private void RefreshMeasurementFlowStatus()
    {
        // The status text changes only while the tracker is preparing and measuring has not yet
        // started.
        if (_measurementFlowTracker.Preparing && !IsMeasuring)
            StatusMessage = "Đang chờ thiết bị audio nhả monitor…";
    }

    private void RefreshOverlaySeries()
    {
        // The series is rebuilt before the display refresh, and the plot is redrawn last; it is
        // skipped if the plot is null.
        RebuildLastSweepPhaseDisplaySeries();
        RefreshSweepPhaseDisplay();
        AnalysisPhasePlot?.InvalidatePlot(true);
    }

    private IReadOnlyList<MeasurementSnapshotItemViewModel> GetMeasurementSnapshotsSnapshotForIo()
    {
        // ToList copies the items, so the caller gets a list that later changes to the collection
        // do not alter.
        return MeasurementSnapshots.ToList();
    }

    private (double LowHz, double HighHz)? GetFullSubPhaseAlignSelectionTupleForIo()
    {
        if (_fullSubAlignSelection is not { } s)
            return null;
        return (s.LowHz, s.HighHz);
    }

    private void PostGalbevelIoSafetyStatusForIo(string msg) => PushToast(msg);

    private void TwoSpeakerAlignWindow_OnClosedLocal(object? sender, EventArgs e) => _twoSpeakerAlignWindow = null;

    /// <summary>
    /// Each construction increments the depth and Dispose decrements it, so nested using blocks
    /// keep the depth above zero until the outermost scope ends.
    /// </summary>
    private sealed class AsioDriverReconcileScope : IDisposable
    {
        private readonly MainViewModel _owner;

        public AsioDriverReconcileScope(MainViewModel owner)
        {
            _owner = owner;
            Interlocked.Increment(ref owner._asioDriverReconcileDepth);
        }

        public void Dispose()
        {
            Interlocked.Decrement(ref _owner._asioDriverReconcileDepth);
        }
    }

    private sealed record CableTestSweepPlayback(
        float[] ReferenceMono,
        float[] PlaybackInterleaved,
        int MicCaptureChannelIndex,
        int RefCaptureChannelIndex,
        int ExcitationOutputChannelIndex);

    private readonly record struct LiveMeterSnapshot(bool RefInternal, double RefDbfs, double MicDbfs, float RefPeak, float MicPeak)
    {
        /// <summary>
        /// Negative infinity dBFS with zero peaks marks "no reading", which differs from the -120
        /// floor returned by LinearFsToDbfs.
        /// </summary>
        public static LiveMeterSnapshot Empty => new(false, double.NegativeInfinity, double.NegativeInfinity, 0f, 0f);
    }

    private readonly record struct HfReliabilityCheck(
        bool Suspected,
        string Reason,
        string HfReliabilityText,
        string PlacementNote,
        string ConfidenceScore);

    /// <summary>
    /// Holds a multi-pass FIR verify run: the orchestrator and mode are fixed at creation, while
    /// the lists collect each pass's result, quality and measurement input.
    /// </summary>
    private sealed class FirVerifyMultiPassRunState
    {
        public required FirVerifyRunOrchestrator Orchestrator { get; init; }

        public required FirVerifyMode SelectedMode { get; init; }

        public List<FirVerifyPassResult> Passes { get; } = new();

        public List<FirVerifyMeasurementQuality> Qualities { get; } = new();

        public List<FirVerifyEvaluator.AfterMeasurementInput> PassMeasurements { get; } = new();
    }

    public sealed record LiveRtaSpectrumViewUiItem(LiveRtaSpectrumViewKind Kind, string Label);

    public sealed partial record LiveRtaSpectrumBandUiItem(RtaDisplayResolution Resolution, string Label);
}
