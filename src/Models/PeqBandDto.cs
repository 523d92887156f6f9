namespace MineLix.Models;

/// <summary>
/// Manual PEQ band configuration for Noise filter controls (separate from REW PEQ import/export).
/// </summary>
public sealed class PeqBandDto
{
    /// <summary>
    /// Numeric fields default to 0, so a new band has Q 0 until set. No range checks are applied
    /// here.
    /// </summary>
    public int Band { get; set; }

    /// <summary>Filter type, e.g. "PEQ", "LPQ", "HPQ", "Notch" (REW-style short names).</summary>
    public string Type { get; set; } = "PEQ";

    public double FrequencyHz { get; set; }
    public double GainDb { get; set; }
    public double Q { get; set; }
    public bool Enabled { get; set; } = true;
    public string Note { get; set; } = string.Empty;
}
