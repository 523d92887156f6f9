using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>Pure audio-session lifecycle rules (no device / UI dependency) — unit-testable.</summary>
public static class AudioSessionHandoffPolicy
{
    /// <summary>
    /// True when the shared session was left on <see cref="AudioSessionOwner.SweepMeasure"/> after sweep
    /// finished but the monitor restart request never landed.
    /// </summary>
    public static bool IsStaleSweepMeasureOwner(AudioSessionOwner owner, bool measuring, bool gateBusy) =>
        owner == AudioSessionOwner.SweepMeasure && !measuring && !gateBusy;

    /// <summary>Allow input-only monitor requests to reclaim a stale sweep owner.</summary>
    public static bool ShouldAllowMonitorRequestDespiteStaleSweep(
        AudioSessionOwner currentOwner,
        AudioSessionOwner requested,
        bool measuring,
        bool gateBusy)
    {
        // Only a stale sweep owner can be reclaimed. A sweep that is still measuring or holds the
        // gate always blocks.
        if (!IsStaleSweepMeasureOwner(currentOwner, measuring, gateBusy))
        {
            return false;
        }

        // Only input-only monitor owners may take over. Any other request, including another
        // sweep, is refused here.
        return requested is AudioSessionOwner.RtaLive or AudioSessionOwner.NoiseAmbient or AudioSessionOwner.NoiseMeasure;
    }

    /// <summary>
    /// Owner hint when sweep ends with no full measurement artifacts — direct-monitor paths only.
    /// </summary>
    public static AudioSessionOwner ResolveMonitorOwnerAfterMeasure(
        bool liveRtaMonitorRequested,
        bool pinkRtaLiveDisplayActive,
        bool pinkAmbientEnabled,
        bool hasExplicitLiveMonitorConsumer)
    {
        // Priority: an explicit live RTA request, then pink-noise display or ambient, then an
        // input-level preview consumer.
        if (liveRtaMonitorRequested)
        {
            return AudioSessionOwner.RtaLive;
        }

        if (pinkRtaLiveDisplayActive || pinkAmbientEnabled)
        {
            return AudioSessionOwner.NoiseAmbient;
        }

        // Input-level preview opened before a full sweep — must not strand SweepMeasure.
        if (hasExplicitLiveMonitorConsumer)
        {
            return AudioSessionOwner.RtaLive;
        }

        // None releases the session when no monitor wants it.
        return AudioSessionOwner.None;
    }
}
