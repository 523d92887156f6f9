/*
 * Handles the preset, target and overlay work for the MainViewModel partial class. It imports and
 * exports PEQ bands as DALVEVO DSP text, picks the Galbevel locked target (the internal reference
 * or a custom curve file), redraws the analysis plot after a triple-sweep solve, and resets the
 * app settings. PeqBands is the shared band list that the exporter, the correction overlay and the
 * row change handler all read. ApplyGalbevelLockedPostSolveGraph fills the
 * _lastGalbevelLockedSimFreq/_lastGalbevelLockedSimDb cache.
 * RefreshGalbevelLockedGraphLayoutFromFlags and RefreshGalbevelEqCorrectionOverlay draw nothing
 * until that cache exists.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Locked;
using MineLix.Views;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Reads the chosen file, parses it, and hands the bands to ManualEq rather than to PeqBands.
    /// Any failure shows a toast and leaves the manual EQ untouched.
    /// </summary>
    [RelayCommand]
    private void ImportDalvevoDspPresetToManualEq()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "DALVEVO / text (*.txt;*.csv)|*.txt;*.csv|Tất cả (*.*)|*.*",
            CheckFileExists = true
        };

        // ShowDialog returns a nullable bool, so comparing with true treats both cancel and a null
        // result as "do nothing".
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        string text;
        // Read errors end as a toast, so no exception leaves the command.
        try
        {
            text = System.IO.File.ReadAllText(dlg.FileName);
        }
        catch (Exception ex)
        {
            PushToast("Đọc file lỗi: " + ShortError(ex));
            return;
        }

        if (!DalvevoDspPresetFormat.TryParseImport(text, out var bands, out var error))
        {
            // The parser may fail without giving a message, so a generic one is used.
            PushToast(error ?? "Import thất bại.");
            return;
        }

        ManualEq.ImportFromPeqBandDtos(bands);
    }

    [RelayCommand]
    private void ExportDalvevoDspPreset()
    {
        // Export stops early if the beta guard refuses, if no band qualifies, or if no channel is
        // chosen. Each of these checks comes before the save dialog opens.
        if (!TryGuardBetaPeqExport(nameof(ExportDalvevoDspPreset))) return;

        // Uses the same test as the Where below: enabled, and a Type that is blank or "PEQ" in any
        // case. An enabled "LowShelf" row alone does not pass.
        if (!AnyEnabledSolverPeqBands(PeqBands))
        {
            PushToast("Bật ít nhất một band PEQ trong Suggested EQ để export.");
            return;
        }

        var owner = System.Windows.Application.Current?.MainWindow;
        var chDlg = new DalvevoOutputChannelDialog("OUT1") { Owner = owner };
        // Cancelling, or leaving the channel blank, aborts before any text is built.
        if (chDlg.ShowDialog() != true || string.IsNullOrWhiteSpace(chDlg.SelectedChannel))
        {
            return;
        }

        // Band numbers are kept from the rows, not renumbered. If rows 1–3 exist and row 2 is
        // disabled, the export holds bands 1 and 3.
        var bands = PeqBands
            .Where(b => b.IsEnabled && (string.IsNullOrWhiteSpace(b.Type) || string.Equals(b.Type, "PEQ", StringComparison.OrdinalIgnoreCase)))
            .Select(PeqBandRowToDto)
            .ToList();

        // The text is built before the save dialog, so cancelling the save just discards it.
        var text = DalvevoDspPresetFormat.BuildExportText(SessionName, chDlg.SelectedChannel, bands);

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Text (*.txt)|*.txt|CSV (*.csv)|*.csv|Tất cả (*.*)|*.*",
            DefaultExt = "txt",
            FileName = "dalvevo-dsp-preset.txt"
        };

        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // StatusMessage changes only when the write succeeds; a write error gives a toast alone.
        try
        {
            System.IO.File.WriteAllText(dlg.FileName, text);
            StatusMessage = "Đã export DALVEVO DSP: " + System.IO.Path.GetFileName(dlg.FileName);
            PushToast("Đã export preset DALVEVO DSP.");
        }
        catch (Exception ex)
        {
            PushToast("Ghi file lỗi: " + ShortError(ex));
        }
    }

    private void RefreshGalbevelEqPresetEntries()
    {
        // The list is cleared first so entries for deleted files disappear. The directory is
        // created before listing so an empty store still lists cleanly.
        GalbevelEqPresetEntries.Clear();
        GalbevelEqPresetStore.EnsureDirectoryExists();
        foreach (var path in _galbevelEqPresetStore.GetPresetFiles())
        {
            GalbevelEqPresetEntries.Add(new GalbevelEqPresetListEntry
            {
                FilePath = path,
                DisplayName = System.IO.Path.GetFileNameWithoutExtension(path)
            });
        }
    }

    /// <summary>
    /// Replaces every PeqBands row with the document's bands. Rows are renumbered 1, 2, 3… in
    /// document order, whatever Band each DTO carried. This method subscribes no PropertyChanged
    /// handler to the new rows; ResubscribePeqBandPropertyChangedForSolverCorrection does that for
    /// the current list.
    /// </summary>
    private void ApplyGalbevelEqPresetDocument(GalbevelEqPresetDocument doc)
    {
        PeqBands.Clear();
        int idx = 0;
        foreach (var dto in doc.Bands)
        {
            idx++;
            PeqBands.Add(new PeqBandRow
            {
                Band = idx,
                Type = string.IsNullOrWhiteSpace(dto.Type) ? "PEQ" : dto.Type,
                Frequency = dto.FrequencyHz,
                Gain = dto.GainDb,
                Q = dto.Q,
                IsEnabled = dto.Enabled,
                Note = string.IsNullOrEmpty(dto.Note) ? string.Empty : dto.Note
            });
        }
    }

    /// <summary>
    /// Reverses ApplyGalbevelEqPresetDocument's mapping but keeps the row's Band number. A blank
    /// Type becomes "PEQ" and a null Note becomes empty, so the DTO never carries nulls in those
    /// two fields.
    /// </summary>
    private static PeqBandDto PeqBandRowToDto(PeqBandRow r)
    {
        return new PeqBandDto
        {
            Band = r.Band,
            Type = string.IsNullOrWhiteSpace(r.Type) ? "PEQ" : r.Type,
            FrequencyHz = r.Frequency,
            GainDb = r.Gain,
            Q = r.Q,
            Enabled = r.IsEnabled,
            Note = r.Note ?? string.Empty
        };
    }

    private string BuildGalbevelProfileModeLabel()
    {
        // With no selected item, Mode is null and falls to the default arm. DisplayName is then
        // null too, so the label is "Unknown".
        return SelectedAnalysisModeItem?.Mode switch
        {
            MeasurementAnalysisMode.GalbevelLockedAutoEq => "Galbevel Locked",
            MeasurementAnalysisMode.GalbevelMusicAutoEq => "Music",
            MeasurementAnalysisMode.GalbevelVocalAutoEq => "Vocal",
            MeasurementAnalysisMode.StandardRta => "Standard RTA",
            MeasurementAnalysisMode.VocalMicAutoEq => "Vocal Mic",
            _ => SelectedAnalysisModeItem?.DisplayName ?? "Unknown"
        };
    }

    [RelayCommand]
    private void OpenSettings()
    {
        IsAdvancedSetupOpen = true;
    }

    [RelayCommand]
    private async Task ResetAppSettingsAsync()
    {
        // The dialog's default button is No, so pressing Enter does not reset.
        var r = System.Windows.MessageBox.Show(
            "Reset toàn bộ cài đặt về mặc định?",
            "MineLix",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.No);
        if (r != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // Both flags are raised before any default is applied and lowered in the finally block,
        // even if a step throws. The one explicit TrySave after the block then writes the final
        // state.
        _suppressAppSettingsPersist = true;
        _applyingUserAppSettings = true;
        try
        {
            try
            {
                // Pending writes are cancelled and drained first, so a queued save is not left to
                // run after the settings file is deleted below.
                _appSettingsPersistScheduler.CancelPendingAndDrain();
            }
            catch
            {
                // Best-effort — có thể bỏ qua ghi pending.
            }

            AppSettingsStore.DeleteSettingsFile();
            // MergeWithDeserialized(null) serves as the all-defaults settings object and is built
            // fresh for each call here.
            ApplyUserAppSettings(UserAppSettings.MergeWithDeserialized(null));
            // The expected mic and output ids are cleared before the device refresh, so it runs
            // without the old restore targets.
            _restoreExpectedMicId = null;
            _restoreExpectedOutputId = null;
            _pendingDeviceRestoreFallbackCheck = false;
            // ConfigureAwait(true) returns to the UI thread, which the later calls need because
            // they update bound state.
            await RefreshAudioDevicesAsync().ConfigureAwait(true);
            RefreshSplWorkflowStatusUi();
            RefreshMeasurementHealth();
            UpdateTargetCurveOnPlot();
            // UI performance and language are applied apart from ApplyUserAppSettings, as at
            // startup, so the reset brings them back to their defaults here.
            InitializeUiPerformanceFromSettings(UserAppSettings.MergeWithDeserialized(null));
            InitializeAppLanguageFromSettings(UserAppSettings.MergeWithDeserialized(null));
            InitializeAppThemeFromSettings(UserAppSettings.MergeWithDeserialized(null));
        }
        finally
        {
            _applyingUserAppSettings = false;
            _suppressAppSettingsPersist = false;
        }

        // Saved only after both flags are lowered, from the state as it now stands.
        AppSettingsStore.TrySave(CaptureUserAppSettings());
        PushToast("Đã reset cài đặt — đã lưu mặc định mới.");
    }

    /// <summary>
    /// An external path reaches ListPresets only in CustomCurve mode with a non-blank path. Clear
    /// runs after ListPresets returns, so if listing throws, the old items stay and the error is
    /// swallowed.
    /// </summary>
    private void RefreshGalbevelLockedPresetList()
    {
        try
        {
            string? externalPath = null;
            if (SelectedGalbevelLockedTargetModeItem?.Mode == GalbevelLockedTargetMode.CustomCurve
                && !string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetFilePath))
            {
                externalPath = GalbevelLockedCustomTargetFilePath;
            }

            var catalog = _targetPresetLibrary.ListPresets(externalPath);
            GalbevelLockedPresetItems.Clear();
            foreach (var item in catalog)
            {
                GalbevelLockedPresetItems.Add(item);
            }
        }
        catch
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// Chooses the preset item that matches the current target mode and path; with an empty list
    /// nothing changes. _suppressGalbevelLockedPresetSelection stays raised only during these
    /// assignments and is dropped in finally, including on the early returns.
    /// </summary>
    private void SyncGalbevelLockedPresetSelectionFromState()
    {
        if (GalbevelLockedPresetItems.Count == 0)
        {
            return;
        }

        _suppressGalbevelLockedPresetSelection = true;
        try
        {
            // Reference mode takes the internal reference item, or else the first item, so the
            // selection is never null here.
            if (SelectedGalbevelLockedTargetModeItem?.Mode == GalbevelLockedTargetMode.GalbevelReference)
            {
                SelectedGalbevelLockedPresetItem = GalbevelLockedPresetItems.FirstOrDefault(i => i.IsInternalReference)
                                                ?? GalbevelLockedPresetItems[0];
                return;
            }

            var path = GalbevelLockedCustomTargetFilePath;
            if (!string.IsNullOrWhiteSpace(path))
            {
                // The path is matched case-insensitively, and only against file-backed items.
                var match = GalbevelLockedPresetItems.FirstOrDefault(i =>
                    !i.IsInternalReference
                    && !string.IsNullOrWhiteSpace(i.FilePath)
                    && string.Equals(i.FilePath, path, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    SelectedGalbevelLockedPresetItem = match;
                    return;
                }
            }

            // No file match falls back to the internal reference. If the list has none, the
            // selection becomes null.
            SelectedGalbevelLockedPresetItem = GalbevelLockedPresetItems.FirstOrDefault(i => i.IsInternalReference);
        }
        finally
        {
            _suppressGalbevelLockedPresetSelection = false;
        }
    }

    /// <summary>
    /// Removing and then adding means each current row ends with exactly one handler, however often
    /// this runs; removing a handler that is not attached does nothing. Rows already taken out of
    /// PeqBands are not reached.
    /// </summary>
    private void ResubscribePeqBandPropertyChangedForSolverCorrection()
    {
        foreach (var b in PeqBands)
        {
            b.PropertyChanged -= OnPeqBandRowPropertyChangedForSolverCorrection;
        }

        foreach (var b in PeqBands)
        {
            b.PropertyChanged += OnPeqBandRowPropertyChangedForSolverCorrection;
        }
    }

    /// <summary>
    /// Redraws the EQ correction overlay and legend when a band property that changes the curve is
    /// edited. Only after a finished triple sweep, and not during init or session restore.
    /// </summary>
    private void OnPeqBandRowPropertyChangedForSolverCorrection(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_mainViewModelInitializing || _restoringSession)
        {
            return;
        }

        // Note and other properties do not change the summed response, so they trigger nothing.
        if (e.PropertyName is not ("IsEnabled" or "Gain" or "Frequency" or "Q" or "Type"))
        {
            return;
        }

        if (!IsGalbevelTripleSweepMode)
        {
            return;
        }

        if (!GalbevelLockedTripleCompleted)
        {
            return;
        }

        // The redraw is queued at Background priority rather than run inside the property setter.
        // Without Application.Current nothing is queued.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            RefreshGalbevelEqCorrectionOverlay();
            if (AnalysisPlot == null)
            {
                return;
            }

            if (!ShowGalbevelLockedAdvancedOverlays)
            {
                AnalysisPlotFactory.ApplyGalbevelLockedSimpleThreeLineLegend(AnalysisPlot);
            }
            else
            {
                AnalysisPlotFactory.ApplyManualEqPredictedLegendState(AnalysisPlot);
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private static bool AnyEnabledSolverPeqBands(IEnumerable<PeqBandRow> bands)
    {
        // Enabled rows whose Type is blank or "PEQ" (any case) count as solver bands; other types
        // are ignored.
        return bands.Any(b => b.IsEnabled
                              && (string.IsNullOrWhiteSpace(b.Type)
                                  || string.Equals(b.Type, "PEQ", StringComparison.OrdinalIgnoreCase)));
    }

    private void RefreshGalbevelEqCorrectionOverlay()
    {
        if (AnalysisPlot == null)
        {
            return;
        }

        // The series is ensured before any early exit, so the hide call below always finds it.
        AnalysisPlotFactory.EnsureEqCorrectionSeries(AnalysisPlot);

        // The overlay is hidden unless a triple sweep finished, at least two cached solve
        // frequencies exist, and at least one solver band is enabled.
        if (!IsGalbevelTripleSweepMode
            || !GalbevelLockedTripleCompleted
            || _lastGalbevelLockedSimFreq == null
            || _lastGalbevelLockedSimFreq.Length < 2
            || PeqBands.Count == 0
            || !AnyEnabledSolverPeqBands(PeqBands))
        {
            AnalysisPlotFactory.UpdateEqCorrectionOverlay(AnalysisPlot, null, null, false);
            return;
        }

        var sr = ResolveSampleRateForEq();
        // Sums the PEQ magnitude of the current rows on the cached solve grid at the resolved
        // sample rate. So it follows live band edits without a new solve.
        var c = _eqSimulation.SumPeqMagnitudeDbFromPeqBandRows(_lastGalbevelLockedSimFreq, PeqBands, sr);
        AnalysisPlotFactory.UpdateEqCorrectionOverlay(AnalysisPlot, _lastGalbevelLockedSimFreq, c, true);
        AnalysisPlotFactory.RefitVerticalAxis(AnalysisPlot);
    }

    /// <summary>
    /// Stores the solve result, then draws the measured spectrum, phase, target and overlays. Which
    /// overlays show depends on ShowGalbevelLockedAdvancedOverlays.
    /// </summary>
    private void ApplyGalbevelLockedPostSolveGraph(
        double[] simFreq,
        double[] simulatedDb,
        double[] dispF,
        double[] dispDb)
    {
        if (AnalysisPlot == null)
        {
            return;
        }

        // Cloned so that later changes to the caller's arrays cannot alter the cache used by
        // RefreshGalbevelLockedGraphLayoutFromFlags.
        _lastGalbevelLockedSimFreq = (double[])simFreq.Clone();
        _lastGalbevelLockedSimDb = (double[])simulatedDb.Clone();

        IReadOnlyList<double>? coherence = null;
        var cache = _lastMeasuredCoherenceGamma2;
        // Coherence is drawn only when it is cached and its length matches dispF. For example, 512
        // values against a 400-point dispF draw the spectrum without coherence.
        if (cache is { Length: > 0 } && cache.Length == dispF.Length)
        {
            coherence = cache;
        }

        TryUpdateMeasuredSpectrumOnChart(dispF, dispDb, true, MeasuredSeriesSourceKind.SweepMeasured, coherence, false);
        RefreshSweepPhaseDisplay();
        RefreshGalbevelLockedTargetOverlay();

        // Both manual-EQ flags are the inverse of ShowGalbevelLockedAdvancedOverlays.
        ManualEq.GalbevelLockedSuppressManualPredictedOverlay = !ShowGalbevelLockedAdvancedOverlays;
        ManualEq.GalbevelLockedForceHideManualVisual = !ShowGalbevelLockedAdvancedOverlays;

        // Simple mode forces the raw and solver overlays off and hides the simulated series. It
        // shows the same curve as the predicted overlay with the three-line legend. Advanced mode
        // shows the simulated series and hides the predicted overlay.
        if (!ShowGalbevelLockedAdvancedOverlays)
        {
            ShowRawMeasuredOverlay = false;
            ShowSolverMeasuredOverlay = false;
            AnalysisPlotFactory.UpdateSimulatedSpectrum(AnalysisPlot, simFreq, simulatedDb, true, visibleWhenValid: false);
            AnalysisPlotFactory.UpdatePredictedResponseOverlay(AnalysisPlot, simFreq, simulatedDb, true);
            RefreshGalbevelEqCorrectionOverlay();
            SyncRawMeasuredOverlay();
            SyncSolverMeasuredOverlay();
            ManualEq.RefreshAllOverlays();
            AnalysisPlotFactory.ApplyGalbevelLockedSimpleThreeLineLegend(AnalysisPlot);
        }
        else
        {
            AnalysisPlotFactory.UpdateSimulatedSpectrum(AnalysisPlot, simFreq, simulatedDb, true, visibleWhenValid: true);
            AnalysisPlotFactory.UpdatePredictedResponseOverlay(AnalysisPlot, null, null, false);
            RefreshGalbevelEqCorrectionOverlay();
            SyncRawMeasuredOverlay();
            SyncSolverMeasuredOverlay();
            ManualEq.RefreshAllOverlays();
            AnalysisPlotFactory.ApplyManualEqPredictedLegendState(AnalysisPlot);
        }
    }

    /// <summary>
    /// Redraws from the cached solve with the same flag-dependent steps as
    /// ApplyGalbevelLockedPostSolveGraph. Keep the two branches in step.
    /// </summary>
    private void RefreshGalbevelLockedGraphLayoutFromFlags()
    {
        // Needs triple-sweep mode and a non-empty cache from ApplyGalbevelLockedPostSolveGraph.
        // Unlike that method, it leaves the measured spectrum, phase and target overlay alone.
        if (AnalysisPlot == null || !IsGalbevelTripleSweepMode || _lastGalbevelLockedSimFreq == null ||
            _lastGalbevelLockedSimDb == null || _lastGalbevelLockedSimFreq.Length == 0)
        {
            return;
        }

        var simFreq = _lastGalbevelLockedSimFreq;
        var simulatedDb = _lastGalbevelLockedSimDb;

        ManualEq.GalbevelLockedSuppressManualPredictedOverlay = !ShowGalbevelLockedAdvancedOverlays;
        ManualEq.GalbevelLockedForceHideManualVisual = !ShowGalbevelLockedAdvancedOverlays;

        if (!ShowGalbevelLockedAdvancedOverlays)
        {
            ShowRawMeasuredOverlay = false;
            ShowSolverMeasuredOverlay = false;
            AnalysisPlotFactory.UpdateSimulatedSpectrum(AnalysisPlot, simFreq, simulatedDb, true, visibleWhenValid: false);
            AnalysisPlotFactory.UpdatePredictedResponseOverlay(AnalysisPlot, simFreq, simulatedDb, true);
            RefreshGalbevelEqCorrectionOverlay();
            SyncRawMeasuredOverlay();
            SyncSolverMeasuredOverlay();
            ManualEq.RefreshAllOverlays();
            AnalysisPlotFactory.ApplyGalbevelLockedSimpleThreeLineLegend(AnalysisPlot);
        }
        else
        {
            AnalysisPlotFactory.UpdateSimulatedSpectrum(AnalysisPlot, simFreq, simulatedDb, true, visibleWhenValid: true);
            AnalysisPlotFactory.UpdatePredictedResponseOverlay(AnalysisPlot, null, null, false);
            RefreshGalbevelEqCorrectionOverlay();
            SyncRawMeasuredOverlay();
            SyncSolverMeasuredOverlay();
            ManualEq.RefreshAllOverlays();
            AnalysisPlotFactory.ApplyManualEqPredictedLegendState(AnalysisPlot);
        }
    }

    /// <summary>
    /// Draws the target curve on the plot. A custom curve file is used when the mode, path and last
    /// load error allow and the file loads now. Otherwise the profile for the analysis mode is
    /// used, defaulting to GalbevelLockedAutoEq. The speaker model preset shapes both paths.
    /// </summary>
    private void RefreshGalbevelLockedTargetOverlay()
    {
        if (AnalysisPlot == null || !IsGalbevelTripleSweepMode)
        {
            return;
        }

        var grid = TryGetGalbevelLockedOverlayFrequencyGrid();
        if (grid.Length < 2)
        {
            return;
        }

        var profile = GalbevelTargetProfileService.ProfileFromAnalysisMode(
            SelectedAnalysisModeItem?.Mode ?? MeasurementAnalysisMode.GalbevelLockedAutoEq);
        var preset = SelectedGalbevelSpeakerModelItem?.Preset ?? GalbevelSpeakerModelPreset.DefaultGalbevel;

        bool externalMode = IsGalbevelTripleSweepMode
                            && SelectedGalbevelLockedTargetModeItem?.Mode == GalbevelLockedTargetMode.CustomCurve
                            && string.IsNullOrEmpty(GalbevelLockedCustomTargetLoadError)
                            && !string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetFilePath);

        double[] externalDb;
        if (externalMode
            && _customTargetCurveService.TryLoadFromFile(
                GalbevelLockedCustomTargetFilePath,
                out var curve,
                out _,
                out _))
        {
            // The loaded curve is resampled onto the plot grid before the speaker model is
            // applied, so both arrays line up point for point.
            externalDb = _customTargetCurveService.InterpolateOntoMeasuredGrid(
                grid,
                curve!);
            externalDb = GalbevelTargetProfileService.Instance.ApplySpeakerModelToTarget(grid, externalDb, preset);
        }
        else
        {
            externalDb = GalbevelTargetProfileService.Instance.GetTargetDbOnMeasuredGrid(grid, profile, preset);
        }

        AnalysisPlotFactory.ApplyGalbevelLockedTargetOverlay(
            AnalysisPlot,
            grid,
            externalDb,
            externalMode,
            ShowTargetReferenceCurve);
    }

    /// <summary>
    /// Returns a copy of the last measured frequencies when there are at least two, so callers
    /// cannot change the cache.
    /// </summary>
    private double[] TryGetGalbevelLockedOverlayFrequencyGrid()
    {
        if (_lastMeasuredFreq != null && _lastMeasuredFreq.Length >= 2)
        {
            return (double[])_lastMeasuredFreq.Clone();
        }

        // Fallback grid: 180 points spaced evenly in log10 from 31.5 Hz (i = 0) to 20 kHz (i =
        // 179). For i = 90, t ≈ 0.503, giving about 10^2.907 ≈ 808 Hz.
        double fMin = Math.Log10(31.5);
        double fMax = Math.Log10(20000.0);
        const int steps = 180;
        var arr = new double[steps];
        for (int i = 0; i < steps; i++)
        {
            double t = (double)i / (steps - 1);
            arr[i] = Math.Pow(10, fMin + (fMax - fMin) * t);
        }

        return arr;
    }

    /// <summary>
    /// Rebuilds the custom target label, error, detail line and quality warning from the current
    /// mode and path. Every branch ends by refreshing the status line and the overlay. With silent
    /// set, no toasts are shown.
    /// </summary>
    private void RefreshGalbevelLockedCustomTargetMetadata(bool silent)
    {
        // Detail and warning are cleared first, so only a fresh successful load fills them again.
        GalbevelLockedCustomTargetDetailLine = string.Empty;
        GalbevelLockedCustomTargetQualityWarning = null;

        if (SelectedGalbevelLockedTargetModeItem?.Mode != GalbevelLockedTargetMode.CustomCurve)
        {
            GalbevelLockedCustomTargetLoadError = null;
            GalbevelLockedCustomTargetDisplayLabel = "—";
            RefreshGalbevelLockedTargetStatusUi();
            RefreshGalbevelLockedTargetOverlay();
            return;
        }

        if (string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetFilePath)
            || !System.IO.File.Exists(GalbevelLockedCustomTargetFilePath))
        {
            GalbevelLockedCustomTargetDisplayLabel = string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetFilePath)
                ? "(chưa chọn file)"
                : $"(không tìm thấy) {System.IO.Path.GetFileName(GalbevelLockedCustomTargetFilePath)}";
            // A blank path is not an error, but a missing file is. The status line therefore shows
            // "choose a file" in the first case and the fallback message in the second.
            GalbevelLockedCustomTargetLoadError = string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetFilePath)
                ? null
                : "File không tồn tại.";
            if (!silent && !string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetFilePath))
            {
                PushToast("Custom target: file không tồn tại — solver sẽ dùng profile target đã chọn khi đo.");
            }

            RefreshGalbevelLockedTargetStatusUi();
            RefreshGalbevelLockedTargetOverlay();
            return;
        }

        // The file is read again here even though it exists, so parse errors surface as LoadError.
        // The overlay then uses the profile target.
        if (!_customTargetCurveService.TryLoadFromFile(
                GalbevelLockedCustomTargetFilePath!,
                out var curve,
                out var err,
                out var diag))
        {
            GalbevelLockedCustomTargetDisplayLabel = System.IO.Path.GetFileName(GalbevelLockedCustomTargetFilePath);
            GalbevelLockedCustomTargetLoadError = err;
            if (!silent)
            {
                PushToast("Không đọc được target file.");
            }
        }
        else
        {
            GalbevelLockedCustomTargetLoadError = null;
            // The label gets the curve name as a prefix only when the curve has one; otherwise it
            // is just the file name.
            GalbevelLockedCustomTargetDisplayLabel = string.IsNullOrWhiteSpace(curve!.Name)
                ? System.IO.Path.GetFileName(GalbevelLockedCustomTargetFilePath!)
                : $"{curve.Name} · {System.IO.Path.GetFileName(GalbevelLockedCustomTargetFilePath!)}";
            if (diag != null)
            {
                GalbevelLockedCustomTargetDetailLine =
                    $"Đã tải target: {diag.PointCount} điểm ({diag.MinHz:0} Hz – {diag.MaxHz:0} Hz).";
                GalbevelLockedCustomTargetQualityWarning = diag.QualityWarning;
            }
        }

        RefreshGalbevelLockedTargetStatusUi();
        RefreshGalbevelLockedTargetOverlay();
    }

    /// <summary>
    /// Checks in order: not a triple sweep, reference mode, no path, load error, loaded. The first
    /// that applies sets the line.
    /// </summary>
    private void RefreshGalbevelLockedTargetStatusUi()
    {
        if (!IsGalbevelTripleSweepMode)
        {
            GalbevelLockedTargetStatusLine = string.Empty;
            return;
        }

        if (SelectedGalbevelLockedTargetModeItem?.Mode == GalbevelLockedTargetMode.GalbevelReference)
        {
            GalbevelLockedTargetStatusLine = "Target: Galbevel Reference — curve nội bộ.";
            return;
        }

        if (string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetFilePath))
        {
            GalbevelLockedTargetStatusLine = "Target: External — chọn file (.json / .csv / .txt) bằng Browse.";
            return;
        }

        if (!string.IsNullOrEmpty(GalbevelLockedCustomTargetLoadError))
        {
            GalbevelLockedTargetStatusLine =
                "Target: file không dùng được — đo sẽ fallback profile target (Reference / Music / Vocal).";
            return;
        }

        GalbevelLockedTargetStatusLine = "Loaded target: " + GalbevelLockedCustomTargetDisplayLabel;
    }

    [RelayCommand]
    private void BrowseGalbevelLockedCustomTargetFile()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Target files (*.json;*.csv;*.txt)|*.json;*.csv;*.txt|Tất cả (*.*)|*.*",
            CheckFileExists = true
        };
        // The dialog opens in the current file's folder with its name filled in. Errors from
        // reading the stored path are ignored, so the dialog still opens.
        if (!string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetFilePath))
        {
            try
            {
                var folder = System.IO.Path.GetDirectoryName(GalbevelLockedCustomTargetFilePath);
                if (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
                {
                    dlg.InitialDirectory = folder;
                }

                dlg.FileName = System.IO.Path.GetFileName(GalbevelLockedCustomTargetFilePath);
            }
            catch
            {
                // ignore
            }
        }

        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // Only the path property is set here; no metadata refresh is called directly.
        GalbevelLockedCustomTargetFilePath = dlg.FileName;
    }

    [RelayCommand]
    private void OpenGalbevelLockedTargetCurveEditor()
    {
        // The editor works only in CustomCurve mode.
        if (SelectedGalbevelLockedTargetModeItem?.Mode != GalbevelLockedTargetMode.CustomCurve)
        {
            PushToast("Chọn Target mode = Custom Curve để chỉnh đường target.");
            return;
        }

        var vm = new TargetCurveEditorViewModel(
            _customTargetCurveService,
            GalbevelLockedCustomTargetFilePath);
        var win = new TargetCurveEditorWindow
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            DataContext = vm
        };
        // The editor is modal. The path is replaced only if the editor reports a saved file, so
        // closing without saving leaves the current target.
        win.ShowDialog();
        if (!string.IsNullOrWhiteSpace(vm.LastSavedFilePath))
        {
            GalbevelLockedCustomTargetFilePath = vm.LastSavedFilePath;
            RefreshGalbevelLockedCustomTargetMetadata(false);
            PushToast("Đã cập nhật target file: " + System.IO.Path.GetFileName(vm.LastSavedFilePath));
        }
    }

    [RelayCommand]
    private void RefreshGalbevelLockedPresets()
    {
        // The list is rebuilt first, so the selection sync and metadata refresh see the new items.
        // The metadata refresh runs silently, leaving this confirmation toast as the only one
        // shown.
        RefreshGalbevelLockedPresetList();
        SyncGalbevelLockedPresetSelectionFromState();
        RefreshGalbevelLockedCustomTargetMetadata(true);
        PushToast("Đã làm mới danh sách preset target.");
    }
}
