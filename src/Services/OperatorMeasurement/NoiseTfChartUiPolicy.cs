/*
 * Pure static rules that decide, from the operator measurement mode and a few flags, which chart
 * labels, snapshot hints and RTA selectors the UI shows for the Noise TF mode. The chart labels
 * resolve to an empty string for every other mode, so callers can bind them directly. The selector
 * rule lets an active sidebar live RTA override the Noise TF hide, but never a sweep view.
 */
using MineLix.Models;

namespace MineLix.Services.OperatorMeasurement;

/// <summary>
/// UI copy and visibility rules for Pink Noise TF (full-range noise transfer function).
/// Noise TF is magnitude + phase only.
/// </summary>
public static class NoiseTfChartUiPolicy
{
    public const string PhaseChartLabel = "Phase (Noise TF)";
    public const string MagnitudeChartLabel = "Magnitude (Noise TF)";
    public const string HeaderMeasured = "Noise TF — measured response";
    public const string HeaderReady = "Noise TF ready — REF + MIC required";

    public static bool IsNoiseTfMode(OperatorMeasurementMode mode)
        => mode == OperatorMeasurementMode.PinkNoiseTransferFunction;

    /// <summary>
    /// Order matters. A sweep result view or sweep mode hides the selectors first. An active
    /// sidebar live RTA then shows them even in Noise TF mode, and only after that does Noise TF
    /// mode hide them. Otherwise they show for a pink noise signal, an RTA measured source, or
    /// ambient RTA listening.
    /// </summary>
    public static bool ShouldShowRtaLiveChartSelectors(
        OperatorMeasurementMode mode,
        bool isSweepResultView,
        bool isOperatorSweepMode,
        bool isPinkNoiseSignal,
        bool isRtaMeasuredSource,
        bool ambientRtaListening,
        bool sidebarLiveRtaActive = false)
    {
        if (isSweepResultView || isOperatorSweepMode)
            return false;
        if (sidebarLiveRtaActive)
            return true;
        if (IsNoiseTfMode(mode))
            return false;
        return (isPinkNoiseSignal || isRtaMeasuredSource && !isOperatorSweepMode) || ambientRtaListening;
    }

    public static string ResolveBottomChartLabel(OperatorMeasurementMode mode)
        => !IsNoiseTfMode(mode) ? string.Empty : MagnitudeChartLabel;

    public static string ResolveTopChartLabel(OperatorMeasurementMode mode)
        => !IsNoiseTfMode(mode) ? string.Empty : PhaseChartLabel;

    /// <summary>
    /// Available only when the caller reports Noise TF mode and phase data is present.
    /// </summary>
    public static bool IsPhaseChartAvailable(
        bool isNoiseTfMode,
        bool hasPhaseData,
        double coherenceMean = double.NaN)
        => isNoiseTfMode && hasPhaseData;

    public static string ResolveSnapshotStripHint(bool hasSnapshots)
        => hasSnapshots
            ? "Noise TF — Space/F8 chụp snapshot · Del = xóa"
            : "Noise TF — Space/F8 chụp Mag + Phase (REF + MIC)";

    /// <summary>
    /// The message depends on whether the pipeline is running. If it is, capture is blocked because
    /// not enough Welch averages have accumulated yet. Otherwise Noise TF has not been started with
    /// REF and MIC.
    /// </summary>
    public static string ResolveSnapshotCaptureBlockedMessage(bool pipelineActive)
        => pipelineActive
            ? "Noise TF — chưa đủ Welch average. Chờ vài giây rồi bấm Space."
            : "Noise TF — chạy Noise TF với REF + MIC trước khi chụp snapshot.";

    public static string ResolveCableTestWarningBlockedForNoiseTf()
        => "Noise TF — cable test is not available in Noise TF mode.";
}
