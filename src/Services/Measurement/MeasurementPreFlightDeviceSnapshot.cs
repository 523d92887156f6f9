/*
 * Immutable values describing a measurement's signal type, reference mode and capture channel
 * layout.
 */
namespace MineLix.Services.Measurement
{
    public sealed record MeasurementPreFlightDeviceSnapshot(
        bool IsSweep,
        bool IsExternalReference,
        int CaptureChannels,
        int RefChannelIndex,
        int MicChannelIndex);
}
