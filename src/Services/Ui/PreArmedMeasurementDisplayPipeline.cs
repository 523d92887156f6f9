/*
 * Builds a log-spaced display frequency grid and matching scratch buffers before a capture, then
 * turns raw or already prepared measurement arrays into quick-look magnitude, coherence and
 * wrapped-phase snapshots on that grid. PreArm or PreArmForSweep must run first, because the
 * instance builders return the Empty snapshots until a non-empty grid exists. Those builders write
 * into the shared buffers and return clones, so a later build does not change an earlier snapshot.
 * FromPreparedDisplay is static and does not use the grid; it only copies the arrays it is given.
 */
using System.Diagnostics;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;

namespace MineLix.Services.Ui;

/// <summary>
/// Pre-armed measurement display pipeline — grids, reusable buffers, and fast display builds.
/// Keeps the armed state for the next capture and builds the quick-look snapshots. Every snapshot
/// holds its own copies of the arrays it was given.
/// </summary>
public sealed class PreArmedMeasurementDisplayPipeline
{
    /// <summary>
    /// Used when the caller gives no point count and as the size of the fallback grid. PreArm
    /// clamps any request to between 256 and 1024 points.
    /// </summary>
    public const int DefaultDisplayPointCount = 512;

    /// <summary>
    /// Grid from the last PreArm, empty until then. Its length sets the size of the three buffers
    /// below and the length of every snapshot built from it.
    /// </summary>
    private double[] _displayGridHz = [];
    /// <summary>
    /// Scratch arrays sized to the grid. Each build overwrites them and returns clones, so callers
    /// never hold these arrays themselves.
    /// </summary>
    private double[] _magnitudeBufferDb = [];
    private double[] _phaseBufferDeg = [];
    private double[] _coherenceBuffer = [];

    private int _sampleRateHz;
    private int _fftSizeHint;
    /// <summary>
    /// True only after PreArm has produced a non-empty grid. BuildFastMagnitudeDisplay and
    /// BuildFastWrappedPhase check it before doing any work.
    /// </summary>
    private bool _isArmed;

    public bool IsArmed => _isArmed;

    public int DisplayPointCount => _displayGridHz.Length;

    public IReadOnlyList<double> DisplayGridHz => _displayGridHz;

    /// <summary>Log-spaced grid from the minimum frequency (default 31.5 Hz) to 20 kHz, 512 points by default.</summary>
    public long PreArm(
        int sampleRateHz,
        int fftSizeHint,
        int displayPointCount = DefaultDisplayPointCount,
        double gridMinHz = 31.5)
    {
        // The stopwatch gives the milliseconds that are logged and returned, so callers can see
        // how long arming took.
        var sw = Stopwatch.StartNew();
        // A non-positive sample rate falls back to 48000 Hz, and a non-positive FFT size hint
        // falls back to 65536.
        _sampleRateHz = sampleRateHz > 0 ? sampleRateHz : 48000;
        _fftSizeHint = fftSizeHint > 0 ? fftSizeHint : 65536;
        // A request of 100 points becomes 256, and a request of 2000 becomes 1024. A non-finite or
        // non-positive minimum falls back to 31.5 Hz.
        var pointCount = Math.Clamp(displayPointCount, 256, 1024);
        var gridMin = double.IsFinite(gridMinHz) && gridMinHz > 0 ? gridMinHz : 31.5;
        var octaveSpan = Math.Log(20000.0 / gridMin, 2.0);
        // Example: with the 31.5 Hz minimum, log2(20000 / 31.5) ≈ 9.31 octaves. Spread over 512
        // points, that is 9.31 / 511 ≈ 0.0182 octave per step.
        var stepOctaves = octaveSpan / (pointCount - 1);
        _displayGridHz = SpectrumPlotDisplayPipeline.BuildLogFrequencyGrid(
            gridMin,
            20000.0,
            stepOctaves,
            pointCount);
        // If the builder returns nothing for these parameters, it is called again with a
        // 1/48-octave step and 512 points. _isArmed stays false only if that second call is also
        // empty.
        if (_displayGridHz.Length == 0)
        {
            _displayGridHz = SpectrumPlotDisplayPipeline.BuildLogFrequencyGrid(
                gridMin,
                20000.0,
                1.0 / 48.0,
                DefaultDisplayPointCount);
        }

        // The buffers are reallocated on every arm, so their length always matches the current
        // grid and values from earlier builds are discarded.
        _magnitudeBufferDb = new double[_displayGridHz.Length];
        _phaseBufferDeg = new double[_displayGridHz.Length];
        _coherenceBuffer = new double[_displayGridHz.Length];
        _isArmed = _displayGridHz.Length > 0;
        sw.Stop();

        ZenveTecDiag.Log(
            $"[PreArm] display pipeline ready in {sw.ElapsedMilliseconds} ms points={_displayGridHz.Length} sr={_sampleRateHz} gridMin={gridMin:0.##}");
        return sw.ElapsedMilliseconds;
    }

