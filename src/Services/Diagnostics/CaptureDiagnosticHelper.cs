/*
 * Builds the capture and IO diagnostics for an IO check from a Request carrying capture metadata,
 * both channel waveforms and their peak values, and returns log lines, Vietnamese verdict strings
 * and optional UI lines. Run works out per-channel metrics first, reusing one stereo analysis for
 * both channels when the capture has two or more channels, and falls back to analyzing each
 * channel alone otherwise. It then writes key=value log lines and picks verdicts by comparing the
 * 1 kHz Goertzel levels of the selected and the other channel. Frequency-sanity log lines,
 * verdicts and the selected-mic UI line from FrequencySanityDiagnosticHelper are merged in after
 * that. Everything is static and keeps no state between calls.
 */
using System.Globalization;
using MineLix.Services.CableTest;
using MineLix.Services.Ui;

namespace MineLix.Services.Diagnostics;

/// <summary>
/// Pure-logic capture/IO diagnostics for IO Check tools.
/// Analyzes capture metadata, stereo per-channel peaks, then Goertzel vs freq sanity.
/// </summary>
public static class CaptureDiagnosticHelper
{
    /// <summary>
    /// Each verdict constant goes into Result.VerdictLines as written and is also logged with a
    /// "Verdict: " prefix.
    /// </summary>
    public const string WrongChannelVerdictVi =
        "1 kHz nằm ở kênh khác — đổi MIC channel hoặc sửa channel mapping.";

    public const string SignalPresentNo1kVerdictVi =
        "Có tín hiệu nhưng không phải tone 1 kHz sạch — nghi Windows DSP/AGC/noise suppression, dây TRS/TRRS sai hoặc input MIC làm méo tín hiệu.";

    public const string TooHotVerdictVi =
        "Loopback quá nóng — giảm output/input gain.";

    public const string MonoIn2InvalidVerdictVi =
        "Capture mono — IN2/Right không tồn tại, chuyển MIC về IN1/Left.";

    /// <summary>
    /// Run appends the resolved source label to this prefix; a null label leaves only the prefix,
    /// because C# concatenation treats null as empty.
    /// </summary>
    public const string AnalyzerChannelUiPrefixVi = "Galbevel đang phân tích MIC channel: ";
    /// <summary>
    /// Followed by the other channel's label and a period; a null label yields the prefix plus ".".
    /// </summary>
    public const string ChannelSwapHintUiPrefixVi = "Gợi ý: đổi MIC sang ";

    /// <summary>
    /// SelectedMicChannelIndex picks the analyzed channel: 0 and 1 map to the channel labels, any
    /// other value falls back to SelectedMicLabel, and the stereo verdict logic treats every
    /// non-zero value as channel 1.
    /// </summary>
    public sealed record Request(
        string Source,
        int CaptureChannels,
        int SampleRate,
        string CaptureFormat,
        int SelectedMicChannelIndex,
        string? SelectedMicLabel,
        string? InputChannel0Label,
        string? InputChannel1Label,
        string? InputDeviceName,
        string? InputDeviceId,
        string? OutputDeviceName,
        string? OutputDeviceId,
        int OutputChannels,
        string? WasapiMode,
        IReadOnlyList<float> Ch0Waveform,
        IReadOnlyList<float> Ch1Waveform,
        float Ch0PeakAbs,
        float Ch1PeakAbs,
        double GeneratedToneHz,
        double OutputLevelDbFs,
        int ActualSampleRate,
        int CaptureBitsPerSample,
        int CaptureBytesPerSample);

    public sealed record Result(
        IReadOnlyList<string> LogLines,
        IReadOnlyList<string> VerdictLines,
        string? AnalyzerChannelUiLine,
        string? ChannelSwapHintUiLine,
        string? FrequencySanityUiLine);

