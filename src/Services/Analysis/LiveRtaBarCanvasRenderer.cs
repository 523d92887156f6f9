/*
 * Draws live RTA bands as WPF rectangles on a Canvas laid over an OxyPlot PlotView. Each band's Hz
 * edges and dB level are converted to pixels with the plot's horizontal logarithmic axis and its
 * left linear axis. Rectangles live in two index-parallel pools, one bar and one hold cap per
 * band. The pools grow on demand and are hidden rather than removed when fewer bands arrive; only
 * Clear empties them. A feedback-peak text label is created lazily on the same canvas, and brushes
 * are built once, frozen and reused until Clear. Render touches WPF elements, so it must run on
 * the thread that owns the canvas.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace MineLix.Services.Analysis;

/// <summary>Reusable geometry payload for a visible band.</summary>
public readonly record struct LiveRtaBarCanvasBandGeometry(double LowHz, double HighHz);

/// <summary>Per-frame inputs for <see cref="LiveRtaBarCanvasRenderer"/>.</summary>
public sealed class LiveRtaBarCanvasFrame
{
    public double[] CenterHz { get; init; } = Array.Empty<double>();
    /// <summary>
    /// Levels in dB, index-aligned with Bands; the shorter of the two arrays sets how many bars are
    /// drawn.
    /// </summary>
    public double[] LevelDb { get; init; } = Array.Empty<double>();
    public LiveRtaBarCanvasBandGeometry[] Bands { get; init; } = Array.Empty<LiveRtaBarCanvasBandGeometry>();
    /// <summary>
    /// Hold levels per band, indexed like LevelDb. A missing or non-finite entry shows no cap for
    /// that band, and PeakCapDb wins when both holds are enabled.
    /// </summary>
    public double[] PeakCapDb { get; init; } = Array.Empty<double>();
    public double[] MaxCapDb { get; init; } = Array.Empty<double>();
    /// <summary>
    /// dB floor that bars rise from; levels below it are drawn at the floor.
    /// </summary>
    public double AxisMinY { get; init; }
    public double AxisMaxY { get; init; }
    public bool PeakHoldEnabled { get; init; }
    public bool MaxHoldEnabled { get; init; }
    /// <summary>
    /// Dims bars to 48% opacity and suppresses the feedback label.
    /// </summary>
    public bool UnderlayMode { get; init; }
    /// <summary>
    /// Defaults to NaN, which keeps the feedback label hidden. The label shows only once a finite
    /// positive frequency, a finite level and non-blank text are all given.
    /// </summary>
    public double FeedbackPeakHz { get; init; } = double.NaN;
    public double FeedbackPeakDb { get; init; } = double.NaN;
    public string FeedbackPeakLabel { get; init; } = string.Empty;
}

/// <summary>Vertical bars in Canvas pixel space (no OxyPlot scatter).</summary>
public sealed class LiveRtaBarCanvasRenderer
{
    /// <summary>
    /// Bar i and cap i always belong to band i; both lists grow together in EnsurePool.
    /// </summary>
    private readonly List<Rectangle> _barPool = new();
    private readonly List<Rectangle> _capPool = new();
    private TextBlock? _feedbackPeakLabel;
    /// <summary>
    /// Band count handled by the previous Render, used to hide leftover bars when the count drops.
    /// </summary>
    private int _activeBars;

    private SolidColorBrush? _cachedFillBrush;
    private SolidColorBrush? _cachedCapBrush;
    private SolidColorBrush? _cachedLabelFgBrush;

    /// <summary>
    /// Removes every child of the canvas, including any not made here, and forgets the pools, the
    /// label and the brushes. The next Render recreates all of them and reads the theme bar colour
    /// again.
    /// </summary>
    public void Clear(Canvas canvas)
    {
        canvas.Children.Clear();
        _barPool.Clear();
        _capPool.Clear();
        _feedbackPeakLabel = null;
        _activeBars = 0;
        _cachedFillBrush = null;
        _cachedCapBrush = null;
        _cachedLabelFgBrush = null;
    }

    /// <summary>Updates Canvas bar rectangles. Returns wall time in ms.</summary>
    public double Render(PlotView plotView, Canvas canvas, LiveRtaBarCanvasFrame frame)
    {
        var sw = Stopwatch.StartNew();

        PlotModel? model = plotView.Model;
        // These early exits hide the existing bars and label but keep the pools and _activeBars,
        // so a later valid frame reuses them. They return 0 rather than an elapsed time.
        if (model is null
            || frame.LevelDb.Length == 0
            || frame.Bands.Length == 0
            || plotView.ActualWidth < 2
            || plotView.ActualHeight < 2)
        {
            HideBars();
            HideFeedbackPeakLabel();
            return 0;
        }

        // Takes the first horizontal log axis and the first left-positioned linear axis; without
        // both, nothing can be mapped to pixels.
        var xAxis = model.Axes
            .OfType<LogarithmicAxis>()
            .FirstOrDefault(a => a.IsHorizontal());
        var yAxis = model.Axes.OfType<LinearAxis>()
            .FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (xAxis is null || yAxis is null)
        {
            HideBars();
            HideFeedbackPeakLabel();
            return 0;
        }

        // Sizing the canvas to the plot view keeps axis Transform results, which are in plot-view
        // coordinates, aligned with canvas coordinates.
        EnsureCanvasSize(canvas, plotView);
        SolidColorBrush fill = ResolveFillBrush();
        SolidColorBrush capBrush = ResolveCapBrush();

        int bandCount = Math.Min(frame.LevelDb.Length, frame.Bands.Length);
        // New pool entries take the current brushes; existing ones keep the brushes they were
        // created with.
        EnsurePool(canvas, bandCount, fill, capBrush);

        double opacity = frame.UnderlayMode ? 0.48 : 1.0;
        double yFloor = frame.AxisMinY;
        // Bars grow up from the frame's AxisMinY, not from the y axis's own current minimum.
        double pyBottom = yAxis.Transform(yFloor);
        int active = 0;

        for (int i = 0; i < bandCount; i++)
        {
            double level = frame.LevelDb[i];
            Rectangle bar = _barPool[i];
            bar.Opacity = opacity;

            LiveRtaBarCanvasBandGeometry band = frame.Bands[i];
            (double fLo, double fHi) = ApplyBarGapInset(band.LowHz, band.HighHz);
            // A band that collapses or has a non-positive edge cannot be placed on a log axis, so
            // its bar and cap are hidden.
            if (!double.IsFinite(fLo) || !double.IsFinite(fHi) || fLo <= 0 || fHi <= fLo)
            {
                bar.Visibility = Visibility.Collapsed;
                _capPool[i].Visibility = Visibility.Collapsed;
                continue;
            }

            double pxLeft = xAxis.Transform(fLo, yFloor, yAxis).X;
            double pxRight = xAxis.Transform(fHi, yFloor, yAxis).X;
            if (!double.IsFinite(pxLeft) || !double.IsFinite(pxRight))
            {
                bar.Visibility = Visibility.Collapsed;
                _capPool[i].Visibility = Visibility.Collapsed;
                continue;
            }

            // Levels that are non-finite or below the floor are drawn at the floor rather than
            // skipped.
            double renderableTopDb = ResolveRenderableBarTopDb(level, yFloor);
            double pyTop = yAxis.Transform(renderableTopDb);
            if (!double.IsFinite(pyTop))
            {
                bar.Visibility = Visibility.Collapsed;
                _capPool[i].Visibility = Visibility.Collapsed;
                continue;
            }

            // A bar within a pixel of the floor is stretched to one pixel tall, so a quiet band
            // still shows as a thin line.
            if (Math.Abs(pyBottom - pyTop) < 1.0)
                pyTop = pyBottom - 1.0;

            // Min and Abs keep left, top, width and height valid even if an axis maps in reverse.
            double left = Math.Min(pxLeft, pxRight);
            double width = Math.Max(1.0, Math.Abs(pxRight - pxLeft));
            double top = Math.Min(pyTop, pyBottom);
            double height = Math.Max(1.0, Math.Abs(pyBottom - pyTop));

            bar.Visibility = Visibility.Visible;
            Canvas.SetLeft(bar, left);
            Canvas.SetTop(bar, top);
            bar.Width = width;
            bar.Height = height;

            Rectangle cap = _capPool[i];
            bool showCap = false;
            double capDb = renderableTopDb;
            // Peak hold is checked first, so max hold shows only when peak hold is off or has no
            // finite value for this band. A cap appears only when the hold exceeds the bar top by
            // more than 0.05 dB. For example, a bar at -40 dB with a hold at -39.9 dB shows a cap.
            if (frame.PeakHoldEnabled && frame.PeakCapDb.Length > i && double.IsFinite(frame.PeakCapDb[i]))
            {
                capDb = Math.Max(frame.PeakCapDb[i], renderableTopDb);
                showCap = capDb - renderableTopDb > 0.05;
            }
            else if (frame.MaxHoldEnabled && frame.MaxCapDb.Length > i && double.IsFinite(frame.MaxCapDb[i]))
            {
                capDb = Math.Max(frame.MaxCapDb[i], renderableTopDb);
                showCap = capDb - renderableTopDb > 0.05;
            }

            if (showCap)
            {
                double pyCap = yAxis.Transform(Math.Max(capDb, yFloor));
                if (double.IsFinite(pyCap))
                {
                    cap.Visibility = Visibility.Visible;
                    Canvas.SetLeft(cap, left);
                    // The 2-pixel cap is centred on the hold level and never sits lower than the
                    // bar's top.
                    Canvas.SetTop(cap, Math.Min(pyCap, top) - 1.0);
                    cap.Width = width;
                    cap.Height = 2.0;
                }
                else
                {
                    cap.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                cap.Visibility = Visibility.Collapsed;
            }

            active++;
        }

        // Bars left over from a frame with more bands are hidden, not removed.
        for (int i = bandCount; i < _activeBars; i++)
        {
            _barPool[i].Visibility = Visibility.Collapsed;
            _capPool[i].Visibility = Visibility.Collapsed;
        }

        // Counts every band handled this frame, including hidden ones, so HideBars covers all of
        // them next time.
        _activeBars = bandCount;
        UpdateFeedbackPeakLabel(canvas, xAxis, yAxis, frame);

        sw.Stop();
        return sw.Elapsed.TotalMilliseconds;
    }

    private void UpdateFeedbackPeakLabel(
        Canvas canvas,
        LogarithmicAxis xAxis,
        LinearAxis yAxis,
        LiveRtaBarCanvasFrame frame)
    {
        if (string.IsNullOrWhiteSpace(frame.FeedbackPeakLabel)
            || !double.IsFinite(frame.FeedbackPeakHz)
            || frame.FeedbackPeakHz <= 0
            || !double.IsFinite(frame.FeedbackPeakDb)
            || frame.UnderlayMode)
        {
            HideFeedbackPeakLabel();
            return;
        }

        EnsureFeedbackPeakLabel(canvas);
        TextBlock label = _feedbackPeakLabel!;
        label.Text = frame.FeedbackPeakLabel;
        label.Visibility = Visibility.Visible;

        // Anchors the label 1.5 dB above the peak. The label is centred horizontally on the peak
        // frequency, with its bottom edge at that point.
        double dataY = frame.FeedbackPeakDb + 1.5;
        ScreenPoint anchor = xAxis.Transform(frame.FeedbackPeakHz, dataY, yAxis);
        if (!double.IsFinite(anchor.X) || !double.IsFinite(anchor.Y))
        {
            HideFeedbackPeakLabel();
            return;
        }

        // Measuring with unbounded size fills DesiredSize for the new text immediately, before the
        // next layout pass, so the label can be centred in this same frame.
        label.Measure(new Size(
            double.PositiveInfinity,
            double.PositiveInfinity));
        double w = label.DesiredSize.Width;
        double h = label.DesiredSize.Height;
        Canvas.SetLeft(label, anchor.X - w * 0.5);
        Canvas.SetTop(label, anchor.Y - h);
    }

    private void EnsureFeedbackPeakLabel(Canvas canvas)
    {
        if (_feedbackPeakLabel is not null)
            return;

        _feedbackPeakLabel = new TextBlock
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 33,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = ResolveLabelFgBrush(),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            TextAlignment = System.Windows.TextAlignment.Center,
            IsHitTestVisible = false
        };
        // Canvas children added later draw on top, so bars created after the label exists cover
        // it.
        canvas.Children.Add(_feedbackPeakLabel);
    }

    private void HideFeedbackPeakLabel()
    {
        if (_feedbackPeakLabel is not null)
            _feedbackPeakLabel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Each missing band gets its bar and then its cap added to the canvas, so every cap draws
    /// above its own bar.
    /// </summary>
    private void EnsurePool(Canvas canvas, int bandCount, SolidColorBrush fill, SolidColorBrush capBrush)
    {
        while (_barPool.Count < bandCount)
        {
            var bar = new Rectangle
            {
                StrokeThickness = 0,
                IsHitTestVisible = false,
                Fill = fill
            };
            _barPool.Add(bar);
            canvas.Children.Add(bar);

            var cap = new Rectangle
            {
                Height = 2,
                StrokeThickness = 0,
                IsHitTestVisible = false,
                Fill = capBrush
            };
            _capPool.Add(cap);
            canvas.Children.Add(cap);
        }
    }

    /// <summary>
    /// Pool entries at or past _activeBars were already collapsed by an earlier Render, so only the
    /// active range needs hiding.
    /// </summary>
    private void HideBars()
    {
        for (int i = 0; i < _activeBars; i++)
        {
            _barPool[i].Visibility = Visibility.Collapsed;
            _capPool[i].Visibility = Visibility.Collapsed;
        }
    }

    private static void EnsureCanvasSize(Canvas canvas, PlotView plotView)
    {
        canvas.Width = plotView.ActualWidth;
        canvas.Height = plotView.ActualHeight;
    }

    private static double ResolveRenderableBarTopDb(double levelDb, double axisMin)
    {
        if (!double.IsFinite(levelDb))
            return axisMin;
        return Math.Max(levelDb, axisMin);
    }

    /// <summary>
    /// Trims 9% of the band width in Hz from each side, 18% in all: 891 to 1122 Hz becomes about
    /// 912 to 1101 Hz. The trim is in linear Hz, so on the log axis the gap is slightly wider on
    /// the low side.
    /// </summary>
    private static (double Lo, double Hi) ApplyBarGapInset(double fLo, double fHi)
    {
        const double barGapFraction = 0.18;
        double pad = (fHi - fLo) * barGapFraction * 0.5;
        fLo += pad;
        fHi -= pad;
        if (!(fHi > fLo))
            return (double.NaN, double.NaN);
        return (fLo, fHi);
    }

    private SolidColorBrush ResolveFillBrush()
        => _cachedFillBrush ??= FreezeBrush(ToBrush(GalbevelThemeManager.ChartPalette.TraceRtaBar));

    private SolidColorBrush ResolveCapBrush()
        => _cachedCapBrush ??= FreezeBrush(ToBrush(OxyColor.FromArgb(220, 255, 255, 255)));

    private SolidColorBrush ResolveLabelFgBrush()
        => _cachedLabelFgBrush ??= FreezeBrush(new SolidColorBrush(
            Color.FromArgb(255, 61, 255, 106)));

    /// <summary>
    /// A frozen brush cannot change afterwards, so one instance can be shared by every pooled
    /// rectangle.
    /// </summary>
    private static SolidColorBrush FreezeBrush(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }

    private static SolidColorBrush ToBrush(OxyColor color)
        => new(Color.FromArgb(color.A, color.R, color.G, color.B));
}
