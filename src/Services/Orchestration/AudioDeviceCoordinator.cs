using MineLix.ViewModels;

namespace MineLix.Services.Orchestration;

/// <summary>
/// Holds the main view model for audio device coordination.
/// </summary>
public sealed class AudioDeviceCoordinator
{
    /// <summary>
    /// Holds only the owning view model and no other state.
    /// </summary>
    public AudioDeviceCoordinator(MainViewModel owner) => Owner = owner;

    public MainViewModel Owner { get; }
}
