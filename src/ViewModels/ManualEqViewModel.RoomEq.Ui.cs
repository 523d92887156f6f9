/*
 * Keeps the Room EQ controls in step with the saved room-average measurement. It re-raises the
 * Room EQ availability properties and command states. It also adds a warning to the status text
 * when the room average was captured at a different RTA display resolution than the one now
 * selected. Diagnostic lines record whether the target curve matched or was resampled to the
 * room-average grid, and how its level was fitted.
 */
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.RoomEq;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Models.Audio;
using MineLix.Models.RoomEq;

namespace MineLix.ViewModels
{
    /// <summary>Room EQ: room average, target, PEQ suggestion, DSP export.</summary>
    public partial class MainViewModel
    {
        /// <summary>
        /// Re-raises seven availability properties and the CanExecute state of six commands.
        /// VerifyRoomEqCommand is refreshed even though no matching property is raised here.
        /// </summary>
        private void NotifyRoomEqCommandsChanged()
        {
            OnPropertyChanged(nameof(HasRoomEqMeasurement));
            OnPropertyChanged(nameof(RoomAverageReady));
            OnPropertyChanged(nameof(CanSaveRoomAverage));
            OnPropertyChanged(nameof(CanLoadRoomEqTarget));
            OnPropertyChanged(nameof(CanSuggestRoomEqPeq));
            OnPropertyChanged(nameof(CanExportRoomEqDsp));
            OnPropertyChanged(nameof(CanPreviewRoomEq));
            SaveRoomAverageCommand.NotifyCanExecuteChanged();
            LoadRoomEqTargetCommand.NotifyCanExecuteChanged();
            SuggestRoomEqPeqCommand.NotifyCanExecuteChanged();
            ExportRoomEqDspCommand.NotifyCanExecuteChanged();
            PreviewRoomEqCommand.NotifyCanExecuteChanged();
            VerifyRoomEqCommand.NotifyCanExecuteChanged();
        }

        internal void RefreshRoomEqResolutionMismatchWarning()
        {
            // Does nothing without a measurement or when the status text is blank.
            if (_roomEqMeasurement == null)
                return;

            if (string.IsNullOrWhiteSpace(RoomEqStatusMessage))
                return;

            RoomEqStatusMessage = AppendRoomEqResolutionMismatchWarning(RoomEqStatusMessage);
        }

        private string AppendRoomEqResolutionMismatchWarning(string baseMessage)
        {
            var warning = BuildRoomEqResolutionMismatchWarning();
            return warning == null ? baseMessage : $"{baseMessage} {warning}";
        }

        /// <summary>
        /// Returns null when there is no measurement or when the capture and display resolutions
        /// are equal. Otherwise it builds two sentences using the short chart labels of both.
        /// </summary>
        private string? BuildRoomEqResolutionMismatchWarning()
        {
            if (_roomEqMeasurement == null)
                return null;
            if (_roomEqMeasurement.CaptureResolution == SelectedRtaDisplayResolution)
                return null;
            return $"Room Average saved at {RtaDisplayResolutionHelper.ToShortChartLabel(_roomEqMeasurement.CaptureResolution)}. " +
                   $"Current display is {RtaDisplayResolutionHelper.ToShortChartLabel(SelectedRtaDisplayResolution)}.";
        }

        /// <summary>
        /// The grid comparison decides which of the two log lines is written. The resolution label
        /// shown is always the one the room average was captured at.
        /// </summary>
        private void LogRoomEqTargetGrid(RoomEqMeasurement meas, RoomEqTargetCurve target)
        {
            if (RoomEqTargetGridHelper.GridsMatch(target.FrequenciesHz, meas.FrequenciesHz))
            {
                ZenveTecDiag.Log(
                    $"[RoomEQ] targetGrid=MatchedRoomAverageGrid points={meas.PointCount} " +
                    $"resolution={RtaDisplayResolutionHelper.ToLogLabel(meas.CaptureResolution)}");
                return;
            }

            ZenveTecDiag.Log(
                $"[RoomEQ] targetResampledTo=RoomAverageGrid points={meas.PointCount} " +
                $"resolution={RtaDisplayResolutionHelper.ToLogLabel(meas.CaptureResolution)}");
        }

        /// <summary>
        /// Unlike LogRoomEqTargetGrid, this reads plan.TargetGridResampled instead of comparing
        /// grids itself, and its matched-grid line omits the resolution.
        /// </summary>
        private static void LogRoomEqPlanFit(
            RoomEqPlan plan,
            RoomEqMeasurement meas,
            RoomEqPlanOptions options)
        {
            if (plan.TargetGridResampled)
            {
                ZenveTecDiag.Log(
                    $"[RoomEQ] targetResampledTo=RoomAverageGrid points={meas.PointCount} " +
                    $"resolution={RtaDisplayResolutionHelper.ToLogLabel(meas.CaptureResolution)}");
            }
            else
            {
                ZenveTecDiag.Log($"[RoomEQ] targetGrid=MatchedRoomAverageGrid points={meas.PointCount}");
            }

            // The level-fit offset is logged only in ShapeRelative mode; the range printed is the
            // configured correction range rounded to whole Hz.
            if (options.LevelFitMode == RoomEqTargetLevelFitMode.ShapeRelative)
            {
                ZenveTecDiag.Log($"[RoomEQ] targetLevelFit offsetDb={plan.TargetLevelFitOffsetDb:0.##} " +
                    "method=median " +
                    $"range={options.CorrectionRangeMinHz:0}-{options.CorrectionRangeMaxHz:0}Hz");
            }

            // The correction source is logged for every plan, whatever the level-fit mode.
            ZenveTecDiag.Log("[RoomEQ] correctionSource=" + plan.CorrectionSource);
        }

    }
}
