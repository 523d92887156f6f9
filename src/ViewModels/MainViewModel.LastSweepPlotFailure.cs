using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Views;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{

    // ---- 对比图 IR 室内决策（仅嵌入物化结果，不改变决策逻辑）----
    /// <summary>
    /// The toolkit generates a change-notifying public property from each field, named without the
    /// underscore and with the first letter capitalised, so renaming a field renames that property.
    /// </summary>
    [ObservableProperty] private string _irChartDiagConfidence = "—";

    /// <summary>绘图层失败标志：为 true 时绘图异常消息置于 Status 条（其余为链路诊断单行）。</summary>
    [ObservableProperty] private bool _hasLastSweepPlotFailure;
    /// <summary>
    /// Both start empty and are read together with HasLastSweepPlotFailure above.
    /// </summary>
    [ObservableProperty] private string _lastSweepPlotFailureStage = "";
}