    public long PreArmForSweep(
        int sampleRateHz,
        SweepQuality sweepQuality,
        int fftSizeHint = 65536,
        int displayPointCount = DefaultDisplayPointCount)
    {
        // The grid minimum comes from the sweep quality; arming then proceeds exactly as in
        // PreArm.
        var gridMin = SpectrumPlotDisplayPipeline.ResolveSweepGridMinHz(sweepQuality);
        return PreArm(sampleRateHz, fftSizeHint, displayPointCount, gridMin);
    }

    /// <summary>First plot paint: raw → display-grid linear-log magnitude (no Savitzky-Golay).</summary>
    public PreArmedMeasurementDisplayPipeline.FastDisplaySnapshot BuildFastMagnitudeDisplay(
        IReadOnlyList<double> sourceFreqHz,
        IReadOnlyList<double> sourceMagDb)
    {
        // Returns Empty when the pipeline is not armed, when there is no source data, or when the
        // frequency and magnitude counts differ.
        if (!_isArmed || sourceFreqHz.Count == 0 || sourceFreqHz.Count != sourceMagDb.Count)
        {
            return PreArmedMeasurementDisplayPipeline.FastDisplaySnapshot.Empty;
        }

        // The source is resampled onto the armed grid and copied into the shared buffer. The
        // snapshot gets clones of the grid and the buffer, no coherence, and the resampled length
        // as PointCount.
        var mag = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(sourceFreqHz, sourceMagDb, _displayGridHz);
        Array.Copy(mag, _magnitudeBufferDb, mag.Length);
        return new PreArmedMeasurementDisplayPipeline.FastDisplaySnapshot(
            (double[])_displayGridHz.Clone(),
            (double[])_magnitudeBufferDb.Clone(),
            null,
            mag.Length);
    }

    /// <summary>First measurement paint when display prep already supplied grid/coherence — no resample.</summary>
    public static PreArmedMeasurementDisplayPipeline.FastDisplaySnapshot FromPreparedDisplay(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double>? coherenceGamma2 = null)
    {
        // Applies the same length rule as the instance builders, but needs no arming because the
        // inputs are used as given, without resampling.
        if (frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count)
        {
            return PreArmedMeasurementDisplayPipeline.FastDisplaySnapshot.Empty;
        }

        double[]? gamma = null;
        // Coherence is kept only when it is non-empty and exactly as long as the frequency list.
        // Otherwise the snapshot carries null coherence instead of failing.
        if (coherenceGamma2 is { Count: > 0 } g && g.Count == frequenciesHz.Count)
        {
            gamma = g.ToArray();
        }

        return new PreArmedMeasurementDisplayPipeline.FastDisplaySnapshot(
            frequenciesHz.ToArray(),
            magnitudeDb.ToArray(),
            gamma,
            frequenciesHz.Count);
    }

