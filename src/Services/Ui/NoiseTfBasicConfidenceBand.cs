namespace MineLix.Services.Ui;

/// <summary>Coherence band of the basic Noise TF result card; None when no delay or coherence is shown.</summary>
public enum NoiseTfBasicConfidenceBand
{
    None,
    Unstable,
    Acceptable,
    Good,
    VeryGood
}
