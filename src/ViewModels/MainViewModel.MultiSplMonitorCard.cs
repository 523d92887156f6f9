/*
 * Turns SPL monitor snapshots into display state for a monitor card and its colour menu. The
 * MainViewModel part waits half a second, then queues an analysis of the demultiplex outputs onto
 * the UI dispatcher, and it also declares private enums. MultiSplMonitorCardViewModel.Apply copies
 * a snapshot into observable properties and picks localized texts from the running state and trace
 * visibility. It then makes frozen brushes from the trace colour and rebuilds the colour options
 * last, because each option compares its palette index with the Id and TraceColorIndex set earlier
 * in Apply. Each option builds its own swatch-and-label menu header.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using OxyPlot;
using MineLix.Models;
using MineLix.Services.Spl;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// A cancelled token stops the wait, the exception is swallowed and nothing is queued. Because
    /// of ConfigureAwait(false), the code after the delay may run off the UI thread, so the
    /// analysis goes through the dispatcher. It is skipped when there is no current Application.
    /// </summary>
    private async Task DelayedSmplDisplayReconcileAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(500, cancellationToken).ConfigureAwait(false);
            // BeginInvoke queues the work and returns at once without waiting for the analysis to
            // finish.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => AnalyzeSplDemultiplexOutputs("delayed-ui-observe")), DispatcherPriority.Normal);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private enum MeasuredSeriesSourceKind
    {
        None,
        SweepMeasured,
        RtaMeasured,
        NoiseTfMeasured,
        DiagnosticPreviewOnly,
    }

    private enum MonitorHandoffResult
    {
        Success,
        Timeout,
        Cancelled
    }

    private enum PhaseDisplayToolbarRefreshKind
    {
        SmoothingChanged,
        TfPhaseModeChanged,
        ViewModeChanged,
        UnwrapChanged,
        PhaseRegionChanged
    }

    internal enum PhaseMatchCaptureTarget
    {
        None,
        Full,
        Sub
    }
}

public sealed record DelayLockModeUiItem(DelayLockMode Mode, string Label)
{
    /// <summary>
    /// Returning Label lets any control that shows items through ToString display the readable text
    /// instead of the record's generated form.
    /// </summary>
    public override string ToString() => Label;
}

public sealed partial class MultiSplMonitorCardViewModel : ObservableObject
{
    public Guid Id { get; private set; }
    [ObservableProperty]
    private string _displayName = "";
    public int InputChannelIndex { get; private set; }
    public int TraceColorIndex { get; private set; }
    public System.Collections.ObjectModel.ObservableCollection<MultiSplColorOptionViewModel> ColorOptions { get; } = new();

    [ObservableProperty]
    private string _subtitle = "";
    [ObservableProperty]
    private string _playStopIcon = "▶";
    [ObservableProperty]
    private string _playStopTooltip = "";
    [ObservableProperty]
    private string _menuToggleText = "";
    [ObservableProperty]
    private string _menuRenameText = "";
    [ObservableProperty]
    private string _menuChangeInputText = "";
    [ObservableProperty]
    private string _menuChangeModeText = "";
    [ObservableProperty]
    private string _menuSelectColorText = "";
    [ObservableProperty]
    private string _menuCalProfileText = "";
    [ObservableProperty]
    private string _menuShowHideTraceText = "";
    [ObservableProperty]
    private string _menuResetPeakText = "";
    [ObservableProperty]
    private string _menuRemoveText = "";
    [ObservableProperty]
    private bool _isRunning;
    [ObservableProperty]
    private System.Windows.Media.Brush _traceColorBrush = System.Windows.Media.Brushes.Gray;
    [ObservableProperty]
    private System.Windows.Media.Brush _accentBorderBrush = System.Windows.Media.Brushes.Gray;
    [ObservableProperty]
    private double _traceDotOpacity = 0.55;
    [ObservableProperty]
    private string _primaryValueText = "—";
    [ObservableProperty]
    private string _unitText = "";
    [ObservableProperty]
    private string _peakLineText = "";
    [ObservableProperty]
    private string _statusText = "";

    /// <summary>
    /// Trace visibility changes only the show/hide menu text and the dot opacity. Running and
    /// hidden gives the ShowTrace text and 0.55. Running and visible gives HideTrace and 1.0. A
    /// stopped monitor gives HideTrace and 0.55, whatever traceVisible is.
    /// </summary>
    public void Apply(SplMonitorUiSnapshot snap, OxyColor traceColor, int colorIndex, bool traceVisible = true)
    {
        Id = snap.Id;
        InputChannelIndex = snap.InputChannelIndex;
        // The palette resolves the stored index from both the given index and the colour's ARGB
        // value, so it can differ from colorIndex. The colour menu marks its selected row with
        // this resolved value.
        TraceColorIndex = MultiMicRtaTracePalette.ResolveIndex(colorIndex, MultiMicRtaTracePalette.ToArgb(traceColor));
        // A null or whitespace-only name falls back to "MIC".
        DisplayName = string.IsNullOrWhiteSpace(snap.DisplayName) ? "MIC" : snap.DisplayName;
        Subtitle = snap.IsRunning
            ? snap.ChannelLabel + " · " + Services.Ui.Loc.T("MultiSpl_RunningSuffix")
            : snap.ChannelLabel;
        IsRunning = snap.IsRunning;
        // The monitor's reading, so the card shows the level it measures.
        PrimaryValueText = snap.PrimaryValueText;
        UnitText = snap.UnitText;
        PeakLineText = snap.PeakLineText;
        StatusText = snap.StatusText;
        // The icon is a square while running and a triangle while stopped. The tooltip uses the
        // hide/show-trace texts rather than the start/stop texts.
        PlayStopIcon = snap.IsRunning ? "■" : "▶";
        PlayStopTooltip = snap.IsRunning
            ? Services.Ui.Loc.T("MultiSpl_HideTrace")
            : Services.Ui.Loc.T("MultiSpl_ShowTrace");
        MenuToggleText = snap.IsRunning
            ? Services.Ui.Loc.T("MultiSpl_MenuStop")
            : Services.Ui.Loc.T("MultiSpl_MenuStart");
        MenuRenameText = Services.Ui.Loc.T("MultiSpl_MenuRename");
        MenuChangeInputText = Services.Ui.Loc.T("MultiSpl_MenuChangeInput");
        MenuChangeModeText = Services.Ui.Loc.T("MultiSpl_MenuChangeMode");
        MenuSelectColorText = Services.Ui.Loc.T("MultiSpl_MenuSelectColor");
        MenuCalProfileText = Services.Ui.Loc.T("MultiSpl_MenuCalProfile");
        MenuShowHideTraceText = snap.IsRunning && !traceVisible
            ? Services.Ui.Loc.T("MultiSpl_ShowTrace")
            : Services.Ui.Loc.T("MultiSpl_HideTrace");
        MenuResetPeakText = Services.Ui.Loc.T("MultiSpl_ResetPeak");
        MenuRemoveText = Services.Ui.Loc.T("MultiSpl_MenuRemove");
        // Color.FromRgb drops the alpha of traceColor, so the brushes are always opaque. The same
        // frozen instance backs both the trace and border brushes.
        var stroke = CreateFrozen(traceColor.R, traceColor.G, traceColor.B);
        TraceColorBrush = stroke;
        AccentBorderBrush = stroke;
        TraceDotOpacity = snap.IsRunning && traceVisible ? 1.0 : 0.55;
        RebuildColorOptions();
    }

    private void RebuildColorOptions()
    {
        // Every call replaces all rows, in the order of the palette entries, so the rows stay in
        // step with the current localization and selection.
        ColorOptions.Clear();
        foreach (var entry in MultiMicRtaTracePalette.Entries)
        {
            var label = Services.Ui.Loc.T(entry.LocKey);
            // The entry key is used when the lookup returns blank text or echoes the lookup key,
            // which marks a missing translation.
            if (string.IsNullOrWhiteSpace(label) || label == entry.LocKey)
                label = entry.Key;
            ColorOptions.Add(new MultiSplColorOptionViewModel(
                Id,
                entry.Index,
                label,
                CreateFrozen(entry.Color.R, entry.Color.G, entry.Color.B),
                entry.Index == TraceColorIndex));
        }
    }

    /// <summary>
    /// A frozen brush can no longer be changed and can be read from any thread. CanFreeze is
    /// checked first because Freeze throws on a brush that cannot be frozen.
    /// </summary>
    private static SolidColorBrush CreateFrozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        if (brush.CanFreeze)
            brush.Freeze();
        return brush;
    }

    public MultiSplMonitorCardViewModel()
    {
    }
}

/// <summary>
/// One row in a MIC-card color ContextMenu. The header visual shows a solid swatch ellipse next to the
/// colour name (see <see cref="BuildHeader"/>).
/// </summary>
public sealed class MultiSplColorOptionViewModel
{
    /// <summary>
    /// The header is built once here, so the label and selection mark are fixed. Showing a
    /// different selection requires new option objects, which RebuildColorOptions creates.
    /// </summary>
    public MultiSplColorOptionViewModel(Guid monitorId, int colorIndex, string label, System.Windows.Media.Brush swatch, bool selected)
    {
        MonitorId = monitorId;
        ColorIndex = colorIndex;
        Label = label;
        SwatchBrush = swatch;
        IsSelected = selected;
        HeaderContent = BuildHeader(swatch, label, selected);
    }

    public Guid MonitorId { get; }
    public int ColorIndex { get; }
    public string Label { get; }
    public System.Windows.Media.Brush SwatchBrush { get; }
    public bool IsSelected { get; }
    public object HeaderContent { get; }

    /// <summary>
    /// A 10×10 swatch ellipse with an 8-unit gap sits left of white 12-point text. A selected row
    /// prepends a check mark and two spaces to its label.
    /// </summary>
    private static object BuildHeader(System.Windows.Media.Brush swatch, string label, bool selected)
    {
        var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = swatch,
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = selected ? $"✓  {label}" : label,
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            FontSize = 12
        });
        return panel;
    }
}

public sealed class AddSplChannelOption
{
    /// <summary>
    /// Holds an unavailable channel's index and label as well; only the flag sets it apart.
    /// </summary>
    public AddSplChannelOption(int index, string label, bool isAvailable)
    {
        Index = index;
        Label = label;
        IsAvailable = isAvailable;
    }

    public int Index { get; }
    public string Label { get; }
    public bool IsAvailable { get; }
}
