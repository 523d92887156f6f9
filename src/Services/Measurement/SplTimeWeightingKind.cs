/*
 * SPL time weighting: Fast (0, the default) or Slow (1).
 */
namespace MineLix.Services.Measurement;

public enum SplTimeWeightingKind
{
    Fast = 0,
    Slow = 1
}
