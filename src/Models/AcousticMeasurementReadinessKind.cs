namespace MineLix.Models;

/// <summary>Readiness for an acoustic measurement; NotReady is another name for Blocked.</summary>
public enum AcousticMeasurementReadinessKind
{
    Blocked = 0,
    NotReady = Blocked,
    Warning = 1,
    Ready = 2
}
