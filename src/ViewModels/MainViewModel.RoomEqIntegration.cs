/*
 * Runs the repeat-sweep diagnostics and the Room EQ workflow for the main view model. Before a
 * sweep, the playback and capture queues are emptied. Begin and end lines are then logged, and the
 * wideband median of each successful pass is kept so the next pass can log gain drift. The Room EQ
 * commands form a chain over shared fields. A pink-noise capture is armed and finalized,
 * SaveRoomAverage stores _roomEqMeasurement, LoadRoomEqTarget builds _roomEqTarget on that grid,
 * and SuggestRoomEqPeqAsync fits _roomEqPlan. Export, verify, snapshots and chart overlays then
 * read those fields, and saving a new average clears the plan.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Models.RoomEq;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.RoomEq;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Orchestration;
using MineLix.Services.Ui;

namespace MineLix.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Resets everything that could leak audio from a previous pass into the next sweep. It
        /// releases the magnitude lock, stops the check tone, and empties the engine playback
        /// queue, the sweep capture buffer and the engine capture queue. The phase label only tags
        /// the log line.
        /// </summary>
        private void PrepareCleanSweepMeasureState(string phase)
        {
            ClearSweepMagnitudeLock();
            StopBetaIoCheckToneInternal();
            // Sizes are read before clearing, so the log line shows how much leftover audio was
            // dropped next to the sizes after clearing.
            long playbackQueuedBefore = _audioEngine.PlaybackQueuedBytes;
            int captureBufferedBefore = GetSweepCaptureBufferedFloatCount();

            _audioEngine.ClearPlaybackQueue();
            // The sweep capture buffer is guarded by _sweepCaptureLock, so clearing it takes the
            // same lock as any other code that touches it.
            lock (_sweepCaptureLock)
            {
                _sweepCaptureBuffer.Clear();
            }

            _audioEngine.CaptureSampleQueue.Clear();

            DiagnosticLog.Measure(
                $"[REPEAT-SWEEP] prepare phase={phase} playbackQueueBefore={playbackQueuedBefore} captureBufferBefore={captureBufferedBefore} " +
                $"playbackQueueAfter={_audioEngine.PlaybackQueuedBytes} captureBufferAfter={GetSweepCaptureBufferedFloatCount()}");
        }

        /// <summary>
        /// Ties this pass to the current measure-run session and bumps the pass counter, so several
        /// sweeps in one run are numbered 1, 2, 3 and so on. Nothing in this method resets the
        /// counter.
        /// </summary>
        private void LogRepeatSweepBegin()
        {
            _repeatSweepRunId = _measureRunSessionId;
            _repeatSweepPassIndex++;

            string routingFingerprint = BuildBetaIoCheckRoutingFingerprint();
            // Computes whether the check-before-sweep gate would pass for the current routing
            // compared with the stored fingerprint. Here the result is only logged, not enforced.
            bool fingerprintMatch = BetaIoCheckGateHelper.IsMeasureAllowed(
                BetaIoCheckGateHelper.RequiresCheckBeforeSweep(SelectedSignalType),
                _betaIoCheckState,
                _betaIoCheckRoutingFingerprint,
                routingFingerprint);

            DiagnosticLog.Measure($"[REPEAT-SWEEP] begin runId={_repeatSweepRunId} passIndex={_repeatSweepPassIndex}");
            DiagnosticLog.Measure($"[REPEAT-SWEEP] mode={SelectedAnalysisModeItem?.DisplayName ?? "—"} signal={SelectedSignalType ?? "—"} " +
                $"backend={SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString()} driver={SelectedAsioDriverName ?? "—"}");
            DiagnosticLog.Measure($"[REPEAT-SWEEP] routing=\"{BuildBetaIoRoutingLogText()}\"");
            DiagnosticLog.Measure($"[REPEAT-SWEEP] checkIoState={_betaIoCheckState} fingerprintMatch={fingerprintMatch.ToString().ToLowerInvariant()}");
            // The level and length helpers each generate a full sweep buffer just to measure it,
            // so this logging step costs one or two sweep generations.
            DiagnosticLog.Measure($"[REPEAT-SWEEP] sampleRate={_measureCaptureSampleRate} bufferSize={ResolveRepeatSweepBufferSizeLog()}");
            DiagnosticLog.Measure($"[REPEAT-SWEEP] sweepGenerator={ResolveRepeatSweepGeneratorLog()} sweepLevelDbfs={ResolveRepeatSweepLevelDbfsLog()} " +
                $"sweepLengthSamples={ResolveRepeatSweepLengthSamplesLog()}");
            DiagnosticLog.Measure($"[REPEAT-SWEEP] playbackQueueBefore={_audioEngine.PlaybackQueuedBytes} captureBufferBefore={GetSweepCaptureBufferedFloatCount()}");
            // RTA averaging counts as active during either a pink-noise measurement or operator
            // live RTA mode.
            DiagnosticLog.Measure($"[REPEAT-SWEEP] rtaAveragingActive={(IsPinkNoiseMeasureActive() || IsOperatorLiveRtaMode())} " +
                $"finePhasePreviewActive={HasActiveFinePreview} virtualDelayActive={IsSubAlignVirtualDelayActive()}");
        }

        /// <summary>
        /// Builds a result snapshot from the sweep result plus polarity and quality hints, which
        /// fall back to a dash when absent. It logs each formatted line, then a gain-drift line
        /// that compares the previous pass's 80–12000 Hz median with this one.
        /// </summary>
        private void LogRepeatSweepEnd(SweepMeasurementResult? result, bool success)
        {
            string polarityHint = _lastMeasuredPolarityReport?.Kind.ToString() ?? "—";
            string qualityKind = _lastMeasurementQualitySnapshot?.Kind.ToString() ?? "—";
            string qualitySummary = _lastMeasurementQualitySnapshot?.SummaryLine ?? "—";

            RepeatSweepDiagnosticsService.RepeatSweepResultSnapshot snapshot =
                RepeatSweepDiagnosticsService.BuildResultSnapshot(
                    result,
                    polarityHint,
                    qualityKind,
                    qualitySummary);

            foreach (string resultLine in snapshot.FormatEndLines().Split(Environment.NewLine))
            {
                DiagnosticLog.Measure(resultLine);
            }

            // The drift line is written before the stored median is updated, so it always compares
            // against the previous successful pass.
            DiagnosticLog.Measure(RepeatSweepDiagnosticsService.FormatGainDriftLine(
                _repeatSweepLastWidebandMedianDb,
                snapshot.TfMedianDb80To12000));

            // Only a successful pass with a result becomes the new drift baseline, so a failed
            // pass cannot skew the next comparison.
            if (success && result != null)
            {
                _repeatSweepLastWidebandMedianDb = snapshot.TfMedianDb80To12000;
            }

            DiagnosticLog.Measure($"[REPEAT-SWEEP] end runId={_repeatSweepRunId}");
        }

        /// <summary>
        /// The buffer size is only known for the ASIO engine when it reports a value; every other
        /// case logs a dash.
        /// </summary>
        private string ResolveRepeatSweepBufferSizeLog()
        {
            if (_audioEngine is AsioDuplexAudioEngine asioEngine &&
                asioEngine.AsioBufferSizeSamples is int buffer)
                return buffer.ToString(CultureInfo.InvariantCulture);

            return "—";
        }

        /// <summary>
        /// A signal type of "Sweep" (any casing) is logged as a log sweep with its quality setting;
        /// other types are logged by name, or as a dash when null.
        /// </summary>
        private string ResolveRepeatSweepGeneratorLog()
        {
            if (string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
                return $"logSweep quality={SelectedSweepQuality}";

            return SelectedSignalType ?? "—";
        }

        /// <summary>
        /// Reports the sweep level in dBFS as 20·log10 of the peak absolute sample. For example, a
        /// peak of 0.5 gives about −6.02, which formats as "-6". A missing format, an empty buffer,
        /// a zero peak or any exception gives a dash.
        /// </summary>
        private string ResolveRepeatSweepLevelDbfsLog()
        {
            try
            {
                if (_audioEngine.PlaybackWaveFormat == null)
                    return "—";

                float[] buffer = GenerateMeasureSweepInterleaved();
                if (buffer.Length == 0)
                    return "—";

                float peak = 0f;
                for (int i = 0; i < buffer.Length; i++)
                {
                    float value = Math.Abs(buffer[i]);
                    if (value > peak)
                        peak = value;
                }

                return peak > 0f
                    ? (20d * Math.Log10(peak)).ToString("0.#", CultureInfo.InvariantCulture)
                    : "—";
            }
            catch
            {
                return "—";
            }
        }

        /// <summary>
        /// Reports the sweep length in frames, which is the interleaved sample count divided by the
        /// channel count (at least 1). For example, 96000 floats in stereo gives 48000. A missing
        /// format or any exception gives "0".
        /// </summary>
        private string ResolveRepeatSweepLengthSamplesLog()
        {
            try
            {
                var waveFormat = _audioEngine.PlaybackWaveFormat;
                if (waveFormat == null)
                    return "0";

                int channels = Math.Max(1, waveFormat.Channels);
                return (GenerateMeasureSweepInterleaved().Length / channels).ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return "0";
            }
        }

        /// <summary>
        /// True only when a sub-align result exists and reports the virtual delay as applied; a
        /// null result gives false.
        /// </summary>
        private bool IsSubAlignVirtualDelayActive()
        {
            return _subAlignAnalysisResult?.VirtualDelayApplied == true;
        }

        public bool HasRoomEqMeasurement => _roomEqMeasurement != null;
        /// <summary>
        /// Saving needs either a ready room average or a finalized pink capture, and the current
        /// mic band must also pass the pink-capture readiness check.
        /// </summary>
        public bool CanSaveRoomAverage =>
            (RoomAverageReady || _roomEqPinkCaptureReady) &&
            IsRoomEqPinkCaptureReady(MicLiveBand, out _);

        public bool CanLoadRoomEqTarget => false;
        public bool CanSuggestRoomEqPeq => false;
        public bool CanExportRoomEqDsp => false;
        public bool CanPreviewRoomEq => false;

        /// <summary>
        /// Options for PEQ fitting. MaxBands is clamped to 1..12, so a UI value of 20 becomes 12
        /// and 0 becomes 1, and averages shorter than 2 seconds are rejected by the minimum.
        /// </summary>
        private RoomEqPlanOptions BuildRoomEqPlanOptions()
        {
            return new RoomEqPlanOptions
            {
                MaxBoostDb = ParseUiMaxBoost(MaxBoostDb),
                MaxCutDb = ParseUiMaxCut(MaxCutDb),
                MaxBands = Math.Clamp(ParseUiMaxBands(MaxBands), 1, 12),
                SampleRate = ResolveSampleRateForEq(),
                HasMicCalibration = IsMicCalibrationLoaded,
                MinAverageSeconds = 2.0
            };
        }

        /// <summary>
        /// Switches the signal to pink noise and arms the capture so that OnRoomEqPinkFinalize
        /// accepts the next pink result. A measurement starts only if none is running and
        /// CanMeasure allows it; otherwise the capture is just armed.
        /// </summary>
        [RelayCommand]
        private async Task CaptureRoomNoiseAsync()
        {
            if (!string.Equals(SelectedSignalType, "Pink noise", StringComparison.OrdinalIgnoreCase))
                SelectedSignalType = "Pink noise";

            _roomEqCaptureArmed = true;
            string modeLabel = PinkRtaCaptureModeHelper.ToUiLabel(SelectedPinkRtaCaptureMode);
            RoomEqStatusMessage = $"Room EQ — capture armed (" + modeLabel + "). Run pink noise measure…";
            ZenveTecDiag.Log($"[RoomEQ] capture_ready armed=1 mode={PinkRtaCaptureModeHelper.ToLogLabel(SelectedPinkRtaCaptureMode)}");

            if (!IsMeasuring && CanMeasure())
                await MeasureCommand.ExecuteAsync(null);
        }

        [RelayCommand(CanExecute = nameof(CanSaveRoomAverage))]
        private void SaveRoomAverage()
        {
            // Reads the pink spectrum. fromAccumulator tells whether it is the averaged
            // accumulator or the last-frame fallback, and the two sources are validated
            // differently below.
            if (!TryGetRoomEqPinkCaptureSpectrum(
                    out double[] freq,
                    out double[] measured,
                    out int frameCount,
                    out double averageSeconds,
                    out bool fromAccumulator))
            {
                RoomEqStatusMessage = RoomEqNotReadyExtendedMessage;
                return;
            }

            RoomEqPlanOptions planOptions = BuildRoomEqPlanOptionsForCapture();
            string? reason;
            // The accumulator is checked by frame count, duration and point count, while the
            // fallback frame is checked by its measured values. Either failure shows the reason
            // and logs it with a save_ prefix.
            if (fromAccumulator)
            {
                LogPinkRoomEqAccumulatorSession();
                if (!RoomEqCaptureValidator.TryValidatePinkRtaAccumulator(
                        frameCount,
                        averageSeconds,
                        freq.Length,
                        MicLiveBand,
                        planOptions,
                        out reason))
                {
                    RoomEqStatusMessage = reason ?? RoomEqNotReadyExtendedMessage;
                    ZenveTecDiag.Log($"[RoomEQ] export_blocked reason=save_{reason}");
                    return;
                }
            }
            else if (!RoomEqCaptureValidator.TryValidatePinkRtaCapture(
                         measured,
                         MicLiveBand,
                         averageSeconds,
                         planOptions,
                         out reason))
            {
                RoomEqStatusMessage = reason ?? RoomEqNotReadyExtendedMessage;
                ZenveTecDiag.Log($"[RoomEQ] export_blocked reason=save_{reason}");
                return;
            }

            // Smoothing width comes from the capture plan options; the unsmoothed values are also
            // kept in the measurement.
            double[] smoothed = MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(
                freq,
                measured,
                planOptions.SmoothHalfWidthOctaves);
            RoomEqMicLevelStatus micStatus = RoomEqCaptureValidator.MapMicLevel(MicLiveBand);
            // The frequency and level arrays are cloned, so later changes to the source arrays do
            // not alter the saved measurement.
            _roomEqMeasurement = new RoomEqMeasurement
            {
                Name = $"Room Average {DateTime.Now:HH:mm}",
                SourceKind = RoomEqSourceKind.PinkNoiseRtaAverage,
                FrequenciesHz = (double[])freq.Clone(),
                MeasuredDb = (double[])measured.Clone(),
                SmoothedDb = smoothed,
                AverageSeconds = averageSeconds,
                MicLevelStatus = micStatus,
                IsTrustedForEq = micStatus is RoomEqMicLevelStatus.Good or RoomEqMicLevelStatus.High,
                CaptureResolution = SelectedRtaDisplayResolution,
                BandPowerMode = RtaBandPowerMode.ToString(),
                AccumulatorInput = fromAccumulator
                    ? "UnsmoothedRawFftPower"
                    : "LastFrameFallback",
                AccumulatorFrameCount = frameCount
            };

            // A new average invalidates any plan fitted to the old one. Clearing the pink-ready
            // flag means this capture no longer counts toward CanSaveRoomAverage, and the RTA
            // trust fields are set to reflect the saved average.
            _roomEqPlan = null;
            _roomEqPinkCaptureReady = false;
            LastRtaMeasurementValid = true;
            _lastRtaMeasurementUntrusted = false;
            LastRtaAverageSeconds = averageSeconds;
            LastRtaAverageFrameCount = frameCount;
            ZenveTecDiag.Log("[RoomEQ] trustSource=RtaAverage");
            ZenveTecDiag.Log(
                $"[RoomEQ] roomAverageResolution={RtaDisplayResolutionHelper.ToLogLabel(_roomEqMeasurement.CaptureResolution)} " +
                $"bandPowerMode={_roomEqMeasurement.BandPowerMode} frames={frameCount} seconds={averageSeconds:0.##}");

            RoomEqStatusMessage = AppendRoomEqResolutionMismatchWarning(
                $"Room average saved — {_roomEqMeasurement.PointCount} points, {_roomEqMeasurement.AverageSeconds:0.0}s ({frameCount} RTA frames).");
            ZenveTecDiag.Log(
                fromAccumulator
                    ? $"[RoomEQ] averageSource=RtaAccumulator accumulatorInput=UnsmoothedRawFftPower resolution={CurrentRtaResolutionLogLabel} points={_roomEqMeasurement.PointCount} avg_seconds={averageSeconds:0.##} frames={frameCount}"
                    : $"[RoomEQ] saved room average source=LastFrameFallback resolution={CurrentRtaResolutionLogLabel} points={_roomEqMeasurement.PointCount} avg_seconds={averageSeconds:0.##}");
            // The accumulator is reset after saving, so the next average starts from zero frames.
            ResetRtaMeasureAccumulator("saved");
            LogMeasurementTrustState();
            RefreshRoomEqChartOverlays();
            NotifyRoomEqCommandsChanged();
        }

        /// <summary>
        /// Builds the target curve only once both a saved room average and a target preset exist,
        /// and reports which one is missing otherwise.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanLoadRoomEqTarget))]
        private void LoadRoomEqTarget()
        {
            if (_roomEqMeasurement == null)
            {
                RoomEqStatusMessage = "Load target — save a room average first.";
                return;
            }

            if (SelectedTargetPreset == null)
            {
                RoomEqStatusMessage = "Select a target curve preset first.";
                return;
            }

            // The target is sampled on the room average's own frequency grid, with tilt, bass
            // shelf and treble shelf all at 0 dB.
            _roomEqTarget = RoomEqTargetCurveBuilder.FromPreset(
                _targetCurveService,
                SelectedTargetPreset.Preset,
                SelectedTargetPreset.DisplayName,
                _roomEqMeasurement.FrequenciesHz,
                tiltDbPerOctave: 0d,
                bassShelfDb: 0d,
                trebleShelfDb: 0d);

            // Logs that the target uses the room average's grid and resolution, which the PEQ fit
            // later relies on.
            ZenveTecDiag.Log(
                $"[RoomEQ] targetGrid=MatchedRoomAverageGrid points={_roomEqMeasurement.PointCount} " +
                $"resolution={RtaDisplayResolutionHelper.ToLogLabel(_roomEqMeasurement.CaptureResolution)}");
            RoomEqStatusMessage = AppendRoomEqResolutionMismatchWarning(
                $"Target loaded — {_roomEqTarget.Name}.");
            RefreshRoomEqChartOverlays();
            NotifyRoomEqCommandsChanged();
        }

        [RelayCommand(CanExecute = nameof(CanSuggestRoomEqPeq))]
        private async Task SuggestRoomEqPeqAsync()
        {
            bool rtaUntrusted = _lastRtaMeasurementUntrusted;
            bool lastRtaValid = LastRtaMeasurementValid;
            bool roomAverageReady = RoomAverageReady;
            // The gate takes RTA trust, the room average, the measurement's trust flag, target
            // presence and mic level, and returns a reason code or null.
            string? blockReason = MeasurementTrustGateHelper.GetRoomEqPeqBlockReason(
                rtaUntrusted,
                lastRtaValid,
                roomAverageReady,
                _roomEqMeasurement?.IsTrustedForEq == true,
                _roomEqTarget != null,
                MicLiveBand);

            if (blockReason != null)
            {
                LogRoomEqSuggestBlocked(blockReason);
                // Known reason codes map to user messages; any other code is shown as it stands.
                RoomEqStatusMessage = blockReason switch
                {
                    "no_target" => "Suggest PEQ — load a target curve first.",
                    "no_room_average" => "Suggest PEQ — save a room average first.",
                    "rta_session_untrusted" or "rta_not_ready" => RoomEqNotReadyExtendedMessage,
                    "mic_no_signal" or "mic_low" or "mic_clip" =>
                        "Suggest PEQ blocked — MIC level low, missing, or clipping.",
                    _ => $"Suggest PEQ blocked — {blockReason}."
                };
                return;
            }

            // Still guards the fields directly, in case the gate returns null while the
            // measurement or target is missing.
            if (_roomEqMeasurement == null || _roomEqTarget == null)
            {
                RoomEqStatusMessage = "Suggest PEQ — need room average and target.";
                return;
            }

            RoomEqPlanOptions options = BuildRoomEqPlanOptions();
            RoomEqMeasurement measurement = _roomEqMeasurement;
            // The target is always aligned to the measurement grid for fitting. The stored target
            // is replaced only when the grids differ, so later overlays and exports use the
            // aligned curve.
            RoomEqTargetCurve target = RoomEqTargetGridHelper.AlignToMeasurementGrid(_roomEqTarget, measurement.FrequenciesHz);
            if (!RoomEqTargetGridHelper.GridsMatch(_roomEqTarget.FrequenciesHz, measurement.FrequenciesHz))
            {
                _roomEqTarget = target;
            }
            LogRoomEqTargetGrid(measurement, target);
            RoomEqStatusMessage = "Room EQ — fitting PEQ bands…";

            try
            {
                // Fitting runs on the thread pool with the locals captured above, so fields
                // changed meanwhile do not affect this fit. ConfigureAwait(true) resumes on the
                // calling context before fields and overlays are updated.
                RoomEqPlan plan = await Task.Run(() =>
                        _roomEqPlanBuilder.Build(measurement, target, options))
                    .ConfigureAwait(true);

                _roomEqPlan = plan;

                LogRoomEqPlanFit(plan, measurement, options);
                // The trim is formatted with "0", so for example −3.6 dB is shown as −4.
                RoomEqStatusMessage = AppendRoomEqResolutionMismatchWarning(
                    plan.Bands.Count > 0
                        ? $"Room EQ — {plan.Bands.Count} PEQ bands, trim {plan.RecommendedTrimDb:0} dB."
                        : "Room EQ — no PEQ bands fit (try re-measuring or another target).");
                ZenveTecDiag.Log(
                    $"[RoomEQ] suggest_peq bands={plan.Bands.Count} correctionSource={plan.CorrectionSource} " +
                    $"max_boost={plan.MaxPositiveBoostDb:0.##} max_cut={plan.MaxNegativeCutDb:0.##} trim={plan.RecommendedTrimDb:0.##}");
                RefreshRoomEqChartOverlays();
                NotifyRoomEqCommandsChanged();
            }
            catch (Exception ex)
            {
                RoomEqStatusMessage = "Room EQ suggest failed: " + ShortError(ex);
            }
        }

        [RelayCommand(CanExecute = nameof(CanPreviewRoomEq))]
        private void PreviewRoomEq()
        {
            RefreshRoomEqChartOverlays(showToast: true);
            RoomEqStatusMessage = "Room EQ preview — overlays updated on chart.";
        }

        [RelayCommand(CanExecute = nameof(CanExportRoomEqDsp))]
        private async Task ExportRoomEqDspAsync()
        {
            // The gate checks the measurement, target and plan, and passes true for the mic only
            // when its band is Good or High.
            string? blocked = RoomEqExportGate.GetExportBlockedReason(
                _roomEqMeasurement,
                _roomEqTarget,
                _roomEqPlan,
                MicLiveBand is LiveSignalBand.Good or LiveSignalBand.High);
            if (blocked != null)
            {
                RoomEqStatusMessage = $"Export blocked — {blocked}.";
                ZenveTecDiag.Log($"[RoomEQ] export_blocked reason={blocked}");
                PushToast(RoomEqStatusMessage);
                return;
            }

            // The three filters, in order, are Galbevel CSV, FIR Designer text and generic CSV,
            // and FilterIndex is 1-based.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Galbevel DSP PEQ CSV (*.csv)|*.csv|FIR Designer PEQ (*.txt)|*.txt|Generic PEQ CSV (*.csv)|*.csv",
                DefaultExt = ".csv",
                FileName = ExportCoordinator.SafeExportFileStem(SessionName) + "_room_eq.csv",
                AddExtension = true
            };

            if (dlg.ShowDialog() != true)
                return;

            string ext = Path.GetExtension(dlg.FileName);
            // A .txt extension wins over the chosen filter. Otherwise filter 3 (1-based) selects
            // generic CSV and every other choice gives Galbevel CSV. For example, filter 3 with a
            // name ending in .txt still writes the FIR Designer text.
            RoomEqExportFormat format = string.Equals(ext, ".txt", StringComparison.OrdinalIgnoreCase)
                ? RoomEqExportFormat.GalbevelFirDesignerPeqTable
                : dlg.FilterIndex == 3
                    ? RoomEqExportFormat.GenericPeqCsv
                    : RoomEqExportFormat.GalbevelDspPeqCsv;

            // The target name becomes the preset title, falling back to "Room EQ" when no target
            // exists.
            string text = RoomEqExportFormatter.Format(format, _roomEqPlan!.Bands, _roomEqTarget?.Name ?? "Room EQ");
            try
            {
                // Written as UTF-8 with a byte-order mark. Write errors are reported in the status
                // message and a toast instead of being thrown.
                await File.WriteAllTextAsync(dlg.FileName, text, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true))
                    .ConfigureAwait(true);
                ZenveTecDiag.Log($"[RoomEQ] export_ready format={format}");
                RoomEqStatusMessage = "Exported Room EQ — " + Path.GetFileName(dlg.FileName);
                PushToast("Room EQ preset exported.");
            }
            catch (Exception ex)
            {
                RoomEqStatusMessage = "Export failed: " + ShortError(ex);
                PushToast(RoomEqStatusMessage);
            }
        }

        /// <summary>
        /// Only summarizes the current plan and sends it as a toast; nothing is re-measured. It
        /// shares the CanPreviewRoomEq gate.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPreviewRoomEq))]
        private void VerifyRoomEq()
        {
            if (_roomEqPlan == null || _roomEqMeasurement == null)
            {
                RoomEqStatusMessage = "Verify — no Room EQ plan.";
                return;
            }

            var plan = _roomEqPlan;
            RoomEqStatusMessage =
                $"Verify: {_roomEqMeasurement.PointCount} pts, {plan.Bands.Count} bands, " +
                $"boost max {plan.MaxPositiveBoostDb:0.0} dB, trim {plan.RecommendedTrimDb:0} dB, export={(plan.ExportReady ? "ready" : "blocked")}.";
            PushToast(RoomEqStatusMessage);
        }

        /// <summary>
        /// Stores the plan's predicted response with the measurement grid as snapshot A. It returns
        /// silently when either array is missing or empty, and clones both so a later plan cannot
        /// change the snapshot.
        /// </summary>
        [RelayCommand]
        private void SaveRoomEqSnapshotA()
        {
            if (_roomEqPlan?.PredictedDb == null || _roomEqPlan.PredictedDb.Length == 0 ||
                _roomEqMeasurement?.FrequenciesHz == null || _roomEqMeasurement.FrequenciesHz.Length == 0)
                return;

            _roomEqSnapshotAFreq = (double[])_roomEqMeasurement.FrequenciesHz.Clone();
            _roomEqSnapshotADb = (double[])_roomEqPlan.PredictedDb.Clone();
            RefreshRoomEqChartOverlays();
            PushToast("Room EQ snapshot A saved.");
        }

        /// <summary>
        /// Same as snapshot A but fills the B fields, which are drawn with the other overlay slot.
        /// </summary>
        [RelayCommand]
        private void SaveRoomEqSnapshotB()
        {
            if (_roomEqPlan?.PredictedDb == null || _roomEqPlan.PredictedDb.Length == 0 ||
                _roomEqMeasurement?.FrequenciesHz == null || _roomEqMeasurement.FrequenciesHz.Length == 0)
                return;

            _roomEqSnapshotBFreq = (double[])_roomEqMeasurement.FrequenciesHz.Clone();
            _roomEqSnapshotBDb = (double[])_roomEqPlan.PredictedDb.Clone();
            RefreshRoomEqChartOverlays();
            PushToast("Room EQ snapshot B saved.");
        }

        /// <summary>
        /// Runs when a capture was armed or the signal is pink noise. It disarms the capture and
        /// marks the pink capture ready, which CanSaveRoomAverage reads.
        /// </summary>
        internal void OnRoomEqPinkFinalize()
        {
            if (!_roomEqCaptureArmed && !IsPinkNoiseSignalType(SelectedSignalType))
                return;

            _roomEqCaptureArmed = false;
            _roomEqPinkCaptureReady = true;
            ZenveTecDiag.Log("[RoomEQ] capture_ready");
            bool ready = IsRoomEqPinkCaptureReady(MicLiveBand, out string? notReadyReason);
            string averageHint = RtaDisplayResolutionHelper.ToShortChartLabel(SelectedRtaDisplayResolution);
            // Shows success when the capture is ready. If it is not ready, an existing average
            // with an untrusted latest capture gets a message that the older average is still
            // usable; otherwise the not-ready reason is shown.
            RoomEqStatusMessage = ready
                ? AppendRoomEqResolutionMismatchWarning($"Room EQ ready — averaged Pink RTA captured ({averageHint}).")
                : (HasRoomEqMeasurement && _lastRtaMeasurementUntrusted
                    ? AppendRoomEqResolutionMismatchWarning("Latest Pink capture untrusted — previous saved room average still available.")
                    : notReadyReason);
            // The save command's CanExecute depends on the pink-ready flag just set, so it is
            // re-queried here.
            SaveRoomAverageCommand.NotifyCanExecuteChanged();
            NotifyRoomEqCommandsChanged();
        }

        /// <summary>
        /// Draws each overlay only when its data is present and non-empty. The correction and
        /// predicted curves reuse the measurement grid. Snapshots are always passed, with
        /// visibility equal to whether data exists, so an empty snapshot is hidden.
        /// </summary>
        private void RefreshRoomEqChartOverlays(bool showToast = false)
        {
            if (AnalysisPlot == null)
                return;

            if (_roomEqMeasurement is { SmoothedDb: { Length: > 0 } })
            {
                AnalysisPlotFactory.UpdateRoomAverageOverlay(
                    AnalysisPlot,
                    _roomEqMeasurement.FrequenciesHz,
                    _roomEqMeasurement.SmoothedDb,
                    true);
            }

            if (_roomEqTarget is { TargetDb: { Length: > 0 } })
            {
                AnalysisPlotFactory.UpdateTargetSpectrum(
                    AnalysisPlot,
                    _roomEqTarget.FrequenciesHz,
                    _roomEqTarget.TargetDb,
                    false);
                AnalysisPlotFactory.SetTargetReferenceSeriesVisible(AnalysisPlot, true);
            }

            if (_roomEqPlan is { CorrectionDb: { Length: > 0 } } && _roomEqMeasurement != null)
            {
                AnalysisPlotFactory.UpdateEqCorrectionOverlay(
                    AnalysisPlot,
                    _roomEqMeasurement.FrequenciesHz,
                    _roomEqPlan.CorrectionDb,
                    true);
                AnalysisPlotFactory.UpdatePredictedResponseOverlay(
                    AnalysisPlot,
                    _roomEqMeasurement.FrequenciesHz,
                    _roomEqPlan.PredictedDb,
                    true);
            }

            AnalysisPlotFactory.UpdateRoomEqSnapshotOverlay(
                AnalysisPlot,
                _roomEqSnapshotAFreq,
                _roomEqSnapshotADb,
                true,
                _roomEqSnapshotADb != null);
            AnalysisPlotFactory.UpdateRoomEqSnapshotOverlay(
                AnalysisPlot,
                _roomEqSnapshotBFreq,
                _roomEqSnapshotBDb,
                false,
                _roomEqSnapshotBDb != null);
            // Redraws the plot once after all overlay updates; the toast appears only when
            // requested, as in PreviewRoomEq.
            AnalysisPlot?.InvalidatePlot(false);

            if (showToast)
                PushToast("Room EQ chart overlays refreshed.");
        }
    }
}
