using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;

namespace MineLix.ViewModels;

/// <summary>
/// Technician-only live RTA + coherence: separate short-window accumulator (no sweep log spam),
/// one plot write per applied chart frame via <see cref="ApplyRtaMeasuredChartWithCoherence"/>.
/// </summary>
public partial class MainViewModel
{
    private bool IsPinkNoiseMeasureActive() =>
        IsMeasuring && IsPinkNoiseSignalType(SelectedSignalType) && !IsNoiseTfOperatorMode();

    /// <summary>Rovnaká pravda ako v <see cref="ProcessRtaFrameOnWorkerAsync"/> pre tick z Pink Noise timera.</summary>
    private bool ShouldApplyRtaChartRedrawNow() =>
        IsPinkRtaHighRefreshDisplayActive()
        || ShouldRedrawRtaChartNow();

    /// <summary>
    /// Pink počas measure nesmie clear na untrusted frame — zachová segment / last valid RTA dáta.
    /// </summary>
    private bool ShouldClearRtaChartOnMicUntrusted() => !IsPinkNoiseMeasureActive();

    /// <summary>
    /// Queue underrun / backlog — Pink počas measure nečistí chart ani accumulator;
    /// ostatné režimy (live monitor) zostávajú nezmenené.
    /// </summary>
    private bool ShouldClearRtaChartOnQueueRecovery() => !IsPinkNoiseMeasureActive();

    /// <summary>
    /// Only the last session|reason key is kept. A repeating reason therefore logs once per
    /// session, but alternating reasons such as A, B, A log three times.
    /// </summary>
    private void LogRtaChartSkipOnce(string reason, string? detail = null)
    {
        long session = Volatile.Read(ref _rtaSessionId);
        var key = $"{session}|{reason}";
        if (string.Equals(_rtaLastChartSkipLoggedKey, key, StringComparison.Ordinal))
            return;

        _rtaLastChartSkipLoggedKey = key;
        if (string.IsNullOrWhiteSpace(detail))
            ZenveTecDiag.Log($"[RTA] chart skipped reason={reason}");
        else
            ZenveTecDiag.Log($"[RTA] chart skipped reason={reason} {detail}");

        DiagnosticLog.RtaChart($"points=0 update=false reason={reason}");
    }

    private void ResetRtaChartRedrawThrottle()
    {
        _rtaLastChartAppliedTicks = 0;
        ResetRtaChartPlotThrottle();
    }

    private void ResetRtaChartPlotThrottle()
    {
        _rtaLastChartPlotTicks = 0;
    }

    /// <summary>
    /// Rate-limited to one entry per 0.25 s. A stored tick of 0 means the next call logs at once,
    /// so it logs right after ResetRtaChartRedrawThrottle.
    /// </summary>
    private void LogRtaChartApplied(int pointCount, long analyzerMs)
    {
        long now = Stopwatch.GetTimestamp();
        long minTicks = (long)(Stopwatch.Frequency * 0.25);
        if (_rtaLastChartAppliedTicks > 0 && now - _rtaLastChartAppliedTicks < minTicks)
            return;

        _rtaLastChartAppliedTicks = now;
        ZenveTecDiag.Log($"[RTA] chart applied points={pointCount} analyzerMs={analyzerMs}");
        DiagnosticLog.RtaChart($"points={pointCount} update=true analyzerMs={analyzerMs}");
    }

    /// <summary>Pink Noise Measure: nový frame sa nesmie zahodiť len kvôli stejnému sequence z Mic RTA.</summary>
    private bool ShouldSkipRtaStaleSequenceDuringPinkMeasure(
        long latestSequence,
        int availableFrames,
        int requiredFftFrames)
    {
        // Outside pink measure, any positive sequence that was already analyzed is skipped. During
        // pink measure a repeat is skipped when too few frames are queued. Otherwise it is skipped
        // unless the bypass check asks for it to be analyzed again.
        if (!IsPinkNoiseMeasureActive())
            return latestSequence > 0 && latestSequence == Volatile.Read(in _lastRtaAnalyzedSequence);

        if (latestSequence <= 0)
            return false;

        if (latestSequence != Volatile.Read(in _lastRtaAnalyzedSequence))
            return false;

        if (availableFrames < requiredFftFrames)
            return true;

        if (ShouldBypassPinkRtaStaleSequenceSkip())
        {
            if (IsPinkRtaChartCurrentlyEmpty())
                LogPinkRtaStaleSkipBypassed("ChartEmpty");
            else
                LogPinkRtaStaleSkipBypassed("AccumulatorWithoutPlottedChart");
            return false;
        }

        LogPinkRtaStaleSkipAllowed(latestSequence);
        LogRtaChartSkipOnce("StaleSequence", $"seq={latestSequence}");
        return true;
    }

