namespace MineLix.Models;

/// <summary>A custom vocal target point as stored in the session document.</summary>
public sealed class VocalTargetPointSnapshot
{
    public double FreqHz { get; set; }

    public double GainDb { get; set; }
}