    public static Result Run(Request request)
    {
        // Any count below 2, including zero or a negative value, is handled as mono, and the
        // shared stereo analysis is skipped.
        bool monoCapture = request.CaptureChannels < 2;
        var stereo = monoCapture
            ? null
            : BetaIoCheckDiagnosticsHelper.BuildStereoInputChannelDiagnostic(
                request.Ch0Waveform,
                request.Ch1Waveform,
                request.SampleRate,
                request.Ch0PeakAbs,
                request.Ch1PeakAbs);

        var ch0 = BuildChannelMetrics(
            stereo,
            channelIndex: 0,
            request.Ch0Waveform,
            request.SampleRate,
            request.Ch0PeakAbs);
        // ch1 is built for mono captures too, but in that case it is never logged and the swap
        // hint returns before reading it.
        var ch1 = BuildChannelMetrics(
            stereo,
            channelIndex: 1,
            request.Ch1Waveform,
            request.SampleRate,
            request.Ch1PeakAbs);

        var logLines = new List<string>();
        var verdicts = new List<string>();

        logLines.Add(
            $"source={request.Source} channels={request.CaptureChannels} sampleRate={request.SampleRate} " +
            $"format={request.CaptureFormat} selectedMicCh={request.SelectedMicChannelIndex} " +
            $"selectedMicLabel={request.SelectedMicLabel}");
        // Missing device names and ids are written as "—" so the quoted fields are never empty.
        logLines.Add(
            $"inputDevice=\"{request.InputDeviceName ?? "—"}\" inputId=\"{request.InputDeviceId ?? "—"}\"");
        logLines.Add(
            $"outputDevice=\"{request.OutputDeviceName ?? "—"}\" outputId=\"{request.OutputDeviceId ?? "—"}\"");
        logLines.Add($"inputChannels={request.CaptureChannels} outputChannels={request.OutputChannels}");
        if (!string.IsNullOrWhiteSpace(request.WasapiMode))
            logLines.Add("wasapiMode=" + request.WasapiMode);

        if (monoCapture)
        {
            logLines.Add("monoCapture=true selectedMicCh=0");
            AppendChannelLine(logLines, ch0, 0);
            // A mono capture has no second input, so selecting any channel other than 0 is
            // reported as invalid.
            if (request.SelectedMicChannelIndex != 0)
                verdicts.Add(MonoIn2InvalidVerdictVi);
        }
        else
        {
            AppendChannelLine(logLines, ch0, 0);
            AppendChannelLine(logLines, ch1, 1);
            verdicts.AddRange(CollectStereoVerdicts(
                ch0,
                ch1,
                request.SelectedMicChannelIndex));
        }

        string? analyzerSourceLabel = ResolveAnalyzerSourceLabel(
            request.SelectedMicChannelIndex,
            request.SelectedMicLabel,
            request.InputChannel0Label,
            request.InputChannel1Label);
        logLines.Add($"analyzerMicChannel={request.SelectedMicChannelIndex} source={analyzerSourceLabel}");

        // Both waveforms are passed even for mono captures, along with the capture format details.
        var freq = FrequencySanityDiagnosticHelper.Analyze(
            request.Ch0Waveform,
            request.Ch1Waveform,
            request.SampleRate,
            request.SelectedMicChannelIndex,
            request.GeneratedToneHz,
            request.OutputLevelDbFs,
            request.ActualSampleRate,
            request.CaptureChannels,
            request.CaptureBitsPerSample,
            request.CaptureBytesPerSample);
        logLines.AddRange(freq.LogLines);
        verdicts.AddRange(freq.VerdictLines);

        // Verdicts are logged after the frequency-sanity log lines, in the order they were added:
        // channel verdicts first, then frequency verdicts.
        foreach (var v in verdicts)
            logLines.Add("Verdict: " + v);

        var analyzerUiLine = AnalyzerChannelUiPrefixVi + analyzerSourceLabel;
        var swapHint = TryBuildChannelSwapHint(
            request.SelectedMicChannelIndex,
            request.InputChannel0Label,
            request.InputChannel1Label,
            ch0,
            ch1,
            monoCapture);

        return new Result(
            logLines,
            verdicts,
            analyzerUiLine,
            swapHint,
            freq.SelectedMicUiLine);
    }