    /// <summary>
    /// Clearing the stored FFT size means the next build does not trigger a size-change reset. The
    /// smoother then reseeds from the first fresh trace.
    /// </summary>
    internal void ResetRtaCoherenceDisplayState(string reason)
    {
        _rtaCoherenceAccumulator.Reset();
        _rtaCoherenceGamma2Smoothed = null;
        _rtaCoherenceLastFftSize = 0;
        ZenveTecDiag.Log($"[RTA] coherence display reset reason={reason}");
    }

    internal bool TryBuildLiveRtaCoherenceGamma2(
        ReadOnlySpan<float> interleaved,
        int channels,
        bool isSmaartAsio,
        int asioRefChannelIndex,
        int asioMicChannelIndex,
        int sweepMicChannelIndex,
        int sweepReferenceSelectionIndex,
        double sampleRateHz,
        int fftSize,
        IReadOnlyList<double> targetFreqHz,
        double smoothDtSeconds,
        out double[] coherenceGamma2)
    {
        // Every false return leaves an empty array in the out value.
        coherenceGamma2 = Array.Empty<double>();

        if (!TransferFunctionCoherenceHelper.TryResolveDuplexRefMicChannels(
                channels,
                isSmaartAsio,
                asioRefChannelIndex,
                asioMicChannelIndex,
                sweepReferenceSelectionIndex,
                sweepMicChannelIndex,
                out int refCh,
                out int micCh))
        {
            return false;
        }

        // Segments built at a different FFT size are discarded. The first call, with a stored size
        // of 0, does not reset.
        if (_rtaCoherenceLastFftSize > 0 && _rtaCoherenceLastFftSize != fftSize)
            _rtaCoherenceAccumulator.Reset();

        _rtaCoherenceLastFftSize = fftSize;

        // Frames to extract, bounded to 1–4 FFT lengths. For example, 40000 interleaved values on
        // 2 channels give 20000 frames, which clamp to 16384 for an FFT size of 4096.
        int targetFrames = Math.Clamp(
            interleaved.Length / Math.Max(1, channels),
            fftSize,
            fftSize * 4);

        if (!TransferFunctionCoherenceHelper.TryExtractRefMicMono(
                interleaved,
                channels,
                refCh,
                micCh,
                targetFrames,
                out float[] refMono,
                out float[] micMono))
        {
            return false;
        }

        // Returns false when no new Welch segment was built, and below when fewer than 4 effective
        // segments exist.
        int built = _rtaCoherenceAccumulator.PushWelchSegments(refMono, micMono, fftSize);
        if (built <= 0)
            return false;

        if (!_rtaCoherenceAccumulator.TryGetGamma2OnFrequencyGrid(
                targetFreqHz,
                fftSize,
                sampleRateHz,
                out double[] freshGamma2,
                minFrameCount: 4))
        {
            return false;
        }

        // A non-positive step returns the fresh trace and leaves the smoother state as it was.
        coherenceGamma2 = smoothDtSeconds > 0
            ? SmoothRtaCoherenceGamma2(freshGamma2, smoothDtSeconds)
            : freshGamma2;
        return true;
    }

