/*
 * Judges whether each sweep measurement pass is usable and turns three passes into a confidence
 * report. EvaluatePassFromCapture de-interleaves a capture and checks it for length, level and
 * clipping. It checks the mic channel, and also the reference channel when an external reference
 * is used, and returns a health record. MarkDeconvolutionWeak and MarkFailed downgrade such a
 * record after later processing, and IsDeconvolutionWeak offers one test for that. BuildReport
 * needs exactly three health records and three spectra, compares the spectra pairwise over the
 * full band and the high band, and maps the mean differences and input levels to High, Medium or
 * Low confidence.
 */
using System.Runtime.InteropServices;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;

namespace MineLix.Services.Locked;

/// <summary>
/// Result of BuildReport: the three health records, the confidence with its label and note, and the
/// mean pairwise dB differences over 80 Hz–8 kHz and in the high band; both differences are 99 when
/// the passes were not compared.
/// </summary>
public sealed record GalbevelLockedReliabilityReport(
    GalbevelLockedPassHealth[] Passes,
    GalbevelLockedConfidenceLevel Confidence,
    string ConfidenceLabel,
    string ReliabilityNote,
    double InterPassMeanAbsDiffDb,
    double InterPassHfMeanAbsDiffDb);

public static class GalbevelLockedReliabilityService
{
    public static GalbevelLockedPassHealth EvaluatePassFromCapture(
        IReadOnlyList<float> interleavedCapture,
        int channels,
        Models.SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex)
    {
        // Channel counts below 1 are treated as mono, so the division never divides by zero; a
        // trailing partial frame is dropped, e.g. 1001 samples at 2 channels give 500 frames.
        var ch = Math.Max(1, channels);
        var frames = interleavedCapture.Count / ch;
        // Captures under 512 frames fail before any channel is extracted, and the result reports
        // the frame count.
        if (frames < 512)
        {
            return new GalbevelLockedPassHealth(
                GalbevelLockedPassIssue.RecordedTooShort,
                false,
                "recorded too short",
                "Giữ thời lượng sweep dài hơn hoặc kiểm tra routing mic.",
                0d,
                0d,
                frames);
        }

        if (referenceSource == Models.SweepReferenceSourceKind.ExternalInputChannel)
        {
            if (ch < 2)
            {
                return new GalbevelLockedPassHealth(
                    GalbevelLockedPassIssue.Failed,
                    false,
                    "need 2ch",
                    "External reference cần interface thu ≥ 2 kênh (Focusrite: In1 loopback + In2 mic).",
                    0d,
                    0d,
                    frames);
            }

            // Out-of-range indices are clamped to the first or last channel, which can make two
            // different requested indices land on the same channel; the next check rejects that.
            var refCh = Math.Clamp(refChannelIndex, 0, ch - 1);
            var micCh = Math.Clamp(micChannelIndex, 0, ch - 1);
            if (refCh == micCh)
            {
                return new GalbevelLockedPassHealth(
                    GalbevelLockedPassIssue.Failed,
                    false,
                    "same channel",
                    "Ref và mic không được trùng kênh — chọn Input 1 vs Input 2.",
                    0d,
                    0d,
                    frames);
            }

            // Samples are read without copying when the capture is a List<float> or float[]; any
            // other list type is copied into an array first.
            var span = interleavedCapture as List<float> is { } list
                ? CollectionsMarshal.AsSpan(list)
                : interleavedCapture is float[] arr ? arr.AsSpan() : interleavedCapture.ToArray().AsSpan();

            var refMono = InterleavedAudioDownmix.ExtractChannel(span, ch, refCh);
            var micMono = InterleavedAudioDownmix.ExtractChannel(span, ch, micCh);

            // The reference is checked first, so a failing reference returns its own message and
            // the mic is never examined.
            var refHealth = EvaluateMonoChannelHealth(refMono, "ref");
            if (!refHealth.IsValid)
            {
                return refHealth;
            }

            var micHealth = EvaluateMonoChannelHealth(micMono, "mic");
            if (!micHealth.IsValid)
            {
                return micHealth;
            }

            // A valid result carries only the mic levels; the reference peak and RMS are
            // discarded.
            return new GalbevelLockedPassHealth(
                GalbevelLockedPassIssue.Valid,
                true,
                "valid",
                null,
                micHealth.PeakFs,
                micHealth.RmsFs,
                frames);
        }

        // Without an external reference only the mic channel is examined and refChannelIndex is
        // ignored.
        var micChannel = Math.Clamp(micChannelIndex, 0, ch - 1);
        var mono = InterleavedAudioDownmix.ExtractChannel(
            interleavedCapture is List<float> l2
                ? CollectionsMarshal.AsSpan(l2)
                : interleavedCapture is float[] arr2 ? arr2.AsSpan() : interleavedCapture.ToArray().AsSpan(),
            ch,
            micChannel);
        return EvaluateMonoChannelHealth(mono, "mic");
    }

