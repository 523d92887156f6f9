/*
 * Runs the pink-noise side of a measurement: it decides which noise mode and capture mode a run
 * uses, keeps a playback loop feeding generated noise to the audio engine, and turns the RTA
 * accumulator's counters into status text. When a run ends it picks the spectrum to show,
 * hard-draws the RTA chart (or a floor line if no spectrum is usable), and sets status and freeze
 * flags. It also builds phase-zero FIR plans and keeps the last good plan in a single-entry cache
 * keyed by a string. The methods share state through fields such as _activePinkCaptureMode,
 * _pinkPlaybackLoopHost, the accumulator and the per-session diagnostic flags.
 * ResolveActivePinkCaptureModeForMeasureStart must run before playback and status updates, because
 * those read the mode it sets.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using MathNet.Numerics.LinearAlgebra.Double;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.RoomEq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Builds or reuses a phase-zero FIR plan and returns false with the builder's error text
        /// if the build fails. On failure the cache is left as it was. The caller can only add
        /// trust: a false delayTrusted becomes true if the resolver trusts its delay. A blank
        /// delaySource is replaced by the resolver's source.
        /// </summary>
        internal bool TryBuildPhaseZeroFirPlan(
            SweepMeasurementResult result,
            PhaseRegionBounds region,
            int taps,
            double sampleRateHz,
            bool delayTrusted,
            string delaySource,
            out PhaseZeroFirPlan? plan,
            out string error,
            bool useCache = true,
            FirExportSafetyContext? safetyContext = null,
            PhaseRegionBounds? requestedRegion = null)
        {
            plan = null;
            error = string.Empty;

            // The delay value always comes from this resolver. The caller's arguments only affect
            // the trust flag and the source label, never the delay itself.
            var (effectiveDelay, effectiveTrusted, effectiveSource) = ResolvePhaseZeroFirDelayForPlan(result);

            if (string.IsNullOrWhiteSpace(delaySource))
                delaySource = effectiveSource;
            if (!delayTrusted)
                delayTrusted = effectiveTrusted;

            // The context is built from requestedRegion when one is given, so the safety checks
            // follow the region that was asked for even if region is narrower.
            safetyContext ??= BuildFirExportSafetyContext(
                result, requestedRegion ?? region, taps, sampleRateHz);

            // Precedence: the lab override field wins. Otherwise safety options exist only when
            // the context has a SafeBand. If neither applies, the builder gets null safety
            // options.
            var safety = _dalvevoLabFirBuildSafetyOverride
                ?? (safetyContext.SafeBand is { } overrideBand
                    ? BuildPhaseZeroFirBuildSafetyOptions(requestedRegion ?? region, overrideBand, safetyContext)
                    : null);

            var chartPhaseFreq = _lastSweepPhaseFreq;
            var exportMode = PhaseFirExportMode.PhaseOnlySafe;
            // Only one phase reference reaches the builder. Lab chart-reference builds use the lab
            // chart phase. Otherwise the chart phase is used only while fine phase is off. With
            // fine phase on, chartRef is null and the fine-phase view state is passed instead.
            var chartRef = safety?.UseChartPhaseReferenceForLabBuild == true
                ? ResolveDalvevoLabFirChartPhaseDegrees()
                : !IsFinePhaseActive
                    ? ResolveAutoFirChartPhaseDegrees(false)
                    : null;
            var finePhaseForPlan = safety?.UseChartPhaseReferenceForLabBuild == true
                ? null
                : IsFinePhaseActive
                    ? _finePhaseViewState
                    : null;

            // The bypass only skips the cache lookup. A successful build below still replaces the
            // cached plan and key.
            var cacheBypass = safety?.UseChartPhaseReferenceForLabBuild == true;
            var cacheEnabled = useCache && !cacheBypass;
            var safetyCacheKey = PhaseZeroFirPlanCacheKeyHelper.BuildSafetyKeyFromContext(safetyContext);
            // A cached plan is reused only when this key string matches exactly. Inputs left out
            // of the key, such as delaySource, chartRef or the smoothing width, do not force a
            // rebuild when they change.
            var cacheKey = PhaseZeroFirPlanCacheKeyHelper.Build(
                region,
                taps,
                sampleRateHz,
                effectiveDelay,
                delayTrusted,
                chartPhaseFreq,
                IsFinePhaseActive,
                _finePhaseViewState,
                result,
                exportMode,
                safetyCacheKey);
            // The null check lets InvalidatePhaseZeroFirPlanCache force a rebuild no matter what
            // key is stored.
            if (cacheEnabled && _cachedPhaseZeroFirPlan != null && _cachedPhaseZeroFirPlanKey == cacheKey)
            {
                plan = _cachedPhaseZeroFirPlan;
                return true;
            }

            // Phase unwrapping is turned on when either the display unwrap setting or fine phase
            // is active.
            if (!PhaseZeroFirPlanBuilder.TryBuildWithTapPreference(
                    result,
                    region.LowHz,
                    region.HighHz,
                    taps,
                    sampleRateHz,
                    effectiveDelay,
                    delayTrusted,
                    delaySource,
                    0,
                    chartPhaseFreq,
                    chartRef,
                    ResolvePhaseDisplayUnwrap() || IsFinePhaseActive,
                    ResolveSweepDisplaySmoothingHalfWidthOct(),
                    out plan,
                    out error,
                    IsTechnicianModeEnabled,
                    finePhaseForPlan,
                    safety))
                return false;

            // Stored only after a successful build, so the plan and key always describe the same
            // inputs.
            _cachedPhaseZeroFirPlan = plan;
            _cachedPhaseZeroFirPlanKey = cacheKey;
            return true;
        }

        /// <summary>
        /// Setting the plan to null is enough to make the next TryBuildPhaseZeroFirPlan call
        /// rebuild. The key is cleared as well so the pair stays consistent.
        /// </summary>
        internal void InvalidatePhaseZeroFirPlanCache()
        {
            _cachedPhaseZeroFirPlan = null;
            _cachedPhaseZeroFirPlanKey = string.Empty;
        }

        /// <summary>
        /// A case-insensitive match against the signal-type label; null is never a match.
        /// </summary>
        private static bool IsPinkNoiseSignalType(string? signalType) =>
            string.Equals(signalType, "Pink noise", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ends a pink-noise run. It stops the playback loop, chooses a spectrum, draws it, then
        /// sets the freeze flags, axis, status text and logs, and calls the room-EQ finalize hook
        /// last. The chart is considered drawn only if one of the hard-draw calls returns true.
        /// </summary>
        internal void FinalizePinkNoiseMeasurementUi(bool stoppedEarly = false)
        {
            StopPinkPlaybackLoop();
            var rtaHardDrawn = false;
            double[]? chartFreq = null;
            double[]? chartMag = null;
            var trustedRoomEqReady = false;
            // A trusted room-EQ capture spectrum is preferred. It is cloned into
            // _lastMeasuredFreq/_lastMeasuredDb so the stored copies do not share arrays with the
            // chart input.
            if (TryGetRoomEqPinkCaptureSpectrum(out var roomFreq, out var roomMag, out var roomFrames, out var roomSeconds, out trustedRoomEqReady)
                && trustedRoomEqReady)
            {
                chartFreq = roomFreq;
                chartMag = roomMag;
                _lastMeasuredFreq = (double[])roomFreq.Clone();
                _lastMeasuredDb = (double[])roomMag.Clone();
                LastRtaAverageSeconds = roomSeconds;
                LastRtaAverageFrameCount = roomFrames;
            }
            else
            {
                var freq = _lastMeasuredFreq;
                var mag = _lastMeasuredDb;
                // Fallback to the last measured arrays. They are used only if both are non-empty
                // and equal in length, so mismatched bins are never drawn.
                if (freq is { Length: > 0 } && mag is { Length: > 0 } && freq.Length == mag.Length)
                {
                    chartFreq = freq;
                    chartMag = mag;
                }
            }

            if (chartFreq is { Length: > 0 } && chartMag is { Length: > 0 } && chartFreq.Length == chartMag.Length)
            {
                ResetPinkMeasureVisualDisplayState();
                rtaHardDrawn = TryPinkRtaFinalizeHardDraw(chartFreq, chartMag, _lastMeasuredCoherenceGamma2, chartFreq);
            }

            // A second chance, used only when nothing was drawn and the chart has nothing on it.
            // Trusted data is drawn again. Otherwise, if the mic band is Good or High, a flat
            // floor line at the axis minimum is drawn with no coherence and sequence 0.
            if (!rtaHardDrawn && IsPinkRtaChartCurrentlyEmpty())
            {
                if (trustedRoomEqReady && chartFreq is { Length: > 0 } && chartMag is { Length: > 0 })
                {
                    rtaHardDrawn = TryPinkRtaFinalizeHardDraw(
                        chartFreq, chartMag, _lastMeasuredCoherenceGamma2, chartFreq);
                }
                else if (MicLiveBand is LiveSignalBand.Good or LiveSignalBand.High
                         && TryBuildPinkRtaFallbackFloorLine(ResolvePinkRtaAxisMinY(), out var floorFreq, out var floorMag))
                {
                    rtaHardDrawn = HardDrawPinkRtaChart(
                        floorFreq, floorMag, null, SplOffsetDb, 0L, "FinalizeFloorMicGood");
                    if (rtaHardDrawn)
                        ZenveTecDiag.Log(
                            "[PinkRTA] finalize_floor_line reason=NoAccumulatorSpectrumButMicGood");
                }
            }

            // The measured curve is frozen only when something was drawn and ambient live RTA is
            // off. That keeps later live frames from replacing it until the next measure.
            _freezeMeasuredUntilNextMeasure = rtaHardDrawn && !AmbientRtaLiveEnabled;
            _measuredSeriesSource = rtaHardDrawn ? MeasuredSeriesSourceKind.RtaMeasured : MeasuredSeriesSourceKind.None;
            NotifyRtaChartOctaveSelectorChanged();
            // The outcome is recorded as Success whether or not anything was drawn. The
            // missing-data case is reported only through the status text below.
            _measurementFlowTracker.LastOutcome = MeasurementOutcomeKind.Success;

            if (rtaHardDrawn && AnalysisPlot != null)
            {
                // Clears the manual scroll and the applied min/max before forcing the measure
                // axis. The redraw passes false, so series data is not updated, only the view.
                _rtaMagnitudeAxisScrollDb = 0;
                _rtaMagnitudeAxisAppliedMin = double.NaN;
                _rtaMagnitudeAxisAppliedMax = double.NaN;
                ForcePinkRtaAxisForMeasure();
                AnalysisPlot.InvalidatePlot(false);
            }

            ApplyPinkRtaTrustAfterFinalize(rtaHardDrawn);

            if (IsVocalMicAutoEqMode)
                ApplyVocalTargetToPlot();
            if (AnalysisPlot != null)
                ManualEq.RefreshAllOverlays();

            var rtaStatus = PinkRtaCaptureStatusLine;
            // When drawn, the message includes the room-EQ ready line if the capture qualifies.
            // When not drawn, the display line falls back to the capture status or a fixed "no RTA
            // data" text.
            if (rtaHardDrawn)
            {
                var ready = IsRoomEqPinkCaptureReady(MicLiveBand, out var readyLine)
                    ? readyLine
                    : string.Empty;
                StatusMessage = string.IsNullOrWhiteSpace(ready)
                    ? "Pink noise — RTA + coherence (ref/mic). " + RtaDisplayStatusLine
                    : $"Pink noise — {ready} Coherence đỏ = mức phản hồi tin cậy. " + RtaDisplayStatusLine;
                DisplayPipelineStatus = rtaHardDrawn ? RtaDisplayStatusLine : rtaStatus;
            }
            else
            {
                StatusMessage = "Pink noise đo xong — chưa đủ tín hiệu mic để vẽ RTA. Tăng gain hoặc kiểm tra routing MIC.";
                DisplayPipelineStatus = string.IsNullOrWhiteSpace(rtaStatus)
                    ? "Pink noise — no RTA data"
                    : rtaStatus;
            }

            // After an early stop with a drawn chart, the capture line is replaced with whether
            // the partial average is enough to save.
            if (stoppedEarly && rtaHardDrawn)
            {
                PinkRtaCaptureStatusLine = IsRoomEqPinkCaptureReady(MicLiveBand, out var partialReadyLine)
                    ? $"Stopped — {partialReadyLine}"
                    : "Stopped — not enough trusted average to save";
            }

            ZenveTecDiag.Log(rtaHardDrawn
                ? $"[PinkNoise] finalize plotted points={chartFreq?.Length ?? 0} mode={PinkRtaCaptureModeHelper.ToLogLabel(_activePinkCaptureMode)}"
                : "[PinkNoise] finalize no RTA data to plot");
            if (rtaHardDrawn)
                ZenveTecDiag.Log("[PinkNoise] RTA display smoother active");
            if (rtaHardDrawn)
                LogPinkMeasureFinalCurveSource();
            OnRoomEqPinkFinalize();
        }

        /// <summary>
        /// Writes one diagnostic line about how the noise buffer was generated. Legacy peak
        /// normalization logs only that fact and returns. The periodic mode adds the cycle length
        /// in samples.
        /// </summary>
        private static void LogPinkNoiseGeneration(
            PinkNoiseMetrics metrics,
            int sampleRateHz,
            double durationSeconds)
        {
            if (metrics.UsedLegacyPeakNormalize)
            {
                ZenveTecDiag.Log("[PinkNoise] normalization=LegacyPeakNormalize");
                return;
            }

            var mode = PinkNoiseModeHelper.ToLogLabel(metrics.Mode);
            if (metrics.Mode == PinkNoiseMode.PseudorandomPeriodic)
            {
                ZenveTecDiag.Log(
                    $"[PinkNoise] mode={mode} cycleSamples={metrics.CycleSamples} " +
                    $"targetRmsDbfs={metrics.TargetRmsDbfs:0.#} peakDbfs={metrics.PeakDbfs:0.##} crestDb={metrics.CrestDb:0.##} " +
                    $"duration={durationSeconds:0.##} sampleRate={sampleRateHz}");
            }
            else
            {
                ZenveTecDiag.Log(
                    $"[PinkNoise] mode={mode} targetRmsDbfs={metrics.TargetRmsDbfs:0.#} " +
                    $"peakDbfs={metrics.PeakDbfs:0.##} crestDb={metrics.CrestDb:0.##} " +
                    $"duration={durationSeconds:0.##} sampleRate={sampleRateHz}");
            }
        }

        public bool ShowOperatorPinkNoiseModeSelector => IsTechnicianMode;

        public string PinkNoiseStatusLine => BuildPinkNoiseStatusLine();

        public bool ShowPinkNoiseStatusLine =>
            IsPinkNoiseRtaOperatorMode() && IsPinkNoiseSignalType(SelectedSignalType);

        /// <summary>
        /// Precedence: Infinite capture (selected or active) or noise-TF operator mode always
        /// forces the periodic mode. Otherwise the SmaartLike analysis profile forces it unless the
        /// user has overridden the mode. Otherwise the selected mode is used. For example, choosing
        /// a random mode under Infinite capture still yields PseudorandomPeriodic.
        /// </summary>
        internal PinkNoiseMode ResolveEffectivePinkNoiseMode()
        {
            if (SelectedPinkRtaCaptureMode == PinkRtaCaptureMode.Infinite
                || _activePinkCaptureMode == PinkRtaCaptureMode.Infinite
                || IsNoiseTfOperatorMode())
                return PinkNoiseMode.PseudorandomPeriodic;
            if (!_pinkNoiseModeUserOverride
                && SelectedRtaAnalysisProfile == RtaAnalysisProfile.SmaartLike)
                return PinkNoiseMode.PseudorandomPeriodic;
            return SelectedPinkNoiseMode;
        }

        /// <summary>
        /// Periodic noise gets a fixed seed of 42 and start offset 0, so each run starts with the
        /// same sequence. The new object sets only these two. Its other properties keep the type's
        /// initializer values and are not copied from Default.
        /// </summary>
        internal PinkNoiseGeneratorOptions BuildPinkNoiseOptions(PinkNoiseMode mode)
        {
            var options = PinkNoiseGeneratorOptions.Default;
            if (mode == PinkNoiseMode.PseudorandomPeriodic)
            {
                options = new PinkNoiseGeneratorOptions
                {
                    OptionalSeed = 42,
                    PeriodicStartOffset = 0
                };
            }

            return options;
        }

        /// <summary>
        /// The displayed RMS is a fixed -18 dBFS. The periodic cycle length is resolved from the
        /// playback sample rate, or from 48000 Hz when no playback format exists yet.
        /// </summary>
        private string BuildPinkNoiseStatusLine()
        {
            if (!IsPinkNoiseSignalType(SelectedSignalType))
                return string.Empty;

            var mode = ResolveEffectivePinkNoiseMode();
            var label = PinkNoiseModeHelper.ToUiLabel(mode);
            var rms = -18.0;
            if (mode == PinkNoiseMode.PseudorandomPeriodic)
            {
                var cycle = PeriodicPinkNoiseBufferGenerator.ResolveDefaultCycleLength(
                    _audioEngine.PlaybackWaveFormat?.SampleRate ?? 48_000);
                return $"Pink noise: {label}, {PeriodicPinkNoiseBufferGenerator.FormatCycleLabel(cycle)} cycle, {rms:0.#} dBFS RMS";
            }

            return $"Pink noise: {label}, {rms:0.#} dBFS RMS";
        }

        /// <summary>
        /// Counts as in flight while measuring if pink noise is selected or a playback loop host
        /// still exists, so a running loop keeps this true after the signal type changes.
        /// </summary>
        internal bool IsPinkNoiseMeasureInFlight() =>
            IsMeasuring && (IsPinkNoiseSignalType(SelectedSignalType) || _pinkPlaybackLoopHost != null);

        public bool ShowPinkRtaCaptureModeSelector => false;

        /// <summary>
        /// Shown only for pink noise outside noise-TF operator mode and the sidebar live monitor,
        /// and only while measuring or while there is a status line left to show.
        /// </summary>
        public bool ShowPinkRtaCaptureStatusLine =>
            IsPinkNoiseSignalType(SelectedSignalType) &&
            !IsNoiseTfOperatorMode() &&
            !IsSidebarLiveRtaMonitorActive() &&
            (IsMeasuring || !string.IsNullOrWhiteSpace(PinkRtaCaptureStatusLine));

        internal PinkRtaCaptureMode ActivePinkCaptureMode => _activePinkCaptureMode;

        internal bool IsPinkInfiniteCapture => _activePinkCaptureMode == PinkRtaCaptureMode.Infinite;

        internal bool IsActivePinkInfiniteMeasure() =>
            IsMeasuring && IsPinkNoiseSignalType(SelectedSignalType) && IsPinkInfiniteCapture;

        /// <summary>
        /// Must run at measure start, before playback and status updates read
        /// _activePinkCaptureMode. A capturing wizard step forces RoomAverage20s and saves the
        /// user's selected mode only the first time (??=). Every other measure starts as Infinite,
        /// whatever mode is selected.
        /// </summary>
        internal void ResolveActivePinkCaptureModeForMeasureStart()
        {
            if (_autoEqWizardCapturingStep is not null)
            {
                _autoEqWizardRestorePinkCaptureMode ??= SelectedPinkRtaCaptureMode;
                _activePinkCaptureMode = PinkRtaCaptureMode.RoomAverage20s;
                return;
            }

            _activePinkCaptureMode = PinkRtaCaptureMode.Infinite;
        }

        internal void ApplyPinkMeasureRtaDisplayOverrides()
        {
            ApplyChartCornerTemporalAveraging();
            ResetRtaDisplaySmoothState(false);
            ZenveTecDiag.Log(
                "[RTA] pinkMeasureDisplayAvg=" + SelectedRtaChartTemporalSpeed +
                " mode=" + PinkRtaCaptureModeHelper.ToLogLabel(_activePinkCaptureMode));
        }

        /// <summary>
        /// The wizard's override seconds take precedence over the values derived from the active
        /// capture mode.
        /// </summary>
        internal double ResolvePinkMeasureWallSeconds() =>
            _autoEqWizardCaptureWallSecondsOverride
            ?? PinkRtaCaptureModeHelper.GetMeasureWallSeconds(_activePinkCaptureMode, AdvisorCorrLowThreshold);

        internal double ResolvePinkMinReadySeconds() =>
            _autoEqWizardCaptureMinReadySecondsOverride
            ?? PinkRtaCaptureModeHelper.GetMinReadySeconds(_activePinkCaptureMode);

        /// <summary>
        /// Copies the base room-EQ options field by field and replaces only MinAverageSeconds with
        /// the ready time for the active capture or wizard override.
        /// </summary>
        internal RoomEqPlanOptions BuildRoomEqPlanOptionsForCapture()
        {
            var baseOptions = BuildRoomEqPlanOptions();
            return new RoomEqPlanOptions
            {
                SmoothHalfWidthOctaves = baseOptions.SmoothHalfWidthOctaves,
                MaxBoostDb = baseOptions.MaxBoostDb,
                MaxCutDb = baseOptions.MaxCutDb,
                MaxBands = baseOptions.MaxBands,
                MinAverageSeconds = ResolvePinkMinReadySeconds(),
                MinPointCount = baseOptions.MinPointCount,
                NarrowNotchOctaves = baseOptions.NarrowNotchOctaves,
                NarrowNotchBypassDb = baseOptions.NarrowNotchBypassDb,
                SampleRate = baseOptions.SampleRate,
                HasMicCalibration = baseOptions.HasMicCalibration,
                CorrectionRangeMinHz = baseOptions.CorrectionRangeMinHz,
                CorrectionRangeMaxHz = baseOptions.CorrectionRangeMaxHz,
                LevelFitMode = baseOptions.LevelFitMode
            };
        }

        /// <summary>
        /// Does nothing unless a pink-noise measure is running. The first matching case wins: low
        /// mic with frames already captured, then Infinite, then a fixed-duration target, then
        /// Quick, then a generic line. For example, Infinite with 12.34 s and 600 frames gives
        /// "Infinite RTA average running — 12.3 s, 600 frames". The dropped-frame suffix is added
        /// only when the mic band is OK.
        /// </summary>
        internal void UpdatePinkRtaCaptureStatusLine()
        {
            if (!IsMeasuring || !IsPinkNoiseSignalType(SelectedSignalType))
                return;

            var trusted = _rtaMeasureAccumulator.TrustedSeconds;
            var frames = _rtaMeasureAccumulator.ValidFrameCount;
            var invalid = _rtaMeasureAccumulator.DroppedInvalidFrameCount;
            var targetSec = PinkRtaCaptureModeHelper.GetTargetCaptureSeconds(_activePinkCaptureMode);
            var micOk = MicLiveBand is LiveSignalBand.Good or LiveSignalBand.High;
            string line;
            if (!micOk && frames > 0)
                line = "MIC low — average paused, waiting for valid signal";
            else if (_activePinkCaptureMode == PinkRtaCaptureMode.Infinite)
                line = $"Infinite RTA average running — {trusted:0.0} s, {frames} frames";
            else if (double.IsFinite(targetSec) && PinkRtaCaptureModeHelper.HasFixedTargetDuration(_activePinkCaptureMode))
                line = $"Capturing Pink RTA average… {trusted:0.0} / {targetSec:0.0} s";
            else if (_activePinkCaptureMode == PinkRtaCaptureMode.Quick)
                line = frames > 0
                    ? $"Pink RTA quick measure… {trusted:0.0} s, {frames} frames"
                    : "Pink RTA quick measure…";
            else
                line = $"Capturing Pink RTA average… {trusted:0.0} s, {frames} frames";
            if (invalid > 0 && micOk)
                line += $" (dropped {invalid} invalid)";
            PinkRtaCaptureStatusLine = line;
            // The visibility flag depends on the status line, so bindings are told it may have
            // changed.
            OnPropertyChanged(nameof(ShowPinkRtaCaptureStatusLine));
        }

        internal void LogPinkRoomEqAccumulatorSession()
        {
            ZenveTecDiag.Log(
                $"[RoomEQ] averageMode={PinkRtaCaptureModeHelper.ToLogLabel(_activePinkCaptureMode)} " +
                $"trustedSeconds={_rtaMeasureAccumulator.TrustedSeconds:0.##} " +
                $"frames={_rtaMeasureAccumulator.ValidFrameCount} " +
                $"invalidFrames={_rtaMeasureAccumulator.DroppedInvalidFrameCount}");
        }

        /// <summary>
        /// The host is set to null after stopping, so the next StartPinkPlaybackLoopIfNeeded
        /// creates a fresh one.
        /// </summary>
        private void StopPinkPlaybackLoop()
        {
            _pinkPlaybackLoopHost?.Stop();
            _pinkPlaybackLoopHost = null;
        }

        /// <summary>
        /// The loop is stopped before the playback queue is cleared, so it is no longer feeding the
        /// engine at that point. A failure to clear the queue is swallowed so playback still gets
        /// stopped.
        /// </summary>
        private void StopPinkNoisePlaybackOnly()
        {
            LogNoiseGeneratorStopped();
            LogAsioLifecycle("pink_playback_stop begin");
            StopPinkPlaybackLoop();
            try { _audioEngine.ClearPlaybackQueue(); } catch { /* ignore */ }
            TryStopPlaybackSafe();
            LogAsioLifecycle("pink_playback_stop end");
        }

        private void StartPinkPlaybackLoopIfNeeded(
            int sampleRate,
            int channels,
            PinkNoiseGeneratorOptions options,
            PinkNoiseMode mode,
            int alreadyEnqueuedFrames)
        {
            // Quick runs without a playback loop and plays only what was already enqueued.
            if (_activePinkCaptureMode == PinkRtaCaptureMode.Quick)
                return;

            var format = _audioEngine.PlaybackWaveFormat;
            if (format == null)
                return;

            // Infinite (or noise-TF) runs use a loop rate clamped to 16–96 kHz and 2800-frame
            // chunks. Other modes use half the rate, clamped to 8–48 kHz, with 1400-frame chunks.
            // At 48000 Hz that gives 48000/2800 or 24000/1400.
            var infinite = IsNoiseTfOperatorMode()
                || _activePinkCaptureMode == PinkRtaCaptureMode.Infinite;
            var loopSampleRate = infinite ? Math.Clamp(sampleRate, 16000, 96000) : Math.Clamp(sampleRate / 2, 8000, 48_000);
            var chunkFrames = infinite ? 2800 : 1400;
            // The loop continues from the frames already enqueued. With offset 0 and 96000 frames
            // queued, the first loop chunk starts at sample 96000, so the periodic sequence does
            // not restart.
            var loopOffset = options.PeriodicStartOffset + Math.Max(0, alreadyEnqueuedFrames);

            // An existing host is reused; only a null host is replaced.
            _pinkPlaybackLoopHost ??= new PinkNoisePlaybackLoopHost();
            _pinkPlaybackLoopHost.StartLoop(
                _audioEngine,
                format,
                frameCount =>
                {
                    // Each callback copies the options with the current offset. The captured
                    // loopOffset advances by frameCount after each chunk, so chunks of 2800 start
                    // at 96000, 98800 and so on. The generator gets the original sampleRate, not
                    // loopSampleRate.
                    var loopOptions = new PinkNoiseGeneratorOptions
                    {
                        OptionalSeed = options.OptionalSeed,
                        PeriodicStartOffset = loopOffset,
                        TargetRmsDbfs = options.TargetRmsDbfs,
                        PeakCeilingDbfs = options.PeakCeilingDbfs,
                        UseRmsNormalize = options.UseRmsNormalize,
                        UsePeakCeiling = options.UsePeakCeiling,
                        CycleLengthSamples = options.CycleLengthSamples
                    };
                    var samples = _signalGenerator.GeneratePinkNoise(frameCount, channels, sampleRate, loopOptions, mode, out _);
                    loopOffset += frameCount;
                    return samples;
                },
                loopSampleRate,
                chunkFrames,
                pollDelayMs: 25);
        }

        internal bool PinkRtaLiveChartPlotted => _pinkRtaLiveChartPlotted;

        /// <summary>
        /// Clears the per-session chart and log flags. Resetting the logged session to 0 lets the
        /// next capture-start log fire for any non-zero session id.
        /// </summary>
        internal void ResetPinkRtaChartPaintSession()
        {
            _pinkRtaFirstFramePlotted = false;
            _pinkRtaLiveChartPlotted = false;
            _pinkRtaSessionLineFallback = false;
            _pinkRtaForceLineInBarsModeLogged = false;
            _pinkRtaForceAxisLogged = false;
            _pinkRtaCaptureStartLoggedSession = 0;
            _pinkRtaLastDiagLogTicks = 0;
            _pinkRtaDiagLogKey = null;
        }

        /// <summary>
        /// Logs at most once per session id, which is read with Volatile.Read and cast to int
        /// before it is compared with the last logged session.
        /// </summary>
        internal void LogPinkRtaCaptureStartOnce()
        {
            var session = (int)Volatile.Read(ref _rtaSessionId);
            if (session == _pinkRtaCaptureStartLoggedSession)
                return;
            _pinkRtaCaptureStartLoggedSession = session;
            ZenveTecDiag.Log(
                $"[PinkRTA] capture_start mode={PinkRtaCaptureModeHelper.ToLogLabel(_activePinkCaptureMode)} " +
                $"displayStyle={RtaChartDisplayStyleHelper.ToUiLabel(SelectedRtaChartDisplayStyle)} " +
                $"resolution={RtaDisplayResolutionHelper.ToLogLabel(SelectedRtaDisplayResolution)} " +
                $"lineMode={RtaDisplayLineModeHelper.ToLogLabel(SelectedRtaDisplayLineMode)} " +
                $"liveSource={SelectedRtaLiveSourceId}");
        }

        /// <summary>
        /// Goes through the shared 500 ms throttle, as do the accumulator and stale-skip logs
        /// below, so per-frame calls do not flood the log.
        /// </summary>
        internal void LogPinkRtaFftOkThrottled(int binCount, double minDb, double maxDb, LiveSignalBand micBand, long sequence)
        {
            LogPinkRtaDiag500ms(
                $"[PinkRTA] fft_ok bins={binCount} minDb={minDb:0.##} maxDb={maxDb:0.##} " +
                $"micBand={RtaDisplaySignalGateHelper.ToLogMicState(micBand)} sequence={sequence}");
        }

        internal void LogPinkRtaAccumulatorPushThrottled(int frameCount, double trustedSec)
        {
            LogPinkRtaDiag500ms(
                $"[PinkRTA] accumulator frame={frameCount} trustedSec={trustedSec:0.##}");
        }

        /// <summary>
        /// Suppresses repeats of the same session and reason. Because only the last key is kept,
        /// reason A logs again after a different reason B has been logged.
        /// </summary>
        internal void LogPinkRtaChartPaintSkipOnce(string reason, string? detail = null)
        {
            var session = Volatile.Read(ref _rtaSessionId);
            var key = $"{session}|skip|{reason}";
            if (string.Equals(_pinkRtaDiagLogKey, key, StringComparison.Ordinal))
                return;
            _pinkRtaDiagLogKey = key;
            ZenveTecDiag.Log(string.IsNullOrWhiteSpace(detail)
                ? $"[PinkRTA] chart_paint skip reason={reason}"
                : $"[PinkRTA] chart_paint skip reason={reason} {detail}");
        }

        /// <summary>
        /// A null plot counts as empty. Otherwise the chart is empty only when the measured series
        /// has no points and there are no RTA bar annotations.
        /// </summary>
        internal bool IsPinkRtaChartCurrentlyEmpty()
        {
            if (AnalysisPlot == null)
                return true;
            return !AnalysisPlotFactory.MeasuredMagnitudeSeriesHasPoints(AnalysisPlot)
                   && AnalysisPlotFactory.CountRtaBarAnnotations(AnalysisPlot) == 0;
        }

        internal bool HasPinkRtaAccumulatorFrames()
        {
            return _rtaMeasureAccumulator.ValidFrameCount > 0;
        }

        /// <summary>
        /// During an active pink measure, stale-sequence skipping is bypassed when the chart is
        /// empty, or when frames exist but no live chart has been plotted yet, so the first frames
        /// still reach the chart.
        /// </summary>
        internal bool ShouldBypassPinkRtaStaleSequenceSkip()
        {
            if (!IsPinkNoiseMeasureActive())
                return false;
            if (IsPinkRtaChartCurrentlyEmpty())
                return true;
            if (HasPinkRtaAccumulatorFrames() && !_pinkRtaLiveChartPlotted)
                return true;
            return false;
        }

        internal void LogPinkRtaStaleSkipAllowed(long sequence)
        {
            LogPinkRtaDiag500ms(
                $"[PinkRTA] stale_skip_allowed plotted=true sequence={sequence}");
        }

        internal void LogPinkRtaStaleSkipBypassed(string reason)
        {
            LogPinkRtaDiag500ms(
                "[PinkRTA] stale_skip_bypassed reason=" + reason);
        }

        /// <summary>
        /// Forces a hard draw during an active pink measure when the mic band is Good or High, or
        /// when the accumulator already has valid frames.
        /// </summary>
        internal bool ShouldForcePinkRtaHardDrawNow()
        {
            return IsPinkNoiseMeasureActive()
                   && (MicLiveBand is LiveSignalBand.Good or LiveSignalBand.High
                       || HasPinkRtaAccumulatorFrames());
        }

        /// <summary>
        /// Live FFT frames use the same hard-draw path as finalize, tagged with the reason LiveFft.
        /// </summary>
        internal bool TryPaintLivePinkRtaChart(
            double[] chartFreqsSnapshot,
            double[]? chartMagsSnapshot,
            double[]? chartCohSnapshot,
            double splOffsetSnap,
            long analyzerMs)
        {
            return HardDrawPinkRtaChart(
                chartFreqsSnapshot,
                chartMagsSnapshot,
                chartCohSnapshot,
                splOffsetSnap,
                analyzerMs,
                reason: "LiveFft");
        }
    }
}
