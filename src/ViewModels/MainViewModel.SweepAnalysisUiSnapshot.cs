/*
 * Holds, as plain public fields, the outcome of one sweep analysis: the smart-measure resolution,
 * capture-level and correlation diagnostics, the debug export bundle, the result or failure text,
 * and the prepared frequency, magnitude and coherence arrays. Its fields match, one for one, the
 * `...Snap` locals that `RunAnalysis` builds before posting to the UI thread, plus a link back to
 * the owning analysis work.
 */
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using System.Runtime;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using OxyPlot;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    private sealed partial class SweepAnalysisUiSnapshot
    {
        public SmartMeasureResolution? smartResolutionSnap;
        /// <summary>
        /// Initialised with `null!`, so the compiler accepts it as non-null even though the object
        /// starts without a value; it must be assigned before use.
        /// </summary>
        public SweepCaptureLevelSnapshot captureSnapshotSnap = null!;
        public SweepCorrelationDiagnostics? correlationDiagnosticsSnap;
        public SweepRawCaptureExportService.DebugCaptureBundle? debugCaptureBundleSnap;
        public string? analysisFailureStageSnap;
        public ExternalTfAnalysisMetrics? externalTfMetricsSnap;
        public bool usedExternalTfPathSnap;
        public bool usedAcousticTfPathSnap;
        public SweepMeasurementResult? resultSnap;
        public string? failSnap;
        public SweepTestMeasurementMode effectiveModeSnap;
        public bool cancelledSnap;
        public bool timedOutSnap;
        public double[]? prepFreqSnap;
        public double[]? prepRawSnap;
        public double[]? prepCalSnap;
        public double[]? prepDispSnap;
        public double[]? prepDisplayFreqSnap;
        public double[]? prepDisplayCanonicalDbSnap;
        public double[]? prepDisplayUncalibratedDbSnap;
        public double[]? prepDisplayCoherenceSnap;
        public LastMeasurementQualitySnapshot? prepQualitySnapSnap;
        public SweepPostAnalysisQualitySnapshot? prepPostAnalysisQualitySnapSnap;
        public int prepRawPointCountSnap;
        public int prepDisplayPointCountSnap;
        /// <summary>
        /// Same `null!` initialisation as the capture snapshot: set it before any code reads it.
        /// </summary>
        public MainViewModel.SweepAnalysisWork analysisWork = null!;
    }
}
