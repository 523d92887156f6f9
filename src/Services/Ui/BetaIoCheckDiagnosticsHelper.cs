/*
 * Turns captured input-check audio into 1 kHz tone measurements, log lines, user hints in
 * Vietnamese and status-pill values. Raw waveforms are reduced to RMS, peak, 1 kHz Goertzel power
 * and a coarse peak frequency, per channel where stereo data exists, and packed into a
 * StereoInputChannelDiagnostic. BuildDiagnosticLogLines and EnrichFailMessageVi both go through
 * CollectMicDiagnosticHints. That method tries the hint builders in a fixed priority order so that
 * usually only the most specific advice is shown. No state is shared; every method is static and
 * recomputes from its arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Audio;

namespace MineLix.Services.Ui;

/// <summary>
/// All dBFS comparisons here treat a missing value (null, NaN or infinity) as absent. They never
/// treat it as a number, so absent channels fail the 'stronger' and 'high' tests instead of winning
/// them.
/// </summary>
public static class BetaIoCheckDiagnosticsHelper
{
    /// <summary>
    /// EnrichFailMessageVi uses this in place of the base message only when the reference is played
    /// internally and the base text matches its expected wording exactly.
    /// </summary>
    public const string MicMissingToneInternalPlaybackMessageVi =
        "MIC không nhận được tone 1 kHz. Hãy tăng âm lượng phát, đặt mic gần loa/tai nghe, kiểm tra Windows mic gain/mute, tắt noise suppression/echo cancellation nếu có, hoặc thử MIC input channel khác.";

    public const string MicRmsHighToneMissingHintVi =
        "MIC có tín hiệu nhưng không phải tone 1 kHz rõ. Có thể mic đang bắt noise/ambient hoặc hệ thống khử nhiễu đang triệt tone.";

    public const string StereoRmsHighBothGoertzelLowHintVi =
        "Input có tín hiệu nhưng không phải tone 1 kHz rõ. Hãy tắt noise suppression / echo cancellation / AGC hoặc kiểm tra đường audio.";

    public const string ToneStrongerOnIn2HintVi =
        "Tone 1 kHz mạnh hơn ở IN 2 / Right. Hãy đổi MIC input channel sang IN 2 / Right.";

    public const string ToneStrongerOnIn1HintVi =
        "Tone 1 kHz mạnh hơn ở IN 1 / Left. Hãy đổi MIC input channel sang IN 1 / Left.";

    public const string ToneDetectedButClipHintVi =
        "Tone 1 kHz đã vào nhưng tín hiệu quá lớn. Giảm gain input/output.";

    public const string BothChannelsNoInputSignalHintVi =
        "App không nhận tín hiệu từ input device đang chọn. Hãy kiểm tra đúng Mic/input device.";

    /// <summary>
    /// The test is strictly greater, so an RMS of exactly -45 dBFS does not count as high.
    /// </summary>
    public const double MicRmsHighForHintDbFs = -45d;
    /// <summary>
    /// HasPresentRms uses this: a channel needs RMS above -60 dBFS to count as carrying any signal.
    /// </summary>
    public const double MicRmsSilentForHintDbFs = -60d;

    /// <summary>Delta Goertzel đủ lớn giữa hai kênh — gợi ý thử kênh ngược lại.</summary>
    public const double WrongChannelGoertzelDeltaDb = 12d;

    /// <summary>Quét thô 50 Hz.</summary>
    public const double PeakFreqScanMinHz = 200d;

    /// <summary>
    /// Together with the 200 Hz start and the 50 Hz step, the scan probes 57 frequencies, from 200
    /// to 3000 inclusive. Integer steps stay exact in double, so 3000 is reached.
    /// </summary>
    public const double PeakFreqScanMaxHz = 3000d;
    public const double PeakFreqScanStepHz = 50d;

    /// <summary>Ngưỡng công suất Goertzel (dBFS) để trả peak freq — không phải AudioBandLevels.</summary>
    private const double PeakFreqMinPowerDbFs = -72d;

    /// <summary>
    /// Any non-finite value, including the negative infinity used for missing levels, prints as
    /// "N/A". Finite values use one decimal with invariant culture, e.g. -23.456 gives "-23.5".
    /// </summary>
    public static string FormatDb(double db)
    {
        return double.IsFinite(db) ? db.ToString("0.0", CultureInfo.InvariantCulture) : "N/A";
    }

    /// <summary>
    /// Null and non-finite both print "N/A". Otherwise the value is rounded to whole hertz, e.g.
    /// 1049.6 gives "1050".
    /// </summary>
    public static string FormatHz(double? hz)
    {
        return hz is { } freq && double.IsFinite(freq) ? freq.ToString("0", CultureInfo.InvariantCulture) : "N/A";
    }

    /// <summary>Goertzel 1 kHz trên waveform (linear), kết quả dBFS.</summary>
    public static double? TryMeasureGoertzel1kDbFs(IReadOnlyList<float> waveform, int sampleRate)
    {
        // An empty waveform or a non-positive sample rate gives null, not a dBFS value. Callers
        // then map it to negative infinity or "N/A".
        if (waveform.Count == 0 || sampleRate < 1)
        {
            return null;
        }

        // A List<float> is read in place through its backing array with no copy, so the list must
        // not change during the measurement. Any other list type is copied to an array.
        var span = waveform is List<float> list ? System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list) : waveform.ToArray();
        var power = AutoEqSignalPreflightToneAnalyzer.MeasureTonePowerDbFs(span, sampleRate, 1000d);
        return double.IsFinite(power) ? power : null;
    }

    /// <summary>
    /// Finds the strongest of the scanned probe frequencies, not a true spectral peak. Resolution
    /// is only 50 Hz, so a 1 kHz tone reports as 1000 and an 1120 Hz tone reports as whichever
    /// neighbour measures stronger.
    /// </summary>
    public static double? TryMeasurePeakFreqHz(IReadOnlyList<float> waveform, int sampleRate)
    {
        if (waveform.Count == 0 || sampleRate < 1)
        {
            return null;
        }

        var span = waveform is List<float> list ? System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list) : waveform.ToArray();
        var bestPower = double.NegativeInfinity;
        var bestHz = double.NaN;

        for (var hz = PeakFreqScanMinHz; hz <= PeakFreqScanMaxHz; hz += PeakFreqScanStepHz)
        {
            var power = AutoEqSignalPreflightToneAnalyzer.MeasureTonePowerDbFs(span, sampleRate, hz);
            // The comparison is strictly greater, so on equal power the lower frequency is kept.
            // Non-finite measurements are skipped rather than aborting the scan.
            if (!double.IsFinite(power) || power <= bestPower)
            {
                continue;
            }

            bestPower = power;
            bestHz = hz;
        }

        // Null when every probe was non-finite or the best power is at or below -72 dBFS. For
        // example a best of -72.0 is rejected and -71.9 is accepted.
        return double.IsFinite(bestHz) && bestPower > PeakFreqMinPowerDbFs ? bestHz : null;
    }

    public static StereoInputChannelDiagnostic? BuildStereoInputChannelDiagnostic(
        IReadOnlyList<float> ch0Waveform,
        IReadOnlyList<float> ch1Waveform,
        int sampleRate,
        float ch0PeakAbs,
        float ch1PeakAbs)
    {
        // Null only when both channels are empty. If one side is empty, its RMS comes out as
        // negative infinity and its Goertzel and peak frequency as null, while the other side is
        // still measured.
        if (ch0Waveform.Count == 0 && ch1Waveform.Count == 0)
        {
            return null;
        }

        // Peak levels come from the caller's absolute peaks, not from the waveforms, so they can
        // disagree with the RMS figures if the two were captured differently.
        return new StereoInputChannelDiagnostic(
            ComputeWaveformRmsDbFs(ch0Waveform),
            PeakAbsToDbFs(ch0PeakAbs),
            TryMeasureGoertzel1kDbFs(ch0Waveform, sampleRate),
            TryMeasurePeakFreqHz(ch0Waveform, sampleRate),
            ComputeWaveformRmsDbFs(ch1Waveform),
            PeakAbsToDbFs(ch1PeakAbs),
            TryMeasureGoertzel1kDbFs(ch1Waveform, sampleRate),
            TryMeasurePeakFreqHz(ch1Waveform, sampleRate));
    }

    /// <summary>
    /// Missing levels become negative infinity. Channel 0 wins ties and wins whenever channel 1 is
    /// non-finite. For example ch0 = -60 and ch1 = -40 gives (1, -40, channel1Label), and ch0 =
    /// null with ch1 = -80 gives channel 1.
    /// </summary>
    public static (int ChannelIndex, double Goertzel1kDbFs, string Label) ResolveBestToneChannel(
        StereoInputChannelDiagnostic stereo,
        string channel0Label,
        string channel1Label)
    {
        var ch0 = stereo.Ch0Goertzel1kDbFs ?? double.NegativeInfinity;
        var ch1 = stereo.Ch1Goertzel1kDbFs ?? double.NegativeInfinity;
        if (!double.IsFinite(ch1) || ch0 >= ch1)
        {
            return (0, ch0, channel0Label);
        }

        return (1, ch1, channel1Label);
    }

    /// <summary>
    /// This is a lazy iterator: nothing is measured until it is enumerated, and each enumeration
    /// repeats the Goertzel work. The lines always come in the same order: capture context, levels,
    /// mic_diag, level classification, stereo lines and then hints.
    /// </summary>
    public static IEnumerable<string> BuildDiagnosticLogLines(
        bool requiresPhysicalRef,
        AutoEqSignalPreflightChannelMetrics micMetrics,
        AutoEqSignalPreflightChannelMetrics refMetrics,
        int sampleRate,
        IReadOnlyList<float> micWaveform,
        string micChannelLabel,
        string outChannelLabel,
        int selectedMicChannelIndex,
        StereoInputChannelDiagnostic? stereoDiagnostic,
        string? baseFailMessage = null,
        CheckIoCaptureContext? captureContext = null,
        string channel0Label = "IN 1 / Left",
        string channel1Label = "IN 2 / Right")
    {
        if (captureContext is not null)
        {
            yield return "[CHECK-IO] capture_context "
                + $"rawInputDeviceName=\"{captureContext.RawInputDeviceName}\" "
                + $"rawInputChannelCount={captureContext.RawInputChannelCount.ToString(CultureInfo.InvariantCulture)} "
                + $"captureSampleRate={captureContext.CaptureSampleRate.ToString(CultureInfo.InvariantCulture)} "
                + $"captureFormat=\"{captureContext.CaptureFormat}\" "
                + $"selectedMicChannelIndex={captureContext.SelectedMicChannelIndex.ToString(CultureInfo.InvariantCulture)}";
        }

        // Without a physical reference there are no reference metrics to report, so fixed N/A text
        // is logged and only mic values are printed.
        if (requiresPhysicalRef)
        {
            yield return $"[CHECK-IO] levels refDbfs={FormatDb(refMetrics.RmsDbFs)} micDbfs={FormatDb(micMetrics.RmsDbFs)} requiresPhysicalRef=true";
            yield return $"[CHECK-IO] tone_detect ref={refMetrics.ToneDetected} mic={micMetrics.ToneDetected}";
            yield return $"[CHECK-IO] peak ref={FormatDb(refMetrics.PeakDbFs)} mic={FormatDb(micMetrics.PeakDbFs)}";
        }
        else
        {
            yield return "[CHECK-IO] ref=Internal/Virtual refDbfs=N/A refToneDetect=N/A requiresPhysicalRef=false";
            yield return $"[CHECK-IO] tone_detect mic={micMetrics.ToneDetected}";
            yield return $"[CHECK-IO] peak mic={FormatDb(micMetrics.PeakDbFs)}";
        }

        var goertzel = TryMeasureGoertzel1kDbFs(micWaveform, sampleRate);
        // The toneFreqHz and toneLevelDbfs fields are fixed literals, 1000 Hz and -18 dBFS. They
        // are not measured from the waveform.
        yield return "[CHECK-IO] mic_diag "
            + $"micRmsDbfs={FormatDb(micMetrics.RmsDbFs)} "
            + $"micPeakDbfs={FormatDb(micMetrics.PeakDbFs)} "
            + $"micGoertzel1kDbfs={FormatDb(goertzel ?? double.NegativeInfinity)} "
            + $"micChannel=\"{micChannelLabel}\" "
            + $"outChannel=\"{outChannelLabel}\" "
            + $"toneFreqHz={1000d.ToString("0", CultureInfo.InvariantCulture)} "
            + $"toneLevelDbfs={(-18d).ToString("0", CultureInfo.InvariantCulture)}";

        var levelKind = BetaIoCheckLevelGuideHelper.ClassifyMicLevel(micMetrics, goertzel);
        yield return BetaIoCheckLevelGuideHelper.BuildMicLevelKindLogLine(levelKind, micMetrics, goertzel);
        if (levelKind != BetaIoCheckLevelGuideHelper.MicLevelKind.Healthy)
        {
            // The 1 kHz target of -55 dBFS matches the literal threshold used by the hint builders
            // below.
            yield return "[CHECK-IO] mic_level_target Mục tiêu: Peak -18 đến -6 dBFS, RMS -30 đến -12 dBFS, 1 kHz > -55 dBFS.";
        }

        if (stereoDiagnostic is not null)
        {
            yield return "[CHECK-IO] stereo_mic_diag "
                + $"ch0RmsDbfs={FormatDb(stereoDiagnostic.Ch0RmsDbFs)} "
                + $"ch0PeakDbfs={FormatDb(stereoDiagnostic.Ch0PeakDbFs)} "
                + $"ch0Goertzel1kDbfs={FormatDb(stereoDiagnostic.Ch0Goertzel1kDbFs ?? double.NegativeInfinity)} "
                + $"ch0PeakFreqHz={FormatHz(stereoDiagnostic.Ch0PeakFreqHz)} "
                + $"ch1RmsDbfs={FormatDb(stereoDiagnostic.Ch1RmsDbFs)} "
                + $"ch1PeakDbfs={FormatDb(stereoDiagnostic.Ch1PeakDbFs)} "
                + $"ch1Goertzel1kDbfs={FormatDb(stereoDiagnostic.Ch1Goertzel1kDbFs ?? double.NegativeInfinity)} "
                + $"ch1PeakFreqHz={FormatHz(stereoDiagnostic.Ch1PeakFreqHz)}";

            // Any index other than 0 reads channel 1 here. This differs from
            // TryBuildWrongChannelHint, which only acts on 0 or 1.
            var selectedGoertzel = selectedMicChannelIndex == 0
                ? stereoDiagnostic.Ch0Goertzel1kDbFs
                : stereoDiagnostic.Ch1Goertzel1kDbFs;
            var best = ResolveBestToneChannel(stereoDiagnostic, channel0Label, channel1Label);
            yield return "[CHECK-IO] mic_tone_select "
                + $"selectedMicChannel=\"{micChannelLabel}\" "
                + $"selectedMicGoertzel1kDbfs={FormatDb(selectedGoertzel ?? double.NegativeInfinity)} "
                + $"bestToneChannel=\"{best.Label}\" "
                + $"bestToneGoertzel1kDbfs={FormatDb(best.Goertzel1kDbFs)} "
                + $"bestToneChannelIndex={best.ChannelIndex.ToString(CultureInfo.InvariantCulture)}";
        }

        // The hint collector measures Goertzel again itself, so the hints always agree with the
        // mic_diag line computed above from the same waveform.
        foreach (var hint in CollectMicDiagnosticHints(selectedMicChannelIndex, micMetrics, stereoDiagnostic, sampleRate, micWaveform, baseFailMessage))
        {
            yield return $"[CHECK-IO] mic_hint {hint}";
        }
    }

    /// <summary>
    /// Hints are tried in priority order. A wrong-channel hint comes first, then level-guide hints,
    /// and only if both produced nothing the fallbacks. Within the fallbacks, the clip hint and a
    /// stereo hint can both be added, and the mic RMS hint is a last resort.
    /// </summary>
    public static IReadOnlyList<string> CollectMicDiagnosticHints(
        int selectedMicChannelIndex,
        AutoEqSignalPreflightChannelMetrics micMetrics,
        StereoInputChannelDiagnostic? stereoDiagnostic,
        int sampleRate,
        IReadOnlyList<float> micWaveform,
        string? baseFailMessage)
    {
        var hints = new List<string>();
        var goertzel = TryMeasureGoertzel1kDbFs(micWaveform, sampleRate);
        var levelKind = BetaIoCheckLevelGuideHelper.ClassifyMicLevel(micMetrics, goertzel);
        // Level guidance is shown only when no tone was detected or the base failure is exactly
        // the clipping message. The comparison is ordinal, so any wording change in that message
        // disables this path.
        var showLevelGuidance = !micMetrics.ToneDetected
            || string.Equals(baseFailMessage, "Tín hiệu quá lớn, giảm gain soundcard.", StringComparison.Ordinal);

        if (!micMetrics.ToneDetected && stereoDiagnostic is not null)
        {
            var wrongChannelHint = TryBuildWrongChannelHint(selectedMicChannelIndex, stereoDiagnostic);
            if (wrongChannelHint is not null)
            {
                hints.Add(wrongChannelHint);
            }
        }

        if (hints.Count == 0 && levelKind != BetaIoCheckLevelGuideHelper.MicLevelKind.Healthy && showLevelGuidance)
        {
            hints.AddRange(BetaIoCheckLevelGuideHelper.CollectLevelGuideHints(micMetrics, goertzel));
        }

        if (hints.Count == 0)
        {
            // The clip hint needs both the exact clipping message and a 1 kHz level of at least
            // -55 dBFS. A null Goertzel never qualifies.
            if (string.Equals(baseFailMessage, "Tín hiệu quá lớn, giảm gain soundcard.", StringComparison.Ordinal)
                && goertzel is { } mid
                && mid >= -55d)
            {
                hints.Add(ToneDetectedButClipHintVi);
            }

            // The stereo RMS hint takes precedence. The no-signal hint is tried only when that
            // hint does not apply, because both need a missing tone and stereo data.
            if (!micMetrics.ToneDetected && stereoDiagnostic is not null)
            {
                var stereoHint = TryBuildStereoRmsHighBothGoertzelLowHint(stereoDiagnostic);
                if (stereoHint is not null)
                {
                    hints.Add(stereoHint);
                }
                else
                {
                    var noSignalHint = TryBuildBothChannelsNoInputSignalHint(stereoDiagnostic);
                    if (noSignalHint is not null)
                    {
                        hints.Add(noSignalHint);
                    }
                }
            }

            if (hints.Count == 0 && !micMetrics.ToneDetected)
            {
                var rmsHint = TryBuildMicRmsHighToneMissingHint(micMetrics, goertzel);
                if (rmsHint is not null)
                {
                    hints.Add(rmsHint);
                }
            }
        }

        return hints;
    }

    /// <summary>
    /// Returns a hint only for index 0 or 1, and only when the unselected channel carries the tone
    /// clearly more strongly. For example, selected 0 with ch0 = -70 and ch1 = -50 (a 20 dB gap)
    /// gives the IN 2 hint, while ch0 = -60 and ch1 = -50 (a 10 dB gap) gives null.
    /// </summary>
    public static string? TryBuildWrongChannelHint(int selectedMicChannelIndex, StereoInputChannelDiagnostic stereo)
    {
        var ch0 = stereo.Ch0Goertzel1kDbFs ?? double.NegativeInfinity;
        var ch1 = stereo.Ch1Goertzel1kDbFs ?? double.NegativeInfinity;

        if (selectedMicChannelIndex == 0 && IsGoertzelStrongerOnOtherChannel(ch1, ch0))
        {
            return ToneStrongerOnIn2HintVi;
        }

        if (selectedMicChannelIndex == 1 && IsGoertzelStrongerOnOtherChannel(ch0, ch1))
        {
            return ToneStrongerOnIn1HintVi;
        }

        return null;
    }

    /// <summary>
    /// A non-finite stronger side never counts. If only the weaker side is missing, the stronger
    /// side needs at least -55 dBFS, so -50 against a missing channel returns true and -60 returns
    /// false.
    /// </summary>
    private static bool IsGoertzelStrongerOnOtherChannel(double stronger, double weaker)
    {
        if (!double.IsFinite(stronger))
        {
            return false;
        }

        if (!double.IsFinite(weaker))
        {
            return stronger >= -55d;
        }

        return stronger - weaker >= WrongChannelGoertzelDeltaDb;
    }

    public static string? TryBuildStereoRmsHighBothGoertzelLowHint(StereoInputChannelDiagnostic stereo)
    {
        // Math.Max returns NaN if either RMS is NaN, which the finiteness check then rejects. For
        // example RMS -30 and -80 gives a maximum of -30, which passes the -45 test.
        var maxRms = Math.Max(stereo.Ch0RmsDbFs, stereo.Ch1RmsDbFs);
        if (!double.IsFinite(maxRms) || maxRms <= MicRmsHighForHintDbFs)
        {
            return null;
        }

        var ch0 = stereo.Ch0Goertzel1kDbFs ?? double.NegativeInfinity;
        var ch1 = stereo.Ch1Goertzel1kDbFs ?? double.NegativeInfinity;
        // Both Goertzel values must be present and below -55. A null channel, for example an empty
        // waveform, blocks this hint even when the other channel is loud.
        if (double.IsFinite(ch0) && ch0 < -55d && double.IsFinite(ch1) && ch1 < -55d)
        {
            return StereoRmsHighBothGoertzelLowHintVi;
        }

        return null;
    }

    /// <summary>
    /// Fires only when neither channel's RMS is above -60 dBFS, e.g. -65 and negative infinity.
    /// Goertzel values are not consulted.
    /// </summary>
    public static string? TryBuildBothChannelsNoInputSignalHint(StereoInputChannelDiagnostic stereo)
    {
        if (HasPresentRms(stereo.Ch0RmsDbFs) || HasPresentRms(stereo.Ch1RmsDbFs))
        {
            return null;
        }

        return BothChannelsNoInputSignalHintVi;
    }

    /// <summary>
    /// Needs three things: no tone detected, mic RMS above -45, and a 1 kHz level that is missing
    /// or below -55. For example RMS -40 with Goertzel -70 gives the hint, while Goertzel -50 gives
    /// null.
    /// </summary>
    public static string? TryBuildMicRmsHighToneMissingHint(
        AutoEqSignalPreflightChannelMetrics micMetrics,
        double? goertzel1kDbFs)
    {
        if (micMetrics.ToneDetected)
        {
            return null;
        }

        if (!double.IsFinite(micMetrics.RmsDbFs) || micMetrics.RmsDbFs <= MicRmsHighForHintDbFs)
        {
            return null;
        }

        if (goertzel1kDbFs.HasValue && double.IsFinite(goertzel1kDbFs.Value) && goertzel1kDbFs.Value >= -55d)
        {
            return null;
        }

        return MicRmsHighToneMissingHintVi;
    }

    public static string EnrichFailMessageVi(
        string baseMessage,
        bool usesInternalRefPlayback,
        AutoEqSignalPreflightChannelMetrics micMetrics,
        int sampleRate,
        IReadOnlyList<float> micWaveform,
        int selectedMicChannelIndex,
        StereoInputChannelDiagnostic? stereoDiagnostic)
    {
        // The replacement affects only the displayed text. The hints below still receive the
        // original baseMessage, so the clipping comparison inside them is unaffected.
        var displayMessage = usesInternalRefPlayback
            && string.Equals(baseMessage, "MIC không nhận được tone 1 kHz. Kiểm tra micro, gain hoặc loa có phát ra không.", StringComparison.Ordinal)
            ? MicMissingToneInternalPlaybackMessageVi
            : baseMessage;
        var hints = CollectMicDiagnosticHints(
            selectedMicChannelIndex,
            micMetrics,
            stereoDiagnostic,
            sampleRate,
            micWaveform,
            baseMessage);
        if (hints.Count == 0)
        {
            return displayMessage;
        }

        // Hints are appended after the message, separated by single spaces.
        return displayMessage + " " + string.Join(" ", hints);
    }

    /// <summary>
    /// A null diagnostic yields an empty string so that callers can concatenate the result
    /// unconditionally.
    /// </summary>
    public static string FormatStereoDiagnosticDetail(StereoInputChannelDiagnostic? stereo)
    {
        if (stereo is null)
        {
            return string.Empty;
        }

        return $"stereo ch0Rms={FormatDb(stereo.Ch0RmsDbFs)} ch0G1k={FormatDb(stereo.Ch0Goertzel1kDbFs ?? double.NegativeInfinity)} "
            + $"ch0PeakHz={FormatHz(stereo.Ch0PeakFreqHz)} "
            + $"ch1Rms={FormatDb(stereo.Ch1RmsDbFs)} ch1G1k={FormatDb(stereo.Ch1Goertzel1kDbFs ?? double.NegativeInfinity)} "
            + $"ch1PeakHz={FormatHz(stereo.Ch1PeakFreqHz)}";
    }

    public static string ResolveInternalRefPillText(BetaIoCheckState state, bool playbackStarted)
    {
        // Arm order matters: Checking is matched before the playbackStarted guard, so it always
        // shows "Internal". Only other states can show "Virtual OK".
        return state switch
        {
            BetaIoCheckState.NotChecked => "—",
            BetaIoCheckState.Checking => "Internal",
            _ when playbackStarted => "Virtual OK",
            _ => "Internal",
        };
    }

    public static OperatorStatusKind ResolveInternalRefPillKind(
        BetaIoCheckState state,
        bool playbackStarted)
    {
        // Ready is returned only for a finished check whose playback actually started. All other
        // combinations report Unknown.
        if (state is BetaIoCheckState.NotChecked or BetaIoCheckState.Checking)
        {
            return OperatorStatusKind.Unknown;
        }

        if (!playbackStarted)
        {
            return OperatorStatusKind.Unknown;
        }

        return OperatorStatusKind.Ready;
    }

    private static bool HasPresentRms(double rmsDbFs)
    {
        return double.IsFinite(rmsDbFs) && rmsDbFs > MicRmsSilentForHintDbFs;
    }

    /// <summary>
    /// Empty input gives negative infinity rather than dividing by zero. Squares are summed in
    /// double, so for example a constant 0.5 signal gives a linear RMS of 0.5 before conversion.
    /// </summary>
    private static double ComputeWaveformRmsDbFs(IReadOnlyList<float> samples)
    {
        if (samples.Count == 0)
        {
            return double.NegativeInfinity;
        }

        double sum = 0;
        foreach (var sample in samples)
        {
            sum += sample * sample;
        }

        return InputChannelLevelHelper.LinearToDbfs(Math.Sqrt(sum / samples.Count));
    }

    /// <summary>
    /// Non-positive peaks map straight to negative infinity without calling the converter, and
    /// FormatDb prints them as "N/A".
    /// </summary>
    private static double PeakAbsToDbFs(float peakAbs)
    {
        return peakAbs > 0f ? InputChannelLevelHelper.LinearToDbfs(peakAbs) : double.NegativeInfinity;
    }

    /// <summary>Capture context for Check IO logs.</summary>
    public sealed record CheckIoCaptureContext(
        string RawInputDeviceName,
        int RawInputChannelCount,
        int CaptureSampleRate,
        string CaptureFormat,
        int SelectedMicChannelIndex);

    /// <summary>
    /// RMS and peak fields use negative infinity for a missing channel, while the Goertzel and
    /// peak-frequency fields use null. Readers here convert null to negative infinity before
    /// comparing.
    /// </summary>
    public sealed record StereoInputChannelDiagnostic(
        double Ch0RmsDbFs,
        double Ch0PeakDbFs,
        double? Ch0Goertzel1kDbFs,
        double? Ch0PeakFreqHz,
        double Ch1RmsDbFs,
        double Ch1PeakDbFs,
        double? Ch1Goertzel1kDbFs,
        double? Ch1PeakFreqHz);
}
