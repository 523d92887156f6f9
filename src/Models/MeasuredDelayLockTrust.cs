namespace MineLix.Models;

/// <summary>
/// How far a measured delay is locked. None: no lock (also NotMeasured, NotAttempted,
/// Untrusted). ManualLab: locked by the operator or below the official correlation (also Manual,
/// ManualInserted, OperatorAcceptedBelowThreshold, Weak). Trusted: locked at official
/// correlation (also Good, Verified, MicDelayLockPass, WifiMicSlaveTrusted).
/// </summary>
public enum MeasuredDelayLockTrust
{
    None = 0,
    NotMeasured = None,
    NotAttempted = None,
    Untrusted = None,
    ManualLab = 1,
    Manual = ManualLab,
    ManualInserted = ManualLab,
    OperatorAcceptedBelowThreshold = ManualLab,
    Weak = ManualLab,
    Trusted = 2,
    Good = Trusted,
    Verified = Trusted,
    MicDelayLockPass = Trusted,
    WifiMicSlaveTrusted = Trusted
}
