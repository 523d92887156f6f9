namespace MineLix.Models;

/// <summary>
/// Phase display mode for TF / IR plots. Delay compensation only — does not change complex H(f) or sweep math.
/// </summary>
public enum TfPhaseDisplayMode
{
    /// <summary>Original wrapped phase from FFT.</summary>
    Raw,

    /// <summary>Same as Raw; explicit “no delay subtracted” when analysis offset = 0.</summary>
    DelayCompensated,

    /// <summary>Subtract -2π·f·delay to form a near-flat reference (acoustic review only).</summary>
    ZeroReference
}
