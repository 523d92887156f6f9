/*
 * Gates the start of a measurement on an earlier Check I/O result: only Sweep signals need a
 * check, the check must have passed, and its stored routing fingerprint must still match the
 * current routing.
 */
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services.Analysis.AutoEq;

namespace MineLix.Services.Measurement;

public static class BetaIoCheckGateHelper
{
    public const string MeasureBlockedMessageVi =
        "Vui lòng bấm Check I/O trước khi đo để xác nhận MIC / REF / OUT.";

    /// <summary>
    /// The match ignores case, so "sweep" also requires the check; any other signal type, or null,
    /// skips it.
    /// </summary>
    public static bool RequiresCheckBeforeSweep(string signalType)
        => string.Equals(signalType, "Sweep", StringComparison.OrdinalIgnoreCase);

    public static bool IsMeasureAllowed(
        bool requiresCheck,
        BetaIoCheckState state,
        string? storedFingerprint,
        string? currentFingerprint,
        AutoEqSignalPreflightRoutingContext? routing = null)
    {
        if (!requiresCheck)
            return true;

        if (state != BetaIoCheckState.Pass)
            return false;

        // With a routing context, the evaluator's own comparison decides and currentFingerprint is
        // ignored.
        if (routing is not null)
            return AutoEqSignalPreflightEvaluator.RoutingFingerprintsMatch(storedFingerprint, routing);

        // Otherwise an exact ordinal match is needed, and a blank stored fingerprint never allows
        // measuring.
        return !string.IsNullOrWhiteSpace(storedFingerprint)
               && string.Equals(storedFingerprint, currentFingerprint, StringComparison.Ordinal);
    }

    /// <summary>
    /// True only when something is stored and it differs, including when the current fingerprint is
    /// null; with nothing stored there is nothing to invalidate.
    /// </summary>
    public static bool ShouldInvalidate(string? storedFingerprint, string? currentFingerprint)
        => !string.IsNullOrWhiteSpace(storedFingerprint)
           && !string.Equals(storedFingerprint, currentFingerprint, StringComparison.Ordinal);
}
