/*
 * Copies one channel out of each interleaved capture block and feeds it through the level meter.
 * Depending on the mode, the result becomes a sample peak, a Fast or Slow level, a windowed Leq or
 * an OSHA or NIOSH dose. Alongside that it holds the highest non-exposure reading and a clip flag
 * that stays set until cleared. All mutable state sits behind one lock, so capture-thread updates
 * and UI reads never interleave mid-update. Levels are stored in dBFS; ToSnapshot applies the
 * calibration offset for display, and ToDefinition rebuilds a definition from the current
 * settings.
 */
using System;
using MineLix.Models;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.Services.Spl;

/// <summary>
/// One multi SPL monitor: meters a single channel of the shared capture in its measure mode
/// (peak, Fast/Slow SPL, Leq or noise dose) and holds the highest reading until ResetPeak.
/// ProcessInterleaved runs on the capture thread, the rest on the UI thread.
/// </summary>
public sealed class SplMonitorProcessor
{
    /// <summary>A sample at or above this absolute value counts as clipping.</summary>
    private const float ClipPeakLinear = 0.985f;

    /// <summary>
    /// Guards every field below plus IsRunning and Mode; both the capture thread and the UI thread
    /// take it.
    /// </summary>
    private readonly object _gate = new();
    private readonly SplMeterService _meter = new();
    /// <summary>
    /// Both exposure accumulators live as long as the monitor, but a block updates at most one of
    /// them.
    /// </summary>
    private readonly ExposureAccumulator _osha = new(ExposureAccumulator.Kind.Osha);
    private readonly ExposureAccumulator _niosh = new(ExposureAccumulator.Kind.Niosh);
    /// <summary>
    /// Replaced in the constructor by an accumulator with the mode's own window.
    /// </summary>
    private LeqAccumulator _leq = new(1.0);
    /// <summary>
    /// Scratch buffer for the extracted channel; it only grows, so blocks of equal or smaller size
    /// allocate nothing.
    /// </summary>
    private float[] _mono = Array.Empty<float>();
    /// <summary>
    /// NaN means no reading yet; the UI shows a dash for it.
    /// </summary>
    private double _levelDbfs = double.NaN;
    private double _peakDbfs = double.NaN;
    private double _dosePercent = double.NaN;
    /// <summary>
    /// Once set, stays set across blocks until ResetPeak or a dynamics reset.
    /// </summary>
    private bool _clipped;
    /// <summary>
    /// NaN until SetCalibration is called.
    /// </summary>
    private double _globalOffsetDb = double.NaN;
    private bool _micCalEnabled;
    /// <summary>
    /// The starting rate of 0 never equals a valid rate, so the first processed block always
    /// configures the meter.
    /// </summary>
    private double _meterRateHz;
    private AcousticWeightingKind _meterWeighting;

    public SplMonitorProcessor(SplMonitorDefinition def)
    {
        Id = def.Id;
        DisplayName = def.DisplayName;
        InputChannelIndex = def.InputChannelIndex;
        TraceColorIndex = def.TraceColorIndex;
        TraceColorArgb = def.TraceColorArgb;
        CalibrationOffsetDb = def.CalibrationOffsetDb;
        // The stored name goes through the same parser used for saved settings, so a bad value
        // falls back to SPL A Slow.
        Mode = ParseMode(def.MeasureModeName);
        // The Leq window depends on the mode, so it is rebuilt whenever the mode is set.
        _leq = new LeqAccumulator(BandSplMeasureModePolicy.ResolveLeqWindowSeconds(Mode));
    }

    public Guid Id { get; }
    public string DisplayName { get; set; }
    public int InputChannelIndex { get; set; }
    public int TraceColorIndex { get; set; }
    public uint TraceColorArgb { get; set; }

    /// <summary>This monitor's own offset; NaN uses the global mic offset.</summary>
    public double CalibrationOffsetDb { get; set; }

    public BandSplMeasureMode Mode { get; private set; }
    public bool IsRunning { get; private set; }

