/*
 * Adds one observable flag to the main view model, from which the toolkit's source generator
 * builds a public IsMeasurementReportVisible property that raises change notifications.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Series;
using ControlColor = System.Windows.Media.Color;
using ControlColorConverter = System.Windows.Media.ColorConverter;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Services;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Set the generated property, not this field, because writing the field directly raises no
    /// PropertyChanged and bindings won't update.
    /// </summary>
    [ObservableProperty]
    private bool _isMeasurementReportVisible;
}
