/*
 * Code-behind for the delay finder flyout: it loads the XAML, and its backdrop mouse-down handler
 * has an empty body.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MineLix.Views.SafeShell;

/// <summary>
/// 딜레이 찾기 플라이아웃.
/// </summary>
public partial class DelayFinderFlyout : UserControl
{
    public DelayFinderFlyout()
    {
        InitializeComponent();
    }

    private void Backdrop_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
    }
}
