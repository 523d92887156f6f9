/*
 * A label, value and status-kind row held in dependency properties, with no change callbacks.
 * StatusKind defaults to Unknown, while OperatorStatusPillRow defaults to Ready.
 */
using System.Windows;
using System.Windows.Controls;
using MineLix.Models;

namespace MineLix.Views.SafeShell;

public partial class OperatorStatusRow : UserControl
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(OperatorStatusRow), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Value is plain text with an empty-string default, and no formatting is applied here.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(OperatorStatusRow), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty StatusKindProperty =
        DependencyProperty.Register(nameof(StatusKind), typeof(OperatorStatusKind), typeof(OperatorStatusRow),
            new PropertyMetadata(OperatorStatusKind.Unknown));

    public OperatorStatusRow()
    {
        InitializeComponent();
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public OperatorStatusKind StatusKind
    {
        get => (OperatorStatusKind)GetValue(StatusKindProperty);
        set => SetValue(StatusKindProperty, value);
    }
}
