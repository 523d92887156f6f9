/*
 * Builds routing snapshots for ASIO and WASAPI measurement, checking channel indices against
 * device channel counts, and maps WASAPI choices onto an AudioChannelMapping. It also formats log
 * lines from those snapshots. Each snapshot builder runs its checks in a fixed order and keeps
 * only the first failure as InvalidReason, so IsValid is true only when none fail.
 * FormatCheckIoRoutingLog picks its format from the Mode string the builders write, so the two
 * must stay in step. Measure logs reuse the check log with a different tag.
 */
using MineLix.Models;
using MineLix.Services.Audio.Backends;

namespace MineLix.Services.Ui;

/// <summary>
/// Drarilin 1.8.9.2 — operator measurement routing: explicit input/output channel indices,
/// human-readable logs, and validation before measure.
/// </summary>
public static class OperatorIoRoutingHelper
{
    /// <summary>
    /// A message for callers to show for an invalid snapshot; the methods here do not use it.
    /// </summary>
    public const string InvalidRoutingMessageVi =
        "I/O routing chưa hợp lệ. Vui lòng kiểm tra lại REF / MIC / OUT channel.";

    public static OperatorIoRoutingSnapshot BuildAsioSnapshot(
        string driverName,
        int refInputIndex,
        int micInputIndex,
        int outputIndex,
        int refOutputIndex,
        int maxInputs,
        int maxOutputs)
    {
        // Labels are formatted before validation, so an invalid snapshot still carries a label for
        // every index.
        var refLabel = FormatInputLabel(refInputIndex);
        var micLabel = FormatInputLabel(micInputIndex);
        var outLabel = FormatOutputLabel(outputIndex);
        var refOutLabel = FormatOutputLabel(refOutputIndex);

        string? error = null;
        // Fewer than two inputs fails first, before any range check, because REF and MIC need
        // separate channels.
        if (maxInputs < 2)
        {
            error = "Thiết bị input chỉ có 1 kênh, không đủ REF + MIC.";
        }
        else if (refInputIndex < 0 || refInputIndex >= maxInputs)
        {
            // Indices are zero-based against a count: with maxInputs 4, indices 0–3 pass and 4
            // fails. The "max" in the message is the count, not the highest index.
            error = $"REF input index {refInputIndex} out of range (max {maxInputs})";
        }
        else if (micInputIndex < 0 || micInputIndex >= maxInputs)
        {
            error = $"MIC input index {micInputIndex} out of range (max {maxInputs})";
        }
        else if (refInputIndex == micInputIndex)
        {
            error = "REF và MIC không được trùng kênh.";
        }
        else if (outputIndex < 0 || outputIndex >= maxOutputs)
        {
            error = $"Output index {outputIndex} out of range (max {maxOutputs})";
        }
        else if (refOutputIndex >= 0 && refOutputIndex >= maxOutputs)
        {
            error = $"REF OUT index {refOutputIndex} out of range (max {maxOutputs})";
        }
        else if (refOutputIndex >= 0 && refOutputIndex == outputIndex)
        {
            error = "REF Send output must differ from Speaker output.";
        }

        return new OperatorIoRoutingSnapshot(
            Mode: "SmaartAsioTf",
            DriverOrDeviceSummary: driverName ?? "—",
            RefInputChannelIndex: refInputIndex,
            MicInputChannelIndex: micInputIndex,
            OutputChannelIndex: outputIndex,
            RefOutputChannelIndex: refOutputIndex,
            RefLabel: refLabel,
            MicLabel: micLabel,
            OutLabel: outLabel,
            RefOutLabel: refOutLabel,
            IsValid: error is null,
            InvalidReason: error);
    }

    public static OperatorIoRoutingSnapshot BuildWasapiSnapshot(
        string outputDeviceName,
        string micDeviceName,
        int refInputIndex,
        int micInputIndex,
        int outputIndex,
        bool requiresExternalRef,
        int micChannelCount,
        int outputChannelCount,
        int refOutputIndex = -1,
        bool usesStereoLrExternalRef = false)
    {
        // Without an external REF the label is the literal "Internal"; the WASAPI log formatter
        // detects internal playback by that exact string.
        var refLabel = requiresExternalRef
            ? FormatWasapiInputLabel(refInputIndex, micChannelCount >= 2)
            : "Internal";
        var micLabel = FormatWasapiInputLabel(micInputIndex, micChannelCount >= 2);
        var outLabel = FormatWasapiOutputLabel(outputIndex);
        // The REF OUT label is filled only in stereo L/R external-REF mode with a non-negative
        // index; otherwise it is "—".
        var refOutLabel = usesStereoLrExternalRef && refOutputIndex >= 0
            ? FormatWasapiOutputLabel(refOutputIndex)
            : "—";

        var summary = FormatWasapiDeviceSummary(outputDeviceName, micDeviceName);
        string? error = null;
        // Checks run in this order: channel counts, MIC, output, then the REF checks only when an
        // external REF is required. With micChannelCount 1, REF index 1 fails on range first,
        // while REF index 0 reaches the single-channel message.
        if (micChannelCount < 1 || outputChannelCount < 1)
        {
            error = "Device channel count unavailable";
        }
        else if (micInputIndex < 0 || micInputIndex >= micChannelCount)
        {
            error = $"MIC input index {micInputIndex} out of range (max {micChannelCount})";
        }
        else if (outputIndex < 0 || outputIndex >= outputChannelCount)
        {
            error = $"Output index {outputIndex} out of range (max {outputChannelCount})";
        }
        else if (requiresExternalRef && (refInputIndex < 0 || refInputIndex >= micChannelCount))
        {
            error = $"REF input index {refInputIndex} out of range (max {micChannelCount})";
        }
        else if (requiresExternalRef && micChannelCount < 2)
        {
            error = "Thiết bị input chỉ có 1 kênh, không đủ REF + MIC.";
        }
        else if (requiresExternalRef && refInputIndex == micInputIndex)
        {
            error = "REF và MIC không được trùng kênh.";
        }
        else if (usesStereoLrExternalRef && (refOutputIndex < 0 || refOutputIndex >= outputChannelCount))
        {
            error = $"REF OUT index {refOutputIndex} out of range (max {outputChannelCount})";
        }
        else if (usesStereoLrExternalRef && refOutputIndex == outputIndex)
        {
            error = "REF Send output must differ from Speaker output.";
        }

        // The mode string written here is what the log formatter later branches on.
        var mode = usesStereoLrExternalRef
            ? "StereoLrExternalRef"
            : "StandardWASAPI";

        return new OperatorIoRoutingSnapshot(
            Mode: mode,
            DriverOrDeviceSummary: summary,
            RefInputChannelIndex: refInputIndex,
            MicInputChannelIndex: micInputIndex,
            OutputChannelIndex: outputIndex,
            RefOutputChannelIndex: refOutputIndex,
            RefLabel: refLabel,
            MicLabel: micLabel,
            OutLabel: outLabel,
            RefOutLabel: refOutLabel,
            IsValid: error is null,
            InvalidReason: error);
    }

