using System;
using System.Net.Http;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Services;
using MineLix.Views;
using TakMath = MathNet.Numerics.LinearAlgebra.Double;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>0-based ASIO source channel index into interleaved <c>inputBuffers</c>; reference playback path only (<see cref="RequestReferencePlaybackStart"/> / <see cref="LoopReferenceSingleCycle"/>). Not persisted. SilkWay mic / routing are untouched.</summary>
    [ObservableProperty]
    private int _asioReferenceOutputChannelIndex = 1;

    /// <summary>0-based ASIO capture channel for reference line during AutoEQ cycles. Resolved via <see cref="ResolveAsioReferenceCaptureChannel"/> as configured index, else highest mono input index, else legacy min(1, max) fallback.</summary>
    [ObservableProperty]
    private int _asioRefInputChannelIndex;

    /// <summary>0-based ASIO capture channel for mic feed during AutoEQ cycles (per active <see cref="AudioBackendMode"/> driver). Resolved via <see cref="ResolveAsioMicCaptureChannel"/> as configured index, else max(1, N−1), else legacy capture default for empty driver channel counts.</summary>
    [ObservableProperty]
    private int _asioMicInputChannelIndex = 1;

    /// <summary>Outer clamp for Route Output ComboBoxes; set when ASIO channel lists refresh from the selected driver.</summary>
    [ObservableProperty]
    private int _asioChannelMapMaxOutputs = 32;

    /// <summary>Outer clamp for Route Input ComboBoxes; set when ASIO channel lists refresh from the selected driver.</summary>
    [ObservableProperty]
    private int _asioChannelMapMaxInputs = 32;

    /// <summary>Route validation footer: PortAudio lists no ASIO (driver busy or not installed) vs routing/ping outcome.</summary>
    [ObservableProperty]
    private string _asioChannelMapValidationLine = "";

    /// <summary>Hardware Safety: driver label, stream active, last probe time, fallback (never parsed from logs).</summary>
    [ObservableProperty]
    private string _asioDriverStatusLine = "ASIO: Not Detected";

    /// <summary>Shown in Settings when selected output/input device PortAudio host API disagrees with <see cref="AudioBackendUiOption"/> (or when advanced host override is set).</summary>
    [ObservableProperty]
    private string _backendMismatchBannerText = "";

    /// <summary>True while the safety banner strip may show (set by <see cref="RefreshAudioIoPresentationStatus"/>).</summary>
    [ObservableProperty]
    private bool _isAudioIoAlertVisible;

    /// <summary>Short title (Safety banner / Hardware status strip — defer full backend mismatch copy to the Settings tab badge).</summary>
    [ObservableProperty]
    private string _audioIoAlertTitle = "";

    /// <summary>
    /// Body text shown under AudioIoAlertTitle. It starts empty, matching the hidden alert at
    /// startup.
    /// </summary>
    [ObservableProperty]
    private string _audioIoAlertMessage = "";

    /// <summary>
    /// Starts as None, consistent with IsAudioIoAlertVisible starting false.
    /// </summary>
    [ObservableProperty]
    private AudioIoAlertKind _audioIoAlertKind = AudioIoAlertKind.None;

    /// <summary>
    /// Starts empty like the other alert strings, so a stale label is never shown before the first
    /// status refresh.
    /// </summary>
    [ObservableProperty]
    private string _audioIoAlertDeviceLabel = "";

    /// <summary>
    /// All three preview curves start visible. Each toggle is independent, so any combination can
    /// be shown, including none.
    /// </summary>
    [ObservableProperty]
    private bool _autoEqPreviewShowBefore = true;

    [ObservableProperty]
    private bool _autoEqPreviewShowTarget = true;

    [ObservableProperty]
    private bool _autoEqPreviewShowAfter = true;

    /// <summary>Selected row in the Preview &amp; Apply PEQ table; axis synthesis matches that row and <c>PeakIndex → row</c>, full <see cref="AutoEqPreviewBodeData.TotalBoostDb"/> sum, or computed fallback.</summary>
    [ObservableProperty]
    private AutoEqPeqFilterRowViewModel? _autoEqPreviewSelectedFilter;

    /// <summary>
    /// Tracked separately from ShowCableTestOverlay, so a running test and the intro splash are
    /// independent states.
    /// </summary>
    [ObservableProperty]
    private bool _isCableTestRunning;

    /// <summary>
    /// This is a window-wide flag, independent of the noise/TF right-rail compact and drawer flags.
    /// </summary>
    [ObservableProperty]
    private bool _isCompactLayout;

    /// <summary>Noise/TF: collapse right rail cards into a summary card (draft 12). Does not change measurement thresholds.</summary>
    [ObservableProperty]
    private bool _isNoiseTfRightPanelCompact;

    /// <summary>Narrow monitor: use sliding drawer for noise/TF right rail (Open/Close button + scrim). Does not change measurement thresholds.</summary>
    [ObservableProperty]
    private bool _isNoiseTfRightPanelDrawerMode;

    /// <summary>
    /// Nothing ties this to IsNoiseTfRightPanelDrawerMode, so an open state can remain set while
    /// drawer mode is off.
    /// </summary>
    [ObservableProperty]
    private bool _isNoiseTfRightPanelDrawerOpen = true;

    [ObservableProperty]
    private bool _hasSuggestedEqBands;
}
