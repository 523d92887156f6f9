using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using OxyPlot.Wpf;
using MineLix.Models;
using MineLix.Services.Ui;
using MineLix.ViewModels;

namespace MineLix.Views;

/// <summary>
/// Main window: the job menu, the charts and the snapshot list over one <see cref="MainViewModel"/>.
/// The view model is built by <see cref="EnsureViewModelForStartupAsync"/> while the splash shows.
/// </summary>
public partial class MainWindow : Window
{
    // Confirmed: the exit dialog was answered Save or Discard. Ready: the shutdown steps are done,
    // so the next Closing goes through.
    private bool _exitConfirmed;
    private bool _exitReady;
    private bool _closed;

    public MainWindow()
    {
        InitializeComponent();
        PlaceViews();
        KeyDown += OnKeyDown;
        Closing += OnClosing;
        Closed += OnClosed;
    }

    /// <summary>
    /// Builds the view model once and makes it the DataContext; later calls return the same one.
    /// </summary>
    public async Task<MainViewModel> EnsureViewModelForStartupAsync()
    {
        if (DataContext is MainViewModel existing)
            return existing;

        // One yield lets the splash paint its current stage before the long constructor runs.
        await Dispatcher.Yield(DispatcherPriority.Background);
        if (DataContext is MainViewModel builtMeanwhile)
            return builtMeanwhile;

        // The parameterless constructor takes the engine of the stored backend setting.
        var vm = new MainViewModel();
        DataContext = vm;
        // Render mode and bitmap scaling of this window, and the effects of its bound subtree.
        vm.ApplyPerformanceVisualTreeAfterWindowReady();
        return vm;
    }

    /// <summary>
    /// Window-level part of the UI performance options: the render mode of this window and the
    /// bitmap scaling of its images (spectrogram, waterfall, chart images).
    /// </summary>
    public void ApplyWindowPerformanceEffects(UiPerformanceOptions options)
    {
        if (PresentationSource.FromVisual(this) is HwndSource { CompositionTarget: { } target })
            target.RenderMode = options.ForceSoftwareRendering ? RenderMode.SoftwareOnly : RenderMode.Default;

        RenderOptions.SetBitmapScalingMode(
            this,
            options.Mode == UiPerformanceMode.Lite ? BitmapScalingMode.LowQuality : BitmapScalingMode.HighQuality);
    }

    /// <summary>
    /// Views of this assembly cannot be named in the .xaml; they are placed here and inherit the
    /// DataContext. The analysis view's two plots take the view model's magnitude and phase models.
    /// </summary>
    private void PlaceViews()
    {
        var analysis = new AnalysisPlotView();
        analysis.Plot.SetBinding(PlotView.ModelProperty, new Binding(nameof(MainViewModel.AnalysisPlot)));
        analysis.PhasePlot.SetBinding(PlotView.ModelProperty, new Binding(nameof(MainViewModel.AnalysisPhasePlot)));
        analysis.SetBinding(AnalysisPlotView.ManualEqEditorProperty, new Binding(nameof(MainViewModel.ManualEq)));
        MeasurementChartsCaptureRoot.Content = analysis;
        // The sweep polarity card beside the chart; it shows itself in the operator layout.
        ChartRightSidebarHost.Content = new SafeShell.ChartRightSidebarPanel();

        PhaseToolsHost.Content = new PhaseToolsView();
        SpectrogramHost.Content = new SpectrogramView();
        WaterfallHost.Content = new WaterfallDecayView();
        OperatorSidebarHost.Content = new SafeShell.OperatorLeftSidebar();
        ((SafeShell.OperatorLeftSidebar)OperatorSidebarHost.Content).SubAlignHost.Content =
            new SafeShell.SubAlignPanel { EmbedInSidebar = true };

        // Result cards of the phase match and the full/sub phase align float over the workspace;
        // each shows itself when its result is published.
        MeasurementWorkspaceRoot.Children.Add(new SafeShell.PhaseMatchResultOverlay());
        MeasurementWorkspaceRoot.Children.Add(new SafeShell.FullSubPhaseAlignResultOverlay());

        // Audio setup (backend, devices, rate), the Delay Finder and the audio I/O alert open over
        // the workspace when their view-model flag is set (Fix I/O, Settings, Delay finder, a lost device).
        MeasurementWorkspaceRoot.Children.Add(new SafeShell.AdvancedSetupFlyout());
        MeasurementWorkspaceRoot.Children.Add(new SafeShell.DelayFinderFlyout());
        MeasurementWorkspaceRoot.Children.Add(new SafeShell.AudioIoAlertOverlay());
        // The Smart FIR guide opens over the workspace when IsOperatorSmartFirGuideOpen is set.
        MeasurementWorkspaceRoot.Children.Add(new SafeShell.SmartFirGuideFlyout());

        // The operator inspector (region, delay, fine phase, FIR, export) stands at the workspace's
        // right edge while ShowOperatorInspectorPanel is set (Measure → Operator → Inspector).
        var inspector = new SafeShell.OperatorInspectorPanel { HorizontalAlignment = HorizontalAlignment.Right };
        inspector.SetResourceReference(BackgroundProperty, "Safe.Brush.Panel");
        inspector.SetBinding(WidthProperty, new Binding(nameof(MainViewModel.InspectorPanelWidth)));
        inspector.SetBinding(VisibilityProperty, new Binding(nameof(MainViewModel.ShowOperatorInspectorPanel))
        {
            Converter = new System.Windows.Controls.BooleanToVisibilityConverter(),
        });
        MeasurementWorkspaceRoot.Children.Add(inspector);
    }

