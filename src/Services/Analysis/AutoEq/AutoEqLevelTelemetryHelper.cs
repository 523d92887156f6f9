using MineLix.Models.AutoEq;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>Normalizes AutoEQ level telemetry (dBFS) and validates acceptance / UI state.</summary>
public static class AutoEqLevelTelemetryHelper
{
    public const double MinPinkDetectRmsDbFs = -65.0;
    public const double AbsoluteSilenceRmsDbFs = -90.0;
    public const double PeakClipDbFs = -3.0;

    /// <summary>
    /// Converts raw guard dB (often scaled by 10, e.g. -710) to dBFS (e.g. -71.0).
    /// </summary>
    public static double NormalizeDbFs(double rawDb)
    {
        // Non-finite input maps to -infinity, so invalid readings fail every level threshold.
        if (!double.IsFinite(rawDb))
            return double.NegativeInfinity;

        // Only raw values from -900 to -100 are taken as tenths of a dB: -250 becomes -25.0. All
        // other values pass through unchanged.
        if (rawDb <= -100.0 && rawDb >= AbsoluteSilenceRmsDbFs * 10.0)
        {
            var scaled = rawDb / 10.0;
            if (scaled >= AbsoluteSilenceRmsDbFs && scaled <= -3.0)
                return scaled;
        }

        return rawDb;
    }

    public static double PeakLinearToDbFs(float peakAbsLinear)
    {
        return PeakLinearToDbFs((double)peakAbsLinear);
    }

    public static double PeakLinearToDbFs(double peakAbsLinear)
    {
        // Zero or near-zero peaks return -infinity instead of taking Log10 of 0. A peak of 0.5
        // gives about -6.0 dBFS.
        if (!double.IsFinite(peakAbsLinear) || peakAbsLinear <= 1e-12)
            return double.NegativeInfinity;
        return 20.0 * Math.Log10(peakAbsLinear);
    }

    /// <summary>
    /// Keeps published mic RMS/peak on consistent dBFS when mixing dB telemetry with linear peak.
    /// </summary>
    public static double NormalizeMicRmsDbFs(double rawMicDbfs)
    {
        return NormalizeDbFs(rawMicDbfs);
    }

    /// <summary>Normalizes RMS (dB) and clip detector peak (linear) onto a shared dBFS scale.</summary>
    public static (double RmsLive, double PeakLive) NormalizeLiveMicLevels(double rawMicDbfs, float micPeakRaw)
    {
        var rms = NormalizeMicRmsDbFs(rawMicDbfs);
        // A positive peak is treated as linear amplitude. Zero or negative values go through the
        // dB normalization instead.
        var peak = micPeakRaw > 1e-12f ? PeakLinearToDbFs(micPeakRaw) : NormalizeDbFs(micPeakRaw);
        // This only logs. Both values are returned unchanged even when the peak is more than 1 dB
        // below the RMS.
        if (double.IsFinite(peak) && double.IsFinite(rms) && peak < rms - 1.0 && peak > AbsoluteSilenceRmsDbFs)
            LogSanityFail(rms, peak, "peak lower than rms after normalize");
        return (rms, peak);
    }

    /// <summary>Strong live-frame gate. No usable dBFS telemetry does not accept a frame.</summary>
    public static bool IsRmsValidForFrameAccept(double rmsDbFs)
    {
        // Strictly above -52 dBFS, which is stricter than the -65 dBFS pink-noise detect gate.
        return double.IsFinite(rmsDbFs) && rmsDbFs > -52.0;
    }

    /// <summary>Relaxed gate for pink-noise session detect (-65 dBFS minimum).</summary>
    public static bool IsRmsValidForPinkDetect(double rmsDbFs)
    {
        return double.IsFinite(rmsDbFs)
            && rmsDbFs > AbsoluteSilenceRmsDbFs
            && rmsDbFs > MinPinkDetectRmsDbFs;
    }

    public static bool IsPeakValid(double peakDbFs, bool clippingDetected)
    {
        // A missing or non-finite peak counts as valid unless clipping was flagged. A finite peak
        // must be strictly below -3 dBFS.
        return !clippingDetected && (!double.IsFinite(peakDbFs) || peakDbFs < PeakClipDbFs);
    }

    /// <summary>True when RMS/peak are on a plausible dBFS scale (catches mixed linear/dB bugs).</summary>
    public static bool IsLevelTelemetryConsistent(double rmsDbFs, double peakDbFs)
    {
        // Check order matters: no RMS fails, no peak passes, RMS at or below -90 fails, and a peak
        // more than 1 dB below RMS logs and fails.
        if (!double.IsFinite(rmsDbFs))
            return false;
        if (!double.IsFinite(peakDbFs))
            return true;
        if (rmsDbFs <= AbsoluteSilenceRmsDbFs)
            return false;
        if (peakDbFs < rmsDbFs - 1.0)
        {
            LogSanityFail(rmsDbFs, peakDbFs, "peak lower than rms");
            return false;
        }

        return true;
    }

    public static void LogSanityFail(double rmsDbFs, double peakDbFs, string detail)
    {
        ZenveTecDiag.Log(
            $"[AutoEQ] AutoEQ_LEVEL_SANITY_FAIL rms={FormatTraceDbFs(rmsDbFs)} peak={FormatTraceDbFs(peakDbFs)} {detail}");
    }

    public static void LogAcceptedWithoutSpectrum(double acceptedSeconds)
    {
        ZenveTecDiag.Log($"[AutoEQ] AutoEQ_ACCEPTED_WITHOUT_SPECTRUM acceptedSeconds={acceptedSeconds:0.###}");
    }

    /// <summary>User-facing dBFS string (display / UI only).</summary>
    public static string FormatUiDbFs(double dbfs)
    {
        if (!double.IsFinite(dbfs))
            return "—";
        return $"{dbfs:F1} dBFS";
    }

    /// <summary>Trace field without unit suffix so logs stay copy-friendly.</summary>
    public static string FormatTraceDbFs(double dbfs)
    {
        if (!double.IsFinite(dbfs))
            return "nan";
        return $"{dbfs:F1}";
    }

    public static string FormatLevelSourceTrace(AutoEqLevelSourceKind source, double rmsDbFs, double peakDbFs)
    {
        return $"levelSource={source} rms={FormatTraceDbFs(rmsDbFs)} peak={FormatTraceDbFs(peakDbFs)}";
    }
}
