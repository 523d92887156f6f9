/*
 * Loads a panel's markup and exposes CompactMode and EmbedInSidebar, two boolean dependency
 * properties that both default to false and have no change callback. No code here reads them, so
 * any effect they have comes from what binds to them.
 */
using System.Windows;
using System.Windows.Controls;

namespace MineLix.Views.SafeShell;

public partial class SubAlignPanel : UserControl
{
    public static readonly DependencyProperty CompactModeProperty = DependencyProperty.Register(
        nameof(CompactMode),
        typeof(bool),
        typeof(SubAlignPanel),
        new PropertyMetadata(false));

    public static readonly DependencyProperty EmbedInSidebarProperty = DependencyProperty.Register(
        nameof(EmbedInSidebar),
        typeof(bool),
        typeof(SubAlignPanel),
        new PropertyMetadata(false));

    public bool CompactMode
    {
        get => (bool)GetValue(CompactModeProperty);
        set => SetValue(CompactModeProperty, value);
    }

    public bool EmbedInSidebar
    {
        get => (bool)GetValue(EmbedInSidebarProperty);
        set => SetValue(EmbedInSidebarProperty, value);
    }

    public SubAlignPanel()
    {
        InitializeComponent();
    }
}
