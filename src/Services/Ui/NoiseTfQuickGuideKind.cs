namespace MineLix.Services.Ui;

/// <summary>State shown by the Noise TF quick-guide card, in workflow order.</summary>
public enum NoiseTfQuickGuideKind
{
    Ready,
    MissingRef,
    MissingMic,
    Unstable,
    Receiving,
    Found,
    Inserted,
    GoodResult
}