    /// <summary>
    /// Checks run in a fixed order of length, then low level, then clipping, so a quiet signal is
    /// reported as low input even if a few spikes clip. A role of "ref" selects reference messages,
    /// and any other value gets mic messages.
    /// </summary>
    private static GalbevelLockedPassHealth EvaluateMonoChannelHealth(float[] mono, string role)
    {
        if (mono.Length < 512)
        {
            return new GalbevelLockedPassHealth(
                GalbevelLockedPassIssue.RecordedTooShort,
                false,
                "recorded too short",
                role == "ref"
                    ? "Buffer ref quá ngắn — kiểm tra driver."
                    : "Giữ thời lượng sweep dài hơn hoặc kiểm tra routing mic.",
                0d,
                0d,
                mono.Length);
        }

        double energy = 0d;
        double peak = 0d;
        var clipSamples = 0;
        for (var i = 0; i < mono.Length; i++)
        {
            var sample = mono[i];
            var a = Math.Abs(sample);
            if (a > peak)
            {
                peak = a;
            }

            // Samples at or above 0.985 of full scale count as near clipping.
            if (a >= 0.985f)
            {
                clipSamples++;
            }

            energy += sample * sample;
        }

        var rms = Math.Sqrt(energy / mono.Length);
        // Peak and RMS are in full-scale units, where 1.0 is 0 dBFS; either one under its
        // threshold flags low input.
        if (peak < 0.0015f || rms < 0.00045d)
        {
            return new GalbevelLockedPassHealth(
                GalbevelLockedPassIssue.InputTooLow,
                false,
                "low input",
                role == "ref"
                    ? "Ref input yếu hoặc chưa có loopback — kiểm tra cáp Input 1 và gain."
                    : "Mic input quá yếu / không nghe thấy sweep — tăng gain mic hoặc mức phát.",
                peak,
                rms,
                mono.Length);
        }

        // Any near-full-scale sample also lifts the peak to 0.985, so a single such sample is
        // enough to flag clipping.
        if (peak >= 0.985f || clipSamples > mono.Length / 500)
        {
            return new GalbevelLockedPassHealth(
                GalbevelLockedPassIssue.ClippingSuspected,
                false,
                "clipping suspected",
                role == "ref"
                    ? "Ref input gần clip — giảm gain line-in/loopback."
                    : "Có dấu hiệu clip trên mic, giảm gain và đo lại.",
                peak,
                rms,
                mono.Length);
        }

        return new GalbevelLockedPassHealth(
            GalbevelLockedPassIssue.Valid,
            true,
            "valid",
            null,
            peak,
            rms,
            mono.Length);
    }

    /// <summary>
    /// Keeps the measured levels and frame count and replaces only the issue, validity, label and
    /// detail, e.g. for a pass whose response IsDeconvolutionWeak rejects.
    /// </summary>
    public static GalbevelLockedPassHealth MarkDeconvolutionWeak(GalbevelLockedPassHealth pass, string detail)
    {
        return pass with
        {
            Issue = GalbevelLockedPassIssue.DeconvolutionWeak,
            IsValid = false,
            Label = "deconvolution weak",
            Detail = detail
        };
    }

    /// <summary>
    /// Same as MarkDeconvolutionWeak, but marks the pass as Failed.
    /// </summary>
    public static GalbevelLockedPassHealth MarkFailed(GalbevelLockedPassHealth pass, string detail)
    {
        return pass with
        {
            Issue = GalbevelLockedPassIssue.Failed,
            IsValid = false,
            Label = "failed",
            Detail = detail
        };
    }

