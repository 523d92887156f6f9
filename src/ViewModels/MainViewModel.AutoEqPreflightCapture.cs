/*
 * Gathers and evaluates signal preflight data for the Auto EQ wizard, and also hosts the band SPL
 * dashboard and the beta feature gates. While a preflight runs, AutoEqPreflightToneFeedLoopAsync
 * feeds a 1 kHz tone to playback. At the same time, meter and waveform ticks append mic and
 * reference RMS readings, running peaks and raw samples to lists guarded by
 * _autoEqPreflightCaptureLock. BuildAutoEqPreflightChannelMetrics later turns one channel's lists
 * into tone, level and stability metrics. The Resolve methods show the live fields during a run
 * and the stored preflight result afterwards, and the Notify methods raise the property and
 * command changes that make bindings re-read them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Spl;
using MineLix.Services.Ui;
using MineLix.Views.SafeShell;
using NAudio.Wave;
using OxyPlot;
using MineLix.Services.Diagnostics;

namespace MineLix.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// While a preflight runs, the live detection flag is shown; otherwise the stored result
        /// decides, and a missing result reads as not detected.
        /// </summary>
        private bool ResolvePreflightMicToneForDisplay()
        {
            if (_isAutoEqSignalPreflightBusy)
                return _preflightLiveMicToneDetected;
            return _autoEqWizardSnapshot.SignalPreflightResult?.MicToneDetected == true;
        }

        private bool ResolvePreflightRefToneForDisplay()
        {
            if (_isAutoEqSignalPreflightBusy)
                return _preflightLiveRefToneDetected;
            return _autoEqWizardSnapshot.SignalPreflightResult?.RefToneDetected == true;
        }

        /// <summary>
        /// Uses the same live-or-stored switch as the tone flags; without a stored result the score
        /// falls back to 0.
        /// </summary>
        private double ResolvePreflightMicStabilityForDisplay()
        {
            if (_isAutoEqSignalPreflightBusy)
                return _preflightLiveMicStability;
            return _autoEqWizardSnapshot.SignalPreflightResult?.MicToneStabilityScore ?? 0;
        }

        private double ResolvePreflightRefStabilityForDisplay()
        {
            if (_isAutoEqSignalPreflightBusy)
                return _preflightLiveRefStability;
            return _autoEqWizardSnapshot.SignalPreflightResult?.RefToneStabilityScore ?? 0;
        }

        /// <summary>
        /// During a run the live RMS, peak and tone readings are classified on the fly. Afterwards
        /// the stored channel status is mapped, and with no result yet the meter shows NotTested.
        /// The last argument is false here and true in the reference version.
        /// </summary>
        private AutoEqSignalPreflightMeterState ResolvePreflightMicMeterState()
        {
            if (_isAutoEqSignalPreflightBusy)
            {
                return AutoEqSignalPreflightLevelHelper.ClassifyLiveChannel(
                    _preflightLiveMicRmsDbFs,
                    _preflightLiveMicPeakDbFs,
                    _autoEqPreflightMicPeakAbs,
                    _preflightLiveMicToneDetected,
                    false);
            }

            var last = _autoEqWizardSnapshot.SignalPreflightResult;
            return last != null
                ? AutoEqSignalPreflightLevelHelper.MapChannelStatus(last.MicStatus)
                : AutoEqSignalPreflightMeterState.NotTested;
        }

        /// <summary>
        /// Mirrors the mic version for the reference channel and passes true as the classifier's
        /// last argument.
        /// </summary>
        private AutoEqSignalPreflightMeterState ResolvePreflightRefMeterState()
        {
            if (_isAutoEqSignalPreflightBusy)
            {
                return AutoEqSignalPreflightLevelHelper.ClassifyLiveChannel(
                    _preflightLiveRefRmsDbFs,
                    _preflightLiveRefPeakDbFs,
                    _autoEqPreflightRefPeakAbs,
                    _preflightLiveRefToneDetected,
                    true);
            }

            var last = _autoEqWizardSnapshot.SignalPreflightResult;
            return last != null
                ? AutoEqSignalPreflightLevelHelper.MapChannelStatus(last.RefStatus)
                : AutoEqSignalPreflightMeterState.NotTested;
        }

        /// <summary>
        /// Appends one RMS reading per channel and raises the running peaks. All of this happens
        /// under the capture lock, so code taking the same lock sees the lists and peak fields
        /// change together.
        /// </summary>
        private void CaptureAutoEqPreflightMeterTick()
        {
            // The shared snapshot is read once, so both channels in this tick use the same
            // reading.
            var snap = _lastLiveMeterSnapshot;
            lock (_autoEqPreflightCaptureLock)
            {
                // The UI-smoothed EMA value is preferred and the raw snapshot dBFS is the
                // fallback. A tick where neither is finite adds nothing, so the list can be
                // shorter than the number of ticks.
                if (double.IsFinite(_micDbfsEmaUi))
                    _autoEqPreflightMicRmsSamples.Add(_micDbfsEmaUi);
                else if (double.IsFinite(snap.MicDbfs))
                    _autoEqPreflightMicRmsSamples.Add(snap.MicDbfs);

                // With an internal reference there is no captured reference input, so no reference
                // readings are collected.
                if (!snap.RefInternal)
                {
                    if (double.IsFinite(_refDbfsEmaUi))
                        _autoEqPreflightRefRmsSamples.Add(_refDbfsEmaUi);
                    else if (double.IsFinite(snap.RefDbfs))
                        _autoEqPreflightRefRmsSamples.Add(snap.RefDbfs);
                }

                // Peaks only rise, and the dBFS copy is recomputed only when a new linear maximum
                // arrives. For example, with 0.5 stored, a snapshot of 0.7 replaces it and a
                // snapshot of 0.3 leaves it.
                var micPk = Math.Max(snap.MicPeak, _autoEqPreflightMicPeakAbs);
                if (micPk > _autoEqPreflightMicPeakAbs)
                {
                    _autoEqPreflightMicPeakAbs = micPk;
                    _autoEqPreflightMicPeakDbFs = AutoEqLevelTelemetryHelper.PeakLinearToDbFs(micPk);
                }

                if (!snap.RefInternal)
                {
                    var refPk = Math.Max(snap.RefPeak, _autoEqPreflightRefPeakAbs);
                    if (refPk > _autoEqPreflightRefPeakAbs)
                    {
                        _autoEqPreflightRefPeakAbs = refPk;
                        _autoEqPreflightRefPeakDbFs = AutoEqLevelTelemetryHelper.PeakLinearToDbFs(refPk);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the newest capture samples into the waveform lists, taking between 256 and 2048
        /// whole frames.
        /// </summary>
        private void CaptureAutoEqPreflightWaveformTick()
        {
            if (!_isAutoEqSignalPreflightBusy) return;
            var wf = _audioEngine.CaptureWaveFormat;
            if (wf is null) return;

            var channels = Math.Max(1, wf.Channels);
            var q = _audioEngine.CaptureSampleQueue;
            var available = q.AvailableSamples;
            // Worked example: with 2 channels and 5001 samples available, take is min(5001, 4096)
            // = 4096. With 3 channels and 800 available, take is 800, trimmed to 798 so that no
            // frame is split.
            var minTail = channels * 256;
            if (available < minTail) return;

            var take = Math.Min(available, channels * 2048);
            take = take / channels * channels;
            if (take < minTail) return;

            // The rented array may be longer than take, so only its first take elements are used.
            // It is returned in finally even when the copy comes up short.
            var buffer = System.Buffers.ArrayPool<float>.Shared.Rent(take);
            try
            {
                var copied = q.TryCopyLatest(take, buffer.AsSpan(0, take));
                // A short copy is dropped rather than used, so no partial frame reaches the
                // waveform lists.
                if (copied < take) return;
                CaptureAutoEqPreflightWaveformFromBuffer(buffer.AsSpan(0, take), channels);
            }
            finally
            {
                System.Buffers.ArrayPool<float>.Shared.Return(buffer);
            }
        }

        /// <summary>
        /// A meter-driven variant of the tick above: it records the snapshot's raw dBFS instead of
        /// the EMA, and replaces a peak only when the snapshot exceeds the stored maximum.
        /// </summary>
        private void CaptureAutoEqPreflightFromMeter(MineLix.ViewModels.MainViewModel.LiveMeterSnapshot snapshot)
        {
            lock (_autoEqPreflightCaptureLock)
            {
                if (!snapshot.RefInternal && double.IsFinite(snapshot.RefDbfs))
                    _autoEqPreflightRefRmsSamples.Add(snapshot.RefDbfs);
                if (double.IsFinite(snapshot.MicDbfs))
                    _autoEqPreflightMicRmsSamples.Add(snapshot.MicDbfs);
                if (snapshot.MicPeak > _autoEqPreflightMicPeakAbs)
                {
                    _autoEqPreflightMicPeakAbs = snapshot.MicPeak;
                    _autoEqPreflightMicPeakDbFs = AutoEqLevelTelemetryHelper.PeakLinearToDbFs(snapshot.MicPeak);
                }

                if (!snapshot.RefInternal && snapshot.RefPeak > _autoEqPreflightRefPeakAbs)
                {
                    _autoEqPreflightRefPeakAbs = snapshot.RefPeak;
                    _autoEqPreflightRefPeakDbFs = AutoEqLevelTelemetryHelper.PeakLinearToDbFs(snapshot.RefPeak);
                }
            }
        }

        /// <summary>
        /// Takes one channel for the mic, and optionally one for the reference, out of the
        /// interleaved buffer and appends them to the preflight waveform lists.
        /// </summary>
        private void CaptureAutoEqPreflightWaveformFromBuffer(ReadOnlySpan<float> interleaved, int channels)
        {
            if (!_isAutoEqSignalPreflightBusy || interleaved.IsEmpty) return;
            var ch = Math.Max(1, channels);
            // Channel indexes are clamped into range, so on a mono capture both mic and reference
            // read channel 0.
            var micIdx = IsSmaartAsioMeasurementSetup
                ? Math.Clamp(AsioMicInputChannelIndex, 0, ch - 1)
                : Math.Clamp(SweepMicInputChannelIndex, 0, ch - 1);
            // Outside the ASIO setup, a reference selection of 1 puts the reference on channel 0
            // and any other value on channel 1. A selection of 0 turns reference capture off
            // below.
            var refIdx = IsSmaartAsioMeasurementSetup
                ? Math.Clamp(AsioRefInputChannelIndex, 0, ch - 1)
                : Math.Clamp(SweepReferenceSelectionIndex == 1 ? 0 : 1, 0, ch - 1);
            var captureRef = IsSmaartAsioMeasurementSetup || SweepReferenceSelectionIndex != 0;
            lock (_autoEqPreflightCaptureLock)
            {
                // Capture stops once the mic list holds 288000 samples, which is 6 seconds at 48
                // kHz. The reference list grows in step with it, so the two stay frame-aligned.
                for (var f = 0; f < interleaved.Length / ch && _autoEqPreflightMicWaveform.Count < 288000; f++)
                {
                    var baseIdx = f * ch;
                    _autoEqPreflightMicWaveform.Add(interleaved[baseIdx + micIdx]);
                    if (captureRef)
                        _autoEqPreflightRefWaveform.Add(interleaved[baseIdx + refIdx]);
                }
            }
        }

        /// <summary>
        /// Turns one channel's collected RMS readings, waveform and peak into metrics, looking for
        /// a 1 kHz tone.
        /// </summary>
        private static AutoEqSignalPreflightChannelMetrics BuildAutoEqPreflightChannelMetrics(
            IReadOnlyList<double> rmsSamples,
            IReadOnlyList<float> waveform,
            int sampleRate,
            double peakDbFs,
            float peakAbs)
        {
            // Non-finite readings are skipped and an empty set averages to negative infinity; for
            // example, -20, NaN and -22 give -21.
            var rmsAvg = rmsSamples
                .Where(double.IsFinite)
                .DefaultIfEmpty(double.NegativeInfinity)
                .Average();

            // The span views the list's own storage, so the list must not grow while it is being
            // analysed. Any waveform that is not a non-empty List<float> takes the RMS-only path.
            ReadOnlySpan<float> span = waveform is List<float> list && list.Count > 0
                ? System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list)
                : ReadOnlySpan<float>.Empty;

            bool toneDetected;
            bool wrongTone;
            double toneStability;

            if (!span.IsEmpty)
            {
                (toneDetected, wrongTone, toneStability) = AutoEqSignalPreflightToneAnalyzer.Analyze(
                    span,
                    sampleRate,
                    1000d,
                    rmsSamples);
            }
            else
            {
                // Without samples, a tone counts as detected when at least 3 RMS readings average
                // above -60 dBFS. Wrong-tone detection needs a waveform, so it stays false here.
                var rmsOk = rmsSamples.Count >= 3 && double.IsFinite(rmsAvg) && rmsAvg > -60d;
                var stability = AutoEqSignalPreflightToneAnalyzer.ComputeStabilityScore(rmsSamples);
                toneDetected = rmsOk;
                wrongTone = false;
                toneStability = stability;
            }

            // A second chance for waveform analysis that found no tone: if the channel averages
            // above -60 dBFS, energy at 1 kHz of at least -55 dBFS is enough to count the tone as
            // present.
            if (!toneDetected && !span.IsEmpty && double.IsFinite(rmsAvg) && rmsAvg > -60d)
            {
                var tonePowerDb = AutoEqSignalPreflightToneAnalyzer.MeasureTonePowerDbFs(
                    span,
                    sampleRate,
                    1000d);
                toneDetected = double.IsFinite(tonePowerDb)
                    && tonePowerDb >= -55d;
            }

            // The stability score reported is the one ResolveStabilityScore derives from both the
            // span and the RMS readings, whichever branch ran above.
            toneStability = AutoEqSignalPreflightToneAnalyzer.ResolveStabilityScore(
                span,
                sampleRate,
                1000d,
                rmsSamples);

            return new AutoEqSignalPreflightChannelMetrics
            {
                RmsDbFs = rmsAvg,
                PeakDbFs = peakDbFs,
                PeakAbsLinear = peakAbs,
                ToneDetected = toneDetected,
                WrongTone = wrongTone,
                ToneStabilityScore = toneStability,
                RmsSamplesDbFs = rmsSamples
            };
        }

        /// <summary>
        /// Plays a 5-second 1 kHz sine, faded at both ends, by queuing 80 ms chunks paced against a
        /// stopwatch until the tone ends or the token is cancelled. Progress is kept in
        /// _autoEqPreflightToneSampleIndex, so the loop continues from whatever value that field
        /// holds when it starts.
        /// </summary>
        private async Task AutoEqPreflightToneFeedLoopAsync(WaveFormat wf, CancellationToken token)
        {
            var sr = wf.SampleRate;
            var ch = Math.Max(1, wf.Channels);
            // At 48 kHz a chunk is 3840 frames and the whole tone is 240000 frames. The peak
            // amplitude 10^-0.6 is about 0.251, which is -12 dBFS.
            var chunkFrames = Math.Max(1, (int)(sr * 80L / 1000L));
            var totalSamples = (long)(sr * 5d);
            var peak = (float)Math.Pow(10d, -0.6);
            var mono = new float[chunkFrames];
            var phase = 0d;

            // Builds the next chunk of mono samples, shortening the last chunk to the frames left,
            // and queues it for playback on every channel.
            void WriteToneChunk()
            {
                var samplesLeft = totalSamples - _autoEqPreflightToneSampleIndex;
                if (samplesLeft <= 0)
                    return;

                var framesThisChunk = samplesLeft >= chunkFrames
                    ? chunkFrames
                    : (int)Math.Max(1L, samplesLeft);
                // Phase carries over between chunks through the captured local, so the sine stays
                // continuous across chunk boundaries.
                var phaseLocal = phase;
                for (var f = 0; f < framesThisChunk && _autoEqPreflightToneSampleIndex < totalSamples; f++)
                {
                    // Linear fade-in and fade-out over AutoEqPreflightRampMs at each end. Where
                    // both would apply, the smaller gain wins.
                    var fadeIn = _autoEqPreflightToneSampleIndex < (long)(sr * AutoEqPreflightRampMs / 1000d)
                        ? (double)_autoEqPreflightToneSampleIndex / Math.Max(1, sr * AutoEqPreflightRampMs / 1000d)
                        : 1d;
                    var fadeOut = _autoEqPreflightToneSampleIndex > totalSamples - (long)(sr * AutoEqPreflightRampMs / 1000d)
                        ? (double)(totalSamples - _autoEqPreflightToneSampleIndex) / Math.Max(1, sr * AutoEqPreflightRampMs / 1000d)
                        : 1d;
                    var amp = Math.Min(fadeIn, fadeOut);
                    phaseLocal += 2d * Math.PI * 1000d / sr;
                    if (phaseLocal > 2d * Math.PI * 1000d)
                        phaseLocal -= 2d * Math.PI * 1000d;
                    mono[f] = (float)(peak * Math.Sin(phaseLocal) * amp);
                    _autoEqPreflightToneSampleIndex++;
                }

                phase = phaseLocal;
                // The mono buffer is reused on every call, so a copy is queued rather than the
                // buffer itself.
                var chunk = mono.AsSpan(0, framesThisChunk).ToArray();
                _audioEngine.EnqueuePlayback(
                    SignalGeneratorService.InterleavedFloatToPlaybackBytes(ExpandMonoToInterleavedCal(chunk, ch), wf, out _));
            }

            try
            {
                // Eight chunks, 640 ms of tone, are queued up front so playback has a cushion
                // before pacing starts.
                const int maxPrefillChunks = 8;
                for (var prefill = 0;
                     prefill < maxPrefillChunks
                     && !token.IsCancellationRequested
                     && _autoEqPreflightToneSampleIndex < totalSamples;
                     prefill++)
                {
                    WriteToneChunk();
                }

                var sw = Stopwatch.StartNew();
                long nextChunkAtMs = 0;
                // Each pass queues one chunk and then waits for the next 80 ms mark on the
                // stopwatch. This keeps the queue roughly the prefill depth ahead of playback.
                while (!token.IsCancellationRequested && _autoEqPreflightToneSampleIndex < totalSamples)
                {
                    WriteToneChunk();
                    nextChunkAtMs += 80L;
                    // If the loop falls more than 240 ms behind schedule, the schedule is reset to
                    // now plus 80 ms rather than writing a burst of catch-up chunks.
                    var delayMs = nextChunkAtMs - sw.ElapsedMilliseconds;
                    if (delayMs > 0)
                    {
                        try
                        {
                            // A single wait is capped at 320 ms, and cancellation during a wait
                            // ends the loop.
                            await Task.Delay((int)Math.Min(delayMs, 320L), token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                    }
                    else if (delayMs < -240L)
                        nextChunkAtMs = sw.ElapsedMilliseconds + 80L;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Cancels the preflight token and ignores any exception from the cancel call, such as one
        /// from an already disposed source. Playback is stopped only if no measurement or
        /// calibration tone still needs it.
        /// </summary>
        private void StopAutoEqPreflightToneInternal()
        {
            try
            {
                _autoEqPreflightCts?.Cancel();
            }
            catch
            {
            }

            if (!IsMeasuring && !IsCalTonePlaying)
                TryStopPlaybackSafe();
        }

        /// <summary>
        /// Raises change notices for every preflight-derived property and re-queries the preflight
        /// commands' CanExecute. This lets bindings pick up the busy flag and the live or stored
        /// values behind it.
        /// </summary>
        private void NotifyAutoEqSignalPreflightUiChanged()
        {
            OnPropertyChanged(nameof(IsAutoEqSignalPreflightBusy));
            NotifyAutoEqPreflightMeterUiChanged();
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightToneLine));
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightMicPillText));
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightMicPillKind));
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightRefPillText));
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightRefPillKind));
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightLastTestLine));
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightMicRmsLine));
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightMicPeakLine));
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightRefRmsLine));
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightRefPeakLine));
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightStabilityLine));
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightFingerprintLine));
            OnPropertyChanged(nameof(AutoEqWizardSignalPreflightFailLine));
            OnPropertyChanged(nameof(ShowAutoEqWizardSignalPreflightFailLine));
            OnPropertyChanged(nameof(CanAutoEqWizardRunSignalPreflight));
            OnPropertyChanged(nameof(CanAutoEqWizardClearSignalPreflight));
            AutoEqWizardTest1kHzMicRefCommand.NotifyCanExecuteChanged();
            AutoEqWizardRetestSignalCommand.NotifyCanExecuteChanged();
            AutoEqWizardClearPreflightCommand.NotifyCanExecuteChanged();
            AutoEqWizardTogglePreflightWiringHintCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// The meter-only subset of notices, which the full notify above also raises; it suits
        /// frequent live updates.
        /// </summary>
        private void NotifyAutoEqPreflightMeterUiChanged()
        {
            OnPropertyChanged(nameof(AutoEqPreflightMicMeterLabel));
            OnPropertyChanged(nameof(AutoEqPreflightRefMeterLabel));
            OnPropertyChanged(nameof(AutoEqPreflightMicOkRangeLine));
            OnPropertyChanged(nameof(AutoEqPreflightRefOkRangeLine));
            OnPropertyChanged(nameof(AutoEqPreflightMicMeterNormalized));
            OnPropertyChanged(nameof(AutoEqPreflightRefMeterNormalized));
            OnPropertyChanged(nameof(AutoEqPreflightMicMeterState));
            OnPropertyChanged(nameof(AutoEqPreflightRefMeterState));
            OnPropertyChanged(nameof(AutoEqPreflightMicMeterDetailLine));
            OnPropertyChanged(nameof(AutoEqPreflightRefMeterDetailLine));
            OnPropertyChanged(nameof(AutoEqPreflightLiveToneLine));
            OnPropertyChanged(nameof(AutoEqPreflightLiveStabilityLine));
            OnPropertyChanged(nameof(ShowAutoEqPreflightLiveTelemetry));
        }

        public string BandSplOpenButtonText
            => Loc.T("BandSpl_OpenButton");

        /// <summary>
        /// Shows the band SPL dashboard, or brings an already visible one to the front.
        /// </summary>
        [RelayCommand]
        private void OpenBandSplDashboard()
        {
            if (_bandSplDashboardWindow is { IsVisible: true } existing)
            {
                existing.Activate();
                return;
            }

            // The view model is created once and kept, so its state survives closing and reopening
            // the window. Configure and InitializeFromSettings run again on each open.
            _bandSplDashboardViewModel ??= new BandSplDashboardViewModel();

            _bandSplDashboardViewModel.Configure(
                () =>
                {
                    // Saving is skipped while settings are being loaded, applied or suppressed, so
                    // applying saved settings does not trigger another save.
                    if (_suppressAppSettingsPersist || _mainViewModelInitializing || _applyingUserAppSettings) return;
                    SchedulePersistUserAppSettings();
                },
                () => _bandSplDashboardWindow?.Close(),
                EnsureBandSplMicMonitor);

            _bandSplDashboardViewModel.InitializeFromSettings(
                _bandSplSelectedCentersHz,
                _bandSplPresetName,
                _bandSplPeakHoldEnabled,
                _bandSplWarnThresholdDb,
                _bandSplDangerThresholdDb,
                _bandSplMeasureModeName);

            _bandSplDashboardWindow = new BandSplDashboardWindow
            {
                DataContext = _bandSplDashboardViewModel,
                Owner = Application.Current?.MainWindow
            };
            // On close, settings are read from the view model before the field is nulled. Clearing
            // the field is what stops PublishBandSplFftFrameIfOpen from forwarding frames.
            _bandSplDashboardWindow.Closed += (_, _) =>
            {
                CaptureBandSplSettingsFromDashboard();
                _bandSplDashboardWindow = null;
                if (!_suppressAppSettingsPersist && !_mainViewModelInitializing && !_applyingUserAppSettings)
                    SchedulePersistUserAppSettings();
            };
            _bandSplDashboardWindow.Show();
            EnsureBandSplMicMonitor();
            DiagnosticLog.LiveRta("band_spl_dashboard opened");
        }

        /// <summary>
        /// Makes sure the mic RTA feeding the dashboard is running. While the NoiseTf operator mode
        /// has a run or measurement in progress, it uses the underlay pipeline instead.
        /// </summary>
        private void EnsureBandSplMicMonitor()
        {
            if (SelectedMic is null)
            {
                PushToast(Loc.T("LiveRta_Toast_SelectMic"));
                return;
            }

            if (IsNoiseTfOperatorMode())
            {
                if (IsMeasuring || IsNoiseTfRunning || IsMeasureRunGateBusy)
                {
                    if (!LiveRtaMonitorRequested)
                        LiveRtaMonitorRequested = true;
                    EnsureNoiseTfRtaUnderlayPipelineActive("band_spl_dashboard");
                    return;
                }
            }

            // If the monitor was not yet requested, setting the flag is the only action here. The
            // pipeline call below runs only on a later call, once the flag is set and nothing is
            // measuring.
            if (!LiveRtaMonitorRequested)
            {
                LiveRtaMonitorRequested = true;
                return;
            }

            if (!IsMeasuring && !IsMeasureRunGateBusy)
                EnsureLiveRtaPipelineActive("band_spl_dashboard");
        }

        /// <summary>
        /// Copies the six tuple items back into the settings fields; the order must match what
        /// CaptureSettings returns.
        /// </summary>
        private void CaptureBandSplSettingsFromDashboard()
        {
            if (_bandSplDashboardViewModel is null)
                return;
            var s = _bandSplDashboardViewModel.CaptureSettings();
            _bandSplSelectedCentersHz = s.Item1;
            _bandSplPresetName = s.Item2;
            _bandSplPeakHoldEnabled = s.Item3;
            _bandSplWarnThresholdDb = s.Item4;
            _bandSplDangerThresholdDb = s.Item5;
            _bandSplMeasureModeName = s.Item6;
        }

        private void ApplyBandSplSettingsFromUserApp(UserAppSettings s)
        {
            // The centers array is cloned so the field does not share storage with the settings
            // object, and an empty or missing list becomes null. A blank preset falls back to Sub,
            // a non-finite warn threshold to 90 dB, and a blank mode to SplFast.
            _bandSplSelectedCentersHz = s.BandSplSelectedCentersHz is { Length: > 0 }
                ? (double[])s.BandSplSelectedCentersHz.Clone()
                : null;
            _bandSplPresetName = string.IsNullOrWhiteSpace(s.BandSplPresetName) ? "Sub" : s.BandSplPresetName;
            _bandSplPeakHoldEnabled = s.BandSplPeakHoldEnabled;
            _bandSplWarnThresholdDb = double.IsFinite(s.BandSplWarnThresholdDb) ? s.BandSplWarnThresholdDb : 90d;
            _bandSplDangerThresholdDb = double.IsFinite(s.BandSplDangerThresholdDb) ? s.BandSplDangerThresholdDb : AutoEqPreflightRampMs;
            _bandSplMeasureModeName = string.IsNullOrWhiteSpace(s.BandSplMeasureModeName) ? "SplFast" : s.BandSplMeasureModeName;
        }

        /// <summary>
        /// Forwards one FFT frame to the dashboard, and only while its window is open. This runs on
        /// the RTA worker thread, so the window is not asked for its visibility (a UI-thread-only
        /// read); the field is set when the window is shown and cleared when it closes.
        /// </summary>
        private void PublishBandSplFftFrameIfOpen(double[] fftFreqHz, double[] fftDb, double sampleRateHz)
        {
            if (_bandSplDashboardWindow is null || _bandSplDashboardViewModel is null)
                return;

            bool micSplOffset = MicSplCalibrationEnabled;
            var lvl = MicLiveBand;
            // A frame counts as a clean level only when the mic band is neither NoSignal nor Clip.
            bool cleanLevel = lvl != LiveSignalBand.NoSignal && lvl != LiveSignalBand.Clip;
            var peakLin = _lastLiveMeterSnapshot.MicPeak;
            // The linear peak is converted to dBFS, so 0.5 gives about -6.02. Values at or below
            // 1e-10 become NaN rather than a huge negative number.
            double peakDbFs = peakLin > 1e-10f
                ? 20.0 * Math.Log10(peakLin)
                : double.NaN;

            _bandSplDashboardViewModel.IngestFftFrame(
                fftFreqHz,
                fftDb,
                sampleRateHz,
                _micDbfsEmaUi,
                peakDbFs,
                micSplOffset,
                SplOffsetDb,
                cleanLevel);
        }

        private void RefreshBandSplLocalizedUi()
        {
            OnPropertyChanged(nameof(BandSplOpenButtonText));
            _bandSplDashboardViewModel?.RefreshLocalizedChrome();
        }
        /// <summary>
        /// These beta and FIR visibility flags are constant false, so the controls bound to them
        /// stay hidden.
        /// </summary>
        public bool ShowBetaAutoEqUi => false;

        public bool ShowBetaFirUi => false;

        public bool ShowImpulseAnalysisSettings => false;

        public bool ShowOperatorInspectorFirTab => false;

        public bool ShowOperatorInspectorEqTab => false;

        public bool ShowFirVerifyRunningUi => false;

        public bool ShowFirVerifyResultPanelUi => false;

        /// <summary>
        /// Auto EQ modes are those whose underlying value is 1 through 4.
        /// </summary>
        internal static bool IsAutoEqAnalysisMode(MeasurementAnalysisMode mode) =>
            (int)mode is >= 1 and <= 4;

        /// <summary>
        /// Logs the blocked feature and always returns false, so a caller's guarded branch never
        /// runs.
        /// </summary>
        internal bool GuardBetaAutoEq(string feature = "")
        {
            ZenveTecDiag.Log(string.IsNullOrWhiteSpace(feature)
                ? "[Beta] Auto EQ disabled"
                : $"[Beta] Auto EQ disabled — {feature}");
            return false;
        }

        /// <summary>
        /// Works like the Auto EQ guard, but first emits the FIR export-disabled notice and then
        /// logs.
        /// </summary>
        internal bool GuardBetaFir(string feature = "")
        {
            EmitBetaFirExportDisabled(feature);
            ZenveTecDiag.Log(string.IsNullOrWhiteSpace(feature)
                ? "[Beta] FIR disabled"
                : $"[Beta] FIR disabled — {feature}");
            return false;
        }

        /// <summary>
        /// Only the standard RTA mode is offered.
        /// </summary>
        private void PopulateAnalysisModeOptionsForBuild()
        {
            AnalysisModeOptions.Add(new MeasurementModeUiItem(
                MeasurementAnalysisMode.StandardRta,
                "Standard RTA (mic analyzer)"));
        }

        /// <summary>
        /// Moves the selection off any Auto EQ mode to the first available option; a null selection
        /// is left alone.
        /// </summary>
        private void EnsureBetaSafeAnalysisModeSelection()
        {
            if (SelectedAnalysisModeItem is null)
                return;
            if (!IsAutoEqAnalysisMode(SelectedAnalysisModeItem.Mode))
                return;
            SelectedAnalysisModeItem = AnalysisModeOptions.FirstOrDefault()
                                        ?? AnalysisModeOptions[0];
        }

        public bool IsBetaIoCheckBusy => _isBetaIoCheckBusy;

        public BetaIoCheckState BetaIoCheckState => _betaIoCheckState;

        public string BetaIoCheckToneDisplayLine =>
            BetaIoCheckToneSpec.ToneDisplayLine;

        /// <summary>Một dòng kết quả OUT cho inspector.</summary>
        public string BetaIoCheckOutResultLine =>
            BetaIoCheckDisplayHelper.FormatOutputResultLine(_betaIoCheckOutputOk, _betaIoCheckState);

        /// <summary>Một dòng kết quả REF cho inspector.</summary>
        public string BetaIoCheckRefResultLine =>
            BetaIoCheckUsesInternalRefPlayback()
                && _betaIoCheckState != BetaIoCheckState.NotChecked
                    ? $"REF: {BetaIoCheckRefPillText}"
                    : BetaIoCheckDisplayHelper.FormatChannelResultLine("REF", _betaIoCheckRefDisplayStatus);

        /// <summary>Một dòng kết quả MIC cho inspector.</summary>
        public string BetaIoCheckMicResultLine =>
            BetaIoCheckDisplayHelper.FormatChannelResultLine("MIC", _betaIoCheckMicDisplayStatus);

        public string BetaIoCheckGuidanceLine =>
            string.IsNullOrWhiteSpace(_betaIoCheckMicHintLine)
                ? "Nếu REF LOW: kiểm tra dây loopback. Nếu MIC LOW: kiểm tra micro/gain/loa."
                : _betaIoCheckMicHintLine;

        public string BetaIoCheckStatusLine =>
            BetaIoCheckDisplayHelper.FormatStateLine(
                _betaIoCheckState,
                ResolveBetaIoCheckStatusMessage());

        /// <summary>
        /// Before any check has run, the pills show a dash and the Unknown kind.
        /// </summary>
        public string BetaIoCheckMicPillText =>
            _betaIoCheckState == BetaIoCheckState.NotChecked
                ? "—"
                : BetaIoCheckDisplayHelper.FormatChannelPill(_betaIoCheckMicDisplayStatus);

        public OperatorStatusKind BetaIoCheckMicPillKind =>
            _betaIoCheckState == BetaIoCheckState.NotChecked
                ? OperatorStatusKind.Unknown
                : BetaIoCheckDisplayHelper.MapChannelKind(_betaIoCheckMicDisplayStatus);

        /// <summary>
        /// With internal reference playback, the REF pill reflects the check state and the output
        /// result instead of a measured reference channel.
        /// </summary>
        public string BetaIoCheckRefPillText =>
            _betaIoCheckState == BetaIoCheckState.NotChecked
                ? "—"
                : BetaIoCheckUsesInternalRefPlayback()
                    ? BetaIoCheckDiagnosticsHelper.ResolveInternalRefPillText(_betaIoCheckState, _betaIoCheckOutputOk)
                    : BetaIoCheckDisplayHelper.FormatChannelPill(_betaIoCheckRefDisplayStatus);

        public OperatorStatusKind BetaIoCheckRefPillKind =>
            _betaIoCheckState == BetaIoCheckState.NotChecked
                ? OperatorStatusKind.Unknown
                : BetaIoCheckUsesInternalRefPlayback()
                    ? BetaIoCheckDiagnosticsHelper.ResolveInternalRefPillKind(_betaIoCheckState, _betaIoCheckOutputOk)
                    : BetaIoCheckDisplayHelper.MapChannelKind(_betaIoCheckRefDisplayStatus);

        public string BetaIoCheckOutPillText =>
            BetaIoCheckDisplayHelper.FormatOutputPill(_betaIoCheckOutputOk, _betaIoCheckState);

        public OperatorStatusKind BetaIoCheckOutPillKind =>
            BetaIoCheckDisplayHelper.MapOutputKind(_betaIoCheckOutputOk, _betaIoCheckState);

        /// <summary>
        /// A check needs no check or measurement in progress, and an I/O selection and routing that
        /// pass their readiness tests.
        /// </summary>
        public bool CanRunBetaIoCheck =>
            !_isBetaIoCheckBusy
            && !IsMeasuring
            && IsOperatorIoSelectionReadyForCheckIo()
            && IsOperatorIoRoutingValidForAction();

        /// <summary>
        /// The panel shows only in operator mode, only for sweep measurement, and only when the
        /// policy does not hide I/O test controls.
        /// </summary>
        public bool ShowOperatorBetaIoCheckPanel =>
            !CleanOperatorUiPolicy.HideIoTestControlsOnMain
            && IsOperatorMode
            && (_operatorMeasurementMode == OperatorMeasurementMode.Sweep
                || string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase));

        /// <summary>Bấm chính: Check I/O khi chưa Pass; Measure khi đã Pass hoặc ngoài Sweep.</summary>
        public bool OperatorPrimaryActionIsCheckIo =>
            ShowOperatorBetaIoCheckPanel && _betaIoCheckState != BetaIoCheckState.Pass;

        public bool ShowOperatorPrimaryMeasureButton => !OperatorPrimaryActionIsCheckIo;

        /// <summary>
        /// While the primary action is Check I/O, the label switches to the busy text during a
        /// check.
        /// </summary>
        public string OperatorPrimaryActionButtonText =>
            !OperatorPrimaryActionIsCheckIo
                ? OperatorMainMeasureButtonText
                : _betaIoCheckState == BetaIoCheckState.Checking || _isBetaIoCheckBusy
                    ? "Checking I/O…"
                    : "Check I/O";

        public string OperatorPrimaryActionTooltip =>
            !OperatorPrimaryActionIsCheckIo
                ? OperatorMeasureButtonTooltip
                : "Check I/O: session riêng, phát tone 1 kHz @ -18 dBFS ra OUT, capture MIC + REF.";

        /// <summary>
        /// The detail line appears only in the Checking, Warning and Fail states.
        /// </summary>
        public bool ShowOperatorBetaIoCheckDetailLine =>
            ShowOperatorBetaIoCheckPanel
            && _betaIoCheckState is BetaIoCheckState.Checking
                or BetaIoCheckState.Warning
                or BetaIoCheckState.Fail;

        /// <summary>
        /// The primary button's enabled state follows whichever action it currently stands for.
        /// </summary>
        private bool CanOperatorPrimaryAction() =>
            OperatorPrimaryActionIsCheckIo ? CanRunBetaIoCheck : CanMeasureOrStopPinkNoise();
    }
}
