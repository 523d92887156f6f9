/*
 * Turns sweep measurement results into display state for the main view model: it fills the IR
 * polarity chart's diagnostic text from a snapshot, switches the IR chart viewport preset, and
 * prepares waterfall and phase-tools data on a pool thread before applying it through the UI
 * dispatcher. A shared generation counter, _lazyDiagnosticsGeneration, lets a newer sweep make the
 * background results of an older one be dropped. A magnitude lock snapshot is captured from a
 * sweep, either at once or by a cancellable deferred task. Phase-only display updates are wrapped
 * so the locked dB response can be hashed before and checked after.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Ui;
using MineLix.Models;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Writes every IR chart diagnostic property on each call, using dashes or error text when data
    /// is missing, so no value from an earlier snapshot stays on screen.
    /// </summary>
    private void PublishIrChartDiagnostics(SweepIrPolarityChartSnapshot snap)
    {
        // The calibration status is refreshed before the data checks, so it updates even when the
        // snapshot is empty or its bands are out of sync.
        SweepPolarityCalibrationStatusText = SweepPolarityBaselinePolicy.FormatCalibrationStatusVi();
        // With no data, every field becomes a dash and the weak-signal note is cleared. The early
        // return keeps the numeric formatting below from running on an empty snapshot.
        if (!snap.HasData)
        {
            IrChartDirectArrivalText = "—";
            IrChartDiagRawDirectSample = "—";
            IrChartDiagPolarityDirectSample = "—";
            IrChartDiagSampleOffset = "—";
            IrChartDiagRawSignedPeak = "—";
            IrChartDiagPolaritySignedPeak = "—";
            IrChartDiagFirstExcursionSign = "—";
            IrChartDiagPositivePeak = "—";
            IrChartDiagNegativePeak = "—";
            IrChartDiagCentralDirectPeak = "—";
            IrChartDiagOppositeRingingPeak = "—";
            IrChartDiagDominance = "—";
            IrChartDiagDirectToOpposite = "—";
            IrChartDiagDirectToLocalRms = "—";
            IrChartDiagPreArrivalEnergy = "—";
            IrChartDiagPostArrivalEnergy = "—";
            IrChartDiagBand300To800 = "—";
            IrChartDiagBand800To2000 = "—";
            IrChartDiagBand2000To6000 = "—";
            IrChartDiagIrResult = "—";
            IrChartDiagPhaseResult = "—";
            IrChartDiagFinalResult = "—";
            IrChartDiagCalibratedSignedPeak = "—";
            IrChartDiagBaselineSign = "—";
            IrChartDiagFinalSign = "—";
            IrChartDiagPolaritySource = "—";
            IrChartDiagConfidence = "—";
            IrChartDiagDecisionReason = "—";
            IrChartDiagBand = "—";
            IrChartDiagDisplayAudit = "—";
            IrChartWeakSignalNote = string.Empty;
            return;
        }

        // When the band ids do not match, the numbers are hidden. The snapshot's sync error
        // message goes into the decision reason, band and display audit fields instead, so the
        // mismatch shows where an explanation would normally appear.
        if (!snap.BandIdsSynchronized)
        {
            IrChartDirectArrivalText = "—";
            IrChartDiagRawDirectSample = "—";
            IrChartDiagPolarityDirectSample = "—";
            IrChartDiagSampleOffset = "—";
            IrChartDiagRawSignedPeak = "—";
            IrChartDiagPolaritySignedPeak = "—";
            IrChartDiagFirstExcursionSign = "—";
            IrChartDiagPositivePeak = "—";
            IrChartDiagNegativePeak = "—";
            IrChartDiagCentralDirectPeak = "—";
            IrChartDiagOppositeRingingPeak = "—";
            IrChartDiagDominance = "—";
            IrChartDiagDirectToOpposite = "—";
            IrChartDiagDirectToLocalRms = "—";
            IrChartDiagPreArrivalEnergy = "—";
            IrChartDiagPostArrivalEnergy = "—";
            IrChartDiagBand300To800 = "—";
            IrChartDiagBand800To2000 = "—";
            IrChartDiagBand2000To6000 = "—";
            IrChartDiagIrResult = "—";
            IrChartDiagPhaseResult = "—";
            IrChartDiagFinalResult = "—";
            IrChartDiagCalibratedSignedPeak = "—";
            IrChartDiagBaselineSign = "—";
            IrChartDiagFinalSign = "—";
            IrChartDiagPolaritySource = "—";
            IrChartDiagConfidence = "—";
            IrChartDiagDecisionReason = snap.BandSyncErrorMessage;
            IrChartDiagBand = snap.BandSyncErrorMessage;
            IrChartDiagDisplayAudit = snap.BandSyncErrorMessage;
            IrChartWeakSignalNote = string.Empty;
            return;
        }

        // Converts the raw direct arrival sample into milliseconds relative to the display
        // reference sample. The text below prints the polarity direct arrival as a fixed 0.000 ms
        // and the raw one as this offset from it.
        var rawMs = SweepIrPolarityChartSnapshotBuilder.SampleToRelativeMs(
            snap.RawDirectArrivalSample,
            snap.DisplayReferenceSample,
            snap.SampleRateHz);
        IrChartDirectArrivalText =
            $"Polarity direct: 0.000 ms · Raw direct: {rawMs.ToString("0.000", CultureInfo.InvariantCulture)} ms";

        // Sample indices are shown with their millisecond equivalents. Invariant culture keeps a
        // '.' decimal separator whatever the user's locale.
        IrChartDiagRawDirectSample = $"{snap.RawDirectArrivalSample} ({rawMs.ToString("0.000", CultureInfo.InvariantCulture)} ms)";
        IrChartDiagPolarityDirectSample = $"{snap.PolarityDirectArrivalSample} (0.000 ms)";
        IrChartDiagSampleOffset =
            $"{snap.DirectCenterSampleOffset} ({snap.DirectCenterOffsetMs.ToString("0.000", CultureInfo.InvariantCulture)} ms)";
        // Signed peaks go through FormatSigned, so a NaN or infinite peak shows as a dash rather
        // than as "NaN".
        IrChartDiagRawSignedPeak = FormatSigned(snap.RawSignedPeak);
        IrChartDiagPolaritySignedPeak = FormatSigned(snap.PolaritySignedPeak);
        IrChartDiagFirstExcursionSign = FormatPolarityKind(snap.FirstExcursionSign);
        IrChartDiagPositivePeak = FormatSigned(snap.PositivePeak);
        IrChartDiagNegativePeak = FormatSigned(snap.NegativePeak);
        IrChartDiagCentralDirectPeak = FormatSigned(snap.CentralDirectPeak);
        IrChartDiagOppositeRingingPeak = FormatSigned(snap.OppositeRingingPeak);
        // Dominance keeps three decimals and the two ratios keep two, e.g. a ratio of 2.345 shows
        // as "2.35".
        IrChartDiagDominance = snap.Dominance.ToString("0.000", CultureInfo.InvariantCulture);
        IrChartDiagDirectToOpposite = snap.DirectToOppositeRatio.ToString("0.00", CultureInfo.InvariantCulture);
        IrChartDiagDirectToLocalRms = snap.DirectToLocalRmsRatio.ToString("0.00", CultureInfo.InvariantCulture);
        // Energies use scientific notation with two decimals, e.g. 0.000123 becomes "1.23e-4".
        IrChartDiagPreArrivalEnergy = snap.PreArrivalEnergy.ToString("0.00e0", CultureInfo.InvariantCulture);
        IrChartDiagPostArrivalEnergy = snap.PostArrivalEnergy.ToString("0.00e0", CultureInfo.InvariantCulture);
        // Per-band results are already strings on the snapshot and are shown unchanged.
        IrChartDiagBand300To800 = snap.Band300To800Result;
        IrChartDiagBand800To2000 = snap.Band800To2000Result;
        IrChartDiagBand2000To6000 = snap.Band2000To6000Result;
        IrChartDiagIrResult = FormatPolarityKind(snap.IrResultPolarity);
        IrChartDiagPhaseResult = FormatPolarityKind(snap.PhaseResultPolarity);
        IrChartDiagFinalResult = FormatPolarityKind(snap.DetectedPolarity);
        IrChartDiagCalibratedSignedPeak = FormatSigned(snap.CalibratedSignedPeak);
        // A baseline sign of zero is shown as +1. The final sign is three-way and shows "0" for
        // zero. Both use the Unicode minus sign rather than a hyphen.
        IrChartDiagBaselineSign = snap.BaselineSign >= 0 ? "+1" : "−1";
        IrChartDiagFinalSign = snap.FinalSign > 0 ? "+" : snap.FinalSign < 0 ? "−" : "0";
        IrChartDiagPolaritySource = SweepPolaritySourceHelper.FormatDiagnosticLine(snap.PolaritySource);
        // Confidence text depends on both the tier and the polarity source, so one tier can read
        // differently for different sources.
        IrChartDiagConfidence = SweepPolaritySourceHelper.FormatConfidenceDetailVi(
            snap.ConfidenceTier,
            snap.PolaritySource);
        // Produces e.g. "L · 300–800 Hz · Chart title: L · ref=1200" for band label L and
        // reference sample 1200. The label appears twice so the band in use can be checked against
        // the one in the chart title.
        IrChartDiagBand =
            $"{snap.SelectedPolarityBandLabel} · {FormatBandHz(snap)} · " +
            $"Chart title: {snap.SelectedPolarityBandLabel} · ref={snap.DisplayReferenceSample}";
        // The reason is formatted with the final polarity, because an Unknown result adds a suffix
        // to it.
        IrChartDiagDecisionReason = FormatDecisionReasonVi(snap.DecisionReason, snap.DetectedPolarity);
        // Multi-line audit of what the chart actually draws. The checksums print as 16 zero-padded
        // hex digits, placing the source-array checksum next to the displayed-source checksum.
        IrChartDiagDisplayAudit =
            $"Displayed source array: {snap.DisplayedSourceArrayLabel}\n" +
            $"Source array length: {snap.SourceArrayLength}\n" +
            $"Displayed point count: {snap.DisplayedPointCount}\n" +
            $"Displayed start sample: {snap.DisplayedStartSample}\n" +
            $"Displayed end sample: {snap.DisplayedEndSample}\n" +
            $"Adjacent X spacing: {snap.AdjacentXSpacingMs.ToString("0.000000", CultureInfo.InvariantCulture)} ms\n" +
            $"Display reference sample: {snap.DisplayReferenceSample}\n" +
            $"Chart title band: {snap.SelectedPolarityBandLabel}\n" +
            $"Source array checksum: {snap.SourceArrayChecksum:X16}\n" +
            $"Displayed source checksum: {snap.DisplayedSourceChecksum:X16}";
        // The weak-signal note appears only when the final polarity is Unknown. The pulse is still
        // drawn in that case.
        IrChartWeakSignalNote = snap.DetectedPolarity == MeasuredPolarityKind.Unknown
            ? "Xung vẫn được hiển thị, nhưng tín hiệu đo quá yếu để kết luận cực tính."
            : string.Empty;
    }

    /// <summary>
    /// Band edges are rounded to whole hertz, e.g. 299.6 and 800.2 become "300–800 Hz".
    /// </summary>
    private static string FormatBandHz(SweepIrPolarityChartSnapshot snap) =>
        $"{snap.BandLowHz:0}–{snap.BandHighHz:0} Hz";

    /// <summary>
    /// NaN and infinities become a dash. Otherwise a three-section format forces a sign on non-zero
    /// values, e.g. 0.01234 becomes "+1.234e-2" and -5 becomes "-5.000e0", while exact zero prints
    /// as "0".
    /// </summary>
    private static string FormatSigned(double v) =>
        double.IsFinite(v) ? v.ToString("+0.000e0;-0.000e0;0", CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// Any enum value other than the three named ones, Unknown included, falls through to
    /// "Unknown".
    /// </summary>
    private static string FormatPolarityKind(MeasuredPolarityKind kind) => kind switch
    {
        MeasuredPolarityKind.Positive => "Positive",
        MeasuredPolarityKind.Negative => "Negative",
        MeasuredPolarityKind.Mixed => "Mixed",
        _ => "Unknown"
    };

    /// <summary>
    /// A null, empty or whitespace reason gives a dash. A reason containing
    /// "DirectPeakDominanceLow" anywhere (ordinal match) is replaced whole by a fixed localized
    /// sentence. Any other reason passes through as is, and a suffix is appended only when the
    /// final polarity is Unknown.
    /// </summary>
    private static string FormatDecisionReasonVi(string reason, MeasuredPolarityKind final)
    {
        if (string.IsNullOrWhiteSpace(reason))
            return "—";

        var text = reason;
        if (text.Contains("DirectPeakDominanceLow", StringComparison.Ordinal))
            text = "Đỉnh xung trực tiếp chưa nổi trội so với lobe ngược/ringing";

        return final == MeasuredPolarityKind.Unknown
            ? $"{text} (Unknown — không hạ ngưỡng)"
            : text;
    }

    /// <summary>
    /// Each window command stores its viewport preset in _irChartViewport and then asks for a
    /// redraw from the last sweep. The preset is written before the refresh call.
    /// </summary>
    [RelayCommand]
    private void FitIrChartDirectWindow()
    {
        _irChartViewport = AnalysisChartLayoutHelper.IrChartViewportPreset.Direct;
        RefreshAnalysisIrChartFromLastSweep();
    }

    [RelayCommand]
    private void FitIrChartWideWindow()
    {
        _irChartViewport = AnalysisChartLayoutHelper.IrChartViewportPreset.Wide;
        RefreshAnalysisIrChartFromLastSweep();
    }

    /// <summary>
    /// The Full preset is stored the same way as Direct and Wide before the redraw.
    /// </summary>
    [RelayCommand]
    private void FullIrChartWindow()
    {
        _irChartViewport = AnalysisChartLayoutHelper.IrChartViewportPreset.Full;
        RefreshAnalysisIrChartFromLastSweep();
    }

    /// <summary>
    /// Alias command for the direct-window fit: it sets the Direct preset and redraws.
    /// </summary>
    [RelayCommand]
    private void FitIrChartWindow()
    {
        FitIrChartDirectWindow();
    }

    /// <summary>
    /// Skips all heavy diagnostics for a result that passes the electrical loopback check and only
    /// logs why. Otherwise it starts a pool-thread job whose output reaches the UI only if no newer
    /// call has been made since.
    /// </summary>
    private void ScheduleLazySweepHeavyDiagnostics(SweepMeasurementResult result)
    {
        if (ElectricalLoopbackPassHelper.IsPass(result))
        {
            LogAnalysisStage("Diagnostics skipped (electrical loopback pass — open Advanced Diagnostics if needed)");
            return;
        }

        // Each call takes a new generation number. For example, call A gets 5 and call B gets 6;
        // when A's work later posts to the UI thread, the field already holds 6, so A's callback
        // returns without applying anything.
        var gen = Interlocked.Increment(ref _lazyDiagnosticsGeneration);
        var resultRef = result;

        // Heavy IR/spectrum work off the UI thread.
        _ = Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            ImageSource? waterfall = null;
            string? error = null;
            PhaseToolsPreparedDisplay? preparedSnap = null;
            try
            {
                // The gated IR is used when it has samples; otherwise the ungated IR is used.
                var ir = resultRef.GatedImpulseResponse is { Length: > 0 }
                    ? resultRef.GatedImpulseResponse
                    : resultRef.ImpulseResponse;
                if (ir.Length > 0)
                {
                    // Longer IRs are cut to their first MaxIrSamplesForLazyWaterfall samples by
                    // copying. Shorter ones are passed without a copy.
                    var slice = ir.Length > MaxIrSamplesForLazyWaterfall
                        ? ir.AsSpan(0, MaxIrSamplesForLazyWaterfall).ToArray()
                        : ir;
                    // Built in its own buffer and frozen: a bitmap made on this pool thread can
                    // only be shown by the UI thread once frozen, and the shared buffer belongs
                    // to the UI thread.
                    waterfall = WaterfallDecayService.CreateBuffer().Build(slice, resultRef.SampleRate, 700, 320);
                    waterfall.Freeze();
                }
            }
            catch (Exception ex)
            {
                // A waterfall failure is recorded but does not stop the phase-tools preparation
                // below.
                error = ShortError(ex);
            }

            try
            {
                // A null return here is valid and means the UI-thread refresh will compute the
                // phase-tools data itself.
                preparedSnap = TryPreparePhaseToolsDisplayOnBackground(resultRef);
            }
            catch (Exception ex)
            {
                // When both stages fail, their messages are joined with " · ".
                error = string.IsNullOrEmpty(error) ? ShortError(ex) : $"{error} · {ShortError(ex)}";
            }

            // If both stages together took over 1.5 s, nothing is applied, even if they succeeded.
            // Only a message is posted, and that message is gated by the same generation check.
            if (sw.ElapsedMilliseconds > 1500)
            {
                PostLazyDiagnosticsMessage(
                    gen,
                    "Diagnostics skipped/timeout — open Advanced Diagnostics to compute.");
                return;
            }

            // With no current Application or no dispatcher, the results are dropped.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;

            // Background priority lets pending input and rendering run before these results are
            // applied.
            dispatcher.BeginInvoke(() =>
            {
                // This check runs on the UI thread, where the property updates happen, so a sweep
                // scheduled after this job started always wins.
                if (gen != Volatile.Read(ref _lazyDiagnosticsGeneration))
                    return;

                try
                {
                    if (waterfall != null)
                    {
                        // Picks the same IR again only to report its full length. That length can
                        // be larger than the slice the bitmap was built from.
                        var ir = resultRef.GatedImpulseResponse is { Length: > 0 }
                            ? resultRef.GatedImpulseResponse
                            : resultRef.ImpulseResponse;
                        WaterfallImage = waterfall;
                        WaterfallStatusLine =
                            $"Rendered · SR {resultRef.SampleRate:0} Hz · {ir.Length} samples";
                        WaterfallDecayNote =
                            $"Decay from sweep IR (gate {resultRef.GateEndMs:0} ms). Correlation {resultRef.AlignmentCorrelation:0.00}.";
                    }

                    // Runs whether or not the waterfall was made. A null prepared snapshot makes
                    // the method recompute on the UI thread.
                    RefreshPhaseToolsFromResultDownsampled(resultRef, preparedSnap);

                    // Any error text gathered from either stage is logged as a partial result,
                    // together with the elapsed time.
                    if (error != null)
                        LogAnalysisStage(
                            $"Diagnostics partial · waterfall error: {error} · {sw.ElapsedMilliseconds} ms");
                    else
                        LogAnalysisStage($"Diagnostics complete · {sw.ElapsedMilliseconds} ms");
                }
                catch (Exception ex)
                {
                    // Exceptions while applying are logged and not rethrown, so a failure here
                    // does not propagate out of the dispatcher callback.
                    LogAnalysisStage($"Diagnostics skipped/timeout — {ShortError(ex)}");
                }
            }, DispatcherPriority.Background);
        });
    }

    /// <summary>
    /// Posts a log line to the UI thread. The generation check is repeated there, so a message from
    /// a superseded run is not shown.
    /// </summary>
    private void PostLazyDiagnosticsMessage(int gen, string message)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (gen == Volatile.Read(ref _lazyDiagnosticsGeneration))
                LogAnalysisStage(message);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Pure-data counterpart of the recompute branch in RefreshPhaseToolsFromResultDownsampled,
    /// safe to run off the UI thread. It returns null when the phase or magnitude length differs
    /// from the frequency count, and the caller then falls back to recomputing.
    /// </summary>
    private PhaseToolsPreparedDisplay? TryPreparePhaseToolsDisplayOnBackground(
        SweepMeasurementResult result)
    {
        if (result.PhaseRadians.Length == 0 ||
            result.PhaseRadians.Length != result.FrequenciesHz.Length)
            return null;

        var originalFreq = result.FrequenciesHz;
        // Uses the result's MagnitudeDb array directly, whereas the UI-thread branch goes through
        // ResolvePhaseToolsMagnitude.
        var rawMag = result.MagnitudeDb;
        if (rawMag.Length != originalFreq.Length)
            return null;

        var quality = ResolveSweepDisplayQuality();
        var display = SpectrumPlotDisplayPipeline.BuildDisplaySpectrum(
            originalFreq,
            rawMag,
            quality,
            0d);

        var freq = display.FrequenciesHz;
        var mag = display.MagnitudeDb;
        // Phase is resampled onto the display frequency grid, so magnitude, phase and coherence
        // share one x axis.
        var phaseRad = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
            originalFreq,
            result.PhaseRadians,
            freq);
        var phaseDeg = ConvertPhaseRadiansToDisplayDegrees(phaseRad, freq);
        // Relative magnitude is built from the display grid and display magnitude.
        var relative = BuildRelativeMagnitudeAtOneKhz(freq, mag);
        double[]? coh = null;
        // Coherence is included only when it has one value per original frequency; otherwise the
        // plots get null and draw without it.
        if (result.MagnitudeCoherenceGamma2.Length == originalFreq.Length)
            coh = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                originalFreq,
                result.MagnitudeCoherenceGamma2,
                freq);

        var irSource = result.GatedImpulseResponse is { Length: > 0 }
            ? result.GatedImpulseResponse
            : result.ImpulseResponse;
        // The IR is reduced to a display time axis and values with the same selection rule as the
        // waterfall: gated IR first, then raw.
        var (irMs, irDisplay) = DownsampleIrForDisplay(
            irSource,
            result.SampleRate,
            MinCableCaptureInterleavedSamples);

        // The full source length is carried along so the panel note can report displayed versus
        // source point counts.
        return new PhaseToolsPreparedDisplay(
            freq,
            mag,
            coh,
            relative,
            phaseDeg,
            irMs,
            irDisplay,
            irSource.Length);
    }

    /// <summary>
    /// Pushes one set of arrays into the dashboard, detail and any open expanded plots so they all
    /// show the same data. It uses precomputed data when given and computes it here otherwise.
    /// </summary>
    private void RefreshPhaseToolsFromResultDownsampled(
        SweepMeasurementResult result,
        PhaseToolsPreparedDisplay? prepared = null)
    {
        LogPhaseToolsRefresh("RefreshPhaseToolsFromResultDownsampled");
        EnsurePhaseToolsDashboardPlots();
        double[] freq;
        double[] mag;
        double[]? coh;
        double[] relative;
        double[] phaseDeg;
        double[] irMs;
        double[] ir;
        int irSourceLength;
        // Without usable phase, no plot series are touched. The impulse note and subtitles are
        // still set and the acoustic wave is cleared before returning.
        if (result.PhaseRadians.Length == 0 ||
            result.PhaseRadians.Length != result.FrequenciesHz.Length)
        {
            PhaseStatusLine = "Phase: no data";
            var noPhaseIrInfo = FormatDelayFinderIrPolarityLine(
                result,
                result.AlignmentCorrelation);
            PhaseToolsImpulsePanelNote =
                $"IR: {FormatPhaseToolsSessionLabel()} · {noPhaseIrInfo} · No phase data available from current sweep.";
            SetPhaseToolsImpulsePlotSubtitles(
                FormatPhaseToolsSessionLabel(),
                noPhaseIrInfo);
            ClearPhaseToolsAcousticWave();
            return;
        }

        // Takes the arrays prepared on the pool thread as they are.
        if (prepared != null)
        {
            freq = prepared.Freq;
            mag = prepared.Mag;
            coh = prepared.Coh;
            relative = prepared.Relative;
            phaseDeg = prepared.PhaseDeg;
            irMs = prepared.IrMs;
            ir = prepared.Ir;
            irSourceLength = prepared.IrSourceLength;
        }
        else
        {
            var originalFreq = result.FrequenciesHz;
            // Magnitude on this path comes from ResolvePhaseToolsMagnitude rather than straight
            // from MagnitudeDb.
            var rawMag = ResolvePhaseToolsMagnitude(originalFreq, result);
            var quality = ResolveSweepDisplayQuality();
            var display = SpectrumPlotDisplayPipeline.BuildDisplaySpectrum(
                originalFreq,
                rawMag,
                quality,
                0d);

            freq = display.FrequenciesHz;
            mag = display.MagnitudeDb;
            var phaseRad = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                originalFreq,
                result.PhaseRadians,
                freq);
            phaseDeg = ConvertPhaseRadiansToDisplayDegrees(phaseRad, freq);
            relative = BuildRelativeMagnitudeAtOneKhz(freq, mag);

            // Same IR choice as the background path. The source length is kept before downsampling
            // for the note below.
            var irSource = result.GatedImpulseResponse is { Length: > 0 } ? result.GatedImpulseResponse : result.ImpulseResponse;
            irSourceLength = irSource.Length;
            (irMs, ir) = DownsampleIrForDisplay(irSource, result.SampleRate, MinCableCaptureInterleavedSamples);

            // Same coherence rule as the background path: resampled only when the lengths match,
            // null otherwise.
            coh = null;
            if (result.MagnitudeCoherenceGamma2.Length == originalFreq.Length)
                coh = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                    originalFreq,
                    result.MagnitudeCoherenceGamma2,
                    freq);
        }

        // Each series goes to both the dashboard plot and its detail copy with identical tooltip
        // formats.
        AnalysisPlotFactory.UpdatePhaseToolsMagnitudeSeries(PhaseToolsMagnitudePlot, freq, mag, coh, "Magnitude\n{X:0} Hz\n{Y:0.00} dB");
        AnalysisPlotFactory.UpdatePhaseToolsMagnitudeSeries(_phaseToolsMagnitudePlotDetail, freq, mag, coh, "Magnitude\n{X:0} Hz\n{Y:0.00} dB");
        AnalysisPlotFactory.UpdatePhaseToolsRelativeMagnitudeSeries(PhaseToolsRelativeMagnitudePlot, freq, relative, coh, "Relative\n{X:0} Hz\n{Y:0.00} dB rel");
        AnalysisPlotFactory.UpdatePhaseToolsRelativeMagnitudeSeries(_phaseToolsRelativeMagnitudePlotDetail, freq, relative, coh, "Relative\n{X:0} Hz\n{Y:0.00} dB rel");
        AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsPhasePlot, freq, phaseDeg, "Phase\n{X:0} Hz\n{Y:+0.0;-0.0;0.0}°");
        AnalysisPlotFactory.UpdatePhaseToolsSeries(_phaseToolsPhasePlotDetail, freq, phaseDeg, "Phase\n{X:0} Hz\n{Y:+0.0;-0.0;0.0}°");

        // The polarity line and session label are shared by the note and the subtitles in both
        // branches below.
        var irPolarityLine = FormatDelayFinderIrPolarityLine(
            result,
            result.AlignmentCorrelation);
        var irSessionLabel = FormatPhaseToolsSessionLabel();
        // The IR is plotted only when it has samples and the time axis has the same length.
        // Otherwise both plots are cleared by passing null arguments.
        if (ir.Length > 0 && irMs.Length == ir.Length)
        {
            AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsImpulsePlot, irMs, ir, "Impulse\n{X:0.0} ms\n{Y:0.000}");
            AnalysisPlotFactory.UpdatePhaseToolsSeries(_phaseToolsImpulsePlotDetail, irMs, ir, "Impulse\n{X:0.0} ms\n{Y:0.000}");
            var src = result.GatedImpulseResponse is { Length: > 0 } ? "gated IR" : "raw IR";
            // For example, a 48000-sample source shown as 4000 points adds " · display 4000/48000
            // pts". When nothing was reduced, the hint is left out.
            var displayHint = irSourceLength > ir.Length
                ? $" · display {ir.Length}/{irSourceLength} pts"
                : string.Empty;
            PhaseToolsImpulsePanelNote = $"IR: {irSessionLabel} · {irPolarityLine} · Impulse from {src} · {irSourceLength} samples{displayHint}.";
            SetPhaseToolsImpulsePlotSubtitles(irSessionLabel, irPolarityLine);
        }
        else
        {
            AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsImpulsePlot, null!, null!, null!);
            AnalysisPlotFactory.UpdatePhaseToolsSeries(_phaseToolsImpulsePlotDetail, null!, null!, null!);
            PhaseToolsImpulsePanelNote = $"IR: {irSessionLabel} · {irPolarityLine} · No impulse response data in current sweep result.";
            SetPhaseToolsImpulsePlotSubtitles(irSessionLabel, irPolarityLine);
        }

        // Expanded plots are null unless they have been created, and each is updated only when
        // present.
        if (PhaseToolsMagnitudePlotExpanded != null)
            AnalysisPlotFactory.UpdatePhaseToolsMagnitudeSeries(
                PhaseToolsMagnitudePlotExpanded,
                freq,
                mag,
                coh,
                "Magnitude\n{X:0} Hz\n{Y:0.00} dB");

        if (PhaseToolsRelativeMagnitudePlotExpanded != null)
            AnalysisPlotFactory.UpdatePhaseToolsRelativeMagnitudeSeries(
                PhaseToolsRelativeMagnitudePlotExpanded,
                freq,
                relative,
                coh,
                "Relative\n{X:0} Hz\n{Y:0.00} dB rel");

        if (PhaseToolsPhasePlotExpanded != null)
            AnalysisPlotFactory.UpdatePhaseToolsSeries(
                PhaseToolsPhasePlotExpanded,
                freq,
                phaseDeg,
                "Phase\n{X:0} Hz\n{Y:+0.0;-0.0;0.0}°");

        // The expanded impulse plot follows the same plot-or-clear rule as the dashboard and
        // detail impulse plots.
        if (PhaseToolsImpulsePlotExpanded != null)
        {
            if (ir.Length > 0 && irMs.Length == ir.Length)
                AnalysisPlotFactory.UpdatePhaseToolsSeries(
                    PhaseToolsImpulsePlotExpanded,
                    irMs,
                    ir,
                    "Impulse\n{X:0.0} ms\n{Y:0.000}");
            else
                AnalysisPlotFactory.UpdatePhaseToolsSeries(
                    PhaseToolsImpulsePlotExpanded,
                    null!,
                    null!,
                    null!);
        }

        // The status line is rebuilt from total delay and correlation, replacing any earlier text.
        PhaseStatusLine = PhaseAnalysisTools.BuildAlignmentHelperLine(
            result.TotalMeasuredDelayMs,
            result.AlignmentCorrelation);
    }

    #region Sweep magnitude invariant lock (Phase tab)

    /// <summary>True when a measured sweep magnitude snapshot is available for fine-phase ops.</summary>
    public bool IsSweepMagnitudeLockedForPhaseOps =>
        _sweepMagnitudeLock != null && LastSweepValid;

    /// <summary>
    /// Captures the lock synchronously on the caller's thread. Coherence is passed only when it has
    /// one value per frequency.
    /// </summary>
    internal void CaptureSweepMagnitudeLock(
        SweepMeasurementResult result,
        double[] displayFrequencyHz,
        double[] rawMagnitudeDbUncalibrated,
        double[] rawMagnitudeDbCalibrated)
    {
        _sweepMagnitudeLock = SweepMeasuredMagnitudeInvariantLock.Capture(
            result.FrequenciesHz,
            rawMagnitudeDbUncalibrated,
            rawMagnitudeDbCalibrated,
            result.PhaseRadians,
            displayFrequencyHz,
            result.MagnitudeCoherenceGamma2.Length == result.FrequenciesHz.Length
                ? result.MagnitudeCoherenceGamma2
                : null);

        // Capture can return null; the status line is then empty and nothing is logged. Both
        // properties are raised by hand because IsSweepMagnitudeLockedForPhaseOps is computed and
        // has no change notification of its own.
        SweepMagnitudeInvariantStatusLine = _sweepMagnitudeLock != null
            ? "Bù delay chỉ áp dụng cho phase — đáp tuyến dB được khóa."
            : string.Empty;
        OnPropertyChanged(nameof(SweepMagnitudeInvariantStatusLine));
        OnPropertyChanged(nameof(IsSweepMagnitudeLockedForPhaseOps));

        if (_sweepMagnitudeLock != null)
        {
            ZenveTecDiag.Log(
                $"[Phase] magnitude_lock captured points={_sweepMagnitudeLock.DisplayFrequencyHz.Length} " +
                $"hash={_sweepMagnitudeLock.ComputeMagnitudeHash(IsSweepDisplayMicCalibrationEnabled)}");
        }
    }

    /// <summary>
    /// Cancels any pending deferred capture before dropping the lock. A background result that
    /// arrives later then sees the cancelled token and is discarded instead of bringing a lock
    /// back.
    /// </summary>
    internal void ClearSweepMagnitudeLock()
    {
        _deferredMagnitudeLockCts?.Cancel();
        _deferredMagnitudeLockCts?.Dispose();
        _deferredMagnitudeLockCts = null;
        _sweepMagnitudeLock = null;
        SweepMagnitudeInvariantStatusLine = string.Empty;
        OnPropertyChanged(nameof(SweepMagnitudeInvariantStatusLine));
        OnPropertyChanged(nameof(IsSweepMagnitudeLockedForPhaseOps));
    }

    /// <summary>
    /// Captures the magnitude snapshot on a background thread and applies it on the UI thread,
    /// unless cancelled or the last sweep is no longer valid.
    /// </summary>
    private void QueueDeferredSweepMagnitudeLockCapture(
        SweepMeasurementResult result,
        double[] displayFrequencyHz,
        double[] rawMagnitudeDbUncalibrated,
        double[] rawMagnitudeDbCalibrated)
    {
        // Cancels and replaces the previous deferred capture, so only the latest queued capture
        // can be applied.
        _deferredMagnitudeLockCts?.Cancel();
        _deferredMagnitudeLockCts?.Dispose();
        _deferredMagnitudeLockCts = new CancellationTokenSource();
        var token = _deferredMagnitudeLockCts.Token;
        // The mic-calibration setting is read here on the calling thread, so the hash reflects the
        // setting at queue time.
        var useMicCalSnap = IsSweepDisplayMicCalibrationEnabled;
        var rawFreq = result.FrequenciesHz;
        var phase = result.PhaseRadians;
        var coh = result.MagnitudeCoherenceGamma2.Length == rawFreq.Length
            ? result.MagnitudeCoherenceGamma2
            : null;

        // The token is also passed to Task.Run, so a capture cancelled before it starts never
        // runs.
        _ = Task.Run(() =>
        {
            try
            {
                // Cancellation is checked both before and after the capture. A clear or requeue
                // during capture therefore stops it before hashing or posting.
                token.ThrowIfCancellationRequested();
                var sw = Stopwatch.StartNew();
                var captured = SweepMeasuredMagnitudeInvariantLock.Capture(
                    rawFreq,
                    rawMagnitudeDbUncalibrated,
                    rawMagnitudeDbCalibrated,
                    phase,
                    displayFrequencyHz,
                    coh);
                token.ThrowIfCancellationRequested();
                var capturedSnap = captured;
                // The hash is computed off the UI thread and stays null when the capture returned
                // null.
                var hash = capturedSnap?.ComputeMagnitudeHash(useMicCalSnap);
                sw.Stop();

                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    // Final gate on the UI thread: a cancelled token or an invalid last sweep
                    // discards the result.
                    if (token.IsCancellationRequested || !LastSweepValid)
                        return;

                    _sweepMagnitudeLock = capturedSnap;
                    SweepMagnitudeInvariantStatusLine = _sweepMagnitudeLock != null
                        ? "Bù delay chỉ áp dụng cho phase — đáp tuyến dB được khóa."
                        : string.Empty;
                    OnPropertyChanged(nameof(SweepMagnitudeInvariantStatusLine));
                    OnPropertyChanged(nameof(IsSweepMagnitudeLockedForPhaseOps));

                    if (_sweepMagnitudeLock != null)
                    {
                        ZenveTecDiag.Log(
                            $"[Phase] magnitude_lock captured points={_sweepMagnitudeLock.DisplayFrequencyHz.Length} " +
                            $"hash={hash} deferred_ms={sw.ElapsedMilliseconds}");
                    }
                }, DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
                // Superseded or cleared.
            }
        }, token);
    }

    /// <summary>
    /// Records the state before a phase-only update: the lock's magnitude hash, a copy of
    /// _lastMeasuredDb and a copy of the lock's resolved dB. It then runs the update and passes all
    /// three to the verification step.
    /// </summary>
    internal void RunPhaseOnlyDisplayUpdate(Action update, string operation)
    {
        var hashBefore = _sweepMagnitudeLock?.ComputeMagnitudeHash(IsSweepDisplayMicCalibrationEnabled);
        SweepMagnitudeInvariantPolicy.LogInvariantBefore(hashBefore);
        SweepMagnitudeInvariantPolicy.LogFinePhaseUpdate(phaseOnly: true);

        double[]? preMeasured;
        var preDb = _lastMeasuredDb;
        // A null or empty _lastMeasuredDb gives null. Cloning keeps the comparison against the
        // values as they were, even if the update writes into the same array.
        preMeasured = preDb is { Length: > 0 } ? (double[])preDb.Clone() : null;

        double[]? preResolved;
        var lockRef = _sweepMagnitudeLock?.ResolveMagnitudeDb(IsSweepDisplayMicCalibrationEnabled);
        // Copied for the same reason; null when there is no lock.
        preResolved = lockRef != null ? lockRef.ToArray() : null;

        // The update runs synchronously between the snapshot and the check, so only changes it
        // makes before returning are verified.
        update();

        VerifySweepMagnitudeLockAfterPhaseOp(operation, hashBefore, preMeasured, preResolved);
    }
    #endregion
}
