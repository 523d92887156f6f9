namespace MineLix.Models;

/// <summary>Operator measurement preset for Noise TF: full range (default) or sub.</summary>
public enum NoiseTfOperatorPreset
{
    Full,
    Sub
}
