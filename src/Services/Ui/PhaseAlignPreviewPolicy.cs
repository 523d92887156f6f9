/*
 * Computes the Phase Align live preview: it shifts a phase curve by a trial delay and turns
 * mouse-wheel and keyboard input into bounded changes of that delay or of the anchor frequency.
 * Every delay these helpers return passes through ClampPreviewDelayMs, so the preview stays within
 * −20 to +100 ms and non-finite values become 0. Keyboard delay steps are derived from a target
 * phase change at the anchor frequency, so one key press moves the curve by about the same number
 * of degrees whatever anchor is chosen. The formatting helpers render the clamped delay for
 * labels.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>Pure helpers for Phase Align live preview (UI + tests).</summary>
public static class PhaseAlignPreviewPolicy
{
    /// <summary>
    /// Preview delay bounds in milliseconds; all clamping below uses this range.
    /// </summary>
    public const double MinPreviewDelayMs = -20.0;
    public const double MaxPreviewDelayMs = 100.0;
    public const double WheelStepMs = 0.01;
    public const double ShiftWheelStepMs = 0.1;
    public const double CtrlWheelStepMs = 0.001;
    public const double KeyboardTargetPhaseStepDeg = 10.0;
    public const double KeyboardCtrlTargetPhaseStepDeg = 2.0;
    public const double KeyboardMinStepMs = 0.01;
    public const double KeyboardMaxStepMs = 2.0;
    public const double AnchorNudgeHz = 2.0;
    public const double AnchorShiftNudgeHz = 5.0;
    public const double DefaultSubAnchorHz = 80.0;
    public const double DefaultFullAnchorHz = 1000.0;
    public const double CrossoverLowHz = 63.0;
    public const double CrossoverHighHz = 100.0;
    public const double CoherenceTrustedMin = 0.45;

    /// <summary>
    /// Returns a new array on every path, so callers can keep or mutate the result without touching
    /// the input.
    /// </summary>
    public static double[] ApplyDelayPreviewToPhase(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> originalPhaseDeg,
        double previewDelayMs,
        PhaseCompensationConvention convention)
    {
        // Empty input, mismatched lengths, or a delay that is non-finite or effectively zero
        // (below 1e-12 ms) returns an unchanged copy of the original phase.
        if (frequenciesHz.Count == 0 || originalPhaseDeg.Count != frequenciesHz.Count ||
            (!double.IsFinite(previewDelayMs) || Math.Abs(previewDelayMs) < 1.0E-12))
        {
            return originalPhaseDeg.Count == 0 ? Array.Empty<double>() : Copy(originalPhaseDeg);
        }

        var clamped = ClampPreviewDelayMs(previewDelayMs);
        var result = new double[originalPhaseDeg.Count];
        for (var index = 0; index < result.Length; index++)
        {
            var basePhase = originalPhaseDeg[index];
            var frequencyHz = frequenciesHz[index];
            // Non-finite bins pass through as they are rather than being compensated.
            if (!double.IsFinite(basePhase) || !double.IsFinite(frequencyHz))
            {
                result[index] = basePhase;
                continue;
            }

            var addend = PhaseDelayCompensationHelper.CompensationDegreesAtFrequency(
                frequencyHz, clamped, convention);
            // The compensated phase is wrapped back into the ±180° display range.
            result[index] = PhaseDisplayNormalizer.WrapTo180Degrees(basePhase + addend);
        }

        return result;
    }

    public static double ClampPreviewDelayMs(double delayMs)
    {
        if (!double.IsFinite(delayMs))
            return 0.0;
        return Math.Clamp(delayMs, MinPreviewDelayMs, MaxPreviewDelayMs);
    }

    /// <summary>
    /// Ctrl takes precedence over Shift, so holding both gives the finest 0.001 ms step.
    /// </summary>
    public static double ResolveWheelStepMs(bool shift, bool ctrl)
    {
        if (ctrl)
            return CtrlWheelStepMs;
        if (shift)
            return ShiftWheelStepMs;
        return WheelStepMs;
    }

    /// <summary>
    /// Only the sign of the wheel delta matters; one notch or several move by one step.
    /// </summary>
    public static double ApplyWheelDelta(double currentPreviewMs, int wheelDelta, bool shift, bool ctrl)
    {
        if (wheelDelta == 0)
            return ClampPreviewDelayMs(currentPreviewMs);

        var step = ResolveWheelStepMs(shift, ctrl);
        var delta = wheelDelta > 0 ? step : -step;
        return ClampPreviewDelayMs(currentPreviewMs + delta);
    }

    public static double ResolveKeyboardDelayStepMs(double anchorFrequencyHz, bool ctrl)
    {
        // Anchors below 20 Hz or non-finite fall back to the default sub anchor of 80 Hz.
        var anchorHz = double.IsFinite(anchorFrequencyHz) && anchorFrequencyHz >= 20.0
            ? anchorFrequencyHz
            : DefaultSubAnchorHz;
        var targetPhaseDeg = ctrl
            ? KeyboardCtrlTargetPhaseStepDeg
            : KeyboardTargetPhaseStepDeg;
        // Converts the target degrees into milliseconds at the anchor: for example, at an 80 Hz
        // anchor, 10° gives 10·1000/(360·80) ≈ 0.347 ms; at a 1000 Hz anchor, Ctrl's 2° gives ≈
        // 0.0056 ms, which is clamped up to 0.01 ms.
        var resolved = targetPhaseDeg * DefaultFullAnchorHz / (360.0 * anchorHz);
        return Math.Clamp(resolved, KeyboardMinStepMs, KeyboardMaxStepMs);
    }

    public static double ApplyKeyboardDelayNudge(
        double currentPreviewMs,
        int direction,
        double anchorFrequencyHz,
        bool ctrl)
    {
        if (direction == 0)
            return ClampPreviewDelayMs(currentPreviewMs);

        var step = ResolveKeyboardDelayStepMs(anchorFrequencyHz, ctrl);
        var delta = Math.Sign(direction) * step;
        return ClampPreviewDelayMs(currentPreviewMs + delta);
    }

    public static double ApplyKeyboardAnchorNudge(
        double currentAnchorHz,
        int direction,
        bool largeStep,
        double lowHz = CrossoverLowHz,
        double highHz = CrossoverHighHz)
    {
        // A zero direction or a non-finite anchor resets to the default sub anchor, clamped into
        // the crossover band.
        if (direction == 0 || !double.IsFinite(currentAnchorHz))
            return Math.Clamp(DefaultSubAnchorHz, lowHz, highHz);

        var step = largeStep ? AnchorShiftNudgeHz : AnchorNudgeHz;
        // For example, 98 Hz with a large step up becomes 103 Hz, then is clamped to 100 Hz.
        return Math.Clamp(currentAnchorHz + Math.Sign(direction) * step, lowHz, highHz);
    }

    public static double DefaultAnchorHz(bool isSubProfile)
        => isSubProfile ? DefaultSubAnchorHz : DefaultFullAnchorHz;

    public static string FormatPreviewDelayMs(double delayMs)
    {
        var clamped = ClampPreviewDelayMs(delayMs);
        // Negative values already carry their own minus sign, and zero gets no sign; 150 ms is
        // shown as "+100.000 ms" after clamping.
        var sign = clamped > 0 ? "+" : string.Empty;
        return $"{sign}{clamped.ToString("0.000", CultureInfo.InvariantCulture)} ms";
    }

    public static string AppendPreviewToPhaseChartLabel(string baseLabel, double previewDelayMs)
    {
        if (string.IsNullOrWhiteSpace(baseLabel))
            return baseLabel;
        // Delays under 0.0005 ms would print as 0.000, so the label is left unchanged for them.
        if (!double.IsFinite(previewDelayMs) || Math.Abs(previewDelayMs) < 0.0005)
            return baseLabel;

        return $"{baseLabel} · Preview {FormatPreviewDelayMs(previewDelayMs)}";
    }

    private static double[] Copy(IReadOnlyList<double> source)
    {
        var result = new double[source.Count];
        for (var index = 0; index < source.Count; index++)
            result[index] = source[index];
        return result;
    }
}
