/*
 * Picks the RTA analysis profile (FFT size) used for each live frame and keeps the chart-corner
 * selectors (temporal speed, display style, live input source) in step with the current mode.
 * ResolveEffectiveRtaProfile pins Fast during operator live monitoring, honours an Auto EQ wizard
 * pin, and otherwise starts from the requested profile and steps down while the queue, the
 * resolution guard or analyzer load rule it out. The result is stored in
 * _effectiveRtaAnalysisProfile together with _rtaProfileFallbackFrom and _rtaLastBacklogFrames,
 * which LogRtaProfileSessionStart reads later. The Refresh methods rebuild their option lists,
 * keep the prior selection if it is still offered, and otherwise fall back to a default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.OperatorMeasurement;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// The profile controls chart resolution for pink noise, or when the chart shows an
    /// RTA-measured series and no sweep is valid.
    /// </summary>
    internal bool ShouldRtaProfileOwnChartResolution()
    {
        if (IsPinkNoiseSignalType(SelectedSignalType))
            return true;

        return _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured && !LastSweepValid;
    }

    /// <summary>
    /// Temporal averaging is reapplied from the corner speed on every call. The profile spec only
    /// supplies the default line mode, and only when forceResolution is set and the profile owns
    /// chart resolution.
    /// </summary>
    internal void ApplyRtaAnalysisProfileSettings(RtaAnalysisProfile profile, bool forceResolution)
    {
        RtaAnalysisProfileHelper.ProfileSpec spec = RtaAnalysisProfileHelper.GetSpec(profile);
        ApplyChartCornerTemporalAveraging();

        if (forceResolution && ShouldRtaProfileOwnChartResolution())
        {
            SelectedRtaDisplayResolution = RtaDisplayResolutionHelper.DefaultFractionalOctave;
            SelectedRtaDisplayLineMode = spec.DefaultLineMode;
        }
    }

    /// <summary>FFT size na RTA frame: requested + fallback podľa bufferu, rozlíšenia a času analyzéra.</summary>
    private RtaAnalysisProfile ResolveEffectiveRtaProfile(AudioBufferQueue queue, int channels, double sampleRateHz)
    {
        // Operator live monitoring outside a measurement always runs Fast and records no fallback.
        // Settings are reapplied only when the profile actually changes.
        if (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested && !IsMeasuring)
        {
            if (_effectiveRtaAnalysisProfile != RtaAnalysisProfile.Fast)
                ApplyRtaAnalysisProfileSettings(RtaAnalysisProfile.Fast, forceResolution: false);
            _effectiveRtaAnalysisProfile = RtaAnalysisProfile.Fast;
            _rtaProfileFallbackFrom = null;
            return RtaAnalysisProfile.Fast;
        }

        // A wizard pin passes forceResolution: true, so the display resolution and line mode are
        // reset when the pinned profile first takes effect.
        if (IsAutoEqWizardCapturing && _autoEqWizardPinnedRtaProfile is { } wizardPin)
        {
            RtaAnalysisProfileHelper.ProfileSpec pinnedSpec = RtaAnalysisProfileHelper.GetSpec(wizardPin);
            _ = pinnedSpec.FftSize;
            if (_effectiveRtaAnalysisProfile != wizardPin)
                ApplyRtaAnalysisProfileSettings(wizardPin, forceResolution: true);
            _effectiveRtaAnalysisProfile = wizardPin;
            _rtaProfileFallbackFrom = null;
            return wizardPin;
        }

        RtaAnalysisProfile requested = ResolveRequestedRtaAnalysisProfileForLive();
        RtaAnalysisProfile effective = requested;
        RtaAnalysisProfile? fallbackFrom = null;

        // Each failed check downgrades one step and retries. Once Fast is reached, the queue and
        // guard checks stop the loop and Fast is used anyway.
        while (true)
        {
            RtaAnalysisProfileHelper.ProfileSpec spec = RtaAnalysisProfileHelper.GetSpec(effective);
            // The queue holds interleaved samples, so one frame needs FFT size times channels; for
            // example, 8192 × 2 = 16384 samples.
            int frameSamples = spec.FftSize * channels;
            // The capacity check also downgrades when the queue could never hold a whole frame,
            // not just when it is momentarily short.
            if (queue.AvailableSamples < frameSamples || queue.Capacity < frameSamples)
            {
                if (effective == RtaAnalysisProfile.Fast)
                    break;
                // ??= keeps the first requested profile as the fallback source, even across
                // several downgrade steps.
                fallbackFrom ??= requested;
                effective = RtaAnalysisProfileHelper.Downgrade(effective);
                continue;
            }

            int displayFraction = RtaDisplayResolutionHelper.ToFraction(spec.Resolution);
            // The resolution guard runs only for a positive display fraction. A fraction of 0
            // skips it.
            if (displayFraction > 0
                && !RtaFftResolutionGuard.IsResolutionAcceptable(spec.FftSize, sampleRateHz, displayFraction))
            {
                if (effective == RtaAnalysisProfile.Fast)
                    break;
                fallbackFrom ??= requested;
                effective = RtaAnalysisProfileHelper.Downgrade(effective);
                continue;
            }

            // Whole frames waiting in the queue; for example, 40000 available / 16384 gives 2.
            // More than 8 counts as backlog.
            int backlogFrames = frameSamples > 0 ? queue.AvailableSamples / frameSamples : 0;
            _rtaLastBacklogFrames = backlogFrames;
            // A slow previous analysis or a deep backlog downgrades the profile, but never below
            // Fast.
            if (((int)Volatile.Read(in _rtaLastAnalyzerElapsedMs) > RtaAnalyzerFallbackMs || backlogFrames > 8)
                && effective != RtaAnalysisProfile.Fast)
            {
                fallbackFrom ??= requested;
                effective = RtaAnalysisProfileHelper.Downgrade(effective);
                continue;
            }

            break;
        }

        // Settings are reapplied only on a profile change, so steady frames do not reset averaging
        // each time.
        if (effective != _effectiveRtaAnalysisProfile)
            ApplyRtaAnalysisProfileSettings(effective, forceResolution: false);

        _effectiveRtaAnalysisProfile = effective;
        _rtaProfileFallbackFrom = fallbackFrom;
        return effective;
    }

    private void LogRtaProfileSessionStart()
    {
        // Logs at most once per RTA session id, so repeated frames in one session stay silent.
        int sessionId = (int)Volatile.Read(in _rtaSessionId);
        if (sessionId == _rtaProfileLoggedSession)
            return;

        _rtaProfileLoggedSession = sessionId;
        RtaAnalysisProfileHelper.ProfileSpec spec = EffectiveRtaProfileSpec;
        // The fallback field shows the effective profile's label only when a recorded fallback
        // source differs from it; otherwise it is "none".
        string fallback = _rtaProfileFallbackFrom is { } from && from != _effectiveRtaAnalysisProfile
            ? RtaAnalysisProfileHelper.ToLogLabel(_effectiveRtaAnalysisProfile)
            : "none";

        ZenveTecDiag.Log(
            $"[RTA] profile={RtaAnalysisProfileHelper.ToLogLabel(_effectiveRtaAnalysisProfile)} " +
            $"fftSize={spec.FftSize} resolution={RtaDisplayResolutionHelper.ToLogLabel(spec.Resolution)} " +
            $"tauMs={(int)Math.Round(spec.TemporalTauSeconds * 1000)} chartFps={spec.ChartFps}");
        ZenveTecDiag.Log(
            $"[RTA] analyzerTimeMs={Volatile.Read(in _rtaLastAnalyzerElapsedMs):0} " +
            $"backlogFrames={_rtaLastBacklogFrames} fallback={fallback}");
    }

    internal string CurrentRtaProfileLogLabel =>
        RtaAnalysisProfileHelper.ToLogLabel(_effectiveRtaAnalysisProfile);

    public bool ShowRtaChartCornerControls => ShowRtaChartOctaveSelector;

    /// <summary>Osemička v rohu grafu — viz <see cref="ShowRtaChartOctaveSelector"/>.</summary>
    public bool ShowRtaChartCornerControlsOnPlot => ShowRtaChartCornerControls;

    /// <summary>Dolná čítačka RTA — len keď nie je v rohu grafu osemička.</summary>
    public bool ShowRtaBandScreenshotLabelOnPlot =>
        ShowRtaChartOctaveSelector
        && IsAnalysisMagnitudeChartRowVisible
        && !ShowRtaChartCornerControlsOnPlot;

    /// <summary>
    /// The temporal corner selector appears only in Technician mode, and only where the octave
    /// selector is shown.
    /// </summary>
    public bool ShowRtaChartTemporalCornerSelector =>
        IsTechnicianMode && ShowRtaChartOctaveSelector;

    public string RtaOctaveCornerOverlayLabel =>
        RtaDisplayResolutionHelper.ToCornerOverlayLabel(SelectedRtaDisplayResolution);

    public string RtaTemporalCornerOverlayLabel =>
        RtaChartTemporalAveragingHelper.ToChartCornerLabel(SelectedRtaChartTemporalSpeed);

    /// <summary>
    /// The current speed is read before Clear so the choice survives the rebuild. If the new mode's
    /// list lacks it (matched case-insensitively), "Slow" is used.
    /// </summary>
    internal void RefreshRtaChartTemporalSpeedOptions()
    {
        string selectedSpeed = SelectedRtaChartTemporalSpeed;
        RtaChartTemporalSpeedOptions.Clear();

        IReadOnlyList<RtaChartTemporalAveragingHelper.SpeedUiItem> items = IsTechnicianMode
            ? RtaChartTemporalAveragingHelper.BuildTechnicianOptions()
            : RtaChartTemporalAveragingHelper.BuildOperatorOptions();

        foreach (var item in items)
            RtaChartTemporalSpeedOptions.Add(item);

        if (!RtaChartTemporalSpeedOptions.Any(o =>
                string.Equals(o.Id, selectedSpeed, StringComparison.OrdinalIgnoreCase)))
        {
            selectedSpeed = "Slow";
        }

        SelectedRtaChartTemporalSpeed = selectedSpeed;
        // The collection property is re-announced after it has been cleared and refilled in place.
        OnPropertyChanged(nameof(RtaChartTemporalSpeedOptions));
    }

    internal void ApplyChartCornerTemporalAveraging()
    {
        RtaChartTemporalAveragingHelper.Apply(
            _rtaSpectrumDisplaySmoother,
            SelectedRtaChartTemporalSpeed);
    }

    /// <summary>
    /// The display style is first synced from the line mode so the rebuilt style list sees the
    /// matching selection. Speed options are set before averaging is applied to the smoother.
    /// </summary>
    internal void InitializeRtaChartCornerControls()
    {
        SyncRtaChartDisplayStyleFromLineMode();
        RefreshRtaChartDisplaySelectors();
        RefreshRtaChartTemporalSpeedOptions();
        ApplyChartCornerTemporalAveraging();
    }

    /// <summary>Overlay vpravo hore pod Octave — Line/Fill len pre live Sound Level RTA.</summary>
    public bool ShowRtaLiveChartDisplaySelectors =>
        NoiseTfChartUiPolicy.ShouldShowRtaLiveChartSelectors(
            _operatorMeasurementMode,
            IsSweepResultViewActive(),
            IsOperatorSweepMode(),
            IsPinkNoiseSignalType(SelectedSignalType),
            _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured,
            AmbientRtaLiveEnabled && IsRtaListening,
            IsSidebarLiveRtaMonitorActive());

    /// <summary>
    /// This label is fixed regardless of mode.
    /// </summary>
    public string RtaChartDisplayOverlayLabel => "RTA";

    /// <summary>
    /// The label comes from the option whose id matches case-insensitively, or "MIC" when none
    /// matches.
    /// </summary>
    public string RtaLiveSourceOverlayLabel =>
        RtaLiveSourceOptions.FirstOrDefault(o =>
            string.Equals(o.Id, SelectedRtaLiveSourceId, StringComparison.OrdinalIgnoreCase))?.Label ?? "MIC";

    /// <summary>
    /// The style falls back to Line when the mode's list lacks it. The source id is captured before
    /// any rebuild and passed as the preferred choice.
    /// </summary>
    internal void RefreshRtaChartDisplaySelectors()
    {
        RtaChartDisplayStyle selectedStyle = SelectedRtaChartDisplayStyle;
        string selectedSourceId = SelectedRtaLiveSourceId;

        RtaChartDisplayStyleOptions.Clear();
        IReadOnlyList<RtaChartDisplayStyle> styles = IsTechnicianMode
            ? RtaChartDisplayStyleHelper.BuildTechnicianStyles()
            : RtaChartDisplayStyleHelper.BuildOperatorStyles();

        foreach (RtaChartDisplayStyle style in styles)
            RtaChartDisplayStyleOptions.Add(new RtaChartDisplayStyleUiItem(style, RtaChartDisplayStyleHelper.ToUiLabel(style)));

        if (!RtaChartDisplayStyleOptions.Any(o => o.Style == selectedStyle))
            selectedStyle = RtaChartDisplayStyle.Line;
        SelectedRtaChartDisplayStyle = selectedStyle;

        RefreshRtaLiveSourceOptions(selectedSourceId);
        OnPropertyChanged(nameof(ShowRtaLiveChartDisplaySelectors));
        OnPropertyChanged(nameof(ShowAnalysisBottomChartTitleBadge));
        OnPropertyChanged(nameof(RtaChartDisplayStyleOptions));
    }

    internal void RefreshRtaLiveSourceOptions(string? preferredSourceId = null)
    {
        string selectedSourceId = preferredSourceId ?? SelectedRtaLiveSourceId;
        // Treated as at least one channel, even with no capture format.
        int channels = Math.Max(_audioEngine.CaptureWaveFormat?.Channels ?? 0, 1);
        int micCh = ResolveAppliedMicInputChannelIndex();
        int refCh = ResolveAppliedRefInputChannelIndex();
        IReadOnlyList<RtaLiveSourceHelper.SourceOption> options = RtaLiveSourceHelper.BuildOptions(
            IsTechnicianMode,
            RefMeterIsInternal,
            channels,
            IsSmaartAsioMeasurementSetup,
            micCh,
            refCh);

        RtaLiveSourceOptions.Clear();
        // Only enabled options are listed. The fallback is the first listed id, or "mic" when the
        // list is empty.
        foreach (RtaLiveSourceHelper.SourceOption option in options.Where(o => o.IsEnabled))
            RtaLiveSourceOptions.Add(new RtaLiveSourceUiItem(option.Id, option.Label, option.IsEnabled));

        if (!RtaLiveSourceOptions.Any(o =>
                string.Equals(o.Id, selectedSourceId, StringComparison.OrdinalIgnoreCase) && o.IsEnabled))
        {
            selectedSourceId = RtaLiveSourceOptions.FirstOrDefault(o => o.IsEnabled)?.Id
                             ?? "mic";
        }

        SelectedRtaLiveSourceId = selectedSourceId;
        OnPropertyChanged(nameof(RtaLiveSourceOptions));
        OnPropertyChanged(nameof(RtaLiveSourceOverlayLabel));
    }

    /// <summary>
    /// The selected source id and the applied and sweep channel settings are mapped to the channel
    /// index the live display reads.
    /// </summary>
    internal int ResolveRtaLiveDisplayChannelIndex(int channelCount)
    {
        return RtaLiveSourceHelper.ResolveChannelIndex(
            SelectedRtaLiveSourceId,
            channelCount,
            IsSmaartAsioMeasurementSetup,
            ResolveAppliedMicInputChannelIndex(),
            ResolveAppliedRefInputChannelIndex(),
            SweepMicInputChannelIndex,
            SweepReferenceSelectionIndex);
    }

    internal bool ShouldApplyMicCalibrationToRtaDisplay()
    {
        return RtaLiveSourceHelper.IsMicCalibrationApplicable(SelectedRtaLiveSourceId);
    }

    /// <summary>
    /// The style is assigned only when it differs from what the current line mode implies.
    /// </summary>
    internal void SyncRtaChartDisplayStyleFromLineMode()
    {
        RtaChartDisplayStyle expected = RtaChartDisplayStyleHelper.FromLineMode(SelectedRtaDisplayLineMode);
        if (SelectedRtaChartDisplayStyle != expected)
            SelectedRtaChartDisplayStyle = expected;
    }
}
