namespace MineLix.Services.Ui;

/// <summary>
/// Tags a plot change notification with the tab that owns the change.
/// If <see cref="Generic"/> is used, subscribers must treat the event as
/// "some plot changed, refresh anyway".
/// </summary>
public enum UiPlotInvalidateKind
{
    /// <summary>Caller did not specify a kind. Subscribers must be conservative.</summary>
    Generic = 0,

    /// <summary>
    /// Kinds after Generic take 1 to 4 implicitly. A default value is Generic, which triggers the
    /// conservative refresh.
    /// </summary>
    LiveRta,
    NoiseTfMagnitude,
    NoiseTfPhase,
    Spectrogram
}
