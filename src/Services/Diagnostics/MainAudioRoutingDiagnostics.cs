using MineLix.Models.Audio;

namespace MineLix.Services.Diagnostics;

/// <summary>
/// [MainAudioRouting] log lines and committed-routing validation.
/// </summary>
public static class MainAudioRoutingDiagnostics
{
    public static void LogFeatureRouting(
        string feature,
        IoRoutingSnapshot? snapshot,
        string driverName)
    {
        // A null snapshot logs applyGen=0, mode "—" and channels -1, so a missing snapshot shows
        // up in the log.
        var applyGen = snapshot?.ApplyGeneration ?? 0;
        var mode = snapshot?.Mode ?? "—";
        var mic = snapshot?.MicInputChannelIndex ?? -1;
        var refCh = snapshot?.RefInputChannelIndex ?? -1;
        var spk = snapshot?.SpeakerOutputChannelIndex ?? -1;
        DiagnosticLog.MainAudioRouting(
            $"feature={feature} applyGen={applyGen} mode={mode} driver=\"{driverName ?? "—"}\" " +
            $"micIn={mic} refIn={refCh} speakerOut={spk}");
    }

    /// <summary>
    /// Pre-flight gate: ASIO Pro needs Apply I/O (generation &gt; 0) unless an I/O check is active.
    /// Returns true when OK; messageVi set when blocked.
    /// </summary>
    public static bool TryValidateCommittedRouting(
        bool isAsioPro,
        IoRoutingSnapshot? committed,
        bool ioCheckActive,
        out string messageVi)
    {
        messageVi = string.Empty;
        // Only ASIO Pro is gated, and an active I/O check passes even when no routing has been
        // applied.
        if (!isAsioPro || ioCheckActive)
        {
            return true;
        }

        // A null snapshot or a generation ≤ 0 means Apply I/O never ran. The message is set only
        // here and stays empty on success.
        if (committed is null || committed.ApplyGeneration <= 0)
        {
            messageVi = "Main View đang dùng routing cũ — hãy Apply I/O lại.";
            return false;
        }

        return true;
    }
}
