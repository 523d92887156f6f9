/*
 * Sorts microphone and reference capture peaks into hard-fail, warning or pass gates, merges the
 * two gates into one summary, and turns that summary into a single user-facing message or a
 * diagnostic log line. A caller first runs EvaluateMicPeak and EvaluateRefPeak, then passes both
 * gates to ResolveGateSummary, and then passes the summary plus the same gates to
 * BuildInvalidDetailMessage or BuildMicLowWarningMessage. The class keeps no state. The dBFS
 * limits below are shared by the gates and by the message text, so changing one changes both.
 */
using System;
using System.Globalization;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Measurement;

/// <summary>
/// Plain-language capture level labels + single fail line selection. No analysis logic duplication.
/// </summary>
public static class MeasurementCaptureLevelDiagnosticsHelper
{
    /// <summary>
    /// Peaks below this are a hard TooLow failure. For example, -70 fails, while -60 itself passes
    /// this check.
    /// </summary>
    public const double MicHardMinPeakDbfs = -60d;
    public const double MicHardMaxPeakDbfs = -3d;
    /// <summary>
    /// Peaks from -60 up to and including this value pass the hard checks but raise a TooLow
    /// warning. For example, -50 warns and -44 does not.
    /// </summary>
    public const double MicWarningMaxPeakDbfs = -45d;
    /// <summary>
    /// The target range is used only in message text. No gate decision reads it.
    /// </summary>
    public const double MicTargetMinPeakDbfs = -25d;
    public const double MicTargetMaxPeakDbfs = -12d;

    /// <summary>
    /// IsHardFail and IsWarning are never both true in what the evaluators return. A warning always
    /// carries TooLow, and a pass carries None.
    /// </summary>
    public sealed record ChannelGate(bool IsHardFail, bool IsWarning, GateReason Reason);

    public enum GateReason
    {
        None,
        TooLow,
        TooHigh,
        Clip,
        Missing
    }

    public enum FailedChannel
    {
        None,
        Mic,
        Ref,
        Both
    }

    public sealed record GateSummary(FailedChannel FailedChannel, GateReason Reason);

    /// <summary>
    /// The checks run in order, and the first match wins. The clip check runs before the range
    /// checks, so a peak that counts as a clip reports Clip rather than TooHigh. Traced: NaN gives
    /// Missing; -70 gives hard TooLow; -50 gives a TooLow warning; -30 gives None.
    /// </summary>
    public static ChannelGate EvaluateMicPeak(double peakDbfs)
    {
        if (!double.IsFinite(peakDbfs))
            return new ChannelGate(IsHardFail: true, IsWarning: false, Reason: GateReason.Missing);

        if (MeasurementLevelTrustHelper.IsClip(peakDbfs))
            return new ChannelGate(IsHardFail: true, IsWarning: false, Reason: GateReason.Clip);

        if (peakDbfs < MicHardMinPeakDbfs)
            return new ChannelGate(IsHardFail: true, IsWarning: false, Reason: GateReason.TooLow);

        if (peakDbfs > MicHardMaxPeakDbfs)
            return new ChannelGate(IsHardFail: true, IsWarning: false, Reason: GateReason.TooHigh);

        if (peakDbfs <= MicWarningMaxPeakDbfs)
        {
            return new ChannelGate(
                IsHardFail: false,
                IsWarning: true,
                Reason: GateReason.TooLow);
        }

        return new ChannelGate(IsHardFail: false, IsWarning: false, Reason: GateReason.None);
    }

    /// <summary>
    /// Both peak and RMS must be finite. An RMS below the minimum fails as TooLow even when the
    /// peak is fine. The reference gate has no warning band, so it either hard-fails or passes.
    /// </summary>
    public static ChannelGate EvaluateRefPeak(double peakDbfs, double rmsDbfs)
    {
        if (!double.IsFinite(peakDbfs) || !double.IsFinite(rmsDbfs))
            return new ChannelGate(IsHardFail: true, IsWarning: false, Reason: GateReason.Missing);

        if (MeasurementLevelTrustHelper.IsClip(peakDbfs))
            return new ChannelGate(IsHardFail: true, IsWarning: false, Reason: GateReason.Clip);

        if (peakDbfs < MicHardMinPeakDbfs || rmsDbfs < MicHardMinPeakDbfs)
            return new ChannelGate(IsHardFail: true, IsWarning: false, Reason: GateReason.TooLow);

        if (peakDbfs > MicHardMaxPeakDbfs)
            return new ChannelGate(IsHardFail: true, IsWarning: false, Reason: GateReason.TooHigh);

        return new ChannelGate(IsHardFail: false, IsWarning: false, Reason: GateReason.None);
    }

