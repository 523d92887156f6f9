/*
 * Holds observable chart and sweep delay overlay state; the toolkit source generator turns each
 * annotated field into a public property that raises change notifications when set.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    [ObservableProperty] private string _chartTrustLabel = "Signal Quality";

    /// <summary>
    /// Shows a dash placeholder until a direct arrival text is written.
    /// </summary>
    [ObservableProperty] private string _irChartDirectArrivalText = "—";

    [ObservableProperty] private bool _hasDiagnosticPreviewOnly;

    [ObservableProperty] private SweepDelayOverlayPolarityAccentKind _analyzerSweepDelayOverlayPolarityAccent =
        SweepDelayOverlayPolarityAccentKind.Default;

    /// <summary>
    /// Starts neutral, so no trust status is signalled before one is assigned.
    /// </summary>
    [ObservableProperty] private OperatorStatusKind _analyzerSweepDelayOverlayTrustStatusKind = OperatorStatusKind.Neutral;
}
