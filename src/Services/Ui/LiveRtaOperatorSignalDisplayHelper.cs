/*
 * Maps the live RTA capture state and the mic signal band to meter labels, visual kinds and hint
 * text for the operator. The meter resolver and the hint resolver test the same things in the same
 * order: capture first, then the FFT timer, and only then the band. So a band value has no effect
 * until both capture and the FFT timer are active. The reference meter always reads "Off" with the
 * Ready kind, whatever the state.
 */
using MineLix.Models;

namespace MineLix.Services.Ui;

public static class LiveRtaOperatorSignalDisplayHelper
{
    public const string LiveRtaPhaseDelayHint = "Live RTA mode — phase/delay not evaluated.";

    public static OperatorAutoPanelUiHelper.SmartMeterDisplay ResolveRefDisplay()
    {
        return new OperatorAutoPanelUiHelper.SmartMeterDisplay("Off", OperatorSmartMeterVisualKind.Ready);
    }

    public static OperatorAutoPanelUiHelper.SmartMeterDisplay ResolveMicDisplay(
        bool captureLive,
        bool fftTimerActive,
        LiveSignalBand band)
    {
        // Capture not being live takes precedence over every other input, so a band left over from
        // an earlier run cannot reach the meter while capture is starting.
        if (!captureLive)
            return new OperatorAutoPanelUiHelper.SmartMeterDisplay("Starting", OperatorSmartMeterVisualKind.Idle);
        if (!fftTimerActive)
            return new OperatorAutoPanelUiHelper.SmartMeterDisplay("Listen", OperatorSmartMeterVisualKind.Good);

        // Any band value not listed here falls back to the same Listen/Good display used while the
        // FFT timer is inactive.
        return band switch
        {
            LiveSignalBand.Clip => new OperatorAutoPanelUiHelper.SmartMeterDisplay("Clip", OperatorSmartMeterVisualKind.Clip),
            LiveSignalBand.High => new OperatorAutoPanelUiHelper.SmartMeterDisplay("Hot", OperatorSmartMeterVisualKind.Hot),
            LiveSignalBand.Good => new OperatorAutoPanelUiHelper.SmartMeterDisplay("Good", OperatorSmartMeterVisualKind.Good),
            LiveSignalBand.Low => new OperatorAutoPanelUiHelper.SmartMeterDisplay("Low", OperatorSmartMeterVisualKind.Low),
            LiveSignalBand.NoSignal => new OperatorAutoPanelUiHelper.SmartMeterDisplay("Missing", OperatorSmartMeterVisualKind.Idle),
            _ => new OperatorAutoPanelUiHelper.SmartMeterDisplay("Listen", OperatorSmartMeterVisualKind.Good),
        };
    }

    public static string ResolveSignalHint(
        bool captureLive,
        bool fftTimerActive,
        LiveSignalBand micBand)
    {
        if (!captureLive)
            return "Live RTA — đang mở MIC capture…";
        if (!fftTimerActive)
            return "Live RTA — mic đang nghe (khởi động FFT…)";
        // Only High and Clip produce a gain warning, and Clip gets its own text. Good, Low and
        // NoSignal all fall through to the phase/delay notice.
        if (micBand is LiveSignalBand.High or LiveSignalBand.Clip)
            return micBand == LiveSignalBand.Clip
                ? "MIC clipping — giảm gain."
                : "MIC hot — giảm gain.";

        return LiveRtaPhaseDelayHint;
    }
}
