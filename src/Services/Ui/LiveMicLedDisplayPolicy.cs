/*
 * Turns capture-engine state, frame age, time since monitor start and the mic band into a
 * MicLedDisplay record holding status text, visual kind, a reason code and whether to show live
 * dBFS. The pink-ambient and Live RTA resolvers share the 1000 ms freshness window and the 1500 ms
 * starting window. Both hand off to ResolveBandDisplay once a frame is fresh and the FFT timer is
 * running. Negative ages and elapsed times never count as fresh or as starting.
 */
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>Resolves live meter UI copy from coordinator silence age (passive idle only).</summary>
public static class LiveMicLedDisplayPolicy
{
    /// <summary>Normal LIVE idle may update every ~950 ms; 1000 ms age can still be an acquire/probe boundary.</summary>
    public const int FreshFrameMaxAgeMs = 1000;

    /// <summary>After operator START, allow acquire/probe time before switching away from &quot;Starting&quot;.</summary>
    public const int StartingMaxElapsedMs = 1500;

    /// <summary>
    /// Pink mode checks a fresh frame first, then the starting window (whether or not the engine is
    /// active), then a stale frame with the engine active, and otherwise returns Timeout.
    /// </summary>
    public static MicLedDisplay ResolvePinkAmbientMicDisplay(
        bool captureEngineActive,
        long lastFrameAgeMs,
        long monitorStartElapsedMs,
        LiveSignalBand micBand,
        bool fftTimerActive)
    {
        // Both bounds are inclusive: an age of 1000 is fresh and 1001 is stale, while a negative
        // age such as -1 is never fresh.
        var hasFreshFrame = lastFrameAgeMs >= 0 && lastFrameAgeMs <= FreshFrameMaxAgeMs;
        if (captureEngineActive && hasFreshFrame)
        {
            // Without the FFT timer the band is not consulted, and a generic Listen status with
            // live dBFS is shown instead.
            return fftTimerActive
                ? ResolveBandDisplay(micBand, reason: "fresh_frame")
                : new MicLedDisplay(
                    StatusText: "Listen",
                    VisualKind: OperatorSmartMeterVisualKind.Good,
                    Reason: "fresh_frame",
                    UseLiveDbfs: true);
        }

        if (monitorStartElapsedMs >= 0 && monitorStartElapsedMs <= StartingMaxElapsedMs)
        {
            return new MicLedDisplay(
                StatusText: "Starting",
                VisualKind: OperatorSmartMeterVisualKind.Idle,
                Reason: "start_pending",
                UseLiveDbfs: false);
        }

        // A negative age skips this branch, so with the engine active, an age of -1 and 2000 ms
        // elapsed the result is Timeout rather than No Live Frame.
        if (captureEngineActive && lastFrameAgeMs > FreshFrameMaxAgeMs)
        {
            return new MicLedDisplay(
                StatusText: "No Live Frame",
                VisualKind: OperatorSmartMeterVisualKind.Idle,
                Reason: "no_fresh_frame",
                UseLiveDbfs: false);
        }

        return new MicLedDisplay(
            StatusText: "Timeout",
            VisualKind: OperatorSmartMeterVisualKind.Idle,
            Reason: "start_timeout",
            UseLiveDbfs: false);
    }

    /// <summary>
    /// Live RTA mode checks the engine first, so an inactive engine never shows a band, even if a
    /// recent frame age is reported.
    /// </summary>
    public static MicLedDisplay ResolveLiveRtaMicDisplay(
        bool captureEngineActive,
        long lastFrameAgeMs,
        long monitorStartElapsedMs,
        LiveSignalBand micBand,
        bool fftTimerActive)
    {
        var hasFreshFrame = lastFrameAgeMs >= 0 && lastFrameAgeMs <= FreshFrameMaxAgeMs;
        if (!captureEngineActive)
        {
            if (monitorStartElapsedMs >= 0 && monitorStartElapsedMs <= StartingMaxElapsedMs)
            {
                return new MicLedDisplay(
                    StatusText: "Starting",
                    VisualKind: OperatorSmartMeterVisualKind.Idle,
                    Reason: "start_pending",
                    UseLiveDbfs: false);
            }

            // This is reached only when elapsed is negative or above 1500: -1 gives
            // Starting/start_pending, and 1600 gives Timeout/start_timeout.
            return new MicLedDisplay(
                StatusText: monitorStartElapsedMs > StartingMaxElapsedMs ? "Timeout" : "Starting",
                VisualKind: OperatorSmartMeterVisualKind.Idle,
                Reason: monitorStartElapsedMs > StartingMaxElapsedMs ? "start_timeout" : "start_pending",
                UseLiveDbfs: false);
        }

        // With the engine active but no fresh frame, the starting window still shows Starting;
        // past it, or with a negative elapsed time, the status is No Live Frame.
        if (!hasFreshFrame)
        {
            if (monitorStartElapsedMs >= 0 && monitorStartElapsedMs <= StartingMaxElapsedMs)
            {
                return new MicLedDisplay(
                    StatusText: "Starting",
                    VisualKind: OperatorSmartMeterVisualKind.Idle,
                    Reason: "start_pending",
                    UseLiveDbfs: false);
            }

            return new MicLedDisplay(
                StatusText: "No Live Frame",
                VisualKind: OperatorSmartMeterVisualKind.Idle,
                Reason: "no_fresh_frame",
                UseLiveDbfs: false);
        }

        if (!fftTimerActive)
        {
            return new MicLedDisplay(
                StatusText: "Listen",
                VisualKind: OperatorSmartMeterVisualKind.Good,
                Reason: "fresh_frame",
                UseLiveDbfs: true);
        }

        return ResolveBandDisplay(micBand, "fresh_frame");
    }

    /// <summary>
    /// NoSignal shows Missing with the Idle visual but still uses live dBFS; any band value not
    /// listed falls back to Listen/Good.
    /// </summary>
    private static MicLedDisplay ResolveBandDisplay(LiveSignalBand micBand, string reason)
    {
        return micBand switch
        {
            LiveSignalBand.Clip => new MicLedDisplay(
                StatusText: "Clip",
                VisualKind: OperatorSmartMeterVisualKind.Clip,
                Reason: reason,
                UseLiveDbfs: true),
            LiveSignalBand.High => new MicLedDisplay(
                StatusText: "Hot",
                VisualKind: OperatorSmartMeterVisualKind.Hot,
                Reason: reason,
                UseLiveDbfs: true),
            LiveSignalBand.Good => new MicLedDisplay(
                StatusText: "Good",
                VisualKind: OperatorSmartMeterVisualKind.Good,
                Reason: reason,
                UseLiveDbfs: true),
            LiveSignalBand.Low => new MicLedDisplay(
                StatusText: "Low",
                VisualKind: OperatorSmartMeterVisualKind.Low,
                Reason: reason,
                UseLiveDbfs: true),
            LiveSignalBand.NoSignal => new MicLedDisplay(
                StatusText: "Missing",
                VisualKind: OperatorSmartMeterVisualKind.Idle,
                Reason: reason,
                UseLiveDbfs: true),
            _ => new MicLedDisplay(
                StatusText: "Listen",
                VisualKind: OperatorSmartMeterVisualKind.Good,
                Reason: reason,
                UseLiveDbfs: true)
        };
    }

    /// <summary>
    /// Reason is a short code such as "fresh_frame" or "start_timeout", kept separate from the
    /// operator-facing StatusText.
    /// </summary>
    public sealed record MicLedDisplay(
        string StatusText,
        OperatorSmartMeterVisualKind VisualKind,
        string Reason,
        bool UseLiveDbfs);
}
