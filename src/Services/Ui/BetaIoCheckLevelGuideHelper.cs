using System.Globalization;
using MineLix.Services.Analysis.AutoEq;

namespace MineLix.Services.Ui;

/// <summary>
/// Grades the MIC level of a Check I/O capture against the target window: peak -18 to -6 dBFS,
/// RMS -30 to -12 dBFS, and the 1 kHz tone (Goertzel) above -55 dBFS.
/// </summary>
public static class BetaIoCheckLevelGuideHelper
{
    public const double TargetPeakMinDbFs = -18d;
    public const double TargetPeakMaxDbFs = -6d;
    public const double TargetRmsMinDbFs = -30d;
    public const double TargetRmsMaxDbFs = -12d;
    public const double ToneMinDbFs = -55d;

    /// <summary>Below this RMS the input counts as silent (the meter floor).</summary>
    public const double SilentRmsDbFs = -60d;

    public enum MicLevelKind
    {
        Healthy,
        Silent,
        TooLow,
        ToneTooWeak,
        TooHot
    }

    /// <summary>
    /// Order decides: a hot peak wins, then silence, then a low level, then a missing or weak 1 kHz
    /// tone. Non-finite levels count as silence.
    /// </summary>
    public static MicLevelKind ClassifyMicLevel(AutoEqSignalPreflightChannelMetrics metrics, double? goertzel1kDbFs)
    {
        if (double.IsFinite(metrics.PeakDbFs) && metrics.PeakDbFs > TargetPeakMaxDbFs)
            return MicLevelKind.TooHot;
        if (!double.IsFinite(metrics.RmsDbFs) || metrics.RmsDbFs <= SilentRmsDbFs)
            return MicLevelKind.Silent;
        if (metrics.RmsDbFs < TargetRmsMinDbFs
            || !double.IsFinite(metrics.PeakDbFs)
            || metrics.PeakDbFs < TargetPeakMinDbFs)
        {
            return MicLevelKind.TooLow;
        }

        if (!metrics.ToneDetected || goertzel1kDbFs is not { } tone || !double.IsFinite(tone) || tone <= ToneMinDbFs)
            return MicLevelKind.ToneTooWeak;
        return MicLevelKind.Healthy;
    }

    public static string BuildMicLevelKindLogLine(
        MicLevelKind kind,
        AutoEqSignalPreflightChannelMetrics metrics,
        double? goertzel1kDbFs) =>
        "[CHECK-IO] mic_level "
        + $"kind={kind} "
        + $"rmsDbfs={BetaIoCheckDiagnosticsHelper.FormatDb(metrics.RmsDbFs)} "
        + $"peakDbfs={BetaIoCheckDiagnosticsHelper.FormatDb(metrics.PeakDbFs)} "
        + $"goertzel1kDbfs={BetaIoCheckDiagnosticsHelper.FormatDb(goertzel1kDbFs ?? double.NegativeInfinity)} "
        + $"toneDetected={metrics.ToneDetected.ToString(CultureInfo.InvariantCulture).ToLowerInvariant()}";

    /// <summary>Vietnamese guidance for the operator; empty for a healthy level.</summary>
    public static IReadOnlyList<string> CollectLevelGuideHints(
        AutoEqSignalPreflightChannelMetrics metrics,
        double? goertzel1kDbFs)
    {
        return ClassifyMicLevel(metrics, goertzel1kDbFs) switch
        {
            MicLevelKind.TooHot => new[]
            {
                $"Peak MIC {BetaIoCheckDiagnosticsHelper.FormatDb(metrics.PeakDbFs)} dBFS quá cao — giảm gain input hoặc âm lượng phát để peak nằm trong -18 đến -6 dBFS."
            },
            MicLevelKind.Silent => new[]
            {
                "MIC gần như im lặng — kiểm tra dây, phantom 48V, mute và gain input."
            },
            MicLevelKind.TooLow => new[]
            {
                $"MIC thấp (RMS {BetaIoCheckDiagnosticsHelper.FormatDb(metrics.RmsDbFs)} dBFS) — tăng gain input để RMS nằm trong -30 đến -12 dBFS."
            },
            MicLevelKind.ToneTooWeak => new[]
            {
                "Tone 1 kHz ở MIC quá yếu (cần > -55 dBFS) — tăng âm lượng phát hoặc đặt mic gần loa hơn."
            },
            _ => Array.Empty<string>()
        };
    }
}
