/*
 * Gathers the last sweep's capture, alignment, quality and routing state into a
 * SweepUserErrorResolver.Context and emits the resolved user error. BuildSweepUserErrorContext
 * fills whatever the caller leaves null from stored sweep results, external TF metrics, Check IO
 * state and the routing fingerprint. TryEmitSweepUserError resolves that context and drops an
 * error whose code repeats the previous one. Otherwise it remembers the error, writes it to the
 * measurement log and optionally toasts it.
 */
using System.Windows;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    internal SweepUserErrorResolver.Context BuildSweepUserErrorContext(
        string? errorMessage = null,
        double? correlation = null,
        bool? delayTrusted = null,
        int? captureSamples = null,
        int? expectedSamples = null,
        bool isCaptureTimeout = false,
        bool analysisFailed = false,
        bool analysisTimedOut = false,
        LastMeasurementQualityKind? qualityKind = null)
    {
        // An explicit correlation wins. If none is given, the last sweep result's
        // AlignmentCorrelation is used when a result exists. If that also yields no value, a
        // nonzero stored capture correlation is used, and a stored 0 counts as absent.
        var corr = correlation
            ?? (_lastSweepMeasurementResult is { } m ? m.AlignmentCorrelation : (double?)null)
            ?? (_lastSweepCaptureCorrelation != 0 ? _lastSweepCaptureCorrelation : (double?)null);
        // Non-finite capture levels such as NaN or infinity are passed on as null.
        var refDb = double.IsFinite(_lastSweepCaptureRefDbfs) ? _lastSweepCaptureRefDbfs : (double?)null;
        var micDb = double.IsFinite(_lastSweepCaptureMicDbfs) ? _lastSweepCaptureMicDbfs : (double?)null;
        var trusted = delayTrusted;
        // An explicit delayTrusted wins, then trust derived from a finite correlation, then the
        // external TF metrics' correlation at the forced delay. Example: with no correlation
        // argument, no last result and a capture correlation of 0, trust comes from the TF metrics
        // if they exist, or stays null.
        if (!trusted.HasValue && corr is double corrForTf && double.IsFinite(corrForTf))
        {
            trusted = DelayTrustPolicy.IsDelayTrustedForTf(corrForTf);
        }

        if (!trusted.HasValue && _lastExternalTfMetrics is { } tfMetrics)
        {
            trusted = DelayTrustPolicy.IsDelayTrustedForTf(tfMetrics.AlignmentCorrelationAtForcedDelay);
        }

        var routingFingerprint = BuildBetaIoCheckRoutingFingerprint();
        // Declared bool? but always has a value: it is false when no Check IO fingerprint is
        // stored or when the stored one differs ordinally from the current one.
        bool? routingMatch = !string.IsNullOrWhiteSpace(_betaIoCheckRoutingFingerprint) &&
                                string.Equals(_betaIoCheckRoutingFingerprint, routingFingerprint, StringComparison.Ordinal);

        // QualityKind falls back to the last quality snapshot's kind when the caller passes none.
        return new SweepUserErrorResolver.Context(
            ErrorMessage: errorMessage,
            Correlation: corr,
            DelayTrusted: trusted,
            RefDbfs: refDb,
            MicDbfs: micDb,
            CaptureSamples: captureSamples,
            ExpectedSamples: expectedSamples,
            SmartMeasureMode: ResolveFinalAnalysisModeForDisplay().ToString(),
            RoutingText: BuildBetaIoRoutingLogText(),
            CheckIoState: _betaIoCheckState.ToString(),
            FingerprintMatch: routingMatch,
            QualityKind: qualityKind ?? _lastMeasurementQualitySnapshot.Kind,
            IsCaptureTimeout: isCaptureTimeout,
            AnalysisFailed: analysisFailed,
            AnalysisTimedOut: analysisTimedOut);
    }

    internal void TryEmitSweepUserError(
        SweepUserErrorResolver.Context context,
        bool toast = true,
        bool replaceStatusMessage = false)
    {
        var technicalDetail = SweepUserErrorResolver.FormatTechnicalDetail(context);
        var error = SweepUserErrorResolver.TryResolve(context, technicalDetail);
        if (error is null)
        {
            return;
        }

        // Drops an error whose code equals the last one emitted this session, so it is neither
        // logged nor toasted again. A different code in between lets it through once more.
        if (string.Equals(_lastSweepUserErrorCodeForSession, error.Code, StringComparison.Ordinal))
        {
            return;
        }

        // The code is recorded before the toast check, so an emission with toast false still
        // counts for suppression.
        _lastSweepUserErrorCodeForSession = error.Code;
        RememberUserFacingError(error);
        DiagnosticLog.Measure(UserFacingErrorLogFormatter.Format(error));

        if (!toast)
        {
            return;
        }

        var message = $"{error.Code}: {error.TitleVi} — {error.ActionVi}";
        PushToast(message);

        if (replaceStatusMessage)
        {
            StatusMessage = FormatUserFacingErrorText(error);
        }
    }
}
