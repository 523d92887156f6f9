namespace MineLix.Models;

/// <summary>
/// Which feature owns the shared audio session. Stored as an int (Volatile) by the view model, so
/// None must stay zero.
/// </summary>
public enum AudioSessionOwner
{
    None = 0,
    SweepMeasure,
    CheckIo,
    RtaLive,
    NoiseAmbient,
    NoiseMeasure,
    IoMonitor,
    IoTesting,
    PinkMonitor
}