    /// <summary>
    /// Only a hard failure makes this false. A peak in the warning band, such as -50, still counts
    /// as OK.
    /// </summary>
    public static bool IsMicPeakLabOk(double peakDbfs)
    {
        var gate = EvaluateMicPeak(peakDbfs);
        return gate is { IsHardFail: false };
    }

    /// <summary>
    /// An internal reference meter suppresses any reference hard failure. A hard failure on either
    /// channel outranks a mic warning. So a mic warning combined with a reference failure reports
    /// Ref.
    /// </summary>
    public static GateSummary ResolveGateSummary(
        ChannelGate micGate,
        ChannelGate refGate,
        bool refMeterIsInternal)
    {
        var refFails = !refMeterIsInternal && refGate.IsHardFail;
        var micFails = micGate.IsHardFail;

        if (micFails && refFails)
        {
            // When the two channels fail for different reasons, no single reason fits, so None is
            // reported.
            var reason = micGate.Reason == refGate.Reason
                ? micGate.Reason
                : GateReason.None;
            return new GateSummary(FailedChannel.Both, reason);
        }

        if (micFails)
            return new GateSummary(FailedChannel.Mic, micGate.Reason);

        if (refFails)
            return new GateSummary(FailedChannel.Ref, refGate.Reason);

        if (micGate.IsWarning)
            return new GateSummary(FailedChannel.Mic, GateReason.TooLow);

        return new GateSummary(FailedChannel.None, GateReason.None);
    }

    public static string BuildInvalidDetailMessage(
        double refPeakDbfs,
        double refRmsDbfs,
        double micPeakDbfs,
        double micRmsDbfs,
        bool refMeterIsInternal,
        GateSummary gate,
        ChannelGate micGate,
        ChannelGate refGate)
    {
        // In the Both case, the per-channel reasons are ignored and one combined line shows both
        // peaks.
        if (gate.FailedChannel == FailedChannel.Both)
        {
            return $"REF peak {FormatDbfs(refPeakDbfs)} / MIC peak {FormatDbfs(micPeakDbfs)} dBFS out of range. " +
                   $"Target MIC {MicTargetMinPeakDbfs:0} to {MicTargetMaxPeakDbfs:0} dBFS.";
        }

        if (gate.FailedChannel == FailedChannel.Ref)
            return BuildRefChannelMessage(refPeakDbfs, refGate.Reason);

        if (gate.FailedChannel == FailedChannel.Mic)
            return BuildMicChannelMessage(micPeakDbfs, micGate.Reason, invalid: true);

        // This is reached when the summary is None, which includes a mic-warning-only case that
        // has been reported as Mic.
        return $"REF peak {FormatDbfs(refPeakDbfs)} / MIC peak {FormatDbfs(micPeakDbfs)} dBFS out of usable range " +
               $"({MicHardMinPeakDbfs:0} to {MicHardMaxPeakDbfs:0} dBFS peak).";
    }

    /// <summary>Non-blocking MIC low warning (single message when only MIC is in the warning band).</summary>
    public static string BuildMicLowWarningMessage(double micPeakDbfs)
        => BuildMicChannelMessage(micPeakDbfs, GateReason.TooLow, invalid: false);

    public static string BuildLevelsSummaryLine(
        double refPeakDbfs,
        double refRmsDbfs,
        double micPeakDbfs,
        double micRmsDbfs,
        bool refMeterIsInternal)
    {
        // An internal reference meter has no separate reference levels to show, so only the mic
        // figures appear.
        if (!refMeterIsInternal)
        {
            return $"REF peak {FormatDbfs(refPeakDbfs)} · REF rms {FormatDbfs(refRmsDbfs)} · " +
                   $"MIC peak {FormatDbfs(micPeakDbfs)} · MIC rms {FormatDbfs(micRmsDbfs)} dBFS";
        }

        return $"MIC peak {FormatDbfs(micPeakDbfs)} · MIC rms {FormatDbfs(micRmsDbfs)} dBFS";
    }