    public PreArmedMeasurementDisplayPipeline.FastDisplaySnapshot BuildFastMagnitudeWithCoherence(
        IReadOnlyList<double> rawFreqHz,
        IReadOnlyList<double> displayMagDb,
        IReadOnlyList<double>? coherenceGamma2)
    {
        var snapshot = BuildFastMagnitudeDisplay(rawFreqHz, displayMagDb);
        // Coherence is added only when its count matches the raw frequencies and the magnitude
        // build produced points. Otherwise the plain magnitude snapshot is returned unchanged.
        if (coherenceGamma2 is null || coherenceGamma2.Count != rawFreqHz.Count || snapshot.FrequenciesHz.Length == 0)
        {
            return snapshot;
        }

        // Coherence goes through the same resampling routine as magnitude, so both land on the
        // same grid points.
        var gamma = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
            rawFreqHz,
            coherenceGamma2,
            _displayGridHz);
        // The with expression copies the record, so the new snapshot shares the grid and magnitude
        // arrays and only swaps in the resampled coherence.
        return snapshot with { CoherenceGamma2 = gamma };
    }

    /// <summary>Wrapped phase (−180…180°) on the fast grid when phase is already available.</summary>
    public PreArmedMeasurementDisplayPipeline.FastPhaseSnapshot BuildFastWrappedPhase(
        IReadOnlyList<double> rawFreqHz,
        IReadOnlyList<double> rawPhaseRadians)
    {
        // Applies the same arming and length guards as the magnitude build, and also rejects an
        // empty phase list.
        if (!_isArmed || rawFreqHz.Count == 0 || rawPhaseRadians.Count == 0 || rawPhaseRadians.Count != rawFreqHz.Count)
        {
            return PreArmedMeasurementDisplayPipeline.FastPhaseSnapshot.Empty;
        }

        // Phase in radians is sampled at the grid frequencies and converted to degrees (π rad
        // becomes 180°). Each value is wrapped before the buffer is cloned into the snapshot.
        var phaseRad = PhaseDisplayPipeline.SamplePhaseAtDisplayFrequencies(rawFreqHz, rawPhaseRadians, _displayGridHz);
        for (var i = 0; i < phaseRad.Length; i++)
        {
            var deg = phaseRad[i] * (180.0 / Math.PI);
            _phaseBufferDeg[i] = NormalizeWrappedDegrees(deg);
        }

        return new PreArmedMeasurementDisplayPipeline.FastPhaseSnapshot(
            (double[])_displayGridHz.Clone(),
            (double[])_phaseBufferDeg.Clone());
    }

    public static double NormalizeWrappedDegrees(double degrees)
    {
        // In C#, % keeps the sign of the dividend, so one ±360 correction is enough. For example,
        // 190 becomes −170, −190 becomes 170 and 720 becomes 0. 540 gives 180 and −540 gives −180;
        // both are kept, because only values strictly beyond ±180 shift. The output lies in [−180,
        // 180].
        var wrapped = degrees % 360.0;
        if (wrapped > 180.0)
        {
            wrapped -= 360.0;
        }
        else if (wrapped < -180.0)
        {
            wrapped += 360.0;
        }

        return wrapped;
    }

    /// <summary>
    /// Result of a fast magnitude build. HasPoints needs both PointCount and the frequency array to
    /// be non-zero.
    /// </summary>
    public sealed record FastDisplaySnapshot(
        double[] FrequenciesHz,
        double[] MagnitudeDb,
        double[]? CoherenceGamma2,
        int PointCount)
    {
        public static FastDisplaySnapshot Empty { get; } =
            new([], [], null, 0);

        public bool HasPoints => PointCount > 0 && FrequenciesHz.Length > 0;
    }

    /// <summary>
    /// Result of a fast phase build. HasPoints also requires the frequency and phase arrays to be
    /// the same length.
    /// </summary>
    public sealed record FastPhaseSnapshot(
        double[] FrequenciesHz,
        double[] PhaseDegrees)
    {
        public static FastPhaseSnapshot Empty { get; } = new([], []);

        public bool HasPoints => FrequenciesHz.Length > 0 && FrequenciesHz.Length == PhaseDegrees.Length;
    }

    /// <summary>
    /// Groups the TF phase builder input with the display preference labels and the unwrap flag
    /// into one value.
    /// </summary>
    public sealed record DeepDisplayBuildInput(
        TransferFunctionPhaseDisplayBuilder.BuildInput TfBuildInput,
        bool ApplyAcousticTfDisplayPreferences,
        string SelectedSmoothingLabel,
        string ViewModeLabel,
        string TfPhaseModeLabel,
        bool PhaseUnwrapEnabled);
}
