/*
 * Formats the short status lines shown for locked measurements: a capture, Nyquist and playback
 * summary, and an HF reliability banner. In both, Nyquist is half the capture rate.
 */
using MineLix.Services.Analysis;

namespace MineLix.Services.Locked;

/// <summary>UI-facing summaries for LOCKED measurements.</summary>
public sealed record GalbevelLockedPassHealth(
    GalbevelLockedPassIssue Issue,
    bool IsValid,
    string Label,
    string Detail,
    double PeakFs,
    double RmsFs,
    int MonoFrames);

public static class GalbevelLockedMeasurementOrchestrator
{
    public static string FormatCaptureNyquistLine(int captureSampleRateHz, int playbackSampleRateHz)
    {
        // A capture rate below 1 Hz puts dashes in every field, while a playback rate of zero or
        // less dashes only the playback field.
        if (captureSampleRateHz < 1)
        {
            return "Capture: — | Nyquist: — | Playback: —";
        }

        var nyquist = captureSampleRateHz * 0.5;
        var playText = playbackSampleRateHz > 0 ? $"{playbackSampleRateHz} Hz" : "—";
        return $"Capture: {captureSampleRateHz} Hz | Nyquist: {nyquist:0} Hz | Playback: {playText}";
    }

    public static string FormatHfReliabilityBanner(double nyquistHz, bool hfLimitedBySr, bool hfSuspected)
    {
        // An unknown Nyquist yields empty text, meaning no banner is shown.
        if (nyquistHz < 1)
        {
            return string.Empty;
        }

        if (hfLimitedBySr || hfSuspected)
        {
            return $"HF reliability limited by capture sample rate (Nyquist ≈ {nyquistHz:0} Hz); display and correction emphasize the valid range.";
        }

        return $"HF valid up to ≈ {nyquistHz:0} Hz (Nyquist).";
    }
}
