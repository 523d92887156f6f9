using MineLix.Models;

namespace MineLix.Services.Ui;

public static partial class NoiseTfDisplayFrameBuilder
{
    /// <summary>
    /// Turns a refresh snapshot into the display context of a frame. Trims, delays and the locked
    /// sign come from the snapshot; the Find/Insert metadata from the delay state when one is given.
    /// </summary>
    private static NoiseTfDisplayContext FromRefresh(
        NoiseTfDisplayRefreshContext refresh,
        NoiseTfDelayState? delayState)
    {
        return new NoiseTfDisplayContext
        {
            DisplayRevision = refresh.DisplayRevision,
            MicDigitalTrimDb = refresh.MicDigitalTrimDb,
            RefDigitalTrimDb = refresh.RefDigitalTrimDb,
            PhaseDisplayMode = refresh.PhaseDisplayMode,
            EffectiveInsertedDelayMs = refresh.EffectiveInsertedDelayMs,
            ManualPreviewOffsetMs = refresh.ManualPreviewOffsetMs,
            PhaseCompensationDelayMs = refresh.PhaseCompensationDelayMs,
            LockedPhaseConvention = refresh.LockedCompensationSign,
            AcceptedCandidate = delayState?.AcceptedCandidate,
            FoundEstimate = delayState?.FoundEstimate,
            FoundSessionId = delayState?.FoundSessionId ?? 0,
            InsertedDelayMs = delayState?.InsertedDelayMs,
            FineCorrectionMs = delayState?.FineCorrectionMs ?? 0,
            IsInserted = delayState?.IsInserted ?? false
        };
    }
}
