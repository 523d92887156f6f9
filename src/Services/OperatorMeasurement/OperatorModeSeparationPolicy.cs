/*
 * Pure UI-gating rules that keep sweep results, live RTA and pink noise or Noise TF views apart.
 * They decide the sweep banner, whether capture is kept, the bottom chart label and which
 * right-side info panel appears. Noise TF mode takes priority over live RTA when choosing the
 * bottom label. An active sweep result view suppresses both the RTA and the Noise TF control
 * panels.
 */
using MineLix.Models;

namespace MineLix.Services.OperatorMeasurement;

/// <summary>Sweep ↔ Live RTA ↔ pink noise / TF separation (UI gating only, no DSP changes).</summary>
public static class OperatorModeSeparationPolicy
{
    public static bool IsSweepMode(OperatorMeasurementMode mode)
        => mode == OperatorMeasurementMode.Sweep;

    /// <summary>Sweep curve banner only.</summary>
    public static bool IsSweepResultViewActive(
        OperatorMeasurementMode mode,
        bool lastSweepValid,
        bool isMeasuring,
        bool isMeasureRunGateBusy,
        bool isSweepSignal)
        => lastSweepValid
           && !isMeasuring
           && !isMeasureRunGateBusy
           && (IsSweepMode(mode) || isSweepSignal);

    /// <summary>Resume ambient RTA monitor after a non-sweep operator measurement ends.</summary>
    public static bool ShouldResumeLiveMonitorAfterMeasure(
        OperatorMeasurementMode mode,
        bool liveRtaMonitorRequested,
        bool liveRtaRequestedBeforeMeasure,
        bool pinkAmbientMicMonitorEnabled,
        bool pinkRtaLiveDisplayActive)
        => (!IsSweepMode(mode) && (liveRtaMonitorRequested || liveRtaRequestedBeforeMeasure))
           || pinkAmbientMicMonitorEnabled
           || pinkRtaLiveDisplayActive;

    /// <summary>
    /// Capture stays open for any non-sweep mode. After a sweep it stays open only if the pink live
    /// RTA display or the pink ambient mic monitor is on.
    /// </summary>
    public static bool ShouldKeepCaptureAfterSweepMeasure(
        OperatorMeasurementMode mode,
        bool liveRtaMonitorRequested,
        bool liveRtaRequestedBeforeMeasure,
        bool pinkRtaLiveDisplayActive,
        bool pinkAmbientMicMonitorEnabled)
        => !IsSweepMode(mode)
           || pinkRtaLiveDisplayActive
           || pinkAmbientMicMonitorEnabled;

    /// <summary>
    /// The mode check runs first, so Noise TF mode with sidebar live RTA active still yields the
    /// Noise TF magnitude label. Outside Noise TF, either live flag turns the label into RTA;
    /// otherwise it is Magnitude.
    /// </summary>
    public static string ResolveBottomChartLabel(
        OperatorMeasurementMode mode,
        bool sidebarLiveRtaActive,
        bool pinkRtaLiveDisplayActive)
    {
        if (NoiseTfChartUiPolicy.IsNoiseTfMode(mode))
            return NoiseTfChartUiPolicy.MagnitudeChartLabel;
        if (!sidebarLiveRtaActive && !pinkRtaLiveDisplayActive)
            return "Magnitude";
        return "RTA";
    }

    public static bool ShouldPublishNoiseTfChart(
        OperatorMeasurementMode mode,
        bool noiseTfPipelineActive,
        bool isPinkSignal)
        => mode == OperatorMeasurementMode.PinkNoiseTransferFunction && noiseTfPipelineActive && isPinkSignal;

    public static bool ShouldShowChartNoiseTfControlPanel(
        bool operatorChartRightInfoPanels,
        bool sweepResultViewActive,
        bool noiseTfOperatorMode,
        bool sidebarLiveRtaActive = false)
        => operatorChartRightInfoPanels && !sweepResultViewActive && noiseTfOperatorMode;

    /// <summary>
    /// The RTA panel shows for an active sidebar live RTA even in Noise TF mode. The pink noise
    /// path needs a non-Noise TF mode, pink noise mode, and either the live display or playback
    /// active.
    /// </summary>
    public static bool ShouldShowChartRtaControlPanel(
        bool operatorChartRightInfoPanels,
        bool sweepResultViewActive,
        bool sidebarLiveRtaActive,
        bool operatorPinkNoiseMode,
        bool pinkRtaLiveDisplayActive,
        bool pinkRtaPlayActive,
        bool noiseTfOperatorMode)
        => operatorChartRightInfoPanels && !sweepResultViewActive
                                       && (sidebarLiveRtaActive
                                           || (!noiseTfOperatorMode && operatorPinkNoiseMode
                                               && (pinkRtaLiveDisplayActive || pinkRtaPlayActive)));

    /// <summary>
    /// Needs a valid last sweep and is hidden while the sidebar live RTA is active.
    /// </summary>
    public static bool ShouldShowChartSweepMeasurementPanel(
        bool operatorChartRightInfoPanels,
        bool lastSweepValid,
        bool sidebarLiveRtaActive)
        => operatorChartRightInfoPanels && lastSweepValid && !sidebarLiveRtaActive;
}
