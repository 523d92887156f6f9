using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using OxyPlot.Wpf;
using MineLix.Models;
using MineLix.ViewModels;

namespace MineLix.Views;

/// <summary>
/// Main window: the job menu, the charts and the snapshot list over one <see cref="MainViewModel"/>.
/// The view model is built by <see cref="EnsureViewModelForStartupAsync"/> while the splash shows.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        PlaceViews();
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

    /// <summary>Stops the audio engine and saves pending settings when the window goes.</summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.Dispose();
    }
}
