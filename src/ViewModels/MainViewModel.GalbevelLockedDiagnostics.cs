using System;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Each field below becomes a public generated property, named without the underscore and
    /// capitalised (for example GalbevelLockedMeasurementDiagnosticsLine). Its setter raises
    /// PropertyChanged only when the new value differs, so assigning an equal value does not
    /// refresh bindings.
    /// </summary>
    [ObservableProperty]
    private string _galbevelLockedMeasurementDiagnosticsLine = "I/O: —";

    [ObservableProperty]
    private bool _isSuggestEqBusy;
}
