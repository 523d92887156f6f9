using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MathNet.Numerics.IntegralTransforms;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Legends;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Ui;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>Notifies UI bindings that compact geometry-dependent properties changed.</summary>
        private void NotifyCompactLayoutChanged()
        {
            // These properties are computed and have no setters that raise change events, so any
            // new compact-geometry property must be added to this list or bindings keep stale
            // sizes.
            OnPropertyChanged(nameof(AnalysisPlotMinHeight));
            OnPropertyChanged(nameof(LeftSidebarColumnWidth));
            OnPropertyChanged(nameof(LeftSidebarColumnMinWidth));
            OnPropertyChanged(nameof(LeftSidebarColumnMaxWidth));
            OnPropertyChanged(nameof(InspectorPanelWidth));
            OnPropertyChanged(nameof(InspectorPanelMinWidth));
            OnPropertyChanged(nameof(ChartRightInfoColumnWidth));
            OnPropertyChanged(nameof(ChartRightInfoColumnMinWidth));
            OnPropertyChanged(nameof(ChartRightInfoColumnMaxWidth));
            OnPropertyChanged(nameof(ChartRightSidebarMinWidth));
            OnPropertyChanged(nameof(ChartRightSidebarMaxWidth));
            OnPropertyChanged(nameof(MeasurementSnapshotStripMinHeight));
            OnPropertyChanged(nameof(ShowMeasurementSnapshotStrip));
            OnPropertyChanged(nameof(ShowNoiseTfAdvancedExpander));
            OnPropertyChanged(nameof(ShowNoiseTfTechDetailsExpander));
            OnPropertyChanged(nameof(ShowNoiseTfDrawerToggleButton));
            OnPropertyChanged(nameof(ShowChartRightSidebarContent));
            OnPropertyChanged(nameof(NoiseTfDrawerToggleButtonText));
            NotifyCleanOperatorUiChanged();
        }

        /// <summary>
        /// True while the CAL tone is playing or the 5 s mic calibration is busy.
        /// </summary>
        private bool IsSplMicCalChartSuppressionActive => IsCalTonePlaying || IsMicCal5sBusy;

        /// <summary>True when the <c>1.0 kHz: …</c> building-block SPL row should be visible.</summary>
        public bool ShowMicCalOneKhzBandLevelRow => IsSplMicCalChartSuppressionActive;

        /// <summary>
        /// When no WPF Application exists, this falls back to the calling thread's own dispatcher,
        /// so work posted through it runs only if that thread pumps messages.
        /// </summary>
        private System.Windows.Threading.Dispatcher UiAppDispatcher =>
            Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        /// <summary>
        /// True while the lightweight Input Monitor driver is open or retrying (independent of measurement).
        /// </summary>
        public bool IsInputMonitoring => _inputMonitorActive;

        /// <summary>
        /// Owner engine WASAPI diagnostics (method log + last error).
        /// </summary>
        public string AudioDiagnosticsDump => ZenveTecDiag.GetDump();

        /// <summary>
        /// Unlike the level-lamp gate below, this also counts the Input Monitor, so the RTA can run
        /// with no measurement in progress.
        /// </summary>
        private bool IsRtaListening => IsMeasuring || _inputMonitorActive;

        /// <summary>
        /// Level Lamps should react only while a measurement is running OR the mic-level
        /// surface (CalTone or CAL 5 s buffer) is active.
        /// </summary>
        private bool ShouldDriveSplLevelLamps => IsMeasuring || IsCalTonePlaying || IsMicCal5sBusy;

        /// <summary>
        /// True only when both the level gate and the last-measurement-quality gate agree
        /// that EQ suggestions are safe.
        /// </summary>
        public bool IsInputLevelAcceptableForSuggestEq =>
            !_suggestEqBlockedByLevel && !_suggestEqBlockedByLastMeasurementQuality;

        public IAudioEngine AudioEngine => _audioEngine;

        public PlotModel? AnalysisPlot
        {
            get => _analysisPlot;
            // SetProperty raises the change only when a different instance is assigned, so
            // bindings refresh only on replacement of the model.
            private set => SetProperty(ref _analysisPlot, value);
        }

        /// <summary>
        /// Get-only, so it is assigned once during construction.
        /// </summary>
        public ManualEqEditorViewModel ManualEq { get; }

        /// <summary>
        /// Export is offered only once suggested EQ bands exist.
        /// </summary>
        public bool CanExportSummary => HasSuggestedEqBands;

        /// <summary>
        /// Reset is never disabled.
        /// </summary>
        public bool CanResetSession => true;

        /// <summary>Tooltip for the Export Summary button.</summary>
        public string ExportButtonTooltip =>
            Loc.T("Operator_ExportButtonTooltip");

        /// <summary>Tooltip for the Reset button.</summary>
        public string ResetButtonTooltip =>
            Loc.T("Operator_ResetButtonTooltip");

        /// <summary>Advanced Diagnostics - Acoustic Analysis: label for <see cref="IsPhaseToolsExpanded"/> toggle.</summary>
        public string PhaseToolsExpandButtonText =>
            IsPhaseToolsExpanded ? "Collapse" : "Expand Analysis";

        /// <summary>Advanced Diagnostics - Acoustic Analysis: acoustic wave footnote.</summary>
        public string PhaseToolsAcousticWaveFootnote => "Live visualized from measured response";

        public bool IsRefreshingPhaseToolsUi => _isRefreshingPhaseToolsUi;

        /// <summary>
        /// The comparison ignores case, and a null signal type yields false.
        /// </summary>
        public bool ShowSweepReferenceControls =>
            string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Follows sweep phase availability directly and has no state of its own.
        /// </summary>
        public bool IsPhaseUnwrapUiPlaceholderEnabled => IsSweepPhaseDisplayAvailable;

        /// <summary>
        /// Computed from the flag, so it needs a change notification whenever that flag changes.
        /// </summary>
        public string SweepComparisonModeStatusText =>
            !IsSweepComparisonModeEnabled
                ? "Comparison Mode OFF — default Galbevel display workflow."
                : "Comparison Mode ON — optimized for cross-check with external software (Raw canonical, no mic cal, minimal smoothing).";

        /// <summary>
        /// Whitespace-only hint text counts as no hint, so the hint area stays hidden.
        /// </summary>
        public bool HasSplSuggestEqGateHint => !string.IsNullOrWhiteSpace(SplSuggestEqGateHint);

        /// <summary>
        /// Whitespace-only warning text counts as no warning.
        /// </summary>
        public bool HasHfAccuracyWarning => !string.IsNullOrWhiteSpace(HfAccuracyWarning);

        /// <summary>True when the chart HF reliability banner has text; independent of <see cref="HfAccuracyWarning"/>.</summary>
        public bool HasChartHfReliabilityBanner => !string.IsNullOrWhiteSpace(ChartHfReliabilityBanner);

        /// <summary>
        /// With no mode item selected, the lifted comparison is false, not an exception.
        /// </summary>
        public bool IsVocalMicAutoEqMode => SelectedAnalysisModeItem?.Mode == MeasurementAnalysisMode.VocalMicAutoEq;

        /// <summary>
        /// True when the operator has selected Standard RTA in the Mode selector.
        /// </summary>
        public bool IsStandardRtaMode =>
            SelectedAnalysisModeItem?.Mode == MeasurementAnalysisMode.StandardRta;

        /// <summary>
        /// True when the mode selector is on Galbevel's Locked AutoEQ entry.
        /// </summary>
        public bool IsGalbevelLockedAutoEqMode =>
            SelectedAnalysisModeItem?.Mode == MeasurementAnalysisMode.GalbevelLockedAutoEq;

        /// <summary>True when one of the Galbevel locked / triple sweep modes (locked, SPL or HPD) is active.</summary>
        public bool IsGalbevelTripleSweepMode
        {
            get
            {
                // The mode is read once so all three comparisons test the same value; a null
                // selection matches none and yields false.
                var mode = SelectedAnalysisModeItem?.Mode;
                return mode is MeasurementAnalysisMode.GalbevelLockedAutoEq
                            or MeasurementAnalysisMode.GalbevelTripleSweepAutoEq
                            or MeasurementAnalysisMode.GalbevelTripleSweepHpdAutoEq;
            }
        }

        /// <summary>True when a Galbevel triple sweep mode is on and the selected target option is
        /// <see cref="GalbevelLockedTargetMode.CustomCurve"/>.</summary>
        public bool ShowGalbevelLockedCustomTargetControls =>
            IsGalbevelTripleSweepMode
            && SelectedGalbevelLockedTargetModeItem?.Mode == GalbevelLockedTargetMode.CustomCurve;

        /// <summary>
        /// True when custom target controls are shown AND the file parsed without error.
        /// </summary>
        public bool ShowGalbevelLockedCustomTargetSolveHint =>
            ShowGalbevelLockedCustomTargetControls
            && string.IsNullOrEmpty(GalbevelLockedCustomTargetLoadError);

        /// <summary>
        /// True when the operator is on the Custom Curve lock target.
        /// Mirrors <see cref="ShowGalbevelLockedCustomTargetControls"/>.
        /// </summary>
        public bool ShowGalbevelLockedExternalTargetLibrary =>
            IsGalbevelTripleSweepMode
            && SelectedGalbevelLockedTargetModeItem?.Mode == GalbevelLockedTargetMode.CustomCurve;

        /// <summary>
        /// Whitespace-only detail text counts as no detail line.
        /// </summary>
        public bool HasGalbevelLockedCustomTargetDetailLine =>
            !string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetDetailLine);

        /// <summary>
        /// Whitespace-only warning text counts as no quality warning.
        /// </summary>
        public bool HasGalbevelLockedCustomTargetQualityWarning =>
            !string.IsNullOrWhiteSpace(GalbevelLockedCustomTargetQualityWarning);

        private static IAudioEngine CreateEngineFromStoredBackend(out IAudioBackendAdapter adapter)
        {
            // The backend comes from the persisted setting each time, so a changed setting takes
            // effect on the next engine creation, not on the running one.
            var kind = AudioBackendFactory.ParseOrDefault(AppSettingsStore.Current.AudioBackendName);
            // The adapter is handed back through the out parameter so the caller keeps the same
            // adapter that built the returned engine.
            adapter = AudioBackendFactory.CreateAdapter(kind);
            return adapter.CreateEngine();
        }

        /// <summary>
        /// This overload always pairs the supplied engine with a WASAPI adapter and ignores the
        /// stored backend name.
        /// </summary>
        public MainViewModel(IAudioEngine audioEngine)
            : this(audioEngine, new WasapiBackendAdapter())
        {
        }
    }
}
