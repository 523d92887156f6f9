/*
 * Handles offline measurement packages in the main view model. It shows a package's details, saves
 * an analysis revision, builds an export session from saved snapshots and live results, and
 * prompts before live state is replaced. It then stops live output, clears the charts and loads a
 * package's curves into the snapshot collection. `_offlineMeasurementSession` and
 * `_offlineMeasurementFilePath` are the shared state: `ApplyOfflineMeasurementSession` sets them,
 * and the info and revision commands read them. It also picks which transfer-function source gets
 * exported: the selected snapshot first, then live Noise TF or sweep data.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Models.MeasurementPackage;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;
using MineLix.Services.Export;
using MineLix.Services.Measurement;
using MineLix.Services.MeasurementPackage;

namespace MineLix.ViewModels
{
public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Builds a multi-line summary from the loaded session's manifest, project, device, calibration
    /// and counts, and shows it in a modal box. Empty text fields show "—". FFT size and window
    /// come only from the first measurement, so both show "—" when the package holds no
    /// measurements. The last line is a fixed localized string and is not computed here.
    /// </summary>
    [RelayCommand]
    private void ShowGalbevelMeasurementInformation()
    {
        // With no loaded package there is nothing to describe, so a toast is shown instead of the
        // dialog.
        if (_offlineMeasurementSession == null)
        {
            PushToast(Loc.T("GalbevelMeasure_NoOfflineSession"));
            return;
        }

        var session = _offlineMeasurementSession;
        var text =
            $"{Loc.T("GalbevelMeasure_InfoTitle")}\n\n" +
            $"{Loc.T("GalbevelMeasure_PackageVersion")}: {session.Manifest.SchemaVersion}\n" +
            $"{Loc.T("GalbevelMeasure_AppVersion")}: {session.Manifest.ApplicationVersion}\n" +
            $"{Loc.T("GalbevelMeasure_Customer")}: {session.Project.CustomerName ?? "—"}\n" +
            $"{Loc.T("GalbevelMeasure_Project")}: {session.Project.ProjectName ?? "—"}\n" +
            $"{Loc.T("GalbevelMeasure_SpeakerModel")}: {session.Project.SpeakerModel ?? "—"}\n" +
            $"{Loc.T("GalbevelMeasure_Dsp")}: {session.Project.Dsp ?? "—"}\n" +
            $"{Loc.T("GalbevelMeasure_Operator")}: {session.Project.OperatorName ?? "—"}\n" +
            $"{Loc.T("GalbevelMeasure_MeasuredAt")}: {session.Manifest.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}\n" +
            $"{Loc.T("GalbevelMeasure_Soundcard")}: {session.Device.SoundcardName ?? "—"}\n" +
            $"{Loc.T("GalbevelMeasure_SampleRate")}: {session.Device.SampleRateHz?.ToString() ?? "—"}\n" +
            $"FFT/Window: {session.Measurements.FirstOrDefault()?.Settings.FftSize?.ToString() ?? "—"} / {session.Measurements.FirstOrDefault()?.Settings.WindowType ?? "—"}\n" +
            $"{Loc.T("GalbevelMeasure_MicCal")}: {(session.Calibration.IsMicCalibrated ? Loc.T("GalbevelMeasure_MicCalYes") : Loc.T("GalbevelMeasure_MicCalNo"))}\n" +
            $"REF/MIC: {session.Device.RefChannel ?? "—"} / {session.Device.MicChannel ?? "—"}\n" +
            $"Snapshots: {session.Snapshots.Count}\n" +
            $"Measurements: {session.Measurements.Count}\n" +
            Loc.T("GalbevelMeasure_ChecksumOk");

        MessageBox.Show(Application.Current?.MainWindow, text, Loc.T("GalbevelMeasure_InfoTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Adds a revision record, asks for a target file and writes the whole session, with the new
    /// revision, to that file. The revision stays in memory only after a successful write.
    /// Cancelling the dialog or a failed write removes it again, so the revision list ends as it
    /// was before the command.
    /// </summary>
    [RelayCommand]
    private async Task SaveGalbevelAnalysisRevisionAsync()
    {
        // The source path is required because the suggested file name is derived from it.
        if (_offlineMeasurementSession == null || string.IsNullOrWhiteSpace(_offlineMeasurementFilePath))
        {
            PushToast(Loc.T("GalbevelMeasure_NoOfflineSession"));
            return;
        }

        // The revision lists the IDs of the session's snapshots, not its measurements, as its
        // sources. The analyst is the operating-system user name.
        var revision = new GalbevelAnalysisRevisionDto
        {
            AnalystName = Environment.UserName,
            CreatedUtc = DateTime.UtcNow,
            Notes = Loc.T("GalbevelMeasure_DefaultRevisionNote"),
            SourceMeasurementIds = _offlineMeasurementSession.Snapshots.Select(x => x.SnapshotId).ToList()
        };
        // `RevisionCount` is reset to `Revisions.Count` after every add or remove, so the manifest
        // written below counts this revision too.
        _offlineMeasurementSession.Revisions.Add(revision);
        _offlineMeasurementSession.Manifest.RevisionCount = _offlineMeasurementSession.Revisions.Count;

        // Example: a source path ending in "room.titanmeasure" suggests
        // "room_analysis.titanmeasure".
        var save = new SaveFileDialog
        {
            Title = Loc.T("GalbevelMeasure_SaveRevisionTitle"),
            Filter = Loc.T("GalbevelMeasure_FileFilter"),
            FileName = Path.GetFileNameWithoutExtension(_offlineMeasurementFilePath) + "_analysis.titanmeasure",
            AddExtension = true,
            DefaultExt = ".titanmeasure"
        };
        // `ShowDialog` returns `bool?`, so a dialog closed without an answer (`null`) is handled
        // like a cancel.
        if (save.ShowDialog() != true)
        {
            _offlineMeasurementSession.Revisions.Remove(revision);
            _offlineMeasurementSession.Manifest.RevisionCount = _offlineMeasurementSession.Revisions.Count;
            return;
        }

        try
        {
            // `ConfigureAwait(true)` resumes on the calling thread, so the toast and the rollback
            // in the catch block run on the same thread that started the save.
            await Services.MeasurementPackage.GalbevelMeasurementPackageWriter.WriteAsync(save.FileName, _offlineMeasurementSession).ConfigureAwait(true);
            PushToast(Loc.T("GalbevelMeasure_SaveRevisionOk", Path.GetFileName(save.FileName)));
        }
        catch (Exception ex)
        {
            // The null-conditional covers the session field having been cleared during the await.
            // `RevisionCount` is updated only if the revision was still in the list and was
            // actually removed.
            if (_offlineMeasurementSession?.Revisions.Remove(revision) == true)
            {
                _offlineMeasurementSession.Manifest.RevisionCount = _offlineMeasurementSession.Revisions.Count;
            }

            PushToast(Loc.T("GalbevelMeasure_ExportFail", ShortError(ex)));
        }
    }

    /// <summary>
    /// Builds an export session from current view-model state. The project block is kept when notes
    /// are included or any project field has text, otherwise it is replaced by an empty one. Device
    /// and calibration blocks are captured only when their options are on. Saved snapshots pass
    /// through the profile filter. The live Noise TF and live sweep results are added as
    /// measurements when requested and available.
    /// </summary>
    internal GalbevelMeasurementSessionDto BuildGalbevelMeasurementSession(GalbevelMeasurementExportOptions options)
    {
        var session = new GalbevelMeasurementSessionDto
        {
            Manifest = new GalbevelMeasurementPackageManifest
            {
                ApplicationVersion = GalbevelMeasurementSessionMapper.GetApplicationVersion(),
                CreatedUtc = DateTime.UtcNow
            },
            Project = options.IncludeNotes || HasAnyProjectField(options.Project)
                ? options.Project
                : new GalbevelProjectMetadataDto()
        };

        if (options.IncludeDevice)
        {
            // Passes the project so the DSP and speaker model are copied into the device block as
            // well.
            session.Device = CaptureDeviceMetadata(options.Project);
        }

        if (options.IncludeMicCal)
        {
            session.Calibration = CaptureCalibrationMetadata();
        }

        // Each snapshot is mapped to its DTO first and then filtered, so the profile filter sees
        // the mapped form.
        foreach (var snapItem in MeasurementSnapshots)
        {
            var dto = GalbevelMeasurementSessionMapper.FromMeasurementSnapshot(snapItem.Payload);
            if (!GalbevelMeasurementSessionMapper.MatchesProfileFilter(dto, options))
            {
                continue;
            }

            session.Snapshots.Add(dto);
        }

        // The extra null check treats a successful `Try` call that returns no snapshot as
        // unavailable.
        if (options.IncludeLiveNoiseTf && TryBuildNoiseTfMeasurementSnapshot(out var noiseSnap) && noiseSnap != null)
        {
            var dto = GalbevelMeasurementSessionMapper.FromMeasurementSnapshot(noiseSnap);
            // Reuses the snapshot mapper to get the curves, then wraps them as a measurement with
            // a fresh ID and the current time. The profile falls back to `Unknown`. The sample
            // rate is read from `session.Device`, so its value depends on whether the
            // `IncludeDevice` step ran above.
            session.Measurements.Add(new GalbevelMeasurementDto
            {
                MeasurementId = Guid.NewGuid().ToString("N"),
                DisplayName = "Noise TF (live)",
                MeasurementType = GalbevelMeasurementTypeDto.NoiseTf,
                MeasurementProfile = dto.MeasurementProfile ?? GalbevelMeasurementProfileDto.Unknown,
                TimestampUtc = DateTime.UtcNow,
                FrequencyHz = dto.FrequencyHz,
                MagnitudeDb = dto.MagnitudeDb,
                PhaseDeg = dto.PhaseDeg,
                Coherence01 = dto.Coherence01,
                PolarityResult = dto.PolarityResult,
                Delay = dto.Delay,
                Settings = new GalbevelMeasurementSettingsDto
                {
                    GeneratorType = "PinkNoise",
                    QualityProfile = "NoiseTf",
                    SampleRate = session.Device.SampleRateHz
                }
            });
        }

        // The property pattern both checks the last sweep result for null and binds it to `sweep`.
        if (options.IncludeLiveSweep && _lastSweepMeasurementResult is { } sweep)
        {
            session.Measurements.Add(GalbevelMeasurementSessionMapper.FromSweepResult(sweep, "Sweep (live)", new GalbevelMeasurementSettingsDto
            {
                SampleRate = (int?)sweep.SampleRate,
                FftSize = sweep.DeconvolutionFftSize,
                GeneratorType = "LogSweep"
            }));
        }

        // Copies the list so later changes to `options.Attachments` do not change the session.
        // With no attachments, the session keeps its default attachment value.
        if (options.Attachments.Count > 0)
        {
            session.Attachments = options.Attachments.ToList();
        }

        return session;
    }

    /// <summary>
    /// Returns whether opening an offline package may go ahead. Active live capture triggers a
    /// warning prompt. Otherwise, snapshots from a live session trigger a replace prompt. Both
    /// prompts default to No. With nothing running and no live snapshots, it returns `true` without
    /// asking.
    /// </summary>
    private bool TryConfirmReplaceLiveStateForOfflineOpen()
    {
        if (IsLiveCaptureActiveForOfflineConfirm())
        {
            return MessageBox.Show(
                Application.Current?.MainWindow,
                Loc.T("GalbevelMeasure_ConfirmStopLive"),
                Loc.T("GalbevelMeasure_OpenTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        // Snapshots that already came from an offline session are replaced without a prompt.
        if (!IsOfflineMeasurementSession && MeasurementSnapshots.Count > 0)
        {
            return MessageBox.Show(
                Application.Current?.MainWindow,
                Loc.T("GalbevelMeasure_ConfirmReplaceSnapshots"),
                Loc.T("GalbevelMeasure_OpenTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        return true;
    }

    /// <summary>
    /// True if any live measurement, Noise TF, RTA, cable test, pink-noise, sweep or run-gate
    /// activity is active. The checks stop at the first one that is true.
    /// </summary>
    private bool IsLiveCaptureActiveForOfflineConfirm()
    {
        return IsMeasuring
               || IsNoiseTfRunning
               || IsNoiseTfPipelineActive()
               || LiveRtaMonitorRequested
               || IsCableTestRunning
               || IsPinkNoiseMeasureInFlight()
               || _sweepCaptureActive
               || IsMeasureRunGateBusy;
    }

    /// <summary>
    /// Each stop step has its own guard, so a failure in one does not skip the others. Chart
    /// clearing always runs last and catches its own errors.
    /// </summary>
    private void StopLivePresentationForOfflineOpen()
    {
        try
        {
            // Setting this property can run change handlers. Any exception they throw is swallowed
            // here.
            LiveRtaMonitorRequested = false;
        }
        catch
        {
            // best-effort
        }

        try
        {
            AbortActiveMeasurementForSessionReset();
        }
        catch (Exception ex)
        {
            // The abort failure is logged rather than rethrown, so the offline open can continue.
            DiagnosticLog.Export($"[GalbevelMeasure] stop_live_for_offline warn={ex.Message}");
        }

        ClearLiveChartSeriesForOfflineTransition();
    }

    /// <summary>
    /// Clears the measured RTA snapshot, the live RTA bars and their canvas overlay, the spectrum
    /// snapshot and the sweep phase spectrum on the magnitude plot. It then empties the phase chart
    /// by passing null data and a ±180° range. `EnsureAnalysisPlotReady` runs first so there is a
    /// model to clear. Errors are logged and not rethrown.
    /// </summary>
    private void ClearLiveChartSeriesForOfflineTransition()
    {
        try
        {
            EnsureAnalysisPlotReady();
            var model = AnalysisPlot;
            if (model != null)
            {
                ClearMeasuredRtaDisplaySnapshot(model);
                AnalysisPlotFactory.ClearLiveRtaBarsOnly(model);
                ClearLiveRtaBarCanvasOverlay();
                AnalysisPlotFactory.ApplySpectrumSnapshot(model, "Simulated", null, null, false, true, false);
                AnalysisPlotFactory.UpdateSweepPhaseSpectrum(
                    model,
                    null,
                    null,
                    false,
                    null,
                    -180d,
                    180d,
                    SweepQuality.Fast64k,
                    0);
                // Passing `false` redraws without re-reading series data, because the calls above
                // have already changed the series.
                model.InvalidatePlot(false);
            }

            if (AnalysisPhasePlot != null)
            {
                AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                    AnalysisPhasePlot,
                    null,
                    null,
                    false,
                    null,
                    -180d,
                    180d,
                    null,
                    false,
                    false,
                    false,
                    false,
                    1d,
                    null);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Export($"[GalbevelMeasure] clear_live_chart warn={ex.Message}");
        }
    }

    /// <summary>
    /// Replaces the snapshot collection with the package's content. Stored snapshots are used when
    /// present. Otherwise measurements with non-empty frequency and magnitude arrays are converted
    /// into snapshots. Visibility defaults, chart mode, collection notification, overlays and the
    /// viewport fit then run in that order. The session fields are set only after this rebuild, and
    /// then the dependent properties and commands are notified.
    /// </summary>
    private void ApplyOfflineMeasurementSession(GalbevelMeasurementSessionDto session, string filePath)
    {
        ClearAllMeasurementSnapshots();
        // Example: a package with 0 snapshots and 3 measurements, one of which has an empty
        // `MagnitudeDb`, yields 2 snapshots.
        var snaps = session.Snapshots.Count > 0
            ? session.Snapshots
            : session.Measurements
                .Where(m => m.FrequencyHz is { Length: > 0 } && m.MagnitudeDb is { Length: > 0 })
                .Select(GalbevelMeasurementSessionMapper.MeasurementToSnapshotDto)
                .ToList();

        foreach (var snapDto in snaps)
        {
            var snap = GalbevelMeasurementSessionMapper.ToMeasurementSnapshot(snapDto);
            MeasurementSnapshots.Add(new MeasurementSnapshotItemViewModel(snap));
        }

        ApplyOfflineSnapshotVisibilityDefaults();
        EnsureOfflineAnalysisChartChrome();
        NotifyMeasurementSnapshotCollectionChanged();
        ReapplyAllMeasurementSnapshotOverlays();
        FitOfflineAnalysisChartViewport();

        _offlineMeasurementSession = session;
        _offlineMeasurementFilePath = filePath;
        NotifyOfflineMeasurementUiChanged();
        NotifyLiveActionsBlockedByOfflineChanged();

        // `snaps` counts what was loaded into the collection, while `packageSnaps` counts only
        // stored snapshots. A difference shows that the loaded curves came from measurements.
        DiagnosticLog.Export($"[GalbevelMeasure] offline_open snaps={MeasurementSnapshots.Count} packageSnaps={session.Snapshots.Count} meas={session.Measurements.Count} path={filePath} audioStarted=false");
    }

    /// <summary>
    /// Hands the policy a separate list of (role, profile, visibility) tuples. The policy reports
    /// back by index. The bounds check ignores any index outside the current collection.
    /// </summary>
    private void ApplyOfflineSnapshotVisibilityDefaults()
    {
        OfflineSnapshotVisibilityPolicy.ApplyDefaults(
            MeasurementSnapshots.Select(i => (i.Payload.DisplayRole, i.Payload.MeasurementProfile, i.IsVisible)).ToList(),
            (index, visible) =>
            {
                if (index >= 0 && index < MeasurementSnapshots.Count)
                {
                    MeasurementSnapshots[index].IsVisible = visible;
                }
            });
    }

    /// <summary>
    /// Switches the display to "Magnitude + Phase" with phase shown.
    /// `_applyingSweepMagnitudePhaseDisplayMode` is raised around the assignment and cleared in
    /// `finally`, even if a setter throws. The Noise TF layout and magnitude axis are then applied
    /// with `force: true`. Errors are logged and not rethrown.
    /// </summary>
    private void EnsureOfflineAnalysisChartChrome()
    {
        try
        {
            if (!string.Equals(SelectedSweepMagnitudePhaseDisplayMode, "Magnitude + Phase", StringComparison.Ordinal))
            {
                _applyingSweepMagnitudePhaseDisplayMode = true;
                try
                {
                    SelectedSweepMagnitudePhaseDisplayMode = "Magnitude + Phase";
                    ShowSweepPhase = true;
                }
                finally
                {
                    _applyingSweepMagnitudePhaseDisplayMode = false;
                }
            }

            ApplyNoiseTfChartLayout();
            ApplyNoiseTfMagnitudeAxisView(force: true);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Export($"[GalbevelMeasure] offline_chart_chrome warn={ex.Message}");
        }
    }

    /// <summary>
    /// `InvalidatePlot(true)` re-reads series data, so both charts redraw with the newly added
    /// overlays after the axis reset.
    /// </summary>
    private void FitOfflineAnalysisChartViewport()
    {
        try
        {
            ApplyNoiseTfMagnitudeAxisView(force: true);
            AnalysisPlot?.InvalidatePlot(true);
            AnalysisPhasePlot?.InvalidatePlot(true);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// The title becomes the dialog caption, the status message and the toast. The detail appears
    /// only in the dialog.
    /// </summary>
    private void ShowOfflineOpenFailure(string title, string detail)
    {
        MessageBox.Show(Application.Current?.MainWindow, detail, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        StatusMessage = title;
        PushToast(title);
    }

    /// <summary>
    /// The committed routing stores zero-based channel indexes, shown here one-based:
    /// `RefInputChannelIndex` 0 becomes "IN1". The mapping string keeps the raw zero-based values.
    /// Without a committed routing, the channel, rate, buffer and profile fields are null. The
    /// soundcard name falls back from the ASIO driver to the mic and then the output display name.
    /// </summary>
    private GalbevelDeviceMetadataDto CaptureDeviceMetadata(GalbevelProjectMetadataDto project)
    {
        var io = CommittedIoRoutingSnapshot;
        return new GalbevelDeviceMetadataDto
        {
            SoundcardName = SelectedAsioDriverName ?? SelectedMic?.DisplayName ?? SelectedOutput?.DisplayName,
            DriverName = SelectedAsioDriverName,
            DriverType = IsSmaartAsioMeasurementSetup ? "ASIO" : "WASAPI",
            RefChannel = io is { } ? $"IN{io.RefInputChannelIndex + 1}" : null,
            MicChannel = io is { } ? $"IN{io.MicInputChannelIndex + 1}" : null,
            OutputChannel = io is { } ? $"OUT{io.SpeakerOutputChannelIndex + 1}" : null,
            SampleRateHz = io?.SampleRateHz,
            BufferSize = io?.BufferSizeSamples,
            DeviceProfile = io?.Mode.ToString(),
            DspModelName = project.Dsp,
            SpeakerModel = project.SpeakerModel,
            InputChannelMapping = io is { } ? $"mic={io.MicInputChannelIndex} ref={io.RefInputChannelIndex} out={io.SpeakerOutputChannelIndex}" : null
        };
    }

    /// <summary>
    /// Only the calibration file's name is kept, never its full path. Method and profile name are
    /// set only while a calibration is loaded. The file note is set whenever a path is present.
    /// </summary>
    private GalbevelCalibrationMetadataDto CaptureCalibrationMetadata()
    {
        return new GalbevelCalibrationMetadataDto
        {
            IsMicCalibrated = IsMicCalibrationLoaded,
            CalibrationMethod = IsMicCalibrationLoaded ? "FileProfile" : null,
            CalibrationStatus = MicCalibrationStatusText,
            CalibrationFilePathNote = string.IsNullOrWhiteSpace(CalibrationMicFile) ? null : Path.GetFileName(CalibrationMicFile),
            MicrophoneProfileName = IsMicCalibrationLoaded ? Path.GetFileName(CalibrationMicFile) : null
        };
    }

    /// <summary>
    /// Whitespace-only fields count as empty, so such a project is replaced by a blank one during
    /// export.
    /// </summary>
    private static bool HasAnyProjectField(GalbevelProjectMetadataDto p)
        => !string.IsNullOrWhiteSpace(p.CustomerName)
           || !string.IsNullOrWhiteSpace(p.ProjectName)
           || !string.IsNullOrWhiteSpace(p.OperatorName)
           || !string.IsNullOrWhiteSpace(p.SpeakerModel)
           || !string.IsNullOrWhiteSpace(p.Dsp)
           || !string.IsNullOrWhiteSpace(p.Notes);

    /// <summary>
    /// Uses the local date, unlike the UTC timestamps in the manifest. For example, SpeakerModel "X
    /// 12" with no DSP gives "Galbevel_X_12_&lt;yyyy-MM-dd&gt;.titanmeasure".
    /// </summary>
    private static string BuildSuggestedGalbevelMeasureFileName(GalbevelProjectMetadataDto project)
    {
        // Example: SpeakerModel " X 12 " becomes "X_12". An empty model falls back to "Measure",
        // and a missing DSP adds no suffix.
        var model = SanitizeFileToken(project.SpeakerModel) ?? "Measure";
        var dsp = SanitizeFileToken(project.Dsp);
        var suffix = string.IsNullOrEmpty(dsp) ? "" : "_" + dsp;
        return $"Galbevel_{model}{suffix}_{DateTime.Now:yyyy-MM-dd}.titanmeasure";
    }

    private static string? SanitizeFileToken(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        var invalid = Path.GetInvalidFileNameChars();
        // Trimming first keeps outer spaces from turning into underscores. Characters invalid in
        // file names become '_', and then inner spaces do too. Example: "A|B c" gives "A_B_c".
        var cleaned = new string(s.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return cleaned.Replace(' ', '_');
    }

    /// <summary>
    /// Raises change notifications for the offline header, banner, attachment and session fields
    /// and for the live-action flags, so bindings re-read them after the session fields change.
    /// </summary>
    private void NotifyOfflineMeasurementUiChanged()
    {
        OnPropertyChanged(nameof(IsOfflineMeasurementSession));
        OnPropertyChanged(nameof(IsLiveMeasurementAvailable));
        OnPropertyChanged(nameof(CanStartNoiseTf));
        OnPropertyChanged(nameof(CanStartSweep));
        OnPropertyChanged(nameof(CanStartLiveRta));
        OnPropertyChanged(nameof(CanUseGenerator));
        OnPropertyChanged(nameof(OfflineAnalysisHeaderText));
        OnPropertyChanged(nameof(OfflineAnalysisBannerText));
        OnPropertyChanged(nameof(ShowOfflineAnalysisBanner));
        OnPropertyChanged(nameof(HasOfflineMeasurementAttachments));
        OnPropertyChanged(nameof(OfflineAttachmentImageCount));
        OnPropertyChanged(nameof(OfflineAttachmentsButtonText));
        OnPropertyChanged(nameof(OfflineSessionSourceFileName));
        OnPropertyChanged(nameof(OfflineSessionProjectName));
        OnPropertyChanged(nameof(OfflineSessionCustomerName));
        OnPropertyChanged(nameof(OfflineSessionSpeakerModel));
        OnPropertyChanged(nameof(OfflineSessionOperator));
        OnPropertyChanged(nameof(OfflineSessionSnapshotCount));
        OnPropertyChanged(nameof(CanFindNoiseTfDelay));
        OnPropertyChanged(nameof(CanInsertNoiseTfDelay));
        OnPropertyChanged(nameof(CanFineNoiseTfDelay));
        OnPropertyChanged(nameof(CanOpenDelayFinder));
        OnPropertyChanged(nameof(IsCableStartEnabled));
    }

    /// <summary>
    /// Re-queries `CanExecute` for the live measure, delay, cable and delay-finder commands. Each
    /// group has its own guard, so one failure does not stop the rest.
    /// </summary>
    private void NotifyLiveActionsBlockedByOfflineChanged()
    {
        try
        {
            MeasureCommand.NotifyCanExecuteChanged();
        }
        catch
        {
            // best-effort
        }

        try
        {
            FindNoiseTfDelayCommand.NotifyCanExecuteChanged();
            InsertNoiseTfDelayCommand.NotifyCanExecuteChanged();
            FineNoiseTfDelayCommand.NotifyCanExecuteChanged();
        }
        catch
        {
            // best-effort
        }

        try
        {
            StartCableSweepTestCommand.NotifyCanExecuteChanged();
        }
        catch
        {
            // best-effort
        }

        try
        {
            OpenOperatorDelayFinderCommand.NotifyCanExecuteChanged();
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// The setter does nothing when the value is unchanged. On a real change it notifies, then
    /// re-queries `OperatorExportSweepPrimaryCommand`, whose availability
    /// `CanOperatorExportSweepPrimary` reads from this flag.
    /// </summary>
    public bool IsNoiseTfSmaartExportInProgress
    {
        get => _noiseTfSmaartExportInProgress;
        private set
        {
            if (_noiseTfSmaartExportInProgress == value)
            {
                return;
            }

            _noiseTfSmaartExportInProgress = value;
            OnPropertyChanged(nameof(IsNoiseTfSmaartExportInProgress));
            OperatorExportSweepPrimaryCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanOperatorExportSweepPrimary()
        => !IsNoiseTfSmaartExportInProgress;

    /// <summary>
    /// Prefers the selected snapshot, then the live Noise TF or sweep transfer function depending on the operator mode.
    /// </summary>
    internal bool TryResolveCurrentTransferFunctionExportSource(
        out TransferFunctionExportSnapshot? snapshot,
        out string? errorMessage)
    {
        // Both outs are cleared first, so every failed path returns a null snapshot.
        snapshot = null;
        errorMessage = null;
        string? attemptError;

        // A selected snapshot wins if it converts. If conversion fails, the search falls through
        // to the live sources.
        var committed = SelectedMeasurementSnapshot?.Payload;
        if (committed != null &&
            SweepTransferFunctionExportSnapshotProvider.TryCreateFromMeasurementSnapshot(
                committed,
                SelectedMeasurementSnapshot!.DisplayName,
                ResolveTfExportSmoothingLabel(),
                ResolveTfExportSampleRate(),
                out snapshot,
                out attemptError))
        {
            return true;
        }

        // The source that matches the operator mode is tried first: Noise TF in Noise TF mode,
        // sweep otherwise.
        if (IsNoiseTfOperatorMode() &&
            TryBuildNoiseTfTransferFunctionExportSnapshot(out snapshot, out attemptError) &&
            snapshot != null)
        {
            return true;
        }

        if (!IsNoiseTfOperatorMode() &&
            TryBuildSweepTransferFunctionExportSnapshot(
                "Kết quả hiện tại — Sweep TF",
                out snapshot,
                out attemptError) &&
            snapshot != null)
        {
            return true;
        }

        // Both live sources are then tried regardless of mode. For example, in Noise TF mode with
        // no Noise TF data, a live sweep result is still exported.
        if (TryBuildNoiseTfTransferFunctionExportSnapshot(out snapshot, out attemptError) && snapshot != null)
        {
            return true;
        }

        if (TryBuildSweepTransferFunctionExportSnapshot(
                "Kết quả hiện tại — Sweep TF",
                out snapshot,
                out attemptError) &&
            snapshot != null)
        {
            return true;
        }

        // Errors from the individual attempts are discarded. The caller receives only this fixed
        // message.
        errorMessage = "Chưa có dữ liệu Transfer Function để xuất.";
        return false;
    }
}

}
