/*
 * Captures, lists, renames, hides and deletes measurement snapshots for the chart overlay. A
 * capture picks its data source in priority order: the Noise TF operator frame, then an idle cable
 * test, then the last valid sweep magnitude series, then the pink-noise RTA, then the last
 * measured arrays. When none is available it shows a blocking message. Every successful capture
 * goes through FinalizeNewMeasurementSnapshot, which adds and selects the item, syncs its overlay,
 * hands off or hides the live curve, and raises the change notifications. The commands that take
 * an id look up the item by Guid, and an unknown id has no effect.
 */
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;
using MineLix.Views;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// This also serves as the CanExecute for ClearMeasurementSnapshots.
    /// </summary>
    public bool HasMeasurementSnapshots => MeasurementSnapshots.Count > 0;

    public bool ShowMeasurementSnapshotStripHint => true;

    public string MeasurementSnapshotStripHint
    {
        get
        {
            // The hint is chosen by priority: Noise TF operator mode first, then an idle
            // cable-test panel, then the general hotkey hint. Each choice has a variant for
            // whether snapshots already exist.
            if (IsNoiseTfOperatorMode())
            {
                return NoiseTfChartUiPolicy.ResolveSnapshotStripHint(HasMeasurementSnapshots);
            }

            if (ShowCableTestPanel && !IsCableTestRunning)
            {
                return HasMeasurementSnapshots
                    ? "Space/F8 = chụp dây tiếp · Del = xóa · mỗi lần chụp = 1 Mag + 1 Phase (màu snapshot)"
                    : "Đo dây xong → Space/F8 chụp (1 Mag + 1 Phase) → đo dây khác → chụp tiếp";
            }

            return HasMeasurementSnapshots
                ? "G = đo/dừng · Q = RTA on/off · C = coherence · Space/F8 = snap · Del = xóa"
                : "G = đo/dừng · Q = RTA on/off · C = coherence · Space/F8 = chụp snapshot";
        }
    }

    public string SelectedMeasurementSnapshotInfo =>
        MeasurementSnapshotCaptureHelper.FormatSelectedInfo(
            SelectedMeasurementSnapshot?.Payload,
            SelectedMeasurementSnapshot?.DisplayName);

    public bool ShowSelectedMeasurementSnapshotInfo => SelectedMeasurementSnapshot != null;

    /// <summary>
    /// The hotkey wrappers call the same command bodies as the UI buttons.
    /// </summary>
    internal void CaptureSnapshotFromHotkey()
    {
        CaptureMeasurementSnapshot();
    }

    internal void DeleteSelectedSnapshotFromHotkey()
    {
        DeleteSelectedMeasurementSnapshot();
    }

    [RelayCommand]
    private void CaptureMeasurementSnapshot()
    {
        // In Noise TF operator mode this branch always returns, whether the capture succeeds or
        // not.
        if (IsNoiseTfOperatorMode())
        {
            if (TryBuildNoiseTfMeasurementSnapshot(out var noiseSnap) && noiseSnap != null)
            {
                FinalizeNewMeasurementSnapshot(noiseSnap, "Noise TF");
                StatusMessage = "Noise TF snapshot saved";
                PushToast(StatusMessage);
                return;
            }

            // The "no rendered frame" message is used only when there is neither phase display
            // data nor a last rendered frame. Otherwise the policy picks the message from the
            // pipeline's active state.
            string msg = !HasNoiseTfPhaseDisplayData && _noiseTfLastRenderedDisplayFrame == null
                ? "No rendered Noise TF frame available."
                : NoiseTfChartUiPolicy.ResolveSnapshotCaptureBlockedMessage(IsNoiseTfPipelineActive());
            StatusMessage = msg;
            PushToast(msg);
            return;
        }

        // Takes the cable-test snapshot only when the panel is shown and no cable test is running.
        // If the build fails, the capture falls through to the paths below.
        if (ShowCableTestPanel && !IsCableTestRunning
            && TryBuildCableTestMeasurementSnapshot(out var cableSnap))
        {
            FinalizeNewMeasurementSnapshot(cableSnap, "Cable Test", handoffCableLiveOverlay: true);
            return;
        }

        string modeLabel = SelectedAnalysisModeItem?.DisplayName ?? "—";
        double? delayMs = null;
        double? correlation = null;
        string polarity = string.Empty;

        double[]? snapF;
        double[]? snapDb;

        // This path is taken when there is no valid sweep or the selected mode has no magnitude
        // series. Pink RTA is tried next, then the last measured arrays, and only then does the
        // capture block.
        if (!LastSweepValid
            || _lastSweepMeasurementResult == null
            || !TryGetSweepMagnitudeSeriesForSelectedMode(out snapF, out snapDb, out _))
        {
            if (IsPinkNoiseSignalType(SelectedSignalType)
                && !IsNoiseTfOperatorMode()
                && TryBuildPinkRtaSnapshotCaptureData(out snapF, out snapDb, out var rtaRaw, out var rtaDb, out var rtaRawCount))
            {
                // RTA snapshots keep the raw arrays and raw count. Delay and correlation stay null
                // and polarity stays empty, because no sweep result is attached.
                var rtaSnap = BuildMeasurementSnapshotFromCapture(
                    snapF,
                    snapDb,
                    modeLabel,
                    delayMs,
                    correlation,
                    polarity,
                    rtaRawCount,
                    rtaRaw,
                    rtaDb);
                FinalizeNewMeasurementSnapshot(rtaSnap, "RTA pink");
                return;
            }

            // The last measured arrays are used only when both are non-empty and of equal length.
            if (_lastMeasuredFreq != null
                && _lastMeasuredFreq.Length > 0
                && _lastMeasuredDb != null
                && _lastMeasuredDb.Length > 0
                && _lastMeasuredFreq.Length == _lastMeasuredDb.Length)
            {
                snapF = _lastMeasuredFreq;
                snapDb = _lastMeasuredDb;
            }
            else
            {
                string blocked = IsNoiseTfOperatorMode()
                    ? NoiseTfChartUiPolicy.ResolveSnapshotCaptureBlockedMessage(IsNoiseTfPipelineActive())
                    : ShowCableTestPanel && !IsCableTestRunning
                    ? "Chưa có đáp tuyến Cable Test — chạy đo dây trước rồi bấm Space."
                    : IsMeasuring && IsPinkNoiseSignalType(SelectedSignalType)
                        ? "Chưa có đường RTA — chờ pink noise vẽ xong vài giây rồi bấm Space."
                        : "Chưa có đáp tuyến để chụp — chạy Measure trước.";
                StatusMessage = blocked;
                PushToast(StatusMessage);
                return;
            }
        }

        // rawCount starts as the magnitude length. When a sweep result exists, the raw count,
        // delay, correlation and polarity are all taken from it, even if the magnitude came from
        // the last measured arrays.
        int rawCount = snapF.Length;
        var r = _lastSweepMeasurementResult;
        if (r != null)
        {
            delayMs = r.TotalMeasuredDelayMs;
            correlation = r.AlignmentCorrelation;
            polarity = FormatDelayFinderIrPolarityLine(r, r.AlignmentCorrelation);
            rawCount = r.FrequenciesHz.Length;
        }

        var displaySnap = BuildMeasurementSnapshotFromCapture(
            snapF,
            snapDb,
            modeLabel,
            delayMs,
            correlation,
            polarity,
            rawCount);
        FinalizeNewMeasurementSnapshot(displaySnap, IsPinkNoiseSignalType(SelectedSignalType) ? "RTA pink" : "đo");
    }

    private MeasurementSnapshot BuildMeasurementSnapshotFromCapture(
        double[] magF,
        double[] magDb,
        string mode,
        double? delayMs,
        double? correlation,
        string polarity,
        int rawPointCount,
        double[]? rawF = null,
        double[]? rawDb = null)
    {
        // The RTA display resolution is attached only for pink-noise signals or an RTA-measured
        // source; otherwise it stays null.
        RtaDisplayResolution? res = IsPinkNoiseSignalType(SelectedSignalType)
                                       || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured
            ? SelectedRtaDisplayResolution
            : null;
        // Each capture takes the next palette color. The default name comes from the current
        // count, so it is computed before the new item is added.
        var colorArgb = MeasurementSnapshotColorPalette.NextArgb();
        var snap = MeasurementSnapshotCaptureHelper.Build(
            magF,
            magDb,
            _lastSweepPhaseFreq,
            _lastSweepPhaseDegrees,
            mode,
            delayMs,
            polarity,
            correlation,
            rawPointCount,
            MeasurementSnapshotCaptureHelper.DefaultName(MeasurementSnapshots.Count),
            colorArgb,
            rawF,
            rawDb,
            res);
        return snap;
    }

    private void FinalizeNewMeasurementSnapshot(MeasurementSnapshot snap, string kindLabel, bool handoffCableLiveOverlay = false)
    {
        // The item is added and selected before its overlay is synced.
        var item = new MeasurementSnapshotItemViewModel(snap);
        MeasurementSnapshots.Add(item);
        SelectedMeasurementSnapshot = item;
        SyncMeasurementSnapshotOverlay(item);
        // The hand-off follows a set priority: the cable-test live overlay first, then the sweep
        // capture, and otherwise the live pink RTA curve.
        if (handoffCableLiveOverlay)
        {
            FinalizeCableTestSnapshotCapture();
        }
        else if (LastSweepValid && _lastSweepMeasurementResult != null)
        {
            FinalizeSweepSnapshotCapture();
        }
        else if (IsPinkNoiseSignalType(SelectedSignalType)
                 || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured)
        {
            // The live pink RTA curve is hidden unless the source is Noise TF or Noise TF operator
            // mode is on.
            if (_measuredSeriesSource != MeasuredSeriesSourceKind.NoiseTfMeasured
                && !IsNoiseTfOperatorMode())
            {
                HideLivePinkRtaFromChart();
            }
        }

        // Notifications are raised only after the collection and overlays are updated.
        NotifyMeasurementSnapshotCollectionChanged();
        ZenveTecDiag.Log($"[Snapshot] captured kind={kindLabel} name={item.DisplayName}");
        NotifyWorkingSessionSnapshotsChanged();
    }

    [RelayCommand]
    private void DeleteSelectedMeasurementSnapshot()
    {
        if (SelectedMeasurementSnapshot == null)
        {
            return;
        }

        DeleteMeasurementSnapshotInternal(SelectedMeasurementSnapshot.Id);
    }

    [RelayCommand]
    private void SelectMeasurementSnapshot(Guid snapshotId)
    {
        // An id with no match sets the selection to null.
        SelectedMeasurementSnapshot = MeasurementSnapshots.FirstOrDefault(x => x.Id == snapshotId);
    }

    [RelayCommand]
    private void ToggleMeasurementSnapshotVisibility(Guid snapshotId)
    {
        var item = MeasurementSnapshots.FirstOrDefault(x => x.Id == snapshotId);
        if (item == null)
        {
            return;
        }

        // The visibility flip takes effect on the chart only through the overlay sync that
        // follows.
        item.IsVisible = !item.IsVisible;
        SyncMeasurementSnapshotOverlay(item);
    }

    [RelayCommand]
    private void DeleteMeasurementSnapshot(Guid snapshotId)
    {
        DeleteMeasurementSnapshotInternal(snapshotId);
    }

    [RelayCommand]
    private void RenameMeasurementSnapshot(Guid snapshotId)
    {
        var item = MeasurementSnapshots.FirstOrDefault(x => x.Id == snapshotId);
        if (item == null)
        {
            return;
        }

        var dlg = new InputDialogWindow
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            Title = "Rename snapshot",
            PromptText = "Snapshot name:",
            InitialText = item.DisplayName
        };
        // A cancelled dialog or blank text leaves the name as it was; otherwise the entered text
        // is trimmed.
        if (!dlg.ShowDialog().GetValueOrDefault() || string.IsNullOrWhiteSpace(dlg.ResultText))
        {
            return;
        }

        item.DisplayName = dlg.ResultText.Trim();
        // Only a visible item has an overlay whose label needs the new name.
        if (item.IsVisible)
        {
            SyncMeasurementSnapshotOverlay(item);
        }

        OnPropertyChanged(nameof(SelectedMeasurementSnapshotInfo));
        NotifyWorkingSessionSnapshotsChanged();
    }

    [RelayCommand(CanExecute = nameof(HasMeasurementSnapshots))]
    private void ClearMeasurementSnapshots()
    {
        // Re-checks the count in case the command runs while the list is empty. The confirmation
        // defaults to No, so only an explicit Yes clears the list.
        if (MeasurementSnapshots.Count == 0)
        {
            return;
        }

        var confirm = MessageBox.Show(
            System.Windows.Application.Current?.MainWindow,
            "Delete all snapshots?",
            "Clear snapshots",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        ClearAllMeasurementSnapshots();
        StatusMessage = "All snapshots cleared.";
        PushToast(StatusMessage);
    }
}