    private double[] SmoothRtaCoherenceGamma2(double[] raw, double dtSeconds)
    {
        // The first trace, or one with a new grid length, seeds the smoother unsmoothed. Copies
        // are returned, so callers cannot change the stored state.
        if (_rtaCoherenceGamma2Smoothed == null || _rtaCoherenceGamma2Smoothed.Length != raw.Length)
        {
            _rtaCoherenceGamma2Smoothed = (double[])raw.Clone();
            return (double[])_rtaCoherenceGamma2Smoothed.Clone();
        }

        const double tauSec = 0.12;
        // The time constant is at least 0.12 s and at least four steps, so alpha never exceeds 1 −
        // e^−0.25 ≈ 0.22. For example, dt 0.02 s gives 0.12 s and alpha ≈ 0.15, while dt 0.05 s
        // gives 0.2 s and alpha ≈ 0.22.
        double effectiveDt = Math.Max(tauSec, dtSeconds * 4d);
        double alpha = 1d - Math.Exp(-dtSeconds / effectiveDt);
        for (int i = 0; i < raw.Length; i++)
        {
            // A non-finite fresh bin keeps the previous value. A non-finite previous value is
            // replaced outright.
            if (!double.IsFinite(raw[i]))
                continue;

            double prev = _rtaCoherenceGamma2Smoothed[i];
            _rtaCoherenceGamma2Smoothed[i] = double.IsFinite(prev)
                ? prev + alpha * (raw[i] - prev)
                : raw[i];
        }

        return (double[])_rtaCoherenceGamma2Smoothed.Clone();
    }

    internal void ApplyRtaMeasuredChartWithCoherence(
        double[] plotFreq,
        double[] plotDb,
        double[]? coherenceGamma2,
        IReadOnlyList<double>? coherenceSourceFreqHz = null,
        bool useLightInvalidation = true)
    {
        if (AnalysisPlot == null)
            return;

        double[]? coherenceResampled = null;
        if (coherenceGamma2 is { Length: > 0 })
        {
            // A trace of matching length is taken as already on the plot grid. Otherwise it is
            // resampled only when its source frequency count matches its length. Failing that, it
            // is dropped and the chart draws without coherence.
            if (coherenceGamma2.Length == plotFreq.Length)
                coherenceResampled = coherenceGamma2;
            else if (coherenceSourceFreqHz is { Count: > 0 })
            {
                var src = coherenceSourceFreqHz;
                if (src.Count == coherenceGamma2.Length)
                {
                    coherenceResampled = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                        src,
                        coherenceGamma2,
                        plotFreq);
                }
            }
        }

        // When the chart update fails, axes and series visibility are left untouched.
        if (!TryUpdateMeasuredSpectrumOnChart(
                plotFreq,
                plotDb,
                false,
                MeasuredSeriesSourceKind.RtaMeasured,
                coherenceResampled,
                useLightInvalidation))
        {
            return;
        }

        // Live RTA + Coherence: dB vs 20 µPa must not ride the HS measurement axis (often 20…134 or negative dBFS).
        if (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
        {
            ApplyRtaMagnitudeAxisForLiveRtaSpl();
        }
        else if (IsPinkNoiseSignalType(SelectedSignalType))
        {
            ApplyRtaMagnitudeAxisForCurrentMode();
        }

        AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(
            AnalysisPlot,
            ShouldShowRtaMeasuredLineTrace());
        RefreshRtaMeasuredChartStyle();
        // Coherence is shown only when the overlay is allowed and a resampled trace exists.
        AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(
            AnalysisPlot,
            ShouldShowRtaMeasuredLineTrace(),
            ShouldShowLiveRtaCoherenceOnChart(magnitudeRowVisible: true)
            && coherenceResampled is { Length: > 0 },
            useLightInvalidation);
        EnsurePinkRtaMeasuredVisibleWhenMeasuring();
    }

    /// <summary>
    /// Technician-only RTA coherence across Sweep + live RTA when a valid REF+MIC
    /// coherence window is available. Operator burden stays low: one toggle, info text only.
    /// </summary>
    internal bool ShouldShowCoherenceOnChart(bool magnitudeRowVisible = true) =>
        ShouldShowCoherenceOverlayForCurrentChart(magnitudeRowVisible);

    /// <summary>
    /// Live RTA kontext pre coherence: Mic RTA alebo Pink RTA bez platného sweepu (nie noise TF operator).
    /// </summary>
    internal bool IsLiveRtaCoherenceChartContext() =>
        !IsNoiseTfOperatorMode()
        && (_measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured
            || (IsPinkNoiseSignalType(SelectedSignalType) && !LastSweepValid));