    /// <summary>Enum name, case-insensitive; blank, unknown or numeric text gives SPL A Slow.</summary>
    public static BandSplMeasureMode ParseMode(string? name) =>
        !string.IsNullOrWhiteSpace(name)
        && !char.IsDigit(name.Trim()[0])
        && Enum.TryParse(name.Trim(), ignoreCase: true, out BandSplMeasureMode mode)
        && Enum.IsDefined(mode)
            ? mode
            : BandSplMeasureMode.SplASlow;

    /// <summary>Starting a stopped monitor begins a fresh reading.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // Starting a monitor that is already running keeps its current readings.
            if (!IsRunning)
                ResetDynamics();
            IsRunning = true;
        }
    }

    public void Stop()
    {
        // Stopping keeps every reading, so the last values stay visible until the next Start.
        lock (_gate) IsRunning = false;
    }

    public void ResetPeak()
    {
        lock (_gate)
        {
            // Only peak and clip are cleared; level, Leq and dose carry on.
            _peakDbfs = double.NaN;
            _clipped = false;
            // The meter's sample peak runs from its last reset, so peak modes restart it too.
            if (Mode is BandSplMeasureMode.FsPeak or BandSplMeasureMode.PeakC)
                _meter.Reset();
        }
    }

    public void SetMode(BandSplMeasureMode mode)
    {
        lock (_gate)
        {
            // Setting the current mode again is a no-op, so readings are not lost.
            if (Mode == mode)
                return;
            Mode = mode;
            // Runs after Mode is assigned, because ResetDynamics sizes the new Leq window from
            // Mode.
            ResetDynamics();
        }
    }

    public void SetCalibration(double globalOffsetDb, bool micCalEnabled)
    {
        lock (_gate)
        {
            _globalOffsetDb = globalOffsetDb;
            _micCalEnabled = micCalEnabled;
        }
    }

    public void ProcessInterleaved(ReadOnlySpan<float> interleaved, int channels, double sampleRateHz)
    {
        lock (_gate)
        {
            // An index outside the channel count, or a zero, negative or NaN rate (!(x > 0) also
            // rejects NaN), drops the block.
            if (!IsRunning || channels < 1 || InputChannelIndex < 0 || InputChannelIndex >= channels
                || !(sampleRateHz > 0))
                return;

            // A trailing partial frame is dropped: 1025 samples over 2 channels give 512 frames.
            var frames = interleaved.Length / channels;
            if (frames == 0)
                return;
            if (_mono.Length < frames)
                _mono = new float[frames];
            var rawPeak = 0f;
            for (var i = 0; i < frames; i++)
            {
                // Interleaved layout: with 4 channels and index 2, frame 3 is read from position
                // 14.
                var x = interleaved[i * channels + InputChannelIndex];
                _mono[i] = x;
                rawPeak = Math.Max(rawPeak, Math.Abs(x));
            }

            // The OR keeps a clip from an earlier block until it is cleared.
            _clipped |= rawPeak >= ClipPeakLinear;
            // Configure restarts the averages, so it runs only when the rate or weighting changes.
            var weighting = BandSplMeasureModePolicy.ResolveWeighting(Mode);
            // Compared exactly; a mode change that keeps the same weighting does not reconfigure
            // the meter.
            if (sampleRateHz != _meterRateHz || weighting != _meterWeighting)
            {
                _meter.Configure(sampleRateHz, weighting);
                _meterRateHz = sampleRateHz;
                _meterWeighting = weighting;
            }

            _meter.ProcessMono(_mono.AsSpan(0, frames));
            // Block duration in seconds: 480 frames at 48000 Hz give 0.01 s.
            var dt = frames / sampleRateHz;

            double level;
            // Peak modes read the meter's sample peak, Slow modes its Slow level, Leq modes feed
            // the block's mean square with its duration into the windowed accumulator, and every
            // other mode reads Fast.
            if (Mode is BandSplMeasureMode.FsPeak or BandSplMeasureMode.PeakC)
                level = _meter.PeakSplDb;
            else if (BandSplMeasureModePolicy.IsSlow(Mode))
                level = _meter.SlowSplDb;
            else if (BandSplMeasureModePolicy.IsLeq(Mode))
                level = _leq.Update(_meter.LastBlockRms * _meter.LastBlockRms, dt);
            else
                level = _meter.FastSplDb;
            // Stored in dBFS; only the exposure path below converts it to dB SPL here.
            _levelDbfs = level;

            if (BandSplMeasureModePolicy.IsExposure(Mode))
            {
                // The dose needs dB SPL, so it only runs while the monitor is calibrated.
                var spl = LiveSplDisplayHelper.ComputeSplFromMicDbfs(
                    level,
                    ResolveCalibrationOffsetDb(_globalOffsetDb, _micCalEnabled));
                if (double.IsFinite(spl))
                {
                    // ExposureO uses the OSHA accumulator; any other exposure mode uses NIOSH.
                    _dosePercent = Mode == BandSplMeasureMode.ExposureO
                        ? _osha.Update(spl, dt)
                        : _niosh.Update(spl, dt);
                }
            }
            else if (double.IsFinite(level) && (!double.IsFinite(_peakDbfs) || level > _peakDbfs))
            {
                // The hold applies only outside exposure modes; in peak modes it keeps the highest
                // meter peak seen.
                _peakDbfs = level;
            }
        }
    }

    public SplMonitorDefinition ToDefinition(string? deviceId, string? deviceName, int sortOrder)
    {
        lock (_gate)
        {
            // Null device fields are stored as empty strings, and the mode is saved by name so
            // ParseMode can read it back.
            return new SplMonitorDefinition
            {
                Id = Id,
                DisplayName = DisplayName,
                DeviceId = deviceId ?? string.Empty,
                DeviceName = deviceName ?? string.Empty,
                InputChannelIndex = InputChannelIndex,
                MeasureModeName = Mode.ToString(),
                CalibrationOffsetDb = CalibrationOffsetDb,
                TraceColorIndex = TraceColorIndex,
                TraceColorArgb = TraceColorArgb,
                SortOrder = sortOrder,
            };
        }
    }

    /// <summary>
    /// Card texts for the UI. Modes that need calibration show dB SPL (level + offset) when the
    /// mic is calibrated and dBFS otherwise; exposure modes show the dose in percent.
    /// </summary>
    public SplMonitorUiSnapshot ToSnapshot(
        string modeLabel,
        string channelLabel,
        bool micCalEnabled,
        double splOffsetDb,
        bool inputValid)
    {
        lock (_gate)
        {
            // The monitor's own finite offset wins; otherwise the offset passed in is used.
            var offset = ResolveOffset(splOffsetDb);
            var requiresCal = BandSplMeasureModePolicy.RequiresMicCalibration(Mode);
            var calibrated = IsCalibratedForDisplay(splOffsetDb, micCalEnabled);
            var exposure = BandSplMeasureModePolicy.IsExposure(Mode);
            // Modes that do not require calibration never convert to dB SPL; they show sanitised
            // dBFS with their own unit.
            var useSpl = requiresCal && calibrated;

            double primary;
            double peak;
            string unit;
            if (exposure)
            {
                // Exposure modes have no peak hold, so the peak line is left empty.
                primary = _dosePercent;
                peak = double.NaN;
                unit = Loc.T(BandSplMeasureModePolicy.UnitSuffixKey(Mode));
            }
            else if (useSpl)
            {
                primary = LiveSplDisplayHelper.ComputeSplFromMicDbfs(_levelDbfs, offset);
                peak = LiveSplDisplayHelper.ComputeSplFromMicDbfs(_peakDbfs, offset);
                unit = Loc.T(BandSplMeasureModePolicy.UnitSuffixKey(Mode));
            }
            else
            {
                primary = LiveSplDisplayHelper.SanitizeDbfsForDisplay(_levelDbfs);
                peak = LiveSplDisplayHelper.SanitizeDbfsForDisplay(_peakDbfs);
                // Only modes that require calibration switch to the uncalibrated dBFS unit; the
                // rest keep their normal suffix.
                unit = requiresCal
                    ? Loc.T("BandSpl_UnitDbFsUncalibrated")
                    : Loc.T(BandSplMeasureModePolicy.UnitSuffixKey(Mode));
            }

            // Checked in order: stopped, no input, clip, plausible level, else no signal; a clip
            // outranks a good level.
            var state = !IsRunning ? SplMonitorSignalState.Stopped
                : !inputValid ? SplMonitorSignalState.NoInput
                : _clipped ? SplMonitorSignalState.Clip
                : LiveSplDisplayHelper.IsPlausibleDbfs(_levelDbfs) ? SplMonitorSignalState.Active
                : SplMonitorSignalState.NoSignal;

            // IsCalibrated below is also true for modes that need no calibration, so the UI shows
            // no warning for them.
            return new SplMonitorUiSnapshot
            {
                Id = Id,
                DisplayName = DisplayName,
                ChannelLabel = channelLabel,
                ModeLabel = modeLabel,
                PrimaryValueText = double.IsFinite(primary) ? primary.ToString("0.0") : "—",
                UnitText = unit,
                PeakLineText = exposure
                    ? string.Empty
                    : string.Format(Loc.T("BandSpl_PeakLine"), double.IsFinite(peak) ? peak.ToString("0.0") : "—"),
                StatusText = state switch
                {
                    SplMonitorSignalState.Stopped => Loc.T("MultiSpl_StatusStopped"),
                    SplMonitorSignalState.NoInput => Loc.T("MultiSpl_StatusNoInput"),
                    SplMonitorSignalState.Clip => Loc.T("MultiSpl_StatusClip"),
                    SplMonitorSignalState.NoSignal => Loc.T("BandSpl_NoSignal"),
                    _ => requiresCal && !calibrated ? Loc.T("BandSpl_NotCalibrated") : string.Empty,
                },
                PeakDb = peak,
                PrimaryDb = primary,
                SignalState = state,
                IsRunning = IsRunning,
                IsCalibrated = calibrated || !requiresCal,
                IsInputAvailable = inputValid,
                InputChannelIndex = InputChannelIndex,
            };
        }
    }

    /// <summary>True when mic calibration is on and this monitor's offset is plausible.</summary>
    public bool IsCalibratedForDisplay(double globalOffsetDb, bool micCalEnabled) =>
        LiveSplDisplayHelper.IsSplCalibrated(micCalEnabled, ResolveOffset(globalOffsetDb));

    /// <summary>The offset that turns this monitor's dBFS into dB SPL, or NaN when not calibrated.</summary>
    public double ResolveCalibrationOffsetDb(double globalOffsetDb, bool micCalEnabled) =>
        IsCalibratedForDisplay(globalOffsetDb, micCalEnabled) ? ResolveOffset(globalOffsetDb) : double.NaN;

    /// <summary>
    /// A monitor offset of 3.0 wins over a global 5.0; a NaN monitor offset gives 5.0.
    /// </summary>
    private double ResolveOffset(double globalOffsetDb) =>
        double.IsFinite(CalibrationOffsetDb) ? CalibrationOffsetDb : globalOffsetDb;

    /// <summary>
    /// Callers hold the lock. Everything is cleared, including the clip flag, and the Leq window is
    /// rebuilt from the current Mode.
    /// </summary>
    private void ResetDynamics()
    {
        _meter.Reset();
        _leq = new LeqAccumulator(BandSplMeasureModePolicy.ResolveLeqWindowSeconds(Mode));
        _osha.Reset();
        _niosh.Reset();
        _levelDbfs = double.NaN;
        _peakDbfs = double.NaN;
        _dosePercent = double.NaN;
        _clipped = false;
    }
}
