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
    /// <summary>
    /// This is only the starting text. Code can replace it at runtime through the generated
    /// ChartTrustLabel property.
    /// </summary>
    [ObservableProperty] private string _chartTrustLabel = "Signal Quality";

    /// <summary>
    /// Each field here becomes a generated public property with change notification. Bindings use
    /// the generated name, so renaming a field breaks them. The strings start at "—" so the
    /// readouts show a placeholder, not a blank, until a result is written.
    /// </summary>
    [ObservableProperty] private string _irChartDirectArrivalText = "—";
    [ObservableProperty] private string _irChartDiagRawDirectSample = "—";
    [ObservableProperty] private string _irChartDiagPolarityDirectSample = "—";
    [ObservableProperty] private string _irChartDiagSampleOffset = "—";

    [ObservableProperty] private string _irChartDiagRawSignedPeak = "—";
    [ObservableProperty] private string _irChartDiagPolaritySignedPeak = "—";
    [ObservableProperty] private string _irChartDiagFirstExcursionSign = "—";

    [ObservableProperty] private string _irChartDiagPositivePeak = "—";
    [ObservableProperty] private string _irChartDiagNegativePeak = "—";
    [ObservableProperty] private string _irChartDiagCentralDirectPeak = "—";
    [ObservableProperty] private string _irChartDiagOppositeRingingPeak = "—";
    [ObservableProperty] private string _irChartDiagDominance = "—";
    [ObservableProperty] private string _irChartDiagDirectToOpposite = "—";
    [ObservableProperty] private string _irChartDiagDirectToLocalRms = "—";

    [ObservableProperty] private string _irChartDiagPreArrivalEnergy = "—";
    [ObservableProperty] private string _irChartDiagPostArrivalEnergy = "—";

    [ObservableProperty] private string _irChartDiagBand300To800 = "—";
    [ObservableProperty] private string _irChartDiagBand800To2000 = "—";
    [ObservableProperty] private string _irChartDiagBand2000To6000 = "—";

    [ObservableProperty] private string _irChartDiagIrResult = "—";
    [ObservableProperty] private string _irChartDiagPhaseResult = "—";
    [ObservableProperty] private string _irChartDiagFinalResult = "—";

    [ObservableProperty] private string _irChartDiagCalibratedSignedPeak = "—";
    [ObservableProperty] private string _irChartDiagBaselineSign = "—";
    [ObservableProperty] private string _irChartDiagFinalSign = "—";
    /// <summary>
    /// Starts false until set.
    /// </summary>
    [ObservableProperty] private bool _hasDiagnosticPreviewOnly;

    /// <summary>
    /// Starts false, so the sweep-delay overlay's trust line stays hidden until set.
    /// </summary>
    [ObservableProperty] private bool _showAnalyzerSweepDelayOverlayTrustLine;

    /// <summary>
    /// Starts at the Default accent, so no polarity state is shown before a result exists.
    /// </summary>
    [ObservableProperty] private SweepDelayOverlayPolarityAccentKind _analyzerSweepDelayOverlayPolarityAccent =
        SweepDelayOverlayPolarityAccentKind.Default;

    /// <summary>
    /// Starts at Neutral, so no trust status is signalled before a result exists.
    /// </summary>
    [ObservableProperty] private OperatorStatusKind _analyzerSweepDelayOverlayTrustStatusKind = OperatorStatusKind.Neutral;
}
