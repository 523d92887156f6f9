/*
 * Decides whether captured sweep correlation diagnostics can support a transfer-function
 * measurement that uses a physically captured REF input. Level, hot and clip tests convert the
 * peak dBFS to a linear value and pass it with the RMS to LiveSignalClassifier.ClassifyCold, then
 * compare the returned band. The two precondition methods check in a fixed order and report only
 * the first failure through failureReason, leaving it null on success. HasViableMicPath combines
 * correlation thresholds from AlignmentCorrelationSemantics, and the hint builders return null
 * when there is nothing to report.
 */
using System.Globalization;
using System.IO;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Measurement;

/// <summary>External TF requires physical REF on hardware input; Beta fallback-only diagnostics.</summary>
public static class CapturedReferenceTfGateHelper
{
    /// <summary>
    /// Ref-vs-mic correlation at the best delay must pass this threshold in three of the
    /// viable-path branches; the last branch uses a lower 0.08 threshold.
    /// </summary>
    public const double MinRefMicAlignmentForExternalTf = 0.15;

    /// <summary>
    /// ExternalTfDsp counts regardless of REF source; SmartAuto counts only when REF comes from an
    /// external input channel.
    /// </summary>
    public static bool IsExternalTfContext(
        SweepTestMeasurementMode selectedProfile,
        SweepReferenceSourceKind refSource) =>
        selectedProfile == SweepTestMeasurementMode.ExternalTfDsp ||
        (selectedProfile == SweepTestMeasurementMode.SmartAuto &&
         refSource == SweepReferenceSourceKind.ExternalInputChannel);

    /// <summary>
    /// Only NormalRoomMic with an external input REF is treated as acoustic TF.
    /// </summary>
    public static bool IsAcousticTfContext(
        SweepTestMeasurementMode selectedProfile,
        SweepReferenceSourceKind refSource) =>
        selectedProfile == SweepTestMeasurementMode.NormalRoomMic &&
        refSource == SweepReferenceSourceKind.ExternalInputChannel;

    public static bool IsCapturedRefClipped(SweepCorrelationDiagnostics diagnostics)
    {
        var peakLinear = DbfsToPeakLinear(diagnostics.RefPeakDbfs);
        return LiveSignalClassifier.ClassifyCold(diagnostics.RefRmsDbfs, peakLinear) == LiveSignalBand.Clip;
    }

    public static bool IsCapturedMicClipped(SweepCorrelationDiagnostics diagnostics)
    {
        var peakLinear = DbfsToPeakLinear(diagnostics.MicPeakDbfs);
        return LiveSignalClassifier.ClassifyCold(diagnostics.MicRmsDbfs, peakLinear) == LiveSignalBand.Clip;
    }

    /// <summary>
    /// Hot and clipped are separate bands, so a clipped REF is not reported as hot.
    /// </summary>
    public static bool IsCapturedRefHot(SweepCorrelationDiagnostics diagnostics)
    {
        var peakLinear = DbfsToPeakLinear(diagnostics.RefPeakDbfs);
        return LiveSignalClassifier.ClassifyCold(diagnostics.RefRmsDbfs, peakLinear) == LiveSignalBand.High;
    }

    /// <summary>
    /// Any band other than NoSignal passes, so a hot or clipped REF still counts as present here.
    /// </summary>
    public static bool IsCapturedRefLevelOk(SweepCorrelationDiagnostics diagnostics)
    {
        var peakLinear = DbfsToPeakLinear(diagnostics.RefPeakDbfs);
        return LiveSignalClassifier.ClassifyCold(diagnostics.RefRmsDbfs, peakLinear) != LiveSignalBand.NoSignal;
    }

    public static bool IsCapturedMicLevelOk(SweepCorrelationDiagnostics diagnostics)
    {
        var peakLinear = DbfsToPeakLinear(diagnostics.MicPeakDbfs);
        return LiveSignalClassifier.ClassifyCold(diagnostics.MicRmsDbfs, peakLinear) != LiveSignalBand.NoSignal;
    }

