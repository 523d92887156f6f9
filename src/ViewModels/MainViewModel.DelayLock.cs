/*
 * Manages the delay lock used by the phase display. It can try a Smart Auto lock from the last
 * sweep's measured delay. It can also pin that measured delay as a Manual value, or clear the
 * Manual value and go back to Smart Auto. Each path works from `_lastSweepMeasurementResult` and
 * the phase region analysis. Each ends by refreshing the phase label and the phase tools UI, so
 * the charts follow the new lock state.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Analysis;
using MineLix.Models;
using MineLix.Services.Measurement;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;
using MineLix.Views;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Returns true only when the mode is Smart Auto, a sweep result exists, trust input can be
    /// built and the evaluator allows a lock. Pass false for refreshRegionAnalysis when the caller
    /// has just refreshed the region analysis itself.
    /// </summary>
    internal bool TrySmartAutoDelayLock(bool refreshRegionAnalysis = true)
    {
        if (SelectedDelayLockModeItem?.Mode != DelayLockMode.SmartAuto)
        {
            ZenveTecDiag.Log("[SmartDelay] skipped — delay mode is not Smart Auto");
            return false;
        }

        SweepMeasurementResult? r = _lastSweepMeasurementResult;
        if (r == null)
        {
            return false;
        }

        if (refreshRegionAnalysis)
        {
            RefreshPhaseRegionAnalysis();
        }

        // The trust input comes from the region analysis, so the optional refresh above must run
        // before this step.
        if (!TryBuildPhaseRegionTrustInput(out var trustInput, out var trustScore))
        {
            return false;
        }

        // The evaluator weighs the stored sample history against the current total measured delay.
        // Its result gives the lock decision, the locked value and whether the lock is only
        // provisional.
        var eval = Services.Analysis.SmartDelayLockEvaluator.Evaluate(
            _smartDelaySampleHistory,
            r.TotalMeasuredDelayMs,
            trustInput,
            trustScore);

        if (!eval.CanLock)
        {
            // A rejection resets the state to Inactive, so a lock from an earlier attempt does not
            // stay in force.
            _smartDelayLockState = SmartDelayLockState.Inactive;
            ZenveTecDiag.Log($"[SmartDelay] rejected: {string.Join("; ", eval.Reasons)}");
            return false;
        }

        _smartDelayLockState = new SmartDelayLockState
        {
            IsActive = true,
            LockedDelayMs = eval.LockedDelayMs,
            IsProvisional = eval.IsProvisional,
            LockedAtUtc = DateTimeOffset.UtcNow
        };

        ZenveTecDiag.Log(eval.IsProvisional
            ? $"[SmartDelay] provisional lock {eval.LockedDelayMs:0.###} ms"
            : $"[SmartDelay] locked {eval.LockedDelayMs:0.###} ms (stability pass)");

        // The label is refreshed first, then the phase series is rebuilt and displayed, and only
        // then is the plot invalidated so it redraws with the locked delay.
        RefreshPhaseDisplayLabel(r);
        RebuildLastSweepPhaseDisplaySeries();
        RefreshSweepPhaseDisplay();
        AnalysisPhasePlot?.InvalidatePlot(true);
        RequestPhaseToolsUiRefresh(immediate: true);
        return true;
    }

    [RelayCommand]
    private void UseMeasuredDelayForManual()
    {
        var r = _lastSweepMeasurementResult;
        if (r == null)
        {
            PushToast("No measurement delay available.");
            return;
        }

        // First throws if DelayLockModeOptions has no Manual entry, so that option must always be
        // present.
        SelectedDelayLockModeItem = DelayLockModeOptions.First(x => x.Mode == DelayLockMode.Manual);
        // Invariant culture with "0.###" keeps a dot separator and at most three decimals, for
        // example 12.34567 becomes "12.346".
        ManualDelayMsInput = r.TotalMeasuredDelayMs.ToString("0.###", CultureInfo.InvariantCulture);
        // The Smart lock is cleared so that the manual value alone decides the delay from here on.
        ClearSmartDelayLock();
        RefreshPhaseRegionAnalysis();
        RefreshPhaseDisplayLabel(r);
        RefreshAdvancedDelayLockUi();
        RequestPhaseToolsUiRefresh(immediate: true);
        PushToast($"Using measured delay {r.TotalMeasuredDelayMs:0.###} ms");
        ZenveTecDiag.Log($"[DelayLock] Use measured {r.TotalMeasuredDelayMs:0.###} ms");
    }

    [RelayCommand]
    private void ClearManualDelayOverride()
    {
        ManualDelayMsInput = string.Empty;
        // As with Manual above, this needs a SmartAuto entry in DelayLockModeOptions, or First
        // throws.
        SelectedDelayLockModeItem = DelayLockModeOptions.First(x => x.Mode == DelayLockMode.SmartAuto);
        RefreshPhaseRegionAnalysis();
        if (_lastSweepMeasurementResult != null)
        {
            RefreshPhaseDisplayLabel(_lastSweepMeasurementResult);
        }

        RefreshAdvancedDelayLockUi();
        RequestPhaseToolsUiRefresh(immediate: true);
        PushToast("Manual delay cleared — Smart Auto restored.");
        ZenveTecDiag.Log("[DelayLock] Manual delay cleared");
    }
}
