/*
 * Keeps named measurement snapshots and their overlay traces on the magnitude and phase plots.
 * Capture builds a snapshot from the current sweep trace, a pink RTA capture or the last live
 * trace, adds it, selects it and syncs its overlay. Deleting or clearing removes the snapshot's
 * series from both plots before touching the collection. Every mutation ends by raising the strip,
 * command and session notifications.
 */
using System;
using System.Linq;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.CableTest;
using MineLix.Services.OperatorMeasurement;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    internal void ClearAllMeasurementSnapshots()
    {
        // Series are removed from both plots for each snapshot before the collection is cleared;
        // afterwards the sweep live chart is restored.
        foreach (MeasurementSnapshotItemViewModel item in MeasurementSnapshots.ToList())
        {
            MeasurementSnapshotOverlayHelper.RemoveSnapshotFromModel(AnalysisPlot, item.Id);
            MeasurementSnapshotOverlayHelper.RemoveSnapshotFromModel(AnalysisPhasePlot, item.Id);
        }

        MeasurementSnapshots.Clear();
        SelectedMeasurementSnapshot = null;
        TryRestoreSweepLiveChartAfterSnapshotsCleared();
        NotifyMeasurementSnapshotCollectionChanged();
        NotifyWorkingSessionSnapshotsChanged();
    }

    private void DeleteMeasurementSnapshotInternal(Guid snapshotId)
    {
        // Linear search by Id; an unknown Id returns without any change.
        var idx = -1;
        for (var i = 0; i < MeasurementSnapshots.Count; i++)
        {
            if (MeasurementSnapshots[i].Id != snapshotId)
            {
                continue;
            }

            idx = i;
            break;
        }

        if (idx < 0)
        {
            return;
        }

        MeasurementSnapshotOverlayHelper.RemoveSnapshotFromModel(AnalysisPlot, snapshotId);
        MeasurementSnapshotOverlayHelper.RemoveSnapshotFromModel(AnalysisPhasePlot, snapshotId);

        var wasSelected = ReferenceEquals(SelectedMeasurementSnapshot, MeasurementSnapshots[idx]);
        MeasurementSnapshots.RemoveAt(idx);

        // Selection stays at the same index, or moves to the new last item. For example, removing
        // the selected index 2 of 3 leaves 2 items and selects Min(2, 1) = 1.
        if (wasSelected)
        {
            SelectedMeasurementSnapshot = MeasurementSnapshots.Count == 0
                ? null
                : MeasurementSnapshots[Math.Min(idx, MeasurementSnapshots.Count - 1)];
        }

        NotifyMeasurementSnapshotCollectionChanged();
        ClearMeasurementSnapshotsCommand.NotifyCanExecuteChanged();
        NotifyWorkingSessionSnapshotsChanged();
    }

    private void SyncMeasurementSnapshotOverlay(MeasurementSnapshotItemViewModel item)
    {
        var snap = item.Payload;
        double[] snapMagHz;
        double[] snapMagDb;
        double[]? phaseHz = null;
        double[]? phaseDeg = null;

        // Cable-transfer and noise TF snapshots are drawn exactly as stored, phase included.
        if (CableTestSnapshotCaptureHelper.IsCableTransferSnapshot(snap)
            || Services.Measurement.NoiseTfSnapshotFactory.IsNoiseTfSnapshot(snap))
        {
            snapMagHz = snap.MagnitudeFrequenciesHz;
            snapMagDb = snap.MagnitudeDb;
            phaseHz = snap.PhaseFrequenciesHz;
            phaseDeg = snap.PhaseDegrees;
            var wysiwygLabel = Services.Measurement.NoiseTfSnapshotFactory.IsNoiseTfSnapshot(snap)
                ? $"noise_tf_snapshot_overlay wysiwyg points={snapMagDb.Length} gen={snap.NoiseTfGenerationId} name={item.DisplayName}"
                : $"snapshot_overlay wysiwyg points={snapMagDb.Length} name={item.DisplayName}";
            DiagnosticLog.CableTest(wysiwygLabel);
        }
        else
        {
            // Other snapshots use a resolved overlay source, falling back to the stored magnitude.
            // They get the overlay offset and chart point mapping, and their phase stays null.
            if (!TryResolveMeasurementSnapshotMagnitudeForOverlay(snap, out var overlaySourceHz, out var overlaySourceDb))
            {
                overlaySourceHz = snap.MagnitudeFrequenciesHz;
                overlaySourceDb = snap.MagnitudeDb;
            }

            var plotOffset = BuildMeasurementSnapshotOverlayMagnitudes(overlaySourceHz, overlaySourceDb);

            ApplyRtaChartPlotPoints(overlaySourceHz, plotOffset, out snapMagHz, out snapMagDb);
        }

        // The phase-align preview needs non-empty phase arrays of equal length. When no convention
        // was locked at capture, AddDelayPhase is used.
        if (phaseHz is { Length: > 0 } && phaseDeg is { Length: > 0 } && phaseHz.Length == phaseDeg!.Length)
        {
            var convention = snap.NoiseTfLockedPhaseConventionAtCapture ?? PhaseCompensationConvention.AddDelayPhase;
            phaseDeg = ApplyPhaseAlignPreviewIfNeeded(
                PhaseAlignTraceId.Snapshot(snap.Id),
                phaseHz,
                phaseDeg!,
                convention);
        }

        MeasurementSnapshotOverlayHelper.SyncSnapshotOverlay(
            AnalysisPlot,
            AnalysisPhasePlot,
            item,
            SelectedSweepMagnitudePhaseDisplayMode,
            snapMagHz,
            snapMagDb,
            phaseHz,
            phaseDeg);
    }

    internal void ReapplyAllMeasurementSnapshotOverlays()
    {
        foreach (var snap in MeasurementSnapshots)
        {
            SyncMeasurementSnapshotOverlay(snap);
        }
    }

    /// <summary>
    /// Reapplies all snapshot overlays at most once per interval while the snapshot count is unchanged.
    /// </summary>
    internal void ReapplyAllMeasurementSnapshotOverlaysThrottled(int minIntervalMs = 500)
    {
        // An empty list returns without updating the stamps. A count change, or minIntervalMs of 0
        // or less, bypasses the throttle.
        var count = MeasurementSnapshots.Count;
        if (count == 0)
        {
            return;
        }

        var now = Environment.TickCount64;
        if (minIntervalMs > 0
            && count == _lastSnapshotOverlayReapplyCount
            && _lastSnapshotOverlayReapplyTicks > 0
            && now - _lastSnapshotOverlayReapplyTicks < minIntervalMs)
        {
            return;
        }

        _lastSnapshotOverlayReapplyTicks = now;
        _lastSnapshotOverlayReapplyCount = count;
        ReapplyAllMeasurementSnapshotOverlays();
    }

    internal void ResetMeasurementSnapshotOverlayThrottle()
    {
        // The throttle needs a positive stamp, so zeroing it makes the next throttled call
        // reapply.
        _lastSnapshotOverlayReapplyTicks = 0;
    }

    private void NotifyMeasurementSnapshotCollectionChanged()
    {
        OnPropertyChanged(nameof(HasMeasurementSnapshots));
        OnPropertyChanged(nameof(ShowMeasurementSnapshotStripHint));
        OnPropertyChanged(nameof(MeasurementSnapshotStripHint));
        ClearMeasurementSnapshotsCommand.NotifyCanExecuteChanged();
        NotifyCableTestSnapshotCaptureChanged();
    }

    internal void RefreshMeasurementSnapshotCommandStates()
    {
        ClearMeasurementSnapshotsCommand.NotifyCanExecuteChanged();
    }

    internal void CaptureNamedLabFirSnapshot(string snapshotName)
    {
        // Blank names are ignored; the stored name is trimmed.
        if (string.IsNullOrWhiteSpace(snapshotName))
        {
            return;
        }

        double[]? traceFreq;
        double[]? traceDb;
        int fbBackupBins;
        // Source priority: a valid sweep trace for the selected mode, then a pink RTA capture
        // (outside noise TF mode), then the last live trace with matching non-empty lengths;
        // otherwise nothing is captured.
        if (!LastSweepValid
            || _lastSweepMeasurementResult == null
            || !TryGetSweepMagnitudeSeriesForSelectedMode(out traceFreq, out traceDb, out _))
        {
            // The pink-noise path builds its snapshot with its own raw spectrum and returns early, so the
            // sweep-derived fields below are never attached to it.
            if (IsPinkNoiseSignalType(SelectedSignalType)
                && !IsNoiseTfOperatorMode()
                && TryBuildPinkRtaSnapshotCaptureData(
                    out traceFreq,
                    out traceDb,
                    out var pinkPhaseHz,
                    out var pinkPhaseDeg,
                    out var pinkRev))
            {
                var pinkModeLabel = SelectedAnalysisModeItem?.DisplayName ?? "—";
                var pinkSnap = BuildMeasurementSnapshotFromCapture(
                    traceFreq,
                    traceDb,
                    pinkModeLabel,
                    delayMs: null,
                    correlation: null,
                    polarity: string.Empty,
                    rawPointCount: pinkRev,
                    rawF: pinkPhaseHz,
                    rawDb: pinkPhaseDeg);
                pinkSnap.Name = snapshotName.Trim();
                var pinkItem = new MeasurementSnapshotItemViewModel(pinkSnap);
                MeasurementSnapshots.Add(pinkItem);
                SelectedMeasurementSnapshot = pinkItem;
                SyncMeasurementSnapshotOverlay(pinkItem);
                NotifyMeasurementSnapshotCollectionChanged();
                Services.Audio.ZenveTecDiag.Log("[LabFirTrace] Snapshot captured: " + snapshotName);
                return;
            }

            var liveFreq = _lastMeasuredFreq;
            var liveDb = _lastMeasuredDb;
            if (liveFreq != null && liveFreq.Length > 0
                && liveDb != null && liveDb.Length > 0
                && liveFreq.Length == liveDb.Length)
            {
                traceFreq = liveFreq;
                traceDb = liveDb;
            }
            else
            {
                Services.Audio.ZenveTecDiag.Log("[LabFirTrace] Snapshot skipped — no magnitude trace for " + snapshotName);
                return;
            }
        }

        var modeLabel = SelectedAnalysisModeItem?.DisplayName ?? "—";
        double? measuredDelayMs = null;
        double? alignCorr = null;
        var irPolarityLine = string.Empty;
        // Backup bin count defaults to the trace length. When a sweep result exists, its delay,
        // correlation, polarity line and bin count are used, even when the trace came from the
        // live arrays.
        fbBackupBins = traceFreq.Length;
        if (_lastSweepMeasurementResult is { } r)
        {
            measuredDelayMs = r.TotalMeasuredDelayMs;
            alignCorr = r.AlignmentCorrelation;
            irPolarityLine = FormatDelayFinderIrPolarityLine(r, r.AlignmentCorrelation);
            fbBackupBins = r.FrequenciesHz.Length;
        }

        // Phase always comes from the last sweep phase arrays, and each capture takes the next
        // palette color.
        var item = new MeasurementSnapshotItemViewModel(MeasurementSnapshotCaptureHelper.Build(
            traceFreq,
            traceDb,
            _lastSweepPhaseFreq,
            _lastSweepPhaseDegrees,
            modeLabel,
            measuredDelayMs,
            irPolarityLine,
            alignCorr,
            fbBackupBins,
            snapshotName.Trim(),
            MeasurementSnapshotColorPalette.NextArgb()));
        MeasurementSnapshots.Add(item);
        SelectedMeasurementSnapshot = item;
        SyncMeasurementSnapshotOverlay(item);
        NotifyMeasurementSnapshotCollectionChanged();
        Services.Audio.ZenveTecDiag.Log("[LabFirTrace] Snapshot captured: " + snapshotName);
    }
}
