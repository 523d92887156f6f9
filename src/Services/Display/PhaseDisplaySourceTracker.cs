/*
 * Debounces detected source profiles into a stable profile stored on PhaseDisplayState. Each call
 * takes one detection. Unknown is ignored, the first known detection commits at once, and minor
 * changes refresh the band in place. An LfLimited-to-Broadband change commits immediately, while
 * other major changes must stay the same pending kind for DebounceMs. Every commit increments
 * DisplayGenerationId, and nowTicks is read as TimeSpan ticks.
 */
using MineLix.Models;

namespace MineLix.Services.Display;

/// <summary>
/// Session-scoped profile lock (~450 ms) vs broadband wideband overrides.
/// </summary>
public static class PhaseDisplaySourceTracker
{
    /// <summary>
    /// Milliseconds a major change must remain pending before it is committed.
    /// </summary>
    public const int DebounceMs = 450;

    public static UpdateResult Update(
        PhaseDisplayState state,
        in PhaseDisplayActiveBandDetector.Detection detected,
        long nowTicks)
    {
        // An Unknown detection leaves all state untouched, including any pending change and its
        // start time.
        if (detected.Kind == PhaseDisplaySourceKind.Unknown)
        {
            return new UpdateResult(
                SourceChanged: false,
                StableKind: state.StableSourceKind,
                StableLoHz: state.StableBandLoHz,
                StableHiHz: state.StableBandHiHz);
        }

        // When nothing is stable yet, the first known detection commits with no debounce.
        if (state.StableSourceKind == PhaseDisplaySourceKind.Unknown)
        {
            Commit(state, detected, nowTicks);
            state.DisplayGenerationId++;
            return new UpdateResult(
                SourceChanged: true,
                StableKind: state.StableSourceKind,
                StableLoHz: state.StableBandLoHz,
                StableHiHz: state.StableBandHiHz);
        }

        var current = new PhaseDisplayActiveBandDetector.Detection(
            state.StableSourceKind,
            state.StableBandLoHz,
            state.StableBandHiHz,
            state.StableCentroidHz,
            state.StableBandwidthOctaves);

        // Whether a change is major is decided entirely by
        // PhaseDisplayActiveBandDetector.IsMajorProfileChange.
        var major = PhaseDisplayActiveBandDetector.IsMajorProfileChange(current, detected);
        if (!major)
        {
            // A minor change of a different kind leaves the stable band as it is. Any pending
            // change is still cleared below.
            if (detected.Kind == state.StableSourceKind)
            {
                state.StableBandLoHz = detected.LoHz;
                state.StableBandHiHz = detected.HiHz;
                state.StableCentroidHz = detected.CentroidHz;
                state.StableBandwidthOctaves = detected.BandwidthOctaves;
            }

            state.PendingSourceKind = PhaseDisplaySourceKind.Unknown;
            state.PendingSinceTicks = 0;
            return new UpdateResult(
                SourceChanged: false,
                StableKind: state.StableSourceKind,
                StableLoHz: state.StableBandLoHz,
                StableHiHz: state.StableBandHiHz);
        }

        // Wideband colored broadband overrides session LF lock immediately.
        if (state.StableSourceKind == PhaseDisplaySourceKind.LfLimited
            && detected.Kind == PhaseDisplaySourceKind.Broadband)
        {
            Commit(state, detected, nowTicks);
            state.DisplayGenerationId++;
            state.PendingSourceKind = PhaseDisplaySourceKind.Unknown;
            state.PendingSinceTicks = 0;
            return new UpdateResult(
                SourceChanged: true,
                StableKind: state.StableSourceKind,
                StableLoHz: state.StableBandLoHz,
                StableHiHz: state.StableBandHiHz);
        }

        // A new pending kind restarts the timer and snapshots the band at that moment. Later
        // detections of the same kind do not refresh the pending band.
        if (state.PendingSourceKind != detected.Kind)
        {
            state.PendingSourceKind = detected.Kind;
            state.PendingSinceTicks = nowTicks;
            state.PendingLoHz = detected.LoHz;
            state.PendingHiHz = detected.HiHz;
            state.PendingCentroidHz = detected.CentroidHz;
            state.PendingBandwidthOctaves = detected.BandwidthOctaves;
            return new UpdateResult(
                SourceChanged: false,
                StableKind: state.StableSourceKind,
                StableLoHz: state.StableBandLoHz,
                StableHiHz: state.StableBandHiHz);
        }

        // Example: a change pending since tick T, seen again at T + 3,000,000 ticks, is 300 ms old
        // and does not commit. At T + 4,500,000 ticks it is 450 ms old and commits.
        var holdMs = (nowTicks - state.PendingSinceTicks) / (double)TimeSpan.TicksPerMillisecond;
        if (holdMs < DebounceMs)
        {
            return new UpdateResult(
                SourceChanged: false,
                StableKind: state.StableSourceKind,
                StableLoHz: state.StableBandLoHz,
                StableHiHz: state.StableBandHiHz);
        }

        // The committed band is the one captured when the change first became pending, not the
        // latest detection.
        var pending = new PhaseDisplayActiveBandDetector.Detection(
            state.PendingSourceKind,
            state.PendingLoHz,
            state.PendingHiHz,
            state.PendingCentroidHz,
            state.PendingBandwidthOctaves);

        Commit(state, pending, nowTicks);
        state.DisplayGenerationId++;
        state.PendingSourceKind = PhaseDisplaySourceKind.Unknown;
        state.PendingSinceTicks = 0;
        return new UpdateResult(
            SourceChanged: true,
            StableKind: state.StableSourceKind,
            StableLoHz: state.StableBandLoHz,
            StableHiHz: state.StableBandHiHz);
    }

    /// <summary>
    /// Sets the stable fields and commit time only. Callers bump DisplayGenerationId and clear the
    /// pending fields themselves.
    /// </summary>
    private static void Commit(PhaseDisplayState state, in PhaseDisplayActiveBandDetector.Detection d, long nowTicks)
    {
        state.StableSourceKind = d.Kind;
        state.StableBandLoHz = d.LoHz;
        state.StableBandHiHz = d.HiHz;
        state.StableCentroidHz = d.CentroidHz;
        state.StableBandwidthOctaves = d.BandwidthOctaves;
        state.LastProfileCommitTicks = nowTicks;
    }

    /// <summary>
    /// SourceChanged is true only on calls that committed a profile. The stable fields always
    /// reflect the state after the call.
    /// </summary>
    public readonly record struct UpdateResult(
        bool SourceChanged,
        PhaseDisplaySourceKind StableKind,
        double StableLoHz,
        double StableHiHz);
}
