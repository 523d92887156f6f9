/*
 * Decides whether an electrical loopback sweep passes, using fixed limits on alignment
 * correlation, absolute delay and mean HF magnitude coherence. It can also check the captured
 * signals against the generated sweep using diagnostics. IsPass and IsPassFromMetrics apply the
 * same three criteria, one to a result object and one to raw numbers. IsValidationPass runs IsPass
 * first and then the diagnostic checks.
 */
using System;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

public static class ElectricalLoopbackPassHelper
{
    public const double MinCorrelation = 0.995;
    public const double MaxDelayMs = 0.5;
    public const double MinHfCoherence = 0.99;

    public static bool IsPass(SweepMeasurementResult? result)
    {
        if (result == null)
        {
            return false;
        }

        // Delay is compared by magnitude, so -0.3 ms passes and 0.6 ms fails. IsFinite rejects NaN
        // and infinite coherence, since +infinity would otherwise satisfy the 0.99 floor.
        return AlignmentCorrelationSemantics.IsDelayStrengthPass(result.AlignmentCorrelation, MinCorrelation)
               && Math.Abs(result.TotalMeasuredDelayMs) <= MaxDelayMs
               && double.IsFinite(result.HfMagnitudeCoherenceMean)
               && result.HfMagnitudeCoherenceMean >= MinHfCoherence;
    }

    public static bool IsPassFromMetrics(double alignmentCorrelation, double totalDelayMs, double hfCoherenceMean)
    {
        return AlignmentCorrelationSemantics.IsDelayStrengthPass(alignmentCorrelation, MinCorrelation)
               && Math.Abs(totalDelayMs) <= MaxDelayMs
               && double.IsFinite(hfCoherenceMean)
               && hfCoherenceMean >= MinHfCoherence;
    }

    public static bool IsValidationPass(
        SweepMeasurementResult? result,
        SweepCorrelationDiagnostics? diagnostics,
        out string? failureDetail)
    {
        failureDetail = null;
        if (!IsPass(result))
        {
            failureDetail = "Electrical loopback criteria not met (corr/delay/HF coherence).";
            return false;
        }

        // The diagnostic checks run only when diagnostics exist and report Success. Without them,
        // passing IsPass is enough.
        if (diagnostics?.Success == true)
        {
            // A missing correlation skips the check. A value such as 0.85 fails against the fixed
            // 0.9 floor.
            if (diagnostics.RefVsGeneratedSweepCorrelation is { } refCorr and < 0.9)
            {
                failureDetail = $"Ref vs generated sweep too low ({refCorr:0.000}).";
                return false;
            }

            if (diagnostics.MicVsGeneratedSweepCorrelation is { } micCorr and < 0.9)
            {
                failureDetail = $"Mic vs generated sweep too low ({micCorr:0.000}).";
                return false;
            }

            if (diagnostics.PossibleWrongRefSource)
            {
                failureDetail = "REF source does not match generated sweep.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// This switch has no LabPass entry, so LabPass shows as UNKNOWN here.
    /// </summary>
    public static string FormatStatusLabel(ValidationStatusKind status) =>
        status switch
        {
            ValidationStatusKind.Pass => "PASS",
            ValidationStatusKind.Fail => "FAIL",
            ValidationStatusKind.Expired => "EXPIRED",
            _ => "UNKNOWN"
        };
}
