/*
 * Checks whether a stored routing snapshot still matches the current apply generation, ASIO driver
 * and channel map. It returns false at the first mismatch and logs a detail tag naming which
 * comparison failed.
 */
using MineLix.Models.Audio;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Ui;

/// <summary>
/// Rejects <see cref="IoRoutingSnapshot" /> that no longer matches the active ASIO driver, generation, or channel map.
/// Prevents stale OUT/REF/MIC from a previous driver keeping Measure enabled after switch.
/// </summary>
public static class IoReadySnapshotValidator
{
    public static bool IsSnapshotCurrent(
        IoRoutingSnapshot? snapshot,
        string currentAsioDriverName,
        int currentApplyGeneration,
        int micIn,
        int refIn,
        int speakerOut,
        int refSend,
        bool asioDriverAvailable,
        bool isAsioMode)
    {
        // A missing snapshot is rejected without logging.
        if (snapshot == null)
        {
            return false;
        }

        // This check runs before the mode check, so a generation change rejects the snapshot in
        // both ASIO and non-ASIO mode.
        if (snapshot.ApplyGeneration != currentApplyGeneration)
        {
            DiagnosticLog.CheckIoRouting(
                "[IO-READY-SNAPSHOT] ignored reason=driver_or_generation_mismatch detail=apply_generation");
            return false;
        }

        // Driver availability and driver name are compared only in ASIO mode; outside it, a
        // different stored driver name is ignored.
        if (isAsioMode)
        {
            if (!asioDriverAvailable)
            {
                DiagnosticLog.CheckIoRouting(
                    "[IO-READY-SNAPSHOT] ignored reason=driver_or_generation_mismatch detail=driver_unavailable");
                return false;
            }

            // Driver names are compared ignoring case, so the same name in different letter case
            // still matches.
            if (!string.Equals(snapshot.AsioDriverName, currentAsioDriverName, StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLog.CheckIoRouting(
                    "[IO-READY-SNAPSHOT] ignored reason=driver_or_generation_mismatch detail=driver_name");
                return false;
            }
        }

        // All four channel indices must match exactly. For example, a snapshot with MIC input 2 is
        // rejected when the current MIC input is 3, even if the other three indices match.
        if (snapshot.MicInputChannelIndex != micIn
            || snapshot.RefInputChannelIndex != refIn
            || snapshot.SpeakerOutputChannelIndex != speakerOut
            || snapshot.RefSendOutputChannelIndex != refSend)
        {
            DiagnosticLog.CheckIoRouting(
                "[IO-READY-SNAPSHOT] ignored reason=driver_or_generation_mismatch detail=channel_map");
            return false;
        }

        return true;
    }
}
