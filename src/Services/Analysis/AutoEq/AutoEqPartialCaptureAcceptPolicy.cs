/*
 * Lets the UI accept an UnstableNoise failure anyway. Checks run in order and any failure refuses:
 * snapshot present, UnstableNoise reason, pink noise detected, no clipping, at least 12 s
 * averaged, finite RMS above -52 dBFS, and a drawable spectrum.
 */
using MineLix.Models.AutoEq;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>UI-only escape when unstable-noise evaluation retained a usable visual average.</summary>
public static class AutoEqPartialCaptureAcceptPolicy
{
    public const double MinAcceptedSecondsForPartialAccept = 12.0;

    public static bool CanAcceptPartialCandidate(AutoEqMeasurementSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return false;
        }

        if (snapshot.FailReason != MineLix.Models.AutoEq.AutoEqMeasurementFailReason.UnstableNoise)
        {
            return false;
        }

        if (snapshot.PinkNoiseDetected != true)
        {
            return false;
        }

        if (snapshot.ClippingDetected)
        {
            return false;
        }

        // The 1e-6 tolerance lets a total that lands a rounding error below 12 s still pass.
        if (snapshot.AverageSeconds + 1e-6 < MinAcceptedSecondsForPartialAccept)
        {
            return false;
        }

        if (!double.IsFinite(snapshot.RmsDbFs) || snapshot.RmsDbFs <= -52.0)
        {
            return false;
        }

        return AutoEqWizardDisplayHelper.HasDrawableSpectrum(snapshot);
    }
}
