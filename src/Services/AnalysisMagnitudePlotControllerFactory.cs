using OxyPlot;
using MineLix.Services.Audio;

namespace MineLix.Services;

/// <summary>
/// RTA da curva de resposta: sem interação por botões do rato nem pela roda do rato.
/// </summary>
public static class AnalysisMagnitudePlotControllerFactory
{
    private static bool _yOnlyInteractionLogged;

    public static PlotController Create()
    {
        var c = new PlotController();

        // Unbinds all three mouse buttons and the wheel. Keyboard and touch bindings stay as they
        // are.
        c.UnbindMouseDown(OxyMouseButton.Left);
        c.UnbindMouseDown(OxyMouseButton.Right);
        c.UnbindMouseDown(OxyMouseButton.Middle);
        c.UnbindMouseWheel();
        // Logged only on the first Create call in the process.
        if (!_yOnlyInteractionLogged)
        {
            _yOnlyInteractionLogged = true;
            ZenveTecDiag.Log("[ChartAxis] y_only_interaction enabled=true");
        }

        return c;
    }
}
