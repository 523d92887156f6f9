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
using MineLix.Helpers;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using SchroederAnalysisSnapshot = MineLix.Services.Analysis.SchroederAnalysisSnapshot;
using MineLix.Services.Analysis;
using MineLix.Services.Eq;
using MineLix.Services.Licensing;
using MineLix.Services.Measurement;
using Application = System.Windows.Application;
using DriverAnalysisResult = MineLix.Services.Analysis.DriverAnalysisResult;
using DriverAnalysisService = MineLix.Services.Analysis.DriverAnalysisService;
using MeasurementSanityCheckResult = MineLix.Services.Analysis.MeasurementSanityCheckResult;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// The toolkit generates a public property from each marked field, and that property raises
    /// PropertyChanged. Writing the field directly skips the notification, so the bound view does
    /// not update.
    /// </summary>
    [ObservableProperty]
    private string _toastMessage = string.Empty;

    [ObservableProperty]
    private bool _isSweepMeasureFailureOverlayVisible;

    [ObservableProperty]
    private string _sweepMeasureFailureDetail = string.Empty;

    /// <summary>
    /// The count is held as text starting at "8", so nothing here guarantees it holds a valid
    /// number.
    /// </summary>
    [ObservableProperty]
    private string _averagingCount = "8";

    [ObservableProperty]
    private string? _selectedSmoothing;

    [ObservableProperty]
    private TargetCurvePresetItem? _selectedTargetPreset;

    /// <summary>
    /// This field has no initializer, so it is null until assigned even though its type is
    /// non-nullable. The vocal-profile and speaker-model selections below behave the same way.
    /// </summary>
    [ObservableProperty]
    private MeasurementModeUiItem _selectedAnalysisModeItem;

    [ObservableProperty]
    private VocalTargetProfileUiItem _selectedVocalTargetProfileItem;

    [ObservableProperty]
    private GalbevelSpeakerModelUiItem _selectedGalbevelSpeakerModelItem;

    [ObservableProperty]
    private string _galbevelFamilyProfileSummaryLine = string.Empty;

    /// <summary>
    /// The null! only silences the nullable warning, so this reads as null until a value is
    /// assigned, despite its non-nullable type. The same holds for the preset item below.
    /// </summary>
    [ObservableProperty]
    private GalbevelLockedTargetModeUiItem _selectedGalbevelLockedTargetModeItem = null!;

    /// <summary>
    /// Path, load error and quality warning can be null, unlike the label and detail lines, which
    /// start empty.
    /// </summary>
    [ObservableProperty]
    private string? _galbevelLockedCustomTargetFilePath;

    [ObservableProperty]
    private string _galbevelLockedCustomTargetDisplayLabel = string.Empty;

    [ObservableProperty]
    private string? _galbevelLockedCustomTargetLoadError;

    [ObservableProperty]
    private string _galbevelLockedCustomTargetDetailLine = string.Empty;

    [ObservableProperty]
    private string? _galbevelLockedCustomTargetQualityWarning;

    [ObservableProperty]
    private string _galbevelLockedTargetStatusLine = string.Empty;

    [ObservableProperty]
    private TargetPresetListItem _selectedGalbevelLockedPresetItem = null!;

    [ObservableProperty]
    private string _galbevelLockedPhaseSummary = string.Empty;

    [ObservableProperty]
    private int _galbevelLockedPassDisplay;

    [ObservableProperty]
    private bool _galbevelLockedTripleCompleted;

    /// <summary>
    /// The step starts at Pass1 and the completed count starts at 0, so the starting state means no
    /// pass has run.
    /// </summary>
    [ObservableProperty]
    private GalbevelLockedMeasureStep _galbevelLockedMeasureStep = GalbevelLockedMeasureStep.Pass1;

    [ObservableProperty]
    private int _galbevelLockedCompletedPassCount;

    [ObservableProperty]
    private string _galbevelLockedPass1Status = string.Empty;

    [ObservableProperty]
    private string _galbevelLockedPass2Status = string.Empty;

    [ObservableProperty]
    private string _galbevelLockedPass3Status = string.Empty;

    [ObservableProperty]
    private string _galbevelLockedOverallConfidence = string.Empty;

    [ObservableProperty]
    private string _galbevelLockedReliabilityNote = string.Empty;

    [ObservableProperty]
    private string _galbevelLockedCurrentStepText = string.Empty;

    [ObservableProperty]
    private string _galbevelLockedNextActionText = string.Empty;
}
