/*
 * Exposes the Verified After phase result to the view and keeps the phase chart overlay in step
 * with it. ApplyVerifiedAfterFromVerify builds the state from the verify session's Before
 * measurement, the multi-pass result, per-pass measurements and the cached FIR plan's predicted
 * RMS. It then redraws the overlay and raises notifications, while ClearVerifiedAfterPhaseState
 * resets everything to Empty. The public properties all read the single _verifiedAfterPhase field,
 * so any change to it must be followed by NotifyVerifiedAfterPhaseChanged for bindings to update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>Whether a pass-grounded Verified After trace is shown.</summary>
    public bool HasVerifiedAfterPhase => _verifiedAfterPhase.HasVerifiedAfterPhase;

    /// <summary>Chart legend and Applied Pass label.</summary>
    public string VerifiedAfterLabel => _verifiedAfterPhase.Label;

    /// <summary>Compact Before / Predicted / Verified metrics line.</summary>
    public string VerifiedAfterMetricsLine
    {
        get
        {
            // Returns an empty string when no Verified After phase exists, so the view shows no
            // leftover numbers.
            if (!_verifiedAfterPhase.HasVerifiedAfterPhase)
            {
                return string.Empty;
            }

            // Example: Before 18.26, predicted null, verified 9.04 and improvement 50.4 give
            // "Before RMS 18.3° · Predicted RMS — · Verified After RMS 9.0° · Improvement 50%".
            return
                $"Before RMS {_verifiedAfterPhase.BeforeRmsDeg:0.0}° · " +
                $"Predicted RMS {(_verifiedAfterPhase.PredictedRmsDeg is double predicted ? $"{predicted:0.0}°" : "—")} · " +
                $"Verified After RMS {_verifiedAfterPhase.VerifiedAfterRmsDeg:0.0}° · " +
                $"Improvement {_verifiedAfterPhase.ImprovementPercent:0}%";
        }
    }

    internal VerifiedAfterPhaseViewState VerifiedAfterPhaseState => _verifiedAfterPhase;

    internal void ApplyVerifiedAfterFromVerify(
        FirVerifyMultiPassResult multi,
        IReadOnlyList<VerifiedAfterPhaseSelector.PassMeasurement> passMeasurements)
    {
        // Without a Before measurement the state is cleared, which also removes the overlay and
        // notifies the view.
        var before = _firVerifySession?.Before;
        if (before is null)
        {
            ClearVerifiedAfterPhaseState();
            return;
        }

        // Null when no phase-zero FIR plan is cached; TryBuild receives the value as it is.
        var predictedRmsDeg = _cachedPhaseZeroFirPlan?.PhaseRmsAfterDeg;
        _verifiedAfterPhase = VerifiedAfterPhaseSelector.TryBuild(
            before,
            multi.Passes,
            passMeasurements,
            predictedRmsDeg);

        // Redraws the overlay from the new state, then notifies the Verified After properties and
        // the Smart FIR assistant; the clear path does not notify the assistant.
        RefreshVerifiedAfterChartOverlay();
        NotifyVerifiedAfterPhaseChanged();
        NotifySmartFirAssistantChanged();

        if (_verifiedAfterPhase.HasVerifiedAfterPhase)
        {
            ZenveTecDiag.Log(
                $"[VerifiedAfter] pass={_verifiedAfterPhase.PassIndex} " +
                $"rms={_verifiedAfterPhase.VerifiedAfterRmsDeg:0.0}° improvement={_verifiedAfterPhase.ImprovementPercent:0}%");
        }
        else
        {
            ZenveTecDiag.Log("[VerifiedAfter] no valid pass — chart overlay cleared");
        }
    }

    internal void ClearVerifiedAfterPhaseState()
    {
        // Resets to Empty and removes the overlay directly instead of going through
        // RefreshVerifiedAfterChartOverlay.
        _verifiedAfterPhase = VerifiedAfterPhaseViewState.Empty;
        AnalysisPlotFactory.ClearVerifiedAfterPhaseOverlay(AnalysisPhasePlot);
        NotifyVerifiedAfterPhaseChanged();
    }

    internal void RefreshVerifiedAfterChartOverlay()
    {
        // With no plot nothing is drawn, but the state is kept, so a later call can still draw it.
        if (AnalysisPhasePlot is null)
        {
            return;
        }

        if (!_verifiedAfterPhase.HasVerifiedAfterPhase)
        {
            AnalysisPlotFactory.ClearVerifiedAfterPhaseOverlay(AnalysisPhasePlot);
            return;
        }

        PhaseRegionBounds region;
        var before = _firVerifySession?.Before;
        // The overlay region uses the Before measurement's bounds when a verify session has one,
        // and otherwise the current phase region bounds.
        if (before is not null)
        {
            region = new PhaseRegionBounds(before.RegionLowHz, before.RegionHighHz);
        }
        else
        {
            region = _phaseRegionBounds;
        }

        AnalysisPlotFactory.UpdateVerifiedAfterPhaseOverlay(
            AnalysisPhasePlot,
            _verifiedAfterPhase.FrequenciesHz,
            _verifiedAfterPhase.PhaseDegrees,
            region,
            visible: true);
    }

    /// <summary>
    /// Raises change notifications for the three public properties that read _verifiedAfterPhase.
    /// </summary>
    private void NotifyVerifiedAfterPhaseChanged()
    {
        OnPropertyChanged(nameof(HasVerifiedAfterPhase));
        OnPropertyChanged(nameof(VerifiedAfterLabel));
        OnPropertyChanged(nameof(VerifiedAfterMetricsLine));
    }
}
