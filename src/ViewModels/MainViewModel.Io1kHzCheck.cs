/*
 * Draws and clears a frequency-band highlight on the phase plot, opens the impulse-analysis
 * window, and runs the continuous 1 kHz I/O check. The impulse-analysis window is gated by
 * ShowImpulseAnalysisUi, which is fixed to false, so those open paths return at once. Starting the
 * check runs a preflight, makes sure the ASIO routing snapshot is current and takes a copy of it,
 * and tears down old audio. It then opens output, primes a tone buffer, opens input, and launches
 * a tone-feed loop and a meter loop on the thread pool. Both loops end when _io1kHzCheckCts is
 * cancelled. _isIo1kHzCheckTransitioning keeps start and stop from overlapping.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using NAudio.Wave;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Impulse;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.Views.SafeShell;
using WpfApplication = System.Windows.Application;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
        /// <summary>
        /// Rebuilds the band from scratch on each call, and the endpoints may arrive in either
        /// order. For example, aHz=25000 and bHz=20 give lo=20, which is clamped to 31.5, and
        /// hi=25000, which is clamped to 20000.
        /// </summary>
        private void UpdateFullSubAlignBandAnnotation(double aHz, double bHz, bool showHint)
        {
            if (AnalysisPhasePlot is null)
                return;

            // Clearing first means the plot never holds more than one tagged band and one tagged
            // label.
            ClearFullSubAlignBandAnnotation();

            var lo = Math.Min(aHz, bHz);
            var hi = Math.Max(aHz, bHz);
            lo = Math.Clamp(lo, 31.5, 20000);
            hi = Math.Clamp(hi, 31.5, 20000);

            // The rectangle covers the full visible range of the left linear axis. If there is no
            // such axis, it covers -180 to 180.
            var y = AnalysisPhasePlot.Axes.OfType<OxyPlot.Axes.LinearAxis>()
                .FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left);
            var yMin = y?.ActualMinimum ?? -180;
            var yMax = y?.ActualMaximum ?? 180;

            var fill = new OxyPlot.Annotations.RectangleAnnotation
            {
                Tag = FullSubAlignBandTag,
                Fill = OxyPlot.OxyColor.FromArgb(40, 34, 168, 255),
                Stroke = OxyPlot.OxyColor.FromArgb(160, 34, 168, 255),
                StrokeThickness = 1,
                Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                MinimumX = lo,
                MaximumX = hi,
                MinimumY = yMin,
                MaximumY = yMax,
            };
            MineLix.Services.AnalysisPlotFactory.BindStackedPhaseChartAnnotationAxes(fill);
            AnalysisPhasePlot.Annotations.Add(fill);

            // A band still being dragged (showHint) gets a plain numeric label, while a final band
            // uses the localized text.
            var labelText = showHint
                ? $"{lo:0.#}–{hi:0.#} Hz"
                : MineLix.Services.Ui.Loc.T("FullSubAlign_BandLabel", lo, hi);
            // The label is anchored at the band's top-left corner (lo, yMax) with left/top
            // alignment, so the text sits inside the band.
            var label = new OxyPlot.Annotations.TextAnnotation
            {
                Tag = FullSubAlignLabelTag,
                Text = labelText,
                TextColor = OxyPlot.OxyColor.FromRgb(170, 212, 255),
                FontSize = 11,
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                TextPosition = new OxyPlot.DataPoint(lo, yMax),
            };
            MineLix.Services.AnalysisPlotFactory.BindStackedPhaseChartAnnotationAxes(label);
            AnalysisPhasePlot.Annotations.Add(label);

            // Passing false redraws the plot without asking OxyPlot to update series data, since
            // only annotations changed.
            AnalysisPhasePlot.InvalidatePlot(false);
        }

        private void ClearFullSubAlignBandAnnotation()
        {
            if (AnalysisPhasePlot is null)
                return;

            // Walks backwards so that RemoveAt does not shift the indices of items not yet
            // visited.
            for (var i = AnalysisPhasePlot.Annotations.Count - 1; i >= 0; i--)
            {
                // Only annotations tagged with one of the two band strings are removed; every
                // other annotation stays.
                if (AnalysisPhasePlot.Annotations[i].Tag is string tag
                    && (tag == FullSubAlignBandTag || tag == FullSubAlignLabelTag))
                {
                    AnalysisPhasePlot.Annotations.RemoveAt(i);
                }
            }

            AnalysisPhasePlot.InvalidatePlot(false);
        }

        /// <summary>
        /// Raises change notifications so bindings re-read each localized button and role text.
        /// </summary>
        private void RefreshFullSubAlignLocalizedUi()
        {
            OnPropertyChanged(nameof(FullSubAlignPreviewButtonText));
            OnPropertyChanged(nameof(FullSubAlignCopyButtonText));
            OnPropertyChanged(nameof(FullSubAlignClearButtonText));
            OnPropertyChanged(nameof(FullSubAlignClearBandButtonText));
            OnPropertyChanged(nameof(FullSubAlignCompareButtonText));
            OnPropertyChanged(nameof(FullSubAlignSetFullRoleText));
            OnPropertyChanged(nameof(FullSubAlignSetSubRoleText));
            OnPropertyChanged(nameof(FullSubAlignClearRoleText));

            // The overlay is republished only when a stored compare result reports success.
            if (_fullSubAlignResult is { Success: true } compareResult)
                PublishFullSubAlignOverlay(compareResult);
        }

    /// <summary>Impulse Analysis UI is disabled in the normal Measure shell.</summary>
    public bool ShowImpulseAnalysisUi => false;

    /// <summary>
    /// Non-finite delays are passed as NaN. A null phase-compensation value also becomes NaN.
    /// </summary>
    internal ImpulseAnalysisSnapshot CaptureImpulseAnalysisSnapshotReadOnly()
    {
        var noiseDelay = NoiseTfDelayMs;
        var phaseComp = NoiseTfPhaseCompensationDelayMs;
        return ImpulseSnapshotService.Capture(
            _lastSweepMeasurementResult,
            double.IsFinite(noiseDelay) ? noiseDelay : double.NaN,
            phaseComp is { } comp && double.IsFinite(comp) ? comp : double.NaN);
    }

    /// <summary>
    /// Each open command returns immediately while ShowImpulseAnalysisUi is false.
    /// </summary>
    [RelayCommand]
    private void OpenImpulseAnalysisImpulse()
    {
        if (!ShowImpulseAnalysisUi)
            return;
        EnsureImpulseAnalysisWindowOpen();
        _impulseAnalysisVm?.ShowImpulseIrCommand.Execute(null);
        _impulseAnalysisVm?.RefreshCommand.Execute(null);
    }

    [RelayCommand]
    private void OpenImpulseAnalysisEtc()
    {
        if (!ShowImpulseAnalysisUi)
            return;
        EnsureImpulseAnalysisWindowOpen();
        _impulseAnalysisVm?.ShowEtcReflectionCommand.Execute(null);
        _impulseAnalysisVm?.RefreshCommand.Execute(null);
    }

    [RelayCommand]
    private void OpenImpulseAnalysisSim()
    {
        if (!ShowImpulseAnalysisUi)
            return;
        EnsureImpulseAnalysisWindowOpen();
        // Unlike the impulse and ETC commands, the simulation view is shown without an explicit
        // refresh.
        _impulseAnalysisVm?.ShowReflectionSimCommand.Execute(null);
    }

    [RelayCommand]
    private void CloseImpulseAnalysisPanel()
    {
        // Closing does not check ShowImpulseAnalysisUi, so any open window can still be closed.
        CloseImpulseAnalysisWindow();
    }

    private void EnsureImpulseAnalysisWindowOpen()
    {
        if (!ShowImpulseAnalysisUi)
            return;
        // A window that is already visible is brought to the front instead of opening a second
        // one.
        if (_impulseAnalysisWindow is { IsVisible: true })
        {
            _impulseAnalysisWindow.Activate();
            return;
        }

        // The view model is created once and reused across windows. It pulls data through the
        // snapshot delegate, whereas each open creates a new window.
        _impulseAnalysisVm ??= new ImpulseAnalysisViewModel(CaptureImpulseAnalysisSnapshotReadOnly);
        _impulseAnalysisVm.RefreshFromHost();

        _impulseAnalysisWindow = new ImpulseAnalysisWindow
        {
            DataContext = _impulseAnalysisVm,
            Owner = WpfApplication.Current?.MainWindow,
        };
        // Clearing the reference on close makes the next open build a fresh window.
        _impulseAnalysisWindow.Closed += (_, _) =>
        {
            StopImpulseAnalysisRefreshTimer();
            _impulseAnalysisWindow = null;
        };
        _impulseAnalysisWindow.Show();
        // The timer starts after the window field is assigned, because
        // StartImpulseAnalysisRefreshTimer returns early while the window is null.
        StartImpulseAnalysisRefreshTimer();
    }

    /// <summary>
    /// The timer is stopped first. Errors from Close are swallowed, and the reference is cleared
    /// either way.
    /// </summary>
    private void CloseImpulseAnalysisWindow()
    {
        StopImpulseAnalysisRefreshTimer();
        if (_impulseAnalysisWindow is null)
            return;
        try
        {
            _impulseAnalysisWindow.Close();
        }
        catch
        {
        }

        _impulseAnalysisWindow = null;
    }

    private void StartImpulseAnalysisRefreshTimer()
    {
        // Stopping any existing timer first keeps at most one timer ticking.
        StopImpulseAnalysisRefreshTimer();
        if (_impulseAnalysisWindow is null || _impulseAnalysisVm is null)
            return;

        _impulseAnalysisRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        _impulseAnalysisRefreshTimer.Tick += (_, _) =>
        {
            // Every 200 ms at background priority, the tick refreshes only while the window is
            // visible and a measurement or noise transfer-function run is active.
            if (_impulseAnalysisWindow is not { IsVisible: true } || _impulseAnalysisVm is null)
                return;
            if (IsMeasuring || IsNoiseTfRunning)
                _impulseAnalysisVm.RefreshFromHost();
        };
        _impulseAnalysisRefreshTimer.Start();
    }

    private void StopImpulseAnalysisRefreshTimer()
    {
        if (_impulseAnalysisRefreshTimer is null)
            return;
        _impulseAnalysisRefreshTimer.Stop();
        _impulseAnalysisRefreshTimer = null;
    }

    public bool IsIo1kHzCheckRunning => _isIo1kHzCheckRunning;

    /// <summary>True when 1 kHz CHECK has started the physical output stream.</summary>
    public bool IsIo1kHzPhysicalOutputStreamStarted => _asioPhysicalOutputStreamStarted;

    /// <summary>True while 1 kHz stream open/close is in flight.</summary>
    public bool IsIo1kHzCheckTransitioning => _isIo1kHzCheckTransitioning;

    internal bool IsValidateReadyBusy => _isValidateReadyBusy;

    /// <summary>Test Center ALL check button: starts or stops the 1 kHz CHECK toggle.</summary>
    public async Task ToggleIo1kHzCheckFromTestCenterAsync()
    {
        // Clicks that arrive while a start or stop is in progress are ignored.
        if (_isIo1kHzCheckTransitioning)
            return;

        if (_isIo1kHzCheckRunning)
        {
            await StopIo1kHzContinuousCheckAsync("user_stop").ConfigureAwait(true);
            return;
        }

        await StartIo1kHzContinuousCheckAsync().ConfigureAwait(true);
    }

    /// <summary>Test Center VALIDATE READY button.</summary>
    public async Task RunValidateReadyCheckFromTestCenterAsync()
    {
        await RunValidateReadyCheckAsync().ConfigureAwait(true);
    }

    /// <summary>Stop 1 kHz CHECK when routing changes.</summary>
    internal void StopIo1kHzContinuousCheckOnRoutingChange()
    {
        if (!_isIo1kHzCheckRunning)
            return;

        // Fire-and-forget: the returned task is discarded, so its exceptions are not observed
        // here.
        _ = StopIo1kHzContinuousCheckAsync("routing_changed");
    }

    private async Task StartIo1kHzContinuousCheckAsync()
    {
        // A failed preflight shows a toast and notifies status listeners without touching the
        // audio state.
        IoCheckStartPreflightHelper.Result preflight = EvaluateIoCheckStartPreflight(false);
        IoCheckStartPreflightHelper.LogResult(preflight);
        if (!preflight.Pass)
        {
            PushToast("Check I/O chưa chạy: " + preflight.ReasonVi);
            IoTestCenterStatusChanged?.Invoke();
            return;
        }

        // In the ASIO setup, the committed routing snapshot must match the current driver, apply
        // generation, the four resolved channel indices and driver availability. If it does not,
        // the code tries to commit routing now and aborts on failure.
        if (IsSmaartAsioMeasurementSetup)
        {
            IIoConfigRoutingSink routingSink = this;
            if (_committedIoRoutingSnapshot is null
                || !IoReadySnapshotValidator.IsSnapshotCurrent(
                    _committedIoRoutingSnapshot,
                    SelectedAsioDriverName,
                    _ioRoutingApplyGeneration,
                    routingSink.ResolveMicInputChannelIndex(),
                    routingSink.ResolveRefInputChannelIndex(),
                    routingSink.ResolveExcitationOutputChannelIndex(),
                    routingSink.ResolveReferenceOutputChannelIndex(),
                    IsCurrentAsioDriverAvailable(),
                    true))
            {
                if (!TryEnsureCommittedRoutingForIoCheck(out string commitReason))
                {
                    PushToast("Check I/O chưa chạy: " + commitReason);
                    IoTestCenterStatusChanged?.Invoke();
                    return;
                }
            }
        }

        // The check keeps its own shallow record copy, made with `with { }`, so a later
        // replacement of the committed snapshot does not change it. Outside ASIO the copy is null.
        _io1kHzCheckRoutingSnapshot = IsSmaartAsioMeasurementSetup
            ? _committedIoRoutingSnapshot is null
                ? null
                : _committedIoRoutingSnapshot with { }
            : null;

        // The transitioning flag is set before the first await. The finally block clears it on
        // every exit.
        _isIo1kHzCheckTransitioning = true;
        _currentIoTestName = "1 kHz CHECK";
        SetOutProbeState(IoTestCenterChannelProbeState.Testing, "Starting…");
        SetMicProbeState(IoTestCenterChannelProbeState.Testing, "Waiting");
        // The reference probe is tracked only when the reference signal is not played internally.
        if (!UsesInternalRefPlayback())
            SetRefProbeState(IoTestCenterChannelProbeState.Testing, "Waiting");
        NotifyIoTestCenterChannelProbeUi();
        RefreshIoTestCenterStatus();

        // The timeout covers teardown, opening output and opening capture. Expiry surfaces as
        // OperationCanceledException and the timeout toast.
        using var startCts = new CancellationTokenSource(SweepAnalysisSoftTimeoutMs);
        try
        {
            DiagnosticLog.Audio("[IO-1KHZ] start begin");

            bool ok = await IoChannelProbeTeardownAsync("IO-1KHZ", startCts.Token).ConfigureAwait(true);
            if (!ok)
            {
                PushToast("Không teardown audio cũ — thử lại.");
                // An early return inside the try still runs the finally block. Because running is
                // still false there, the test name is cleared.
                return;
            }

            if (!TryResolveCheckIoEndpoints(out string endpointError))
            {
                PushToast(endpointError);
                return;
            }

            AudioDeviceItem mic = SelectedMic!;
            AudioDeviceItem output = SelectedOutput!;
            ok = await IoChannelProbeOpenOutputAsync("IO-1KHZ", output, startCts.Token).ConfigureAwait(true);
            if (!ok)
            {
                PushToast(IsSmaartAsioMeasurementSetup ? "ASIO output stream failed" : "1 kHz CHECK: không mở được output.");
                SetOutProbeState(IoTestCenterChannelProbeState.Fail, IsSmaartAsioMeasurementSetup ? "Stream failed" : "Không mở được output.");
                SetMicProbeState(IoTestCenterChannelProbeState.Fail, "Missing");
                if (!UsesInternalRefPlayback())
                    SetRefProbeState(IoTestCenterChannelProbeState.Fail, "Missing");
                DiagnosticLog.Audio("[IO-CHECK] mode=ASIO_PRO digitalTone=false physicalOutStarted=false");
                return;
            }

            if (_audioEngine.PlaybackWaveFormat is null)
            {
                PushToast("1 kHz CHECK: output chưa sẵn sàng.");
                return;
            }

            WaveFormat wf = _audioEngine.PlaybackWaveFormat;
            // The check's own token source outlives startCts. Stopping the check cancels this
            // source.
            _io1kHzCheckCts = new CancellationTokenSource();
            CancellationToken token = _io1kHzCheckCts.Token;

            StopIoChannelTestToneInternal();
            // The tone source is linked to the check token, so cancelling the check also ends the
            // tone feed. Resetting the phase starts the sine at zero.
            _ioChannelTestToneCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            _ioChannelTestTonePhase = 0;

            // Fills the playback queue before any stream starts, so the tone is buffered before
            // playback begins.
            Io1kHzPrimeToneBuffer(wf);

            // In the ASIO duplex path, the capture queue is cleared so the meter does not read
            // stale samples, and one duplex session runs input and output together. The other path
            // opens capture first and then starts playback.
            if (IsSmaartAsioMeasurementSetup
                && _audioEngine is AsioDuplexAudioEngine duplexIo1kHz)
            {
                if (_audioEngine.CaptureWaveFormat is null)
                {
                    PushToast("1 kHz CHECK: không mở được input capture.");
                    return;
                }

                _audioEngine.CaptureSampleQueue.Clear();
                duplexIo1kHz.StartDuplexIoCheckSession();
                _inputMonitorActive = true;
                _liveMicMonitor.BeginSession(_io1kHzCheckRoutingSnapshot, "IoCheck", false);
                DiagnosticLog.Audio("[IO-1KHZ] step=open_input ok");
            }
            else
            {
                ok = await IoChannelProbeStartInputCaptureAsync("IO-1KHZ", mic, output, startCts.Token).ConfigureAwait(true);
                if (!ok)
                {
                    PushToast("1 kHz CHECK: không mở được input capture.");
                    return;
                }

                try
                {
                    _audioEngine.StartPlayback();
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Audio("[IO-1KHZ] playback failed: " + ex.Message);
                    PushToast("1 kHz CHECK: không phát được tone.");
                    SetOutProbeState(IoTestCenterChannelProbeState.Fail, "Không phát được tone.");
                    DiagnosticLog.Audio("[IO-CHECK] mode=WASAPI digitalTone=true physicalOutStarted=false");
                    // A playback failure runs the internal stop, which also tears down the probe
                    // session unless another operation owns it.
                    StopIo1kHzContinuousCheckInternal("playback_failed");
                    return;
                }
            }

            // The feed loop gets the linked token, so it ends on stop or when the check token is
            // cancelled.
            _ioChannelTestToneTask = Task.Run(
                () => Io1kHzContinuousToneFeedLoopAsync(wf, _ioChannelTestToneCts!.Token),
                _ioChannelTestToneCts!.Token);

            // These flags are set only after both streams and the tone feed are in place. Running
            // becomes true last, after the meter loop launches.
            _asioPhysicalOutputStreamStarted = true;
            BeginAsioCaptureCheckDiagnostics();
            DiagnosticLog.Audio("[IO-CHECK] mode="
                + (IsSmaartAsioMeasurementSetup ? "ASIO_PRO" : ResolveIoModeLogLabelForCheck())
                + " digitalTone=true physicalOutStarted=true");
            _io1kHzEmptyCaptureTicks = 0;
            _io1kHzMeterLoopTask = Task.Run(() => Io1kHzContinuousMeterLoopAsync(token), token);

            _isIo1kHzCheckRunning = true;
            _outProbeOk = true;
            SetOutProbeState(IoTestCenterChannelProbeState.Ok, IsSmaartAsioMeasurementSetup ? "Physical OK" : "Active");
            // The probe states are seeded from an empty meter snapshot until the meter loop
            // delivers captured data.
            SyncIo1kHzProbeStatesFromLiveMeter(LiveMeterSnapshot.Empty);
            NotifyIoConfigLiveMetersChanged();
            DiagnosticLog.IoTestCenter($"[IO-CHECK] start gen={_io1kHzCheckRoutingSnapshot?.ApplyGeneration ?? _ioRoutingApplyGeneration} "
                + $"micIn={_io1kHzCheckRoutingSnapshot?.MicInputChannelIndex ?? -1} "
                + $"refIn={_io1kHzCheckRoutingSnapshot?.RefInputChannelIndex ?? -1} "
                + $"speakerOut={_io1kHzCheckRoutingSnapshot?.SpeakerOutputChannelIndex ?? -1} "
                + $"refSend={_io1kHzCheckRoutingSnapshot?.RefSendOutputChannelIndex ?? -1}");
            DiagnosticLog.IoTestCenter("outOk=Physical OK");
            DiagnosticLog.Audio($"[IO-CHECK] usingApplyGen={_io1kHzCheckRoutingSnapshot?.ApplyGeneration ?? 0} "
                + $"captureCh={AsioEngineChannelHelper.ResolveCaptureChannels(_audioEngine)} "
                + $"playbackCh={AsioEngineChannelHelper.ResolvePlaybackChannels(_audioEngine)} "
                + $"micIn={_io1kHzCheckRoutingSnapshot?.MicInputChannelIndex ?? -1} "
                + $"refIn={_io1kHzCheckRoutingSnapshot?.RefInputChannelIndex ?? -1} "
                + $"speakerOut={_io1kHzCheckRoutingSnapshot?.SpeakerOutputChannelIndex ?? -1} "
                + $"refSend={_io1kHzCheckRoutingSnapshot?.RefSendOutputChannelIndex ?? -1}");
            if (_io1kHzCheckRoutingSnapshot is { } routed)
            {
                DiagnosticLog.Audio($"[IO-CHECK] selectedRawInputs={FormatIoCheckRawInputList(routed)} "
                    + $"selectedRawOutputs={FormatIoCheckRawOutputList(routed)}");
                DiagnosticLog.AsioRouting($"micIn={routed.MicInputChannelIndex} refIn={routed.RefInputChannelIndex} "
                    + $"speakerOut={routed.SpeakerOutputChannelIndex} refSend={FormatIoCheckRefSend(routed.RefSendOutputChannelIndex)}");
            }
            DiagnosticLog.Audio("[IO-1KHZ] running=true");
            PushToast("1 kHz CHECK đang chạy — chỉnh gain theo meter, bấm STOP khi xong.");
        }
        catch (OperationCanceledException)
        {
            // Reached when startCts expires during an awaited open step.
            PushToast("1 kHz CHECK timeout khi mở audio.");
        }
        catch (Exception ex)
        {
            DiagnosticLog.AudioException(ex, "IO-1KHZ-start");
            PushToast("1 kHz CHECK lỗi: " + ex.Message);
        }
        finally
        {
            // A start that did not complete leaves no test name behind.
            if (!_isIo1kHzCheckRunning)
                _currentIoTestName = string.Empty;
            _isIo1kHzCheckTransitioning = false;
            NotifyIoTestCenterChannelProbeUi();
            RefreshIoTestCenterStatus();
        }
    }

    private async Task StopIo1kHzContinuousCheckAsync(string reason)
    {
        // Returns when there is nothing to stop, meaning the check is neither running nor
        // mid-transition.
        if (!_isIo1kHzCheckRunning && !_isIo1kHzCheckTransitioning)
            return;

        _isIo1kHzCheckTransitioning = true;
        try
        {
            StopIo1kHzContinuousCheckInternal(reason);
            if (_io1kHzMeterLoopTask is not null)
            {
                // Awaiting the meter loop means no meter refresh runs after the stop completes.
                // The loop's exceptions are ignored.
                try { await _io1kHzMeterLoopTask.ConfigureAwait(true); }
                catch { /* ignore */ }
                _io1kHzMeterLoopTask = null;
            }
        }
        finally
        {
            _isIo1kHzCheckTransitioning = false;
            _currentIoTestName = string.Empty;
            NotifyIoTestCenterChannelProbeUi();
            RefreshIoTestCenterStatus();
        }
    }

    private void StopIo1kHzContinuousCheckInternal(string reason)
    {
        DiagnosticLog.Audio($"[IO-1KHZ] stop reason={reason}");
        // The flags are cleared before cancellation so status readers see the stopped state
        // straight away.
        _isIo1kHzCheckRunning = false;
        _asioPhysicalOutputStreamStarted = false;
        EndAsioCaptureCheckDiagnostics();
        _io1kHzEmptyCaptureTicks = 0;
        _io1kHzCheckRoutingSnapshot = null;
        _io1kHzCheckCts?.Cancel();
        _io1kHzCheckCts?.Dispose();
        _io1kHzCheckCts = null;
        StopIoChannelTestToneInternal();
        // Leave the audio session open while a measurement or another check owns it.
        if (!IsMeasuring && !_isBetaIoCheckBusy && !_isValidateReadyBusy)
            TeardownIoChannelProbeSession("io_1khz_" + reason);
    }

    /// <summary>
    /// Each chunk holds 250 ms of frames, so 48000 Hz gives 12000 frames. The chunk count is
    /// primeMs divided by 250 and rounded up: 1000 ms gives 4 chunks and 1001 ms gives 5. The count
    /// is never less than 1.
    /// </summary>
    private void Io1kHzPrimeToneBuffer(WaveFormat wf, int primeMs = PinkStopWatchdogDelayMs)
    {
        int sampleRate = wf.SampleRate;
        int chunkFrames = Math.Max(1, (int)(sampleRate * 250L / 1000L));
        int chunkCount = Math.Max(1, (primeMs + 250 - 1) / 250);
        DiagnosticLog.Audio($"[IO-1KHZ] prime begin ms={primeMs} chunks={chunkCount} queuedBefore={_audioEngine.PlaybackQueuedBytes}");
        for (int i = 0; i < chunkCount; i++)
            Io1kHzEnqueueToneChunk(wf, chunkFrames, ref _ioChannelTestTonePhase);
        DiagnosticLog.Audio($"[IO-1KHZ] prime done queuedBytes={_audioEngine.PlaybackQueuedBytes}");
    }

    /// <summary>Keeps playback buffer topped up during Test Center ALL check.</summary>
    private async Task Io1kHzContinuousToneFeedLoopAsync(WaveFormat wf, CancellationToken token)
    {
        int sampleRate = wf.SampleRate;
        int chunkFrames = Math.Max(1, (int)(sampleRate * 250L / 1000L));
        int bytesPerSecond = Math.Max(1, wf.AverageBytesPerSecond);
        // The low watermark is 1.4 s of audio. At 384000 bytes per second it is 537600 bytes. The
        // loop polls every 25 ms and adds one 250 ms chunk whenever the queue is at or below the
        // watermark, so the buffered audio stays near 1.4 to 1.65 s.
        long lowWatermarkBytes = bytesPerSecond * 1400L / 1000L;

        try
        {
            while (!token.IsCancellationRequested)
            {
                long q;
                // If reading the queue size throws, the loop ends quietly rather than faulting the
                // task.
                try { q = _audioEngine.PlaybackQueuedBytes; }
                catch { break; }

                if (q <= lowWatermarkBytes)
                    Io1kHzEnqueueToneChunk(wf, chunkFrames, ref _ioChannelTestTonePhase);

                // ConfigureAwait(false) keeps the loop on thread-pool threads. After priming, this
                // loop is the only writer of _ioChannelTestTonePhase.
                await Task.Delay(25, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Io1kHzEnqueueToneChunk(WaveFormat wf, int chunkFrames, ref double phase)
    {
        // Converts dBFS to linear amplitude with 10^(dB/20). For example, -20 dBFS gives 0.1 and 0
        // dBFS gives 1.0.
        float amp = (float)Math.Pow(10, IoTestCenterChannelTestSpec.ToneLevelDbFs / 20.0);
        // The chunk is mono. Passing the phase by ref lets each chunk continue the sine where the
        // previous one ended, with no discontinuity.
        var chunk = new float[chunkFrames];
        SignalGeneratorService.FillSineMonoSegment(
            IoTestCenterChannelTestSpec.ToneFrequencyHz,
            wf.SampleRate,
            ref phase,
            amp,
            chunk);
        // The mono tone is spread across the engine's playback channels according to the active
        // mapping, then encoded to bytes in the playback wave format.
        byte[] playbackBytes = SignalGeneratorService.InterleavedFloatToPlaybackBytes(
            BetaIoCheckSessionHelper.RouteCheckIoToneToOutputs(
                chunk,
                AsioEngineChannelHelper.ResolvePlaybackChannels(_audioEngine),
                IsSmaartAsioMeasurementSetup,
                ResolveActiveChannelMapping()),
            wf,
            out _);
        EnqueuePlaybackCommitted(playbackBytes);
    }

    /// <summary>Meter path for Test Center ALL check.</summary>
    private async Task Io1kHzContinuousMeterLoopAsync(CancellationToken token)
    {
        try
        {
            // Refreshes the live meter from capture at the RTA dispatcher interval until the token
            // is cancelled. After the first delay, the refresh runs on thread-pool threads.
            while (!token.IsCancellationRequested)
            {
                RefreshIo1kHzLiveMeterFromCapture();
                await Task.Delay(LiveRtaFftDispatcherIntervalMs, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
