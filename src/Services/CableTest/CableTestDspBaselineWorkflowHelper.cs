/*
 * Static helpers for the external-DSP cable test. They pick which DSP delay figure to report from
 * a sweep result, the raw delay and an optional interface baseline, and turn that and related
 * figures into panel and overlay text. They also lower a Pass verdict to Check in flagged cases
 * and write diagnostic log entries. The class holds no state, and each method works only from its
 * arguments. Missing or non-finite numbers become a dash, a fixed zero text or an empty string
 * instead of a formatted value.
 */
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.CableTest;

public static class CableTestDspBaselineWorkflowHelper
{
    /// <summary>
    /// FormatDspIncrementalDisplay shows any value below this many milliseconds as zero, and
    /// negative values count as below because the check is one-sided.
    /// </summary>
    public const double IncrementalClampAbsMs = 0.05;

    public const string AssumedZeroBaselineNote =
        "Độ trễ DSP đo kiểu Sweep (REF↔MIC). Raw ~100 ms là buffer soundcard — không phải DSP.";

    public const string LargePathDelayOptionalBaselineNote =
        "Raw delay lớn là latency card. Cần kênh REF (như Sweep) hoặc Calibrate Baseline để lấy delay DSP thật.";

    public const string NeedRefOrBaselineNote =
        "Chưa đo được delay DSP kiểu Sweep. Bật REF loopback (giống đo Sweep) hoặc Calibrate Interface Baseline.";

    public const string BaselineRequiredNote =
        "Hãy nối OUT trực tiếp vào IN2 rồi Calibrate Interface Baseline trước.";

    public const string BaselineMismatchNote =
        "Baseline không khớp session (thiết bị/backend). Calibrate Interface Baseline lại với cùng OUT/IN đang dùng.";

    public const string BaselineGuideText =
        "Tuỳ chọn: Calibrate OUT→IN2 để trừ buffer soundcard. Không bắt buộc nếu card ≈ 0 ms.";

    public const string CalibrateButtonText = "Calibrate Interface Baseline";

    /// <summary>Method name of the DSP delay measured REF↔MIC in one capture, the way a sweep measures it.</summary>
    public const string SweepDspMethod = "REF↔MIC";

    public const string CalibrateConfirmTitle = "Interface baseline calibration";

    public const string CalibrateConfirmMessage =
        "Chỉ nối OUT trực tiếp vào IN2. Không đi qua DSP. (Tuỳ chọn — để trừ latency soundcard.)";

    public const string ZeroBaselineDisplayOffset = "0.000 ms (ref)";

    public const string ZeroIncrementalWarningNote =
        "Không phát hiện delay thêm. Kiểm tra DSP có bypass không hoặc baseline có bị calibrate qua DSP không.";

    public const string DelayExceedsRangeNote =
        "DSP delay vượt 50 ms — kiểm tra routing hoặc range.";

    /// <summary>
    /// Only ExternalDsp mode returns true.
    /// </summary>
    public static bool UsesInterfaceBaselineOnly(CableTestMode mode) =>
        mode == CableTestMode.ExternalDsp;

    public static string FormatPanelBaselineStatus(double? baselineMs)
    {
        // A missing, NaN, infinite, zero or negative baseline is shown as the soundcard reference
        // of 0 ms, not as a number.
        if (!baselineMs.HasValue || !double.IsFinite(baselineMs.Value) || baselineMs.Value <= 0)
            return "Baseline: 0 ms (soundcard ref)";
        return "Baseline: " + CableTestDisplayHelper.FormatElectricalDelay(baselineMs.Value);
    }

    public static string FormatInterfaceBaselineOverlay(double? baselineMs)
    {
        // This uses the same rule as FormatPanelBaselineStatus, but the zero text has three
        // decimals for the overlay.
        if (!baselineMs.HasValue || !double.IsFinite(baselineMs.Value) || baselineMs.Value <= 0)
            return "Interface Baseline: 0.000 ms (soundcard ref)";
        return "Interface Baseline: " + CableTestDisplayHelper.FormatElectricalDelay(baselineMs.Value);
    }

    public static string FormatRawDelayOverlay(double rawMs)
    {
        // NaN or infinity shows a dash, so a failed measurement never appears as a number.
        if (!double.IsFinite(rawMs))
            return "Raw Delay: —";
        return "Raw Delay: " + CableTestDisplayHelper.FormatElectricalDelay(rawMs);
    }

    public static string FormatIncrementalDspOverlay(double? incrementalMs)
    {
        // Null or non-finite input gives a dash. Finite values go through the clamp in
        // FormatDspIncrementalDisplay.
        if (!incrementalMs.HasValue || !double.IsFinite(incrementalMs.Value))
            return "DSP Delay: —";
        return "DSP Delay: " + FormatDspIncrementalDisplay(incrementalMs.Value);
    }

