/*
 * Panel code-behind that loads its XAML and adds an IsCompact dependency property, default false.
 * No change callback is registered, so nothing in this code reacts to it.
 */
using System.Windows;
using System.Windows.Controls;

namespace MineLix.Views.SafeShell;

public partial class LiveLevelsPanel : UserControl
{
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(LiveLevelsPanel),
            new PropertyMetadata(false));

    public LiveLevelsPanel()
    {
        InitializeComponent();
    }

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }
}
