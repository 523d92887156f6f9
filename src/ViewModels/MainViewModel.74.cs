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
using MineLix.Audio;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using OxyPlot;
using OxyPlot.Series;
using MineLix.Calibration;
using MineLix.Licensing;
using MineLix.Models;
using MineLix.Services.Io;
using MineLix.Audio.Spl;
using MineLix.Audio.LatencyCalibration;
using MineLix.ViewModels;
using MineLix.Diagnostics;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    // -- AUDIO/SYSTEM --
    [ObservableProperty] private string _audioDeviceStatus = "Verificando...";
    /// <summary>
    /// The header starts in the inactive state, as the device status still reads as being checked.
    /// </summary>
    [ObservableProperty] private HeaderIoHealth _headerIoHealth = HeaderIoHealth.InactiveZero;
    [ObservableProperty] private string _sampleRateDisplay = string.Empty;
    [ObservableProperty] private string _bufferDisplay = string.Empty;
    [ObservableProperty] private string _audioEngineMode = string.Empty;
    /// <summary>Motor de áudio selecionado na UI.</summary>
    [ObservableProperty] private string _selectedAudioBackendName = string.Empty;
    /// <summary>Canal de atualização do manifesto de auto-update (ComboBox na aba Sistema).</summary>
    [ObservableProperty] private string _selectedUpdateChannelName = string.Empty;
    /// <summary>Linha de estado exibida na aba Sistema (a surgir após verificação).</summary>
    [ObservableProperty] private string _updateStatusLine = string.Empty;
    /// <summary>Estado de licença/trial exibido na aba Sistema.</summary>
    [ObservableProperty] private string _licenseStatusLine = string.Empty;

    /// <summary>
    /// Both device items can be null, because having no device selected is a valid state.
    /// </summary>
    [ObservableProperty] private AudioDeviceItem? _selectedMic;
    [ObservableProperty] private AudioDeviceItem? _selectedOutput;
    /// <summary>Endpoint de captura selecionado.</summary>
    [ObservableProperty] private string? _selectedMicDeviceId;
    /// <summary>Endpoint de saída selecionado para reprodução e medição.</summary>
    [ObservableProperty] private string? _selectedOutputDeviceId;

    /// <summary>
    /// Sample rate and buffer size are held as strings to match the selection controls, defaulting
    /// to "48000" and "256"; any numeric use has to parse them first.
    /// </summary>
    [ObservableProperty] private string _selectedSampleRate = "48000";
    [ObservableProperty] private string _selectedBuffer = "256";

    // -- MIC CALIBRATION --
    [ObservableProperty] private string _calibrationMicFile = string.Empty;

    // -- SPL METER (CALIBRATION) --
    [ObservableProperty] private string _splMeterSummary = I18n.Get("spl_status_idle");
    /// <summary>
    /// Each reading starts as localized "no level" text, which is looked up once when the view
    /// model is constructed. From then on it holds display text, not a key.
    /// </summary>
    [ObservableProperty] private string _currentSpl = I18n.Get("spl_level_none");
    [ObservableProperty] private string _currentLeq = I18n.Get("spl_level_none");
    [ObservableProperty] private string _currentPeak = I18n.Get("spl_level_none");
    [ObservableProperty] private string _splLevelNote = string.Empty;

    // -- SWEEP/FR --
    [ObservableProperty] private string _sweepLastSummary = I18n.Get("sweep_summary_no_capture");

    /// <summary>Painel «Resumo do último sweep» (referência + CSV) na aba Resultados.</summary>
    [ObservableProperty] private bool _resultSummaryVisible;
    [ObservableProperty] private bool _resultSummaryIsSuccess;
    [ObservableProperty] private string _resultSummaryModeLine = string.Empty;
    [ObservableProperty] private string _resultSummaryPassLine = string.Empty;
    [ObservableProperty] private string _resultSummaryIoLine = string.Empty;
    [ObservableProperty] private string _resultSummaryRefLine = string.Empty;
    [ObservableProperty] private string _resultSummaryCoherenceLine = string.Empty;
    [ObservableProperty] private string _resultSummaryDelayLine = string.Empty;
    /// <summary>
    /// This separate flag lets the view hide the delay line instead of showing an empty string.
    /// </summary>
    [ObservableProperty] private bool _resultSummaryHasDelayLine;
    [ObservableProperty] private string _resultSummaryQualityLine = string.Empty;
    /// <summary>
    /// This is the pixel width used for chart exports, 1920 by default.
    /// </summary>
    [ObservableProperty] private int _chartExportWidthPx = 1920;
}
