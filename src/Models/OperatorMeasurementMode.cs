namespace MineLix.Models;

/// <summary>
/// Operator measurement mode. PinkRta is another name for PinkNoiseMeasure and Fast for Sweep.
/// </summary>
public enum OperatorMeasurementMode
{
    None = 0,
    Sweep = 1,
    Fast = Sweep,
    PinkNoiseMeasure = 2,
    PinkRta = PinkNoiseMeasure,
    PinkNoiseTransferFunction = 3,
    LiveRtaSpl = 4,
    PhaseMatch = 5,
    CableTest = 6,
    ImportSweep = 7
}