    /// <summary>
    /// Uses the shared stereo result when there is one; otherwise it reruns the stereo analysis
    /// with only this channel's data and reads back the matching side.
    /// </summary>
    private static CableLoopbackChannelDiag BuildChannelMetrics(
        BetaIoCheckDiagnosticsHelper.StereoInputChannelDiagnostic? stereo,
        int channelIndex,
        IReadOnlyList<float> waveform,
        int sampleRate,
        float peakAbs)
    {
        if (stereo != null)
        {
            return channelIndex == 0
                ? CableLoopbackDiagnosticHelper.BuildChannelDiag(
                    0,
                    stereo.Ch0RmsDbFs,
                    stereo.Ch0PeakDbFs,
                    stereo.Ch0Goertzel1kDbFs,
                    stereo.Ch0PeakFreqHz)
                : CableLoopbackDiagnosticHelper.BuildChannelDiag(
                    1,
                    stereo.Ch1RmsDbFs,
                    stereo.Ch1PeakDbFs,
                    stereo.Ch1Goertzel1kDbFs,
                    stereo.Ch1PeakFreqHz);
        }

        // The waveform goes into its own channel slot, and the other slot gets an empty array and
        // a zero peak, so the analysis sees this channel alone.
        IReadOnlyList<float> leftOnly =
            channelIndex == 0 ? waveform : Array.Empty<float>();
        IReadOnlyList<float> rightOnly =
            channelIndex == 1 ? waveform : Array.Empty<float>();

        float left = channelIndex == 0 ? peakAbs : 0f;
        float right = channelIndex == 1 ? peakAbs : 0f;

        var single = BetaIoCheckDiagnosticsHelper.BuildStereoInputChannelDiagnostic(
            leftOnly,
            rightOnly,
            sampleRate,
            left,
            right);

        // With no analysis result, RMS and peak are set to negative infinity and there is no
        // Goertzel or dominant frequency. HasSignalPresent then reports no signal, and the log
        // prints "-inf" and "—".
        if (single == null)
        {
            return CableLoopbackDiagnosticHelper.BuildChannelDiag(
                channelIndex,
                double.NegativeInfinity,
                double.NegativeInfinity,
                null,
                null);
        }

        return channelIndex == 0
            ? CableLoopbackDiagnosticHelper.BuildChannelDiag(
                0,
                single.Ch0RmsDbFs,
                single.Ch0PeakDbFs,
                single.Ch0Goertzel1kDbFs,
                single.Ch0PeakFreqHz)
            : CableLoopbackDiagnosticHelper.BuildChannelDiag(
                1,
                single.Ch1RmsDbFs,
                single.Ch1PeakDbFs,
                single.Ch1Goertzel1kDbFs,
                single.Ch1PeakFreqHz);
    }

    private static void AppendChannelLine(
        List<string> lines,
        CableLoopbackChannelDiag channel,
        int channelIndex)
    {
        lines.Add(
            $"ch{channelIndex} rmsDbfs={FormatDb(channel.RmsDbFs)} " +
            $"peakDbfs={FormatDb(channel.PeakDbFs)} " +
            $"goertzel1kDbfs={FormatDb(channel.Goertzel1kDbFs ?? double.NegativeInfinity)} " +
            $"dominantFreqHz={FormatHz(channel.DominantFreqHz)} " +
            $"clip={channel.Clip.ToString().ToLowerInvariant()} " +
            $"hot={channel.TooHot.ToString().ToLowerInvariant()} " +
            $"low={channel.TooLow.ToString().ToLowerInvariant()}");
    }

    /// <summary>
    /// Checks run in a fixed order. The too-hot verdict needs both channels hot and can appear
    /// alongside one later verdict. The wrong-channel check and the both-channels-without-1-kHz
    /// check each end the method early, so at most one no-1-kHz verdict is added.
    /// </summary>
    private static IEnumerable<string> CollectStereoVerdicts(
        CableLoopbackChannelDiag ch0,
        CableLoopbackChannelDiag ch1,
        int selectedMicChannelIndex)
    {
        var verdicts = new List<string>();
        var selected = selectedMicChannelIndex == 0 ? ch0 : ch1;
        var other = selectedMicChannelIndex == 0 ? ch1 : ch0;

        if (ch0.TooHot && ch1.TooHot)
            verdicts.Add(TooHotVerdictVi);

        if (IsOtherChannelMuchStronger(selected.Goertzel1kDbFs, other.Goertzel1kDbFs))
        {
            verdicts.Add(WrongChannelVerdictVi);
            return verdicts;
        }

        // When both channels carry signal but neither shows the 1 kHz tone, one verdict covers
        // both, and the selected-channel check below is skipped to avoid adding it twice.
        if (HasSignalPresent(ch0) && HasSignalPresent(ch1)
            && IsGoertzelLow(ch0.Goertzel1kDbFs) && IsGoertzelLow(ch1.Goertzel1kDbFs))
        {
            verdicts.Add(SignalPresentNo1kVerdictVi);
            return verdicts;
        }

        if (HasSignalPresent(selected) && IsGoertzelLow(selected.Goertzel1kDbFs))
            verdicts.Add(SignalPresentNo1kVerdictVi);

        return verdicts;
    }