    /// <summary>Orthogonal: mic-vs-generated is diagnostics only — not required to be high.</summary>
    public static bool HasViableMicPath(SweepCorrelationDiagnostics diagnostics)
    {
        // First accepted case: the mic follows the generated sweep at threshold 0.5 and REF
        // follows it at 0.7. A missing mic correlation is read as 0 and fails.
        if (AlignmentCorrelationSemantics.IsDelayStrengthPass(
                diagnostics.MicVsGeneratedSweepCorrelation.GetValueOrDefault(), threshold: 0.5) &&
            diagnostics.RefVsGeneratedSweepCorrelation is { } refGen &&
            AlignmentCorrelationSemantics.IsDelayStrengthPass(refGen, threshold: 0.7))
            return true;
        // Second case: REF matches the sweep, REF and mic align at the best delay, that delay is
        // more than 0.5 ms in either direction, and the mic has signal.
        if (diagnostics.RefVsGeneratedSweepCorrelation is { } ref0 &&
            AlignmentCorrelationSemantics.IsDelayStrengthPass(ref0, threshold: 0.7) &&
            diagnostics.RefVsMicCorrelationAfterBestDelay is { } rp &&
            AlignmentCorrelationSemantics.IsDelayStrengthPass(rp, MinRefMicAlignmentForExternalTf) &&
            diagnostics.BestDelayMs is { } bd &&
            Math.Abs(bd) > 0.5 &&
            IsCapturedMicLevelOk(diagnostics))
            return true;
        // Third case: alignment at the best delay plus mic signal is enough on its own, whatever
        // the sweep correlations are.
        if (diagnostics.RefVsMicCorrelationAfterBestDelay is { } micRef0 &&
            AlignmentCorrelationSemantics.IsDelayStrengthPass(micRef0, MinRefMicAlignmentForExternalTf) &&
            IsCapturedMicLevelOk(diagnostics))
            return true;
        // Fourth case: the mic fails the sweep correlation, while REF matches the sweep and REF
        // and mic still align.
        if (diagnostics.RefVsGeneratedSweepCorrelation is { } refSw &&
            AlignmentCorrelationSemantics.IsDelayStrengthPass(refSw, threshold: 0.7) &&
            diagnostics.RefVsMicCorrelationAfterBestDelay is { } rp2 &&
            AlignmentCorrelationSemantics.IsDelayStrengthPass(rp2, MinRefMicAlignmentForExternalTf) &&
            !AlignmentCorrelationSemantics.IsDelayStrengthPass(
                diagnostics.MicVsGeneratedSweepCorrelation.GetValueOrDefault(), threshold: 0.5) &&
            IsCapturedMicLevelOk(diagnostics))
            return true;

        // Fallback case: a mic matching the sweep at 0.5 plus a weak 0.08 REF-to-mic alignment
        // passes. This branch does not check the mic level.
        return AlignmentCorrelationSemantics.IsDelayStrengthPass(
                   diagnostics.MicVsGeneratedSweepCorrelation.GetValueOrDefault(), threshold: 0.5) &&
               diagnostics.RefVsMicCorrelationAfterBestDelay is { } micRef &&
               AlignmentCorrelationSemantics.IsDelayStrengthPass(micRef, threshold: 0.08);
    }

