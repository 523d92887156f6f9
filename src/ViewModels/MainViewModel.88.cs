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
using MineLix.Utilities;
using MineLix.Views;
using WpfBrushes = System.Windows.Media.Brushes;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>Ambient RTA: live overlay; NAudio tears down when <c>false</c>.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RtaDisplayStatusLine))]
        [NotifyPropertyChangedFor(nameof(OperatorPinkRtaPlayButtonText))]
        [NotifyPropertyChangedFor(nameof(OperatorPinkRtaPlayIsActive))]
        private bool _ambientRtaLiveEnabled;

        /// <summary>
        /// Turning live RTA on sets routing first, then activates the shared monitor, then starts
        /// the analyser. Turning it off stops recording before the analyser and clears every cached
        /// spectrum so no stale trace remains.
        /// </summary>
        partial void OnAmbientRtaLiveEnabledChanged(bool value)
        {
            OnPropertyChanged(nameof(RtaDisplayStatusLine));
            OnPropertyChanged(nameof(OperatorPinkRtaPlayButtonText));
            OnPropertyChanged(nameof(OperatorPinkRtaPlayIsActive));
            if (value)
            {
                // Routing is set before the analyser starts, so the first frames come from the
                // intended generator path.
                EnsureAmbientRtaSignalGeneratorRouting();
                VerificationNativeMonitorService.Shared.SetActive(true);
                StartRtaAnalyzer();
            }
            else
            {
                VerificationNativeMonitorService.Shared.SetActive(false);
                // Ambient recording stops before the analyser it reads from is stopped.
                StopAmbientRtaRecording();
                StopRtaAnalyzer();
                // Both the live bins and the smoothed bins are dropped, so the next session's
                // smoothing does not start from old data.
                LiveRtaBins = null;
                _smoothedRtaBins = null;
                _rtaSpectralHintOverlay = "—";
            }
        }

        /// <summary>
        /// This flag and AmbientRtaLiveEnabled both feed the pink-RTA button text and active state.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(OperatorPinkRtaPlayButtonText))]
        [NotifyPropertyChangedFor(nameof(OperatorPinkRtaPlayIsActive))]
        private bool _pinkRtaPlayActive;

        /// <summary>
        /// The default profile and the default speed label come from the same suffix, so they agree
        /// at startup without the change handler running.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RtaDisplayStatusLine))]
        [NotifyPropertyChangedFor(nameof(EffectiveRtaFftSize))]
        [NotifyPropertyChangedFor(nameof(RtaChartFps))]
        private RtaAnalysisProfile _selectedRtaAnalysisProfile = RtaAnalysisProfile.ForOperatorSpeed(RtaChartDisplayOptions.DefaultTemporalSpeedSuffix);

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RtaDisplayStatusLine))]
        [NotifyPropertyChangedFor(nameof(RtaTemporalCornerOverlayLabel))]
        private string _selectedRtaChartTemporalSpeed = RtaChartDisplayOptions.DefaultTemporalSpeedSuffix;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RtaDisplayStatusLine))]
        private RtaChartDisplayStyle _selectedRtaChartDisplayStyle = RtaChartDisplayStyle.OctaveColumns;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RtaDisplayStatusLine))]
        [NotifyPropertyChangedFor(nameof(RtaLiveSourceOverlayLabel))]
        private string _selectedRtaLiveSourceId = "single:1";
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RtaCoherenceOverlayStatusText))]
        [NotifyPropertyChangedFor(nameof(ShowRtaCoherenceOverlayStatusText))]
        private bool _technicianRtaCoherenceOverlayEnabled;

        /// <summary>
        /// While live RTA is off, a source change only stores the id; it takes effect at the next
        /// start.
        /// </summary>
        partial void OnSelectedRtaLiveSourceIdChanged(string value)
        {
            if (!AmbientRtaLiveEnabled)
                return;
            // The recording gets the new layout before the analyser is started again, so both
            // follow the same topology.
            ambientRtaRecording?.NotifyTopologyChanged(ResolveRecordingLayoutFromCurrentTopology());
            StartRtaAnalyzer();
        }

        partial void OnSelectedRtaDisplayResolutionChanged(RtaDisplayResolution value)
        {
            OnPropertyChanged(nameof(RtaDisplayStatusLine));
            OnPropertyChanged(nameof(RtaOctaveCornerOverlayLabel));
        }

        partial void OnSelectedRtaDisplayLineModeChanged(RtaDisplayLineMode value)
        {
            OnPropertyChanged(nameof(RtaDisplayStatusLine));
            OnPropertyChanged(nameof(RtaFineResolutionLfWarning));
            OnPropertyChanged(nameof(ShowRtaFineResolutionLfWarning));
        }

        /// <summary>
        /// The auto level band is refined before the status line is re-read.
        /// </summary>
        partial void OnSelectedRtaDisplayLevelModeChanged(RtaDisplayLevelMode value)
        {
            RefinesRtaDisplayLevelAutoBand();
            OnPropertyChanged(nameof(RtaDisplayStatusLine));
        }

        partial void OnSelectedRtaChartDisplayStyleChanged(RtaChartDisplayStyle value)
        {
            OnPropertyChanged(nameof(RtaDisplayStatusLine));
        }

        partial void OnSelectedRtaChartTemporalSpeedChanged(string value)
        {
            OnPropertyChanged(nameof(RtaDisplayStatusLine));
            OnPropertyChanged(nameof(RtaTemporalCornerOverlayLabel));
            if (AmbientRtaLiveEnabled)
                StartRtaAnalyzer();
        }

        partial void OnTechnicianRtaCoherenceOverlayEnabledChanged(bool value)
        {
            OnPropertyChanged(nameof(RtaCoherenceOverlayStatusText));
            OnPropertyChanged(nameof(ShowRtaCoherenceOverlayStatusText));
        }

        /// <summary>
        /// Assigning the speed label runs its own handler, which restarts a live analyser only when
        /// the label actually changes. The final StartRtaAnalyzer covers profiles whose label
        /// equals the current one.
        /// </summary>
        partial void OnSelectedRtaAnalysisProfileChanged(RtaAnalysisProfile value)
        {
            SelectedRtaChartTemporalSpeed = value.TemporalSpeedLabel;
            OnPropertyChanged(nameof(RtaDisplayStatusLine));
            OnPropertyChanged(nameof(EffectiveRtaFftSize));
            OnPropertyChanged(nameof(RtaChartFps));
            if (AmbientRtaLiveEnabled)
                StartRtaAnalyzer();
        }
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RtaDisplayStatusLine))]
        [NotifyPropertyChangedFor(nameof(RtaFineResolutionLfWarning))]
        [NotifyPropertyChangedFor(nameof(ShowRtaFineResolutionLfWarning))]
        private RtaDisplayLineMode _selectedRtaDisplayLineMode = RtaDisplayLineMode.SmoothCurve;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RtaDisplayStatusLine))]
        [NotifyPropertyChangedFor(nameof(RtaOctaveCornerOverlayLabel))]
        private RtaDisplayResolution _selectedRtaDisplayResolution = RtaDisplayResolution.OneSixthOctave;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RtaDisplayStatusLine))]
        private RtaDisplayLevelMode _selectedRtaDisplayLevelMode = RtaDisplayLevelMode.FixedReference;

        /// <summary>
        /// CanSuggestRoomEqPeq depends on this flag together with RoomAverageReady.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSuggestRoomEqPeq))]
        private bool _lastRtaMeasurementValid;

        /// <summary>
        /// This gates both saving the room average and suggesting PEQ.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSaveRoomAverage))]
        [NotifyPropertyChangedFor(nameof(CanSuggestRoomEqPeq))]
        private bool _roomAverageReady;

        [ObservableProperty]
        private double _lastRtaAverageSeconds;

        [ObservableProperty]
        private int _lastRtaAverageFrameCount;

        [ObservableProperty]
        private string _activeAudioBackendDisplay = "—";

        [ObservableProperty]
        private bool _isAudioBackendPendingRestart;

        /// <summary>Blocking red ribbon on Operator tab — same conditions as safe-shell status strip; also shown here so Safe shell does not require reading the diagnostics popup.</summary>
        [ObservableProperty]
        private bool _showSafeShellAsioActiveWarning;

        [ObservableProperty]
        private string _safeShellRoutingSummaryLine = "";

        /// <summary>Amber ribbon that App Check did not open an external RR shortcut (not an ASIO lock).</summary>
        [ObservableProperty]
        private bool _showSafeShellExternalRefWarning;

        /// <summary>Extra RR build hints under the ribbon — off by default; the External RR ribbon already says open the PDF.</summary>
        [ObservableProperty]
        private bool _showSafeShellRefDetailHint;

        [ObservableProperty]
        private bool _smartFirAssistantExpanded;

        [ObservableProperty]
        private MeasurementSnapshotItemViewModel? _selectedMeasurementSnapshot;
        [ObservableProperty]
        private bool _showSubAlignOverlay;
    }
}
