/*
 * Exports the current measurement state to a package file, opens such a package as a read-only
 * offline session, and exposes the banner and attachment properties the view shows while that
 * session is active. Export runs a dialog for options, an optional screenshot capture with a retry
 * prompt, session building, a save dialog, the package writer, and then optional PNGs written
 * beside the package. Opening resolves the path, asks before replacing live state, reads and
 * validates the package under a cancellation token, stops live presentation, and applies the
 * session. Exiting the offline session resets live analysis state and restarts audio input
 * monitoring. Separate commands capture a single screen or chart PNG and save it directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.Services.MeasurementPackage;
using MineLix.Models.MeasurementPackage;
using MineLix.Views.MeasurementPackage;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using IOPath = System.IO.Path;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Builds the full header as banner, source file name, customer, speaker model and local
        /// creation date joined by " · ". It returns empty when no offline session is loaded, and
        /// each missing text part becomes "—". For example, file "a.titanmeasure" with a null
        /// customer gives "banner · a.titanmeasure · — · model · date".
        /// </summary>
        public string OfflineAnalysisHeaderText
        {
            get
            {
                // Returning early here keeps the Project and Manifest dereferences below from
                // running on a null session.
                if (_offlineMeasurementSession == null) return string.Empty;
                var p = _offlineMeasurementSession.Project;
                var file = OfflineSessionSourceFileName;
                if (string.IsNullOrWhiteSpace(file))
                    file = "—";
                return $"{Loc.T("GalbevelMeasure_OfflineBanner")} · {file} · {p.CustomerName ?? "—"} · {p.SpeakerModel ?? "—"} · " +
                       $"{_offlineMeasurementSession.Manifest.CreatedUtc.ToLocalTime():yyyy-MM-dd}";
            }
        }

        /// <summary>Fixed session banner without customer/model/date.</summary>
        public string OfflineAnalysisBannerText
        {
            // Unlike the header, this checks IsOfflineMeasurementSession rather than the session
            // field directly.
            get
            {
                if (!IsOfflineMeasurementSession) return string.Empty;
                return Loc.T("GalbevelMeasure_OfflineBanner");
            }
        }

        public bool ShowOfflineAnalysisBanner => IsOfflineMeasurementSession;

        /// <summary>
        /// True only when at least one embedded PNG is counted, so non-PNG attachments alone do not
        /// enable the attachments menu.
        /// </summary>
        public bool HasOfflineMeasurementAttachments => OfflineAttachmentImageCount > 0;

        /// <summary>
        /// The count is recomputed by the screenshot service on every read instead of being cached,
        /// so it follows the current session's attachment list.
        /// </summary>
        public int OfflineAttachmentImageCount
        {
            get
            {
                if (_offlineMeasurementSession == null)
                    return 0;
                return Services.Imaging.MeasurementScreenshotService.CountEmbeddedPngAttachments(
                    _offlineMeasurementSession.Attachments);
            }
        }

        /// <summary>
        /// Shows a "no attachments" label when the count is zero, otherwise a label that includes
        /// the PNG count.
        /// </summary>
        public string OfflineAttachmentsButtonText
        {
            get
            {
                if (!HasOfflineMeasurementAttachments)
                    return Loc.T("GalbevelMeasure_NoAttachments");
                return Loc.T("GalbevelMeasure_AttachmentsMenuWithCount", OfflineAttachmentImageCount);
            }
        }

        [RelayCommand]
        private async Task ExportGalbevelMeasurementFileAsync()
        {
            var dlg = new ExportGalbevelMeasurementDialog { Owner = System.Windows.Application.Current?.MainWindow };
            // Both a cancelled dialog and a missing options object end the export before anything
            // is captured or written.
            if (dlg.ShowDialog() != true || dlg.ResultOptions == null)
                return;

            var options = dlg.ResultOptions;
            // User photos also count as a reason to enter the capture step, even when no screen,
            // chart or snapshot capture is selected.
            bool needsCapture = options.CaptureMeasurementScreen || options.CaptureChartsOnly ||
                                options.CaptureSelectedSnapshots || options.IncludeUserPhotos;
            IReadOnlyList<GalbevelAttachmentDto> captured = Array.Empty<GalbevelAttachmentDto>();

            if (needsCapture)
            {
                // This loop repeats capture until it succeeds or the user picks a way out: Yes
                // retries, Cancel aborts the whole export, and No continues without the captured
                // images.
                while (true)
                {
                    try
                    {
                        StatusMessage = Loc.T("GalbevelMeasure_CapturingImages");
                        var cap = ResolveSnapshotsForImageCapture(options);
                        captured = Services.Imaging.MeasurementScreenshotService.CaptureForExport(
                            System.Windows.Application.Current?.MainWindow,
                            cap,
                            options);
                        DiagnosticLog.Export(
                            $"[GalbevelMeasure] capture_ok count={captured.Count} " +
                            $"screen={options.CaptureMeasurementScreen} charts={options.CaptureChartsOnly} " +
                            $"snaps={options.CaptureSelectedSnapshots} bytes=[{string.Join(",", captured.Select(a => a.Data.Length))}]");
                        break;
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Export($"[GalbevelMeasure] capture_fail {ex}");
                        var messageResult = System.Windows.MessageBox.Show(System.Windows.Application.Current?.MainWindow,
                            Loc.T("GalbevelMeasure_CaptureFailDetail", ShortError(ex)),
                            Loc.T("GalbevelMeasure_CaptureFailTitle"),
                            MessageBoxButton.YesNoCancel,
                            MessageBoxImage.Warning,
                            MessageBoxResult.Yes);
                        if (messageResult == MessageBoxResult.Yes)
                            continue;
                        if (messageResult == MessageBoxResult.Cancel)
                            return;
                        // Choosing No turns off every capture flag and both PNG outputs. The
                        // export then goes ahead with only measurement data and any attachments
                        // already in the options that have data; with embedding and sidecar output
                        // off, those are neither embedded nor written beside the package.
                        options.CaptureMeasurementScreen = false;
                        options.CaptureChartsOnly = false;
                        options.CaptureSelectedSnapshots = false;
                        options.EmbedPngInPackage = false;
                        options.SavePngBesidePackage = false;
                        captured = options.Attachments.Where(a => a.Data.Length > 0).ToList();
                        break;
                    }
                }
            }

            // The captured list replaces the options' attachments before the session is built. The
            // session keeps them only when embedding is on; otherwise it gets an empty list.
            options.Attachments = captured.ToList();
            var session = BuildGalbevelMeasurementSession(options);
            if (options.EmbedPngInPackage)
                session.Attachments = options.Attachments.ToList();
            else
                session.Attachments = new List<GalbevelAttachmentDto>();

            // With no snapshots, measurements or embedded attachments and no sidecar output
            // requested, there is nothing to write, so the export stops with a toast before the
            // save dialog opens.
            if (session.Snapshots.Count == 0 && session.Measurements.Count == 0 && session.Attachments.Count == 0 && !options.SavePngBesidePackage)
            {
                PushToast(Loc.T("GalbevelMeasure_NothingToExport"));
                return;
            }

            // Covers the case where sidecar PNGs were requested but nothing was captured. Sidecar
            // output alone would then also produce nothing.
            if (session.Snapshots.Count == 0 && session.Measurements.Count == 0 && session.Attachments.Count == 0 &&
                options.SavePngBesidePackage && captured.Count == 0)
            {
                PushToast(Loc.T("GalbevelMeasure_NothingToExport"));
                return;
            }

            // The suggested name comes from the project, and the save dialog appends the package
            // extension when the user omits it.
            var suggested = BuildSuggestedGalbevelMeasureFileName(options.Project);
            var save = new SaveFileDialog
            {
                Title = Loc.T("GalbevelMeasure_ExportTitle"),
                Filter = Loc.T("GalbevelMeasure_FileFilter"),
                FileName = suggested,
                AddExtension = true,
                DefaultExt = ".titanmeasure"
            };

            if (save.ShowDialog() != true)
                return;

            try
            {
                StatusMessage = Loc.T("GalbevelMeasure_Exporting");
                // ConfigureAwait(true) resumes on the captured context, so the status, toast and
                // file-size steps below run where the dialogs and bound properties were created.
                await GalbevelMeasurementPackageWriter
                    .WriteAsync(save.FileName, session)
                    .ConfigureAwait(true);
                // This counts only the session's attachments, which are empty when embedding is
                // off, so embeddedCount is 0 in that case.
                int embeddedCount = Services.Imaging.MeasurementScreenshotService.CountEmbeddedPngAttachments(session.Attachments);
                int sidecarCount = 0;
                // Sidecar PNGs are written only after the package write succeeds. A failure in
                // either step lands in the catch below and reports the export as failed.
                if (options.SavePngBesidePackage && captured.Count > 0)
                {
                    Services.Imaging.MeasurementScreenshotService.WriteSidecarPngsBesidePackage(save.FileName, captured);
                    sidecarCount = Services.Imaging.MeasurementScreenshotService.CountEmbeddedPngAttachments(captured);
                }
                // Size in kilobytes from the written file, e.g. 51200 bytes gives 50.0.
                var kb = new FileInfo(save.FileName).Length / 1024.0;
                StatusMessage = BuildExportSuccessMessage(Path.GetFileName(save.FileName), kb, embeddedCount, sidecarCount);
                PushToast(StatusMessage);
                DiagnosticLog.Export(
                    $"[GalbevelMeasure] exported path={save.FileName} snaps={session.Snapshots.Count} meas={session.Measurements.Count} " +
                    $"embeddedPng={embeddedCount} sidecarPng={sidecarCount} attachmentNames=[{string.Join("|", session.Manifest.AttachmentNames)}]");
            }
            catch (Exception ex)
            {
                StatusMessage = Loc.T("GalbevelMeasure_ExportFail", ShortError(ex));
                PushToast(StatusMessage);
                DiagnosticLog.Export($"[GalbevelMeasure] export_fail {ex.Message}");
            }
        }

        /// <summary>
        /// Picks one of four localized messages by which PNG outputs are non-zero: both counts,
        /// embedded only, sidecar only, or none. For example, embedded 2 and sidecar 0 selects the
        /// embedded-only text with count 2.
        /// </summary>
        private static string BuildExportSuccessMessage(string fileName, double sizeKb, int embeddedPngCount, int sidecarPngCount)
        {
            _ = Loc.T("GalbevelMeasure_ExportOk", fileName, $"{sizeKb:0}");
            if (embeddedPngCount > 0 && sidecarPngCount > 0)
                return Loc.T("GalbevelMeasure_ExportOkWithEmbeddedAndSidecar", fileName, embeddedPngCount, sidecarPngCount);
            if (embeddedPngCount > 0)
                return Loc.T("GalbevelMeasure_ExportOkWithEmbedded", fileName, embeddedPngCount);
            if (sidecarPngCount > 0)
                return Loc.T("GalbevelMeasure_ExportOkWithSidecar", fileName, sidecarPngCount);
            return Loc.T("GalbevelMeasure_ExportOkNoImages", fileName);
        }

        /// <summary>
        /// Returns an empty list when snapshot capture is off. Otherwise it returns payloads of
        /// snapshots that are selected or visible, and falls back to every snapshot when none
        /// match, so turning the option on never yields zero targets while snapshots exist.
        /// </summary>
        private List<MeasurementSnapshot> ResolveSnapshotsForImageCapture(GalbevelMeasurementExportOptions options)
        {
            if (!options.CaptureSelectedSnapshots)
                return new List<MeasurementSnapshot>();

            var targets = MeasurementSnapshots
                .Where(i => i.IsSelected || i.IsVisible)
                .Select(i => i.Payload)
                .ToList();
            if (targets.Count > 0)
                return targets;
            return MeasurementSnapshots.Select(i => i.Payload).ToList();
        }

        [RelayCommand]
        private async Task OpenGalbevelMeasurementFileAsync()
        {
            var dlg = new OpenFileDialog
            {
                Title = Loc.T("GalbevelMeasure_OpenTitle"),
                Filter = Loc.T("GalbevelMeasure_FileFilter"),
                CheckFileExists = true
            };

            if (dlg.ShowDialog() != true)
                return;

            // The dialog only picks the path; validation, confirmation and loading all happen in
            // the path-based method, which is shared with startup opening.
            await OpenGalbevelMeasurementFileFromPathAsync(dlg.FileName);
        }

        /// <summary>Opens a .titanmeasure from a filesystem path.</summary>
        public async Task OpenGalbevelMeasurementFileFromPathAsync(string filePath, bool isStartupOpen = false)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                ShowOfflineOpenFailure(Loc.T("GalbevelMeasure_OpenFail"), Loc.T("GalbevelMeasure_FileMissing"));
                return;
            }

            string fullPath;
            try
            {
                // Strips whitespace and then surrounding double quotes, so a quoted path from a
                // command line or shell resolves. A relative path is made absolute, and an invalid
                // path throws into the catch below.
                fullPath = Path.GetFullPath(filePath.Trim().Trim('"'));
            }
            catch (Exception ex)
            {
                ShowOfflineOpenFailure(Loc.T("GalbevelMeasure_OpenFail"), ShortError(ex));
                return;
            }

            if (!File.Exists(fullPath))
            {
                ShowOfflineOpenFailure(Loc.T("GalbevelMeasure_OpenFail"),
                    Loc.T("GalbevelMeasure_FileMissingDetail", fullPath));
                return;
            }

            // Startup opens skip the confirmation because there is no live work yet to replace. A
            // declined confirmation leaves everything unchanged.
            if (!isStartupOpen && !TryConfirmReplaceLiveStateForOfflineOpen())
                return;

            // Any earlier open still in progress is cancelled and its token source disposed, so
            // only the newest request can apply a session.
            _offlineOpenCts?.Cancel();
            _offlineOpenCts?.Dispose();
            _offlineOpenCts = new CancellationTokenSource();
            var token = _offlineOpenCts.Token;

            IsOpeningGalbevelMeasurementFile = true;
            StatusMessage = Loc.T("GalbevelMeasure_Opening");
            try
            {
                var (session, validation) = await GalbevelMeasurementPackageReader
                    .ReadAsync(fullPath, token)
                    .ConfigureAwait(true);
                // If a newer open cancelled this one while reading, return without touching state
                // or showing messages.
                if (token.IsCancellationRequested)
                    return;
                // A null session fails. So does an invalid result, except when the only problem is
                // a newer schema version, which is still loaded after the notice below.
                if (session == null || (!validation.Ok && !validation.IsNewerUnsupportedSchema))
                {
                    ShowOfflineOpenFailure(Loc.T("GalbevelMeasure_OpenFail"),
                        string.IsNullOrWhiteSpace(validation.Message)
                            ? Loc.T("GalbevelMeasure_Corrupt")
                            : validation.Message!);
                    return;
                }

                if (validation.IsNewerUnsupportedSchema || validation.Warnings.Count > 0)
                {
                    System.Windows.MessageBox.Show(
                        System.Windows.Application.Current?.MainWindow,
                        string.Join(Environment.NewLine, validation.Warnings.DefaultIfEmpty(validation.Message)),
                        Loc.T("GalbevelMeasure_OpenTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                // Live presentation is stopped before the offline session is applied, so live
                // updates do not write over the loaded data.
                StopLivePresentationForOfflineOpen();
                ApplyOfflineMeasurementSession(session, fullPath);
                StatusMessage = Loc.T("GalbevelMeasure_OpenOk", Path.GetFileName(fullPath));
                PushToast(StatusMessage);
            }
            catch (OperationCanceledException)
            {
                StatusMessage = Loc.T("GalbevelMeasure_OpenCancelled");
            }
            catch (Exception ex)
            {
                ShowOfflineOpenFailure(Loc.T("GalbevelMeasure_OpenFail"),
                    Loc.T("GalbevelMeasure_Corrupt") + "\n" + ShortError(ex));
                DiagnosticLog.Export($"[GalbevelMeasure] open_fail {ex.Message}");
            }
            finally
            {
                // Cleared in finally, so the opening flag is reset on success, failure,
                // cancellation and early return alike.
                IsOpeningGalbevelMeasurementFile = false;
            }
        }

        /// <summary>
        /// Runs a fixed sequence of resets when leaving an offline session. The steps that may
        /// throw are wrapped in empty catches so that one failing step does not stop the later
        /// resets.
        /// </summary>
        private void ApplyLiveSessionResetAfterOfflineExit()
        {
            try
            {
                _audioEngine.CaptureSampleQueue.Clear();
            }
            catch { }

            AbortActiveMeasurementForSessionReset();
            // Interlocked makes the increment atomic with respect to other threads that touch the
            // same counter.
            Interlocked.Increment(ref _rtaSessionId);

            ClearCableTestSessionForReset();
            ClearSubAlignSessionForReset();
            try
            {
                FullSubAlignClearBand();
            }
            catch { }
            try
            {
                ResetPhaseAlignPreviewSession();
            }
            catch { }
            // The general analysis reset comes after the tool-specific clears, and the flow
            // tracker is synced last so it reflects the reset state.
            ResetAnalysisSession(clearMeasurements: true);
            ApplySessionResetUiDefaults();
            _measurementFlowTracker.ResetTransientFlags();
            SyncMeasurementFlowState();
        }

        /// <summary>Pull operator indicators and start capture; device lists are repopulated on exit but monitor may have stayed stopped.</summary>
        private async Task EnsureLiveAudioEngineReadyAsync()
        {
            // Devices are re-enumerated only when either the input or output list is empty.
            // Otherwise the existing lists are reused.
            if (MicInputs.Count == 0 || Outputs.Count == 0)
            {
                DiagnosticLog.Audio("[GalbevelMeasure] ensure_live_audio refresh_devices (empty I/O lists)");
                await RefreshAudioDevicesAsync().ConfigureAwait(true);
            }

            SyncAudioHardwareStatus();

            // The branches are checked in order, so the noise TF operator mode wins over the pink
            // modes, and both win over live RTA. Every branch except the pink one schedules an
            // input monitor start.
            if (IsNoiseTfOperatorMode())
            {
                EnsureNoiseTfInputMonitor("return_to_live");
                ScheduleTryStartInputMonitorAsync();
            }
            else if (IsPinkAmbientMicMonitorDesired() || IsOperatorPinkNoiseMode())
            {
                EnsurePinkModeAmbientMicMonitor("return_to_live");
            }
            else if (IsOperatorLiveRtaMode() || LiveRtaMonitorRequested)
            {
                ScheduleTryStartInputMonitorAsync();
            }
            else
            {
                // Always restart capture on offline exit so status dots match _audioEngine.IsInputMonitorRunning.
                ScheduleTryStartInputMonitorAsync();
            }

            // A failure while refreshing the meter display is ignored so the final status sync
            // still runs.
            try { RefreshOperatorSmartMeterDisplay(); } catch { }
            SyncAudioHardwareStatus();
        }

        [RelayCommand]
        private async Task ExitOfflineMeasurementSessionAsync()
        {
            // Does nothing when no offline session is active. Otherwise it returns to live with
            // measurements cleared.
            if (!IsOfflineMeasurementSession)
                return;
            await ReturnToLiveMeasurementAsync(clearMeasurements: true).ConfigureAwait(true);
        }

        [RelayCommand]
        private void ShowGalbevelMeasurementAttachments()
        {
            var attachments = _offlineMeasurementSession?.Attachments;
            // A missing session and an empty attachment list both give the same toast instead of
            // opening an empty gallery.
            if (attachments == null || attachments.Count == 0)
            {
                PushToast(Loc.T("GalbevelMeasure_NoAttachments"));
                return;
            }

            var gallery = new MeasurementAttachmentGallery(attachments)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };
            gallery.ShowDialog();
        }

        [RelayCommand]
        private void ExportMeasurementScreenPng()
        {
            try
            {
                // Only screen capture is enabled and no snapshots are passed, so the result should
                // hold just the measurement screen attachment. The first one of that kind is
                // picked.
                var opts = new MineLix.Models.MeasurementPackage.GalbevelMeasurementExportOptions
                {
                    CaptureMeasurementScreen = true
                };
                var att = Services.Imaging.MeasurementScreenshotService.CaptureForExport(
                    System.Windows.Application.Current?.MainWindow,
                    Array.Empty<MineLix.Models.MeasurementSnapshot>(),
                    opts).FirstOrDefault(a => a.Kind == MineLix.Models.MeasurementPackage.GalbevelAttachmentKind.MeasurementScreen);
                // A null or zero-length result is reported as a capture failure rather than saving
                // an empty file.
                if (att == null || att.Data.Length == 0)
                {
                    PushToast(Loc.T("GalbevelMeasure_CaptureFail", "empty"));
                    return;
                }
                SavePngAttachmentToDisk(att, BuildStandalonePngFileName("screen"));
            }
            catch (Exception ex)
            {
                PushToast(Loc.T("GalbevelMeasure_CaptureFail", ShortError(ex)));
            }
        }

        [RelayCommand]
        private void ExportChartsPng()
        {
            try
            {
                // Same flow as the screen export, but limited to the charts-only capture kind.
                var opts = new MineLix.Models.MeasurementPackage.GalbevelMeasurementExportOptions
                {
                    CaptureChartsOnly = true
                };
                var att = Services.Imaging.MeasurementScreenshotService.CaptureForExport(
                    System.Windows.Application.Current?.MainWindow,
                    Array.Empty<MineLix.Models.MeasurementSnapshot>(),
                    opts).FirstOrDefault(a => a.Kind == MineLix.Models.MeasurementPackage.GalbevelAttachmentKind.ChartsOnly);
                if (att == null || att.Data.Length == 0)
                {
                    PushToast(Loc.T("GalbevelMeasure_CaptureFail", "empty"));
                    return;
                }
                SavePngAttachmentToDisk(att, BuildStandalonePngFileName("charts"));
            }
            catch (Exception ex)
            {
                PushToast(Loc.T("GalbevelMeasure_CaptureFail", ShortError(ex)));
            }
        }

        /// <summary>
        /// Called only from inside the callers' try blocks, so a write exception becomes their
        /// failure toast. WriteAllBytes replaces an existing file at the chosen path.
        /// </summary>
        private void SavePngAttachmentToDisk(MineLix.Models.MeasurementPackage.GalbevelAttachmentDto att, string suggestedName)
        {
            var save = new SaveFileDialog
            {
                Filter = "PNG (*.png)|*.png",
                DefaultExt = ".png",
                FileName = suggestedName,
                AddExtension = true
            };
            if (save.ShowDialog() != true)
                return;
            File.WriteAllBytes(save.FileName, att.Data);
            StatusMessage = Loc.T("GalbevelMeasure_PngSaved", Path.GetFileName(save.FileName));
            PushToast(StatusMessage);
        }

        private string BuildStandalonePngFileName(string kind)
        {
            // NoiseTF is used when no offline session is open or the sanitised model is null. The
            // result has the form Galbevel_<model>_<kind>_<local date>.png.
            var model = SanitizeFileToken(_offlineMeasurementSession?.Project.SpeakerModel) ?? "NoiseTF";
            return $"Galbevel_{model}_{kind}_{DateTime.Now:yyyy-MM-dd}.png";
        }

    }
}
