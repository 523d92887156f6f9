/*
 * A single channel meter row exposed through dependency properties. IsHot, IsDim and ShowPeakClip
 * share one callback that recolours the LED face, the glow, the meter bar and the peak/clip marker
 * together. The same visual is also applied on Loaded, because callbacks that fire before the
 * named elements exist return early. Hot takes precedence over dim.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MineLix.Views.SafeShell;

/// <summary>
/// 채널 1줄: [라벨]〔레벨램프〕〔미터트랙〕 [상태텍스트]
///
///   ChannelLabel="CH1"  LevelNormalized=0~1
///   IsHot=강상  IsDim=있지만 약함  ShowPeakClip=피크/클립 표시  StatusLine=상태 텍스트
/// </summary>
public partial class LiveChannelMeterRow : UserControl
{
    public static readonly DependencyProperty ChannelLabelProperty =
        DependencyProperty.Register(nameof(ChannelLabel), typeof(string), typeof(LiveChannelMeterRow),
            new PropertyMetadata("CH"));

    /// <summary>
    /// No change callback is registered, so a level change does not touch lamp colours or the
    /// marker.
    /// </summary>
    public static readonly DependencyProperty LevelNormalizedProperty =
        DependencyProperty.Register(nameof(LevelNormalized), typeof(double), typeof(LiveChannelMeterRow),
            new PropertyMetadata(0.0));

    /// <summary>강상(적색 램프).</summary>
    public static readonly DependencyProperty IsHotProperty =
        DependencyProperty.Register(nameof(IsHot), typeof(bool), typeof(LiveChannelMeterRow),
            new PropertyMetadata(false, OnLampVisualChanged));

    /// <summary>약한 신호(흐린 램프).</summary>
    public static readonly DependencyProperty IsDimProperty =
        DependencyProperty.Register(nameof(IsDim), typeof(bool), typeof(LiveChannelMeterRow),
            new PropertyMetadata(false, OnLampVisualChanged));

    /// <summary>미터 끝에 피크/클립 표시.</summary>
    public static readonly DependencyProperty ShowPeakClipProperty =
        DependencyProperty.Register(nameof(ShowPeakClip), typeof(bool), typeof(LiveChannelMeterRow),
            new PropertyMetadata(false, OnLampVisualChanged));

    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public static readonly DependencyProperty StatusLineProperty =
        DependencyProperty.Register(nameof(StatusLine), typeof(string), typeof(LiveChannelMeterRow),
            new PropertyMetadata(string.Empty));

    public LiveChannelMeterRow()
    {
        InitializeComponent();
        // Reapplies the lamp visuals once the parts exist, covering property values that were set
        // while the callback was skipping.
        Loaded += (_, _) => ApplyLampVisual();
    }

    public string ChannelLabel
    {
        get => (string)GetValue(ChannelLabelProperty);
        set => SetValue(ChannelLabelProperty, value);
    }

    public double LevelNormalized
    {
        get => (double)GetValue(LevelNormalizedProperty);
        set => SetValue(LevelNormalizedProperty, value);
    }

    public bool IsHot
    {
        get => (bool)GetValue(IsHotProperty);
        set => SetValue(IsHotProperty, value);
    }

    public bool IsDim
    {
        get => (bool)GetValue(IsDimProperty);
        set => SetValue(IsDimProperty, value);
    }

    public bool ShowPeakClip
    {
        get => (bool)GetValue(ShowPeakClipProperty);
        set => SetValue(ShowPeakClipProperty, value);
    }

    public string StatusLine
    {
        get => (string)GetValue(StatusLineProperty);
        set => SetValue(StatusLineProperty, value);
    }

    private static void OnLampVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((LiveChannelMeterRow)d).ApplyLampVisual();
    }

    /// <summary>램프 색·LED 면·글로우·미터 바 색을 한 덩어리로 갱신.</summary>
    private void ApplyLampVisual()
    {
        // XAML 로드 전에 PropertyChanged가 먼저 도달할 수 있음
        if (LedFace is null || LedGlow is null || MeterFill is null || PeakClipBar is null)
            return;

        bool hot = IsHot;
        // When IsHot and IsDim are both true, the row is shown as hot: red lamp and full meter
        // opacity.
        bool dim = IsDim && !hot;
        // The resource key follows the state and is resolved through this element's resource
        // lookup chain.
        var face = (Brush)(FindResource(
            hot ? "LedRedFill" : dim ? "LedDimFill" : "LedGreenFill")
            ?? Brushes.LimeGreen);
        // The glow alpha is highest when hot and lowest when dim, so a dim lamp barely glows.
        var glowColor = hot
            ? Color.FromArgb(0x78, 0xFF, 0x46, 0x37)
            : dim
                ? Color.FromArgb(0x28, 0x78, 0x96, 0x82)
                : Color.FromArgb(0x64, 0x32, 0xDC, 0x4B);
        var meterBrush = hot
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x3A))
            : dim
                ? new SolidColorBrush(Color.FromRgb(0x3A, 0x5A, 0x48))
                : new SolidColorBrush(Color.FromRgb(0x32, 0xD7, 0x4B));

        LedFace.Fill = face;
        // A new glow brush and a new meter brush are created on each call.
        LedGlow.Fill = new SolidColorBrush(glowColor);
        MeterFill.Background = meterBrush;
        // Besides its darker colour, a dim meter bar is drawn at 45 percent opacity.
        MeterFill.Opacity = dim ? 0.45 : 1.0;

        // With ShowPeakClip the marker is fully opaque. When only IsHot is set, it shows at 0.55.
        // With neither, it is hidden.
        bool peak = ShowPeakClip || hot;
        if (peak)
        {
            PeakClipBar.Visibility = System.Windows.Visibility.Visible;
            PeakClipBar.Opacity = ShowPeakClip ? 1.0 : 0.55;
        }
        else
        {
            // Hidden rather than Collapsed keeps the marker's layout space, so the row does not
            // reflow when the marker toggles.
            PeakClipBar.Visibility = System.Windows.Visibility.Hidden;
            PeakClipBar.Opacity = 0;
        }
    }
}
