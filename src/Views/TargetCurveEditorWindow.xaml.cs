using System;
using System.Windows;
using OxyPlot.Wpf;
using MineLix.ViewModels;

namespace MineLix.Views;

public partial class TargetCurveEditorWindow : Window
{
    public TargetCurveEditorWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is TargetCurveEditorViewModel viewModel)
        {
            // Attach on load and detach on close pair up so the view model is only bound to a live
            // plot.
            viewModel.AttachPlotView(PlotHost);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        if (DataContext is TargetCurveEditorViewModel viewModel)
        {
            viewModel.DetachPlotView();
        }
    }

    private void ApplyAndClose_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult is set only when the view model accepts; setting it closes the modal
        // window, otherwise the window stays open.
        if (DataContext is TargetCurveEditorViewModel viewModel && viewModel.ApplyAndClose())
        {
            DialogResult = true;
        }
    }

    private void PointsGrid_OnCellEditEnding(object? sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
    {
        if (DataContext is TargetCurveEditorViewModel viewModel)
        {
            // This event fires before the cell value is committed (and also when an edit is
            // cancelled), so the re-sort and redraw are queued to run after the commit.
            Dispatcher.InvokeAsync(viewModel.NotifyPointEditedFromGrid, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
