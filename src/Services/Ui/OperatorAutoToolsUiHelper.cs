/*
 * Holds the fixed tooltip and prompt texts for the operator quick-action tools. It also holds the
 * pure boolean gates that decide whether each tool can be enabled. Each gate combines the current
 * UI flags with no stored state, so callers can re-check them whenever a flag changes.
 */
namespace MineLix.Services.Ui
{
    /// <summary>
    /// Operator quick-action tooltips/policy (Build 1.8.0): measurement ≠ delay ≠ phase ≠ Auto FIR ≠ all tools ON.
    /// Auto Phase = Fine Phase preview only — no FIR, no PEQ export.
    /// </summary>
    public static class OperatorAutoToolsUiHelper
    {
        public const string FinePhaseNoRegionMessage = "Measure first, then run Fine Phase.";

        public const string FinePhaseTooltip =
            "Smaart-style phase flatten — unwrap, delay compensate, remove linear baseline. Does not export FIR.";

        public const string AutoFirNeedsRegionMessage = "Select a correction region.";

        public const string AutoFirPhaseTooltip =
            "Build FIR correction for DALVEVO/DSP export.";

        public const string ExportFirTooltip =
            "Export DALVEVO Galbevel .fir file.";

        public const string VerifyFirTooltip =
            "Measure after DALVEVO FIR ON and compare before/after.";

        public const string AutoPeqTooltip =
            "Generate PEQ filters from measured response.";

        public const string ExportPeqTooltip =
            "Export PEQ preset. This is not FIR.";

        /// <summary>
        /// Needs a measurement with a phase chart, and no sweep, phase-tool job or FIR verify in
        /// progress; any one busy flag disables it.
        /// </summary>
        public static bool CanFinePhase(
            bool hasMeasurement,
            bool isPhaseToolsBusy,
            bool isMeasuring,
            bool hasPhaseChart,
            bool isFirVerifyRunning) =>
            hasMeasurement && hasPhaseChart && !isMeasuring && !isPhaseToolsBusy && !isFirVerifyRunning;

        /// <summary>
        /// Uses the same five-flag rule as CanFinePhase, so both buttons toggle together; editing
        /// one gate does not change the other.
        /// </summary>
        public static bool CanAutoFirPhase(
            bool hasMeasurement,
            bool isPhaseToolsBusy,
            bool isMeasuring,
            bool hasPhaseChart,
            bool isFirVerifyRunning) =>
            hasMeasurement && hasPhaseChart && !isMeasuring && !isPhaseToolsBusy && !isFirVerifyRunning;

        public static bool CanAutoPeq(bool hasMeasurement, bool canSuggestEq) =>
            hasMeasurement && canSuggestEq;

        public static bool CanExportPeq(bool hasSuggestedEqBands) => hasSuggestedEqBands;

        /// <summary>
        /// The verify gate must be open first. Then it passes if the import is acknowledged, no FIR
        /// session was exported, or a verify result exists. Example: exported, not acknowledged, no
        /// result gives false.
        /// </summary>
        public static bool MatchesVerifyFirEnableGate(
            bool hasExportedFirSession,
            bool dalvevoImportAcknowledged,
            bool hasVerifyResult,
            bool canStartVerifyGate) =>
            canStartVerifyGate && (dalvevoImportAcknowledged || !hasExportedFirSession || hasVerifyResult);
    }
}
