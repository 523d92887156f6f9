using System.Globalization;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>
/// Clicked phase-change time box: <c>displayedInsertedDelayMs = acousticEffectiveInsertedDelayMs + manualOffsetMs</c>.
/// Manual offset is independent of correlation; entering the acoustic peak time yields offset 0.
/// </summary>
public static class NoiseTfManualPhasePreviewPolicy
{
    public const double MinOffsetMs = -100.0;
    public const double MaxOffsetMs = 100.0;

    /// <summary>Default mouse wheel nudge on Ins# box (50 µs steps).</summary>
    public const double WheelStepMs = 0.05;

    public const double WheelStepShiftMs = 0.1;
    public const double WheelStepCtrlMs = 0.001;

    public static double ClampOffsetMs(double offsetMs)
    {
        // A non-finite offset becomes 0, meaning no manual tweak.
        if (!double.IsFinite(offsetMs))
        {
            return 0.0;
        }

        if (offsetMs < MinOffsetMs)
        {
            return MinOffsetMs;
        }

        if (offsetMs > MaxOffsetMs)
        {
            return MaxOffsetMs;
        }

        return offsetMs;
    }

    /// <summary>Compensation delay for plot: acoustic peak delay plus manual tweak.</summary>
    public static double? ResolveDisplayDelayMs(double? acousticEffectiveInsertedMs, double manualPreviewOffsetMs)
    {
        var manual = ClampOffsetMs(manualPreviewOffsetMs);
        // For example, acoustic 2.5 ms plus manual 0.3 ms gives 2.8 ms.
        if (acousticEffectiveInsertedMs.HasValue && double.IsFinite(acousticEffectiveInsertedMs.Value))
        {
            return acousticEffectiveInsertedMs.Value + manual;
        }

        // With no acoustic anchor and an effectively zero offset, null means no compensation at
        // all.
        if (Math.Abs(manual) < 1e-12)
        {
            return null;
        }

        return manual;
    }

    public static string FormatDisplayBoxMs(double? acousticEffectiveInsertedMs, double manualPreviewOffsetMs)
    {
        var resolved = ResolveDisplayDelayMs(acousticEffectiveInsertedMs, manualPreviewOffsetMs);
        // Invariant culture always writes '.' as the decimal mark. For example, 2.8 shows as "2.8"
        // and null as "0.00".
        return resolved.HasValue
            ? resolved.Value.ToString("0.##", CultureInfo.InvariantCulture)
            : "0.00";
    }

    /// <summary>User-typed absolute delay → manual offset from acoustic anchor.</summary>
    public static double OffsetFromAbsoluteDisplayMs(
        double absoluteDisplayMs,
        double? acousticEffectiveInsertedMs)
    {
        // Without an acoustic anchor the typed value becomes the offset itself. Clamping to ±100
        // ms means values typed further away saturate.
        var anchor = acousticEffectiveInsertedMs.HasValue && double.IsFinite(acousticEffectiveInsertedMs.Value)
            ? acousticEffectiveInsertedMs.Value
            : 0.0;
        return ClampOffsetMs(absoluteDisplayMs - anchor);
    }

    /// <summary>Lock manual preview to the inserted-delay convention.</summary>
    public static PhaseCompensationConvention ResolveLockedConvention(PhaseCompensationConvention? insertConvention)
    {
        return insertConvention ?? PhaseCompensationConvention.AddDelayPhase;
    }

    /// <summary>Wheel/keyboard step in Ins#: Ctrl = fine, Shift = coarse, default = 50 µs.</summary>
    public static double ResolveWheelStepMs(bool shift, bool ctrl)
    {
        // Ctrl takes precedence when both Ctrl and Shift are held.
        if (ctrl)
        {
            return WheelStepCtrlMs;
        }

        return shift ? WheelStepShiftMs : WheelStepMs;
    }
}
