/*
 * Turns a live signal band and peak level into a mic hint, and resets every live input meter field
 * for both ref and mic to a blank "no signal" state. The reset then refreshes the lamps, the cable
 * test mirror and the status bar.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.LinearAlgebra;
using NAudio.CoreAudioApi;
using CommunityToolkit.Mvvm.ComponentModel;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Views;
using PlotPoint = OxyPlot.DataPoint;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    private static string BuildMicHint(LiveSignalBand b, float peakAbs)
    {
        // The peak check runs before the band switch, so a peak of 0.99 returns the clipping hint
        // even when the band is Good.
        if (peakAbs >= 0.985f)
            return "Input clipping — reduce gain";
        // NoSignal and Low share one hint, and any band value not listed yields an empty string.
        return b switch
        {
            LiveSignalBand.NoSignal or LiveSignalBand.Low => "MIC room too low — increase gain",
            LiveSignalBand.Good =>
                "MIC level OK — .cal/1 kHz chỉ hiệu chỉnh độ nhạy, không thay thế khớp sweep↔ref",
            LiveSignalBand.High => "MIC too hot — reduce gain",
            LiveSignalBand.Clip => "Input clipping",
            _ => string.Empty
        };
    }

    /// <summary>User removed both ref/mic/simulate in pickers — clear stale ValueText.</summary>
    private void ClearLiveInputMetersUi()
    {
        // Both smoothed dBFS values become NaN and both band trackers are reset, so ref and mic
        // restart alike.
        _refDbfsEmaUi = double.NaN;
        _micDbfsEmaUi = double.NaN;
        _refLiveBandTracker.Reset();
        _micLiveBandTracker.Reset();
        RefMeterIsInternal = false;
        RefLevelDbText = "—";
        MicLevelDbText = "—";
        MicPeakHoldText = "—";
        RefMeterNormalized = 0;
        MicMeterNormalized = 0;
        RefLiveBand = LiveSignalBand.NoSignal;
        MicLiveBand = LiveSignalBand.NoSignal;
        RefStatusLabel = "No signal";
        MicStatusLabel = "No signal";
        RefHintLine = string.Empty;
        MicHintLine = string.Empty;
        // The lamp sync, cable test mirror and status bar refresh run only after every meter field
        // above is cleared.
        SyncLiveMeterLampUi(refreshOperatorClean: true);

        MirrorMainMetersToCableTestIfNeeded();
        RefreshStatusBarSummaries();
    }
}
