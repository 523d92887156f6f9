using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>Pink-noise / gate / strategy / AutoEQ trust bars (parity with <c>AUTOEQ_ASSISTANT_200.PY</c> palette).</summary>
    private static readonly OxyColor OxyAmBrass = OxyColor.FromRgb(0xC9, 0xA8, 0x4C);
    private static readonly OxyColor OxyNvGreen = OxyColor.FromRgb(0x39, 0xFF, 0x14);
    private static readonly OxyColor OxyAmberWarn = OxyColor.FromRgb(0xFF, 0xB0, 0x00);
    private static readonly OxyColor OxyCyanCyber = OxyColor.FromRgb(0x00, 0xFF, 0xFF);
    private static readonly OxyColor OxyCritOrange = OxyColor.FromRgb(0xFF, 0x45, 0x00);
    private static readonly OxyColor OxyMonoBrass = OxyColor.FromRgb(0xFF, 0xD7, 0x00);

    // Holds the most recent timestamp that Galbevel reported for state transitions. Used purely for
    // telemetry smoothness (duration label) and to drop duplicate polls.
    private DateTime? _lastGalbevelStateTimestampUtc;
    private DateTime? _lastTrafficLightPingAttemptUtc;
    private int _assistantHelpActiveTourStep; // 1-7, see ShowNextAssistantHelpStep
    private bool _pendingStartupDependencySetup;
    private DateTime? _lastLiveSpectrumPlotUtc;
    /// <summary>UI dispatch only when the telemetry line changes; avoids flooding the UI (main-thread stalls).</summary>
    private string _lastAppliedGalbevelTelemetryLine = "";
    /// <summary>When <see cref="AppendTelemetryLine"/> appends a new run to the Galbevel telemetry path (timestamped session files).</summary>
    private DateTime? _galbevelTelemetrySessionStartLocal;

    [ObservableProperty]
    private bool _isMeasuring;

    [ObservableProperty]
    private bool _isToastVisible;

    /// <summary>True while <see cref="RunCiModePipelineAsync"/> runs its measurement.</summary>
    [ObservableProperty]
    private bool _isOrchestratingPipeline;

    /// <summary>Current producer stage; RefreshProducerPipelineUi derives index and text.</summary>
    [ObservableProperty]
    private ProducerPipelineStages _producerPipelineStage = ProducerPipelineStages.Idle;

    /// <summary>0 = Idle … 5 = Complete.</summary>
    [ObservableProperty]
    private int _producerPipelineStageIndex;

    [ObservableProperty]
    private string _producerPipelineStatusText = "Ready for handoff";

    public MainViewModel()
        : this(CreateEngineFromStoredBackend(out var backendAdapter), backendAdapter)
    {
        using (GalbevelStartupTrace.Measure("MainViewModel.IoTestCenter"))
        {
            // IO Test Center: its settings were applied with the user settings in the main
            // constructor, so the status refresh sees the persisted workbench values.
            RefreshIoTestCenterStatus();
        }
    }

    /// <summary>
    /// Modern producer orchestration lane: run handoff -> package revolt -> process rebirth -> visualization refresh.
    /// The legacy Measure path remains compatible; this method is the preferred command the CI deck can call.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMeasure))]
    private async Task RunCiModePipelineAsync()
    {
        // The flag is cleared in finally, so a throwing measurement cannot leave the UI stuck in
        // orchestrating mode.
        IsOrchestratingPipeline = true;
        try
        {
            // Preserve legacy runtime semantics while giving the producer flow an explicit conductor boundary.
            await MeasureAsync();
        }
        finally
        {
            IsOrchestratingPipeline = false;
            RefreshProducerPipelineUi();
        }
    }

    /// <summary>Advances the producer handoff -> revolt -> visualization lane without forcing a fresh Galbevel sweep.</summary>
    [RelayCommand(CanExecute = nameof(CanAdvanceProducerPipeline))]
    private void AdvanceProducerPipeline()
    {
        // Each call moves exactly one stage forward. The fallback to Idle never fires from
        // Complete through this command, because CanAdvanceProducerPipeline disables it there.
        ProducerPipelineStage = ProducerPipelineStage switch
        {
            ProducerPipelineStages.Idle => ProducerPipelineStages.RunHandoff,
            ProducerPipelineStages.RunHandoff => ProducerPipelineStages.PackageRevolt,
            ProducerPipelineStages.PackageRevolt => ProducerPipelineStages.ProcessRebirth,
            ProducerPipelineStages.ProcessRebirth => ProducerPipelineStages.VisualRefresh,
            ProducerPipelineStages.VisualRefresh => ProducerPipelineStages.Complete,
            _ => ProducerPipelineStages.Idle
        };
        RefreshProducerPipelineUi();
    }

    /// <summary>
    /// Advancing is blocked during a measurement and once the pipeline reaches Complete.
    /// </summary>
    private bool CanAdvanceProducerPipeline()
        => !IsMeasuring && ProducerPipelineStage != ProducerPipelineStages.Complete;

    private void RefreshProducerPipelineUi()
    {
        // Stage order for the visual pipeline: 0=Idle,1=Run handoff,2=Package revolt,3=Process rebirth,4=Visual refresh,5=Complete.
        ProducerPipelineStageIndex = ProducerPipelineStage switch
        {
            ProducerPipelineStages.Idle => 0,
            ProducerPipelineStages.RunHandoff => 1,
            ProducerPipelineStages.PackageRevolt => 2,
            ProducerPipelineStages.ProcessRebirth => 3,
            ProducerPipelineStages.VisualRefresh => 4,
            ProducerPipelineStages.Complete => 5,
            _ => 0
        };

        ProducerPipelineStatusText = ProducerPipelineStage switch
        {
            ProducerPipelineStages.Idle => "Ready for handoff",
            ProducerPipelineStages.RunHandoff => "Run Engine API contract received",
            ProducerPipelineStages.PackageRevolt => "Package revolt active",
            ProducerPipelineStages.ProcessRebirth => "Processing rebirth verifying",
            ProducerPipelineStages.VisualRefresh => "Visualization refresh ready",
            ProducerPipelineStages.Complete => "Pipeline complete",
            _ => "Ready for handoff"
        };

        // Both commands' CanExecute depend on stage and measuring state, so they re-query after
        // every stage or run change.
        RunCiModePipelineCommand.NotifyCanExecuteChanged();
        AdvanceProducerPipelineCommand.NotifyCanExecuteChanged();
    }
}
