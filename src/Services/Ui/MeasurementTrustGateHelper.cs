/*
 * Decides whether EQ suggestion may run, for the classic sweep-based flow and for the room RTA PEQ
 * flow. Each flow pairs a bool check with a reason function. The reason function checks the same
 * conditions and returns null in exactly the cases where the bool check returns true. Reason keys
 * are short codes rather than display text.
 */
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

public static class MeasurementTrustGateHelper
{
    public const string PinkFinePhaseBlockedMessage =
        "Fine Phase/FIR requires a valid Sweep measurement with phase/delay. Pink Noise only provides RTA magnitude.";

    /// <summary>
    /// All four conditions must hold: not busy, mic level OK, a valid last sweep, and acoustics not
    /// flagged untrusted.
    /// </summary>
    public static bool CanClassicSuggestEq(
        bool suggestBusy,
        bool inputLevelOk,
        bool lastSweepValid,
        bool acousticUntrusted) =>
        !suggestBusy && inputLevelOk && lastSweepValid && !acousticUntrusted;

    /// <summary>Returns a short reason key when suggest is blocked; null when allowed.</summary>
    public static string? GetClassicSuggestEqBlockReason(
        bool suggestBusy,
        bool inputLevelOk,
        bool lastSweepValid,
        bool acousticUntrusted,
        string? acousticUntrustedReason)
    {
        // Checks run in a fixed priority order, so only the first failing condition is reported.
        if (suggestBusy)
            return "busy";
        if (!inputLevelOk)
            return "mic_level";
        if (!lastSweepValid)
            return "no_valid_sweep";
        // A non-blank detail is appended after a colon, for example "acoustic_untrusted:" followed
        // by the reason text. A blank detail gives the bare key.
        if (acousticUntrusted)
            return string.IsNullOrWhiteSpace(acousticUntrustedReason)
                ? "acoustic_untrusted"
                : "acoustic_untrusted:" + acousticUntrustedReason;
        return null;
    }

    public static bool CanRoomEqPeqSuggest(
        bool rtaSessionUntrusted,
        bool lastRtaMeasurementValid,
        bool roomAverageReady,
        bool hasTrustedSavedRoomMeasurement,
        bool hasTarget,
        LiveSignalBand micBand)
    {
        // Mic signal is checked first. No signal, low or clipping blocks regardless of every other
        // flag.
        if (micBand is LiveSignalBand.NoSignal or LiveSignalBand.Low or LiveSignalBand.Clip)
            return false;
        if (!hasTarget)
            return false;
        // A trusted saved room measurement allows suggestion even when the current RTA session is
        // untrusted.
        if (hasTrustedSavedRoomMeasurement)
            return true;
        if (rtaSessionUntrusted)
            return false;
        return (lastRtaMeasurementValid || roomAverageReady) && hasTrustedSavedRoomMeasurement;
    }

    public static string? GetRoomEqPeqBlockReason(
        bool rtaSessionUntrusted,
        bool lastRtaMeasurementValid,
        bool roomAverageReady,
        bool hasTrustedSavedRoomMeasurement,
        bool hasTarget,
        LiveSignalBand micBand)
    {
        // Each bad mic band gets its own key, in the order low, no signal, clip.
        if (micBand == LiveSignalBand.Low)
            return "mic_low";
        if (micBand == LiveSignalBand.NoSignal)
            return "mic_no_signal";
        if (micBand == LiveSignalBand.Clip)
            return "mic_clip";
        if (!hasTarget)
            return "no_target";
        // Same override as in CanRoomEqPeqSuggest: with a target and a usable mic, a trusted saved
        // measurement allows suggestion.
        if (hasTrustedSavedRoomMeasurement)
            return null;
        if (rtaSessionUntrusted)
            return "rta_session_untrusted";
        // This key is used when neither a valid RTA measurement nor a room average exists. If
        // either exists, the result falls through to no_room_average.
        if (!lastRtaMeasurementValid && !roomAverageReady)
            return "rta_not_ready";
        if (!hasTrustedSavedRoomMeasurement)
            return "no_room_average";
        return null;
    }
}
