/*
 * Turns sweep capture results into the level, correlation and quality text of the Safe Shell
 * panel, and decides what the C coherence hotkey does. Levels come either from a snapshot taken
 * during capture or from a full measurement result. Both write per-channel dBFS text and classify
 * REF and MIC into signal bands kept in private fields. UpdateSafeShellLevelLines later reads
 * those fields with LastSweepValid to choose between full, capture-only and empty lines.
 * UpdateSweepCaptureQualityFromResult chains the level update, advisor refresh, quality
 * finalization and user error emission in a fixed order, and two clear methods reset either all of
 * this state or only the analysis part. The coherence members route the hotkey to the sweep
 * overlay or the Noise TF overlay, or refuse it with a toast.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    public string BetaIoRoutingTooltip =>
        "REF chuẩn để đo TF phải là dry loopback trước DSP/filter. "
        + "Nếu REF lấy sau DSP, HPF/EQ/crossover có thể bị triệt tiêu.";

    /// <summary>
    /// True only for a valid last sweep whose REF band is Low, Good or High; NoSignal and Clip
    /// count as not OK.
    /// </summary>
    internal bool HasLastSweepCaptureRefOk =>
        LastSweepValid && _lastSweepCaptureRefBand is
            LiveSignalBand.Low or LiveSignalBand.Good or LiveSignalBand.High;

    internal void ApplySweepCaptureLevelSnapshot(SweepCaptureLevelSnapshot snapshot)
    {
        // The flag and note are stored before the success check, so a failed snapshot clears the
        // flag and still keeps its reason.
        _hasLastSweepCaptureSnapshot = snapshot.Success;
        _lastSweepCaptureSnapshotNote = snapshot.UnavailableReason;

        if (!snapshot.Success)
        {
            // On failure, mic levels are applied only when a reason is given and mic RMS is
            // positive; REF text and bands keep their earlier values.
            if (!string.IsNullOrWhiteSpace(snapshot.UnavailableReason) && snapshot.MicRmsLinear > 0)
                ApplyMicLevelsFromSnapshot(snapshot.MicRmsLinear, snapshot.MicPeakLinear);
            RefreshSafeShellIoDisplay();
            return;
        }

        // An internal reference has no measured REF channel, so its text shows dashes and its band
        // is forced to Good, which lets HasLastSweepCaptureRefOk pass.
        if (snapshot.IsInternalReference)
        {
            LastSweepRefRmsDbfs = "—";
            LastSweepRefPeakDbfs = "—";
            _lastSweepCaptureRefBand = LiveSignalBand.Good;
        }
        else
        {
            LastSweepRefRmsDbfs = SweepCaptureLevelSnapshotService.FormatLinearDbfs(snapshot.RefRmsLinear);
            LastSweepRefPeakDbfs = SweepCaptureLevelSnapshotService.FormatLinearDbfs(snapshot.RefPeakLinear);
            _lastSweepCaptureRefBand = ClassifyCaptureLinear(
                snapshot.RefRmsLinear,
                snapshot.RefPeakLinear);
        }

        ApplyMicLevelsFromSnapshot(snapshot.MicRmsLinear, snapshot.MicPeakLinear);
        RefreshSafeShellIoDisplay();
    }

    private void ApplyMicLevelsFromSnapshot(double micRms, double micPeak)
    {
        LastSweepMicRmsDbfs = SweepCaptureLevelSnapshotService.FormatLinearDbfs(micRms);
        LastSweepMicPeakDbfs = SweepCaptureLevelSnapshotService.FormatLinearDbfs(micPeak);
        _lastSweepCaptureMicBand = ClassifyCaptureLinear(micRms, micPeak);
    }

    internal bool HasLastSweepCaptureSnapshot => _hasLastSweepCaptureSnapshot;

    /// <summary>
    /// Levels are formatted with FormatRmsDbfs, unlike the snapshot path, which uses the snapshot
    /// service formatter.
    /// </summary>
    internal void ApplySweepCaptureLevelsFast(SweepMeasurementResult result)
    {
        LastSweepRefRmsDbfs = FormatRmsDbfs(result.RefRmsLinear);
        LastSweepRefPeakDbfs = FormatRmsDbfs(result.RefPeakLinear);
        LastSweepMicRmsDbfs = FormatRmsDbfs(result.MicRmsLinear);
        LastSweepMicPeakDbfs = FormatRmsDbfs(result.MicPeakLinear);
        LastSweepCorrelationText = AlignmentCorrelationSemantics.FormatAbs(result.AlignmentCorrelation);
        LastSweepDelayMsText = result.TotalMeasuredDelayMs.ToString("0.###", CultureInfo.InvariantCulture);

        _lastSweepCaptureCorrelation = result.AlignmentCorrelation;
        // The band fields must be set before BuildLastSweepQualityStatus below, which reads them
        // for its REF/MIC tags.
        _lastSweepCaptureRefBand = ClassifyCaptureLinear(
            result.RefRmsLinear,
            result.RefPeakLinear);
        _lastSweepCaptureMicBand = ClassifyCaptureLinear(
            result.MicRmsLinear,
            result.MicPeakLinear);

        CaptureAdvisorDbfsFromResult(result);
        LastSweepQualityStatus = BuildLastSweepQualityStatus(result);

        // The warning flag and its text are set together from the same threshold test, and both
        // are cleared when the delay strength is sufficient.
        var delayWeak = AlignmentCorrelationSemantics.IsDelayStrengthBelow(
            result.AlignmentCorrelation,
            SweepUnreliableCorrelationThreshold);
        ShowSafeShellLowCorrelationWarning = delayWeak;
        SafeShellLowCorrelationWarningText = delayWeak
            ? "Delay strength thấp — correlation |r| < 0.20. Kiểm tra routing/gain/loopback hoặc dùng Internal sweep để test nhanh."
            : string.Empty;

        RefreshChartDelayDistancePanel(result);
        NotifyChartDelayPanelDisplayChanged();
    }

    /// <summary>
    /// Order matters: levels and bands come first, the advisor reads them, then quality is
    /// finalized from the capture. Error emission reads the finalized quality kind, so moving it
    /// earlier would report the previous sweep's quality.
    /// </summary>
    internal void UpdateSweepCaptureQualityFromResult(SweepMeasurementResult result)
    {
        ApplySweepCaptureLevelsFast(result);
        RefreshMeasurementQualityAdvisor();
        FinalizeLastMeasurementQualityFromCapture();
        SyncDspPathGateFromLastSweep();
        RefreshSafeShellIoDisplay();
        TryEmitSweepUserErrorAfterQualityFromResult(result);
        TryRunRefPathDiagnostic(result);
    }

    /// <summary>
    /// Emits at most one toast. It checks a LowConfidence or Poor quality kind first, then raw
    /// correlation below the advisor threshold, then an untrusted delay in the external TF metrics.
    /// </summary>
    private void TryEmitSweepUserErrorAfterQualityFromResult(SweepMeasurementResult result)
    {
        var kind = _lastMeasurementQualitySnapshot.Kind;
        if (kind is LastMeasurementQualityKind.LowConfidence or LastMeasurementQualityKind.Poor)
        {
            TryEmitSweepUserError(
                BuildSweepUserErrorContext(
                    correlation: result.AlignmentCorrelation,
                    qualityKind: kind),
                toast: true);
            return;
        }

        if (AlignmentCorrelationSemantics.IsDelayStrengthBelow(
                result.AlignmentCorrelation,
                AdvisorCorrLowThreshold))
        {
            TryEmitSweepUserError(
                BuildSweepUserErrorContext(
                    correlation: result.AlignmentCorrelation),
                toast: true);
            return;
        }

        // The property pattern matches only when external TF metrics exist; with none, nothing
        // more is emitted.
        if (_lastExternalTfMetrics is { } ext
            && !DelayTrustPolicy.IsDelayTrustedForTf(ext.AlignmentCorrelationAtForcedDelay))
        {
            TryEmitSweepUserError(
                BuildSweepUserErrorContext(
                    correlation: ext.AlignmentCorrelationAtForcedDelay,
                    delayTrusted: false),
                toast: true);
        }
    }

    /// <summary>
    /// Full reset: dashes for text, NoSignal bands, and NaN rather than 0 for the cached dBFS
    /// values. Clearing the snapshot flag makes UpdateSafeShellLevelLines show the empty "Last REF:
    /// —" lines.
    /// </summary>
    internal void ClearSweepCaptureQuality()
    {
        LastSweepRefRmsDbfs = "—";
        LastSweepRefPeakDbfs = "—";
        LastSweepMicRmsDbfs = "—";
        LastSweepMicPeakDbfs = "—";
        LastSweepCorrelationText = "—";
        LastSweepDelayMsText = "—";
        LastSweepQualityStatus = "—";
        _lastSweepCaptureRefBand = LiveSignalBand.NoSignal;
        _lastSweepCaptureMicBand = LiveSignalBand.NoSignal;
        _lastSweepCaptureCorrelation = 0;
        _lastSweepCaptureRefDbfs = double.NaN;
        _lastSweepCaptureMicDbfs = double.NaN;
        _hasLastSweepCaptureSnapshot = false;
        _lastSweepCaptureSnapshotNote = null;
        ShowSafeShellLowCorrelationWarning = false;
        SafeShellLowCorrelationWarningText = string.Empty;
        ClearRefPathFilteredWarning();
        ClearLastMeasurementQuality();
        RefreshMeasurementQualityAdvisor();
        RefreshSafeShellIoDisplay();
        NotifyChartDelayPanelDisplayChanged();
    }

    /// <summary>
    /// Clears sweep FFT/🎯 quality after a failed postprocess while keeping capture REF/MIC levels.
    /// </summary>
    internal void ClearSweepAnalysisQualityKeepCaptureSnapshot(string? analysisFailureReason = null, bool diagnosticPreviewOnly = false)
    {
        // REF/MIC level text, bands and the snapshot flag are left untouched, so the panel can
        // still show capture-only lines after a failed analysis.
        LastSweepCorrelationText = "—";
        LastSweepDelayMsText = "—";
        LastSweepQualityStatus = "—";
        _lastSweepCaptureCorrelation = 0;
        _lastSweepCaptureRefDbfs = double.NaN;
        _lastSweepCaptureMicDbfs = double.NaN;
        ShowSafeShellLowCorrelationWarning = false;
        SafeShellLowCorrelationWarningText = string.Empty;
        ClearRefPathFilteredWarning();
        FinalizeLastMeasurementQualityFromCapture();
        // A failure reason or preview-only flag downgrades the freshly finalized snapshot; with
        // neither, the snapshot finalized from capture stands. A null reason with preview-only
        // uses the text "analysis failed.".
        if (!string.IsNullOrWhiteSpace(analysisFailureReason) || diagnosticPreviewOnly)
        {
            _lastMeasurementQualitySnapshot = LastMeasurementQualityEvaluator.ApplyAnalysisFailure(
                _lastMeasurementQualitySnapshot,
                analysisFailureReason ?? "analysis failed.",
                diagnosticPreviewOnly);
            LastMeasurementQualityLine = LastMeasurementQualityDisplayHelper.FormatLastQualityCompactLine(
                _lastMeasurementQualitySnapshot);
            RefreshSuggestEqBlockedByLastMeasurementQuality();
            RefreshPolarityVerdictFromLastMeasurementQuality();
            OnPropertyChanged(nameof(LastMeasurementQualitySnapshot));
        }

        RefreshMeasurementQualityAdvisor();
        RefreshSafeShellIoDisplay();
    }

    /// <summary>
    /// Priority: low delay strength, then inverted polarity, then band tags, e.g. REF Good and MIC
    /// High give "REF OK · MIC HOT".
    /// </summary>
    private string BuildLastSweepQualityStatus(SweepMeasurementResult result)
    {
        if (AlignmentCorrelationSemantics.IsDelayStrengthBelow(
                result.AlignmentCorrelation,
                SweepUnreliableCorrelationThreshold))
        {
            return "UNRELIABLE (delay strength low)";
        }

        // A missing polarity result counts as Unknown and falls through to the band tags.
        var polarity = _lastSweepPolarityResult?.DetectedPolarity ?? MeasuredPolarityKind.Unknown;
        if (polarity == MeasuredPolarityKind.Negative)
            return "POLARITY INVERTED (~180°)";

        var refTag = FormatCaptureBandTag(_lastSweepCaptureRefBand);
        var micTag = FormatCaptureBandTag(_lastSweepCaptureMicBand);
        return $"REF {refTag} · MIC {micTag}";
    }

    private static LiveSignalBand ClassifyCaptureLinear(double rmsLinear, double peakLinear)
    {
        // Zero, negative, NaN or infinite RMS maps to NoSignal before Log10, which would yield
        // negative infinity or NaN; e.g. RMS 0.1 gives -20 dB.
        if (rmsLinear <= 0 || double.IsNaN(rmsLinear) || double.IsInfinity(rmsLinear))
            return LiveSignalBand.NoSignal;

        var rmsDb = 20.0 * Math.Log10(rmsLinear);
        // The peak is passed as a linear value narrowed to float, while RMS is passed in dB.
        return LiveSignalClassifier.ClassifyCold(rmsDb, (float)peakLinear);
    }

    /// <summary>
    /// Any band value not listed maps to a dash.
    /// </summary>
    private static string FormatCaptureBandTag(LiveSignalBand band) => band switch
    {
        LiveSignalBand.NoSignal => "MISS",
        LiveSignalBand.Low => "LOW",
        LiveSignalBand.Good => "OK",
        LiveSignalBand.High => "HOT",
        LiveSignalBand.Clip => "CLIP",
        _ => "—",
    };

    /// <summary>
    /// Recomputed on every read from the current flow and quality state, so it follows the live
    /// measurement stages without a cached value.
    /// </summary>
    private bool IsLiveMeterIdleAfterSweep =>
        LiveSignalMeterDisplayPolicy.IsPostSweepIdle(
            new LiveSignalMeterDisplayPolicy.PostSweepIdleInput(
                LastSweepValid,
                IsMeasuring,
                _measurementFlowTracker.Preparing,
                _measurementFlowTracker.Finalizing,
                IsSweepAnalysisRunning,
                IsMeasureRunGateBusy,
                _lastMeasurementQualitySnapshot.Kind));

    private void UpdateSafeShellLevelLines()
    {
        // The internal REF line omits the dBFS unit that the other lines show.
        if (RefMeterIsInternal)
        {
            SafeShellLiveRefLine = $"Live REF: {RefLampTagDisplay} · internal · {RefLevelDbText}";
        }
        else if (IsLiveMeterIdleAfterSweep && RefLiveBand is
                     LiveSignalBand.NoSignal or LiveSignalBand.Low)
        {
            SafeShellLiveRefLine = $"Live REF: idle · {RefLevelDbText} dBFS (sau sweep — noise floor bình thường)";
        }
        else
        {
            SafeShellLiveRefLine = $"Live REF: {RefLampTagDisplay} · {RefLevelDbText} dBFS";
        }

        if (IsLiveMeterIdleAfterSweep && MicLiveBand is
                LiveSignalBand.NoSignal or LiveSignalBand.Low)
        {
            SafeShellLiveMicLine = $"Live MIC: idle · {MicLevelDbText} dBFS (sau sweep — noise floor bình thường)";
        }
        else
        {
            SafeShellLiveMicLine = $"Live MIC: {MicLampTagDisplay} · {MicLevelDbText} dBFS";
        }

        // Three states: no valid sweep and no snapshot gives dashes; a snapshot alone gives
        // capture levels with correlation pending; a valid sweep gives full lines.
        if (!LastSweepValid && !_hasLastSweepCaptureSnapshot)
        {
            SafeShellLastRefLine = "Last REF: —";
            SafeShellLastMicLine = "Last MIC: —";
            SafeShellLastCorrLine = "Corr: —";
            return;
        }

        if (!LastSweepValid && _hasLastSweepCaptureSnapshot)
        {
            // The INT tag follows the current RefMeterIsInternal setting, not the snapshot's
            // internal flag.
            var refTagCapture = RefMeterIsInternal
                ? "INT"
                : FormatCaptureBandTag(_lastSweepCaptureRefBand);
            SafeShellLastRefLine = $"Last REF: {refTagCapture} · {LastSweepRefRmsDbfs} dBFS (capture active window)";
            SafeShellLastMicLine =
                $"Last MIC: {FormatCaptureBandTag(_lastSweepCaptureMicBand)} · {LastSweepMicRmsDbfs} dBFS (capture active window)";
            SafeShellLastCorrLine = "Corr: — (analysis chưa hoàn tất)";
            return;
        }

        var refTag = FormatCaptureBandTag(_lastSweepCaptureRefBand);
        var micTag = FormatCaptureBandTag(_lastSweepCaptureMicBand);
        SafeShellLastRefLine = $"Last REF: {refTag} · {LastSweepRefRmsDbfs} dBFS";
        SafeShellLastMicLine = $"Last MIC: {micTag} · {LastSweepMicRmsDbfs} dBFS";
        // The delay part is appended only when delay text was set, i.e. not the dash written by
        // the clear methods.
        SafeShellLastCorrLine =
            $"Corr {LastSweepCorrelationText}" +
            (LastSweepDelayMsText != "—" ? $" · Delay {LastSweepDelayMsText} ms (capture)" : string.Empty);
    }

    public string SweepCoherenceHotkeyHint => SweepCoherenceOverlayEnabled
        ? "Coherence đỏ: BẬT (C = ẩn)"
        : "Coherence đỏ: ẨN (C = hiện)";

    public string NoiseTfCoherenceOverlayStatusText =>
        NoiseTfCoherenceStatusPolicy.FormatOverlayStatusLine(
            IsNoiseTfCoherenceOverlayVisible,
            NoiseTfCoherenceMean);

    public System.Windows.Media.Brush NoiseTfCoherenceOverlayStatusBrush =>
        NoiseTfCoherenceStatusPolicy.ResolveOverlayStatusBrush(
            IsNoiseTfCoherenceOverlayVisible,
            NoiseTfCoherenceMean);

    public string NoiseTfCoherenceOverlayTooltip
    {
        get
        {
            // The tooltip appends the render debug summary on a new line only when that summary is
            // non-blank.
            var pct = NoiseTfCoherenceStatusPolicy.FormatPercent(NoiseTfCoherenceMean);
            var tip = "C = bật/tắt overlay. Độ tin cậy (γ²) ≈ " + pct +
                ". Đường đỏ trên Mag = per-bin coherence (màu trace ≠ màu status).";
            return string.IsNullOrWhiteSpace(NoiseTfCoherenceRenderDiagSummary)
                ? tip
                : tip + "\nDebug: " + NoiseTfCoherenceRenderDiagSummary;
        }
    }

    /// <summary>Alias for log/debug — same as overlay status line.</summary>
    public string NoiseTfCoherenceOverlayDiagnosticText => NoiseTfCoherenceOverlayStatusText;

    /// <summary>
    /// The row flag defaults to true, so callers without a magnitude row check depend only on the
    /// user toggle.
    /// </summary>
    internal bool ShouldShowSweepCoherenceOnChart(bool magnitudeRowVisible = true) =>
        SweepCoherenceOverlayEnabled && magnitudeRowVisible;

    /// <summary>
    /// Checks run in order: an active wizard pink accumulation always blocks, Noise TF mode never
    /// blocks, and available coherence unblocks. After that a pink signal type blocks, and
    /// otherwise the hotkey is blocked only when ambient RTA is live with no valid sweep.
    /// </summary>
    internal bool IsSweepCoherenceHotkeyBlockedByRtaContext()
    {
        if (IsAutoEqWizardPinkAccumulationActive)
            return true;

        if (IsNoiseTfOperatorMode())
            return false;

        if (HasRtaOrSweepCoherenceAvailable())
            return false;

        if (IsPinkNoiseSignalType(SelectedSignalType))
            return true;

        return AmbientRtaLiveEnabled && !LastSweepValid;
    }

    internal bool CanUseSweepCoherenceOverlay()
    {
        // Noise TF mode ignores the RTA blocking rules and only needs a coherence target on its
        // own plot.
        if (IsNoiseTfOperatorMode())
            return HasNoiseTfCoherenceHotkeyTarget();

        return !IsSweepCoherenceHotkeyBlockedByRtaContext() && HasRtaOrSweepCoherenceAvailable();
    }

    internal bool ShouldApplySweepCoherenceToChart() =>
        ShouldShowSweepCoherenceOnChart() && CanUseSweepCoherenceOverlay();

    private bool HasNoiseTfCoherenceHotkeyTarget()
    {
        // Needs a plot; then either overlay points already on it, or coherence samples in the last
        // rendered frame or the last measurement frame.
        if (AnalysisPlot is null)
            return false;
        if (AnalysisPlotFactory.NoiseTfCoherenceOverlayHasPoints(AnalysisPlot))
            return true;
        var renderedCoh = _noiseTfLastRenderedDisplayFrame?.CoherenceDisplay.Length ?? 0;
        var frameCoh = _noiseTfLastMeasurementFrame?.Coherence.Length ?? 0;
        return renderedCoh > 0 || frameCoh > 0;
    }

    internal void ToggleSweepCoherenceFromHotkey()
    {
        // Noise TF mode toggles its own overlay state and never touches
        // SweepCoherenceOverlayEnabled.
        if (IsNoiseTfOperatorMode())
        {
            ToggleNoiseTfCoherenceFromHotkey();
            return;
        }

        if (!CanUseSweepCoherenceOverlay())
        {
            // The refusal reason follows the same order as the blocking checks: wizard, then pink
            // noise without coherence data, then a generic no-data message.
            var reason = IsAutoEqWizardPinkAccumulationActive
                ? "Auto EQ wizard pink — không dùng coherence (C)."
                : IsPinkNoiseSignalType(SelectedSignalType) && !HasRtaOrSweepCoherenceAvailable()
                    ? "Pink noise — cần REF+MIC (2 input) để hiện coherence. Kiểm tra routing."
                    : "Chưa có dữ liệu coherence — đo sweep hoặc pink noise (REF+MIC).";
            PushToast(reason);
            ZenveTecDiag.Log($"[Chart] sweepCoherence hotkey ignored context=pinkOrRta reason={reason}");
            return;
        }

        // The flag is flipped before ApplySweepCoherenceOverlayVisibility, which applies the new
        // state to the chart; the status and toast describe the state after the flip.
        SweepCoherenceOverlayEnabled = !SweepCoherenceOverlayEnabled;
        ApplySweepCoherenceOverlayVisibility();
        StatusMessage = SweepCoherenceOverlayEnabled
            ? "Đường coherence đỏ: BẬT — bấm C để ẩn, xem đáp tuyến xanh rõ hơn."
            : "Đường coherence đỏ: ẨN — bấm C để hiện lại.";
        PushToast(StatusMessage);
        ZenveTecDiag.Log($"[Chart] sweepCoherenceVisible={SweepCoherenceOverlayEnabled} source=HotkeyC");
    }

    private void ToggleNoiseTfCoherenceFromHotkey()
    {
        // A refused toggle leaves IsNoiseTfCoherenceOverlayVisible unchanged and only reports
        // through a toast and the log.
        if (AnalysisPlot is null || !HasNoiseTfCoherenceHotkeyTarget())
        {
            PushToast("Noise TF — chưa có coherence. Bấm Start để đo.");
            ZenveTecDiag.Log("[Chart] noiseTfCoherence hotkey ignored reason=Noise TF — chưa có coherence. Bấm Start để đo.");
            return;
        }

        IsNoiseTfCoherenceOverlayVisible = !IsNoiseTfCoherenceOverlayVisible;
        AnalysisPlotFactory.SetNoiseTfCoherenceOverlayVisible(
            AnalysisPlot,
            IsNoiseTfCoherenceOverlayVisible);
        // Diagnostics are published after the plot visibility changes, so they describe the new
        // overlay state.
        PublishNoiseTfCoherenceRenderDiagnostics(AnalysisPlot);
        StatusMessage = NoiseTfCoherenceStatusPolicy.FormatOverlayToggleLine(IsNoiseTfCoherenceOverlayVisible) +
            " — bấm C để đổi.";
        PushToast(StatusMessage);
        ZenveTecDiag.Log(
            $"[Chart] noiseTfCoherenceVisible={IsNoiseTfCoherenceOverlayVisible} source=HotkeyC");
    }
}
