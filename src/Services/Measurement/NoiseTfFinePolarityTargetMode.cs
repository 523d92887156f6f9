namespace MineLix.Services.Measurement;

/// <summary>Target phase for the Fine delay solver: from the data (Auto), 0° (Normal) or 180° (Inverted).</summary>
public enum NoiseTfFinePolarityTargetMode
{
    Auto,
    Normal,
    Inverted
}
