/*
 * Peak and RMS level windows in dBFS for measurement gating. Each single-channel check returns
 * false for non-finite input. The official window needs a peak from -45 to -6 and an RMS of at
 * least -45. The lab window needs a peak from -60 to -3 and an RMS of at least -60, and both
 * windows reject clipping at -1 or above. The pair methods require the REF and MIC channels to
 * pass together.
 */
namespace MineLix.Services.Measurement;

/// <summary>Peak/RMS level windows (dBFS, full-scale) for measurement gates and doctor diagnostics.</summary>
public static class MeasurementLevelTrustHelper
{
    public const double OkPeakMinDbfs = -45d;
    public const double OkPeakMaxDbfs = -6d;
    public const double OkRmsMinDbfs = -45d;
    public const double LabPeakMinDbfs = -60d;
    public const double LabPeakMaxDbfs = -3d;
    public const double LabRmsMinDbfs = -60d;
    /// <summary>
    /// Equal to OkPeakMaxDbfs, so every hot peak is outside the official window.
    /// </summary>
    public const double HotPeakDbfs = -6d;
    public const double ClipPeakDbfs = -1d;

    public static bool IsLevelOkForTrusted(double peakDbfs, double rmsDbfs)
    {
        if (!double.IsFinite(peakDbfs) || !double.IsFinite(rmsDbfs))
        {
            return false;
        }

        if (peakDbfs >= ClipPeakDbfs)
        {
            return false;
        }

        return peakDbfs >= OkPeakMinDbfs &&
               rmsDbfs >= OkRmsMinDbfs &&
               peakDbfs <= OkPeakMaxDbfs;
    }

    /// <summary>Weaker ranh cho Lab Inspector (thay thế FIR khi mức ngoài official OK).</summary>
    public static bool IsLevelOkForLab(double peakDbfs, double rmsDbfs)
    {
        if (!double.IsFinite(peakDbfs) || !double.IsFinite(rmsDbfs))
        {
            return false;
        }

        if (IsClip(peakDbfs))
        {
            return false;
        }

        // Example: a peak of -50 and an RMS of -55 pass here but fail IsLevelOkForTrusted, because
        // the peak is below -45.
        return peakDbfs >= LabPeakMinDbfs &&
               rmsDbfs >= LabRmsMinDbfs &&
               peakDbfs <= LabPeakMaxDbfs;
    }

    public static bool IsLevelOfficialOk(
        double refPeakDbfs,
        double refRmsDbfs,
        double micPeakDbfs,
        double micRmsDbfs)
    {
        return IsLevelOkForTrusted(refPeakDbfs, refRmsDbfs) &&
               IsLevelOkForTrusted(micPeakDbfs, micRmsDbfs);
    }

    public static bool IsLevelLabOk(
        double refPeakDbfs,
        double refRmsDbfs,
        double micPeakDbfs,
        double micRmsDbfs)
    {
        return IsLevelOkForLab(refPeakDbfs, refRmsDbfs) &&
               IsLevelOkForLab(micPeakDbfs, micRmsDbfs);
    }

    /// <summary>
    /// The bound is inclusive: a peak of exactly -1.0 counts as clipping.
    /// </summary>
    public static bool IsClip(double peakDbfs) =>
        double.IsFinite(peakDbfs) && peakDbfs >= ClipPeakDbfs;

    /// <summary>
    /// Both bounds are exclusive: -6 is not hot, and -1 is clipping rather than hot.
    /// </summary>
    public static bool IsHot(double peakDbfs) =>
        double.IsFinite(peakDbfs) && peakDbfs > HotPeakDbfs && peakDbfs < ClipPeakDbfs;
}
