/*
 * Keeps the main view model's measurement-health panel, mic-calibration badge, diagnostics text
 * and sweep chart series in step with the latest measurement state. RefreshMeasurementHealth reads
 * the SPL meter, the calibration state, the capture format and one high-frequency reliability
 * check. It then fills the status strings, gates the Suggest EQ command and updates the chart
 * visuals. Sweep chart data comes from a chain of Try… resolvers that fall back from a locked
 * source to the solver grid and then to raw single-sweep data. The diagnostics snapshot copies
 * state on the calling thread and formats and writes the file on a background task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.Display;
using MineLix.Services.Measurement;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Sets the state, its status text and the loaded flag together, then resyncs the badge.
    /// invalidDetail is read only for Invalid; a null or blank detail gives the generic message.
    /// </summary>
    private void SetMicCalibrationState(MicCalibrationState state, string? invalidDetail = null)
    {
        MicCalibrationState = state;
        MicCalibrationStatusText = state switch
        {
            MicCalibrationState.None => "File .cal đặt tuyến: chưa tải (khác hiệu chuẩn SPL 5s)",
            MicCalibrationState.Loaded => "Mic cal: đã tải (OK)",
            MicCalibrationState.LoadedLimited => $"Mic cal: đã tải (ít điểm — nên ≥ {10})",
            MicCalibrationState.Invalid => string.IsNullOrWhiteSpace(invalidDetail)
                ? "Mic cal: file không hợp lệ"
                : $"Mic cal: lỗi — {invalidDetail}",
            _ => "Mic cal: —"
        };
        // Both Loaded and LoadedLimited count as loaded; None and Invalid do not.
        IsMicCalibrationLoaded = state is MicCalibrationState.Loaded or MicCalibrationState.LoadedLimited;
        SyncMicCalibrationBadge();
    }

    /// <summary>
    /// Derives the badge label and kind from the current state alone. LoadedLimited and Invalid
    /// both map to Warning, and None or any other value maps to Neutral.
    /// </summary>
    private void SyncMicCalibrationBadge()
    {
        _micCalibrationBadge.Label = MicCalibrationState switch
        {
            MicCalibrationState.Loaded => "Mic: .cal OK",
            MicCalibrationState.LoadedLimited => "Mic: .cal mỏng",
            MicCalibrationState.Invalid => "Mic: .cal lỗi",
            MicCalibrationState.None => "Mic: chưa .cal",
            _ => "Mic: —"
        };
        _micCalibrationBadge.Kind = MicCalibrationState switch
        {
            MicCalibrationState.Loaded => StatusBadgeKind.Ok,
            MicCalibrationState.LoadedLimited => StatusBadgeKind.Warning,
            MicCalibrationState.Invalid => StatusBadgeKind.Warning,
            _ => StatusBadgeKind.Neutral
        };
    }

    /// <summary>
    /// Rebuilds every health string from current fields, so it can be called repeatedly. It ends by
    /// driving lamps, the Suggest EQ gate, the badge, the HF chart visuals, the alert and the
    /// operator UI.
    /// </summary>
    private void RefreshMeasurementHealth()
    {
        var spl = _splMeter;
        // false while DisplaySplDb is NaN or infinite, for example before the meter has produced a
        // value.
        bool hasSpl = double.IsFinite(spl.DisplaySplDb);
        bool lampsLive = ShouldDriveSplLevelLamps;
        // Low signal is flagged only while lamps are live and a level exists, and either test is
        // enough. Example: displayed −40 dB with block RMS 0.001 is still low, because 0.001 <
        // 0.0015.
        bool lowSignal = lampsLive && hasSpl && (spl.DisplaySplDb < -58.0 || spl.LastBlockRms < 0.0015);
        // Order matters: "not listening" wins over "no sample", which wins over "low signal".
        DiagHealthInput = !IsRtaListening ? "Không đo / chưa RTA" : !hasSpl ? "Chưa có mẫu" : lowSignal ? "Có thể quá thấp" : "OK";
        // Clipping means the last absolute peak reached 0.98 of full scale or more, and it is only
        // checked while lamps are live.
        bool clipping = lampsLive && spl.LastPeakAbsLinear >= 0.98;
        DiagInputClipping = clipping ? "Có thể clipping (≥0.98 FS)" : "OK";
        DiagMicLevel = hasSpl ? $"{spl.LastBlockRms:0.000} FS RMS (khối)" : "—";

        DiagHealthMicCal = MicCalibrationState switch
        {
            MicCalibrationState.None => "Thiếu .cal",
            MicCalibrationState.Loaded => "OK (mic)",
            MicCalibrationState.LoadedLimited => "Có file — ít điểm",
            MicCalibrationState.Invalid => "File .cal lỗi",
            _ => "—"
        };
        // A workflow calibration takes precedence. Otherwise an offset whose absolute value
        // exceeds 1e-6 dB counts as manually entered, so a float residue near zero reads as
        // uncalibrated.
        DiagHealthSplCal = SplWorkflowCalibrated ? "Đã workflow SPL" : Math.Abs(SplOffsetDb) > 1e-6 ? "Offset nhập tay" : "Chưa hiệu chuẩn SPL";
        // The sweep line is filled only when the selected signal type is Sweep, compared
        // case-insensitively.
        if (!string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
        {
            DiagHealthSweep = "— (không sweep)";
        }
        else if (LastSweepValid)
        {
            DiagHealthSweep = $"Hợp lệ · {LastSweepSampleCount} mẫu mono";
        }
        else
        {
            DiagHealthSweep = string.IsNullOrEmpty(LastSweepErrorSummary) ? "Chưa kết quả" : LastSweepErrorSummary!;
        }

        // Each failing check appends one reason, and the order of these checks fixes the order of
        // the summary text.
        var reasons = new List<string>();
        if (MicCalibrationState == MicCalibrationState.None)
        {
            reasons.Add("chưa file .cal đặt tuyến mic (tùy chọn; khác Mic Cal 5s / SPL)");
        }
        if (MicCalibrationState == MicCalibrationState.Invalid)
        {
            reasons.Add("file .cal đặt tuyến không đọc được");
        }
        if (MicCalibrationState == MicCalibrationState.LoadedLimited)
        {
            reasons.Add("file .cal ít điểm tần số");
        }
        // Added only when there is neither a workflow calibration nor a non-zero offset.
        if (!SplWorkflowCalibrated && Math.Abs(SplOffsetDb) < 1e-6)
            reasons.Add("SPL chưa offset");
        if (lowSignal)
            reasons.Add("tín hiệu thấp");
        if (clipping)
            reasons.Add("có thể clip");
        // A missing capture format gives 0, which skips the warning. Example: 16000 Hz while
        // listening adds a reason with Nyquist ~8000 Hz; 48000 Hz adds none.
        int capSrL = _audioEngine.CaptureWaveFormat?.SampleRate ?? 0;
        if (capSrL > 0 && capSrL < 44100 && (IsRtaListening || IsMeasuring))
        {
            double nyq = capSrL * 0.5;
            reasons.Add(
                $"mic Windows đang thu {capSrL} Hz (Nyquist ~{nyq:0} Hz) — tre trên đồ thị có thể bị cắt sớm so với phần mềm đo ở 48 kHz");
        }
        // Evaluated once and reused for the reason list, the HF warning, the diagnostics fields
        // and the chart visuals, so all of them agree.
        var hfCheck = EvaluateHighFrequencyReliability();
        if (hfCheck.Suspected)
            reasons.Add("dải trép có dấu hiệu thiếu tin cậy");
        // A failed sweep is reported only outside triple-sweep mode, with Sweep selected, and when
        // an error summary exists.
        if (!IsGalbevelTripleSweepMode && string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase)
            && !LastSweepValid && !string.IsNullOrEmpty(LastSweepErrorSummary))
        {
            reasons.Add("sweep Measure thường lỗi");
        }

        MeasurementHealthSummary = reasons.Count == 0
            ? "Phép đo: OK (theo chỉ báo nhanh)."
            : "Chú ý: " + string.Join(", ", reasons) + ".";

        // Reset on every call from the calibration state; it is empty for Loaded and LoadedLimited
        // unless the HF check appends text below.
        HfAccuracyWarning = MicCalibrationState switch
        {
            MicCalibrationState.None => "HF accuracy may be incorrect without mic calibration (.cal).",
            MicCalibrationState.Invalid => "HF accuracy may be incorrect because mic calibration file is invalid.",
            _ => string.Empty
        };
        if (hfCheck.Suspected)
        {
            // A space is inserted only when a calibration warning is already present, so a
            // suspected HF result alone starts without a leading space.
            var sep = string.IsNullOrWhiteSpace(HfAccuracyWarning) ? string.Empty : " ";
            HfAccuracyWarning = $"{HfAccuracyWarning}{sep}HF response looks bandwidth-limited/noisy in this measurement ({hfCheck.Reason}).";
        }
        DiagHfReliability = hfCheck.HfReliabilityText;
        DiagPlacementNote = hfCheck.PlacementNote;
        DiagConfidenceScore = hfCheck.ConfidenceScore;
        // Summaries over 120 characters keep their first 117 characters plus an ellipsis. Example:
        // a 150-character summary becomes 118 characters.
        InsightCoherence = MeasurementHealthSummary.Length > 120
            ? MeasurementHealthSummary[..117] + "…"
            : MeasurementHealthSummary;

        if (ShouldDriveSplLevelLamps)
        {
            UpdateSplSignalIndicators(spl);
        }
        else
        {
            ResetSplLevelLampsIdle();
        }

        // Level problems block Suggest EQ only while lamps are driven, so stopping RTA lifts the
        // block.
        bool suggestBlocked = ShouldDriveSplLevelLamps && (lowSignal || clipping);
        // Change detection raises the property and CanExecute notifications only when the gate
        // actually flips.
        if (suggestBlocked != _suggestEqBlockedByLevel)
        {
            _suggestEqBlockedByLevel = suggestBlocked;
            OnPropertyChanged(nameof(IsInputLevelAcceptableForSuggestEq));
            SuggestEqCommand.NotifyCanExecuteChanged();
        }

        // The hint is cleared whenever the gate is open.
        SplSuggestEqGateHint = suggestBlocked
            ? "Tín hiệu quá thấp hoặc clipping — chỉnh gain (hoặc tắt RTA) rồi mới Suggest EQ."
            : string.Empty;

        // The badge is resynced here as well as in SetMicCalibrationState, so a full refresh
        // always leaves it matching the state.
        SyncMicCalibrationBadge();
        ApplyHfReliabilityChartVisuals(hfCheck);
        NotifySeriousMeasurementAlert();
        RefreshOperatorModeUi();
    }

    /// <summary>
    /// Shows the "Measured (raw)" overlay from the inter-pass mean, or the last single sweep.
    /// </summary>
    private void SyncRawMeasuredOverlay()
    {
        // Without a plot there is nothing to update; the cached arrays stay as they are.
        if (AnalysisPlot is null)
        {
            return;
        }

        // The series is ensured first, so the hide call below works even on the first use.
        AnalysisPlotFactory.EnsureMeasuredRawSeries(AnalysisPlot);
        if (!ShowRawMeasuredOverlay)
        {
            AnalysisPlotFactory.SetMeasuredRawSeriesVisible(AnalysisPlot, false);
            return;
        }

        // Prefer the inter-pass mean; fall back to the last single sweep, then to the last accumulated pass.
        double[]? f = _lastGalbevelAveragedRawFreq;
        double[]? d = _lastGalbevelAveragedRawDb;
        // Arrays of different lengths are treated as missing.
        if (f is null || d is null || f.Length != d.Length)
        {
            f = _lastSingleSweepRawFreq;
            d = _lastSingleSweepRawDb;
        }

        // The accumulated passes are used when the earlier sources are missing, mismatched or have
        // fewer than 8 points; the last entry in the list is taken.
        if ((f is null || d is null || f.Length != d.Length || f.Length < 8) && _galbevelLockedAccumulatedRawPasses.Count > 0)
        {
            var last = _galbevelLockedAccumulatedRawPasses[^1];
            f = last.FreqHz;
            d = last.Db;
        }

        // If no source has at least 8 matching points, the series is hidden rather than drawn from
        // sparse data.
        if (f is null || d is null || f.Length != d.Length || f.Length < 8)
        {
            AnalysisPlotFactory.SetMeasuredRawSeriesVisible(AnalysisPlot, false);
            return;
        }

        AnalysisPlotFactory.UpdateMeasuredRawSpectrum(AnalysisPlot, f, d);
        // Visibility is set by finding the series by its title; if no title matches, the data is
        // updated but visibility stays unchanged.
        var s = AnalysisPlot.Series.OfType<OxyPlot.Series.LineSeries>().FirstOrDefault(z => z.Title == "Measured (raw)");
        if (s is not null)
        {
            s.IsVisible = true;
        }

        // true asks OxyPlot to re-read series data before redrawing.
        AnalysisPlot.InvalidatePlot(true);
    }

    /// <summary>Solver-grid DSP/EQ diagnostic (<c>_lastSolverMeasuredFreq</c> / <c>Db</c>) — not the display-raw inspector.</summary>
    private void SyncSolverMeasuredOverlay()
    {
        // Same pattern as the raw overlay, but with a single source and no fallback.
        if (AnalysisPlot is null)
        {
            return;
        }

        AnalysisPlotFactory.EnsureMeasuredSolverSeries(AnalysisPlot);
        if (!ShowSolverMeasuredOverlay)
        {
            AnalysisPlotFactory.SetMeasuredSolverSeriesVisible(AnalysisPlot, false);
            return;
        }

        var f = _lastSolverMeasuredFreq;
        var d = _lastSolverMeasuredDb;
        // Missing, mismatched or shorter-than-8 solver arrays hide the overlay.
        if (f is null || d is null || f.Length != d.Length || f.Length < 8)
        {
            AnalysisPlotFactory.SetMeasuredSolverSeriesVisible(AnalysisPlot, false);
            return;
        }

        AnalysisPlotFactory.UpdateMeasuredSolverSpectrum(AnalysisPlot, f, d);
        var s = AnalysisPlot.Series.OfType<OxyPlot.Series.LineSeries>().FirstOrDefault(x => x.Title == "Measured (solver grid)");
        if (s is not null)
        {
            s.IsVisible = true;
        }

        AnalysisPlot.InvalidatePlot(true);
    }
    /// <summary>Diagnostics · <see cref="MeasurementDiagnosticsText"/> — snapshot on UI, format + file write on background.</summary>
    private void RefreshMeasurementDiagnosticsSnapshot(string stageLabel)
    {
        // Every field read below is copied on the calling thread, so the background task never
        // reads view-model fields that may be reassigned meanwhile.
        DiagnosticLog.Measure("diagnostics_summary_started");
        var swTotal = Stopwatch.StartNew();

        var capDesc = _audioEngine.CaptureFormatDescription;
        // The live capture format is preferred when its rate or channel count is positive;
        // otherwise the values stored for the measurement are used.
        int capSr = _audioEngine.CaptureWaveFormat is { SampleRate: > 0 } wf ? wf.SampleRate : _measureCaptureSampleRate;
        int capCh = _audioEngine.CaptureWaveFormat is { Channels: > 0 } wf2 ? wf2.Channels : _measureCaptureChannels;
        // A playback rate of 0 or less falls back to the capture rate.
        int playSr = _measurePlaybackSampleRate > 0 ? _measurePlaybackSampleRate : capSr;
        string rtaSmooth = SelectedSmoothing;
        bool rtaOn = IsRtaListening;
        bool hfSuspected = EvaluateHighFrequencyReliability().Suspected;
        bool micLoaded = IsMicCalibrationLoaded;
        double? galbevelHfPass = _lastGalbevelInterPassHfMeanAbsDiffDb;
        // Arrays are cloned so later writes to the cached arrays cannot change what the task
        // formats; empty or null arrays become null.
        double[]? lastFreq = _lastMeasuredFreq is { Length: > 0 } lf ? (double[])lf.Clone() : null;
        double[]? lastDb = _lastMeasuredDb is { Length: > 0 } ld ? (double[])ld.Clone() : null;
        double[]? trunFreq = _lastGalbevelAveragedRawFreq is { Length: > 0 } trf ? (double[])trf.Clone() : null;
        double[]? trunDb = _lastGalbevelAveragedRawDb is { Length: > 0 } trd ? (double[])trd.Clone() : null;
        double[]? srawFreq = _lastSingleSweepRawFreq is { Length: > 0 } srf ? (double[])srf.Clone() : null;
        double[]? srawDb = _lastSingleSweepRawDb is { Length: > 0 } srd ? (double[])srd.Clone() : null;
        // Only point counts are needed for these grids, so no copy is made.
        int solBins = _lastSolverMeasuredFreq?.Length ?? 0;
        int dispBins = _lastMeasuredRawFreq?.Length ?? 0;
        // Fire-and-forget: the task is not awaited and its exceptions are handled inside, so the
        // caller returns at once.
        _ = Task.Run(() =>
        {
            try
            {
                var sb = new System.Text.StringBuilder(8192);
                // Detailed formatting is chosen when HF is suspected or the solver grid stops
                // below 19500 Hz. Example: a grid ending at 16000 Hz sets widerHf.
                bool widerHf = hfSuspected || (lastFreq is { Length: > 0 } freq && freq.Length > 0 && freq[^1] < 19500);
                AudioFrequencyLabelFormatter.AppendTwoPassDiagnosticsSection(
                    sb,
                    solverGridFreqHz: lastFreq,
                    solverGridDb: lastDb,
                    galbevelMeanRawDiagnosticFreqHz: trunFreq,
                    galbevelMeanRawDiagnosticDb: trunDb,
                    singleSweepRawFreqHz: srawFreq,
                    singleSweepRawDb: srawDb,
                    preferDetailedFrequencyCommas: widerHf,
                    forceAlwaysShowRatio: false);
                // One key=value line is appended after the formatted section; a null
                // galbevelHfPass formats as an empty value.
                var extra = $"stage={stageLabel} capture_fmt={capDesc} capSr={capSr} playbackSr={playSr} rta_smooth={rtaSmooth} rtaListening={rtaOn} hfSuspected={hfSuspected} micCalFile={micLoaded} galbevel_inter_hf_meanAbs={galbevelHfPass:F4} galbevel_raw_pts={trunFreq?.Length ?? 0} solver_pts={solBins} disp_pts={dispBins}";
                string full = sb + "\n" + extra + "\n";
                MeasurementDiagnosticsText = full;
                // The file body always ends with one newline.
                string logBody = sb + "\n" + extra + "\n";
                // Disk time is measured on its own, so the logged fmt+wire figure equals total
                // minus disk.
                var writeSw = Stopwatch.StartNew();
                DiagnosticFileLog.ReplaceAudioDiagnosticsFile(logBody);
                writeSw.Stop();
                swTotal.Stop();
                DiagnosticLog.Measure($"diagnostics_summary_ready [{stageLabel}] total_ms={swTotal.Elapsed.TotalMilliseconds:F1} fmt+wire_ms={(swTotal.Elapsed.TotalMilliseconds - writeSw.Elapsed.TotalMilliseconds):F1} disk_ms={writeSw.Elapsed.TotalMilliseconds:F1}");
            }
            catch (Exception ex)
            {
                // On any failure the diagnostics text shows a short error instead of a partial
                // report.
                MeasurementDiagnosticsText = "Diag lỗi: " + ShortError(ex);
                swTotal.Stop();
                DiagnosticLog.Measure($"diagnostics_summary_ready [{stageLabel}] FAILED total_ms={swTotal.Elapsed.TotalMilliseconds:F1} err={ex.GetType().Name}");
            }
        });
    }

    /// <summary>
    /// A null diagnostics text copies as empty. A clipboard failure is shown as a toast instead of
    /// propagating out of the command.
    /// </summary>
    [RelayCommand]
    private void CopyMeasurementDiagnostics()
    {
        try
        {
            System.Windows.Clipboard.SetText(MeasurementDiagnosticsText ?? string.Empty);
            PushToast("Đã copy chẩn đoán vào clipboard.");
        }
        catch (Exception ex)
        {
            PushToast("Copy: " + ShortError(ex));
        }
    }

    [RelayCommand]
    private void LoopbackValidationHint()
    {
        // Only sets guidance text; no audio routing is changed.
        StatusMessage =
            "Loopback: nối output → line-in (cùng SR), tắt AGC/NS Windows cho input; Measure · Sweep. " +
            "Nếu tre đầy đủ → mic/route là nguyên nhân; nếu vẫn cụt → xem Diagnostics (f_max vs Nyquist).";
        PushToast("Đã ghi hướng dẫn loopback vào Status.");
    }
    /// <summary>
    /// While SPL or Mic Cal suppression is active, the banner is cleared and the overlay is reset
    /// with a Nyquist of 0. Otherwise the banner is built from the HF check and the capture rate.
    /// </summary>
    private void ApplyHfReliabilityChartVisuals(HfReliabilityCheck hfCheck)
    {
        if (IsSplMicCalChartSuppressionActive)
        {
            ChartHfReliabilityBanner = string.Empty;
            if (AnalysisPlot is not null)
            {
                AnalysisPlotFactory.SetHighFrequencyReliabilityOverlay(AnalysisPlot, false, false, 0.0);
            }

            return;
        }

        var wf = _audioEngine.CaptureWaveFormat;
        // Half the capture rate, or 0 when the format is unknown.
        double qNyq = wf is { SampleRate: > 0 } ? wf.SampleRate * 0.5 : 0.0;
        // The band shows only when Nyquist falls below 20 kHz. Example: 32000 Hz gives 16000 and
        // shows it; 44100 Hz gives 22050 and does not.
        bool showNyquistBand = qNyq > 0 && qNyq < 20000.0;

        var parts = new List<string>();
        if (hfCheck.Suspected)
        {
            parts.Add("Vùng nền cam 8–20 kHz: đường tre có thể không phản ánh thực tế — kiểm tra file .cal, routing Windows (AGC/NS), và tránh boost HF mạnh.");
        }

        if (showNyquistBand)
        {
            parts.Add("Vùng trên Nyquist: không có dữ liệu thực do giới hạn sample rate.");
        }

        // The banner joins the parts with a space, or stays empty when no part applies.
        ChartHfReliabilityBanner = parts.Count > 0 ? string.Join(" ", parts) : string.Empty;

        if (AnalysisPlot is not null)
        {
            // The overlay receives the computed Nyquist, and the treble warning is refreshed only
            // when a plot exists.
            AnalysisPlotFactory.SetHighFrequencyReliabilityOverlay(AnalysisPlot, false, false, qNyq);
            RefreshSweepTrebleWarningDisplay();
        }
    }

    /// <summary>Thin chart banner while SPL or Mic Cal RTA is active (no live magnitude series).</summary>
    private void SyncMicCalChartDisplay()
    {
        // Acts only on transitions: _micCalChartDisplayUiActive holds the last mode applied, so
        // repeated calls in the same mode return immediately.
        var suppress = IsSplMicCalChartSuppressionActive;
        if (suppress == _micCalChartDisplayUiActive)
        {
            return;
        }

        if (suppress)
        {
            DiagnosticLog.Ui("MicCalDisplay mode_entered");
            // The flag is recorded before the plot check, so the mode counts as entered even
            // without a plot.
            _micCalChartDisplayUiActive = true;
            if (AnalysisPlot is null)
            {
                DiagnosticLog.Ui("MicCalDisplay chart_suppressed (AnalysisPlot null)");
                return;
            }

            ApplyMicCalChartSuppressionVisuals();
            DiagnosticLog.Ui("MicCalDisplay chart_suppressed");
            return;
        }

        DiagnosticLog.Ui("MicCalDisplay mode_exited");
        _micCalChartDisplayUiActive = false;
        RestoreMicCalChartAfterSuppression();
    }

    /// <summary>Strips measurement curves and marks the 1 kHz anchor frequency with a subtitle.</summary>
    private void ApplyMicCalChartSuppressionVisuals()
    {
        // Hides the raw and solver overlays and the HF overlay, then adds the Mic Cal subtitle and
        // the 1 kHz marker.
        if (AnalysisPlot is null)
        {
            return;
        }

        AnalysisPlotFactory.SetMeasuredRawSeriesVisible(AnalysisPlot, false);
        AnalysisPlotFactory.SetMeasuredSolverSeriesVisible(AnalysisPlot, false);
        AnalysisPlotFactory.SetHighFrequencyReliabilityOverlay(AnalysisPlot, false, false, 0.0);
        AnalysisPlotFactory.SetMicCalAnalysisSubtitle(AnalysisPlot, true);
        AnalysisPlotFactory.SetMicCalOneKhzMarker(AnalysisPlot, true);
        ChartHfReliabilityBanner = string.Empty;
    }

    /// <summary>Removes the cal-mode marker and restores curves from cached snapshot (no new measurement).</summary>
    private void RestoreMicCalChartAfterSuppression()
    {
        if (AnalysisPlot is null)
        {
            return;
        }

        // The marker and subtitle are removed before any curves return, so restored data never
        // shows under the cal-mode decorations.
        AnalysisPlotFactory.SetMicCalOneKhzMarker(AnalysisPlot, false);
        AnalysisPlotFactory.SetMicCalAnalysisSubtitle(AnalysisPlot, false);

        // A valid sweep result is restored through the sweep display path, which rebuilds phase
        // and overlays itself, so the RTA branch is skipped.
        if (LastSweepValid && _lastSweepMeasurementResult is not null)
        {
            ApplySweepMagnitudeDisplayModeToChart(adjustDbAxis: true);
            SyncSolverMeasuredOverlay();
            SyncRawMeasuredOverlay();
            ApplyHfReliabilityChartVisuals(EvaluateHighFrequencyReliability());
            ManualEq.RefreshAllOverlays();
            return;
        }

        var rtaFreq = _lastMeasuredFreq;
        // RTA data is redrawn only when frequency and dB arrays are non-empty and equal in length.
        if (rtaFreq is not null && rtaFreq.Length > 0 && _lastMeasuredDb is { Length: > 0 } rtaDb && rtaFreq.Length == rtaDb.Length)
        {
            // The SPL offset is applied for display only; the cached dB array is passed in
            // unchanged.
            var magWithSpl = ApplySplOffsetForRtaChartDisplay(rtaDb, SplOffsetDb);
            // Coherence is attached only when it has one value per frequency point; otherwise the
            // series is drawn without it.
            double[]? coh = _lastMeasuredCoherenceGamma2 is { Length: > 0 } gL && gL.Length == rtaFreq.Length
                ? _lastMeasuredCoherenceGamma2
                : null;
            TryUpdateMeasuredSpectrumOnChart(rtaFreq, magWithSpl, adjustDbAxisToFit: true, MeasuredSeriesSourceKind.RtaMeasured, coh, useLightInvalidation: false);
            if (IsGalbevelTripleSweepMode)
            {
                RefreshGalbevelLockedTargetOverlay();
            }
        }
        else
        {
            // With no RTA data to draw, only the vertical axis is refitted.
            AnalysisPlotFactory.RefitVerticalAxis(AnalysisPlot);
        }

        SyncSolverMeasuredOverlay();
        SyncRawMeasuredOverlay();
        RefreshSweepPhaseDisplay();
        ApplyHfReliabilityChartVisuals(EvaluateHighFrequencyReliability());
        ManualEq.RefreshAllOverlays();
    }
    /// <summary>
    /// Picks the magnitude series for the current display options. The compare view takes
    /// precedence, then the resolver chain; smoothing applies only when the resolved half-width is
    /// positive, otherwise a clone is returned.
    /// </summary>
    private bool TryGetSweepMagnitudeSeriesForSelectedMode(
        out double[] frequenciesHz,
        out double[] magnitudeDb,
        out IReadOnlyList<double>? coherenceGamma2)
    {
        // The out values are set to empty arrays first, so callers never see unassigned data when
        // false is returned.
        frequenciesHz = Array.Empty<double>();
        magnitudeDb = Array.Empty<double>();
        coherenceGamma2 = null;
        if (!LastSweepValid || _lastSweepMeasurementResult is null)
        {
            return false;
        }

        if (IsSmaartCompareViewActive &&
            TryBuildSmaartCompareMagnitudeSeries(out frequenciesHz, out var compareDb, out coherenceGamma2))
        {
            var halfCompare = SmaartCompareMagnitudeDisplayBuilder.ResolveCompareSmoothingHalfWidthOct(SelectedSweepDisplaySmoothing);
            magnitudeDb = halfCompare > 0
                ? MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(frequenciesHz, compareDb, halfCompare)
                : (double[])compareDb.Clone();
            return true;
        }

        if (!TryResolveSweepMagnitudeDisplaySource(out frequenciesHz, out var displayDb))
        {
            return false;
        }

        var half = OctaveSmoothingHelper.ResolveHalfWidthOct(SelectedSweepDisplaySmoothing);
        magnitudeDb = half > 0
            ? MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(frequenciesHz, displayDb, half)
            : (double[])displayDb.Clone();
        // Coherence is matched to the chosen grid after smoothing has decided that grid.
        coherenceGamma2 = TryResolveSweepCoherenceForDisplayGrid(frequenciesHz);
        return true;
    }

    /// <summary>
    /// Sweep chart source: the locked source first, then the <c>_lastMeasuredFreq</c> grid, then the raw single sweep.
    /// </summary>
    private bool TryResolveSweepMagnitudeDisplaySource(out double[] displayFreqHz, out double[] magnitudeDbUnsmoothed)
    {
        displayFreqHz = Array.Empty<double>();
        magnitudeDbUnsmoothed = Array.Empty<double>();
        if (TryResolveLockedSweepMagnitudeDisplaySource(out displayFreqHz, out magnitudeDbUnsmoothed))
        {
            return true;
        }

        var solverF = _lastMeasuredFreq;
        // The _lastMeasuredFreq grid is used only when its length lies between
        // AutoEqLivePreviewMinPointCount and MinCableCaptureInterleavedSamples inclusive. Within
        // it, the order is uncalibrated or canonical dB, resampled raw display, resampled single
        // sweep, then plain _lastMeasuredDb.
        if (solverF is { Length: >= AutoEqLivePreviewMinPointCount and <= MinCableCaptureInterleavedSamples })
        {
            displayFreqHz = (double[])solverF.Clone();
            // With mic-cal display off, the uncalibrated display dB is used if it matches the grid
            // length.
            if (!IsSweepDisplayMicCalibrationEnabled && _lastMeasuredDisplayUncalibratedDb is { Length: > 0 } displayUnc
                && displayUnc.Length == displayFreqHz.Length)
            {
                magnitudeDbUnsmoothed = (double[])displayUnc.Clone();
                return true;
            }

            if (IsSweepDisplayMicCalibrationEnabled
                && _lastMeasuredDisplayCanonicalDb is { Length: > 0 } displayCanonical
                && displayCanonical.Length == displayFreqHz.Length)
            {
                magnitudeDbUnsmoothed = (double[])displayCanonical.Clone();
                return true;
            }

            if (IsSweepDisplayMicCalibrationEnabled
                && _lastMeasuredRawFreq is { Length: > 0 } rawDispF
                && _lastMeasuredRawDb is { Length: > 0 } rawDispDb
                && rawDispF.Length == rawDispDb.Length)
            {
                // With mic-cal display on and no matching canonical array, the raw display
                // spectrum is resampled onto the grid.
                magnitudeDbUnsmoothed = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(rawDispF, rawDispDb, displayFreqHz);
                return true;
            }

            // With mic-cal display off and no uncalibrated array, the raw single sweep is
            // resampled onto the grid.
            if (!IsSweepDisplayMicCalibrationEnabled && _lastSingleSweepRawFreq is { Length: > 0 } invSepF
                && _lastSingleSweepRawDb is { Length: > 0 } invSepDb
                && invSepF.Length == invSepDb.Length)
            {
                magnitudeDbUnsmoothed = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(invSepF, invSepDb, displayFreqHz);
                return true;
            }

            // Last choice on this grid: _lastMeasuredDb, whatever the calibration setting, if its
            // length matches.
            if (_lastMeasuredDb is { Length: > 0 } ldm && ldm.Length == displayFreqHz.Length)
            {
                magnitudeDbUnsmoothed = (double[])ldm.Clone();
                return true;
            }
        }

        // Reached when the grid is missing, out of range, or nothing matched it.
        return TryResolveSweepMagnitudeRawFallback(out displayFreqHz, out magnitudeDbUnsmoothed);
    }

    private bool TryResolveSweepMagnitudeRawFallback(out double[] frequenciesHz, out double[] magnitudeDbUnsmoothed)
    {
        frequenciesHz = Array.Empty<double>();
        magnitudeDbUnsmoothed = Array.Empty<double>();
        // Rejects a missing or mismatched raw sweep, and one longer than
        // MinCableCaptureInterleavedSamples.
        if (_lastSingleSweepRawFreq is not { Length: > 0 } rawF
            || _lastSingleSweepRawDb is not { } rawD
            || rawF.Length != rawD.Length
            || rawF.Length > MinCableCaptureInterleavedSamples)
        {
            return false;
        }

        frequenciesHz = (double[])rawF.Clone();
        // With mic-cal display on, _lastMeasuredRawDb replaces the sweep dB only when its length
        // equals the raw grid; otherwise the single-sweep dB is used.
        double[] rawSource = IsSweepDisplayMicCalibrationEnabled && _lastMeasuredRawDb is { Length: > 0 } micSource
            && micSource.Length == frequenciesHz.Length
            ? (double[])micSource.Clone()
            : (double[])rawD.Clone();

        magnitudeDbUnsmoothed = rawSource;
        return true;
    }

    /// <summary>
    /// Returns coherence that has one value per display point: as-is when lengths match, resampled
    /// from the raw display grid when it matches that grid, otherwise null.
    /// </summary>
    private IReadOnlyList<double>? TryResolveSweepCoherenceForDisplayGrid(IReadOnlyList<double> displayFreqHz)
    {
        if (_lastMeasuredCoherenceGamma2 is not { Length: > 0 } gamma)
        {
            return null;
        }

        if (gamma.Length == displayFreqHz.Count)
        {
            return gamma;
        }

        if (_lastMeasuredRawFreq is { Length: > 0 } rawF && gamma.Length == rawF.Length)
        {
            return SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(rawF, gamma, displayFreqHz);
        }

        return null;
    }

    private void ApplySweepDisplayComparisonModeSelection(string mode)
    {
        // Any mode other than Raw Canonical turns comparison mode off.
        if (IsSweepComparisonModeEnabled && !string.Equals(mode, "Raw Canonical", StringComparison.Ordinal))
        {
            IsSweepComparisonModeEnabled = false;
        }

        // With the compare toggle off and no toggle sync running, this call only switches the
        // toggle on and skips the switch below.
        if (string.Equals(mode, SmaartCompareDisplayMode, StringComparison.Ordinal)
            && !IsSmaartCompareViewEnabled
            && !_syncingSmaartCompareToggle)
        {
            IsSmaartCompareViewEnabled = true;
            return;
        }

        switch (mode)
        {
            case "Raw Canonical":
                IsSweepDisplayMicCalibrationEnabled = false;
                SelectedSweepDisplaySmoothing = "Off";
                break;
            case "Calibrated":
                IsSweepDisplayMicCalibrationEnabled = true;
                SelectedSweepDisplaySmoothing = "Off";
                break;
            case SmaartCompareDisplayMode:
                ApplySmaartCompareDisplayPreset();
                break;
            default:
                // Other modes, such as Smoothed, only make sure smoothing is not Off.
                if (string.Equals(SelectedSweepDisplaySmoothing, "Off", StringComparison.Ordinal))
                {
                    SelectedSweepDisplaySmoothing = RtaDisplayResolutionHelper.DefaultSweepSmoothingLabel;
                }
                break;
        }
    }

    /// <summary>
    /// Maps the current options back to a mode name: cal off with smoothing Off gives Raw
    /// Canonical, cal on with Off gives Calibrated, and any smoothing gives Smoothed. Nothing
    /// changes while the compare view is active.
    /// </summary>
    private void UpdateSweepDisplayComparisonModeFromCurrentOptions()
    {
        if (IsSmaartCompareViewActive)
        {
            return;
        }

        var smoothingOff = string.Equals(SelectedSweepDisplaySmoothing, "Off", StringComparison.Ordinal);
        var target = !IsSweepDisplayMicCalibrationEnabled && smoothingOff
            ? "Raw Canonical"
            : IsSweepDisplayMicCalibrationEnabled && smoothingOff
                ? "Calibrated"
                : "Smoothed";
        // Writes only on change, avoiding a redundant property notification.
        if (!string.Equals(SelectedSweepDisplayComparisonMode, target, StringComparison.Ordinal))
        {
            SelectedSweepDisplayComparisonMode = target;
        }
    }

    private void ApplySweepMagnitudeSeriesToChart(bool adjustDbAxis, bool useLightInvalidation = false)
    {
        if (AnalysisPlot is null)
        {
            return;
        }

        if (!TryGetSweepMagnitudeSeriesForSelectedMode(out var f, out var magnitudeDb, out var sweepCoh))
        {
            return;
        }

        // The vertical display offset is applied after smoothing, so it shifts the curve without
        // changing its shape.
        magnitudeDb = ApplyChartVerticalDisplayOffsetToMagnitudes(magnitudeDb, _chartVerticalDisplayOffsetDb);
        TryUpdateMeasuredSpectrumOnChart(
            f,
            magnitudeDb,
            adjustDbAxis,
            MeasuredSeriesSourceKind.SweepMeasured,
            sweepCoh,
            useLightInvalidation);
        // Magnitude is hidden only in "Phase only" mode.
        bool phaseVisible = !string.Equals(SelectedSweepMagnitudePhaseDisplayMode, "Phase only", StringComparison.Ordinal);
        AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(
            AnalysisPlot,
            showMagnitudeSeries: phaseVisible,
            showCoherenceSeries: ShouldShowSweepCoherenceOnChart(phaseVisible),
            useLightInvalidation: useLightInvalidation);
        ApplySweepLiveChartSuppressionIfNeeded();
    }

    /// <summary>Full chart series swap, optional SPL overlay resync, then overlays.</summary>
    private void ApplySweepMagnitudeDisplayModeToChart(bool adjustDbAxis, bool thinApply = false)
    {
        // Smoothing is aligned with the chart's octave selection before the series is built, so
        // the series uses the aligned value.
        EnsureSweepSmoothingMatchesChartOctaveSelection();
        ApplySweepMagnitudeSeriesToChart(adjustDbAxis, useLightInvalidation: thinApply);
        // The thin path redraws without re-reading data and queues the overlay refresh instead of
        // rebuilding phase and overlays at once.
        if (thinApply)
        {
            if (TryApplyCachedPhaseChartThin())
            {
                AnalysisPhasePlot?.InvalidatePlot(updateData: false);
            }

            AnalysisPlot?.InvalidatePlot(updateData: false);
            QueueMeasurementChartOverlaysRefresh("magnitude-mode-thin");
            return;
        }

        // The full path rebuilds phase, manual EQ overlays and snapshot overlays immediately after
        // the series swap.
        RefreshSweepPhaseDisplay();
        ManualEq.RefreshAllOverlays();
        ReapplyAllMeasurementSnapshotOverlays();
    }
}
