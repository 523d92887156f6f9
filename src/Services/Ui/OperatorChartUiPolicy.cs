namespace MineLix.Services.Ui
{
    /// <summary>
    /// Build 1.7.0 — operator mode shows status panel, not SmartFIR assistant chart overlay off-screen.
    /// </summary>
    public static class OperatorChartUiPolicy
    {
        /// <summary>Collapsed in Operator Mode.</summary>
        public static bool ShowSmartFirAssistantChartOverlay(bool isTechnicianMode) =>
            isTechnicianMode;

        /// <summary>Visible in Operator Mode only.</summary>
        public static bool ShowOperatorSmartStatusPanel(bool isOperatorMode) =>
            isOperatorMode;

        /// <summary>During sweep in Operator — clean chart, no assistant messages.</summary>
        public static bool HideSmartFirChartOverlayDuringMeasure(bool isOperatorMode, bool isMeasuring) =>
            isOperatorMode && isMeasuring;
    }
}
