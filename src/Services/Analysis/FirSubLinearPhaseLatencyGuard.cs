/*
 * Decides whether a linear-phase FIR in a subwoofer band may go to live export given its latency.
 * Evaluate first checks IsSubContext and returns an empty result outside it. Otherwise it takes
 * the plan latency or an estimate from the tap count and sample rate, and checks for a
 * low-frequency resolution risk. The outcome is one of three: within the live limit, blocked for
 * live export, or lab-only, each with a status line.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Official live export latency policy for linear-phase sub FIR.
/// </summary>
public static class FirSubLinearPhaseLatencyGuard
{
    public const double SubBandThresholdHz = 120.0;
    public const double OperatorLiveMaxLatencyMs = 10.0;
    public const double LabExtendedMaxLatencyMs = 35.0;

    public const string OfficialLockedMessage = "Sub linear-phase requires high latency; official live export locked.";
    public const string LabOnlyMessage = "Sub FIR allowed in Lab mode only.";

    public sealed record Result(
        bool IsSubLinearPhaseContext,
        bool OfficialLiveBlocked,
        bool LabOnlyRecommended,
        double EstimatedLatencyMs,
        string StatusLine);

    public static Result Evaluate(
        FirSpeakerWayType wayType,
        PhaseRegionBounds region,
        SafeFirBandResolver.Result? safeBand,
        int taps,
        double sampleRateHz,
        bool technicianOrLabMode,
        double? planLatencyMs = null)
    {
        if (!IsSubContext(wayType, region, safeBand))
        {
            return new Result(false, false, false, 0, string.Empty);
        }

        // A plan latency is used only when it is above zero; null or zero falls back to the
        // tap-based estimate.
        var estimatedMs = planLatencyMs is > 0 ? planLatencyMs.Value : EstimateLinearPhaseLatencyMs(taps, sampleRateHz);
        // Sample rate divided by taps is the filter's frequency resolution. At 48000 Hz with 4096
        // taps that is about 11.7 Hz, which is a risk only if it lies above the band's low edge
        // plus 5 Hz.
        var effectiveLowHz = sampleRateHz > 0 && taps > 0 ? sampleRateHz / taps : 0.0;
        var bandLow = safeBand?.SafeStartHz ?? region.LowHz;
        var lowFreqRisk = effectiveLowHz > bandLow + 5.0;
        var exceedsOperatorLimit = estimatedMs > OperatorLiveMaxLatencyMs || lowFreqRisk;
        // Every extra condition here already implies the operator flag: above 35 ms means above 10
        // ms, and lowFreqRisk sets that flag too. So the two flags always agree.
        var exceedsLabLimit = exceedsOperatorLimit || estimatedMs > LabExtendedMaxLatencyMs || (lowFreqRisk && !technicianOrLabMode);

        if (!exceedsOperatorLimit && !exceedsLabLimit)
        {
            return new Result(true, false, false, estimatedMs, $"Sub linear-phase latency: {estimatedMs:0.0} ms (within live limit).");
        }

        if (exceedsOperatorLimit && !technicianOrLabMode)
        {
            return new Result(true, true, true, estimatedMs, OfficialLockedMessage);
        }

        // This is reached only in technician or lab mode with the operator limit exceeded, so the
        // result is marked blocked for live and lab-only.
        var detail = $"{LabOnlyMessage} Latency {estimatedMs:0.0} ms.";
        return new Result(true, exceedsOperatorLimit, exceedsLabLimit || exceedsOperatorLimit, estimatedMs, detail);
    }

    public static bool IsSubContext(
        FirSpeakerWayType wayType,
        PhaseRegionBounds region,
        SafeFirBandResolver.Result? safeBand)
    {
        // Any one condition is enough: a Sub way type, a region ending at 200 Hz or lower, or a
        // region or safe band that starts below 120 Hz.
        return wayType == FirSpeakerWayType.Sub ||
               region.HighHz <= 200.0 ||
               region.LowHz < SubBandThresholdHz ||
               safeBand is { SafeStartHz: < SubBandThresholdHz };
    }

    /// <summary>
    /// The estimate is half the filter length in samples, converted to milliseconds; 4096 taps at
    /// 48000 Hz gives about 42.7 ms. Non-positive inputs give 0.
    /// </summary>
    public static double EstimateLinearPhaseLatencyMs(int taps, double sampleRateHz)
    {
        if (taps <= 0 || sampleRateHz <= 0)
        {
            return 0;
        }

        return taps / 2.0 / sampleRateHz * 1000.0;
    }
}
