/*
 * Exposes the Noise TF measurement profile and the sub-band coherence results to the UI, with any
 * requested operator preset turned into the single broadband Full preset. SetNoiseTfOperatorPreset
 * stores the preset and resets the sub delay tracker when it changes. It then calls
 * RefreshNoiseTfSubBandEvaluation, which rebuilds the sub-band quality, stats and mean coherence
 * from the shared _noiseTfFreqHz, _noiseTfCoherence and _noiseTfMagDb arrays. That refresh raises
 * the coherence-related property changes only when the score moved or the refresh gate allows it,
 * while NotifyNoiseTfProfileUiChanged raises the profile-related ones.
 * ResolveNoiseTfDelayTrustCoherenceMean lets delay-trust code use the sub-band mean in place of
 * the full-band mean when a Sub profile is selected.
 */
using System;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;
using MineLix.Services.Diagnostics;

namespace MineLix.ViewModels;

/// <summary>
/// Single broadband Pink/TF measurement — Sub/Full presets removed for stability.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// True whenever operator mode is on, so the Full/Sub preset choices stay hidden there.
    /// </summary>
    public bool HideNoiseTfFullSubPresets => IsNoiseTfOperatorMode();

    public bool IsNoiseTfSubProfileActive =>
        SelectedNoiseTfOperatorPreset == NoiseTfOperatorPreset.Sub;

    public bool IsNoiseTfFullProfileActive =>
        SelectedNoiseTfOperatorPreset == NoiseTfOperatorPreset.Full;

    /// <summary>
    /// Built fresh from the selected preset on every read, so it has no cached state to keep in
    /// sync.
    /// </summary>
    public NoiseTfMeasurementProfile ActiveNoiseTfMeasurementProfile =>
        NoiseTfMeasurementProfile.FromPreset(SelectedNoiseTfOperatorPreset);

    public double NoiseTfSubBandCoherenceMean => _noiseTfSubBandCoherenceMean;

    /// <summary>
    /// These three properties expose the same backing mean under different names.
    /// RefreshNoiseTfSubBandEvaluation raises changes for all of them together, and the value is
    /// NaN when there are no valid sub-band stats.
    /// </summary>
    public double SubBandCoherence01 => _noiseTfSubBandCoherenceMean;

    public double SubConfidence01 => _noiseTfSubBandCoherenceMean;

    public NoiseTfBandEvaluationPolicy.BandStats NoiseTfSubBandStats => _noiseTfSubBandStats;

    public NoiseTfSubSignalQualityPolicy.Evaluation NoiseTfSubSignalQuality => _noiseTfSubSignalQuality;

    /// <summary>
    /// Mirrors the blanking threshold instead of holding its own value.
    /// </summary>
    public double NoiseTfPhaseDisplayCoherenceThreshold => NoiseTfCoherenceBlankingThreshold;

    internal double ResolveNoiseTfDelayTrustCoherenceMean(double fullBandCoherenceMean)
    {
        // Returns the caller's full-band mean unless a Sub profile is selected and the last
        // refresh produced valid stats; for example, with Full selected the input comes back
        // unchanged.
        if (!IsNoiseTfSubProfileActive || !_noiseTfSubBandStats.IsValid)
            return fullBandCoherenceMean;
        return _noiseTfSubBandStats.MeanCoherence;
    }

    internal void SetNoiseTfOperatorPreset(NoiseTfOperatorPreset preset, string reason)
    {
        // Any preset other than Full is logged and replaced by Full, so a request for Sub still
        // ends up selecting Full.
        if (preset != NoiseTfOperatorPreset.Full)
        {
            DiagnosticLog.Measure($"[NoiseTfProfile] ignore_sub_preset reason={reason} — single broadband delay engine");
            preset = NoiseTfOperatorPreset.Full;
        }

        // When nothing changed, the tracker is kept, but sub-band evaluation and profile bindings
        // are still refreshed so they pick up new data.
        if (SelectedNoiseTfOperatorPreset == preset)
        {
            RefreshNoiseTfSubBandEvaluation();
            NotifyNoiseTfProfileUiChanged();
            return;
        }

        SelectedNoiseTfOperatorPreset = preset;
        var profile = ActiveNoiseTfMeasurementProfile;
        DiagnosticLog.Measure(
            $"[NoiseTfProfile] preset={preset} reason={reason} " +
            $"eval={profile.EvaluationBandLowHz:0}-{profile.EvaluationBandHighHz:0}Hz");
        // A new preset makes the sub delay tracker's history stale, so it is reset before
        // re-evaluating.
        _noiseTfSubDelayTracker.Reset();
        RefreshNoiseTfSubBandEvaluation();
        // The chart is redrawn only when a measurement frame exists to redraw from.
        if (_noiseTfLastMeasurementFrame != null)
            PublishNoiseTfDisplayRefresh(gainOnly: false);
        NotifyNoiseTfProfileUiChanged();
    }

    private void RefreshNoiseTfSubBandEvaluation()
    {
        // Needs non-empty frequency and coherence arrays of equal length. Magnitude is optional
        // and is passed as null unless its length matches too; for example, 512 bins with a
        // 256-entry magnitude array are evaluated without magnitude.
        if (_noiseTfFreqHz is { Length: > 0 } qf
            && _noiseTfCoherence is { Length: > 0 } qc
            && qf.Length == qc.Length)
        {
            var qmag = _noiseTfMagDb is { Length: > 0 } mg && mg.Length == qf.Length ? mg : null;
            _noiseTfSubSignalQuality = NoiseTfSubSignalQualityPolicy.Evaluate(qf, qc, qmag);
            NoiseTfSubSignalQualityPolicy.LogThrottled(_noiseTfSubSignalQuality, qf, qc, qmag);
            _noiseTfSubBandStats = NoiseTfSubSignalQualityPolicy.ToBandStats(_noiseTfSubSignalQuality);
            _noiseTfSubBandCoherenceMean = _noiseTfSubBandStats.IsValid
                ? _noiseTfSubBandStats.MeanCoherence
                : double.NaN;
        }
        else
        {
            // On this path a length mismatch is logged, and all sub-band results are cleared so
            // earlier stats are not shown against new data.
            if (_noiseTfFreqHz is { Length: > 0 } ff && _noiseTfCoherence is { Length: > 0 } fc && ff.Length != fc.Length)
                DiagnosticLog.Measure($"[SubQualityDiagnostic] frequency/coherence length mismatch f={ff.Length} c={fc.Length}");
            _noiseTfSubSignalQuality = default;
            _noiseTfSubBandStats = default;
            _noiseTfSubBandCoherenceMean = double.NaN;
        }

        // Refresh panel only on meaningful change.
        var now = Environment.TickCount64;
        var scoreChanged = NoiseTfUiRefreshGate.CoherenceScoreChanged(
            _noiseTfLastNotifiedSubScore01,
            _noiseTfSubBandCoherenceMean);
        // Marks the first usable score after an empty state, for example last notified NaN and new
        // mean 0.74; the gate receives this alongside the timing values.
        var firstFinite = !double.IsFinite(_noiseTfLastNotifiedSubScore01)
            && double.IsFinite(_noiseTfSubBandCoherenceMean);

        // A changed score notifies at once; otherwise ShouldNotifyPanel decides from the current
        // tick, the last notify tick, AutoEqLivePreviewMinIntervalMs and firstFinite.
        if (!scoreChanged
            && !NoiseTfUiRefreshGate.ShouldNotifyPanel(
                now,
                _noiseTfLastPanelNotifyTicks,
                AutoEqLivePreviewMinIntervalMs,
                firstFinite))
            return;

        // Tick and score are recorded only when notifying, so later comparisons are made against
        // what the UI last received.
        _noiseTfLastPanelNotifyTicks = now;
        _noiseTfLastNotifiedSubScore01 = _noiseTfSubBandCoherenceMean;
        NoiseTfPerformanceCounters.RecordPanelNotify();
        OnPropertyChanged(nameof(NoiseTfSubBandCoherenceMean));
        OnPropertyChanged(nameof(SubBandCoherence01));
        OnPropertyChanged(nameof(SubConfidence01));
        OnPropertyChanged(nameof(NoiseTfSubBandStats));
        OnPropertyChanged(nameof(NoiseTfSubSignalQuality));
        OnPropertyChanged(nameof(NoiseTfOperatorQualityCoherenceMean));
        OnPropertyChanged(nameof(NoiseTfCoherenceQualityText));
        OnPropertyChanged(nameof(NoiseTfCoherencePercentText));
        OnPropertyChanged(nameof(NoiseTfCoherenceQualityBrush));
        OnPropertyChanged(nameof(NoiseTfSignalQualityStatusLine));
        OnPropertyChanged(nameof(NoiseTfCandidateTrustLabel));
        OnPropertyChanged(nameof(ShowNoiseTfCandidateTrustRow));
        OnPropertyChanged(nameof(NoiseTfCoherenceReliabilityText));
        OnPropertyChanged(nameof(NoiseTfCandidateConfidenceText));
        OnPropertyChanged(nameof(CanFindNoiseTfDelay));
        // Besides the CanFindNoiseTfDelay property change, the find-delay command re-queries its
        // CanExecute.
        FindNoiseTfDelayCommand.NotifyCanExecuteChanged();
        NotifyNoiseTfQuickGuideChanged();
        NotifyNoiseTfBasicResultChanged();
    }

    /// <summary>
    /// Raises every profile-dependent binding and the sub-align UI refresh.
    /// SetNoiseTfOperatorPreset calls it on both the changed and unchanged paths.
    /// </summary>
    private void NotifyNoiseTfProfileUiChanged()
    {
        OnPropertyChanged(nameof(IsNoiseTfSubProfileActive));
        OnPropertyChanged(nameof(IsNoiseTfFullProfileActive));
        OnPropertyChanged(nameof(HideNoiseTfFullSubPresets));
        OnPropertyChanged(nameof(ActiveNoiseTfMeasurementProfile));
        OnPropertyChanged(nameof(NoiseTfPhaseDisplayCoherenceThreshold));
        NotifyNoiseTfQuickGuideChanged();
        NotifyNoiseTfBasicResultChanged();
        OnPropertyChanged(nameof(IsNoiseTfPhaseDisplayAvailable));
        OnPropertyChanged(nameof(ShowAnalysisPhaseUnavailableMessage));
        OnPropertyChanged(nameof(NoiseTfPhaseChartLabel));
        OnPropertyChanged(nameof(NoiseTfOperatorQualityCoherenceMean));
        OnPropertyChanged(nameof(NoiseTfCoherenceQualityText));
        OnPropertyChanged(nameof(NoiseTfCoherencePercentText));
        OnPropertyChanged(nameof(NoiseTfCoherenceQualityBrush));
        OnPropertyChanged(nameof(NoiseTfCandidateConfidenceText));
        RefreshSubAlignUi();
    }
}
