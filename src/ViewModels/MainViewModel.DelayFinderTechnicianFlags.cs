/*
 * Declares observable yes/no toggles on the main view model; the toolkit's source generator turns
 * each private field into a public property that raises change notification when set.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services;

namespace MineLix.ViewModels;

#pragma warning disable CA1822, CA1861
public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// A change also raises notification for NoiseTfFrequencyFocusLabel, so bindings on that label
    /// refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfFrequencyFocusLabel))]
    private bool _isNoiseTfLfFocusEnabled;

    /// <summary>
    /// Generates IsOperatorDelayFinderOpen, which notifies only for itself.
    /// </summary>
    [ObservableProperty] private bool _isOperatorDelayFinderOpen;

    /// <summary>Nested Delay Finder section: coarse sweep / trace / trust band only.</summary>
    [ObservableProperty] private bool _isDelayFinderAdvancedOpen;

    /// <summary>Session-only technician tools toggle (not persisted).</summary>
    [ObservableProperty] private bool _isTechnicianMode;

    /// <summary>
    /// Generates IsTechnicianToolsActive, which notifies only for itself.
    /// </summary>
    [ObservableProperty] private bool _isTechnicianToolsActive;
}
#pragma warning restore CA1822, CA1861
