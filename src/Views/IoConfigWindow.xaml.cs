/*
 * Hosts the I/O configuration view. It builds its own resource dictionary with theme resources and
 * two channel-role display converters, then binds the given view model. Device-list selections and
 * the window's close event are passed on to that view model. On load, the window is shrunk and
 * moved to fit the screen work area.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MineLix.Models.Audio;
using MineLix.Services.Ui;
using MineLix.ViewModels;

namespace MineLix.Views;

public partial class IoConfigWindow : Window
{
    public IoConfigWindow(IoConfigViewModel viewModel)
    {
        SafeShellThemeResources.EnsureMergedIntoApplicationResources();
        var dict = new ResourceDictionary();
        IoConfigThemeResources.EnsureMergedInto(dict);
        dict["InputRoleDisplayConverter"] = new IoInputChannelRoleDisplayConverter();
        dict["OutputRoleDisplayConverter"] = new IoOutputChannelRoleDisplayConverter();
        // Resources are set before InitializeComponent so the XAML can find the converter keys
        // while it loads.
        Resources = dict;
        InitializeComponent();
        DataContext = viewModel;
    }

    private void IoConfigWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        var workArea = SystemParameters.WorkArea;
        // This leaves a 24-unit margin but never goes below the minimum size. For example, a
        // 1000-high work area gives at most 976.
        var maxHeight = Math.Max(MinHeight, workArea.Height - 24);
        var maxWidth = Math.Max(MinWidth, workArea.Width - 24);

        if (Height > maxHeight)
        {
            Height = maxHeight;
        }

        if (Width > maxWidth)
        {
            Width = maxWidth;
        }

        if (Left + Width > workArea.Right)
        {
            Left = Math.Max(workArea.Left, workArea.Right - Width);
        }

        if (Top + Height > workArea.Bottom)
        {
            Top = Math.Max(workArea.Top, workArea.Bottom - Height);
        }

        // These checks run last, so if the minimum size is larger than the work area, the top-left
        // corner stays visible.
        if (Left < workArea.Left)
        {
            Left = workArea.Left;
        }

        if (Top < workArea.Top)
        {
            Top = workArea.Top;
        }
    }

    private void DeviceList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not IoConfigViewModel vm)
            return;

        // A cleared selection or an item of another type runs no command.
        if (sender is ListView list && list.SelectedItem is AudioApiDeviceInfo device)
            vm.SelectDeviceCommand.Execute(device);
    }

    private void IoConfigWindow_OnClosed(object? sender, EventArgs e)
    {
        if (DataContext is IoConfigViewModel vm)
            vm.OnWindowClosed();
    }
}
