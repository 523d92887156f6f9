/*
 * Turns finished measurement runs into readiness records for the electrical loopback, the DSP path
 * and acoustic trust, and builds the measurement report shown after a sweep. When a measure
 * completes, ApplyMeasurementReadinessFromCompletedMeasure consumes the pending run intent and
 * sends the result to one recorder. Each recorder stamps a readiness record with the current IO
 * fingerprint, stores a per-step baseline and saves settings. Each recorder then re-checks
 * acoustic trust, because acoustic trust depends on readiness. The report commands only read the
 * report fields that ApplyMeasurementReportToUi has already filled, so a sweep must have produced
 * a report before they have anything to act on.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Readiness commands use exactly the same enable rule as an ordinary measure.
    /// </summary>
    private bool CanRunReadinessMeasure() => CanMeasure();

    /// <summary>
    /// Raises CanExecuteChanged on the three readiness commands so bound buttons query their enable
    /// state again after readiness data changes.
    /// </summary>
    private void NotifyReadinessMeasureCommands()
    {
        RunElectricalLoopbackValidationCommand.NotifyCanExecuteChanged();
        RunDspPathValidationCommand.NotifyCanExecuteChanged();
        RunAcousticMeasurementCommand.NotifyCanExecuteChanged();
    }

    internal void ApplyMeasurementReadinessFromCompletedMeasure(bool analysisSuccess, bool plotSuccess)
    {
        // The intent is read and cleared before any work, even before the try block. Each run's
        // intent is therefore applied at most once, and a later call with no pending intent
        // returns at once.
        var intent = _activeMeasureRunIntent;
        _activeMeasureRunIntent = MeasureRunIntent.None;

        if (intent == MeasureRunIntent.None)
            return;

        try
        {
            // The fingerprint is captured and stale records are expired before recording. A record
            // written below therefore carries the same fingerprint it was checked against.
            var fingerprint = CaptureCurrentIoFingerprint();
            _readinessState.ExpireIfFingerprintMismatch(fingerprint);

            switch (intent)
            {
                case MeasureRunIntent.ElectricalLoopbackValidation:
                    // A run counts as complete only when both analysis and plotting succeeded. For
                    // example, analysis true with plot false is recorded as an incomplete attempt.
                    RecordElectricalLoopbackValidation(analysisSuccess && plotSuccess, fingerprint);
                    break;
                case MeasureRunIntent.DspPathValidation:
                    RecordDspPathValidation(analysisSuccess && plotSuccess, fingerprint);
                    break;
                case MeasureRunIntent.AcousticMeasurement:
                    ApplyAcousticMeasurementTrustAfterRun(analysisSuccess && plotSuccess);
                    break;
            }

            // Runs after any of the three recorders so the display and dependent commands reflect
            // the new record.
            RefreshMeasurementReadinessDisplay();
            RunDspPathValidationCommand.NotifyCanExecuteChanged();
            RunAcousticMeasurementCommand.NotifyCanExecuteChanged();
            SuggestEqCommand.NotifyCanExecuteChanged();
            RefreshMeasurementQualityAdvisor();
        }
        catch (Exception ex)
        {
            // On failure, an acoustic run is forced to untrusted with a fixed reason, so an
            // earlier trusted state is not left standing. Every intent also gets a status message.
            DiagnosticLog.Ui($"ApplyMeasurementReadinessFromCompletedMeasure failed: {ShortError(ex)}");
            if (intent == MeasureRunIntent.AcousticMeasurement)
            {
                _lastAcousticMeasurementUntrusted = true;
                _lastAcousticUntrustedReason = "Measurement readiness update failed.";
            }

            StatusMessage = "Measurement readiness update failed — xem report.";
        }
    }

    /// <summary>
    /// The record is stamped with the fingerprint, the UTC time and the last sweep's RMS levels.
    /// Correlation, delay and coherence are copied only when a sweep result exists.
    /// </summary>
    private void RecordElectricalLoopbackValidation(
        bool attemptComplete,
        MeasurementIoFingerprint fingerprint)
    {
        var record = _readinessState.ElectricalLoopback;
        record.IoFingerprint = fingerprint;
        record.ValidatedAtUtc = DateTimeOffset.UtcNow;
        record.RefRmsDbfs = LastSweepRefRmsDbfs;
        record.MicRmsDbfs = LastSweepMicRmsDbfs;

        var result = _lastSweepMeasurementResult;
        if (result is not null)
        {
            record.AlignmentCorrelation = result.AlignmentCorrelation;
            record.TotalDelayMs = result.TotalMeasuredDelayMs;
            record.HfCoherenceMean = result.HfMagnitudeCoherenceMean;
        }

        string? failureDetail = null;
        // The && short-circuits: when the attempt was incomplete, IsValidationPass is never called
        // and failureDetail stays null. The verdict then falls back to the generic FAIL text.
        var pass = attemptComplete
            && ElectricalLoopbackPassHelper.IsValidationPass(
                _lastSweepMeasurementResult,
                _lastSweepCorrelationDiagnostics,
                out failureDetail);

        record.Status = pass ? ValidationStatusKind.Pass : ValidationStatusKind.Fail;
        record.VerdictSummary = pass
            ? "ELECTRICAL LOOPBACK PASS — soundcard/cable/capture OK."
            : failureDetail ?? "Electrical loopback FAIL — sửa soundcard/cable/capture trước khi đo mic.";

        // A pass is announced with a toast. A failure goes to StatusMessage, where it stays
        // visible.
        if (pass)
            PushToast(record.VerdictSummary);
        else
            StatusMessage = record.VerdictSummary;

        // The baseline is stored first, then readiness is saved. Acoustic trust is re-evaluated
        // last because it reads the loopback result just written.
        RecordDspPaBaseline(DspPaValidationStepKind.DirectLoopback);
        PersistMeasurementReadinessToSettings();
        ReevaluateAcousticMeasurementTrustIfApplicable();
    }

    private void RecordDspPathValidation(
        bool attemptComplete,
        MeasurementIoFingerprint fingerprint)
    {
        var record = _readinessState.DspPath;
        record.IoFingerprint = fingerprint;
        record.ValidatedAtUtc = DateTimeOffset.UtcNow;

        // Sweep correlations are copied only from diagnostics that report Success.
        var diag = _lastSweepCorrelationDiagnostics;
        if (diag is { Success: true })
        {
            record.RefVsGeneratedSweep = diag.RefVsGeneratedSweepCorrelation;
            record.MicVsGeneratedSweep = diag.MicVsGeneratedSweepCorrelation;
        }

        // External TF metrics are preferred. Without them, the sweep result supplies the values:
        // its frequency count stands in for the valid point count, and its total measured delay
        // for the IR peak delay.
        var metrics = _lastExternalTfMetrics;
        if (metrics is not null)
        {
            record.TfValidPointCount = metrics.TfValidPointCount;
            record.IrPeakDelayMs = metrics.IrPeakDelayMs;
            record.HfCoherenceMean = metrics.HfCoherenceMean;
            record.IrPeakConfidenceLabel = metrics.IrPeakConfidenceLabel;
        }
        else if (_lastSweepMeasurementResult is { } result)
        {
            record.TfValidPointCount = result.FrequenciesHz.Length;
            record.IrPeakDelayMs = result.TotalMeasuredDelayMs;
            record.HfCoherenceMean = result.HfMagnitudeCoherenceMean;
        }

        // An incomplete attempt fails outright with a fixed detail, and the FIR gate is not
        // evaluated.
        if (!attemptComplete)
        {
            record.Status = ValidationStatusKind.Fail;
            record.GateTier = MeasurementFirGateTier.Fail;
            record.FailureDetail = "Measurement incomplete or failed.";
            record.VerdictSummary = BuildDspPathFailureSummary(record.FailureDetail);
            StatusMessage = record.VerdictSummary;
        }
        else
        {
            // The gate combines the sweep result, TF metrics, correlation diagnostics and the
            // operator's measured delay lock trust, and returns a tier plus a failure detail.
            var gate = DspPathValidationHelper.EvaluateFirGate(
                _lastSweepMeasurementResult,
                _lastExternalTfMetrics,
                _lastSweepCorrelationDiagnostics,
                _operatorMeasuredDelayLockTrust);

            record.GateTier = gate.Tier;
            record.Status = MeasurementFirGateEvaluator.ToValidationStatus(gate.Tier);
            record.FailureDetail = gate.FailureDetail;
            // LabPass text includes the measured polarity kind, which is Unknown when there is no
            // polarity report. OfficialPass uses the advisor summary. Every other tier gets the
            // keyword-classified failure text.
            record.VerdictSummary = gate.Tier switch
            {
                MeasurementFirGateTier.LabPass => MeasurementFirGateEvaluator.BuildLabPassStatusMessage(
                    gate,
                    _lastMeasuredPolarityReport?.Kind ?? MeasuredPolarityKind.Unknown),
                MeasurementFirGateTier.OfficialPass =>
                    ModeAwareAdvisorHelper.BuildSummaryDspPathPass(),
                _ => BuildDspPathFailureSummary(gate.FailureDetail)
            };

            // OfficialPass gets a toast and LabPass a status message. Fail sets the status only
            // when the quality snapshot does not suppress it. Any other tier leaves the status
            // unchanged.
            if (gate.Tier == MeasurementFirGateTier.OfficialPass)
                PushToast(record.VerdictSummary);
            else if (gate.Tier == MeasurementFirGateTier.LabPass)
                StatusMessage = record.VerdictSummary;
            else if (gate.Tier == MeasurementFirGateTier.Fail
                && !LastMeasurementQualityDisplayHelper.ShouldSuppressDspPathFailStatus(
                    _lastMeasurementQualitySnapshot))
                StatusMessage = record.VerdictSummary;
        }

        RecordDspPaBaseline(DspPaValidationStepKind.DspElectrical);
        PersistMeasurementReadinessToSettings();
        ReevaluateAcousticMeasurementTrustIfApplicable();
    }

    /// <summary>
    /// Align DSP Path Gate with last capture (does not rerun measure).
    /// </summary>
    internal void SyncDspPathGateFromLastSweep()
    {
        // Only sweeps that went through the external TF path and produced a result are re-gated.
        if (!_lastSweepUsedExternalTfPath || _lastSweepMeasurementResult is null)
            return;

        var record = _readinessState.DspPath;
        var gate = DspPathValidationHelper.EvaluateFirGate(
            _lastSweepMeasurementResult,
            _lastExternalTfMetrics,
            _lastSweepCorrelationDiagnostics,
            _operatorMeasuredDelayLockTrust);

        // Unlike RecordDspPathValidation, this path does not change the fingerprint, timestamp or
        // copied metrics. It does not save settings and does not toast an OfficialPass.
        record.GateTier = gate.Tier;
        record.Status = MeasurementFirGateEvaluator.ToValidationStatus(gate.Tier);
        record.FailureDetail = gate.FailureDetail;
        record.VerdictSummary = gate.Tier switch
        {
            MeasurementFirGateTier.LabPass => MeasurementFirGateEvaluator.BuildLabPassStatusMessage(
                gate,
                _lastMeasuredPolarityReport?.Kind ?? MeasuredPolarityKind.Unknown),
            MeasurementFirGateTier.OfficialPass =>
                ModeAwareAdvisorHelper.BuildSummaryDspPathPass(),
            _ => BuildDspPathFailureSummary(gate.FailureDetail)
        };

        if (gate.Tier == MeasurementFirGateTier.LabPass)
            StatusMessage = record.VerdictSummary;
        else if (gate.Tier == MeasurementFirGateTier.Fail
            && !LastMeasurementQualityDisplayHelper.ShouldSuppressDspPathFailStatus(
                    _lastMeasurementQualitySnapshot))
            StatusMessage = record.VerdictSummary;

        RefreshMeasurementReadinessDisplay();
        ReevaluateAcousticMeasurementTrustIfApplicable();
        NotifyReadinessMeasureCommands();
        NotifyOperatorAutoToolsStateChanged();
    }

    /// <summary>
    /// Keywords are tested in a fixed order and the first match wins. A detail such as "MIC vs
    /// generated sweep low" contains "generated sweep", so it is labelled as a REF problem even
    /// though it names the MIC.
    /// </summary>
    private static string BuildDspPathFailureSummary(string failureDetail)
    {
        // Blank or null detail yields a generic hint covering routing, TF/IR and coherence.
        if (string.IsNullOrWhiteSpace(failureDetail))
            return "DSP path FAIL — kiểm REF/MIC routing, TF/IR và coherence.";

        if (failureDetail.Contains("REF", StringComparison.OrdinalIgnoreCase)
            || failureDetail.Contains("generated sweep", StringComparison.OrdinalIgnoreCase))
            return "DSP path FAIL — REF sai hoặc yếu: " + failureDetail;
        if (failureDetail.Contains("MIC", StringComparison.OrdinalIgnoreCase))
            return "DSP path FAIL — MIC sai hoặc yếu: " + failureDetail;
        // The match is a case-insensitive substring test, so any detail containing the letters
        // "tf" anywhere lands here unless an earlier keyword matched first.
        if (failureDetail.Contains("TF", StringComparison.OrdinalIgnoreCase)
            || failureDetail.Contains("valid points", StringComparison.OrdinalIgnoreCase))
            return "DSP path FAIL — TF invalid: " + failureDetail;
        if (failureDetail.Contains("IR peak", StringComparison.OrdinalIgnoreCase))
            return "DSP path FAIL — IR peak không rõ: " + failureDetail;
        if (failureDetail.Contains("coherence", StringComparison.OrdinalIgnoreCase))
            return "DSP path FAIL — coherence thấp: " + failureDetail;

        return "DSP path FAIL — " + failureDetail;
    }

    /// <summary>
    /// Builds the trust input from the current readiness, sweep flags and metrics. It records
    /// whether the acoustic result is trusted and why not.
    /// </summary>
    private void ApplyAcousticMeasurementTrustAfterRun(bool attemptComplete)
    {
        var evaluation = AcousticMeasurementTrustEvaluator.Evaluate(
            new AcousticMeasurementTrustEvaluator.EvaluationInput(
                AttemptComplete: attemptComplete,
                ReadinessEligible: IsAcousticMeasurementTrustedEligible(),
                ForcedUntrusted: _acousticMeasureForcedUntrusted,
                HasTrustedSweepMeasurement: HasTrustedSweepMeasurement,
                DiagnosticPreviewOnly: HasDiagnosticPreviewOnly,
                UsedAcousticTfPath: _lastSweepUsedAcousticTfPath,
                Metrics: _lastExternalTfMetrics,
                Result: _lastSweepMeasurementResult));

        _lastAcousticMeasurementUntrusted = !evaluation.Trusted;
        // A blank reason from the evaluator is replaced by the readiness state's own explanation,
        // so an untrusted result always carries a readiness-based reason.
        _lastAcousticUntrustedReason = evaluation.Trusted
            ? string.Empty
            : string.IsNullOrWhiteSpace(evaluation.UntrustedReason)
                ? _readinessState.BuildAcousticReadinessReason()
                : evaluation.UntrustedReason;

        // The chart label is replaced only when the evaluator provides one; otherwise the previous
        // label stays.
        if (!string.IsNullOrWhiteSpace(evaluation.ChartTrustLabel))
            ChartTrustLabel = evaluation.ChartTrustLabel!;

        // The forced-untrusted flag lasts for a single run and is cleared once that run's trust
        // has been applied.
        _acousticMeasureForcedUntrusted = false;
        RecordDspPaBaseline(DspPaValidationStepKind.AcousticPa);
        LogMeasurementTrustState();
        SuggestEqCommand.NotifyCanExecuteChanged();
        NotifyRtaTrustDependentCommands();
    }

    private void ReevaluateAcousticMeasurementTrustIfApplicable()
    {
        // Runs only for a valid acoustic TF sweep that was not forced untrusted. It treats the
        // attempt as complete and, unlike the after-run path, records no baseline.
        if (!_lastSweepUsedAcousticTfPath || !LastSweepValid || _acousticMeasureForcedUntrusted)
            return;

        var evaluation = AcousticMeasurementTrustEvaluator.Evaluate(
            new AcousticMeasurementTrustEvaluator.EvaluationInput(
                AttemptComplete: true,
                ReadinessEligible: IsAcousticMeasurementTrustedEligible(),
                ForcedUntrusted: false,
                HasTrustedSweepMeasurement: HasTrustedSweepMeasurement,
                DiagnosticPreviewOnly: HasDiagnosticPreviewOnly,
                UsedAcousticTfPath: _lastSweepUsedAcousticTfPath,
                Metrics: _lastExternalTfMetrics,
                Result: _lastSweepMeasurementResult));

        _lastAcousticMeasurementUntrusted = !evaluation.Trusted;
        _lastAcousticUntrustedReason = evaluation.Trusted
            ? string.Empty
            : string.IsNullOrWhiteSpace(evaluation.UntrustedReason)
                ? _readinessState.BuildAcousticReadinessReason()
                : evaluation.UntrustedReason;

        if (!string.IsNullOrWhiteSpace(evaluation.ChartTrustLabel))
            ChartTrustLabel = evaluation.ChartTrustLabel!;

        SuggestEqCommand.NotifyCanExecuteChanged();
        RefreshMeasurementQualityAdvisor();
    }

    /// <summary>
    /// The readiness section, a blank line, and then every stored baseline. The optional
    /// fingerprint is passed through to the readiness formatter.
    /// </summary>
    internal string BuildMeasurementReadinessReportSection(
        MeasurementIoFingerprint? currentFingerprint = null)
        => $"{DspPathValidationHelper.FormatReadinessSection(_readinessState, currentFingerprint)}{Environment.NewLine}{Environment.NewLine}{DspPaPathValidationWizard.FormatAllBaselines(_dspPaValidationBaselines)}";

    private void RecordDspPaBaseline(DspPaValidationStepKind step)
    {
        // Without a sweep result there is nothing to baseline, so the step keeps any earlier
        // entry.
        var result = _lastSweepMeasurementResult;
        if (result is null)
            return;

        var metrics = _lastExternalTfMetrics;
        // Each metric prefers the external TF value and falls back to the sweep result when
        // metrics are null.
        var irPeakMs = metrics?.IrPeakDelayMs ?? result.TotalMeasuredDelayMs;
        var alignment = metrics?.AlignmentCorrelationAtForcedDelay ?? result.AlignmentCorrelation;
        var coherence = metrics?.HfCoherenceMean ?? result.HfMagnitudeCoherenceMean;
        var analysisMode = ResolveFinalAnalysisModeForDisplay().ToString();
        var backend = SelectedAudioBackendName ?? "—";
        // A capture rate of zero or below is reported as 48000. The buffer size is always recorded
        // as 8192.
        var sampleRate = _measureCaptureSampleRate > 0 ? _measureCaptureSampleRate : 48000;
        const int bufferSize = 8192;

        var baseline = DspPaPathValidationWizard.CaptureBaseline(
            step,
            analysisMode,
            backend,
            sampleRate,
            bufferSize,
            irPeakMs,
            alignment,
            coherence);

        // Keeps one baseline per step: an earlier entry for the step is removed and the new one is
        // appended at the end.
        _dspPaValidationBaselines.RemoveAll(b => b.Step == step);
        _dspPaValidationBaselines.Add(baseline);

        ZenveTecDiag.Log(DspPaPathValidationWizard.FormatBaseline(baseline));
    }

    /// <summary>
    /// Sets the V2 flag before switching on operator mode.
    /// </summary>
    internal void EnableSafeShellV2Ui()
    {
        IsSafeShellV2Ui = true;
        EnableOperatorModeUi();
    }

    internal void NoteSweepCaptureBufferSize(int interleavedSamples)
    {
        // Negative counts are clamped to zero.
        _lastSweepCapturedInterleavedSamples = Math.Max(0, interleavedSamples);
    }

    /// <summary>
    /// Hides the overlay the same way the close command does.
    /// </summary>
    internal void HideMeasurementReportOverlay()
    {
        IsMeasurementReportVisible = false;
    }

    [RelayCommand]
    private void CloseMeasurementReport()
    {
        IsMeasurementReportVisible = false;
    }

    [RelayCommand]
    private void ShowMeasurementReport()
    {
        // Without a cached report, a toast asks for a sweep first.
        if (_lastMeasurementRunReport is null)
        {
            PushToast("Chưa có báo cáo đo — chạy sweep trước.");
            return;
        }

        // The cached report is re-applied to the UI fields before the overlay is shown, so the
        // overlay renders that report's title, summary, text and JSON.
        ApplyMeasurementReportToUi(_lastMeasurementRunReport);
        IsMeasurementReportVisible = true;
    }

    [RelayCommand]
    private void CopyMeasurementReport()
    {
        try
        {
            // Copies the formatted text, not the JSON. Clipboard errors become a toast instead of
            // an unhandled exception.
            if (string.IsNullOrWhiteSpace(MeasurementReportText))
            {
                PushToast("Không có nội dung báo cáo để copy.");
                return;
            }

            System.Windows.Clipboard.SetText(MeasurementReportText);
            PushToast("Đã copy measurement report vào clipboard.");
        }
        catch (Exception ex)
        {
            PushToast($"Copy report: {ShortError(ex)}");
        }
    }

    [RelayCommand]
    private void CopyMeasurementReportDiagnostics()
    {
        CopySafeShellDiagnostics();
    }

    [RelayCommand]
    private void SaveMeasurementReportJson()
    {
        // There must be JSON to save before the dialog opens. A cancelled dialog returns without a
        // message.
        if (string.IsNullOrWhiteSpace(MeasurementReportJson))
        {
            PushToast("Không có JSON báo cáo để lưu.");
            return;
        }

        try
        {
            // The default file name includes a local timestamp, so repeated saves get distinct
            // names.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JSON report|*.json|All files|*.*",
                FileName = $"galbevel-measurement-report-{DateTime.Now:yyyyMMdd-HHmmss}.json",
                Title = "Lưu measurement report JSON"
            };
            if (dlg.ShowDialog() != true)
                return;

            // Writes the JSON to the chosen path; an existing file there is overwritten.
            File.WriteAllText(dlg.FileName, MeasurementReportJson);
            PushToast($"Đã lưu report JSON: {Path.GetFileName(dlg.FileName)}");
        }
        catch (Exception ex)
        {
            PushToast($"Lưu JSON: {ShortError(ex)}");
        }
    }

    internal void TryShowAutoMeasurementReportOverlay(
        bool analysisSuccess,
        bool timedOut,
        bool plotSuccess,
        bool cancelled = false,
        string? failureReason = null,
        bool diagnosticPreviewSuccess = false)
    {
        // Prepares a report only in the V2 shell and only for the Sweep signal type; any other
        // case leaves the cached report unchanged.
        if (!IsSafeShellV2Ui)
            return;

        if (!string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
            return;

        // The outcome flags are stored on the view model before the report is built.
        _lastSweepAnalysisTimedOut = timedOut;
        _lastSweepAnalysisCancelled = cancelled;
        _lastSweepAnalysisPlotSuccess = plotSuccess;
        _lastSweepAnalysisFailureReason = failureReason;
        _lastSweepAnalysisDiagnosticPreviewSuccess = diagnosticPreviewSuccess;

        var report = BuildMeasurementRunReport(
            analysisSuccess,
            timedOut,
            plotSuccess,
            cancelled,
            failureReason,
            diagnosticPreviewSuccess);
        // The report is cached and tagged with the current sweep session id. The overlay is kept
        // hidden, so the user sees the report only through ShowMeasurementReport.
        _lastMeasurementRunReport = report;
        _measurementReportShownForSessionId = _sweepAnalysisSessionId;
        ApplyMeasurementReportToUi(report);
        IsMeasurementReportVisible = false;
        if (IsSafeShellV2Ui)
            HideSweepMeasureFailureOverlay();
    }

    /// <summary>
    /// Fills every report-bound property from one report, so the title, summary, severity, text and
    /// JSON always describe the same run.
    /// </summary>
    private void ApplyMeasurementReportToUi(MeasurementRunReport report)
    {
        MeasurementReportTitle = FormatReportTitle(report);
        MeasurementReportSummary = report.SummaryLine;
        MeasurementReportSeverity = report.Severity.ToString();
        MeasurementReportText = MeasurementReportBuilder.FormatTextReport(report);
        MeasurementReportJson = MeasurementReportBuilder.SerializeJson(report);
    }

    private static string FormatReportTitle(MeasurementRunReport report)
    {
        // An electrical loopback pass on a Done run takes precedence, and its quality is always
        // labelled Good.
        if (report.ElectricalLoopbackPass
            && report.Outcome == MeasurementRunOutcomeKind.Done)
            return "Measurement: LOOPBACK PASS · Quality: Good";

        // A diagnostic-preview plot is labelled UNRELIABLE whatever its outcome.
        if (string.Equals(
                report.PlotStatus,
                "Diagnostic preview updated",
                StringComparison.OrdinalIgnoreCase))
            return $"Measurement: UNRELIABLE · Quality: {report.QualityLabel}";

        // Known outcomes get fixed labels. Any other value uses its enum name in upper case.
        var outcome = report.Outcome switch
        {
            MeasurementRunOutcomeKind.Done => "DONE",
            MeasurementRunOutcomeKind.Failed => "FAILED",
            MeasurementRunOutcomeKind.Timeout => "TIMEOUT",
            MeasurementRunOutcomeKind.Cancelled => "CANCELLED",
            _ => report.Outcome.ToString().ToUpperInvariant()
        };
        return $"Measurement: {outcome} · Quality: {report.QualityLabel}";
    }
}
