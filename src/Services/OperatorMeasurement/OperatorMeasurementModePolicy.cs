/*
 * Gates which background computations and chart publications may run for each operator measurement
 * mode, so the input monitor does not repeat Welch, RTA or sweep work while a measurement is
 * active. Every method is a pure function of the mode and flags passed in. The log-label helpers
 * map modes and chart sources to fixed strings and fall back to "None" for unlisted values.
 */
using MineLix.Models;

namespace MineLix.Services.OperatorMeasurement;

/// <summary>
/// Mode gating: input monitor must not run duplicate Welch/RTA/sweep compute during active measurement.
/// </summary>
public static class OperatorMeasurementModePolicy
{
    /// <summary>
    /// Two overrides are checked before the per-mode table. A live RTA request outside sweep mode,
    /// or the pink ambient mic monitor with a pink signal, starts the monitor whenever no
    /// measurement runs. Otherwise cable test always runs it, sweep never does, and both pink modes
    /// follow the pink signal regardless of isMeasuring. Example: LiveRtaSpl with the request true
    /// and isMeasuring true falls through to the switch and returns false.
    /// </summary>
    public static bool ShouldRunInputMonitor(
        OperatorMeasurementMode mode,
        bool liveRtaMonitorRequested,
        bool isMeasuring,
        bool isPinkNoiseSignal,
        bool pinkAmbientMicMonitorEnabled = false)
    {
        if (liveRtaMonitorRequested && !isMeasuring && mode != OperatorMeasurementMode.Sweep)
            return true;
        if (pinkAmbientMicMonitorEnabled && isPinkNoiseSignal && !isMeasuring)
            return true;

        return mode switch
        {
            OperatorMeasurementMode.LiveRtaSpl => liveRtaMonitorRequested && !isMeasuring,
            OperatorMeasurementMode.PinkNoiseMeasure => isPinkNoiseSignal,
            OperatorMeasurementMode.PinkNoiseTransferFunction => isPinkNoiseSignal,
            OperatorMeasurementMode.Sweep => false,
            OperatorMeasurementMode.CableTest => true,
            _ => false
        };
    }

    public static bool ShouldPublishLiveRtaChart(
        OperatorMeasurementMode mode,
        bool liveRtaPipelineActive)
        => liveRtaPipelineActive;

    /// <summary>
    /// Live RTA chart (SPL / ambient pink RTA): allowed only when no measurement is running.
    /// </summary>
    public static bool IsLiveRtaSplPipelineActive(
        OperatorMeasurementMode mode,
        bool liveRtaMonitorRequested,
        bool inputMonitorActive,
        bool isMeasuring)
        => mode != OperatorMeasurementMode.Sweep
           && liveRtaMonitorRequested
           && inputMonitorActive
           && !isMeasuring;

    /// <summary>Pink noise chart: during measurement only.</summary>
    public static bool ShouldPublishPinkNoiseChart(
        OperatorMeasurementMode mode,
        bool isMeasuring,
        bool isPinkSignal)
        => mode == OperatorMeasurementMode.PinkNoiseMeasure && isMeasuring && isPinkSignal;

    /// <summary>
    /// Ties publication to an active measurement, whereas ShouldPublishNoiseTfChartPipeline below
    /// ties it to the pipeline flag instead.
    /// </summary>
    public static bool ShouldPublishNoiseTfChart(
        OperatorMeasurementMode mode,
        bool isMeasuring,
        bool isPinkSignal)
        => mode == OperatorMeasurementMode.PinkNoiseTransferFunction && isMeasuring && isPinkSignal;

    public static bool ShouldPublishNoiseTfChartPipeline(
        OperatorMeasurementMode mode,
        bool noiseTfPipelineActive,
        bool isPinkSignal)
        => mode == OperatorMeasurementMode.PinkNoiseTransferFunction && noiseTfPipelineActive && isPinkSignal;

    /// <summary>
    /// PinkNoiseMeasure is logged as PinkNoiseRta and PinkNoiseTransferFunction as PinkNoiseTf, so
    /// log text differs from the enum names for those two modes.
    /// </summary>
    public static string ToLogLabel(OperatorMeasurementMode mode)
        => mode switch
        {
            OperatorMeasurementMode.Sweep => "Sweep",
            OperatorMeasurementMode.PinkNoiseMeasure => "PinkNoiseRta",
            OperatorMeasurementMode.PinkNoiseTransferFunction => "PinkNoiseTf",
            OperatorMeasurementMode.LiveRtaSpl => "LiveRtaSpl",
            OperatorMeasurementMode.PhaseMatch => "PhaseMatch",
            OperatorMeasurementMode.CableTest => "CableTest",
            _ => "None"
        };

    public static string ToChartSourceLogLabel(OperatorChartSourceKind source)
        => source switch
        {
            OperatorChartSourceKind.SweepResult => "SweepResult",
            OperatorChartSourceKind.PinkNoiseResult => "PinkNoiseResult",
            OperatorChartSourceKind.NoiseTfResult => "NoiseTfResult",
            OperatorChartSourceKind.LiveRtaMic => "LiveRtaMic",
            _ => "None"
        };
}
