/*
 * Icon control for a cable test mode. On load, and on any change to Mode, IsLarge or IsSelected,
 * it looks up the image resource again and resets its opacity and size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MineLix.Models;
using MineLix.Services.CableTest;

namespace MineLix.Views.SafeShell;

public partial class CableTestModeIcon : UserControl
{
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
        nameof(Mode),
        typeof(CableTestMode),
        typeof(CableTestModeIcon),
        new PropertyMetadata(CableTestMode.Xlr123, OnVisualChanged));

    public static readonly DependencyProperty IsLargeProperty = DependencyProperty.Register(
        nameof(IsLarge),
        typeof(bool),
        typeof(CableTestModeIcon),
        new PropertyMetadata(false, OnVisualChanged));

    public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
        nameof(IsSelected),
        typeof(bool),
        typeof(CableTestModeIcon),
        new PropertyMetadata(false, OnVisualChanged));

    public CableTestModeIcon()
    {
        InitializeComponent();
        // Also refreshes on Loaded, because change callbacks do not fire while the properties keep
        // their default values.
        Loaded += (_, _) => RefreshIcon();
    }

    public CableTestMode Mode
    {
        get => (CableTestMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public bool IsLarge
    {
        get => (bool)GetValue(IsLargeProperty);
        set => SetValue(IsLargeProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((CableTestModeIcon)d).RefreshIcon();
    }

    private void RefreshIcon()
    {
        var resourceKey = CableTestDisplayHelper.GetIconResourceKey(Mode, IsLarge);
        var source = FindIconSource(resourceKey);
        // If no image resource matches the key, the previous image stays instead of being cleared.
        if (source is not null)
        {
            IconImage.Source = source;
        }

        // Unselected icons are drawn at 62% opacity. Large icons are 88 by 88, and small ones are
        // 34 by 34.
        IconImage.Opacity = IsSelected ? 1.0 : 0.62;
        IconImage.Width = IsLarge ? 88 : 34;
        IconImage.Height = IsLarge ? 88 : 34;
    }

    private static ImageSource? FindIconSource(object key)
    {
        // Searches only the application's resources, not this control's. Returns null when there
        // is no application or the resource is not an ImageSource.
        return Application.Current?.TryFindResource(key) as ImageSource;
    }
}
