using OxyPlot;

namespace MineLix.Services;

/// <summary>
/// RTA da fase: mesmo perfil que magnitude — sem interação por botões do rato nem pela roda do rato.
/// </summary>
public static class AnalysisPhasePlotControllerFactory
{
    /// <summary>
    /// Same mouse lockout as the magnitude chart, without the one-time diagnostic log.
    /// </summary>
    public static PlotController Create()
    {
        var c = new PlotController();

        c.UnbindMouseDown(OxyMouseButton.Left);
        c.UnbindMouseDown(OxyMouseButton.Right);
        c.UnbindMouseDown(OxyMouseButton.Middle);
        c.UnbindMouseWheel();

        return c;
    }
}
