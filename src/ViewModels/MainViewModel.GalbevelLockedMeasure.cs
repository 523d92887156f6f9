/*
 * Holds observable state for the main view model: a sweep-failure overlay flag, an averaging
 * count, and the status text, pass counters, current step and optional custom target file of a
 * locked measurement. The CommunityToolkit source generator turns each private field into a public
 * property that raises change notifications, so bound views update whenever these values are
 * assigned.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.LinearAlgebra.Double;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Analysis;
using MineLix.Services.Measurement;
using Application = System.Windows.Application;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    [ObservableProperty]
    private bool _isSweepMeasureFailureOverlayVisible;

    /// <summary>
    /// Kept as a string rather than a number, so any code using it as a count has to parse it; it
    /// starts as "8".
    /// </summary>
    [ObservableProperty]
    private string _averagingCount = "8";

    [ObservableProperty]
    private string _galbevelFamilyProfileSummaryLine = string.Empty;

    /// <summary>
    /// Nullable, so null is a separate state from an empty path.
    /// </summary>
    [ObservableProperty]
    private string? _galbevelLockedCustomTargetFilePath;

    [ObservableProperty]
    private string? _galbevelLockedCustomTargetLoadError;

    [ObservableProperty]
    private string _galbevelLockedCustomTargetDetailLine = string.Empty;

    [ObservableProperty]
    private string? _galbevelLockedCustomTargetQualityWarning;

    [ObservableProperty]
    private string _galbevelLockedTargetStatusLine = string.Empty;

    [ObservableProperty]
    private string _galbevelLockedPhaseSummary = string.Empty;

    [ObservableProperty]
    private int _galbevelLockedPassDisplay;

    [ObservableProperty]
    private bool _galbevelLockedTripleCompleted;

    /// <summary>
    /// The step starts at Pass1 for a new view model.
    /// </summary>
    [ObservableProperty]
    private GalbevelLockedMeasureStep _galbevelLockedMeasureStep = GalbevelLockedMeasureStep.Pass1;

    [ObservableProperty]
    private int _galbevelLockedCompletedPassCount;
}
