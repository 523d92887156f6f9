/*
 * Derives a plain-language quality verdict for the last sweep and drives the sweep-related chart
 * state and export commands. RefreshMeasurementQualityAdvisor walks an ordered chain of checks
 * (live RTA, sweep validity, resolved analysis mode, validation passes, stored TF metrics). The
 * first check that matches writes the advisor's bound properties: visibility, metrics line, action
 * text and its brief, warning flag and delay/phase-untrusted flag. TryConfirmLowQualitySuggestEq
 * later reads those same properties to build its Yes/No prompt. A single suppression flag links
 * snapshot capture, snapshot clearing and chart redraws. Export commands share CanExecute
 * conditions built on LastSweepValid, the last result and the imported trace.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services.Export;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.CableTest;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using System.Windows.Threading;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Branches run in a fixed order and each returns on match, so earlier branches take
        /// priority. For example, ExternalTfDsp mode never reaches the electrical, acoustic or
        /// generic label logic. Every branch sets all advisor properties, so no value from a
        /// previous refresh survives.
        /// </summary>
        internal void RefreshMeasurementQualityAdvisor()
        {
            // Live RTA is checked before sweep validity, so a valid stored sweep is still hidden
            // while live monitoring is requested. Delay and phase are marked untrusted here,
            // unlike the no-sweep branch below.
            if (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
            {
                ShowMeasurementQualityAdvisor = false;
                QualityAdvisorMetricsLine = "Live RTA mode — phase/delay not evaluated.";
                QualityAdvisorSuggestedAction = string.Empty;
                QualityAdvisorSuggestedActionBrief = string.Empty;
                QualityAdvisorShowWarning = false;
                QualityAdvisorDelayPhaseUntrusted = true;
                return;
            }

            // With no valid sweep everything is cleared and the untrusted flag is false, so the
            // Suggest EQ prompt adds no delay/phase sentence.
            if (!LastSweepValid || _lastSweepMeasurementResult == null)
            {
                ShowMeasurementQualityAdvisor = false;
                QualityAdvisorMetricsLine = string.Empty;
                QualityAdvisorSuggestedAction = string.Empty;
                QualityAdvisorSuggestedActionBrief = string.Empty;
                QualityAdvisorShowWarning = false;
                QualityAdvisorDelayPhaseUntrusted = false;
                return;
            }

            ShowMeasurementQualityAdvisor = true;
            // These three results are computed once and reused by every branch below.
            SweepTestMeasurementMode finalAnalysisMode = ResolveFinalAnalysisModeForDisplay();
            bool dspPathPassed = IsDspPathValidationPass();
            bool electricalLoopbackPassed = IsElectricalLoopbackValidationPass();

            // In this mode the block always returns. An ExternalTfDsp sweep therefore never falls
            // through to the acoustic or REF/MIC/Corr labels.
            if (finalAnalysisMode == SweepTestMeasurementMode.ExternalTfDsp)
            {
                bool tfTrusted = ExternalTfMeasurementService.IsTfTrusted(
                    _lastExternalTfMetrics,
                    _lastSweepMeasurementResult,
                    _lastSweepCorrelationDiagnostics);
                bool dspPathLabPass = IsDspPathLabPass();

                // A full pass needs both DSP path validation and TF trust. If validation passes
                // but TF is not trusted, control reaches the fully untrusted branch at the end of
                // this block.
                if (dspPathPassed && tfTrusted)
                {
                    QualityAdvisorDelayPhaseUntrusted = false;
                    QualityAdvisorMetricsLine = ModeAwareAdvisorHelper.BuildQualityAdvisorMetricsLineDspPass(
                        _lastExternalTfMetrics,
                        _lastSweepMeasurementResult);
                    QualityAdvisorSuggestedAction = ModeAwareAdvisorHelper.BuildQualityAdvisorActionDspPass(
                        _readinessState.ElectricalLoopback.Status);
                    QualityAdvisorSuggestedActionBrief = TruncateAdvisorBrief(QualityAdvisorSuggestedAction, 220);
                    QualityAdvisorShowWarning = false;
                    return;
                }

                // This is the lab-pass-but-not-full-pass case. Delay/phase is flagged untrusted
                // only when metrics exist, the correlation at forced delay fails the TF delay
                // policy, and the operator has no measured delay lock. Any lock level other than
                // None clears the flag despite low correlation.
                if (dspPathLabPass && !dspPathPassed)
                {
                    var firGate = DspPathValidationHelper.EvaluateFirGate(
                        _lastSweepMeasurementResult,
                        _lastExternalTfMetrics,
                        _lastSweepCorrelationDiagnostics,
                        _operatorMeasuredDelayLockTrust);

                    QualityAdvisorDelayPhaseUntrusted = _lastExternalTfMetrics != null &&
                        !DelayTrustPolicy.IsDelayTrustedForTf(_lastExternalTfMetrics.AlignmentCorrelationAtForcedDelay) &&
                        _operatorMeasuredDelayLockTrust == MeasuredDelayLockTrust.None;

                    QualityAdvisorMetricsLine = ModeAwareAdvisorHelper.BuildQualityAdvisorMetricsLineDspWarning(
                        _lastExternalTfMetrics,
                        _lastSweepMeasurementResult);
                    // The LabPass tier gets a status message that includes the measured polarity
                    // kind, with Unknown when no polarity report exists. Any other tier gets the
                    // generic DSP warning action.
                    QualityAdvisorSuggestedAction = firGate.Tier == MeasurementFirGateTier.LabPass
                        ? MeasurementFirGateEvaluator.BuildLabPassStatusMessage(
                            firGate,
                            _lastMeasuredPolarityReport?.Kind ?? MeasuredPolarityKind.Unknown)
                        : ModeAwareAdvisorHelper.BuildQualityAdvisorActionDspWarning(_lastExternalTfMetrics);
                    QualityAdvisorSuggestedActionBrief = TruncateAdvisorBrief(QualityAdvisorSuggestedAction, 220);
                    QualityAdvisorShowWarning = true;
                    return;
                }

                // Reached when neither the full pass nor the lab-pass-only condition holds.
                // Delay/phase is always untrusted and the warning is shown.
                QualityAdvisorDelayPhaseUntrusted = true;
                QualityAdvisorMetricsLine = ModeAwareAdvisorHelper.BuildQualityAdvisorMetricsLineDspWarning(
                    _lastExternalTfMetrics,
                    _lastSweepMeasurementResult);
                QualityAdvisorSuggestedAction = ModeAwareAdvisorHelper.BuildQualityAdvisorActionDspWarning(
                    _lastExternalTfMetrics);
                QualityAdvisorSuggestedActionBrief = TruncateAdvisorBrief(QualityAdvisorSuggestedAction, 220);
                QualityAdvisorShowWarning = true;
                return;
            }

            // Electrical loopback mode without a validation pass does not stop here. It falls
            // through to the acoustic and generic checks below.
            if (finalAnalysisMode == SweepTestMeasurementMode.ElectricalLoopback && electricalLoopbackPassed)
            {
                QualityAdvisorDelayPhaseUntrusted = false;
                QualityAdvisorMetricsLine = ModeAwareAdvisorHelper.BuildQualityAdvisorMetricsLineElectricalPass();
                QualityAdvisorSuggestedAction = ModeAwareAdvisorHelper.BuildQualityAdvisorActionElectricalPass();
                QualityAdvisorSuggestedActionBrief = TruncateAdvisorBrief(QualityAdvisorSuggestedAction, 220);
                QualityAdvisorShowWarning = false;
                return;
            }

            // The acoustic TF branch applies only when metrics exist and the quality gate is not
            // Failed. A Failed gate or missing metrics falls through to the untrusted-acoustic or
            // generic logic.
            if (_lastSweepUsedAcousticTfPath)
            {
                var sm = _lastSweepMeasurementResult;
                if (sm != null)
                {
                    var acMetrics = _lastExternalTfMetrics;
                    if (acMetrics != null)
                    {
                        var quality = AcousticResponseQualityGateHelper.Evaluate(
                            sm,
                            acMetrics,
                            _lastSweepCorrelationDiagnostics);
                        if (quality.Kind != AcousticResponseQualityGateHelper.QualityKind.Failed)
                        {
                            bool delayWarn = ExternalTfMeasurementService.IsDelayTrustWarning(acMetrics, sm);
                            QualityAdvisorDelayPhaseUntrusted = delayWarn;
                            QualityAdvisorMetricsLine = ModeAwareAdvisorHelper.BuildAcousticTfValidMetricsLine(acMetrics);
                            QualityAdvisorSuggestedAction = ModeAwareAdvisorHelper.BuildAcousticTfValidAdvisorAction(
                                acMetrics,
                                _lastAcousticMeasurementUntrusted,
                                _lastAcousticUntrustedReason,
                                delayWarn,
                                _lastAcousticTfResponseQualityWarning);
                            QualityAdvisorSuggestedActionBrief = TruncateAdvisorBrief(QualityAdvisorSuggestedAction, 220);
                            // The warning shows if any one of three conditions holds: the
                            // measurement is untrusted, the gate returned Warning, or a
                            // response-quality warning was stored. Delay trust affects only the
                            // untrusted flag.
                            QualityAdvisorShowWarning = _lastAcousticMeasurementUntrusted
                                || quality.Kind == AcousticResponseQualityGateHelper.QualityKind.Warning
                                || _lastAcousticTfResponseQualityWarning;
                            return;
                        }
                    }
                }
            }

            // Only NormalRoomMic and SmartAuto report an untrusted acoustic result here. In
            // ElectricalLoopback mode the same flag is ignored and the generic labels are used.
            if (_lastAcousticMeasurementUntrusted
                && (finalAnalysisMode == SweepTestMeasurementMode.NormalRoomMic
                    || finalAnalysisMode == SweepTestMeasurementMode.SmartAuto))
            {
                QualityAdvisorDelayPhaseUntrusted = true;
                QualityAdvisorMetricsLine = "Acoustic measurement: UNTRUSTED";
                QualityAdvisorSuggestedAction = ModeAwareAdvisorHelper.BuildAcousticUntrustedAdvisor(
                    _lastAcousticUntrustedReason);
                QualityAdvisorSuggestedActionBrief = TruncateAdvisorBrief(QualityAdvisorSuggestedAction, 220);
                QualityAdvisorShowWarning = true;
                return;
            }

            // On the external TF path, missing metrics count as untrusted. Otherwise raw capture
            // correlation is compared with AdvisorCorrGoodThreshold, the same threshold that
            // yields the "Good" Corr label. So on that path Delay reads Trusted exactly when Corr
            // reads Good.
            bool tfDelayUntrusted = _lastSweepUsedExternalTfPath
                ? (_lastExternalTfMetrics == null
                   || !DelayTrustPolicy.IsDelayTrustedForTf(
                       _lastExternalTfMetrics.AlignmentCorrelationAtForcedDelay))
                : _lastSweepCaptureCorrelation < AdvisorCorrGoodThreshold;

            QualityAdvisorDelayPhaseUntrusted = tfDelayUntrusted;

            string refLabel = ClassifyAdvisorRefLabel();
            string micLabel = ClassifyAdvisorMicLabel(_lastSweepCaptureMicBand);
            string corrLabel = ClassifyAdvisorCorrLabel(_lastSweepCaptureCorrelation);
            string delayLabel = QualityAdvisorDelayPhaseUntrusted ? "Not trusted" : "Trusted";

            // Example output: "REF OK · MIC LOW · Corr Good · Delay Trusted".
            QualityAdvisorMetricsLine =
                $"REF {refLabel} · MIC {micLabel} · Corr {corrLabel} · Delay {delayLabel}";

            string suggestedAction = BuildQualityAdvisorSuggestedAction(refLabel, micLabel, corrLabel);
            QualityAdvisorSuggestedAction = suggestedAction;
            QualityAdvisorSuggestedActionBrief = TruncateAdvisorBrief(suggestedAction, 220);
            // The REF label never affects the warning. Corr Good with MIC "OK" or "—" shows no
            // warning. Corr Good with MIC "LOW" shows one, as does any Corr other than Good.
            QualityAdvisorShowWarning = !(corrLabel == "Good" && micLabel is not "LOW" and not "MISS" and not "CLIP");
        }

        /// <summary>
        /// Returns the trimmed text capped at maxLen characters. Longer text keeps maxLen − 1
        /// characters, drops trailing whitespace from them and appends an ellipsis. Example: 300
        /// characters with maxLen 220 gives at most 219 characters plus "…", 220 in total. Null or
        /// whitespace input yields an empty string.
        /// </summary>
        private static string TruncateAdvisorBrief(string text, int maxLen)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;
            var t = text.Trim();
            if (t.Length <= maxLen)
                return t;
            return t[..(maxLen - 1)].TrimEnd() + "…";
        }

        /// <summary>
        /// Returns true without asking when ShouldConfirmLowQualitySuggestEq is false. Otherwise
        /// the message is built from the current advisor properties, so a refresh should come first
        /// or the prompt shows stale text. Only a Yes answer returns true.
        /// </summary>
        internal bool TryConfirmLowQualitySuggestEq()
        {
            if (!ShouldConfirmLowQualitySuggestEq)
                return true;

            var sb = new StringBuilder();
            sb.AppendLine("Kết quả đo chưa đủ tin cậy. Vẫn muốn Suggest EQ?");
            sb.AppendLine();
            sb.AppendLine(QualityAdvisorMetricsLine);
            if (!string.IsNullOrWhiteSpace(QualityAdvisorSuggestedAction))
            {
                sb.AppendLine();
                sb.AppendLine(QualityAdvisorSuggestedAction);
            }

            // This sentence is added only when delay/phase is flagged untrusted, which is why the
            // no-sweep branch leaves that flag false.
            if (QualityAdvisorDelayPhaseUntrusted)
            {
                sb.AppendLine();
                sb.AppendLine("Delay/phase/coherence chưa tin cậy — gợi ý EQ có thể không khớp thực tế.");
            }

            // The main window is the owner when an Application exists; otherwise the owner is
            // null.
            return MessageBox.Show(
                Application.Current?.MainWindow,
                sb.ToString().TrimEnd(),
                "Suggest EQ — chất lượng đo",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Checks run in priority order. The internal generator is always INT regardless of level.
        /// A non-finite RMS dBFS, such as the NaN from LinearToDbfs for zero input, gives MISS.
        /// Then come the two clip tests, then HOT above −6 dBFS, then OK, then LOW.
        /// </summary>
        private string ClassifyAdvisorRefLabel()
        {
            if (SweepReferenceSelectionIndex == (int)SweepReferenceAudioSource.InternalGenerator)
                return "INT";

            if (!double.IsFinite(_lastSweepCaptureRefDbfs))
                return "MISS";

            if (_lastSweepCorrelationDiagnostics?.Success == true
                && MeasurementLevelTrustHelper.IsClip(_lastSweepCorrelationDiagnostics.RefPeakDbfs))
                return "CLIP";

            if (_lastSweepCaptureRefBand == LiveSignalBand.Clip)
                return "CLIP";

            // HOT prefers the correlation peak over RMS whenever diagnostics exist, even if
            // Success is false. Example: RMS −12 dBFS with a diagnostic peak of −4 dBFS gives HOT,
            // not OK.
            double refPeakForHot = _lastSweepCorrelationDiagnostics?.RefPeakDbfs
                ?? _lastSweepCaptureRefDbfs;
            if (double.IsFinite(refPeakForHot) && refPeakForHot > -6.0)
                return "HOT";

            // The OK band tests RMS, not peak. Example: RMS −20 dBFS with a −10 dBFS peak gives OK
            // if −20 is at or above AdvisorRefOkDbfsMin, and LOW otherwise.
            if (_lastSweepCaptureRefDbfs >= AdvisorRefOkDbfsMin && _lastSweepCaptureRefDbfs <= -6.0)
                return "OK";

            return "LOW";
        }

        /// <summary>
        /// Good and High both map to OK. Any unlisted band gives "—", which produces no hint in
        /// BuildQualityAdvisorSuggestedAction and no warning on its own.
        /// </summary>
        private static string ClassifyAdvisorMicLabel(LiveSignalBand band) =>
            band switch
            {
                LiveSignalBand.Clip => "CLIP",
                LiveSignalBand.NoSignal => "MISS",
                LiveSignalBand.Low => "LOW",
                LiveSignalBand.Good or LiveSignalBand.High => "OK",
                _ => "—"
            };

        /// <summary>
        /// Two thresholds split the value into Good, Low and Bad. A NaN correlation fails both
        /// comparisons and is labelled Bad.
        /// </summary>
        private static string ClassifyAdvisorCorrLabel(double correlation)
        {
            if (correlation >= AdvisorCorrGoodThreshold)
                return "Good";
            if (correlation >= AdvisorCorrLowThreshold)
                return "Low";
            return "Bad";
        }

        /// <summary>
        /// Collects hint sentences in a fixed order and joins them with spaces. With Input1 or
        /// Input2 as reference, the external-REF hint is always added, so the "magnitude OK"
        /// fallback appears only for the internal generator. That fallback's wording reads
        /// QualityAdvisorDelayPhaseUntrusted, which the caller sets before calling.
        /// </summary>
        private string BuildQualityAdvisorSuggestedAction(string refLabel, string micLabel, string corrLabel)
        {
            var parts = new List<string>();

            if (SweepReferenceSelectionIndex is (int)SweepReferenceAudioSource.Input1 or (int)SweepReferenceAudioSource.Input2)
                parts.Add("External REF cần loopback Output → Input 1. Mic nên ở Input 2.");

            // Low and Bad correlation produce the same two sentences. The second says low
            // correlation means only that delay, phase and coherence are untrusted, not that REF
            // is lost.
            if (corrLabel is "Low" or "Bad")
            {
                parts.Add("Correlation thấp: tăng gain mic nhẹ, kiểm dây loopback Input 1, giảm tiếng ồn phòng, hoặc test nhanh bằng Internal sweep.");
                parts.Add("Corr thấp không có nghĩa REF mất — chỉ delay/phase/coherence chưa tin cậy.");
            }

            // MISS uses the same advice as LOW.
            if (micLabel is "LOW" or "MISS")
                parts.Add("MIC LOW: tăng gain mic hoặc đưa mic gần loa hơn. Tránh clipping.");

            if (micLabel == "CLIP")
                parts.Add("MIC CLIP: giảm gain mic rồi đo lại.");

            // The REF LOW hint applies only to external inputs. With the internal generator the
            // label is INT, so this never matches.
            if (refLabel == "LOW"
                && SweepReferenceSelectionIndex is (int)SweepReferenceAudioSource.Input1 or (int)SweepReferenceAudioSource.Input2)
                parts.Add("REF LOW: kiểm tra loopback Output → Input 1 và mức gain input.");

            if (parts.Count == 0)
                return QualityAdvisorDelayPhaseUntrusted
                    ? "Magnitude chart OK — delay/phase/Suggest EQ chỉ tin khi Corr Good."
                    : "Magnitude chart OK — có thể xem delay và thử Suggest EQ.";

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Stores both RMS levels in dBFS. Non-positive or non-finite values become NaN, which
        /// ClassifyAdvisorRefLabel reports as MISS.
        /// </summary>
        private void CaptureAdvisorDbfsFromResult(SweepMeasurementResult result)
        {
            _lastSweepCaptureRefDbfs = LinearToDbfs(result.RefRmsLinear);
            _lastSweepCaptureMicDbfs = LinearToDbfs(result.MicRmsLinear);
        }

        /// <summary>
        /// Example: 0.5 gives 20·log10(0.5) ≈ −6.02 dBFS, and 1.0 gives 0 dBFS. Zero, negative and
        /// non-finite input return NaN instead of −∞ or a thrown error.
        /// </summary>
        private static double LinearToDbfs(double linear)
        {
            if (linear <= 0.0 || !double.IsFinite(linear))
                return double.NaN;
            return 20.0 * Math.Log10(linear);
        }

        /// <summary>
        /// Clearing the flag lets the next measurement draw its main series normally instead of
        /// being re-hidden.
        /// </summary>
        internal void PrepareSweepLiveChartForNewMeasure()
        {
            _sweepLiveChartSuppressedAfterSnapshot = false;
        }

        /// <summary>
        /// Does nothing without a valid sweep. Otherwise the main series are hidden and the flag
        /// set, then snapshot overlays are reapplied, leaving only snapshots on the chart.
        /// </summary>
        internal void FinalizeSweepSnapshotCapture()
        {
            if (!LastSweepValid)
                return;

            SuppressSweepLiveChartForSnapshotCompare();
            _sweepLiveChartSuppressedAfterSnapshot = true;
            ReapplyAllMeasurementSnapshotOverlays();
            ZenveTecDiag.Log("[Snapshot] sweep live chart hidden snapshots_only=true");
        }

        /// <summary>
        /// Restores at most once per suppression. The flag is cleared before the validity check, so
        /// an invalid sweep or missing plot still ends unsuppressed, just without a redraw.
        /// </summary>
        internal void TryRestoreSweepLiveChartAfterSnapshotsCleared()
        {
            if (!_sweepLiveChartSuppressedAfterSnapshot)
                return;

            _sweepLiveChartSuppressedAfterSnapshot = false;
            if (!LastSweepValid || AnalysisPlot == null)
                return;

            // Magnitude is applied with a light redraw; the coherence step redraws fully at the end.
            ApplySweepMagnitudeSeriesToChart(adjustDbAxis: false, useLightInvalidation: true);
            RefreshSweepPhaseDisplay();
            ApplySweepCoherenceOverlayVisibility(useLightInvalidation: false);
            ZenveTecDiag.Log("[Snapshot] sweep live chart restored snapshots_cleared=true");
        }

        private void SuppressSweepLiveChartForSnapshotCompare()
        {
            CableTestChartDisplayHelper.SuppressMainMeasurementSeries(AnalysisPlot, AnalysisPhasePlot);
        }

        /// <summary>
        /// Re-hides the main series only while the suppression flag is set; otherwise it does
        /// nothing.
        /// </summary>
        private void ApplySweepLiveChartSuppressionIfNeeded()
        {
            if (!_sweepLiveChartSuppressedAfterSnapshot)
                return;
            SuppressSweepLiveChartForSnapshotCompare();
        }

        // --- ExternalTF / Cable-TF mode ---
        internal SweepTestMeasurementMode SelectedSweepTestMeasurementMode =>
            SelectedSweepTestMeasurementModeItem?.Mode ?? SweepTestMeasurementMode.SmartAuto;

        internal ExternalTfAnalysisMetrics? LastExternalTfMetrics => _lastExternalTfMetrics;

        internal bool LastSweepUsedExternalTfPath => _lastSweepUsedExternalTfPath;

        internal bool LastSweepUsedAcousticTfPath => _lastSweepUsedAcousticTfPath;

        /// <summary>
        /// Runs once; a populated list returns early. The four modes are added in a fixed order,
        /// and index 0 (SmartAuto) is selected, matching the SmartAuto default used when no item is
        /// selected.
        /// </summary>
        private void InitializeSweepTestMeasurementModeOptions()
        {
            if (SweepTestMeasurementModeOptions.Count > 0)
                return;

            SweepTestMeasurementModeOptions.Add(new SweepTestMeasurementModeUiItem(
                SweepTestMeasurementMode.SmartAuto,
                "Smart Auto"));
            SweepTestMeasurementModeOptions.Add(new SweepTestMeasurementModeUiItem(
                SweepTestMeasurementMode.ElectricalLoopback,
                "Electrical Loopback Check"));
            SweepTestMeasurementModeOptions.Add(new SweepTestMeasurementModeUiItem(
                SweepTestMeasurementMode.ExternalTfDsp,
                "DSP / External TF Check"));
            SweepTestMeasurementModeOptions.Add(new SweepTestMeasurementModeUiItem(
                SweepTestMeasurementMode.NormalRoomMic,
                "Acoustic Mic Measurement"));

            SelectedSweepTestMeasurementModeItem = SweepTestMeasurementModeOptions[0];
            UpdateSweepTestMeasurementModeHint();
        }

        private void UpdateSweepTestMeasurementModeHint()
        {
            // Any mode not named here, including NormalRoomMic, gets the acoustic/room-mic hint.
            SweepTestMeasurementModeHint = SelectedSweepTestMeasurementMode switch
            {
                SweepTestMeasurementMode.SmartAuto =>
                    "Bấm Measure — tự phân loại loopback / DSP / acoustic từ REF/MIC vs sweep. Không cần chọn validation riêng.",
                SweepTestMeasurementMode.ElectricalLoopback =>
                    "OUT→IN1+IN2 cùng sweep. Measure chạy loopback check — corr cao, delay ~0 ms.",
                SweepTestMeasurementMode.ExternalTfDsp =>
                    "OUT1→DSP→IN2, REF→IN1. Measure chạy DSP path validation — pass theo TF/IR, không theo raw ref↔mic corr.",
                _ =>
                    "Đo phòng/mic — delay finder corr là tiêu chí pass/fail chính. Readiness phải pass để trusted."
            };
            // Title and subtitle are raised by name, which lets the UI re-read them after a mode
            // change.
            OnPropertyChanged(nameof(OperatorMeasurementModeTitle));
            OnPropertyChanged(nameof(OperatorMeasurementModeSubtitle));
            RefreshOperatorModeUi();
        }

        /// <summary>
        /// The acoustic flag is cleared together with the external flag, so the acoustic TF path is
        /// never left flagged without the external path.
        /// </summary>
        private void ClearExternalTfMeasurementState()
        {
            _lastExternalTfMetrics = null;
            _lastSweepUsedExternalTfPath = false;
            _lastSweepUsedAcousticTfPath = false;
        }

        /// <summary>
        /// Only external-TF sweeps change the label. Acoustic TF sweeps, which also set the
        /// external flag, get the acoustic label and skip the delay-warning text.
        /// </summary>
        private void ApplyExternalTfChartTrustLabel(SweepMeasurementResult result)
        {
            if (!_lastSweepUsedExternalTfPath)
                return;

            if (_lastSweepUsedAcousticTfPath)
            {
                ChartTrustLabel = AcousticTfReportHelper.FormatAcousticChartTrustLabel(
                    _lastExternalTfMetrics,
                    result,
                    _lastAcousticMeasurementUntrusted);
                return;
            }

            bool delayWarn = ExternalTfMeasurementService.IsDelayTrustWarning(_lastExternalTfMetrics, result);
            ChartTrustLabel = delayWarn
                ? "External TF · Delay warning"
                : "External TF · Trusted";
        }

        // --- /ExternalTF ---

        internal void ApplyAcousticTfDisplayPreferencesOnUi()
        {
            // The toolbar cache is invalidated before the refresh is queued, with the refresh
            // tagged as a smoothing change.
            ApplyAcousticTfDisplayPreferencesSilent();
            InvalidatePhaseDisplayToolbarRefreshCache();
            QueuePhaseDisplayToolbarRefresh("AcousticTfPrefs", PhaseDisplayToolbarRefreshKind.SmoothingChanged);
        }
        public bool HasImportedSweepTrace => _importedSweepTrace != null;

        /// <summary>
        /// Shared CanExecute for the sweep export commands.
        /// </summary>
        private bool CanExportSweepTrace() => LastSweepValid && _lastSweepMeasurementResult != null;

        private bool CanClearImportedSweepTrace() => _importedSweepTrace != null;

        /// <summary>
        /// Each command below re-queries its CanExecute, which depends on LastSweepValid, the last
        /// sweep result or the imported trace.
        /// </summary>
        private void NotifySweepTraceExportCommandsCanExecuteChanged()
        {
            ExportSweepForSmaartV9SafeCommand.NotifyCanExecuteChanged();
            ExportSweepForSmaartCommand.NotifyCanExecuteChanged();
            ExportSweepForSmaartCleanCommand.NotifyCanExecuteChanged();
            ExportSweepForSmaartFullResolutionCommand.NotifyCanExecuteChanged();
            ExportSweepCsvTraceCommand.NotifyCanExecuteChanged();
            ExportSweepFrdCommand.NotifyCanExecuteChanged();
            ExportGalbevelTraceJsonCommand.NotifyCanExecuteChanged();
            OperatorExportSweepPrimaryCommand.NotifyCanExecuteChanged();
            ClearImportedSweepTraceCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Resolution order: a resolved TF source opens the TF export chooser, or reports an error
        /// if the snapshot is null. An unresolved source with an error blocks export in noise-TF
        /// mode, with a valid sweep, or with a selected snapshot. In every other case it falls back
        /// to the measurement-file export.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanOperatorExportSweepPrimary))]
        private async Task OperatorExportSweepPrimaryAsync()
        {
            if (TryResolveCurrentTransferFunctionExportSource(
                    out TransferFunctionExportSnapshot? tfSnapshot,
                    out string? tfResolveError))
            {
                if (tfSnapshot == null)
                {
                    StatusMessage = tfResolveError ?? "Chưa có dữ liệu Transfer Function để xuất.";
                    PushToast(StatusMessage);
                    return;
                }

                await ShowTransferFunctionExportChooserAsync(tfSnapshot).ConfigureAwait(true);
                return;
            }

            if (!string.IsNullOrWhiteSpace(tfResolveError)
                && (IsNoiseTfOperatorMode() || LastSweepValid || SelectedMeasurementSnapshot != null))
            {
                StatusMessage = tfResolveError;
                PushToast(StatusMessage);
                DiagnosticLog.Export("[TF] export blocked detail=" + tfResolveError);
                return;
            }

            await ExportGalbevelMeasurementFileAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// True whenever a TF source resolves, even one whose snapshot is null and would be
        /// rejected on export.
        /// </summary>
        internal bool ShouldOfferNoiseTfExportChooser() =>
            TryResolveCurrentTransferFunctionExportSource(out _, out _);

        internal bool HasExportableNoiseTfFrozenResult() => _noiseTfLastRenderedDisplayFrame != null;

        internal void NotifyNoValidSweepForExport() =>
            EmitNoMeasurementToExport("SweepTrace", LastSweepValid);

        /// <summary>
        /// Always returns false, after emitting the disabled notice and logging the context.
        /// </summary>
        internal bool TryGuardBetaPeqExport(string context)
        {
            EmitBetaPeqExportDisabled(context);
            DiagnosticLog.Export($"[Beta] PEQ export blocked context={context}");
            return false;
        }

        [RelayCommand(CanExecute = nameof(CanExportSweepTrace))]
        private async Task ExportSweepForSmaartV9SafeAsync()
        {
            await ExportSweepV9SafeTraceAsync().ConfigureAwait(true);
        }

        [RelayCommand(CanExecute = nameof(CanExportSweepTrace))]
        private async Task ExportSweepForSmaartAsync()
        {
            // Builder, file filter, extension, name suffix and log tag are passed to the shared
            // helper. The ASCII builder uses the metadata, while the clean variant below ignores
            // it and passes true as the last argument.
            await ExportSweepTraceAsync(
                "Smaart ASCII (*.txt;*.asc)|*.txt;*.asc|Tất cả (*.*)|*.*",
                ".txt",
                "_sweep_smaart.txt",
                (payload, meta) => SweepTraceExportService.BuildSmaartAscii(payload, meta),
                "smaart_ascii_export",
                false).ConfigureAwait(true);
        }

        [RelayCommand(CanExecute = nameof(CanExportSweepTrace))]
        private async Task ExportSweepForSmaartCleanAsync()
        {
            await ExportSweepTraceAsync(
                "Smaart Clean ASCII (*.txt;*.asc)|*.txt;*.asc|Tất cả (*.*)|*.*",
                ".txt",
                "_sweep_smaart_clean.txt",
                (payload, _) => SweepTraceExportService.BuildSmaartCleanAscii(payload),
                "smaart_clean_ascii_export",
                true).ConfigureAwait(true);
        }

        [RelayCommand(CanExecute = nameof(CanExportSweepTrace))]
        private async Task ExportSweepForSmaartFullResolutionAsync()
        {
            // Repeats the CanExecute condition so a direct call reports a status and toast instead
            // of continuing with no data.
            if (_lastSweepMeasurementResult == null || !LastSweepValid)
            {
                StatusMessage = "Chưa có kết quả Sweep TF để xuất Full Resolution.";
                PushToast(StatusMessage);
                return;
            }

            string traceName = SmaartTransferFunctionExportFileHelper.ResolveTraceName(
                SessionName,
                TransferFunctionSourceKind.Sweep);

            // Builds a full-resolution snapshot with raw phase and delay metadata. A failed build,
            // or success with a null snapshot, aborts with the builder's error or a default
            // message.
            if (!SweepFullResolutionTransferFunctionExportBuilder.TryCreate(
                    _lastSweepMeasurementResult,
                    traceName,
                    "Kết quả hiện tại — Sweep TF Full Resolution",
                    null,
                    out TransferFunctionExportSnapshot? snapshot,
                    out string buildError,
                    SmaartFullResolutionPhaseMode.RawPhaseWithDelayMetadata)
                || snapshot == null)
            {
                StatusMessage = buildError ?? "Không tạo được snapshot Full Resolution.";
                PushToast(StatusMessage);
                return;
            }

            // The default name is the snapshot prefix plus "_FullRes_" and a local timestamp, and
            // the dialog prompts before overwriting.
            var dlg = new SaveFileDialog
            {
                Filter = "Smaart Full Resolution TF (*.txt)|*.txt|Tab-Separated Values (*.tsv)|*.tsv|Tất cả (*.*)|*.*",
                DefaultExt = ".txt",
                FileName = $"{snapshot.DefaultFileNamePrefix}_FullRes_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                InitialDirectory = SmaartTransferFunctionExportFileHelper.DefaultExportDirectory,
                AddExtension = true,
                OverwritePrompt = true
            };

            if (dlg.ShowDialog() != true)
                return;

            // The in-progress flag is reset in finally, so it clears even if the exporter throws.
            IsNoiseTfSmaartExportInProgress = true;
            StatusMessage = "Đang xuất Smaart Full Resolution TF…";
            SmaartExportResult result;
            try
            {
                result = await SmaartAsciiTransferFunctionExporter.ExportAsync(
                    snapshot,
                    dlg.FileName,
                    CancellationToken.None,
                    SmaartExportResolution.FullResolution).ConfigureAwait(true);
            }
            finally
            {
                IsNoiseTfSmaartExportInProgress = false;
            }

            if (!result.Success)
            {
                StatusMessage = result.ErrorMessage ?? "Xuất Full Resolution thất bại.";
                PushToast(StatusMessage);
                return;
            }

            // Prefers the exporter's reported path and falls back to the dialog path for the
            // displayed name.
            string name = Path.GetFileName(result.OutputPath ?? dlg.FileName);
            StatusMessage = $"Đã xuất Smaart Full Resolution: {name} ({result.ExportedRowCount} bins)";
            PushToast(
                $"Smaart Full Resolution\n{result.ExportedRowCount} bins · raw phase · delay={snapshot.EffectiveDelayMs:0.###} ms");

            DiagnosticLog.TraceExport(
                $"tf_smaart_full_resolution path={result.OutputPath} bins={result.ExportedRowCount} " +
                $"id={snapshot.FullResolutionAudit?.SourceComplexSnapshotId:N}");
        }
    }
}
