/*
 * Holds the operator export messages and picks which PEQ block message applies.
 * GetPeqExportBlockedMessage returns null when bands exist or the format index is unknown, so null
 * means no message is shown.
 */
namespace MineLix.Services.Ui
{
    /// <summary>
    /// Build 1.7.0 — operator export disputes: PEQ vs DALVEVO PEQ Preset, phase vs FIR, delay vs readiness.
    /// </summary>
    public static class OperatorExportGuard
    {
        public const string NoEqBandsPeqMessage =
            "No EQ bands to export. Run Suggest EQ first, or use Export FIR from the phase toolbar.";

        public const string NoEqBandsDalvevoPresetMessage =
            "No EQ bands to export. This is PEQ export, not FIR.";

        public const string FinePreviewOnlyHint =
            "Fine preview only — Auto Phase does not export FIR. Click Auto FIR, then Export FIR.";

        public const string AutoPhaseCompleteMessage =
            "Fine preview only — use Auto FIR to generate FIR correction.";

        public const string FirPreviewReadyMessage =
            "FIR preview ready — measured curve unchanged until DSP import";

        public const string FirPreviewDelayUntrustedSuffix =
            "Preview only — delay not trusted. Export requires Smart Lock or Manual Delay.";

        /// <summary>PEQ export blocked when no EQ bands (bands-only; format label selects message).</summary>
        public static string? GetPeqExportBlockedMessage(
            bool hasSuggestedEqBands,
            int operatorExportFormatIndex)
        {
            // Having bands allows export whatever format is selected.
            if (hasSuggestedEqBands)
                return null;
            // Index 0 selects the preset wording and index 1 the generic PEQ wording. With no
            // bands, index 2 returns null, the same as the allowed case.
            return operatorExportFormatIndex switch
            {
                0 => NoEqBandsDalvevoPresetMessage,
                1 => NoEqBandsPeqMessage,
                _ => null
            };
        }

        public const string ExportFirDelayLockedMessage =
            "Export locked: Delay not trusted. Use Manual Delay or Smart Lock before exporting FIR.";
    }
}
