/*
 * Maps an alignment correlation, and optionally a sweep result, to a delay-lock trust level, then
 * formats status and inspector text for that level. ResolveTrust returns None only when a filtered
 * DUT is detected and its policy blocks Lab trust. Otherwise weak correlation still gives
 * ManualLab, so a lock always exists for fine phase.
 */
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>
/// Operator delay lock for DALVEVO Lab FIR after acoustic sweep (R10 / v2.03 §2–3).
/// Actual correlation is always preserved; lock labels are separate (ManualLab vs Trusted).
/// </summary>
public static class MeasuredDelayLockPolicy
{
    /// <summary>
    /// |r| threshold passed to IsDelayStrengthPass; at or above it the delay counts as Trusted
    /// rather than ManualLab.
    /// </summary>
    public const double OfficialTrustedCorrelation = 0.80;

    public static MeasuredDelayLockTrust ResolveTrust(double alignmentCorrelation) =>
        ResolveTrust(alignmentCorrelation, null);

    public static MeasuredDelayLockTrust ResolveTrust(
        double alignmentCorrelation,
        SweepMeasurementResult? result)
    {
        // The filtered-DUT check runs before the correlation test. The one-argument overload
        // passes null, so it never reaches None.
        if (result?.FilteredDutDetected == true &&
            FilteredDutTrustPolicy.Evaluate(result).BlocksLabTrusted)
        {
            return MeasuredDelayLockTrust.None;
        }

        // Failing the strength test still locks the delay, but only at ManualLab level.
        if (!AlignmentCorrelationSemantics.IsDelayStrengthPass(
                alignmentCorrelation,
                OfficialTrustedCorrelation))
        {
            return MeasuredDelayLockTrust.ManualLab;
        }

        return MeasuredDelayLockTrust.Trusted;
    }

    /// <summary>
    /// Either lock level enables fine phase; only Trusted counts as official, per
    /// IsOfficialTrusted.
    /// </summary>
    public static bool IsLockedForFinePhase(MeasuredDelayLockTrust lockTrust)
        => lockTrust is MeasuredDelayLockTrust.Trusted or MeasuredDelayLockTrust.ManualLab;

    public static bool IsOfficialTrusted(MeasuredDelayLockTrust lockTrust)
        => lockTrust == MeasuredDelayLockTrust.Trusted;

    /// <summary>
    /// The status line uses two fixed decimals. The message below uses "0.##", so 6.5 ms shows as
    /// "6.50" here and "6.5" there. None gives "—" here and an empty message below.
    /// </summary>
    public static string FormatStatusLine(MeasuredDelayLockTrust lockTrust, double delayMs) => lockTrust switch
    {
        MeasuredDelayLockTrust.ManualLab => $"Delay: Manual Lab locked {delayMs:0.00} ms",
        MeasuredDelayLockTrust.Trusted => $"Delay: Trusted locked {delayMs:0.00} ms",
        _ => "Delay: —",
    };

    public static string FormatStatusMessage(MeasuredDelayLockTrust lockTrust, double delayMs) => lockTrust switch
    {
        MeasuredDelayLockTrust.ManualLab =>
            $"Delay manually locked for Lab: {delayMs:0.##} ms — re-measure recommended before official FIR.",
        MeasuredDelayLockTrust.Trusted => $"Delay locked/trusted: {delayMs:0.##} ms",
        _ => string.Empty,
    };

    public static string FormatInspectorDelayText(MeasuredDelayLockTrust lockTrust) => lockTrust switch
    {
        MeasuredDelayLockTrust.ManualLab => "Manual Lab",
        MeasuredDelayLockTrust.Trusted => "Trusted",
        _ => "Untrusted",
    };
}
