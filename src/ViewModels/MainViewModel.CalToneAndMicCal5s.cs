/*
 * Partial view-model logic for the SPL calibration workflow, target-curve presets, mic calibration
 * files, Delay Finder baselines and post-sweep UI refresh. A 1 kHz calibration tone is fed to the
 * playback engine by a background loop, while the input monitor keeps the SPL meter reading, which
 * drives the signal lamps. Mic Cal (5s) and the manual SPL button turn that reading into a new dB
 * offset. After a sweep, deferred and idle-priority dispatcher work refreshes delay, phase and
 * overlay state, skipping runs whose sequence number is stale. The chart delay panel is rebuilt
 * from the latest valid measured delay, plus any inserted or locked delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.Views;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Text.Json;
using Microsoft.Win32;
using NAudio.Wave;
using WinRegistry = Microsoft.Win32.Registry;
using OxyChart = OxyPlot.Wpf.PlotView;
using OxyColors = OxyPlot.OxyColors;
using OxyRect = OxyPlot.OxyRect;
using OxyThickness = OxyPlot.OxyThickness;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Generated command that saves the current custom target curve as a preset. It copies an
    /// existing valid file, or writes a flat default curve when no file is set, then points the
    /// locked target at the new file.
    /// </summary>
    [RelayCommand]
    private void SaveGalbevelLockedTargetAsPreset()
    {
        // Presets only make sense for the Custom Curve mode; a null selection also fails this test
        // and shows the toast.
        if (SelectedGalbevelLockedTargetModeItem?.Mode != GalbevelLockedTargetMode.CustomCurve)
        {
            PushToast("Chọn Target mode = Custom Curve để lưu preset.");
            return;
        }

        // Both folders are prepared before the dialog opens, so its initial directory exists and
        // the preset list has its built-ins when it is refreshed later.
        CustomTargetCurveService.EnsureTargetCurvesDirectoryExists();
        _targetPresetLibrary.EnsureDirectoryAndSeedBuiltIns();

        // The suggested name reuses the current file's name, so saving into the same folder lands
        // on the source path and is caught by the same-file check below.
        var dlg = new SaveFileDialog
        {
            Filter = "JSON target (*.json)|*.json",
            DefaultExt = "json",
            AddExtension = true,
            FileName = string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetFilePath)
                ? "my-target.json"
                : Path.GetFileName(GalbevelLockedCustomTargetFilePath),
            InitialDirectory = CustomTargetCurveService.TargetCurvesDirectory,
        };

        // The current file's folder overrides the default target-curves folder; any failure
        // reading that path keeps the default.
        if (!string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetFilePath))
        {
            try
            {
                var dir = Path.GetDirectoryName(GalbevelLockedCustomTargetFilePath);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    dlg.InitialDirectory = dir;
            }
            catch
            {
                // ignore
            }
        }

        // ShowDialog returns bool?, so a cancel (false) or null both leave without touching any
        // state.
        var ok = dlg.ShowDialog();
        if (ok != true)
            return;

        var dest = dlg.FileName;
        try
        {
            // A path that is set but missing on disk falls through to the else branch and writes a
            // fresh default preset rather than failing.
            if (!string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetFilePath) && File.Exists(GalbevelLockedCustomTargetFilePath))
            {
                // The source is parsed first, so an invalid curve file is never copied into the
                // preset library.
                if (!_customTargetCurveService.TryLoadFromFile(GalbevelLockedCustomTargetFilePath, out _, out var loadErr))
                {
                    PushToast(string.IsNullOrWhiteSpace(loadErr)
                        ? "File target hiện tại không hợp lệ — không lưu được."
                        : "File target hiện tại không hợp lệ: " + loadErr);
                    return;
                }

                string src;
                string dst;
                try
                {
                    // Full paths are compared instead of raw strings, so relative or differently
                    // written paths to the same file are still detected; a path that cannot be
                    // normalised aborts the save.
                    src = Path.GetFullPath(GalbevelLockedCustomTargetFilePath);
                    dst = Path.GetFullPath(dest);
                }
                catch
                {
                    PushToast("Đường dẫn không hợp lệ.");
                    return;
                }

                // The comparison ignores case, which matches how Windows file paths compare;
                // copying a file onto itself is skipped.
                if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                {
                    PushToast("Trùng file nguồn — không cần sao chép.");
                    return;
                }

                // overwrite: true replaces an existing file of the chosen name, which the save
                // dialog has already let the user pick.
                File.Copy(GalbevelLockedCustomTargetFilePath, dest, overwrite: true);
            }
            else
            {
                // The default preset is flat at 0 dB from 20 Hz to 20 kHz, named after the chosen
                // file, for example "bass-boost" for bass-boost.json.
                var baseName = Path.GetFileNameWithoutExtension(dest);
                var emptyPreset = new
                {
                    name = baseName ?? "preset",
                    points = new[]
                    {
                        new { hz = 20.0, db = 0.0 },
                        new { hz = 20000.0, db = 0.0 },
                    },
                };

                // The property names are already lowercase, so the camel-case policy leaves them
                // as name, points, hz and db; the indented output keeps the file readable by hand.
                var json = JsonSerializer.Serialize(
                    emptyPreset,
                    new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true });
                File.WriteAllText(dest, json);
            }

            // State is only switched after the write succeeds. The list refresh runs before the
            // selection sync so that the new file can be found in it.
            GalbevelLockedCustomTargetFilePath = dest;
            RefreshGalbevelLockedPresetList();
            SyncGalbevelLockedPresetSelectionFromState();
            RefreshGalbevelLockedCustomTargetMetadata(silent: true);
            PushToast("Đã lưu preset: " + Path.GetFileName(dest));
        }
        catch (Exception ex)
        {
            PushToast("Không lưu được preset: " + ShortError(ex));
        }
    }

    /// <summary>
    /// Loads a mic calibration file. On failure it clears any previous profile so a stale
    /// correction is never kept alongside an error state.
    /// </summary>
    [RelayCommand]
    private void BrowseCalibrationFile()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Mic calibration|*.cal;*.txt;*.csv|All files|*.*",
            CheckFileExists = true,
        };

        var ok = dlg.ShowDialog();
        if (ok != true)
            return;

        // A successful TryLoad that still returns a null profile is handled as a failure.
        if (!_micCalibration.TryLoad(dlg.FileName, out var profile, out var error) || profile == null)
        {
            _micCalibrationProfile = null;
            _micCalibrationPath = null;
            SetMicCalibrationState(MicCalibrationState.Invalid, error);
            CalibrationMicFile = "(lỗi đọc .cal)";
            StatusMessage = error ?? "Không đọc được file calibration.";
            PushToast(StatusMessage);
            RefreshMeasurementHealth();
            return;
        }

        // The profile and path are stored before the state is classified, so the health refresh
        // below sees the new profile.
        _micCalibrationProfile = profile;
        _micCalibrationPath = dlg.FileName;
        CalibrationMicFile = Path.GetFileName(dlg.FileName);
        {
            // ClassifyLoadedProfile picks the state from the profile; for LoadedLimited, the toast
            // advises at least 10 points for reliable interpolation.
            var classified = MicCalibrationService.ClassifyLoadedProfile(profile);
            SetMicCalibrationState(classified, null);
            if (classified == MicCalibrationState.LoadedLimited)
            {
                PushToast($"Mic cal: file chỉ có {profile.Points.Count} điểm — nên ≥ {10} để nội suy tin cậy hơn.");
            }
        }

        // The summary reports the point count and the frequency span, rounded to whole Hz, for
        // example 120 points, 20–20000 Hz.
        StatusMessage = $"Đã tải calibration mic: {profile.Points.Count} điểm, {profile.MinHz:0}–{profile.MaxHz:0} Hz.";
        RefreshMeasurementHealth();
    }

    /// <summary>
    /// The status text only depends on SplWorkflowCalibrated, so it must be called again whenever
    /// that flag changes.
    /// </summary>
    private void RefreshSplWorkflowStatusUi()
    {
        SplWorkflowStatusUi = SplWorkflowCalibrated
            ? "Trạng thái SPL: đã hiệu chuẩn — offset lưu trong session."
            : "Trạng thái SPL: chưa hiệu chuẩn — nên tone 1 kHz + Mic Cal (5s) trước khi đo.";
    }

    /// <summary>
    /// Puts the lamp into its neutral Idle state with a hint that it only lights during Measure,
    /// the 1 kHz tone or Mic Cal.
    /// </summary>
    private void ResetSplLevelLampsIdle()
    {
        SplSignalLampState = "Idle";
        SplSignalQualitySummary =
            "Chưa đo — đèn màu chỉ dùng khi Measure, tone 1 kHz hoặc Mic Cal (5s) (loa → mic).";
    }

    /// <summary>
    /// Maps the meter's peak and displayed SPL to a lamp state, testing in a fixed order so that
    /// clipping wins over any level band.
    /// </summary>
    private void UpdateSplSignalIndicators(SplMeterService s)
    {
        // A linear peak of 0.98 or more, just under full scale, reports Clipping regardless of the
        // SPL value.
        if (s.LastPeakAbsLinear >= 0.98)
        {
            SplSignalLampState = "Clipping";
            SplSignalQualitySummary = "Clipping — giảm gain / mức phát.";
            return;
        }

        // An empty, unparsable or non-finite reference falls back to 94 dB, so the lamp still
        // works before the user types a value.
        if (!double.TryParse(SplReferenceSplInput.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var refSpl)
            || !double.IsFinite(refSpl))
        {
            refSpl = 94.0;
        }

        if (!double.IsFinite(s.DisplaySplDb))
        {
            SplSignalLampState = "Unknown";
            SplSignalQualitySummary = "Chưa có mức SPL hợp lệ — bật RTA hoặc phát tone.";
            return;
        }

        // Bands are relative to the reference. With 94 dB: below 90 is Low, below 92 is Near, up
        // to 96 is Ok, up to 98 is High, and above that is High with a stronger message.
        var m = s.DisplaySplDb;
        if (m < refSpl - 4.0)
        {
            SplSignalLampState = "Low";
            SplSignalQualitySummary = $"Thấp — tăng gain (mục ~{refSpl:0} dB trên meter ngoài).";
            return;
        }

        if (m < refSpl - 2.0)
        {
            SplSignalLampState = "Near";
            SplSignalQualitySummary = "Gần đạt — tinh chỉnh gain.";
            return;
        }

        if (m <= refSpl + 2.0)
        {
            SplSignalLampState = "Ok";
            SplSignalQualitySummary = "Mức ổn — có thể Mic Cal (5s).";
            return;
        }

        if (m <= refSpl + 4.0)
        {
            SplSignalLampState = "High";
            SplSignalQualitySummary = "Hơi cao — giảm nhẹ gain.";
            return;
        }

        SplSignalLampState = "High";
        SplSignalQualitySummary = "Quá cao — giảm gain.";
    }

    /// <summary>
    /// Stops the calibration tone feed and resets its phase. It only touches playback and the ASIO
    /// session when a tone was actually playing, so it is also safe to call as a plain cleanup.
    /// </summary>
    private void StopCalToneInternal()
    {
        // Cancelling first lets the feed loop leave its delay, so the bounded wait below usually
        // completes well before its limit.
        _calToneCts?.Cancel();
        if (_calToneFeedTask != null)
        {
            try
            {
                // The wait is capped at 600 ms so the UI thread cannot hang on a stuck feed;
                // errors from the task are swallowed because the task is being discarded anyway.
                _calToneFeedTask.Wait(TimeSpan.FromMilliseconds(600));
            }
            catch
            {
                // ignore
            }

            _calToneFeedTask = null;
        }

        _calToneCts?.Dispose();
        _calToneCts = null;
        // The phase is reset under the same lock the start path uses, so the next tone starts from
        // phase zero.
        lock (_calTonePhaseLock)
        {
            _calTonePhase = 0.0;
        }

        // An early return here leaves the playback device and session untouched when no tone was
        // flagged as playing.
        if (!IsCalTonePlaying)
            return;

        IsCalTonePlaying = false;

        // During a measurement the playback device belongs to the sweep, so it is only stopped
        // when no measurement is running.
        if (!IsMeasuring)
        {
            TryStopPlaybackSafe();
        }

        EndCheckIoAsioSession(nameof(StopCalToneInternal));
    }

    /// <summary>
    /// Feeds the tone in 80 ms chunks paced against a stopwatch until cancelled. Pacing keeps the
    /// output queue roughly constant instead of filling it without bound.
    /// </summary>
    private async Task CalToneFeedLoopAsync(CancellationToken token)
    {
        var wf = _audioEngine.PlaybackWaveFormat;
        if (wf == null)
            return;

        var sr = wf.SampleRate;
        var ch = Math.Max(1, wf.Channels);
        const int chunkMs = 80;
        // Chunk size in frames per channel, for example 48000 Hz × 80 / 1000 = 3840 frames; the
        // long arithmetic avoids overflow, and Math.Max keeps at least one frame.
        var frames = Math.Max(1, (int)(sr * chunkMs / 1000L));
        var mono = new float[frames];

        try
        {
            // Six chunks (about 480 ms) are queued up front as a buffer before pacing starts, so
            // the first scheduling delay does not starve the output.
            for (var i = 0; i < 6 && !token.IsCancellationRequested; i++)
                SendCalToneChunk(sr, ch, mono, wf);

            // nextMs is the scheduled time at which the queued audio runs out; each loop adds one
            // chunk and then sleeps only for how far ahead of the clock it is.
            var sw = Stopwatch.StartNew();
            var nextMs = 0L;
            while (!token.IsCancellationRequested)
            {
                SendCalToneChunk(sr, ch, mono, wf);
                nextMs += chunkMs;
                var now = sw.ElapsedMilliseconds;
                var drift = nextMs - now;
                // The sleep is capped at 320 ms so cancellation and clock jumps are noticed within
                // four chunks.
                if (drift > 0)
                {
                    try
                    {
                        await Task.Delay((int)Math.Min(drift, 320), token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
                else if (drift < -chunkMs * 3)
                {
                    // When the loop falls more than three chunks (240 ms) behind, the schedule is
                    // reset to now instead of sending a burst of catch-up chunks.
                    nextMs = sw.ElapsedMilliseconds + chunkMs;
                }
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Copies each mono sample into every channel, for example [a, b] with 2 channels becomes [a,
    /// a, b, b].
    /// </summary>
    private static float[] ExpandMonoToInterleavedCal(float[] mono, int channels)
    {
        // For mono, or a channel count of zero or less, the input array itself is returned, not a
        // copy.
        if (channels <= 1)
            return mono;
        var interleaved = new float[mono.Length * channels];
        var writeIdx = 0;
        for (var i = 0; i < mono.Length; i++)
        {
            for (var j = 0; j < channels; j++)
                interleaved[writeIdx++] = mono[i];
        }

        return interleaved;
    }

    /// <summary>
    /// The tone needs both a mic and an output selected and is blocked during a measurement, which
    /// owns the audio devices.
    /// </summary>
    private bool CanToggleCalTone() =>
        !IsMeasuring && SelectedMic != null && SelectedOutput != null;

    /// <summary>
    /// Toggles the 1 kHz tone. Starting opens the input monitor, initialises the output and starts
    /// playback in that order, ending the ASIO session on any failure so it is never left open.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleCalTone))]
    private async Task ToggleCalToneAsync()
    {
        if (IsCalTonePlaying)
        {
            StopCalToneInternal();
            StatusMessage = "Đã tắt tone hiệu chuẩn 1 kHz.";
            return;
        }

        // Rechecked after the stop branch because CanExecute may be stale by the time the command
        // runs.
        if (SelectedOutput == null || SelectedMic == null)
            return;

        EnsureAnalysisPlotReady();
        // The session is begun before any device work; each failure path below ends it with its
        // own reason tag.
        BeginCheckIoAsioSession(nameof(ToggleCalToneAsync));

        // The mic must be live so the meter and lamps can respond while the user adjusts gain to
        // the tone.
        await TryStartInputMonitorAsync().ConfigureAwait(true);
        if (!_inputMonitorActive)
        {
            EndCheckIoAsioSession("cal_tone_monitor_failed");
            PushToast("Không mở được mic — kiểm tra Input.");
            return;
        }

        // The gate serialises output initialisation with other input-monitor work; the finally
        // block releases it even when initialisation throws and returns.
        await _inputMonitorGate.WaitAsync().ConfigureAwait(true);
        try
        {
            await InitOutputIfNeededAsync(SelectedOutput.Index).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            EndCheckIoAsioSession("cal_tone_output_failed");
            PushToast("Không mở output để phát tone.");
            StatusMessage = FriendlyAudioError(ex);
            return;
        }
        finally
        {
            _inputMonitorGate.Release();
        }

        try
        {
            // Playback is started outside the gate and only after the output has initialised
            // successfully.
            _audioEngine.StartPlayback();
        }
        catch (Exception ex)
        {
            EndCheckIoAsioSession("cal_tone_playback_failed");
            PushToast("Không StartPlayback cho tone hiệu chuẩn.");
            StatusMessage = FriendlyAudioError(ex);
            return;
        }

        // Session ownership is recorded only once playback has actually started.
        SetAudioSessionOwner(AudioSessionOwner.CheckIo, "cal_tone_playback");

        lock (_calTonePhaseLock)
        {
            _calTonePhase = 0.0;
        }

        // The flag is set before the feed task starts, so a stop request arriving during start-up
        // still runs the full cleanup in StopCalToneInternal.
        IsCalTonePlaying = true;
        _calToneCts = new CancellationTokenSource();
        var token = _calToneCts.Token;
        // The token is captured into a local so the loop keeps its own token even after
        // _calToneCts is replaced or cleared.
        _calToneFeedTask = Task.Run(() => CalToneFeedLoopAsync(token), token);
        StatusMessage = "Tone 1 kHz đang phát — chỉnh gain để meter ngoài và đèn báo về vùng OK, rồi Mic Cal (5s).";
        PushToast("Đang phát tone 1 kHz — chỉnh gain.");
    }

    /// <summary>
    /// The busy flag stops a second Mic Cal from starting while one is sampling.
    /// </summary>
    private bool CanStartMicCal5s() => !IsMeasuring && !IsMicCal5sBusy && SelectedMic != null;

    /// <summary>
    /// Averages the meter's displayed SPL over the sampling window and sets the offset so that the
    /// average matches the typed reference level.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartMicCal5s))]
    private async Task MicCal5SecondsAsync()
    {
        // Unlike CalibrateSplOffset, a non-finite reference is also rejected here before any
        // sampling starts.
        if (!double.TryParse(SplReferenceSplInput.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var refSpl)
            || !double.IsFinite(refSpl))
        {
            PushToast("Nhập SPL tham chiếu (meter ngoài), ví dụ 94.");
            StatusMessage = "Mic Cal: nhập Reference SPL (dB).";
            return;
        }

        if (SelectedMic == null)
            return;

        // The busy flag is cleared in the finally block, so every early return re-enables the
        // command.
        IsMicCal5sBusy = true;
        SplMicCalProgressText = "Chuẩn bị…";
        try
        {
            // The monitor is started on demand and checked again, because starting it can fail
            // without throwing.
            if (!_inputMonitorActive)
            {
                await TryStartInputMonitorAsync().ConfigureAwait(true);
            }

            if (!_inputMonitorActive)
            {
                DiagnosticLog.Ui("MicCalDisplay calibration_fail (no_input_monitor)");
                PushToast("Chưa thu được tín hiệu mic — kiểm tra Input / RTA.");
                return;
            }

            // Trong 5s vẫn bật tone 1 kHz (nếu có) → buffer + Fast/Slow đo cả loa + tiếng ngoài.

            var samples = new List<double>(capacity: 64);
            var oldOffset = SplOffsetDb;
            // Runs MeasureProgressTickMs ticks of AutoEqLivePreviewMinIntervalMs each; the
            // progress text counts each tick as 0.1 s, and only finite meter readings are kept.
            for (var tick = 0; tick < MeasureProgressTickMs; tick++)
            {
                SplMicCalProgressText = $"Đang lấy mẫu… {tick * 0.1:0.0}s / 5.0s";
                await Task.Delay(AutoEqLivePreviewMinIntervalMs).ConfigureAwait(true);
                if (double.IsFinite(_splMeter.DisplaySplDb))
                    samples.Add(_splMeter.DisplaySplDb);
            }

            // The tone is stopped after sampling, so it contributes to the averaged level, and the
            // flag lets the final message say it was switched off.
            var calReassuranceToneStop = false;
            if (IsCalTonePlaying)
            {
                StopCalToneInternal();
                calReassuranceToneStop = true;
                StatusMessage = "Mic Cal: đã tắt tone 1 kHz — đang tính offset…";
            }

            SplMicCalProgressText = string.Empty;

            // Fewer than MeasureMeterMaxFps finite readings is treated as too little data; the old
            // offset is left unchanged.
            if (samples.Count < MeasureMeterMaxFps)
            {
                DiagnosticLog.Ui("MicCalDisplay calibration_fail (insufficient_samples)");
                PushToast("Không đủ mẫu SPL — bật tone 1 kHz và chỉnh gain.");
                StatusMessage = "Mic Cal: không đủ mẫu trong 5 giây.";
                return;
            }

            // Offset G (dB), quy ước Model D: hiển thị ≈ (mức đo thô đã trừ kiểu cũ) + G
            // Trừ offset cũ để lấy mức đo thô kiểu đối sánh với model D: raw = meter_display_cũ − offset_cũ.
            var avgMeter = samples.Average();
            // The old offset is removed from the averaged display to recover the raw level, for
            // example 90 dB shown with a 2 dB offset gives 88 dB raw.
            var rawBeforeOld = avgMeter - oldOffset;
            if (!double.IsFinite(rawBeforeOld))
            {
                DiagnosticLog.Ui("MicCalDisplay calibration_fail (invalid_spl)");
                PushToast("Mức SPL không hợp lệ — thử lại.");
                return;
            }

            // New offset = reference − raw, so with a 94 dB reference and 88 dB raw the offset
            // becomes 6 dB and the display reads about 94.
            var newOffset = refSpl - rawBeforeOld;
            SplOffsetDb = newOffset;
            // The offset is written both to the view-model property and to the meter itself before
            // the UI bindings are rebuilt from the meter.
            _splMeter.CalibrationOffsetDb = newOffset;
            SplWorkflowCalibrated = true;
            var summary = FormatSplMeterSummary(_splMeter, SelectedWeighting, SelectedTimeWeighting, SplOffsetDb);
            ApplySplBindingsToUi(summary, _splMeter, SplOffsetDb);
            DiagnosticLog.Ui("MicCalDisplay calibration_pass (mic_cal_5s)");
            PushToast($"Mic Cal (5s): offset = {newOffset:0.#} dB — thay thế offset trước ({oldOffset:0.#} dB); tham chiếu {refSpl:0.#} dB.");
            StatusMessage = calReassuranceToneStop
                ? "Đã hiệu chuẩn SPL (5s) — offset mới áp dụng và lưu; đã tắt tone 1 kHz."
                : "Đã hiệu chuẩn SPL (5s) — offset mới thay offset cũ; lưu trong session.";
        }
        finally
        {
            IsMicCal5sBusy = false;
        }
    }

    /// <summary>
    /// Saves a Delay Finder baseline from the last valid sweep plus a known loudspeaker-to-mic
    /// distance, and derives the system latency from them.
    /// </summary>
    [RelayCommand]
    private void CaptureDelayBaselineFromLastSweep()
    {
        if (_lastSweepMeasurementResult == null || !LastSweepValid)
        {
            PushToast("Cần một lần Sweep hợp lệ trước — Measure rồi thử lại.");
            return;
        }

        // The distance must parse as a number above zero, in metres, for example 0.04.
        if (!double.TryParse(NormalizeUiNumberToken(DelayBaselineKnownDistanceInput), NumberStyles.Float, CultureInfo.InvariantCulture, out var distM)
            || distM <= 0)
        {
            PushToast("Nhập khoảng cách thật loa–mic (m) > 0 — ví dụ 0.04");
            return;
        }

        var measuredMs = _lastSweepMeasurementResult.TotalMeasuredDelayMs;
        var latencyMs = DelayFinderAcoustics.EstimatedSystemLatencyMs(measuredMs, distM);
        if (!double.IsFinite(latencyMs))
        {
            PushToast("Không tính được latency hệ thống từ baseline.");
            return;
        }

        // All four baseline values are assigned together, and only after the latency is known to
        // be finite.
        _delayBaselineKnownDistanceMeters = distM;
        _delayBaselineMeasuredTotalDelayMs = measuredMs;
        _delayFinderEstimatedSystemLatencyMs = latencyMs;
        // The fingerprint records the routing at capture time, so the baseline can be tied to the
        // routing it was measured with.
        _delayBaselineFingerprintAtCapture = BuildDelayBaselineFingerprint();
        DelayBaselineStatusLine = $"Baseline: {distM:0.###} m · measured {measuredMs:0.###} ms → est. latency {latencyMs:0.###} ms";
        PushToast("Đã lưu baseline Delay Finder (routing hiện tại).");
        RefreshAnalyzerSweepDelayOverlay();
    }

    [RelayCommand]
    private void ClearDelayBaseline()
    {
        ClearDelayBaselineInternal(showToast: false);
        PushToast("Đã xóa baseline Delay Finder.");
    }

    /// <summary>
    /// One-shot SPL calibration against the meter's current reading, with no averaging over time.
    /// </summary>
    [RelayCommand]
    private void CalibrateSplOffset()
    {
        if (!double.TryParse(SplReferenceSplInput.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var refSpl))
        {
            PushToast("Nhập SPL tham chiếu từ máy ngoài (số, ví dụ 85.5).");
            StatusMessage = "SPL cal: nhập giá trị dB vào ô tham chiếu.";
            return;
        }

        if (!double.IsFinite(_splMeter.DisplaySplDb))
        {
            PushToast("Chưa có mức đo — bật Measure với tín hiệu ổn định, chờ vài giây rồi thử lại.");
            StatusMessage = "SPL cal: cần đang đo và có mức Fast/Slow hợp lệ.";
            return;
        }

        // Example: a display of 80 dB with a 3 dB offset gives 77 dB raw; a reference of 85.5 dB
        // then gives an 8.5 dB offset.
        var raw = _splMeter.DisplaySplDb - SplOffsetDb;
        var newOffset = refSpl - raw;
        // Here only SplOffsetDb is assigned, while MicCal5SecondsAsync also writes
        // _splMeter.CalibrationOffsetDb directly.
        SplOffsetDb = newOffset;
        SplWorkflowCalibrated = true;
        var summary = FormatSplMeterSummary(_splMeter, SelectedWeighting, SelectedTimeWeighting, SplOffsetDb);
        ApplySplBindingsToUi(summary, _splMeter, SplOffsetDb);
        DiagnosticLog.Ui("MicCalDisplay calibration_pass (spl_offset_button)");
        PushToast($"SPL cal: offset = {newOffset:0.#} dB (meter ngoài {refSpl:0.#} dB vs mức raw ~{raw:0.#} dB).");
        StatusMessage = $"SPL đã hiệu chuẩn workflow — app khớp ~{refSpl:0.#} dB với mức vừa đo.";
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // Switches away from the theme actually painted, so Follow Windows also flips.
        SelectedAppTheme = GalbevelThemeManager.IsLightEffective
            ? AppThemeKind.GalbevelDark
            : AppThemeKind.GalbevelLight;
    }

    /// <summary>
    /// The help window opens modal over the main window; Owner stays null if there is no
    /// application instance.
    /// </summary>
    [RelayCommand]
    private void ShowHelp()
    {
        var win = new HelpWindow
        {
            Owner = Application.Current?.MainWindow,
        };
        win.ShowDialog();
    }

    /// <summary>
    /// The About window receives this view model and opens modal over the main window.
    /// </summary>
    [RelayCommand]
    private void ShowAbout()
    {
        var win = new AboutWindow(this)
        {
            Owner = Application.Current?.MainWindow,
        };
        win.ShowDialog();
    }

    /// <summary>
    /// ConfigureAwait(true) returns to the UI context, so the update check can touch bound
    /// properties afterwards.
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync() =>
        await AboutCheckForUpdates().ConfigureAwait(true);

    /// <summary>
    /// Queues the post-sweep UI refresh, cancelling any earlier pending refresh so only the newest
    /// one can apply its changes.
    /// </summary>
    private void QueueDeferredPostMeasureUi(
        int seq,
        SweepMeasurementResult result,
        string reason)
    {
        // Cancel runs before Dispose, so an earlier run still sees IsCancellationRequested and
        // bails out.
        _deferredPostMeasureCts?.Cancel();
        _deferredPostMeasureCts?.Dispose();
        _deferredPostMeasureCts = new CancellationTokenSource();
        var token = _deferredPostMeasureCts.Token;
        ZenveTecDiag.Log($"[DeferredUI] queued seq={seq} reason={reason}");
        // Fire-and-forget: the run logs its own exceptions, so the discarded task never surfaces
        // an error.
        _ = RunDeferredPostMeasureUiAsync(seq, result, reason, token);
    }

    /// <summary>
    /// Applies delay-lock, phase and diagnostic refreshes for one sweep on the dispatcher at
    /// Background priority, after more urgent UI work.
    /// </summary>
    private async Task RunDeferredPostMeasureUiAsync(
        int seq,
        SweepMeasurementResult result,
        string reason,
        CancellationToken token)
    {
        try
        {
            // Yielding first lets the caller return before any dispatcher work is queued.
            await Task.Yield();
            await Application.Current.Dispatcher.InvokeAsync(
                () =>
                {
                    // A newer measurement bumps _measurementDisplaySeq, so stale results are
                    // dropped; Volatile.Read makes sure the latest value is read.
                    if (token.IsCancellationRequested || seq != Volatile.Read(ref _measurementDisplaySeq))
                        return;

                    // A preserved operator lock is refreshed from the new sweep, and the phase
                    // series is rebuilt before the display refresh that reads it; an untrusted
                    // lock is cleared instead.
                    if (ShouldPreserveOperatorDelayLockOnRemeasure())
                    {
                        RefreshOperatorLockedDelayFromRemeasure(result);
                        RebuildLastSweepPhaseDisplaySeries();
                        RefreshSweepPhaseDisplay();
                        QueueOperatorAutoPhaseReapplyAfterRemeasure(seq);
                    }
                    else if (_operatorMeasuredDelayLockTrust == MeasuredDelayLockTrust.None)
                    {
                        ClearOperatorMeasuredDelayLock();
                    }

                    RecordSmartDelaySample(result);
                    RefreshOperatorDelayStatus();
                    RefreshOperatorWorkflowSteps();
                    NotifyFinePhaseDelayCommandCanExecuteChanged();
                    RefreshPhaseRegionAfterSweep();
                    RefreshOperatorDelayCandidateDiagnostics();
                    // Auto-insert runs before auto-lock. When a delay was inserted, fine phase is
                    // queued afterwards so it works on the inserted delay.
                    var insertedDuringImmediate = TryOperatorAutoInsertDelayAfterMeasure();
                    TryOperatorAutoDelayLockAfterMeasure();
                    if (insertedDuringImmediate)
                        QueueOperatorAutoFinePhaseAfterDeferredInsert();

                    RefreshOperatorAutoPanelUi();
                    RefreshMeasurementDiagnosticsSnapshot("Sweep · deferred UI (" + reason + ")");
                    RefreshMeasurementHealth();
                    RefreshResultSummaryDashboard();
                },
                DispatcherPriority.Background).Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            ZenveTecDiag.Log($"[DeferredUI] cancelled seq={seq}");
        }
        catch (Exception ex)
        {
            ZenveTecDiag.Log($"[DeferredUI] warning seq={seq}: {ex.Message}");
        }
    }

    /// <summary>
    /// Queues overlay rebuilds at ContextIdle priority, which is below Background, so they run
    /// after the deferred post-sweep refresh and other pending work.
    /// </summary>
    private void QueueDeepDisplayOverlaysAsync(int seq)
    {
        // The returned operation is not awaited, so exceptions are handled inside the callback.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // A newer measurement makes these overlays obsolete, so the whole rebuild is skipped.
            if (seq != _measurementDisplaySeq)
                return;
            var sw = Stopwatch.StartNew();
            try
            {
                SyncRawMeasuredOverlay();
                SyncSolverMeasuredOverlay();
                ManualEq.RefreshAllOverlays();
                RefreshAnalyzerSweepDelayOverlay();
                InvalidateAutoFirPreviewState();
                InvalidatePhaseDisplayToolbarRefreshCache();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Ui("deep_display overlay skipped: " + ShortError(ex));
            }

            sw.Stop();
            // Only rebuilds slower than 50 ms are logged, to keep the diagnostic log short.
            if (sw.ElapsedMilliseconds > 50)
                ZenveTecDiag.Log($"[DeepDisplay] overlays {sw.ElapsedMilliseconds} ms seq={seq}");
        }, DispatcherPriority.ContextIdle);
    }
    // ===================================================================================
    // Chart Delay Panel — Phase 1: display-only projection from the shared Delay/Distance
    // display component. No EQ apply, export, auto-delay or transfer-function changes.
    // ===================================================================================

    /// <summary>Read-only source label for the chart's primary measured delay line.</summary>
    public string ChartDelayPanelDelaySourceLabel =>
        _chartDelayDistancePanel.PrimaryDelaySourceLabel;

    /// <summary>Read-only source label for the chart panel's distance line.</summary>
    public string ChartDelayPanelDistanceSourceLabel =>
        _chartDelayDistancePanel.PrimaryDistanceSourceLabel;

    /// <summary>True when the chart panel should render its second "INSERTED" subsection.</summary>
    public bool ShowChartDelayPanelInsertedSection =>
        _chartDelayDistancePanel.ShowInsertedSection;

    /// <summary>Small subsection label, or empty when the insertion block should be hidden.</summary>
    public string ChartDelayPanelInsertedDelayLabel =>
        !_chartDelayDistancePanel.ShowInsertedSection
            ? string.Empty
            : (_chartDelayDistancePanel.InsertedDelaySourceLabel switch
            {
                "ManualLab" => "ManualLab",
                _ => "Inserted",
            });

    /// <summary>Formatted inserted delay value for the chart panel summary line.</summary>
    public string ChartDelayPanelInsertedDelayText =>
        _chartDelayDistancePanel.InsertedDelayText;

    /// <summary>Formatted inserted distance value for the chart panel summary line.</summary>
    public string ChartDelayPanelInsertedDistanceText =>
        _chartDelayDistancePanel.InsertedDistanceText;

    /// <summary>Warning block for the chart panel. Empty when there are no warnings.</summary>
    public string ChartDelayPanelDelayDistanceWarningText =>
        DelayDistanceDisplayHelper.FormatWarningBlock(_chartDelayDistancePanel.WarningLines);

    /// <summary>True when the chart panel warning block should be rendered.</summary>
    public bool ShowChartDelayPanelDelayDistanceWarning =>
        _chartDelayDistancePanel.WarningLines.Count > 0;

    /// <summary>
    /// Builds the panel input from the measured delay plus at most one inserted delay; an operator
    /// lock with a positive delay wins over a Delay Finder insertion.
    /// </summary>
    private DelayDistanceDisplayHelper.Input BuildDelayDistanceDisplayInput(SweepMeasurementResult result)
    {
        ResolveMeasuredDelayForPanel(result, out var primaryMs, out var hasMeasured);

        double? insertedMs = null;
        var trust = MeasuredDelayLockTrust.None;
        // Trust stays None when neither source has a positive inserted delay, so the panel then
        // shows no inserted value.
        if (_operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None
            && DelayDistanceDisplayHelper.HasPositiveInsertedDelay(_operatorLockedDelayMs))
        {
            insertedMs = _operatorLockedDelayMs;
            trust = _operatorMeasuredDelayLockTrust;
        }
        else if (_delayFinderState.IsDelayInserted
                 && DelayDistanceDisplayHelper.HasPositiveInsertedDelay(_delayFinderState.CurrentDelaySettingMs))
        {
            insertedMs = _delayFinderState.CurrentDelaySettingMs;
            trust = _delayFinderState.InsertedTrust;
        }

        // Counts as an internal loop for a standard WASAPI setup without an external reference,
        // or, when a result is given, if the last correlation diagnostics report an internal
        // reference.
        var internalLoop = IsStandardWasapiMeasurementSetup && !OperatorWasapiUsesExternalRef;
        if (result != null && (_lastSweepCorrelationDiagnostics?.IsInternalReference ?? false))
            internalLoop = true;

        // The device ids are compared to tell whether the mic and output are separate endpoints.
        var separateEndpoints = DelayDistanceDisplayHelper.AreSeparateWaveEndpoints(
            SelectedMicDeviceId,
            SelectedOutputDeviceId);

        return new DelayDistanceDisplayHelper.Input(
            primaryMs,
            insertedMs,
            trust,
            internalLoop,
            separateEndpoints,
            hasMeasured);
    }

    /// <summary>Prefer the same measured-delay authority notion as the workflow panel, but remain display-only.</summary>
    private void ResolveMeasuredDelayForPanel(
        SweepMeasurementResult result,
        out double measuredMs,
        out bool hasMeasuredDelay)
    {
        measuredMs = double.NaN;
        hasMeasuredDelay = false;

        if (!LastSweepValid)
        {
            return;
        }

        // Fresh sweep result first.
        if (result?.TotalMeasuredDelayMs is { } rm && DelayDistanceDisplayHelper.IsValidDelayValue(rm))
        {
            measuredMs = rm;
            hasMeasuredDelay = true;
            return;
        }

        // The stored last sweep covers calls made without a fresh result or where its delay is
        // invalid.
        if (_lastSweepMeasurementResult?.TotalMeasuredDelayMs is { } last
            && DelayDistanceDisplayHelper.IsValidDelayValue(last))
        {
            measuredMs = last;
            hasMeasuredDelay = true;
            return;
        }

        // The persisted sweep delay is used when there is no in-memory result, for example when
        // state was loaded without a new sweep.
        if (_persistedSweepDelayMs is { } persisted
            && DelayDistanceDisplayHelper.IsValidDelayValue(persisted))
        {
            measuredMs = persisted;
            hasMeasuredDelay = true;
            return;
        }

        // Last-resort existing UI text fallback only. Not a new source: copies the visible
        // Results/workflow delay value so the chart panel can never diverge from it.
        if (!string.IsNullOrWhiteSpace(LastSweepDelayMsText)
            && LastSweepDelayMsText != "—"
            && LastSweepDelayMsText != "--"
            && double.TryParse(LastSweepDelayMsText, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            && DelayDistanceDisplayHelper.IsValidDelayValue(parsed))
        {
            measuredMs = parsed;
            hasMeasuredDelay = true;
        }
    }

    /// <summary>
    /// Rebuilds the chart delay panel and notifies its bound properties; a missing result falls
    /// back to the last sweep result.
    /// </summary>
    private void RefreshChartDelayDistancePanel(SweepMeasurementResult result = null)
    {
        var target = result ?? _lastSweepMeasurementResult;
        // The panel is cleared only when there is neither a valid sweep nor any result to show.
        if (!LastSweepValid && target == null)
        {
            ClearChartDelayDistancePanel();
            return;
        }

        // A failed quality snapshot replaces the panel with the invalid layout, but its warnings
        // are still logged and bound properties notified.
        if (_lastMeasurementQualitySnapshot.Kind == LastMeasurementQualityKind.Fail)
        {
            _chartDelayDistancePanel = DelayDistanceDisplayHelper.BuildInvalidPanel();
            LogDelayDistanceWarningsIfNeeded(_chartDelayDistancePanel.WarningLines);
            NotifyChartDelayDistancePanelChanged();
            return;
        }

        _chartDelayDistancePanel = DelayDistanceDisplayHelper.BuildPanel(
            BuildDelayDistanceDisplayInput(target));
        LogDelayDistanceWarningsIfNeeded(_chartDelayDistancePanel.WarningLines);
        NotifyChartDelayDistancePanelChanged();
    }
}
