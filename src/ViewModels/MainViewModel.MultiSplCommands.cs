/*
 * Supplies mic-calibration samples from the live RTA, tracks which features need microphone
 * capture, and implements the commands for multiple SPL monitors on the main view model. The set
 * of capture consumers is an int bitmask of `MicCaptureConsumer` flags. It is changed with
 * `Interlocked` operations, read with `Volatile`, and rebuilt from view-model state by
 * `SyncMicCaptureConsumersFromState`. Each multi-SPL command changes `_multiSpl` and `_multiRta`
 * in step, keyed by the card's monitor Id, then updates the plot overlay series. It then rebuilds
 * the cards and, for lasting changes, persists the settings. Commands that start monitors first
 * ensure capture is running and push the current calibration offset into the SPL processors.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Spl;
using MineLix.Services.Ui;
using MineLix.Views;
using MineLix.Views.SafeShell;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Returns at once unless a 94 dB mic-calibration session is active. Otherwise it gathers
    /// spectrum bands and mic levels and passes them to `ProcessMicCal94LiveSample`.
    /// </summary>
    private void TryProcessMicCal94FromLiveRtaCoalescedMeter(LiveMeterSnapshot meterSnap)
    {
        if (!_micCal94SessionActive)
        {
            return;
        }

        double[] centersHz;
        double[] levelsDb;
        // The newest render frame is preferred. If it was peeked but its arrays are empty or of
        // unequal length, empty arrays are sent rather than falling back to the display arrays, so
        // bands and levels never misalign.
        if (_liveRtaRenderFrameBuffer.TryPeekLatest(out centersHz, out levelsDb, out _, out _))
        {
            if (centersHz.Length == 0 || centersHz.Length != levelsDb.Length)
            {
                centersHz = Array.Empty<double>();
                levelsDb = Array.Empty<double>();
            }
        }
        else if (_liveRtaDisplayCenterHz is { Length: > 0 } displayCenters
                 && _liveRtaSpectrumBandLevelsDb is { Length: > 0 } bandLevels
                 && displayCenters.Length == bandLevels.Length)
        {
            centersHz = displayCenters;
            levelsDb = bandLevels;
        }
        else
        {
            centersHz = Array.Empty<double>();
            levelsDb = Array.Empty<double>();
        }

        // Levels come from the live mic monitor only when it has input frames and the value is
        // finite. Otherwise they come from the coalesced meter snapshot.
        var reading = _liveMicMonitor.CurrentReading;
        var micRmsDbfs = reading.HasInputFrames && double.IsFinite(reading.MicRmsDbfs)
            ? reading.MicRmsDbfs
            : meterSnap.MicDbfs;
        var micPeakDbfs = reading.HasInputFrames && double.IsFinite(reading.MicPeakDbfs)
            ? reading.MicPeakDbfs
            : ResolveMicPeakDbfsFromMeterSnapshot(meterSnap);
        ProcessMicCal94LiveSample(centersHz, levelsDb, micRmsDbfs, micPeakDbfs);
    }

    /// <summary>
    /// Converts the snapshot's linear peak to dBFS. It returns NaN for a non-finite, zero or
    /// negative peak; `!(x &gt; 0)` also rejects NaN. For example, a peak of 0.5 gives about -6.02
    /// and 1.0 gives 0. The 1e-10 floor caps the result at -200 dB for tiny positive peaks.
    /// </summary>
    private static double ResolveMicPeakDbfsFromMeterSnapshot(LiveMeterSnapshot meterSnap)
    {
        if (!double.IsFinite(meterSnap.MicPeak) || !(meterSnap.MicPeak > 0f))
        {
            return double.NaN;
        }

        return 20.0 * Math.Log10(Math.Max((double)meterSnap.MicPeak, 1e-10));
    }

    /// <summary>
    /// The bitmask is read with `Volatile` so a thread sees the latest mask written by another
    /// thread.
    /// </summary>
    internal MicCaptureConsumer ActiveMicConsumers
        => (MicCaptureConsumer)Volatile.Read(ref _activeMicConsumers);

    /// <summary>
    /// `Interlocked.Or` returns the mask before the change. A log line is written only if at least
    /// one bit of `consumer` was newly set. For example, with LiveRta already set, adding
    /// LiveRta|Spl still logs. `None` is ignored.
    /// </summary>
    internal void AddMicCaptureConsumer(MicCaptureConsumer consumer, string source)
    {
        if (consumer == MicCaptureConsumer.None)
        {
            return;
        }

        var previous = Interlocked.Or(ref _activeMicConsumers, (int)consumer);
        if ((previous & (int)consumer) != (int)consumer)
        {
            DiagnosticLog.MicConsumer($"add={consumer} count={CountActiveMicConsumers()} source={source}");
        }
    }

    /// <summary>
    /// Clears the consumer's bits atomically by AND-ing with their complement. It logs only if any
    /// of those bits was set beforehand.
    /// </summary>
    internal void RemoveMicCaptureConsumer(MicCaptureConsumer consumer, string source)
    {
        if (consumer == MicCaptureConsumer.None)
        {
            return;
        }

        var previous = Interlocked.And(ref _activeMicConsumers, ~(int)consumer);
        if ((previous & (int)consumer) != 0)
        {
            DiagnosticLog.MicConsumer($"remove={consumer} count={CountActiveMicConsumers()} source={source}");
        }
    }

    /// <summary>
    /// Counts set bits, so a combined value such as LiveRta|Spl counts as two consumers.
    /// </summary>
    internal int CountActiveMicConsumers()
        => BitOperations.PopCount((uint)Volatile.Read(ref _activeMicConsumers));

    internal string FormatActiveMicConsumers()
    {
        var mask = ActiveMicConsumers;
        if (mask == MicCaptureConsumer.None)
        {
            return "None";
        }

        return mask.ToString();
    }

    /// <summary>
    /// Rebuilds the whole mask from current state and overwrites the field, so bits added through
    /// `AddMicCaptureConsumer` that none of these checks supports are cleared. The sidebar RTA
    /// contributes LiveRta and Spl. A pink live display alone adds PinkAmbient but not MainMeter.
    /// </summary>
    internal void SyncMicCaptureConsumersFromState(string source)
    {
        var next = MicCaptureConsumer.None;
        if (IsSidebarLiveRtaMonitorActive())
        {
            next |= MicCaptureConsumer.LiveRta | MicCaptureConsumer.Spl;
        }

        if (_micCal94SessionActive)
        {
            next |= MicCaptureConsumer.MicCal;
        }

        if (IsPinkRtaLiveDisplayActive() || IsPinkAmbientMicMonitorDesired())
        {
            next |= MicCaptureConsumer.PinkAmbient;
        }

        if (IsSidebarLiveRtaMonitorActive()
            || IsPinkAmbientMicMonitorDesired()
            || _micCal94SessionActive)
        {
            next |= MicCaptureConsumer.MainMeter;
        }

        var prior = ActiveMicConsumers;
        // A change is logged only when the rebuilt mask differs from the one read just before.
        Volatile.Write(ref _activeMicConsumers, (int)next);
        if (prior != next)
        {
            DiagnosticLog.MicConsumer($"sync={next} count={CountActiveMicConsumers()} source={source}");
        }
    }

    /// <summary>
    /// Resyncs the mask first, which writes the field and may log. It returns true when any
    /// consumer bit is set, or when any of the same state checks holds when read directly.
    /// </summary>
    internal bool ShouldKeepMicCaptureAlive()
    {
        SyncMicCaptureConsumersFromState("keep_alive_check");
        if (ActiveMicConsumers != MicCaptureConsumer.None)
        {
            return true;
        }

        return IsSidebarLiveRtaMonitorActive()
               || IsPinkRtaLiveDisplayActive()
               || IsPinkAmbientMicMonitorDesired()
               || _micCal94SessionActive;
    }

    /// <summary>
    /// Does not resync. It checks the LiveRta and PinkAmbient bits of the current mask, then the
    /// two display checks directly.
    /// </summary>
    internal bool HasActiveRtaTimerConsumer()
        => (ActiveMicConsumers & (MicCaptureConsumer.LiveRta | MicCaptureConsumer.PinkAmbient)) != 0
           || IsPinkRtaLiveDisplayActive()
           || IsSidebarLiveRtaMonitorActive();

    /// <summary>
    /// The NoiseGenerator removal is only logged; the mask is resynced from state and no
    /// NoiseGenerator bit is cleared here.
    /// </summary>
    internal void LogNoiseGeneratorStopped()
    {
        SyncMicCaptureConsumersFromState("noise_generator_stop");
        DiagnosticLog.MicConsumer($"remove=NoiseGenerator count={CountActiveMicConsumers()}");
        DiagnosticLog.Noise("stop_generator_only");
    }

    /// <summary>
    /// Reuses a running capture instead of restarting it. Four gates must pass: a consumer needs
    /// capture or a pink stop handoff was recent, the engine is capturing, the applied routing
    /// snapshot is valid, and the capture matches that routing. A false return leaves all state
    /// untouched, so the caller can do a full start.
    /// </summary>
    private bool TryKeepCaptureAliveDuringMonitorStart(string source)
    {
        if (!ShouldKeepMicCaptureAlive() && !IsPinkStopCaptureHandoffRecent())
        {
            return false;
        }

        if (!_audioEngine.IsCapturing)
        {
            return false;
        }

        var snap = ResolveAppliedRoutingSnapshot();
        if (!LiveMonitorIoRefreshGatePolicy.IsValidAppliedSnapshot(snap)
            || !IsCaptureMatchingAppliedRouting(snap))
        {
            return false;
        }

        DiagnosticLog.MicConsumer(
            $"keep_capture_alive=true reason={FormatActiveMicConsumers()}");
        DiagnosticLog.MicConsumer(
            $"stop_capture=false activeConsumers={FormatActiveMicConsumers()}");

        _inputMonitorActive = true;
        // Clears any pending pause request before the session begins, so an earlier pause does not
        // carry into the resumed monitor.
        Volatile.Write(ref _monitorPauseRequested, 0);
        _liveMicMonitor.BeginSession(snap, source, true);
        MarkInputMonitorStartRequested();

        // Uses a local copy of the timer. The RTA is restarted only when the timer is missing or
        // disabled, and the start source is recorded before `StartLiveRta` is called.
        var timer = _rtaTimer;
        if (timer is { IsEnabled: true })
        {
            DiagnosticLog.RtaTimer("still_running=true");
        }
        else
        {
            _rtaTimerStartSource = source;
            StartLiveRta();
            DiagnosticLog.RtaTimer("still_running=false restarting=true");
        }

        NotifyInputMonitorStartSuccess(_audioEngine.IsCapturing);
        return true;
    }

    /// <summary>
    /// Each of these reads a localized string on every get, so their values follow the current
    /// language.
    /// </summary>
    public string MultiSplTitle => Loc.T("MultiSpl_Title");
    public string MultiSplAddButtonText => Loc.T("MultiSpl_Add");
    public string MultiSplStartAllText => Loc.T("MultiSpl_StartAll");
    public string MultiSplStopAllText => Loc.T("MultiSpl_StopAll");
    public string MultiSplResetPeakTip => Loc.T("MultiSpl_ResetPeak");
    public string MultiSplMenuRename => Loc.T("MultiSpl_MenuRename");
    public string MultiSplMenuChangeInput => Loc.T("MultiSpl_MenuChangeInput");
    public string MultiSplMenuChangeMode => Loc.T("MultiSpl_MenuChangeMode");
    public string MultiSplMenuSelectColor => Loc.T("MultiSpl_MenuSelectColor");
    public string MultiSplMenuRemove => Loc.T("MultiSpl_MenuRemove");

    /// <summary>
    /// The template receives the available input count as argument 0 and the maximum channel count
    /// as argument 1.
    /// </summary>
    public string MultiSplAvailableInputsText
        => string.Format(Loc.T("MultiSpl_AvailableInputs"), ResolveMultiSplAvailableCount(), ResolveMultiSplMaxChannels());

    /// <summary>
    /// Reasons with a localization key get readable text. Any other value falls back to the
    /// analyzer's raw reason code.
    /// </summary>
    private string FormatMicCalReasonHuman(MicCal94DbAnalyzer.InvalidReason reason)
        => reason switch
        {
            MicCal94DbAnalyzer.InvalidReason.Unstable => Loc.T("MicCal_Reason_Unstable"),
            MicCal94DbAnalyzer.InvalidReason.Low => Loc.T("MicCal_Reason_Low"),
            MicCal94DbAnalyzer.InvalidReason.Hot => Loc.T("MicCal_Reason_Hot"),
            MicCal94DbAnalyzer.InvalidReason.Clip => Loc.T("MicCal_Reason_Clip"),
            MicCal94DbAnalyzer.InvalidReason.No1Khz => Loc.T("MicCal_Reason_No1Khz"),
            MicCal94DbAnalyzer.InvalidReason.InvalidReference => Loc.T("MicCal_Reason_InvalidReference"),
            _ => MicCal94DbAnalyzer.FormatInvalidReasonCode(reason)
        };

    /// <summary>
    /// An empty reason code yields an empty string, so no "not saved" line is shown. Otherwise the
    /// code is placed into the localized template.
    /// </summary>
    private string FormatMicCalInvalidResult(MicCal94DbAnalyzer.InvalidReason reason)
    {
        var code = MicCal94DbAnalyzer.FormatInvalidReasonCode(reason);
        return string.IsNullOrEmpty(code)
            ? string.Empty
            : Loc.T("MicCal_NotSavedReason", code);
    }

    /// <summary>
    /// A missing timestamp gives an empty line. Otherwise it is shown in local time with the
    /// current culture's short date and time pattern "g".
    /// </summary>
    private static string FormatMicCalSavedAtLine(DateTimeOffset? savedAt)
    {
        if (!savedAt.HasValue)
        {
            return string.Empty;
        }

        return savedAt.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Raises change notifications for the computed mic-cal texts so bindings re-read them. It then
    /// refreshes the panel indicators for the current session state.
    /// </summary>
    internal void RefreshMicCalLocalizedUi()
    {
        OnPropertyChanged(nameof(LiveRtaMicCalButtonText));
        OnPropertyChanged(nameof(LiveRtaMicCalDialogTitle));
        OnPropertyChanged(nameof(LiveRtaMicCalInstruction));
        OnPropertyChanged(nameof(MicCalValidRangeHint));
        RefreshMicCalPanelIndicators(_micCal94SessionActive);
    }

    /// <summary>
    /// Capacity is checked before the dialog opens. `TryAdd` checks again and can still refuse,
    /// with "busy" for a taken channel, "max" for a full set, or another reason.
    /// </summary>
    [RelayCommand]
    private void MultiSplAdd()
    {
        var maxCh = ResolveMultiSplMaxChannels();
        if (maxCh <= 0)
        {
            PushToast(Loc.T("MultiSpl_NoCaptureChannels"));
            return;
        }

        if (_multiSpl.Count >= maxCh)
        {
            PushToast(Loc.T("MultiSpl_MaxReached"));
            return;
        }

        var dialog = new AddSplMonitorDialog
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            DataContext = BuildAddSplMonitorDialogVm(maxCh)
        };
        if (dialog.ShowDialog() != true || dialog.ResultDefinition == null)
        {
            return;
        }

        var def = dialog.ResultDefinition;
        // The color index is resolved from the dialog's index and ARGB pair. The ARGB is then
        // rewritten from the palette, so the stored pair always names the same palette entry.
        var resolvedIdx = MultiMicRtaTracePalette.ResolveIndex(def.TraceColorIndex, def.TraceColorArgb);
        def.TraceColorIndex = resolvedIdx;
        def.TraceColorArgb = MultiMicRtaTracePalette.ToArgb(MultiMicRtaTracePalette.ForIndex(resolvedIdx));
        if (!_multiSpl.TryAdd(def, maxCh, out var reason))
        {
            var msg = reason switch
            {
                "busy" => Loc.T("MultiSpl_ChannelBusy"),
                "max" => Loc.T("MultiSpl_MaxReached"),
                _ => Loc.T("MultiSpl_AddFailed")
            };
            PushToast(msg);
            return;
        }

        // After a successful add, the RTA processor, plot series, cards, settings and capture are
        // brought into line with the new monitor.
        _multiRta.Ensure(def, resolvedIdx);
        EnsureMultiMicRtaSeries(def.Id, def.DisplayName, MultiMicRtaTracePalette.ForIndex(resolvedIdx));
        RebuildMultiSplCards();
        PersistMultiSplSettings();
        EnsureMultiSplCaptureActive();
    }

    /// <summary>
    /// Builds one option per capture channel, with 1-based labels, so index 0 shows as input 1.
    /// Labels mark the shared mic channel, the reference channel and channels already in use. When
    /// `editingId` is set, the channel held by the edited monitor itself is not marked as in use.
    /// </summary>
    private AddSplMonitorDialogViewModel BuildAddSplMonitorDialogVm(int maxChannels, Guid? editingId = null, int? preferChannel = null)
    {
        var channelOptions = new ObservableCollection<AddSplChannelOption>();
        var roleMicCh = ResolveAppliedMicInputChannelIndex();
        var roleRefCh = ResolveAppliedRefInputChannelIndex();
        for (var i = 0; i < maxChannels; i++)
        {
            var used = _multiSpl.IsChannelUsed(i);
            if (editingId.HasValue && used)
            {
                var mine = _multiSpl.SnapshotProcessors().FirstOrDefault(p => p.Id == editingId.Value);
                used = mine == null || mine.InputChannelIndex != i;
            }

            var nm = string.Format(Loc.T("MultiSpl_InputN"), i + 1);
            if (i == roleMicCh)
            {
                nm += " — " + Loc.T("MultiSpl_SharedInput");
            }
            else if (i == roleRefCh)
            {
                nm += " (" + Loc.T("MultiSpl_RoleRef") + ")";
            }

            if (used)
            {
                nm += " — " + Loc.T("MultiSpl_InUse");
            }

            // Every option is created as available. "In use" is only a label, and a clash is
            // reported later as "busy" by `TryAdd` or `TrySetChannel`.
            channelOptions.Add(new AddSplChannelOption(i, nm, isAvailable: true));
        }

        var colorOptions = new ObservableCollection<AddSplColorOption>();
        foreach (var e in MultiMicRtaTracePalette.Entries)
        {
            // When a translation is blank or equals its key (not translated), the palette entry's
            // own key is shown instead.
            var lab = Loc.T(e.LocKey);
            if (string.IsNullOrWhiteSpace(lab) || lab == e.LocKey)
            {
                lab = e.Key;
            }

            // The brush is frozen when possible, which makes the WPF brush immutable and usable
            // from any thread.
            var brush = new SolidColorBrush(Color.FromRgb(e.Color.R, e.Color.G, e.Color.B));
            if (brush.CanFreeze)
            {
                brush.Freeze();
            }

            colorOptions.Add(new AddSplColorOption(e.Index, lab, brush));
        }

        // New monitors cycle through the palette by count. With 3 monitors and an N-entry palette
        // the default color is 3 mod N. When editing, the monitor's own resolved color is used
        // instead.
        var preferredColorIndex = _multiSpl.Count % MultiMicRtaTracePalette.Entries.Length;
        if (editingId.HasValue)
        {
            var eProc = _multiSpl.SnapshotProcessors().FirstOrDefault(p => p.Id == editingId.Value);
            if (eProc != null)
            {
                preferredColorIndex = MultiMicRtaTracePalette.ResolveIndex(eProc.TraceColorIndex, eProc.TraceColorArgb);
            }
        }

        // The device label uses the ASIO driver name first, then the selected mic, then a
        // localized "unknown".
        var dev = SelectedAsioDriverName ?? SelectedMic?.DisplayName ?? Loc.T("MultiSpl_DeviceUnknown");
        AddSplChannelOption? defaultChannel = null;
        if (preferChannel.HasValue)
        {
            var pref = preferChannel.Value;
            defaultChannel = channelOptions.FirstOrDefault(c => c.Index == pref && c.IsAvailable)
                             ?? channelOptions.FirstOrDefault(c => c.Index == pref);
        }

        // Without a usable preferred channel, the first available option is chosen, then the first
        // option of any kind. The result stays null only when `maxChannels` is zero or less.
        defaultChannel ??= channelOptions.FirstOrDefault(c => c.IsAvailable)
                           ?? channelOptions.FirstOrDefault();

        // "Current calibration" is shown only when calibration is enabled and the offset is
        // finite.
        var calStr = MicSplCalibrationEnabled && double.IsFinite(SplOffsetDb)
            ? Loc.T("MultiSpl_CalCurrent")
            : Loc.T("MultiSpl_CalNone");

        // An edited monitor defaults to "MIC" and the caller overwrites the name. A new one is
        // numbered from the count, so with 2 monitors it becomes "MIC 3".
        return new AddSplMonitorDialogViewModel(
            defaultName: editingId.HasValue ? "MIC" : $"MIC {_multiSpl.Count + 1}",
            deviceName: dev,
            channels: channelOptions,
            colors: colorOptions,
            selectedChannel: defaultChannel,
            selectedColor: colorOptions.FirstOrDefault(c => c.Index == preferredColorIndex)
                           ?? colorOptions.FirstOrDefault(),
            calProfileText: calStr);
    }

    /// <summary>
    /// Capture is ensured and the calibration offset applied before the processors start, so the
    /// first readings already use the current offset.
    /// </summary>
    [RelayCommand]
    private void MultiSplStartAll()
    {
        EnsureMultiSplCaptureActive();
        _multiSpl.ApplyCalibration(SplOffsetDb, MicSplCalibrationEnabled);
        _multiSpl.StartAll();
        _multiRta.StartAll();
        SyncMultiMicRtaSeriesVisibility();
        RebuildMultiSplCards();
    }

    /// <summary>
    /// `InvalidatePlot(false)` redraws the OxyPlot model without asking series to update their
    /// data.
    /// </summary>
    [RelayCommand]
    private void MultiSplStopAll()
    {
        _multiSpl.StopAll();
        _multiRta.StopAll();
        SyncMultiMicRtaSeriesVisibility();
        RebuildMultiSplCards();
        AnalysisPlot?.InvalidatePlot(false);
    }

    /// <summary>
    /// Branches on the card's `IsRunning` value. Stopping hides the overlay series but keeps it.
    /// Starting ensures the series exists with the current display mode and makes it visible.
    /// </summary>
    [RelayCommand]
    private void MultiSplToggle(MultiSplMonitorCardViewModel? card)
    {
        if (card == null)
        {
            return;
        }

        if (card.IsRunning)
        {
            _multiSpl.Stop(card.Id);
            _multiRta.Stop(card.Id);
            if (AnalysisPlot != null)
            {
                MultiMicRtaOverlayHelper.SetVisible(AnalysisPlot, card.Id, false);
            }
        }
        else
        {
            EnsureMultiSplCaptureActive();
            _multiSpl.ApplyCalibration(SplOffsetDb, MicSplCalibrationEnabled);
            _multiSpl.Start(card.Id);
            _multiRta.Start(card.Id);
            var proc = _multiRta.Find(card.Id);
            if (proc != null && AnalysisPlot != null)
            {
                var series = MultiMicRtaOverlayHelper.EnsureSeries(AnalysisPlot, proc.Id, proc.DisplayName, proc.TraceColor, _multiMicRtaDisplayMode);
                series.IsVisible = true;
            }
        }

        RebuildMultiSplCards();
        AnalysisPlot?.InvalidatePlot(false);
    }

    /// <summary>
    /// Toggles only when the card is stopped, so calling it twice starts the monitor just once.
    /// </summary>
    [RelayCommand]
    private void MultiSplStartOne(MultiSplMonitorCardViewModel? card)
    {
        if (card == null)
        {
            return;
        }

        if (!card.IsRunning)
        {
            MultiSplToggle(card);
        }
    }

    /// <summary>
    /// Toggles only when the card is running, so calling it on a stopped card does nothing.
    /// </summary>
    [RelayCommand]
    private void MultiSplStopOne(MultiSplMonitorCardViewModel? card)
    {
        if (card == null)
        {
            return;
        }

        if (card.IsRunning)
        {
            MultiSplToggle(card);
        }
    }

    /// <summary>
    /// Removes the monitor from both the SPL and RTA sets and from the plot, then persists the
    /// shorter list.
    /// </summary>
    [RelayCommand]
    private void MultiSplRemoveOne(MultiSplMonitorCardViewModel? card)
    {
        if (card == null)
        {
            return;
        }

        _multiSpl.Remove(card.Id);
        _multiRta.Remove(card.Id);
        if (AnalysisPlot != null)
        {
            MultiMicRtaOverlayHelper.Remove(AnalysisPlot, card.Id);
        }

        RebuildMultiSplCards();
        PersistMultiSplSettings();
        AnalysisPlot?.InvalidatePlot(false);
    }

    /// <summary>
    /// Only the peak hold is reset; nothing is persisted.
    /// </summary>
    [RelayCommand]
    private void MultiSplResetPeakOne(MultiSplMonitorCardViewModel? card)
    {
        if (card == null)
        {
            return;
        }

        _multiSpl.ResetPeak(card.Id);
        RebuildMultiSplCards();
    }

    /// <summary>
    /// A cancelled dialog or a blank name changes nothing. The trimmed name goes to both processor
    /// sets, and the plot series is re-ensured with it.
    /// </summary>
    [RelayCommand]
    private void MultiSplRename(MultiSplMonitorCardViewModel? card)
    {
        if (card == null)
        {
            return;
        }

        var dialog = new TextPromptDialog(Loc.T("MultiSpl_MenuRename"), Loc.T("MultiSpl_Name"), card.DisplayName)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.ResultText))
        {
            return;
        }

        var name = dialog.ResultText.Trim();
        _multiSpl.TryRename(card.Id, name);
        _multiRta.SetDisplayName(card.Id, name);
        if (AnalysisPlot != null)
        {
            var proc = _multiRta.Find(card.Id);
            if (proc != null)
            {
                MultiMicRtaOverlayHelper.EnsureSeries(AnalysisPlot, proc.Id, name, proc.TraceColor, _multiMicRtaDisplayMode);
            }
        }

        RebuildMultiSplCards();
        PersistMultiSplSettings();
        AnalysisPlot?.InvalidatePlot(false);
    }

    /// <summary>
    /// Reuses the add dialog in edit mode, so the card's own channel is not labelled as in use, and
    /// its current name is prefilled.
    /// </summary>
    [RelayCommand]
    private void MultiSplChangeInput(MultiSplMonitorCardViewModel? card)
    {
        if (card == null)
        {
            return;
        }

        var maxCh = ResolveMultiSplMaxChannels();
        var vm = BuildAddSplMonitorDialogVm(maxCh, editingId: card.Id, preferChannel: card.InputChannelIndex);
        vm.Name = card.DisplayName;
        var dialog = new AddSplMonitorDialog
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            DataContext = vm
        };
        if (dialog.ShowDialog() != true || dialog.ResultDefinition == null)
        {
            return;
        }

        var def = dialog.ResultDefinition;
        // The channel is changed first. If that fails, the command returns before mode, name or
        // color are touched.
        if (!_multiSpl.TrySetChannel(card.Id, def.InputChannelIndex, maxCh, out var chReason))
        {
            var msg = chReason == "busy"
                ? Loc.T("MultiSpl_ChannelBusy")
                : Loc.T("MultiSpl_AddFailed");
            PushToast(msg);
            return;
        }

        // Mode, name and resolved color are applied to the SPL set. Channel, name and color are
        // mirrored into the RTA set.
        _multiSpl.SetMode(card.Id, SplMonitorProcessor.ParseMode(def.MeasureModeName));
        _multiSpl.TryRename(card.Id, def.DisplayName);
        var resolvedIdx = MultiMicRtaTracePalette.ResolveIndex(def.TraceColorIndex, def.TraceColorArgb);
        _multiSpl.SetTraceColor(card.Id, resolvedIdx);
        _multiRta.SetChannel(card.Id, def.InputChannelIndex);
        _multiRta.SetDisplayName(card.Id, def.DisplayName);
        _multiRta.SetTraceColor(card.Id, resolvedIdx);
        if (AnalysisPlot != null)
        {
            MultiMicRtaOverlayHelper.EnsureSeries(AnalysisPlot, card.Id, def.DisplayName, MultiMicRtaTracePalette.ForIndex(resolvedIdx), _multiMicRtaDisplayMode);
        }

        RebuildMultiSplCards();
        PersistMultiSplSettings();
        AnalysisPlot?.InvalidatePlot(false);
    }

    /// <summary>
    /// Opens the same edit dialog as `MultiSplChangeInput`, where mode is one of the editable
    /// fields.
    /// </summary>
    [RelayCommand]
    private void MultiSplChangeMode(MultiSplMonitorCardViewModel? card)
    {
        MultiSplChangeInput(card);
    }

    /// <summary>
    /// When the RTA processor is not running, this starts the monitor through `MultiSplToggle`
    /// instead of changing visibility.
    /// </summary>
    [RelayCommand]
    private void MultiSplToggleTraceVisibility(MultiSplMonitorCardViewModel? card)
    {
        if (card == null)
        {
            return;
        }

        var proc = _multiRta.Find(card.Id);
        if (proc == null)
        {
            return;
        }

        if (!proc.IsRunning)
        {
            MultiSplToggle(card);
            return;
        }

        // Flips only the user's visibility choice. The plot then follows the processor's combined
        // `IsRtaTraceVisible`, not the raw flag.
        proc.SetUserTraceVisible(!proc.UserTraceVisible);
        if (AnalysisPlot != null)
        {
            MultiMicRtaOverlayHelper.SetVisible(AnalysisPlot, card.Id, proc.IsRtaTraceVisible);
        }

        RebuildMultiSplCards();
        AnalysisPlot?.InvalidatePlot(false);
    }

    /// <summary>
    /// The card argument is not used. It starts the mic-calibration flow and discards the returned
    /// task.
    /// </summary>
    [RelayCommand]
    private void MultiSplOpenCalProfile(MultiSplMonitorCardViewModel? card)
    {
        _ = OpenMicCal94Async();
    }

    /// <summary>
    /// The option carries both the monitor Id and the chosen palette index. Both processor sets and
    /// the plot series are updated, then the change is persisted.
    /// </summary>
    [RelayCommand]
    private void MultiSplSetColor(MultiSplColorOptionViewModel? option)
    {
        if (option == null)
        {
            return;
        }

        var oxy = MultiMicRtaTracePalette.ForIndex(option.ColorIndex);
        _multiSpl.SetTraceColor(option.MonitorId, option.ColorIndex);
        _multiRta.SetTraceColor(option.MonitorId, option.ColorIndex);
        var proc = _multiRta.Find(option.MonitorId);
        if (proc != null && AnalysisPlot != null)
        {
            MultiMicRtaOverlayHelper.EnsureSeries(AnalysisPlot, proc.Id, proc.DisplayName, oxy, _multiMicRtaDisplayMode);
        }

        RebuildMultiSplCards();
        PersistMultiSplSettings();
        AnalysisPlot?.InvalidatePlot(false);
    }

    /// <summary>
    /// Uses the engine's capture channel count, or 2 when it reports zero or less.
    /// </summary>
    private int ResolveMultiSplMaxChannels()
    {
        var cap = AsioEngineChannelHelper.ResolveCaptureChannels(_audioEngine);
        if (cap > 0)
        {
            return cap;
        }

        return 2;
    }
}
