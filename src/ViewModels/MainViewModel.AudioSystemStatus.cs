using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Media;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using OxyPlot;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.ViewModels;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    // -- AUDIO/SYSTEM --
    /// <summary>
    /// The header starts in the inactive state, as the device status still reads as being checked.
    /// </summary>
    [ObservableProperty] private HeaderIoHealth _headerIoHealth = HeaderIoHealth.InactiveZero;
    /// <summary>Estado de licença/trial exibido na aba Sistema.</summary>
    [ObservableProperty] private string _licenseStatusLine = "License: Pro offline mode (activation pending)";

    /// <summary>
    /// This is the pixel width used for chart exports, 1920 by default.
    /// </summary>
    [ObservableProperty] private int _chartExportWidthPx = 1920;
}
