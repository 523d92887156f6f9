/*
 * Maps the RTA live-source selection to picker options, channel indices and status labels. Source
 * ids are "mic", "ref", or "input:" followed by a zero-based channel index. BuildOptions produces
 * these ids, and ResolveChannelIndex, ResolveStatusLabel and IsMicCalibrationApplicable interpret
 * a selected one, treating a blank id as the mic.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

public static class RtaLiveSourceHelper
{
    public const string MicId = "mic";
    public const string RefId = "ref";
    public const string InputPrefix = "input:";

    public sealed record SourceOption(string Id, string Label, bool IsEnabled);

    public static IReadOnlyList<SourceOption> BuildOptions(
        bool isTechnicianMode,
        bool refMeterIsInternal,
        int channelCount,
        bool isSmaartAsio,
        int micChannelIndex,
        int refChannelIndex)
    {
        // MIC is always first and enabled; REF is always listed second but disabled when the
        // reference meter is internal or there are no channels.
        var options = new List<SourceOption> { new(MicId, "MIC", true) };
        bool refAvailable = !refMeterIsInternal && channelCount > 0;
        options.Add(new SourceOption(RefId, "REF", refAvailable));

        // Per-input entries appear only in technician mode on Smaart ASIO with at least two
        // channels, labelled one-based; the MIC tag wins when mic and ref share an index.
        if (isTechnicianMode && isSmaartAsio && channelCount > 1)
        {
            for (int i = 0; i < channelCount; i++)
            {
                string id = $"{InputPrefix}{i}";
                string label = FormatInputLabel(i);
                if (i == micChannelIndex)
                    label = $"Input {i + 1} · MIC";
                else if (refAvailable && i == refChannelIndex)
                    label = $"Input {i + 1} · REF";
                options.Add(new SourceOption(id, label, true));
            }
        }

        return options;
    }

    public static int ResolveChannelIndex(
        string sourceId,
        int channelCount,
        bool isSmaartAsio,
        int micChannelIndex,
        int refChannelIndex,
        int sweepMicChannelIndex,
        int sweepReferenceSelectionIndex)
    {
        if (channelCount < 1)
            return 0;

        string normalized = string.IsNullOrWhiteSpace(sourceId) ? MicId : sourceId.Trim();
        // Parsing is case-insensitive and the index is clamped, so "input:7" with four channels
        // gives 3 and "input:-1" gives 0; an unparsable suffix falls through to the mic branch.
        if (normalized.StartsWith(InputPrefix, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(normalized[InputPrefix.Length..], out int inputIndex))
        {
            return Math.Clamp(inputIndex, 0, channelCount - 1);
        }

        if (string.Equals(normalized, RefId, StringComparison.OrdinalIgnoreCase))
        {
            if (isSmaartAsio)
                return Math.Clamp(refChannelIndex, 0, channelCount - 1);
            // Outside Smaart ASIO the reference uses channel 1, or channel 0 when the sweep
            // reference selection is 1; with only one channel both cases clamp to 0.
            return Math.Clamp(sweepReferenceSelectionIndex != 1 ? 1 : 0, 0, channelCount - 1);
        }

        if (isSmaartAsio)
            return Math.Clamp(micChannelIndex, 0, channelCount - 1);
        return Math.Clamp(sweepMicChannelIndex, 0, channelCount - 1);
    }

    public static string ResolveStatusLabel(string sourceId)
    {
        if (string.IsNullOrWhiteSpace(sourceId) || string.Equals(sourceId, MicId, StringComparison.OrdinalIgnoreCase))
            return "MIC";
        if (string.Equals(sourceId, RefId, StringComparison.OrdinalIgnoreCase))
            return "REF";
        if (sourceId.StartsWith(InputPrefix, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(sourceId[InputPrefix.Length..], out int inputIndex))
        {
            // Ids are zero-based but labels are one-based, so "input:2" shows as "Input 3";
            // unrecognised ids are returned as given.
            return $"Input {inputIndex + 1}";
        }
        return sourceId;
    }

    public static bool IsMicCalibrationApplicable(string sourceId)
    {
        // Only a blank or mic id qualifies, so an "input:" id pointing at the mic channel still
        // returns false.
        return string.IsNullOrWhiteSpace(sourceId) || string.Equals(sourceId, MicId, StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatInputLabel(int channelIndex) => $"Input {channelIndex + 1}";
}
