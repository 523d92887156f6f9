/*
 * Maps Pink RTA capture modes to UI and log labels, parses persisted strings back into modes, and
 * supplies each mode's timing: playback file length, target capture window, minimum ready time and
 * measure wall cap. Unrecognised values fall back to Quick in the label and timing switches and in
 * parsing, while Infinite is the default for both Room EQ and Measure and the only mode the
 * Measure bar keeps. For example, RoomAverage20s plays 20 s, targets 20 s, is ready after 15 s
 * and, with the default 0.55 s tail margin, has a 20.55 s wall cap. Infinite plays a 6 s file but
 * has an infinite target and wall cap.
 */
using System;
using MineLix.Models;

namespace MineLix.Services.Audio
{
    /// <summary>UI labels, persistence helpers and capture timing for Pink RTA / Measure.</summary>
    public static class PinkRtaCaptureModeHelper
    {
        /// <summary>
        /// Quick's playback length and target window; the two room-average constants likewise serve
        /// as both playback length and target window for their modes.
        /// </summary>
        public const double QuickPlaybackSeconds = 2.5;
        public const double RoomAverage10Seconds = 10.0;
        public const double RoomAverage20Seconds = 20.0;

        /// <summary>
        /// The 10 s and 20 s labels are matched by TryParse as aliases, while "Quick" and
        /// "Infinite" parse back through the enum names themselves.
        /// </summary>
        public const string QuickUiLabel = "Quick";
        public const string Room10UiLabel = "10 s";
        public const string Room20UiLabel = "20 s";
        public const string InfiniteUiLabel = "Infinite";

        /// <summary>Room EQ default when user never changed Pink RTA mode.</summary>
        public static PinkRtaCaptureMode DefaultRoomEqCaptureMode => PinkRtaCaptureMode.Infinite;

        /// <summary>Measure page default.</summary>
        public static PinkRtaCaptureMode DefaultMeasureCaptureMode => PinkRtaCaptureMode.Infinite;

        /// <summary>Measure controls bar — <see cref="PinkRtaCaptureMode.Infinite"/> only.</summary>
        public static PinkRtaCaptureMode NormalizeMeasureCaptureMode(PinkRtaCaptureMode mode) => PinkRtaCaptureMode.Infinite;

        /// <summary>
        /// Any mode not listed, including out-of-range enum values, is shown as Quick.
        /// </summary>
        public static string ToUiLabel(PinkRtaCaptureMode mode) =>
            mode switch
            {
                PinkRtaCaptureMode.RoomAverage10s => Room10UiLabel,
                PinkRtaCaptureMode.RoomAverage20s => Room20UiLabel,
                PinkRtaCaptureMode.Infinite => InfiniteUiLabel,
                _ => QuickUiLabel
            };

        /// <summary>
        /// Log labels are the enum member names, so they parse back directly through Enum.TryParse.
        /// </summary>
        public static string ToLogLabel(PinkRtaCaptureMode mode) =>
            mode switch
            {
                PinkRtaCaptureMode.RoomAverage10s => nameof(PinkRtaCaptureMode.RoomAverage10s),
                PinkRtaCaptureMode.RoomAverage20s => nameof(PinkRtaCaptureMode.RoomAverage20s),
                PinkRtaCaptureMode.Infinite => nameof(PinkRtaCaptureMode.Infinite),
                _ => nameof(PinkRtaCaptureMode.Quick)
            };

        /// <summary>Parse persisted string or enum name; unknown → Quick.</summary>
        public static bool TryParse(string? value, out PinkRtaCaptureMode mode)
        {
            // Null, empty or whitespace input returns false with Quick, letting callers tell a
            // missing value from a parsed one.
            if (string.IsNullOrWhiteSpace(value))
            {
                mode = PinkRtaCaptureMode.Quick;
                return false;
            }

            // Enum.TryParse with ignoreCase accepts member names in any letter case, e.g.
            // "infinite".
            if (Enum.TryParse(value, ignoreCase: true, out mode))
                return true;

            // Aliases are matched case-sensitively after trimming; e.g. "20s" becomes
            // RoomAverage20s, "∞" becomes Infinite and "abc" becomes Quick.
            mode = value.Trim() switch
            {
                "10" or "10s" or Room10UiLabel => PinkRtaCaptureMode.RoomAverage10s,
                "20" or "20s" or Room20UiLabel => PinkRtaCaptureMode.RoomAverage20s,
                "Inf" or "∞" => PinkRtaCaptureMode.Infinite,
                _ => PinkRtaCaptureMode.Quick,
            };

            // Any non-blank input reports success, even when it fell through to Quick.
            return true;
        }

        /// <summary>
        /// Every mode other than Quick counts as long, Infinite included.
        /// </summary>
        public static bool IsLongCapture(PinkRtaCaptureMode mode) =>
            mode != PinkRtaCaptureMode.Quick;

        /// <summary>10 / 20 s: fixed target duration. Quick + Infinite have none.</summary>
        public static bool HasFixedTargetDuration(PinkRtaCaptureMode mode) =>
            mode is PinkRtaCaptureMode.RoomAverage10s or PinkRtaCaptureMode.RoomAverage20s;

        /// <summary>Max pink playback file length (Infinite uses 6 s).</summary>
        public static double GetPlaybackDurationSeconds(PinkRtaCaptureMode mode) =>
            mode switch
            {
                PinkRtaCaptureMode.RoomAverage10s => RoomAverage10Seconds,
                PinkRtaCaptureMode.RoomAverage20s => RoomAverage20Seconds,
                PinkRtaCaptureMode.Infinite => 6.0,
                _ => QuickPlaybackSeconds,
            };

        /// <summary>Target capture window in seconds (infinite for Infinite).</summary>
        public static double GetTargetCaptureSeconds(PinkRtaCaptureMode mode) =>
            mode switch
            {
                PinkRtaCaptureMode.RoomAverage10s => RoomAverage10Seconds,
                PinkRtaCaptureMode.RoomAverage20s => RoomAverage20Seconds,
                PinkRtaCaptureMode.Infinite => double.PositiveInfinity,
                _ => QuickPlaybackSeconds,
            };

        /// <summary>Minimum wall time after tone-start before the display is ready.</summary>
        public static double GetMinReadySeconds(PinkRtaCaptureMode mode) =>
            mode switch
            {
                PinkRtaCaptureMode.RoomAverage10s => 8.0,
                PinkRtaCaptureMode.RoomAverage20s => 15.0,
                PinkRtaCaptureMode.Infinite => 8.0,
                _ => 2.0,
            };

        /// <summary>Measure-mode wall cap: infinite for <see cref="PinkRtaCaptureMode.Infinite"/>, otherwise target plus tail margin.</summary>
        public static double GetMeasureWallSeconds(PinkRtaCaptureMode mode, double tailMarginSeconds = 0.55) =>
            mode == PinkRtaCaptureMode.Infinite
                ? double.PositiveInfinity
                : GetTargetCaptureSeconds(mode) + tailMarginSeconds;
    }
}
