using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>Live mic capture status during pink noise measurement (no SPL).</summary>
public static class AutoEqWizardMicLevelHelper
{
    /// <summary>Wizard clip gate; input may clip before analyzer reports hard Clip band.</summary>
    public const double PeakClipDbFs = -3.0;

    /// <summary>
    /// Clipping is checked before pink-noise detection, so it is reported even before noise is
    /// found. A peak of -3 dBFS or above counts as clipping. Exactly -52 dBFS RMS rates Good here.
    /// </summary>
    public static AutoEqMicLevelDuringMeasurementStatus MapLiveCaptureStatus(
        bool isCapturing,
        bool pinkNoiseDetected,
        double rmsDbFs,
        double peakDbFs,
        bool clippingDetected)
    {
        if (!isCapturing)
            return AutoEqMicLevelDuringMeasurementStatus.Idle;

        if (clippingDetected || (double.IsFinite(peakDbFs) && peakDbFs >= PeakClipDbFs))
            return AutoEqMicLevelDuringMeasurementStatus.Clipping;

        if (!pinkNoiseDetected)
            return AutoEqMicLevelDuringMeasurementStatus.Idle;

        if (!double.IsFinite(rmsDbFs) || rmsDbFs < -52.0)
            return AutoEqMicLevelDuringMeasurementStatus.TooLow;

        return AutoEqMicLevelDuringMeasurementStatus.Good;
    }
}
