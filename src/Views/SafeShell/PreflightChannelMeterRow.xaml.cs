/*
 * Renders one channel's preflight meter row as bindable dependency properties: label, normalized
 * level, meter state and two text lines. The meter fill's color and opacity are set in code from
 * MeterState. MeterState is the only property with a change callback, so ApplyMeterVisual runs
 * when it changes and once on Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MineLix.Models.AutoEq;

namespace MineLix.Views.SafeShell;

public partial class PreflightChannelMeterRow : UserControl
{
    /// <summary>
    /// The label reads "LEVEL" until a value is set.
    /// </summary>
    public static readonly DependencyProperty ChannelLabelProperty = DependencyProperty.Register(
        nameof(ChannelLabel),
        typeof(string),
        typeof(PreflightChannelMeterRow),
        new PropertyMetadata("LEVEL"));

    /// <summary>
    /// No callback or coercion, so any range for the level is not enforced here.
    /// </summary>
    public static readonly DependencyProperty LevelNormalizedProperty = DependencyProperty.Register(
        nameof(LevelNormalized),
        typeof(double),
        typeof(PreflightChannelMeterRow),
        new PropertyMetadata(0d));

    /// <summary>
    /// Defaults to NotTested and recolors the fill whenever the value changes.
    /// </summary>
    public static readonly DependencyProperty MeterStateProperty = DependencyProperty.Register(
        nameof(MeterState),
        typeof(AutoEqSignalPreflightMeterState),
        typeof(PreflightChannelMeterRow),
        new PropertyMetadata(AutoEqSignalPreflightMeterState.NotTested, OnMeterVisualChanged));

    public static readonly DependencyProperty DetailLineProperty = DependencyProperty.Register(
        nameof(DetailLine),
        typeof(string),
        typeof(PreflightChannelMeterRow),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty OkRangeLineProperty = DependencyProperty.Register(
        nameof(OkRangeLine),
        typeof(string),
        typeof(PreflightChannelMeterRow),
        new PropertyMetadata(string.Empty));

    public PreflightChannelMeterRow()
    {
        InitializeComponent();
        // The change callback never fires for the default NotTested, so Loaded applies that
        // initial look.
        Loaded += (_, _) => ApplyMeterVisual();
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

    public AutoEqSignalPreflightMeterState MeterState
    {
        get => (AutoEqSignalPreflightMeterState)GetValue(MeterStateProperty);
        set => SetValue(MeterStateProperty, value);
    }

    public string DetailLine
    {
        get => (string)GetValue(DetailLineProperty);
        set => SetValue(DetailLineProperty, value);
    }

    public string OkRangeLine
    {
        get => (string)GetValue(OkRangeLineProperty);
        set => SetValue(OkRangeLineProperty, value);
    }

    private static void OnMeterVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((PreflightChannelMeterRow)d).ApplyMeterVisual();
    }

    private void ApplyMeterVisual()
    {
        // Skips styling when the named fill element is not yet assigned.
        if (MeterFill == null)
        {
            return;
        }

        // Ok, Low and Fail each get their own color; NotTested and any other value fall to the
        // default.
        Color color = MeterState switch
        {
            AutoEqSignalPreflightMeterState.Ok => Color.FromRgb(0x32, 0xD7, 0x4B),
            AutoEqSignalPreflightMeterState.Low => Color.FromRgb(0xFF, 0xD6, 0x0A),
            AutoEqSignalPreflightMeterState.Fail => Color.FromRgb(0xFF, 0x45, 0x3A),
            _ => Color.FromRgb(0x5A, 0x66, 0x72)
        };

        MeterFill.Background = new SolidColorBrush(color);
        // NotTested is drawn at 0.55 opacity, and every tested state at full opacity.
        MeterFill.Opacity = MeterState == AutoEqSignalPreflightMeterState.NotTested ? 0.55 : 1.0;
    }
}