    /// <summary>
    /// A non-blank detail wins and is returned trimmed. Otherwise a Vietnamese message is picked by
    /// issue, and Valid or any unlisted issue falls to the generic re-measure text.
    /// </summary>
    public static string FormatPassInvalidReasonVi(GalbevelLockedPassHealth h)
    {
        if (!string.IsNullOrWhiteSpace(h.Detail))
        {
            return h.Detail.Trim();
        }

        return h.Issue switch
        {
            GalbevelLockedPassIssue.InputTooLow =>
                "Tín hiệu vào quá thấp — tăng gain mic hoặc mức phát loa.",
            GalbevelLockedPassIssue.ClippingSuspected =>
                "Có dấu hiệu clipping — giảm gain mic hoặc mức phát.",
            GalbevelLockedPassIssue.RecordedTooShort =>
                "Bản thu quá ngắn — đợi hết sweep hoặc kiểm tra routing/driver.",
            GalbevelLockedPassIssue.DeconvolutionWeak =>
                "Phản hồi sau deconvolution quá yếu/không rõ — tăng SNR và đo lại.",
            GalbevelLockedPassIssue.Failed =>
                "Xử lý sweep/deconvolution thất bại — kiểm tra tín hiệu và đo lại.",
            _ => "Không đủ điều kiện hợp lệ — đo lại pass này."
        };
    }

    /// <summary>
    /// Weak means fewer than 64 points, no finite value, or a spread under 6 dB between the largest
    /// and smallest finite values. NaN and infinite values are skipped, so values from -20 to -15
    /// dB give 5 dB and count as weak.
    /// </summary>
    public static bool IsDeconvolutionWeak(IReadOnlyList<double> magnitudeDb)
    {
        if (magnitudeDb.Count < 64)
        {
            return true;
        }

        var minDb = double.PositiveInfinity;
        var maxDb = double.NegativeInfinity;
        for (var i = 0; i < magnitudeDb.Count; i++)
        {
            var db = magnitudeDb[i];
            if (double.IsNaN(db) || double.IsInfinity(db))
            {
                continue;
            }

            if (db < minDb) minDb = db;
            if (db > maxDb) maxDb = db;
        }

        if (!double.IsFinite(minDb) || !double.IsFinite(maxDb))
        {
            return true;
        }

        var dynamicRange = maxDb - minDb;
        return dynamicRange < 6d;
    }

    public static GalbevelLockedReliabilityReport BuildReport(
        GalbevelLockedPassHealth[] passHealth,
        IReadOnlyList<(double[] Frequencies, double[] MagnitudeDb)> validPasses)
    {
        // Exactly three health records are required; any other count throws instead of returning a
        // report.
        if (passHealth.Length != 3)
        {
            throw new ArgumentException("Galbevel Locked yêu cầu đúng 3 pass.");
        }

        // Any invalid pass, or fewer than three spectra, gives Low with 99 dB differences and
        // skips the comparison.
        if (passHealth.Count(p => p.IsValid) < 3 || validPasses.Count < 3)
        {
            return new GalbevelLockedReliabilityReport(
                passHealth,
                GalbevelLockedConfidenceLevel.Low,
                "Low confidence",
                "Pass lỗi hoặc tín hiệu chưa ổn định, cần đo lại 3 pass.",
                99d,
                99d);
        }

        // The passes are averaged onto a 240-point log grid from 80 Hz to 8 kHz. Only that grid's
        // frequencies are used, and each of the first three passes is interpolated onto it so they
        // can be compared point by point.
        var canonical = SpectrumAverageService.AverageLinearDbOnLogGrid(validPasses, 240, 80d, 8000d);
        var m1 = SpectrumAverageService.InterpolateDbOntoGrid(canonical.FrequenciesHz, validPasses[0].Frequencies, validPasses[0].MagnitudeDb);
        var m2 = SpectrumAverageService.InterpolateDbOntoGrid(canonical.FrequenciesHz, validPasses[1].Frequencies, validPasses[1].MagnitudeDb);
        var m3 = SpectrumAverageService.InterpolateDbOntoGrid(canonical.FrequenciesHz, validPasses[2].Frequencies, validPasses[2].MagnitudeDb);
        var p12 = MeanAbsDiff(m1, m2);
        var p13 = MeanAbsDiff(m1, m3);
        var p23 = MeanAbsDiff(m2, m3);
        // This is the mean of the three pairwise differences, e.g. 1.0, 1.2 and 1.5 dB give 1.23
        // dB, within the High limit.
        var avgDiff = (p12 + p13 + p23) / 3d;

        var hfInterPassDiff = ComputeInterPassHfMeanAbsDiff(validPasses);
        // These thresholds are stricter than those in EvaluateMonoChannelHealth, so a pass can be
        // valid and still keep the confidence from reaching High.
        var lowInputDetected = passHealth.Any(p => p.RmsFs < 0.0008 || p.PeakFs < 0.0025);
        GalbevelLockedConfidenceLevel confidence;
        string note;
        // High needs at most 1.25 dB full-band, at most 2.8 dB HF and no low input. Medium allows
        // low input with at most 2.5 dB and 4.2 dB, and anything else is Low. An HF difference of
        // 0, returned when it cannot be computed, passes both HF limits.
        if (avgDiff <= 1.25d && !lowInputDetected && hfInterPassDiff <= 2.8d)
        {
            confidence = GalbevelLockedConfidenceLevel.High;
            note = "3 passes consistent.";
        }
        else if (avgDiff <= 2.5d && hfInterPassDiff <= 4.2d)
        {
            confidence = GalbevelLockedConfidenceLevel.Medium;
            note = lowInputDetected
                ? "Input hơi thấp, nên tăng level nhẹ rồi đo lại để chắc hơn."
                : hfInterPassDiff > 2.8d
                    ? "HF giữa các pass hơi khác nhau — correction vẫn dùng được, cân nhắc đo lại nếu cần HF chặt."
                    : "Passes khá gần nhau, có thể dùng correction.";
        }
        else
        {
            confidence = GalbevelLockedConfidenceLevel.Low;
            note = lowInputDetected ? "Input too low, increase level and re-measure." : "Passes vary too much, re-measure.";
        }

        // The label comes from the enum name, e.g. "Medium confidence".
        return new GalbevelLockedReliabilityReport(
            passHealth,
            confidence,
            $"{confidence} confidence",
            note,
            avgDiff,
            hfInterPassDiff);
    }

