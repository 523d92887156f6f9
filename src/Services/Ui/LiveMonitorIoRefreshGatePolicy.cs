using MineLix.Models.Audio;

namespace MineLix.Services.Ui;

/// <summary>Bounded handoff: Poll IO refresh may overlap Start Live only when an applied snapshot exists (cold start still blocks).</summary>
public static class LiveMonitorIoRefreshGatePolicy
{
    public const int LiveMonitorGateWaitMs = 500;

    public static bool IsValidAppliedSnapshot(IoRoutingSnapshot? snapshot)
    {
        // A generation of 0 or below counts as never applied, which is the cold start that must
        // keep the gate closed.
        return snapshot is not null && snapshot.ApplyGeneration > 0;
    }

    public static bool ShouldBypassIoRefreshGate(bool ioRefreshInFlight, IoRoutingSnapshot? snapshot)
    {
        // Both conditions are required. With no refresh in flight there is nothing to overlap, so
        // the normal gate applies.
        return ioRefreshInFlight && IsValidAppliedSnapshot(snapshot);
    }
}
