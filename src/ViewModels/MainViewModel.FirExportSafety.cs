/*
 * Manages delay-finder display state, delay-lock modes, the filtered-DUT warning banner, and the
 * safety gating for exporting phase FIR filters. The ETC refresh works in three steps. It cancels
 * any earlier run and bumps a sequence counter, then snapshots its inputs on the calling thread
 * and builds the state on a background thread. It then applies that state on the WPF dispatcher
 * only if the measurement and ETC sequences are both still current. For FIR export, a safety
 * context is first built from measurement quality, driver range, safe band, lab mode and polarity,
 * and then enriched with plan-dependent guards. That enriched context feeds a gate key, which is
 * stored when a verify pass succeeds and compared later to invalidate the verified state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.LinearAlgebra.Double;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// A NaN measured delay with no trust and no insert asks the helper for the empty panel.
    /// </summary>
    private void ClearChartDelayDistancePanel()
    {
        _chartDelayDistancePanel = DelayDistanceDisplayHelper.BuildPanel(new DelayDistanceDisplayHelper.Input(
            MeasuredDelayMs: double.NaN,
            InsertedDelayMs: null,
            InsertedTrust: MeasuredDelayLockTrust.None,
            IsInternalLoopbackRef: false,
            IsSeparateWaveEndpoints: false));
        // The panel field has just been replaced wholesale, so every bound panel property must be
        // re-raised for the view to drop the previous measurement's values.
        NotifyChartDelayDistancePanelChanged();
    }

    /// <summary>
    /// Joins the warning lines with "|" as a fingerprint, so the same warning set produced by
    /// repeated refreshes is logged once. For example, ["A","B"] logs two lines, and an identical
    /// second call logs nothing.
    /// </summary>
    private void LogDelayDistanceWarningsIfNeeded(IReadOnlyList<string> warningLines)
    {
        if (warningLines.Count == 0)
        {
            // Resetting on an empty list means the same warnings coming back after a clean refresh
            // are logged again rather than suppressed.
            _lastDelayDistanceWarningLogFingerprint = string.Empty;
            return;
        }

        var fp = string.Join("|", warningLines);
        if (fp == _lastDelayDistanceWarningLogFingerprint)
            return;

        _lastDelayDistanceWarningLogFingerprint = fp;
        foreach (var line in warningLines)
            ZenveTecDiag.Log($"[DELAY-DISTANCE] warning={line}");
    }

    /// <summary>
    /// Each panel property is derived from the panel field, so a new derived property must be added
    /// here or the view keeps showing a stale value after the panel changes.
    /// </summary>
    private void NotifyChartDelayDistancePanelChanged()
    {
        OnPropertyChanged(nameof(ChartDelayPanelDelaySourceLabel));
        OnPropertyChanged(nameof(ChartDelayPanelDistanceSourceLabel));
        OnPropertyChanged(nameof(ShowChartDelayPanelInsertedSection));
        OnPropertyChanged(nameof(ChartDelayPanelInsertedDelayLabel));
        OnPropertyChanged(nameof(ChartDelayPanelInsertedDelayText));
        OnPropertyChanged(nameof(ChartDelayPanelInsertedDistanceText));
        OnPropertyChanged(nameof(ChartDelayPanelDelayDistanceWarningText));
        OnPropertyChanged(nameof(ShowChartDelayPanelDelayDistanceWarning));
        OnPropertyChanged(nameof(ChartDelayPanelTechnicalTooltip));
        OnPropertyChanged(nameof(ShowChartDelayPanelShortNote));
        NotifyChartDelayPanelDisplayChanged();
    }

    /// <summary>
    /// Cancels and disposes the previous source before replacing it. A superseded background build
    /// then stops early, and its dispatcher callback sees the cancelled token and discards its
    /// result.
    /// </summary>
    internal void QueueDelayFinderEtcRefresh(int measureSeq, string reason)
    {
        _delayFinderEtcCts?.Cancel();
        _delayFinderEtcCts?.Dispose();
        _delayFinderEtcCts = new CancellationTokenSource();
        var token = _delayFinderEtcCts.Token;
        // Interlocked gives each queued refresh a unique, increasing sequence number. The apply
        // step compares it with the latest value so that only the newest queued build can reach
        // the UI.
        var etcSeq = Interlocked.Increment(ref _delayFinderEtcSeq);
        // The inputs are snapshotted here on the calling thread so the background build does not
        // read view-model fields that may change while it runs.
        var buildInput = CaptureDelayFinderEtcBuildInput();
        ZenveTecDiag.Log($"[DelayFinderETC] queued after fastplot seq={measureSeq} etcSeq={etcSeq} reason={reason}");
        // Fire-and-forget is deliberate: the async method catches its own exceptions, so the
        // discarded task does not fault silently with an unhandled error.
        _ = RunDelayFinderEtcRefreshAsync(measureSeq, etcSeq, buildInput, token);
    }

    private DelayFinderEtcAnalyzer.BuildInput CaptureDelayFinderEtcBuildInput()
    {
        // The locked delay is passed as NaN unless a lock trust level exists and the value is
        // finite. For example, trust None with 3.2 ms gives NaN, and any trust with a NaN lock
        // also gives NaN. The same rule is repeated in RefreshDelayFinderFromMeasurement and must
        // stay in step with it.
        var lockedDelay = _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None
            && double.IsFinite(_operatorLockedDelayMs)
            ? _operatorLockedDelayMs
            : double.NaN;
        return new DelayFinderEtcAnalyzer.BuildInput(
            _lastSweepMeasurementResult,
            lockedDelay,
            _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None,
            _operatorMeasuredDelayLockTrust,
            _operatorDelayCandidateTrust,
            _operatorDelayInsertSource);
    }

    internal void ApplyDelayFinderBadgeFromMeasurement(bool notifyUi = true)
    {
        // Re-evaluates whether the acoustic delay may be inserted, using the phase region only
        // when it is valid.
        _operatorDelayCandidateTrust = DspElectronicLoopbackDiagnosticHelper.EvaluateAcousticDelayInsertTrust(
            _lastSweepMeasurementResult,
            HasLastSweepCaptureSnapshot,
            _phaseRegionBounds is { IsValid: true } ? _phaseRegionBounds : null,
            ResolveFinalAnalysisModeForDisplay(),
            null);

        var result = _lastSweepMeasurementResult;
        // Seeds a placeholder state only when there is a finite measured delay and no state yet.
        // This avoids overwriting a state already produced by a finished ETC build;
        // HasRealImpulseData=false marks the placeholder until the deferred build replaces it.
        if (result != null
            && double.IsFinite(result.TotalMeasuredDelayMs)
            && !_delayFinderState.HasMeasurement)
        {
            _delayFinderState = new DelayFinderState
            {
                MeasuredDelayMs = result.TotalMeasuredDelayMs,
                Correlation = result.AlignmentCorrelation,
                IsDelayCandidateTrusted = _operatorDelayCandidateTrust.IsTrustedCandidate,
                RejectReason = _operatorDelayCandidateTrust.IsTrustedCandidate
                    ? string.Empty
                    : _operatorDelayCandidateTrust.BlockReason,
                HasRealImpulseData = false,
                DataSourceNote = "Awaiting deferred ETC plot."
            };
        }

        if (notifyUi)
            NotifyDelayFinderUiChanged();
    }

    internal void RefreshDelayFinderFromMeasurement(bool notifyUi = true, bool suppressPlotSync = false)
    {
        // UI notification is suppressed here so the UI is notified once, at the end, rather than
        // twice.
        ApplyDelayFinderBadgeFromMeasurement(notifyUi: false);
        var lockedDelay = _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None
            && double.IsFinite(_operatorLockedDelayMs)
            ? _operatorLockedDelayMs
            : double.NaN;
        // Runs the full ETC build synchronously on the calling thread, unlike the queued path, and
        // replaces any placeholder or earlier state.
        _delayFinderState = DelayFinderEtcAnalyzer.Build(new DelayFinderEtcAnalyzer.BuildInput(
            _lastSweepMeasurementResult,
            lockedDelay,
            _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None,
            _operatorMeasuredDelayLockTrust,
            _operatorDelayCandidateTrust,
            _operatorDelayInsertSource));
        // With suppressPlotSync the ETC chart keeps its curve until a later full refresh.
        if (!suppressPlotSync)
            UpdateDelayFinderEtcPlot();
        if (notifyUi)
            NotifyDelayFinderUiChanged();
    }

    private async Task RunDelayFinderEtcRefreshAsync(
        int measureSeq,
        int etcSeq,
        DelayFinderEtcAnalyzer.BuildInput buildInput,
        CancellationToken token)
    {
        var buildSw = Stopwatch.StartNew();
        try
        {
            // The token passed to Task.Run cancels the task if it has not started yet; the check
            // inside covers the case where cancellation arrives just before the build begins.
            // ConfigureAwait(false) leaves the continuation on a pool thread, which is why the
            // result is marshalled through the dispatcher below.
            var state = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                return DelayFinderEtcAnalyzer.Build(buildInput);
            }, token).ConfigureAwait(false);
            buildSw.Stop();
            ZenveTecDiag.Log($"[DelayFinderETC] background build {buildSw.ElapsedMilliseconds} ms seq={measureSeq} etcSeq={etcSeq}");

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // A result is dropped when its run was cancelled, when a newer measurement has
                // been displayed since it was queued, or when a newer ETC refresh was queued. Any
                // one of these means the state belongs to stale data.
                if (token.IsCancellationRequested
                    || measureSeq != Volatile.Read(ref _measurementDisplaySeq)
                    || etcSeq != Volatile.Read(ref _delayFinderEtcSeq))
                {
                    return;
                }

                var applySw = Stopwatch.StartNew();
                // Trust is recomputed from the current fields on the UI thread before the state is
                // applied, so the badge reflects the view model at apply time rather than the
                // snapshot time.
                _operatorDelayCandidateTrust = DspElectronicLoopbackDiagnosticHelper.EvaluateAcousticDelayInsertTrust(
                    _lastSweepMeasurementResult,
                    HasLastSweepCaptureSnapshot,
                    _phaseRegionBounds is { IsValid: true } ? _phaseRegionBounds : null,
                    ResolveFinalAnalysisModeForDisplay(),
                    null);

                _delayFinderState = state;
                // The ETC plot is redrawn only while the finder is open; the state itself is
                // always stored, so the panel can draw from it once it opens.
                if (IsOperatorDelayFinderOpen)
                    UpdateDelayFinderEtcPlot();
                NotifyDelayFinderUiChanged();
                applySw.Stop();
                ZenveTecDiag.Log($"[DelayFinderETC] UI apply {applySw.ElapsedMilliseconds} ms seq={measureSeq} plot={IsOperatorDelayFinderOpen}");
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run only logs; the state and the UI stay as the newer refresh leaves
            // them.
            ZenveTecDiag.Log($"[DelayFinderETC] cancelled seq={measureSeq}");
        }
        catch (Exception ex)
        {
            // Other failures are logged as warnings and the previous delay-finder state is kept.
            ZenveTecDiag.Log($"[DelayFinderETC] warning seq={measureSeq}: {ex.Message}");
        }
    }

    public bool IsManualDelayLockVisible => SelectedDelayLockModeItem?.Mode == DelayLockMode.Manual;

    /// <summary>
    /// The toolkit generates an ApplyManualDelayCommand from this method for the view to bind.
    /// </summary>
    [RelayCommand]
    private void ApplyManualDelay()
    {
        // Manual mode is selected and the smart lock cleared before the input is parsed, so an
        // invalid entry still leaves Manual mode active. First throws if the options contain no
        // Manual item.
        SelectedDelayLockModeItem = DelayLockModeOptions.First(x => x.Mode == DelayLockMode.Manual);
        ClearSmartDelayLock();
        // Parsing uses the invariant culture without thousands separators, so " 2.5 " is accepted
        // after trimming, while "2,5" fails. "NaN" parses but is rejected by the finiteness check.
        if (!double.TryParse(
                ManualDelayMsInput.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var ms)
            || !double.IsFinite(ms))
        {
            PushToast("Enter a valid manual delay (ms).");
            return;
        }

        // Rewrites the input to at most three decimals, for example 1.23456 becomes "1.235".
        // BuildDelayLockContext parses this text later, so the lock then uses 1.235 ms.
        ManualDelayMsInput = ms.ToString("0.###", CultureInfo.InvariantCulture);
        // The phase region is re-analysed first, and the phase label and series are rebuilt after
        // it only when a sweep result exists.
        RefreshPhaseRegionAnalysis();
        if (_lastSweepMeasurementResult != null)
        {
            RefreshPhaseDisplayLabel(_lastSweepMeasurementResult);
            RebuildLastSweepPhaseDisplaySeries();
            RefreshSweepPhaseDisplay();
            AnalysisPhasePlot?.InvalidatePlot(true);
        }

        RefreshAdvancedDelayLockUi();
        RequestPhaseToolsUiRefresh(immediate: true);
        PushToast($"Manual delay applied: {ms:0.###} ms");
        ZenveTecDiag.Log($"[DelayLock] Manual delay applied {ms:0.###} ms — region re-analyzed");
    }

    /// <summary>
    /// ManualDelayMs is set only in Manual mode with a finite parse of the input text, and is null
    /// otherwise. With no mode selected, the context reports SmartAuto.
    /// </summary>
    internal DelayLockContext BuildDelayLockContext()
    {
        double? manual = null;
        if (SelectedDelayLockModeItem?.Mode == DelayLockMode.Manual
            && double.TryParse(ManualDelayMsInput.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
            && double.IsFinite(m))
        {
            manual = m;
        }

        return new DelayLockContext
        {
            Mode = SelectedDelayLockModeItem?.Mode ?? DelayLockMode.SmartAuto,
            ManualDelayMs = manual,
            LastTrusted = _lastTrustedDelay,
            PersistedDelayMs = _persistedSweepDelayMs,
        };
    }

    internal void ApplyDelayLockFromAnalysis(ExternalTfAnalysisMetrics? metrics, SweepMeasurementResult? result)
    {
        // Without metrics nothing is logged and the trusted delay is left unchanged.
        if (metrics == null)
            return;

        if (metrics.DelayCandidates.Count > 0)
        {
            ZenveTecDiag.Log(DelayTrustPolicy.FormatCandidateLog(
                metrics.DelayCandidates,
                metrics.DelayLockStateLabel ?? "—"));
        }

        // Only these state labels are logged; any other label falls through silently.
        switch (metrics.DelayLockStateLabel)
        {
            case "hold_last_good":
                ZenveTecDiag.Log("Delay hold last good");
                break;
            case "trusted" or "warning":
                if (metrics.HeldLastGoodDelay)
                    ZenveTecDiag.Log("Delay accepted (held from prior trusted)");
                else
                    ZenveTecDiag.Log("Delay accepted");
                break;
            case "untrusted":
                ZenveTecDiag.Log("Delay candidate rejected — untrusted");
                break;
        }

        if (metrics.GateDynamicsSuspected)
            ZenveTecDiag.Log("Gate suspected");

        // A missing result stops here, after the logging, because the trusted state needs its
        // alignment correlation.
        if (result == null)
            return;

        var corr = result.AlignmentCorrelation;
        // The last trusted delay is updated only when the policy yields a trusted state, the delay
        // was not held from an earlier one, and the mode is exactly Auto. SmartAuto and Manual
        // leave it unchanged.
        var trustedState = DelayTrustPolicy.TryCreateTrustedState(metrics.IrPeakDelayMs, corr);
        if (trustedState != null && !metrics.HeldLastGoodDelay)
        {
            if (SelectedDelayLockModeItem?.Mode == DelayLockMode.Auto)
                _lastTrustedDelay = trustedState;
        }
    }

    private void InitDelayLockDefaults()
    {
        // Assigns a mode only when none is selected; index 0 assumes the options list is not
        // empty.
        SelectedDelayLockModeItem ??= DelayLockModeOptions[0];
    }

    public bool ShowFilteredDutWarningBanner =>
        !string.IsNullOrWhiteSpace(FilteredDutWarningBanner);

    private void RefreshFilteredDutWarningDisplay()
    {
        // The helper decides the banner text; the Show property follows from whether that text is
        // blank, so both are raised together.
        var display = FilteredDutWarningDisplayHelper.Build(new FilteredDutWarningDisplayHelper.Input(
            ShouldShowSweepTrebleWarnings(),
            _lastSweepMeasurementResult));
        FilteredDutWarningBanner = display.FilteredDutWarningBanner;
        OnPropertyChanged(nameof(FilteredDutWarningBanner));
        OnPropertyChanged(nameof(ShowFilteredDutWarningBanner));
    }

    private void ClearFilteredDutWarningDisplay()
    {
        FilteredDutWarningBanner = string.Empty;
        OnPropertyChanged(nameof(FilteredDutWarningBanner));
        OnPropertyChanged(nameof(ShowFilteredDutWarningBanner));
    }

    internal FirExportSafetyContext BuildFirExportSafetyContext(
        SweepMeasurementResult result,
        PhaseRegionBounds region,
        int taps,
        double sampleRateHz)
    {
        // Combines three independent checks: acoustic quality from the latest metrics and
        // correlation diagnostics, the driver's safe range for the selected speaker preset and way
        // type, and a safe band built from the region, the tap count and that driver range.
        var quality = FirAcousticExportGateHelper.Evaluate(
            result,
            _lastExternalTfMetrics,
            _lastSweepCorrelationDiagnostics);
        var driver = FirDriverProfileSafeRangeHelper.Resolve(
            SelectedGalbevelSpeakerModelItem?.Preset ?? GalbevelSpeakerModelPreset.DefaultGalbevel,
            ResolveSelectedFirSpeakerWayType(),
            region);
        var safeBand = SafeFirBandResolver.Resolve(SafeFirBandResolver.BuildInput(
            region,
            result,
            taps,
            sampleRateHz,
            driver.LowHz,
            driver.HighHz));
        // Lab mode is on when the advanced-setup policy enables it or when untrusted export is
        // allowed for the phase region. Either case, or technician mode, switches the limiter to
        // LabExtended below.
        var labMode = AutoFirLabModePolicy.IsLabModeEnabled(IsAdvancedSetupOpen) || PhaseRegionAllowUntrustedExport;
        // A stored polarity report is preferred; otherwise polarity is evaluated from this
        // result's correlation.
        var polarity = _lastMeasuredPolarityReport
            ?? DalvevoStrictPolarityPolicy.Evaluate(result, result.AlignmentCorrelation);
        return new FirExportSafetyContext
        {
            IsTechnicianMode = IsTechnicianMode,
            LabModeEnabled = labMode,
            AcousticQualityKind = quality.Kind,
            AcousticQualityFailureReason = quality.FailureReason,
            AcousticQualityWarnings = quality.Warnings,
            IrPeakUnstable = quality.IrPeakUnstable,
            IrPeakBlockReason = quality.IrPeakBlockReason,
            SafeBand = safeBand,
            LimiterMode = (IsTechnicianMode || labMode)
                ? SafeFirCorrectionLimiter.Mode.LabExtended
                : SafeFirCorrectionLimiter.Mode.OperatorSafe,
            DriverRangeSource = safeBand.DriverRangeSource,
            DriverProfileNote = driver.UsesDefaultProfile ? driver.SourceNote : null,
            WayType = driver.WayType,
            WaySourceKind = driver.WaySourceKind,
            WaySafeRangeSource = FirDriverProfileSafeRangeHelper.FormatWaySafeRangeSource(driver),
            MeasuredPolarity = polarity,
            PolarityChangedSinceLastStable = _polarityChangedSinceLastStable,
        };
    }

    /// <summary>
    /// Copies the region bounds and the limiter and range source of the safety context into build
    /// options, so the plan is built under the same limits the context reports.
    /// </summary>
    internal PhaseZeroFirBuildSafetyOptions BuildPhaseZeroFirBuildSafetyOptions(
        PhaseRegionBounds requestedRegion,
        SafeFirBandResolver.Result safeBand,
        FirExportSafetyContext safetyContext)
    {
        return new PhaseZeroFirBuildSafetyOptions
        {
            RequestedRegionLowHz = requestedRegion.LowHz,
            RequestedRegionHighHz = requestedRegion.HighHz,
            SafeBand = safeBand,
            LimiterMode = safetyContext.LimiterMode,
            DriverRangeSource = safetyContext.DriverRangeSource,
        };
    }

    internal FirOfficialVerifyState FirOfficialVerifyState => _firOfficialVerifyState;

    internal void InvalidateFirOfficialVerifyState(string reason)
    {
        // An already verified state is passed to the helper to be invalidated; any other state is
        // replaced by a fresh NotVerified carrying the reason.
        if (_firOfficialVerifyState is { IsVerified: true })
        {
            _firOfficialVerifyState = FirOfficialVerifyGateHelper.Invalidate(_firOfficialVerifyState, reason);
        }
        else
        {
            _firOfficialVerifyState = FirOfficialVerifyState.NotVerified(reason);
        }

        NotifyFirOfficialVerifyStateChanged();
    }

    /// <summary>
    /// Returns null when no sweep result exists. The export mode is fixed to PhaseOnlySafe,
    /// matching the key stored in TryCaptureFirOfficialVerifyState, so both keys are built the same
    /// way.
    /// </summary>
    internal FirOfficialVerifyGateKey? TryBuildCurrentFirOfficialVerifyGateKey(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        FirExportSafetyContext safetyContext)
    {
        var result = _lastSweepMeasurementResult;
        if (result == null)
            return null;

        return FirOfficialVerifyGateHelper.BuildGateKey(
            result,
            region,
            plan,
            safetyContext,
            plan.DelayTrusted,
            PhaseFirExportMode.PhaseOnlySafe,
            IsFinePhaseActive,
            ResolveFinePhaseSnapshotForExport());
    }

    /// <summary>
    /// Builds a new context that copies every field of the given one and adds the plan-dependent
    /// results. A field added to FirExportSafetyContext must also be copied here, or it is lost
    /// after enrichment.
    /// </summary>
    internal FirExportSafetyContext EnrichFirExportSafetyContext(
        FirExportSafetyContext context,
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        int taps,
        double sampleRateHz)
    {
        // The pre-ringing check reads the plan's own coefficients and sample rate, while the sub
        // latency guard takes the caller's taps and rate.
        var preRinging = FirPreRingingGuard.Evaluate(plan.FirCoefficients, plan.SampleRateHz, plan);
        var subLatency = FirSubLinearPhaseLatencyGuard.Evaluate(
            context.WayType,
            region,
            context.SafeBand,
            taps,
            sampleRateHz,
            context.IsTechnicianMode || context.LabModeEnabled,
            plan.LatencyMs);
        return new FirExportSafetyContext
        {
            IsTechnicianMode = context.IsTechnicianMode,
            LabModeEnabled = context.LabModeEnabled,
            AcousticQualityKind = context.AcousticQualityKind,
            AcousticQualityFailureReason = context.AcousticQualityFailureReason,
            AcousticQualityWarnings = context.AcousticQualityWarnings,
            IrPeakUnstable = context.IrPeakUnstable,
            IrPeakBlockReason = context.IrPeakBlockReason,
            SafeBand = context.SafeBand,
            LimiterMode = context.LimiterMode,
            DriverRangeSource = context.DriverRangeSource,
            DriverProfileNote = context.DriverProfileNote,
            WayType = context.WayType,
            WaySourceKind = context.WaySourceKind,
            WaySafeRangeSource = context.WaySafeRangeSource,
            MeasuredPolarity = context.MeasuredPolarity,
            PolarityChangedSinceLastStable = context.PolarityChangedSinceLastStable,
            PreRingingRisk = preRinging,
            SubLatencyStatusLine = string.IsNullOrWhiteSpace(subLatency.StatusLine) ? null : subLatency.StatusLine,
            SubLinearPhaseOfficialBlocked = subLatency.OfficialLiveBlocked,
        };
    }

    private void TryCaptureFirOfficialVerifyState(FirVerifyMultiPassResult multi)
    {
        // The state is captured only when the helper accepts the multi-pass result, and only when
        // a cached plan, a valid region and a sweep result all exist.
        if (!FirOfficialVerifyGateHelper.IsVerifyPassForOfficialExport(multi))
            return;

        var plan = _cachedPhaseZeroFirPlan;
        var region = _phaseRegionBounds;
        var result = _lastSweepMeasurementResult;
        if (plan == null || region is not { IsValid: true } || result == null)
            return;

        var taps = ResolveAutoFirTapCount();
        // A sample rate of zero or below falls back to 48000 Hz. For example, a result reporting 0
        // builds its context at 48000.
        var fs = result.SampleRate > 0 ? result.SampleRate : 48000.0;
        var safetyContext = EnrichFirExportSafetyContext(
            BuildFirExportSafetyContext(result, region, taps, fs),
            plan,
            region,
            taps,
            fs);
        // The key is built with the same arguments as TryBuildCurrentFirOfficialVerifyGateKey, so
        // a later comparison matches unless the measurement, region, plan or safety context has
        // changed.
        var gateKey = FirOfficialVerifyGateHelper.BuildGateKey(
            result,
            region,
            plan,
            safetyContext,
            plan.DelayTrusted,
            PhaseFirExportMode.PhaseOnlySafe,
            IsFinePhaseActive,
            ResolveFinePhaseSnapshotForExport());

        _firOfficialVerifyState = FirOfficialVerifyGateHelper.CreateVerifiedState(multi, gateKey);
        NotifyFirOfficialVerifyStateChanged();
        ZenveTecDiag.Log($"[FirOfficialVerify] PASS captured safetyKey={gateKey.PlanSafetyKey}");
    }

    private void SyncFirOfficialVerifyInvalidation(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        FirExportSafetyContext safetyContext)
    {
        // Only a verified state can be invalidated by drift; an unverified state is left as is.
        if (_firOfficialVerifyState is not { IsVerified: true })
            return;

        var gateKey = TryBuildCurrentFirOfficialVerifyGateKey(plan, region, safetyContext);
        if (gateKey == null)
        {
            InvalidateFirOfficialVerifyState("Verify invalidated: measurement missing.");
            return;
        }

        // Any difference between the stored key and the key built now, such as a changed plan or
        // safety context, clears the verified status.
        if (!FirOfficialVerifyGateHelper.KeysMatch(_firOfficialVerifyState, gateKey))
            InvalidateFirOfficialVerifyState("Verify invalidated: plan safety key changed.");
    }

    /// <summary>
    /// The verified state feeds the verify display, the smart FIR assistant and the Auto EQ wizard,
    /// so all three are refreshed whenever it changes.
    /// </summary>
    private void NotifyFirOfficialVerifyStateChanged()
    {
        OnPropertyChanged(nameof(FirOfficialVerifyState));
        NotifyFirVerifyStateChanged();
        NotifySmartFirAssistantChanged();
        OnAutoEqWizardFirChanged();
    }

    public bool ShowStrongLabPhaseCorrectionOption => IsTechnicianMode || IsTechnicianToolsActive;

    public string FirPhaseEffectStatusLine => _lastFirPhaseEffectReport?.SummaryLine ?? string.Empty;

    public string FirPhaseEffectDetailLine => _lastFirPhaseEffectReport?.DetailLine ?? string.Empty;

    public bool ShowFirPhaseEffectStatus => _lastFirPhaseEffectReport != null;

    public FirPhaseEffectType? LastFirPhaseEffectType => _lastFirPhaseEffectReport?.EffectType;

    internal FirPhaseEffectVerificationReport? LastFirPhaseEffectReport => _lastFirPhaseEffectReport;

    internal void ApplyDalvevoLabFirBuildContext(PhaseRegionBounds region, bool disallowLatencyOnlyFallback)
    {
        var result = _lastSweepMeasurementResult;
        if (result == null)
            return;
        // The lab build uses a fixed 512 taps rather than ResolveAutoFirTapCount, so its safe band
        // can differ from the one used by official verify.
        var taps = 512;
        var fs = result.SampleRate > 0 ? result.SampleRate : 48000.0;
        var safetyContext = BuildFirExportSafetyContext(result, region, taps, fs);
        // Without a safe band, only the requested region bounds are carried over and the band and
        // driver range source stay unset.
        var binOptions = safetyContext.SafeBand != null
            ? BuildPhaseZeroFirBuildSafetyOptions(region, safetyContext.SafeBand, safetyContext)
            : new PhaseZeroFirBuildSafetyOptions
            {
                RequestedRegionLowHz = region.LowHz,
                RequestedRegionHighHz = region.HighHz,
            };
        // The override always uses the LabExtended limiter and the chart phase reference.
        // Disallowing the latency-only fallback also forces strong lab phase correction on.
        _dalvevoLabFirBuildSafetyOverride = new PhaseZeroFirBuildSafetyOptions
        {
            RequestedRegionLowHz = region.LowHz,
            RequestedRegionHighHz = region.HighHz,
            SafeBand = binOptions.SafeBand,
            LimiterMode = SafeFirCorrectionLimiter.Mode.LabExtended,
            DriverRangeSource = binOptions.DriverRangeSource,
            UseChartPhaseReferenceForLabBuild = true,
            StrongLabPhaseCorrection = StrongLabPhaseCorrectionEnabled || disallowLatencyOnlyFallback,
            DisallowLatencyOnlyFallback = disallowLatencyOnlyFallback,
        };
        // The cached plan is dropped so the next plan build picks up this override.
        InvalidatePhaseZeroFirPlanCache();
    }

    internal void CaptureDalvevoLabPreFineChartPhaseSnapshot()
    {
        // The phase series is rebuilt from the current result before the copy, so the snapshot
        // reflects the chart as it stands now.
        if (_lastSweepMeasurementResult != null)
            RebuildLastSweepPhaseDisplaySeries();
        // Cloning keeps the snapshot fixed when later rebuilds replace or modify the live phase
        // array; an empty or missing array stores null.
        _dalvevoLabPreFineChartPhaseSnapshot =
            _lastSweepPhaseDegrees is { Length: > 0 }
                ? (double[])_lastSweepPhaseDegrees.Clone()
                : null;
    }

    internal IReadOnlyList<double>? ResolveDalvevoLabFirChartPhaseDegrees()
    {
        // The snapshot taken before fine phase is preferred; otherwise the live chart phase is
        // returned, which may be null.
        if (_dalvevoLabPreFineChartPhaseSnapshot is { Length: > 0 })
            return _dalvevoLabPreFineChartPhaseSnapshot;
        return _lastSweepPhaseDegrees;
    }

    internal void ClearDalvevoLabFirBuildContext()
    {
        _dalvevoLabFirBuildSafetyOverride = null;
        _dalvevoLabPreFineChartPhaseSnapshot = null;
    }

    internal FirPhaseEffectVerificationReport? RefreshFirPhaseEffectReport(PhaseRegionBounds region)
    {
        var plan = _cachedPhaseZeroFirPlan;
        // With no cached plan, the stored report is cleared so the status line hides. The caller
        // still receives a LatencyOnly report with a block reason, but that report is not stored.
        if (plan == null)
        {
            _lastFirPhaseEffectReport = null;
            NotifyFirPhaseEffectUiChanged();
            return new FirPhaseEffectVerificationReport
            {
                EffectType = FirPhaseEffectType.LatencyOnly,
                BlockReason = "FIR phase correction not generated — would export latency-only FIR.",
                SummaryLine = "FIR phase correction not generated — would export latency-only FIR.",
            };
        }

        // The verified report is stored so the status, detail and effect-type properties read from
        // it after the notification.
        _lastFirPhaseEffectReport = FirPhaseEffectVerifier.Verify(plan, region, 0d);
        NotifyFirPhaseEffectUiChanged();
        return _lastFirPhaseEffectReport;
    }
}
