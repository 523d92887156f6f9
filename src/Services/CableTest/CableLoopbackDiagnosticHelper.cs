/*
 * Turns a stereo capture of a 1 kHz loopback tone into per-channel level flags, a clean or
 * not-clean decision for the selected mic channel, and Vietnamese hint lines, then formats the
 * result for logs and a text table. Analyze takes per-channel RMS, peak, 1 kHz Goertzel level and
 * dominant frequency from BetaIoCheckDiagnosticsHelper, runs each channel through
 * BuildChannelDiag, and passes both records to CollectVerdictLines and IsExpectedChannelClean. The
 * helpers keep no state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MineLix.Services.Ui;

namespace MineLix.Services.CableTest;

public static class CableLoopbackDiagnosticHelper
{
    /// <summary>
    /// User-facing hint strings. CollectVerdictLines adds each hint at most once per analysis.
    /// </summary>
    public const string SignalPresentButNo1kHintVi =
        "Có tín hiệu nhưng không phải 1 kHz — nghi Windows DSP/AGC/noise suppression/echo cancellation hoặc sai dây.";
    public const string DistortedOrWrongChannelHintVi =
        "Tín hiệu bị biến dạng hoặc app đang đọc sai kênh.";
    public const string TooHotHintVi =
        "Loopback quá nóng — giảm output/input gain.";
    public const string RightChannelHasToneHintVi =
        "Có thể dây vào kênh Right, đổi MIC channel sang IN2/Right.";
    public const string LeftChannelHasToneHintVi =
        "Có thể dây vào kênh Left, đổi MIC channel sang IN1/Left.";
    public const string NoiseCrosstalkHintVi =
        "Tín hiệu vào là noise/crosstalk, kiểm tra dây TRS/TRRS hoặc dùng LINE IN.";
    public const string CleanToneVerdictVi =
        "Loopback 1 kHz sạch — có thể lưu latency baseline.";
    public const string BaselineBlockedNoteVi =
        "Chạy OUT→IN Test và xác nhận tone 1 kHz sạch trước khi Calibrate loopback.";

    /// <summary>
    /// Half-width of the accepted band around 1000 Hz, so 1150 Hz is inside and 1250 Hz is outside.
    /// IsExpectedChannelClean and HasDistortedDominant both use it, so the clean check and the
    /// distortion hint agree.
    /// </summary>
    public const double DominantFreqToleranceHz = 200.0;

    /// <summary>
    /// The selected mic index picks ch0 only when it is 0, and any other value is treated as ch1.
    /// ComputePeakAbs can supply the peak arguments.
    /// </summary>
    public static CableLoopbackDiagnosticResult Analyze(
        IReadOnlyList<float> ch0Waveform,
        IReadOnlyList<float> ch1Waveform,
        int sampleRate,
        float ch0PeakAbs,
        float ch1PeakAbs,
        int selectedMicChannelIndex,
        int excitationOutputChannelIndex)
    {
        // A null stereo diagnostic is replaced by negative-infinity levels and null tone data.
        // Traced through the checks below, this marks both channels too low, collects no verdict
        // lines and reports not clean.
        var diag = BetaIoCheckDiagnosticsHelper.BuildStereoInputChannelDiagnostic(
            ch0Waveform,
            ch1Waveform,
            sampleRate,
            ch0PeakAbs,
            ch1PeakAbs)
            ?? new BetaIoCheckDiagnosticsHelper.StereoInputChannelDiagnostic(
                double.NegativeInfinity, double.NegativeInfinity, null, null,
                double.NegativeInfinity, double.NegativeInfinity, null, null);

        var ch0 = BuildChannelDiag(
            0,
            diag.Ch0RmsDbFs,
            diag.Ch0PeakDbFs,
            diag.Ch0Goertzel1kDbFs,
            diag.Ch0PeakFreqHz);

        var ch1 = BuildChannelDiag(
            1,
            diag.Ch1RmsDbFs,
            diag.Ch1PeakDbFs,
            diag.Ch1Goertzel1kDbFs,
            diag.Ch1PeakFreqHz);

        // Verdict lines are collected first so that the clean message is added only when no
        // warning was raised. A clean selected channel can still get a hot warning from the other
        // channel, and then the clean line is left out.
        var verdict = CollectVerdictLines(ch0, ch1, selectedMicChannelIndex).ToList();
        bool cleanSelected = IsExpectedChannelClean(ch0, ch1, selectedMicChannelIndex);
        if (cleanSelected && verdict.Count == 0)
            verdict.Add(CleanToneVerdictVi);

        return new CableLoopbackDiagnosticResult(
            ch0,
            ch1,
            selectedMicChannelIndex,
            excitationOutputChannelIndex,
            cleanSelected,
            verdict);
    }

    public static CableLoopbackChannelDiag BuildChannelDiag(
        int channelIndex,
        double rmsDbFs,
        double peakDbFs,
        double? goertzel1kDbFs,
        double? dominantFreqHz)
    {
        // Clip is a finite peak at or above -6 dBFS. TooHot also includes an RMS above -18 dBFS,
        // so a clipping channel is always too hot. TooLow holds for a non-finite RMS or one below
        // -45 dBFS. For example, rms -20 and peak -8 set no flag, rms -15 sets only TooHot, and
        // rms -50 sets TooLow.
        bool clip = IsClip(peakDbFs);
        bool tooHot = clip || (double.IsFinite(peakDbFs) && peakDbFs >= -6.0) || (double.IsFinite(rmsDbFs) && rmsDbFs > -18.0);
        bool tooLow = !double.IsFinite(rmsDbFs) || rmsDbFs < -45.0 || rmsDbFs <= -60.0;

        return new CableLoopbackChannelDiag(
            channelIndex,
            rmsDbFs,
            peakDbFs,
            goertzel1kDbFs,
            dominantFreqHz,
            clip,
            tooHot,
            tooLow);
    }

    /// <summary>Selected channel shows pure 1 kHz; other channel does not dominate.</summary>
    public static bool IsExpectedChannelClean(
        CableLoopbackChannelDiag ch0,
        CableLoopbackChannelDiag ch1,
        int selectedMicChannelIndex)
    {
        var selected = selectedMicChannelIndex == 0 ? ch0 : ch1;

        if (selected.Clip || selected.TooHot || selected.TooLow)
            return false;

        // The 1 kHz level must be present and at least -55 dBFS.
        if (selected.Goertzel1kDbFs is null || selected.Goertzel1kDbFs < -55.0)
            return false;

        // A missing or non-finite dominant frequency passes. Only a finite one more than 200 Hz
        // away from 1 kHz fails.
        if (selected.DominantFreqHz is { } dom && double.IsFinite(dom) &&
            Math.Abs(dom - 1000.0) > DominantFreqToleranceHz)
        {
            return false;
        }

        // With an index other than 0 or 1, neither cross-channel check runs.
        if (selectedMicChannelIndex == 0 &&
            IsOtherChannelMuchStronger(ch0.Goertzel1kDbFs, ch1.Goertzel1kDbFs))
            return false;

        if (selectedMicChannelIndex == 1 &&
            IsOtherChannelMuchStronger(ch1.Goertzel1kDbFs, ch0.Goertzel1kDbFs))
            return false;

        return true;
    }

    public static IReadOnlyList<string> CollectVerdictLines(
        CableLoopbackChannelDiag ch0,
        CableLoopbackChannelDiag ch1,
        int selectedMicChannelIndex)
    {
        var lines = new List<string>();
        // Hints are added in a fixed order: level, channel swap, missing tone, distortion, noise.
        // BuildLogLines shows only the first one, so this order decides which problem the log
        // reports.
        var selected = selectedMicChannelIndex == 0 ? ch0 : ch1;

        // Any channel that is too hot triggers the gain hint, not only the selected one.
        if (selected.TooHot || ch0.TooHot || ch1.TooHot)
            lines.Add(TooHotHintVi);

        // The hint names the channel where the tone is much stronger: Right when the mic index is
        // 0, Left when it is 1.
        if (selectedMicChannelIndex == 0 &&
            IsOtherChannelMuchStronger(ch0.Goertzel1kDbFs, ch1.Goertzel1kDbFs))
        {
            lines.Add(RightChannelHasToneHintVi);
        }
        else if (selectedMicChannelIndex == 1 &&
            IsOtherChannelMuchStronger(ch1.Goertzel1kDbFs, ch0.Goertzel1kDbFs))
        {
            lines.Add(LeftChannelHasToneHintVi);
        }

        if (HasSignalPresentButNo1k(selected))
            lines.Add(SignalPresentButNo1kHintVi);

        if (HasDistortedDominant(selected))
            lines.Add(DistortedOrWrongChannelHintVi);

        if (HasNoiseCrosstalk(ch0, ch1))
            lines.Add(NoiseCrosstalkHintVi);

        return lines;
    }

    /// <summary>
    /// Lazily yields four lines: the routing header with 1-based names (index 0 prints as OUT1 or
    /// IN1), one line per channel, and the verdict. The verdict is PASS when a baseline may be
    /// saved, otherwise the first verdict line, otherwise FAIL.
    /// </summary>
    public static IEnumerable<string> BuildLogLines(CableLoopbackDiagnosticResult result)
    {
        yield return $"outCh=OUT{result.ExcitationOutputChannelIndex + 1} micCh=IN{result.SelectedMicChannelIndex + 1} " +
            $"tone={CableLoopbackDiagnosticToneSpec.ToneDisplayLine}";
        yield return FormatChannelLogLine(0, result.Ch0);
        yield return FormatChannelLogLine(1, result.Ch1);
        var verdict = result.AllowsBaselineSave ? "PASS clean_1k" :
            result.VerdictLines.Count > 0 ? result.VerdictLines[0] : "FAIL";
        yield return "verdict=" + verdict;
    }

    public static string FormatChannelLogLine(int channelIndex, CableLoopbackChannelDiag channel)
    {
        // A missing 1 kHz level prints the same as negative infinity, and the flags print as
        // lowercase true or false.
        string g1k = channel.Goertzel1kDbFs is { } g
            ? BetaIoCheckDiagnosticsHelper.FormatDb(g)
            : BetaIoCheckDiagnosticsHelper.FormatDb(double.NegativeInfinity);
        string dom = BetaIoCheckDiagnosticsHelper.FormatHz(channel.DominantFreqHz);
        return $"ch{channelIndex} rms={BetaIoCheckDiagnosticsHelper.FormatDb(channel.RmsDbFs)} " +
            $"peak={BetaIoCheckDiagnosticsHelper.FormatDb(channel.PeakDbFs)} " +
            $"f1k={g1k} dominant={dom} " +
            $"clip={channel.Clip.ToString().ToLowerInvariant()} " +
            $"tooHot={channel.TooHot.ToString().ToLowerInvariant()} " +
            $"tooLow={channel.TooLow.ToString().ToLowerInvariant()}";
    }

    public static string FormatTableText(CableLoopbackDiagnosticResult result)
    {
        var text = new StringBuilder();
        text.AppendLine("        rms    peak    1kHz   domHz   flags");
        text.AppendLine(FormatTableRow("ch0", result.Ch0));
        text.AppendLine(FormatTableRow("ch1", result.Ch1));
        // TrimEnd drops the line break after the last row.
        return text.ToString().TrimEnd();
    }

    public static string FormatVerdictText(CableLoopbackDiagnosticResult result)
    {
        if (result.VerdictLines.Count == 0)
            return string.Empty;
        return string.Join(" ", result.VerdictLines);
    }

    /// <summary>
    /// Returns the largest absolute sample value, or 0 for an empty list. A NaN sample never
    /// compares greater, so it has no effect.
    /// </summary>
    public static float ComputePeakAbs(IReadOnlyList<float> waveform)
    {
        if (waveform.Count == 0)
            return 0f;
        float peak = 0f;
        foreach (float sample in waveform)
        {
            float abs = Math.Abs(sample);
            if (abs > peak)
                peak = abs;
        }

        return peak;
    }

    public static string BuildSessionFingerprint(
        string backend,
        string outputDeviceId,
        string micDeviceId,
        int sampleRateHz,
        int selectedMicChannelIndex,
        int excitationOutputChannelIndex)
    {
        // Fields are joined with '|' in a fixed order. Null device ids become empty fields, and
        // numbers use the invariant culture, so the same settings give the same string. For
        // example, rate 48000, mic 1 and output 0 end in "|48000|1|0".
        return string.Join("|",
            backend,
            outputDeviceId ?? string.Empty,
            micDeviceId ?? string.Empty,
            sampleRateHz.ToString(System.Globalization.CultureInfo.InvariantCulture),
            selectedMicChannelIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
            excitationOutputChannelIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static string FormatTableRow(string label, CableLoopbackChannelDiag channel)
    {
        string g1k = channel.Goertzel1kDbFs is { } g
            ? BetaIoCheckDiagnosticsHelper.FormatDb(g)
            : BetaIoCheckDiagnosticsHelper.FormatDb(double.NegativeInfinity);
        string dom = BetaIoCheckDiagnosticsHelper.FormatHz(channel.DominantFreqHz);
        var flags = new List<string>();
        if (channel.Clip)
            flags.Add("clip");
        if (channel.TooHot)
            flags.Add("hot");
        if (channel.TooLow)
            flags.Add("low");

        // The label is left-aligned in 4 columns and each value right-aligned in 6, so the row
        // lines up under the FormatTableText header. An em dash stands for no flags.
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0,-4} {1,6} {2,6} {3,6} {4,6} {5}",
            label,
            BetaIoCheckDiagnosticsHelper.FormatDb(channel.RmsDbFs),
            BetaIoCheckDiagnosticsHelper.FormatDb(channel.PeakDbFs),
            g1k,
            dom,
            flags.Count == 0 ? "—" : string.Join(",", flags));
    }

    private static bool IsClip(double peakDbFs)
        => double.IsFinite(peakDbFs) && peakDbFs >= -6.0;

    private static bool HasSignalPresentButNo1k(CableLoopbackChannelDiag channel)
    {
        // Signal counts as present above -45 dBFS RMS. The tone counts as absent when the 1 kHz
        // level is missing or below -55 dBFS.
        if (!double.IsFinite(channel.RmsDbFs) || channel.RmsDbFs <= -45.0)
            return false;
        return channel.Goertzel1kDbFs is null || channel.Goertzel1kDbFs < -55.0;
    }

    private static bool HasDistortedDominant(CableLoopbackChannelDiag channel)
    {
        // This hint uses a lower -60 dBFS RMS floor than the other hints.
        if (!double.IsFinite(channel.RmsDbFs) || channel.RmsDbFs <= -60.0)
            return false;
        if (channel.DominantFreqHz is not { } dom || !double.IsFinite(dom))
            return false;
        return Math.Abs(dom - 1000.0) > DominantFreqToleranceHz;
    }

    private static bool HasNoiseCrosstalk(
        CableLoopbackChannelDiag ch0,
        CableLoopbackChannelDiag ch1)
    {
        // Only the louder channel's RMS needs to be above -45 dBFS, while both 1 kHz levels must
        // be missing or below -55 dBFS.
        double maxRms = Math.Max(ch0.RmsDbFs, ch1.RmsDbFs);
        if (!double.IsFinite(maxRms) || maxRms <= -45.0)
            return false;

        double g0 = ch0.Goertzel1kDbFs ?? double.NegativeInfinity;
        double g1 = ch1.Goertzel1kDbFs ?? double.NegativeInfinity;
        return g0 < -55.0 && g1 < -55.0;
    }

    private static bool IsOtherChannelMuchStronger(double? selectedGoertzel, double? otherGoertzel)
    {
        // A missing or non-finite other level never counts. If the selected level is missing, any
        // other level at or above -55 dBFS counts. Otherwise the other level must lead by at least
        // 12 dB; for example, selected -30 and other -16 is a 14 dB lead, which counts.
        double sel = selectedGoertzel ?? double.NegativeInfinity;
        double other = otherGoertzel ?? double.NegativeInfinity;
        if (!double.IsFinite(other))
            return false;
        if (!double.IsFinite(sel))
            return other >= -55.0;
        return other - sel >= 12.0;
    }
}

/// <summary>
/// Per-channel levels in dBFS plus the three flags set by BuildChannelDiag.
/// </summary>
public sealed record CableLoopbackChannelDiag(
    int ChannelIndex,
    double RmsDbFs,
    double PeakDbFs,
    double? Goertzel1kDbFs,
    double? DominantFreqHz,
    bool Clip,
    bool TooHot,
    bool TooLow);