    public static AudioChannelMapping BuildWasapiOperatorChannelMapping(
        int micInputIndex,
        int outputIndex,
        bool requiresExternalRef,
        int refInputIndex,
        int refOutputIndex = -1,
        bool usesStereoLrExternalRef = false)
    {
        // Without an external REF, the reference channel is whichever of 0 and 1 the mic is not.
        // Mic 0 gives reference 1, while mic 1 or mic 3 gives 0.
        var referenceInput = requiresExternalRef
            ? refInputIndex
            : (micInputIndex == 0 ? 1 : 0);

        // In stereo L/R mode the right output carries the REF send. Otherwise both sides use the
        // speaker output, so output 2 gives left 2 and right 2.
        var outputRight = usesStereoLrExternalRef && refOutputIndex >= 0
            ? refOutputIndex
            : outputIndex;

        return new AudioChannelMapping
        {
            ReferenceInputChannel = referenceInput,
            MicrophoneInputChannel = micInputIndex,
            OutputLeftChannel = outputIndex,
            OutputRightChannel = outputRight,
            Note = usesStereoLrExternalRef
                ? "WASAPI Stereo L/R External REF"
                : "WASAPI Operator I/O",
        };
    }

    public static string FormatCheckIoRoutingLog(OperatorIoRoutingSnapshot snapshot)
    {
        // Any mode other than the ASIO string, including an unknown one, gets the WASAPI format.
        if (snapshot.Mode != "SmaartAsioTf")
        {
            return FormatWasapiCheckIoRoutingLog(snapshot);
        }

        return $"[CHECK-IO-ROUTING] mode=ASIO_PRO driver=\"{snapshot.DriverOrDeviceSummary}\" " +
               $"REF input={snapshot.RefLabel} MIC input={snapshot.MicLabel} speakerOut={snapshot.OutLabel} " +
               $"refSend={(snapshot.RefOutputChannelIndex >= 0 ? snapshot.RefOutLabel : "optional")}";
    }

    private static string FormatWasapiCheckIoRoutingLog(OperatorIoRoutingSnapshot snapshot)
    {
        // An ordinal match on the "Internal" label set by BuildWasapiSnapshot decides the REF
        // source.
        var refSource = string.Equals(snapshot.RefLabel, "Internal", StringComparison.Ordinal)
            ? "InternalPlayback"
            : "ExternalRefInput";
        var refCh = refSource == "ExternalRefInput"
            ? snapshot.RefLabel
            : "Internal/Virtual";
        // This is based on the index, not the mode, so a non-negative index outside stereo mode
        // logs the label "—".
        var refOut = snapshot.RefOutputChannelIndex >= 0 ? snapshot.RefOutLabel : "—";
        return $"[CHECK-IO-ROUTING] mode={snapshot.Mode} device=\"{snapshot.DriverOrDeviceSummary}\" " +
               $"refSource={refSource} refCh={refCh} micCh={snapshot.MicLabel} outCh={snapshot.OutLabel} refOut={refOut}";
    }

    public static string FormatMeasureRoutingLog(OperatorIoRoutingSnapshot snapshot)
    {
        // The measure log matches the check log except for its tag, swapped by an ordinal string
        // replace.
        return FormatCheckIoRoutingLog(snapshot).Replace("[CHECK-IO-ROUTING]", "[MEASURE-ROUTING]", StringComparison.Ordinal);
    }

    private static string FormatInputLabel(int index) =>
        IoChannelLabelHelper.FormatAsioChannelLabel("IN", index);

    private static string FormatOutputLabel(int index) =>
        IoChannelLabelHelper.FormatAsioChannelLabel("OUT", index);

    private static string FormatWasapiInputLabel(int index, bool stereoCapable) =>
        IoChannelLabelHelper.FormatWasapiInputLabel(index, stereoCapable);

    private static string FormatWasapiOutputLabel(int index) =>
        IoChannelLabelHelper.FormatWasapiOutputLabel(index);

    /// <summary>
    /// Null device names are shown as "—" in the summary.
    /// </summary>
    private static string FormatWasapiDeviceSummary(string outputDevice, string micDevice) =>
        $"out=\"{outputDevice ?? "—"}\" mic=\"{micDevice ?? "—"}\"";
}
