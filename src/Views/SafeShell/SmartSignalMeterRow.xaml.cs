/*
 * Draws one channel row of a signal meter, where dependency properties carry the label, level,
 * texts and status flags. ApplyVisual repaints the fill brush, the fill opacity and the status
 * text colour. It runs on Loaded and whenever StatusText, StatusKind, MeterVisualKind, IsActive,
 * IsWarning or IsClip changes; LabelText, LevelNormalized, DbText and IsLarge register no callback
 * and never trigger a repaint. ResolveEffectiveVisualKind folds the clip and warning flags into
 * one visual kind, which picks both the fill colour and, through ResolveStatusBrush, the status
 * text brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MineLix.Models;

namespace MineLix.Views.SafeShell;

public partial class SmartSignalMeterRow : UserControl
{
    public static readonly DependencyProperty LabelTextProperty =
        DependencyProperty.Register(nameof(LabelText), typeof(string), typeof(SmartSignalMeterRow),
            new PropertyMetadata("CH"));

    public static readonly DependencyProperty LevelNormalizedProperty =
        DependencyProperty.Register(nameof(LevelNormalized), typeof(double), typeof(SmartSignalMeterRow),
            new PropertyMetadata(0.0));

    /// <summary>
    /// Changing StatusText repaints because the status text block's visibility depends on whether
    /// the text is blank.
    /// </summary>
    public static readonly DependencyProperty StatusTextProperty =
        DependencyProperty.Register(nameof(StatusText), typeof(string), typeof(SmartSignalMeterRow),
            new PropertyMetadata(string.Empty, OnVisualChanged));

    public static readonly DependencyProperty DbTextProperty =
        DependencyProperty.Register(nameof(DbText), typeof(string), typeof(SmartSignalMeterRow),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty StatusKindProperty =
        DependencyProperty.Register(nameof(StatusKind), typeof(OperatorStatusKind), typeof(SmartSignalMeterRow),
            new PropertyMetadata(OperatorStatusKind.Unknown, OnVisualChanged));

    /// <summary>Màu bar đã phân loại sẵn từ ViewModel (Clip/Hot/Good/Testing/…).</summary>
    public static readonly DependencyProperty MeterVisualKindProperty =
        DependencyProperty.Register(nameof(MeterVisualKind), typeof(OperatorSmartMeterVisualKind), typeof(SmartSignalMeterRow),
            new PropertyMetadata(OperatorSmartMeterVisualKind.Idle, OnVisualChanged));

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(SmartSignalMeterRow),
            new PropertyMetadata(true, OnVisualChanged));

    public static readonly DependencyProperty IsWarningProperty =
        DependencyProperty.Register(nameof(IsWarning), typeof(bool), typeof(SmartSignalMeterRow),
            new PropertyMetadata(false, OnVisualChanged));

    public static readonly DependencyProperty IsClipProperty =
        DependencyProperty.Register(nameof(IsClip), typeof(bool), typeof(SmartSignalMeterRow),
            new PropertyMetadata(false, OnVisualChanged));

    public static readonly DependencyProperty IsLargeProperty =
        DependencyProperty.Register(nameof(IsLarge), typeof(bool), typeof(SmartSignalMeterRow),
            new PropertyMetadata(false));

    public SmartSignalMeterRow()
    {
        InitializeComponent();
        // Property callbacks fire only on change, so this paints a row whose properties all keep
        // their defaults.
        Loaded += (_, _) => ApplyVisual();
    }

    public string LabelText
    {
        get => (string)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }

    public double LevelNormalized
    {
        get => (double)GetValue(LevelNormalizedProperty);
        set => SetValue(LevelNormalizedProperty, value);
    }

    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    public string DbText
    {
        get => (string)GetValue(DbTextProperty);
        set => SetValue(DbTextProperty, value);
    }

    public OperatorStatusKind StatusKind
    {
        get => (OperatorStatusKind)GetValue(StatusKindProperty);
        set => SetValue(StatusKindProperty, value);
    }

    public OperatorSmartMeterVisualKind MeterVisualKind
    {
        get => (OperatorSmartMeterVisualKind)GetValue(MeterVisualKindProperty);
        set => SetValue(MeterVisualKindProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public bool IsWarning
    {
        get => (bool)GetValue(IsWarningProperty);
        set => SetValue(IsWarningProperty, value);
    }

    public bool IsClip
    {
        get => (bool)GetValue(IsClipProperty);
        set => SetValue(IsClipProperty, value);
    }

    public bool IsLarge
    {
        get => (bool)GetValue(IsLargeProperty);
        set => SetValue(IsLargeProperty, value);
    }

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((SmartSignalMeterRow)d).ApplyVisual();
    }

    private void ApplyVisual()
    {
        // Callbacks can arrive before InitializeComponent has connected the named elements, so the
        // repaint is skipped until both exist.
        if (MeterFill is null || StatusTextBlock is null)
            return;

        // Good and Ready share one colour; any kind not listed, including the default Idle, falls
        // to the last, dimmest entry at 0.45 opacity.
        var effectiveVisual = ResolveEffectiveVisualKind();
        (Color color, double opacity) = effectiveVisual switch
        {
            OperatorSmartMeterVisualKind.Clip => (Color.FromRgb(0xFF, 0x45, 0x3A), 1.0),
            OperatorSmartMeterVisualKind.Hot => (Color.FromRgb(0xFF, 0x9F, 0x0A), 1.0),
            OperatorSmartMeterVisualKind.Good or OperatorSmartMeterVisualKind.Ready =>
                (Color.FromRgb(0x32, 0xD7, 0x4B), 1.0),
            OperatorSmartMeterVisualKind.Testing => (Color.FromRgb(0x38, 0xBD, 0xFF), 1.0),
            OperatorSmartMeterVisualKind.Low => (Color.FromRgb(0xFF, 0xD6, 0x0A), 0.95),
            OperatorSmartMeterVisualKind.Missing => (Color.FromRgb(0x5A, 0x66, 0x72), 0.65),
            _ => (Color.FromRgb(0x3A, 0x5A, 0x48), 0.45),
        };
        // An inactive row scales opacity rather than changing colour, for example Low 0.95 becomes
        // 0.5225 and the default 0.45 becomes 0.2475.
        if (!IsActive)
            opacity *= 0.55;

        MeterFill.Background = new SolidColorBrush(color);
        MeterFill.Opacity = opacity;
        StatusTextBlock.Foreground = ResolveStatusBrush(effectiveVisual);
        // A blank or whitespace status collapses the text block, so it takes no space in the row.
        StatusTextBlock.Visibility = string.IsNullOrWhiteSpace(StatusText)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    private OperatorSmartMeterVisualKind ResolveEffectiveVisualKind()
    {
        // Clip wins over everything, so IsClip true with MeterVisualKind Good still paints as
        // Clip.
        if (IsClip || MeterVisualKind == OperatorSmartMeterVisualKind.Clip)
            return OperatorSmartMeterVisualKind.Clip;
        // A warning only lifts Idle or Missing to Low; IsWarning with Hot or Good leaves the view
        // model's kind unchanged.
        if (IsWarning && MeterVisualKind is OperatorSmartMeterVisualKind.Idle or OperatorSmartMeterVisualKind.Missing)
            return OperatorSmartMeterVisualKind.Low;
        return MeterVisualKind;
    }

    private Brush ResolveStatusBrush(OperatorSmartMeterVisualKind visual)
    {
        // Themed colours are used only when the muted resource is a Brush; otherwise every kind
        // gets light gray. Each listed kind maps to a named theme brush, with a built-in brush
        // used when that resource is not a Brush, and Idle and unlisted kinds use the muted brush.
        if (FindResource("Safe.Brush.TextMuted") is Brush muted)
        {
            return visual switch
            {
                OperatorSmartMeterVisualKind.Clip => FindResource("Safe.Brush.WarningText") as Brush ?? Brushes.OrangeRed,
                OperatorSmartMeterVisualKind.Hot => FindResource("Safe.Brush.WarningText") as Brush ?? Brushes.Orange,
                OperatorSmartMeterVisualKind.Testing => FindResource("Safe.Brush.InfoText") as Brush ?? Brushes.DeepSkyBlue,
                OperatorSmartMeterVisualKind.Missing or OperatorSmartMeterVisualKind.Low =>
                    FindResource("Safe.Brush.WarningText") as Brush ?? Brushes.Gold,
                OperatorSmartMeterVisualKind.Good or OperatorSmartMeterVisualKind.Ready =>
                    FindResource("Safe.Brush.SuccessText") as Brush ?? Brushes.LimeGreen,
                _ => muted,
            };
        }
        return Brushes.LightGray;
    }
}
