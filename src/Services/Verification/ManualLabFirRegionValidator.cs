/*
 * Gates a manually entered frequency region before Auto Lab FIR injection. TryParseBounds turns
 * the operator's Low/High text into ordered positive bounds. Validate then runs a fixed sequence
 * of checks on those bounds and the measurement state in Input, stopping at the first one that
 * fails. The outcome is a Result from Block (rejected with a reason) or Warn (accepted but
 * flagged), or a plain acceptance when every check passes. Earlier checks win, so a region that is
 * both too narrow and of unknown polarity reports only the width message.
 */
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Verification;

/// <summary>
/// LAB_FIR_MANUAL_REGION_SAFETY_P0 — block unknown polarity, interpolated/unreliable phase,
/// and insufficient coherence before Auto Lab FIR injection.
/// </summary>
public static class ManualLabFirRegionValidator
{
    public const double MinLowHz = 200.0;
    public const double MaxHighHz = 16000.0;
    public const double MinWidthHz = 300.0;
    public const double MaxWidthHz = 5000.0;
    public const double MinCorrelationAbs = 0.75;

    public static bool TryParseBounds(string lowInput, string highInput, out PhaseRegionBounds bounds,
        out string? errorMessage)
    {
        bounds = new PhaseRegionBounds(0, 0);
        errorMessage = null;

        // Uses invariant culture without AllowThousands, so "1500.5" parses while "1,500" fails.
        if (!double.TryParse(lowInput.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var low) ||
            !double.TryParse(highInput.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var high))
        {
            errorMessage = "Manual FIR region invalid — enter numeric Low Hz and High Hz.";
            return false;
        }

        if (low <= 0 || high <= 0)
        {
            errorMessage = "Manual FIR region invalid — frequencies must be positive.";
            return false;
        }

        // Reversed input is reordered: Low 3000 and High 1000 give bounds 1000–3000. Range limits
        // are checked later by Validate, not here.
        bounds = new PhaseRegionBounds(Math.Min(low, high), Math.Max(low, high));
        return true;
    }

    public sealed record Input(
        PhaseRegionBounds Bounds,
        IReadOnlyList<double> FrequenciesHz,
        double CorrelationAbs,
        bool PolarityKnown,
        bool ClippingSuspected,
        bool DelayUsable,
        PhaseRegionAnalysisResult? Analysis,
        MeasuredDelayLockTrust OperatorDelayTrust = MeasuredDelayLockTrust.None);

    public sealed record Result(
        bool Accepted,
        bool AcceptedWithWarning,
        string? BlockReason,
        string? WarningMessage);