    internal bool ShouldShowCoherenceOverlayForCurrentChart(bool magnitudeRowVisible = true)
    {
        // Clean view always hides coherence. Once the sweep check passes, non-live charts show it,
        // while live RTA charts also need Technician mode and the technician toggle.
        if (IsOperatorRtaCleanView)
            return false;

        if (!ShouldShowSweepCoherenceOnChart(magnitudeRowVisible))
            return false;

        return !IsLiveRtaCoherenceChartContext()
               || (IsTechnicianMode && TechnicianRtaCoherenceOverlayEnabled);
    }

    private bool CoherenceSeriesHasDrawablePointsOnChart()
    {
        return AnalysisPlot is not null
               && AnalysisPlotFactory.CoherenceSeriesHasDrawablePoints(AnalysisPlot);
    }

    /// <summary>
    /// Posledný verified sweep, vykreslená coherence série alebo live RTA REF→MIC (niekedy vidíš čiary bez <see cref="LastSweepValid" />).
    /// </summary>
    internal bool HasRtaOrSweepCoherenceAvailable() =>
        LastSweepValid
        || CoherenceSeriesHasDrawablePointsOnChart()
        || (_lastMeasuredCoherenceGamma2 is { Length: > 0 });

    public bool ShowTechnicianRtaCoherenceToggle =>
        IsTechnicianMode && ShowOperatorRtaTechnicianSelectors;

    /// <summary>
    /// Jeden info riadok v ľavom hornom rohu RTA grafu. Prázdny mimo Technician režimu,
    /// keď je coherence overlay vypnutý, alebo keď je coherence k dispozícii.
    /// </summary>
    public string RtaCoherenceOverlayStatusText => BuildRtaCoherenceOverlayStatusText();

    /// <summary>Či má riadok nad RTA grafom nejaký text.</summary>
    public bool ShowRtaCoherenceOverlayStatusText =>
        !string.IsNullOrWhiteSpace(RtaCoherenceOverlayStatusText);

    private string BuildRtaCoherenceOverlayStatusText()
    {
        if (!IsTechnicianMode || !TechnicianRtaCoherenceOverlayEnabled)
            return string.Empty;

        // Text appears only in Technician mode with the overlay on and no coherence available from
        // the sweep, the plotted series or live REF+MIC.
        return HasRtaOrSweepCoherenceAvailable()
            ? string.Empty
            : "Coherence unavailable — requires trusted REF + MIC.";
    }

    /// <summary>Relatívna normalizácia len pre Pink RTA — Mic RTA ukazuje absolútnu hladinu.</summary>
    private bool ShouldApplyRtaRelativeDisplayNormalization()
    {
        if (SelectedRtaDisplayLevelMode != RtaDisplayLevelMode.RelativeNormalized)
            return false;

        // Only Pink noise or RTA-measured data can be normalised. The live mic monitor chart
        // always stays absolute.
        if (!IsPinkNoiseSignalType(SelectedSignalType) && _measuredSeriesSource != MeasuredSeriesSourceKind.RtaMeasured)
            return false;

        // Separátne Mic RTA okno (HS pripojené a monitoreuje sa mikrofón) → okamžite
        // absolútne dB SPL. Mode toggle Relative vo Sweep paneli to neprepisuje, pretože
        // ide o iný posudzovací priestor (Mic RTA = absolutná akustická udalosť,
        // Relative = tonálne porovnanie vo vedľa seba režime po pink-noise meraní).
        if (IsLiveRtaMonitorChartActive())
            return false;

        bool skip = RtaMicAmplitudeDisplayHelper.ShouldSkipRelativeNormalizationForLiveMicRta(
            IsPinkNoiseSignalType(SelectedSignalType),
            IsPinkNoiseMeasureActive(),
            IsPinkRtaLiveDisplayActive(),
            AmbientRtaLiveEnabled,
            IsRtaListening,
            HasFrozenPinkRtaOperatorDisplay());

        return !skip;
    }

    /// <summary>
    /// Frozen display v Pink RTA reprezentuje merané výsledky a nesmie byť prepísaný absolutnou
    /// live RTA dB počas Measure.
    /// </summary>
    private bool HasFrozenPinkRtaOperatorDisplay() =>
        IsPinkNoiseSignalType(SelectedSignalType)
        && (_measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured
            || LastRtaMeasurementValid
            || _freezeMeasuredUntilNextMeasure
            || (_lastDisplayedRtaPlotFreq is { Length: > 0 } && _lastDisplayedRtaPlotDb is { Length: > 0 }));
}