    public static string FormatDspDelayPrimary(double? incrementalMs)
    {
        if (!incrementalMs.HasValue || !double.IsFinite(incrementalMs.Value))
            return "—";
        return FormatDspIncrementalDisplay(incrementalMs.Value);
    }

    public static string FormatDspMethodOverlay(string? method)
    {
        // Blank or whitespace input returns an empty string rather than a bare label.
        if (!string.IsNullOrWhiteSpace(method))
            return "Method: " + method;
        return string.Empty;
    }

    public static string FormatDspConfidenceOverlay(string? confidence)
    {
        if (!string.IsNullOrWhiteSpace(confidence))
            return "Confidence: " + confidence;
        return string.Empty;
    }

    public static string FormatCorrelationOverlay(double correlation)
    {
        if (!double.IsFinite(correlation))
            return string.Empty;
        // The value has two decimals, so 0.876 becomes "Corr: 0.88". The decimal separator follows
        // the current culture.
        return $"Corr: {correlation:0.00}";
    }

    public static string FormatDspIncrementalDisplay(double incrementalMs)
    {
        // With this check, 0.03 ms and -1.2 ms both show the fixed zero text, while exactly 0.05
        // ms goes on to FormatElectricalDelay.
        if (!double.IsFinite(incrementalMs) || incrementalMs < IncrementalClampAbsMs)
            return "0.0000 ms / 0.0 µs";
        return CableTestDisplayHelper.FormatElectricalDelay(incrementalMs);
    }

    /// <summary>
    /// core and matched are not read here. Only selectedMs decides the text.
    /// </summary>
    public static string ResolveDspDisplayValue(CableSweepTestResult core, double selectedMs, bool matched)
    {
        if (!double.IsFinite(selectedMs))
            return "—";
        return FormatDspIncrementalDisplay(selectedMs);
    }

    /// <summary>
    /// Tries three sources in order and returns NaN when none of them applies.
    /// </summary>
    public static double ResolveSelectedDspDelayMs(
        CableSweepTestResult core,
        double rawMs,
        double? baselineMs)
    {
        // An incremental delay already measured in the result is used first, whatever the raw
        // delay or baseline.
        if (core.IncrementalDspDelayMs is { } inc && double.IsFinite(inc))
            return inc;

        // A positive baseline is subtracted from the raw delay, so raw 102.4 and baseline 100.0
        // give 2.4 ms. If raw is below the baseline, the result is negative.
        if (baselineMs is { } b && b > 0 && double.IsFinite(rawMs))
            return rawMs - b;

        // Without a baseline, raw delay counts as DSP delay only up to 50 ms. A raw value of 100
        // ms gives NaN, which displays as a dash.
        if (double.IsFinite(rawMs) && rawMs <= 50)
            return rawMs;

        return double.NaN;
    }

    /// <summary>
    /// Returns the verdict unchanged.
    /// </summary>
    public static CableOverallResult ApplyBaselineMissingVerdict(CableOverallResult current) => current;

    public static CableOverallResult ApplySuspiciousZeroIncrementalVerdict(CableOverallResult current)
    {
        // Only Pass is lowered to Check, and every other verdict passes through.
        if (current != CableOverallResult.Pass)
            return current;
        return CableOverallResult.Check;
    }

    public static CableOverallResult ApplyDelayExceedsRangeVerdict(CableOverallResult current)
    {
        // This keeps the same rule as ApplySuspiciousZeroIncrementalVerdict: only Pass becomes
        // Check.
        if (current != CableOverallResult.Pass)
            return current;
        return CableOverallResult.Check;
    }

    public static void LogBaselineRequired()
        => DiagnosticLog.CableTest("dsp_baseline_required");

    public static void LogAssumedZeroBaseline(double rawMs, double selectedMs)
        => DiagnosticLog.CableTest(
            $"dsp_baseline_assumed_zero rawMs={(double.IsFinite(rawMs) ? rawMs : double.NaN):F2} " +
            $"dspMs={(double.IsFinite(selectedMs) ? selectedMs : double.NaN):F2}");

    public static void LogBaselineLoaded(double baselineMs)
        => DiagnosticLog.CableTest($"dsp_baseline_loaded baselineMs={baselineMs:F2}");

    public static void LogCalibrationWarning(bool directLoopbackRequired)
        => DiagnosticLog.CableTest(
            $"dsp_baseline_calibration_warning direct_out_to_in_required={directLoopbackRequired} optional=true");
}
