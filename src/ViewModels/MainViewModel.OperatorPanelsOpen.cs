/*
 * Keeps three open-or-closed flags for the main view model as fields from which the MVVM toolkit
 * generates public properties that raise change notifications.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.LinearAlgebra;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColors = System.Windows.Media.Colors;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// The toolkit generates IsOperatorInspectorDrawerOpen from this field, which starts false.
    /// </summary>
    [ObservableProperty]
    private bool isOperatorInspectorDrawerOpen;

    /// <summary>
    /// The generated IsAdvancedSetupOpen raises no notification when set to its current value.
    /// </summary>
    [ObservableProperty]
    private bool isAdvancedSetupOpen;

    /// <summary>
    /// The toolkit generates IsOperatorSmartFirGuideOpen, which also starts false.
    /// </summary>
    [ObservableProperty]
    private bool isOperatorSmartFirGuideOpen;
}
