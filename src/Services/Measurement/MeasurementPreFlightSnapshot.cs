/*
 * Immutable bundle of pre-flight readings on device lists, driver selection, sample rate, channel
 * choices and the latest level-meter values.
 */
namespace MineLix.Services.Measurement
{
    /// <summary>
    /// As a positional record it gets value equality, so two snapshots with identical readings
    /// compare equal.
    /// </summary>
    public sealed record MeasurementPreFlightSnapshot(
        MeasurementPreflightIoKind IoKind,
        int MicDeviceListCount,
        int OutputDeviceListCount,
        bool MicSelectionInList,
        bool OutputSelectionInList,
        int AsioDriverListCount,
        bool AsioDriverSelectionValid,
        bool AsioDuplexEndpointsResolved,
        double RequestedSampleRateHz,
        bool IsSweepSignalType,
        bool IsExternalReference,
        int RefChannelIndexUi,
        int MicChannelIndexUi,
        bool MeterHasFiniteSpl,
        bool UseStrictLevelThresholds,
        double DisplaySplDb,
        double LastBlockRms,
        double LastPeakAbsLinear,
        bool LiveChannelMetersIndicateReadiness);
}
