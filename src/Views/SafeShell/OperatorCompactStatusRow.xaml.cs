/*
 * A compact meter row that recolours its MeterFill element from a meter state and a clip flag. It
 * exposes five dependency properties, and three of them (LevelNormalized, MeterVisualKind, IsClip)
 * call ApplyVisual when they change. ApplyVisual also runs on Loaded, so values set before the
 * template parts exist are painted once the control is ready.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MineLix.Models;

namespace MineLix.Views.SafeShell;

public partial class OperatorCompactStatusRow : UserControl
{
    public static readonly DependencyProperty ChannelLabelProperty =
        DependencyProperty.Register(nameof(ChannelLabel), typeof(string), typeof(OperatorCompactStatusRow),
            new PropertyMetadata("CH"));

    public static readonly DependencyProperty LevelNormalizedProperty =
        DependencyProperty.Register(nameof(LevelNormalized), typeof(double), typeof(OperatorCompactStatusRow),
            new PropertyMetadata(0d, OnVisualChanged));

    public static readonly DependencyProperty LevelDbTextProperty =
        DependencyProperty.Register(nameof(LevelDbText), typeof(string), typeof(OperatorCompactStatusRow),
            new PropertyMetadata("—"));

    /// <summary>
    /// The default is Idle, and PropertyMetadata defaults never fire the change callback, so the
    /// Loaded handler gives the first paint for an unset kind.
    /// </summary>
    public static readonly DependencyProperty MeterVisualKindProperty =
        DependencyProperty.Register(nameof(MeterVisualKind), typeof(OperatorSmartMeterVisualKind),
            typeof(OperatorCompactStatusRow), new PropertyMetadata(OperatorSmartMeterVisualKind.Idle, OnVisualChanged));

    public static readonly DependencyProperty IsClipProperty =
        DependencyProperty.Register(nameof(IsClip), typeof(bool), typeof(OperatorCompactStatusRow),
            new PropertyMetadata(false, OnVisualChanged));

    /// <summary>
    /// The Loaded handler repaints with the current values; any earlier callback may have returned
    /// early at the MeterFill guard.
    /// </summary>
    public OperatorCompactStatusRow()
    {
        InitializeComponent();
        Loaded += (_, _) => ApplyVisual();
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

    public string LevelDbText
    {
        get => (string)GetValue(LevelDbTextProperty);
        set => SetValue(LevelDbTextProperty, value);
    }

    public OperatorSmartMeterVisualKind MeterVisualKind
    {
        get => (OperatorSmartMeterVisualKind)GetValue(MeterVisualKindProperty);
        set => SetValue(MeterVisualKindProperty, value);
    }

    public bool IsClip
    {
        get => (bool)GetValue(IsClipProperty);
        set => SetValue(IsClipProperty, value);
    }

    /// <summary>
    /// Shared by all three visual properties, so a change to any of them repaints from the full
    /// current state.
    /// </summary>
    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((OperatorCompactStatusRow)d).ApplyVisual();
    }

    private void ApplyVisual()
    {
        // Change callbacks can fire before the named MeterFill element is connected; this early
        // return is covered by the Loaded repaint.
        if (MeterFill is null)
            return;

        // IsClip overrides the kind. For example, MeterVisualKind Idle with IsClip true paints the
        // Clip colour at opacity 0.95, not 0.45.
        var kind = IsClip ? OperatorSmartMeterVisualKind.Clip : MeterVisualKind;
        // Good and Ready share one colour, and Idle and any unlisted kind fall through to the
        // default arm.
        var fill = kind switch
        {
            OperatorSmartMeterVisualKind.Clip => Color.FromRgb(0xFF, 0x45, 0x3A),
            OperatorSmartMeterVisualKind.Hot => Color.FromRgb(0xFF, 0x9F, 0x0A),
            OperatorSmartMeterVisualKind.Good or OperatorSmartMeterVisualKind.Ready => Color.FromRgb(0x32, 0xD7, 0x4B),
            OperatorSmartMeterVisualKind.Low => Color.FromRgb(0xFF, 0xD6, 0x0A),
            OperatorSmartMeterVisualKind.Missing => Color.FromRgb(0x5A, 0x66, 0x72),
            _ => Color.FromRgb(0x3A, 0x5A, 0x48)
        };

        // A new brush is built on each call rather than changing a shared one.
        MeterFill.Background = new SolidColorBrush(fill);
        MeterFill.Opacity = kind == OperatorSmartMeterVisualKind.Idle ? 0.45 : 0.95;
    }
}
