/*
 * A status label whose colours come from GalbevelToolsPillPalette for an OperatorStatusKind, with
 * an optional compact form that drops the border and padding. Only StatusKind and IsCompact
 * repaint. The constructor applies nothing, so until one of those two changes, the border and
 * label keep what the markup sets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.Views.SafeShell;

/// <summary>
/// Semantic status pill coloured by <see cref="OperatorStatusKind"/>.
/// </summary>
public partial class OperatorStatusPill : UserControl
{
    public static readonly DependencyProperty PillTextProperty =
        DependencyProperty.Register(nameof(PillText), typeof(string), typeof(OperatorStatusPill), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty StatusKindProperty =
        DependencyProperty.Register(nameof(StatusKind), typeof(OperatorStatusKind), typeof(OperatorStatusPill),
            new PropertyMetadata(OperatorStatusKind.Ready, OnVisualChanged));

    public static readonly DependencyProperty PillFontSizeProperty =
        DependencyProperty.Register(nameof(PillFontSize), typeof(double), typeof(OperatorStatusPill), new PropertyMetadata(10d));

    /// <summary>
    /// Collapsed chrome: no border or padding, only the coloured label.
    /// </summary>
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(OperatorStatusPill),
            new PropertyMetadata(false, OnVisualChanged));

    public OperatorStatusPill()
    {
        InitializeComponent();
    }

    public string PillText
    {
        get => (string)GetValue(PillTextProperty);
        set => SetValue(PillTextProperty, value);
    }

    public OperatorStatusKind StatusKind
    {
        get => (OperatorStatusKind)GetValue(StatusKindProperty);
        set => SetValue(StatusKindProperty, value);
    }

    public double PillFontSize
    {
        get => (double)GetValue(PillFontSizeProperty);
        set => SetValue(PillFontSizeProperty, value);
    }

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    /// <summary>
    /// The type check avoids a cast failure if the callback is ever reached with another object.
    /// </summary>
    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is OperatorStatusPill pill)
            pill.ApplyKind(pill.StatusKind);
    }

    /// <summary>
    /// The palette returns a (background, border, label) triple, and the label brush is applied in
    /// both modes.
    /// </summary>
    private void ApplyKind(OperatorStatusKind kind)
    {
        var (_, _, labelBrush) = GalbevelToolsPillPalette.Resolve(kind);
        PillLabel.Foreground = labelBrush;
        PillLabel.FontWeight = IsCompact ? FontWeights.Normal : FontWeights.Normal;

        // Compact mode clears the border chrome and returns before the palette background and
        // border are used.
        if (IsCompact)
        {
            PillBorder.Background = Brushes.Transparent;
            PillBorder.BorderBrush = Brushes.Transparent;
            PillBorder.BorderThickness = new Thickness(0);
            PillBorder.Padding = new Thickness(0);
            return;
        }

        // The palette is resolved again here; only the first two brushes are taken for the
        // bordered form.
        var (background, border, _) = GalbevelToolsPillPalette.Resolve(kind);
        PillBorder.Background = background;
        PillBorder.BorderBrush = border;
        PillBorder.BorderThickness = new Thickness(1);
        PillBorder.Padding = new Thickness(6, 2, 6, 2);
    }
}
