/*
 * Turns MIC and REF tone measurements into an AutoEQ preflight verdict. Evaluate grades each
 * channel with EvaluateChannel, merges the two grades in ResolveOverallStatus, picks one message
 * with BuildFailReason, and stamps the result with a hashed fingerprint of routing plus rounded
 * levels. Routing fingerprints are pipe-joined strings that callers store and later check with
 * RoutingFingerprintsMatch or ShouldInvalidate to tell whether the routing has changed. The class
 * holds only constants, so its methods can be called in any order.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>
/// Classifies MIC/REF tone preflight using operator-facing RMS/Peak (dBFS), not BandPower.
/// BandPower may be logged as diagnostics only.
/// </summary>
public static class AutoEqSignalPreflightEvaluator
{
    public const double DefaultToneLevelDbFs = -12.0;
    public const double DefaultToneDurationSeconds = 5.0;
    public const double DefaultToneFrequencyHz = 1000.0;
    public const double PeakClipDbFs = -6.0;
    public const double PeakAbsClipLinear = 0.985f;
    /// <summary>
    /// RMS windows per channel: below the minimum grades Low, and above the maximum grades
    /// Clipping. REF's window starts 10 dB higher and ends 6 dB higher than MIC's.
    /// </summary>
    public const double MicMinRmsDbFs = -45.0;
    public const double MicMaxRmsDbFs = -18.0;
    public const double RefMinRmsDbFs = -35.0;
    public const double RefMaxRmsDbFs = -12.0;

    public const string MicLowMessage =
        "MIC level low — increase mic gain or move mic closer. Target MIC RMS: -45 to -18 dBFS.";
    public const string RefLowMessage =
        "REF level low — increase ref input gain or output/ref routing. Target REF RMS: -35 to -12 dBFS.";
    public const string MicMissingMessage =
        "MIC signal missing — check mic input, phantom power, or selected channel.";
    public const string RefMissingMessage =
        "REF signal missing — check loopback/reference input or output routing.";
    public const string ClippingMessage =
        "Signal clipping — reduce output level or input gain.";

    /// <summary>
    /// Fail result with no measurements: both channels are Missing and the levels are left unset.
    /// The guard message is kept as the only warning when it has visible text. The
    /// "|audio-unavailable" suffix keeps this fingerprint distinct from the 16-character hash that
    /// Evaluate stores.
    /// </summary>
    public static AutoEqSignalPreflightResult CreateAudioDeviceUnavailableResult(
        AutoEqSignalPreflightRoutingContext routing,
        string? guardMessage = null,
        DateTime? createdAtUtc = null)
    {
        var result = new AutoEqSignalPreflightResult
        {
            CreatedAtUtc = createdAtUtc ?? DateTime.UtcNow,
            ToneFrequencyHz = DefaultToneFrequencyHz,
            ToneDurationSeconds = DefaultToneDurationSeconds,
            ToneLevelDbFs = DefaultToneLevelDbFs,
            MicStatus = AutoEqSignalChannelStatus.Missing,
            RefStatus = AutoEqSignalChannelStatus.Missing,
            MicToneDetected = false,
            RefToneDetected = false,
            Status = AutoEqSignalPreflightStatus.Fail,
            FailReason = "Audio device not connected. Open Settings and select ASIO device.",
            WarningMessages = string.IsNullOrWhiteSpace(guardMessage)
                ? Array.Empty<string>()
                : new[] { guardMessage },
        };
        result.Fingerprint = BuildRoutingFingerprint(routing) + "|audio-unavailable";
        return result;
    }

    public static AutoEqSignalPreflightResult Evaluate(
        AutoEqSignalPreflightChannelMetrics mic,
        AutoEqSignalPreflightChannelMetrics reference,
        AutoEqSignalPreflightRoutingContext routing,
        DateTime? createdAtUtc = null)
    {
        var micStatus = EvaluateChannel(mic, false, out var micWarnings);
        var refStatus = EvaluateChannel(reference, true, out var refWarnings);
        // Duplicates are dropped by exact text, so when both channels exceed their RMS ceiling,
        // ClippingMessage appears once.
        var warnings = micWarnings.Concat(refWarnings).Distinct(StringComparer.Ordinal).ToArray();
        var overall = ResolveOverallStatus(micStatus, refStatus);
        // When the worst grade is Low the status is Warning, so the low message reaches only
        // WarningMessages and FailReason stays null.
        string? failReason = overall is AutoEqSignalPreflightStatus.Fail
            ? BuildFailReason(micStatus, refStatus)
            : null;

        var result = new AutoEqSignalPreflightResult
        {
            CreatedAtUtc = createdAtUtc ?? DateTime.UtcNow,
            ToneFrequencyHz = DefaultToneFrequencyHz,
            ToneDurationSeconds = DefaultToneDurationSeconds,
            ToneLevelDbFs = DefaultToneLevelDbFs,
            MicStatus = micStatus,
            RefStatus = refStatus,
            MicRmsDbFs = mic.RmsDbFs,
            MicPeakDbFs = mic.PeakDbFs,
            RefRmsDbFs = reference.RmsDbFs,
            RefPeakDbFs = reference.PeakDbFs,
            MicToneDetected = mic.ToneDetected,
            RefToneDetected = reference.ToneDetected,
            MicToneStabilityScore = mic.ToneStabilityScore,
            RefToneStabilityScore = reference.ToneStabilityScore,
            Status = overall,
            WarningMessages = warnings,
            FailReason = failReason,
        };
        result.Fingerprint = BuildResultFingerprint(mic, reference, routing);
        return result;
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit decides: clipping, wrong tone, missing,
    /// unstable, below range, above range, then peak. So a channel with no tone but a -5 dBFS peak
    /// reads Clipping, not Missing. Only the Low and above-range outcomes set warnings.
    /// </summary>
    public static AutoEqSignalChannelStatus EvaluateChannel(
        AutoEqSignalPreflightChannelMetrics metrics,
        bool isReference,
        out IReadOnlyList<string> warnings)
    {
        warnings = Array.Empty<string>();
        var minRms = isReference ? RefMinRmsDbFs : MicMinRmsDbFs;
        var maxRms = isReference ? RefMaxRmsDbFs : MicMaxRmsDbFs;
        var lowMessage = isReference ? RefLowMessage : MicLowMessage;

        if (IsClipping(metrics))
            return AutoEqSignalChannelStatus.Clipping;

        if (metrics.WrongTone)
            return AutoEqSignalChannelStatus.WrongTone;

        // Missing includes any RMS at or below -60 dBFS, so a detected tone at -61 reads Missing
        // rather than Low.
        if (!metrics.ToneDetected || !double.IsFinite(metrics.RmsDbFs) || metrics.RmsDbFs <= -60.0)
            return AutoEqSignalChannelStatus.Missing;

        if (metrics.ToneStabilityScore < AutoEqSignalPreflightToneAnalyzer.MinStabilityScore)
            return AutoEqSignalChannelStatus.Unstable;

        // Example: a stable MIC tone at -50 dBFS is under -45, so it reads Low with MicLowMessage.
        if (metrics.RmsDbFs < minRms)
        {
            warnings = new[] { lowMessage };
            return AutoEqSignalChannelStatus.Low;
        }

        // RMS above the ceiling counts as clipping even when the peak is under -6 dBFS, e.g. MIC
        // RMS -15 against the -18 ceiling.
        if (metrics.RmsDbFs > maxRms)
        {
            warnings = new[] { ClippingMessage };
            return AutoEqSignalChannelStatus.Clipping;
        }

        if (double.IsFinite(metrics.PeakDbFs) && metrics.PeakDbFs >= PeakClipDbFs)
            return AutoEqSignalChannelStatus.Clipping;

        return AutoEqSignalChannelStatus.Ok;
    }

    /// <summary>
    /// Any one test suffices: a linear peak at or above 0.985, the classifier's Clip band, or a
    /// finite dB peak at or above -6.
    /// </summary>
    public static bool IsClipping(AutoEqSignalPreflightChannelMetrics metrics) =>
        metrics.PeakAbsLinear >= PeakAbsClipLinear ||
        LiveSignalClassifier.ClassifyCold(metrics.PeakDbFs, metrics.PeakAbsLinear) == LiveSignalBand.Clip ||
        (double.IsFinite(metrics.PeakDbFs) && metrics.PeakDbFs >= PeakClipDbFs);

    /// <summary>
    /// Pass needs both channels Ok. Warning needs each channel Ok or Low, with at least one Low.
    /// Any other status on either side, including NotTested, gives Fail.
    /// </summary>
    public static AutoEqSignalPreflightStatus ResolveOverallStatus(
        AutoEqSignalChannelStatus mic,
        AutoEqSignalChannelStatus reference)
    {
        if (mic == AutoEqSignalChannelStatus.Ok && reference == AutoEqSignalChannelStatus.Ok)
            return AutoEqSignalPreflightStatus.Pass;
        if ((mic == AutoEqSignalChannelStatus.Low || mic == AutoEqSignalChannelStatus.Ok) &&
            (reference == AutoEqSignalChannelStatus.Low || reference == AutoEqSignalChannelStatus.Ok))
            return AutoEqSignalPreflightStatus.Warning;
        return AutoEqSignalPreflightStatus.Fail;
    }

    /// <summary>
    /// Priority order: clipping on either channel, MIC missing, REF missing, MIC low, REF low,
    /// unstable, wrong tone, then generic text. The Low branches matter when the other channel
    /// fails for a lower-ranked reason, e.g. MIC Low with REF Unstable returns MicLowMessage.
    /// </summary>
    public static string? BuildFailReason(AutoEqSignalChannelStatus mic, AutoEqSignalChannelStatus reference)
    {
        if (mic == AutoEqSignalChannelStatus.Clipping || reference == AutoEqSignalChannelStatus.Clipping)
            return ClippingMessage;
        if (mic == AutoEqSignalChannelStatus.Missing)
            return MicMissingMessage;
        if (reference == AutoEqSignalChannelStatus.Missing)
            return RefMissingMessage;
        if (mic == AutoEqSignalChannelStatus.Low)
            return MicLowMessage;
        if (reference == AutoEqSignalChannelStatus.Low)
            return RefLowMessage;
        if (mic == AutoEqSignalChannelStatus.Unstable || reference == AutoEqSignalChannelStatus.Unstable)
            return "Tone unstable — check routing and keep levels steady during test.";
        if (mic == AutoEqSignalChannelStatus.WrongTone || reference == AutoEqSignalChannelStatus.WrongTone)
            return "Wrong tone detected — verify 1 kHz output and reference routing.";
        return "Signal preflight failed.";
    }

    /// <summary>
    /// The ASIO form keys on the driver, sample rate, MIC and REF channel indexes and reference
    /// selection, but omits device IDs, e.g. "Drv|48000|0|1|0|asio-stable". A blank driver name
    /// falls back to the legacy form.
    /// </summary>
    public static string BuildRoutingFingerprint(AutoEqSignalPreflightRoutingContext routing)
    {
        // Prefer callback-layout stable fields to avoid false invalidation between test launches.
        if (routing.IsAsioMeasurementSetup && !string.IsNullOrWhiteSpace(routing.AsioDriverName))
        {
            return string.Join("|",
                routing.AsioDriverName,
                routing.SampleRate.ToString(CultureInfo.InvariantCulture),
                routing.MicInputChannelIndex.ToString(CultureInfo.InvariantCulture),
                routing.RefInputChannelIndex.ToString(CultureInfo.InvariantCulture),
                routing.ReferenceSelectionIndex.ToString(CultureInfo.InvariantCulture),
                "asio-stable");
        }

        return BuildLegacyRoutingFingerprint(routing);
    }

    /// <summary>
    /// A stored value matches if it equals either the current or the legacy form for this routing,
    /// so a legacy-form value saved on an ASIO setup still matches. A blank stored value never
    /// matches.
    /// </summary>
    public static bool RoutingFingerprintsMatch(string? storedFingerprint, AutoEqSignalPreflightRoutingContext routing)
    {
        if (string.IsNullOrWhiteSpace(storedFingerprint))
            return false;

        var current = BuildRoutingFingerprint(routing);
        if (string.Equals(storedFingerprint, current, StringComparison.Ordinal))
            return true;

        var legacy = BuildLegacyRoutingFingerprint(routing);
        return string.Equals(storedFingerprint, legacy, StringComparison.Ordinal);
    }

    /// <summary>
    /// Null device IDs become placeholders so the string always has seven fields; the last field
    /// separates ASIO from WASAPI.
    /// </summary>
    private static string BuildLegacyRoutingFingerprint(AutoEqSignalPreflightRoutingContext routing)
    {
        return string.Join("|",
            routing.InputDeviceId ?? "no-input",
            routing.OutputDeviceId ?? "no-output",
            routing.SampleRate.ToString(CultureInfo.InvariantCulture),
            routing.MicInputChannelIndex.ToString(CultureInfo.InvariantCulture),
            routing.RefInputChannelIndex.ToString(CultureInfo.InvariantCulture),
            routing.ReferenceSelectionIndex.ToString(CultureInfo.InvariantCulture),
            routing.IsAsioMeasurementSetup ? "asio" : "wasapi");
    }

    /// <summary>
    /// A blank stored value means there is nothing to invalidate. Otherwise any exact-text
    /// difference invalidates, with no legacy fallback as in RoutingFingerprintsMatch.
    /// </summary>
    public static bool ShouldInvalidate(string? storedFingerprint, string currentFingerprint)
    {
        if (string.IsNullOrWhiteSpace(storedFingerprint))
            return false;
        return !string.Equals(storedFingerprint, currentFingerprint, StringComparison.Ordinal);
    }

    /// <summary>
    /// The input is the routing fingerprint, the four levels at one decimal and the two tone flags,
    /// ending like "|-20.0|-8.5|-18.0|-7.2|11"; stability is not included. Only the first 8 bytes
    /// of the SHA-256 digest are kept, giving 16 uppercase hex characters.
    /// </summary>
    public static string BuildResultFingerprint(
        AutoEqSignalPreflightChannelMetrics mic,
        AutoEqSignalPreflightChannelMetrics reference,
        AutoEqSignalPreflightRoutingContext routing)
    {
        var sb = new StringBuilder();
        sb.Append(BuildRoutingFingerprint(routing));
        sb.Append('|');
        sb.Append(Format(mic.RmsDbFs));
        sb.Append('|');
        sb.Append(Format(mic.PeakDbFs));
        sb.Append('|');
        sb.Append(Format(reference.RmsDbFs));
        sb.Append('|');
        sb.Append(Format(reference.PeakDbFs));
        sb.Append('|');
        sb.Append(mic.ToneDetected ? '1' : '0');
        sb.Append(reference.ToneDetected ? '1' : '0');

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(bytes.AsSpan(0, 8));
    }

    /// <summary>
    /// NaN and both infinities all become "nan", so they hash alike.
    /// </summary>
    private static string Format(double db) =>
        double.IsFinite(db) ? db.ToString("0.0", CultureInfo.InvariantCulture) : "nan";
}
