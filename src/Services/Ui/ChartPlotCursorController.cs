/*
 * Draws a crosshair and a small text readout over an OxyPlot PlotView while the mouse moves across
 * it. Attach adds a collapsed canvas holding two lines, and a bordered text block, to the host
 * panel, then subscribes to the view's mouse events and the theme manager's ThemeChanged event.
 * Each mouse move converts the pointer to data values through the chart's axes, places the lines,
 * and hands the formatted text to UpdateReadout, which throttles and positions it. Mouse leave
 * collapses both elements.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using FontWeights = System.Windows.FontWeights;

namespace MineLix.Services.Ui;

/// <summary>
/// Semi-transparent crosshair + compact cursor readout overlaid on a <see cref="PlotView"/>.
/// Conversion uses <see cref="Axis.InverseTransform(double, double, Axis)"/> (public API, no rendering context).
/// </summary>
public sealed class ChartPlotCursorController : IDisposable
{
    private const int HeavyIntervalMs = 16;

    private readonly PlotView _plotView;
    private readonly Canvas _overlay;
    private readonly Line _vLine;
    private readonly Line _hLine;
    private readonly Border _readoutRoot;
    private readonly TextBlock _readoutText;
    private readonly ChartKind _kind;
    /// <summary>
    /// Optional second model, used only by the magnitude readout; null when Attach is called
    /// without one.
    /// </summary>
    private readonly PlotModel? _phaseModelForMag;

    private long _lastHeavyTicks;
    private string? _lastText;
    /// <summary>
    /// Cached measured width of the readout, reset to 0 by Hide so the next shown readout is
    /// measured again.
    /// </summary>
    private double _readoutWidth;

    private ChartPlotCursorController(
        PlotView plotView,
        Panel host,
        ChartKind kind,
        PlotModel? phaseModelForMag)
    {
        _plotView = plotView;
        _kind = kind;
        _phaseModelForMag = phaseModelForMag;

        // The overlay takes no hit tests, so mouse moves still reach the plot view underneath it.
        _overlay = new Canvas
        {
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };

        _vLine = new Line();
        _hLine = new Line();
        _overlay.Children.Add(_vLine);
        _overlay.Children.Add(_hLine);

        _readoutText = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(0)
        };
        _readoutRoot = new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = _readoutText
        };

        // The higher z-index keeps the readout box drawn above the crosshair lines.
        System.Windows.Controls.Panel.SetZIndex(_overlay, 4);
        System.Windows.Controls.Panel.SetZIndex(_readoutRoot, 5);

        host.Children.Add(_overlay);
        host.Children.Add(_readoutRoot);

        ChartCursorPresentationHelper.ApplyCrosshairStrokes(_vLine, _hLine);
        ChartCursorPresentationHelper.ApplyReadoutChrome(_readoutRoot, _readoutText);

        _plotView.MouseMove += OnMouseMove;
        _plotView.MouseLeave += OnMouseLeave;
        // ThemeChanged is a static event, so it holds this instance until Dispose removes the
        // handler.
        GalbevelThemeManager.ThemeChanged += OnThemeChanged;
    }

    public static ChartPlotCursorController Attach(
        PlotView plotView,
        Panel host,
        ChartKind kind,
        PlotModel? phaseModelForMag = null)
    {
        return new ChartPlotCursorController(plotView, host, kind, phaseModelForMag);
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        ChartCursorPresentationHelper.ApplyCrosshairStrokes(_vLine, _hLine);
        ChartCursorPresentationHelper.ApplyReadoutChrome(_readoutRoot, _readoutText);
    }

    private void OnMouseLeave(object? sender, MouseEventArgs e) => Hide();

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        var model = _plotView.Model;
        // Skips the move when there is no model or the view is not laid out yet, leaving any
        // previous crosshair in place.
        if (model == null || _plotView.ActualWidth < 2 || _plotView.ActualHeight < 2)
            return;

        var pos = e.GetPosition(_plotView);
        var sp = new ScreenPoint(pos.X, pos.Y);

        string readout;

        switch (_kind)
        {
            case ChartKind.FrequencyMagnitude:
            // Any kind value not listed below is handled as a magnitude chart.
            default:
            {
                // Needs a horizontal logarithmic axis and a left linear axis; without either, the
                // move is ignored.
                var xAxis = model.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.IsHorizontal());
                var yAxis = FindLeftAxis(model);
                if (xAxis == null || yAxis == null)
                    return;

                // Only the x result is used here, and it is passed through the display frequency
                // policy before lookup.
                var p = xAxis.InverseTransform(sp.X, sp.Y, yAxis);
                if (!double.IsFinite(p.X))
                    return;

                var snappedX = AudioMeasurementDisplayFrequencyPolicy.ClampCursorFrequencyHz(p.X);
                if (!double.IsFinite(snappedX))
                    return;

                var match = ChartCursorPresentationHelper.TryResolvePlottedMagnitudeAtFrequency(model, snappedX);

                // The horizontal line snaps to the screen height of the plotted magnitude at that
                // x when one is found; for a non-finite match or transform it stays at the pointer
                // height.
                var drawY = pos.Y;
                if (double.IsFinite(match))
                {
                    var tyMag = yAxis.Transform(match);
                    if (double.IsFinite(tyMag))
                        drawY = tyMag;
                }

                ShowCrosshair(pos.X, drawY);
                readout = ChartCursorPresentationHelper.BuildFrequencyDomainReadout(
                    snappedX,
                    match,
                    model,
                    _phaseModelForMag,
                    true,
                    null,
                    false,
                    false,
                    double.NaN);
                break;
            }

            case ChartKind.FrequencyPhase:
            {
                var xAxis = model.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.IsHorizontal());
                var yAxis = FindLeftAxis(model);
                if (xAxis == null || yAxis == null)
                    return;

                var p = xAxis.InverseTransform(sp.X, sp.Y, yAxis);
                if (!double.IsFinite(p.X))
                    return;

                var snappedX = AudioMeasurementDisplayFrequencyPolicy.ClampCursorFrequencyHz(p.X);
                if (!double.IsFinite(snappedX))
                    return;

                ShowCrosshair(pos.X, pos.Y);
                readout = ChartCursorPresentationHelper.BuildPhaseOnlyReadout(snappedX, model);
                break;
            }

            case ChartKind.ImpulseTime:
            {
                var xAxis = FindHorizontalAxis(model);
                var yAxis = FindLeftAxis(model);
                if (xAxis == null || yAxis == null)
                    return;

                // Both x and y must be finite, since the impulse readout shows both values.
                var p = xAxis.InverseTransform(sp.X, sp.Y, yAxis);
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y))
                    return;

                ShowCrosshair(pos.X, sp.Y);
                // Peak absolute value across the model's series, passed as the scale for the
                // impulse readout.
                var scale = ChartCursorPresentationHelper.ComputeSeriesPeakAbs(model, null);
                readout = ChartCursorPresentationHelper.BuildImpulseReadout(p.X, p.Y, scale);
                break;
            }
        }

        // Every branch that reaches here has drawn the crosshair; early returns leave the readout
        // and lines as they were.
        UpdateReadout(readout, pos.X);
    }

    /// <summary>
    /// The vertical line spans the full view height at x, and the horizontal line spans the full
    /// view width at y, in plot-view coordinates.
    /// </summary>
    private void ShowCrosshair(double x, double y)
    {
        _overlay.Visibility = Visibility.Visible;
        _vLine.X1 = x;
        _vLine.X2 = x;
        _vLine.Y1 = 0;
        _vLine.Y2 = _plotView.ActualHeight;
        _hLine.X1 = 0;
        _hLine.X2 = _plotView.ActualWidth;
        _hLine.Y1 = y;
        _hLine.Y2 = y;
    }

    private void UpdateReadout(string text, double anchorX)
    {
        // Identical text is held back for HeavyIntervalMs: with the last update at tick 1000, a
        // move at 1010 returns early (10 < 16) and leaves the readout where it was, while one at
        // 1016 goes through; changed text always passes.
        var now = Environment.TickCount64;
        if (string.Equals(text, _lastText, StringComparison.Ordinal) && now - _lastHeavyTicks < HeavyIntervalMs)
            return;

        _lastHeavyTicks = now;

        var textChanged = !string.Equals(text, _lastText, StringComparison.Ordinal);
        _lastText = text;
        _readoutText.Text = text;
        _readoutRoot.Visibility = Visibility.Visible;

        // A forced layout pass measures the width only when the text changes or after Hide cleared
        // it; 160 is used if layout still reports 1 or less.
        if (textChanged || _readoutWidth <= 1)
        {
            _readoutRoot.UpdateLayout();
            _readoutWidth = _readoutRoot.ActualWidth > 1 ? _readoutRoot.ActualWidth : 160;
        }

        // The left offset comes from the helper given the pointer x, the cached width, the view
        // width and 4; the top margin is fixed at 6.
        var left = ChartCursorPresentationHelper.ComputeHoverReadoutLeft(anchorX, _readoutWidth, _plotView.ActualWidth, 4);
        _readoutRoot.Margin = new Thickness(left, 6, 0, 0);
    }

    /// <summary>
    /// Clearing _lastText and _readoutWidth makes the next UpdateReadout bypass the throttle and
    /// re-measure the box.
    /// </summary>
    private void Hide()
    {
        _overlay.Visibility = Visibility.Collapsed;
        _readoutRoot.Visibility = Visibility.Collapsed;
        _lastText = null;
        _readoutWidth = 0;
    }

    private static Axis? FindHorizontalAxis(PlotModel model) => model.Axes.FirstOrDefault(a => a.IsHorizontal());

    /// <summary>
    /// Only a LinearAxis at the left position qualifies, so the first such axis in Axes order is
    /// used for y.
    /// </summary>
    private static LinearAxis? FindLeftAxis(PlotModel model) =>
        model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);

    /// <summary>
    /// Removes all three handlers and collapses the overlay; the elements stay in the host panel.
    /// </summary>
    public void Dispose()
    {
        GalbevelThemeManager.ThemeChanged -= OnThemeChanged;
        _plotView.MouseMove -= OnMouseMove;
        _plotView.MouseLeave -= OnMouseLeave;
        Hide();
    }

    public enum ChartKind
    {
        FrequencyMagnitude,
        FrequencyPhase,
        ImpulseTime
    }
}
