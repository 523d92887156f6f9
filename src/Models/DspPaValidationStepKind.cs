namespace MineLix.Models;

/// <summary>Steps of the DSP/PA path validation.</summary>
public enum DspPaValidationStepKind
{
    DirectLoopback,
    DspElectrical,
    AcousticPa
}
