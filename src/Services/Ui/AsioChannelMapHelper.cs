/*
 * Holds the default ASIO assignment: excitation on output 0, reference on output 1, REF on input 0
 * and MIC on input 1. It turns channel indices into an AudioChannelMapping, display labels and
 * routing summaries through IoChannelLabelHelper. The summaries substitute these defaults for null
 * channels. TryValidateForMeasure leaves the checking to SweepPlaybackChannelRouter and only
 * rewrites its error prefix.
 */
using System.Collections.Generic;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;

namespace MineLix.Services.Ui;

/// <summary>Beta operator labels for ASIO excitation/reference outputs and REF/MIC inputs.</summary>
public static class AsioChannelMapHelper
{
    public const int DefaultExcitationOutputIndex = 0;
    public const int DefaultReferenceOutputIndex = 1;
    public const int DefaultRefInputIndex = 0;
    public const int DefaultMicInputIndex = 1;

    /// <summary>
    /// Passed to the label builder as the upper bound together with the requested count.
    /// </summary>
    public const int MaxChannelOptions = 32;

    public static IReadOnlyList<string> BuildOutputLabels(int maxChannels = MaxChannelOptions) =>
        IoChannelLabelHelper.BuildAsioChannelLabels("OUT", maxChannels, MaxChannelOptions);

    public static IReadOnlyList<string> BuildInputLabels(int maxChannels = MaxChannelOptions) =>
        IoChannelLabelHelper.BuildAsioChannelLabels("IN", maxChannels, MaxChannelOptions);

    /// <summary>
    /// The excitation output is stored as OutputLeftChannel and the reference output as
    /// OutputRightChannel. The Note is the same for every argument set.
    /// </summary>
    public static AudioChannelMapping BuildMapping(
        int excitationOutputIndex,
        int referenceOutputIndex,
        int refInputIndex,
        int micInputIndex) =>
        new()
        {
            OutputLeftChannel = excitationOutputIndex,
            OutputRightChannel = referenceOutputIndex,
            ReferenceInputChannel = refInputIndex,
            MicrophoneInputChannel = micInputIndex,
            Note = "Smaart ASIO TF channel map",
        };

    public static AudioChannelMapping DefaultSmaartMapping() =>
        BuildMapping(
            DefaultExcitationOutputIndex,
            DefaultReferenceOutputIndex,
            DefaultRefInputIndex,
            DefaultMicInputIndex);

    /// <summary>
    /// Null channels fall back to the defaults, except ref-out. For ref-out, null or a negative
    /// index prints "none", which lets a mapping carry no reference output.
    /// </summary>
    public static string FormatRoutingSummary(AudioChannelMapping mapping)
    {
        var excitation = IoChannelLabelHelper.FormatAsioChannelShort(
            "OUT",
            mapping.OutputLeftChannel ?? DefaultExcitationOutputIndex);
        var refOut = mapping.OutputRightChannel is { } r && r >= 0
            ? IoChannelLabelHelper.FormatAsioChannelShort("OUT", r)
            : "none";
        var refIn = IoChannelLabelHelper.FormatAsioChannelShort(
            "IN",
            mapping.ReferenceInputChannel ?? DefaultRefInputIndex);
        var mic = IoChannelLabelHelper.FormatAsioChannelShort(
            "IN",
            mapping.MicrophoneInputChannel ?? DefaultMicInputIndex);

        return $"ASIO · excitation {excitation} · ref-out {refOut} · REF {refIn} · MIC {mic}";
    }

    /// <summary>
    /// Leaves out the reference output. Arguments go to FormatBetaIoRoutingCompact in REF, MIC,
    /// excitation order.
    /// </summary>
    public static string FormatSmaartRoutingCompact(AudioChannelMapping mapping)
    {
        var refIn = IoChannelLabelHelper.FormatAsioChannelShort(
            "IN",
            mapping.ReferenceInputChannel ?? DefaultRefInputIndex);
        var mic = IoChannelLabelHelper.FormatAsioChannelShort(
            "IN",
            mapping.MicrophoneInputChannel ?? DefaultMicInputIndex);
        var excitation = IoChannelLabelHelper.FormatAsioChannelShort(
            "OUT",
            mapping.OutputLeftChannel ?? DefaultExcitationOutputIndex);

        return IoChannelLabelHelper.FormatBetaIoRoutingCompact(refIn, mic, excitation);
    }

    /// <summary>
    /// On success the router's errorMessage is returned as it is. On failure, only the "ASIO
    /// channel map invalid:" prefix is shortened, using ordinal matching, and a null message stays
    /// null.
    /// </summary>
    public static bool TryValidateForMeasure(
        AudioChannelMapping mapping,
        int playbackChannels,
        int captureChannels,
        out string? errorMessage)
    {
        if (SweepPlaybackChannelRouter.ValidateChannelMap(
            mapping,
            playbackChannels,
            captureChannels,
            out errorMessage))
        {
            return true;
        }

        errorMessage = errorMessage?.Replace(
            "ASIO channel map invalid:",
            "ASIO channel map:",
            StringComparison.Ordinal);
        return false;
    }
}
