/*
 * Part of the main view model that handles audio device selection, capture diagnostics, parametric
 * EQ band lists, header and wizard status, chart commands and the Measure/Stop flow. When a device
 * list refreshes, the selected device is found again by its stable id, and the capture sample rate
 * is turned into status text. Changes to PeqBands are rebuilt into a de-duplicated VisiblePeqBands
 * list, and a reentrancy flag guards that rebuild. Measure starts or stops a run. Stop then splits
 * into a pink-noise path that keeps the mic listening and a general path that tears audio down and
 * finalizes the analysis. A two-second one-shot timer checks whether a chosen output device was
 * switched back by something else.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32.SafeHandles;
using NAudio.Utils;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;
using MineLix.Services.Updates;
using MineLix.Views;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost,
    IIoConfigRoutingSink
{
    /// <summary>
    /// Tries up to three choices in order. First it looks for previousUiId, or pinnedUserId if
    /// previousUiId is empty. Next it looks for pinnedUserId again. Last, if takeFirstIfNoMatch is
    /// set, it takes the first item. Ids are compared with ordinal equality. Example: previousUiId
    /// "A" is not in the list and pinned "B" is, so the first block misses and the second block
    /// returns B. An empty list, or no match with takeFirstIfNoMatch false, gives null. The label
    /// is used only in log text.
    /// </summary>
    private static AudioDeviceItem? ResolveDeviceItemByStableId(
        ObservableCollection<AudioDeviceItem> items,
        string? previousUiId,
        string? pinnedUserId,
        bool takeFirstIfNoMatch,
        string label)
    {
        var tryPrimary = !string.IsNullOrEmpty(previousUiId) ? previousUiId : pinnedUserId;
        if (!string.IsNullOrEmpty(tryPrimary))
        {
            var hit = items.FirstOrDefault(x => x.DeviceId == tryPrimary);
            if (hit != null)
            {
                DiagnosticLog.Audio($"Refresh{label}: keep selected by id = '{tryPrimary}'");
                return hit;
            }
        }

        // This lookup only adds a match when the first attempt used previousUiId. When
        // pinnedUserId was already the primary try, it repeats that same lookup just to log that
        // the pinned id is missing.
        if (!string.IsNullOrEmpty(pinnedUserId))
        {
            var hit = items.FirstOrDefault(x => x.DeviceId == pinnedUserId);
            if (hit != null)
            {
                DiagnosticLog.Audio($"Refresh{label}: keep pinned user id = '{pinnedUserId}'");
                return hit;
            }

            DiagnosticLog.Audio($"Refresh{label}: pinned id not in list (device unplugged?) pinned='{pinnedUserId}'");
        }

        if (takeFirstIfNoMatch && items.Count > 0)
        {
            DiagnosticLog.Audio($"Refresh{label}: fallback to [0] '{items[0].DisplayName}' (id='{items[0].DeviceId}')");
            return items[0];
        }

        return null;
    }

    /// <summary>
    /// Reads the engine's capture format. A null format resets the rate to 0, shows placeholder
    /// dashes, and returns before the buffer and advanced I/O lines are refreshed.
    /// </summary>
    private void SyncCapturePathDiagnosticsFromEngine()
    {
        var wf = _audioEngine.CaptureWaveFormat;
        if (wf == null)
        {
            ActualSampleRate = 0;
            InputSrNyquistLine = "Input SR thực: — | Capture: — | Nyquist: —";
            return;
        }

        var sr = wf.SampleRate;
        ActualSampleRate = sr;
        // Integer division, so 48000 gives 24000, 44100 gives 22050, and an odd rate drops its
        // half.
        var nyquist = sr / 2;
        var cap = _audioEngine.CaptureShareModeLabel ?? "—";
        InputSrNyquistLine = $"Input SR thực: {sr} Hz | Capture: {cap} | Nyquist: {nyquist} Hz";

        // The warning fires only when the low rate differs from the last rate that was warned
        // about, and the field changes only when a warning fires. So 16000 → 48000 → 16000 warns
        // once, while 16000 → 22050 → 16000 warns three times.
        if (sr > 0 && sr < 44_100 && sr != _lastLowSrWarningSampleRate)
        {
            _lastLowSrWarningSampleRate = sr;
            PushToast("⚠ Input sample rate thấp (ví dụ 16 kHz). HF trên 8 kHz không đáng tin.");
        }

        RefreshActualBufferFromEngine();
        RefreshAdvancedIoStatusLines();
    }

    /// <summary>
    /// Queued at Loaded priority so the plot is built after the view has loaded. The null check
    /// inside the callback means several scheduled calls create the plot only once.
    /// </summary>
    private void ScheduleAnalysisPlotCreation()
    {
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        dispatcher.BeginInvoke(
            () =>
            {
                if (AnalysisPlot != null)
                {
                    return;
                }

                // The plot must exist before the session reset posts PEQ annotations onto it and
                // before the EQ and sweep-delay overlays are redrawn.
                EnsureAnalysisPlotInitialized();
                ResetAnalysisSession(postPlotPeqAnnotations: true);
                ManualEq.RefreshAllOverlays();
                RefreshAnalyzerSweepDelayOverlay();
            },
            DispatcherPriority.Loaded);
    }

    private void OnPeqBandsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // NormalizeVisiblePeqBands sets this flag while it rebuilds the list. Any change
        // notification that reaches this handler during the rebuild is ignored instead of starting
        // the rebuild again.
        if (_isNormalizingPeqBands)
        {
            return;
        }

        // Normalizing first means the suggested-bands flag and overlays below see the rebuilt,
        // de-duplicated list.
        NormalizeVisiblePeqBands();
        SyncSuggestedEqBandsFlag();
        ResubscribePeqBandPropertyChangedForSolverCorrection();
        RefreshGalbevelEqCorrectionOverlay();
        // Legend layout is adjusted only after a completed triple-sweep pass in locked mode with a
        // plot present. The advanced-overlay switch picks the simple three-line legend or the
        // predicted-EQ legend.
        if (IsGalbevelTripleSweepMode && GalbevelLockedTripleCompleted && AnalysisPlot != null)
        {
            if (!ShowGalbevelLockedAdvancedOverlays)
            {
                AnalysisPlotFactory.ApplyGalbevelLockedSimpleThreeLineLegend(AnalysisPlot);
            }
            else
            {
                AnalysisPlotFactory.ApplyManualEqPredictedLegendState(AnalysisPlot);
            }
        }
    }

    private void SyncSuggestedEqBandsFlag()
    {
        // Uses the de-duplicated visible count, not PeqBands. It then raises change notifications
        // for the export and reset properties computed from it, and re-queries ResetCommand.
        HasSuggestedEqBands = VisiblePeqBands.Count > 0;
        OnPropertyChanged(nameof(CanExportSummary));
        OnPropertyChanged(nameof(CanResetSession));
        OnPropertyChanged(nameof(ExportButtonTooltip));
        OnPropertyChanged(nameof(ResetButtonTooltip));
        ResetCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// True only while NormalizeVisiblePeqBands is running; OnPeqBandsCollectionChanged checks it.
    /// </summary>
    private bool _isNormalizingPeqBands;

    private void NormalizeVisiblePeqBands()
    {
        // The finally block clears the flag even if building the rows throws, so later collection
        // changes are not ignored for good.
        try
        {
            _isNormalizingPeqBands = true;
            VisiblePeqBands.Clear();
            var normalized = BuildDistinctPeqRows(PeqBands);
            foreach (var row in normalized)
            {
                VisiblePeqBands.Add(row);
            }
        }
        finally
        {
            _isNormalizingPeqBands = false;
        }
    }

    /// <summary>
    /// Keeps the first row for each key of type, frequency rounded to 1 Hz, gain to 0.1 dB and Q to
    /// 0.01. Example: rows of the same type at 1000.4 Hz / 3.04 dB / Q 0.702 and 999.6 Hz / 2.96 dB
    /// / Q 0.698 both round to 1000 / 3 / 0.7, so the second is dropped. IsEnabled and Note are not
    /// in the key, so the earlier row wins whatever its enabled state.
    /// </summary>
    private static IReadOnlyList<PeqBandRow> BuildDistinctPeqRows(IEnumerable<PeqBandRow> source)
    {
        var normalized = new List<PeqBandRow>();
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in source)
        {
            var roundedFreq = Math.Round(row.Frequency, 0, MidpointRounding.AwayFromZero);
            var roundedGain = Math.Round(row.Gain, 1, MidpointRounding.AwayFromZero);
            var roundedQ = Math.Round(row.Q, 2, MidpointRounding.AwayFromZero);
            var key = $"{row.Type}|{roundedFreq}|{roundedGain}|{roundedQ}";
            if (!seenKeys.Add(key))
            {
                continue;
            }

            // Each survivor is a new row holding the unrounded values. Renumbering Band below
            // therefore leaves the source rows unchanged.
            normalized.Add(new PeqBandRow
            {
                Band = row.Band,
                Type = row.Type,
                Frequency = row.Frequency,
                Gain = row.Gain,
                Q = row.Q,
                IsEnabled = row.IsEnabled,
                Note = row.Note
            });
        }

        // Bands are renumbered 1..n in surviving order. For source bands 1, 2 and 3 where 2
        // duplicates 1, the survivors become 1 and 2.
        for (var i = 0; i < normalized.Count; i++)
        {
            normalized[i].Band = i + 1;
        }

        return normalized;
    }

    private void SyncHeaderIoHealth()
    {
        // A null status becomes empty and falls through to Ready. Matching is a lowercase
        // substring check against English and Vietnamese keywords.
        var status = AudioDeviceStatus?.ToLowerInvariant() ?? string.Empty;
        // Error keywords are checked before warning keywords, so a status containing both is
        // reported as Error.
        if (status.Contains("error") || status.Contains("lỗi") || status.Contains("fail") ||
            status.Contains("invalid") || status.Contains("mất kết nối") || status.Contains("sự cố"))
        {
            HeaderIoHealth = HeaderIoHealth.Error;
        }
        else if (status.Contains("warn") || status.Contains("cảnh") || status.Contains("clip") ||
                 status.Contains("dropout"))
        {
            HeaderIoHealth = HeaderIoHealth.Warning;
        }
        else
        {
            HeaderIoHealth = HeaderIoHealth.Ready;
        }
    }

    private void SyncWizardUi()
    {
        foreach (var step in WizardSteps)
        {
            // Exactly the steps whose number equals CurrentWizardStep are marked current; if none
            // match, none are.
            step.IsCurrent = step.StepNumber == CurrentWizardStep;
        }
    }

    /// <summary>
    /// Both axis lookups return null when there is no plot or no matching axis. The frequency axis
    /// is the first horizontal log axis, and the dB axis is the first linear axis on the left.
    /// </summary>
    private LogarithmicAxis? FreqAxis => AnalysisPlot?.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.IsHorizontal());
    private LinearAxis? DbAxis => AnalysisPlot?.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left);

    [RelayCommand]
    private void SetWizardStep(int? step)
    {
        // Null or any value outside 1..5 is ignored and the current step is kept.
        if (step is null or < 1 or > 5)
        {
            return;
        }

        CurrentWizardStep = step.Value;
    }

    [RelayCommand]
    private void ChartReset()
    {
        ResetChartOctaveDisplayToDefault();
        // Giữ phạm vi X cố định (log) thay vì autoscale toàn cục
        AnalysisPlotFactory.EnsureFixedFrequencyAxisRange(AnalysisPlot, "Reset");
        // The Y-axis reset depends on the mode. Pink noise forces the RTA magnitude axis. A sweep
        // scroll context zeroes the scroll offset before applying the sweep view. Otherwise a
        // fixed −24..+24 dB view is used, if a left linear axis exists.
        if (IsPinkNoiseSignalType(SelectedSignalType))
        {
            ApplyRtaMagnitudeAxisForCurrentMode(force: true);
        }
        else if (IsSweepMagnitudeYScrollContext())
        {
            _rtaMagnitudeAxisScrollDb = 0;
            ApplySweepMagnitudeAxisView(force: true);
        }
        else if (DbAxis != null)
        {
            AnalysisPlotFactory.ApplyLinearAxisViewRange(DbAxis, -24, 24);
        }
        // Passing true also refreshes the series data. The phase chart's axes are reset on their
        // own afterwards.
        AnalysisPlot?.InvalidatePlot(true);
        AnalysisPlotFactory.ResetAnalysisPhaseChartAxes(AnalysisPhasePlot);
    }

    /// <summary>
    /// The focus and zoom commands do not change the frequency range. Each one re-applies the fixed
    /// log range and passes a reason label naming the action.
    /// </summary>
    [RelayCommand]
    private void ChartFocusLow()
    {
        RestoreFixedFrequencyView("FocusLowBlocked");
    }

    [RelayCommand]
    private void ChartFocusMid()
    {
        RestoreFixedFrequencyView("FocusMidBlocked");
    }

    [RelayCommand]
    private void ChartFocusHigh()
    {
        RestoreFixedFrequencyView("FocusHighBlocked");
    }

    private void RestoreFixedFrequencyView(string reason)
    {
        AnalysisPlotFactory.EnsureFixedFrequencyAxisRange(AnalysisPlot, reason);
        // False redraws without refreshing series data, since only the axis range was re-applied.
        AnalysisPlot?.InvalidatePlot(false);
    }

    [RelayCommand]
    private void ChartZoomIn()
    {
        RestoreFixedFrequencyView("ZoomInBlocked");
    }

    [RelayCommand]
    private void ChartZoomOut()
    {
        RestoreFixedFrequencyView("ZoomOutBlocked");
    }

    /// <summary>
    /// Re-applies the fixed frequency range under its own reason label, like the zoom commands.
    /// </summary>
    private void ZoomFreq(double factor)
    {
        RestoreFixedFrequencyView("ZoomFreqBlocked");
    }

    /// <summary>
    /// A null device gives false. Otherwise it is a case-insensitive substring match of the display
    /// name against one vendor string.
    /// </summary>
    private static bool IsLikelyRealtekOutput(AudioDeviceItem? d) =>
        d != null && d.DisplayName.Contains("Realtek", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or anything matched by IsLikelyRealtekOutput gives false, so a name containing both
    /// vendor strings is not watched. Otherwise any of the four substrings gives true.
    /// </summary>
    private static bool IsLikelyFocusriteScarlettWatch(AudioDeviceItem? d)
    {
        if (d == null || IsLikelyRealtekOutput(d))
        {
            return false;
        }

        var n = d.DisplayName;
        return n.Contains("Focusrite", StringComparison.OrdinalIgnoreCase)
               || n.Contains("Scarlett", StringComparison.OrdinalIgnoreCase)
               || n.Contains("2i2", StringComparison.OrdinalIgnoreCase)
               || n.Contains("2i4", StringComparison.OrdinalIgnoreCase);
    }

    private void EnsureOutputRollbackTimer()
    {
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        // The DispatcherTimer constructor that takes a callback starts the timer. An existing
        // timer is stopped and started again so the full two seconds count from this call.
        if (_outputRollbackWatchTimer == null)
        {
            _outputRollbackWatchTimer = new DispatcherTimer(
                TimeSpan.FromSeconds(2),
                DispatcherPriority.Background,
                OnOutputRollbackWatchTick,
                dispatcher);
        }
        else
        {
            _outputRollbackWatchTimer.Stop();
            _outputRollbackWatchTimer.Start();
        }
    }

    private void StopOutputRollbackWatch()
    {
        _outputRollbackWatchTimer?.Stop();
        // Clearing the expected values makes any tick that is still pending return at once.
        _watchExpectedOutputId = null;
        _watchExpectedOutputName = null;
    }

    /// <summary>Chỉ theo dõi Scarlett/Focusrite — không watch Realtek.</summary>
    private void StartOrRestartOutputRollbackWatch(AudioDeviceItem? value)
    {
        if (value == null)
        {
            StopOutputRollbackWatch();
            return;
        }

        // The selected device becomes the expected output, and the two-second check is armed or
        // restarted.
        if (IsLikelyFocusriteScarlettWatch(value))
        {
            _watchExpectedOutputId = value.DeviceId;
            _watchExpectedOutputName = value.DisplayName;
            EnsureOutputRollbackTimer();
        }
        else if (!IsLikelyRealtekOutput(value))
        {
            StopOutputRollbackWatch();
        }
    }

    private void OnOutputRollbackWatchTick(object? sender, EventArgs e)
    {
        // The check is one-shot: the timer is stopped and the expected values are taken and
        // cleared before anything is compared. Each armed selection is therefore checked at most
        // once.
        _outputRollbackWatchTimer?.Stop();
        var expectedId = _watchExpectedOutputId;
        var expectedName = _watchExpectedOutputName;
        _watchExpectedOutputId = null;
        _watchExpectedOutputName = null;
        if (expectedId == null)
        {
            return;
        }

        if (string.Equals(SelectedOutputDeviceId, expectedId, StringComparison.Ordinal))
        {
            return;
        }

        // Example: the watch was armed for id X, and two seconds later the selection is Y whose
        // name matches the other vendor string, so the dialog opens. If Y is any other device,
        // nothing happens.
        if (SelectedOutput != null && IsLikelyRealtekOutput(SelectedOutput) &&
            !string.Equals(SelectedOutput.DeviceId, expectedId, StringComparison.Ordinal))
        {
            ShowOutputRollbackDiagnostic(expectedId, expectedName);
        }
    }

    /// <summary>
    /// Collects expected and current selection, the pinned output id, fixed hint lines and the last
    /// 80 lines from ZenveTecDiag into one text. It shows that text in a modal dialog owned by the
    /// main window when there is one.
    /// </summary>
    private void ShowOutputRollbackDiagnostic(string expectedId, string? expectedName)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== Galbevel Auto EQ — Output tự đổi về Realtek (chẩn đoán) ===");
        sb.AppendLine($"Thời gian: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
        sb.AppendLine($"Thiết bị đã chọn (mong đợi): {expectedName ?? "—"}");
        sb.AppendLine($"Id mong đợi: {expectedId}");
        sb.AppendLine($"Hiện tại trên UI: {SelectedOutput?.DisplayName ?? "null"}");
        sb.AppendLine($"Id hiện tại: {SelectedOutputDeviceId ?? "—"}");
        sb.AppendLine($"Pinned output (_pinned): {_pinnedOutputDeviceId ?? "—"}");
        sb.AppendLine();
        sb.AppendLine("--- Gợi ý nguyên nhân (kiểm tra log bên dưới) ---");
        sb.AppendLine("- Refresh sau enumerate: id cũ (Realtek) từng bị ưu tiên trước id mới — đã sửa snapshot sau await.");
        sb.AppendLine("- RefreshAudioDevicesAsync / WASAPI có thể gán lại default (Realtek) nếu pinned không khớp list.");
        sb.AppendLine("- InitOutput / StartCapture thất bại → logic khôi phục selection.");
        sb.AppendLine("- Binding SelectedValue vs danh sách Outputs sau refresh.");
        sb.AppendLine();
        sb.AppendLine("--- ZenveTecDiag (80 dòng cuối) ---");
        sb.AppendLine(ZenveTecDiag.GetTailLines(80));

        var diag = new OutputRollbackDiagnosticWindow(sb.ToString());
        var owner = Application.Current?.MainWindow;
        if (owner != null)
        {
            diag.Owner = owner;
        }
        diag.ShowDialog();
    }

    /// <summary>Thay đổi <see cref="IsMeasuring"/>: dừng tone/cal, cập nhật nút và trạng thái UI.</summary>
    private void ApplyIsMeasuringChangedSideEffects(bool value)
    {
        // Starting a run stops the calibration tone, clears the sweep-delay overlay and arms the
        // capture watch grace. Ending a run stops the progress UI timer and resets the audio I/O
        // watch interval.
        if (value)
        {
            StopCalToneInternal();
            ClearAnalyzerSweepDelayOverlay();
            ArmAudioIoCaptureWatchGrace();
        }
        else
        {
            StopMeasureProgressUiTimer();
            UpdateAudioIoWatchTimerInterval();
        }
        RefreshOperatorAutoPanelUi();
        // Health is not recomputed while the view model is being built or a session is being
        // restored.
        if (!_mainViewModelInitializing && !_restoringSession)
        {
            RefreshMeasurementHealth();
        }
        OnPropertyChanged(nameof(CanResetSession));
        OnPropertyChanged(nameof(ResetButtonTooltip));
        // These commands depend on IsMeasuring in their CanExecute checks, so they are re-queried
        // after every change.
        ToggleCalToneCommand.NotifyCanExecuteChanged();
        MicCal5SecondsCommand.NotifyCanExecuteChanged();
        // Pink RTA and Noise TF play are gated on the measurement and the selected mic as well.
        TogglePinkRtaPlayCommand.NotifyCanExecuteChanged();
        ToggleNoiseTfPlayCommand.NotifyCanExecuteChanged();
        RunBetaIoCheckCommand.NotifyCanExecuteChanged();
        MeasureCommand.NotifyCanExecuteChanged();
        NotifyReadinessMeasureCommands();
        ResetCommand.NotifyCanExecuteChanged();
        SyncMeasurementFlowState();
        RefreshStatusBarSummaries();
        RequestPhaseToolsUiRefresh(false);
        RefreshOperatorCleanUi();
        NotifyCableTestStartGateChanged();
        OnPropertyChanged(nameof(ShowChartPanelReadyPlaceholder));
        OnPropertyChanged(nameof(IsPhaseMatchBusy));
        RefreshSubAlignUi();
        NotifySweepQualityUiOnMeasureStateChanged();
    }

    private void SyncHeaderMetrics()
    {
        SampleRateDisplay = string.IsNullOrWhiteSpace(SelectedSampleRate) ? "—" : SelectedSampleRate;
        // Blank gives a dash, "Auto" in any case gives "Auto", and any other value gets a samples
        // suffix, so "256" becomes "256 spl".
        BufferDisplay = string.IsNullOrWhiteSpace(SelectedBuffer)
            ? "—"
            : string.Equals(SelectedBuffer, "Auto", StringComparison.OrdinalIgnoreCase)
                ? "Auto"
                : SelectedBuffer + " spl";
        RefreshStatusBarSummaries();
    }

    private void RefreshNextStep()
    {
        // Checks run in priority order: devices, Galbevel triple mode, signal type, vocal target,
        // target preset. Missing prerequisites force step 1. The ready branches only raise the
        // step to 2 and never lower a later step.
        if (SelectedMic == null)
        {
            NextStepHint = "Chọn Input Device trong Audio I/O, rồi Measure.";
            CurrentWizardStep = 1;
        }
        else if (SelectedOutput == null)
        {
            NextStepHint = "Chọn Output Device, kiểm tra sample rate / buffer, rồi Measure.";
            CurrentWizardStep = 1;
        }
        else if (IsGalbevelTripleSweepMode)
        {
            // The Music and Vocal modes get their own hints; every other mode falls to the default
            // locked-mode text.
            NextStepHint = SelectedAnalysisModeItem?.Mode switch
            {
                MeasurementAnalysisMode.GalbevelMusicAutoEq =>
                    "Galbevel Music: bấm Measure từng lần (1/3 → 2/3 → 3/3). Sau pass 3, PEQ theo Galbevel Music + speaker model.",
                MeasurementAnalysisMode.GalbevelVocalAutoEq =>
                    "Galbevel Vocal: bấm Measure từng lần (1/3 → 2/3 → 3/3). Sau pass 3, PEQ theo Galbevel Vocal + speaker model.",
                _ => "Galbevel Locked: bấm Measure từng lần (1/3 → 2/3 → 3/3). Sau pass 3, app tự tổng hợp và tạo PEQ correction."
            };
            if (CurrentWizardStep < 2)
            {
                CurrentWizardStep = 2;
            }
        }
        else if (string.IsNullOrWhiteSpace(SelectedSignalType))
        {
            NextStepHint = "Chọn loại tín hiệu đo (Pink noise hoặc Sweep).";
            CurrentWizardStep = 1;
        }
        else if (IsVocalMicAutoEqMode)
        {
            if (SelectedVocalTargetProfileItem == null)
            {
                NextStepHint = "Chọn đường chuẩn vocal (preset hoặc Custom).";
                CurrentWizardStep = 1;
            }
            else
            {
                NextStepHint = "Vocal Mic: dùng Sweep — Measured từ mic thu loa; chỉnh target rồi Suggest EQ.";
                if (CurrentWizardStep < 2)
                {
                    CurrentWizardStep = 2;
                }
            }
        }
        else if (SelectedTargetPreset == null)
        {
            NextStepHint = "Chọn Target Curve trước khi Suggest EQ.";
            CurrentWizardStep = 1;
        }
        else
        {
            NextStepHint = "Sẵn sàng — Measure để xem response, Stop nếu cần, Suggest EQ rồi Export.";
            if (CurrentWizardStep < 2)
            {
                CurrentWizardStep = 2;
            }
        }
    }


    [RelayCommand]
    private void AddVocalTargetPointRow()
    {
        // New rows start at 1000 Hz and 0 dB for the user to edit.
        VocalCustomTargetPoints.Add(new VocalTargetPointRow { FrequencyHz = 1000, GainDb = 0 });
    }

    [RelayCommand]
    private void ApplyVocalTargetToChart()
    {
        // Does nothing outside vocal-mic mode or before the plot exists; no toast is shown in that
        // case.
        if (!IsVocalMicAutoEqMode || AnalysisPlot == null)
        {
            return;
        }

        ApplyVocalTargetToPlot();
        PushToast("Đã cập nhật đường Target trên chart.");
    }

    [RelayCommand(CanExecute = nameof(CanMeasureOrStopPinkNoise))]
    private async Task MeasureAsync()
    {
        // The same command doubles as Stop while a pink-noise run can be stopped from the UI. Its
        // CanExecute accepts either case. ConfigureAwait(true) keeps the continuation on the UI
        // context.
        if (CanStopPinkNoiseMeasureFromUi())
        {
            Stop();
            return;
        }

        await StartMeasureAsync(false).ConfigureAwait(true);
    }

    internal void MeasureFromHotkey()
    {
        // Uses the same CanExecute gate as the button. The returned task is discarded, so the
        // hotkey does not wait for the run.
        if (MeasureCommand.CanExecute(null))
        {
            _ = MeasureCommand.ExecuteAsync(null);
        }
    }

    private bool CanMeasureOrStopPinkNoise() => CanStopPinkNoiseMeasureFromUi() || CanMeasure();

    private bool CanMeasure()
    {
        // Offline sessions never allow a new measurement.
        if (IsOfflineMeasurementSession)
            return false;
        // Every condition from the setup helper through the cable-test check is combined into the
        // second argument. The FIR-verify gate then makes the final decision from that argument
        // and its own running flag.
        return FirVerifyActionGate.CanStartManualMeasure(IsFirVerifyRunningForActionGate,
               MeasurementSetupHelper.CanStartMeasure(
               SelectedMeasurementSetupKind,
               IsMeasuring,
               IsAudioBackendPendingRestart,
               AsioDriverNames.Count,
               SelectedAsioDriverName,
               SelectedMic != null,
               SelectedOutput != null)
            && IsAsioChannelMapValidForMeasure()
            && IsOperatorIoRoutingValidForAction()
            && !ShowAsioInitFailureWarning
            && !IsMeasureRunGateBusy
            && !IsCableTestRunning);
    }

    [RelayCommand]
    private void Stop()
    {
        // Elapsed times from here are written to the log after each stage of the stop.
        long t0 = Environment.TickCount64;
        DiagnosticLog.Ui($"Stop_begin queueSamples≈{_audioEngine.CaptureSampleQueue.AvailableSamples}");

        // A pink-noise run in flight takes its own path, which stops playback but keeps the mic
        // capture for the ambient RTA.
        if (IsPinkNoiseMeasureInFlight())
        {
            StopPinkNoiseMeasureKeepAmbientRta(t0);
            return;
        }

        CancelSweepAnalysis("Stop requested");
        _measureHandoffCts?.Cancel();

        _inputMonitorActive = false;
        _measureProgressTimer?.Stop();
        if (_measureProgressTimer != null)
        {
            // Detaching the handler keeps OnMeasureProgressTick from running for this timer until
            // it is attached again.
            _measureProgressTimer.Tick -= OnMeasureProgressTick;
        }

        StopMeasureProgressHost();
        // Live RTA is stopped before the audio stop, and the ASIO session is torn down only after
        // both.
        StopLiveRta();
        DiagnosticLog.Ui($"Stop_after_stopLiveRta +{Environment.TickCount64 - t0} ms");
        TryStopAudioForMeasure();
        DiagnosticLog.Ui($"Stop_after_tryStopAudio +{Environment.TickCount64 - t0} ms");
        if (!IsPinkNoiseMeasureInFlight())
        {
            TryTeardownAsioSessionAfterMeasure("user_stop");
        }

        // Read before IsMeasuring is cleared. A sweep is finalized in the background, and its
        // callback decides on the input monitor. Other signal types finalize at once, restart the
        // pink ambient monitor when needed, and then request the monitor.
        var stopSweep = string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase);
        IsMeasuring = false;
        StatusMessage = stopSweep
            ? "Đã dừng sweep — đang hoàn tất phân tích…"
            : "Đã dừng đo và phát — RTA input sẽ bật lại nếu có mic.";
        SyncAudioHardwareStatus();
        if (stopSweep)
        {
            BeginTryFinalizeSweepMeasurement(() =>
            {
                if (ShouldRequestInputMonitorAfterMeasureComplete("user_stop"))
                {
                    RequestInputMonitorIfExplicitlyNeeded("Stop");
                }
                else
                {
                    DiagnosticLog.Measure("skip_auto_monitor source=Stop reason=sweep_idle_no_live_rta");
                }

                DiagnosticLog.Ui($"Stop_deferred_after_finalize +{Environment.TickCount64 - t0} ms");
            });
        }
        else
        {
            TryFinalizeSweepMeasurementAndUpdatePlot();
            if (IsPinkNoiseSignalType(SelectedSignalType))
            {
                EnsurePinkModeAmbientMicMonitor("user_stop_pink_idle");
            }

            RequestInputMonitorIfExplicitlyNeeded("Stop");
            DiagnosticLog.Ui($"Stop_dispatched_tryStartMonitor +{Environment.TickCount64 - t0} ms");
        }

        // Transient flow flags are reset on this path whichever signal type was stopped.
        _measurementFlowTracker.ResetTransientFlags();
        SyncMeasurementFlowState();
    }

    /// <summary>
    /// Stops only pink playback and progress tracking, so the capture stays open for ambient RTA.
    /// </summary>
    private void StopPinkNoiseMeasureKeepAmbientRta(long t0)
    {
        CancelSweepAnalysis("Stop requested");
        _measureHandoffCts?.Cancel();
        _measureProgressTimer?.Stop();
        if (_measureProgressTimer != null)
        {
            _measureProgressTimer.Tick -= OnMeasureProgressTick;
        }

        StopMeasureProgressHost();
        StopPinkNoisePlaybackOnly();
        DiagnosticLog.Ui($"Stop_pink_playback_only +{Environment.TickCount64 - t0} ms");
        IsMeasuring = false;
        // When the wizard capture cannot be finalized, the run is sealed as stopped early with
        // whatever has been accumulated.
        if (!TryFinalizeAutoEqWizardCaptureOnPinkComplete())
        {
            // Stopped mid-capture: still seal the UI so the user sees a result from whatever data was accumulated.
            if (IsNoiseTfOperatorMode())
            {
                FinalizeNoiseTfMeasurementUi(stoppedEarly: true);
            }
            else
            {
                FinalizePinkNoiseMeasurementUi(stoppedEarly: true);
            }

            LogPinkRoomEqAccumulatorSession();
        }

        // Noise TF mode clears the line. Otherwise it shows the readiness text or says the trusted
        // average is too short to save.
        PinkRtaCaptureStatusLine = IsNoiseTfOperatorMode()
            ? string.Empty
            : IsRoomEqPinkCaptureReady(MicLiveBand, out var q)
                ? "Stopped — " + q
                : "Stopped — not enough trusted average to save";

        StatusMessage = IsNoiseTfOperatorMode()
            ? "Pink Noise TF dừng."
            : "Pink noise dừng — mic vẫn nghe độ ồn phòng (RTA ambient).";
        _measurementFlowTracker.ResetTransientFlags();
        SyncMeasurementFlowState();
        SyncMicCaptureConsumersFromState("pink_stop");
        // Operator Noise TF should always view RTA after Stop — not only when LiveRtaMonitorRequested was already true.
        if (IsNoiseTfOperatorMode() && !LiveRtaMonitorRequested)
        {
            LiveRtaMonitorRequested = true;
        }

        // The handoff to the monitor is called both before and after CompleteMeasureRun. Reusing
        // the active capture for the ambient monitor is marked so the stop handoff is recorded.
        HandoffSweepMeasureSessionToMonitor("pink_stop_before_complete");
        if (TryReuseActiveCaptureForAmbientMonitor("pink_stop"))
        {
            MarkPinkStopCaptureHandoff();
        }

        CompleteMeasureRun("pink stop");
        HandoffSweepMeasureSessionToMonitor("pink_stop_after_complete");
        if (!IsNoiseTfOperatorMode())
        {
            EnsurePinkModeAmbientMicMonitor("pink_stop_after_complete");
        }

        // Live pink RTA is resumed first, then a state trace and a watchdog are started for this
        // stop.
        ResumePinkRtaLiveAfterMeasure();
        BeginPinkStopStateTrace("pink_stop");
        SchedulePinkStopWatchdog();
    }

    [RelayCommand]
    private void DashboardNewMeasurement()
    {
        // Only the session timestamp and wizard step are reset; plot data and EQ bands are left as
        // they are.
        _sessionCreatedAtIso = null;
        CurrentWizardStep = 1;
        PushToast("New measurement — kiểm tra I/O rồi Measure.");
    }

    [RelayCommand]
    private async Task DashboardLoadSessionAsync()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter =
                "Galbevel Tools Analyzer Preset (*.titanaeq)|*.titanaeq|Legacy (*.titanaeq.json)|*.titanaeq.json|Tất cả (*.*)|*.*",
            CheckFileExists = true
        };
        var suggestedFull = ResolveSuggestedUserPresetSavePath();
        // The dialog opens in the folder of the suggested save path, but only when that folder
        // exists.
        var suggestedDir = string.IsNullOrWhiteSpace(suggestedFull)
            ? null
            : Path.GetDirectoryName(suggestedFull);
        if (!string.IsNullOrWhiteSpace(suggestedDir) && Directory.Exists(suggestedDir))
        {
            dlg.InitialDirectory = suggestedDir;
        }

        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // Yields so the restore runs in a later pass of the UI thread, after the dialog has
        // closed.
        await Task.Yield();
        TryRestoreUserPresetFromPath(dlg.FileName, true, true, true);
    }
}
