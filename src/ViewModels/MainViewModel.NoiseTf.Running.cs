using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Models;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // Noise TF diagnostics: multi-segment averaged coherence, raw TF views,
    // global/band delay estimation, manual delay insert/fine/reset, and result export.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OperatorNoiseTfPlayIsActive))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideHintText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideDotBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideKind))]
    private bool _isNoiseTfRunning;
}
