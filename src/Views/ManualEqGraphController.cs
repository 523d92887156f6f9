/*
 * Turns mouse input on an OxyPlot chart into edits of parametric EQ bands held by a view model
 * that is fetched through a delegate on every event. A left press hit-tests enabled band dots,
 * selects the hit band, captures the mouse and starts a drag. Moves while the button stays down
 * convert the pointer to frequency and gain and push them to that same band, and release commits
 * the drag and resets the drag state. Without a drag, moves only update the hover tooltip, and
 * Ctrl plus wheel changes Q of the selected band. Dispose unhooks the four handlers from the plot
 * view.
 */
using System;
using System.Linq;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using MineLix.ViewModels;
using WinInput = System.Windows.Input;

namespace MineLix.Views;

/// <summary>Mouse drag and ctrl+wheel on PEQ band dots in the main magnitude chart.</summary>
public sealed class ManualEqGraphController : IDisposable
{
    private readonly PlotView _plotView;
    private readonly Func<ManualEqEditorViewModel?> _getVm;
    /// <summary>
    /// Together with _dragBandIndex this is the drag state; both are set on a successful press and
    /// reset only in the button-up handler.
    /// </summary>
    private bool _dragging;
    private int _dragBandIndex = -1;

    public bool IsDraggingBand => _dragging;

    public ManualEqGraphController(PlotView plotView, Func<ManualEqEditorViewModel?> getVm)
    {
        _plotView = plotView;
        _getVm = getVm;
        _plotView.MouseLeftButtonDown += OnMouseLeftButtonDown;
        _plotView.MouseMove += OnMouseMove;
        _plotView.MouseLeftButtonUp += OnMouseLeftButtonUp;
        _plotView.PreviewMouseWheel += OnPreviewMouseWheel;
    }

    public void Dispose()
    {
        _plotView.MouseLeftButtonDown -= OnMouseLeftButtonDown;
        _plotView.MouseMove -= OnMouseMove;
        _plotView.MouseLeftButtonUp -= OnMouseLeftButtonUp;
        _plotView.PreviewMouseWheel -= OnPreviewMouseWheel;
    }

    /// <summary>
    /// Resolved on every access, so a replaced or cleared view model is seen by the next event;
    /// each handler reads it once into a local.
    /// </summary>
    private ManualEqEditorViewModel? Vm => _getVm();

    private void OnMouseLeftButtonDown(object sender, WinInput.MouseButtonEventArgs e)
    {
        var vm = Vm;
        var model = _plotView.Model;
        // When no band is enabled, hit testing is skipped and the press is left unhandled.
        if (vm is null || model is null || !vm.Bands.Any(b => b.Enabled))
        {
            return;
        }

        var pos = e.GetPosition(_plotView);
        var hit = vm.HitTestEnabledBandAtScreen(pos.X, pos.Y, model);
        if (hit is not { } bandIndex)
        {
            return;
        }

        vm.SelectBandByIndex(bandIndex);
        _dragging = true;
        _dragBandIndex = bandIndex;
        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving here even when the
        // pointer leaves the plot, so the drag ends in this controller.
        _plotView.CaptureMouse();
        // BeginBandDrag comes before the first ApplyBandDrag, and the press position is applied at
        // once, so the dot jumps to the pointer.
        vm.BeginBandDrag();
        ScreenToData(pos, model, out var freq, out var gain);
        vm.ApplyBandDrag(bandIndex, freq, gain);
        vm.SetGraphTooltip(BuildTooltip(vm, bandIndex));
        e.Handled = true;
    }

    private void OnMouseMove(object sender, WinInput.MouseEventArgs e)
    {
        var vm = Vm;
        var model = _plotView.Model;
        if (vm is null || model is null)
        {
            return;
        }

        var pos = e.GetPosition(_plotView);
        // Dragging continues only while the left button is still reported pressed; otherwise the
        // move is treated as hover.
        if (_dragging && _dragBandIndex >= 0 && e.LeftButton == WinInput.MouseButtonState.Pressed)
        {
            ScreenToData(pos, model, out var freq, out var gain);
            vm.ApplyBandDrag(_dragBandIndex, freq, gain);
            vm.SetGraphTooltip(BuildTooltip(vm, _dragBandIndex));
            e.Handled = true;
            return;
        }

        if (vm.Bands.Count == 0 || !vm.Bands.Any(b => b.Enabled))
        {
            vm.SetGraphTooltip(null);
            return;
        }

        var hit = vm.HitTestEnabledBandAtScreen(pos.X, pos.Y, model);
        if (hit is { } bandIndex)
        {
            vm.SetGraphTooltip(BuildTooltip(vm, bandIndex));
        }
        else
        {
            vm.SetGraphTooltip(null);
        }
    }

    /// <summary>
    /// Returns an empty string for an index outside Bands. Values come from ToClampedDto, so the
    /// clamped values are shown; for example freq 1234.6 and Q 0.707 give "1235 Hz" and "Q 0.71",
    /// and gain 3.2 shows "+3.2".
    /// </summary>
    private static string BuildTooltip(ManualEqEditorViewModel vm, int bandIndex)
    {
        if (bandIndex < 0 || bandIndex >= vm.Bands.Count)
        {
            return string.Empty;
        }

        var row = vm.Bands[bandIndex];
        var dto = row.ToClampedDto();
        return $"Band {row.BandNumber} · {dto.Freq:0} Hz · {dto.GainDb:+0.0;-0.0;0} dB · Q {dto.Q:0.00}";
    }

    private void OnMouseLeftButtonUp(object sender, WinInput.MouseButtonEventArgs e)
    {
        // Commit follows only a drag this controller started; a release without one just clears
        // the state.
        if (_dragging)
        {
            Vm?.CommitBandDrag();
        }

        if (_plotView.IsMouseCaptured)
        {
            _plotView.ReleaseMouseCapture();
        }

        _dragging = false;
        _dragBandIndex = -1;
    }

    private void OnPreviewMouseWheel(object sender, WinInput.MouseWheelEventArgs e)
    {
        // Exact comparison, so Ctrl combined with Shift or Alt does not change Q.
        if (WinInput.Keyboard.Modifiers != WinInput.ModifierKeys.Control)
        {
            return;
        }

        var vm = Vm;
        if (vm?.SelectedBand is null)
        {
            return;
        }

        // -1 means the selected row is not in Bands, and nothing is changed.
        var idx = vm.Bands.IndexOf(vm.SelectedBand);
        if (idx < 0)
        {
            return;
        }

        // The raw wheel delta is passed through and the out value is discarded; marking the event
        // handled stops later handlers from processing this wheel.
        vm.ApplyBandQDelta(idx, e.Delta, out _);
        e.Handled = true;
    }

    /// <summary>
    /// Uses the first horizontal logarithmic axis and the first left linear axis. If either is
    /// missing the outputs stay at 1000 Hz and 0 dB, so a drag then moves the band to that point.
    /// </summary>
    private static void ScreenToData(System.Windows.Point pos, PlotModel model, out double freqHz, out double gainDb)
    {
        freqHz = 1000.0;
        gainDb = 0.0;
        var screen = new ScreenPoint(pos.X, pos.Y);
        var xAxis = model.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.IsHorizontal());
        var yAxis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (xAxis is null || yAxis is null)
        {
            return;
        }

        // Passing yAxis lets one call map both screen coordinates back to data units.
        var data = xAxis.InverseTransform(screen.X, screen.Y, yAxis);
        freqHz = data.X;
        gainDb = data.Y;
    }
}
