/*
 * Adds four fields to the main view model, and the CommunityToolkit generator turns each one into
 * a public property that raises change notification when it is set.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Automation.Peers;
using System.Numerics;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using MineLix.Models;
using MineLix.Services;
using MineLix.Views;
using WpfBrushes = System.Windows.Media.Brushes;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        [ObservableProperty]
        private double _lastRtaAverageSeconds;

        [ObservableProperty]
        private int _lastRtaAverageFrameCount;

        /// <summary>
        /// Until a value is assigned, the generated ActiveAudioBackendDisplay property shows an em
        /// dash rather than an empty string.
        /// </summary>
        [ObservableProperty]
        private string _activeAudioBackendDisplay = "—";

        /// <summary>
        /// Starts as false.
        /// </summary>
        [ObservableProperty]
        private bool _isAudioBackendPendingRestart;
    }
}