    private void OnExitClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The keys the view model's texts name: G measure/stop (a pending or running sweep is
    /// cancelled), Q live RTA, V fresh RTA/TF average, C coherence, Space/F8 snapshot, Del delete
    /// the selected snapshot, Esc close/stop the cable test, ←/→ phase align preview (Shift, Ctrl),
    /// ↑/↓ chart Y (Shift coarse) and Ctrl+0 reset. Keys a control handled, a text field or an open drop-down keep theirs.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm
            || ChartKeyboardNavigationHelper.ShouldIgnoreChartKeyboardShortcut(Keyboard.FocusedElement))
            return;

        var modifiers = Keyboard.Modifiers;
        if (ChartKeyboardNavigationHelper.IsChartVerticalOffsetReset(e.Key, modifiers))
        {
            vm.ResetRtaMagnitudeAxisViewCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (ChartKeyboardNavigationHelper.IsChartVerticalOffsetKey(e.Key))
        {
            if (!vm.CanAdjustChartVerticalDisplayOffset)
                return;
            if ((modifiers & ModifierKeys.Shift) != 0)
                vm.NudgeChartVerticalNavigation(e.Key == Key.Up ? 1 : -1, modifiers);
            else if (e.Key == Key.Up)
                vm.ScrollRtaMagnitudeAxisUpCommand.Execute(null);
            else
                vm.ScrollRtaMagnitudeAxisDownCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key is Key.Left or Key.Right)
        {
            e.Handled = vm.TryHandlePhaseAlignKeyboard(
                e.Key == Key.Right ? 1 : -1,
                shift: (modifiers & ModifierKeys.Shift) != 0,
                ctrl: (modifiers & ModifierKeys.Control) != 0);
            return;
        }

        if (modifiers != ModifierKeys.None)
            return;

        switch (e.Key)
        {
            case Key.G:
                // A pink measure keeps the toggle, which leaves an Auto EQ wizard capture running.
                if (vm.IsMeasureRunGateBusy && !vm.IsPinkNoiseMeasureInFlight())
                    vm.CancelPendingMeasureFromHotkey();
                else
                    vm.MeasureToggleFromHotkey();
                break;
            case Key.Q:
                vm.ToggleAmbientRtaLiveFromHotkey();
                break;
            case Key.V:
                vm.RefreshPinkRtaTransferFunctionFromHotkey();
                break;
            case Key.C:
                vm.ToggleSweepCoherenceFromHotkey();
                break;
            case Key.Space:
            case Key.F8:
                vm.CaptureSnapshotFromHotkey();
                break;
            case Key.Delete:
                vm.DeleteSelectedSnapshotFromHotkey();
                break;
            case Key.Escape:
                vm.HandleCableTestEscapeKey();
                break;
            default:
                return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Asks Save and exit / Exit without saving / Cancel. A confirmed exit stops the measurement
    /// and the beta I/O check first, then closes; Dispose saves the session unless it was discarded.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_exitReady || DataContext is not MainViewModel vm)
            return;

        e.Cancel = true;
        if (_exitConfirmed)
            return;

        var dialog = new ExitSessionDialog(vm.IsAudioSessionActive()) { Owner = this };
        dialog.ShowDialog();
        if (dialog.Result == ExitSessionDialogResult.Cancel)
            return;

        _exitConfirmed = true;
        _ = ExitAsync(vm, dialog.Result == ExitSessionDialogResult.SaveAndExit);
    }

    private async Task ExitAsync(MainViewModel vm, bool saveSession)
    {
        try
        {
            await vm.PrepareForExitAsync(saveSession).ConfigureAwait(true);
        }
        finally
        {
            _exitReady = true;
            // An application shutdown may have closed the window meanwhile.
            if (!_closed)
                Close();
        }
    }

    /// <summary>Stops the audio engine and, unless the exit discarded it, saves the session when the window goes.</summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _closed = true;
        if (DataContext is MainViewModel vm)
            vm.Dispose();
    }
}
