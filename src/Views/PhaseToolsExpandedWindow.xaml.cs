/*
 * Expanded window showing three Phase Tools charts whose PlotModels come from the MainViewModel in
 * DataContext. On Loaded it clears models and cursor controllers, then through the dispatcher
 * attaches the models and one cursor controller per chart. On Closing it disposes the controllers
 * before detaching the models, and models are only detached, never disposed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MineLix.Services.Ui;
using MineLix.ViewModels;

namespace MineLix.Views;

public partial class PhaseToolsExpandedWindow : Window
{
    private ChartPlotCursorController? _magCursor;
    private ChartPlotCursorController? _phaseCursor;
    private ChartPlotCursorController? _impulseCursor;

    public PhaseToolsExpandedWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        DisposeCursorControllers();
        DetachPlotModels();
    }
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Clearing first handles Loaded being raised more than once, so no stale model or
        // duplicate controller remains.
        DetachPlotModels();
        DisposeCursorControllers();
        // Deferred through the dispatcher at Render priority, so attachment runs after this Loaded
        // handler returns.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            AttachPlotModels();
            AttachCursorControllers();
        }), System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>Release interior hover handlers before OxyPlot PlotViews detach/reattach models.</summary>
    private void DisposeCursorControllers()
    {
        _magCursor?.Dispose();
        _phaseCursor?.Dispose();
        _impulseCursor?.Dispose();
        _magCursor = null;
        _phaseCursor = null;
        _impulseCursor = null;
    }

    private void AttachCursorControllers()
    {
        // The magnitude controller also receives the phase chart's model, so models must be
        // attached before controllers, as the order in OnLoaded does.
        _magCursor = ChartPlotCursorController.Attach(
            MagnitudePlotView,
            MagnitudePlotHost,
            ChartPlotCursorController.ChartKind.FrequencyMagnitude,
            PhasePlotView.Model);

        _phaseCursor = ChartPlotCursorController.Attach(
            PhasePlotView,
            PhasePlotHost,
            ChartPlotCursorController.ChartKind.FrequencyPhase,
            null);

        _impulseCursor = ChartPlotCursorController.Attach(
            ImpulsePlotView,
            ImpulsePlotHost,
            ChartPlotCursorController.ChartKind.ImpulseTime,
            null);
    }

    /// <remarks>
    /// Do not dispose PlotModels on Close/Unload — detach only.
    /// </remarks>
    private void DetachPlotModels()
    {
        MagnitudePlotView.Model = null;
        PhasePlotView.Model = null;
        ImpulsePlotView.Model = null;
    }

    private void AttachPlotModels()
    {
        // Without a MainViewModel the views stay empty, while the cursor controllers are still
        // attached.
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        MagnitudePlotView.Model = vm.PhaseToolsMagnitudePlotExpanded;
        PhasePlotView.Model = vm.PhaseToolsPhasePlotExpanded;
        ImpulsePlotView.Model = vm.PhaseToolsImpulsePlotExpanded;
    }

    /// <summary>Right-click a snapshot chip to open its context menu.</summary>
    private void SnapshotChip_OnPreviewMouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.ButtonBase button || button.ContextMenu is not { } menu)
        {
            return;
        }

        // Focus and placement target make the menu open at this chip; marking handled stops
        // further handling of this right-button release.
        button.Focus();
        menu.PlacementTarget = button;
        menu.IsOpen = true;
        e.Handled = true;
    }
}