    /// <summary>
    /// Mean |ΔdB| between the three passes in the HF band from 6 kHz up to the passes' upper frequency limit.
    /// </summary>
    private static double ComputeInterPassHfMeanAbsDiff(IReadOnlyList<(double[] Frequencies, double[] MagnitudeDb)> validPasses)
    {
        // Any exception below yields 0, which the confidence rules treat as full agreement.
        try
        {
            var f0 = validPasses[0].Frequencies;
            if (f0.Length < 8)
            {
                return 0d;
            }

            // The band's upper edge is 92% of the first pass's top frequency, bounded to 4–16 kHz,
            // so a top of 20 kHz gives 16,000 Hz. The 6 kHz constant is the lower edge, and the
            // band is skipped unless the upper edge is more than 200 Hz above it, which needs a
            // top above about 6.74 kHz.
            var capExcl = f0[^1];
            var fmin = Math.Min(16_000d, Math.Max(4000d, capExcl * 0.92d));
            const double fmaxHf = 6000d;
            if (fmaxHf >= fmin - 200d)
            {
                return 0d;
            }

            // A coarser 96-point log grid spans only the HF band, and each pass is interpolated
            // onto it as in BuildReport.
            var canon = SpectrumAverageService.AverageLinearDbOnLogGrid(validPasses, 96, fmaxHf, fmin);
            var a = SpectrumAverageService.InterpolateDbOntoGrid(canon.FrequenciesHz, validPasses[0].Frequencies, validPasses[0].MagnitudeDb);
            var b = SpectrumAverageService.InterpolateDbOntoGrid(canon.FrequenciesHz, validPasses[1].Frequencies, validPasses[1].MagnitudeDb);
            var c = SpectrumAverageService.InterpolateDbOntoGrid(canon.FrequenciesHz, validPasses[2].Frequencies, validPasses[2].MagnitudeDb);
            return (MeanAbsDiff(a, b) + MeanAbsDiff(a, c) + MeanAbsDiff(b, c)) / 3d;
        }
        catch
        {
            return 0d;
        }
    }

    /// <summary>
    /// Only the overlapping length is compared; an empty input returns the same 99 dB value used
    /// for an invalid report.
    /// </summary>
    private static double MeanAbsDiff(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        var count = Math.Min(a.Count, b.Count);
        if (count == 0)
        {
            return 99d;
        }

        double sum = 0d;
        for (var i = 0; i < count; i++)
        {
            sum += Math.Abs(a[i] - b[i]);
        }

        return sum / count;
    }
}
