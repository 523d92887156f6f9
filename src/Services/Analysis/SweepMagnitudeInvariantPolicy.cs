/*
 * Holds the fixed status text for phase-only delay compensation and a set of diagnostic log
 * helpers. Each helper writes one "[Phase]"-tagged line through ZenveTecDiag.
 */
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis
{
    /// <summary>
    /// Delay trim, phase correction, and fine phase search must not alter the measured magnitude values.
    /// One-time display smoothing uses at most a light 1/12 oct pass on the visible curve only.
    /// </summary>
    public static class SweepMagnitudeInvariantPolicy
    {
        public const string StatusLineVi = "Bù delay chỉ áp dụng cho phase — đáp tuyến dB được khóa.";
        public const string StatusLineEn = "Delay compensation: phase only — magnitude locked";

        public static string FormatStatusLine(bool magnitudeLocked)
        {
            // Gives an empty string when the lock is off; when it is on, this method returns the
            // Vietnamese line.
            if (!magnitudeLocked)
                return string.Empty;
            return StatusLineVi;
        }

        /// <summary>
        /// A null hash is logged as "none" so the before and after lines stay comparable.
        /// </summary>
        public static void LogInvariantBefore(string? hash) =>
            ZenveTecDiag.Log($"[Phase] magnitude_invariant_before hash={hash ?? "none"}");

        public static void LogDelayCompensation(double delayMs, string signLabel) =>
            ZenveTecDiag.Log($"[Phase] delay_compensation delayMs={delayMs:0.###} sign={signLabel}");

        public static void LogInvariantAfter(string? hash) =>
            ZenveTecDiag.Log($"[Phase] magnitude_invariant_after hash={hash ?? "none"}");

        public static void LogMutationBlocked(string reason) =>
            ZenveTecDiag.Log($"[Phase] magnitude_mutation_blocked reason={reason}");

        /// <summary>
        /// The bool is lowercased so the line reads phase_only=true or phase_only=false.
        /// </summary>
        public static void LogFinePhaseUpdate(bool phaseOnly) =>
            ZenveTecDiag.Log($"[Phase] fine_phase_update phase_only={phaseOnly.ToString().ToLowerInvariant()}");

        public static void LogMagnitudeChangedWarning(string operation) =>
            ZenveTecDiag.Log($"[Phase][WARN] magnitude_changed_during_phase_only_operation op={operation}");
    }
}
