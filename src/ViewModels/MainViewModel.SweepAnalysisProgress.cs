/*
 * Finishes a sweep analysis run and provides the helpers used while it runs.
 * CompleteSweepAnalysisSession logs the final stage and total time from the shared stopwatch,
 * picks the stage text shown to the user and publishes the accumulated timing log. It then
 * disposes the stopwatch and cancellation source, updates measurement readiness, and raises the
 * report overlay or a user error toast. LogAnalysisStage stamps entries with the stopwatch's
 * elapsed time, so its final calls must come before the stopwatch is cleared. SetAnalysisStage
 * moves stage text onto the UI thread, and CopySafeShellDiagnostics gathers the displayed state
 * into clipboard text.
 */
using System.Text;
using System.Windows;
using System.Windows.Threading;
using MineLix.Services.Diagnostics;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    internal void CompleteSweepAnalysisSession(
        bool analysisSuccess,
        bool timedOut,
        bool plotSuccess = true,
        bool cancelled = false,
        string? failureReason = null,
        bool diagnosticPreviewSuccess = false)
    {
        // The stopwatch is null when no session was started or one was already completed; no stage
        // or timing is logged then, but the display update and teardown below still run.
        if (_sweepAnalysisStopwatch is not null)
        {
            // The log branches put a diagnostic preview first, then a plot failure, then
            // cancellation; e.g. cancelled=true with analysisSuccess=true and plotSuccess=false
            // logs the plot failure, not "Cancelled".
            if (diagnosticPreviewSuccess)
                LogAnalysisStage("Diagnostic preview updated (untrusted)");
            else if (analysisSuccess && !plotSuccess)
                LogAnalysisStage("Plot update failed — xem Last sweep plot failure");
            else if (cancelled)
                LogAnalysisStage("Cancelled");
            else
                LogAnalysisStage(timedOut ? "Timed out" : analysisSuccess ? "Done" : "Failed");

            // Read while the stopwatch still runs, before it is stopped and cleared below; the
            // same elapsed time is recorded for the sweep-analysis performance module.
            LogAnalysisStage($"Total analysis time {_sweepAnalysisStopwatch.ElapsedMilliseconds} ms");
            PerformanceModuleProfiler.Record(
                Models.PerformanceMonitorModule.SweepAnalysis,
                _sweepAnalysisStopwatch.Elapsed.TotalMilliseconds);
        }

        // The display order differs from the log: cancelled, then timed out, then full success,
        // then diagnostic preview, then plot failure with its reason. A plain failure keeps the
        // stage text already shown, e.g. the last stage set during the run.
        AnalysisStageDisplay = cancelled
            ? "Cancelled"
            : timedOut
                ? "Analysis timed out — xem log stage."
                : (analysisSuccess && plotSuccess
                    ? "Done"
                    : diagnosticPreviewSuccess
                        ? "Diagnostic preview (untrusted)"
                        : analysisSuccess && !plotSuccess
                            ? FormatPlotFailureStageDisplay(LastSweepPlotFailureReason)
                            : analysisSuccess
                                ? "Done"
                                : AnalysisStageDisplay);
        // Published after the two closing entries were appended, so the copied log ends with the
        // outcome and total time.
        AnalysisTimingLog = _sweepAnalysisTimingLog.ToString();

        // Teardown runs before readiness and reporting, so the measure command and UI see the
        // session as finished even if a later step throws.
        IsSweepAnalysisRunning = false;
        _sweepAnalysisStopwatch?.Stop();
        _sweepAnalysisStopwatch = null;
        // Once the source is disposed and nulled, IsSweepAnalysisCancelled returns false until a
        // new session creates one.
        _sweepAnalysisCts?.Dispose();
        _sweepAnalysisCts = null;
        RefreshSafeShellIoDisplay();
        MeasureCommand.NotifyCanExecuteChanged();
        RefreshSubAlignUi();

        // The report reason falls back from the explicit failureReason to the last sweep error
        // summary, but only for failed analyses; a blank summary becomes null.
        var reportFailureReason = failureReason;
        if (string.IsNullOrWhiteSpace(reportFailureReason) && !analysisSuccess)
            reportFailureReason = string.IsNullOrWhiteSpace(LastSweepErrorSummary)
                ? null
                : LastSweepErrorSummary;

        string? readinessError = null;
        // A readiness exception is caught so the report still runs; its message becomes the report
        // reason only when no other reason exists.
        try
        {
            ApplyMeasurementReadinessFromCompletedMeasure(analysisSuccess, plotSuccess);
        }
        catch (Exception ex)
        {
            readinessError = ShortError(ex);
            MineLix.Services.Diagnostics.DiagnosticLog.Ui(
                $"CompleteSweepAnalysisSession readiness failed: {readinessError}");
        }

        try
        {
            if (readinessError is not null && string.IsNullOrWhiteSpace(reportFailureReason))
                reportFailureReason = $"Measurement readiness update: {readinessError}";

            TryShowAutoMeasurementReportOverlay(
                analysisSuccess,
                timedOut,
                plotSuccess,
                cancelled,
                reportFailureReason,
                diagnosticPreviewSuccess);
            // Cancelled runs emit nothing. Failures emit an error toast that carries the timedOut
            // flag, and successful diagnostic previews emit one with the last capture correlation,
            // left out when it is 0, the cleared value.
            if (!cancelled && !analysisSuccess)
                TryEmitSweepUserError(
                    BuildSweepUserErrorContext(
                        reportFailureReason,
                        null,
                        null,
                        null,
                        null,
                        false,
                        true,
                        timedOut),
                    toast: true);
            else if (!cancelled && analysisSuccess && diagnosticPreviewSuccess)
                TryEmitSweepUserError(
                    BuildSweepUserErrorContext(
                        reportFailureReason ?? "diagnostic preview untrusted",
                        correlation: _lastSweepCaptureCorrelation != 0
                            ? _lastSweepCaptureCorrelation
                            : null),
                    toast: true);
        }
        catch (Exception ex)
        {
            // Report errors are logged and shown in the status message instead of propagating out
            // of completion.
            MineLix.Services.Diagnostics.DiagnosticLog.Ui(
                $"CompleteSweepAnalysisSession report failed: {ShortError(ex)}");
            StatusMessage = $"Measurement report failed — {ShortError(ex)}";
        }
    }

    internal void SetAnalysisStage(string stage)
    {
        // With no current Application or no dispatcher, the value is assigned directly on the
        // calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            AnalysisStageDisplay = stage;
            return;
        }

        // BeginInvoke queues the update without waiting, so a worker-thread caller is not blocked;
        // the text appears later at Background priority.
        dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            () => AnalysisStageDisplay = stage);
    }

    internal void LogAnalysisStage(string stage)
    {
        // Without a running session the elapsed time is 0, so entries are still logged, stamped "[
        // 0 ms]"; the ",6" format right-aligns, e.g. "[    42 ms] Done".
        var elapsedMs = _sweepAnalysisStopwatch?.ElapsedMilliseconds ?? 0;
        _sweepAnalysisTimingLog.AppendLine($"[{elapsedMs,6} ms] {stage}");
        MineLix.Services.Diagnostics.DiagnosticLog.SweepTiming(
            $"analysis_stage +{elapsedMs} ms · {stage}");
    }

    /// <summary>
    /// False when no cancellation source exists, e.g. after completion.
    /// </summary>
    internal bool IsSweepAnalysisCancelled() =>
        _sweepAnalysisCts?.IsCancellationRequested == true;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CopySafeShellDiagnostics()
    {
        try
        {
            // Sections are added only when they hold data; the analysis stage and both live lines
            // always appear.
            var sb = new StringBuilder();
            sb.AppendLine("=== Safe Shell V2 Diagnostics ===");
            sb.AppendLine($"Analysis stage: {AnalysisStageDisplay}");
            sb.AppendLine($"Live: {SafeShellLiveRefLine}");
            sb.AppendLine($"Live: {SafeShellLiveMicLine}");
            if (LastSweepValid)
            {
                sb.AppendLine(SafeShellLastRefLine);
                sb.AppendLine(SafeShellLastMicLine);
                sb.AppendLine(SafeShellLastCorrLine);
            }

            if (ShowMeasurementQualityAdvisor)
            {
                sb.AppendLine(QualityAdvisorMetricsLine);
                if (!string.IsNullOrWhiteSpace(QualityAdvisorSuggestedAction))
                    sb.AppendLine(QualityAdvisorSuggestedAction!);
            }

            if (!string.IsNullOrWhiteSpace(AnalysisTimingLog))
            {
                sb.AppendLine("--- Analysis timing ---");
                sb.AppendLine(AnalysisTimingLog);
            }

            // The startup timing section is always appended, whatever _lastMeasureStartupTiming
            // holds.
            sb.AppendLine(FormatMeasureStartupTimingSection(_lastMeasureStartupTiming));

            if (!string.IsNullOrWhiteSpace(MeasurementDiagnosticsText))
            {
                sb.AppendLine("--- Measurement diagnostics ---");
                sb.AppendLine(MeasurementDiagnosticsText);
            }

            if (HasLastSweepPlotFailure)
                sb.AppendLine($"Plot failure ({LastSweepPlotFailureStage}): {LastSweepPlotFailureReason}");

            // Clipboard.SetText can throw when the clipboard cannot be opened; the catch turns
            // that into a toast.
            System.Windows.Clipboard.SetText(sb.ToString());
            PushToast("Đã copy Safe Shell diagnostics vào clipboard.");
        }
        catch (Exception ex)
        {
            PushToast($"Copy diagnostics: {ShortError(ex)}");
        }
    }

    private static string FormatPlotFailureStageDisplay(string? reason)
    {
        // Reasons over 140 characters keep their first 137 plus "…", so a 200-character reason
        // shows as the prefix, 137 characters and the ellipsis.
        if (string.IsNullOrWhiteSpace(reason))
            return "Plot failed — xem Analysis timing log";
        var trimmed = reason!.Trim();
        if (trimmed.Length > 140)
            return "Plot failed — " + trimmed[..137] + "…";
        return "Plot failed — " + trimmed;
    }
}
