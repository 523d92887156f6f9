namespace MineLix.Models;

/// <summary>How the sweep magnitude is scaled for display.</summary>
public enum SweepMagnitudeDisplayMode
{
    /// <summary>Absolute transfer level, no display offset.</summary>
    Absolute,
    /// <summary>Normalised for display (display-only offset, soft RMS normalisation).</summary>
    Relative,
    /// <summary>Absolute transfer level with the sweep ramp compensated.</summary>
    AbsoluteTransferFunctionRampCompensated
}
