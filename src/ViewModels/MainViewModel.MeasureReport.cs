/*
 * Builds the end-of-run measurement report from the state the view model keeps about the last
 * sweep. It classifies the outcome, capture, analysis, correlation, delay trust, plot, quality and
 * severity, then packs them with formatted display text into one MeasurementReportBuilder input.
 * BuildMeasurementRunReport is the entry point and calls the classifiers in a fixed order, because
 * later steps consume earlier results: outcome feeds failure stage, quality and severity, the
 * resolved failure reason feeds correlation status, and quality feeds severity. The acoustic and
 * external transfer-function path flags switch several classifiers from correlation-based rules to
 * rules based on TF metrics. The method also stores a fresh routing snapshot in
 * _lastAudioRoutingSnapshot.
 */
using System;
using System.Globalization;
using System.Linq;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Measurement;

using MineLix.Models;
using AcousticTfReportHelper = MineLix.Services.Ui.AcousticTfReportHelper;
using AnalysisFailureStageClassifier = MineLix.Services.Ui.AnalysisFailureStageClassifier;
using AudioBackendRoutingReportHelper = MineLix.Services.Ui.AudioBackendRoutingReportHelper;
using DelayFinderReportHelper = MineLix.Services.Ui.DelayFinderReportHelper;
using ElectricalLoopbackPassHelper = MineLix.Services.Ui.ElectricalLoopbackPassHelper;
using ExternalTfReportHelper = MineLix.Services.Ui.ExternalTfReportHelper;
using MeasurementReportBuilder = MineLix.Services.Ui.MeasurementReportBuilder;
using ModeAwareAdvisorHelper = MineLix.Services.Ui.ModeAwareAdvisorHelper;
using PolarityMeasureDisplayHelper = MineLix.Services.Ui.PolarityMeasureDisplayHelper;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    private MeasurementRunReport BuildMeasurementRunReport(
        bool analysisSuccess,
        bool timedOut,
        bool plotSuccess,
        bool cancelled,
        string? failureReason,
        bool diagnosticPreviewSuccess)
    {
        // Cancelled takes precedence over timedOut, and timedOut over analysisSuccess; plotSuccess
        // does not affect the outcome kind.
        var outcome = ResolveReportOutcome(analysisSuccess, timedOut, cancelled, plotSuccess);
        var captureStatus = ClassifyCaptureStatus();
        var analysisStatus = ClassifyAnalysisStatus(analysisSuccess, timedOut, cancelled);
        var refStatus = GetLastSweepRefStatusTag();
        var micStatus = GetLastSweepMicStatusTag();
        var failureStage = ResolveFailureStage(outcome, plotSuccess, analysisSuccess);
        // The resolved reason, not the raw parameter, drives the correlation status and the parsed
        // threshold below, so a plot failure or the last sweep error summary can supply the text
        // when failureReason is null.
        var resolvedFailureReason = ResolveFailureReason(outcome, failureReason, plotSuccess, analysisSuccess);
        var corrStatus = ClassifyReportCorrStatus(analysisSuccess, resolvedFailureReason);
        var delayTrust = ClassifyDelayTrust(outcome, analysisSuccess, corrStatus, diagnosticPreviewSuccess);
        // Mic and ref status tags go in as already-relabelled strings, so "OK (low level)" never
        // counts as LOW here.
        var quality = ClassifyReportQuality(outcome, analysisSuccess, plotSuccess, corrStatus, micStatus, refStatus, diagnosticPreviewSuccess);
        var severity = ClassifyReportSeverity(outcome, quality, plotSuccess, analysisSuccess, corrStatus, diagnosticPreviewSuccess);
        var plotStatus = ClassifyPlotStatus(analysisSuccess, plotSuccess, diagnosticPreviewSuccess);
        var captureDurationSeconds = (double?)null;
        // Duration stays null unless rate, sample count and channel count are all positive.
        // Example: 96000 interleaved samples over 2 channels gives 48000 frames, which at 48000 Hz
        // is 1.0 s.
        if (_measureCaptureSampleRate > 0 && _lastSweepCapturedInterleavedSamples > 0 && _measureCaptureChannels > 0)
        {
            var capturedFrames = _lastSweepCapturedInterleavedSamples / (double)_measureCaptureChannels;
            captureDurationSeconds = capturedFrames / _measureCaptureSampleRate;
        }

        // "—" is the card placeholder when no sweep result exists; the diagnostic line is only set
        // for a finite correlation.
        var polarityDisplayLine = "—";
        string? polarityDiagnosticLine = null;
        if (_lastSweepMeasurementResult is { } polSweep)
        {
            var polCorr = ResolvePolarityAlignmentCorrelation(polSweep);
            polarityDisplayLine = PolarityMeasureDisplayHelper.Resolve(
                EvaluatePolarityForDisplay(polSweep, polCorr),
                polCorr,
                _lastSweepUsedAcousticTfPath,
                polSweep).CardPolarityLine;
            if (double.IsFinite(polCorr))
                polarityDiagnosticLine = AlignmentCorrelationSemantics.FormatSignedCorrelationDiagnosticLine(polCorr);
        }

        // Formatted with three decimals in invariant culture, so 0.8765 becomes "0.877"; a missing
        // result or non-finite mean shows "—".
        var tfHfCoherenceMeanText = _lastSweepMeasurementResult is { } cohTfRow && double.IsFinite(cohTfRow.HfMagnitudeCoherenceMean)
            ? cohTfRow.HfMagnitudeCoherenceMean.ToString("0.000", CultureInfo.InvariantCulture)
            : "—";

        var receiverBackend = AudioBackendDisplayHelper.FormatKindLabel(SelectedAudioBackendName);
        var activeBackend = ActiveAudioBackendDisplay;
        // Only the reference selection is used, to look up the required correlation threshold for
        // that reference.
        MapSweepReferenceSelection(out var refSel, out _);
        var corrValue = ResolveDelayFinderCorrelationForReport(analysisSuccess, resolvedFailureReason);
        var reqCorr = DelayFinderReportHelper.GetRequiredThreshold(refSel);
        // A pass threshold parsed from the failure text overrides the configured required
        // threshold, and the card and the correlation line both use the same chosen value.
        var correlationPassThreshold = DelayFinderReportHelper.TryParseDelayFinderCorrelationFromFailure(
                resolvedFailureReason,
                out _,
                out var parsedPassThreshold)
            ? parsedPassThreshold
            : null;
        var correlationThresholdCard = (correlationPassThreshold ?? reqCorr).ToString("0.00", CultureInfo.InvariantCulture);
        var correlationLine = DelayFinderReportHelper.FormatDelayFinderCorrelationLine(
            corrValue,
            correlationPassThreshold ?? reqCorr,
            analysisSuccess);
        var diagnosticCorrWarning = DelayFinderReportHelper.BuildDiagnosticCorrelationDiffWarning(
            corrValue,
            _lastSweepCorrelationDiagnostics?.RefVsMicCorrelationAfterBestDelay);
        // No sweep result means no pass.
        var sweepPass = _lastSweepMeasurementResult is not null
            && ElectricalLoopbackPassHelper.IsPass(_lastSweepMeasurementResult);
        var delayFinderMethodLine = _lastSweepUsedAcousticTfPath
            ? "Captured REF→MIC transfer function (acoustic mic measurement)"
            : _lastSweepUsedExternalTfPath
                ? "Captured REF→MIC transfer function + IR/coherence"
                : "Delay finder";
        // In external TF mode the correlation line and threshold card are replaced, because
        // waveform correlation is reported but is not the pass/fail gate there. The warning
        // wording then depends on whether the acoustic path was also used.
        if (_lastSweepUsedExternalTfPath && _lastSweepMeasurementResult is { } extrTfSweep)
        {
            correlationLine = string.Create(
                CultureInfo.InvariantCulture,
                $"Forced-delay waveform correlation: {extrTfSweep.AlignmentCorrelation:0.000} (not pass/fail gate in captured REF TF mode)");
            correlationThresholdCard = "—";
            diagnosticCorrWarning = _lastSweepUsedAcousticTfPath
                ? "Raw ref↔mic correlation is diagnostic only for Acoustic TF — captured REF IN1 is the primary reference."
                : "Raw ref↔mic correlation is not the pass/fail source in External TF mode because DSP/filtering can change waveform shape.";
        }

        // The smart-measure final analysis mode wins over the armed profile when a smart-measure
        // resolution exists.
        var reportMode = _lastSmartMeasureResolution?.FinalAnalysisMode ?? _armedMeasureSelectedProfile;
        var dspPathValid = IsDspPathValidationPass();
        // Uses the real capture rate when known and otherwise parses the selected sample-rate
        // text. The snapshot is stored before the routing section and the external TF section read
        // it.
        _lastAudioRoutingSnapshot = BuildAudioRoutingSnapshot(
            _measureCaptureSampleRate > 0 ? _measureCaptureSampleRate : (int)ParseSampleRateHz(SelectedSampleRate),
            _measurePlaybackChannels,
            _measureCaptureChannels,
            TryParseBufferSizeSamples(SelectedBuffer));
        var backendRoutingReportSection = AudioBackendRoutingReportHelper.FormatBackendRoutingSection(_lastAudioRoutingSnapshot);

        // The acoustic branch passes reformatted level statuses, so "HOT" gains a clipping hint
        // and "OK (low level)" reads as plain "OK".
        var tfDspReportSection = _lastSweepUsedAcousticTfPath
            ? AcousticTfReportHelper.FormatAcousticTfSection(
                _lastExternalTfMetrics,
                _lastSweepCorrelationDiagnostics,
                _lastSweepMeasurementResult,
                plotStatus,
                FormatAcousticRefLevelStatus(refStatus),
                FormatAcousticMicLevelStatus(micStatus))
            : ExternalTfReportHelper.FormatTfDspDiagnosticsSection(
                reportMode,
                _lastExternalTfMetrics,
                _lastSweepCorrelationDiagnostics,
                _lastSweepMeasurementResult,
                _measurePlaybackChannels,
                _lastAudioRoutingSnapshot);

        var mcAdvisor = BuildReportAdvisorText(
            refStatus,
            micStatus,
            corrStatus,
            plotStatus,
            outcome,
            analysisSuccess,
            diagnosticPreviewSuccess,
            reportMode,
            dspPathValid);

        // Electrical/internal loopback: do not treat weak correlation or trim-only DSP as pass.
        if (reportMode == SweepTestMeasurementMode.ElectricalLoopback
            && !sweepPass
            && analysisSuccess
            && !ModeAwareAdvisorHelper.ShouldUseModeSpecificPassAdvisor(reportMode, dspPathValid, sweepPass))
        {
            // The loopback note becomes the whole advisor text when none exists; otherwise it is
            // appended after a blank line. The condition requires analysisSuccess, so failed
            // analyses never get this note.
            mcAdvisor = string.IsNullOrWhiteSpace(mcAdvisor)
                ? "Electrical loopback mode: tiêu chí LOOPBACK PASS chưa đạt (corr/delay/coh)."
                : mcAdvisor + Environment.NewLine + Environment.NewLine
                  + "Electrical loopback mode: tiêu chí LOOPBACK PASS chưa đạt (corr/delay/coh).";
        }

        // Non-null only when the resolved reason looks like an exception message, as decided by
        // ExtractExceptionSummary. The full resolved reason is still passed alongside it.
        var reportFailureReason = ExtractExceptionSummary(resolvedFailureReason);
        // BuildInput is built positionally, so the argument order must match its parameters;
        // swapping two same-typed strings or bools would still compile. The startup-timing and
        // run-gate sections are joined by a blank line with empty ones dropped. The acoustic
        // trusted flag needs the acoustic path, no untrusted mark, and both analysis and plot
        // success.
        return MeasurementReportBuilder.Build(new MeasurementReportBuilder.BuildInput(
            outcome,
            analysisSuccess,
            plotSuccess,
            timedOut,
            cancelled,
            failureStage,
            resolvedFailureReason,
            reportFailureReason,
            quality,
            delayTrust,
            severity,
            activeBackend,
            receiverBackend,
            SelectedOutput?.DisplayName ?? "—",
            SelectedMic?.DisplayName ?? "—",
            BuildRefSourceSummary(),
            SampleRateDisplay,
            BufferDisplay,
            _measureCaptureChannels,
            _lastSweepCapturedInterleavedSamples,
            captureDurationSeconds,
            LastSweepRefRmsDbfs,
            LastSweepRefPeakDbfs,
            refStatus,
            LastSweepMicRmsDbfs,
            LastSweepMicPeakDbfs,
            micStatus,
            LastSweepDelayMsText,
            polarityDisplayLine,
            LastSweepCorrelationText,
            corrStatus,
            tfHfCoherenceMeanText,
            plotStatus,
            captureStatus,
            analysisStatus,
            _lastSweepCorrelationDiagnostics,
            AnalysisTimingLog ?? string.Empty,
            string.Join(
                Environment.NewLine + Environment.NewLine,
                new[] { FormatMeasureStartupTimingSection(_lastMeasureStartupTiming), FormatMeasureRunGateReportSection() }.Where(s => !string.IsNullOrWhiteSpace(s))),
            correlationLine,
            correlationThresholdCard,
            delayFinderMethodLine,
            diagnosticCorrWarning,
            sweepPass,
            LastSweepPlotRawPointCount,
            LastSweepPlotDisplayPointCount,
            ExternalTfReportHelper.FormatMeasurementModeLabel(reportMode),
            FormatSmartMeasureModeReportSection(),
            tfDspReportSection,
            backendRoutingReportSection,
            BuildMeasurementReadinessReportSection(CaptureCurrentIoFingerprint()),
            _lastAcousticMeasurementUntrusted,
            _lastAcousticMeasurementUntrusted ? _lastAcousticUntrustedReason : null,
            !_lastAcousticMeasurementUntrusted
                && _lastSweepUsedAcousticTfPath
                && analysisSuccess
                && plotSuccess,
            dspPathValid,
            mcAdvisor,
            BuildPhaseDisplayReportSection(),
            false,
            polarityDiagnosticLine));
    }

    /// <summary>
    /// False when there is no sweep result; the ref and mic tag methods use it to relabel a LOW
    /// band.
    /// </summary>
    private bool IsElectricalLoopbackPassForReport()
        => _lastSweepMeasurementResult is { } sweepResult && ElectricalLoopbackPassHelper.IsPass(sweepResult);

    /// <summary>
    /// Correlation comes from the first available source. First the sweep result's alignment
    /// correlation, then a value parsed from failure text (the argument, else the last analysis
    /// failure reason, else the error summary), then the capture correlation. A capture correlation
    /// of zero or below yields null.
    /// </summary>
    private double? ResolveDelayFinderCorrelationForReport(bool analysisSuccess, string? failureText)
    {
        if (_lastSweepMeasurementResult is { } result)
            return result.AlignmentCorrelation;

        if (DelayFinderReportHelper.TryParseDelayFinderCorrelationFromFailure(
                failureText ?? _lastSweepAnalysisFailureReason ?? LastSweepErrorSummary,
                out var parsedCorr,
                out _))
        {
            return parsedCorr;
        }

        return _lastSweepCaptureCorrelation > 0 ? _lastSweepCaptureCorrelation : null;
    }

    /// <summary>
    /// Check order fixes precedence: a run that is both cancelled and timed out reports Cancelled.
    /// </summary>
    private static MeasurementRunOutcomeKind ResolveReportOutcome(
        bool analysisSuccess,
        bool timedOut,
        bool cancelled,
        bool plotSuccess)
    {
        if (cancelled)
            return MeasurementRunOutcomeKind.Cancelled;
        if (timedOut)
            return MeasurementRunOutcomeKind.Timeout;
        if (analysisSuccess)
            return MeasurementRunOutcomeKind.Done;
        return MeasurementRunOutcomeKind.Failed;
    }

    /// <summary>
    /// Returns the first matching label. No samples or channels gives "No capture"; an active
    /// capture snapshot gives "OK (active window)"; next comes any snapshot note; a real mic RMS
    /// reading from analysis comes last.
    /// </summary>
    private string ClassifyCaptureStatus()
    {
        if (_lastSweepCapturedInterleavedSamples <= 0 || _measureCaptureChannels <= 0)
            return "No capture";
        if (_hasLastSweepCaptureSnapshot)
            return "OK (active window)";
        if (!string.IsNullOrWhiteSpace(_lastSweepCaptureSnapshotNote))
            return _lastSweepCaptureSnapshotNote!;
        // "—" and "−∞" are the placeholder mic level texts, so any other text means analysis
        // measured a level.
        if (LastSweepMicRmsDbfs is not ("—" or "−∞"))
            return "OK (from analysis)";
        return "Unavailable";
    }

    private static string ClassifyAnalysisStatus(bool analysisSuccess, bool timedOut, bool cancelled)
    {
        if (cancelled)
            return "Cancelled";
        if (timedOut)
            return "Timed out";
        return analysisSuccess ? "Succeeded" : "Failed";
    }

    /// <summary>
    /// A diagnostic preview, a failed or timed-out outcome, or a failed analysis is never trusted.
    /// Cancelled with successful analysis falls through to the normal rules. In external TF mode an
    /// explicit metric label wins, then the service's warning check; otherwise a "Low" or "Bad"
    /// correlation status means not trusted.
    /// </summary>
    private string ClassifyDelayTrust(
        MeasurementRunOutcomeKind outcome,
        bool analysisSuccess,
        string corrStatus,
        bool diagnosticPreviewSuccess)
    {
        if (diagnosticPreviewSuccess)
            return "Not trusted";
        if (!analysisSuccess || outcome is MeasurementRunOutcomeKind.Failed or MeasurementRunOutcomeKind.Timeout)
            return "Not trusted";
        if (_lastSweepUsedExternalTfPath && _lastSweepMeasurementResult is { } extrSweep)
        {
            if (!string.IsNullOrWhiteSpace(_lastExternalTfMetrics?.DelayTrustLabel))
                return _lastExternalTfMetrics!.DelayTrustLabel;
            return ExternalTfMeasurementService.IsDelayTrustWarning(_lastExternalTfMetrics, extrSweep)
                ? "Warning"
                : "Trusted";
        }

        return corrStatus is "Low" or "Bad" ? "Not trusted" : "Trusted";
    }

    /// <summary>
    /// Checks run in priority order: diagnostic preview, skipped analysis, a recorded plot failure
    /// with its reason, a false plot result, then the acoustic-specific classification. Anything
    /// else is a trusted plot.
    /// </summary>
    private string ClassifyPlotStatus(bool analysisSuccess, bool plotSuccess, bool diagnosticPreviewSuccess)
    {
        if (diagnosticPreviewSuccess)
            return "Diagnostic preview updated";
        if (!analysisSuccess)
            return "Plot skipped";
        if (HasLastSweepPlotFailure)
            return $"Plot failed: {LastSweepPlotFailureReason}";
        if (!plotSuccess)
            return "Plot skipped: plot path returned false";
        if (_lastSweepUsedAcousticTfPath && _lastSweepMeasurementResult is { } acPlot)
        {
            var warn = ExternalTfMeasurementService.IsDelayTrustWarning(_lastExternalTfMetrics, acPlot);
            return AcousticTfReportHelper.ClassifyAcousticPlotStatus(
                plotSuccess,
                warn,
                _lastAcousticMeasurementUntrusted,
                _lastAcousticTfResponseQualityWarning);
        }

        return "Trusted plot updated";
    }

    private static string FormatAcousticRefLevelStatus(string refStatus)
        => refStatus == "HOT" ? "HOT / near clipping" : refStatus;

    private static string FormatAcousticMicLevelStatus(string micStatus)
        => micStatus is "OK" or "OK (low level)" ? "OK" : micStatus;

    /// <summary>
    /// Returns null only for a Done outcome with a successful plot and no recorded plot failure. A
    /// recorded plot failure stage wins over the analysis failure stage. When the displayed stage
    /// is the plot stage, analysisSuccess decides between "Plot update" and "Analysis". A displayed
    /// "Done" is skipped and the outcome-based label is used instead.
    /// </summary>
    private string? ResolveFailureStage(MeasurementRunOutcomeKind outcome, bool plotSuccess, bool analysisSuccess)
    {
        if (outcome == MeasurementRunOutcomeKind.Done && plotSuccess && !HasLastSweepPlotFailure)
            return null;
        if (HasLastSweepPlotFailure)
            return LastSweepPlotFailureStage;
        if (!string.IsNullOrWhiteSpace(_lastSweepAnalysisFailureStage))
            return _lastSweepAnalysisFailureStage;
        if (string.Equals(AnalysisStageDisplay, SweepPlotStageName, StringComparison.OrdinalIgnoreCase))
            return analysisSuccess ? "Plot update" : "Analysis";
        if (!string.IsNullOrWhiteSpace(AnalysisStageDisplay) &&
            !string.Equals(AnalysisStageDisplay, "Done", StringComparison.OrdinalIgnoreCase))
        {
            return AnalysisStageDisplay;
        }

        return outcome switch
        {
            MeasurementRunOutcomeKind.Failed => "Analysis",
            MeasurementRunOutcomeKind.Timeout => "Timed out",
            MeasurementRunOutcomeKind.Cancelled => "Cancelled",
            _ => "Analysis"
        };
    }

    /// <summary>
    /// Priority: plot failure reason, caller's reason, the error summary (only for an invalid sweep
    /// with failed analysis), then outcome-specific defaults. A Done outcome with a failed plot
    /// gets a fixed message, and other cases return null.
    /// </summary>
    private string? ResolveFailureReason(
        MeasurementRunOutcomeKind outcome,
        string? failureReason,
        bool plotSuccess,
        bool analysisSuccess)
    {
        if (HasLastSweepPlotFailure)
            return LastSweepPlotFailureReason;
        if (!string.IsNullOrWhiteSpace(failureReason))
            return failureReason;
        if (!string.IsNullOrWhiteSpace(LastSweepErrorSummary) && !LastSweepValid && !analysisSuccess)
            return LastSweepErrorSummary;
        if (outcome == MeasurementRunOutcomeKind.Timeout)
            return _lastSweepAnalysisFailureReason ?? "Analysis timed out — xem stage timing log.";
        if (outcome == MeasurementRunOutcomeKind.Cancelled)
            return _lastSweepAnalysisFailureReason ?? "Analysis cancelled.";
        if (outcome == MeasurementRunOutcomeKind.Done && !plotSuccess)
            return "Plot update failed after successful deconvolution.";

        return null;
    }

    /// <summary>
    /// Returns the whole text only when a colon sits at index 1 to 48 and the text before it
    /// contains "Exception". For example "InvalidOperationException: x" is returned unchanged,
    /// while "Delay finder correlation: 0.02" yields null because its head lacks "Exception".
    /// </summary>
    private static string? ExtractExceptionSummary(string? failureText)
    {
        if (string.IsNullOrWhiteSpace(failureText))
            return null;
        var colon = failureText.IndexOf(':');
        if (colon <= 0 || colon > 48)
            return null;
        var head = failureText[..colon].Trim();
        return head.Contains("Exception", StringComparison.OrdinalIgnoreCase)
            ? failureText
            : null;
    }

    /// <summary>
    /// In external TF mode with successful analysis and metrics, fewer than 32 valid TF points or
    /// low IR peak confidence gives "Low (TF mode)". Otherwise the delay-finder correlation is
    /// bucketed against the thresholds below.
    /// </summary>
    private string ClassifyReportCorrStatus(bool analysisSuccess, string? failureText)
    {
        if (_lastSweepUsedExternalTfPath && analysisSuccess && _lastExternalTfMetrics != null)
        {
            if (_lastExternalTfMetrics.TfValidPointCount < 32
                || string.Equals(_lastExternalTfMetrics.IrPeakConfidenceLabel, "Low", StringComparison.OrdinalIgnoreCase))
            {
                return "Low (TF mode)";
            }

            return "Good (TF mode)";
        }

        var corr = ResolveDelayFinderCorrelationForReport(analysisSuccess, failureText);
        if (corr is { } c && double.IsFinite(c))
        {
            // At or above the unreliable threshold is "Good", from 0.05 up to it is "Low", and
            // below 0.05 is "Bad"; for example 0.04 is always "Bad".
            if (c >= SweepUnreliableCorrelationThreshold)
                return "Good";
            if (c >= 0.05)
                return "Low";
            return "Bad";
        }

        // With no finite correlation, "Bad" is reported only when the failure text is classified
        // as a correlation quality failure; otherwise "—".
        return !string.IsNullOrWhiteSpace(failureText)
               && AnalysisFailureStageClassifier.IsCorrelationQualityFailure(failureText)
            ? "Bad"
            : "—";
    }

    /// <summary>
    /// Reference selection index 0 returns "INT" without looking at the captured ref band. A LOW
    /// band is relabelled "OK (low level)" when DSP path validation or the loopback pass check
    /// succeeds.
    /// </summary>
    private string GetLastSweepRefStatusTag()
    {
        if (SweepReferenceSelectionIndex == 0)
            return "INT";

        var raw = FormatCaptureBandTag(_lastSweepCaptureRefBand);
        if (IsDspPathValidationPass() && raw == "LOW")
            return "OK (low level)";
        if (IsElectricalLoopbackPassForReport() && raw == "LOW")
            return "OK (low level)";

        return raw;
    }

    private string GetLastSweepMicStatusTag()
    {
        var raw = FormatCaptureBandTag(_lastSweepCaptureMicBand);
        // The diagnostics-based low-level check runs before the validation and loopback relabels.
        if (TryMicOkLowLevelTag(out var tag))
            return tag;
        if (IsDspPathValidationPass() && raw == "LOW")
            return "OK (low level)";
        if (IsElectricalLoopbackPassForReport() && raw == "LOW")
            return "OK (low level)";

        return raw;
    }

    /// <summary>
    /// Succeeds only when diagnostics succeeded, the mic-versus-generated-sweep correlation is
    /// absent or at least 0.5, mic RMS is between -35 and -22 dBFS inclusive, and the mic band is
    /// LOW. Example: -30 dBFS with correlation 0.8 passes, while -40 dBFS fails.
    /// </summary>
    private bool TryMicOkLowLevelTag(out string tag)
    {
        tag = string.Empty;
        var diag = _lastSweepCorrelationDiagnostics;
        if (diag is not { Success: true })
            return false;
        if (diag.MicVsGeneratedSweepCorrelation is { } dc && dc < 0.5)
            return false;
        if (diag.MicRmsDbfs < -35.0 || diag.MicRmsDbfs > -22.0)
            return false;
        if (FormatCaptureBandTag(_lastSweepCaptureMicBand) != "LOW")
            return false;

        tag = "OK (low level)";
        return true;
    }

    private string ClassifyReportQuality(
        MeasurementRunOutcomeKind outcome,
        bool analysisSuccess,
        bool plotSuccess,
        string corrStatus,
        string micStatus,
        string refStatus,
        bool diagnosticPreviewSuccess)
    {
        // A diagnostic preview, a failed or timed-out outcome, or a failed analysis is "Bad"; a
        // cancelled outcome is "Warning".
        if (diagnosticPreviewSuccess)
            return "Bad";
        if (outcome is MeasurementRunOutcomeKind.Failed or MeasurementRunOutcomeKind.Timeout)
            return "Bad";
        if (outcome == MeasurementRunOutcomeKind.Cancelled)
            return "Warning";
        if (!analysisSuccess)
            return "Bad";

        // The TF rules apply only when the plot also succeeded; an external TF run with a failed
        // plot falls through to the generic rules and becomes "Warning".
        if (_lastSweepUsedExternalTfPath && analysisSuccess && plotSuccess)
        {
            // On the acoustic path, an untrusted measurement, a response quality warning, low IR
            // peak confidence or a HOT reference each downgrade the result to "Warning".
            if (_lastSweepUsedAcousticTfPath)
            {
                if (_lastAcousticMeasurementUntrusted)
                    return "Warning";
                if (_lastAcousticTfResponseQualityWarning)
                    return "Warning";
                if (_lastExternalTfMetrics?.IrPeakConfidenceLabel == "Low")
                    return "Warning";
                if (refStatus == "HOT")
                    return "Warning";

                return "Good";
            }

            if (_lastExternalTfMetrics?.IrPeakConfidenceLabel == "Low")
                return "Warning";
            return "Good";
        }

        // Generic rules: any plot failure, weak correlation, or a MISS, CLIP or LOW level tag on
        // mic or reference gives "Warning".
        if (!plotSuccess || corrStatus is "Bad" or "Low"
            || micStatus is "MISS" or "CLIP" or "LOW"
            || refStatus is "MISS" or "CLIP" or "LOW")
        {
            return "Warning";
        }

        return "Good";
    }

    /// <summary>
    /// Severity mirrors the early exits of quality but maps a failed analysis to Failed, then lets
    /// a "Bad" quality map to Bad.
    /// </summary>
    private static MeasurementReportSeverityKind ClassifyReportSeverity(
        MeasurementRunOutcomeKind outcome,
        string quality,
        bool plotSuccess,
        bool analysisSuccess,
        string corrStatus,
        bool diagnosticPreviewSuccess)
    {
        if (diagnosticPreviewSuccess)
            return MeasurementReportSeverityKind.Failed;
        if (outcome is MeasurementRunOutcomeKind.Failed or MeasurementRunOutcomeKind.Timeout)
            return MeasurementReportSeverityKind.Failed;
        if (outcome == MeasurementRunOutcomeKind.Cancelled)
            return MeasurementReportSeverityKind.Warning;
        if (!analysisSuccess)
            return MeasurementReportSeverityKind.Failed;
        if (string.Equals(quality, "Bad", StringComparison.OrdinalIgnoreCase))
            return MeasurementReportSeverityKind.Bad;
        // Example: quality "Good", plot succeeded, correlation status "Low" gives Warning; a
        // failed plot gives Warning whatever the quality.
        if ((analysisSuccess && plotSuccess && corrStatus is "Low" or "Bad")
            || string.Equals(quality, "Warning", StringComparison.OrdinalIgnoreCase)
            || !plotSuccess)
        {
            return MeasurementReportSeverityKind.Warning;
        }

        return MeasurementReportSeverityKind.Good;
    }
}