    public static bool MeetsCapturedReferencePreconditions(
        SweepCorrelationDiagnostics? diagnostics,
        out string? failureReason)
    {
        // Checks run in order and the first failure wins, so a channel swap, for example, is
        // reported even when levels are also missing.
        failureReason = null;
        if (diagnostics is null || !diagnostics.Success)
        {
            failureReason = "External TF mode: correlation diagnostics unavailable.";
            return false;
        }

        if (diagnostics.IsInternalReference)
        {
            failureReason =
                "External TF mode requires External REF " +
                "(Input 1 loopback + Input 2 mic/DSP path).";
            return false;
        }

        if (diagnostics.PossibleChannelSwap)
        {
            failureReason =
                "Có thể đảo kênh REF/MIC — hoán đổi Input 1/2 rồi đo lại.";
            return false;
        }

        if (!IsCapturedRefLevelOk(diagnostics))
        {
            failureReason =
                "Captured REF (Input 1) không có tín hiệu hợp lệ — kiểm loopback REF.";
            return false;
        }

        if (!IsCapturedMicLevelOk(diagnostics))
        {
            failureReason =
                "Captured MIC (Input 2) không có tín hiệu hợp lệ — kiểm OUT→DSP→Input 2.";
            return false;
        }

        // A null or negative best-delay sample count fails; zero passes.
        if (diagnostics.BestDelaySamples is null or < 0)
        {
            failureReason =
                "External TF mode: không xác định được delay diagnostic captured REF↔MIC.";
            return false;
        }

        // Correlation strength is checked last, after all level and delay checks have passed.
        var viable = HasViableMicPath(diagnostics);
        if (!viable)
        {
            // Invariant culture keeps the decimal point as a dot, and a null correlation prints as
            // an empty field.
            failureReason = string.Create(
                CultureInfo.InvariantCulture,
                $"MIC không thu excitation và TF ref↔mic quá yếu " +
                $"(mic vs gen {diagnostics.MicVsGeneratedSweepCorrelation:0.000}, " +
                $"ref↔mic @ delay {diagnostics.RefVsMicCorrelationAfterBestDelay:0.000}).");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike the external TF gate, this one also fails on a clipped REF or mic and does not
    /// require a viable mic path.
    /// </summary>
    public static bool MeetsAcousticTfPreconditions(
        SweepCorrelationDiagnostics? diagnostics,
        out string? failureReason)
    {
        failureReason = null;
        if (diagnostics is null || !diagnostics.Success)
        {
            // A non-null result that failed supplies its own UnavailableReason when it has one.
            failureReason = diagnostics?.UnavailableReason
                ?? "Acoustic TF: correlation diagnostics unavailable.";
            return false;
        }

        if (diagnostics.IsInternalReference)
        {
            failureReason =
                "Acoustic TF requires External REF (Input 1) and mic on Input 2.";
            return false;
        }

        if (diagnostics.PossibleChannelSwap)
        {
            failureReason =
                "Possible REF/MIC channel swap — swap Input 1 and Input 2.";
            return false;
        }

        if (!IsCapturedRefLevelOk(diagnostics))
        {
            failureReason =
                "Captured REF (Input 1) missing — check OUT2/reference loopback.";
            return false;
        }

        if (IsCapturedRefClipped(diagnostics))
        {
            failureReason =
                "Captured REF (Input 1) clipped — lower reference/send level.";
            return false;
        }

        if (!IsCapturedMicLevelOk(diagnostics))
        {
            failureReason =
                "Captured MIC (Input 2) missing — check mic routing and gain.";
            return false;
        }

        if (IsCapturedMicClipped(diagnostics))
        {
            failureReason =
                "Captured MIC (Input 2) clipped — lower mic gain.";
            return false;
        }

        if (diagnostics.BestDelaySamples is null or < 0)
        {
            failureReason =
                "Acoustic TF: could not estimate diagnostic delay for captured REF↔MIC.";
            return false;
        }

        return true;
    }

    public static string? BuildAcousticMicVsGeneratedHint(
        SweepCorrelationDiagnostics diagnostics)
    {
        // A null correlation does not match the pattern, so a missing value also produces the
        // hint.
        if (diagnostics.MicVsGeneratedSweepCorrelation is >= 0.5)
            return null;
        return "Mic-vs-generated thấp chỉ là diagnostic. " +
               "Với Acoustic TF, captured REF IN1 mới là reference chính.";
    }

    public static string? BuildAcousticRefHotHint(
        SweepCorrelationDiagnostics diagnostics)
    {
        // The hint is returned only for the High band, so a clipped REF gives no hint here.
        if (!IsCapturedRefHot(diagnostics))
            return null;
        return "REF gần clipping — giảm OUT2/reference level 6–10 dB.";
    }

    /// <summary>REF-vs-generated is orthogonal — captured REF + mic path can still support TF.</summary>
    public static string? BuildRefVsGeneratedDiagnosticWarning(
        SweepCorrelationDiagnostics diagnostics)
    {
        // An internal REF, a missing REF-vs-sweep value, or a value of 0.7 or above gives no
        // warning.
        if (diagnostics.IsInternalReference)
            return null;
        if (diagnostics.RefVsGeneratedSweepCorrelation is not { } v || v >= 0.7)
            return null;
        // The warning is given only when the captured REF has signal and the mic path is viable,
        // which is when the TF can still rely on the captured REF.
        if (!IsCapturedRefLevelOk(diagnostics) || !HasViableMicPath(diagnostics))
            return null;

        return
            "REF does not match generated sweep sanity check, but captured REF " +
            "was used as transfer-function reference. TF result can still be valid.";
    }

    private static float DbfsToPeakLinear(double dbfs)
    {
        // NaN, infinities and levels at or below −120 dBFS map to 0. Otherwise the result is
        // 10^(dB/20) capped at 1: −6 dBFS gives about 0.501, and +3 dBFS gives 1.
        if (double.IsNaN(dbfs) || double.IsInfinity(dbfs) || dbfs <= -120.0)
            return 0f;
        return (float)Math.Min(Math.Pow(10, dbfs / 20), 1);
    }
}
