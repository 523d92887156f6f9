using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Trust input for the selected phase region from the last sweep, the delay lock mode and the
    /// current region analysis. False when there is no sweep.
    /// </summary>
    private bool TryBuildPhaseRegionTrustInput(
        out PhaseRegionTrustValidator.Input input,
        out RegionTrustScore score)
    {
        var sweep = _lastSweepMeasurementResult;
        if (sweep is null)
        {
            input = null!;
            score = null!;
            return false;
        }

        var mode = SelectedDelayLockModeItem?.Mode ?? DelayLockMode.SmartAuto;
        // As for fine apply: level counts as OK when the level check passes or a capture snapshot
        // exists, and one clip flag covers both channels.
        var levelOk = PhaseRegionTrustValidator.IsRefMicLevelOk(sweep) || _hasLastSweepCaptureSnapshot;
        var clip = PhaseRegionTrustValidator.IsClipDetected(sweep);
        input = new PhaseRegionTrustValidator.Input(
            sweep,
            mode,
            _phaseRegionBounds,
            _phaseRegionAnalysis,
            _lastExternalTfMetrics,
            RefLevelOk: levelOk,
            MicLevelOk: levelOk,
            RefClip: clip,
            MicClip: clip,
            GateSuspected: _lastExternalTfMetrics?.GateDynamicsSuspected == true,
            UserAcknowledgedUntrusted: false,
            LastTrustedDelay: _lastTrustedDelay,
            ManualDelayConfigured: PhaseDelayLockUiHelper.IsManualDelayConfigured(mode, ManualDelayMsInput),
            SmartDelayLockActive: IsSmartDelayLockActive);
        score = RegionTrustScoreEvaluator.Evaluate(input);
        return true;
    }

    /// <summary>Evaluates and stores the region trust; without a sweep the stored trust is cleared.</summary>
    private bool TryBuildPhaseRegionTrust(out PhaseRegionTrustResult trust)
    {
        if (!TryBuildPhaseRegionTrustInput(out var input, out _))
        {
            _phaseRegionTrust = null!;
            trust = null!;
            return false;
        }

        trust = PhaseRegionTrustValidator.Evaluate(input);
        _phaseRegionTrust = trust;
        return true;
    }

    /// <summary>Auto FIR 0° trust (preview and export flags); also refreshes the stored region trust.</summary>
    private bool TryBuildAutoFirTrust(out PhaseAutoFirTrustResult state)
    {
        if (!TryBuildPhaseRegionTrustInput(out var input, out _))
        {
            _phaseRegionTrust = null!;
            state = null!;
            return false;
        }

        state = PhaseRegionTrustValidator.EvaluateForAutoFirZero(input);
        _phaseRegionTrust = state.BaseTrust;
        return true;
    }

    public string OperatorAutoToolsFinePhaseTooltip =>
        FinePhaseDelayGateHelper.ResolveFinePhaseTooltip(BuildFinePhaseDelayGateInput());

    public bool CanOperatorContinueToFinePhase =>
        FinePhaseDelayGateHelper.CanRunFinePhase(BuildFinePhaseDelayGateInput());

    /// <summary>With the Delay Finder open and the delay inserted, Fine Phase can run once it closes.</summary>
    public bool CanContinueToFinePhaseFromDelayFinder =>
        IsOperatorDelayFinderOpen && CanOperatorContinueToFinePhase;

    /// <summary>Empty when Fine Phase can run with the Delay Finder closed; otherwise the reason or next step.</summary>
    public string OperatorFinePhaseBlockedReasonLine =>
        !IsOperatorDelayFinderOpen && CanOperatorContinueToFinePhase
            ? string.Empty
            : FinePhaseDelayGateHelper.BuildFinePhaseBlockedReason(BuildFinePhaseDelayGateInput(), IsOperatorDelayFinderOpen);

    /// <summary>Closes the Delay Finder and runs Fine Phase on the phase chart.</summary>
    [RelayCommand(CanExecute = nameof(CanContinueToFinePhaseFromDelayFinder))]
    private async Task ContinueOperatorToFinePhaseAsync()
    {
        IsOperatorDelayFinderOpen = false;
        EnsureAnalysisPlotInitialized();
        EnsureSweepPhaseChartVisible();
        await RunFinePhaseAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Rebuilds the sweep phase series for the current delay and polarity, draws it, and returns
    /// the phase plot (created when missing).
    /// </summary>
    private PlotModel BuildPolarityPhasePlot(SweepMeasurementResult? result)
    {
        var plot = AnalysisPhasePlot ?? AnalysisPlotFactory.CreateAnalysisPhaseChartModel();
        AnalysisPhasePlot = plot;
        if (result is not null)
            RebuildLastSweepPhaseDisplaySeries();
        RefreshSweepPhaseDisplay();
        return plot;
    }
}
