namespace MineLix.Services.Analysis;

/// <summary>Sizing of linear-phase, unity-magnitude FIR for subwoofer phase correction.</summary>
public static class SubLinearUnityMagnitudeFirBuilder
{
    /// <summary>
    /// The longest choice of the tap list: 4096 taps at 48 kHz resolve down to about 11.7 Hz
    /// (see <see cref="FirSubLinearPhaseLatencyGuard"/> for the latency this costs).
    /// </summary>
    public const int DefaultTapCount = 4096;
}