    public static Result Validate(Input input)
    {
        var bounds = input.Bounds;
        if (!bounds.IsValid)
            return Block("Manual FIR region invalid — check Low/High Hz.");

        if (bounds.LowHz < MinLowHz)
        {
            return Block(
                $"Manual FIR region blocked — Low Hz must be ≥ {MinLowHz:0} Hz.");
        }

        if (bounds.HighHz > MaxHighHz)
        {
            return Block(
                $"Manual FIR region blocked — High Hz must be ≤ {MaxHighHz:0} Hz.");
        }

        // Width examples: 1000–1200 Hz is 200 Hz, below 300, and is blocked. 1000–7000 Hz is 6000
        // Hz, above 5000, and is also blocked.
        var widthHz = bounds.HighHz - bounds.LowHz;
        if (widthHz < MinWidthHz)
        {
            return Block(
                $"Manual FIR region blocked — width must be ≥ {MinWidthHz:0} Hz.");
        }

        if (widthHz > MaxWidthHz)
        {
            return Block(
                $"Manual FIR region blocked — width must be ≤ {MaxWidthHz:0} Hz.");
        }

        if (!input.PolarityKnown)
            return Block("Auto Lab FIR blocked: polarity unknown.");

        if (input.ClippingSuspected)
            return Block("Manual FIR region blocked — clipping suspected on REF/MIC.");

        if (!input.DelayUsable)
            return Block("Auto Lab FIR blocked: insert delay first.");

        var delayOperatorOk = input.DelayUsable ||
                              input.OperatorDelayTrust is MeasuredDelayLockTrust.Good or MeasuredDelayLockTrust.Weak;
        var minAbsCorr = delayOperatorOk ? 0.70 : MinCorrelationAbs;
        // NaN or infinite correlation is blocked. For example, |r| 0.68 against a 0.70 threshold
        // is blocked, and the message prints both values with two decimals.
        if (!double.IsFinite(input.CorrelationAbs) || input.CorrelationAbs < minAbsCorr)
        {
            return Block(string.Create(CultureInfo.InvariantCulture,
                $"Manual FIR region blocked — correlation |r| must be ≥ {minAbsCorr:0.00} (current {input.CorrelationAbs:0.00})."));
        }

        // A count from Analysis takes precedence. Without Analysis, the raw frequency list is
        // counted inside the band.
        var pointCount = input.Analysis?.PointCount ?? CountPointsInBand(input.FrequenciesHz, bounds);
        if (pointCount < 8)
        {
            return Block(string.Create(CultureInfo.InvariantCulture,
                $"Manual FIR region blocked — not enough measurement points in band ({pointCount} < {8})."));
        }

        if (input.Analysis is not null && input.Analysis.UnwrapJumpSuspected)
        {
            // An unwrap jump is tolerated with a warning only when the operator delay trust is
            // Good or Weak and |r| is at least 0.70. Otherwise the region is blocked.
            if (AllowsOperatorLabRegionWarning(input))
            {
                return Warn(BuildAcceptedWarning(bounds, "phase unwrap jump suspected — verify required."));
            }

            return Block("Manual FIR region blocked — phase unwrap jump suspected in band.");
        }

        if (input.Analysis?.Quality == PhaseRegionQuality.Untrusted)
        {
            return Block(
                "Manual FIR region blocked — region phase quality untrusted. Try 1000–2500 Hz, 1200–2800 Hz, or 1500–3000 Hz.");
        }

        if (input.Analysis?.Quality == PhaseRegionQuality.Warning)
        {
            return Warn(BuildAcceptedWarning(bounds, "phase quality warning — verify required."));
        }

        return new Result(Accepted: true, AcceptedWithWarning: false, BlockReason: null, WarningMessage: null);
    }

    public static string BuildAcceptedWarning(PhaseRegionBounds bounds, string detail) =>
        string.Create(CultureInfo.InvariantCulture,
            $"Manual Lab FIR region {bounds.LowHz:0}–{bounds.HighHz:0} Hz accepted with warning — {detail}");

    /// <summary>
    /// The `is` pattern binds tighter than &amp;&amp;, so both correlation conditions apply to
    /// either trust level.
    /// </summary>
    private static bool AllowsOperatorLabRegionWarning(Input input) =>
        input.OperatorDelayTrust is MeasuredDelayLockTrust.Good or MeasuredDelayLockTrust.Weak &&
        double.IsFinite(input.CorrelationAbs) &&
        input.CorrelationAbs >= 0.70;

    /// <summary>
    /// Block and Warn keep Accepted and the two messages consistent: a block carries only a reason,
    /// and a warning carries only a warning message.
    /// </summary>
    private static Result Block(string reason) =>
        new(Accepted: false, AcceptedWithWarning: false, BlockReason: reason, WarningMessage: null);

    private static Result Warn(string warning) =>
        new(Accepted: true, AcceptedWithWarning: true, BlockReason: null, WarningMessage: warning);

    /// <summary>
    /// Both ends are inclusive. For example, frequencies 1000, 1500, 2500 and 3000 against
    /// 1000–2500 Hz count 3.
    /// </summary>
    private static int CountPointsInBand(IReadOnlyList<double> frequenciesHz, PhaseRegionBounds bounds)
    {
        var count = 0;
        foreach (var freq in frequenciesHz)
        {
            if (freq >= bounds.LowHz && freq <= bounds.HighHz)
                count++;
        }

        return count;
    }
}
