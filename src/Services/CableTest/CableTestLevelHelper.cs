namespace MineLix.Services.CableTest;

/// <summary>v1.7.7 — sweep level heuristics (path-loss-aware; mic "weak" is analyzer input, not a chain fault).</summary>
public static class CableTestLevelHelper
{
    /// <summary>Max drop from sweep OUT to sweep IN before analyzer-side IN is considered untrustworthy.</summary>
    public const double MaxPathLossBelowOutDb = 42.0;

    /// <summary>Absolute fallback when OUT is missing.</summary>
    public const double AbsoluteWeakMarginBelowPlanDb = 20.0;

    /// <summary>
    /// Threshold is the lower of plan-20 dB and OUT-42 dB. Example: plan -12, OUT -20 gives
    /// min(-32, -62) = -62. Non-finite OUT, or OUT at -54 or below, uses plan-20 alone.
    /// </summary>
    public static double ResolveWeakThresholdDbFs(double planLevelDbFs, double outRmsDbFs)
    {
        var absoluteWeak = planLevelDbFs - AbsoluteWeakMarginBelowPlanDb;
        if (!double.IsFinite(outRmsDbFs) || outRmsDbFs <= -54.0)
            return absoluteWeak;
        return Math.Min(absoluteWeak, outRmsDbFs - MaxPathLossBelowOutDb);
    }

    public static bool IsInWeak(double inRmsDbFs, double outRmsDbFs, double planLevelDbFs)
    {
        // A non-finite IN level is never weak.
        if (!double.IsFinite(inRmsDbFs))
            return false;
        return inRmsDbFs < ResolveWeakThresholdDbFs(planLevelDbFs, outRmsDbFs);
    }
}
