using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>
/// Screen 4 (Live RTA monitor) is passive: OUT/REF hidden — no IO chips, palette, or gates.
/// Last Active Output is UI metadata only and must not change live meter evaluation or pacing.
/// Paint from passive Poll/LIVE; DSP path audit stays Screen 3.
/// </summary>
public static class LiveRtaMonitorRoutingHelper
{
    /// <summary>
    /// A constant. Screen 4 callers use it to skip OUT/REF requirements.
    /// </summary>
    public static bool DoesNotRequireRefOrOutput => true;

    /// <summary>
    /// When the LIVE RTA monitor is active, always paint MIC on the chart even if pink/silence is
    /// detected earlier on the same FFT frame. The gated signal triggers Pink/Silence modes for
    /// internal policy, but the operator must always see a curve if the capture engine is running.
    /// </summary>
    public static bool ShouldPublishMicSpectrumToChart(
        bool liveRtaMonitorActive,
        bool shouldUpdateRtaChart,
        bool isPinkNoiseSignal,
        bool isMeasuring,
        bool ambientRtaLiveEnabled)
    {
        // A false shouldUpdateRtaChart always blocks. Otherwise pink noise blocks only when
        // monitor, ambient and measuring are all off.
        return shouldUpdateRtaChart &&
               (liveRtaMonitorActive || ambientRtaLiveEnabled || isMeasuring || !isPinkNoiseSignal);
    }

    /// <summary>
    /// Idle pink/silence paint gate. Operator Live RTA with SPL shows true ambient RMS even at
    /// <see cref="LiveSignalBand.NoSignal"/>, so Screen 4 must not force-block on pink.
    /// </summary>
    public static bool IsPinkIdlePaintBlocked(
        bool isPinkNoiseSignal,
        bool isMeasuring,
        bool ambientRtaLiveEnabled,
        bool liveRtaMonitorActive,
        bool operatorLiveRtaSplMode = false) =>
        !operatorLiveRtaSplMode &&
        isPinkNoiseSignal &&
        !isMeasuring &&
        !ambientRtaLiveEnabled &&
        !liveRtaMonitorActive;

    /// <summary>
    /// Screen 4 LIVE chart paints MIC whenever the monitor is active. <see cref="LiveSignalBand.Clip"/>
    /// is a real ADC/peak hazard and stays excluded; when the monitor is inactive, ambient RTA still gates on
    /// <see cref="RtaDisplaySignalGateHelper"/>.
    /// </summary>
    public static bool IsMicTrustedForLiveRtaChartPaint(LiveSignalBand micBand, bool liveRtaMonitorActive)
    {
        if (!liveRtaMonitorActive)
        {
            return RtaDisplaySignalGateHelper.IsMicTrustedForAmbientRtaDisplay(micBand);
        }

        // With the monitor active every band except Clip is painted, including NoSignal and Low.
        return micBand != LiveSignalBand.Clip;
    }
}
