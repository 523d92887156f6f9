/*
 * Immutable record of reference, mic and output channel indices and labels, with a validity flag
 * and its reason.
 */
namespace MineLix.Services.Ui;

public sealed record OperatorIoRoutingSnapshot(
    string Mode,
    string DriverOrDeviceSummary,
    int RefInputChannelIndex,
    int MicInputChannelIndex,
    int OutputChannelIndex,
    int RefOutputChannelIndex,
    string RefLabel,
    string MicLabel,
    string OutLabel,
    string RefOutLabel,
    bool IsValid,
    string InvalidReason);