    public static void LogLevels(double micPeakDbfs, double micRmsDbfs, double refPeakDbfs, double refRmsDbfs)
    {
        DiagnosticLog.Measure(
            $"[MEASURE-LEVEL] micPeakDbfs={FormatLogDbfs(micPeakDbfs)} micRmsDbfs={FormatLogDbfs(micRmsDbfs)} " +
            $"refPeakDbfs={FormatLogDbfs(refPeakDbfs)} refRmsDbfs={FormatLogDbfs(refRmsDbfs)}");
    }

    public static void LogGate(FailedChannel failedChannel, GateReason reason)
    {
        DiagnosticLog.Measure($"[MEASURE-GATE] failedChannel={FormatFailedChannel(failedChannel)} reason={FormatGateReason(reason)}");
    }

    public static void LogTrust(double correlation, bool delayTrusted, bool phaseTrusted)
    {
        // bool.ToString yields "True" or "False", so the values are lowercased to keep the log
        // tokens uniform.
        DiagnosticLog.Measure(
            $"[MEASURE-TRUST] corr={correlation.ToString("0.###", CultureInfo.InvariantCulture)} " +
            $"delayTrusted={delayTrusted.ToString().ToLowerInvariant()} " +
            $"phaseTrusted={phaseTrusted.ToString().ToLowerInvariant()}");
    }

    private static string BuildMicChannelMessage(double micPeakDbfs, GateReason reason, bool invalid)
    {
        var measured = (invalid ? "MIC peak" : "MIC peak") + " " + FormatDbfs(micPeakDbfs) + " dBFS";
        var target = $"Target {MicTargetMinPeakDbfs:0} to {MicTargetMaxPeakDbfs:0} dBFS.";

        // The invalid flag only changes the wording for TooLow: "too low" when the capture is
        // rejected, "low" when it is only a warning.
        return reason switch
        {
            GateReason.Clip => measured + " clipping. Reduce MIC gain.",
            GateReason.TooHigh => measured + " too high. Reduce MIC gain or output level.",
            GateReason.Missing => "MIC missing during capture. Check routing and gain.",
            GateReason.TooLow when invalid => measured + " too low. " + target,
            GateReason.TooLow => measured + " low. " + target,
            _ => measured + " out of range. " + target
        };
    }

    private static string BuildRefChannelMessage(double refPeakDbfs, GateReason reason)
    {
        var measured = "REF peak " + FormatDbfs(refPeakDbfs) + " dBFS";
        return reason switch
        {
            GateReason.Clip => measured + " clipping. Reduce output or input gain.",
            GateReason.TooHigh => measured + " too high. Reduce output or loopback gain.",
            GateReason.Missing => "REF missing during capture. Check loopback Output → Input 1.",
            GateReason.TooLow => measured + " too low. Check loopback routing and gain.",
            _ => $"{measured} out of usable range ({MicHardMinPeakDbfs:0} to {MicHardMaxPeakDbfs:0} dBFS peak)."
        };
    }

    /// <summary>
    /// This rounds to one decimal place with invariant culture, so -12.34 becomes "-12.3".
    /// Non-finite values show as a dash.
    /// </summary>
    private static string FormatDbfs(double dbfs)
    {
        if (!double.IsFinite(dbfs))
            return "—";
        return dbfs.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This keeps up to three decimals for logs. Non-finite values become "nan", so the key=value
    /// format stays parseable.
    /// </summary>
    private static string FormatLogDbfs(double dbfs)
    {
        if (!double.IsFinite(dbfs))
            return "nan";
        return dbfs.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static string FormatFailedChannel(FailedChannel channel) => channel switch
    {
        FailedChannel.Mic => "MIC",
        FailedChannel.Ref => "REF",
        FailedChannel.Both => "BOTH",
        _ => "NONE"
    };

    private static string FormatGateReason(GateReason reason) => reason switch
    {
        GateReason.TooLow => "TOO_LOW",
        GateReason.TooHigh => "TOO_HIGH",
        GateReason.Clip => "CLIP",
        GateReason.Missing => "MISSING",
        _ => "NONE"
    };
}
