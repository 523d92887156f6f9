/*
 * Turns one round of delay measurement state into the single delay line shown to the operator,
 * plus flags saying whether the value counts as locked or provisional, whether to record the
 * sample, and whether to try a Smart Lock. Conditions are checked in a fixed priority order and
 * the first match returns. Of the results built here, only the final fallback can set
 * ShouldAttemptSmartLock.
 */
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Analysis;

/// <summary>
/// Pairs operator delay copy with Smart Lock eligibility.
/// </summary>
public static class OperatorAutoDelayCoordinator
{
    public static OperatorDelayDisplay Evaluate(
        double measuredDelayMs,
        double alignmentCorrelation,
        bool refOk,
        bool micOk,
        bool gateSuspected,
        bool smartLockActive,
        double smartLockDelayMs,
        bool smartLockProvisional,
        IReadOnlyList<double> delayHistory,
        bool regionTrusted)
    {
        // An active Smart Lock wins over every later check, including failing reference or mic
        // signals; a NaN or infinite lock delay falls through to the measurement checks.
        if (smartLockActive && double.IsFinite(smartLockDelayMs))
        {
            return new OperatorDelayDisplay
            {
                DisplayLine = smartLockProvisional
                    ? $"Delay: Provisional lock {smartLockDelayMs:0.00} ms"
                    : $"Delay: Auto Locked {smartLockDelayMs:0.00} ms",
                IsLocked = true,
                IsProvisional = smartLockProvisional,
                ShouldRecordSample = true,
                ShouldAttemptSmartLock = false
            };
        }

        // With either signal failing, no sample is recorded and no Smart Lock is attempted.
        if (!refOk || !micOk)
        {
            return new OperatorDelayDisplay
            {
                DisplayLine = "Delay: Weak — remeasure recommended",
                ShouldRecordSample = false,
                ShouldAttemptSmartLock = false
            };
        }

        if (!double.IsFinite(measuredDelayMs))
            return OperatorDelayDisplay.Checking;

        // A correlation that passes the 0.75 strength check locks directly on the measured delay,
        // without consulting history.
        if (AlignmentCorrelationSemantics.IsDelayStrengthPass(alignmentCorrelation, 0.75))
        {
            return new OperatorDelayDisplay
            {
                DisplayLine = $"Delay: Auto Locked {measuredDelayMs:0.00} ms",
                IsLocked = true,
                ShouldRecordSample = true,
                ShouldAttemptSmartLock = false
            };
        }

        // Weak delay strength or QC gate suspicion within a trusted TF region.
        var lowStrength = AlignmentCorrelationSemantics.IsDelayStrengthBelow(alignmentCorrelation, 0.75);
        // A history-based lock is offered only inside a trusted region, and only when the gate is
        // suspected or the strength is below 0.75.
        if (regionTrusted && (gateSuspected || lowStrength))
        {
            var stable = delayHistory.Count >= 3
                         && SmartDelayLockEvaluator.IsDelayHistoryStable(delayHistory);
            // With an empty history the result is neither stable nor provisional. With one or two
            // entries it is provisional. With three or more, it locks only if IsDelayHistoryStable
            // agrees; otherwise control falls to Checking.
            var provisional = !stable && delayHistory.Count > 0 && delayHistory.Count < 3;
            if (stable || provisional)
            {
                return new OperatorDelayDisplay
                {
                    DisplayLine = provisional
                        ? $"Delay: Provisional lock {measuredDelayMs:0.00} ms"
                        : $"Delay: Auto Locked {measuredDelayMs:0.00} ms",
                    IsLocked = true,
                    IsProvisional = provisional,
                    ShouldRecordSample = true,
                    ShouldAttemptSmartLock = false
                };
            }
        }

        // Both signals are known to be OK by this point, because of the earlier return. So
        // ShouldAttemptSmartLock here effectively equals regionTrusted.
        return new OperatorDelayDisplay
        {
            DisplayLine = "Delay: Checking…",
            ShouldRecordSample = true,
            ShouldAttemptSmartLock = regionTrusted && refOk && micOk
        };
    }
}
