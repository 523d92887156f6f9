/*
 * Handles user feedback and the progress of the three-pass Galbevel sweep measurement. Preset
 * saving goes through a file dialog. Toasts and the sweep-failure overlay are shown through
 * bindable properties and hidden again by lazily created, reused DispatcherTimers. The three-pass
 * state (accumulated pass lists, per-pass health slots, step, completed-pass count) is cleared by
 * ResetGalbevelLockedProgress, which then calls RefreshGalbevelLockedSummaryText so the step and
 * next-action lines match the Idle state. TryEnqueueLockedSweep converts a generated sweep to the
 * engine's playback format and queues it, reporting success as a bool.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MathNet.Numerics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using System.Text.Json;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Locked;
using MineLix.Services.Measurement;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    [RelayCommand]
    private async Task SaveSessionAsync()
    {
        var dlg = CreateUserPresetSaveFileDialog();
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog (false or null)
        // returns before anything is written.
        if (dlg.ShowDialog() != true)
            return;
        // ConfigureAwait(true) resumes on the captured context, so StatusMessage is set back on
        // the UI thread. It changes only when the write reports success.
        if (await TryWriteUserPresetToPathAsync(dlg.FileName, "manual_save").ConfigureAwait(true))
            StatusMessage = "Đã lưu preset: " + Path.GetFileName(dlg.FileName);
    }

    [RelayCommand]
    private void DashboardOpenPreset()
    {
        PushToast("Open preset — thư viện Galbevel sắp tới.");
    }

    internal void PushToast(string message)
    {
        ToastMessage = message;
        IsToastVisible = true;
        // The timer is created once and reused for every toast; the interval is reassigned on each
        // call as well.
        _toastDismissTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4500) };
        _toastDismissTimer.Interval = TimeSpan.FromMilliseconds(4500);
        // Stopping before Start restarts the 4.5 s countdown, so a toast pushed while another is
        // showing gets the full time. Removing the handler before adding it keeps exactly one
        // subscription however often this runs.
        _toastDismissTimer.Stop();
        _toastDismissTimer.Tick -= OnToastDismissTick;
        _toastDismissTimer.Tick += OnToastDismissTick;
        _toastDismissTimer.Start();
    }

    private void OnToastDismissTick(object? sender, EventArgs e)
    {
        // Stopping here makes the timer fire once per toast instead of hiding repeatedly.
        _toastDismissTimer?.Stop();
        IsToastVisible = false;
    }

    private void ShowSweepMeasureFailureOverlay(string? detailMessage)
    {
        // In the V2 shell the overlay is never shown and its detail text is left unchanged.
        if (IsSafeShellV2Ui)
            return;
        // A null, empty or whitespace detail falls back to a fixed message; any other detail is
        // trimmed.
        SweepMeasureFailureDetail = string.IsNullOrWhiteSpace(detailMessage)
            ? "Không rõ lỗi — xem log (Copy log) hoặc thử đo lại."
            : detailMessage.Trim();
        IsSweepMeasureFailureOverlayVisible = true;
        // Like the toast timer, this is reused, restarted on each show and auto-hides the overlay
        // after 10 seconds.
        _sweepFailureOverlayDismissTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _sweepFailureOverlayDismissTimer.Stop();
        _sweepFailureOverlayDismissTimer.Tick -= OnSweepFailureOverlayDismissTick;
        _sweepFailureOverlayDismissTimer.Tick += OnSweepFailureOverlayDismissTick;
        _sweepFailureOverlayDismissTimer.Start();
    }

    private void OnSweepFailureOverlayDismissTick(object? sender, EventArgs e)
    {
        _sweepFailureOverlayDismissTimer?.Stop();
        IsSweepMeasureFailureOverlayVisible = false;
    }

    [RelayCommand]
    private void DismissSweepMeasureFailureOverlay()
    {
        _sweepFailureOverlayDismissTimer?.Stop();
        IsSweepMeasureFailureOverlayVisible = false;
    }

    private void HideSweepMeasureFailureOverlay()
    {
        _sweepFailureOverlayDismissTimer?.Stop();
        IsSweepMeasureFailureOverlayVisible = false;
    }

    private void ResetGalbevelLockedReliabilityUi()
    {
        GalbevelLockedPass1Status = "Pass 1: —";
        GalbevelLockedPass2Status = "Pass 2: —";
        GalbevelLockedPass3Status = "Pass 3: —";
        GalbevelLockedOverallConfidence = "Overall confidence: —";
        GalbevelLockedReliabilityNote = "Reliability: —";
    }

    private void RefreshGalbevelLockedSummaryText()
    {
        // Any step not matched here, including Idle, is shown as "Idle".
        var stepName = GalbevelLockedMeasureStep switch
        {
            GalbevelLockedMeasureStep.Pass1 => "Pass 1",
            GalbevelLockedMeasureStep.Pass2 => "Pass 2",
            GalbevelLockedMeasureStep.Pass3 => "Pass 3",
            GalbevelLockedMeasureStep.Completed => "Completed",
            _ => "Idle"
        };
        GalbevelLockedCurrentStepText = "Current step: " + stepName;
        // The when guards tie the prompt to real progress. For example, step Pass1 with a
        // completed count of 0 falls through to the "measuring current pass" text; only a count of
        // at least 1 prompts for pass 2.
        GalbevelLockedNextActionText = GalbevelLockedMeasureStep switch
        {
            GalbevelLockedMeasureStep.Idle => "Next action: Bấm Measure để đo lần 1.",
            GalbevelLockedMeasureStep.Pass1 when GalbevelLockedCompletedPassCount >= 1 => "Next action: Bấm Measure để đo lần 2.",
            GalbevelLockedMeasureStep.Pass2 when GalbevelLockedCompletedPassCount >= 2 => "Next action: Bấm Measure để đo lần 3.",
            GalbevelLockedMeasureStep.Completed => "Next action: Xem PEQ correction hoặc Export.",
            _ => "Next action: Đang đo pass hiện tại…"
        };
    }

    private string GetGalbevelTripleSweepIntroLine()
    {
        // A null selection or any mode other than Music or Vocal gets the Locked intro text.
        return SelectedAnalysisModeItem?.Mode switch
        {
            MeasurementAnalysisMode.GalbevelMusicAutoEq =>
                "Galbevel Music Auto EQ: cần đo 3 lần sweep để tạo EQ theo Galbevel Music profile. Bấm Measure để bắt đầu lần 1.",
            MeasurementAnalysisMode.GalbevelVocalAutoEq =>
                "Galbevel Vocal Auto EQ: cần đo 3 lần sweep để tạo EQ theo Galbevel Vocal profile. Bấm Measure để bắt đầu lần 1.",
            _ => "Galbevel Locked Auto EQ: cần đo 3 lần sweep (Galbevel Reference / custom target). Bấm Measure để bắt đầu lần 1."
        };
    }

    /// <summary>Derived from the same selection as Analysis mode (never stale hard-coded strings).</summary>
    private void RefreshGalbevelFamilySummaryLine()
    {
        if (!IsGalbevelTripleSweepMode)
        {
            // Outside triple-sweep modes the summary line is blanked rather than left stale.
            GalbevelFamilyProfileSummaryLine = string.Empty;
            return;
        }

        // With no selection, the mode defaults to GalbevelLockedAutoEq, which gives the "Galbevel
        // Reference" label below.
        var target = GalbevelTargetProfileService.ProfileFromAnalysisMode(
            SelectedAnalysisModeItem?.Mode ?? MeasurementAnalysisMode.GalbevelLockedAutoEq);
        var profile = target switch
        {
            GalbevelAutoEqProfile.Music => "Galbevel Music",
            GalbevelAutoEqProfile.Vocal => "Galbevel Vocal",
            _ => "Galbevel Reference"
        };
        // With no speaker selected, the line shows "Default Galbevel".
        var speaker = SelectedGalbevelSpeakerModelItem?.DisplayName ?? "Default Galbevel";
        GalbevelFamilyProfileSummaryLine = "Profile: " + profile + " · Speaker model: " + speaker;
    }

    private static bool IsTripleSweepAnalysisModeName(string? mode)
    {
        // Matches the three triple-sweep mode names case-insensitively, so "galbevelmusicautoeq"
        // counts; null is always false.
        return mode is not null
               && (string.Equals(mode, "GalbevelLockedAutoEq", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(mode, "GalbevelMusicAutoEq", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(mode, "GalbevelVocalAutoEq", StringComparison.OrdinalIgnoreCase));
    }

    private void ResetGalbevelLockedProgress(bool resetUiLines)
    {
        _galbevelLockedAccumulatedPasses.Clear();
        _galbevelLockedAccumulatedRawPasses.Clear();
        _lastGalbevelAveragedRawFreq = null;
        _lastGalbevelAveragedRawDb = null;
        // The health array keeps its length; its slots are nulled rather than reallocated.
        for (var i = 0; i < _galbevelLockedAccumulatedHealth.Length; i++)
            _galbevelLockedAccumulatedHealth[i] = null;
        _galbevelLockedLastMonoFrames = 0;
        _lastGalbevelInterPassHfMeanAbsDiffDb = null;
        GalbevelLockedCompletedPassCount = 0;
        GalbevelLockedPassDisplay = 0;
        GalbevelLockedTripleCompleted = false;
        GalbevelLockedMeasureStep = GalbevelLockedMeasureStep.Idle;
        GalbevelLockedMeasurementDiagnosticsLine = "I/O: —";
        GalbevelLockedHfReliabilityBanner = string.Empty;
        // Passing false resets counters and step but keeps the per-pass status and confidence
        // lines on screen.
        if (resetUiLines)
            ResetGalbevelLockedReliabilityUi();
        // Runs last so the step and next-action texts reflect the Idle step set above.
        RefreshGalbevelLockedSummaryText();
    }

    private void SetGalbevelLockedPassStatus(int passIdx, GalbevelLockedPassHealth health)
    {
        // passIdx is zero-based, so 0 is shown as "Pass 1". Invalid passes append a shortened
        // reason after the label.
        var line = health.IsValid
            ? $"Pass {passIdx + 1}: {health.Label}"
            : $"Pass {passIdx + 1}: {health.Label} — {ShortGalbevelReasonForPassLine(GalbevelLockedReliabilityService.FormatPassInvalidReasonVi(health))}";
        // An index outside 0–2 builds the line but assigns it nowhere.
        switch (passIdx)
        {
            case 0:
                GalbevelLockedPass1Status = line;
                break;
            case 1:
                GalbevelLockedPass2Status = line;
                break;
            case 2:
                GalbevelLockedPass3Status = line;
                break;
        }
    }

    private double GetLockedSweepDurationSeconds()
    {
        // The duration follows the selected sweep quality, scaled by a sample-rate hint instead of
        // the live playback format.
        var sr = ResolveSweepQualitySampleRateHint();
        return SweepQualityProfile.GetDurationSeconds(SelectedSweepQuality, sr);
    }

    private bool TryEnqueueLockedSweep(double durationSeconds)
    {
        var wf = _audioEngine.PlaybackWaveFormat;
        // Without a playback format, or with a sample rate below 1, nothing is queued and false is
        // returned.
        if (wf is null)
            return false;
        var sr = wf.SampleRate;
        if (sr < 1)
            return false;
        // The channel count is clamped to at least 1 and used only in the log line.
        var ch = Math.Max(1, wf.Channels);
        try
        {
            // The sweep is generated from the view model's own settings; durationSeconds only
            // appears in the log message.
            var inter = GenerateMeasureSweepInterleaved();
            var bytes = SignalGeneratorService.InterleavedFloatToPlaybackBytes(inter, wf, out _);
            _audioEngine.EnqueuePlayback(bytes);
            DiagnosticLog.Locked(
                $"enqueue locked sweep samples={inter.Length} ch={ch} dur={durationSeconds:0.###}s");
            return true;
        }
        catch
        {
            // Any exception from generation, conversion or enqueueing is swallowed and reported as
            // false.
            return false;
        }
    }
}
