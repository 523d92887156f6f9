namespace MineLix.Models;

/// <summary>Colour accent of the polarity part of the sweep delay overlay; Default is Neutral.</summary>
public enum SweepDelayOverlayPolarityAccentKind
{
    Neutral = 0,
    Default = Neutral,
    Positive = 1,
    Negative = 2,
    Mixed = 3
}
