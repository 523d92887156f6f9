/*
 * A label-and-pill row whose four dependency properties only hold values. No change callbacks are
 * registered, so nothing in this class reacts when they change. StatusKind defaults to Ready, and
 * PillFontSize defaults to 10.
 */
using System.Windows;
using System.Windows.Controls;
using MineLix.Models;

namespace MineLix.Views.SafeShell;

/// <summary>
/// Semantic line: label plus status pill.
/// </summary>
public partial class OperatorStatusPillRow : UserControl
{
    /// <summary>
    /// Label and PillText both default to an empty string, not null.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(OperatorStatusPillRow), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty PillTextProperty =
        DependencyProperty.Register(nameof(PillText), typeof(string), typeof(OperatorStatusPillRow), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Registered without a change callback, unlike OperatorStatusPill, so setting it here runs no
    /// colour logic in this class.
    /// </summary>
    public static readonly DependencyProperty StatusKindProperty =
        DependencyProperty.Register(nameof(StatusKind), typeof(OperatorStatusKind), typeof(OperatorStatusPillRow),
            new PropertyMetadata(OperatorStatusKind.Ready));

    public static readonly DependencyProperty PillFontSizeProperty =
        DependencyProperty.Register(nameof(PillFontSize), typeof(double), typeof(OperatorStatusPillRow), new PropertyMetadata(10d));

    public OperatorStatusPillRow()
    {
        InitializeComponent();
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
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
}
