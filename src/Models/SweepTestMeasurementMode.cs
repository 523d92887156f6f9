namespace MineLix.Models;

/// <summary>
/// Defines how an isolated Single Sweep Transfer Function (TF) is processed and what its results represent.
/// </summary>
public enum SweepTestMeasurementMode
{
    /// <summary>
    /// Measurements are taken with a microphone in a normal room.
    /// Results are treated as responses containing delayed reflections.
    /// </summary>
    NormalRoomMic,

    /// <summary>
    /// Audio Out is connected directly to Audio In (loopback).
    /// </summary>
    ElectricalLoopback,

    /// <summary>
    /// Measured through an external TF / DSP path.
    /// </summary>
    ExternalTfDsp,

    /// <summary>
    /// Automatically chooses the mode from the captured response.
    /// </summary>
    SmartAuto
}
