/*
 * Manages the sweep results shown by the main view model. It shows or hides the chart's
 * delay/distance overlay, filling it from the last sweep result or from a persisted delay. It
 * builds the lines of the result summary dashboard and runs pre-flight checks before a measurement
 * and again after the audio device opens. A failed sweep goes through MarkSweepInvalid, which
 * first clears the sweep state fields (result, persisted delay, valid flag) and then calls the
 * overlay, health, phase and summary refreshes, so each of them reads the cleared state. The
 * report builder reads the summary properties that the dashboard refresh set, so its summary text
 * matches the last dashboard refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MineLix.Models;
using MineLix.Services.Reporting;
using MineLix.Services.Ui;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using System.Globalization;
namespace MineLix.ViewModels;
    public partial class MainViewModel
    {
        /// <summary>
        /// Fills the delay overlay when only a stored delay in milliseconds is known and there is
        /// no full sweep result. Polarity, correlation and status then get fixed placeholder text
        /// with warning kinds.
        /// </summary>
        private void ApplyAnalyzerSweepDelayOverlayFromPersistedDelay()
        {
            // The method can be called directly, so it checks the persisted delay again here. A
            // null or non-finite delay clears the overlay and does not build a panel.
            if (_persistedSweepDelayMs is not { } delayMs || !SweepDelayChartOverlayHelper.HasFiniteDelay(delayMs))
            {
                ClearAnalyzerSweepDelayOverlay();
                return;
            }

            // The panel input gets the delay, null in the next slot and
            // MeasuredDelayLockTrust.None. The WASAPI flag is true only for the standard WASAPI
            // setup without an external reference. The last flag is passed as true.
            var panel = DelayDistanceDisplayHelper.BuildPanel(
                new DelayDistanceDisplayHelper.Input(
                    delayMs,
                    null,
                    MeasuredDelayLockTrust.None,
                    IsStandardWasapiMeasurementSetup && !OperatorWasapiUsesExternalRef,
                    DelayDistanceDisplayHelper.AreSeparateWaveEndpoints(SelectedMicDeviceId, SelectedOutputDeviceId),
                    true));
            // The panel is stored and its change is announced before the overlay display is
            // applied. Anything that reads _chartDelayDistancePanel then sees the same panel that
            // the overlay lines came from.
            _chartDelayDistancePanel = panel;
            NotifyChartDelayDistancePanelChanged();
            ApplyAnalyzerSweepDelayOverlayDisplay(
                new SweepDelayChartOverlayHelper.DisplayModel(
                    panel.OverlayMeasuredDelayLine,
                    panel.OverlayDistanceLine,
                    "Polarity Unknown",
                    OperatorStatusKind.Warning,
                    SweepDelayOverlayPolarityAccentKind.Neutral,
                    "Correlation: —",
                    "Delay provisional",
                    OperatorStatusKind.Warning,
                    true,
                    panel.OverlayInsertedDelayLine,
                    panel.OverlayInsertedDistanceLine,
                    DelayDistanceDisplayHelper.FormatWarningBlock(panel.WarningLines)));
        }

        private void RefreshAnalyzerSweepDelayOverlay()
        {
            // Checks run in this order: live RTA, then overlay visibility, then the full result,
            // then the persisted delay, then clear. While the sidebar live RTA monitor runs, the
            // overlay is cleared unless the sweep delay panel is to be kept. When it is kept, a
            // log line is written and the normal visibility check below still applies.
            if (IsSidebarLiveRtaMonitorActive())
            {
                if (!ShouldPreserveSweepDelayPanelDuringLiveRta())
                {
                    ClearAnalyzerSweepDelayOverlay();
                    return;
                }

                DiagnosticLog.Ui(
                    "[SWEEP-DELAY-PANEL] preserve_during_live_rta lastSweepValid=true delayMs="
                    + (_lastSweepMeasurementResult?.TotalMeasuredDelayMs.ToString("0.##", CultureInfo.InvariantCulture) ?? "—"));
            }

            if (!ShouldShowAnalyzerSweepDelayOverlay())
            {
                ClearAnalyzerSweepDelayOverlay();
                return;
            }

            // A full sweep result takes priority over a persisted delay. The persisted delay is
            // used only when no result is held.
            if (_lastSweepMeasurementResult is { } result)
            {
                ApplyAnalyzerSweepDelayOverlayFromResult(result);
                return;
            }

            if (_persistedSweepDelayMs is { } persistedDelay && SweepDelayChartOverlayHelper.HasFiniteDelay(persistedDelay))
            {
                ApplyAnalyzerSweepDelayOverlayFromPersistedDelay();
                return;
            }

            ClearAnalyzerSweepDelayOverlay();
        }

        /// <summary>
        /// Collects the measuring, RTA mode, operator mode, signal type and last-sweep-valid flags
        /// into one VisibilityInput. The helper then decides whether the overlay shows.
        /// </summary>
        private bool ShouldShowAnalyzerSweepDelayOverlay()
        {
            return SweepDelayChartOverlayHelper.ShouldShowOverlay(
                new SweepDelayChartOverlayHelper.VisibilityInput(
                    IsMeasuring,
                    IsStandardRtaMode,
                    IsOperatorMode,
                    SelectedSignalType,
                    LastSweepValid));
        }

        private void RefreshResultSummaryDashboard()
        {
            // A single-sweep summary needs the signal type "Sweep" (compared ignoring case) and
            // must not be in triple-sweep mode. It also needs either a valid last sweep or a
            // non-empty error text, so a failed sweep still shows its summary.
            var wantSweepSummary =
                string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase)
                && !IsGalbevelTripleSweepMode
                && (LastSweepValid || !string.IsNullOrEmpty(LastSweepErrorSummary));

            var wantTripleSummary = IsGalbevelTripleSweepMode && GalbevelLockedTripleCompleted;

            // Success requires a valid last sweep and a visible summary. A hidden summary
            // therefore never reports success.
            ResultSummaryVisible = wantSweepSummary || wantTripleSummary;
            ResultSummaryIsSuccess = LastSweepValid && ResultSummaryVisible;

            // When hidden, every text line is set to empty and the delay-line flag is set to
            // false. No stale text from an earlier sweep can then remain bound in the view.
            if (!ResultSummaryVisible)
            {
                ResultSummaryModeLine = string.Empty;
                ResultSummaryPassLine = string.Empty;
                ResultSummaryIoLine = string.Empty;
                ResultSummaryRefLine = string.Empty;
                ResultSummaryCoherenceLine = string.Empty;
                ResultSummaryDelayLine = string.Empty;
                ResultSummaryHasDelayLine = false;
                ResultSummaryQualityLine = string.Empty;
                return;
            }

            ResultSummaryModeLine = SelectedAnalysisModeItem?.DisplayName ?? "—";
            ResultSummaryIoLine =
                "Input: " + (SelectedMic?.DisplayName ?? "—") + " · Output: " + (SelectedOutput?.DisplayName ?? "—");
            // The index is clamped to 0..2 before it is used on SweepReferenceModeLabels, so that
            // list needs at least three entries. For example, an index of 5 reads label 2 and an
            // index of -1 reads label 0.
            var refIdx = Math.Clamp(SweepReferenceSelectionIndex, 0, 2);
            ResultSummaryRefLine = SweepReferenceModeLabels[refIdx];

            // Triple-sweep mode builds its lines from the locked Galbevel values and returns
            // early, so the single-sweep lines below are never mixed in.
            if (wantTripleSummary)
            {
                ResultSummaryPassLine = LastSweepValid ? "Hoàn tất 3/3 pass · OK" : "Hoàn tất 3/3 pass · lỗi";
                // Each coherence part is added only when it is non-blank or finite, and the parts
                // are joined with " · ". If none qualify, the line shows "—".
                var coherence = new List<string>();
                if (!string.IsNullOrWhiteSpace(GalbevelLockedOverallConfidence))
                {
                    coherence.Add(GalbevelLockedOverallConfidence);
                }

                if (!string.IsNullOrWhiteSpace(GalbevelLockedReliabilityNote))
                {
                    coherence.Add(GalbevelLockedReliabilityNote);
                }

                if (_lastGalbevelInterPassHfMeanAbsDiffDb is { } dHf && double.IsFinite(dHf))
                {
                    // Formats the mean absolute HF difference between passes to two decimals, for
                    // example 0.456 becomes "0.46 dB".
                    coherence.Add($"HF inter-pass |Δ| ≈ {dHf:0.00} dB");
                }

                ResultSummaryCoherenceLine = coherence.Count > 0 ? string.Join(" · ", coherence) : "—";

                // The triple summary collects the overlay's primary text, the persisted delay and
                // the baseline status. ResultSummaryHasDelayLine is true exactly when at least one
                // of these was added.
                var delayParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(AnalyzerSweepDelayOverlayPrimary))
                {
                    delayParts.Add(AnalyzerSweepDelayOverlayPrimary);
                }

                if (_persistedSweepDelayMs is { } pdT && double.IsFinite(pdT))
                {
                    delayParts.Add(FormatSignedTotalMeasuredDelayLine(pdT));
                }

                if (!string.IsNullOrWhiteSpace(DelayBaselineStatusLine))
                {
                    delayParts.Add(DelayBaselineStatusLine);
                }

                ResultSummaryDelayLine = delayParts.Count > 0 ? string.Join(" · ", delayParts) : "—";
                ResultSummaryHasDelayLine = delayParts.Count > 0;
                ResultSummaryQualityLine = MeasurementHealthSummary;
                return;
            }

            // A valid sweep shows the mono sample count. An invalid sweep shows the stored error
            // summary after a fixed prefix.
            ResultSummaryPassLine = LastSweepValid
                ? $"Sweep hợp lệ · {LastSweepSampleCount} mẫu mono"
                : "Không hợp lệ — " + LastSweepErrorSummary;

            // Correlation and HF coherence (8–16 kHz) come only from a held full result, each
            // formatted to two decimals. Without a result the line is "—".
            if (_lastSweepMeasurementResult is { } sRes)
            {
                ResultSummaryCoherenceLine =
                    $"Tương quan ref/mic: {sRes.AlignmentCorrelation:0.00} · coh HF (8–16 kHz) ≈ {sRes.HfMagnitudeCoherenceMean:0.00}";
            }
            else
            {
                ResultSummaryCoherenceLine = "—";
            }

            var delayPartsSingle = new List<string>();
            // Picks the delay source in order. The live result is used when the quality snapshot
            // is not Fail, the sweep is valid and a result exists. Otherwise the persisted delay
            // is used if it is finite and the snapshot is not Fail. A Fail snapshot gives an
            // explicit invalid/untrusted text. A non-Fail snapshot with neither delay adds
            // nothing.
            var delayFromSuccessPanel = _lastMeasurementQualitySnapshot.Kind != LastMeasurementQualityKind.Fail &&
                                        LastSweepValid && _lastSweepMeasurementResult is not null;
            if (delayFromSuccessPanel && _lastSweepMeasurementResult is { } resDelay)
            {
                delayPartsSingle.Add(FormatSignedTotalMeasuredDelayLine(resDelay.TotalMeasuredDelayMs));
            }
            else if (_lastMeasurementQualitySnapshot.Kind != LastMeasurementQualityKind.Fail &&
                     _persistedSweepDelayMs is { } pdS && double.IsFinite(pdS))
            {
                delayPartsSingle.Add(FormatSignedTotalMeasuredDelayLine(pdS));
            }
            else if (_lastMeasurementQualitySnapshot.Kind == LastMeasurementQualityKind.Fail)
            {
                delayPartsSingle.Add("Delay: — (invalid/untrusted)");
            }

            // The baseline status is appended whichever delay branch ran. It alone can make the
            // delay line non-empty.
            if (!string.IsNullOrWhiteSpace(DelayBaselineStatusLine))
            {
                delayPartsSingle.Add(DelayBaselineStatusLine);
            }

            ResultSummaryDelayLine = delayPartsSingle.Count > 0 ? string.Join(" · ", delayPartsSingle) : "—";
            ResultSummaryHasDelayLine = delayPartsSingle.Count > 0;

            ResultSummaryQualityLine = MeasurementHealthSummary;
        }

        /// <summary>
        /// Builds the input for the first pre-flight evaluation from the current UI and meter
        /// state. ASIO setups and standard WASAPI setups fill different fields.
        /// </summary>
        private MeasurementPreFlightSnapshot BuildMeasurementPreFlightSnapshot()
        {
            MapSweepReferenceSelection(out var refPick, out var refChanUi);
            var micChanUi = ResolveActiveMicCaptureChannelIndex(null);
            // The meter is read once into a local, so the finiteness test and the SPL value passed
            // on come from the same object.
            var spl = _splMeter;
            var splAny = double.IsFinite(spl.DisplaySplDb);

            // In the ASIO branch the WASAPI device list counts are 0 and their selection flags are
            // false. Validity comes from the ASIO driver list and the resolved duplex endpoints.
            if (IsSmaartAsioMeasurementSetup)
            {
                var ioAsio = MeasurementPreflightIoKind.AsioPro;
                // Operator endpoint items are resolved before the endpoint check reads
                // SelectedMicDeviceId and SelectedOutputDeviceId.
                EnsureOperatorIoEndpointItemsResolved();
                var driverOk = MeasurementPreflightIoSelectionHelper.IsAsioDriverSelectionValid(
                    AsioDriverNames,
                    SelectedAsioDriverName);
                var epOk = MeasurementPreflightIoSelectionHelper.IsAsioDuplexEndpointsResolved(
                    AsioDriverNames,
                    SelectedMicDeviceId,
                    SelectedOutputDeviceId);
                return new MeasurementPreFlightSnapshot(
                    ioAsio,
                    MicDeviceListCount: 0,
                    OutputDeviceListCount: 0,
                    MicSelectionInList: false,
                    OutputSelectionInList: false,
                    AsioDriverListCount: AsioDriverNames.Count,
                    AsioDriverSelectionValid: driverOk,
                    AsioDuplexEndpointsResolved: epOk,
                    RequestedSampleRateHz: ParseSampleRateHz(SelectedSampleRate),
                    IsSweepSignalType: string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase),
                    refPick == SweepReferenceSourceKind.ExternalInputChannel,
                    RefChannelIndexUi: refChanUi,
                    MicChannelIndexUi: micChanUi,
                    MeterHasFiniteSpl: splAny,
                    UseStrictLevelThresholds: ShouldDriveSplLevelLamps,
                    DisplaySplDb: splAny ? spl.DisplaySplDb : double.NaN,
                    LastBlockRms: spl.LastBlockRms,
                    LastPeakAbsLinear: spl.LastPeakAbsLinear,
                    LiveChannelMetersIndicateReadiness: ComputeLiveInputReadinessForPreflight());
            }

            // In the WASAPI branch a selection counts as valid only if its DeviceId matches an
            // entry in the current device list. A null selection is treated as not in the list.
            var ioNonAsio = MeasurementPreflightIoKind.WasapiStandard;
            return new MeasurementPreFlightSnapshot(
                ioNonAsio,
                MicInputs.Count,
                Outputs.Count,
                MicSelectionInList: SelectedMic != null && MicInputs.Any(m => m.DeviceId == SelectedMic.DeviceId),
                OutputSelectionInList: SelectedOutput != null && Outputs.Any(o => o.DeviceId == SelectedOutput.DeviceId),
                AsioDriverListCount: 0,
                AsioDriverSelectionValid: false,
                AsioDuplexEndpointsResolved: false,
                RequestedSampleRateHz: ParseSampleRateHz(SelectedSampleRate),
                IsSweepSignalType: string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase),
                refPick == SweepReferenceSourceKind.ExternalInputChannel,
                RefChannelIndexUi: refChanUi,
                MicChannelIndexUi: micChanUi,
                MeterHasFiniteSpl: splAny,
                UseStrictLevelThresholds: ShouldDriveSplLevelLamps,
                DisplaySplDb: splAny ? spl.DisplaySplDb : double.NaN,
                LastBlockRms: spl.LastBlockRms,
                LastPeakAbsLinear: spl.LastPeakAbsLinear,
                LiveChannelMetersIndicateReadiness: ComputeLiveInputReadinessForPreflight());
        }

        /// <summary>
        /// Reports input as ready only when the mic live band is Good. With an external reference
        /// channel, the reference band must also be Good. With any other reference kind, only the
        /// mic band is checked.
        /// </summary>
        private bool ComputeLiveInputReadinessForPreflight()
        {
            MapSweepReferenceSelection(out var refPick, out _);
            if (refPick == SweepReferenceSourceKind.ExternalInputChannel
                && RefLiveBand != LiveSignalBand.Good)
            {
                return false;
            }

            return MicLiveBand == LiveSignalBand.Good;
        }

        /// <summary>
        /// Adds a fixed readiness prefix only when REF/MIC readiness was confirmed before measuring
        /// and the message is not blank. The message is trimmed in that case. Otherwise it is
        /// returned unchanged.
        /// </summary>
        private static string FormatAnalysisFailureWithReadinessPrefix(
            string technicalUserMessage,
            bool inputReadinessWasConfirmed)
        {
            if (!inputReadinessWasConfirmed || string.IsNullOrWhiteSpace(technicalUserMessage))
            {
                return technicalUserMessage;
            }

            return
                "Đã nhận REF và MIC ổn trước khi đo, nhưng chưa phân tích được vì: "
                + technicalUserMessage.Trim();
        }

        /// <summary>
        /// passIndex0 is zero-based and is shown one-based out of three. For example, 1 gives "2/3"
        /// in both the failure text and the re-measure hint. The readiness prefix uses the stored
        /// flag from the last measurement.
        /// </summary>
        private string FormatGalbevelPassFailureUserLine(int passIndex0, string technicalReason)
        {
            var reason = FormatAnalysisFailureWithReadinessPrefix(technicalReason, _lastMeasureReadinessRefMicOk);
            return $"Lần {passIndex0 + 1}/3 không hợp lệ — {reason} Bấm Measure để đo lại lần {passIndex0 + 1}.";
        }

        /// <summary>
        /// Runs the gates in order: audio backend validation, then an I/O check already in
        /// progress, then the initial pre-flight, then the beta I/O check gate. The first gate that
        /// fails shows its own error and returns false, so later gates never run.
        /// </summary>
        private bool TryMeasurementPreFlightGate(string contextLabel)
        {
            if (!TryValidateAudioBackendForMeasure(out var audioBackendValidationDetail))
            {
                ShowAudioBackendBlockingError(contextLabel);
                return false;
            }

            // A measurement is refused while the beta I/O check is busy or in its Checking state.
            // The modal error is not written to the audio log.
            if (_isBetaIoCheckBusy || _betaIoCheckState == BetaIoCheckState.Checking)
            {
                ShowUserFacingError(
                    UserFacingErrorAdvisor.BuildCheckIoInProgress(BuildBetaIoCheckGateTechnicalDetail(contextLabel)),
                    modal: true,
                    useAudioLog: false);
                return false;
            }

            // The evaluation result is always logged with the context label, whether or not it
            // blocks.
            var snap = BuildMeasurementPreFlightSnapshot();
            var pf = MeasurementPreFlightEvaluator.EvaluateInitial(snap);
            DiagnosticLog.Measure("preflight_initial [" + contextLabel + "]: " + pf.FormatDiagnosticLine());
            if (pf.HasBlockingIssues)
            {
                var detailPf =
                    $"context={contextLabel} ioKind={snap.IoKind} micCh={snap.MicChannelIndexUi} refCh={snap.RefChannelIndexUi}";
                // Only the first issue that a resolver recognises is shown, and the gate stops
                // there. Both kinds get a dialog; device issues go to the audio log.
                foreach (var issue in pf.BlockingIssues)
                {
                    var dev = AudioIoUserErrorResolver.TryResolvePreFlightIssue(issue.Code, detailPf);
                    if (dev != null)
                    {
                        ShowUserFacingError(dev, modal: true, useAudioLog: true);
                        return false;
                    }

                    var pfBeta = BetaIoCheckUserErrorResolver.TryResolvePreFlightIssue(issue.Code, detailPf);
                    if (pfBeta != null)
                    {
                        ShowUserFacingError(pfBeta, modal: true, useAudioLog: false);
                        return false;
                    }
                }

                // Reached only when neither resolver recognised any blocking issue. A generic
                // error box then shows the evaluator's own summary of all issues.
                MessageBox.Show(
                    Application.Current?.MainWindow,
                    pf.FormatUserSummary(),
                    "Pre-flight — không thể đo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }

            // Warnings do not stop the measurement. They are only written to the measure log.
            if (pf.HasWarnings)
            {
                DiagnosticLog.Measure(
                    "preflight_initial [" + contextLabel + "] warnings (auto-continue): " + pf.FormatUserSummary());
            }

            if (!TryBetaIoCheckMeasureGate(contextLabel, out _))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// IsSweep is passed as true because this runs after the device has opened for a sweep. The
        /// check compares the mapped capture channel count with the selected mic and ref channels.
        /// </summary>
        private bool ApplyPreFlightAfterDeviceOpenForSweep()
        {
            MapSweepReferenceSelection(out var refUi, out var refChanUi);
            var micChanUi = ResolveActiveMicCaptureChannelIndex(null);
            var devicePf = MeasurementPreFlightEvaluator.EvaluateAfterDeviceOpen(
                new MeasurementPreFlightDeviceSnapshot(
                    IsSweep: true,
                    refUi == SweepReferenceSourceKind.ExternalInputChannel,
                    CaptureChannels: _measureCaptureChannels,
                    RefChannelIndex: refChanUi,
                    MicChannelIndex: micChanUi));
            DiagnosticLog.Measure("preflight_device standard: " + devicePf.FormatDiagnosticLine());
            if (devicePf.HasBlockingIssues)
            {
                var detail =
                    $"micCh={micChanUi} refCh={refChanUi} captureCh={_measureCaptureChannels}";
                // After the device opens, only the beta I/O check resolver is tried. The audio I/O
                // resolver that the initial gate uses first is not consulted here.
                foreach (var blk in devicePf.BlockingIssues)
                {
                    var devPf = BetaIoCheckUserErrorResolver.TryResolvePreFlightIssue(blk.Code, detail);
                    if (devPf != null)
                    {
                        ShowUserFacingError(devPf, modal: true, useAudioLog: false);
                        return false;
                    }
                }

                // Fallback when no blocking issue has a resolved message: the evaluator's summary
                // is shown in a modal error box.
                MessageBox.Show(
                    Application.Current?.MainWindow,
                    devicePf.FormatUserSummary(),
                    "Pre-flight — không thể đo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same check as the sweep variant. It also writes the failure into the Galbevel phase summary
        /// and the failure overlay so the triple-pass view shows why it stopped.
        /// </summary>
        private bool ApplyPreFlightAfterDeviceOpenForGalbevel()
        {
            MapSweepReferenceSelection(out var refUi, out var refChanUi);
            var micChanUi = ResolveActiveMicCaptureChannelIndex(null);
            var devicePf = MeasurementPreFlightEvaluator.EvaluateAfterDeviceOpen(
                new MeasurementPreFlightDeviceSnapshot(
                    IsSweep: true,
                    refUi == SweepReferenceSourceKind.ExternalInputChannel,
                    CaptureChannels: _measureCaptureChannels,
                    RefChannelIndex: refChanUi,
                    MicChannelIndex: micChanUi));
            DiagnosticLog.Measure("preflight_device galbevel: " + devicePf.FormatDiagnosticLine());
            if (devicePf.HasBlockingIssues)
            {
                var detail =
                    $"micCh={micChanUi} refCh={refChanUi} captureCh={_measureCaptureChannels}";
                foreach (var blk in devicePf.BlockingIssues)
                {
                    // The resolved Vietnamese message is used for the dialog, the Galbevel phase
                    // summary and the failure overlay.
                    var devPf = BetaIoCheckUserErrorResolver.TryResolvePreFlightIssue(blk.Code, detail);
                    if (devPf != null)
                    {
                        ShowUserFacingError(devPf, modal: true, useAudioLog: false);
                        GalbevelLockedPhaseSummary = devPf.MessageVi;
                        ShowSweepMeasureFailureOverlay(devPf.MessageVi);
                        return false;
                    }
                }

                // When no issue resolves, the phase summary and the overlay take the first
                // blocking issue's own message. The dialog still shows the full evaluator summary.
                GalbevelLockedPhaseSummary = devicePf.BlockingIssues[0].Message;
                ShowSweepMeasureFailureOverlay(GalbevelLockedPhaseSummary);
                MessageBox.Show(
                    Application.Current?.MainWindow,
                    devicePf.FormatUserSummary(),
                    "Pre-flight — không thể đo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        internal GalbevelMeasurementReportDocument BuildMeasurementReportDocument()
        {
            // The reference label is chosen with the same clamp to 0..2 as the dashboard, so the
            // report and the dashboard name the same reference mode.
            var refIdx = Math.Clamp(SweepReferenceSelectionIndex, 0, 2);
            var refLine = SweepReferenceModeLabels[refIdx];
            // The analysis plot is exported as a 920×440 SVG.
            var plotSvg = GalbevelAnalysisPlotSvgExporter.TryExport(AnalysisPlot, 920, 440);
            // The summary uses the dashboard lines when the dashboard is visible. Otherwise it
            // falls back to the last sweep summary when the sweep is valid, or to a fixed
            // no-valid-result text.
            var summary = ResultSummaryVisible
                ? ResultSummaryModeLine + " · " + ResultSummaryPassLine
                : (LastSweepValid ? SweepLastSummary : "Chưa có kết quả đo hợp lệ trong phiên hiện tại.");
            // Each PEQ band becomes one report row, and a null note becomes an empty string.
            var peqRows = PeqBands.Select(b => new GalbevelMeasurementReportPeqRow
            {
                Band = b.Band,
                Type = b.Type,
                FrequencyHz = b.Frequency,
                GainDb = b.Gain,
                Q = b.Q,
                Enabled = b.IsEnabled,
                Note = b.Note ?? string.Empty,
            }).ToList();
            return new GalbevelMeasurementReportDocument
            {
                SessionName = SessionName,
                ProjectOrCustomerNotes = string.IsNullOrWhiteSpace(NoteSetup) ? null : NoteSetup,
                GeneratedAtUtc = DateTimeOffset.Now,
                MeasurementModeDisplay = SelectedAnalysisModeItem?.DisplayName ?? "—",
                SignalType = SelectedSignalType ?? "—",
                InputDevice = SelectedMic?.DisplayName ?? "—",
                OutputDevice = SelectedOutput?.DisplayName ?? "—",
                SampleRateDisplay = SampleRateDisplay,
                SweepReferenceSummary = refLine,
                ResultSummary = summary,
                MeasurementQualityNote = MeasurementHealthSummary,
                AnalysisPlotSvg = plotSvg,
                SuggestedEqBands = peqRows,
            };
        }

        /// <summary>
        /// Records a failed sweep. It resets all sweep result state, shows the failure, refreshes
        /// every dependent display, and then emits a toast error built from the raw message.
        /// </summary>
        private void MarkSweepInvalid(
            string userMessage,
            string? diagnosticDetail = null,
            bool? inputReadinessWasConfirmed = null)
        {
            // An explicit readiness value overrides the flag stored from the last measurement.
            var readinessOk = inputReadinessWasConfirmed ?? _lastMeasureReadinessRefMicOk;
            var mergedUser = FormatAnalysisFailureWithReadinessPrefix(userMessage, readinessOk);
            // These fields are cleared before the refresh calls below. The overlay refresh then
            // finds no result and no persisted delay and clears the overlay, and the dashboard
            // shows the invalid line using LastSweepErrorSummary.
            LastSweepValid = false;
            _freezeMeasuredUntilNextMeasure = false;
            _measuredSeriesSource = MeasuredSeriesSourceKind.None;
            ClearSweepPhaseDisplayCache();
            ClearSweepMagnitudeLock();
            LastSweepErrorSummary = mergedUser;
            LastSweepSampleCount = 0;
            _lastSweepMeasurementResult = null;
            // Điều chỉnh 3: invalid pass không nên xóa 100% khỏi UI nếu vẫn còn snapshot gần nhất theo dạng progressive.
            if (_hasLastSweepCaptureSnapshot)
            {
                ClearSweepAnalysisQualityKeepCaptureSnapshot(mergedUser);
            }
            else
            {
                ClearSweepCaptureQuality();
            }
            // The persisted delay is dropped and the gate goes back to its default, so later
            // overlay or summary refreshes cannot show the failed sweep's delay.
            _persistedSweepDelayMs = null;
            _persistedSweepGateMs = DefaultSweepGateMs;
            SweepLastSummary = "Sweep · không hợp lệ: " + mergedUser;
            _measurementFlowTracker.LastOutcome = MeasurementOutcomeKind.Failed;
            // The technical detail is added to the log only when one was given.
            if (string.IsNullOrEmpty(diagnosticDetail))
            {
                DiagnosticLog.Measure("sweep_invalid user: " + mergedUser);
            }
            else
            {
                DiagnosticLog.Measure($"sweep_invalid user: {mergedUser} | tech: {diagnosticDetail}");
            }

            ShowSweepMeasureFailureOverlay(mergedUser);
            RefreshMeasurementHealth();
            RefreshSweepPhaseDisplay();
            RefreshAnalyzerSweepDelayOverlay();
            SyncMeasurementFlowState();
            RefreshResultSummaryDashboard();
            LogSweepTrustStateAfterFinalize();

            // A capture timeout is recognised by "buffer_timeout" in the detail, ignoring case.
            // The "have=" and "required=" counts are then read from the same text. A missing key
            // leaves its value at 0, because the parser sets 0 before searching.
            var isTimeout = diagnosticDetail?.Contains("buffer_timeout", StringComparison.OrdinalIgnoreCase) ?? false;
            int? timeoutHave = null, timeoutRequired = null;
            if (isTimeout && diagnosticDetail != null)
            {
                TryParseDiagnosticInt(diagnosticDetail, "have=", out int h);
                TryParseDiagnosticInt(diagnosticDetail, "required=", out int r);
                timeoutHave = h;
                timeoutRequired = r;
            }

            // The raw user message is passed here, without the readiness prefix.
            TryEmitSweepUserError(
                BuildSweepUserErrorContext(
                    userMessage,
                    correlation: null,
                    null,
                    timeoutHave,
                    timeoutRequired,
                    isCaptureTimeout: isTimeout),
                toast: true,
                replaceStatusMessage: false);
        }

        /// <summary>
        /// Finds the first occurrence of the key, ignoring case, and takes the run of digits and
        /// '-' right after it. For example, "have=480 required=960" with key "have=" gives 480. A
        /// run such as "4-2" fails int parsing and returns false. Whenever false is returned, value
        /// is 0.
        /// </summary>
        private static bool TryParseDiagnosticInt(string detail, string key, out int value)
        {
            value = 0;
            var idx = detail.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;
            idx += key.Length;
            int j = idx;
            while (j < detail.Length && (char.IsDigit(detail[j]) || detail[j] == '-')) j++;
            if (j > idx && int.TryParse(detail.AsSpan(idx, j - idx), out value))
                return true;
            return false;
        }

        /// <summary>
        /// Checks a normalized dB curve. It needs at least AutoEqLivePreviewMinPointCount points,
        /// and no finite value may fall outside -160..36 dB. At least 90% of the points must be
        /// finite, and fewer than 90% may sit at or below the -118 dB floor. For example, with 100
        /// points and 95 finite, 89 floor hits pass and 90 floor hits fail.
        /// </summary>
        internal static bool IsLegacyNormalizedSweepMagnitudeValid(IReadOnlyList<double> db)
        {
            if (db.Count < AutoEqLivePreviewMinPointCount) return false;
            var finiteCount = 0;
            var floorHits = 0;
            for (var i = 0; i < db.Count; i++)
            {
                var value = db[i];
                // Non-finite points are skipped. They count against the 90% finite rule but are
                // never range-checked.
                if (!double.IsFinite(value)) continue;
                finiteCount++;
                if (value <= -118d)
                    floorHits++;
                if (value < -160d || value > 36d)
                    return false;
            }

            if (finiteCount < db.Count * 0.9) return false;
            if (floorHits >= db.Count * 0.9) return false;
            return floorHits < db.Count * 0.98;
        }

        /// <summary>
        /// Starts finalization with a null argument.
        /// </summary>
        private void TryFinalizeSweepMeasurementAndUpdatePlot()
        {
            BeginTryFinalizeSweepMeasurement(null);
        }
    }
