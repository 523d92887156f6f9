namespace MineLix.Models;

/// <summary>
/// Cable test mode chosen in the cable test menu. The first three are passive cables with a
/// loopback calibration of their own; ExternalDsp measures the delay through an external DSP.
/// The names are stored in settings, so keep them.
/// </summary>
public enum CableTestMode
{
    Xlr123,
    Signal2Wire,
    Speaker12,
    ExternalDsp
}