    private static string? TryBuildChannelSwapHint(
        int selectedMicChannelIndex,
        string? inputChannel0Label,
        string? inputChannel1Label,
        CableLoopbackChannelDiag ch0,
        CableLoopbackChannelDiag ch1,
        bool monoCapture)
    {
        if (monoCapture)
            return null;

        var selected = selectedMicChannelIndex == 0 ? ch0 : ch1;
        var other = selectedMicChannelIndex == 0 ? ch1 : ch0;
        // This uses the same test as the wrong-channel verdict, so in stereo the hint appears
        // exactly when that verdict is added.
        if (!IsOtherChannelMuchStronger(selected.Goertzel1kDbFs, other.Goertzel1kDbFs))
            return null;

        string? otherLabel = selectedMicChannelIndex == 0
            ? inputChannel1Label
            : inputChannel0Label;

        return ChannelSwapHintUiPrefixVi + otherLabel + ".";
    }

    private static string? ResolveAnalyzerSourceLabel(
        int selectedMicChannelIndex,
        string? selectedMicLabel,
        string? inputChannel0Label,
        string? inputChannel1Label)
    {
        return selectedMicChannelIndex switch
        {
            0 => inputChannel0Label,
            1 => inputChannel1Label,
            _ => selectedMicLabel,
        };
    }

    private static bool HasSignalPresent(CableLoopbackChannelDiag channel)
    {
        // A channel has signal when it is not flagged TooLow and its RMS is finite and above -60
        // dBFS. For example, -58.0 passes and -65.0 fails.
        return !channel.TooLow && double.IsFinite(channel.RmsDbFs) && channel.RmsDbFs > -60.0;
    }

    private static bool IsGoertzelLow(double? goertzel)
    {
        // A missing Goertzel value counts as low. Otherwise the cutoff is strictly below -55 dBFS,
        // so -55.0 itself is not low.
        return goertzel is null || goertzel < -55.0;
    }

    /// <summary>
    /// Returns false whenever the other channel has no finite level. If only the selected channel
    /// lacks a level, the other channel must reach -55 dBFS. Otherwise the other channel must lead
    /// by at least 12 dB. Examples: null vs -50 gives true; -40 vs -25 (a 15 dB lead) gives true;
    /// -30 vs -20 (a 10 dB lead) gives false.
    /// </summary>
    private static bool IsOtherChannelMuchStronger(double? selectedGoertzel, double? otherGoertzel)
    {
        double selected = selectedGoertzel ?? double.NegativeInfinity;
        double other = otherGoertzel ?? double.NegativeInfinity;
        if (!double.IsFinite(other))
            return false;
        if (!double.IsFinite(selected))
            return other >= -55.0;
        return other - selected >= 12.0;
    }

    private static string FormatDb(double value)
    {
        // Formats with one decimal in the invariant culture (-12.34 gives "-12.3"). Every
        // non-finite value, including NaN and positive infinity, prints as "-inf".
        return double.IsFinite(value)
            ? value.ToString("0.0", CultureInfo.InvariantCulture)
            : "-inf";
    }

    private static string FormatHz(double? value)
    {
        // Rounds to a whole number in the invariant culture (999.6 gives "1000"); null and
        // non-finite values print as "—".
        return value is { } hz && double.IsFinite(hz)
            ? hz.ToString("0", CultureInfo.InvariantCulture)
            : "—";
    }
}
