namespace MineLix.Services.Ui;

/// <summary>Vertical span of the Noise TF phase view; Span360 widens automatically when needed.</summary>
public enum NoiseTfPhaseViewSpanMode
{
    Span360,
    Span540,
    Span720
}
