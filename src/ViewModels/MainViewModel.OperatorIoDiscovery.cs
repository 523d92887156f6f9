/*
 * Turns audio device discovery snapshots into the operator's input, output and ASIO driver lists,
 * restores the previous selections, and resolves the endpoints that Check I/O needs.
 * RebuildOperatorIoListsForCurrentMode runs discovery for the current mode, then
 * ApplyOperatorIoDiscoverySnapshot applies it under the _refreshingDevices flag and refreshes the
 * channel UI afterwards. The WASAPI path aligns wave devices with engine endpoints and drops
 * ASIO-shaped ids, while the ASIO path reconciles driver names first and then derives channel
 * counts and endpoint items from the chosen driver. Refresh requests are debounced through shared
 * tick fields, and a full-probe request flag is set by TryBeginOperatorIoRefresh and cleared by
 * ConsumeOperatorIoForceFullProbe. Helpers for FIR tap probing, outcome text and the inspector
 * drawer sit alongside.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.IntegralTransforms;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.ViewModels
{
	public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
	{
		/// <summary>
		/// Forwards region, tap count and delay to the plan builder together with the last sweep
		/// phase. When fine phase is active, the coarse phase degrees are replaced by null,
		/// unwrapping is forced on and the fine view state is passed instead. The builder's second
		/// out value is discarded.
		/// </summary>
		private bool TryBuildPlanForTapProbe(SweepMeasurementResult result, PhaseRegionBounds region, int taps, double sr, double delayMs, bool delayTrusted, string delaySource, out PhaseZeroFirPlan plan, bool allow2048 = false)
		{
			plan = null;
			return PhaseZeroFirPlanBuilder.TryBuildWithTapPreference(
				result,
				region.LowHz,
				region.HighHz,
				taps,
				sr,
				delayMs,
				delayTrusted,
				delaySource,
				0.0,
				_lastSweepPhaseFreq,
				IsFinePhaseActive ? null : _lastSweepPhaseDegrees,
				ResolvePhaseDisplayUnwrap() || IsFinePhaseActive,
				ResolveSweepDisplaySmoothingHalfWidthOct(),
				out plan,
				out _,
				allow2048,
				IsFinePhaseActive ? _finePhaseViewState : null,
				null);
		}

		private static ExportedFirEffectReport AnalyzePlanEffect(PhaseZeroFirPlan plan)
		{
			// A missing plan yields no report rather than an exception, so callers must handle
			// null.
			if (plan == null)
			{
				return null;
			}
			// Percent reduction of phase RMS, guarded against a near-zero baseline. For example,
			// 20° before and 5° after gives (20 − 5) / 20 × 100 = 75%. A baseline of 1e-6° or less
			// reports 0.
			double improvementPercent = plan.PhaseRmsBeforeDeg > 1e-06
				? (plan.PhaseRmsBeforeDeg - plan.PhaseRmsAfterDeg) / plan.PhaseRmsBeforeDeg * 100.0
				: 0.0;
			return ExportedFirEffectAnalyzer.AnalyzeFromPlan(plan, improvementPercent);
		}

		private static string MapOperatorOutcome(OperatorAutoTapSelection selection)
		{
			// Fixed labels are used for the recognised outcomes, while NoUsefulFir and any
			// unlisted kind show the selector's own message.
			switch (selection.Outcome)
			{
				case OperatorFirOutcomeKind.Meaningful:
					return "Ready to Export";
				case OperatorFirOutcomeKind.LatencyTestOnly:
					return "FIR Latency Test Only";
				case OperatorFirOutcomeKind.TryNarrowerRegion:
					return "Try Narrower Region";
				case OperatorFirOutcomeKind.NoUsefulFir:
					return selection.Message;
				case OperatorFirOutcomeKind.MeasurementWeak:
					return "Measurement Weak";
				default:
					return selection.Message;
			}
		}

		internal void RefreshOperatorFirSummary()
		{
			// Reads the cached plan once into a local, so the null check and the formatting use
			// the same instance. The summary becomes empty when no plan is cached.
			PhaseZeroFirPlan plan = _cachedPhaseZeroFirPlan;
			if (plan != null)
			{
				OperatorFirSummaryLine = OperatorAutoTapSelector.FormatFirSummaryLine(plan.Taps, plan.SampleRateHz, plan.LatencyMs);
				return;
			}
			OperatorFirSummaryLine = string.Empty;
		}

		[RelayCommand]
		private void UseAutoRegionForOperator()
		{
			SweepMeasurementResult result = _lastSweepMeasurementResult;
			if (result == null)
			{
				return;
			}
			// Searches only 300–2000 Hz for the span with the best magnitude coherence (gamma²). A
			// null region leaves the current bounds untouched.
			PhaseRegionBounds region = PhaseRegionAutoPicker.TryFindBestCoherenceRegion(result.FrequenciesHz, result.MagnitudeCoherenceGamma2, 300.0, 2000.0);
			if (region is null)
			{
				PushToast("Auto region not found.");
				return;
			}
			ApplyPhaseRegionBounds(region);
			// The applied region comes from the picker, so any earlier unstable-region warning is
			// cleared before the workflow steps are recomputed.
			OperatorRegionUnstableWarning = false;
			PushToast($"Auto region: {region.LowHz:0} Hz → {region.HighHz:0} Hz");
			RefreshOperatorWorkflowSteps();
		}

		/// <summary>
		/// Clean operator UI hides the panel and its toggle whatever the drawer state is, and the
		/// toggle command below is a no-op in that mode.
		/// </summary>
		public bool ShowOperatorInspectorPanel =>
			!UseCleanOperatorUi && OperatorInspectorLayoutHelper.ShouldShowInspectorPanel(IsTechnicianMode, IsOperatorInspectorDrawerOpen, false);

		public bool ShowOperatorInspectorToggleButton =>
			!UseCleanOperatorUi && OperatorInspectorLayoutHelper.ShouldShowOperatorInspectorToggle(IsTechnicianMode, false);

		public string OperatorInspectorToggleButtonText =>
			OperatorInspectorLayoutHelper.ResolveOperatorInspectorToggleButtonText(IsOperatorInspectorDrawerOpen);

		public bool IsInspectorPanelVisuallyActive =>
			OperatorInspectorLayoutHelper.IsInspectorPanelActiveForUi(IsTechnicianMode, IsOperatorInspectorDrawerOpen);

		[RelayCommand]
		private void ToggleOperatorInspectorDrawer()
		{
			if (UseCleanOperatorUi)
			{
				return;
			}
			IsOperatorInspectorDrawerOpen = !IsOperatorInspectorDrawerOpen;
		}

		internal void ApplyOperatorInspectorLayoutDefaults()
		{
			// Only non-technician mode resets the drawer to closed, so a technician's drawer state
			// is kept.
			if (IsTechnicianMode)
			{
				return;
			}
			IsOperatorInspectorDrawerOpen = false;
		}

		internal void NotifyOperatorInspectorLayoutChanged()
		{
			// These computed properties have no backing fields of their own, so callers must raise
			// this after changing the technician mode, the drawer state or the clean-UI setting
			// for bindings to update.
			OnPropertyChanged(nameof(ShowOperatorInspectorPanel));
			OnPropertyChanged(nameof(ShowOperatorInspectorToggleButton));
			OnPropertyChanged(nameof(ShowOperatorInspectorColumn));
			OnPropertyChanged(nameof(OperatorInspectorToggleButtonText));
			OnPropertyChanged(nameof(IsInspectorPanelVisuallyActive));
		}

		internal AudioDeviceDiscoveryService OperatorIoDiscovery => _operatorIoDiscovery;

		internal AudioDeviceDiscoveryOptions BuildOperatorIoDiscoveryOptions(bool forceFullProbe = false)
		{
			// Outside ASIO setup, the fixed fast operator options are used.
			if (!IsSmaartAsioMeasurementSetup)
			{
				return AudioDeviceDiscoveryOptions.OperatorFast;
			}
			if (forceFullProbe)
			{
				// A forced full probe passes true, no driver name and the show-unavailable-drivers
				// setting. The normal path passes false, the selected driver (or the last stable
				// one when none is selected) and false.
				return new AudioDeviceDiscoveryOptions(true, (string)null, ShowUnavailableAsioDrivers);
			}
			string driverName = SelectedAsioDriverName ?? _lastStableAsioDriverName;
			return new AudioDeviceDiscoveryOptions(false, driverName, false);
		}

		internal bool TryBeginOperatorIoRefresh(bool force, bool fullAsioProbe = false)
		{
			// Unforced WASAPI refreshes within 400 ms of the last accepted one are rejected. For
			// example, a last request at tick 10,000 and now 10,250 gives 250 ms, so the refresh
			// is dropped. A negative difference is not treated as a debounce.
			if (!force && IsStandardWasapiMeasurementSetup)
			{
				long elapsedMs = Environment.TickCount64 - Volatile.Read(ref _lastWasapiRefreshRequestTicks);
				if (elapsedMs >= 0 && elapsedMs < 400)
				{
					DiagnosticLog.OperatorIo($"refresh_debounced mode=wasapi elapsedMs={elapsedMs}");
					return false;
				}
			}
			if (!force && IsSmaartAsioMeasurementSetup)
			{
				// ASIO uses a longer 3000 ms window than WASAPI.
				long elapsedMs = Environment.TickCount64 - Volatile.Read(ref _lastAsioRefreshRequestTicks);
				if (elapsedMs >= 0 && elapsedMs < 3000)
				{
					DiagnosticLog.OperatorIo($"refresh_debounced mode=asio elapsedMs={elapsedMs}");
					return false;
				}
			}
			if (fullAsioProbe && IsSmaartAsioMeasurementSetup)
			{
				// The full-probe request is recorded only once the debounce checks pass, and it
				// stays set until ConsumeOperatorIoForceFullProbe clears it.
				Interlocked.Exchange(ref _operatorIoRefreshForceFullProbe, 1);
			}
			if (IsStandardWasapiMeasurementSetup)
			{
				// Timestamps are updated only for accepted refreshes, so rejected calls do not
				// extend the debounce window.
				Volatile.Write(ref _lastWasapiRefreshRequestTicks, Environment.TickCount64);
			}
			if (IsSmaartAsioMeasurementSetup)
			{
				Volatile.Write(ref _lastAsioRefreshRequestTicks, Environment.TickCount64);
			}
			return true;
		}

		internal bool ConsumeOperatorIoForceFullProbe()
		{
			// Reads and clears the flag atomically, so a full-probe request is honoured by exactly
			// one consumer.
			return Interlocked.Exchange(ref _operatorIoRefreshForceFullProbe, 0) == 1;
		}

		internal void ApplyAsioChannelCountsFromDiscovery(string driverName, AudioDeviceDiscoverySnapshot snapshot)
		{
			// With no driver name, or with no matching ASIO input entry reporting both counts
			// above zero, the cached counts are reset to 0.
			if (string.IsNullOrWhiteSpace(driverName))
			{
				_cachedAsioProbeInputs = 0;
				_cachedAsioProbeOutputs = 0;
				return;
			}
			// Only the snapshot's Inputs list is searched, and the driver name is matched
			// case-insensitively.
			AudioApiDeviceInfo device = snapshot.Inputs.FirstOrDefault(d =>
				OperatorIoDeviceCatalog.IsAsioApi(d.Api) && string.Equals(d.DriverName, driverName, StringComparison.OrdinalIgnoreCase));
			if (device != null && device.InputChannelCount > 0 && device.OutputChannelCount > 0)
			{
				_cachedAsioProbeInputs = device.InputChannelCount;
				_cachedAsioProbeOutputs = device.OutputChannelCount;
				// Matching counts are also seeded into the ASIO engine's per-driver cache, keyed
				// by the same driver name.
				AsioDuplexAudioEngine.SeedDriverChannelCountCache(driverName, device.InputChannelCount, device.OutputChannelCount);
				return;
			}
			_cachedAsioProbeInputs = 0;
			_cachedAsioProbeOutputs = 0;
		}

		internal void ApplyOperatorIoDiscoverySnapshot(AudioDeviceDiscoverySnapshot snapshot, string prevMicId, string prevOutId, string prevAsioDriver, WasapiOperatorRefreshBundle wasapiBundle = null)
		{
			// The flag stays set for the whole core update and is cleared in finally even when the
			// update throws. The channel UI, readiness and routing log run only after it is
			// cleared.
			_refreshingDevices = true;
			try
			{
				ApplyOperatorIoDiscoverySnapshotCore(snapshot, prevMicId, prevOutId, prevAsioDriver, wasapiBundle);
			}
			finally
			{
				_refreshingDevices = false;
			}
			if (IsStandardWasapiMeasurementSetup)
			{
				RefreshWasapiOperatorChannelUi();
			}
			else
			{
				RefreshAsioChannelMapUi();
			}
			TouchMeasurementReadinessOnIoChange();
			LogOperatorIoRouting();
		}

		private void ApplyOperatorIoDiscoverySnapshotCore(AudioDeviceDiscoverySnapshot snapshot, string prevMicId, string prevOutId, string prevAsioDriver, WasapiOperatorRefreshBundle wasapiBundle = null)
		{
			IReadOnlyList<AudioApiDeviceInfo> waveInputs = OperatorIoDeviceCatalog.FilterWaveInputs(snapshot);
			IReadOnlyList<AudioApiDeviceInfo> waveOutputs = OperatorIoDeviceCatalog.FilterWaveOutputs(snapshot);
			IReadOnlyList<string> probedDriverNames = OperatorIoDeviceCatalog.ExtractAsioDriverNames(snapshot);
			// WASAPI mode takes endpoints from the prepared bundle when one is given and queries
			// the engine otherwise. ASIO-shaped pins and selections are cleared before the
			// previous selections are restored.
			if (IsStandardWasapiMeasurementSetup)
			{
				DiagnosticLog.OperatorIo($"mode=StandardWASAPI outputs={waveOutputs.Count} inputs={waveInputs.Count}");
				IReadOnlyList<AudioEndpointDescriptor> captureEndpoints = wasapiBundle?.CaptureEndpoints ?? _audioEngine.GetCaptureEndpoints();
				IReadOnlyList<AudioEndpointDescriptor> renderEndpoints = wasapiBundle?.RenderEndpoints ?? _audioEngine.GetRenderEndpoints();
				ReplaceDeviceItemsIfChanged(MicInputs, OperatorIoDeviceCatalog.ToDeviceItemsAlignedWithEngine(waveInputs, captureEndpoints), "inputs");
				ReplaceDeviceItemsIfChanged(Outputs, OperatorIoDeviceCatalog.ToDeviceItemsAlignedWithEngine(waveOutputs, renderEndpoints), "outputs");
				ClearStaleAsioEndpointPinsForWasapiMode();
				OperatorIoDeviceCatalog.GuardWaveDeviceItems(MicInputs, "inputs");
				OperatorIoDeviceCatalog.GuardWaveDeviceItems(Outputs, "outputs");
				RestoreWasapiSelections(prevMicId, prevOutId);
				DiagnosticLog.OperatorIo($"selected api=WASAPI input=\"{SelectedMic?.DisplayName ?? "—"}\" output=\"{SelectedOutput?.DisplayName ?? "—"}\"");
			}
			else
			{
				string[] installedDriverNames = AsioDriverAvailabilityCatalog.GetInstalledDriverNames();
				// Installed driver names take precedence, and the probed names from the snapshot
				// are used only when none are installed.
				IReadOnlyList<string> driverNames = installedDriverNames.Length == 0 ? probedDriverNames : installedDriverNames;
				DiagnosticLog.OperatorIo($"mode=SmaartAsioTf asioDrivers={driverNames.Count} probed={probedDriverNames.Count}");
				OperatorIoDeviceCatalog.GuardAsioDriverNames(driverNames);
				// Driver names are reconciled first because the channel counts, channel map probe
				// and log below all read SelectedAsioDriverName.
				ApplyAsioDriverNamesFromDiscovery(driverNames, prevAsioDriver);
				if (OperatorIoDeviceCatalog.HasValidAsioDriverSelection(AsioDriverNames, SelectedAsioDriverName))
				{
					SyncAsioDriverToPinnedDeviceIds(SelectedAsioDriverName);
				}
				ApplyAsioChannelCountsFromDiscovery(SelectedAsioDriverName, snapshot);
				ProbeOperatorAsioChannelMap(SelectedAsioDriverName);
				DiagnosticLog.OperatorIo("selected api=ASIO driver=\"" + (SelectedAsioDriverName ?? "—") + "\"");
				// In ASIO mode the wave lists are still refreshed, but an empty discovery result
				// does not wipe a populated list.
				ReplaceWaveDeviceItemsPreservingOnTransientEmpty(MicInputs, waveInputs, "inputs");
				ReplaceWaveDeviceItemsPreservingOnTransientEmpty(Outputs, waveOutputs, "outputs");
			}
			RefreshOperatorCompactIoDisplay();
			OnPropertyChanged(nameof(ShowAsioDriverSelector));
			EnsureOperatorIoEndpointItemsResolved();
			CacheOperatorIoDiscoverySnapshot(snapshot);
			ReconcileSavedAsioDriverIfUnavailable();
			EnsureCommittedIoRoutingSnapshotIsCurrent();
		}

		private void RestoreWasapiSelections(string prevMicId, string prevOutId)
		{
			// ASIO-shaped ids from an earlier mode are discarded so they cannot match wave items.
			// Resolution tries the previous id, then the pin, and an empty list clears the
			// selection.
			if (OperatorIoDeviceCatalog.LooksLikeAsioEndpointId(prevMicId))
			{
				prevMicId = null;
			}
			if (OperatorIoDeviceCatalog.LooksLikeAsioEndpointId(prevOutId))
			{
				prevOutId = null;
			}
			string pinnedInputId = OperatorIoDeviceCatalog.LooksLikeAsioEndpointId(_pinnedInputDeviceId) ? null : _pinnedInputDeviceId;
			string pinnedOutputId = OperatorIoDeviceCatalog.LooksLikeAsioEndpointId(_pinnedOutputDeviceId) ? null : _pinnedOutputDeviceId;
			if (MicInputs.Count == 0)
			{
				SelectedMicDeviceId = null;
			}
			else
			{
				AudioDeviceItem mic = ResolveDeviceItemByStableId(MicInputs, prevMicId, pinnedInputId, true, "input");
				SelectedMicDeviceId = mic?.DeviceId;
			}
			if (Outputs.Count == 0)
			{
				SelectedOutputDeviceId = null;
				return;
			}
			AudioDeviceItem output = ResolveDeviceItemByStableId(Outputs, prevOutId, pinnedOutputId, true, "output");
			SelectedOutputDeviceId = output?.DeviceId;
		}

		internal void ClearStaleAsioEndpointPinsForWasapiMode()
		{
			// A no-op outside WASAPI setup. There it removes any ASIO-shaped pins and selected ids
			// left from ASIO mode.
			if (!IsStandardWasapiMeasurementSetup)
			{
				return;
			}
			if (OperatorIoDeviceCatalog.LooksLikeAsioEndpointId(_pinnedInputDeviceId))
			{
				_pinnedInputDeviceId = null;
			}
			if (OperatorIoDeviceCatalog.LooksLikeAsioEndpointId(_pinnedOutputDeviceId))
			{
				_pinnedOutputDeviceId = null;
			}
			if (OperatorIoDeviceCatalog.LooksLikeAsioEndpointId(SelectedMicDeviceId))
			{
				SelectedMicDeviceId = null;
			}
			if (OperatorIoDeviceCatalog.LooksLikeAsioEndpointId(SelectedOutputDeviceId))
			{
				SelectedOutputDeviceId = null;
			}
		}

		internal bool IsSelectedMicValidForInputMonitor()
		{
			if (SelectedMic is null)
			{
				return false;
			}
			// In ASIO mode the mic must resolve against the driver-aware endpoint lookup and a
			// valid driver must be selected. In WASAPI mode the device id only has to be present
			// in MicInputs.
			if (IsSmaartAsioMeasurementSetup)
			{
				return OperatorIoDeviceCatalog.HasValidAsioDriverSelection(AsioDriverNames, SelectedAsioDriverName)
					&& OperatorIoDeviceCatalog.ResolveEndpointItem(SelectedMic.DeviceId, MicInputs, AsioDriverNames) is not null;
			}
			return MicInputs.Any(m => m.DeviceId == SelectedMic.DeviceId);
		}

		internal void EnsureOperatorIoEndpointItemsResolved()
		{
			// A selected item is replaced only when its id resolves, so an unresolvable id keeps
			// the previous item. The ASIO index repair then runs.
			if (!string.IsNullOrEmpty(SelectedMicDeviceId))
			{
				AudioDeviceItem mic = OperatorIoDeviceCatalog.ResolveEndpointItem(SelectedMicDeviceId, MicInputs, AsioDriverNames);
				if (mic is not null)
				{
					SelectedMic = mic;
				}
			}
			if (!string.IsNullOrEmpty(SelectedOutputDeviceId))
			{
				AudioDeviceItem output = OperatorIoDeviceCatalog.ResolveEndpointItem(SelectedOutputDeviceId, Outputs, AsioDriverNames);
				if (output is not null)
				{
					SelectedOutput = output;
				}
			}
			RepairAsioEndpointIndicesFromSelectedDriver();
		}

		internal void RepairAsioEndpointIndicesFromSelectedDriver()
		{
			// Runs only in ASIO mode with a selected driver that has an installed index.
			if (!IsSmaartAsioMeasurementSetup
				|| string.IsNullOrWhiteSpace(SelectedAsioDriverName)
				|| !AsioDriverAvailabilityCatalog.TryGetInstalledDriverIndex(SelectedAsioDriverName, out int installedIndex))
			{
				return;
			}
			string inputId = AsioEndpointIds.InputId(installedIndex);
			string outputId = AsioEndpointIds.OutputId(installedIndex);
			// All five checks must hold to skip the repair. For example, with installed index 2,
			// both ids must equal InputId(2) and OutputId(2), both items must have Index 2, and
			// the mic display name must equal the driver name.
			bool alreadyConsistent =
				string.Equals(SelectedMicDeviceId, inputId, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(SelectedOutputDeviceId, outputId, StringComparison.OrdinalIgnoreCase)
				&& SelectedMic?.Index == installedIndex
				&& SelectedOutput?.Index == installedIndex
				&& string.Equals(SelectedMic?.DisplayName, SelectedAsioDriverName, StringComparison.OrdinalIgnoreCase);
			if (alreadyConsistent)
			{
				return;
			}
			// Otherwise both ids and both items are rebuilt from the installed index, each using
			// the driver name as its display name.
			SelectedMicDeviceId = inputId;
			SelectedOutputDeviceId = outputId;
			SelectedMic = new AudioDeviceItem(installedIndex, SelectedAsioDriverName, inputId);
			SelectedOutput = new AudioDeviceItem(installedIndex, SelectedAsioDriverName, outputId);
			DiagnosticLog.CheckIoRouting($"[IO-DRIVER-INDEX] repaired endpoints driver=\"{SelectedAsioDriverName}\" installedIndex={installedIndex}");
		}

		internal bool IsOperatorIoSelectionReadyForCheckIo()
		{
			if (!IsSmaartAsioMeasurementSetup)
			{
				return SelectedMic is not null && SelectedOutput is not null;
			}
			return OperatorIoDeviceCatalog.HasValidAsioDriverSelection(AsioDriverNames, SelectedAsioDriverName);
		}

		internal bool TryResolveCheckIoEndpoints(out string failMessageVi)
		{
			// Endpoint items are resolved before the readiness test, so it sees current items. The
			// failure texts are user-facing Vietnamese messages.
			EnsureOperatorIoEndpointItemsResolved();
			if (!IsOperatorIoSelectionReadyForCheckIo())
			{
				failMessageVi = IsSmaartAsioMeasurementSetup
					? "Chọn ASIO driver trước khi Check I/O."
					: "Chọn input và output trước khi Check I/O.";
				return false;
			}
			if (IsSmaartAsioMeasurementSetup)
			{
				// ASIO may still leave null items when the driver has no installed index, which is
				// reported by the second failure message.
				ResolveAsioCheckIoEndpointItems();
			}
			if (SelectedMic is null || SelectedOutput is null)
			{
				failMessageVi = IsSmaartAsioMeasurementSetup
					? "ASIO driver chưa sẵn sàng — chọn lại driver hoặc Apply Routing."
					: "Chọn input và output trước khi Check I/O.";
				return false;
			}
			failMessageVi = string.Empty;
			return true;
		}

		internal void ResolveAsioCheckIoEndpointItems()
		{
			if (!string.IsNullOrEmpty(SelectedMicDeviceId))
			{
				// Unlike EnsureOperatorIoEndpointItemsResolved, this assigns the result even when
				// it is null, and it then falls through to rebuilding the item from the driver.
				SelectedMic = OperatorIoDeviceCatalog.ResolveEndpointItem(SelectedMicDeviceId, MicInputs, AsioDriverNames);
			}
			if (!string.IsNullOrEmpty(SelectedOutputDeviceId))
			{
				SelectedOutput = OperatorIoDeviceCatalog.ResolveEndpointItem(SelectedOutputDeviceId, Outputs, AsioDriverNames);
			}
			if (SelectedMic is not null && SelectedOutput is not null)
			{
				return;
			}
			if (string.IsNullOrWhiteSpace(SelectedAsioDriverName) || AsioDriverNames.Count == 0)
			{
				return;
			}
			if (!AsioDriverAvailabilityCatalog.TryGetInstalledDriverIndex(SelectedAsioDriverName, out int installedIndex))
			{
				return;
			}
			string driverName = SelectedAsioDriverName;
			// Only the missing item is built from the installed index. An item that resolved is
			// kept.
			if (SelectedMic is null)
			{
				SelectedMic = new AudioDeviceItem(installedIndex, driverName, AsioEndpointIds.InputId(installedIndex));
			}
			if (SelectedOutput is null)
			{
				SelectedOutput = new AudioDeviceItem(installedIndex, driverName, AsioEndpointIds.OutputId(installedIndex));
			}
			// Ids are filled only when null, so an existing id, even an empty string, is not
			// overwritten.
			if (SelectedMicDeviceId == null)
			{
				SelectedMicDeviceId = SelectedMic.DeviceId;
			}
			if (SelectedOutputDeviceId == null)
			{
				SelectedOutputDeviceId = SelectedOutput.DeviceId;
			}
		}

		private void ApplyAsioDriverNamesFromDiscovery(IReadOnlyList<string> driverNames, string previousDriver)
		{
			// Disposing the reconcile scope at the end of the using block covers every early
			// return below.
			using (EnterAsioDriverReconcileScope())
			{
				// The driver preference order is the caller's previous driver, then the current
				// selection, then the last stable driver.
				string preferredDriver = previousDriver ?? SelectedAsioDriverName ?? _lastStableAsioDriverName;
				ReplaceAsioDriverNamesInPlace(driverNames, string.IsNullOrWhiteSpace(preferredDriver));
				// An empty driver list clears the status line but keeps the current selection,
				// which treats the empty list as transient.
				if (AsioDriverNames.Count == 0)
				{
					AsioDriverStatusLine = string.Empty;
					if (!string.IsNullOrWhiteSpace(preferredDriver))
					{
						DiagnosticLog.CheckIoRouting("[IO-DRIVER-RECONCILE] ignore_transient_empty_driver_list");
					}
					return;
				}
				AsioDriverStatusLine = $"{AsioDriverNames.Count} ASIO driver(s) available.";
				string chosenDriver;
				// Fallback order is the preferred driver, then the current selection if it is
				// still listed, then the resolved preferred name.
				if (!string.IsNullOrWhiteSpace(preferredDriver) && AsioDriverNames.Contains(preferredDriver))
				{
					chosenDriver = preferredDriver;
				}
				else if (!string.IsNullOrWhiteSpace(SelectedAsioDriverName) && AsioDriverNames.Contains(SelectedAsioDriverName))
				{
					chosenDriver = SelectedAsioDriverName;
				}
				else
				{
					chosenDriver = ResolvePreferredAsioDriverName();
				}
				if (string.IsNullOrWhiteSpace(chosenDriver))
				{
					return;
				}
				// When the driver is unchanged it is not reassigned, so the pinned-device sync is
				// called directly here instead.
				if (!string.Equals(SelectedAsioDriverName, chosenDriver, StringComparison.Ordinal))
				{
					SelectedAsioDriverName = chosenDriver;
				}
				else
				{
					DiagnosticLog.CheckIoRouting("[IO-DRIVER-RECONCILE] keep_selected_driver driver=" + chosenDriver);
					SyncAsioDriverToPinnedDeviceIds(chosenDriver);
				}
				// Only a driver that was actually chosen becomes the last stable fallback for
				// later refreshes.
				_lastStableAsioDriverName = chosenDriver;
				EnsureOperatorIoEndpointItemsResolved();
			}
		}

		internal void ProbeOperatorAsioChannelMap(string driverName)
		{
			// Does nothing outside ASIO setup or when no driver name is given.
			if (!IsSmaartAsioMeasurementSetup || string.IsNullOrWhiteSpace(driverName))
			{
				return;
			}
			UpdateAsioChannelMapLimitsFromEngine();
			RefreshAsioChannelMapUi();
		}

		internal void RebuildOperatorIoListsForCurrentMode()
		{
			try
			{
				WasapiOperatorRefreshBundle wasapiBundle = null;
				AudioDeviceDiscoverySnapshot snapshot;
				// WASAPI discovery builds one bundle holding the wave snapshot and both engine
				// endpoint lists, so the apply step avoids querying the engine a second time.
				if (IsStandardWasapiMeasurementSetup)
				{
					wasapiBundle = new WasapiOperatorRefreshBundle(
						_operatorIoDiscovery.DiscoverWaveOnly(true),
						_audioEngine.GetCaptureEndpoints(),
						_audioEngine.GetRenderEndpoints());
					snapshot = wasapiBundle.Snapshot;
				}
				else
				{
					snapshot = _operatorIoDiscovery.DiscoverAll(BuildOperatorIoDiscoveryOptions(false));
				}
				// The current selections are passed as the previous ones, so they can be restored
				// after the lists are replaced.
				ApplyOperatorIoDiscoverySnapshot(snapshot, SelectedMic?.DeviceId, SelectedOutput?.DeviceId, SelectedAsioDriverName, wasapiBundle);
			}
			catch (Exception ex)
			{
				// Any failure is logged and swallowed, so the existing lists and selections stay
				// as they were.
				DiagnosticLog.OperatorIo("refresh_failed reason=\"" + ex.Message + "\"");
				ZenveTecDiag.LogException(ex, "[OPERATOR-IO] RebuildOperatorIoListsForCurrentMode");
			}
		}

		private static void ReplaceDeviceItems(ObservableCollection<AudioDeviceItem> target, IReadOnlyList<AudioDeviceItem> items)
		{
			target.Clear();
			foreach (AudioDeviceItem item in items)
			{
				target.Add(item);
			}
		}

		private static bool DeviceListsEqual(IReadOnlyList<AudioDeviceItem> current, IReadOnlyList<AudioDeviceItem> next)
		{
			// The comparison depends on order. Ids are compared case-insensitively and display
			// names exactly.
			if (current.Count != next.Count)
			{
				return false;
			}
			for (int i = 0; i < current.Count; i++)
			{
				if (current[i].Index != next[i].Index
					|| !string.Equals(current[i].DeviceId, next[i].DeviceId, StringComparison.OrdinalIgnoreCase)
					|| !string.Equals(current[i].DisplayName, next[i].DisplayName, StringComparison.Ordinal))
				{
					return false;
				}
			}
			return true;
		}

		private static void ReplaceDeviceItemsIfChanged(ObservableCollection<AudioDeviceItem> target, IReadOnlyList<AudioDeviceItem> items, string listName)
		{
			// An identical list is left untouched, so no clear-and-refill notifications reach
			// bound controls.
			if (DeviceListsEqual(target, items))
			{
				DiagnosticLog.OperatorIo($"device_list_unchanged list={listName} count={items.Count}");
				return;
			}
			ReplaceDeviceItems(target, items);
		}

		private static void ReplaceWaveDeviceItemsPreservingOnTransientEmpty(ObservableCollection<AudioDeviceItem> target, IReadOnlyList<AudioApiDeviceInfo> waveDevices, string listName)
		{
			IReadOnlyList<AudioDeviceItem> items = OperatorIoDeviceCatalog.ToDeviceItems(waveDevices);
			// A discovery result that is empty while the target is populated and holds only wave
			// items is treated as transient, and the existing list is kept.
			if (items.Count == 0 && target.Count > 0 && OperatorIoDeviceCatalog.ContainsOnlyWaveItems(target))
			{
				DiagnosticLog.OperatorIo($"wave_list_preserved list={listName} kept={target.Count} reason=transient_empty_discovery");
				return;
			}
			ReplaceDeviceItems(target, items);
		}
	}
}
