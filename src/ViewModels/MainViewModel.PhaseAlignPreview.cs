/*
 * Lets the operator preview a time delay on one phase trace (a measurement snapshot or the live
 * Noise TF trace) against a reference trace, without changing any measured data. All preview state
 * (reference id, adjusted id, anchor frequency, per-trace delay, polarity flag) lives in
 * _phaseAlignPreview. Wheel, Alt-drag and arrow-key handlers change the adjusted trace's delay or
 * the anchor, then call RefreshPhaseAlignPreviewDisplay to redraw charts and raise property
 * notifications. When phase data is read for display or evaluation, ApplyPhaseAlignPreviewIfNeeded
 * adds the delay and polarity flip, and the anchor and band evaluations compare both traces
 * through PhaseDifferencePolicy. The file also holds layout properties for the analysis phase and
 * magnitude chart rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Windows.Threading;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Legends;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

/// <summary>Phase Align Reference/Adjust — preview 1 trace duy nhất cho Noise TF / Snapshot Compare.</summary>
public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    internal void InitializePhaseAlignPreviewDefaults()
    {
        // Sets the starting anchor from the profile. The annotation refresh only clears any
        // earlier band and anchor annotations.
        _phaseAlignPreview.AnchorFrequencyHz =
            PhaseAlignPreviewPolicy.DefaultAnchorHz(IsNoiseTfSubProfileActive);
        NotifyPhaseAlignPreviewUiChanged();
        RefreshPhaseAlignCrossoverBandAnnotation();
    }

    internal bool TryHandlePhaseAlignMouseWheel(int wheelDelta, bool shift, bool ctrl)
    {
        // Returns false without touching state when not in Noise TF operator mode, when no preview
        // is active, or when the wheel did not move. Unlike the keyboard handler, the wheel never
        // starts a session.
        if (!IsNoiseTfOperatorMode() || !_phaseAlignPreview.IsActive || wheelDelta == 0)
            return false;

        var id = _phaseAlignPreview.AdjustedTraceId!.Value;
        double next;
        // Picks one of three step modes. Ctrl uses the policy's wheel mapping. In the Noise TF
        // sub-profile, or at anchors up to 200 Hz, the anchor-based keyboard step is used.
        // Otherwise the policy's wheel mapping is used with Shift passed through.
        if (ctrl)
        {
            next = PhaseAlignPreviewPolicy.ApplyWheelDelta(
                _phaseAlignPreview.GetPreviewDelayMs(id),
                wheelDelta,
                shift: false,
                ctrl: true);
        }
        else if (IsNoiseTfSubProfileActive || PhaseAlignAnchorFrequencyHz <= 200d)
        {
            var step = PhaseAlignPreviewPolicy.ResolveKeyboardDelayStepMs(
                PhaseAlignAnchorFrequencyHz,
                ctrl: false);
            if (shift)
                step *= 3d;
            // Only the sign of the wheel delta counts here, so deltas of +120 and +360 both add
            // one step. For example, a resolved step of 0.2 ms with Shift becomes 0.6 ms per
            // notch.
            var signed = wheelDelta > 0 ? step : -step;
            next = PhaseAlignPreviewPolicy.ClampPreviewDelayMs(
                _phaseAlignPreview.GetPreviewDelayMs(id) + signed);
        }
        else
        {
            next = PhaseAlignPreviewPolicy.ApplyWheelDelta(
                _phaseAlignPreview.GetPreviewDelayMs(id),
                wheelDelta,
                shift: shift,
                ctrl: false);
        }

        // The delay is stored per trace id first, so the refresh that follows reads the new value.
        _phaseAlignPreview.SetPreviewDelayMs(id, next);
        RefreshPhaseAlignPreviewDisplay();
        return true;
    }

    internal bool TryHandlePhaseAlignAltDrag(double deltaXPixels)
    {
        // Drag moves under half a pixel are ignored, so tiny jitter causes no redraw.
        if (!IsNoiseTfOperatorMode() || !_phaseAlignPreview.IsActive || Math.Abs(deltaXPixels) < 0.5)
            return false;

        var id = _phaseAlignPreview.AdjustedTraceId!.Value;
        // One millisecond-per-pixel rate is a fifth of the keyboard step, so five pixels of drag
        // equal one arrow press. For example, with a 0.5 ms step, a 10 px drag adds 10 × 0.1 = 1
        // ms.
        var msPerPixel = PhaseAlignPreviewPolicy.ResolveKeyboardDelayStepMs(
            PhaseAlignAnchorFrequencyHz,
            ctrl: false) / 5d;
        var next = PhaseAlignPreviewPolicy.ClampPreviewDelayMs(
            _phaseAlignPreview.GetPreviewDelayMs(id) + deltaXPixels * msPerPixel);
        _phaseAlignPreview.SetPreviewDelayMs(id, next);
        RefreshPhaseAlignPreviewDisplay();
        return true;
    }

    internal bool TryHandlePhaseAlignKeyboard(int horizontalDirection, bool shift, bool ctrl)
    {
        if (!IsNoiseTfOperatorMode() || horizontalDirection == 0)
            return false;
        // The keyboard can start a session: if no trace is adjusted yet, one is chosen here, so
        // the adjusted id below is set.
        if (!EnsurePhaseAlignAdjustTarget())
            return false;

        // Shift alone moves the anchor instead of the delay. It passes the same fixed 63 and
        // AutoEqPreflightRampMs values that the band evaluation uses.
        if (shift && !ctrl)
        {
            // Shift+arrow = offset điểm anchor (giữ tương thích thói quen cũ).
            var anchor = PhaseAlignPreviewPolicy.ApplyKeyboardAnchorNudge(
                PhaseAlignAnchorFrequencyHz,
                horizontalDirection,
                false,
                63d,
                AutoEqPreflightRampMs);
            PhaseAlignAnchorFrequencyHz = anchor;
            RefreshPhaseAlignCrossoverBandAnnotation();
            NotifyPhaseAlignPreviewUiChanged();
            StatusMessage = $"Giao thoa: {anchor:0} Hz · ←→ chỉnh delay, Shift+←→ chọn điểm so pha";
            return true;
        }

        // Plain arrows, Ctrl+arrow and Ctrl+Shift+arrow all nudge the delay, and Ctrl is passed to
        // the policy to choose the step.
        var id = _phaseAlignPreview.AdjustedTraceId!.Value;
        var step = PhaseAlignPreviewPolicy.ApplyKeyboardDelayNudge(
            _phaseAlignPreview.GetPreviewDelayMs(id),
            horizontalDirection,
            PhaseAlignAnchorFrequencyHz,
            ctrl);
        _phaseAlignPreview.SetPreviewDelayMs(id, step);
        RefreshPhaseAlignPreviewDisplay();
        // This is built after the refresh, so the status line shows the new delay and the phase
        // difference for it.
        StatusMessage =
            $"Phase Align Preview {PhaseAlignPreviewPolicy.FormatPreviewDelayMs(step)} · " +
            $"ΔPhase {PhaseAlignPhaseDifferenceText}";
        return true;
    }

    /// <summary>
    /// Keeps an existing adjusted target. Otherwise it adopts the preferred trace and, if no
    /// reference exists, picks one. For example, with snapshots A and B and B selected, B becomes
    /// adjusted and A becomes the reference.
    /// </summary>
    private bool EnsurePhaseAlignAdjustTarget()
    {
        if (_phaseAlignPreview.AdjustedTraceId.HasValue)
            return true;

        var preferred = ResolvePreferredPhaseAlignTraceId();
        if (!preferred.HasValue)
            return false;

        _phaseAlignPreview.AdjustedTraceId = preferred;
        if (!_phaseAlignPreview.ReferenceTraceId.HasValue)
        {
            // A reference is picked automatically only when the adjusted trace is a snapshot; a
            // live adjusted trace leaves the reference empty.
            if (MeasurementSnapshots.Count > 0 && preferred.Value.TryGetSnapshotId(out var adjustSnapId))
            {
                var reference = MeasurementSnapshots.FirstOrDefault(s => s.Id != adjustSnapId);
                if (reference != null)
                    _phaseAlignPreview.ReferenceTraceId = PhaseAlignTraceId.Snapshot(reference.Id);
            }
        }

        // The anchor is forced to 80 Hz in the sub-profile or whenever a reference exists,
        // replacing any earlier anchor.
        if (IsNoiseTfSubProfileActive || _phaseAlignPreview.ReferenceTraceId.HasValue)
            _phaseAlignPreview.AnchorFrequencyHz = 80d;

        NotifyPhaseAlignPreviewUiChanged();
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanPhaseAlignSetReference))]
    private void PhaseAlignSetReference()
    {
        // Uses the same preference as the adjust command: the selected snapshot first, then the
        // live trace.
        var id = ResolvePreferredPhaseAlignTraceId();
        if (!id.HasValue)
            return;
        _phaseAlignPreview.ReferenceTraceId = id;
        NotifyPhaseAlignPreviewUiChanged();
        StatusMessage = $"Phase Align — Reference: {FormatPhaseAlignTraceName(id)}";
    }

    [RelayCommand(CanExecute = nameof(CanPhaseAlignAdjustSelected))]
    private void PhaseAlignAdjustSelected()
    {
        var id = ResolvePreferredPhaseAlignTraceId();
        if (!id.HasValue)
            return;
        // Replaces the current adjusted trace. The anchor resets to 80 Hz only in the Noise TF
        // sub-profile; otherwise it is kept.
        _phaseAlignPreview.AdjustedTraceId = id;
        if (IsNoiseTfSubProfileActive)
            _phaseAlignPreview.AnchorFrequencyHz = 80d;
        NotifyPhaseAlignPreviewUiChanged();
        RefreshPhaseAlignPreviewDisplay();
        StatusMessage =
            $"Phase Align — Adjust: {FormatPhaseAlignTraceName(id)} (← → chỉnh delay · Shift+← → chọn giao thoa)";
    }

    [RelayCommand]
    private void PhaseAlignSetAnchorHere()
    {
        // This does not read the cursor. It only repairs a non-finite or non-positive anchor to
        // the profile default, then notifies and reports the result.
        if (!double.IsFinite(PhaseAlignAnchorFrequencyHz) || PhaseAlignAnchorFrequencyHz <= 0d)
        {
            PhaseAlignAnchorFrequencyHz =
                PhaseAlignPreviewPolicy.DefaultAnchorHz(IsNoiseTfSubProfileActive);
        }

        NotifyPhaseAlignPreviewUiChanged();
        StatusMessage = $"Phase Align — Anchor {PhaseAlignAnchorFrequencyHz:0} Hz";
    }

    /// <summary>Alt+click — đặt điểm so pha tại vị trí chuột (Hz trên chart Phase).</summary>
    [RelayCommand]
    private void PhaseAlignSetAnchorAtCursor()
    {
        // Uses the last valid cursor frequency when there is one, otherwise falls back to
        // repairing the current anchor.
        if (double.IsFinite(_phaseAlignCursorFrequencyHz) && _phaseAlignCursorFrequencyHz > 0d)
        {
            PhaseAlignSetAnchorFrequency(_phaseAlignCursorFrequencyHz);
            return;
        }

        PhaseAlignSetAnchorHere();
    }

    internal void UpdatePhaseAlignCursorFrequency(double frequencyHz)
    {
        // Invalid frequencies are ignored, so the last good cursor position is kept for Alt+click.
        if (double.IsFinite(frequencyHz) && frequencyHz > 0d)
            _phaseAlignCursorFrequencyHz = frequencyHz;
    }

    internal void PhaseAlignSetAnchorFrequency(double frequencyHz)
    {
        if (!double.IsFinite(frequencyHz) || frequencyHz <= 0d)
            return;

        PhaseAlignAnchorFrequencyHz = frequencyHz;
        RefreshPhaseAlignCrossoverBandAnnotation();
        StatusMessage = $"Phase Align — Anchor {frequencyHz:0} Hz";
    }

    [RelayCommand(CanExecute = nameof(CanPhaseAlignResetPreview))]
    private void PhaseAlignResetPreview()
    {
        // Resets the adjusted trace's preview when one exists, and passes null when none does.
        if (_phaseAlignPreview.AdjustedTraceId.HasValue)
        {
            _phaseAlignPreview.ResetPreview(
                _phaseAlignPreview.AdjustedTraceId!.Value);
        }
        else
        {
            _phaseAlignPreview.ResetPreview(null);
        }

        RefreshPhaseAlignPreviewDisplay();
        NotifyPhaseAlignPreviewUiChanged();
        StatusMessage = "Phase Align Preview reset — dữ liệu đo không đổi.";
    }

    [RelayCommand(CanExecute = nameof(CanPhaseAlignCopyPreviewDelay))]
    private void PhaseAlignCopyPreviewDelay()
    {
        // Only the text is copied; nothing is applied to DSP. Any exception from the clipboard
        // call becomes a status message instead of propagating.
        var text = PhaseAlignPreviewDelayText;
        try
        {
            System.Windows.Clipboard.SetText(text);
            StatusMessage = $"Đã sao chép Delay Preview: {text} (chưa áp dụng DSP).";
        }
        catch
        {
            StatusMessage = $"Delay Preview: {text} (không copy được clipboard).";
        }
    }

    internal double[] ApplyPhaseAlignPreviewIfNeeded(
        PhaseAlignTraceId traceId,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseCompensationConvention? convention = null)
    {
        // The polarity flip applies only to the adjusted trace, matched by Key, while the delay
        // comes from this trace's own stored value.
        var delayMs = _phaseAlignPreview.GetPreviewDelayMs(traceId);
        var invertAdjust = _phaseAlignPreview.PreviewInvertPolarity
            && _phaseAlignPreview.AdjustedTraceId?.Key == traceId.Key;
        // Fast path: with no delay and no flip, the input array itself may be returned, so callers
        // must not modify the result.
        if (Math.Abs(delayMs) < 1e-12 && !invertAdjust)
            return phaseDegrees as double[] ?? phaseDegrees.ToArray();

        double[] basePhase;
        // With a flip but no delay, the phase is copied so the in-place flip below cannot
        // overwrite the caller's array. The ReferenceEquals check forces a copy when the input
        // already was a double[].
        if (Math.Abs(delayMs) < 1e-12)
        {
            basePhase = phaseDegrees as double[] ?? phaseDegrees.ToArray();
            if (ReferenceEquals(basePhase, phaseDegrees))
                basePhase = phaseDegrees.ToArray();
        }
        else
        {
            // The convention is chosen in order: the explicit argument, then the live
            // NoiseTfDelayState insert convention, then AddDelayPhase.
            var conv = convention ?? NoiseTfDelayState.InsertConvention
                ?? PhaseCompensationConvention.AddDelayPhase;
            basePhase = PhaseAlignPreviewPolicy.ApplyDelayPreviewToPhase(
                frequenciesHz,
                phaseDegrees,
                delayMs,
                conv);
        }

        if (invertAdjust)
        {
            // Non-finite points are left as they are. For example, 170° + 180° = 350°, which wraps
            // to −10°.
            for (var i = 0; i < basePhase.Length; i++)
            {
                if (!double.IsFinite(basePhase[i]))
                    continue;
                basePhase[i] = PhaseDisplayNormalizer.WrapTo180Degrees(basePhase[i] + 180d);
            }
        }

        return basePhase;
    }

    internal void RefreshPhaseAlignPreviewDisplay()
    {
        // The live display is republished only when a Noise TF frame exists in operator mode.
        // Snapshot overlays are always reapplied.
        if (_noiseTfLastMeasurementFrame != null && IsNoiseTfOperatorMode())
            PublishNoiseTfDisplayRefresh(gainOnly: false);
        ReapplyAllMeasurementSnapshotOverlays();
        RefreshPhaseAlignCrossoverBandAnnotation();
        NotifyPhaseAlignPreviewUiChanged();
        // Highlighting runs after the overlays are reapplied, so it acts on the series present on
        // the phase plot at that point.
        HighlightPhaseAlignAdjustedSeries();
    }

    internal void ResetPhaseAlignPreviewSession()
    {
        // Clears all preview state, restores the profile's default anchor, and removes the
        // annotations from the phase plot.
        _phaseAlignPreview.Clear();
        _phaseAlignPreview.AnchorFrequencyHz =
            PhaseAlignPreviewPolicy.DefaultAnchorHz(IsNoiseTfSubProfileActive);
        RemovePhaseAlignCrossoverBandAnnotation();
        NotifyPhaseAlignPreviewUiChanged();
    }

    private void NotifyPhaseAlignOnProfileMaybeChanged()
    {
        // The anchor follows the profile default only while no preview is active, so an adjustment
        // in progress keeps its anchor.
        if (!_phaseAlignPreview.IsActive)
        {
            _phaseAlignPreview.AnchorFrequencyHz =
                PhaseAlignPreviewPolicy.DefaultAnchorHz(IsNoiseTfSubProfileActive);
        }

        RefreshPhaseAlignCrossoverBandAnnotation();
        NotifyPhaseAlignPreviewUiChanged();
    }

    private void NotifyPhaseAlignPreviewUiChanged()
    {
        // Raises every derived property and the four commands' CanExecute. Call this after any
        // change to _phaseAlignPreview so bindings and buttons stay in step.
        OnPropertyChanged(nameof(IsPhaseAlignPreviewActive));
        OnPropertyChanged(nameof(PhaseAlignPreviewDelayMs));
        OnPropertyChanged(nameof(PhaseAlignPreviewDelayText));
        OnPropertyChanged(nameof(PhaseAlignReferenceName));
        OnPropertyChanged(nameof(PhaseAlignAdjustName));
        OnPropertyChanged(nameof(PhaseAlignPhaseDifferenceText));
        OnPropertyChanged(nameof(PhaseAlignStatusText));
        OnPropertyChanged(nameof(PhaseAlignBandEvaluationText));
        OnPropertyChanged(nameof(PhaseAlignOverlayText));
        OnPropertyChanged(nameof(ShowPhaseAlignPreviewOverlay));
        OnPropertyChanged(nameof(PhaseAlignAnchorFrequencyHz));
        OnPropertyChanged(nameof(NoiseTfPhaseChartLabel));
        OnPropertyChanged(nameof(AnalysisTopChartTitle));
        PhaseAlignSetReferenceCommand.NotifyCanExecuteChanged();
        PhaseAlignAdjustSelectedCommand.NotifyCanExecuteChanged();
        PhaseAlignResetPreviewCommand.NotifyCanExecuteChanged();
        PhaseAlignCopyPreviewDelayCommand.NotifyCanExecuteChanged();
    }

    private PhaseAlignTraceId? ResolvePreferredPhaseAlignTraceId()
    {
        // Order of preference: the selected snapshot, then the live trace if in operator mode with
        // live phase data; otherwise null.
        var selected = SelectedMeasurementSnapshot;
        if (selected != null)
            return PhaseAlignTraceId.Snapshot(selected.Id);
        if (IsNoiseTfOperatorMode() && HasNoiseTfPhaseDisplayData)
            return PhaseAlignTraceId.Live;
        return null;
    }

    private string FormatPhaseAlignTraceName(PhaseAlignTraceId? id)
    {
        // Fallbacks: "--" for no id, "Live", the snapshot's display name, "Snapshot" when the
        // snapshot is no longer listed, and the raw key for any other id.
        if (!id.HasValue)
            return "--";
        if (id.Value.IsLive)
            return "Live";
        if (id.Value.TryGetSnapshotId(out var snapId))
        {
            var snap = MeasurementSnapshots.FirstOrDefault(s => s.Id == snapId);
            return snap?.DisplayName ?? "Snapshot";
        }

        return id.Value.Key;
    }

    private PhaseDifferencePolicy.AnchorEvaluation ResolvePhaseAlignAnchorEvaluation()
    {
        PhaseAlignTraceId? refId = _phaseAlignPreview.ReferenceTraceId;
        PhaseAlignTraceId? adjustId = _phaseAlignPreview.AdjustedTraceId;
        // Both a reference and an adjusted trace are needed. The message strings say that no
        // Reference is set or that there is no phase data.
        if (refId == null || adjustId == null)
            return new PhaseDifferencePolicy.AnchorEvaluation(false, false, double.NaN, "Chưa có Reference");

        if (!TryGetPhaseAlignTraceData(refId.Value, out var refFreq, out var refPhase, out var refCoh)
            || !TryGetPhaseAlignTraceData(adjustId.Value, out var adjFreq, out var adjPhase, out var adjCoh))
        {
            return new PhaseDifferencePolicy.AnchorEvaluation(
                false,
                false,
                double.NaN,
                "Không có dữ liệu phase");
        }

        // Both traces are read with their preview delay already applied, so the interpolated
        // difference at the anchor reflects the current nudge.
        var anchor = PhaseAlignAnchorFrequencyHz;
        var refVal = PhaseDifferencePolicy.InterpolatePhaseAtFrequency(refFreq, refPhase, anchor);
        var adjVal = PhaseDifferencePolicy.InterpolatePhaseAtFrequency(adjFreq, adjPhase, anchor);
        var refCohVal = PhaseDifferencePolicy.InterpolateCoherenceAtFrequency(refFreq, refCoh, anchor);
        var adjCohVal = PhaseDifferencePolicy.InterpolateCoherenceAtFrequency(adjFreq, adjCoh, anchor);
        return PhaseDifferencePolicy.EvaluateAnchor(refVal, adjVal, refCohVal, adjCohVal);
    }

    private PhaseDifferencePolicy.BandEvaluation ResolvePhaseAlignBandEvaluation()
    {
        PhaseAlignTraceId? refId = _phaseAlignPreview.ReferenceTraceId;
        PhaseAlignTraceId? adjustId = _phaseAlignPreview.AdjustedTraceId;
        // Missing ids or data give an empty result with NaN and zero counts rather than an
        // exception.
        if (refId == null || adjustId == null)
            return new PhaseDifferencePolicy.BandEvaluation(false, double.NaN, 0, 0d, string.Empty);

        if (!TryGetPhaseAlignTraceData(refId.Value, out var refFreq, out var refPhase, out var refCoh)
            || !TryGetPhaseAlignTraceData(adjustId.Value, out var adjFreq, out var adjPhase, out var adjCoh))
        {
            return new PhaseDifferencePolicy.BandEvaluation(false, double.NaN, 0, 0d, string.Empty);
        }

        // Uses the same fixed 63 and AutoEqPreflightRampMs arguments as the Shift+arrow anchor
        // nudge.
        return PhaseDifferencePolicy.EvaluateCrossoverBand(
            refFreq,
            refPhase,
            refCoh,
            adjFreq,
            adjPhase,
            adjCoh,
            63d,
            AutoEqPreflightRampMs);
    }

    private bool TryGetPhaseAlignTraceData(
        PhaseAlignTraceId id,
        out double[] frequenciesHz,
        out double[] phaseDegrees,
        out double[] coherence)
    {
        frequenciesHz = Array.Empty<double>();
        phaseDegrees = Array.Empty<double>();
        // Coherence stays null on every false return, and on the live path it may also be null
        // when _noiseTfCoherence is.
        coherence = null!;

        if (id.IsLive)
        {
            var f = _noiseTfFreqHz;
            var p = _noiseTfPhaseDeg;
            // The live data must have non-empty frequency and phase arrays of equal length, or the
            // trace is reported as unavailable.
            if (f == null || f.Length == 0 || p == null || p.Length == 0 || f.Length != p.Length)
                return false;

            var conv = NoiseTfDelayState.InsertConvention
                ?? PhaseCompensationConvention.AddDelayPhase;
            // The live phase first gets the compensation delay that is currently displayed, then
            // the preview delay on top, with the same convention for both.
            var displayed = NoiseTfPhaseDisplayBuilder.BuildDisplayedPhaseDegrees(
                f,
                p,
                NoiseTfPhaseCompensationDelayMs,
                conv);
            frequenciesHz = f;
            phaseDegrees = ApplyPhaseAlignPreviewIfNeeded(PhaseAlignTraceId.Live, f, displayed, conv);
            coherence = _noiseTfCoherence;
            return true;
        }

        if (!id.TryGetSnapshotId(out var snapId))
            return false;

        var snap = MeasurementSnapshots.FirstOrDefault(s => s.Id == snapId);
        if (snap == null)
            return false;

        var payload = snap.Payload;
        var sf = payload.PhaseFrequenciesHz;
        var sp = payload.PhaseDegrees;
        if (sf == null || sf.Length == 0 || sp == null || sp.Length == 0 || sf.Length != sp.Length)
            return false;

        // Snapshots use the convention locked at capture, not the current live one, falling back
        // to AddDelayPhase.
        var snapConv = payload.NoiseTfLockedPhaseConventionAtCapture
            ?? PhaseCompensationConvention.AddDelayPhase;
        // The returned frequency arrays are the stored arrays themselves, not copies.
        frequenciesHz = sf;
        phaseDegrees = ApplyPhaseAlignPreviewIfNeeded(
            PhaseAlignTraceId.Snapshot(snapId),
            sf,
            sp,
            snapConv);
        coherence = payload.CoherenceGamma2!;
        return true;
    }

    private void HighlightPhaseAlignAdjustedSeries()
    {
        // Does nothing without a phase plot or an adjusted trace.
        if (AnalysisPhasePlot == null || _phaseAlignPreview.AdjustedTraceId is not { } adjustId)
            return;

        foreach (var line in AnalysisPhasePlot.Series.OfType<LineSeries>())
        {
            // Series without a string tag are skipped, including a live "Phase" series that has no
            // tag.
            if (line.Tag is not string tag)
                continue;
            // The live trace is matched by the title "Phase", and a snapshot by its overlay tag
            // with the "phase" suffix.
            var match = adjustId.IsLive
                ? string.Equals(line.Title, "Phase", StringComparison.Ordinal)
                : adjustId.TryGetSnapshotId(out var sid)
                  && tag.Equals(
                      MeasurementSnapshotOverlayHelper.SnapshotTag(sid, "phase"),
                      StringComparison.Ordinal);
            if (!match)
                continue;
            // Only a delay of at least 1e-6 ms thickens the line. Math.Max means this never thins
            // a line that is already thicker.
            if (Math.Abs(_phaseAlignPreview.GetPreviewDelayMs(adjustId)) < 1e-6)
                continue;
            line.StrokeThickness = Math.Max(line.StrokeThickness, 2.4);
        }

        AnalysisPhasePlot.InvalidatePlot(false);
    }

    private void RefreshPhaseAlignCrossoverBandAnnotation()
    {
        // At present this only removes the band and anchor annotations and adds none back.
        RemovePhaseAlignCrossoverBandAnnotation();
    }

    private void RemovePhaseAlignCrossoverBandAnnotation()
    {
        if (AnalysisPhasePlot == null)
            return;

        // Iterates backwards so RemoveAt does not shift the indices still to be visited.
        for (var i = AnalysisPhasePlot.Annotations.Count - 1; i >= 0; i--)
        {
            if (AnalysisPhasePlot.Annotations[i].Tag is not string tag)
                continue;
            if (tag == PhaseAlignCrossoverBandTag || tag == PhaseAlignAnchorLineTag)
                AnalysisPhasePlot.Annotations.RemoveAt(i);
        }

        AnalysisPhasePlot.InvalidatePlot(false);
    }

    public OxyPlot.PlotModel AnalysisPhasePlot
    {
        get => _analysisPhasePlot;
        // SetProperty raises the change notification. The plot model is replaced only from inside
        // the view model.
        private set => SetProperty(ref _analysisPhasePlot, value);
    }

    /// <summary>
    /// Sweep phase needs a valid sweep, metadata that marks phase as available, and a non-empty
    /// frequency array.
    /// </summary>
    public bool IsSweepPhaseDisplayAvailable =>
        LastSweepValid
        && _lastSweepPhaseDisplayMeta?.PhaseAvailable == true
        && _lastSweepPhaseFreq is { Length: > 0 };

    /// <summary>Phase chart only when Phase or Mag+Phase is selected.</summary>
    public bool IsAnalysisPhaseChartRowVisible =>
        AnalysisChartLayoutHelper.IsPhaseChartRowVisible(SelectedSweepMagnitudePhaseDisplayMode);

    /// <summary>Magnitude chart only when Magnitude or Mag+Phase is selected.</summary>
    public bool IsAnalysisMagnitudeChartRowVisible =>
        AnalysisChartLayoutHelper.IsMagnitudeChartRowVisible(SelectedSweepMagnitudePhaseDisplayMode);

    /// <summary>
    /// The message shows only when the phase row is visible and neither sweep phase nor Noise TF
    /// phase can be drawn.
    /// </summary>
    public bool ShowAnalysisPhaseUnavailableMessage =>
        IsAnalysisPhaseChartRowVisible
        && !IsSweepPhaseDisplayAvailable
        && !IsNoiseTfPhaseDisplayAvailable;

    public bool IsNoiseTfPhaseDisplayAvailable =>
        NoiseTfChartUiPolicy.IsPhaseChartAvailable(
            IsNoiseTfOperatorMode(),
            HasNoiseTfPhaseDisplayData,
            double.NaN);

    public GridLength AnalysisTopChartRowHeight =>
        AnalysisChartLayoutHelper.ResolveTopChartRowHeight(SelectedSweepMagnitudePhaseDisplayMode);

    public bool ShowSweepChartViewSelector =>
        LastSweepValid && _lastSweepMeasurementResult is not null;

    public GridLength AnalysisPhaseChartRowHeight
    {
        get
        {
            // IR chart mode collapses the phase row to zero height, whatever the helper's heights
            // say.
            if (AnalysisChartLayoutHelper.IsIrChartMode(SelectedSweepMagnitudePhaseDisplayMode))
                return new GridLength(0);

            return AnalysisChartLayoutHelper.ResolveRowHeights(SelectedSweepMagnitudePhaseDisplayMode).Phase;
        }
    }

    public GridLength AnalysisMagnitudeChartRowHeight =>
        AnalysisChartLayoutHelper.ResolveRowHeights(SelectedSweepMagnitudePhaseDisplayMode).Magnitude;

    /// <summary>Cursor seam (chart + readout). Col 2 shared column for vertical alignment.</summary>
    public GridLength AnalysisChartCursorSeamRowHeight =>
        AnalysisChartLayoutHelper.ResolveCursorSeamRowHeight(
            IsAnalysisPhaseChartRowVisible,
            IsAnalysisMagnitudeChartRowVisible);

    /// <summary>Column 3 — hide readout when a chart row is hidden.</summary>
    public bool ShowAnalysisChartCursorSeamReadoutRow =>
        AnalysisChartLayoutHelper.IsCursorSeamReadoutRowVisible(
            IsAnalysisPhaseChartRowVisible,
            IsAnalysisMagnitudeChartRowVisible);

    internal PhaseDisplayHelper.BuildResult? LastSweepPhaseDisplayMeta => _lastSweepPhaseDisplayMeta;

    internal string ResolvePhaseChartAxisTitle()
    {
        // While fine phase is active, the stored sweep title is returned even if it is empty.
        // Otherwise the order is the stored title, then the sweep label, then "Phase (deg)".
        if (IsFinePhaseActive)
            return _lastSweepPhaseChartAxisTitle;
        if (!string.IsNullOrWhiteSpace(_lastSweepPhaseChartAxisTitle))
            return _lastSweepPhaseChartAxisTitle;
        if (!string.IsNullOrWhiteSpace(SweepPhaseDisplayLabel))
            return SweepPhaseDisplayLabel;
        return "Phase (deg)";
    }
}
