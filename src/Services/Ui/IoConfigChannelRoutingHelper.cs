/*
 * Keeps the MIC/REF input roles and the Speaker/REF Send output roles on lists of AudioChannelInfo
 * in step with an IIoConfigRoutingSink, and builds the checks, labels, hint text, snapshots and
 * log lines that come from those roles. ProbeChannelsWithFallback produces fresh channel lists.
 * The Sync methods copy the sink's resolved indexes onto channels. The Set, ApplyDefault and
 * ApplyPreset paths change channel roles and then push them back through PushInputRolesToRouting
 * and PushOutputRolesToRouting. The shared state is InputRole, OutputRole and the single
 * IsChannelInUse flag on each channel, plus the sink's mode flags. When those flags are checked,
 * IsSmaartAsioMeasurementSetup comes first, then UsesInternalRefPlayback, then the stereo L/R
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models.Audio;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.ViewModels;

namespace MineLix.Services.Ui;

/// <summary>
/// Static and stateless. Every mutation lands on the caller's channel objects or on the sink, so
/// two views that share the same channel lists see each other's role changes.
/// </summary>
public static class IoConfigChannelRoutingHelper
{
    /// <summary>
    /// User-facing validation and block messages. Where there is an ASIO variant, the validators
    /// pick it when the sink reports IsSmaartAsioMeasurementSetup.
    /// </summary>
    public const string MissingMicRoleMessageVi = "Chưa chọn MIC input channel";
    public const string MissingAsioMicRoleMessageVi = "Chưa chọn ASIO MIC Input";
    public const string MissingOutRoleMessageVi = "Chưa chọn Output channel";
    public const string MissingAsioSpeakerOutMessageVi = "Chưa chọn ASIO Speaker Output";
    public const string MissingRefRoleMessageVi = "Chưa chọn REF input channel";
    public const string MissingAsioRefRoleMessageVi = "Chưa chọn ASIO REF Input";
    public const string MissingStereoOutLeftMessageVi = "Chưa chọn OUT Left / Speaker";
    public const string MissingStereoOutRightMessageVi = "Chưa chọn OUT Right / REF Send";
    public const string AsioRefSendMustDifferMessageVi = "ASIO REF Send output must differ from Speaker output.";
    public const string ApplyRoutingRequiredMessageVi = "Apply Routing trước khi bật 1 kHz CHECK.";
    public const string AsioOutputStreamFailedMessageVi = "ASIO output stream failed";
    /// <summary>
    /// Used by BuildRoutingHintLine as the first hint when the sink reports internal REF playback.
    /// </summary>
    public const string InternalRefQuickWarningEn =
        "Internal REF is quick mode. Delay may include device/buffer latency unless baseline calibrated.";
    /// <summary>
    /// Holds the same text as InternalRefQuickWarningEn, so either name yields identical output.
    /// </summary>
    public const string InternalLoopbackHintVi = InternalRefQuickWarningEn;
    public const string AsioProRoutingHintEn =
        "ASIO Pro: assign MIC/REF on each ASIO IN, Speaker/Excitation on ASIO OUT. REF Send is optional. Not Stereo L/R.";
    public const string StereoLrExternalRefHintEn =
        "Stereo L/R: OUT Left = Speaker, OUT Right = REF Send, IN Left = MIC, IN Right = REF. Dual-mono sweep on both outputs.";
    /// <summary>
    /// Holds the same text as StereoLrExternalRefHintEn. As a result, the external-REF branch of
    /// BuildRoutingHintLine that is not stereo L/R shows the stereo hint as well.
    /// </summary>
    public const string ExternalRefLoopbackHintVi = StereoLrExternalRefHintEn;
    public const string OutToMicClipHintVi =
        "Nếu đang nối OUT vào IN, hãy dùng LINE input hoặc giảm gain. Không dùng MIC preamp quá nhạy.";
    public const string WaveSeparateDevicesWarningEn =
        "Wave input/output are separate devices; delay may include device/buffer latency unless calibrated.";
    /// <summary>
    /// Number of Wave channels synthesized when a non-ASIO device reports and probes no channels;
    /// it is also written into the fallback log line.
    /// </summary>
    public const int FallbackChannelCount = 2;

    /// <summary>
    /// Returns a new channel list for a device and never throws from probing. The steps are: a
    /// non-OK status gives an empty list without logging; cached device.Channels win over a
    /// discovery probe; any exception from either is logged and treated as empty. An empty ASIO
    /// result stays empty, while any other API gets two synthesized Wave channels. Example: a
    /// WASAPI device with no cached channels whose probe throws logs channel_probe_failed, then
    /// channel_probe_fallback, and returns two channels.
    /// </summary>
    public static IReadOnlyList<AudioChannelInfo> ProbeChannelsWithFallback(
        AudioApiDeviceInfo device,
        AudioDeviceDiscoveryService discovery)
    {
        if (device.Status != AudioDeviceStatus.OK)
        {
            return Array.Empty<AudioChannelInfo>();
        }

        IReadOnlyList<AudioChannelInfo> channels;
        try
        {
            // Discovery is only asked when the device carries no channels of its own.
            channels = device.Channels.Count > 0
                ? device.Channels
                : discovery.GetChannelsForDevice(device);
        }
        catch (Exception ex)
        {
            DiagnosticLog.IoConfig(
                $"warning channel_probe_failed device=\"{device.DriverName}\" reason=\"{ex.Message}\"");
            channels = Array.Empty<AudioChannelInfo>();
        }

        // The clone does not carry roles or in-use flags. The returned channels start from
        // whatever AudioChannelInfo gives a new instance, and callers must apply roles afterwards.
        if (channels.Count >= 1)
        {
            return CloneChannels(channels);
        }

        // ASIO devices are compared case-insensitively by API name and get no synthetic channels;
        // the caller receives an empty list plus a warning.
        if (string.Equals(device.Api, "ASIO", StringComparison.OrdinalIgnoreCase))
        {
            DiagnosticLog.IoConfig($"warning asio_channel_probe_empty device=\"{device.DriverName}\"");
            return Array.Empty<AudioChannelInfo>();
        }

        var fallback = AudioDeviceDiscoveryService.BuildWaveChannels(device.Direction, FallbackChannelCount, 8);
        DiagnosticLog.IoConfig(
            $"warning channel_probe_fallback device=\"{device.DriverName}\" channels={FallbackChannelCount}");
        return CloneChannels(fallback);
    }

    /// <summary>
    /// Pulls the sink's current MIC and REF indexes onto the channels without pushing anything
    /// back. Roles are cleared first, even for an empty list. IsChannelInUse is not cleared, so a
    /// channel that loses its role keeps its previous in-use value, because
    /// EnforceChannelUseForAssignedRoles only ever sets the flag.
    /// </summary>
    public static void SyncInputRolesFromRouting(IList<AudioChannelInfo> channels, IIoConfigRoutingSink routing)
    {
        foreach (var channel in channels)
        {
            channel.InputRole = IoInputChannelRole.None;
        }

        if (channels.Count == 0)
        {
            return;
        }

        var micIndex = routing.ResolveMicInputChannelIndex();
        // The resolved value is matched against ChannelIndex. A negative or unmatched index leaves
        // no channel with MIC.
        var micChannel = micIndex >= 0 ? channels.FirstOrDefault(c => c.ChannelIndex == micIndex) : null;
        if (micChannel is not null)
        {
            micChannel.InputRole = IoInputChannelRole.Mic;
        }

        // In internal REF mode the REF index is not resolved at all, so no input channel can show
        // REF after a sync.
        if (!routing.UsesInternalRefPlayback)
        {
            var refIndex = routing.ResolveRefInputChannelIndex();
            var refChannel = refIndex >= 0 ? channels.FirstOrDefault(c => c.ChannelIndex == refIndex) : null;
            if (refChannel is not null)
            {
                refChannel.InputRole = IoInputChannelRole.Ref;
            }
        }

        // A null device name makes any auto-repair log line print N/A.
        EnforceChannelUseForAssignedRoles(channels, AudioDeviceDirection.Input, null);
    }

    /// <summary>
    /// Mirrors the input sync for Speaker and REF Send. ExcitationOut is set before RefOut, so if
    /// the sink resolves both to the same ChannelIndex, that channel ends up as RefOut and no
    /// channel holds ExcitationOut.
    /// </summary>
    public static void SyncOutputRolesFromRouting(IList<AudioChannelInfo> channels, IIoConfigRoutingSink routing)
    {
        foreach (var channel in channels)
        {
            channel.OutputRole = IoOutputChannelRole.None;
        }

        if (channels.Count == 0)
        {
            return;
        }

        var outIndex = routing.ResolveExcitationOutputChannelIndex();
        var outChannel = outIndex >= 0 ? channels.FirstOrDefault(c => c.ChannelIndex == outIndex) : null;
        if (outChannel is not null)
        {
            outChannel.OutputRole = IoOutputChannelRole.ExcitationOut;
        }

        var refSendIndex = routing.ResolveReferenceOutputChannelIndex();
        var refSendChannel = refSendIndex >= 0 ? channels.FirstOrDefault(c => c.ChannelIndex == refSendIndex) : null;
        if (refSendChannel is not null)
        {
            refSendChannel.OutputRole = IoOutputChannelRole.RefOut;
        }

        EnforceChannelUseForAssignedRoles(channels, AudioDeviceDirection.Output, null);
    }

    /// <summary>
    /// Replaces all input roles with position-based defaults and pushes them to the sink. The inner
    /// check always holds right after the reset, so every channel also loses IsChannelInUse.
    /// Defaults go by list position, while the push sends ChannelIndex values. Example: two ASIO
    /// channels with ChannelIndex 4 and 5 get REF on 4 and MIC on 5, so the sink receives MIC 5 and
    /// REF 4.
    /// </summary>
    public static void ApplyDefaultInputRoles(IList<AudioChannelInfo> channels, IIoConfigRoutingSink routing)
    {
        foreach (var channel in channels)
        {
            channel.InputRole = IoInputChannelRole.None;
            if (channel.InputRole == IoInputChannelRole.None)
            {
                channel.IsChannelInUse = false;
            }
        }

        if (channels.Count == 0)
        {
            return;
        }

        // External REF is needed for ASIO or whenever internal playback is off. Only the stereo
        // L/R case puts MIC first.
        if (routing.IsSmaartAsioMeasurementSetup || !routing.UsesInternalRefPlayback)
        {
            if (UsesStereoLrExternalRef(routing))
            {
                if (channels.Count >= 1)
                {
                    channels[0].InputRole = IoInputChannelRole.Mic;
                }

                if (channels.Count >= 2)
                {
                    channels[1].InputRole = IoInputChannelRole.Ref;
                }
            }
            else
            {
                if (channels.Count >= 1)
                {
                    channels[0].InputRole = IoInputChannelRole.Ref;
                }

                if (channels.Count >= 2)
                {
                    channels[1].InputRole = IoInputChannelRole.Mic;
                }
                else if (channels.Count == 1)
                {
                    channels[0].InputRole = IoInputChannelRole.Mic;
                }
            }
        }
        else
        {
            // Internal REF mode needs only a MIC, which goes to the first channel.
            channels[0].InputRole = IoInputChannelRole.Mic;
        }

        // The in-use flags were all cleared above, so every channel that received a role is marked
        // in use here and gets an autoRepair log line before the push.
        EnforceChannelUseForAssignedRoles(channels, AudioDeviceDirection.Input, null);
        PushInputRolesToRouting(channels, routing);
    }

    /// <summary>
    /// Speaker always goes to the first listed channel. REF Send goes to the second only when
    /// UsesStereoLrExternalRef holds, and that test reads the sink's current output indexes before
    /// this method pushes anything.
    /// </summary>
    public static void ApplyDefaultOutputRoles(IList<AudioChannelInfo> channels, IIoConfigRoutingSink routing)
    {
        foreach (var channel in channels)
        {
            channel.OutputRole = IoOutputChannelRole.None;
            if (channel.OutputRole == IoOutputChannelRole.None)
            {
                channel.IsChannelInUse = false;
            }
        }

        if (channels.Count == 0)
        {
            return;
        }

        channels[0].OutputRole = IoOutputChannelRole.ExcitationOut;
        if (UsesStereoLrExternalRef(routing) && channels.Count >= 2)
        {
            channels[1].OutputRole = IoOutputChannelRole.RefOut;
        }

        EnforceChannelUseForAssignedRoles(channels, AudioDeviceDirection.Output, null);
        PushOutputRolesToRouting(channels, routing);
    }

    /// <summary>
    /// User-driven role change, ignored while a 1 kHz check is running or transitioning. Assigning
    /// a non-None role takes that role away from every other channel, but their IsChannelInUse
    /// stays as it was. Example: MIC on channel 0, then MIC set on channel 1 leaves channel 0 with
    /// no role and channel 1 marked in use, and the sink gets channel 1's ChannelIndex as MIC.
    /// </summary>
    public static void SetInputRole(
        IList<AudioChannelInfo> channels,
        AudioChannelInfo channel,
        IoInputChannelRole role,
        IIoConfigRoutingSink routing)
    {
        if (routing.IsIo1kHzCheckRunning || routing.IsIo1kHzCheckTransitioning)
        {
            return;
        }

        if (role != IoInputChannelRole.None)
        {
            foreach (var other in channels)
            {
                if (ReferenceEquals(other, channel))
                {
                    continue;
                }

                if (other.InputRole == role)
                {
                    other.InputRole = IoInputChannelRole.None;
                }
            }
        }

        channel.InputRole = role;
        channel.IsChannelInUse = role != IoInputChannelRole.None;
        PushInputRolesToRouting(channels, routing);
    }

    /// <summary>
    /// Same rules as SetInputRole, applied to Speaker and REF Send. The input and output roles of
    /// one channel share the single IsChannelInUse flag.
    /// </summary>
    public static void SetOutputRole(
        IList<AudioChannelInfo> channels,
        AudioChannelInfo channel,
        IoOutputChannelRole role,
        IIoConfigRoutingSink routing)
    {
        if (routing.IsIo1kHzCheckRunning || routing.IsIo1kHzCheckTransitioning)
        {
            return;
        }

        if (role != IoOutputChannelRole.None)
        {
            foreach (var other in channels)
            {
                if (ReferenceEquals(other, channel))
                {
                    continue;
                }

                if (other.OutputRole == role)
                {
                    other.OutputRole = IoOutputChannelRole.None;
                }
            }
        }

        channel.OutputRole = role;
        channel.IsChannelInUse = role != IoOutputChannelRole.None;
        PushOutputRolesToRouting(channels, routing);
    }

    /// <summary>
    /// Only roles that exist are pushed. With no MIC role the sink's MIC setting is left as it was.
    /// The order is MIC first, then the REF mode. Internal playback calls ApplyIoConfigInternalRef
    /// whether or not a channel holds REF, and in external mode with no REF channel nothing is sent
    /// for REF.
    /// </summary>
    public static void PushInputRolesToRouting(IList<AudioChannelInfo> channels, IIoConfigRoutingSink routing)
    {
        if (routing.IsIo1kHzCheckRunning || routing.IsIo1kHzCheckTransitioning)
        {
            return;
        }

        var micIndex = FindInputRoleIndex(channels, IoInputChannelRole.Mic);
        var refIndex = FindInputRoleIndex(channels, IoInputChannelRole.Ref);

        if (micIndex >= 0)
        {
            routing.ApplyIoConfigInputMicChannel(micIndex);
        }

        if (routing.UsesInternalRefPlayback)
        {
            routing.ApplyIoConfigInternalRef();
        }
        else if (refIndex >= 0)
        {
            // The REF channel is set before ApplyIoConfigExternalRef is called.
            routing.ApplyIoConfigInputRefChannel(refIndex);
            routing.ApplyIoConfigExternalRef();
        }
    }

    /// <summary>
    /// Pushes Speaker when present. A missing REF Send is pushed as -1 in ASIO or external-REF
    /// setups, which clears it on the sink. In non-ASIO internal mode an absent REF Send is not
    /// sent at all.
    /// </summary>
    public static void PushOutputRolesToRouting(IList<AudioChannelInfo> channels, IIoConfigRoutingSink routing)
    {
        if (routing.IsIo1kHzCheckRunning || routing.IsIo1kHzCheckTransitioning)
        {
            return;
        }

        var outIndex = FindOutputRoleIndex(channels, IoOutputChannelRole.ExcitationOut);
        var refSendIndex = FindOutputRoleIndex(channels, IoOutputChannelRole.RefOut);

        if (outIndex >= 0)
        {
            routing.ApplyIoConfigOutputExcitationChannel(outIndex);
        }

        if (refSendIndex >= 0)
        {
            routing.ApplyIoConfigOutputRefChannel(refSendIndex);
        }
        else if (routing.IsSmaartAsioMeasurementSetup || !routing.UsesInternalRefPlayback)
        {
            routing.ApplyIoConfigOutputRefChannel(-1);
        }
    }

    /// <summary>
    /// Clears roles and in-use flags on both lists, then applies one of three fixed layouts. The
    /// layouts go by ChannelIndex through AssignInputRole and AssignOutputRole, and a missing index
    /// is skipped. With an empty list, the sink is given raw indexes directly.
    /// NotifyIoConfigRoutingChanged runs after every preset, including an unmatched value, which
    /// only clears roles. Example: a one-channel input device with StereoLrExternalRef gets only
    /// MIC, because ChannelIndex 1 is absent.
    /// </summary>
    public static void ApplyPreset(
        IoConfigRoutingPreset preset,
        IIoConfigRoutingSink routing,
        IList<AudioChannelInfo> inputChannels,
        IList<AudioChannelInfo> outputChannels)
    {
        ClearInputRoles(inputChannels);
        ClearOutputRoles(outputChannels);

        switch (preset)
        {
            case IoConfigRoutingPreset.InternalRefQuick:
                // Loopback is switched on before roles are pushed, and the push then reads the
                // sink's mode flags.
                routing.ApplyIoConfigGalbevelLoopback(enabled: true);
                if (inputChannels.Count > 0)
                {
                    AssignInputRole(inputChannels, 0, IoInputChannelRole.Mic);
                    PushInputRolesToRouting(inputChannels, routing);
                }
                else
                {
                    // With no input channels the sink still gets MIC on index 0 and internal REF,
                    // so a preset applies even before channels are probed.
                    routing.ApplyIoConfigInputMicChannel(0);
                    routing.ApplyIoConfigInternalRef();
                }

                if (outputChannels.Count > 0)
                {
                    AssignOutputRole(outputChannels, 0, IoOutputChannelRole.ExcitationOut);
                    PushOutputRolesToRouting(outputChannels, routing);
                }
                else
                {
                    routing.ApplyIoConfigOutputExcitationChannel(0);
                }

                LogApplyRouting(preset, inputChannels, outputChannels, routing);
                break;

            case IoConfigRoutingPreset.StereoLrExternalRef:
                routing.ApplyIoConfigGalbevelLoopback(enabled: false);
                // External REF mode is set on the sink up front, so the empty-list branch below
                // only needs the channel indexes.
                routing.ApplyIoConfigExternalRef();
                if (inputChannels.Count > 0)
                {
                    AssignInputRole(inputChannels, 0, IoInputChannelRole.Mic);
                    AssignInputRole(inputChannels, 1, IoInputChannelRole.Ref);
                    PushInputRolesToRouting(inputChannels, routing);
                }
                else
                {
                    routing.ApplyIoConfigInputMicChannel(0);
                    routing.ApplyIoConfigInputRefChannel(1);
                }

                if (outputChannels.Count > 0)
                {
                    AssignOutputRole(outputChannels, 0, IoOutputChannelRole.ExcitationOut);
                    AssignOutputRole(outputChannels, 1, IoOutputChannelRole.RefOut);
                    PushOutputRolesToRouting(outputChannels, routing);
                }
                else
                {
                    routing.ApplyIoConfigOutputExcitationChannel(0);
                    routing.ApplyIoConfigOutputRefChannel(1);
                }

                LogApplyRouting(preset, inputChannels, outputChannels, routing);
                break;

            case IoConfigRoutingPreset.AsioProfessional:
                // The ASIO layout puts REF on ChannelIndex 0 and MIC on 1, the reverse of stereo
                // L/R. No REF Send is assigned, so REF Send is left to the push rules or set to -1
                // explicitly when the output list is empty.
                routing.ApplyIoConfigGalbevelLoopback(enabled: false);
                if (inputChannels.Count > 0)
                {
                    AssignInputRole(inputChannels, 0, IoInputChannelRole.Ref);
                    AssignInputRole(inputChannels, 1, IoInputChannelRole.Mic);
                    PushInputRolesToRouting(inputChannels, routing);
                }
                else
                {
                    routing.ApplyIoConfigInputRefChannel(0);
                    routing.ApplyIoConfigInputMicChannel(1);
                }

                if (outputChannels.Count > 0)
                {
                    AssignOutputRole(outputChannels, 0, IoOutputChannelRole.ExcitationOut);
                    PushOutputRolesToRouting(outputChannels, routing);
                }
                else
                {
                    routing.ApplyIoConfigOutputExcitationChannel(0);
                    routing.ApplyIoConfigOutputRefChannel(-1);
                }

                LogApplyRouting(preset, inputChannels, outputChannels, routing);
                break;
        }

        routing.NotifyIoConfigRoutingChanged();
    }

    /// <summary>
    /// Writes a loopback line only while the sink reports internal REF playback. The label comes
    /// from the channel currently holding ExcitationOut, or — when none does.
    /// </summary>
    public static void LogGalbevelLoopback(IIoConfigRoutingSink routing, IList<AudioChannelInfo> outputChannels)
    {
        if (!routing.UsesInternalRefPlayback)
        {
            return;
        }

        var outSummary = FormatOutputExcitationRoleLabel(outputChannels);
        DiagnosticLog.IoConfig($"galbevelLoopback=true output=\"{outSummary}\"");
    }

    /// <summary>
    /// Writes one summary line for the given preset using the current channel roles.
    /// InternalRefQuick also adds the loopback line, which still depends on the sink's flag.
    /// </summary>
    public static void LogApplyRouting(
        IoConfigRoutingPreset preset,
        IList<AudioChannelInfo> inputChannels,
        IList<AudioChannelInfo> outputChannels,
        IIoConfigRoutingSink routing)
    {
        var micSummary = FormatInputMicRoleLabel(inputChannels, routing);
        var refSummary = FormatInputRefRoleLabel(inputChannels, routing);
        var outSummary = FormatOutputExcitationRoleLabel(outputChannels, routing);

        switch (preset)
        {
            case IoConfigRoutingPreset.InternalRefQuick:
                DiagnosticLog.IoConfig(
                    $"mode=InternalRefQuick ref=Internal/Virtual mic=\"{micSummary}\" out=\"{outSummary}\"");
                LogGalbevelLoopback(routing, outputChannels);
                break;

            case IoConfigRoutingPreset.StereoLrExternalRef:
                DiagnosticLog.IoConfig(
                    $"mode=StereoLrExternalRef ref=\"{refSummary}\" mic=\"{micSummary}\" out=\"{outSummary}\" " +
                    $"refOut={FormatOutputRefRoleLabel(outputChannels, routing)}");
                break;

            case IoConfigRoutingPreset.AsioProfessional:
                DiagnosticLog.IoConfig(
                    $"mode=AsioProfessional ref=\"{refSummary}\" mic=\"{micSummary}\" out=\"{outSummary}\" " +
                    $"refOut={FormatOutputRefRoleLabel(outputChannels, routing)}");
                break;
        }
    }

    /// <summary>
    /// Infers the preset from the sink flags alone, with ASIO first, then internal REF. Any other
    /// state reports StereoLrExternalRef, even when UsesStereoLrExternalRef would be false.
    /// </summary>
    public static IoConfigRoutingPreset DetectActivePreset(IIoConfigRoutingSink routing)
    {
        if (routing.IsSmaartAsioMeasurementSetup)
        {
            return IoConfigRoutingPreset.AsioProfessional;
        }

        if (routing.UsesInternalRefPlayback)
        {
            return IoConfigRoutingPreset.InternalRefQuick;
        }

        return IoConfigRoutingPreset.StereoLrExternalRef;
    }

    /// <summary>
    /// True only in the standard WASAPI setup with external REF and a REF Send index that is set
    /// and differs from Speaker. Example: Speaker 0 and REF Send 1 gives true; REF Send 0 or -1
    /// gives false. It reads sink indexes, not channel roles.
    /// </summary>
    public static bool UsesStereoLrExternalRef(IIoConfigRoutingSink routing)
    {
        return routing.IsStandardWasapiMeasurementSetup &&
               !routing.UsesInternalRefPlayback &&
               routing.ResolveReferenceOutputChannelIndex() >= 0 &&
               routing.ResolveReferenceOutputChannelIndex() != routing.ResolveExcitationOutputChannelIndex();
    }

    /// <summary>
    /// Unlike UsesStereoLrExternalRef, this reads the channel roles. It requires the ASIO setup and
    /// any output channel holding RefOut.
    /// </summary>
    public static bool UsesAsioDualOutputRefSend(
        IList<AudioChannelInfo> outputChannels,
        IIoConfigRoutingSink routing)
    {
        return routing.IsSmaartAsioMeasurementSetup &&
               FindOutputRoleIndex(outputChannels, IoOutputChannelRole.RefOut) >= 0;
    }

    /// <summary>
    /// Uses the same precedence as DetectActivePreset, but it splits out plain external REF without
    /// a separate REF Send as WASAPI.
    /// </summary>
    public static string ResolveIoModeLogLabel(IIoConfigRoutingSink routing)
    {
        if (routing.IsSmaartAsioMeasurementSetup)
        {
            return "ASIO_PRO";
        }

        if (UsesStereoLrExternalRef(routing))
        {
            return "STEREO_LR";
        }

        return routing.UsesInternalRefPlayback ? "INTERNAL_REF" : "WASAPI";
    }

    /// <summary>
    /// Unknown enum values fall back to their enum name.
    /// </summary>
    public static string GetPresetDisplayName(IoConfigRoutingPreset preset)
    {
        return preset switch
        {
            IoConfigRoutingPreset.AsioProfessional => "ASIO Professional",
            IoConfigRoutingPreset.StereoLrExternalRef => "Stereo L/R External REF",
            IoConfigRoutingPreset.InternalRefQuick => "Internal REF Quick Mode",
            _ => preset.ToString()
        };
    }

    /// <summary>
    /// Internal REF quick mode is the one preset not counted as accurate.
    /// </summary>
    public static bool IsAccurateMeasurementPreset(IoConfigRoutingPreset preset)
    {
        return preset is IoConfigRoutingPreset.StereoLrExternalRef
            or IoConfigRoutingPreset.AsioProfessional;
    }

    /// <summary>
    /// ASIO setups return only the ASIO hint, with no clip or device checks and no logging.
    /// Otherwise the mode hint comes first, then a clip hint if any input meter shows Clip, then
    /// the separate-device warning, all joined by single spaces. The warning is also logged on
    /// every call where it applies.
    /// </summary>
    public static string BuildRoutingHintLine(
        IIoConfigRoutingSink routing,
        IList<AudioChannelInfo> inputChannels,
        string? selectedInputDeviceId,
        string? selectedOutputDeviceId)
    {
        if (routing.IsSmaartAsioMeasurementSetup)
        {
            return AsioProRoutingHintEn;
        }

        var parts = new List<string>();
        if (routing.UsesInternalRefPlayback)
        {
            parts.Add(InternalRefQuickWarningEn);
        }
        else if (UsesStereoLrExternalRef(routing))
        {
            parts.Add(StereoLrExternalRefHintEn);
        }
        else
        {
            parts.Add(ExternalRefLoopbackHintVi);
        }

        if (inputChannels.Any(c => c.MeterPresentation == IoConfigMeterPresentation.Clip))
        {
            parts.Add(OutToMicClipHintVi);
        }

        if (UsesSeparateWaveDevices(selectedInputDeviceId, selectedOutputDeviceId))
        {
            DiagnosticLog.IoConfig($"warning {WaveSeparateDevicesWarningEn}");
            parts.Add(WaveSeparateDevicesWarningEn);
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// True only when both IDs are non-blank and differ, ignoring case. Example: A and a gives
    /// false, and a null ID gives false.
    /// </summary>
    public static bool UsesSeparateWaveDevices(string? inputDeviceId, string? outputDeviceId)
    {
        return !string.IsNullOrWhiteSpace(inputDeviceId)
               && !string.IsNullOrWhiteSpace(outputDeviceId)
               && !string.Equals(inputDeviceId, outputDeviceId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes REF input roles without touching IsChannelInUse or the sink. The enforce pass can
    /// only set flags, so channels that lose REF keep their in-use value.
    /// </summary>
    public static void ClearExternalRefRoles(IList<AudioChannelInfo> inputChannels)
    {
        foreach (var channel in inputChannels)
        {
            if (channel.InputRole == IoInputChannelRole.Ref)
            {
                channel.InputRole = IoInputChannelRole.None;
            }
        }

        EnforceChannelUseForAssignedRoles(inputChannels, AudioDeviceDirection.Input, null);
    }

    /// <summary>
    /// One-way repair: any channel holding a role for the given direction but not marked in use is
    /// marked and logged. Flags are never cleared here, so a channel with no role keeps whatever
    /// in-use value it had.
    /// </summary>
    public static void EnforceChannelUseForAssignedRoles(
        IList<AudioChannelInfo> channels,
        AudioDeviceDirection direction,
        string? deviceName)
    {
        foreach (var channel in channels)
        {
            var hasRole = direction == AudioDeviceDirection.Input
                ? channel.InputRole != IoInputChannelRole.None
                : channel.OutputRole != IoOutputChannelRole.None;
            if (!hasRole || channel.IsChannelInUse)
            {
                continue;
            }

            channel.IsChannelInUse = true;
            var roleSummary = direction == AudioDeviceDirection.Input
                ? FormatInputRoleForLog(channel.InputRole)
                : FormatOutputRoleForLog(channel.OutputRole);
            DiagnosticLog.IoConfig(
                $"autoRepair channelUse=true reason=RoleAssigned direction={direction} device=\"{deviceName ?? "N/A"}\" " +
                $"ch={channel.ChannelNumber} role={roleSummary}");
        }
    }

    /// <summary>
    /// Only logs, never mutates. A null device name prints as empty quotes, because string
    /// interpolation renders null as an empty string.
    /// </summary>
    public static void LogRestoreChannelState(
        AudioDeviceDirection direction,
        string? deviceName,
        AudioChannelInfo channel)
    {
        var roleSummary = direction == AudioDeviceDirection.Input
            ? FormatInputRoleForLog(channel.InputRole)
            : FormatOutputRoleForLog(channel.OutputRole);
        var inUse = channel.IsChannelInUse ? "true" : "false";
        DiagnosticLog.IoConfig(
            $"restore direction={direction} device=\"{deviceName}\" ch={channel.ChannelNumber} role={roleSummary} use={inUse}");
    }

    /// <summary>
    /// Used by ApplyPreset so that each preset starts from no roles and no in-use flags.
    /// </summary>
    private static void ClearInputRoles(IList<AudioChannelInfo> channels)
    {
        foreach (var channel in channels)
        {
            channel.InputRole = IoInputChannelRole.None;
            channel.IsChannelInUse = false;
        }
    }

    private static void ClearOutputRoles(IList<AudioChannelInfo> channels)
    {
        foreach (var channel in channels)
        {
            channel.OutputRole = IoOutputChannelRole.None;
            channel.IsChannelInUse = false;
        }
    }

    /// <summary>
    /// Looks up the target by ChannelIndex, not list position, and does not remove the role from
    /// other channels. ApplyPreset's earlier clear is what keeps each role unique.
    /// </summary>
    private static void AssignInputRole(
        IList<AudioChannelInfo> channels,
        int index,
        IoInputChannelRole role)
    {
        var channel = channels.FirstOrDefault(c => c.ChannelIndex == index);
        if (channel is null)
        {
            return;
        }

        channel.InputRole = role;
        channel.IsChannelInUse = role != IoInputChannelRole.None;
    }

    private static void AssignOutputRole(
        IList<AudioChannelInfo> channels,
        int index,
        IoOutputChannelRole role)
    {
        var channel = channels.FirstOrDefault(c => c.ChannelIndex == index);
        if (channel is null)
        {
            return;
        }

        channel.OutputRole = role;
        channel.IsChannelInUse = role != IoOutputChannelRole.None;
    }

    /// <summary>
    /// Returns the first failure found. MIC is always required. REF is also required in ASIO or
    /// external-REF setups, and it must not share MIC's ChannelIndex. Example: internal mode with
    /// MIC on channel 0 is valid with no REF.
    /// </summary>
    public static IoConfigRoutingValidation ValidateInputRouting(
        IList<AudioChannelInfo> channels,
        IIoConfigRoutingSink routing)
    {
        var micIndex = FindInputRoleIndex(channels, IoInputChannelRole.Mic);
        if (micIndex < 0)
        {
            return IoConfigRoutingValidation.Invalid(
                routing.IsSmaartAsioMeasurementSetup ? MissingAsioMicRoleMessageVi : MissingMicRoleMessageVi);
        }

        var requiresRef = routing.IsSmaartAsioMeasurementSetup || !routing.UsesInternalRefPlayback;
        if (!requiresRef)
        {
            return IoConfigRoutingValidation.Valid;
        }

        var refIndex = FindInputRoleIndex(channels, IoInputChannelRole.Ref);
        if (refIndex < 0)
        {
            return IoConfigRoutingValidation.Invalid(
                routing.IsSmaartAsioMeasurementSetup ? MissingAsioRefRoleMessageVi : MissingRefRoleMessageVi);
        }

        if (refIndex == micIndex)
        {
            // This message is an inline literal, not one of the constants above.
            return IoConfigRoutingValidation.Invalid("REF và MIC không được trùng kênh.");
        }

        return IoConfigRoutingValidation.Valid;
    }

    /// <summary>
    /// The missing-Speaker message depends on the mode. In ASIO, REF Send is optional but must
    /// differ from Speaker. In the stereo L/R mode, REF Send is required and must differ. Any other
    /// setup needs only Speaker. The stereo test follows the sink's indexes, while the REF Send
    /// check follows the channel roles.
    /// </summary>
    public static IoConfigRoutingValidation ValidateOutputRouting(
        IList<AudioChannelInfo> channels,
        IIoConfigRoutingSink routing)
    {
        var outIndex = FindOutputRoleIndex(channels, IoOutputChannelRole.ExcitationOut);
        if (outIndex < 0)
        {
            return IoConfigRoutingValidation.Invalid(
                routing.IsSmaartAsioMeasurementSetup
                    ? MissingAsioSpeakerOutMessageVi
                    : UsesStereoLrExternalRef(routing)
                        ? MissingStereoOutLeftMessageVi
                        : MissingOutRoleMessageVi);
        }

        if (routing.IsSmaartAsioMeasurementSetup)
        {
            var asioRefIndex = FindOutputRoleIndex(channels, IoOutputChannelRole.RefOut);
            if (asioRefIndex >= 0 && asioRefIndex == outIndex)
            {
                return IoConfigRoutingValidation.Invalid(AsioRefSendMustDifferMessageVi);
            }

            return IoConfigRoutingValidation.Valid;
        }

        if (!UsesStereoLrExternalRef(routing))
        {
            return IoConfigRoutingValidation.Valid;
        }

        var refOutIndex = FindOutputRoleIndex(channels, IoOutputChannelRole.RefOut);
        if (refOutIndex < 0)
        {
            return IoConfigRoutingValidation.Invalid(MissingStereoOutRightMessageVi);
        }

        if (refOutIndex == outIndex)
        {
            return IoConfigRoutingValidation.Invalid("REF Send output must differ from Speaker output.");
        }

        return IoConfigRoutingValidation.Valid;
    }

    /// <summary>
    /// Returns true with a reason when the 1 kHz check must not start. Non-ASIO setups are never
    /// blocked here and get an empty reason. The checks run in order: routing applied, at least one
    /// output channel, input validation, output validation. The ?? fallbacks supply an ASIO message
    /// if a validation result carries no text.
    /// </summary>
    public static bool TryResolveIoCheckBlockReason(
        IList<AudioChannelInfo> inputChannels,
        IList<AudioChannelInfo> outputChannels,
        IIoConfigRoutingSink routing,
        bool routingApplied,
        out string blockReasonVi)
    {
        blockReasonVi = string.Empty;
        if (!routing.IsSmaartAsioMeasurementSetup)
        {
            return false;
        }

        if (!routingApplied)
        {
            blockReasonVi = ApplyRoutingRequiredMessageVi;
            return true;
        }

        if (outputChannels.Count == 0)
        {
            blockReasonVi = MissingAsioSpeakerOutMessageVi;
            return true;
        }

        var inputValidation = ValidateInputRouting(inputChannels, routing);
        if (!inputValidation.IsValid)
        {
            blockReasonVi = inputValidation.MessageVi ?? MissingAsioMicRoleMessageVi;
            return true;
        }

        var outputValidation = ValidateOutputRouting(outputChannels, routing);
        if (!outputValidation.IsValid)
        {
            blockReasonVi = outputValidation.MessageVi ?? MissingAsioSpeakerOutMessageVi;
            return true;
        }

        return false;
    }

    /// <summary>
    /// REF Send shows None when absent, while the other slots show —.
    /// </summary>
    public static string BuildAsioRoutingMapLine(
        IList<AudioChannelInfo> inputChannels,
        IList<AudioChannelInfo> outputChannels,
        IIoConfigRoutingSink routing)
    {
        var mic = FormatInputMicRoleLabel(inputChannels, routing);
        var refIn = FormatInputRefRoleLabel(inputChannels, routing);
        var speaker = FormatOutputExcitationRoleLabel(outputChannels, routing);
        var refSendIndex = FindOutputRoleIndex(outputChannels, IoOutputChannelRole.RefOut);
        var refSend = refSendIndex >= 0 ? FormatOutputChannelLabel(outputChannels, refSendIndex, routing) : "None";
        return $"MIC ← {mic} · REF ← {refIn} · Speaker → {speaker} · REF Send → {refSend}";
    }

    /// <summary>
    /// The complete flag also needs routingApplied, which defaults to false, so it is logged false
    /// unless the caller passes true. In ASIO, REF Send is printed only when a channel holds RefOut
    /// and appears as optional otherwise.
    /// </summary>
    public static void LogRoutingValidation(
        IList<AudioChannelInfo> inputChannels,
        IList<AudioChannelInfo> outputChannels,
        IIoConfigRoutingSink routing,
        IoConfigRoutingValidation inputValidation,
        IoConfigRoutingValidation outputValidation,
        bool routingApplied = false)
    {
        var mode = ResolveIoModeLogLabel(routing);
        var mic = FormatInputMicRoleLabel(inputChannels, routing);
        var refIn = FormatInputRefRoleLabel(inputChannels, routing);
        var speaker = FormatOutputExcitationRoleLabel(outputChannels, routing);
        var refSend = FormatOutputRefRoleLabel(outputChannels, routing);
        var complete = inputValidation.IsValid && outputValidation.IsValid && routingApplied;

        if (routing.IsSmaartAsioMeasurementSetup)
        {
            DiagnosticLog.IoConfig(
                $"[IO-VALIDATE] mode={mode} micIn={mic} refIn={refIn} speakerOut={speaker} " +
                $"refSend={(UsesAsioDualOutputRefSend(outputChannels, routing) ? refSend : "optional")} routingComplete={complete.ToString().ToLowerInvariant()}");
            return;
        }

        if (UsesStereoLrExternalRef(routing))
        {
            DiagnosticLog.IoConfig(
                $"[IO-VALIDATE] mode={mode} mic={mic} ref={refIn} outLeft={speaker} outRight={refSend} ready={complete.ToString().ToLowerInvariant()}");
            return;
        }

        DiagnosticLog.IoConfig(
            $"[IO-VALIDATE] mode={mode} mic={mic} ref={refIn} out={speaker} ready={complete.ToString().ToLowerInvariant()}");
    }

    /// <summary>
    /// In internal non-ASIO mode this reports Internal/Virtual even if a channel still holds the
    /// REF role.
    /// </summary>
    public static string FormatInputRefRoleLabel(
        IList<AudioChannelInfo> channels,
        IIoConfigRoutingSink routing)
    {
        if (routing.UsesInternalRefPlayback && !routing.IsSmaartAsioMeasurementSetup)
        {
            return "Internal/Virtual";
        }

        var index = FindInputRoleIndex(channels, IoInputChannelRole.Ref);
        if (index < 0)
        {
            return "—";
        }

        return FormatInputChannelLabel(channels, index, routing);
    }

    public static string FormatInputMicRoleLabel(
        IList<AudioChannelInfo> channels,
        IIoConfigRoutingSink? routing = null)
    {
        var index = FindInputRoleIndex(channels, IoInputChannelRole.Mic);
        return index < 0 ? "—" : FormatInputChannelLabel(channels, index, routing);
    }

    public static string FormatOutputExcitationRoleLabel(
        IList<AudioChannelInfo> channels,
        IIoConfigRoutingSink? routing = null)
    {
        var index = FindOutputRoleIndex(channels, IoOutputChannelRole.ExcitationOut);
        return index < 0 ? "—" : FormatOutputChannelLabel(channels, index, routing);
    }

    public static string FormatOutputRefRoleLabel(
        IList<AudioChannelInfo> channels,
        IIoConfigRoutingSink? routing = null)
    {
        var index = FindOutputRoleIndex(channels, IoOutputChannelRole.RefOut);
        return index < 0 ? "—" : FormatOutputChannelLabel(channels, index, routing);
    }

    /// <summary>
    /// Holds the same content as BuildAsioRoutingMapLine, with = instead of arrows.
    /// </summary>
    public static string BuildAsioRoleSummaryLine(
        IList<AudioChannelInfo> inputChannels,
        IList<AudioChannelInfo> outputChannels,
        IIoConfigRoutingSink routing)
    {
        var mic = FormatInputMicRoleLabel(inputChannels, routing);
        var refIn = FormatInputRefRoleLabel(inputChannels, routing);
        var speaker = FormatOutputExcitationRoleLabel(outputChannels, routing);
        var refSendIndex = FindOutputRoleIndex(outputChannels, IoOutputChannelRole.RefOut);
        var refSend = refSendIndex >= 0 ? FormatOutputChannelLabel(outputChannels, refSendIndex, routing) : "None";
        return $"MIC = {mic} · REF = {refIn} · Speaker = {speaker} · REF Send = {refSend}";
    }

    /// <summary>
    /// Channel indexes come from the channel roles, while device identities come from the sink. REF
    /// input is forced to -1 in internal non-ASIO mode. Missing roles appear as -1, and
    /// bufferSizeSamples stays -1 unless given.
    /// </summary>
    public static IoRoutingSnapshot BuildCommittedRoutingSnapshot(
        IIoConfigRoutingSink routing,
        IList<AudioChannelInfo> inputChannels,
        IList<AudioChannelInfo> outputChannels,
        int applyGeneration,
        int sampleRateHz,
        int bufferSizeSamples = -1)
    {
        var mode = ResolveIoModeLogLabel(routing);
        var micIn = FindInputRoleIndex(inputChannels, IoInputChannelRole.Mic);
        var refIn = routing.UsesInternalRefPlayback && !routing.IsSmaartAsioMeasurementSetup
            ? -1
            : FindInputRoleIndex(inputChannels, IoInputChannelRole.Ref);
        var speaker = FindOutputRoleIndex(outputChannels, IoOutputChannelRole.ExcitationOut);
        var refSend = FindOutputRoleIndex(outputChannels, IoOutputChannelRole.RefOut);
        return new IoRoutingSnapshot(
            applyGeneration,
            mode,
            routing.SelectedAsioDriverName,
            routing.SelectedMicDeviceId,
            routing.SelectedOutputDeviceId,
            micIn,
            refIn,
            speaker,
            refSend,
            sampleRateHz,
            bufferSizeSamples,
            routing.UsesInternalRefPlayback);
    }

    /// <summary>
    /// Writes two lines, to the IO config log and the ASIO routing log. Only REF Send turns a
    /// negative index into none; other missing indexes print as -1.
    /// </summary>
    public static void LogCommittedRoutingSnapshot(IoRoutingSnapshot snapshot)
    {
        var refSend = snapshot.RefSendOutputChannelIndex < 0
            ? "none"
            : snapshot.RefSendOutputChannelIndex.ToString();

        DiagnosticLog.IoConfig(
            $"[IO-ROUTING-SNAPSHOT] applyGen={snapshot.ApplyGeneration} mode={snapshot.Mode} " +
            $"driver=\"{snapshot.AsioDriverName ?? "—"}\" " +
            $"micIn={snapshot.MicInputChannelIndex} refIn={snapshot.RefInputChannelIndex} " +
            $"speakerOut={snapshot.SpeakerOutputChannelIndex} refSend={refSend} " +
            $"sampleRate={snapshot.SampleRateHz} buffer={snapshot.BufferSizeSamples}");

        DiagnosticLog.AsioRouting(
            $"driver=\"{snapshot.AsioDriverName ?? "—"}\" micIn={snapshot.MicInputChannelIndex} " +
            $"refIn={snapshot.RefInputChannelIndex} speakerOut={snapshot.SpeakerOutputChannelIndex} refSend={refSend}");
    }

    /// <summary>
    /// Builds the operator snapshot from the sink's resolved indexes, not from channel roles, and
    /// the ASIO call takes REF before MIC. The WASAPI channel counts are never below 2: MIC index 3
    /// gives 4, and -1 gives 2. The ASIO counts are the larger index plus one with no floor: MIC 1
    /// and REF 0 give 2, and both -1 give 0.
    /// </summary>
    public static OperatorIoRoutingSnapshot BuildRoutingSnapshotFromSink(IIoConfigRoutingSink routing)
    {
        if (!routing.IsSmaartAsioMeasurementSetup)
        {
            return OperatorIoRoutingHelper.BuildWasapiSnapshot(
                routing.SelectedOutputDeviceId,
                routing.SelectedMicDeviceId,
                routing.ResolveRefInputChannelIndex(),
                routing.ResolveMicInputChannelIndex(),
                routing.ResolveExcitationOutputChannelIndex(),
                !routing.UsesInternalRefPlayback,
                Math.Max(2, routing.ResolveMicInputChannelIndex() + 1),
                Math.Max(2, routing.ResolveExcitationOutputChannelIndex() + 1),
                routing.ResolveReferenceOutputChannelIndex(),
                UsesStereoLrExternalRef(routing));
        }

        return OperatorIoRoutingHelper.BuildAsioSnapshot(
            routing.SelectedAsioDriverName,
            routing.ResolveRefInputChannelIndex(),
            routing.ResolveMicInputChannelIndex(),
            routing.ResolveExcitationOutputChannelIndex(),
            routing.ResolveReferenceOutputChannelIndex(),
            Math.Max(routing.ResolveMicInputChannelIndex(), routing.ResolveRefInputChannelIndex()) + 1,
            Math.Max(routing.ResolveExcitationOutputChannelIndex(), routing.ResolveReferenceOutputChannelIndex()) + 1);
    }

    public static void LogDeviceSelection(AudioApiDeviceInfo device, int channelCount)
    {
        // Any direction other than Input is logged as output.
        var direction = device.Direction == AudioDeviceDirection.Input ? "input" : "output";
        DiagnosticLog.IoConfig(
            $"selected {direction}Device=\"{device.DriverName}\" channels={channelCount}");
    }

    public static void LogInputRoles(
        IList<AudioChannelInfo> channels,
        IIoConfigRoutingSink routing)
    {
        var mic = FormatInputMicRoleLabel(channels, routing);
        var refIn = FormatInputRefRoleLabel(channels, routing);
        DiagnosticLog.IoConfig($"input role MIC=\"{mic}\" REF=\"{refIn}\"");
    }

    /// <summary>
    /// Only the Speaker role is logged; REF Send is not included.
    /// </summary>
    public static void LogOutputRoles(
        IList<AudioChannelInfo> channels,
        IIoConfigRoutingSink routing)
    {
        var outSummary = FormatOutputExcitationRoleLabel(channels, routing);
        DiagnosticLog.IoConfig($"output role OUT=\"{outSummary}\"");
    }

    /// <summary>
    /// Only a missing MIC triggers defaults; a missing REF alone does not.
    /// </summary>
    public static bool RolesNeedDefaultInputAssignment(IList<AudioChannelInfo> channels)
    {
        return FindInputRoleIndex(channels, IoInputChannelRole.Mic) < 0;
    }

    public static bool RolesNeedDefaultOutputAssignment(IList<AudioChannelInfo> channels)
    {
        return FindOutputRoleIndex(channels, IoOutputChannelRole.ExcitationOut) < 0;
    }

    /// <summary>
    /// Scans in list order and returns the ChannelIndex of the first match, not its list position,
    /// or -1 when no channel matches. Example: channels with ChannelIndex 2 and 5 where the second
    /// holds MIC give 5.
    /// </summary>
    private static int FindInputRoleIndex(IList<AudioChannelInfo> channels, IoInputChannelRole role)
    {
        for (var i = 0; i < channels.Count; i++)
        {
            if (channels[i].InputRole == role)
            {
                return channels[i].ChannelIndex;
            }
        }

        return -1;
    }

    private static int FindOutputRoleIndex(IList<AudioChannelInfo> channels, IoOutputChannelRole role)
    {
        for (var i = 0; i < channels.Count; i++)
        {
            if (channels[i].OutputRole == role)
            {
                return channels[i].ChannelIndex;
            }
        }

        return -1;
    }

    /// <summary>
    /// Prefers the channel's DisplayName. It builds an ASIO or WASAPI label only when no channel
    /// has that ChannelIndex, and the WASAPI label is told whether the list has two or more
    /// channels.
    /// </summary>
    private static string FormatInputChannelLabel(IList<AudioChannelInfo> channels, int index, IIoConfigRoutingSink? routing = null)
    {
        var channel = channels.FirstOrDefault(c => c.ChannelIndex == index);
        if (channel is not null)
        {
            return channel.DisplayName;
        }

        if (routing is not null && routing.IsSmaartAsioMeasurementSetup)
        {
            return IoChannelLabelHelper.FormatAsioChannelLabel("IN", index);
        }

        return IoChannelLabelHelper.FormatWasapiInputLabel(index, channels.Count >= 2);
    }

    private static string FormatOutputChannelLabel(IList<AudioChannelInfo> channels, int index, IIoConfigRoutingSink? routing = null)
    {
        var channel = channels.FirstOrDefault(c => c.ChannelIndex == index);
        if (channel is not null)
        {
            return channel.DisplayName;
        }

        if (routing is not null && routing.IsSmaartAsioMeasurementSetup)
        {
            return IoChannelLabelHelper.FormatAsioChannelLabel("OUT", index);
        }

        return IoChannelLabelHelper.FormatWasapiOutputLabel(index);
    }

    private static string FormatInputRoleForLog(IoInputChannelRole role)
    {
        return role switch
        {
            IoInputChannelRole.Mic => "MIC",
            IoInputChannelRole.Ref => "External REF",
            _ => "None"
        };
    }

    /// <summary>
    /// RefOut is logged as Loopback REF, the wording used in autoRepair and restore lines.
    /// </summary>
    private static string FormatOutputRoleForLog(IoOutputChannelRole role)
    {
        return role switch
        {
            IoOutputChannelRole.ExcitationOut => "OUT",
            IoOutputChannelRole.RefOut => "Loopback REF",
            _ => "None"
        };
    }

    /// <summary>
    /// Creates new instances that copy identity and calibration fields. UsesAsioNumberedMeterLabels
    /// is recomputed from the channel name rather than copied.
    /// </summary>
    private static List<AudioChannelInfo> CloneChannels(IReadOnlyList<AudioChannelInfo> source)
    {
        var list = new List<AudioChannelInfo>(source.Count);
        foreach (var channel in source)
        {
            list.Add(new AudioChannelInfo
            {
                ChannelIndex = channel.ChannelIndex,
                Direction = channel.Direction,
                ChannelName = channel.ChannelName,
                FriendlyName = channel.FriendlyName,
                CalOffsetDb = channel.CalOffsetDb,
                MicCorrectionCurveName = channel.MicCorrectionCurveName,
                UsesAsioNumberedMeterLabels = IsAsioNumberedChannelName(channel.ChannelName)
            });
        }

        return list;
    }

    /// <summary>
    /// Case-sensitive prefix test including the trailing space: IN 1 and OUT 2 match, while In 1 or
    /// INPUT do not.
    /// </summary>
    private static bool IsAsioNumberedChannelName(string channelName)
    {
        return channelName.StartsWith("IN ", StringComparison.Ordinal)
               || channelName.StartsWith("OUT ", StringComparison.Ordinal);
    }
}
