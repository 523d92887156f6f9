namespace MineLix.Models;

/// <summary>Path that smart measure detected from the capture.</summary>
public enum SmartMeasureDetectedKind
{
    AcousticMic,
    ElectricalLoopback,
    DspExternalTf,
    InvalidRouting
}
