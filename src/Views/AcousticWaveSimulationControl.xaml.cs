/*
 * Turns the Profile array into a mirrored ribbon drawn over a log-frequency grid from 16 Hz to 16
 * kHz. Each value is smoothed, then placed as a pair of points above and below the vertical
 * middle, spaced evenly by index across the padded width. RedrawWave runs on Profile and size
 * changes. It rebuilds the ribbon, rim and grid geometries and re-places the tick labels. If the
 * host has no usable size yet, it re-queues itself on the dispatcher a limited number of times.
 * The fill and the three bloom paths share one closed geometry, and the bloom opacities follow
 * TailGlow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MineLix.Views;

/// <summary>
/// Frequency ribbon drawn over a log-frequency grid with a neon gradient fill and bloom layers.
/// </summary>
public partial class AcousticWaveSimulationControl : UserControl
{
    /// <summary>
    /// Ends of the log axis. A frequency maps to (log10 f − log10 16) / 3, since log10(16000/16) =
    /// 3, so 1000 Hz lands at log10(62.5)/3 ≈ 0.599 of the inner width.
    /// </summary>
    private const double MinFreqHz = 16.0;
    private const double MaxFreqHz = 16000.0;
    /// <summary>
    /// Limits how many dispatcher retries RedrawWave queues in a row while the panel is too small.
    /// </summary>
    private const int MaxDeferRedraws = 8;

    /// <summary>
    /// Parallel to MajorTickLabels, and it sizes _frequencyLabels, so all three must keep the same
    /// length and order.
    /// </summary>
    private static readonly double[] MajorTicksHz =
    {
        16, 31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000
    };

    private static readonly string[] MajorTickLabels =
    {
        "16", "31.5", "63", "125", "250", "500", "1k", "2k", "4k", "8k", "16k"
    };

    private readonly LinearGradientBrush _ribbonFillBrush;
    private readonly SolidColorBrush _bloomBlurBrush;
    private readonly SolidColorBrush _bloomHaloBrush;
    private readonly SolidColorBrush _bloomSheenBrush;
    private readonly SolidColorBrush _rimUpperBrush;
    private readonly SolidColorBrush _rimLowerBrush;

    private Storyboard _breathStory;
    private Storyboard _shimmerStory;
    /// <summary>
    /// Reset to zero after a successful layout and in ClearWave, so the retry limit applies only to
    /// consecutive deferrals.
    /// </summary>
    private int _deferRedrawAttempts;

    /// <summary>
    /// Reused point buffers, reallocated only when the profile length changes; _upper and _lower
    /// always have the same length.
    /// </summary>
    private Point[] _upper = Array.Empty<Point>();
    private Point[] _lower = Array.Empty<Point>();
    private double[] _smoothedProfile = Array.Empty<double>();
    private readonly TextBlock[] _frequencyLabels = new TextBlock[MajorTicksHz.Length];

    public AcousticWaveSimulationControl()
    {
        // Runs top to bottom relative to the ribbon's bounding box, so the colour ramp stretches
        // with the ribbon's current height.
        _ribbonFillBrush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.RelativeToBoundingBox,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        _ribbonFillBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0x5A, 0xF0, 0xFF), 0.0));
        _ribbonFillBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0xE8, 0x00, 0xB4, 0xF5), 0.42));
        _ribbonFillBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x90, 0x00, 0x58, 0xB0), 0.78));
        _ribbonFillBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x55, 0x00, 0x38, 0x78), 1.0));
        _ribbonFillBrush.Freeze();

        _bloomBlurBrush = new SolidColorBrush(Color.FromArgb(0x58, 0x00, 0xE8, 0xFF));
        _bloomBlurBrush.Freeze();
        _bloomHaloBrush = new SolidColorBrush(Color.FromArgb(0x32, 0x20, 0x90, 0xFF));
        _bloomHaloBrush.Freeze();
        _bloomSheenBrush = new SolidColorBrush(Color.FromArgb(0x44, 0x80, 0xFF, 0xFF));
        _bloomSheenBrush.Freeze();
        _rimUpperBrush = new SolidColorBrush(Color.FromArgb(0xDD, 0x9E, 0xFF, 0xFF));
        _rimUpperBrush.Freeze();
        _rimLowerBrush = new SolidColorBrush(Color.FromArgb(0x99, 0x40, 0xC8, 0xF5));
        _rimLowerBrush.Freeze();

        // Named parts such as PathRibbonFill exist only after this call, so brush assignment must
        // come after it.
        InitializeComponent();

        PathRibbonFill.Fill = _ribbonFillBrush;
        PathBloomBlur.Fill = _bloomBlurBrush;
        PathBloomHalo.Fill = _bloomHaloBrush;
        PathBloomSheen.Fill = _bloomSheenBrush;
        PathRimUpper.Stroke = _rimUpperBrush;
        PathRimLower.Stroke = _rimLowerBrush;
        EnsureFrequencyLabelVisuals();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Geometry is built in pixel coordinates, so every resize has to rebuild it.
        SizeChanged += (_, _) => RedrawWave();
    }

    /// <summary>
    /// A null or one-element profile makes RedrawWave clear all geometry and show the placeholder.
    /// </summary>
    public static readonly DependencyProperty ProfileProperty =
        DependencyProperty.Register(nameof(Profile), typeof(double[]), typeof(AcousticWaveSimulationControl),
            new PropertyMetadata(null, OnProfileChanged));

    /// <summary>
    /// Read through Math.Clamp in ApplyTailGlow, so values outside 0 to 1 act like the nearest
    /// bound.
    /// </summary>
    public static readonly DependencyProperty TailGlowProperty =
        DependencyProperty.Register(nameof(TailGlow), typeof(double), typeof(AcousticWaveSimulationControl),
            new PropertyMetadata(0.5, OnTailGlowChanged));

    public double[] Profile
    {
        get => (double[])GetValue(ProfileProperty);
        set => SetValue(ProfileProperty, value);
    }

    public double TailGlow
    {
        get => (double)GetValue(TailGlowProperty);
        set => SetValue(TailGlowProperty, value);
    }

    private static void OnProfileChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AcousticWaveSimulationControl c)
            c.RedrawWave();
    }

    private static void OnTailGlowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AcousticWaveSimulationControl c)
            c.ApplyTailGlow();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _breathStory = Resources["AcousticRibbonBreath"] as Storyboard;
        _shimmerStory = Resources["AcousticRibbonShimmer"] as Storyboard;
        // Begun as controllable so the Stop call in OnUnloaded can halt it.
        _shimmerStory?.Begin(this, true);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _shimmerStory?.Stop();
    }

    private void ApplyTailGlow()
    {
        // Linear maps from the clamped value. At the default 0.5, blur is 0.37, halo 0.21 and
        // sheen 0.25.
        var t = Math.Clamp(TailGlow, 0.0, 1.0);
        PathBloomBlur.Opacity = 0.2 + 0.34 * t;
        PathBloomHalo.Opacity = 0.1 + 0.22 * t;
        PathBloomSheen.Opacity = 0.16 + 0.18 * t;
    }

    private void RedrawWave()
    {
        var profile = Profile;
        // A single value cannot form a segment, and the x spacing below divides by n − 1.
        if (profile == null || profile.Length < 2)
        {
            ClearWave();
            return;
        }

        // Falls back to this control's size minus 4 when the host has not been measured yet, with
        // 8 as the floor.
        var wPanel = WaveHost.ActualWidth >= 8 ? WaveHost.ActualWidth : Math.Max(8, ActualWidth - 4);
        var hPanel = WaveHost.ActualHeight >= 8 ? WaveHost.ActualHeight : Math.Max(8, ActualHeight - 4);
        if (wPanel < 8 || hPanel < 8)
        {
            if (_deferRedrawAttempts < MaxDeferRedraws)
            {
                _deferRedrawAttempts++;
                // Loaded priority runs the retry after the pending layout pass, when ActualWidth
                // may be valid.
                Dispatcher.BeginInvoke(new Action(RedrawWave), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            return;
        }

        _deferRedrawAttempts = 0;
        PlaceholderText.Visibility = Visibility.Collapsed;

        var n = profile.Length;
        if (_upper.Length != n)
        {
            _upper = new Point[n];
            _lower = new Point[n];
        }

        if (_smoothedProfile.Length != n)
            _smoothedProfile = new double[n];
        SmoothProfileForDisplay(profile, _smoothedProfile);

        var yMid = hPanel * 0.5;
        // A smoothed value of 1 reaches 48% of the height, capped at 78 px. A 100 px panel gives
        // 48, and a 200 px panel gives 78. Values are not clamped, so larger ones extend further.
        var maxAmp = Math.Min(hPanel * 0.48, 78.0);
        var padX = 10.0;
        var innerW = Math.Max(1.0, wPanel - 2 * padX);

        for (var i = 0; i < n; i++)
        {
            // Evenly spaced by index, not by frequency: i = 0 sits at padX and i = n − 1 at padX +
            // innerW.
            var x = padX + innerW * (i / (double)(n - 1));
            var amp = _smoothedProfile[i] * maxAmp;
            _upper[i] = new Point(x, yMid - amp);
            _lower[i] = new Point(x, yMid + amp);
        }

        // Frozen geometries, so the one closed instance can be assigned to four paths below.
        var closed = BuildClosedRibbonGeometry(_upper, _lower, n);
        var upperOpen = BuildOpenPolylineGeometry(_upper, n);
        var lowerOpen = BuildOpenPolylineGeometry(_lower, n);

        var axisMinor = BuildGridGeometry(wPanel, hPanel, padX, major: false);
        var axisMajor = BuildGridGeometry(wPanel, hPanel, padX, major: true);
        PathGridMinor.Data = axisMinor;
        PathGridMajor.Data = axisMajor;
        LayoutFrequencyLabels(wPanel, hPanel, padX);

        PathBloomBlur.Data = closed;
        PathBloomHalo.Data = closed;
        PathBloomSheen.Data = closed;
        PathRibbonFill.Data = closed;
        PathRimUpper.Data = upperOpen;
        PathRimLower.Data = lowerOpen;

        // Reapplied so the bloom opacities stay current with each redraw.
        ApplyTailGlow();
    }

    private void ClearWave()
    {
        _deferRedrawAttempts = 0;
        PlaceholderText.Visibility = Visibility.Visible;
        var empty = Geometry.Empty;
        PathGridMinor.Data = empty;
        PathGridMajor.Data = empty;
        // Labels are hidden rather than removed, so LayoutFrequencyLabels can show them again on
        // the next redraw.
        foreach (var label in _frequencyLabels)
        {
            if (label != null)
                label.Visibility = Visibility.Collapsed;
        }
        PathBloomBlur.Data = empty;
        PathBloomHalo.Data = empty;
        PathBloomSheen.Data = empty;
        PathRibbonFill.Data = empty;
        PathRimUpper.Data = empty;
        PathRimLower.Data = empty;
    }

    /// <summary>
    /// Light 3-point kernel so bin-to-bin loudness reads as smooth hills instead of spikes.
    /// </summary>
    private static void SmoothProfileForDisplay(System.Collections.Generic.IReadOnlyList<double> src, double[] dst)
    {
        // dst must be at least as long as src. The weights sum to 1, so a flat input stays flat.
        // Endpoints use 0.7/0.3 because they have only one neighbour. For example, [0, 1, 0]
        // becomes [0.3, 0.5, 0.3].
        var n = src.Count;
        if (n == 0)
            return;
        if (n == 1)
        {
            dst[0] = src[0];
            return;
        }

        dst[0] = 0.7 * src[0] + 0.3 * src[1];
        for (var i = 1; i < n - 1; i++)
            dst[i] = 0.25 * src[i - 1] + 0.50 * src[i] + 0.25 * src[i + 1];
        dst[n - 1] = 0.7 * src[n - 1] + 0.3 * src[n - 2];
    }

    private static Geometry BuildGridGeometry(double width, double height, double pad, bool major)
    {
        var geo = new StreamGeometry();
        var innerW = Math.Max(1.0, width - 2 * pad);
        var logMin = Math.Log10(MinFreqHz);
        var logMax = Math.Log10(MaxFreqHz);

        // Same values as MajorTicksHz, so grid lines and labels line up on the same x positions.
        ReadOnlySpan<double> majorTicks = [
            MinFreqHz, 31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, MaxFreqHz
        ];
        ReadOnlySpan<double> minorTicks = [
            20, 25, 40, 50, 80, 100, 160, 200, 315, 400, 630, 800, 1250, 1600, 2500, 3150, 5000, 6300, 10000, 12500
        ];
        var ticks = major ? majorTicks : minorTicks;
        // Number of horizontal bands. Lines are drawn at i = 1 to horizontal − 1, which gives 3
        // lines at quarters for major and 9 at tenths for minor.
        var horizontal = major ? 4 : 10;

        using (var ctx = geo.Open())
        {
            // Frequency-space vertical guides.
            for (var i = 0; i < ticks.Length; i++)
            {
                var frac = (Math.Log10(ticks[i]) - logMin) / (logMax - logMin);
                var x = pad + innerW * frac;
                // Each guide is its own unfilled, open figure, so separate lines never join into
                // one stroke.
                ctx.BeginFigure(new Point(x, 0), false, false);
                ctx.LineTo(new Point(x, height), true, false);
            }

            // Horizontal read lines for loudness.
            for (var i = 1; i < horizontal; i++)
            {
                var y = height * i / horizontal;
                ctx.BeginFigure(new Point(pad, y), false, false);
                ctx.LineTo(new Point(width - pad, y), true, false);
            }
        }

        geo.Freeze();
        return geo;
    }

    private void EnsureFrequencyLabelVisuals()
    {
        // Guards against adding a second set of labels if this runs again.
        if (FrequencyLabelsLayer.Children.Count > 0)
            return;
        for (var i = 0; i < _frequencyLabels.Length; i++)
        {
            var label = new TextBlock
            {
                Text = MajorTickLabels[i],
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromArgb(0x8E, 0xB0, 0xC0, 0xE0)),
                Visibility = Visibility.Collapsed
            };
            _frequencyLabels[i] = label;
            FrequencyLabelsLayer.Children.Add(label);
        }
    }

    private void LayoutFrequencyLabels(double width, double height, double pad)
    {
        var innerW = Math.Max(1.0, width - 2 * pad);
        var logMin = Math.Log10(MinFreqHz);
        var logMax = Math.Log10(MaxFreqHz);
        // Labels sit 13 px above the bottom edge, and never above the top on very short panels.
        var bottom = Math.Max(0.0, height - 13.0);
        var compact = width < 300;

        for (var i = 0; i < MajorTicksHz.Length; i++)
        {
            var label = _frequencyLabels[i];
            if (label == null)
                continue;
            // In compact mode, odd indices are hidden: 31.5, 125, 500, 2k and 8k.
            if (compact && (i % 2 == 1))
            {
                label.Visibility = Visibility.Collapsed;
                continue;
            }

            var frac = (Math.Log10(MajorTicksHz[i]) - logMin) / (logMax - logMin);
            var x = pad + innerW * frac;
            // Rough text width used for centring. "31.5" counts as 24 wide, so its left edge is x
            // − 12. Clamping at 0 keeps "16" from starting off-canvas.
            var labelWidth = label.Text.Length <= 2 ? 12 : label.Text.Length == 3 ? 18 : 24;
            Canvas.SetLeft(label, Math.Max(0, x - labelWidth * 0.5));
            Canvas.SetTop(label, bottom);
            label.Visibility = Visibility.Visible;
        }
    }

    private static Geometry BuildClosedRibbonGeometry(Point[] upper, Point[] lower, int n)
    {
        var geo = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (var ctx = geo.Open())
        {
            // One figure runs along the upper edge left to right, then back along the lower edge
            // right to left. Because the edges mirror around yMid, the outline does not cross
            // itself.
            ctx.BeginFigure(upper[0], isFilled: true, isClosed: false);
            for (var i = 1; i < n; i++)
                ctx.LineTo(upper[i], true, false);
            for (var i = n - 1; i >= 0; i--)
                ctx.LineTo(lower[i], true, false);
            // The figure is opened with isClosed false, so this explicit segment closes the
            // outline back to the first point.
            ctx.LineTo(upper[0], true, false);
        }
        geo.Freeze();
        return geo;
    }

    private static Geometry BuildOpenPolylineGeometry(Point[] pts, int n)
    {
        // A polyline needs at least two points to draw a segment.
        if (n < 2)
            return Geometry.Empty;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(pts[0], isFilled: false, isClosed: false);
            for (var i = 1; i < n; i++)
                ctx.LineTo(pts[i], true, false);
        }
        geo.Freeze();
        return geo;
    }
}
