/*
 * Holds observable state on the shared main view model for the About panel's update status lines
 * and for one ASIO excitation output channel index. This part also declares the view model's base
 * class and the interfaces it implements. Each field marked ObservableProperty gets a generated
 * public property that raises change notification, so views bind to the generated names and not to
 * these fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows;
using System.Windows.Threading;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Analysis;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
    , IIoTestCenterHost
    , IIoConfigRoutingSink
{
    // Sweep user-error diagnostics live in MainViewModel.SweepDiagnostics.cs
    // Audio backend / init failures live in MainViewModel.AudioIoUserErrors.cs
    // Verified After phase overlays live in MainViewModel.VerifiedAfter.cs

    #region AboutUpdate
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _aboutUpdateCurrentVersionLine = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _aboutUpdateChannelLine = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _aboutUpdateManifestLine = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _aboutUpdateAppProductIdLine = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _aboutUpdateManifestProductIdLine = "";

    /// <summary>
    /// Starts as an em dash, so the last-checked line shows a placeholder until something assigns
    /// it.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _aboutUpdateLastCheckedLine = "—";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _aboutUpdateShowDownloadActions;

    /// <summary>
    /// NotifyCanExecuteChangedFor makes every change of the generated AboutUpdateCanCheck property
    /// also raise CanExecuteChanged on AboutCheckForUpdatesCommand, so controls bound to that
    /// command query CanExecute again.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(AboutCheckForUpdatesCommand))]
    private bool _aboutUpdateCanCheck = true;
    #endregion

    /// <summary>
    /// Defaults to zero until it is assigned.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _asioExcitationOutputChannelIndex;


    // ==== Verified After phase overlay (read-only UI; mutators in VerifiedAfter.cs) =======
    // ==== End Verified After phase overlay ================================================
}
