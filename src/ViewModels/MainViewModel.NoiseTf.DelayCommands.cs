/*
 * Runs the Noise TF delay workflow from the UI. Find picks a delay estimate for the current
 * session, Insert applies it with a phase-compensation convention, Fine refines it, the nudges
 * shift it in small steps, and Reset clears it. Each command passes the current NoiseTfDelayState
 * to NoiseTfDelayStatePolicy, which returns a new state and a status text.
 * PublishNoiseTfDelayState stores that state and re-evaluates the delay commands' CanExecute. A
 * manual preview offset, set from a text box or the mouse wheel, lives in a field apart from that
 * state and moves the displayed phase relative to the inserted acoustic delay. Display changes go
 * through PublishNoiseTfDisplayRefresh, which bumps a revision, stores the newest context and
 * schedules a coalesced drain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Threading;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.Services.Update;
using WinMsgBox = System.Windows.MessageBox;
using WinSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WinOpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    [RelayCommand(CanExecute = nameof(CanFindNoiseTfDelay))]
    private void FindNoiseTfDelay()
    {
        // A locked auto result is dropped before searching, together with its confidence lock and
        // the auto-complete display, so it does not sit beside the new Found value.
        if (_noiseTfLockedAutoResult is not null)
        {
            _noiseTfLockedAutoResult = null;
            _noiseTfConfidenceState.ClearLocked();
            PublishNoiseTfAutoComplete(MineLix.Services.Ui.NoiseTfAutoPipelinePolicy.Empty);
        }
        PromoteHeldCandidateForAutoFind();
        // Volatile.Read makes sure the latest session id written on another thread is seen. The id
        // tags the found estimate so that Insert can later check it against the session it runs
        // in.
        var sessionId = System.Threading.Volatile.Read(ref _noiseTfSessionId);
        var (ok, state, msg) = MineLix.Services.Measurement.NoiseTfDelayStatePolicy.TryFind(NoiseTfDelayState, sessionId);
        if (!ok)
        {
            // On failure the estimate and its session id are wiped, so no earlier Found value
            // survives into the published state.
            state = state with { FoundEstimate = null, FoundSessionId = 0L };
            msg = "Found: — · No usable delay peak (multi-candidate exhausted)";
        }
        else
        {
            // InvariantCulture keeps '.' as the decimal separator on any locale. With the 0.##
            // format, 1.5 gives "1.5" and 2.0 gives "2".
            msg = string.Create(CultureInfo.InvariantCulture, $"Found: {state.FoundDelayMs:0.##} ms · Ready to Insert");
        }

        PublishNoiseTfDelayState(state);
        StatusMessage = msg;
    }

    [RelayCommand(CanExecute = nameof(CanInsertNoiseTfDelay))]
    private void InsertNoiseTfDelay()
    {
        // The convention starts as AddDelayPhase and is derived from data only when a finite found
        // estimate and matching frequency and phase arrays exist.
        var insertSessionId = System.Threading.Volatile.Read(ref _noiseTfSessionId);
        var convention = MineLix.Services.Analysis.PhaseCompensationConvention.AddDelayPhase;
        var activeFrame = _noiseTfLastRenderedDisplayFrame;
        // The last rendered frame is preferred when it belongs to this session and its raw phase
        // array matches its frequency array. If such a frame exists but there is no finite
        // estimate, the calibration branch below is not tried and the default stays.
        if (activeFrame is not null
            && activeFrame.SessionId == insertSessionId
            && activeFrame.FrequenciesHz.Length > 0
            && activeFrame.Measurement.RawPhaseDegrees.Length == activeFrame.FrequenciesHz.Length)
        {
            if (NoiseTfDelayState.FoundEstimate is { } frameEst &&
                double.IsFinite(frameEst.DelayMs))
            {
                // The band comes from the same frame, so the convention is judged on the band that
                // Fine uses.
                var insertBand = ResolveNoiseTfInsertFineAnalysisBand(activeFrame);
                convention = MineLix.Services.Ui.NoiseTfPhaseDisplayBuilder.ResolveConvention(
                    activeFrame.FrequenciesHz,
                    activeFrame.Measurement.RawPhaseDegrees,
                    frameEst.DelayMs,
                    insertBand.LowHz,
                    insertBand.HighHz);
            }
        }
        else if (_noiseTfFreqHz is { Length: > 0 } fCal &&
                 _noiseTfPhaseDeg is { Length: > 0 } pCal &&
                 fCal.Length == pCal.Length &&
                 NoiseTfDelayState.FoundEstimate is { } est &&
                 double.IsFinite(est.DelayMs))
        {
            var insertBand = ResolveNoiseTfInsertFineAnalysisBand();
            convention = MineLix.Services.Ui.NoiseTfPhaseDisplayBuilder.ResolveConvention(
                fCal,
                pCal,
                est.DelayMs,
                insertBand.LowHz,
                insertBand.HighHz);
        }

        // The policy decides whether the insert succeeds. It receives the session id and the
        // chosen convention alongside the current state.
        var (ok, state, msg) = MineLix.Services.Measurement.NoiseTfDelayStatePolicy.TryInsert(
            NoiseTfDelayState,
            insertSessionId,
            convention);
        PublishNoiseTfDelayState(state);
        StatusMessage = msg;
        // Latch and refresh only on a successful insert. An insert is no rejected Fine, so the
        // latch is not marked complete by one.
        if (ok)
        {
            LatchNoiseTfLockedAutoResult(fineRejectedAsComplete: false);
            PublishNoiseTfDisplayRefresh(gainOnly: false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanFineNoiseTfDelay))]
    private void FineNoiseTfDelay()
    {
        // A null evaluation means there was nothing to apply, and the status message is left as it
        // was.
        var evaluation = ApplyNoiseTfFineOnce(out _);
        if (evaluation is null)
            return;
        // The diagnostic suffix is added only when there is non-blank detail, so the status line
        // does not end in a dangling separator.
        var diag = string.IsNullOrWhiteSpace(evaluation.DiagnosticDetail)
            ? ""
            : " · " + evaluation.DiagnosticDetail;
        // The line reads, for example, "… · circular 0.412→0.087 · Accepted=True · band=200-2000",
        // with residuals to three decimals and band edges rounded to whole Hz.
        StatusMessage = string.Create(CultureInfo.InvariantCulture,
            $@"{NoiseTfDelayState.FineStatusDetail} · Fine target={NoiseTfFinePolarityTarget.FormatTargetLabel(evaluation.TargetPhaseDeg)} · circular {evaluation.CircularResidualBefore:0.###}→{evaluation.CircularResidualAfter:0.###} · Accepted={evaluation.IsAccepted} · band={evaluation.BandLowHzSelected:0}-{evaluation.BandHighHzSelected:0}{diag}");
    }

    [RelayCommand(CanExecute = nameof(CanToggleNoiseTfRawView))]
    private void ResetNoiseTfInsertedDelay()
    {
        // The policy toggles between the raw and the inserted view. The display is redrawn only
        // when a toggle actually happened, but the state and message are published either way.
        var (toggled, state, msg) = MineLix.Services.Measurement.NoiseTfDelayStatePolicy.ToggleRawView(NoiseTfDelayState);
        PublishNoiseTfDelayState(state);
        StatusMessage = msg;
        if (toggled)
            PublishNoiseTfDisplayRefresh(gainOnly: false);
    }

    /// <summary>Fine Minus — default 0.01 ms; Ctrl+click 0.1 ms. Refreshes phase preview.</summary>
    [RelayCommand(CanExecute = nameof(CanNudgeNoiseTfFine))]
    private void NudgeNoiseTfFineMinus()
    {
        // Keyboard.Modifiers is read at click time, so holding Ctrl during the click selects the
        // coarse step.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? -0.1 : -0.01;
        ApplyNoiseTfFineNudge(step);
    }

    /// <summary>Fine Plus — default 0.01 ms; Ctrl+click 0.1 ms. Refreshes phase preview.</summary>
    [RelayCommand(CanExecute = nameof(CanNudgeNoiseTfFine))]
    private void NudgeNoiseTfFinePlus()
    {
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 0.1 : NoiseTfFineNudgeStepMs;
        ApplyNoiseTfFineNudge(step);
    }

    private void ApplyNoiseTfFineNudge(double deltaMs)
    {
        // The state and message are published even when the nudge is refused, so the UI shows the
        // reason. Only a successful nudge redraws the phase.
        var (ok, state, msg) = MineLix.Services.Measurement.NoiseTfDelayStatePolicy.TryNudgeFine(NoiseTfDelayState, deltaMs);
        PublishNoiseTfDelayState(state);
        StatusMessage = msg;
        if (ok)
            PublishNoiseTfDisplayRefresh(gainOnly: false);
    }

    [RelayCommand(CanExecute = nameof(CanResetNoiseTfDelay))]
    private void ResetNoiseTfDelay()
    {
        // The manual offset is zeroed before the state is published. The sync inside
        // PublishNoiseTfDelayState then formats the box from a zero offset, unless the user is
        // typing.
        ResetNoiseTfDelayStabilityLayer("reset_delay");
        _noiseTfManualPreviewOffsetMs = 0;
        PublishNoiseTfDelayState(MineLix.Services.Measurement.NoiseTfDelayStatePolicy.ResetDelay(NoiseTfDelayState));
        PublishNoiseTfAutoComplete(MineLix.Services.Ui.NoiseTfAutoPipelinePolicy.Empty);
        StatusMessage = "Noise TF — Delay reset (Found/Insert/Fine/sign cleared). Candidate still live.";
        PublishNoiseTfDisplayRefresh(gainOnly: false);
        SyncNoiseTfManualDelayMsInputFromState();
        NotifyManualPreviewUi();
        RefreshLatchedCanAutoNoiseTf();
    }

    [RelayCommand]
    private void ClearNoiseTfFoundDelay()
    {
        // Clear has no logic of its own, so both commands reset the same things.
        ResetNoiseTfDelay();
    }

    private void ApplyNoiseTfSuggestedPhaseViewport(
        MineLix.Models.NoiseTfDisplayFrame displayFrame)
    {
        // The suggested viewport is applied only in operator mode, only when the user has not
        // zoomed, and only when no visible snapshot controls the rail.
        if (!IsNoiseTfOperatorMode())
            return;

        if (_noiseTfPhaseViewport.IsUserZoomed)
            return;

        if (HasVisibleNoiseTfSnapshotTrace())
            return;

        var suggested = displayFrame.SuggestedPhaseViewport;
        // A 1e-6 degree tolerance keeps equal viewports from firing a UI change.
        if (Math.Abs(suggested.MinimumDeg - _noiseTfPhaseViewport.MinimumDeg) < 1e-6 &&
            Math.Abs(suggested.MaximumDeg - _noiseTfPhaseViewport.MaximumDeg) < 1e-6)
        {
            return;
        }

        _noiseTfPhaseViewport = suggested;
        // NaN never compares equal to any number, so every equality check against these applied
        // limits fails after the reset.
        _noiseTfPhaseAxisAppliedMin = double.NaN;
        _noiseTfPhaseAxisAppliedMax = double.NaN;
        NotifyNoiseTfPhaseViewportUiChanged();
    }

    /// <summary>
    /// A visible overlay snapshot owns the phase rail; the live Noise TF curve must not re-widen it.
    /// </summary>
    private bool HasVisibleNoiseTfSnapshotTrace()
    {
        // One visible snapshot is enough to return true. An empty collection returns false.
        foreach (var snapshot in MeasurementSnapshots)
        {
            if (snapshot.IsVisible)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Increment UI display revision (cache / discard stale drains).
    /// </summary>
    private void BumpNoiseTfDisplayRevision()
    {
        // checked makes an overflow throw an OverflowException instead of wrapping the revision to
        // a negative value.
        checked
        {
            _noiseTfDisplayRevision++;
        }
    }

    /// <summary>
    /// Publish a display refresh: bump revision, capture params context, schedule coalesced drain.
    /// </summary>
    private void PublishNoiseTfDisplayRefresh(bool gainOnly = true)
    {
        BumpNoiseTfDisplayRevision();
        var context = CaptureNoiseTfDisplayRefreshContext(gainOnly);
        // Interlocked.Exchange swaps the context in atomically. A later publish overwrites an
        // earlier one that has not been drained, so only the newest context remains.
        System.Threading.Interlocked.Exchange(ref _noiseTfLatestDisplayContext, context);
        // Every publish re-requests a trim, even if the previous drain has not consumed the flag yet.
        System.Threading.Interlocked.Exchange(ref _noiseTfTrimRefreshRequested, 1);
        ScheduleNoiseTfUiDrain();
    }

    internal void PublishNoiseTfDelayState(MineLix.Models.NoiseTfDelayState state)
    {
        // The chart trust label is updated only in operator mode. The delay commands are notified
        // because their CanExecute predicates are bound to this state.
        NoiseTfDelayState = state;
        if (IsNoiseTfOperatorMode())
        {
            ChartTrustLabel = MineLix.Services.Measurement.NoiseTfDelayStatePolicy.FormatChartTrustLabel(state);
        }
        SyncNoiseTfManualDelayMsInputFromState();
        OnPropertyChanged(nameof(NoiseTfCandidateConfidenceText));
        FindNoiseTfDelayCommand.NotifyCanExecuteChanged();
        InsertNoiseTfDelayCommand.NotifyCanExecuteChanged();
        FineNoiseTfDelayCommand.NotifyCanExecuteChanged();
        NudgeNoiseTfFineMinusCommand.NotifyCanExecuteChanged();
        NudgeNoiseTfFinePlusCommand.NotifyCanExecuteChanged();
        ResetNoiseTfInsertedDelayCommand.NotifyCanExecuteChanged();
        ClearNoiseTfFoundDelayCommand.NotifyCanExecuteChanged();
        ResetNoiseTfDelayCommand.NotifyCanExecuteChanged();
        RefreshLatchedCanAutoNoiseTf();
    }

    public double NoiseTfManualPreviewOffsetMs => _noiseTfManualPreviewOffsetMs;

    /// <summary>
    /// The +0.00;-0.00;0.00 format puts a sign on nonzero offsets: 0.25 gives "+0.25", -0.1 gives
    /// "-0.10" and 0 gives "0.00". The acoustic and display parts appear only when an inserted
    /// delay exists.
    /// </summary>
    public string NoiseTfManualPreviewStatusLine
    {
        get
        {
            var acoustic = NoiseTfDelayState.EffectiveInsertedDelayMs;
            var display = MineLix.Services.Ui.NoiseTfManualPhasePreviewPolicy.ResolveDisplayDelayMs(
                acoustic,
                _noiseTfManualPreviewOffsetMs);
            if (acoustic is { } acousticMs)
            {
                return string.Create(
                    CultureInfo.InvariantCulture,
                    $"Manual offset: {_noiseTfManualPreviewOffsetMs:+0.00;-0.00;0.00} ms · Acoustic: {acousticMs:0.##} ms · Display: {display.GetValueOrDefault():0.##} ms");
            }

            return string.Create(
                CultureInfo.InvariantCulture,
                $"Manual phase offset: {_noiseTfManualPreviewOffsetMs:+0.00;-0.00;0.00} ms");
        }
    }

    internal void BeginNoiseTfManualDelayEdit()
    {
        // While this flag is set, SyncNoiseTfManualDelayMsInputFromState leaves the box alone, so
        // typed text is not overwritten.
        _noiseTfManualDelayUserEditing = true;
    }

    internal void CommitNoiseTfManualDelayEdit()
    {
        // The edit is applied before the flag is cleared and the box is resynced, so the resync
        // formats the newly applied offset.
        ApplyNoiseTfManualDelay();
        _noiseTfManualDelayUserEditing = false;
        SyncNoiseTfManualDelayMsInputFromState();
    }

    internal void NudgeNoiseTfManualDelayWheel(int mouseWheelDelta, bool shift, bool ctrl)
    {
        // Only the sign of the wheel delta is used. Its size does not scale the step.
        if (mouseWheelDelta == 0)
            return;
        var step = MineLix.Services.Ui.NoiseTfManualPhasePreviewPolicy.ResolveWheelStepMs(shift, ctrl);
        if (mouseWheelDelta < 0)
            step = -step;
        // The text is parsed with ',' taken as '.', so "1,5" reads as 1.5. When the text does not
        // parse or is not finite, the current display delay from the state is used instead, or 0
        // if there is none.
        if (!double.TryParse(
                (NoiseTfManualDelayMsInput ?? string.Empty).Trim().Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var absolute)
            || !double.IsFinite(absolute))
        {
            absolute = MineLix.Services.Ui.NoiseTfManualPhasePreviewPolicy.ResolveDisplayDelayMs(
                NoiseTfDelayState.EffectiveInsertedDelayMs,
                _noiseTfManualPreviewOffsetMs) ?? 0;
        }

        absolute += step;
        // The result is snapped to a multiple of the step. With step 0.1 and text 1.23, 1.23
        // becomes 1.33, 1.33/0.1 rounds to 13, and the result is 1.3.
        absolute = Math.Round(absolute / step, MidpointRounding.AwayFromZero) * step;
        SetManualPreviewFromAbsoluteDisplayMs(absolute, endEditing: false);
    }

    private void SyncNoiseTfManualDelayMsInputFromState()
    {
        // The box is not rewritten while the user is typing, or while another programmatic write
        // is in progress.
        if (_noiseTfManualDelayUserEditing || _noiseTfManualDelayInputSyncing)
            return;
        var text = MineLix.Services.Ui.NoiseTfManualPhasePreviewPolicy.FormatDisplayBoxMs(
            NoiseTfDelayState.EffectiveInsertedDelayMs,
            _noiseTfManualPreviewOffsetMs);
        if (string.Equals(NoiseTfManualDelayMsInput, text, StringComparison.Ordinal))
            return;
        // The syncing flag is held during the write. ApplyNoiseTfManualDelay returns early on that
        // flag, so this write is not treated as user input.
        _noiseTfManualDelayInputSyncing = true;
        try { NoiseTfManualDelayMsInput = text; }
        finally { _noiseTfManualDelayInputSyncing = false; }
    }

    /// <summary>
    /// Apply Noise TF absolute display delay from the text box (before Insert uses the same number).
    /// </summary>
    [RelayCommand]
    private void ApplyNoiseTfManualDelay()
    {
        // Programmatic writes into the box are ignored here. This is the counterpart of the
        // syncing flag.
        if (_noiseTfManualDelayInputSyncing)
            return;
        // A comma is accepted as the decimal separator, for example "-0,5" becomes "-0.5".
        var raw = (NoiseTfManualDelayMsInput ?? string.Empty).Trim().Replace(',', '.');
        if (string.IsNullOrEmpty(raw))
        {
            StatusMessage = "Delay — nhập số ms có dấu (vd −1 / 0 / +1).";
            return;
        }

        // NumberStyles.Float accepts a leading sign, a decimal point and an exponent. Thousands
        // separators are not accepted.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var absoluteMs))
        {
            StatusMessage = "Delay — số ms không hợp lệ.";
            return;
        }

        SetManualPreviewFromAbsoluteDisplayMs(absoluteMs, endEditing: true);
    }

    private void SetManualPreviewFromAbsoluteDisplayMs(double absoluteDisplayMs, bool endEditing)
    {
        if (endEditing)
            _noiseTfManualDelayUserEditing = false;

        var acoustic = NoiseTfDelayState.EffectiveInsertedDelayMs;
        // When zero is requested and no delay is inserted, the offset is simply cleared. The phase
        // then shows raw and the box reads "0.00".
        if (Math.Abs(absoluteDisplayMs) < 1e-12 && acoustic is null)
        {
            _noiseTfManualPreviewOffsetMs = 0;
            WriteManualDelayBoxText("0.00");
            PublishNoiseTfDisplayRefresh(gainOnly: false);
            StatusMessage = "Manual offset 0.00 ms — phase Raw.";
            NotifyManualPreviewUi();
            return;
        }

        // The policy turns the absolute display value into an offset relative to the inserted
        // acoustic delay, which may be absent.
        var offsetMs = MineLix.Services.Ui.NoiseTfManualPhasePreviewPolicy.OffsetFromAbsoluteDisplayMs(
            absoluteDisplayMs,
            acoustic);
        // When the offset is unchanged, the box is still rewritten in canonical form and the chart
        // refreshed. The status message and notifications are skipped.
        if (Math.Abs(offsetMs - _noiseTfManualPreviewOffsetMs) < 1e-12)
        {
            WriteManualDelayBoxText(
                MineLix.Services.Ui.NoiseTfManualPhasePreviewPolicy.FormatDisplayBoxMs(
                    acoustic,
                    offsetMs));
            PublishNoiseTfDisplayRefresh(gainOnly: false);
            return;
        }

        _noiseTfManualPreviewOffsetMs = offsetMs;
        WriteManualDelayBoxText(
            MineLix.Services.Ui.NoiseTfManualPhasePreviewPolicy.FormatDisplayBoxMs(acoustic, offsetMs));
        PublishNoiseTfDisplayRefresh(gainOnly: false);
        StatusMessage = string.Create(
            CultureInfo.InvariantCulture,
            $"Manual phase offset {offsetMs:+0.00;-0.00;0.00} ms · Display {acoustic.GetValueOrDefault() + offsetMs:0.##} ms");
        NotifyManualPreviewUi();
    }

    private void WriteManualDelayBoxText(string text)
    {
        // The flag keeps ApplyNoiseTfManualDelay from reacting to this write. The finally block
        // clears it even if the setter throws.
        _noiseTfManualDelayInputSyncing = true;
        try
        {
            NoiseTfManualDelayMsInput = text;
        }
        finally
        {
            _noiseTfManualDelayInputSyncing = false;
        }
    }

    private void NotifyManualPreviewUi()
    {
        // These properties are derived from the offset and the delay state, so bindings to them
        // must be refreshed together.
        OnPropertyChanged(nameof(NoiseTfManualPreviewOffsetMs));
        OnPropertyChanged(nameof(NoiseTfManualPreviewStatusLine));
        OnPropertyChanged(nameof(NoiseTfPhaseCompensationDelayMs));
        OnPropertyChanged(nameof(NoiseTfDelayLockStatusLine));
    }

    /// <summary>
    /// Zero manual trim back to pure acoustic (no TF shift) and refresh phase.
    /// </summary>
    [RelayCommand]
    private void ZeroNoiseTfManualDelay()
    {
        // Editing is ended first, so that the box write and later syncs are not held back.
        _noiseTfManualDelayUserEditing = false;
        _noiseTfManualPreviewOffsetMs = 0;
        WriteManualDelayBoxText("0.00");
        // Only an inserted delay is reset through the policy. That path also drops the locked auto
        // result and its confidence lock, as Find does.
        if (NoiseTfDelayState.IsInserted)
        {
            var (ok, state, msg) = MineLix.Services.Measurement.NoiseTfDelayStatePolicy.TrySetManualDelayMs(
                NoiseTfDelayState,
                0);
            PublishNoiseTfDelayState(state);
            _noiseTfLockedAutoResult = null;
            _noiseTfConfidenceState.ClearLocked();
            PublishNoiseTfAutoComplete(MineLix.Services.Ui.NoiseTfAutoPipelinePolicy.Empty);
            StatusMessage = msg;
        }
        else
        {
            StatusMessage = "Manual offset 0.00 ms — phase Raw.";
        }

        PublishNoiseTfDisplayRefresh(gainOnly: false);
        NotifyManualPreviewUi();
    }

    
    /// <summary>
    /// A convention pinned in the state wins. Otherwise the same frame-then-calibration order as
    /// Insert is used, with each branch requiring a finite delayMs, and AddDelayPhase is the last
    /// resort.
    /// </summary>
    private MineLix.Services.Analysis.PhaseCompensationConvention ResolveNoiseTfInsertConvention(double delayMs)
    {
        if (NoiseTfDelayState.InsertConvention is { } pinned)
            return pinned;

        var sessionId = System.Threading.Volatile.Read(ref _noiseTfSessionId);
        var activeFrame = _noiseTfLastRenderedDisplayFrame;
        if (activeFrame is not null
            && activeFrame.SessionId == sessionId
            && activeFrame.FrequenciesHz.Length > 0
            && activeFrame.Measurement.RawPhaseDegrees.Length == activeFrame.FrequenciesHz.Length
            && double.IsFinite(delayMs))
        {
            var frameBand = ResolveNoiseTfInsertFineAnalysisBand(activeFrame);
            return MineLix.Services.Ui.NoiseTfPhaseDisplayBuilder.ResolveConvention(
                activeFrame.FrequenciesHz,
                activeFrame.Measurement.RawPhaseDegrees,
                delayMs,
                frameBand.LowHz,
                frameBand.HighHz);
        }

        if (_noiseTfFreqHz is { Length: > 0 } freq
            && _noiseTfPhaseDeg is { Length: > 0 } phase
            && freq.Length == phase.Length
            && double.IsFinite(delayMs))
        {
            var calBand = ResolveNoiseTfInsertFineAnalysisBand();
            return MineLix.Services.Ui.NoiseTfPhaseDisplayBuilder.ResolveConvention(
                freq,
                phase,
                delayMs,
                calBand.LowHz,
                calBand.HighHz);
        }

        return MineLix.Services.Analysis.PhaseCompensationConvention.AddDelayPhase;
    }

    /// <summary>
    /// Fine dot band for Insert convention — same <see cref="NoiseTfFineAnalysisBand.Resolve"/> /
    /// effective compute band used when Fine was applied (not chart spot-check span).
    /// </summary>
    private MineLix.Services.Measurement.NoiseTfFineAnalysisBand.Resolution
        ResolveNoiseTfInsertFineAnalysisBand(
            MineLix.Models.NoiseTfDisplayFrame? rendered = null)
    {
        // With no argument the last rendered frame is used. If that is null too, Resolve receives
        // null arrays together with the find mode and band limits.
        rendered ??= _noiseTfLastRenderedDisplayFrame;
        return MineLix.Services.Measurement.NoiseTfFineAnalysisBand.Resolve(
            rendered?.FrequenciesHz,
            rendered?.Measurement.RawMagnitudeDb,
            SelectedNoiseTfFindMode,
            NoiseTfFindBandLowHz,
            NoiseTfFindBandHighHz);
    }

    /// <summary>
    /// Returns false without rendering when the plot is missing or any series is empty or differs
    /// in length from freq.
    /// </summary>
    private bool TryUpdateNoiseTfCharts(
        IReadOnlyList<double> freq,
        IReadOnlyList<double> magDb,
        IReadOnlyList<double> phaseDeg,
        IReadOnlyList<double> coh,
        bool applyTrimAndPhase = true,
        IReadOnlyList<double>? coherenceDisplay = null,
        double phaseSeriesOpacity = 1)
    {
        if (AnalysisPlot == null || freq.Count == 0 || freq.Count != magDb.Count)
            return false;
        // phaseDeg and coh are checked for null even though their parameter types are
        // non-nullable.
        if (phaseDeg is null || phaseDeg.Count != freq.Count)
            return false;
        if (coh is null || coh.Count != freq.Count)
            return false;

        // When the render cannot be started, the call returns false and the core update is not
        // run.
        if (!TryBeginNoiseTfChartRender())
            return false;
        // The timestamp is taken before the try block, so the finally block always ends the render
        // with its start time, even if the core update throws.
        var startedAt = Stopwatch.GetTimestamp();
        try
        {
            return TryUpdateNoiseTfChartsCore(
                freq,
                magDb,
                phaseDeg,
                coh,
                applyTrimAndPhase,
                coherenceDisplay,
                phaseSeriesOpacity);
        }
        finally
        {
            EndNoiseTfChartRender(startedAt);
        }
    }

}
