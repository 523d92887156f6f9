/*
 * Moves a displayed meter level toward its target with a one-pole step, using an 80 ms time
 * constant when rising and 350 ms when falling.
 */
namespace MineLix.Services.Ui;

/// <summary>Display-only asymmetric smoothing for Noise TF level meters (does not affect recording or CSV peak).</summary>
public static class NoiseTfMeterSmoothingPolicy
{
    public const double AttackTimeMs = 80.0;
    public const double ReleaseTimeMs = 350.0;
    public const double DefaultTickMs = 33.0;
    public const double FloorDbfs = -120.0;

    public static double StepTowardTarget(
        double currentDisplayDbfs,
        double targetDbfs,
        double deltaTimeMs,
        double attackTimeMs = AttackTimeMs,
        double releaseTimeMs = ReleaseTimeMs)
    {
        if (deltaTimeMs <= 0.0)
        {
            return currentDisplayDbfs;
        }

        // A non-finite target holds the current reading; a non-finite reading jumps straight to
        // the target.
        if (!double.IsFinite(targetDbfs))
        {
            return double.IsFinite(currentDisplayDbfs) ? currentDisplayDbfs : double.NaN;
        }

        if (!double.IsFinite(currentDisplayDbfs))
        {
            return targetDbfs;
        }

        var rising = targetDbfs > currentDisplayDbfs;
        var timeConstantMs = rising ? Math.Max(1.0, attackTimeMs) : Math.Max(1.0, releaseTimeMs);
        // The step fraction comes from elapsed time: 33 ms gives about 0.34 rising and 0.09
        // falling. The min or max keeps the step from passing the target.
        var alpha = 1.0 - Math.Exp(-deltaTimeMs / timeConstantMs);
        if (alpha >= 0.999999 || Math.Abs(targetDbfs - currentDisplayDbfs) < 1e-6)
        {
            return targetDbfs;
        }

        var stepped = currentDisplayDbfs + (targetDbfs - currentDisplayDbfs) * alpha;
        return rising ? Math.Min(stepped, targetDbfs) : Math.Max(stepped, targetDbfs);
    }

    public static double ResolveDisplayOrUnavailable(double displayDbfs)
    {
        return double.IsFinite(displayDbfs) ? displayDbfs : double.NaN;
    }
}
