using System;

namespace MineLix.Services.Spl;

/// <summary>
/// Exponential Fast (125 ms) or Slow (1 s) time weighting of a power signal, advanced in steps of
/// dt seconds. The first sample after a reset seeds the average.
/// </summary>
public sealed class TimeWeightingService
{
    public const double FastTauSeconds = 0.125;
    public const double SlowTauSeconds = 1.0;

    private double _meanSquare;
    private bool _primed;

    public double TauSeconds { get; private set; } = FastTauSeconds;

    public double MeanSquare => _primed ? _meanSquare : double.NaN;

    public void ConfigureFast() => TauSeconds = FastTauSeconds;

    public void ConfigureSlow() => TauSeconds = SlowTauSeconds;

    public void Reset()
    {
        _meanSquare = 0;
        _primed = false;
    }

    /// <summary>
    /// Moves the average toward the new power by 1 − e^(−dt/τ). Non-finite or negative power and a
    /// non-positive dt leave the state unchanged. Returns the current mean square (NaN until the
    /// first sample).
    /// </summary>
    public double UpdateMeanSquare(double power, double dtSeconds)
    {
        if (!double.IsFinite(power) || power < 0 || !(dtSeconds > 0))
            return MeanSquare;

        if (!_primed)
        {
            _meanSquare = power;
            _primed = true;
            return _meanSquare;
        }

        var k = 1.0 - Math.Exp(-dtSeconds / TauSeconds);
        _meanSquare += k * (power - _meanSquare);
        return _meanSquare;
    }

    /// <summary>10·log10 of a mean square; zero, negative or non-finite give NaN.</summary>
    public static double MeanSquareToDb(double meanSquare) =>
        double.IsFinite(meanSquare) && meanSquare > 0 ? 10.0 * Math.Log10(meanSquare) : double.NaN;
}
