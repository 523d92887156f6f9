// Stand-in for OxyPlot.Wpf's PlotView: a plain control that holds its PlotModel and shows it as an
// image drawn by OxyPlot.SkiaSharp, redrawn whenever the model or the view is invalidated.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OxyPlot.Wpf;

public class PlotView : Control, IPlotView
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(PlotModel), typeof(PlotView),
        new PropertyMetadata(null, (d, e) => ((PlotView)d).OnModelChanged((PlotModel?)e.OldValue, (PlotModel?)e.NewValue)));

    private ImageSource? _image;
    private Rect? _zoomRectangle;

    public PlotView()
    {
        Focusable = true;
        SizeChanged += (_, _) => InvalidatePlot(false);
    }

    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    public IPlotController? Controller { get; set; }

    public PlotModel? ActualModel => Model;

    Model? IView.ActualModel => Model;

    public IController ActualController => Controller ??= new PlotController();

    public OxyRect ClientArea => new(0, 0, ActualWidth, ActualHeight);

    /// <summary>
    /// Unlike OxyPlot.Wpf, which draws the model into the control's visual tree, this stub renders
    /// the whole plot to a bitmap through PngExporter at the control's rounded pixel size, and
    /// keeps no image while either size is zero.
    /// </summary>
    public void InvalidatePlot(bool updateData = true)
    {
        var model = Model;
        if (model is not null)
        {
            ((IPlotModel)model).Update(updateData);
        }

        var w = (int)Math.Round(ActualWidth);
        var h = (int)Math.Round(ActualHeight);
        _image = model is null || w <= 0 || h <= 0
            ? null
            : new PngExporter { Width = w, Height = h }.ExportToBitmap(model);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (_image is not null)
        {
            drawingContext.DrawImage(_image, new Rect(0, 0, ActualWidth, ActualHeight));
        }

        if (_zoomRectangle is { } zoom)
        {
            drawingContext.DrawRectangle(null, new Pen(Brushes.Gray, 1), zoom);
        }
    }

    private void OnModelChanged(PlotModel? oldModel, PlotModel? newModel)
    {
        ((IPlotModel?)oldModel)?.AttachPlotView(null);
        ((IPlotModel?)newModel)?.AttachPlotView(this);
        InvalidatePlot(true);
    }

    public void HideTracker() => ToolTip = null;

    public void HideZoomRectangle()
    {
        _zoomRectangle = null;
        InvalidateVisual();
    }

    public void SetClipboardText(string text) => Clipboard.SetText(text);

    public void SetCursorType(CursorType cursorType) => Cursor = cursorType switch
    {
        CursorType.Pan => Cursors.Hand,
        CursorType.ZoomRectangle => Cursors.SizeNWSE,
        CursorType.ZoomHorizontal => Cursors.SizeWE,
        CursorType.ZoomVertical => Cursors.SizeNS,
        _ => Cursors.Arrow,
    };

    /// <summary>
    /// The tracker text is shown as a plain tooltip here, whereas OxyPlot.Wpf shows its tracker
    /// control over the plot.
    /// </summary>
    public void ShowTracker(TrackerHitResult trackerHitResult) => ToolTip = trackerHitResult.Text;

    public void ShowZoomRectangle(OxyRect rectangle)
    {
        _zoomRectangle = new Rect(rectangle.Left, rectangle.Top, rectangle.Width, rectangle.Height);
        InvalidateVisual();
    }
}
